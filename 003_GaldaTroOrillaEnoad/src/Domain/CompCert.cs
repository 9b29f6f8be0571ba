using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    /// <summary>
    /// Certificate of compliance of the vessel: issuing agency and dates. The block is optional; when it is present,
    /// CustomValidations requires all three fields.
    /// </summary>
    public class CompCert : INotifyPropertyChanged
    {
        private string _agency;
        private DateTime? _issuedDt;
        private DateTime? _expirationDt;

        /// <summary>
        /// The issuing agency, one of XmlLists.Agencies.
        /// </summary>
        [XmlElement(ElementName = "AGENCY", Order = 0)]
        public string Agency
        {
            get { return _agency; }
            set
            {
                if (value == _agency) return;
                _agency = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Date the certificate was issued.
        /// </summary>
        [XmlElement(ElementName = "ISSUED_DT", DataType = "date", Order = 1)]
        public DateTime? IssuedDt
        {
            get { return _issuedDt; }
            set
            {
                if (value == _issuedDt) return;
                _issuedDt = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Date the certificate expires.
        /// </summary>
        [XmlElement(ElementName = "EXPIRATION_DT", DataType = "date", Order = 2)]
        public DateTime? ExpirationDt
        {
            get { return _expirationDt; }
            set
            {
                if (value == _expirationDt) return;
                _expirationDt = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Both dates must fall between 1755-01-01 and 9999-12-31 inclusive, like every other
        /// date of the notice.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            yield return IssuedDt.RequireMaxInclusive(DateTime.Parse("9999-12-31"), nameof(IssuedDt));
            yield return IssuedDt.RequireMinInclusive(DateTime.Parse("1755-01-01"), nameof(IssuedDt));
            yield return ExpirationDt.RequireMaxInclusive(DateTime.Parse("9999-12-31"), nameof(ExpirationDt));
            yield return ExpirationDt.RequireMinInclusive(DateTime.Parse("1755-01-01"), nameof(ExpirationDt));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
