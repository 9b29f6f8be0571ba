/*
 * Event data carrying a property name and an object value, both set only through the constructor
 * and read-only to handlers, so one handler cannot replace what later handlers receive.
 */
using System;

namespace FrameworkClasses.Configuration
{
    public class OnPropertyChangedEventArgs : EventArgs
    {
        public string PropertyName
        {
            get;
            private set;
        }

        public object PropertyValue
        {
            get;
            private set;
        }

        public OnPropertyChangedEventArgs(string propertyName, object propertyValue)
        {
            this.PropertyName = propertyName;
            this.PropertyValue = propertyValue;
        }
    }
}
