/*
 * Wraps a list of tenant mailboxes, null until assigned, behind SyncRoot, raising a change event
 * when the list is replaced, and looks up a mailbox by its uid.
 */
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Helpers;
using System.Xml.Serialization;
using FrameworkClasses.Containers;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    public class OrillaVesselServerMailboxLimits : EntityBase
    {
        private ThreadSafeList<OrillaVesselServerConfigurationTenantMailbox> _mailboxes = null;

        [JsonProperty("mailboxes")]
        public ThreadSafeList<OrillaVesselServerConfigurationTenantMailbox> Mailboxes
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._mailboxes;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._mailboxes == value) return;
                    this._mailboxes = value;
                }
                this.TriggerOnPropertyChanged("Mailboxes", value);
            }
        }

        /// <summary>
        /// Scans the list in order and returns the first mailbox whose MailboxUid matches, or null
        /// when none does; the scan reads the field without taking SyncRoot.
        /// </summary>
        public OrillaVesselServerConfigurationTenantMailbox GetMailbox(long mailboxUid)
        {
            foreach (var mailbox in this._mailboxes)
            {
                if (mailbox.MailboxUid == mailboxUid) return mailbox;
            }

            return null;
        }
    }
}
