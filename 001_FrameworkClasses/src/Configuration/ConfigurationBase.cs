using System;

namespace FrameworkClasses.Configuration
{
    /// <summary>
    /// Base of configuration objects that report changes of their properties.
    /// </summary>
    public class ConfigurationBase
    {
        /// <summary>Raised after a property got a new value.</summary>
        public event EventHandler<OnPropertyChangedEventArgs> OnPropertyChanged;

        /// <summary>Raises <see cref="OnPropertyChanged"/>; exceptions of the handlers are ignored, so a setter never fails because of a subscriber.</summary>
        /// <param name="propertyName">The name of the changed property.</param>
        /// <param name="value">The new value.</param>
        protected void TriggerOnPropertyChanged(string propertyName, object value)
        {
            var eventHandler = this.OnPropertyChanged;

            if (eventHandler != null)
            {
                try
                {
                    eventHandler(this, new OnPropertyChangedEventArgs(propertyName, value));
                }
                catch
                {
                    // Ignored
                }
            }
        }
    }
}
