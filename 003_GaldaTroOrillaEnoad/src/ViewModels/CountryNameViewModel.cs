/*
 * Reads and writes one string property of a target through a property expression. It can fill that
 * property with the country name matched by ISO code in the shared country list, which is the
 * reverse lookup of CountryIsoCodeViewModel.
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
    public class CountryNameViewModel<T>: INotifyPropertyChanged
    {
        private readonly T _target;
        private readonly Expression<Func<T, String>> _propertyExpression;

        public CountryNameViewModel(T target, Expression<Func<T, String>> propertyExpression)
        {
            _target = target;
            _propertyExpression = propertyExpression;
        }
        public String CountryName
        {
            get
            {
                // The expression must be a plain property access, or these casts fail. The value
                // is read by reflection on each get rather than cached.
                return (String)((PropertyInfo)((MemberExpression)_propertyExpression.Body).Member).GetValue(_target, new object[0]);
            }
            set
            {
                ((PropertyInfo)((MemberExpression)_propertyExpression.Body).Member).SetValue(_target, value, null);
                // Notifies under the name CountryName, whatever the target property is called, and
                // does so on every set even when the value is unchanged.
                OnPropertyChanged();
            }
        }

        public void SetCountryIsoCode(String countryIsoCode)
        {
            var country = XmlLists.Instance.CountryList.Countries.SingleOrDefault(c => c.IsoCode == countryIsoCode);
            // An unmatched code finds no country and sets the name to null. Duplicate codes in the
            // list make SingleOrDefault throw.
            CountryName = country == null ? null : country.CountryName;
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
