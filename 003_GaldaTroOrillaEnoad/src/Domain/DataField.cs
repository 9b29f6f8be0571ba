/*
 * Holds one named field whose content can be any object, raising PropertyChanged only when a
 * setter receives a value that differs from the stored one. Validate is an iterator, so its checks
 * run only as a caller enumerates them, and they read the property values current at that moment.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class DataField : INotifyPropertyChanged
    {
        private string _name;

        private string _dataType;

        private object _dataContent;

        [XmlElement(ElementName = "NAME", Order = 0)]
        public string Name
        {
            get { return _name; }
            set
            {
                if (value == _name)
                {
                    return;
                }

                _name = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "DATA_TYPE", Order = 1)]
        public string DataType
        {
            get { return _dataType; }
            set
            {
                if (value == _dataType)
                {
                    return;
                }

                _dataType = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "DATA_CONTENT", Order = 2)]
        public object DataContent
        {
            get { return _dataContent; }
            set
            {
                // Because DataContent is typed object, == compares references, so a newly boxed
                // equal value still counts as a change and raises the event.
                if (value == _dataContent)
                {
                    return;
                }

                _dataContent = value;
                OnPropertyChanged();
            }
        }

        public IEnumerable<string> Validate()
        {
            // Yields four entries in this order, one per check. The anchored class takes letters,
            // digits, underscore and apostrophe, so "ship_01" fits, and its length of 7 lies
            // within 1 to 255.
            yield return ValidationHelper.RequirePattern(Name, @"^['A-Za-z0-9_']+$", nameof(Name));

            yield return ValidationHelper.RequireMinLength(Name, 1, nameof(Name));

            yield return ValidationHelper.RequireMaxLength(Name, 255, nameof(Name));

            yield return ValidationHelper.RequireNotNull(DataContent, nameof(DataContent));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            // CallerMemberName fills propertyName, so a call from the Name setter reports "Name".
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
