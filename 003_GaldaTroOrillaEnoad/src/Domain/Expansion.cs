/*
 * Groups an ordered collection of DataField items and validates them as one unit by flattening
 * each item's results in collection order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class Expansion : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty collection, so a new Expansion validates to an empty sequence until
        /// fields are added.
        /// </summary>
        private ObservableCollection<DataField> _dataFields = 
            new ObservableCollection<DataField>();

        /// <summary>
        /// XmlElement on a collection writes each item as a repeated DATA_FIELD element with no
        /// wrapping element. Only replacing the whole collection raises PropertyChanged here; adds
        /// and removes are reported by the collection's own events.
        /// </summary>
        [XmlElement(ElementName = "DATA_FIELD", Order = 0)]
        public ObservableCollection<DataField> DataFields
        {
            get
            {
                return _dataFields;
            }

            set
            {
                if (value == _dataFields)
                {
                    return;
                }

                _dataFields = value;
                OnPropertyChanged();
            }
        }

        public IEnumerable<string> Validate()
        {
            // The setter accepts null, so this guard ends the sequence with no entries instead of
            // failing in the foreach.
            if (DataFields == null)
            {
                yield break;
            }

            foreach (DataField dataField in DataFields)
            {
                foreach (var result in dataField.Validate())
                {
                    yield return result;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
