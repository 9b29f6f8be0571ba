using Ninject;

namespace FrameworkClasses.Containers
{
    /// <summary>
    /// This is an object pool
    /// </summary>
    public class ObjectCache<T> : ObjectCache
        where T : CachedObjectBase
    {
        public ObjectCache(IKernel kernel)
            : base(kernel)
        {
        }

        public T Acquire()
        {
            T item = (T)this._Acquire(typeof(T));
            // Runs on every acquire, pairing with FinalizeUse in Release.
            item.InitializeUse();
            return item;
        }

        //Use the lamda syntax to auto-Release the object when you are done
        public void Acquire(ObjectCacheAcquireCallback<T> callback)
        {
            T item = this.Acquire();
            try
            {
                callback(item);
            }
            finally
            {
                // Runs even if the callback throws, so the item must not be kept after the
                // callback returns.
                item.Release();
            }
        }

        internal void Release(T item)
        {
            this._Release(item);
        }
    }
}
