/*
 * Models a list of earlier foreign port calls for XML exchange. PreviousForeignPortList holds the
 * entries as repeated PREVIOUS_FOREIGN_PORT elements with no wrapper and flattens their validation
 * results. Each PreviousForeignPort carries arrival and departure dates plus country, port and
 * place fields. In both classes, setters raise PropertyChanged only when the assigned value
 * differs. Validation is lazy, so rules are checked against whatever values are current when the
 * caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class PreviousForeignPortList : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty collection so a new list can be filled without a null check; callers
        /// may still assign null through the setter.
        /// </summary>
        private ObservableCollection<PreviousForeignPort> _previousForeignPorts = new ObservableCollection<PreviousForeignPort>();

        [XmlElement(ElementName = "PREVIOUS_FOREIGN_PORT", Order = 0)]
        public ObservableCollection<PreviousForeignPort> PreviousForeignPorts
        {
            get { return _previousForeignPorts;}
            set
            {
                if (value == _previousForeignPorts) return;
                _previousForeignPorts = value;
                OnPropertyChanged();
            }
        }

        #region Interface Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Helpers

        /// <summary>
        /// CallerMemberName fills in PreviousForeignPorts when the setter calls this, so no name
        /// string is needed.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public IEnumerable<string> Validate()
        {
            // A null collection yields an empty sequence; otherwise results follow collection
            // order, with each port's results grouped together.
            if (PreviousForeignPorts != null)
            {
                foreach (var program in PreviousForeignPorts)
                {
                    foreach (var validation in program.Validate())
                        yield return validation;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Every field is optional and starts null; the setters do no range or length checking, which
    /// is left to Validate.
    /// </summary>
    public class PreviousForeignPort : INotifyPropertyChanged
    {
        private DateTime? _arrivalDt;
        private DateTime? _departureDt;
        private string _previousCountry;
        private string _previousCountryCode;
        private string _previousPortName;
        private string _previousPortCode;
        private string _previousPlace;

        /// <summary>
        /// DataType "date" makes XmlSerializer write only the calendar date in yyyy-MM-dd form, so
        /// any time-of-day part set here does not reach the XML.
        /// </summary>
        [XmlElement(ElementName = "ARRIVAL_DT", DataType = "date", Order = 0)]
        public DateTime? ArrivalDt
        {
            get { return _arrivalDt; }
            set
            {
                // Nullable DateTime equality compares ticks and ignores Kind, so assigning the
                // same ticks with a different Kind keeps the old value and raises nothing.
                if (value == _arrivalDt) return;
                _arrivalDt = value;
                OnPropertyChanged();
            }
        }

        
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
        
        [XmlElement(ElementName = "PREVIOUS_COUNTRY", Order = 2)]
        public string PreviousCountry
        {
            get { return _previousCountry; }
            set
            {
                if (value == _previousCountry) return;
                _previousCountry = value;
                OnPropertyChanged();
            }
        }
        
        [XmlElement(ElementName = "PREVIOUS_COUNTRY_CODE", Order = 3)]
        public string PreviousCountryCode
        {
            get { return _previousCountryCode; }
            set
            {
                if (value == _previousCountryCode) return;
                _previousCountryCode = value;
                OnPropertyChanged();
            }
        }
        
        [XmlElement(ElementName = "PREVIOUS_PORT_NAME", Order = 4)]
        public string PreviousPortName
        {
            get { return _previousPortName; }
            set
            {
                if (value == _previousPortName) return;
                _previousPortName = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "PREVIOUS_PORT_CODE", Order = 5)]
        public string PreviousPortCode
        {
            get { return _previousPortCode; }
            set
            {
                if (value == _previousPortCode) return;
                _previousPortCode = value;
                OnPropertyChanged();
            }
        }
        
        [XmlElement(ElementName = "PREVIOUS_PLACE", Order = 6)]
        public string PreviousPlace
        {
            get { return _previousPlace; }
            set
            {
                if (value == _previousPlace) return;
                _previousPlace = value;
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

        /// <summary>
        /// Yields exactly nine entries, one per rule; the date bounds are parsed from literals on
        /// every enumeration, and a null date is still handed to both range helpers.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            yield return ArrivalDt.RequireMaxInclusive(DateTime.Parse("9999-12-31"), nameof(ArrivalDt));
            yield return ArrivalDt.RequireMinInclusive(DateTime.Parse("1755-01-01"), nameof(ArrivalDt));

            yield return DepartureDt.RequireMaxInclusive(DateTime.Parse("9999-12-31"), nameof(DepartureDt));
            yield return DepartureDt.RequireMinInclusive(DateTime.Parse("1755-01-01"), nameof(DepartureDt));

            // The location fields get length checks only, with no null check; PreviousCountryCode
            // is given a limit of 2, tighter than the 5 passed for DestinationCountryCode in Cdc.
            yield return PreviousCountry.RequireMaxLength(255, nameof(PreviousCountry));
            yield return PreviousCountryCode.RequireMaxLength(2, nameof(PreviousCountryCode));
            yield return PreviousPortName.RequireMaxLength(150, nameof(PreviousPortName));
            yield return PreviousPortCode.RequireMaxLength(5, nameof(PreviousPortCode));
            yield return PreviousPlace.RequireMaxLength(150, nameof(PreviousPlace));
        }

        #endregion
    }

}
