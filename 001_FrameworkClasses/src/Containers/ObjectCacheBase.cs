using System;
using System.Collections.Concurrent;
using Ninject;

namespace FrameworkClasses.Containers
{
    /// <summary>
    /// The untyped part of the object pool: keeps released objects per type and hands them out
    /// again, creating new ones through the Ninject kernel when none is free.
    /// </summary>
    public class ObjectCache
    {
        private readonly IKernel _kernel;
        private readonly ConcurrentDictionary<Type, ConcurrentBag<CachedObjectBase>> _freeObjects = new ConcurrentDictionary<Type, ConcurrentBag<CachedObjectBase>>();

        /// <summary>Create a new pool that creates its objects through the given kernel.</summary>
        /// <param name="kernel">The kernel that creates new objects.</param>
        public ObjectCache(IKernel kernel)
        {
            this._kernel = kernel;
        }

        /// <summary>Takes a free object of the given type from the pool, or creates one.</summary>
        /// <param name="type">The type of the object, derived from <see cref="CachedObjectBase"/>.</param>
        /// <returns>The object, owned by the caller until it is released.</returns>
        protected object _Acquire(Type type)
        {
            CachedObjectBase item;
            if (!this._freeObjects.GetOrAdd(type, t => new ConcurrentBag<CachedObjectBase>()).TryTake(out item))
            {
                item = (CachedObjectBase)this._kernel.Get(type);
            }

            item.ObjectPool = this;
            return item;
        }

        /// <summary>Puts a released object back into the pool.</summary>
        /// <param name="item">The object to take back.</param>
        internal void _Release(CachedObjectBase item)
        {
            this._freeObjects.GetOrAdd(item.GetType(), t => new ConcurrentBag<CachedObjectBase>()).Add(item);
        }
    }
}
