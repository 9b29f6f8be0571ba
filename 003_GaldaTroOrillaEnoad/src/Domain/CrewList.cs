/*
 * Wraps a list of crew records as the CREW_LIST XML root, writing each item as a repeated CREW
 * element with no wrapper element, and gathers every item's validation results into one sequence.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    [XmlRoot("CREW_LIST")]
    public class CrewList : INotifyPropertyChanged
    {
        private ObservableCollection<Crew> _crews = new ObservableCollection<Crew>();

        [XmlElement(ElementName = "CREW", Order = 0)]
        public ObservableCollection<Crew> Crews
        {
            get { return _crews; }
            // Only replacing the whole collection raises PropertyChanged here; adding or removing
            // crews raises the collection's own CollectionChanged instead, and the setter accepts
            // null.
            set
            {
                if (value == _crews) return;
                _crews = value;
                OnPropertyChanged();
            }
        }

        #region Interface Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Helpers

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public IEnumerable<string> Validate()
        {
            // A null collection gives an empty sequence; otherwise results come crew by crew in
            // collection order, each crew's results kept together.
            if (Crews != null)
            {
                foreach (var crew in Crews)
                {
                    foreach (var validation in crew.Validate())
                        yield return validation;
                }
            }
        }

        #endregion
    }
}
