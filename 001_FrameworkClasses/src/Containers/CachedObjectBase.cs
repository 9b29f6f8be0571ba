/*
 * Base for pooled objects: Release runs the FinalizeUse hook, then returns the instance to the
 * pool held in ObjectPool; ObjectCache<T>.Acquire calls InitializeUse.
 */
namespace FrameworkClasses.Containers
{
    public class CachedObjectBase
    {
        public void Release()
        {
            this.FinalizeUse();
            this.ObjectPool._Release(this);
        }

        internal ObjectCache ObjectPool
        {
            get;
            set;
        }

        protected internal virtual void InitializeUse()
        {
        }

        protected virtual void FinalizeUse()
        {
        }
    }
}
