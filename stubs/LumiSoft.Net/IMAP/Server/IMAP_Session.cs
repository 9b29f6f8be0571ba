// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: one IMAP4rev1 connection (RFC 3501) with NAMESPACE, QUOTA, ACL and UIDPLUS.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;
using LumiSoft.Net.AUTH;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// One IMAP4rev1 connection. The session parses the commands and raises an event for each; the handlers
    /// get the session as sender, run on the session's thread, and answer through the event arguments, whose
    /// Response is filled with the default tagged OK beforehand. Flags reach the handlers without their
    /// backslash. An exception from a handler answers the command with NO.
    /// </summary>
    public class IMAP_Session
    {
        private static readonly string[] SystemFlags = { "Answered", "Flagged", "Deleted", "Seen", "Draft" };

        private readonly IMAP_Server server;
        private readonly Socket socket;
        private readonly NetworkStream stream;
        private readonly IMAP_Reader reader;
        private List<IMAP_MessageInfo> messages = new List<IMAP_MessageInfo>();
        private bool readOnly;
        private Thread thread;
        private int disconnected;

        internal IMAP_Session(IMAP_Server server, Socket socket)
        {
            this.server = server;
            this.socket = socket;
            this.stream = new NetworkStream(socket, true) { ReadTimeout = 30 * 60 * 1000 };
            this.reader = new IMAP_Reader(this.stream, this.WriteLine);
            this.LocalHostName = Dns.GetHostName();
            this.RemoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;
        }

        /// <summary>Raised when the session starts, before the greeting.</summary>
        public event EventHandler<IMAP_e_Started> Started;

        /// <summary>Raised once when the connection has ended.</summary>
        public event EventHandler Disonnected;

        /// <summary>LOGIN.</summary>
        public event EventHandler<IMAP_e_Login> Login;

        /// <summary>NAMESPACE.</summary>
        public event EventHandler<IMAP_e_Namespace> Namespace;

        /// <summary>LSUB.</summary>
        public event EventHandler<IMAP_e_LSub> LSub;

        /// <summary>SUBSCRIBE.</summary>
        public event EventHandler<IMAP_e_Folder> Subscribe;

        /// <summary>UNSUBSCRIBE.</summary>
        public event EventHandler<IMAP_e_Folder> Unsubscribe;

        /// <summary>LIST.</summary>
        public event EventHandler<IMAP_e_List> List;

        /// <summary>CREATE.</summary>
        public event EventHandler<IMAP_e_Folder> Create;

        /// <summary>DELETE.</summary>
        public event EventHandler<IMAP_e_Folder> Delete;

        /// <summary>RENAME.</summary>
        public event EventHandler<IMAP_e_Rename> Rename;

        /// <summary>GETQUOTAROOT.</summary>
        public event EventHandler<IMAP_e_GetQuotaRoot> GetQuotaRoot;

        /// <summary>GETQUOTA.</summary>
        public event EventHandler<IMAP_e_GetQuota> GetQuota;

        /// <summary>GETACL.</summary>
        public event EventHandler<IMAP_e_GetAcl> GetAcl;

        /// <summary>SETACL.</summary>
        public event EventHandler<IMAP_e_SetAcl> SetAcl;

        /// <summary>DELETEACL.</summary>
        public event EventHandler<IMAP_e_DeleteAcl> DeleteAcl;

        /// <summary>LISTRIGHTS.</summary>
        public event EventHandler<IMAP_e_ListRights> ListRights;

        /// <summary>MYRIGHTS.</summary>
        public event EventHandler<IMAP_e_MyRights> MyRights;

        /// <summary>SELECT, EXAMINE, and STATUS with UIDVALIDITY.</summary>
        public event EventHandler<IMAP_e_Select> Select;

        /// <summary>APPEND.</summary>
        public event EventHandler<IMAP_e_Append> Append;

        /// <summary>The message list of a mailbox, or whether it changed.</summary>
        public event EventHandler<IMAP_e_MessagesInfo> GetMessagesInfo;

        /// <summary>STATUS.</summary>
        public event EventHandler<IMAP_e_MessagesStatus> GetMessagesStatus;

        /// <summary>SEARCH and UID SEARCH.</summary>
        public event EventHandler<IMAP_e_Search> Search;

        /// <summary>FETCH and UID FETCH of items that need the message.</summary>
        public event EventHandler<IMAP_e_Fetch> Fetch;

        /// <summary>EXPUNGE, UID EXPUNGE and CLOSE, once per message.</summary>
        public event EventHandler<IMAP_e_Expunge> Expunge;

        /// <summary>STORE, UID STORE and an implicit \Seen, once per message.</summary>
        public event EventHandler<IMAP_e_Store> Store;

        /// <summary>Begin and end of the per-message events of one command.</summary>
        public event EventHandler<IMAP_e_Batch> Batch;

        /// <summary>COPY and UID COPY.</summary>
        public event EventHandler<IMAP_e_Copy> Copy;

        /// <summary>
        /// Gets the unique id of the session.
        /// </summary>
        public string ID { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Gets the host name of this machine.
        /// </summary>
        public string LocalHostName { get; }

        /// <summary>
        /// Gets the client's endpoint.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; }

        /// <summary>
        /// Gets the identity signed in with LOGIN or AUTHENTICATE (its Name is the user name given); null before.
        /// </summary>
        public GenericIdentity AuthenticatedUserIdentity { get; private set; }

        /// <summary>
        /// Gets the selected mailbox name, decoded; null when none is selected.
        /// </summary>
        public string SelectedFolderName { get; private set; }

        /// <summary>
        /// Gets the SASL mechanisms offered, by name.
        /// </summary>
        public Dictionary<string, AUTH_SASL_ServerMechanism> Authentications { get; } = new Dictionary<string, AUTH_SASL_ServerMechanism>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Closes the connection; the session then ends and raises <see cref="Disonnected"/>.
        /// </summary>
        public void Disconnect()
        {
            if (Interlocked.Exchange(ref this.disconnected, 1) != 0)
            {
                return;
            }

            try
            {
                this.socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }

            this.stream.Close();
        }

        /// <summary>
        /// Starts the session's thread.
        /// </summary>
        internal void Start()
        {
            this.thread = new Thread(this.Run) { IsBackground = true, Name = "IMAP session " + this.ID };
            this.thread.Start();
        }

        /// <summary>
        /// Waits for the session's thread to end.
        /// </summary>
        internal void Join(int milliseconds)
        {
            if (this.thread != null && this.thread != Thread.CurrentThread)
            {
                this.thread.Join(milliseconds);
            }
        }

        private void Run()
        {
            try
            {
                this.Started?.Invoke(this, new IMAP_e_Started());
                this.Log("Connected from " + this.RemoteEndPoint);
                this.WriteLine("* OK [CAPABILITY " + this.Capabilities() + "] " + this.LocalHostName + " IMAP4rev1 server ready.");
                while (this.disconnected == 0 && this.reader.ReadLine() != null)
                {
                    if (!this.reader.AtEnd && !this.ProcessCommand())
                    {
                        break;
                    }
                }
            }
            catch (Exception x)
            {
                if (this.disconnected == 0 && !(x is IOException) && !(x is SocketException) && !(x is ObjectDisposedException))
                {
                    this.server.OnError(x, "IMAP session " + this.ID + " failed.");
                }
            }
            finally
            {
                this.Disconnect();
                this.Log("Disconnected.");
                try
                {
                    this.Disonnected?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception x)
                {
                    this.server.OnError(x, "IMAP session " + this.ID + ": the disconnect handler failed.");
                }

                this.server.OnSessionEnded(this);
            }
        }

        /// <summary>
        /// Runs the command in the current line; false ends the session (LOGOUT).
        /// </summary>
        private bool ProcessCommand()
        {
            string tag = this.reader.ReadWhile(c => c != ' ');
            if (tag.Length == 0 || this.reader.Peek != ' ')
            {
                this.WriteLine("* BAD Missing command tag or command.");
                return true;
            }

            this.reader.Space();
            string command = this.reader.ReadWhile(c => c != ' ').ToUpperInvariant();
            this.Log("C: " + tag + " " + command);
            try
            {
                return this.Dispatch(tag, command);
            }
            catch (FormatException x)
            {
                this.Respond(new IMAP_r_ServerStatus(tag, "BAD", "Error in " + command + " arguments: " + x.Message));
            }
            catch (Exception x) when (this.disconnected == 0 && this.socket.Connected)
            {
                Exception inner = (x as AggregateException)?.GetBaseException() ?? x;
                this.Respond(new IMAP_r_ServerStatus(tag, "NO", "Error: " + inner.Message));
            }

            return true;
        }

        private bool Dispatch(string tag, string command)
        {
            switch (command)
            {
                case "CAPABILITY":
                    this.EndOfCommand();
                    this.WriteLine("* CAPABILITY " + this.Capabilities());
                    this.Respond(new IMAP_r_ServerStatus(tag, "OK", "CAPABILITY completed."));
                    return true;
                case "NOOP":
                    this.EndOfCommand();
                    this.Poll();
                    this.Respond(new IMAP_r_ServerStatus(tag, "OK", "NOOP completed."));
                    return true;
                case "LOGOUT":
                    this.EndOfCommand();
                    this.WriteLine("* BYE IMAP4rev1 server logging out.");
                    this.Respond(new IMAP_r_ServerStatus(tag, "OK", "LOGOUT completed."));
                    return false;
                case "LOGIN":
                    this.DoLogin(tag);
                    return true;
                case "AUTHENTICATE":
                    this.DoAuthenticate(tag);
                    return true;
            }

            if (this.AuthenticatedUserIdentity == null)
            {
                this.Respond(new IMAP_r_ServerStatus(tag, "BAD", "Unknown command, or authenticate first."));
                return true;
            }

            switch (command)
            {
                case "SELECT":
                case "EXAMINE":
                    this.DoSelect(tag, command == "EXAMINE");
                    return true;
                case "CREATE":
                case "DELETE":
                case "SUBSCRIBE":
                case "UNSUBSCRIBE":
                    this.DoFolder(tag, command);
                    return true;
                case "RENAME":
                    this.DoRename(tag);
                    return true;
                case "LIST":
                case "LSUB":
                    this.DoList(tag, command);
                    return true;
                case "STATUS":
                    this.DoStatus(tag);
                    return true;
                case "APPEND":
                    this.DoAppend(tag);
                    return true;
                case "NAMESPACE":
                    this.DoNamespace(tag);
                    return true;
                case "GETQUOTAROOT":
                case "GETQUOTA":
                    this.DoQuota(tag, command);
                    return true;
                case "GETACL":
                case "SETACL":
                case "DELETEACL":
                case "LISTRIGHTS":
                case "MYRIGHTS":
                    this.DoAcl(tag, command);
                    return true;
            }

            if (this.SelectedFolderName == null)
            {
                this.Respond(new IMAP_r_ServerStatus(tag, "BAD", "Unknown command, or select a mailbox first."));
                return true;
            }

            bool uid = command == "UID";
            if (uid)
            {
                this.reader.Space();
                command = this.reader.Atom().ToUpperInvariant();
            }

            switch (command)
            {
                case "CHECK" when !uid:
                    this.EndOfCommand();
                    this.Poll();
                    this.Respond(new IMAP_r_ServerStatus(tag, "OK", "CHECK completed."));
                    return true;
                case "CLOSE" when !uid:
                    this.EndOfCommand();
                    IMAP_r_ServerStatus result = this.readOnly ? null : this.ExpungeDeleted(tag, null, true);
                    this.Deselect();
                    this.Respond(result != null && !result.IsOk ? result : new IMAP_r_ServerStatus(tag, "OK", "CLOSE completed."));
                    return true;
                case "EXPUNGE":
                    IMAP_t_SeqSet uidSet = null;
                    if (uid)
                    {
                        this.reader.Space();
                        uidSet = IMAP_t_SeqSet.Parse(this.reader.Atom());
                    }

                    this.EndOfCommand();
                    this.Respond(this.readOnly ? ReadOnly(tag) : this.ExpungeDeleted(tag, uidSet, false));
                    return true;
                case "SEARCH":
                    this.DoSearch(tag, uid);
                    return true;
                case "FETCH":
                    this.DoFetch(tag, uid);
                    return true;
                case "STORE":
                    this.DoStore(tag, uid);
                    return true;
                case "COPY":
                    this.DoCopy(tag, uid);
                    return true;
                default:
                    this.Respond(new IMAP_r_ServerStatus(tag, "BAD", "Unknown command."));
                    return true;
            }
        }

        private string Capabilities()
        {
            return "IMAP4rev1 NAMESPACE QUOTA ACL UIDPLUS" + string.Concat(this.Authentications.Values.Where(m => !m.RequireSSL).Select(m => " AUTH=" + m.Name));
        }

        private void DoLogin(string tag)
        {
            this.reader.Space();
            string userName = this.reader.AString();
            this.reader.Space();
            string password = this.reader.AString();
            this.EndOfCommand();
            if (this.AuthenticatedUserIdentity != null)
            {
                this.Respond(new IMAP_r_ServerStatus(tag, "BAD", "Already authenticated."));
                return;
            }

            var e = new IMAP_e_Login(userName, password);
            this.Login?.Invoke(this, e);
            if (!e.IsAuthenticated)
            {
                this.Respond(new IMAP_r_ServerStatus(tag, "NO", "LOGIN failed."));
                return;
            }

            this.AuthenticatedUserIdentity = new GenericIdentity(userName, "LOGIN");
            this.Respond(new IMAP_r_ServerStatus(tag, "OK", "LOGIN completed."));
        }

        private void DoAuthenticate(string tag)
        {
            this.reader.Space();
            string name = this.reader.Atom();
            byte[] input = null;
            if (!this.reader.AtEnd)
            {
                this.reader.Space();
                string initial = this.reader.Atom();
                input = initial == "=" ? new byte[0] : Convert.FromBase64String(initial);
            }

            this.EndOfCommand();
            if (this.AuthenticatedUserIdentity != null)
            {
                this.Respond(new IMAP_r_ServerStatus(tag, "BAD", "Already authenticated."));
                return;
            }

            if (!this.Authentications.TryGetValue(name, out AUTH_SASL_ServerMechanism mechanism) || mechanism.RequireSSL)
            {
                this.Respond(new IMAP_r_ServerStatus(tag, "NO", "Unsupported authentication mechanism."));
                return;
            }

            mechanism.Reset();
            while (true)
            {
                byte[] challenge = mechanism.Continue(input);
                if (mechanism.IsCompleted)
                {
                    break;
                }

                this.WriteLine("+ " + Convert.ToBase64String(challenge));
                string line = this.reader.ReadLine() ?? throw new IOException("The connection closed during AUTHENTICATE.");
                if (line == "*")
                {
                    this.Respond(new IMAP_r_ServerStatus(tag, "BAD", "AUTHENTICATE cancelled."));
                    return;
                }

                input = Convert.FromBase64String(line.Trim());
            }

            if (!mechanism.IsAuthenticated)
            {
                this.Respond(new IMAP_r_ServerStatus(tag, "NO", "AUTHENTICATE failed."));
                return;
            }

            this.AuthenticatedUserIdentity = new GenericIdentity(mechanism.UserName, mechanism.Name);
            this.Respond(new IMAP_r_ServerStatus(tag, "OK", "AUTHENTICATE completed."));
        }

        private void DoNamespace(string tag)
        {
            this.EndOfCommand();
            var e = new IMAP_e_Namespace();
            this.Namespace?.Invoke(this, e);
            IMAP_r_u_Namespace response = e.NamespaceResponse ?? new IMAP_r_u_Namespace(new[] { new IMAP_Namespace_Entry(string.Empty, '/') }, null, null);
            this.WriteLine(response.ToWire());
            this.Respond(new IMAP_r_ServerStatus(tag, "OK", "NAMESPACE completed."));
        }

        private void DoList(string tag, string command)
        {
            string reference = this.Mailbox();
            string pattern = this.Mailbox();
            this.EndOfCommand();
            if (command == "LIST" && pattern.Length == 0)
            {
                // An empty pattern asks only for the hierarchy delimiter.
                this.WriteLine("* LIST (\\Noselect) \"/\" \"\"");
            }
            else if (command == "LIST")
            {
                var e = new IMAP_e_List(reference + pattern);
                this.List?.Invoke(this, e);
                e.Folders.ForEach(f => this.WriteLine(f.ToWire()));
            }
            else
            {
                var e = new IMAP_e_LSub(reference + pattern);
                this.LSub?.Invoke(this, e);
                e.Folders.ForEach(f => this.WriteLine(f.ToWire()));
            }

            this.Respond(new IMAP_r_ServerStatus(tag, "OK", command + " completed."));
        }

        private void DoFolder(string tag, string command)
        {
            string folder = this.Mailbox();
            this.EndOfCommand();
            if (command == "CREATE")
            {
                // A trailing delimiter only says that the mailbox will hold others.
                folder = folder.TrimEnd('/');
            }

            var e = new IMAP_e_Folder(tag, folder, command);
            EventHandler<IMAP_e_Folder> handler = command == "CREATE" ? this.Create : command == "DELETE" ? this.Delete : command == "SUBSCRIBE" ? this.Subscribe : this.Unsubscribe;
            handler?.Invoke(this, e);
            this.Respond(e.Response);
        }

        private void DoRename(string tag)
        {
            string currentFolder = this.Mailbox();
            string newFolder = this.Mailbox();
            this.EndOfCommand();
            var e = new IMAP_e_Rename(tag, currentFolder, newFolder);
            this.Rename?.Invoke(this, e);
            this.Respond(e.Response);
        }

        private void DoQuota(string tag, string command)
        {
            this.reader.Space();
            string name = this.reader.AString();
            this.EndOfCommand();
            if (command == "GETQUOTAROOT")
            {
                var e = new IMAP_e_GetQuotaRoot(tag, IMAP_Utils.DecodeMailbox(name));
                this.GetQuotaRoot?.Invoke(this, e);
                e.QuotaRootResponses.ForEach(r => this.WriteLine(r.ToWire()));
                e.QuotaResponses.ForEach(r => this.WriteLine(r.ToWire()));
                this.Respond(e.Response);
            }
            else
            {
                var e = new IMAP_e_GetQuota(tag, name);
                this.GetQuota?.Invoke(this, e);
                e.QuotaResponses.ForEach(r => this.WriteLine(r.ToWire()));
                this.Respond(e.Response);
            }
        }

        private void DoAcl(string tag, string command)
        {
            string folder = this.Mailbox();
            string identifier = null;
            if (command == "SETACL" || command == "DELETEACL" || command == "LISTRIGHTS")
            {
                this.reader.Space();
                identifier = this.reader.AString();
            }

            if (command == "SETACL")
            {
                this.reader.Space();
                this.reader.AString();
            }

            this.EndOfCommand();
            switch (command)
            {
                case "GETACL":
                    var getAcl = new IMAP_e_GetAcl(tag, folder);
                    this.GetAcl?.Invoke(this, getAcl);
                    getAcl.AclResponses.ForEach(r => this.WriteLine(r.ToWire()));
                    this.Respond(getAcl.Response);
                    break;
                case "SETACL":
                    var setAcl = new IMAP_e_SetAcl(tag);
                    this.SetAcl?.Invoke(this, setAcl);
                    this.Respond(setAcl.Response);
                    break;
                case "DELETEACL":
                    var deleteAcl = new IMAP_e_DeleteAcl(tag);
                    this.DeleteAcl?.Invoke(this, deleteAcl);
                    this.Respond(deleteAcl.Response);
                    break;
                case "LISTRIGHTS":
                    this.ListRights?.Invoke(this, new IMAP_e_ListRights());
                    this.WriteLine("* LISTRIGHTS " + IMAP_Utils.EncodeMailbox(folder) + " " + IMAP_Utils.Quote(identifier) + " \"\" "
                        + string.Join(" ", IMAP_Utils.ACL_to_String(IMAP_ACL_Flags.All).ToCharArray()));
                    this.Respond(new IMAP_r_ServerStatus(tag, "OK", "LISTRIGHTS completed."));
                    break;
                default:
                    var myRights = new IMAP_e_MyRights(tag, folder);
                    this.MyRights?.Invoke(this, myRights);
                    if (myRights.MyRightsResponse != null)
                    {
                        this.WriteLine(myRights.MyRightsResponse.ToWire());
                    }

                    this.Respond(myRights.Response);
                    break;
            }
        }

        private void DoSelect(string tag, bool examine)
        {
            string folder = this.Mailbox();
            this.EndOfCommand();
            this.Deselect();

            var e = new IMAP_e_Select(tag, folder);
            this.Select?.Invoke(this, e);
            if (e.ErrorResponse != null)
            {
                this.Respond(e.ErrorResponse);
                return;
            }

            this.messages = this.LoadMessages(folder);
            this.SelectedFolderName = folder;
            this.readOnly = examine;

            string permanent = IMAP_Utils.FlagsToWire(SystemFlags, false);
            this.WriteLine("* FLAGS " + IMAP_Utils.FlagsToWire(SystemFlags.Concat(e.Flags).Distinct(StringComparer.OrdinalIgnoreCase), false));
            this.WriteLine("* OK [PERMANENTFLAGS " + (examine ? "()" : permanent.Substring(0, permanent.Length - 1) + " \\*)") + "] Flags permitted.");
            this.WriteLine("* " + this.messages.Count.ToString(CultureInfo.InvariantCulture) + " EXISTS");
            this.WriteLine("* 0 RECENT");
            int firstUnseen = this.messages.FindIndex(m => !IMAP_Utils.HasFlag(m.Flags, "Seen"));
            if (firstUnseen >= 0)
            {
                this.WriteLine("* OK [UNSEEN " + (firstUnseen + 1).ToString(CultureInfo.InvariantCulture) + "] First unseen message.");
            }

            this.WriteLine("* OK [UIDVALIDITY " + e.FolderUID.ToString(CultureInfo.InvariantCulture) + "] UIDs valid.");
            long uidNext = this.messages.Count == 0 ? 1 : this.messages[this.messages.Count - 1].UID + 1;
            this.WriteLine("* OK [UIDNEXT " + uidNext.ToString(CultureInfo.InvariantCulture) + "] Predicted next UID.");
            this.Respond(new IMAP_r_ServerStatus(tag, "OK", examine ? "[READ-ONLY] EXAMINE completed." : "[READ-WRITE] SELECT completed."));
        }

        private void DoStatus(string tag)
        {
            string folder = this.Mailbox();
            this.reader.Space();
            string[] items = this.reader.List().Select(i => i.ToUpperInvariant()).ToArray();
            this.EndOfCommand();

            var e = new IMAP_e_MessagesStatus(folder, items);
            this.GetMessagesStatus?.Invoke(this, e);
            if (e.HasBadInput)
            {
                this.Respond(new IMAP_r_ServerStatus(tag, "BAD", "Unknown STATUS item."));
                return;
            }

            long uidValidity = 0;
            if (e.HasFolderUidRequest)
            {
                var select = new IMAP_e_Select(tag, folder);
                this.Select?.Invoke(this, select);
                if (select.ErrorResponse != null)
                {
                    this.Respond(select.ErrorResponse);
                    return;
                }

                uidValidity = select.FolderUID;
            }

            var values = new List<string>();
            foreach (string item in items)
            {
                long value = item == "MESSAGES" ? e.Exists : item == "RECENT" ? e.Recent : item == "UIDNEXT" ? e.UidNext : item == "UNSEEN" ? e.Unseen : uidValidity;
                values.Add(item + " " + value.ToString(CultureInfo.InvariantCulture));
            }

            this.WriteLine("* STATUS " + IMAP_Utils.EncodeMailbox(folder) + " (" + string.Join(" ", values) + ")");
            this.Respond(new IMAP_r_ServerStatus(tag, "OK", "STATUS completed."));
        }

        private void DoAppend(string tag)
        {
            string folder = this.Mailbox();
            this.reader.Space();
            string[] flags = new string[0];
            if (this.reader.Peek == '(')
            {
                flags = this.reader.List().Select(IMAP_Utils.FlagFromWire).Where(f => !string.Equals(f, "Recent", StringComparison.OrdinalIgnoreCase)).ToArray();
                this.reader.Space();
            }

            DateTime internalDate = DateTime.MinValue;
            if (this.reader.Peek == '"')
            {
                internalDate = IMAP_Utils.ParseDateTime(this.reader.AString());
                this.reader.Space();
            }

            if (!this.reader.TryLiteral(out long size, out bool sync))
            {
                throw new FormatException("Message literal expected.");
            }

            var e = new IMAP_e_Append(tag, folder, flags, internalDate);
            try
            {
                this.Append?.Invoke(this, e);
            }
            catch (Exception x)
            {
                e.Stream = null;
                e.Response = new IMAP_r_ServerStatus(tag, "NO", "Error: " + x.Message);
            }

            if (e.Stream == null || !e.Response.IsOk)
            {
                // The client sends a synchronizing literal only after the continuation request.
                if (!sync)
                {
                    this.reader.ReadLiteral(Stream.Null, size, false);
                }

                this.Respond(e.Response.IsOk ? new IMAP_r_ServerStatus(tag, "NO", "APPEND failed.") : e.Response);
                return;
            }

            this.reader.ReadLiteral(e.Stream, size, sync);
            this.EndOfCommand();
            e.OnCompleted();
            if (e.Response.IsOk && this.IsSelected(folder))
            {
                this.Poll();
            }

            this.Respond(e.Response);
        }

        private void DoSearch(string tag, bool uid)
        {
            this.reader.Space();
            IMAP_Search_Key criteria = IMAP_Search_Parser.Parse(this.reader);
            var e = new IMAP_e_Search(tag, criteria);
            this.Search?.Invoke(this, e);
            if (e.Response.IsOk)
            {
                Dictionary<long, int> seqByUid = this.SequenceNumbers();
                IEnumerable<long> numbers = uid ? e.Uids : e.Uids.Where(seqByUid.ContainsKey).Select(u => (long)seqByUid[u]);
                this.WriteLine("* SEARCH" + string.Concat(numbers.Distinct().OrderBy(n => n).Select(n => " " + n.ToString(CultureInfo.InvariantCulture))));
            }

            this.Respond(e.Response);
        }

        private void DoFetch(string tag, bool uid)
        {
            this.reader.Space();
            IMAP_t_SeqSet set = IMAP_t_SeqSet.Parse(this.reader.Atom());
            this.reader.Space();
            List<IMAP_Fetch_Item> items = IMAP_Fetch_Item.ParseList(this.reader);
            this.EndOfCommand();
            if (uid && !items.Any(i => i.Name == "UID"))
            {
                items.Insert(0, IMAP_Fetch_Item.Create("UID"));
            }

            List<IMAP_MessageInfo> targets = this.Resolve(set, uid);
            var seenNow = new HashSet<long>();
            if (!this.readOnly && items.Any(i => i.SetsSeen))
            {
                // Fetching a body section sets \Seen (RFC 3501 6.4.5); the handler stores it like a STORE.
                List<IMAP_MessageInfo> unseen = targets.Where(m => !IMAP_Utils.HasFlag(m.Flags, "Seen")).ToList();
                var stored = new List<IMAP_MessageInfo>();
                if (unseen.Count > 0 && this.RunBatch(() => unseen.ForEach(m =>
                    {
                        var store = new IMAP_e_Store(tag, this.SelectedFolderName, m, IMAP_Flags_SetType.Add, new[] { "Seen" });
                        this.Store?.Invoke(this, store);
                        if (store.Response.IsOk)
                        {
                            stored.Add(m);
                        }
                    })))
                {
                    foreach (IMAP_MessageInfo m in stored)
                    {
                        m.Flags = IMAP_Utils.MessageFlagsAdd(m.Flags, new[] { "Seen" });
                        seenNow.Add(m.UID);
                    }
                }
            }

            Dictionary<long, int> seqByUid = this.SequenceNumbers();
            IMAP_Fetch_DataType? dataType = items.Select(i => i.DataType).Max();
            if (dataType == null)
            {
                targets.ForEach(m => this.WriteBytes(IMAP_Fetch_Renderer.Render(seqByUid[m.UID], m, null, items, seenNow.Contains(m.UID))));
                this.Respond(new IMAP_r_ServerStatus(tag, "OK", "FETCH completed."));
                return;
            }

            var e = new IMAP_e_Fetch(tag, targets.ToArray(), dataType.Value, (info, message) =>
            {
                if (seqByUid.TryGetValue(info.UID, out int seqNo))
                {
                    this.WriteBytes(IMAP_Fetch_Renderer.Render(seqNo, info, message.Message, items, seenNow.Contains(info.UID)));
                }
            });
            this.Fetch?.Invoke(this, e);
            this.Respond(e.Response);
        }

        private void DoStore(string tag, bool uid)
        {
            this.reader.Space();
            IMAP_t_SeqSet set = IMAP_t_SeqSet.Parse(this.reader.Atom());
            this.reader.Space();
            string item = this.reader.Atom().ToUpperInvariant();
            this.reader.Space();
            var wireFlags = new List<string>();
            if (this.reader.Peek == '(')
            {
                wireFlags = this.reader.List();
            }
            else
            {
                wireFlags.Add(this.reader.Atom());
                while (!this.reader.AtEnd)
                {
                    this.reader.Space();
                    wireFlags.Add(this.reader.Atom());
                }
            }

            this.EndOfCommand();
            bool silent = item.EndsWith(".SILENT", StringComparison.Ordinal);
            string kind = silent ? item.Substring(0, item.Length - ".SILENT".Length) : item;
            IMAP_Flags_SetType setType = kind == "FLAGS" ? IMAP_Flags_SetType.Replace
                : kind == "+FLAGS" ? IMAP_Flags_SetType.Add
                : kind == "-FLAGS" ? IMAP_Flags_SetType.Remove
                : throw new FormatException("Unknown STORE item '" + item + "'.");
            string[] flags = wireFlags.Select(IMAP_Utils.FlagFromWire).Where(f => !string.Equals(f, "Recent", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (this.readOnly)
            {
                this.Respond(ReadOnly(tag));
                return;
            }

            var changes = new List<KeyValuePair<IMAP_MessageInfo, string[]>>();
            IMAP_r_ServerStatus failure = null;
            List<IMAP_MessageInfo> targets = this.Resolve(set, uid);
            bool saved = this.RunBatch(() => targets.ForEach(m =>
            {
                var e = new IMAP_e_Store(tag, this.SelectedFolderName, m, setType, flags);
                this.Store?.Invoke(this, e);
                if (!e.Response.IsOk)
                {
                    failure = e.Response;
                    return;
                }

                string[] newFlags = setType == IMAP_Flags_SetType.Add ? IMAP_Utils.MessageFlagsAdd(m.Flags, flags)
                    : setType == IMAP_Flags_SetType.Remove ? IMAP_Utils.MessageFlagsRemove(m.Flags, flags)
                    : flags;
                changes.Add(new KeyValuePair<IMAP_MessageInfo, string[]>(m, newFlags));
            }));
            if (!saved)
            {
                this.Respond(new IMAP_r_ServerStatus(tag, "NO", "STORE failed: the changes could not be saved."));
                return;
            }

            Dictionary<long, int> seqByUid = this.SequenceNumbers();
            var flagItems = new List<IMAP_Fetch_Item> { IMAP_Fetch_Item.Create("FLAGS") };
            if (uid)
            {
                flagItems.Insert(0, IMAP_Fetch_Item.Create("UID"));
            }

            foreach (KeyValuePair<IMAP_MessageInfo, string[]> change in changes)
            {
                change.Key.Flags = change.Value;
                if (!silent)
                {
                    this.WriteBytes(IMAP_Fetch_Renderer.Render(seqByUid[change.Key.UID], change.Key, null, flagItems, false));
                }
            }

            this.Respond(failure ?? new IMAP_r_ServerStatus(tag, "OK", "STORE completed."));
        }

        private void DoCopy(string tag, bool uid)
        {
            this.reader.Space();
            IMAP_t_SeqSet set = IMAP_t_SeqSet.Parse(this.reader.Atom());
            string folder = this.Mailbox();
            this.EndOfCommand();
            List<IMAP_MessageInfo> targets = this.Resolve(set, uid);
            if (targets.Count == 0)
            {
                this.Respond(new IMAP_r_ServerStatus(tag, "OK", "COPY completed."));
                return;
            }

            var e = new IMAP_e_Copy(tag, this.SelectedFolderName, folder, targets.ToArray());
            this.Copy?.Invoke(this, e);
            if (e.Response.IsOk && this.IsSelected(folder))
            {
                this.Poll();
            }

            this.Respond(e.Response);
        }

        /// <summary>
        /// Removes the messages with \Deleted (within the UID set, when one is given) and returns the completion.
        /// </summary>
        private IMAP_r_ServerStatus ExpungeDeleted(string tag, IMAP_t_SeqSet uidSet, bool silent)
        {
            long largest = this.messages.Count == 0 ? 0 : this.messages[this.messages.Count - 1].UID;
            List<IMAP_MessageInfo> targets = this.messages.Where(m => IMAP_Utils.HasFlag(m.Flags, "Deleted") && (uidSet == null || uidSet.Contains(m.UID, largest))).ToList();
            var removed = new HashSet<IMAP_MessageInfo>();
            IMAP_r_ServerStatus failure = null;
            if (targets.Count > 0 && !this.RunBatch(() => targets.ForEach(m =>
                {
                    var e = new IMAP_e_Expunge(tag, m);
                    this.Expunge?.Invoke(this, e);
                    if (e.Response.IsOk)
                    {
                        removed.Add(m);
                    }
                    else
                    {
                        failure = e.Response;
                    }
                })))
            {
                return new IMAP_r_ServerStatus(tag, "NO", "EXPUNGE failed: the changes could not be saved.");
            }

            for (int i = this.messages.Count - 1; i >= 0; i--)
            {
                if (removed.Contains(this.messages[i]))
                {
                    if (!silent)
                    {
                        this.WriteLine("* " + (i + 1).ToString(CultureInfo.InvariantCulture) + " EXPUNGE");
                    }

                    this.messages.RemoveAt(i);
                }
            }

            return failure ?? new IMAP_r_ServerStatus(tag, "OK", "EXPUNGE completed.");
        }

        /// <summary>
        /// Raises Batch begin, runs the per-message events and raises Batch end; false when the end failed.
        /// </summary>
        private bool RunBatch(Action body)
        {
            var end = new IMAP_e_Batch(false);
            try
            {
                this.Batch?.Invoke(this, new IMAP_e_Batch(true));
                body();
            }
            finally
            {
                this.Batch?.Invoke(this, end);
            }

            return !end.Failed;
        }

        /// <summary>
        /// Asks whether the selected mailbox changed and, if so, sends what changed: EXPUNGE, FETCH (FLAGS), EXISTS.
        /// </summary>
        private void Poll()
        {
            if (this.SelectedFolderName == null)
            {
                return;
            }

            var check = new IMAP_e_MessagesInfo(this.SelectedFolderName, true);
            this.GetMessagesInfo?.Invoke(this, check);
            if (!check.Changed)
            {
                return;
            }

            Dictionary<long, IMAP_MessageInfo> fresh = this.LoadMessages(this.SelectedFolderName).ToDictionary(m => m.UID);
            for (int i = this.messages.Count - 1; i >= 0; i--)
            {
                if (!fresh.ContainsKey(this.messages[i].UID))
                {
                    this.WriteLine("* " + (i + 1).ToString(CultureInfo.InvariantCulture) + " EXPUNGE");
                    this.messages.RemoveAt(i);
                }
            }

            var flagItems = new List<IMAP_Fetch_Item> { IMAP_Fetch_Item.Create("FLAGS") };
            for (int i = 0; i < this.messages.Count; i++)
            {
                IMAP_MessageInfo current = fresh[this.messages[i].UID];
                fresh.Remove(current.UID);
                bool flagsChanged = !new HashSet<string>(current.Flags, StringComparer.OrdinalIgnoreCase).SetEquals(this.messages[i].Flags);
                this.messages[i] = current;
                if (flagsChanged)
                {
                    this.WriteBytes(IMAP_Fetch_Renderer.Render(i + 1, current, null, flagItems, false));
                }
            }

            if (fresh.Count > 0)
            {
                this.messages.AddRange(fresh.Values.OrderBy(m => m.UID));
                this.WriteLine("* " + this.messages.Count.ToString(CultureInfo.InvariantCulture) + " EXISTS");
            }
        }

        /// <summary>
        /// Gets the messages of a mailbox in ascending UID order.
        /// </summary>
        private List<IMAP_MessageInfo> LoadMessages(string folder)
        {
            var e = new IMAP_e_MessagesInfo(folder, false);
            this.GetMessagesInfo?.Invoke(this, e);
            return e.MessagesInfo.OrderBy(m => m.UID).ToList();
        }

        /// <summary>
        /// Gets the messages of the selected mailbox whose sequence numbers (or UIDs) are in the set.
        /// </summary>
        private List<IMAP_MessageInfo> Resolve(IMAP_t_SeqSet set, bool uid)
        {
            long largest = uid ? (this.messages.Count == 0 ? 0 : this.messages[this.messages.Count - 1].UID) : this.messages.Count;
            return this.messages.Where((m, i) => set.Contains(uid ? m.UID : i + 1, largest)).ToList();
        }

        private Dictionary<long, int> SequenceNumbers()
        {
            var result = new Dictionary<long, int>();
            for (int i = 0; i < this.messages.Count; i++)
            {
                result[this.messages[i].UID] = i + 1;
            }

            return result;
        }

        private bool IsSelected(string folder)
        {
            return string.Equals(folder, this.SelectedFolderName, StringComparison.OrdinalIgnoreCase);
        }

        private void Deselect()
        {
            this.SelectedFolderName = null;
            this.messages = new List<IMAP_MessageInfo>();
            this.readOnly = false;
        }

        /// <summary>
        /// Reads a space and a mailbox name, decoded from modified UTF-7.
        /// </summary>
        private string Mailbox()
        {
            this.reader.Space();
            return IMAP_Utils.DecodeMailbox(this.reader.AString());
        }

        private void EndOfCommand()
        {
            if (!this.reader.AtEnd)
            {
                throw new FormatException("Unexpected characters at the end of the command.");
            }
        }

        private static IMAP_r_ServerStatus ReadOnly(string tag)
        {
            return new IMAP_r_ServerStatus(tag, "NO", "The mailbox is read-only.");
        }

        private void Respond(IMAP_r_ServerStatus response)
        {
            this.Log("S: " + response.ToWire());
            this.WriteLine(response.ToWire());
        }

        private void WriteLine(string line)
        {
            this.WriteBytes(Encoding.UTF8.GetBytes(line + "\r\n"));
        }

        private void WriteBytes(byte[] data)
        {
            this.stream.Write(data, 0, data.Length);
        }

        private void Log(string text)
        {
            this.server.Logger?.AddText(this.ID, text);
        }
    }
}
