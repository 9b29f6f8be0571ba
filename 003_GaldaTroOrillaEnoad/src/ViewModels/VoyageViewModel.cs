using GaldaTro.Orilla.Enoad.Domain;
using GaldaTro.Orilla.Enoad.Properties;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    /// <summary>
    /// Supplies the voyage editor: the voyage type choices follow the notice type.
    /// </summary>
    public class VoyageViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<String> _voyageTypes;

        /// <summary>
        /// The voyage being edited.
        /// </summary>
        public Voyage Voyage { get; private set; }

        public VoyageViewModel(Voyage voyage)
        {
            Voyage = voyage;
        }

        /// <summary>
        /// The voyage types to choose from, with an empty first entry.
        /// </summary>
        public ObservableCollection<String> VoyageTypes
        {
            get { return _voyageTypes; }
            private set
            {
                if (Equals(value, _voyageTypes)) return;
                _voyageTypes = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Call again whenever the notice type changes: "Arrival" offers the arrival voyage types,
        /// "Departure" the departure ones, anything else none. These are the sets that
        /// CustomValidations accepts.
        /// </summary>
        public void SetNoticeType(String noticeType)
        {
            VoyageTypes = noticeType == "Arrival" ? new ObservableCollection<string>(Lists.SetArrivalVoyageTypes)
                : noticeType == "Departure" ? new ObservableCollection<string>(Lists.SetDepartureVoyageTypes)
                : new ObservableCollection<string>();

            // An empty first entry lets the user choose no type.
            VoyageTypes.Insert(0, String.Empty);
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
