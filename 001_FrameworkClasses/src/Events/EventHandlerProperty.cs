/*
 * Raises an event through protected TriggerEvent overloads, on the calling thread or queued to the
 * thread pool, with args passed ready-made or built by reflection from constructor arguments.
 * Exceptions from building args or from a handler are swallowed, and handlers after a throwing one
 * are not called.
 */
using System;
using System.Threading;

namespace FrameworkClasses.Events
{
    public class EventHandlerProperty<T> where T : EventArgs
    {
        public event EventHandler<T> OnTriggered;

        protected virtual void TriggerEvent(object sender, params object[] eventArgConstructorArguments)
        {
            try
            {
                // Reading the event into a local once means an unsubscribe on another thread after
                // the null check cannot leave a null delegate to invoke.
                EventHandler<T> eventListener = OnTriggered;
                if (eventListener != null)
                {
                    // Args are built only when there are subscribers; Activator picks T's
                    // constructor matching the argument types, and if none matches it throws and
                    // nothing is raised.
                    T e = (T)Activator.CreateInstance(typeof(T), eventArgConstructorArguments);
                    eventListener(sender, e);
                }
            }
            catch { }
        }

        protected virtual void TriggerEvent(object sender, T args)
        {
            try
            {
                EventHandler<T> eventListener = OnTriggered;
                if (eventListener != null)
                {
                    eventListener(sender, args);
                }
            }
            catch { }
        }

        protected virtual void TriggerEvent(bool async, object sender, params object[] eventArgConstructorArguments)
        {
            if (async)
            {
                TriggerAsyncEvent(sender, eventArgConstructorArguments);
                return;
            }
            TriggerEvent(sender, eventArgConstructorArguments);
        }

        protected virtual void TriggerEvent(bool async, object sender, T args)
        {
            if (async)
            {
                TriggerAsyncEvent(sender, args);
                return;
            }
            TriggerEvent(sender, args);
        }

        protected virtual void TriggerAsyncEvent(object sender, params object[] eventArgConstructorArguments)
        {
            // Returns at once; handlers later run on a pool thread, with no guaranteed order
            // between queued events.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                TriggerEvent(sender, eventArgConstructorArguments);
            });
        }

        protected virtual void TriggerAsyncEvent(object sender, T args)
        {
            ThreadPool.QueueUserWorkItem((state) =>
            {
                TriggerEvent(sender, args);
            });
        }
    }
}
