/*
 * Hosts a LumiSoft IMAP server and answers each IMAP command by turning it into calls on the
 * folder, mailbox and user helpers. Start builds one plain-TCP listener from the tenant's IMAP
 * settings. A settings-change handler compares the enabled flag, port and security type with the
 * snapshot taken at start, and calls Restart when they differ. Every new session gets handlers for
 * login, folder, quota, ACL, message and batch commands, plus four SASL mechanisms that all check
 * credentials through the same user lookup. GetMessagesInfo fills a per-session message cache that
 * Fetch later reads by UID. A batch begin stores a per-session folder tree that folder lookups
 * prefer until the batch ends or the client disconnects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Helpers;
using LumiSoft.Net;
using LumiSoft.Net.AUTH;
using LumiSoft.Net.IMAP;
using LumiSoft.Net.IMAP.Server;
using LumiSoft.Net.IO;
using LumiSoft.Net.Log;
using LumiSoft.Net.Mail;
using LumiSoft.Net.MIME;
using LumiSoft.Net.TCP;
using Ninject;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.Messages;
using GaldaTro.Orilla.Vessel.Server.Handlers;
using GaldaTro.Orilla.Vessel.Server.Imap.Enums;
using GaldaTro.Orilla.Vessel.Server.Imap.MailboxHelper;
using GaldaTro.Orilla.Vessel.Server.Imap.Models;

namespace GaldaTro.Orilla.Vessel.Server.Imap.Helpers
{
    /// <summary>
    /// Built by Ninject through the [Inject] constructor; one instance owns at most one running
    /// IMAP_Server at a time, held in _imapServer between Start and Stop.
    /// </summary>
    public class LumiImapServerWrapper
    {
        private readonly AutoLoadedOrillaVesselServerConfiguration _configuration;
        /// <summary>
        /// Per-session folder trees captured when a client begins a batch, keyed by IMAP session
        /// ID; GetFolderStructure prefers an entry here, and the batch end or a disconnect removes
        /// it.
        /// </summary>
        private readonly ConcurrentDictionary<string, FolderStructure> _batchFolderStructures = new ConcurrentDictionary<string, FolderStructure>();

        private readonly ImapEventHub _eventHub;
        private readonly ImapFolderHelper _folders;
        private readonly ImapHelper _imapHelper;
        private readonly ImapLogger _imapLogger;
        private readonly IMailboxHelper _mailboxes;
        /// <summary>
        /// Guards _imapServerActive together with creating and tearing down _imapServer; Restart
        /// holds it while calling Stop and Start, which take it again, and that works because C#
        /// locks are re-entrant on the same thread.
        /// </summary>
        private readonly object _imapServerActiveLock = new object();
        private readonly IServiceLogger _serviceLogger;
        private readonly ImapUserHelper _users;
        /// <summary>
        /// Null whenever no listener is running, including after Start returned early because IMAP
        /// is disabled or has port 0.
        /// </summary>
        private IMAP_Server _imapServer;
        /// <summary>
        /// Set at the beginning of Start, even when the settings then turn out to be disabled, and
        /// cleared only by Stop; it means Start ran, not that a port is open.
        /// </summary>
        private bool _imapServerActive;
        /// <summary>
        /// Per-session message lists filled by GetMessagesInfo and read by Fetch and the change
        /// check; a new one is made on each Start, and it is cleared and dropped on Stop.
        /// </summary>
        private IMAPSessionMessageCache _imapSessionMessageCache;

        /// <summary>
        /// Current settings object, either the tenant's config node or the fallback built by
        /// ResolveSettings.
        /// </summary>
        private OrillaVesselServerConfigurationTenantServerSettingsImapServer _imapSettings;
        /// <summary>
        /// The object that currently carries the OnUpdated handler, kept apart from _imapSettings
        /// so Unsubscribe can detach from the old object after _imapSettings has already been
        /// replaced.
        /// </summary>
        private OrillaVesselServerConfigurationTenantServerSettingsImapServer _subscribedSettings;

        // Track what the currently-running server was started with, so we can detect
        // meaningful changes and only restart when those actually change.
        private bool _imapEnabled;
        private uint _imapPort;
        private uint _imapSecurityType;

        /// <summary>
        /// Wires the event hub to the IMAP helper once for the wrapper's lifetime; Stop never
        /// detaches these, so file creations and deletions reach the helper whether or not a
        /// listener runs.
        /// </summary>
        [Inject]
        public LumiImapServerWrapper(
            ImapUserHelper users,
            ImapFolderHelper folders,
            IServiceLogger logger,
            ImapHelper imapHelper,
            IMailboxHelper mailboxHelper,
            ImapEventHub eventHub,
            ImapLogger imapLogger,
            AutoLoadedOrillaVesselServerConfiguration configuration
        )
        {
            _imapHelper = imapHelper;
            _users = users;
            _serviceLogger = logger;
            _mailboxes = mailboxHelper;
            _folders = folders;
            _eventHub = eventHub;
            _configuration = configuration;
            _imapLogger = imapLogger;

            _eventHub.OnFileCreated += _imapHelper.OnFileCreated;
            _eventHub.OnFileDeleted += _imapHelper.OnFileDeleted;
            // Assigned rather than added, so the hub holds exactly this one preserve callback and
            // any earlier one is replaced.
            _eventHub.PreserveBeforeDelete = _imapHelper.PreserveFiledCopies;
        }

        /// <summary>
        /// Returns false only when the server is already active or backup mode is on; a disabled or
        /// port-0 configuration still returns true and leaves the active flag set with no listener.
        /// </summary>
        public bool Start()
        {
            // The flag is claimed inside the lock but the listener is built outside it, so a
            // second concurrent Start sees the flag and returns false instead of binding the port
            // twice.
            lock (_imapServerActiveLock)
            {
                if (_imapServerActive || Settings.Default.BackupModeActive)
                {
                    return false;
                }

                _imapServerActive = true;
            }

            // ResolveSettings picks the settings object and subscribes to its changes;
            // SyncSettings then records the values this start uses, so later updates are compared
            // against what is actually bound.
            ResolveSettings();
            SyncSettings();

            // Port 0 counts as disabled, so a config with Enabled true but no port never opens a
            // listener.
            if (!_imapSettings.Enabled || _imapSettings.Port == 0)
            {
                _imapLogger.LogMessage("Not starting IMAP Server because it's not enabled");
                return true;
            }

            // One binding on every IPv4 address with SslMode.None and no certificate; the uint
            // port is cast to int, and SecurityType takes no part in the binding.
            List<IPBindInfo> binds = new List<IPBindInfo>
            {
                new IPBindInfo("0.0.0.0", BindInfoProtocol.TCP, System.Net.IPAddress.Any, (int)_imapSettings.Port, SslMode.None, null)
            };
            _imapServer = new IMAP_Server()
            {
                Bindings = binds.ToArray(),
            };

            // Created fresh on each start, so cached message lists from sessions of a stopped
            // server are never reused.
            _imapSessionMessageCache = new IMAPSessionMessageCache(_mailboxes);

            // Handlers are attached before Start, so the first accepted connection already gets
            // its per-session wiring through SessionCreated.
            _imapServer.Error += ServerError;
            _imapServer.SessionCreated += SessionCreated;
            // Library log lines are routed through Log into LogImap.
            _imapServer.Logger = new Logger();
            _imapServer.Logger.WriteLog += Log;
            _imapServer.Start();

            _imapLogger.LogMessage($"Started listening for IMAP connections on port {_imapSettings.Port}", null, MessageLevel.Debug, false, true);

            return true;
        }

        /// <summary>
        /// Picks the settings object from three cases: no config node, the same node as before, or
        /// a new node. For example, a first call with no tenant IMAP node creates the fallback
        /// (enabled, port 143, security type 1) and subscribes to it. A later call that still finds
        /// no node returns at once, keeping that fallback and its existing subscription.
        /// </summary>
        private void ResolveSettings()
        {
            OrillaVesselServerConfigurationTenantServerSettingsImapServer fromConfig =
                _configuration?.Tenant?.ServerSettings?.VesselServer?.ImapServer;

            if (fromConfig == null)
            {
                if (_imapSettings == null)
                {
                    _imapSettings = new OrillaVesselServerConfigurationTenantServerSettingsImapServer()
                    {
                        Enabled = true,
                        Port = 143,
                        SecurityType = 1,
                    };
                    _imapLogger.LogMessage("Could not find IMAP settings, using fallback (Enabled = true, Port = 143)");
                    Subscribe();
                }
                return;
            }

            // Same object as before: only re-subscribe, which detaches and reattaches so the
            // handler is never attached twice.
            if (ReferenceEquals(_imapSettings, fromConfig))
            {
                Subscribe();
                return;
            }

            // A different object: _imapSettings is replaced first so Subscribe attaches to the new
            // node, while the Unsubscribe inside it detaches the old node through
            // _subscribedSettings.
            _imapSettings = fromConfig;
            Subscribe();
            _imapLogger.LogMessage($"Using the tenant's IMAP settings (Enabled = {_imapSettings.Enabled}, Port = {_imapSettings.Port})");
        }

        /// <summary>
        /// Always detaches first, so calling it repeatedly leaves exactly one handler on the
        /// settings node and one on the config root.
        /// </summary>
        private void Subscribe()
        {
            Unsubscribe();

            if (_imapSettings != null)
            {
                _imapSettings.OnUpdated += ImapSettingsOnOnUpdated;
            }

            // also listen for the config root, in case the tenant's ImapServer object
            // gets replaced out wholesale (still same config object, just replaced node)
            if (_configuration != null)
            {
                _configuration.OnUpdated += ImapSettingsOnOnUpdated;
            }

            // Recorded last, so it names exactly the node the handler was just added to.
            _subscribedSettings = _imapSettings;
        }

        /// <summary>
        /// Removing a delegate that is not attached has no effect on a C# event, so the first call,
        /// with nothing subscribed, simply does nothing.
        /// </summary>
        private void Unsubscribe()
        {
            if (_subscribedSettings != null)
            {
                _subscribedSettings.OnUpdated -= ImapSettingsOnOnUpdated;
            }

            if (_configuration != null)
            {
                _configuration.OnUpdated -= ImapSettingsOnOnUpdated;
            }

            _subscribedSettings = null;
        }

        /// <summary>
        /// Runs for updates from either the IMAP node or the config root. For example, if the port
        /// on the same node changes from 143 to 993, managerSwapped is false but DoSettingsDiffer
        /// is true, so the new values are snapshotted and the server restarts. An update elsewhere
        /// in the root leaves both false and returns.
        /// </summary>
        private void ImapSettingsOnOnUpdated(object sender, System.EventArgs e)
        {
            OrillaVesselServerConfigurationTenantServerSettingsImapServer fromConfig =
                _configuration?.Tenant?.ServerSettings?.VesselServer?.ImapServer;

            // A swap needs a non-null config node; if the node has disappeared, the current
            // settings object is kept.
            bool managerSwapped = fromConfig != null && !ReferenceEquals(fromConfig, _imapSettings);

            if (managerSwapped)
            {
                // re-resolve + re-subscribe to whatever the config's object is now
                ResolveSettings();
            }

            // if neither the IMAP node nor the underlying value changed, nothing to do
            // (config writes that touch unrelated nodes shouldn't restart the listener)
            if (!managerSwapped && !DoSettingsDiffer())
            {
                return;
            }

            // The snapshot is taken before Restart, so a second update carrying the same values
            // finds nothing different and does not restart again.
            SyncSettings();
            Restart();
        }

        /// <summary>
        /// Copies the three values that affect the listener, so later comparisons do not need the
        /// old settings object.
        /// </summary>
        private void SyncSettings()
        {
            _imapEnabled = _imapSettings.Enabled;
            _imapPort = _imapSettings.Port;
            _imapSecurityType = _imapSettings.SecurityType;
        }

        private bool DoSettingsDiffer()
        {
            // only the settings that matter for what's actually bound - `enabled`, `port`, `security type`
            return _imapEnabled != _imapSettings.Enabled
                || _imapPort != _imapSettings.Port
                || _imapSecurityType != _imapSettings.SecurityType;
        }

        /// <summary>
        /// Four cases, by active flag and enabled state: active and disabled stops; inactive and
        /// disabled does nothing; inactive and enabled starts; active and enabled stops and starts
        /// again to rebind. Stop and Start re-enter the lock this thread already holds.
        /// </summary>
        public void Restart()
        {
            // Built before locking so every branch can log the same text.
            string msg = $"Retrieved new configuration\r\nEnabled={_imapSettings.Enabled}\r\nPort={_imapSettings.Port}\r\nSecurityType={_imapSettings.SecurityType})";

            lock (_imapServerActiveLock)
            {
                if (_imapServerActive)
                {
                    if (!_imapSettings.Enabled || _imapSettings.Port == 0)
                    {
                        _imapLogger.LogMessage($"Stopping IMAP Server", msg);
                        Stop();
                        return;
                    }
                }

                if (!_imapServerActive)
                {
                    if (!_imapSettings.Enabled || _imapSettings.Port == 0)
                    {
                        return;
                    }

                    _imapLogger.LogMessage($"Starting IMAP Server", msg);
                    // Stop is a no-op here because the flag is false, and Start can still return
                    // false when backup mode is on.
                    Stop();
                    Start();
                    return;
                }


                _imapLogger.LogMessage($"Restarting IMAP Server", msg);
                // Stop clears the active flag first, so the following Start is not refused as a
                // duplicate.
                Stop();
                Start();
            }
        }

        /// <summary>
        /// Does nothing when Start never ran. Otherwise, all under the lock so Start cannot
        /// interleave, it clears the flag, stops and then disposes the listener, and finally
        /// empties and drops the message cache.
        /// </summary>
        public void Stop()
        {
            lock (_imapServerActiveLock)
            {
                if (!_imapServerActive)
                {
                    return;
                }

                _imapServerActive = false;

                _imapServer?.Stop();
                _imapServer?.Dispose();
                _imapSessionMessageCache?.Clear();
                _imapSessionMessageCache = null;
                _imapServer = null;
            }
        }

        /// <summary>
        /// Server-level library errors go to the service logger together with the library's text.
        /// </summary>
        private void ServerError(object sender, Error_EventArgs e)
        {
            _serviceLogger.LogException(e.Exception, e.Text);
        }

        /// <summary>
        /// Runs once per accepted connection and attaches every command handler to that session
        /// only; the Subscribe and Unsubscribe attached here are the overloads taking
        /// IMAP_e_Folder, not the settings methods of the same name.
        /// </summary>
        private void SessionCreated(object sender, TCP_ServerSessionEventArgs<IMAP_Session> e)
        {
            e.Session.Started += SessionStarted;
            e.Session.Disonnected += SessionDisconnected;
            e.Session.Login += Login;
            e.Session.Namespace += Namespace;
            e.Session.LSub += LSub;
            e.Session.Subscribe += Subscribe;
            e.Session.Unsubscribe += Unsubscribe;
            e.Session.List += List;
            e.Session.Create += Create;
            e.Session.Delete += Delete;
            e.Session.Rename += Rename;
            e.Session.GetQuotaRoot += GetQuotaRoot;
            e.Session.GetQuota += GetQuota;
            e.Session.GetAcl += GetAcl;
            e.Session.SetAcl += SetAcl;
            e.Session.DeleteAcl += DeleteAcl;
            e.Session.ListRights += ListRights;
            e.Session.MyRights += MyRights;
            e.Session.Select += Select;
            e.Session.Append += Append;
            e.Session.GetMessagesInfo += GetMessagesInfo;
            e.Session.GetMessagesStatus += GetMessagesStatus;
            e.Session.Search += Search;
            e.Session.Fetch += Fetch;
            e.Session.Expunge += Expunge;
            e.Session.Store += Store;
            e.Session.Batch += Batch;
            e.Session.Copy += Copy;

            // DIGEST-MD5 and CRAM-MD5 compute the client's digest themselves, so they ask
            // FillUserInfo for the stored password instead of receiving one to compare; the realm
            // is the session's local host name.
            AUTH_SASL_ServerMechanism_DigestMd5 authMechanismDigestMd5 = new AUTH_SASL_ServerMechanism_DigestMd5(false)
            {
                Realm = e.Session.LocalHostName
            };

            authMechanismDigestMd5.GetUserInfo += (s, e1) => FillUserInfo(e1);

            e.Session.Authentications.Add(authMechanismDigestMd5.Name, authMechanismDigestMd5);

            AUTH_SASL_ServerMechanism_CramMd5 authMechanismCramMd5 = new AUTH_SASL_ServerMechanism_CramMd5(false);
            authMechanismCramMd5.GetUserInfo += (s, e1) => FillUserInfo(e1);

            e.Session.Authentications.Add(authMechanismCramMd5.Name, authMechanismCramMd5);

            AUTH_SASL_ServerMechanism_Plain authMechanismPlain = new AUTH_SASL_ServerMechanism_Plain(false);
            // PLAIN and LOGIN deliver the password, so they use the same TryAuthenticate as the
            // LOGIN command; any exception is logged and counts as a failed login instead of
            // breaking the session.
            authMechanismPlain.Authenticate += (s, e1) =>
            {
                try
                {
                    e1.IsAuthenticated = TryAuthenticate(e1.UserName, e1.Password);
                }
                catch (Exception x)
                {
                    OnError(x);
                    e1.IsAuthenticated = false;
                }
            };

            e.Session.Authentications.Add(authMechanismPlain.Name, authMechanismPlain);

            AUTH_SASL_ServerMechanism_Login authMechanismLogin = new AUTH_SASL_ServerMechanism_Login(false);
            authMechanismLogin.Authenticate += (s, e1) =>
            {
                try
                {
                    e1.IsAuthenticated = TryAuthenticate(e1.UserName, e1.Password);
                }
                catch (Exception x)
                {
                    OnError(x);
                    e1.IsAuthenticated = false;
                }
            };

            e.Session.Authentications.Add(authMechanismLogin.Name, authMechanismLogin);
        }

        /// <summary>
        /// Logs with an empty message, so the exception itself carries all the detail.
        /// </summary>
        private void OnError(Exception x)
        {
            _serviceLogger.LogException(x, "");
        }

        private void SessionStarted(object sender, IMAP_e_Started e)
        {
        }

        /// <summary>
        /// Drops both per-session stores keyed by this session's ID so they do not outlive the
        /// connection; TryRemove does nothing if the session never began a batch.
        /// </summary>
        private void SessionDisconnected(object sender, System.EventArgs e)
        {
            string sessionId = GetSessionId(sender);
            _imapSessionMessageCache.RemoveSessionCache(sessionId);
            _batchFolderStructures.TryRemove(sessionId, out _);
        }

        /// <summary>
        /// Handles the plain LOGIN command; a failed attempt logs the remote endpoint, read by
        /// casting sender to IMAP_Session.
        /// </summary>
        private void Login(object sender, IMAP_e_Login e)
        {
            e.IsAuthenticated = TryAuthenticate(e.UserName, e.Password);

            if (e.IsAuthenticated)
            {
                _imapLogger.LogMessage("User [" + e.UserName + "] logged into IMAP");
            }
            else
            {
                _imapLogger.LogMessage("Invalid attempt to login user [" + e.UserName + "]", $"Login source: {((IMAP_Session)sender).RemoteEndPoint}");
            }
        }

        /// <summary>
        /// Reports one personal namespace with an empty prefix and '/' as its delimiter, and empty
        /// other-users and shared lists, matching the '/' used in LIST and LSUB replies.
        /// </summary>
        private void Namespace(object sender, IMAP_e_Namespace e)
        {
            e.NamespaceResponse = new IMAP_r_u_Namespace(new[] { new IMAP_Namespace_Entry("", '/') },
                new IMAP_Namespace_Entry[0], new IMAP_Namespace_Entry[0]);
        }

        private void LSub(object sender, IMAP_e_LSub e)
        {
            // Folders are filtered by the client's pattern and then by subscription; ResponseName
            // shapes each path relative to that pattern.
            IEnumerable<FolderStructureItem> filteredFolders = GetFolderStructure(sender).FilterByPath(e.FolderFilter).FilterIsSubscribed();
            foreach (FolderStructureItem folder in filteredFolders)
            {
                // Each folder is added in its own try, so a folder whose flags cannot be read is
                // logged and skipped while the rest are still returned.
                try
                {
                    e.Folders.Add(new IMAP_r_u_LSub(
                        FolderStructure.ResponseName(folder.FullPath, e.FolderFilter)
                        , '/', folder.MailFolder.GetFlags().ToArray()));
                }
                catch (Exception x)
                {
                    // -1 marks that even the Id could not be read, which selects the shorter log
                    // text below.
                    int folderId = -1;
                    try
                    {
                        folderId = folder.MailFolder.Id;
                    }
                    catch
                    {
                    }
                    if (folderId == -1)
                    {
                        LogImap("Unable to add folder to request. Unable to get the id exception [" + x.Message + "]");
                    }
                    else
                    {
                        LogImap($"Unable to add folder to request. Folder id = [{folderId}] exception [{x.Message}]");
                    }
                }
            }
        }

        /// <summary>
        /// An unknown folder path is ignored and no response is set here; Wait blocks the session
        /// thread until the subscription is stored.
        /// </summary>
        private void Subscribe(object sender, IMAP_e_Folder e)
        {
            if (GetFolderStructure(sender).TryGetByPath(e.Folder, out FolderStructureItem folder))
            {
                _mailboxes.SubscribeToFolder(folder.MailFolder).Wait();
            }
        }

        private void Unsubscribe(object sender, IMAP_e_Folder e)
        {
            if (!GetFolderStructure(sender).TryGetByPath(e.Folder, out FolderStructureItem folder))
            {
                return;
            }

            // refuse unsubscribing from vessel-managed folders
            if (ImapFolderHelper.ManagedFolders.Contains(folder.FullPath))
            {
                // The refusal is only logged; no response is set, and the subscription stays in
                // place.
                LogImap("Refused UNSUBSCRIBE for vessel-managed folder [" + folder.FullPath + "]");
                return;
            }

            _mailboxes.UnsubscribeFromFolder(folder.MailFolder).Wait();
        }

        /// <summary>
        /// Lists every folder matching the pattern, subscribed or not, each with '/' as delimiter
        /// and the folder's flags.
        /// </summary>
        private void List(object sender, IMAP_e_List e)
        {
            IEnumerable<FolderStructureItem> filteredFolders = GetFolderStructure(sender).FilterByPath(e.FolderFilter);
            foreach (FolderStructureItem folder in filteredFolders)
            {
                e.Folders.Add(new IMAP_r_u_List(FolderStructure.ResponseName(folder.FullPath, e.FolderFilter)
                    , '/', folder.MailFolder.GetFlags().ToArray()));
            }
        }

        /// <summary>
        /// GetUser runs inside the try, so an unknown user or a disabled mailbox becomes a NO
        /// reply. Wait wraps failures in an AggregateException, and UnwrapMessage removes one level
        /// of it so the client sees the helper's own message.
        /// </summary>
        private void Create(object sender, IMAP_e_Folder e)
        {
            try
            {
                ImapUser user = GetUser(sender);

                _folders.AddFolder(user, e.Folder).Wait();
            }
            catch (Exception x)
            {
                OnError(x);
                e.Response = new IMAP_r_ServerStatus(e.CmdTag, "NO", "Error: " + UnwrapMessage(x));
            }
        }

        /// <summary>
        /// Failures become a NO with the unwrapped message; on success no response is set here.
        /// </summary>
        private void Delete(object sender, IMAP_e_Folder e)
        {
            try
            {
                ImapUser user = GetUser(sender);

                _folders.DeleteFolder(user, e.Folder).Wait();
            }
            catch (Exception x)
            {
                e.Response = new IMAP_r_ServerStatus(e.CmdTag, "NO", "Error: " + UnwrapMessage(x));
            }
        }

        /// <summary>
        /// Unlike Create and Delete, a successful rename sets an explicit OK.
        /// </summary>
        private void Rename(object sender, IMAP_e_Rename e)
        {
            try
            {
                ImapUser user = GetUser(sender);

                _folders.RenameFolder(user, e.CurrentFolder, e.NewFolder).Wait();
                e.Response = new IMAP_r_ServerStatus(e.CmdTag, "OK", "RENAME command completed.");
            }
            catch (Exception x)
            {
                e.Response = new IMAP_r_ServerStatus(e.CmdTag, "NO", "Error: " + UnwrapMessage(x));
            }
        }

        /// <summary>
        /// Every folder maps to one quota root named "root", whose STORAGE figures come from the
        /// disk holding the entry assembly. For example, a total size of 500000 KB with 200000 KB
        /// free gives usage 300000 and limit 500000, in the 1024-byte units the IMAP QUOTA
        /// extension uses for STORAGE.
        /// </summary>
        private void GetQuotaRoot(object sender, IMAP_e_GetQuotaRoot e)
        {
            try
            {
                e.QuotaRootResponses.Add(new IMAP_r_u_QuotaRoot(e.Folder, new[] { "root" }));

                List<IMAP_Quota_Entry> quotaEntries = new List<IMAP_Quota_Entry>();

                // Path.GetPathRoot turns a location such as C:\app\x.exe into C:\, the same form
                // DriveInfo.Name uses, which is what GetDriveInfo compares against.
                string rootPath = System.IO.Path.GetPathRoot(Assembly.GetEntryAssembly()?.Location);

                var driveInfo = GetDriveInfo(rootPath);

                // If no ready drive matched, driveInfo is null and this line throws into the
                // catch, which answers NO.
                long diskUsage = driveInfo.Item2 - driveInfo.Item1;

                quotaEntries.Add(new IMAP_Quota_Entry("STORAGE", diskUsage, driveInfo.Item2));

                e.QuotaResponses.Add(new IMAP_r_u_Quota("root", quotaEntries.ToArray()));
            }
            catch (Exception x)
            {
                e.Response = new IMAP_r_ServerStatus(e.Response.CommandTag, "NO", "Error: " + x.Message);
            }
        }

        /// <summary>
        /// Returns (free KB, total KB) for the first ready drive whose name equals rootPath, each
        /// divided by 1024 with integer truncation, or null when none matches; drives that are not
        /// ready are skipped because their size properties cannot be read.
        /// </summary>
        private Tuple<long, long> GetDriveInfo(string rootPath)
        {
            var drives = System.IO.DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                if (drive.IsReady)
                {
                    if (drive.Name == rootPath)
                    {
                        return new Tuple<long, long>(drive.TotalFreeSpace / 1024, drive.TotalSize / 1024);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same disk figures as GetQuotaRoot, but reports them under whatever root name
        /// the client asked for.
        /// </summary>
        private void GetQuota(object sender, IMAP_e_GetQuota e)
        {
            try
            {
                List<IMAP_Quota_Entry> quotaEntries = new List<IMAP_Quota_Entry>();

                string rootPath = Path.GetPathRoot(Assembly.GetEntryAssembly()?.Location);

                var driveInfo = GetDriveInfo(rootPath);

                long diskUsage = driveInfo.Item2 - driveInfo.Item1;

                quotaEntries.Add(new IMAP_Quota_Entry("STORAGE", diskUsage, driveInfo.Item2));

                e.QuotaResponses.Add(new IMAP_r_u_Quota(e.QuotaRoot, quotaEntries.ToArray()));
            }
            catch (Exception x)
            {
                e.Response = new IMAP_r_ServerStatus(e.Response.CommandTag, "NO", "Error: " + x.Message);
            }
        }

        /// <summary>
        /// Checks only that the folder exists, then grants the current user every right; the tree
        /// comes from the user overload, which always reloads and ignores a batch snapshot.
        /// </summary>
        private void GetAcl(object sender, IMAP_e_GetAcl e)
        {
            try
            {
                ImapUser user = GetUser(sender);

                if (!GetFolderStructure(user).TryGetByPath(e.Folder, out FolderStructureItem folder))
                {
                    throw new Exception("Could not find folder [" + e.Folder + "]");
                }

                e.AclResponses.Add(new IMAP_r_u_Acl(e.Folder, new[]
                    {new IMAP_Acl_Entry(user.Username, IMAP_Utils.ACL_to_String(IMAP_ACL_Flags.All))}));
            }
            catch (Exception x)
            {
                e.Response = new IMAP_r_ServerStatus(e.Response.CommandTag, "NO", "Error: " + x.Message);
            }
        }

        private void SetAcl(object sender, IMAP_e_SetAcl e)
        {
            // SETACL and DELETEACL are always refused, so the rights stay as GetAcl and MyRights
            // report them.
            e.Response = new IMAP_r_ServerStatus(e.Response.CommandTag, "NO", "Error: The operation SETACL is not supported by the server");
        }

        private void DeleteAcl(object sender, IMAP_e_DeleteAcl e)
        {
            e.Response = new IMAP_r_ServerStatus(e.Response.CommandTag, "NO", "Error: The operation DELETEACL is not supported by the server");
        }

        private void ListRights(object sender, IMAP_e_ListRights e)
        {
        }

        /// <summary>
        /// An unknown folder yields an empty rights string instead of an error; any known folder
        /// yields all rights.
        /// </summary>
        private void MyRights(object sender, IMAP_e_MyRights e)
        {
            try
            {
                if (!GetFolderStructure(sender).TryGetByPath(e.Folder, out FolderStructureItem folder))
                {
                    e.MyRightsResponse = new IMAP_r_u_MyRights(e.Folder, "");
                    return;
                }

                e.MyRightsResponse = new IMAP_r_u_MyRights(e.Folder, IMAP_Utils.ACL_to_String(IMAP_ACL_Flags.All));
            }
            catch (Exception x)
            {
                e.Response = new IMAP_r_ServerStatus(e.Response.CommandTag, "NO", "Error: " + x.Message);
            }
        }

        /// <summary>
        /// Reports the folder's Id as its UID value and copies the folder's flags; an unknown
        /// folder sets ErrorResponse with a NO.
        /// </summary>
        private void Select(object sender, IMAP_e_Select e)
        {
            try
            {
                if (!GetFolderStructure(sender).TryGetByPath(e.Folder, out FolderStructureItem folder))
                {
                    throw new Exception("Couldn't find folder [" + e.Folder + "]");
                }

                e.FolderUID = folder.MailFolder.Id;
                foreach (string flag in folder.MailFolder.GetFlags())
                {
                    e.Flags.Add(flag);
                }
            }
            catch (Exception x)
            {
                e.ErrorResponse = new IMAP_r_ServerStatus(e.CmdTag, "NO", "Error: " + x.Message);
            }
        }

        /// <summary>
        /// Works in two phases. This handler only checks the folder, prepares the MailMessage
        /// record and hands the library a stream to fill. The Completed callback does the parsing,
        /// file write and database insert once the literal has arrived. That callback runs after
        /// this try has returned, so its exceptions do not reach the catch below.
        /// </summary>
        private void Append(object sender, IMAP_e_Append e)
        {
            // GetUser is called outside the try below, so its exceptions leave this handler
            // directly instead of becoming a NO reply.
            ImapUser user = GetUser(sender);
            try
            {
                if (!GetFolderStructure(user).TryGetByPath(e.Folder, out FolderStructureItem destinationFolder))
                {
                    // FailedResponse turns FolderMissingException into NO [TRYCREATE], which tells
                    // the client it may create the folder and retry.
                    throw new FolderMissingException(e.Folder);
                }

                // The file name is a new GUID, so each append writes a distinct file; a missing
                // internal date (DateTime.MinValue) becomes the current local time.
                MailMessage msg = new MailMessage
                {
                    MailboxUid = user.MailboxUid,
                    FileName = Guid.NewGuid().ToString(),
                    InternalDate = e.InternalDate == DateTime.MinValue ? DateTime.Now : e.InternalDate,
                    FolderId = destinationFolder.MailFolder.Id
                };

                msg.SetFlags(e.Flags);
                // Sets the machine folder to Imap; the wrapper's own GetFullFilePath maps that
                // value to the user's IMAP folder with an .eml extension.
                msg.SetMachineFolder(ImapMachineFolder.Imap);

                e.Stream = new MemoryStreamEx(32000);
                e.Completed += (a, b) =>
                {
                    // Rewinds the stream the library has just written to; without this, parsing
                    // would start at the end of the stream.
                    e.Stream.Position = 0;
                    using (Mail_Message x = Mail_Message.ParseFromStream(e.Stream))
                    {
                        msg.HeaderSubject = x.Subject;
                        msg.HeaderBcc = x.Bcc?.ToString();
                        msg.HeaderCc = x.Cc?.ToString();
                        // A missing Date header also falls back to the current time, as
                        // InternalDate does.
                        msg.HeaderDate = x.Date == DateTime.MinValue ? DateTime.Now : x.Date;
                        msg.HeaderTo = x.To?.ToString();
                        msg.HeaderFrom = x.From?.ToString();
                        msg.HeaderMessageId = x.MessageID;

                        string filePath = msg.GetFullFilePath(user);

                        // The target directory is prepared before writing, and headers are
                        // re-encoded as UTF-8 B-encoded words.
                        FileSystemHelpers.ForciblyPrepareTargetFilePath(filePath, true);
                        x.ToFile(filePath, new MIME_Encoding_EncodedWord(MIME_EncodedWordEncoding.B, Encoding.UTF8), Encoding.UTF8);

                        // Size is taken from the written file, so it reflects the re-encoded
                        // message rather than the bytes the client sent.
                        msg.Size = ImapHelper.GetFileSize(filePath);

                        _mailboxes.InsertOrUpdateMailMessage(msg).Wait();
                        // msg.Id is read after the insert, and APPENDUID pairs it with the folder
                        // Id so the client learns the new message's UID.
                        e.Response = new IMAP_r_ServerStatus(e.Response.CommandTag, "OK", new IMAP_t_orc_AppendUid(destinationFolder.MailFolder.Id, msg.Id), "APPEND completed.");

                        // Only a folder named exactly drafts, in any letter case and with no
                        // parent path, produces this status entry.
                        if (e.Folder.ToLowerInvariant() == "drafts")
                        {
                            VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, "ImapServer", $"[{user.Mailbox.PrimaryAccount}] saved message to drafts.", null);
                        }
                    }
                };
            }
            catch (Exception x)
            {
                e.Response = FailedResponse(e.Response.CommandTag, x);
            }
        }

        /// <summary>
        /// Answers STATUS items one by one against the first folder matching the name. For example,
        /// asking for MESSAGES and UIDNEXT on a folder with 3 messages whose highest Id is 41 sets
        /// Exists to 3 and UidNext to 42. An unrecognised item sets HasBadInput and stops, leaving
        /// any later items unprocessed.
        /// </summary>
        private void GetMessagesStatus(object sender, IMAP_e_MessagesStatus e)
        {
            LogImap("Got MessagesStatus request for folder [" + e.Folder + "]");

            // The folder name is used as a filter pattern, and First throws when nothing matches.
            FolderStructureItem folder = GetFolderStructure(sender).FilterByPath(e.Folder).GetItems().First();

            // The count is taken once up front, even when MESSAGES is not among the requested
            // items.
            int mailMessagesCount = _mailboxes.GetMailMessagesCount(folder.MailFolder).Result;

            foreach (string statusItem in e.StatusItems)
            {
                if (string.Equals(statusItem, "MESSAGES", StringComparison.InvariantCultureIgnoreCase))
                {
                    e.Exists = mailMessagesCount;
                    continue;
                }

                if (string.Equals(statusItem, "RECENT", StringComparison.InvariantCultureIgnoreCase))
                {
                    // RECENT is always reported as 0.
                    e.Recent = 0;
                    continue;
                }

                if (string.Equals(statusItem, "UIDNEXT", StringComparison.InvariantCultureIgnoreCase))
                {
                    e.UidNext = _mailboxes.GetMailMessagesHighestId(folder.MailFolder).Result + 1;
                    continue;
                }

                if (string.Equals(statusItem, "UIDVALIDITY", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only sets a flag on the event; no value is computed here.
                    e.HasFolderUidRequest = true;
                    continue;
                }

                if (string.Equals(statusItem, "UNSEEN", StringComparison.InvariantCultureIgnoreCase))
                {
                    e.Unseen = _mailboxes.GetMailMessagesCount(folder.MailFolder, "SEEN", true).Result;
                    continue;
                }

                e.HasBadInput = true;
                return;
            }
        }

        /// <summary>
        /// Has two modes. With CheckChangeOnly it only reports Changed, comparing the store's last
        /// write with this session's cache. Otherwise it loads every message in the folders
        /// matching the pattern and refreshes this session's cache with them. Each message is
        /// returned with its file name, its Id as UID, flags, size and internal date. Fetch reads
        /// that cache, so a full call must come before it.
        /// </summary>
        private void GetMessagesInfo(object sender, IMAP_e_MessagesInfo e)
        {
            if (e.CheckChangeOnly)
            {
                LogImap("Got MessagesInfo request for folder [" + e.Folder + "]. Only check for changed.");
            }
            else
            {
                LogImap("Got MessagesInfo request for folder [" + e.Folder + "]");
            }

            IEnumerable<int> folderIds = GetFolderStructure(sender).FilterByPath(e.Folder).GetIds();
            string sessionId = GetSessionId(sender);

            if (e.CheckChangeOnly)
            {
                // The session's cache decides, against the store's last write time, whether data
                // changed since this session's last full read.
                bool changed = _imapSessionMessageCache.DBChangedSinceLastRead(sessionId, _mailboxes.LastWrite());
                e.Changed = changed;
                if (e.Changed)
                {
                    LogImap("Got MessagesInfo request for folder [" + e.Folder + "]. Only check for changed detected change(s).");
                }
                else
                {
                    LogImap("Got MessagesInfo request for folder [" + e.Folder + "]. Only check for changed detected no change.");
                }

                return;
            }

            IEnumerable<MailMessage> mailMessages = _mailboxes.GetMailMessages(folderIds).Result;

            // Filled before the reply is built, so a FETCH that follows this listing finds every
            // listed UID in the cache.
            _imapSessionMessageCache.FillCache(sessionId, mailMessages);

            foreach (MailMessage mailMessage in mailMessages)
            {
                IMAP_MessageInfo info = new IMAP_MessageInfo(
                    mailMessage.FileName,
                    mailMessage.Id,
                    mailMessage.GetFlags().ToArray(),
                    mailMessage.Size,
                    mailMessage.InternalDate);

                e.MessagesInfo.Add(info);
            }
        }

        /// <summary>
        /// Searches the selected folder when there is one, otherwise all of the user's messages. A
        /// non-session sender or an unknown selected folder becomes a NO, whose text comes from
        /// GetExceptionMessage and is the same sentence for every exception.
        /// </summary>
        private void Search(object sender, IMAP_e_Search e)
        {
            try
            {
                if (!(sender is IMAP_Session session))
                {
                    throw new Exception("sender is not a session");
                }

                IEnumerable<int> messageIds;
                if (session.SelectedFolderName != null)
                {
                    if (!GetFolderStructure(sender).TryGetByPath(session.SelectedFolderName, out FolderStructureItem folderItem))
                    {
                        throw new Exception($"Folder filter [{session.SelectedFolderName}] is invalid");
                    }

                    messageIds = _mailboxes.SearchForMessages(GetUser(sender), folderItem.MailFolder, e.Criteria).Result;
                }
                else
                {
                    messageIds = _mailboxes.SearchForMessages(GetUser(sender), e.Criteria).Result;
                }

                foreach (int id in messageIds)
                {
                    e.AddMessage(id);
                }
            }
            catch (Exception x)
            {
                e.Response = new IMAP_r_ServerStatus(e.Response.CommandTag, "NO", "Error: " + GetExceptionMessage(x));
            }
        }

        /// <summary>
        /// Maps the message's machine folder to a file path, joined with a backslash. Inbox
        /// messages live in the inbox folder as FileName.content.msg, and Imap ones in the IMAP
        /// folder as FileName.eml. Any other value throws ArgumentOutOfRangeException. Store uses
        /// this to find the file it reads the Message-ID from.
        /// </summary>
        public string GetFullFilePath(ImapUser user, MailMessage message)
        {
            ImapMachineFolder machineFolder = message.GetMachineFolder();
            switch (machineFolder)
            {
                case ImapMachineFolder.Inbox:
                    return user.GetInboxFolder() + "\\" + message.FileName + ".content.msg";
                case ImapMachineFolder.Imap:
                    return user.GetImapFolder() + "\\" + message.FileName + ".eml";
                default:
                    throw new ArgumentOutOfRangeException($"Couldn't find MachineFolder [{machineFolder.ToString()}]");
            }
        }

        /// <summary>
        /// Takes each requested message from the session cache that GetMessagesInfo filled, then
        /// serves it from disk by fetch type. Full, structure and any unlisted types parse the
        /// whole file; for a message with a Message-ID they also queue SetRetrieved when the
        /// mailbox sends updates. Header fetches go through the header-only parse. An exception
        /// outside the per-message guards answers NO for the whole FETCH.
        /// </summary>
        private void Fetch(object sender, IMAP_e_Fetch e)
        {
            ImapUser user = GetUser(sender);
            string sessionId = GetSessionId(sender);

            try
            {
                foreach (IMAP_MessageInfo messageInfo in e.MessagesInfo)
                {
                    // UIDs arrive as long and are narrowed to the int Ids the store uses.
                    MailMessage message = _imapSessionMessageCache.GetMailMessage(sessionId, (int)messageInfo.UID).Result;

                    string filePath = message.GetFullFilePath(user);

                    // A missing file gets a generated message-missing reply, so the client still
                    // receives an answer for that UID.
                    if (!File.Exists(filePath))
                    {
                        // mail not found
                        LogImap("Message file not found, returning message missing");
                        e.AddData(messageInfo, MailHelper.GenerateMessageMissing(message));
                        continue;
                    }

                    switch (e.FetchDataType)
                    {
                        case IMAP_Fetch_DataType.MessageStructure:
                        case IMAP_Fetch_DataType.FullMessage:
                        default:
                            using (Mail_Message mail = Mail_Message.ParseFromFile(filePath))
                            {
                                // Queueing failures are only logged, so the message is still
                                // returned to the client.
                                try
                                {
                                    if (mail != null && !string.IsNullOrWhiteSpace(mail.MessageID))
                                    {
                                        if (user.Mailbox.SendMessageUpdates)
                                        {
                                            Message msgOut = new Message
                                            {
                                                Name = "SetRetrieved",
                                                Payload = new SetRetrievedPayload
                                                {
                                                    MailboxUid = user.MailboxUid,
                                                    MessageId = mail.MessageID,
                                                    Timestamp = DateTime.UtcNow
                                                }
                                            };
                                            VesselServerMessageOutQueue.Instance.EnqueueMessage(_configuration.Tenant, msgOut);
                                        }
                                    }
                                }
                                catch
                                {
                                    LogImap("Unable to queue SetRetrieved message");
                                }

                                e.AddData(messageInfo, mail);
                            }
                            break;
                        case IMAP_Fetch_DataType.MessageHeader:
                            // A file that exists but cannot be read as headers gets the same
                            // generated message-missing reply as an absent file.
                            try
                            {
                                using (FileStream stream = File.OpenRead(filePath))
                                {
                                    using (Mail_Message mail = Mail_Message.ParseFromByte(MailHelper.GetHeadersAndTopLines(stream, 0)))
                                    {
                                        e.AddData(messageInfo, mail);
                                    }
                                }
                            }
                            catch
                            {
                                // file exists, but is not a valid mail
                                e.AddData(messageInfo, MailHelper.GenerateMessageMissing(message));
                                LogImap("Invalid message");
                            }

                            break;
                    }
                }
            }
            catch (Exception x)
            {
                e.Response = new IMAP_r_ServerStatus(e.Response.CommandTag, "NO", "Error: " + x.Message);
            }
        }

        /// <summary>
        /// Called once for each message being removed; it deletes that message by UID for the
        /// session's user.
        /// </summary>
        private void Expunge(object sender, IMAP_e_Expunge e)
        {
            try
            {
                _mailboxes.DeleteMessage(GetUser(sender), (int)e.MessageInfo.UID).Wait();
            }
            catch (Exception x)
            {
                e.Response = new IMAP_r_ServerStatus(e.Response.CommandTag, "NO", "Error: " + x.Message);
            }
        }

        /// <summary>
        /// Reads the stored message, computes its new flag set and saves it, then queues SetRead or
        /// SetDeleted only for flags newly turned on. For example, if the stored flags already
        /// contain seen and +FLAGS adds seen and deleted, doSetRead stays false and doSetDelete
        /// becomes true, so only SetDeleted is queued. Flags are compared case-insensitively, and
        /// Remove never queues anything.
        /// </summary>
        private void Store(object sender, IMAP_e_Store e)
        {
            try
            {
                if (!GetFolderStructure(sender).TryGetByPath(e.Folder, out FolderStructureItem folder))
                {
                    throw new Exception("Could not find folder [" + e.Folder + "] used in STORE command");
                }

                // The message is looked up within the named folder, not taken from the session
                // cache.
                MailMessage mailMessage = _mailboxes.GetMailMessage(folder.MailFolder, (int)e.MessageInfo.UID).Result;

                bool doSetRead = false;
                bool doSetDelete = false;

                switch (e.FlagsSetType)
                {
                    case IMAP_Flags_SetType.Add:
                        mailMessage.SetFlags(IMAP_Utils.MessageFlagsAdd(e.MessageInfo.Flags, e.Flags));
                        if (!e.MessageInfo.Flags.Contains("seen", StringComparer.InvariantCultureIgnoreCase)
                             && e.Flags.Contains("seen", StringComparer.InvariantCultureIgnoreCase))
                        {
                            doSetRead = true;
                        }

                        if (!e.MessageInfo.Flags.Contains("deleted", StringComparer.InvariantCultureIgnoreCase)
                             && e.Flags.Contains("deleted", StringComparer.InvariantCultureIgnoreCase))
                        {
                            doSetDelete = true;
                        }
                        break;
                    case IMAP_Flags_SetType.Remove:
                        mailMessage.SetFlags(IMAP_Utils.MessageFlagsRemove(e.MessageInfo.Flags, e.Flags));
                        break;

                    case IMAP_Flags_SetType.Replace:
                    default:
                        // Replace, and any unknown set type, overwrite the flags with exactly the
                        // client's list.
                        mailMessage.SetFlags(e.Flags);

                        if (!e.MessageInfo.Flags.Contains("seen", StringComparer.InvariantCultureIgnoreCase)
                             && e.Flags.Contains("seen", StringComparer.InvariantCultureIgnoreCase))
                        {
                            doSetRead = true;
                        }

                        if (!e.MessageInfo.Flags.Contains("deleted", StringComparer.InvariantCultureIgnoreCase)
                             && e.Flags.Contains("deleted", StringComparer.InvariantCultureIgnoreCase))
                        {
                            doSetDelete = true;
                        }
                        break;
                }

                // Saved before any notification, so a failure to queue cannot undo the flag
                // change.
                _mailboxes.InsertOrUpdateMailMessage(mailMessage).Wait();

                if (doSetRead || doSetDelete)
                {
                    ImapUser user = GetUser(sender);
                    if (user.Mailbox.SendMessageUpdates)
                    {
                        try
                        {
                            // Uses this class's GetFullFilePath, so only Inbox and Imap machine
                            // folders can be read here; any other value throws into the inner
                            // catch and is only logged.
                            using (Mail_Message message = Mail_Message.ParseFromFile(GetFullFilePath(user, mailMessage)))
                            {
                                if (message != null && !string.IsNullOrWhiteSpace(message.MessageID))
                                {
                                    if (doSetRead)
                                    {
                                        Message msgOut = new Message
                                        {
                                            Name = "SetRead",
                                            Payload = new SetReadPayload
                                            {
                                                MailboxUid = user.MailboxUid,
                                                MessageId = message.MessageID,
                                                Timestamp = DateTime.UtcNow,
                                                Read = true
                                            }
                                        };
                                        VesselServerMessageOutQueue.Instance.EnqueueMessage(_configuration.Tenant, msgOut);
                                    }

                                    if (doSetDelete)
                                    {
                                        Message msgOut = new Message
                                        {
                                            Name = "SetDeleted",
                                            Payload = new SetDeletedPayload
                                            {
                                                MailboxUid = user.MailboxUid,
                                                MessageId = message.MessageID,
                                                Timestamp = DateTime.UtcNow
                                            }
                                        };
                                        VesselServerMessageOutQueue.Instance.EnqueueMessage(_configuration.Tenant, msgOut);
                                    }
                                }
                            }
                        }
                        catch
                        {
                            LogImap("Unable to queue message state message");
                        }
                    }
                }
            }
            catch (Exception x)
            {
                e.Response = new IMAP_r_ServerStatus(e.Response.CommandTag, "NO", "Error: " + x.Message);
            }
        }

        /// <summary>
        /// Copies the given UIDs. Only when every one was copied and the target folder resolves
        /// does it return COPYUID, pairing old and new Ids in order. For example, UIDs 5 and 7
        /// copied to 20 and 21 give the sequence sets 5,7 and 20,21. A partial or empty copy leaves
        /// the library's default response.
        /// </summary>
        private void Copy(object sender, IMAP_e_Copy e)
        {
            try
            {
                ImapUser user = GetUser(sender);

                // UIDs are narrowed from the library's long to int in client order, so their
                // positions line up with copiedMessageIds.
                int[] messageIds = e.MessagesInfo.Select(m => (int)m.UID).ToArray();
                List<int> copiedMessageIds = _folders.CopyMessages(user, e.SourceFolder, e.TargetFolder, messageIds).Result;

                if (copiedMessageIds != null &&
                    copiedMessageIds.Count == messageIds.Length &&
                    messageIds.Length > 0 &&
                    GetFolderStructure(sender).TryGetByPath(e.TargetFolder, out FolderStructureItem folder))
                {
                    // must be done to get the uid to return in tag value
                    IMAP_t_SeqSet originalIds = IMAP_t_SeqSet.Parse(string.Join(",", messageIds));
                    IMAP_t_SeqSet newIds = IMAP_t_SeqSet.Parse(string.Join(",", copiedMessageIds));

                    e.Response = new IMAP_r_ServerStatus(
                        e.Response.CommandTag,
                        "OK",
                        new IMAP_t_orc_CopyUid(folder.MailFolder.Id, originalIds, newIds),
                        "COPY completed.");
                }
            }
            catch (Exception x)
            {
                // tell the client whether the destination folder is missing
                e.Response = FailedResponse(e.Response.CommandTag, x);
            }
        }

        /// <summary>
        /// NO + [TRYCREATE] when the destination mailbox is absent, otherwise a
        /// generic NO carrying the error text. Unwraps AggregateException so the
        /// folder check sees the real cause, not Task.Wait's wrapper.
        /// </summary>
        private static IMAP_r_ServerStatus FailedResponse(string commandTag, Exception x)
        {
            // GetBaseException reaches the innermost cause even through nested
            // AggregateExceptions, whereas the fallback text below goes down only one level
            // through UnwrapMessage.
            Exception inner = (x as AggregateException)?.GetBaseException() ?? x;
            if (inner is FolderMissingException)
            {
                return new IMAP_r_ServerStatus(commandTag, "NO", new IMAP_t_orc_TryCreate(), inner.Message);
            }

            return new IMAP_r_ServerStatus(commandTag, "NO", "Error: " + UnwrapMessage(x));
        }

        /// <summary>
        /// Forwards every library log entry to LogImap.
        /// </summary>
        private void Log(object sender, WriteLogEventArgs e)
        {
            LogImap(e.LogEntry.Text);
        }

        /// <summary>
        /// Single sink for this class's IMAP trace text, called from the command handlers and from
        /// Log.
        /// </summary>
        private void LogImap(string message)
        {
        }

        /// <summary>
        /// Fails for an unknown user, and for a user without an enabled mailbox, before comparing
        /// passwords; the comparison is an exact, case-sensitive string match.
        /// </summary>
        private bool TryAuthenticate(string username, string password)
        {
            if (!_users.TryGetUser(username, out ImapUser user))
            {
                return false;
            }

            if (user.Mailbox == null || !user.Mailbox.Enabled)
            {
                return false;
            }

            return user.Password == password;
        }

        /// <summary>
        /// Feeds the digest mechanisms: a user counts as existing only with an enabled mailbox, and
        /// only then is the stored password handed over. A null argument throws; lookup errors are
        /// logged, and no password is set.
        /// </summary>
        private void FillUserInfo(AUTH_e_UserInfo userInfo)
        {
            if (userInfo == null)
            {
                throw new ArgumentNullException(nameof(userInfo));
            }

            try
            {
                userInfo.UserExists = _users.TryGetUser(userInfo.UserName, out ImapUser user) && user.Mailbox != null && user.Mailbox.Enabled;

                if (!userInfo.UserExists)
                {
                    return;
                }

                userInfo.Password = user.Password;
            }
            catch (Exception x)
            {
                OnError(x);
            }
        }

        /// <summary>
        /// Resolves the session's authenticated identity to a user on every call, so a mailbox
        /// disabled mid-session is caught at the next command. The session is then disconnected,
        /// ignoring any disconnect error, and the exception that follows becomes a NO in callers
        /// that catch it.
        /// </summary>
        private ImapUser GetUser(object sender)
        {
            if (!(sender is IMAP_Session session))
            {
                throw new Exception("Invalid session type");
            }

            if (!_users.TryGetUser(session.AuthenticatedUserIdentity.Name, out ImapUser user))
            {
                throw new Exception("No user found");
            }

            if (user.Mailbox == null || !user.Mailbox.Enabled)
            {
                try
                {
                    session.Disconnect();
                }
                catch
                {
                }

                throw new Exception("Mailbox is disabled");
            }

            return user;
        }

        /// <summary>
        /// Returns null for a sender that is not an IMAP_Session.
        /// </summary>
        private string GetSessionId(object sender)
        {
            if (!(sender is IMAP_Session session))
            {
                return null;
            }

            return session.ID;
        }

        /// <summary>
        /// Removes a single AggregateException level, the wrapper that Task.Wait and Result add, so
        /// the reply carries the underlying message.
        /// </summary>
        private static string UnwrapMessage(Exception x)
        {
            if (x is AggregateException ag && ag.InnerException != null)
            {
                return ag.InnerException.Message;
            }

            return x.Message;
        }

        /// <summary>
        /// Ignores its argument and always returns the same sentence.
        /// </summary>
        private static string GetExceptionMessage(Exception x)
        {
            return "One or more errors have occured";
        }

        // Scopes the batch folder tree to this one connection.
        private void Batch(object sender, IMAP_e_Batch e)
        {
            string sessionId = GetSessionId(sender);

            // Begin loads a snapshot of the folder tree before the store batch opens, so folder
            // lookups during the batch reuse that tree instead of reloading it. If loading fails,
            // the failure is only logged and lookups fall back to reloading.
            if (e.Begin)
            {
                try
                {
                    // Loaded through GetUncachedFolderStructure, so an older snapshot for this
                    // session is never returned as the new one.
                    _batchFolderStructures[sessionId] = GetUncachedFolderStructure(sender);
                }
                catch (Exception x)
                {
                    LogImap("Could not prepare the folder structure for a batch: " + UnwrapMessage(x));
                }

                _mailboxes.BeginBatch().Wait();
                return;
            }

            // The snapshot is dropped before the batch is ended, so even a failed end leaves no
            // stale tree for this session.
            _batchFolderStructures.TryRemove(sessionId, out _);

            try
            {
                // EndBatch(true) returning false or throwing marks the batch as failed for the
                // library.
                if (!_mailboxes.EndBatch(true).Result)
                {
                    e.Failed = true;
                }
            }
            catch (Exception x)
            {
                OnError(x);
                e.Failed = true;
            }
        }

        /// <summary>
        /// Prefers this session's batch snapshot and otherwise reloads from the folder helper; a
        /// stored null entry also falls through to reloading.
        /// </summary>
        private FolderStructure GetFolderStructure(object sender)
        {
            if (_batchFolderStructures.TryGetValue(GetSessionId(sender), out FolderStructure batchFolderStructure) && batchFolderStructure != null)
            {
                return batchFolderStructure;
            }

            return GetUncachedFolderStructure(sender);
        }

        /// <summary>
        /// Always reloads through the session's user, so GetUser's disabled-mailbox check applies
        /// to every lookup.
        /// </summary>
        private FolderStructure GetUncachedFolderStructure(object sender)
        {
            return _folders.GetUserFolderStructure(GetUser(sender)).Result;
        }

        /// <summary>
        /// Reload-only overload for callers that already hold the user; it never consults the batch
        /// snapshot.
        /// </summary>
        private FolderStructure GetFolderStructure(ImapUser user)
        {
            return _folders.GetUserFolderStructure(user).Result;
        }
    }
}
