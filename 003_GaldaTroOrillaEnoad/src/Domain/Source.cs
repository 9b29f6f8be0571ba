/*
 * Describes the organization and software application that produced the document, plus a contact,
 * each as an ordered XML element with change notification. Validate only passes three of the
 * fields to a length helper. None of them is checked for null, and Contact is passed to no helper
 * at all.
 */
#region

using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

#endregion

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class Source : INotifyPropertyChanged
    {
        private string _organizationName;
        private string _softwareApplicationName;
        private string _softwareApplicationVersion;
		private string _contact;
        #region Properties

        [XmlElement(ElementName = "ORGANIZATION_NAME", Order = 0)]
        public string OrganizationName
        {
            get { return _organizationName; }
            set
            {
                // As in the other setters, assigning an equal string returns early, so no
                // PropertyChanged is raised for a no-op.
                if (value == _organizationName) return;
                _organizationName = value;
                OnPropertyChanged("OrganizationName");
            }
        }

        [XmlElement(ElementName = "SOFTWARE_APPLICATION_NAME", Order = 1)]
        public string SoftwareApplicationName
        {
            get { return _softwareApplicationName; }
            set
            {
                if (value == _softwareApplicationName) return;
                _softwareApplicationName = value;
                OnPropertyChanged("SoftwareApplicationName");
            }
        }

        [XmlElement(ElementName = "SOFTWARE_APPLICATION_VERSION", Order = 2)]
        public string SoftwareApplicationVersion
        {
            get { return _softwareApplicationVersion; }
            set
            {
                if (value == _softwareApplicationVersion) return;
                _softwareApplicationVersion = value;
                OnPropertyChanged("SoftwareApplicationVersion");
            }
        }

        [XmlElement(ElementName = "CONTACT", Order = 3)]
        public string Contact
        {
            get { return _contact; }
            set
            {
                if (value == _contact) return;
                _contact = value;
                OnPropertyChanged("Contact");
            }
        }
		
		#endregion
        

        public IEnumerable<string> Validate()
        {
            // Each statement yields exactly one element, so the sequence always has three elements
            // whatever the values. All three fields share the 255 limit.
            yield return ValidationHelper.RequireMaxLength(OrganizationName, 255, "OrganizationName");
            yield return ValidationHelper.RequireMaxLength(SoftwareApplicationName, 255, "SoftwareApplicationName");
            yield return ValidationHelper.RequireMaxLength(SoftwareApplicationVersion, 255, "SoftwareApplicationVersion");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) {
            // The handler is read once into a local so that the null check and the invocation see
            // the same delegate.
            PropertyChangedEventHandler changed = PropertyChanged;
            changed?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
