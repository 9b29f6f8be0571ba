/*
 * Wraps one ArriveDepart record and exposes a child view model for each of its four parts:
 * arrival, departure, next port and last port. Each child is built from the record at
 * construction. A handler on the record's PropertyChanged rebuilds a child whenever its part is
 * replaced with a non-null object, then raises this view model's own change notification so
 * bindings pick up the new child. All four parts must be non-null at construction, because each
 * child constructor dereferences its argument.
 */
using GaldaTro.Orilla.Enoad.Domain;
using GaldaTro.Orilla.Enoad.Properties;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    public class ArriveDeparteViewModel : INotifyPropertyChanged
    {
        private ArriveViewModel _arriveViewModel;
        private DepartViewModel _departViewModel;
        private NextPortViewModel _nextPortViewModel;
        private LastPortViewModel _lastPortViewModel;

        public ArriveDeparteViewModel(Domain.ArriveDepart arriveDepart)
        {
            ArriveDepart = arriveDepart;
            ArriveViewModel = new ArriveViewModel(arriveDepart.Arrive);
            arriveDepart.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "Arrive") return;
                // Replacing Arrive with null is ignored, so the previous ArriveViewModel stays in
                // place, still bound to the old Arrive object.
                if (ArriveDepart.Arrive != null) ArriveViewModel = new ArriveViewModel(arriveDepart.Arrive);
            };

            // Depart has its own handler, so replacing Depart on the record rebuilds this view
            // model around the new object.
            DepartViewModel = new DepartViewModel(arriveDepart.Depart);
            arriveDepart.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "Depart") return;
                if (arriveDepart.Depart != null) DepartViewModel = new DepartViewModel(arriveDepart.Depart);
            };

            NextPortViewModel = new NextPortViewModel(arriveDepart.NextPort);
            arriveDepart.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "NextPort") return;
                if (arriveDepart.NextPort != null) NextPortViewModel = new NextPortViewModel(arriveDepart.NextPort);
            };

            LastPortViewModel = new LastPortViewModel(arriveDepart.LastPort);
            arriveDepart.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "LastPort") return;
                if (arriveDepart.LastPort != null) LastPortViewModel = new LastPortViewModel(arriveDepart.LastPort);
            };
        }
        public ArriveDepart ArriveDepart { get; private set; }
        public ArriveViewModel ArriveViewModel
        {
            get { return _arriveViewModel; }
            private set
            {
                // ArriveViewModel does not override Equals in the code shown, so this is a
                // reference check. Each rebuild creates a fresh instance and therefore raises the
                // notification.
                if (Equals(value, _arriveViewModel)) return;
                _arriveViewModel = value;
                OnPropertyChanged();
            }
        }
        public DepartViewModel DepartViewModel
        {
            get { return _departViewModel; }
            private set
            {
                if (Equals(value, _departViewModel)) return;
                _departViewModel = value;
                OnPropertyChanged();
            }
        }
        public NextPortViewModel NextPortViewModel
        {
            get { return _nextPortViewModel; }
            private set
            {
                if (Equals(value, _nextPortViewModel)) return;
                _nextPortViewModel = value;
                OnPropertyChanged();
            }
        }
        public LastPortViewModel LastPortViewModel
        {
            get { return _lastPortViewModel; }
            private set
            {
                if (Equals(value, _lastPortViewModel)) return;
                _lastPortViewModel = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copies the delegate to a local before the null check, so a handler removed between
            // the check and the call cannot cause a null invocation. During construction no one is
            // subscribed yet, so the initial child assignments raise nothing.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
