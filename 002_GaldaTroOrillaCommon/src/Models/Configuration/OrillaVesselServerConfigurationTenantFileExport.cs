/*
 * Describes one file export job for a tenant. It names a source directory and file mask, and the
 * sender, recipient and subject of the outgoing message. It also holds flags for message per
 * attachment, changed-only sending, dry run and enabled, plus what to do with files after export.
 * It derives from IntervalEntityBase and serializes its settings with Newtonsoft.Json. Each
 * property follows the same pattern: a read under SyncRoot, and a write that stores the value and
 * raises a notification only when it differs. GetAfterExportAction turns the free-text
 * ActionAfterExport into an AfterExportAction value. Update copies every stored setting from
 * another export.
 */
namespace GaldaTro.Orilla.Common.Models.Configuration
{
    using Newtonsoft.Json;

    /// <summary>The OrillaVesselServerConfigurationTenantFileExport</summary>
    public class OrillaVesselServerConfigurationTenantFileExport : IntervalEntityBase
    {
        /// <summary>
        /// The fields start at the language defaults: null for strings and false for flags, because
        /// the constructor sets nothing.
        /// </summary>
        private string _id;
        private string _name;
        private string _directory;
        private string _fileMask;
        private bool _includeSubdirectories;
        private bool _messagePerAttachment;
        private bool _onlyWhenChanged;
        private bool _onlySendChangedFiles;
        private string _senderAddress;
        private string _recipientAddress;
        private string _actionAfterExport;
        private string _moveToFolderAfterExport;
        private string _subject;
        private bool _enabled;
        private bool _dryRun;
        private string _domain;
        private string _username;
        private string _password;

        /// <summary>Initializes a new instance of the OrillaVesselServerConfigurationTenantFileExport class</summary>
        public OrillaVesselServerConfigurationTenantFileExport()
        {
        }

        /// <summary>
        /// Id is a string here. Assigning an equal string does not raise a notification, because
        /// string == compares contents.
        /// </summary>
        [JsonProperty("id")]
        public string Id
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._id;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._id == value)
                    {
                        return;
                    }

                    this._id = value;
                }

                this.TriggerOnPropertyChanged("Id", value);
            }
        }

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
                    if (this._name == value)
                    {
                        return;
                    }

                    this._name = value;
                }

                this.TriggerOnPropertyChanged("Name", value);
            }
        }

        [JsonProperty("directory")]
        public string Directory
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._directory;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._directory == value)
                    {
                        return;
                    }

                    this._directory = value;
                }

                this.TriggerOnPropertyChanged("Directory", value);
            }
        }

        [JsonProperty("fileMask")]
        public string FileMask
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._fileMask;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._fileMask == value)
                    {
                        return;
                    }

                    this._fileMask = value;
                }

                this.TriggerOnPropertyChanged("FileMask", value);
            }
        }

        /// <summary>
        /// For the bool settings, assigning the current value returns before any notification. Only
        /// an actual switch, such as false to true, is reported.
        /// </summary>
        [JsonProperty("includeSubdirectories")]
        public bool IncludeSubdirectories
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._includeSubdirectories;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._includeSubdirectories == value)
                    {
                        return;
                    }

                    this._includeSubdirectories = value;
                }

                this.TriggerOnPropertyChanged("IncludeSubdirectories", value);
            }
        }

        [JsonProperty("messagePerAttachment")]
        public bool MessagePerAttachment
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._messagePerAttachment;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._messagePerAttachment == value)
                    {
                        return;
                    }

                    this._messagePerAttachment = value;
                }

                this.TriggerOnPropertyChanged("MessagePerAttachment", value);
            }
        }

        [JsonProperty("onlyWhenChanged")]
        public bool OnlyWhenChanged
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._onlyWhenChanged;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._onlyWhenChanged == value)
                    {
                        return;
                    }

                    this._onlyWhenChanged = value;
                }

                this.TriggerOnPropertyChanged("OnlyWhenChanged", value);
            }
        }

        [JsonProperty("onlySendChangedFiles")]
        public bool OnlySendChangedFiles
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._onlySendChangedFiles;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._onlySendChangedFiles == value)
                    {
                        return;
                    }

                    this._onlySendChangedFiles = value;
                }

                this.TriggerOnPropertyChanged("OnlySendChangedFiles", value);
            }
        }

        [JsonProperty("senderAddress")]
        public string SenderAddress
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._senderAddress;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._senderAddress == value)
                    {
                        return;
                    }

                    this._senderAddress = value;
                }

                this.TriggerOnPropertyChanged("SenderAddress", value);
            }
        }

        [JsonProperty("recipientAddress")]
        public string RecipientAddress
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._recipientAddress;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._recipientAddress == value)
                    {
                        return;
                    }

                    this._recipientAddress = value;
                }

                this.TriggerOnPropertyChanged("RecipientAddress", value);
            }
        }

        /// <summary>
        /// The stored text is mapped to an enum value each time the method is called; nothing is
        /// cached.
        /// </summary>
        public AfterExportAction GetAfterExportAction()
        {
            // The text is lower-cased invariantly, so "Move", "MOVE" and "move" all give
            // AfterExportAction.Move. A null ActionAfterExport stays null through ?. and matches
            // no case.
            switch (this.ActionAfterExport?.ToLowerInvariant())
            {
                case "move":
                    return AfterExportAction.Move;
                case "delete":
                    return AfterExportAction.Delete;
                default:
                    // Any other text, such as "copy", an empty string or null, yields
                    // AfterExportAction.None.
                    return AfterExportAction.None;
            }
        }

        /// <summary>
        /// The raw text is stored with its original casing. Only GetAfterExportAction interprets
        /// it.
        /// </summary>
        [JsonProperty("actionAfterExport")]
        public string ActionAfterExport
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._actionAfterExport;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._actionAfterExport == value)
                    {
                        return;
                    }

                    this._actionAfterExport = value;
                }

                this.TriggerOnPropertyChanged("ActionAfterExport", value);
            }
        }

        /// <summary>
        /// The JSON key is "moveFolderAfterExport", while the property and its notification use the
        /// name MoveToFolderAfterExport. Serialized data must use the JSON key.
        /// </summary>
        [JsonProperty("moveFolderAfterExport")]
        public string MoveToFolderAfterExport
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._moveToFolderAfterExport;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._moveToFolderAfterExport == value)
                    {
                        return;
                    }

                    this._moveToFolderAfterExport = value;
                }

                this.TriggerOnPropertyChanged("MoveToFolderAfterExport", value);
            }
        }

        [JsonProperty("subject")]
        public string Subject
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._subject;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._subject == value)
                    {
                        return;
                    }

                    this._subject = value;
                }

                this.TriggerOnPropertyChanged("Subject", value);
            }
        }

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
                    if (this._enabled == value)
                    {
                        return;
                    }

                    this._enabled = value;
                }

                this.TriggerOnPropertyChanged("Enabled", value);
            }
        }

        [JsonProperty("dryRun")]
        public bool DryRun
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._dryRun;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._dryRun == value)
                    {
                        return;
                    }

                    this._dryRun = value;
                }

                this.TriggerOnPropertyChanged("DryRun", value);
            }
        }

        [JsonProperty("domain")]
        public string Domain
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._domain;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._domain == value)
                    {
                        return;
                    }

                    this._domain = value;
                }

                this.TriggerOnPropertyChanged("Domain", value);
            }
        }

        [JsonProperty("username")]
        public string Username
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._username;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._username == value)
                    {
                        return;
                    }

                    this._username = value;
                }

                this.TriggerOnPropertyChanged("Username", value);
            }
        }

        /// <summary>
        /// Unlike the shore server settings, this class holds the password exactly as assigned and
        /// serializes it under "password". No decryption is applied here.
        /// </summary>
        [JsonProperty("password")]
        public string Password
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._password;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._password == value)
                    {
                        return;
                    }

                    this._password = value;
                }

                this.TriggerOnPropertyChanged("Password", value);
            }
        }

        /// <summary>Update the <see cref="OrillaVesselServerConfigurationTenantFileExport"/> with the provided entity</summary>
        /// <param name="entity">The <see cref="EntityBase"/> entity to use as values for the current instance</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="entity"/> is null.</exception>
        public override void Update(EntityBase entity)
        {
            // A null entity is rejected before any field is touched, so the base Update is not
            // reached in that case.
            if (entity == null)
            {
                throw new System.ArgumentNullException(nameof(entity));
            }

            // An entity of another type skips the copy but still goes to the base Update.
            if (entity is OrillaVesselServerConfigurationTenantFileExport o)
            {
                // The setters take SyncRoot again while this block holds it. C# locks are
                // reentrant, so this works. Their notifications fire in the order listed while the
                // outer lock is held.
                lock (this.SyncRoot)
                {
                    // Id is copied too, so after Update this instance carries the source export's
                    // identifier.
                    this.Id = o.Id;

                    this.Name = o.Name;

                    this.Directory = o.Directory;

                    this.FileMask = o.FileMask;

                    this.IncludeSubdirectories = o.IncludeSubdirectories;

                    this.OnlyWhenChanged = o.OnlyWhenChanged;

                    this.OnlySendChangedFiles = o.OnlySendChangedFiles;

                    this.MessagePerAttachment = o.MessagePerAttachment;

                    this.SenderAddress = o.SenderAddress;

                    this.RecipientAddress = o.RecipientAddress;

                    this.ActionAfterExport = o.ActionAfterExport;

                    this.MoveToFolderAfterExport = o.MoveToFolderAfterExport;

                    this.Subject = o.Subject;

                    this.Enabled = o.Enabled;

                    this.DryRun = o.DryRun;

                    this.Domain = o.Domain;

                    this.Username = o.Username;

                    this.Password = o.Password;
                }
            }

            // The base Update runs after the copy for every non-null entity.
            base.Update(entity);
        }
    }
}
