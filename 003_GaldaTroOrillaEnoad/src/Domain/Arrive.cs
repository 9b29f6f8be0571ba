/*
 * Holds an arrival's date, time of day and place strings as an XML-serializable object that raises
 * change notifications. Every member except ArriveTime is written as an element in the sequence
 * set by its Order value. The time travels through XML as text in ArriveTimeString, while code
 * binds to ArriveTime, and both read and write the same _arriveTime field. Setters raise
 * PropertyChanged only on a real change, and Validate runs the date range, length and pattern
 * rules through ValidationHelper when it is enumerated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class Arrive : INotifyPropertyChanged
    {
        /// <summary>
        /// Stores a full DateTime, but DataType "date" on the property makes XmlSerializer write
        /// only the yyyy-MM-dd part, so a time component does not survive a round trip.
        /// </summary>
        private DateTime? _arriveDt;
        
        [XmlElement(ElementName = "ARRIVE_DT", DataType = "date", Order = 0)]
        public DateTime? ArriveDt
        {
            get { return _arriveDt; }
            set
            {
                // The equality guard stops a repeated assignment from raising PropertyChanged; for
                // DateTime? it compares both HasValue and the value.
                if (value == _arriveDt) return;
                _arriveDt = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Shared by ArriveTimeString and ArriveTime. ParseExact fills the date part with the
        /// current date, so only the time of day carries meaning here.
        /// </summary>
        private DateTime? _arriveTime;
        [XmlElement(ElementName = "ARRIVE_TIME", Order = 1)]
        public string ArriveTimeString
        {
            // Formats as 24-hour time, e.g. 14:05:09. A null field yields null, and XmlSerializer
            // then omits the element.
            get { return _arriveTime?.ToString("HH:mm:ss"); }
            set
            {
                // Every failure lands in the catch, so text that is not a valid HH:mm:ss time,
                // such as "25:00:00", clears the stored time instead of throwing out of
                // deserialization. A null value also ends with the field null.
                try
                {
                    if (value == null) _arriveTime = null;
                    // Keeping only the first eight characters lets longer forms parse:
                    // "14:30:00.123" or "14:30:00+02:00" becomes "14:30:00", which drops fractions
                    // and offsets.
                    if (value.Length > 8)
                        value = value.Substring(0, 8);
                    
                    // Assigns the field directly, so unlike the ArriveTime setter this path raises
                    // no PropertyChanged.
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
        /// XmlIgnore keeps the time from being serialized twice. It also exempts this member from
        /// the serializer rule that once any member uses Order, every serialized member must have
        /// one.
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

        private string _portOrPlace;
        [XmlElement(ElementName = "PORT_OR_PLACE", Order = 2)]
        public string PortOrPlace
        {
            get { return _portOrPlace; }
            set
            {
                if (value == _portOrPlace) return;
                _portOrPlace = value;
                OnPropertyChanged();
            }
        }

        private string _city;
        [XmlElement(ElementName = "CITY", Order = 3)]
        public string City
        {
            get { return _city; }
            set
            {
                if (value == _city) return;
                _city = value;
                OnPropertyChanged();
            }
        }

        private string _state;
        [XmlElement(ElementName = "STATE", Order = 4)]
        public string State
        {
            get { return _state; }
            set
            {
                if (value == _state) return;
                _state = value;
                OnPropertyChanged();
            }
        }

        private string _facility;
        [XmlElement(ElementName = "FACILITY", Order = 5)]
        public string Facility
        {
            get { return _facility; }
            set
            {
                if (value == _facility) return;
                _facility = value;
                OnPropertyChanged();
            }
        }

        private string _anchorage;
        [XmlElement(ElementName = "ANCHORAGE", Order = 6)]
        public string Anchorage
        {
            get { return _anchorage; }
            set
            {
                if (value == _anchorage) return;
                _anchorage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Iterator: nothing runs until a caller enumerates it, and each enumeration parses the
        /// bound dates and calls the helper again. It yields one helper result for each of its
        /// eight rules, in the order written. The date must fall from 1755-01-01 through 9999-12-31
        /// inclusive, and there is no rule for the time.
        /// </summary>
        public IEnumerable<string> Validate()
        {
                yield return ValidationHelper.RequireMaxInclusive(ArriveDt
                    , DateTime.Parse("9999-12-31")
                    , nameof(ArriveDt));

                yield return ValidationHelper.RequireMinInclusive(ArriveDt
                    , DateTime.Parse("1755-01-01")
                    , nameof(ArriveDt));

                yield return ValidationHelper.RequireMaxLength(PortOrPlace
                    , 150
                    , nameof(PortOrPlace));

                yield return ValidationHelper.RequireMaxLength(City
                    , 100
                    , nameof(City));

                // City is checked for length first, then against a class of letters, digits,
                // whitespace and . , ' -. Depart runs the same two checks in the opposite order.
                yield return ValidationHelper.RequirePattern(City
                    , @"[a-zA-Z0-9.,\s\'\-]+"
                    , nameof(City));

                yield return ValidationHelper.RequireMaxLength(State
                    , 50
                    , nameof(State));

                yield return ValidationHelper.RequireMaxLength(Facility
                    , 200
                    , nameof(Facility));

                yield return ValidationHelper.RequireMaxLength(Anchorage
                    , 150
                    , nameof(Anchorage));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation; CallerMemberName fills propertyName with
            // the calling setter's name.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
