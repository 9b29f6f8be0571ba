/*
 * Holds the previous port's arrival and departure dates along with its country, country code,
 * state, name, code and place strings. Each member is written as an XML element in Order sequence
 * 0 to 7, and both dates are written date-only, so no time of day is carried. Setters raise
 * PropertyChanged only when a value changes. Validate checks each date on its own against the same
 * inclusive range and bounds each string's length, and no field has a presence check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class LastPort : INotifyPropertyChanged
    {
        /// <summary>
        /// DataType "date" makes XmlSerializer write only yyyy-MM-dd for this date.
        /// </summary>
        private DateTime? _arriveDt;

        [XmlElement(ElementName = "ARRIVE_DT", DataType = "date", Order = 0)]
        public DateTime? ArriveDt
        {
            get { return _arriveDt; }
            set
            {
                // For DateTime?, == compares HasValue and then the value, so reassigning null or
                // an equal date raises nothing.
                if (value == _arriveDt) return;
                _arriveDt = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Written date-only like ArriveDt. The two dates are stored and validated with no link
        /// between them.
        /// </summary>
        private DateTime? _departureDt;

        [XmlElement(ElementName = "DEPARTURE_DT", DataType = "date", Order = 1)]
        public DateTime? DepartureDt
        {
            get { return _departureDt; }
            set
            {
                if (value == _departureDt) return;
                _departureDt = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// None of the port strings gets a pattern check, only a maximum length in Validate.
        /// </summary>
        private string _lastPortCountry;
        [XmlElement(ElementName = "LAST_PORT_COUNTRY", Order = 2)]
        public string LastPortCountry
        {
            get { return _lastPortCountry; }
            set
            {
                if (value == _lastPortCountry) return;
                _lastPortCountry = value;
                OnPropertyChanged();
            }
        }

        private string _lastPortCountryCode;

        [XmlElement(ElementName = "LAST_PORT_COUNTRY_CODE", Order = 3)]
        public string LastPortCountryCode
        {
            get { return _lastPortCountryCode; }
            set
            {
                if (value == _lastPortCountryCode) return;
                _lastPortCountryCode = value;
                OnPropertyChanged();
            }
        }

        private string _lastPortState;

        [XmlElement(ElementName = "LAST_PORT_STATE", Order = 4)]
        public string LastPortState
        {
            get { return _lastPortState; }
            set
            {
                if (value == _lastPortState) return;
                _lastPortState = value;
                OnPropertyChanged();
            }
        }

        private string _lastPortName;

        [XmlElement(ElementName = "LAST_PORT_NAME", Order = 5)]
        public string LastPortName
        {
            get { return _lastPortName; }
            set
            {
                if (value == _lastPortName) return;
                _lastPortName = value;
                OnPropertyChanged();
            }
        }

        private string _lastPortCode;
        [XmlElement(ElementName = "LAST_PORT_CODE", Order = 6)]
        public string LastPortCode
        {
            get { return _lastPortCode; }
            set
            {
                if (value == _lastPortCode) return;
                _lastPortCode = value;
                OnPropertyChanged();
            }
        }

        private string _lastPortPlace;

        [XmlElement(ElementName = "LAST_PORT_PLACE", Order = 7)]
        public string LastPortPlace
        {
            get { return _lastPortPlace; }
            set
            {
                if (value == _lastPortPlace) return;
                _lastPortPlace = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Iterator: yields ten helper results in the order written, and nothing is checked until a
        /// caller enumerates it. Each date is bounded above and then below, with a range of
        /// 1755-01-01 to 9999-12-31 inclusive, and both bounds are parsed again on every
        /// enumeration. No RequireNotNull appears, so absent values are not reported as missing
        /// here.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            yield return ValidationHelper.RequireMaxInclusive(ArriveDt
                , DateTime.Parse("9999-12-31")
                , nameof(ArriveDt));

            yield return ValidationHelper.RequireMinInclusive(ArriveDt
                , DateTime.Parse("1755-01-01")
                , nameof(ArriveDt));

            yield return ValidationHelper.RequireMaxInclusive(DepartureDt
                , DateTime.Parse("9999-12-31")
                , nameof(DepartureDt));

            yield return ValidationHelper.RequireMinInclusive(DepartureDt
                , DateTime.Parse("1755-01-01")
                , nameof(DepartureDt));

            yield return ValidationHelper.RequireMaxLength(LastPortCountry
                , 255
                , nameof(LastPortCountry));

            // The code fields have the tightest limits: two characters for the country code and
            // five for the port code. A six-character port code, for example, exceeds its limit.
            yield return ValidationHelper.RequireMaxLength(LastPortCountryCode
                , 2
                , nameof(LastPortCountryCode));

            yield return ValidationHelper.RequireMaxLength(LastPortState
                , 50
                , nameof(LastPortState));

            yield return ValidationHelper.RequireMaxLength(LastPortName
                , 150
                , nameof(LastPortName));

            yield return ValidationHelper.RequireMaxLength(LastPortCode
                , 5
                , nameof(LastPortCode));

            yield return ValidationHelper.RequireMaxLength(LastPortPlace
                , 150
                , nameof(LastPortPlace));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Copying the delegate first keeps the null check and the call on the same handler;
            // CallerMemberName names the changed property.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
