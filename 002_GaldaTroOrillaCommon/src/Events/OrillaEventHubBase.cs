/*
 * Abstract base that exposes one static, shared file-watch event property, which only derived
 * types can set.
 */
using FrameworkClasses.Events;

namespace GaldaTro.Orilla.Common.Events
{
    public abstract class OrillaEventHubBase
    {
        protected OrillaEventHubBase()
        {
        }

        public static WatchedFileUpdateEventHandlerProperty FileSystem { get; protected set; }
    }
}
