using Ninject;

namespace GaldaTro.Orilla.Vessel.Server.Console.IoC
{
    /// <summary>
    /// The service kernel
    /// </summary>
    /// <seealso cref="Ninject.StandardKernel" />
    public class ServiceKernel : StandardKernel
    {
        /// <summary>
        /// InjectNonPublic lets Ninject use non-public constructors and members, and
        /// AllowNullInjection lets null be injected where no value is bound.
        /// </summary>
        public ServiceKernel() : base(new NinjectSettings { InjectNonPublic = true, AllowNullInjection = true}, new ServiceModule()) {}
    }
}
