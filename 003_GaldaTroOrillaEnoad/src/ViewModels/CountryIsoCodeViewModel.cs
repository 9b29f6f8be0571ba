/*
 * Reads and writes one string property of a target object through a property expression. It can
 * fill that property with the ISO code found by looking up a country name in the shared country
 * list.
 */
using GaldaTro.Orilla.Enoad.Properties;
using GaldaTro.Orilla.Enoad.Xml;
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    public class CountryIsoCodeViewModel<T> : INotifyPropertyChanged
    {
        private readonly T _target;
        private readonly Expression<Func<T, String>> _propertyExpression;

        public CountryIsoCodeViewModel(T target, Expression<Func<T, String>> propertyExpression)
        {
            _target = target;
            _propertyExpression = propertyExpression;
        }
        public String CountryIsoCode
        {
            get
            {
                // The expression must be a plain property access such as x => x.Prop, or these
                // casts fail. The value is read by reflection on every get, so it follows the
                // target's current state.
                return (String)((PropertyInfo)((MemberExpression)_propertyExpression.Body).Member).GetValue(_target, new object[0]);
            }
            set
            {
                ((PropertyInfo)((MemberExpression)_propertyExpression.Body).Member).SetValue(_target, value, null);
                // Notifies under the name CountryIsoCode, whatever the target property is called,
                // and does so on every set even when the value is unchanged.
                OnPropertyChanged();
            }
        }

        public void SetCountryName(String countryName)
        {
            var country = XmlLists.Instance.CountryList.Countries.SingleOrDefault(c => c.CountryName == countryName);
            // SingleOrDefault returns null when no country has that name, which clears the code.
            // It throws if two entries share the name.
            CountryIsoCode = country == null ? null : country.IsoCode;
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
