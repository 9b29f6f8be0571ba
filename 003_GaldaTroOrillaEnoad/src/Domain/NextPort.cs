/*
 * Holds the next port's arrival date and arrival time of day, plus its country, country code,
 * state, name, code and place strings. The time shares one field between ArriveTimeString, which
 * XML uses, and ArriveTime, which code uses. Every setter except the string one raises
 * PropertyChanged on a real change. Validate bounds the date and each string's length but has no
 * presence check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class NextPort : INotifyPropertyChanged
    {
        /// <summary>
        /// DataType "date" on the property means only the calendar date is written to XML.
        /// </summary>
        private DateTime? _arriveDt;

        [XmlElement(ElementName = "ARRIVE_DT", DataType = "date", Order = 0)]
        public DateTime? ArriveDt
        {
            get { return _arriveDt; }
            set
            {
                // The guard compares HasValue and the value, so reassigning an equal date raises
                // no event.
                if (value == _arriveDt) return;
                _arriveDt = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Backs both time properties. Text parsed through ArriveTimeString gets the current date,
        /// so only the time of day is meaningful.
        /// </summary>
        private DateTime? _arriveTime;
        [XmlElement(ElementName = "ARRIVE_TIME", Order = 1)]
        public string ArriveTimeString
        {
            // Produces 24-hour text such as 21:40:00, or null when no time is stored, in which
            // case the serializer leaves the element out.
            get { return _arriveTime?.ToString("HH:mm:ss"); }
            set
            {
                // Any exception, whether from malformed text like "9:5" or from a null value, is
                // caught and leaves the time null instead of failing the whole deserialization.
                try
                {
                    if (value == null) _arriveTime = null;
                    // Cutting to eight characters discards fractions and offsets: "21:40:00-05:00"
                    // becomes "21:40:00".
                    if (value.Length > 8)
                        value = value.Substring(0, 8);
                    
                    // The field is set directly, so a time read from XML raises no
                    // PropertyChanged, unlike a change made through ArriveTime.
                    if (_arriveTime != DateTime.ParseExact(value, "HH:mm:ss", CultureInfo.InvariantCulture))
                        _arriveTime = DateTime.ParseExact(value, "HH:mm:ss", CultureInfo.InvariantCulture);
                }
                catch
                {
                    _arriveTime = null;
                }
            }
        }
        /// <summary>
        /// Excluded from XML so the time appears once, as ARRIVE_TIME text, and so this member
        /// needs no Order value.
        /// </summary>
        [XmlIgnore]
        public DateTime? ArriveTime
        {
            get { return _arriveTime; }
            set
            {
                if (value == _arriveTime) return;
                _arriveTime = value;
                OnPropertyChanged();
            }
        }

        private string _nextPortCountry;
        [XmlElement(ElementName = "NEXT_PORT_COUNTRY", Order = 2)]
        public string NextPortCountry
        {
            get { return _nextPortCountry; }
            set
            {
                if (value == _nextPortCountry) return;
                _nextPortCountry = value;
                OnPropertyChanged();
            }
        }

        private string _nextPortCountryCode;
        [XmlElement(ElementName = "NEXT_PORT_COUNTRY_CODE", Order = 3)]
        public string NextPortCountryCode
        {
            get { return _nextPortCountryCode; }
            set
            {
                if (value == _nextPortCountryCode) return;
                _nextPortCountryCode = value;
                OnPropertyChanged();
            }
        }

        private string _nextPortState;

        [XmlElement(ElementName = "NEXT_PORT_STATE", Order = 4)]
        public string NextPortState
        {
            get { return _nextPortState; }
            set
            {
                if (value == _nextPortState) return;
                _nextPortState = value;
                OnPropertyChanged();
            }
        }

        private string _nextPortName;
        [XmlElement(ElementName = "NEXT_PORT_NAME", Order = 5)]
        public string NextPortName
        {
            get { return _nextPortName; }
            set
            {
                if (value == _nextPortName) return;
                _nextPortName = value;
                OnPropertyChanged();
            }
        }

        private string _nextPortCode;
        [XmlElement(ElementName = "NEXT_PORT_CODE", Order = 6)]
        public string NextPortCode
        {
            get { return _nextPortCode; }
            set
            {
                if (value == _nextPortCode) return;
                _nextPortCode = value;
                OnPropertyChanged();
            }
        }
        
        private string _nextPortPlace;

        [XmlElement(ElementName = "NEXT_PORT_PLACE", Order = 7)]
        public string NextPortPlace
        {
            get { return _nextPortPlace; }
            set
            {
                if (value == _nextPortPlace) return;
                _nextPortPlace = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Iterator: yields eight helper results in the order written, lazily, and it parses the
        /// date bounds again on each enumeration. The date must fall from 1755-01-01 through
        /// 9999-12-31 inclusive. The time has no rule, and no field has a presence check.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            yield return ValidationHelper.RequireMaxInclusive(ArriveDt
                , DateTime.Parse("9999-12-31")
                , nameof(ArriveDt));

            yield return ValidationHelper.RequireMinInclusive(ArriveDt
                , DateTime.Parse("1755-01-01")
                , nameof(ArriveDt));

            yield return ValidationHelper.RequireMaxLength(NextPortCountry
                , 255
                , nameof(NextPortCountry));

            // The country code is limited to two characters and the port code below to five, the
            // tightest limits in this record.
            yield return ValidationHelper.RequireMaxLength(NextPortCountryCode
                , 2
                , nameof(NextPortCountryCode));

            yield return ValidationHelper.RequireMaxLength(NextPortState
                , 50
                , nameof(NextPortState));

            yield return ValidationHelper.RequireMaxLength(NextPortName
                , 150
                , nameof(NextPortName));

            yield return ValidationHelper.RequireMaxLength(NextPortCode
                , 5
                , nameof(NextPortCode));

            yield return ValidationHelper.RequireMaxLength(NextPortPlace
                , 150
                , nameof(NextPortPlace));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The local copy keeps the null check and the call on the same delegate;
            // CallerMemberName names the setter that changed.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
