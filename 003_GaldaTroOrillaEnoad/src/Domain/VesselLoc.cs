using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    /// <summary>
    /// Where the vessel is: either a description or coordinates. CustomValidations demands
    /// exactly one of the two.
    /// </summary>
    public class VesselLoc : INotifyPropertyChanged
    {
        private string _locationDesc;
        private Coords _coords;

        /// <summary>
        /// Position described in words, e.g. a port or anchorage.
        /// </summary>
        [XmlElement(ElementName = "LOCATION_DESC", Order = 0)]
        public string LocationDesc
        {
            get { return _locationDesc; }
            set
            {
                if (value == _locationDesc) return;
                _locationDesc = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Position as coordinates.
        /// </summary>
        [XmlElement(ElementName = "COORDS", Order = 1)]
        public Coords Coords
        {
            get { return _coords; }
            set
            {
                if (ReferenceEquals(value, _coords)) return;
                _coords = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Checks the coordinates when they are given.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            if (Coords != null)
                foreach (var item in Coords.Validate())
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
