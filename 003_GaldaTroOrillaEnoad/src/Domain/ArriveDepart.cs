using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    /// <summary>
    /// Arrival and departure block of the notice: where the vessel arrives, departs, goes next and
    /// came from last, and whom to contact. Every section starts as a new object so the view
    /// models and the custom rules find objects, not null; read XML replaces them.
    /// </summary>
    public class ArriveDepart : INotifyPropertyChanged
    {
        private Arrive _arrive = new Arrive();
        private Depart _depart = new Depart();
        private NextPort _nextPort = new NextPort();
        private LastPort _lastPort = new LastPort();
        private Contact _contact = new Contact();

        /// <summary>
        /// Arrival at the port of this notice.
        /// </summary>
        [XmlElement(ElementName = "ARRIVE", Order = 0)]
        public Arrive Arrive
        {
            get { return _arrive; }
            set
            {
                if (ReferenceEquals(value, _arrive)) return;
                _arrive = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Departure from the port of this notice.
        /// </summary>
        [XmlElement(ElementName = "DEPART", Order = 1)]
        public Depart Depart
        {
            get { return _depart; }
            set
            {
                if (ReferenceEquals(value, _depart)) return;
                _depart = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The port the vessel goes to next.
        /// </summary>
        [XmlElement(ElementName = "NEXT_PORT", Order = 2)]
        public NextPort NextPort
        {
            get { return _nextPort; }
            set
            {
                if (ReferenceEquals(value, _nextPort)) return;
                _nextPort = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The port the vessel came from.
        /// </summary>
        [XmlElement(ElementName = "LAST_PORT", Order = 3)]
        public LastPort LastPort
        {
            get { return _lastPort; }
            set
            {
                if (ReferenceEquals(value, _lastPort)) return;
                _lastPort = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Person to contact about this notice.
        /// </summary>
        [XmlElement(ElementName = "CONTACT", Order = 4)]
        public Contact Contact
        {
            get { return _contact; }
            set
            {
                if (ReferenceEquals(value, _contact)) return;
                _contact = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Checks each section that is present; the contact is required. Which sections the notice
        /// type demands is left to CustomValidations.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            if (Arrive != null)
                foreach (var item in Arrive.Validate())
                    yield return item;

            if (Depart != null)
                foreach (var item in Depart.Validate())
                    yield return item;

            if (NextPort != null)
                foreach (var item in NextPort.Validate())
                    yield return item;

            if (LastPort != null)
                foreach (var item in LastPort.Validate())
                    yield return item;

            yield return ValidationHelper.RequireNotNull(Contact, nameof(Contact));
            if (Contact != null)
                foreach (var item in Contact.Validate())
                    yield return item;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
