/*
 * Holds the voyage type, voyage number and two Yes/No answers as ordered XML elements with change
 * notification. Validate returns one ValidationHelper result per check, reading the properties
 * only when enumerated. VoyageNumber is the only field that gets no null check.
 */
#region

using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

#endregion

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class Voyage : INotifyPropertyChanged
    {
        private string _voyageType;
        private string _voyageNumber;
        private string _closedLoopVoyage;
        private string _lessThan24hr;
        #region Properties

        [XmlElement(ElementName = "VOYAGE_TYPE", Order = 0)]
        public string VoyageType
        {
            get { return _voyageType; }
            set
            {
                // An equal string returns early, so the stored value and listeners are untouched.
                if (value == _voyageType) return;
                _voyageType = value;
                OnPropertyChanged("VoyageType");
            }
        }

        [XmlElement(ElementName = "VOYAGE_NUMBER", Order = 1)]
        public string VoyageNumber
        {
            get { return _voyageNumber; }
            set
            {
                if (value == _voyageNumber) return;
                _voyageNumber = value;
                OnPropertyChanged("VoyageNumber");
            }
        }

        [XmlElement(ElementName = "CLOSED_LOOP_VOYAGE", Order = 2)]
        public string ClosedLoopVoyage
        {
            get { return _closedLoopVoyage; }
            set
            {
                if (value == _closedLoopVoyage) return;
                _closedLoopVoyage = value;
                OnPropertyChanged("ClosedLoopVoyage");
            }
        }

        [XmlElement(ElementName = "LESS_THAN_24HR", Order = 3)]
        public string LessThan24hr
        {
            get { return _lessThan24hr; }
            set
            {
                if (value == _lessThan24hr) return;
                _lessThan24hr = value;
                OnPropertyChanged("LessThan24hr");
            }
        }
		
		#endregion
        

        public IEnumerable<string> Validate()
        {
            yield return ValidationHelper.RequireNotNull(VoyageType, "VoyageType");
            yield return ValidationHelper.RequireMaxLength(VoyageType, 100, "VoyageType");
            // VoyageNumber is optional. A given value is checked against a 17-character limit and
            // a class of letters, digits, period, whitespace, hyphen, backslash and slash.
            yield return ValidationHelper.RequireMaxLength(VoyageNumber, 17, "VoyageNumber");
            yield return ValidationHelper.RequirePattern(VoyageNumber, "[a-zA-Z0-9.\\s\\-\\\\\\/]+", "VoyageNumber");
            yield return ValidationHelper.RequireNotNull(ClosedLoopVoyage, "ClosedLoopVoyage");
            // The answers are plain strings, not bool. The pattern lists only "Yes" and "No" in
            // that capitalization, and the null check comes first for each answer.
            yield return ValidationHelper.RequirePattern(ClosedLoopVoyage, "(Yes|No)", "ClosedLoopVoyage");
            yield return ValidationHelper.RequireNotNull(LessThan24hr, "LessThan24hr");
            yield return ValidationHelper.RequirePattern(LessThan24hr, "(Yes|No)", "LessThan24hr");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) {
            // Reading the event into a local first means a handler removed concurrently cannot
            // leave a null delegate between the check and the call.
            PropertyChangedEventHandler changed = PropertyChanged;
            changed?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
