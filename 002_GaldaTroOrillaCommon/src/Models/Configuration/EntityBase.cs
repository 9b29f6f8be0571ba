/*
 * Base for the configuration models, supplying a per-instance lock object and two events. Setters
 * in derived classes raise OnPropertyChanged synchronously, while Update raises OnUpdated later on
 * a thread-pool thread.
 */
using GaldaTro.Orilla.Common.Models.EventArgs;
using System;
using System.Threading;
using System.Xml.Serialization;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    using Newtonsoft.Json;

    public class EntityBase
    {
        public EntityBase()
        {
            this.SyncRoot = new object();
        }

        [XmlIgnore]
        [JsonIgnore]
        public object SyncRoot { get; private set; }

        public event EventHandler<OnEntityPropertyChangedEventArgs> OnPropertyChanged;

        protected void TriggerOnPropertyChanged(string propertyName, object value)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a null dereference.
            var eventHandler = this.OnPropertyChanged;

            if (eventHandler != null)
            {
                try
                {
                    eventHandler(this, new OnEntityPropertyChangedEventArgs(propertyName, value));
                }
                catch
                {
                    // Ignored
                }
            }
        }

        public event EventHandler OnUpdated;

        public virtual void Update(EntityBase entity)
        {
            // The event is queued, so Update returns before handlers run; derived overrides copy
            // their fields first and call this last.
            ThreadPool.QueueUserWorkItem(new WaitCallback(state => {
                var eventHandler = this.OnUpdated;
                if (eventHandler != null)
                {
                    try
                    {
                        eventHandler(this, System.EventArgs.Empty);
                    }
                    catch
                    {
                        // Ignored
                    }
                }
            }));
        }
    }
}
