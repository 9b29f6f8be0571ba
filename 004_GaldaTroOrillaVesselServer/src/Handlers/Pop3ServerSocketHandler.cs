/*
 * Runs the POP3 protocol for one socket connection as a state machine, driven by the receive,
 * send, poll and async-action events that SetupHandlers wires to the base handler. A new
 * connection either starts TLS at once, or waits briefly to see whether the client's first byte
 * opens a TLS handshake, and otherwise gets a greeting that carries the APOP timestamp. Incoming
 * bytes are split into lines at _EndOfLine in ProcessReceivedData, and OnNewLineReceived
 * dispatches each line by the current state and its first four characters. USER/PASS or APOP
 * authentication loads the mailbox folder into parallel arrays, and their positions serve as
 * message numbers for the rest of the session. DELE only marks messages, RSET clears the marks,
 * and QUIT applies them in CommitTransaction, while RETR and TOP hand a stream to _OnHandleSend,
 * which sends it chunk by chunk.
 */
using FrameworkClasses.Configuration;
using FrameworkClasses.Helpers;
using FrameworkClasses.MemoryManagement;
using FrameworkClasses.Security;
using Ninject;
using Org.BouncyCastle.Asn1.X509;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.FileManifests;
using GaldaTro.Orilla.Common.Models.Messages;
using GaldaTro.Orilla.Vessel.Server.Imap;
using AsyncSocketHandlerLib.Handlers;
using AsyncSocketHandlerLib.Logging;
using AsyncSocketHandlerLib.Arguments;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    /// <summary>
    /// Every session field below is per connection, and _OnHandleInitialize and _OnHandleReset put
    /// most of them back to their starting values; _state decides which commands OnNewLineReceived
    /// accepts and what _OnHandleSend and _OnHandleAsyncAction do next.
    /// </summary>
    public class Pop3ServerSocketHandler : SocketHandlerBase
    {
        /// <summary>
        /// ProcessReceivedData searches for this sequence and then removes two bytes after each
        /// popped line, so the removal count must stay equal to this array's length.
        /// </summary>
        private static readonly byte[] _EndOfLine = new byte[] { 0x0d, 0x0a };
        /// <summary>
        /// This is _EndOfLine followed by _EndOfMessageTerminator; ReadFromMessageFileStream uses
        /// it when a raw message's last byte did not leave the output at a line start, so the
        /// terminator still gets a line of its own.
        /// </summary>
        private static readonly byte[] _EndOfMessageSequence = new byte[] { 0x0d, 0x0a, 0x2e, 0x0d, 0x0a };
        /// <summary>
        /// Appended after a raw message whose last chunk already ended at a line start; TOP output
        /// carries its own closing line instead and gets neither sequence.
        /// </summary>
        private static readonly byte[] _EndOfMessageTerminator = new byte[] { 0x2e, 0x0d, 0x0a };

        /// <summary>
        /// Bit mask tested against _userMailbox.AccountType in CheckForForcedVesselShoreConnection;
        /// the test passes whenever this bit is set, whatever other bits are set with it.
        /// </summary>
        private const uint PersonalOutlookSyncAccountType = 4;

        /// <summary>
        /// Full paths of messages marked by DELE; nothing is removed from disk until QUIT reaches
        /// CommitTransaction, and RSET empties the list. Entries stay here after a failed commit.
        /// </summary>
        private readonly List<string> _deletedFiles = new List<string>();

        private readonly AutoLoadedOrillaVesselServerConfiguration _configuration;
        private readonly ImapEventHub _imapEventHub;
        /// <summary>
        /// Path of the message currently being sent by RETR; it is reset to empty once the stream
        /// is finished, so a later TOP stream finds it empty and reports no retrieval.
        /// </summary>
        private string _currentRetrievingFile = string.Empty;
        /// <summary>
        /// Manifest loaded when RETR starts; HandleCurrentRetrieveComplete takes it and reloads it
        /// from disk if this load failed.
        /// </summary>
        private MessageFileManifest _currentRetrievingManifest;
        /// <summary>
        /// Set when the message file gave fewer bytes than its reported length; a truncated
        /// retrieve is never reported as retrieved.
        /// </summary>
        private bool _currentRetrieveTruncated;
        /// <summary>
        /// Bytes still to be read from _mailContentStream, counted before dot-stuffing; when it
        /// reaches zero the stream is closed and the state returns to Request.
        /// </summary>
        private ulong _bytesLeft;
        /// <summary>
        /// Set in the greeting and used as the prefix of the APOP digest, so APOP can only succeed
        /// against the timestamp this connection was sent.
        /// </summary>
        private string _serverTimestamp = string.Empty;
        private readonly ASCIIEncoding _asciiEncoding = new ASCIIEncoding();
        private bool _isAuthenticated;
        /// <summary>
        /// Message file paths captured by InitializeTransaction; message number N always means
        /// index N-1 for the whole session, and DELE never renumbers.
        /// </summary>
        private string[] _mailboxFiles;
        /// <summary>
        /// Sizes parallel to _mailboxFiles, read at login; LIST reports them and DELE subtracts
        /// them from _totalMessageSize.
        /// </summary>
        private long[] _mailboxFileSizes;
        private Stream _mailContentStream;
        private Pop3ServerSocketHandlerState _state;
        private OrillaVesselServerConfigurationTenantMailbox _userMailbox;
        private OrillaVesselServerConfigurationTenant _userTenant;
        private string _userName = string.Empty;
        private string _userPassword;

        /// <summary>
        /// Size of the messages not marked deleted; DELE lowers it and RSET restores it from
        /// _totalMessageSizeAll.
        /// </summary>
        private ulong _totalMessageSize;
        /// <summary>
        /// Size of every message found at login; it is kept only so that RSET can undo the DELE
        /// subtractions.
        /// </summary>
        private ulong _totalMessageSizeAll;
        /// <summary>
        /// Count of the messages not marked deleted; RSET resets it to the length of _mailboxFiles.
        /// </summary>
        private ulong _totalMessageCount;
        /// <summary>
        /// Passed by ref to RxBuffer.IndexOf so that a search can carry its position across
        /// receives; it is set back to zero whenever a line is removed, because the buffer then
        /// shifts.
        /// </summary>
        private int _lastEoLsearchIndex;
        /// <summary>
        /// True when the next byte sent to the client begins a line; dot-stuffing needs this across
        /// chunk boundaries, and it picks the end-of-message sequence.
        /// </summary>
        private bool _atLineStart = true;
        /// <summary>
        /// True for RETR (file bytes need dot-stuffing and a terminator) and false for TOP (the
        /// text is already stuffed and terminated).
        /// </summary>
        private bool _streamIsRawMessage;
        /// <summary>
        /// Tenant of the listening configuration; when it is null, STLS is refused and a handshake
        /// byte is answered with the plain greeting, because certificate creation needs its domain
        /// names and UID.
        /// </summary>
        private OrillaVesselServerConfigurationTenant _serverPortTenant;

        /// <summary>
        /// Ninject supplies this constructor; the configuration and event hub stay here, and
        /// everything else goes to SocketHandlerBase.
        /// </summary>
        [Inject]
        public Pop3ServerSocketHandler(IKernel kernel, IMemoryManagerConfiguration memoryConfiguration, IServiceMemoryManager memoryManager, AutoLoadedOrillaVesselServerConfiguration configuration, string serviceName, IServiceLogger logger, ImapEventHub imapImapEventHub, object pool = null) : base(kernel, memoryConfiguration, memoryManager, serviceName, logger, pool)
        {
            _configuration = configuration;
            _imapEventHub = imapImapEventHub;
        }

        private void OnNewLineReceived(HandleSocketBEventArgs e, string line)
        {
            // Every path below either sends a reply or sets Wait, so ProcessReceivedData always
            // stops after one line. Unknown commands, lines under four characters, and lines
            // arriving in states other than these three all fall through to the final "invalid
            // command".
            switch (_state)
            {
                case Pop3ServerSocketHandlerState.AuthRequest:
                case Pop3ServerSocketHandlerState.WaitingForPass:
                    // Commands are matched on their first four characters in upper case, so "user
                    // bob" is accepted; a bare "TOP" has only three characters and never matches
                    // the "TOP " case further down.
                    if (line.Length > 3)
                    {
                        // available: USER, PASS, QUIT, and optionally STLS
                        switch (line.ToUpperInvariant().Substring(0, 4))
                        {
                            case "STLS":
                                // STLS is refused while waiting for PASS and falls through to
                                // "invalid command", because the TLS switch would come between
                                // USER and PASS.
                                if (_state == Pop3ServerSocketHandlerState.AuthRequest)
                                {
                                    OnRequest_STLS(e);
                                    return;
                                }
                                break;
                            case "USER":
                                OnRequest_USER(e, line);
                                return;
                            case "PASS":
                                // A PASS that arrives before USER has only the AuthRequest state
                                // and also ends as "invalid command".
                                if (_state == Pop3ServerSocketHandlerState.WaitingForPass)
                                {
                                    OnRequest_WaitingForPASS(e, line);
                                    return;
                                }
                                break;
                            case "APOP":
                                OnRequest_APOP(e, line);
                                return;
                            case "NOOP":
                                OnRequest_NOOP(e);
                                return;
                            case "CAPA":
                                OnRequest_CAPA(e);
                                return;
                            case "QUIT":
                                OnRequest_QUIT(e);
                                return;
                        }
                    }
                    
                    break;

                case Pop3ServerSocketHandlerState.Request:
                    // here we have a validated and open mailbox
                    if (_userMailbox != null && !_userMailbox.Enabled)
                    {
                        SendLine(e, false, "mailbox is disabled");
                        OnRequest_QUIT(e);
                        return;
                    }

                    if (line.Length > 3)
                    {
                        // available: STAT, LIST, RETR, DELE, NOOP, RSET, TOP, UIDL, QUIT
                        switch (line.ToUpperInvariant().Substring(0, 4))
                        {
                            // STLS is still allowed after login; the StartTls handling returns to
                            // Request because _isAuthenticated is true.
                            case "STLS":
                                OnRequest_STLS(e);
                                return;
                            case "CAPA":
                                OnRequest_CAPA(e);
                                return;
                            // Accepted here only so that OnRequest_USER can answer with a state
                            // error, since it requires AuthRequest.
                            case "USER":
                                OnRequest_USER(e, line);
                                return;
                            case "STAT":
                                // _state is already Request inside this case, so
                                // HandledWhenNotInTransactionState passes through here and each
                                // command runs.
                                if (HandledWhenNotInTransactionState(e))
                                {
                                    return;
                                }
                                OnRequest_STAT(e);
                                return;
                            case "LIST":
                                if (HandledWhenNotInTransactionState(e))
                                {
                                    return;
                                }
                                OnRequest_LIST(e, line);
                                return;
                            case "RETR":
                                if (HandledWhenNotInTransactionState(e))
                                {
                                    return;
                                }
                                OnRequest_RETR(e, line);
                                return;
                            case "DELE":
                                if (HandledWhenNotInTransactionState(e))
                                {
                                    return;
                                }
                                OnRequest_DELE(e, line);
                                return;
                            case "NOOP":
                                if (HandledWhenNotInTransactionState(e))
                                {
                                    return;
                                }
                                OnRequest_NOOP(e);
                                return;
                            case "RSET":
                                if (HandledWhenNotInTransactionState(e))
                                {
                                    return;
                                }
                                OnRequest_RSET(e);
                                return;
                            // The space belongs to the match because "TOP" is only three letters;
                            // "TOP 1 5" matches, and "TOPX" does not.
                            case "TOP ":
                                if (HandledWhenNotInTransactionState(e))
                                {
                                    return;
                                }
                                OnRequest_TOP(e, line);
                                return;
                            case "UIDL":
                                if (HandledWhenNotInTransactionState(e))
                                {
                                    return;
                                }
                                OnRequest_UIDL(e, line);
                                return;
                            case "QUIT":
                                OnRequest_QUIT(e);
                                return;
                        }    
                    }

                    break;
            }

            // Reached by every line that no case above handled, including commands that arrive in
            // the wrong authentication state.
            SendLine(e, false, "invalid command");
        }

#region STLS command

        /// <summary>
        /// Only switches the state and replies; after the +OK has been sent, _OnHandleSend sees
        /// StartTls and waits, and the StartTls case in _OnHandleAsyncAction performs the
        /// handshake.
        /// </summary>
        private void OnRequest_STLS(HandleSocketBEventArgs e)
        {
            // A second STLS on a connection that is already encrypted is refused, which covers
            // connections that began with TLS.
            if (SslStarted)
            {
                SendLine(e, false, "invalid state for command");
                return;
            }

            if (_serverPortTenant is null)
            {
                SendLine(e, false, "TLS not available due to temporary reason");
                return;
            }

            SetState(Pop3ServerSocketHandlerState.StartTls);
            SendLine(e, true, "TLS go ahead");
        }

#endregion

#region CAPA command

        /// <summary>
        /// Sends a multi-line reply: +OK, then one capability per line without a status prefix,
        /// then a lone "." line that ends the list.
        /// </summary>
        private void OnRequest_CAPA(HandleSocketBEventArgs e)
        {
            // +OK Capability list follows
            // capa_list = *(capa_tag [SP capa_arg])
            // capa = capa_tag [SP capa_arg] CRLF
            // capa_tag =  1*(ALPHA / DIGIT / "_" / "-" / ".")
            SendLine(e, true, "CAPA list follows");
            SendLine(e, "STLS");
            SendLine(e, "USER");
            SendLine(e, "UIDL");
            SendLine(e, "TOP");
            SendLine(e, "IMPLEMENTATION GaldaTro Orilla Mail");
            SendLine(e, ".");
        }

#endregion

#region USER command

        private void OnRequest_USER(HandleSocketBEventArgs e, string line)
        {
            // At least six characters means "USER " plus one character of name; the name after the
            // prefix is used as sent, without trimming or case folding, unlike APOP.
            if (_state != Pop3ServerSocketHandlerState.AuthRequest || line.Length < 6)
            {
                SendLine(e, false, "invalid state for command");
                return;
            }

            var userName = line.Substring(5);
            // A new USER drops any earlier login flag before the lookup, so a failed lookup cannot
            // leave an authenticated session behind.
            _isAuthenticated = false;

            // An unknown, missing or disabled mailbox gets the same reply and the state stays
            // AuthRequest; _userMailbox and _userTenant may still hold whatever the lookup
            // returned.
            if (!_configuration.TryFindMailboxBySearchString(userName, out _userMailbox, out _userTenant, false) || _userMailbox is null || !_userMailbox.Enabled)
            {
                SendLine(e, false, "mailbox does not exist");
                return;
            }

            _userName = userName;
            SetState(Pop3ServerSocketHandlerState.WaitingForPass);
            SendLine(e, true, "send password");
        }

#endregion

#region PASS command

        /// <summary>
        /// Stores the password and then either authenticates at once or defers the check to
        /// _OnHandleAsyncAction through the DelayingPass state.
        /// </summary>
        private void OnRequest_WaitingForPASS(HandleSocketBEventArgs e, string line)
        {
            if (_state != Pop3ServerSocketHandlerState.WaitingForPass)
            {
                SendLine(e, false, "send USER first");
                return;
            }

            if (line.Length < 6)
            {
                SendLine(e, false, "send PASS [password]");
                return;
            }

            // Everything after "PASS " becomes the password, spaces included; ProcessReceivedData
            // has already masked this line in its log.
            _userPassword = line.Substring(5);

            // When HadRecentActivity returns false for this key and user name within five seconds,
            // the state becomes DelayingPass and the handler waits; _OnHandleAsyncAction then
            // sleeps five seconds before calling OnRequest_WaitingForPASS_Authenticate.
            if (!TaskHelpers.HadRecentActivity("Pop3MailBoxAuthentication", _userName, TimeSpan.FromSeconds(5)))
            {
                SetState(Pop3ServerSocketHandlerState.DelayingPass);
                e.NextAction = NextRequestedHandlerAction.Wait;
                return;
            }

            OnRequest_WaitingForPASS_Authenticate(e);
        }

        /// <summary>
        /// Compares against one of two passwords depending on the tenant's SoftDisabled flag: the
        /// normal Password when it is off and InternalPassword when it is on. Either failure sends
        /// the client back to AuthRequest, so USER must be sent again.
        /// </summary>
        private void OnRequest_WaitingForPASS_Authenticate(HandleSocketBEventArgs e)
        {
            var effectiveDisabled = _userTenant.ServerSettings.VesselServer.Pop3Server.SoftDisabled;
           
            if (!effectiveDisabled && _userPassword != _userMailbox.Password)
            {
                SecurityLogger.Log($"Login failure on POP3 server, method USER/PASS, user name: {_userName}\r\n", true);
                VesselServerStatus.Instance.AddMessage(MessageLevel.Warning, "Pop3Server", $"A login attempt failed while connecting to the POP3 server (user: {_userName}).");

                SendLine(e, false, "Access denied");
                SetState(Pop3ServerSocketHandlerState.AuthRequest);
                return;
            }

            if (effectiveDisabled && _userPassword != _userMailbox.InternalPassword)
            {
                SecurityLogger.Log($"Login failure on disabled POP3 server, method USER/PASS, user name: {_userName}\r\n", true);
                VesselServerStatus.Instance.AddMessage(MessageLevel.Warning, "Pop3Server", $"A login attempt failed while connecting to the disabled POP3 server (user: {_userName}).");

                // The IMAP hint is added only when the tenant's IMAP server is enabled, and it
                // names that server's configured port.
                SendLine(e, false, "Access denied, POP3 is disabled." + (_userTenant.ServerSettings.VesselServer.ImapServer.Enabled ? $" You can use the IMAP server on port {_userTenant.ServerSettings.VesselServer.ImapServer.Port} instead." : ""));
                SetState(Pop3ServerSocketHandlerState.AuthRequest);
                return;
            }

            VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "Pop3Server", $"A mail client has successfully connected to the POP3 server (user '{_userMailbox.PrimaryAccount}').");
            _isAuthenticated = true;
            // Success clears the activity entry that the delay check looks up under the same key
            // and user name.
            TaskHelpers.ClearOutCurrentlyActiveExpiration("Pop3MailBoxAuthentication", _userName);
            // InitializeTransaction must run before the +OK, because the greeting reports the
            // counts it computes; if it throws, the state is not switched to Request.
            InitializeTransaction();
            SetState(Pop3ServerSocketHandlerState.Request);
            SendLine(e, true, $"maildrop ready {_totalMessageCount} {_totalMessageSize}");
            CheckForForcedVesselShoreConnection();
        }

        /// <summary>
        /// For mailboxes with the flag bit set, two logins less than ten seconds apart try the
        /// out-queue lock for the tenant; LastPop3Login is then updated on every such login. For
        /// example, logins at 12:00:00 and 12:00:07 are 7 s apart, so the second one triggers.
        /// </summary>
        private void CheckForForcedVesselShoreConnection()
        {
            if ((_userMailbox.AccountType & PersonalOutlookSyncAccountType) == PersonalOutlookSyncAccountType)
            {
                // LastPop3Login holds DateTime.UtcNow.Ticks, so rebuilding it with new
                // DateTime(ticks) and subtracting it from UtcNow compares like with like; zero
                // means no earlier login was recorded.
                if (_userMailbox.LastPop3Login > 0 && (DateTime.UtcNow - new DateTime(_userMailbox.LastPop3Login)) < TimeSpan.FromSeconds(10))
                {
                    // connection counts as mailcheck during vessel
                    var targetFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(_userTenant.TenantUid);
                    // The lock is released right after the log entry; only its acquisition matters
                    // here, and when someone else holds it nothing is logged.
                    if (TaskHelpers.TryLock("OrillaClient", targetFolder, out var taskInfo))
                    {
                        SecurityLogger.Log($"Vessel connection triggered by forced mailcheck, user name: {_userName}\r\n", true);
                        taskInfo.UnLock();
                    }
                }

                _userMailbox.LastPop3Login = DateTime.UtcNow.Ticks;
            }
        }
#endregion

#region APOP command

        private void OnRequest_APOP(HandleSocketBEventArgs e, string line)
        {
            if (_state != Pop3ServerSocketHandlerState.AuthRequest)
            {
                SendLine(e, false, "invalid state for command");
                return;
            }

            if (line.Length < 6)
            {
                SendLine(e, false, "send APOP [username] [digest]");
                return;
            }

            // Expects exactly "APOP name digest"; repeated spaces are tolerated because empty
            // entries are dropped, while any fourth token is rejected.
            var kw = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (kw.Length != 3 || string.IsNullOrWhiteSpace(kw[1]) || string.IsNullOrWhiteSpace(kw[2]))
            {
                SetState(Pop3ServerSocketHandlerState.AuthRequest);
                SendLine(e, false, "send APOP [username] [digest]");
                return;
            }

            _isAuthenticated = false;

            // Both the name and the digest are trimmed and lower-cased, so a digest sent in
            // upper-case hex still compares equal to a lower-case hash.
            _userName = kw[1].Trim().ToLowerInvariant();
            _userPassword = kw[2].Trim().ToLowerInvariant();
                
            // The mailbox must be found before the delay, because the digest check needs its
            // Password.
            if (!_configuration.TryFindMailboxBySearchString(_userName, out _userMailbox, out _userTenant, false) || _userMailbox is null || !_userMailbox.Enabled)
            {
                SendLine(e, false, "mailbox does not exist");
                return;
            }

            // Uses the same key and five-second throttle as PASS, deferring through DelayingApop
            // to _OnHandleAsyncAction.
            if (!TaskHelpers.HadRecentActivity("Pop3MailBoxAuthentication", _userName, TimeSpan.FromSeconds(5)))
            {
                SetState(Pop3ServerSocketHandlerState.DelayingApop);
                e.NextAction = NextRequestedHandlerAction.Wait;
                return;
            }

            OnRequest_WaitingForAPOP_Authenticate(e);
        }

        /// <summary>
        /// The expected digest is the MD5 hash of this connection's greeting timestamp followed by
        /// the mailbox Password; InternalPassword plays no part, so a soft-disabled server refuses
        /// APOP even when the digest is correct.
        /// </summary>
        private void OnRequest_WaitingForAPOP_Authenticate(HandleSocketBEventArgs e)
        {
            var result = MD5.CalculateMD5Hash(_serverTimestamp + _userMailbox.Password);
            var effectiveDisabled = _userTenant.ServerSettings.VesselServer.Pop3Server.SoftDisabled;

            if (_userPassword == result) // authentication OK
            {
                if (effectiveDisabled)
                {
                    SendLine(e, false, "access denied, POP server is soft disabled.");
                    SetState(Pop3ServerSocketHandlerState.AuthRequest);
                    return;
                }

                _isAuthenticated = true;
                // Unlike PASS, the vessel check runs here before the mailbox is loaded.
                CheckForForcedVesselShoreConnection();
                TaskHelpers.ClearOutCurrentlyActiveExpiration("Pop3MailBoxAuthentication", _userName);
                InitializeTransaction();
                SetState(Pop3ServerSocketHandlerState.Request);
                SendLine(e, true, $"maildrop ready {_totalMessageCount} {_totalMessageSize}");
                return;
            }

            // A failed APOP goes only to the security log, with no VesselServerStatus warning as
            // PASS failures have, and the client returns to AuthRequest.
            SecurityLogger.Log($"Login failure on POP3 server, method APOP, user name: {_userName}\r\n", true);

            SendLine(e, false, "access denied");
            SetState(Pop3ServerSocketHandlerState.AuthRequest);
        }
#endregion

#region Transaction State

#region STAT command

        private void OnRequest_STAT(HandleSocketBEventArgs e)
        {
            // Reports only messages not marked by DELE, using sizes read at login.
            SendLine(e, true, $"{_totalMessageCount} {_totalMessageSize}");
        }

#endregion

#region LIST command

        /// <summary>
        /// Without an argument, or with 0, it lists every message not marked deleted; with N it
        /// answers for message N alone. Numbers always refer to login order, so deleted messages
        /// leave gaps rather than shifting the rest.
        /// </summary>
        private void OnRequest_LIST(HandleSocketBEventArgs e, string line)
        {
            ulong n = 0;

            try
            {
                if (line.Contains(" "))
                {
                    // A missing or non-numeric value after the space, a negative one, or a double
                    // space that yields an empty token makes the conversion throw, and the catch
                    // turns that into a syntax error.
                    n = Convert.ToUInt64(line.Split(' ')[1].Trim());
                }
            }
            catch
            {
                SendLine(e, false, "invalid command syntax");
                return;
            }

            if (n == 0)
            {
                // read all
                var sb = new StringBuilder();
                // Example: three files of 100, 200 and 300 bytes with message 2 deleted give "2
                // messages (400 octets)", "1 100", "3 300" and ".", all in one +OK reply.
                sb.AppendLine($"{_totalMessageCount} messages ({_totalMessageSize} octets)");
                for (var i = 0; i < _mailboxFiles.Length; i++)
                {
                    if (_deletedFiles.IndexOf(_mailboxFiles[i]) >= 0)
                    {
                        continue;
                    }

                    sb.AppendLine($"{(i + 1)} {_mailboxFileSizes[i]}");
                }
                sb.Append(".");
                // AppendLine uses Environment.NewLine, so the text is normalised to CRLF for the
                // protocol; SendLine adds the final line break after the ".".
                SendLine(e, true, sb.ToString().Replace(Environment.NewLine, "\r\n"));
            }
            else
            {
                // n is at least 1 here, so n - 1 is a valid index once this upper bound has been
                // checked.
                if (n > Convert.ToUInt64(_mailboxFiles.Length))
                {
                    SendLine(e, false, "no such message");
                    return;
                }

                if (_deletedFiles.IndexOf(_mailboxFiles[n - 1]) >= 0)
                {
                    SendLine(e, false, $"message {n} already deleted");
                    return;
                }

                SendLine(e, true, $"{n} {_mailboxFileSizes[n - 1]}");
            }
        }
#endregion

#region Retrieve Command

        private void OnRequest_RETR(HandleSocketBEventArgs e, string line)
        {
            ulong msgIndex;
            try
            {
                // A missing argument makes Split return a single element, and the
                // IndexOutOfRangeException is caught like a format error.
                msgIndex = Convert.ToUInt64(line.Split(' ')[1].Trim());
            }
            catch
            {
                SendLine(e, false, "invalid command syntax");
                return;
            }

            if (msgIndex == 0 || msgIndex > Convert.ToUInt64(_mailboxFiles.Length))
            {
                SendLine(e, false, "no such message");
                return;
            }

            if (_deletedFiles.IndexOf(_mailboxFiles[msgIndex - 1]) >= 0)
            {
                SendLine(e, false, $"message {msgIndex} already deleted");
                return;
            }

            var mailboxFile = _mailboxFiles[msgIndex - 1];
            // A file that vanished or cannot be opened since login is reported as "no such
            // message", and the session's arrays are left as they are.
            if (!Pop3Mailbox.TryOpenMessage(mailboxFile, out var mailContentStream))
            {
                SendLine(e, false, "no such message");
                return;
            }

            var mailboxFileLength = mailContentStream.Length;

            // The octet count is the stream length before dot-stuffing, so the bytes actually sent
            // can be more than this figure.
            SendLine(e, true, $"{mailboxFileLength} octets");

            // The +OK is only queued at this point; once it has been sent, _OnHandleSend sees
            // MessageContentStream and streams the body from the fields set below.
            SetState(Pop3ServerSocketHandlerState.MessageContentStream);
            _mailContentStream = mailContentStream;
            _bytesLeft = Convert.ToUInt64(mailboxFileLength);
            _atLineStart = true;
            // Raw file bytes need dot-stuffing and the end-of-message sequence from
            // ReadFromMessageFileStream.
            _streamIsRawMessage = true;
            _currentRetrievingFile = mailboxFile; // mark current file as being retrieved (for potential error handling/action later)
            // A missing or unreadable manifest gives null here, and HandleCurrentRetrieveComplete
            // tries once more when the send finishes.
            _currentRetrievingManifest = TryLoadManifest($"{mailboxFile}.manifest.json");
            _currentRetrieveTruncated = false;
        }
#endregion

#region DELE command

        /// <summary>
        /// Only marks the message and lowers the totals; the file stays on disk until QUIT runs
        /// CommitTransaction, and RSET can undo the mark.
        /// </summary>
        private void OnRequest_DELE(HandleSocketBEventArgs e, string line)
        {
            ulong msgIndex;
            try
            {
                msgIndex = Convert.ToUInt64(line.Split(' ')[1].Trim());
            }
            catch
            {
                SendLine(e, false, "invalid command syntax");
                return;
            }

            if (msgIndex == 0 || msgIndex > Convert.ToUInt64(_mailboxFiles.Length))
            {
                SendLine(e, false, "no such message");
                return;
            }

            if (_deletedFiles.IndexOf(_mailboxFiles[msgIndex - 1]) >= 0)
            {
                SendLine(e, false, $"message {msgIndex} already deleted");
                return;
            }

            // The duplicate check above guarantees that each path is in the list at most once, so
            // the totals are reduced only once per message.
            _deletedFiles.Add(_mailboxFiles[msgIndex - 1]);
            _totalMessageSize -= Convert.ToUInt64(_mailboxFileSizes[msgIndex - 1]);
            _totalMessageCount--;

            SendLine(e, true, $"message {msgIndex} deleted");
        }

#endregion

#region NOOP command

        private void OnRequest_NOOP(HandleSocketBEventArgs e)
        {
            // NOOP in both states sends "+OK " with an empty text.
            SendLine(e, true, "");
        }

#endregion

#region RSET command

        private void OnRequest_RSET(HandleSocketBEventArgs e)
        {
            // Undoes every DELE from this session by restoring the login totals; files added to
            // the folder since login stay unseen.
            _totalMessageSize = _totalMessageSizeAll;
            _totalMessageCount = Convert.ToUInt64(_mailboxFiles.Length);
            _deletedFiles.Clear();

            SendLine(e, true, $"maildrop has {_totalMessageCount} messages ({_totalMessageSize} octets)");
        }

#endregion

#region TOP command

        /// <summary>
        /// Builds the reply in memory: all header lines up to and including the first empty line,
        /// then up to numberOfLines body lines, each dot-stuffed, then the "." line. For example,
        /// "TOP 1 0" sends only the headers and the blank separator line.
        /// </summary>
        private void OnRequest_TOP(HandleSocketBEventArgs e, string line)
        {
            ulong msgIndex;
            int numberOfLines;
            try
            {
                msgIndex = Convert.ToUInt64(line.Split(' ')[1].Trim());
                // Both arguments are required; a missing second one makes the index throw and
                // yields a syntax error.
                numberOfLines = Convert.ToInt32(line.Split(' ')[2].Trim());
            }
            catch
            {
                SendLine(e, false, "invalid command syntax");
                return;
            }

            if (msgIndex == 0 || msgIndex > Convert.ToUInt64(_mailboxFiles.Length))
            {
                SendLine(e, false, "no such message");
                return;
            }

            if (_deletedFiles.IndexOf(_mailboxFiles[msgIndex - 1]) >= 0)
            {
                SendLine(e, false, $"message {msgIndex} already deleted");
                return;
            }

            if (!Pop3Mailbox.TryOpenMessage(_mailboxFiles[msgIndex - 1], out var mailContentStream))
            {
                SendLine(e, false, "no such message");
                return;
            }

            var content = new StringBuilder();
            // ReadLinesFrom owns mailContentStream from here on; leaving the foreach early through
            // break disposes the iterator, which closes the reader and the stream.
            var topSourceLines = ReadLinesFrom(mailContentStream);

            var onHeaders = true;
            var n = 0;

            foreach (var line2 in topSourceLines)
            {
                if (onHeaders)
                {
                    AppendMultiLine(content, line2);
                    // The blank separator line is appended before the switch, so it is part of the
                    // output even when no body lines follow; a message with no blank line is sent
                    // whole as headers.
                    if (string.IsNullOrEmpty(line2))
                    {
                        onHeaders = false;
                    }
                }
                else
                {
                    if (n == numberOfLines)
                    {
                        break;
                    }

                    AppendMultiLine(content, line2);
                    n++;
                }
            }

            content.AppendLine(".");
            SendLine(e, true, "top of message follows");
            // ReadLine has stripped the original line breaks and AppendLine added
            // Environment.NewLine, so this normalises them to CRLF; ASCII encoding replaces any
            // non-ASCII character with "?".
            var topBuffer = _asciiEncoding.GetBytes(content.ToString().Replace(Environment.NewLine, "\r\n"));
            SetState(Pop3ServerSocketHandlerState.MessageContentStream);
            // The finished text goes through the same streaming path as RETR, but
            // _streamIsRawMessage is false, so no second stuffing and no extra terminator are
            // applied.
            _mailContentStream = new MemoryStream(topBuffer);
            _bytesLeft = Convert.ToUInt64(topBuffer.Length);
            _streamIsRawMessage = false;
        }

        // dot-stuffing on multi-line response https://docs.microsoft.com/en-us/exchange/protocol-tuning/pop3smtp#pop3-command-reference
        private void AppendMultiLine(StringBuilder sb, string s)
        {
            // Example: a body line "..x" is sent as "...x", and a line "." becomes "..", so it
            // cannot be read as the end of the reply.
            if (s.StartsWith("."))
            {
                sb.Append(".");
            }

            sb.AppendLine(s);
        }

#endregion

#region UIDL command

        /// <summary>
        /// Works like LIST, with the same numbering, argument handling and header line, but reports
        /// an identifier built from the message file name instead of its size.
        /// </summary>
        private void OnRequest_UIDL(HandleSocketBEventArgs e, string line)
        {
            ulong n = 0;
            try
            {
                if (line.Contains(" "))
                {
            
                    n = Convert.ToUInt64(line.Split(' ')[1].Trim());
                }
            }
            catch
            {
                SendLine(e, false, "invalid command syntax");
                return;
            }

            if (n == 0)
            {
                var sb = new StringBuilder();

                sb.AppendLine($"{_totalMessageCount} messages ({_totalMessageSize} octets)");
                for (var i = 0; i < _mailboxFiles.Length; i++)
                {
                    if (_deletedFiles.IndexOf(_mailboxFiles[i]) >= 0)
                    {
                        continue;
                    }

                    // The identifier is the file name without its last extension, lower-cased,
                    // with ".content" removed; for example "Msg01.content.eml" gives "msg01". Two
                    // files that map to the same text would share an identifier.
                    sb.AppendLine($"{i + 1} {Path.GetFileNameWithoutExtension(_mailboxFiles[i]).ToLowerInvariant().Replace(".content", "")}");
                }
                sb.Append(".");

                SendLine(e, true, sb.ToString().Replace(Environment.NewLine, "\r\n"));
            }
            else
            {
                if (n > Convert.ToUInt64(_mailboxFiles.Length))
                {
                    SendLine(e, false, "No such message");
                    return;
                }

                if (_deletedFiles.IndexOf(_mailboxFiles[n - 1]) >= 0)
                {
                    SendLine(e, false, $"message {n} already deleted");
                    return;
                }

                SendLine(e, true, $"{n} {Path.GetFileNameWithoutExtension(_mailboxFiles[n - 1]).ToLowerInvariant().Replace(".content", "")}");
            }
        }

#endregion
#endregion

#region QUIT command

        /// <summary>
        /// CommitTransaction returns true without doing anything when the session never reached
        /// Request, so a QUIT before login always gets "goodbye".
        /// </summary>
        private void OnRequest_QUIT(HandleSocketBEventArgs e)
        {
            var tryCommit = CommitTransaction(out var updateFailed);
            // The Disconnect state makes _OnHandleSend close the connection once the reply below
            // has been sent.
            SetState(Pop3ServerSocketHandlerState.Disconnect);

            if (tryCommit) // sucessfully committed
            {
                SendLine(e, true, "goodbye");
            }
            else if (updateFailed) // UPDATE failed badly
            {
                SendLine(e, false, "could not complete the update");
            }
            else // NOT removed some deleted files
            {
                SendLine(e, false, "some deleted messages not removed");
            }

            VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "Pop3Server", "The mail client has disconnected from the POP3 server.");
        }

#endregion

        protected override void SetupHandlers()
        {
            // Each event is served by one method below, and together they form the connection
            // loop: Initialize, then Poll/Receive, then Send, with AsyncAction used for delays,
            // TLS and the greeting.
            OnHandleInitialize += _OnHandleInitialize;
            OnHandleAsyncAction += _OnHandleAsyncAction;
            OnHandleReceive += _OnHandleReceive;
            OnHandlePoll += _OnHandlePoll;
            OnHandleSend += _OnHandleSend;
            OnHandleReset += _OnHandleReset;
        }

        private void _OnHandleInitialize(object sender, HandleSocketBEventArgs e)
        {
            Logger.LogSocketFlowMessage(SaeaHandler, "Got new request, sending HELO");
            // A 600-second stage timeout and a 250 ms poll interval govern the wait for the
            // client's first byte.
            SetCurrentStageTimeoutSeconds(600);
            SetPollIntervalMs(250);
            SetActivityTimestamp();
            _deletedFiles.Clear();
            _totalMessageSize = 0;
            _totalMessageSizeAll = 0;
            _userName = string.Empty;
            _isAuthenticated = false;
            _serverPortTenant = null;

            // The configuration's tenant becomes the certificate source for this connection.
            if (_configuration.Tenant is object)
            {
                _serverPortTenant = _configuration.Tenant;
                // When SecurityType is 2, TLS starts without waiting for the client:
                // InitiatingTransportSecurity plus Wait leads _OnHandleAsyncAction into the
                // handshake and then the greeting.
                if (_serverPortTenant.ServerSettings.VesselServer.Pop3Server.SecurityType == 2)
                {
                    SetState(Pop3ServerSocketHandlerState.InitiatingTransportSecurity);
                    e.NextAction = NextRequestedHandlerAction.Wait;
                    return;
                }
            }

            // Otherwise the handler polls so that _OnHandlePoll and _OnHandleReceive can decide
            // between TLS and a plain greeting from the first byte the client sends.
            e.NextAction = NextRequestedHandlerAction.Poll;
            SetState(Pop3ServerSocketHandlerState.CheckingForTransportSecurity);
        }

        private async Task _OnHandleAsyncAction(object sender, HandleSocketBEventArgs e)
        {
            // States that reach this point are the ones set together with Wait; any other state
            // does nothing here.
            switch (_state)
            {
                case Pop3ServerSocketHandlerState.SendHelo:
                    await _OnHandleAsyncAction_SendingHELO(sender, e);
                    break;

                // Second half of the PASS throttle: the password stored earlier is checked after
                // five seconds, and the method sends the reply itself.
                case Pop3ServerSocketHandlerState.DelayingPass:
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    OnRequest_WaitingForPASS_Authenticate(e);
                    break;

                case Pop3ServerSocketHandlerState.DelayingApop:
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    OnRequest_WaitingForAPOP_Authenticate(e);
                    break;

                case Pop3ServerSocketHandlerState.StartTls:
                    await _OnHandleStartTransportSecurity();

                    // The session returns to the state it had before STLS, and ProcessReceivedData
                    // then asks for the next encrypted data.
                    SetState(_isAuthenticated ? Pop3ServerSocketHandlerState.Request : Pop3ServerSocketHandlerState.AuthRequest);
                    ProcessReceivedData(e);
                    break;

                case Pop3ServerSocketHandlerState.InitiatingTransportSecurity:
                    await _OnHandleStartTransportSecurity();

                    SetState(Pop3ServerSocketHandlerState.SendHelo);
                    // On connections that start with TLS, the greeting and its APOP timestamp are
                    // sent only after the handshake.
                    await _OnHandleAsyncAction_SendingHELO(sender, e);
                    break;
            }
        }

        private async Task _OnHandleStartTransportSecurity()
        {
            // SslProtocols.None lets the operating system pick the protocol version, and
            // RequireEncryption rejects cipher suites without encryption. The certificate is
            // loaded or created for the local host name and every domain of the port's tenant.
            await StartSslAsServer("OrillaPop3Server", SslProtocols.None, EncryptionPolicy.RequireEncryption, false, OnLocalCertificateSelection, false, OnRemoteCertificateValidation, LoadOrCreateServerCertificate("Pop3Server", Dns.GetHostName().ToLower(), _serverPortTenant.AllDomainNames(true, true), new KeyPurposeID[] { KeyPurposeID.IdKPServerAuth, KeyPurposeID.IdKPEmailProtection, KeyPurposeID.IdKPClientAuth }, CertificateHelper.VesselServerCertificateAuthorityName, CertificateHelper.GetPop3ServerCertificatePath(_serverPortTenant.TenantUid), CertificateHelper.VesselServerCertificateAuthorityCertificatePath));
        }

        private X509Certificate OnLocalCertificateSelection(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            // Builds the certificate with the same arguments as _OnHandleStartTransportSecurity,
            // so selection during the handshake uses the same name, domains, key purposes and
            // paths.
            return LoadOrCreateServerCertificate("Pop3Server", Dns.GetHostName().ToLower(), _serverPortTenant.AllDomainNames(true, true), new KeyPurposeID[] { KeyPurposeID.IdKPServerAuth, KeyPurposeID.IdKPEmailProtection, KeyPurposeID.IdKPClientAuth }, CertificateHelper.VesselServerCertificateAuthorityName, CertificateHelper.GetPop3ServerCertificatePath(_serverPortTenant.TenantUid), CertificateHelper.VesselServerCertificateAuthorityCertificatePath);
        }

        private bool OnRemoteCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        private async Task _OnHandleAsyncAction_SendingHELO(object sender, HandleSocketBEventArgs e)
        {
            var hostname = Dns.GetHostName();
            await Task.Delay(1);
            // The timestamp changes with every greeting, so an APOP digest computed for one
            // connection does not match another connection's timestamp.
            _serverTimestamp = $"<{DateTimeHelper.DateToApopDateThingy(DateTime.Now)}@{hostname}>";
            // The state is switched before the greeting is queued, so the first client command is
            // read in AuthRequest.
            SetState(Pop3ServerSocketHandlerState.AuthRequest);
            SendLine(e, true, $"GaldaTro Orilla POP3 server ready {_serverTimestamp}");
        }

        private void _OnHandleReceive(object sender, HandleSocketBEventArgs e)
        {
            SetActivityTimestamp();

            // Only the single byte requested by _OnHandlePoll is inspected in this state, and
            // normal line processing is skipped.
            if (_state == Pop3ServerSocketHandlerState.CheckingForTransportSecurity)
            {
                _OnHandleReceive_CheckForTransportSecurity(e);
                return;
            }

            // Unprocessed data larger than the configured receive buffer aborts the handler with
            // an exception rather than growing further.
            if (e.RxBuffer.Count > MemoryConfiguration.ReceiveBufferSize)
            {
                throw new InvalidDataException();
            }

            ProcessReceivedData(e);
        }

        private void _OnHandleReceive_CheckForTransportSecurity(HandleSocketBEventArgs e)
        {
            // Either state set below is then handled by _OnHandleAsyncAction; the inspected byte
            // is not removed from RxBuffer here.
            e.NextAction = NextRequestedHandlerAction.Wait;

            if (e.RxBuffer[0] == 0x16 && _serverPortTenant is object) // 22, SSL IO Operation
            {
                SetState(Pop3ServerSocketHandlerState.InitiatingTransportSecurity);
            }
            else
            {
                SetState(Pop3ServerSocketHandlerState.SendHelo);
            }
        }

        /// <summary>
        /// A client that stays silent for more than 2.0 after HandlerStartTimestamp, measured on
        /// Timer.Duration, gets the plain greeting; otherwise one byte is received as soon as data
        /// arrives, so the TLS check sees only the first byte.
        /// </summary>
        private void _OnHandlePoll(object sender, HandleSocketBEventArgs e)
        {
            if (Timer.Duration - HandlerStartTimestamp > 2.0)
            {
                SetState(Pop3ServerSocketHandlerState.SendHelo);
                e.NextAction = NextRequestedHandlerAction.Wait;
                return;
            }
            
            if (DataAvailable)
            {
                e.NextAction = NextRequestedHandlerAction.Receive;
                e.Count = 1;
            }
            else
            {
                e.NextAction = NextRequestedHandlerAction.Poll;
            }
        }

        /// <summary>
        /// Runs after each send; it keeps sending until TxBuffer is empty, then either refills it
        /// from a message stream, waits for STLS, disconnects, or goes back to reading commands.
        /// </summary>
        private void _OnHandleSend(object sender, HandleSocketBEventArgs e)
        {
            SetActivityTimestamp();

            // Replies are flushed completely before any state action, so the STLS +OK and the QUIT
            // reply reach the client before the handshake or the disconnect.
            if (e.TxBuffer.Count > 0)
            {
                Logger.LogSocketFlowMessage(SaeaHandler, $"Sending, left: {e.TxBuffer.Count} bytes");
                e.NextAction = NextRequestedHandlerAction.Send;
                return;
            }

            switch (_state)
            {
                case Pop3ServerSocketHandlerState.StartTls:
                    e.NextAction = NextRequestedHandlerAction.Wait;
                    return;

                case Pop3ServerSocketHandlerState.MessageContentStream:
                    if (_mailContentStream is object)
                    {
                        // ReadFromMessageFileStream queues one chunk and returns with Send
                        // requested; _bytesLeft reaching zero means the last chunk and terminator
                        // are queued, though they may not have been sent yet.
                        ReadFromMessageFileStream(sender, e);
                        if (_bytesLeft == 0)
                        {
                            if (_currentRetrieveTruncated)
                            {
                                // A truncated stream only drops its manifest and is not reported
                                // as retrieved.
                                _currentRetrievingManifest = null;
                            }
                            else
                            {
                                // For TOP, _currentRetrievingFile is empty, so this call reports
                                // nothing.
                                HandleCurrentRetrieveComplete(_currentRetrievingFile);
                            }

                            _currentRetrievingFile = string.Empty; // if file is retrieved, reset info for current retrieve
                        }

                        return;
                    }

                    break;

                case Pop3ServerSocketHandlerState.Disconnect:
                    e.NextAction = NextRequestedHandlerAction.Disconnect;
                    return;
            }

            // With nothing left to send, buffered client lines are processed next, which is how
            // pipelined commands are handled one by one.
            ProcessReceivedData(e);
        }

        /// <summary>
        /// Reports a completed RETR as a SetRetrieved message when the mailbox has
        /// SendMessageUpdates on; it needs a manifest for the MessageId and silently skips the
        /// report without one. Exceptions are logged and swallowed so that the send loop continues.
        /// </summary>
        private void HandleCurrentRetrieveComplete(string retrievingFileName)
        {
            var manifest = _currentRetrievingManifest;
            // The field is cleared first, so a manifest is never reused for a later retrieve, even
            // when the report fails.
            _currentRetrievingManifest = null;

            if (!string.IsNullOrWhiteSpace(retrievingFileName) && _userMailbox.SendMessageUpdates)
            {
                try
                {
                    var manifestPath = $"{retrievingFileName}.manifest.json";

                    if (manifest is null)
                    {
                        manifest = TryLoadManifest(manifestPath);
                    }

                    if (manifest is null)
                    {
                        Logger.LogSocketFlowMessage(SaeaHandler, $"Retrieved message has no readable manifest, retrieval not reported: {retrievingFileName}");
                        return;
                    }

                    var message = new Message()
                    {
                        Name = "SetRetrieved",
                        Payload = new SetRetrievedPayload
                        {
                            MailboxUid = _userMailbox.MailboxUid,
                            MessageId = manifest.MessageId,
                            Timestamp = DateTime.UtcNow
                        }
                    };
                    // The message is queued under _configuration.Tenant, the tenant of the
                    // listening configuration.
                    VesselServerMessageOutQueue.Instance.EnqueueMessage(_configuration.Tenant, message);

                    SecurityLogger.LogMessageActivity("User has retrieved message using POP3", manifest, manifestPath);
                }
                catch (Exception e)
                {
                    Logger.LogException(e, "Exception handling message update");
                }
            }
        }

        /// <summary>
        /// Reads at most one send buffer's worth per call, for example 4096, 4096 and 1808 bytes
        /// for a 10000-byte file with a 4096-byte buffer. After the last bytes it closes the
        /// stream, returns to Request and queues the end-of-message sequence, then calls
        /// _OnHandleSend, which asks to send what was queued.
        /// </summary>
        private void ReadFromMessageFileStream(object sender, HandleSocketBEventArgs e)
        {
            var n = Math.Min(_bytesLeft, Convert.ToUInt64(MemoryConfiguration.SendBufferSize));
            var buffer = new byte[n];

            var bytesRead = _mailContentStream.Read(buffer, 0, (int)n);
            if (bytesRead <= 0 && n > 0)
            {
                // the stream ended before its reported length: no bytes
                // left to send, so truncate the retrieve instead of looping forever
                Logger.LogSocketFlowMessage(SaeaHandler, $"Message file ended {_bytesLeft} bytes early, truncating retrieve: {_currentRetrievingFile}");
                _currentRetrieveTruncated = true;
                _bytesLeft = 0;
            }
            else
            {
                // Read may return fewer bytes than requested, so only the bytes actually read are
                // subtracted and sent.
                _bytesLeft -= Convert.ToUInt64(bytesRead);

                if (_streamIsRawMessage)
                {
                    // _atLineStart is passed by ref so that stuffing can continue correctly when a
                    // line starting with "." is split across two chunks; the stuffed buffer can be
                    // longer than bytesRead.
                    var stuffedBuffer = Pop3DotStuffing.Stuff(buffer, bytesRead, ref _atLineStart);
                    e.TxBuffer.Add(stuffedBuffer, 0, stuffedBuffer.Length);
                }
                else
                {
                    e.TxBuffer.Add(buffer, 0, bytesRead);
                }
            }

            if (_bytesLeft == 0)
            {
                _mailContentStream.Dispose();
                _mailContentStream = null;
                SetState(Pop3ServerSocketHandlerState.Request);
                if (_streamIsRawMessage)
                {
                    // Example: a message ending in a line break leaves _atLineStart true and gets
                    // only the terminator; one ending mid-line first gets the line break from the
                    // longer sequence.
                    e.TxBuffer.Add(_atLineStart ? _EndOfMessageTerminator : _EndOfMessageSequence);
                }
                // Reset for the next stream, which may be a TOP that never updates this flag
                // itself.
                _atLineStart = true;
            }

            _OnHandleSend(sender, e);
        }

        /// <summary>
        /// Clears the session and disposes any open message stream; unlike _OnHandleInitialize it
        /// also clears the mailbox, the tenant, the file arrays and the retrieve markers.
        /// </summary>
        private void _OnHandleReset(object sender, System.EventArgs e)
        {
            _currentRetrievingManifest = null;
            _currentRetrievingFile = string.Empty;
            _currentRetrieveTruncated = false;
            _userMailbox = null;
            _userTenant = null;
            _deletedFiles.Clear();
            _totalMessageSize = 0;
            _totalMessageSizeAll = 0;
            _userName = string.Empty;
            _isAuthenticated = false;
            _mailboxFiles = null;
            _mailboxFileSizes = null;
            _atLineStart = true;
            _streamIsRawMessage = false;
            _bytesLeft = 0;
            if (_mailContentStream is object)
            {
                _mailContentStream.Dispose();
                _mailContentStream = null;
            }
        }

        [Obfuscation(Feature = "warn-on-reflection")]
        private void ProcessReceivedData(HandleSocketBEventArgs e)
        {
            Nullable<int> remainingByteCount = null;
            // remainingByteCount is filled by IndexOf and, when set, becomes the receive size at
            // the end; SslStarted is passed so the search can take the encrypted case into
            // account.
            var indexOfEol = e.RxBuffer.IndexOf(ref _lastEoLsearchIndex, ref remainingByteCount, SslStarted, _EndOfLine);
            while (indexOfEol >= 0)
            {
                _lastEoLsearchIndex = 0;
                var bufferPopped = new byte[indexOfEol];
                // The line bytes are copied out without the line break, and the two break bytes
                // are removed separately, so the buffer then starts at the next line.
                e.RxBuffer.Remove(bufferPopped, 0, indexOfEol);
                e.RxBuffer.Remove(2); // remove the length of _EndOfLine
                var line = _asciiEncoding.GetString(bufferPopped);
                indexOfEol = e.RxBuffer.Count > 0 ? e.RxBuffer.IndexOf(_EndOfLine, 0, 0) : -1; // sample next for containing _EndOfLine
                // PASS lines are logged with the password replaced, in any letter case, because
                // the check ignores case.
                Logger.LogHandlerFlowMessage(SaeaHandler, line.StartsWith("PASS ", true, CultureInfo.InvariantCulture) ? $"{Enum.GetName(typeof(Pop3ServerSocketHandlerState), _state)} | C->S | PASS <suppressed for security reasons>" : $"{Enum.GetName(typeof(Pop3ServerSocketHandlerState), _state)} | C->S | {line}");
                OnNewLineReceived(e, line);

                // The search restarts on the shifted buffer with the reset index.
                indexOfEol = e.RxBuffer.IndexOf(ref _lastEoLsearchIndex, ref remainingByteCount, SslStarted, _EndOfLine);

                // stop as soon as the handled line asked for anything other than more data
                if (e.NextAction != NextRequestedHandlerAction.Receive)
                {
                    // Every command handler sets Send or Wait, so this returns after one line; any
                    // lines still buffered are picked up by ProcessReceivedData calls from
                    // _OnHandleSend.
                    return;
                }
            }

            // read the rest
            e.Count = remainingByteCount ?? MemoryConfiguration.ReceiveBufferSize;
            e.NextAction = NextRequestedHandlerAction.Receive;
        }

        [Obfuscation(Feature = "warn-on-reflection")]
        public void SendLine(HandleSocketBEventArgs e, bool success, string text)
        {
            // Example: SendLine(e, false, "no such message") queues "-ERR no such message" plus a
            // line break and logs the same text with the current state.
            Logger.LogHandlerFlowMessage(SaeaHandler, $"{Enum.GetName(typeof(Pop3ServerSocketHandlerState), _state)} | S->C | {(success ? "+OK " : "-ERR ")}{text}");
            e.TxBuffer.Add(_asciiEncoding.GetBytes((success ? "+OK " : "-ERR ") + text + "\r\n"));
            // Send makes _OnHandleSend flush the reply before the next line is processed.
            e.NextAction = NextRequestedHandlerAction.Send;
        }

        [Obfuscation(Feature = "warn-on-reflection")]
        public void SendLine(HandleSocketBEventArgs e, string text)
        {
            Logger.LogHandlerFlowMessage(SaeaHandler, $"{Enum.GetName(typeof(Pop3ServerSocketHandlerState), _state)} | S->C | {text}");
            e.TxBuffer.Add(_asciiEncoding.GetBytes(text + "\r\n"));
            e.NextAction = NextRequestedHandlerAction.Send;
        }

        [Obfuscation(Feature = "warn-on-reflection")]
        private void SetState(Pop3ServerSocketHandlerState state)
        {
            _state = state;
            Logger.LogSocketFlowMessage(SaeaHandler, $"Setting state: {Enum.GetName(typeof(Pop3ServerSocketHandlerState), state)}");
        }

        private bool HandledWhenNotInTransactionState(HandleSocketBEventArgs e)
        {
            // Returns true after sending the error itself, so callers only need to return.
            if (_state != Pop3ServerSocketHandlerState.Request)
            {
                SendLine(e, false, "invalid state for command");
                return true;
            }

            return false;
        }

#region Initialize Transaction

        /// <summary>
        /// Loads the mailbox's inbox folder into _mailboxFiles and _mailboxFileSizes and sets all
        /// totals; a missing folder gives an empty mailbox, and any exception is logged and
        /// rethrown to the login method.
        /// </summary>
        private void InitializeTransaction()
        {
            string sCurMBox;

            // load current mailbox here
            sCurMBox = OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(_userTenant.TenantUid, _userMailbox.MailboxUid);

            try
            {
                var readFiles = new List<string>();
                var readFileSizes = new List<long>();

                _totalMessageSize = 0;
                _totalMessageSizeAll = 0;

                // The enumeration is requested before ForciblyPrepareTargetDirectory runs on the
                // same folder.
                if (Directory.Exists(sCurMBox))
                {
                    var messageFiles = Pop3Mailbox.EnumerateDeliverableMessageFiles(sCurMBox);

                    FileSystemHelpers.ForciblyPrepareTargetDirectory(sCurMBox);

                    foreach (var file in messageFiles)
                    {
                        // Files whose length cannot be read are left out of both arrays together,
                        // keeping sizes and paths at the same indexes.
                        if (!Pop3Mailbox.TryGetMessageLength(file, out var fileLength))
                        {
                            // the message was moved to another folder (or deleted) while
                            // we were still reading the mailbox: leave it out of this session
                            Logger.LogSocketFlowMessage(SaeaHandler, $"Message disappeared while the mailbox was being read, leaving it out of this session: {file}");
                            continue;
                        }

                        readFiles.Add(file);
                        readFileSizes.Add(fileLength);
                        _totalMessageSize += Convert.ToUInt64(fileLength);
                    }
                }

                _mailboxFiles = readFiles.ToArray();
                _mailboxFileSizes = readFileSizes.ToArray();
                // This snapshot of the login totals is what RSET restores.
                _totalMessageSizeAll = _totalMessageSize;
                _totalMessageCount = Convert.ToUInt64(_mailboxFiles.Length);
            }
            catch (Exception ex)
            {
                Logger.LogSocketHandlerException(ex, SaeaHandler, $"Could not create/read directory: {sCurMBox}");
                throw;
            }
        }
#endregion

#region Commit Transaction

        /// <summary>
        /// Applies DELE marks in reverse order so that RemoveAt never shifts entries still to be
        /// visited. A message is counted as a failure and stays marked when its manifest is
        /// unreadable or has no MessageId, when the IMAP hub refuses, or when the file cannot be
        /// deleted. Example: three marks with one unreadable manifest give false with updateFailed
        /// false, and QUIT then reports "some deleted messages not removed".
        /// </summary>
        private bool CommitTransaction(out bool updateFailed)
        {
            updateFailed = false;

            // Outside Request, for example when QUIT comes before login, there is nothing to
            // commit and the result counts as success.
            if (_state != Pop3ServerSocketHandlerState.Request)
            {
                return true;
            }

            var updateFailures = 0;

            try
            {
                for (var x = _deletedFiles.Count - 1; x >= 0; x--)
                {
                    var file = _deletedFiles[x];
                    var manifestPath = $"{file}.manifest.json";
                    var infoPath = $"{file}.info.json";

                    // A file that is already gone is dropped from the list without counting as a
                    // failure.
                    if (!Pop3Mailbox.IsPresent(file))
                    {
                        // the message is no longer present: nothing left to remove here
                        _deletedFiles.RemoveAt(x);
                        continue;
                    }

                    var manifest = TryLoadManifest(manifestPath);

                    if (manifest is null || string.IsNullOrWhiteSpace(manifest.MessageId))
                    {
                        // without a readable manifest the message is kept whole
                        // and the client is told the deletion did not complete
                        updateFailures++;
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Warning, "Pop3Server", $"Message file {Path.GetFileName(file)} was marked for deletion but its manifest could not be read; the message is kept and the client is told the deletion did not complete.");
                        continue;
                    }

                    // The IMAP hub is asked before the file is touched, so a refusal leaves the
                    // message and its manifest unchanged.
                    if (!_imapEventHub.FileDeleting(file))
                    {
                        // the IMAP copies could not be preserved: keep the message whole
                        updateFailures++;
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Warning, "Pop3Server", $"Message {manifest.MessageId} has IMAP copies in other folders that could not be preserved, so it is kept whole; the client is told the deletion did not complete.");
                        continue;
                    }

                    if (!FileSystemHelpers.ForciblyDeleteFile(file, true))
                    {
                        // the message file could not be removed: keep it whole
                        updateFailures++;
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Warning, "Pop3Server", $"Message {manifest.MessageId} could not be removed from disk, so it is kept whole; the client is told the deletion did not complete.");
                        continue;
                    }

                    // the message file is gone: cleanup problems from here on are reported, not counted as failures
                    if (!FileSystemHelpers.ForciblyDeleteFile(manifestPath, true))
                    {
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Warning, "Pop3Server", $"Message {manifest.MessageId} was deleted but its manifest could not be removed; the mailbox keeps reporting the message until the manifest is cleaned up.");
                    }
                    else
                    {
                        // The info file is removed only after the manifest has been removed; a
                        // failure here is neither checked nor reported.
                        FileSystemHelpers.ForciblyDeleteFile(infoPath, true);
                    }

                    // The hub is told about the deletion with the manifest path, after the message
                    // file itself is gone.
                    _imapEventHub.FileDeleted(manifestPath);

                    if (_userMailbox.SendMessageUpdates)
                    {
                        var message = new Message()
                        {
                            Name = "SetDeleted",
                            Payload = new SetDeletedPayload
                            {
                                MailboxUid = _userMailbox.MailboxUid,
                                MessageId = manifest.MessageId,
                                Timestamp = DateTime.UtcNow
                            }
                        };
                        VesselServerMessageOutQueue.Instance.EnqueueMessage(_configuration.Tenant, message);
                    }

                    _deletedFiles.RemoveAt(x);
                    SecurityLogger.LogMessageActivity("User has deleted message using POP3", manifest, manifestPath);
                    // For crew mailboxes the manifest details are left out of the status entry
                    // unless a debugger is attached.
                    VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "Pop3Server", $"Message {manifest.MessageId} was deleted from the POP3 server.", _userMailbox.CrewMailbox && !Debugger.IsAttached ? "No additional details are available, because this message belongs to a crew mailbox." : manifest.ToAdditionalDetailsString());
                }

                // Any exception raised inside the loop skips the remaining entries and lands in
                // the catch, which sets updateFailed.
                return updateFailures == 0;
            }
            catch (Exception ex)
            {
                Logger.LogSocketHandlerException(ex, SaeaHandler, "Could not commit transaction");
                updateFailed = true;
                return false;
            }
        }

        /// <summary>
        /// Turns every failure, whether the file cannot be read or the JSON cannot be parsed, into
        /// null, so callers only need a null check.
        /// </summary>
        private static MessageFileManifest TryLoadManifest(string manifestFilePath)
        {
            try
            {
                return LoadManifest(manifestFilePath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Lazy iterator that reads the stream as UTF-8, honouring a byte order mark; ReadLine
        /// removes CR, LF or CRLF endings, and the reader closes the stream when enumeration ends
        /// or stops early.
        /// </summary>
        private static IEnumerable<string> ReadLinesFrom(Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                while (reader.ReadLine() is string line)
                {
                    yield return line;
                }
            }
        }

        private static MessageFileManifest LoadManifest(string manifestFilePath)
        {
            // A failed shared read becomes a FileNotFoundException carrying the path, which
            // TryLoadManifest turns into null.
            if (!FileSystemHelpers.TryReadAllTextShared(manifestFilePath, out var json))
            {
                throw new FileNotFoundException("Manifest could not be read", manifestFilePath);
            }
            return SerializationHelpers.FromJson<MessageFileManifest>(json);
        }

#endregion

    }
}
