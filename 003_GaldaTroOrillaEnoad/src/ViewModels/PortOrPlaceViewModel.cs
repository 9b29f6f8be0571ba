/*
 * Exposes one string property of a target object for binding, along with a list of port names for
 * a chosen state. PortOrPlace reads and writes that property by reflection on the lambda's member.
 * SetStateName rebuilds the list from the shared XML port list.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using GaldaTro.Orilla.Enoad.Properties;
using GaldaTro.Orilla.Enoad.Xml;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    public class PortOrPlaceViewModel<T> : INotifyPropertyChanged
    {
        private ObservableCollection<string> _portOrPlaces;

        public ObservableCollection<string> PortOrPlaces
        {
            get => _portOrPlaces;
            private set
            {
                if (Equals(value, _portOrPlaces)) return;
                _portOrPlaces = value;
                OnPropertyChanged();
            }
        }

        private readonly T _target;
        private readonly Expression<Func<T, string>> _propertyExpression;

        public PortOrPlaceViewModel(T target, Expression<Func<T, string>> propertyExpression)
        {
            _target = target;
            _propertyExpression = propertyExpression;
        }

        public string PortOrPlace
        {
            // The lambda body must be a direct property access such as x => x.Name; any other
            // shape fails these casts at runtime.
            get => (string) ((PropertyInfo) ((MemberExpression) _propertyExpression.Body).Member).GetValue(_target);
            set
            {
                ((PropertyInfo) ((MemberExpression) _propertyExpression.Body).Member).SetValue(_target, value);
                // The notification is raised as PortOrPlace, not under the target property's own
                // name.
                OnPropertyChanged();
            }
        }

        public void SetStateName(string stateName)
        {
            // Only exact StateName matches are kept, sorted by port name; an unknown state yields
            // just the empty entry.
            PortOrPlaces = new ObservableCollection<string>(
                XmlLists.Instance.PortStateList.PortStates
                    .Where(ps => ps.StateName == stateName)
                    .OrderBy(ps => ps.PortName)
                    .Select(ps => ps.PortName));
            
            // The collection's own change event reports this insert, after the PortOrPlaces
            // notification has fired.
            PortOrPlaces.Insert(0, string.Empty);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
