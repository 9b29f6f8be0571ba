/*
 * Registers every dependency that ServiceKernel resolves when the server starts, so that one
 * kernel can build separate SMTP and POP3 listener stacks from shared generic types. Each listener
 * binding carries a name, and the pool, listener-pool and configuration bindings that carry a
 * WhenAnyAncestorNamed condition only match while that named listener is being built. Most
 * components are singletons within the kernel, so a single memory manager, logger, mailbox helper
 * and IMAP helper set are shared by all services. The log size and the SQLite path are worked out
 * once, when Load runs.
 */
using System.Configuration;
using System.IO;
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

namespace GaldaTro.Orilla.Vessel.Server.Console.IoC
{
    /// <summary>
    /// The service module for injecting dependencies
    /// </summary>
    /// <seealso cref="Ninject.Modules.NinjectModule" />
    public class ServiceModule : NinjectModule
    {
        public override void Load()
        {
            // One memory manager per kernel, shared by all pools and handlers that ask for it.
            Bind<IServiceMemoryManager>().To<ServiceMemoryManager>().InSingletonScope();
            // No scope is given, so each request for a buffer gets a new DynamicBuffer.
            Bind<DynamicBuffer>().ToSelf();
            // Two unconditional ISocketHandlerListener bindings exist, so a caller has to request
            // a listener by name ("SmtpHost" or "Pop3Host"). An unnamed request matches both
            // bindings and Ninject rejects it as ambiguous.
            Bind<ISocketHandlerListener>().To<SocketHandlerListener<SmtpServerSocketHandler>>().InSingletonScope().Named("SmtpHost").WithConstructorArgument("serviceName", "SmtpHost");
            Bind<ISocketHandlerListener>().To<SocketHandlerListener<Pop3ServerSocketHandler>>().InSingletonScope().Named("Pop3Host").WithConstructorArgument("serviceName", "Pop3Host");
            // Matches only while something bound under the name "SmtpHost" is being resolved, such
            // as the SMTP listener above. That way the SMTP listener gets an SMTP handler pool and
            // the POP3 listener gets a POP3 pool.
            Bind<IAsyncSocketHandlerPool>().To<AsyncSocketHandlerPool<SmtpServerSocketHandler>>().WhenAnyAncestorNamed("SmtpHost").InSingletonScope().Named("SmtpHost").WithConstructorArgument("serviceName", "SmtpHost");
            Bind<IAsyncSocketHandlerPool>().To<AsyncSocketHandlerPool<Pop3ServerSocketHandler>>().WhenAnyAncestorNamed("Pop3Host").InSingletonScope().Named("Pop3Host").WithConstructorArgument("serviceName", "Pop3Host");
            // Has no ancestor condition and is picked by its name. The "OrillaClient" name is what
            // lets the conditional pool configuration further down match when this pool is built.
            Bind<IAsyncSocketHandlerPool>().To<AsyncSocketHandlerPool<OrillaVesselClientSocketHandler>>().InSingletonScope().Named("OrillaClient").WithConstructorArgument("serviceName", "OrillaClient");
            Bind<IAsyncSocketListenerPool>().To<AsyncSocketListenerPool>().WhenAnyAncestorNamed("SmtpHost").InSingletonScope().Named("SmtpHost").WithConstructorArgument("serviceName", "SmtpHost");
            Bind<IAsyncSocketListenerPool>().To<AsyncSocketListenerPool>().WhenAnyAncestorNamed("Pop3Host").InSingletonScope().Named("Pop3Host").WithConstructorArgument("serviceName", "Pop3Host");
            Bind<HttpRequestSocketHandler>().ToSelf();
            // Anyone asking for the base OrillaClientSocketHandler receives the vessel-specific
            // subclass, built with the "OrillaClient" service name.
            Bind<OrillaClientSocketHandler>().To<OrillaVesselClientSocketHandler>().WithConstructorArgument("serviceName", "OrillaClient");
            Bind<SmtpServerSocketHandler>().ToSelf().WithConstructorArgument("serviceName", "SmtpHost");
            Bind<Pop3ServerSocketHandler>().ToSelf().WithConstructorArgument("serviceName", "Pop3Host");
            Bind<MailProcessingHandler>().ToSelf().InSingletonScope();
            Bind<FileExportHandler>().To<FileExportHandler>().InSingletonScope().Named(nameof(FileExportHandler));
            Bind<FileImportHandler>().To<FileImportHandler>().InSingletonScope().Named(nameof(FileImportHandler));
            Bind<TrayAgentServiceHandler>().To<TrayAgentServiceHandler>().InSingletonScope().Named(nameof(TrayAgentServiceHandler));
            Bind<VesselWebMailServer>().To<VesselWebMailServer>().InSingletonScope().Named(nameof(VesselWebMailServer));
            Bind<LumiImapServerWrapper>().ToSelf().InSingletonScope();

            // The path is resolved once, during Load, from the Orilla vessel root folder. Every
            // later mailbox helper instance uses that fixed path.
            var fileName = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselRootFolder(), "MailInfo.sqlite");
            Bind<IMailboxHelper>().To<SqliteMailboxHelper>().InSingletonScope().WithConstructorArgument("filePath", fileName);
            Bind<ImapUserHelper>().ToSelf().InSingletonScope();
            Bind<ImapHelper>().ToSelf().InSingletonScope();
            Bind<ImapLogger>().ToSelf().InSingletonScope();
            Bind<ImapEventHub>().ToSelf().InSingletonScope();
            Bind<IMemoryManagerConfiguration>().To<DefaultMemoryConfiguration>().InSingletonScope();
            Bind<IServiceThreadConfiguration>().To<DefaultServiceThreadConfiguration>().InSingletonScope();
            Bind<IHttpSocketHandlerConfiguration>().To<DefaultHttpSocketHandlerConfiguration>().InSingletonScope();
            Bind<AutoLoadedOrillaVesselServerConfiguration>().ToSelf().InSingletonScope();
            Bind<OrillaVesselServerConfigurationTenant>().ToSelf();
            Bind<ILoggingConfiguration>().To<AutoLoadedOrillaVesselServerConfiguration>();
            // The SMTP default configuration class backs both ISocketListenerConfiguration and
            // ISocketHandlerPoolConfiguration for the SMTP stack, and the POP3 class does the same
            // for the POP3 stack.
            Bind<ISocketListenerConfiguration>().To<DefaultSmtpHostSocketListenerConfiguration>().WhenAnyAncestorNamed("SmtpHost").InSingletonScope();
            Bind<ISocketListenerConfiguration>().To<DefaultPop3HostSocketListenerConfiguration>().WhenAnyAncestorNamed("Pop3Host").InSingletonScope();
            Bind<ISocketHandlerPoolConfiguration>().To<DefaultOrillaClientPoolConfiguration>().WhenAnyAncestorNamed("OrillaClient").InSingletonScope();
            Bind<ISocketHandlerPoolConfiguration>().To<DefaultSmtpHostSocketListenerConfiguration>().WhenAnyAncestorNamed("SmtpHost").InSingletonScope();
            Bind<ISocketHandlerPoolConfiguration>().To<DefaultPop3HostSocketListenerConfiguration>().WhenAnyAncestorNamed("Pop3Host").InSingletonScope();
            Bind<VesselServerProcessManager>().ToSelf().InSingletonScope();

            // maxLogFileSize is the MaxLogFileSize app setting in megabytes, converted to bytes.
            // For example, "5" becomes 5 × 1048576 = 5242880. The value is parsed while Load runs,
            // so a missing setting throws during kernel construction. The product must fit an int,
            // so the setting has to stay below 2048.
            Bind<IServiceLogger>()
                .To<ApplicationLogger>()
                .InSingletonScope()
                .WithConstructorArgument("maxLogFileSize", 1048576 * int.Parse(ConfigurationManager.AppSettings["MaxLogFileSize"]))
                .WithConstructorArgument("logLevel", ServiceLogLevel.Exception | ServiceLogLevel.ProgramFlowInfo | ServiceLogLevel.Sockets);
        }
    }
}
