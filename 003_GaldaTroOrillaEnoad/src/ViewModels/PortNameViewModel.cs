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
    /// <summary>
    /// Offers the port name choices for a country (and, for US, a state) and keeps the chosen
    /// name in the target property picked by the lambda.
    /// </summary>
    public class PortNameViewModel<T> : INotifyPropertyChanged
    {
        private readonly T _target;
        private readonly Expression<Func<T, String>> _propertyExpression;
        private ObservableCollection<String> _portNames;

        public PortNameViewModel(T target, Expression<Func<T, String>> propertyExpression)
        {
            _target = target;
            _propertyExpression = propertyExpression;
        }

        /// <summary>
        /// The port name, read from and written to the target property.
        /// </summary>
        public String PortName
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

        /// <summary>
        /// The port names to choose from, with an empty first entry.
        /// </summary>
        public ObservableCollection<String> PortNames
        {
            get { return _portNames; }
            private set
            {
                if (Equals(value, _portNames)) return;
                _portNames = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Call again whenever country or state changes. US ports come from the port list of the
        /// state, other ports from the foreign port list of the country; both sorted by name.
        /// </summary>
        public void SetCountryCodeAndStateName(String countryCode, String stateName)
        {
            PortNames = countryCode == "US"
                ? new ObservableCollection<string>(XmlLists.Instance.PortStateList.PortStates.Where(ps => ps.StateName == stateName).Select(ps => ps.PortName).OrderBy(n => n))
                : new ObservableCollection<string>(XmlLists.Instance.ForeignPortList.ForeignPorts.Where(fp => fp.IsoCode == countryCode).Select(fp => fp.PortName).OrderBy(n => n));

            // An empty first entry lets the user choose no port.
            PortNames.Insert(0, String.Empty);
        }

        /// <summary>
        /// Sets the name of the foreign port with this country and code. A code that matches no
        /// port (US ports have none) leaves the name as it is.
        /// </summary>
        public void SetPortCode(String countryCode, String portCode)
        {
            var foreignPort = XmlLists.Instance.ForeignPortList.ForeignPorts.FirstOrDefault(fp => fp.IsoCode == countryCode && fp.UnLocationCode == portCode);
            if (foreignPort != null) PortName = foreignPort.PortName;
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
