/*
 * Holds one record of nine optional fields: an identifier string, a quantity with its unit, and
 * destination country, state, port and place. XmlSerializer maps these to upper-case elements in
 * the sequence set by each Order value. Every setter stores the value and raises PropertyChanged
 * only when the new value differs from the stored one. Validate applies the field rules lazily and
 * produces one result per rule when enumerated.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class Cdc : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields start as null, so a new instance hands null to RequireNotNull for
        /// UnNumberPsn and AmtUnit until both are assigned.
        /// </summary>
        private string        _unNumberPsn;
        private decimal?      _amtNumeric;
        private string        _amtUnit;
        private string        _destinationCountry;
        private string        _destinationCountryCode;
        private string        _destinationState;
        private string        _destinationPortName;
        private string        _destinationPortCode;
        private string        _destinationPlace;
        
        /// <summary>
        /// Order is set on every serialized member; XmlSerializer rejects a type where only some
        /// members carry an explicit Order, and it writes the elements in this 0-to-8 sequence.
        /// </summary>
        [XmlElement(ElementName = "UN_NUMBER_PSN", Order = 0)]
        public string UnNumberPsn
        {
            get { return _unNumberPsn; }
            set
            {
                // String == compares contents ordinally, so assigning an equal but distinct string
                // neither replaces the field nor raises PropertyChanged; null to null is also a
                // no-op.
                if (value == _unNumberPsn) return;
                _unNumberPsn = value;
                OnPropertyChanged();
            }
        }


        [XmlElement(ElementName = "AMT_NUMERIC", Order = 1)]
        public decimal? AmtNumeric
        {
            get { return _amtNumeric; }
            set
            {
                // Decimal equality ignores scale: with 1.0 stored, assigning 1.00 counts as equal,
                // so the field keeps 1.0 and no event fires.
                if (value == _amtNumeric) return;
                _amtNumeric = value;
                OnPropertyChanged();
            }
        }
        
        [XmlElement(ElementName = "AMT_UNIT", Order = 2)]
        public string AmtUnit
        {
            get { return _amtUnit; }
            set
            {
                if (value == _amtUnit) return;
                _amtUnit = value;
                OnPropertyChanged();
            }
        }
        
        [XmlElement(ElementName = "DESTINATION_COUNTRY", Order = 3)]
        public string DestinationCountry
        {
            get { return _destinationCountry; }
            set
            {
                if (value == _destinationCountry) return;
                _destinationCountry = value;
                OnPropertyChanged();
            }
        }
        
        [XmlElement(ElementName = "DESTINATION_COUNTRY_CODE", Order = 4)]
        public string DestinationCountryCode
        {
            get { return _destinationCountryCode; }
            set
            {
                if (value == _destinationCountryCode) return;
                _destinationCountryCode = value;
                OnPropertyChanged();
            }
        }
        
        [XmlElement(ElementName = "DESTINATION_STATE", Order = 5)]
        public string DestinationState
        {
            get { return _destinationState; }
            set
            {
                if (value == _destinationState) return;
                _destinationState = value;
                OnPropertyChanged();
            }
        }
        
        [XmlElement(ElementName = "DESTINATION_PORT_NAME", Order = 6)]
        public string DestinationPortName
        {
            get { return _destinationPortName; }
            set
            {
                if (value == _destinationPortName) return;
                _destinationPortName = value;
                OnPropertyChanged();
            }
        }
        
        [XmlElement(ElementName = "DESTINATION_PORT_CODE", Order = 7)]
        public string DestinationPortCode
        {
            get { return _destinationPortCode; }
            set
            {
                if (value == _destinationPortCode) return;
                _destinationPortCode = value;
                OnPropertyChanged();
            }
        }
        
        [XmlElement(ElementName = "DESTINATION_PLACE", Order = 8)]
        public string DestinationPlace
        {
            get { return _destinationPlace; }
            set
            {
                if (value == _destinationPlace) return;
                _destinationPlace = value;
                OnPropertyChanged();
            }
        }

        #region Interface Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Helpers

        /// <summary>
        /// CallerMemberName makes the compiler pass the calling property's name, so each setter
        /// raises the event for itself without a string literal; being virtual, a subclass can
        /// override how notification is raised.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call reads the delegate once, and nothing happens when there
            // are no subscribers.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Nothing runs until the result is enumerated, and each enumeration re-checks current
        /// values; the sequence always has twelve entries, one per rule in the order written,
        /// whatever each helper returns.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            yield return UnNumberPsn.RequireNotNull(nameof(UnNumberPsn));
            yield return UnNumberPsn.RequireMaxLength(300, nameof(UnNumberPsn));

            // The upper bound is parsed with the invariant culture so the dot is read as the
            // decimal separator under any current culture; a null AmtNumeric is still passed to
            // both range helpers.
            yield return AmtNumeric.RequireMaxInclusive(decimal.Parse("99999999.99", CultureInfo.InvariantCulture), nameof(AmtNumeric));
            yield return AmtNumeric.RequireMinInclusive(decimal.Parse("0"), nameof(AmtNumeric));

            yield return AmtUnit.RequireNotNull(nameof(AmtUnit));
            yield return AmtUnit.RequireMaxLength(30, nameof(AmtUnit));

            // The six destination fields get length checks only and no null check, unlike
            // UnNumberPsn and AmtUnit.
            yield return DestinationCountry.RequireMaxLength(255, nameof(DestinationCountry));
            yield return DestinationCountryCode.RequireMaxLength(5, nameof(DestinationCountryCode));
            yield return DestinationState.RequireMaxLength(50, nameof(DestinationState));
            yield return DestinationPortName.RequireMaxLength(150, nameof(DestinationPortName));
            yield return DestinationPortCode.RequireMaxLength(5, nameof(DestinationPortCode));
            yield return DestinationPlace.RequireMaxLength(150, nameof(DestinationPlace));
        }

        #endregion
    }
}
