using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    /// <summary>
    /// International ship security certificate. The block is optional; an "Interim ISSC" also
    /// needs InterimIssc (checked by CustomValidations).
    /// </summary>
    public class Issc : INotifyPropertyChanged
    {
        private string _isscType;
        private string _interimIssc;

        /// <summary>
        /// One of XmlLists.IsscTypes, e.g. "ISSC" or "Interim ISSC".
        /// </summary>
        [XmlElement(ElementName = "ISSC_TYPE", Order = 0)]
        public string IsscType
        {
            get { return _isscType; }
            set
            {
                if (value == _isscType) return;
                _isscType = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Why an interim certificate was issued, one of XmlLists.InterimIsscTypes.
        /// </summary>
        [XmlElement(ElementName = "INTERIM_ISSC", Order = 1)]
        public string InterimIssc
        {
            get { return _interimIssc; }
            set
            {
                if (value == _interimIssc) return;
                _interimIssc = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A present block needs its type.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            yield return ValidationHelper.RequireNotNull(IsscType, nameof(IsscType));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
