/*
 * Holds a contact's name, company, phone, fax and email as XML elements in a fixed order, and
 * raises PropertyChanged when a value changes. Validate requires Name and Phone, bounds lengths
 * and checks each field against a character pattern, yielding the results lazily in the order
 * written.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class Contact : INotifyPropertyChanged
    {
        private string _name;
        [XmlElement(ElementName = "NAME", Order = 0)]
        public string Name
        {
            get { return _name; }
            set
            {
                // String equality compares by value, so setting identical text raises no event.
                if (value == _name) return;
                _name = value;
                OnPropertyChanged();
            }
        }

        private string _company;
        [XmlElement(ElementName = "COMPANY", Order = 1)]
        public string Company
        {
            get { return _company; }
            set
            {
                if (value == _company) return;
                _company = value;
                OnPropertyChanged();
            }
        }

        private string _phone;
        [XmlElement(ElementName = "PHONE", Order = 2)]
        public string Phone
        {
            get { return _phone; }
            set
            {
                if (value == _phone) return;
                _phone = value;
                OnPropertyChanged();
            }
        }

        private string _fax;
        [XmlElement(ElementName = "FAX", Order = 3)]
        public string Fax
        {
            get { return _fax; }
            set
            {
                if (value == _fax) return;
                _fax = value;
                OnPropertyChanged();
            }
        }

        private string _email;
        [XmlElement(ElementName = "EMAIL", Order = 4)]
        public string Email
        {
            get { return _email; }
            set
            {
                if (value == _email) return;
                _email = value;
                OnPropertyChanged();
            }
        }

        public IEnumerable<string> Validate()
        {
            // Name and Phone are the only fields with a presence check; Company, Fax and Email get
            // only length and pattern checks.
            yield return ValidationHelper.RequireNotNull(Name
                , nameof(Name));

            yield return ValidationHelper.RequireMaxLength(Name
                , 100
                , nameof(Name));

            // Name allows letters, digits, whitespace and . , ( ) & ; ' - \ /. The Company class
            // below is the same without the semicolon.
            yield return ValidationHelper.RequirePattern(Name
                , @"[a-zA-Z0-9.,()&;\s\'\-\\\/]+"
                , nameof(Name));

            yield return ValidationHelper.RequireMaxLength(Company
                , 100
                , nameof(Company));

            yield return ValidationHelper.RequirePattern(Company
                , @"[a-zA-Z0-9.,&()\s\'\-\\\/]+"
                , nameof(Company));

            yield return ValidationHelper.RequireNotNull(Phone
                , nameof(Phone));

            yield return ValidationHelper.RequireMaxLength(Phone
                , 20
                , nameof(Phone));

            // Phone and Fax share one class: letters, digits, whitespace and . + ( ) - \ /. It
            // includes the plus sign but not the comma, ampersand or apostrophe.
            yield return ValidationHelper.RequirePattern(Phone
                , @"[a-zA-Z0-9.+()\s\-\\\/]+"
                , nameof(Phone));

            yield return ValidationHelper.RequireMaxLength(Fax
                , 20
                , nameof(Fax));

            yield return ValidationHelper.RequirePattern(Fax
                , @"[a-zA-Z0-9.+()\s\-\\\/]+"
                , nameof(Fax));

            yield return ValidationHelper.RequirePattern(Email
                , @"^\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$"
                , nameof(Email));

            // Here the pattern is checked before the length, the reverse of the other fields,
            // which changes only the order of the results.
            yield return ValidationHelper.RequireMaxLength(Email
                , 100
                , nameof(Email));
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The local copy keeps the null check and the call on the same delegate;
            // CallerMemberName supplies the setter's name.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
