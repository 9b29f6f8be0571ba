/*
 * Exposes a Cdc record's UnNumberPsn value for editing, alongside the full list of UN numbers from
 * the shared XML lists.
 */
using System.Collections.ObjectModel;
using GaldaTro.Orilla.Enoad.Domain;
using GaldaTro.Orilla.Enoad.Properties;
using GaldaTro.Orilla.Enoad.Xml;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    public class UNNumberPSNViewModel : INotifyPropertyChanged
    {
        private readonly Cdc _cdc;
        private ObservableCollection<UNNumber> _UNNumbers;
        public UNNumberPSNViewModel(Cdc cdc)
        {
            _cdc = cdc;
            // The list is copied into a new collection once at construction, so later changes to
            // the shared list do not appear here.
            UNNumbers = new ObservableCollection<UNNumber>(XmlLists.Instance.UNNumberList.UNNumbers);
        }

        public String UN_Number
        {
            get
            {
                return _cdc.UnNumberPsn;
            }
            set
            {
                // Skipping equal values avoids writing to the record, and raising a notification,
                // when a binding writes back the same value.
                if (value == _cdc.UnNumberPsn) return;
                _cdc.UnNumberPsn = value;
                OnPropertyChanged();
            }
        }
        public ObservableCollection<UNNumber> UNNumbers
        {
            get
            {
                return _UNNumbers;
            }
            private set
            {
                if (Equals(value, _UNNumbers)) return;
                _UNNumbers = value;
                OnPropertyChanged();
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the handler to a local guards against it being removed between the null
            // check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
