/*
 * Ninject kernel built with ServiceModule bindings, allowing injection into non-public members and
 * injection of nulls.
 */
namespace GaldaTro.Orilla.Vessel.Server.Service.IoC
{
    using Ninject;

    public class ServiceKernel : Ninject.StandardKernel
    {
        public ServiceKernel()
            : base(new NinjectSettings { InjectNonPublic = true, AllowNullInjection = true }, new ServiceModule())
        {
        }
    }
}
