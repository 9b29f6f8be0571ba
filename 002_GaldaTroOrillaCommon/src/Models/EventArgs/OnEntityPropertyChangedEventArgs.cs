/*
 * Immutable pair of a property name and a value, both fixed at construction; the value is typed
 * object, so value types arrive boxed.
 */
using System;

namespace GaldaTro.Orilla.Common.Models.EventArgs
{
    public class OnEntityPropertyChangedEventArgs : System.EventArgs
    {
        public string PropertyName { get; private set; }

        public Object PropertyValue { get; private set; }

        public OnEntityPropertyChangedEventArgs(string propertyName, Object propertyValue)
        {
            PropertyName = propertyName;
            PropertyValue = propertyValue;
        }
    }
}
