/*
 * Wraps an observable collection of Cdc items, which XmlSerializer writes as repeated CDC elements
 * with no wrapper element. Validate merges the messages of every item into one sequence.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class CdcList : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts empty, so Validate and bindings see an empty list rather than null until the
        /// setter replaces it.
        /// </summary>
        private ObservableCollection<Cdc> _cdcs = new ObservableCollection<Cdc>();	
        [XmlElement(ElementName = "CDC", Order = 0)]
        public ObservableCollection<Cdc> Cdcs
        {
            get { return _cdcs;}
            set
            {
                if (value == _cdcs) return;
                // Replacing the collection raises PropertyChanged for Cdcs; adding or removing
                // items raises only the collection's own CollectionChanged.
                _cdcs = value;
                OnPropertyChanged();
            }
        }		

        public IEnumerable<string> Validate()
        {
            // A null collection yields no messages; otherwise each item's messages are passed
            // through in item order.
            if (Cdcs != null)
            {
                foreach (var x in Cdcs)
                    foreach (var y in x.Validate())
                        yield return y;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
