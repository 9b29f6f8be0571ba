using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using FrameworkClasses.Helpers;
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Helpers;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    /// <summary>
    /// One mailbox of a vessel tenant: its addresses, credentials, delivery rules and sending
    /// limits. Every setter changes its field under SyncRoot and raises OnPropertyChanged only when
    /// the value really differs.
    /// </summary>
    public class OrillaVesselServerConfigurationTenantMailbox : EntityBase
    {
        /// <summary>
        /// Unique id of the mailbox; its inbox folder is inbox_#&lt;MailboxUid&gt;
        /// </summary>
        [JsonProperty("mailboxUid")]
        public long MailboxUid
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._mailboxUid;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._mailboxUid == value) return;
                    this._mailboxUid = value;
                }
                this.TriggerOnPropertyChanged(nameof(MailboxUid), value);
            }
        }

        /// <summary>
        /// The mailbox's main e-mail address, also its login name
        /// </summary>
        [JsonProperty("primaryAccount")]
        public string PrimaryAccount
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._primaryAccount;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._primaryAccount == value) return;
                    this._primaryAccount = value;
                }
                this.TriggerOnPropertyChanged(nameof(PrimaryAccount), value);
            }
        }

        /// <summary>
        /// Display name of the mailbox
        /// </summary>
        [JsonProperty("name")]
        public string Name
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._name;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._name == value) return;
                    this._name = value;
                }
                this.TriggerOnPropertyChanged(nameof(Name), value);
            }
        }

        /// <summary>
        /// Further e-mail addresses that deliver into this mailbox
        /// </summary>
        [JsonProperty("aliases")]
        public string[] Aliases
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._aliases;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (ReferenceEquals(this._aliases, value)) return;
                    this._aliases = value;
                }
                this.TriggerOnPropertyChanged(nameof(Aliases), value);
            }
        }

        /// <summary>
        /// A disabled mailbox cannot log in and receives no mail
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._enabled;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._enabled == value) return;
                    this._enabled = value;
                }
                this.TriggerOnPropertyChanged(nameof(Enabled), value);
            }
        }

        /// <summary>
        /// A crew mailbox: its message details are kept out of the status messages
        /// </summary>
        [JsonProperty("crewMailbox")]
        public bool CrewMailbox
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._crewMailbox;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._crewMailbox == value) return;
                    this._crewMailbox = value;
                }
                this.TriggerOnPropertyChanged(nameof(CrewMailbox), value);
            }
        }

        /// <summary>
        /// The password, encrypted with PrimaryAccount (see OrillaSecurityHelper)
        /// </summary>
        [JsonProperty("encryptedPassword")]
        public string EncryptedPassword
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._encryptedPassword;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._encryptedPassword == value) return;
                    this._encryptedPassword = value;
                }
                this.TriggerOnPropertyChanged(nameof(EncryptedPassword), value);
            }
        }

        /// <summary>
        /// Password accepted while the POP3 server is soft disabled (used by the server's own tasks)
        /// </summary>
        [JsonProperty("internalPassword")]
        public string InternalPassword
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._internalPassword;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._internalPassword == value) return;
                    this._internalPassword = value;
                }
                this.TriggerOnPropertyChanged(nameof(InternalPassword), value);
            }
        }

        /// <summary>
        /// The mailbox may only send to the tenant's own domains
        /// </summary>
        [JsonProperty("internalSendingOnly")]
        public bool InternalSendingOnly
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._internalSendingOnly;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._internalSendingOnly == value) return;
                    this._internalSendingOnly = value;
                }
                this.TriggerOnPropertyChanged(nameof(InternalSendingOnly), value);
            }
        }

        /// <summary>
        /// Mail to this local mailbox is delivered on board without going through shore
        /// </summary>
        [JsonProperty("internalByPassAllowed")]
        public bool InternalByPassAllowed
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._internalByPassAllowed;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._internalByPassAllowed == value) return;
                    this._internalByPassAllowed = value;
                }
                this.TriggerOnPropertyChanged(nameof(InternalByPassAllowed), value);
            }
        }

        /// <summary>
        /// The mailbox receives internal messages only
        /// </summary>
        [JsonProperty("externalReceivingDenied")]
        public bool ExternalReceivingDenied
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._externalReceivingDenied;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._externalReceivingDenied == value) return;
                    this._externalReceivingDenied = value;
                }
                this.TriggerOnPropertyChanged(nameof(ExternalReceivingDenied), value);
            }
        }

        /// <summary>
        /// Retrieved, read and deleted states are reported to shore
        /// </summary>
        [JsonProperty("sendMessageUpdates")]
        public bool SendMessageUpdates
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._sendMessageUpdates;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._sendMessageUpdates == value) return;
                    this._sendMessageUpdates = value;
                }
                this.TriggerOnPropertyChanged(nameof(SendMessageUpdates), value);
            }
        }

        /// <summary>
        /// A backup copy of internally delivered mail is sent to shore
        /// </summary>
        [JsonProperty("sendInternalCopyToShore")]
        public bool SendInternalCopyToShore
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._sendInternalCopyToShore;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._sendInternalCopyToShore == value) return;
                    this._sendInternalCopyToShore = value;
                }
                this.TriggerOnPropertyChanged(nameof(SendInternalCopyToShore), value);
            }
        }

        /// <summary>
        /// Account type bit mask (4 = personal Outlook sync account)
        /// </summary>
        [JsonProperty("accountType")]
        public uint AccountType
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._accountType;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._accountType == value) return;
                    this._accountType = value;
                }
                this.TriggerOnPropertyChanged(nameof(AccountType), value);
            }
        }

        /// <summary>
        /// Largest outgoing message size in bytes
        /// </summary>
        [JsonProperty("maxOutgoingSize")]
        public long MaxOutgoingSize
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._maxOutgoingSize;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._maxOutgoingSize == value) return;
                    this._maxOutgoingSize = value;
                }
                this.TriggerOnPropertyChanged(nameof(MaxOutgoingSize), value);
            }
        }

        /// <summary>
        /// Usage in the current limit cycle; null when unknown
        /// </summary>
        [JsonProperty("currentUsage")]
        public OrillaVesselServerConfigurationTenantMailboxUsage CurrentUsage
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._currentUsage;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (ReferenceEquals(this._currentUsage, value)) return;
                    this._currentUsage = value;
                }
                this.TriggerOnPropertyChanged(nameof(CurrentUsage), value);
            }
        }

        /// <summary>
        /// Sending limit; null when the mailbox has none
        /// </summary>
        [JsonProperty("outfilter")]
        public OrillaVesselServerConfigurationTenantMailboxOutfilter Outfilter
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._outfilter;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (ReferenceEquals(this._outfilter, value)) return;
                    this._outfilter = value;
                }
                this.TriggerOnPropertyChanged(nameof(Outfilter), value);
            }
        }

        /// <summary>
        /// Out-queue choice for this mailbox's messages; null uses the size rule of OutQueue
        /// </summary>
        [JsonProperty("outboundPrioritySettings")]
        public OrillaVesselServerConfigurationTenantMailboxPrioritySettings OutboundPrioritySettings
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._outboundPrioritySettings;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (ReferenceEquals(this._outboundPrioritySettings, value)) return;
                    this._outboundPrioritySettings = value;
                }
                this.TriggerOnPropertyChanged(nameof(OutboundPrioritySettings), value);
            }
        }

        /// <summary>
        /// UTC ticks of the last POP3 login; runtime state only, not serialized.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public long LastPop3Login
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._lastPop3Login;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    this._lastPop3Login = value;
                }
            }
        }

        /// <summary>
        /// Not serialized; decrypted from EncryptedPassword with PrimaryAccount on every access.
        /// Null when no password is stored. Setting it stores the value encrypted with
        /// PrimaryAccount, so PrimaryAccount must be set first; a null value or a missing
        /// PrimaryAccount leaves the stored password unchanged.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        [IgnoreDataMember]
        public string Password
        {
            get
            {
                var encryptedPassword = this.EncryptedPassword;

                if (string.IsNullOrEmpty(encryptedPassword))
                {
                    return null;
                }

                return OrillaSecurityHelper.Decrypt(encryptedPassword, this.PrimaryAccount);
            }
            set
            {
                var primaryAccount = this.PrimaryAccount;

                if (value == null || primaryAccount == null)
                {
                    return;
                }

                this.EncryptedPassword = OrillaSecurityHelper.Encrypt(value, primaryAccount);
            }
        }

        /// <summary>
        /// The primary account followed by the non-blank aliases.
        /// </summary>
        public string[] AllEmailAddresses()
        {
            var addresses = new List<string>();

            if (!string.IsNullOrWhiteSpace(this.PrimaryAccount))
            {
                addresses.Add(this.PrimaryAccount);
            }

            var aliases = this.Aliases;

            if (aliases != null)
            {
                addresses.AddRange(aliases.Where(alias => !string.IsNullOrWhiteSpace(alias)));
            }

            return addresses.ToArray();
        }

        /// <summary>
        /// True when the address is the primary account or one of the aliases (compared as e-mail
        /// addresses).
        /// </summary>
        public bool HasAccountNameOrAlias(string address)
        {
            return this.AllEmailAddresses().ContainsEmailAddress(address);
        }

        /// <summary>
        /// True when an outfilter with a positive byte or message limit is set.
        /// </summary>
        public bool HasMessagingLimit()
        {
            var outfilter = this.Outfilter;

            return outfilter != null && (outfilter.limit_bytes > 0 || outfilter.limit_messages > 0);
        }

        /// <summary>
        /// Copies every serialized field from another mailbox through the setters. PrimaryAccount
        /// is copied before EncryptedPassword, so Password decrypts with the matching address.
        /// A null or other type skips the copy, but OnUpdated is still queued.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            if (entity is OrillaVesselServerConfigurationTenantMailbox mailbox)
            {
                lock (this.SyncRoot)
                {
                    this.MailboxUid = mailbox.MailboxUid;
                    this.PrimaryAccount = mailbox.PrimaryAccount;
                    this.Name = mailbox.Name;
                    this.Aliases = mailbox.Aliases;
                    this.Enabled = mailbox.Enabled;
                    this.CrewMailbox = mailbox.CrewMailbox;
                    this.EncryptedPassword = mailbox.EncryptedPassword;
                    this.InternalPassword = mailbox.InternalPassword;
                    this.InternalSendingOnly = mailbox.InternalSendingOnly;
                    this.InternalByPassAllowed = mailbox.InternalByPassAllowed;
                    this.ExternalReceivingDenied = mailbox.ExternalReceivingDenied;
                    this.SendMessageUpdates = mailbox.SendMessageUpdates;
                    this.SendInternalCopyToShore = mailbox.SendInternalCopyToShore;
                    this.AccountType = mailbox.AccountType;
                    this.MaxOutgoingSize = mailbox.MaxOutgoingSize;
                    this.CurrentUsage = mailbox.CurrentUsage;
                    this.Outfilter = mailbox.Outfilter;
                    this.OutboundPrioritySettings = mailbox.OutboundPrioritySettings;
                }
            }

            base.Update(entity);
        }

        private long _mailboxUid;
        private string _primaryAccount;
        private string _name;
        private string[] _aliases;
        private bool _enabled;
        private bool _crewMailbox;
        private string _encryptedPassword;
        private string _internalPassword;
        private bool _internalSendingOnly;
        private bool _internalByPassAllowed;
        private bool _externalReceivingDenied;
        private bool _sendMessageUpdates;
        private bool _sendInternalCopyToShore;
        private uint _accountType;
        private long _maxOutgoingSize;
        private OrillaVesselServerConfigurationTenantMailboxUsage _currentUsage;
        private OrillaVesselServerConfigurationTenantMailboxOutfilter _outfilter;
        private OrillaVesselServerConfigurationTenantMailboxPrioritySettings _outboundPrioritySettings;
        private long _lastPop3Login;
    }
}
