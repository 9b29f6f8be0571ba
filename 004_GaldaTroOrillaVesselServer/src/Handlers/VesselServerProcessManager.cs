/*
 * Starts and stops the vessel server's components in a fixed order. Startup starts the logger and
 * the tray agent host, subscribes error handlers on the POP3 and SMTP listeners, and then calls
 * StartAll for the mail services. StartAll and StopAll touch only the mail services, so the tray
 * agent stays reachable while they are down or while backup mode keeps them from starting.
 * Shutdown stops the mail services, then the tray agent, then the logger. Every component arrives
 * through Ninject property injection, so none of these methods may run before injection has filled
 * the properties.
 */
using System;
using GaldaTro.Orilla.Common.Models.Configuration;
using AsyncSocketHandlerLib.Logging;
using AsyncSocketHandlerLib.Listener;
using GaldaTro.Orilla.Vessel.Server.Imap.MailboxHelper;
using GaldaTro.Orilla.Vessel.Server.Imap.Helpers;
using System.ServiceModel;

using GaldaTro.Orilla.Common;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    /// <summary>
    /// Vessel 서버 프로세스 관리자.
    /// </summary>
    public class VesselServerProcessManager
    {
        /// <summary>
        /// 구성.
        /// </summary>
        [Ninject.Inject]
        public AutoLoadedOrillaVesselServerConfiguration Configuration { get; set; }
        
        /// <summary>
        /// 메일 프로세서.
        /// </summary>
        [Ninject.Inject]
        public MailProcessingHandler MailProcessingHandler { get; set; }

        /// <summary>
        /// IMAP 서버.
        /// </summary>
        [Ninject.Inject]
        public LumiImapServerWrapper ImapServer { get; set; }

        /// <summary>
        /// 발신 SMTP 서버.
        /// </summary>
        [Ninject.Inject, Ninject.Named("SmtpHost")]
        public ISocketHandlerListener SmtpHost { get; set; }

        /// <summary>
        /// POP3 서버.
        /// </summary>
        [Ninject.Inject, Ninject.Named("Pop3Host")]
        public ISocketHandlerListener Pop3Host { get; set; }

        /// <summary>
        /// 우편함 도우미.
        /// </summary>
        [Ninject.Inject]
        public IMailboxHelper MailboxHelper { get; set; }

        /// <summary>
        /// 파일 내보내기 서버핸들러.
        /// </summary>
        [Ninject.Inject, Ninject.Named("FileExportHandler")]
        public FileExportHandler FileExportHandler { get; set; }

        /// <summary>
        /// 파일 가져오기 서버핸들러.
        /// </summary>
        [Ninject.Inject, Ninject.Named("FileImportHandler")]
        public FileImportHandler FileImportHandler { get; set; }

        /// <summary>
        /// 트레이 에이전트 서비스 핸들러
        /// </summary>
        [Ninject.Inject, Ninject.Named("TrayAgentServiceHandler")]
        public TrayAgentServiceHandler TrayAgentServiceHandler { get; set; }

        /// <summary>
        /// 웹메일서버
        /// </summary>
        [Ninject.Inject, Ninject.Named("VesselWebMailServer")]
        public VesselWebMailServer VesselWebMailServer { get; set; }

        /// <summary>
        /// 서버로거
        /// </summary>
        [Ninject.Inject]
        public IServiceLogger Logger { get; set; }



        public void Startup()
        {
            // The logger is started first here and stopped last in Shutdown, so its lifetime spans
            // that of every other component.
            this.Logger.Start();

            // The tray agent host is started before StartAll and independently of it, so the tray
            // can still connect when StartAll returns early in backup mode.
            this.TrayAgentServiceHandler.Start();
         
            // Listener exceptions become Error messages in VesselServerStatus, which also raises
            // HighestNewTrayMessageLevel to Error for the tray. The handlers are attached once per
            // Startup call, not in StartAll.
            this.Pop3Host.OnException += (sender, e) =>
            {
                VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "Pop3Server", $"Unable to register the POP3 server on the configured port. Make sure no other process is listening on this port.", e.Exception.Message);
            };
            this.SmtpHost.OnException += (sender, e) =>
            {
                VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "SmtpServer", $"Unable to register the SMTP server on the configured port. Make sure no other process is listening on this port.", e.Exception.Message);
            };

            this.StartAll();
        }

        public void StartAll()
        {
            // When backup mode is set in the saved settings, none of the mail services start, and
            // only an Information message records why.
            if (Server.Settings.Default.BackupModeActive == true)
            {
                VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "General", $"Orilla Mail Services not starting because backup mode is active");
                return;
            }

            this.MailProcessingHandler.Start();
            this.SmtpHost.Start();
            this.Pop3Host.Start();
            this.FileExportHandler.Start();
            this.FileImportHandler.Start();
            // Wait blocks until the mailbox helper finishes initializing, so the IMAP server below
            // only starts afterwards. An initialization failure surfaces here as an
            // AggregateException, and the IMAP and web mail servers are then not started.
            this.MailboxHelper.Initialize().Wait();
            this.ImapServer.Start();
            this.VesselWebMailServer.Start();
        }

        /// <summary>
        /// Stops the services roughly in the reverse of StartAll's order and leaves the tray agent
        /// and logger running; it does not check backup mode.
        /// </summary>
        public void StopAll()
        {
            this.VesselWebMailServer.Stop();
            this.FileImportHandler.Stop();
            this.FileExportHandler.Stop();
            this.ImapServer.Stop();
            this.SmtpHost.Stop();
            this.Pop3Host.Stop();
            this.MailProcessingHandler.Stop();
        }

        public void Shutdown()
        {
            this.StopAll();
            this.TrayAgentServiceHandler.Stop();
            this.Logger.Stop();
        }
    }
}
