/*
 * Sets up the Ninject bindings for the vessel server, covering the SMTP and POP3 listeners, their
 * handler and listener pools, the outbound Orilla client, the IMAP helpers, the file and tray
 * handlers, the configurations and the logger. The listener, pool and configuration bindings for
 * SMTP and POP3 are tagged with a name, and their conditional bindings only match while a binding
 * with that name is being resolved somewhere up the chain. As a result, a listener named
 * "SmtpHost" receives the SMTP pool, the SMTP listener pool and the SMTP configuration. Most
 * services are singletons, while socket handlers and buffers are transient.
 */
using AsyncSocketHandlerLib.Configuration;
using AsyncSocketHandlerLib.Containers;
using AsyncSocketHandlerLib.Handlers;
using AsyncSocketHandlerLib.Listener;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Buffers;
using FrameworkClasses.Configuration;
using FrameworkClasses.MemoryManagement;
using Ninject.Modules;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Vessel.Server.Configuration;
using GaldaTro.Orilla.Vessel.Server.Handlers;
using GaldaTro.Orilla.Vessel.Server.Imap;
using GaldaTro.Orilla.Vessel.Server.Imap.Helpers;
using GaldaTro.Orilla.Vessel.Server.Imap.MailboxHelper;
using System.Configuration;
using System.IO;

namespace GaldaTro.Orilla.Vessel.Server.Service.IoC
{
    public class ServiceModule : NinjectModule
    {
        public override void Load()
        {
            // There is one memory manager for the whole process, and all pools and handlers that
            // request it share that instance.
            Bind<IServiceMemoryManager>().To<ServiceMemoryManager>().InSingletonScope();
            // This binding has no scope, so every request creates a new buffer.
            Bind<DynamicBuffer>().ToSelf();

            // Singleton instances for all listeners, according to all major handlers.
            Bind<ISocketHandlerListener>().To<SocketHandlerListener<SmtpServerSocketHandler>>().InSingletonScope().Named("SmtpHost").WithConstructorArgument("serviceName", "SmtpHost");
            // Each listener gets its own name, and the pool, listener pool and configuration
            // bindings below are matched against that name through WhenAnyAncestorNamed.
            Bind<ISocketHandlerListener>().To<SocketHandlerListener<Pop3ServerSocketHandler>>().InSingletonScope().Named("Pop3Host").WithConstructorArgument("serviceName", "Pop3Host");

            // Singleton instances for all pools, according to all major handlers.
            Bind<IAsyncSocketHandlerPool>().To<AsyncSocketHandlerPool<SmtpServerSocketHandler>>().WhenAnyAncestorNamed("SmtpHost").InSingletonScope().Named("SmtpHost").WithConstructorArgument("serviceName", "SmtpHost");
            // This pool binding applies only while something up the resolution chain was resolved
            // under the name "Pop3Host". A pool resolved for the POP3 listener therefore never
            // picks up the SMTP binding.
            Bind<IAsyncSocketHandlerPool>().To<AsyncSocketHandlerPool<Pop3ServerSocketHandler>>().WhenAnyAncestorNamed("Pop3Host").InSingletonScope().Named("Pop3Host").WithConstructorArgument("serviceName", "Pop3Host");
            Bind<IAsyncSocketHandlerPool>().To<AsyncSocketHandlerPool<OrillaVesselClientSocketHandler>>().InSingletonScope().Named("OrillaClient").WithConstructorArgument("serviceName", "OrillaClient");


            // Singleton instances for the socket listener pools, according to all major handlers.
            Bind<IAsyncSocketListenerPool>().To<AsyncSocketListenerPool>().WhenAnyAncestorNamed("SmtpHost").InSingletonScope().Named("SmtpHost").WithConstructorArgument("serviceName", "SmtpHost");
            // The POP3 listener pool is tied to the POP3 listener in the same way as the pool
            // bindings above.
            Bind<IAsyncSocketListenerPool>().To<AsyncSocketListenerPool>().WhenAnyAncestorNamed("Pop3Host").InSingletonScope().Named("Pop3Host").WithConstructorArgument("serviceName", "Pop3Host");


            // This binding is transient, so each resolution builds a separate HTTP handler.
            Bind<HttpRequestSocketHandler>().ToSelf();
            




            // Client to be used sending things to bound vessels.
            Bind<OrillaClientSocketHandler>().To<OrillaVesselClientSocketHandler>().WithConstructorArgument("serviceName", "OrillaClient");

            // Handlers are transient, so a pool that resolves several handlers gets a separate
            // instance each time. The serviceName value matches the name of the listener they
            // belong to.
            Bind<SmtpServerSocketHandler>().ToSelf().WithConstructorArgument("serviceName", "SmtpHost");
            Bind<Pop3ServerSocketHandler>().ToSelf().WithConstructorArgument("serviceName", "Pop3Host");

            // One mail processor is shared by every SMTP and POP3 handler that depends on it.
            Bind<MailProcessingHandler>().ToSelf().InSingletonScope();

            
            // Binding a type to itself by name behaves like ToSelf with a name, and each of these
            // four types has a single shared instance.
            Bind<FileExportHandler>().To<FileExportHandler>().InSingletonScope().Named("FileExportHandler");
            Bind<FileImportHandler>().To<FileImportHandler>().InSingletonScope().Named("FileImportHandler");
            Bind<TrayAgentServiceHandler>().To<TrayAgentServiceHandler>().InSingletonScope().Named("TrayAgentServiceHandler");
            Bind<VesselWebMailServer>().To<VesselWebMailServer>().InSingletonScope().Named("VesselWebMailServer");

            // The IMAP wrapper and the helpers below are singletons, so the mailbox database and
            // the event hub are shared across every IMAP user.
            Bind<LumiImapServerWrapper>().ToSelf().InSingletonScope();

            // The database path is worked out once, when the module loads, and is handed to the
            // singleton mailbox helper through the filePath argument.
            var mailInfoDBPath = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselRootFolder(), "MailInfo.sqlite");
            Bind<IMailboxHelper>().To<SqliteMailboxHelper>().InSingletonScope().WithConstructorArgument("filePath", mailInfoDBPath);
            Bind<ImapUserHelper>().ToSelf().InSingletonScope();
            Bind<ImapHelper>().ToSelf().InSingletonScope();


            // A single IMAP logger instance is shared across the IMAP components.
            Bind<ImapLogger>().ToSelf().InSingletonScope();

            Bind<ImapEventHub>().ToSelf().InSingletonScope();

            // These default configurations are singletons, so every consumer reads the same
            // settings object.
            Bind<IMemoryManagerConfiguration>().To<DefaultMemoryConfiguration>().InSingletonScope();
            Bind<IServiceThreadConfiguration>().To<DefaultServiceThreadConfiguration>().InSingletonScope();
            Bind<IHttpSocketHandlerConfiguration>().To<DefaultHttpSocketHandlerConfiguration>().InSingletonScope();


            // Singleton service configuration used for an ever-present object configuration.
            Bind<AutoLoadedOrillaVesselServerConfiguration>().ToSelf().InSingletonScope();

            // Concrete class bound transient.
            Bind<OrillaVesselServerConfigurationTenant>().ToSelf();

            // This binding has no scope of its own, so each resolution through
            // ILoggingConfiguration creates a new instance, separate from the singleton bound to
            // the class itself.
            Bind<ILoggingConfiguration>().To<AutoLoadedOrillaVesselServerConfiguration>();

            // Per listener instance schemed socket listener configurations.
            Bind<ISocketListenerConfiguration>().To<DefaultSmtpHostSocketListenerConfiguration>().WhenAnyAncestorNamed("SmtpHost").InSingletonScope();
            // Only a listener resolved as "Pop3Host" receives the POP3 listener settings.
            Bind<ISocketListenerConfiguration>().To<DefaultPop3HostSocketListenerConfiguration>().WhenAnyAncestorNamed("Pop3Host").InSingletonScope();
            Bind<ISocketHandlerPoolConfiguration>().To<DefaultOrillaClientPoolConfiguration>().WhenAnyAncestorNamed("OrillaClient").InSingletonScope();

            Bind<ISocketHandlerPoolConfiguration>().To<DefaultSmtpHostSocketListenerConfiguration>().WhenAnyAncestorNamed("SmtpHost").InSingletonScope();
            Bind<ISocketHandlerPoolConfiguration>().To<DefaultPop3HostSocketListenerConfiguration>().WhenAnyAncestorNamed("Pop3Host").InSingletonScope();

            

            // The logger's size argument is computed when the module loads. MaxLogFileSize is read
            // as megabytes, so a setting of "5" gives 5 × 1048576 = 5242880 bytes, and a missing
            // or non-numeric setting makes int.Parse throw during Load.
            Bind<VesselServerProcessManager>().ToSelf().InSingletonScope();
            // Singleton instance for the servers logger.
            Bind<IServiceLogger>().To<ApplicationLogger>()
                .InSingletonScope()
                .WithConstructorArgument("maxLogFileSize", 1048576 * int.Parse(ConfigurationManager.AppSettings["MaxLogFileSize"]))
                .WithConstructorArgument("logLevel", ServiceLogLevel.Error |
                                                      ServiceLogLevel.Warning |
                                                      ServiceLogLevel.Services);

        }
    }
}
