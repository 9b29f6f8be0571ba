using GaldaTro.Orilla.Enoad.Properties;
using GaldaTro.Orilla.Enoad.Xml;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    /// <summary>
    /// Offers the state choices for a port's country: the states of the port list when the
    /// country is US, otherwise none, and the state field is disabled.
    /// </summary>
    public class StateViewModel : INotifyPropertyChanged
    {
        private bool _isEnabled;
        private ObservableCollection<String> _states;

        /// <summary>
        /// True when the country is US, the only country with states to choose.
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            private set
            {
                if (value == _isEnabled) return;
                _isEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The state names to choose from, with an empty first entry.
        /// </summary>
        public ObservableCollection<String> States
        {
            get { return _states; }
            private set
            {
                if (Equals(value, _states)) return;
                _states = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Call again whenever the country code changes. The names come from the same list as the
        /// US port names, so a chosen state always finds its ports.
        /// </summary>
        public void SetCountry(String countryCode)
        {
            IsEnabled = countryCode == "US";

            States = IsEnabled
                ? new ObservableCollection<string>(XmlLists.Instance.PortStateList.PortStates.Select(ps => ps.StateName).Distinct().OrderBy(s => s))
                : new ObservableCollection<string>();

            // An empty first entry lets the user choose no state.
            States.Insert(0, String.Empty);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
