/*
 * Holds one fuel type description, written by XmlSerializer as the FUEL_TYPE_DESC element. It
 * raises PropertyChanged only when the description really changes, and Validate passes the
 * description to ValidationHelper.
 */
#region

using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

#endregion

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class FuelType : INotifyPropertyChanged
    {
        private string _fuelTypeDesc;
        #region Properties

        [XmlElement(ElementName = "FUEL_TYPE_DESC", Order = 0)]
        public string FuelTypeDesc
        {
            get { return _fuelTypeDesc; }
            set
            {
                // String == compares contents, so assigning an equal string leaves the field alone
                // and raises no event.
                if (value == _fuelTypeDesc) return;
                _fuelTypeDesc = value;
                OnPropertyChanged("FuelTypeDesc");
            }
        }
		
		#endregion
        

        public IEnumerable<string> Validate()
        {
            // This is a lazy iterator, so the helper runs only when the caller enumerates. The
            // sequence always has exactly one element, whatever the helper returns.
            yield return ValidationHelper.RequireNotNull(FuelTypeDesc, "FuelTypeDesc");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) {
            PropertyChangedEventHandler changed = PropertyChanged;
            changed?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public FuelType()
        {

        }
    }
}
