/*
 * Wraps an observable collection of FuelType items that XmlSerializer writes as repeated FUEL_TYPE
 * elements. Validate merges every item's validation messages into one lazy sequence. The
 * constructor starts with an empty collection, so a new list yields no messages.
 */
#region

using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

#endregion

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class FuelTypeList : INotifyPropertyChanged
    {
        private System.Collections.ObjectModel.ObservableCollection<FuelType> _fuelTypes;
        #region Properties

        [XmlElement(ElementName = "FUEL_TYPE", Order = 0)]
        public System.Collections.ObjectModel.ObservableCollection<FuelType> FuelTypes
        {
            get { return _fuelTypes; }
            set
            {
                // This compares references. Assigning a different collection instance notifies
                // even when it holds the same items. Adding to or removing from the current
                // collection raises no PropertyChanged here.
                if (value == _fuelTypes) return;
                _fuelTypes = value;
                OnPropertyChanged("FuelTypes");
            }
        }
		
		#endregion
        

        public IEnumerable<string> Validate()
        {
            // The setter can store null, and a null collection then yields nothing instead of
            // throwing.
            if (FuelTypes != null) {
                foreach (var item in FuelTypes) {
                    foreach (var message in item.Validate()) {
                        yield return message;
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) {
            PropertyChangedEventHandler changed = PropertyChanged;
            changed?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public FuelTypeList()
        {
            _fuelTypes = new System.Collections.ObjectModel.ObservableCollection<FuelType>
            {

            };
        }
    }
}
