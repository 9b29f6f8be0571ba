/*
 * Holds a departure's date, time of day and place strings as an XML-serializable object that
 * raises change notifications. The time is carried in XML as HH:mm:ss text through
 * DepartTimeString and is exposed to code as DepartTime, and both use one shared field. Setters
 * notify only on real changes. Validate, unlike the arrival record, requires both the date and the
 * time, and it also bounds the date range and the text fields.
 */
using System.Xml.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class Depart : INotifyPropertyChanged
    {
        /// <summary>
        /// DataType "date" on the property makes the serializer write only the calendar date, so
        /// any time part here is dropped on output.
        /// </summary>
        private DateTime? _departDt;

        [XmlElement(ElementName = "DEPART_DT", DataType = "date", Order = 0)]
        public DateTime? DepartDt
        {
            get { return _departDt; }
            set
            {
                if (value == _departDt) return;
                _departDt = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Shared by both time properties. A value parsed from text carries the current date, so
        /// only its time of day matters.
        /// </summary>
        private DateTime? _departTime;
        [XmlElement(ElementName = "DEPART_TIME", Order = 1)]
        public string DepartTimeString
        {
            // Writes 24-hour text such as 08:15:30; a null time gives null, and the serializer
            // then omits the element.
            get { return _departTime?.ToString("HH:mm:ss"); }
            set
            {
                // Any parse failure, e.g. "25:00:00", is caught and clears the time. A bad value
                // therefore surfaces later as the DepartTime null error from Validate, not as an
                // exception while the XML is read.
                try
                {
                    if (value == null) _departTime = null;
                    // Truncates to eight characters, so "08:15:30.5" parses as "08:15:30".
                    if(value.Length > 8)
                        value = value.Substring(0, 8);

                    // Writes the field directly, so deserialized times raise no PropertyChanged.
                    if (_departTime != DateTime.ParseExact(value, "HH:mm:ss", CultureInfo.InvariantCulture))
                        _departTime = DateTime.ParseExact(value, "HH:mm:ss", CultureInfo.InvariantCulture);
                }
                catch
                {
                    _departTime = null;
                }
            }
        }
        /// <summary>
        /// XmlIgnore stops the time from being serialized a second time and frees this member from
        /// needing an Order value.
        /// </summary>
        [XmlIgnore]
        public DateTime? DepartTime
        {
            get { return _departTime; }
            set
            {
                if (value == _departTime) return;
                _departTime = value;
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
        
        /// <summary>
        /// Iterator: it runs only when enumerated and yields eight helper results in order.
        /// DepartDt must be present and fall from 1755-01-01 through 9999-12-31 inclusive.
        /// DepartTime needs only to be present.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            yield return ValidationHelper.RequireNotNull(DepartDt
                , nameof(DepartDt));

            yield return ValidationHelper.RequireMaxInclusive(DepartDt
                , DateTime.Parse("9999-12-31")
                , nameof(DepartDt));

            yield return ValidationHelper.RequireMinInclusive(DepartDt
                , DateTime.Parse("1755-01-01")
                , nameof(DepartDt));

            yield return ValidationHelper.RequireNotNull(DepartTime
                , nameof(DepartTime));

            yield return ValidationHelper.RequireMaxLength(PortOrPlace
                , 150
                , nameof(PortOrPlace));

            // City's pattern runs before its length check here, so its messages come in that
            // order.
            yield return ValidationHelper.RequirePattern(City
                , @"[a-zA-Z0-9.,\s\'\-]+"
                , nameof(City));

            yield return ValidationHelper.RequireMaxLength(City
                , 100
                , nameof(City));

            yield return ValidationHelper.RequireMaxLength(State
                , 50
                , nameof(State));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local so the null check and the call see the same
            // delegate.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
