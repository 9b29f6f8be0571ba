/*
 * Offers port codes for a target's port-code property, narrowed by country, and fills in the code
 * that matches a chosen port name. SetCountryCodeAndPortName must be called before PortCodes is
 * used, because until then the list is null and IsEnabled is false. Reads and writes of the code
 * go to the target by reflection through the property expression.
 */
using GaldaTro.Orilla.Enoad.Properties;
using GaldaTro.Orilla.Enoad.Xml;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    public class PortCodeViewModel<T> : INotifyPropertyChanged
    {
        private readonly T _target;
        private readonly Expression<Func<T, String>> _propertyExpression;
        private bool _isEnabled;
        private ObservableCollection<String> _portCodes;

        public PortCodeViewModel(T target, Expression<Func<T, String>> propertyExpression)
        {
            _target = target;
            _propertyExpression = propertyExpression;
        }
        public String PortCode
        {
            get
            {
                return (String)((PropertyInfo)((MemberExpression)_propertyExpression.Body).Member).GetValue(_target, new object[0]);
            }
            set
            {
                ((PropertyInfo)((MemberExpression)_propertyExpression.Body).Member).SetValue(_target, value, null);
                OnPropertyChanged();
            }
        }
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
        public ObservableCollection<String> PortCodes
        {
            get { return _portCodes; }
            private set
            {
                if (Equals(value, _portCodes)) return;
                _portCodes = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public void SetCountryCodeAndPortName(String countryCode, String portName)
        {
            // Any country other than US, including null, enables manual choice; with US the
            // control is disabled.
            IsEnabled = countryCode != "US";

            if (countryCode == "US") // Clear port code when US is selected.
            {
                PortCodes = new ObservableCollection<string>();
                PortCode = null;
            }
            else
            {
                // A country with a port name listed once yields that port's UnLocationCode, and an
                // unknown name yields null. Two entries with the same country and name make
                // SingleOrDefault throw.
                var foreignPort = XmlLists.Instance.ForeignPortList.ForeignPorts.SingleOrDefault(fp => fp.IsoCode == countryCode && fp.PortName == portName);
                PortCode = foreignPort == null ? null : foreignPort.UnLocationCode;
                PortCodes = new ObservableCollection<string>(XmlLists.Instance.ForeignPortList.ForeignPorts.Where(fp => fp.IsoCode == countryCode).OrderBy(fp => fp.UnLocationCode).Select(fp => fp.UnLocationCode));
            }

            // Both branches end here. US therefore yields a list holding only the empty entry,
            // while other countries get the empty entry ahead of their sorted codes so that a
            // blank choice is possible.
            PortCodes.Insert(0, String.Empty);
        }
    }
}
