/*
 * Carries the notice identity fields (id, transaction type, notice type and version) as XML
 * elements in their Order sequence, with change notification on each property. Validate returns
 * one ValidationHelper result per check, in a fixed order, and reads the properties only when the
 * caller enumerates it.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

#endregion

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class NoticeDetails : INotifyPropertyChanged
    {
        private string _noticeId;
        private string _noticeTransactionType;
        private string _noticeType;
        /// <summary>
        /// Nullable, so an unset VERSION can be represented; Validate hands it to RequireNotNull.
        /// </summary>
        private decimal? _version;
        #region Properties

        [XmlElement(ElementName = "NOTICE_ID", Order = 0)]
        public string NoticeId
        {
            get { return _noticeId; }
            set
            {
                if (value == _noticeId) return;
                _noticeId = value;
                OnPropertyChanged("NoticeId");
            }
        }

        [XmlElement(ElementName = "NOTICE_TRANSACTION_TYPE", Order = 1)]
        public string NoticeTransactionType
        {
            get { return _noticeTransactionType; }
            set
            {
                if (value == _noticeTransactionType) return;
                _noticeTransactionType = value;
                OnPropertyChanged("NoticeTransactionType");
            }
        }

        [XmlElement(ElementName = "NOTICE_TYPE", Order = 2)]
        public string NoticeType
        {
            get { return _noticeType; }
            set
            {
                if (value == _noticeType) return;
                _noticeType = value;
                OnPropertyChanged("NoticeType");
            }
        }

        [XmlElement(ElementName = "VERSION", Order = 3)]
        public decimal? Version
        {
            get { return _version; }
            set
            {
                // Lifted decimal? equality: null equals null, and 1.0m equals 1.00m. Assigning
                // 1.00 over a stored 1.0 therefore keeps the old value, including its scale, and
                // raises no event.
                if (value == _version) return;
                _version = value;
                OnPropertyChanged("Version");
            }
        }
		
		#endregion
        

        public IEnumerable<string> Validate()
        {
            // The pattern is the 8-4-4-4-12 hexadecimal grouping of a GUID, in either letter case.
            // Unlike the other text fields, NoticeId gets no RequireNotNull call before it.
            yield return ValidationHelper.RequirePattern(NoticeId, "[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12}", "NoticeId");
            yield return ValidationHelper.RequireNotNull(NoticeTransactionType, "NoticeTransactionType");
            // The null check on a field always comes before its pattern check. For a null value
            // the sequence therefore holds both helper results, the null check first.
            yield return ValidationHelper.RequirePattern(NoticeTransactionType, "(Initial|Update|Canceled)", "NoticeTransactionType");
            yield return ValidationHelper.RequireNotNull(NoticeType, "NoticeType");
            yield return ValidationHelper.RequirePattern(NoticeType, "(Arrival|Departure)", "NoticeType");
            yield return ValidationHelper.RequireNotNull(Version, "Version");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) {
            // Copying the delegate to a local first means that a handler removed on another thread
            // between the check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler changed = PropertyChanged;
            changed?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
