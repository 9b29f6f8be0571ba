/*
 * Describes one file import job for a tenant. It names a source directory and file mask, and the
 * sender, recipient and subject of the related message. It also holds a post-import command, a
 * delete-when-processed flag, an enabled flag and domain credentials. It derives from
 * IntervalEntityBase and serializes its settings with Newtonsoft.Json. Each property reads under
 * SyncRoot and writes only when the value changes, raising a notification after the lock is
 * released. Update copies all stored settings from another import of the same type.
 */
namespace GaldaTro.Orilla.Common.Models.Configuration
{
    using Newtonsoft.Json;

    /// <summary>The OrillaVesselServerConfigurationTenantFileImport</summary>
    public class OrillaVesselServerConfigurationTenantFileImport : IntervalEntityBase
    {
        /// <summary>
        /// Unlike the export job, the import Id is an int, and it is 0 until it is set.
        /// </summary>
        private int _id;
        private string _name;
        private string _directory;
        /// <summary>
        /// FileMask starts as an empty string rather than null. That default is used when
        /// serialized data sets nothing.
        /// </summary>
        private string _fileMask = "";
        private string _recipientAddress;
        private string _senderAddress;
        private string _subject;
        private string _postImportCommand;
        private bool _deleteWhenProcessed;
        private bool _enabled;
        private string _domain;
        private string _username;
        private string _password;

        /// <summary>Initializes a new instance of the OrillaVesselServerConfigurationTenantFileImport class</summary>
        public OrillaVesselServerConfigurationTenantFileImport()
        {
        }

        [JsonProperty("id")]
        public int Id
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
                    // Because the default is "", assigning null counts as a change. For example, a
                    // fresh instance given null stores null and raises a FileMask notification.
                    if (this._fileMask == value)
                    {
                        return;
                    }

                    this._fileMask = value;
                }

                this.TriggerOnPropertyChanged("FileMask", value);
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

        /// <summary>
        /// The command is stored as a plain string. Nothing here checks or runs it.
        /// </summary>
        [JsonProperty("postImportCommand")]
        public string PostImportCommand
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._postImportCommand;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._postImportCommand == value)
                    {
                        return;
                    }

                    this._postImportCommand = value;
                }

                this.TriggerOnPropertyChanged("PostImportCommand", value);
            }
        }

        /// <summary>
        /// This flag starts false, and so does Enabled, since the constructor sets neither.
        /// </summary>
        [JsonProperty("deleteWhenProcessed")]
        public bool DeleteWhenProcessed
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._deleteWhenProcessed;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._deleteWhenProcessed == value)
                    {
                        return;
                    }

                    this._deleteWhenProcessed = value;
                }

                this.TriggerOnPropertyChanged("DeleteWhenProcessed", value);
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
        /// The password is stored and serialized under "password" exactly as assigned, with no
        /// encrypted counterpart.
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

        /// <summary>Update the <see cref="OrillaVesselServerConfigurationTenantFileImport"/> with the provided entity</summary>
        /// <param name="entity">The <see cref="EntityBase"/> entity to use as values for the current instance</param>
        public override void Update(EntityBase entity)
        {
            // There is no null check here. A null entity fails the type test and goes straight to
            // the base Update, unlike the export class, which throws first.
            if (entity is OrillaVesselServerConfigurationTenantFileImport o)
            {
                // Nested setter locks on SyncRoot are reentrant, so this works. Notifications for
                // changed values fire in the order below while the outer lock is held.
                lock (this.SyncRoot)
                {
                    // Id is copied along with the settings, so the target takes on the source
                    // job's identifier.
                    this.Id = o.Id;

                    this.Name = o.Name;

                    this.Directory = o.Directory;

                    this.FileMask = o.FileMask;

                    this.RecipientAddress = o.RecipientAddress;

                    this.SenderAddress = o.SenderAddress;

                    this.Subject = o.Subject;

                    this.PostImportCommand = o.PostImportCommand;

                    this.DeleteWhenProcessed = o.DeleteWhenProcessed;

                    this.Enabled = o.Enabled;

                    this.Domain = o.Domain;

                    this.Username = o.Username;

                    this.Password = o.Password;
                }
            }

            // The base Update runs after the copy, and also for entities of other types.
            base.Update(entity);
        }
    }
}
