/*
 * Hosts the tray agent service on a local named pipe between Start and Stop. Start creates one
 * TrayAgentService object from the injected configuration, logger and process manager and opens a
 * ServiceHost around it; Stop closes that host. A private Started flag turns repeated Start or
 * Stop calls into no-ops. All progress is written through the injected logger with a class prefix.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using AsyncSocketHandlerLib.Logging;
using System.ServiceModel;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    /// <summary>
    /// TrayAgent 서비스 핸들러.
    /// </summary>
    public class TrayAgentServiceHandler
    {
        /// <summary>
        /// 서비스 호스트.
        /// </summary>
        private ServiceHost _serviceHost;

        /// <summary>
        /// 서버가 실행중인지 여부.
        /// </summary>
        private bool Started { get; set; }

        /// <summary>
        /// 서비스 로거.
        /// </summary>
        private IServiceLogger Logger { get; set; }

        /// <summary>
        /// 자동 설정.
        /// </summary>
        private AutoLoadedOrillaVesselServerConfiguration Configuration { get; set; }

        /// <summary>
        /// Vessel 서버 프로세스 관리자.
        /// </summary>
        private VesselServerProcessManager VesselServerProcessManager { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="configuration">설정</param>
        /// <param name="logger">로거</param>
        /// <param name="vesselServerProcessManager">Vessel 서버 프로세스 관리자</param>
        [Ninject.Inject]
        public TrayAgentServiceHandler(
            AutoLoadedOrillaVesselServerConfiguration configuration,
            IServiceLogger logger, 
            VesselServerProcessManager vesselServerProcessManager)
        {
            this.Configuration = configuration;
            this.Logger = logger;
            this.VesselServerProcessManager = vesselServerProcessManager;
        }

        /// <summary>
        /// 디버깅 로그를 남긴다.
        /// </summary>
        /// <param name="format">포맷</param>
        /// <param name="args">파라메터</param>
        [Conditional("DEBUG")]
        private void DebugLog(string format, params object[] args)
        {
            // Because of the Conditional attribute, calls to DebugLog are removed at compile time
            // unless DEBUG is defined, and their arguments are not evaluated.
            this.Log(format, args);
        }

        /// <summary>
        /// 로그를 남긴다.
        /// </summary>
        /// <param name="format">포맷</param>
        /// <param name="args">파라메터</param>
        private void Log(string format, params object[] args)
        {
            // The message is formatted first and then wrapped, so Log("Port {0}", 25) is logged as
            // "TrayAgentServiceHandler | Port 25". A format without arguments still passes through
            // string.Format, so literal braces must be doubled.
            Logger.LogThreadInfoMessage(string.Format("TrayAgentServiceHandler | {0}", string.Format(format, args)));
        }


        #region 시작/중지 =================================================================================

        /// <summary>
        /// TrayAgent 서비스를 시작한다.
        /// </summary>
        public void Start()
        {
            if (this.Started)
                return;

            // The flag is set before the host is opened; if StartServiceHost throws, the flag
            // stays true.
            this.Started = true;

            this.Log("Starting TrayAgentServiceHandler...");

            this.StartServiceHost();

            this.Log("Started TrayAgentServiceHandler.");
        }

        /// <summary>
        /// TrayAgent 서비스를 중지한다.
        /// </summary>
        public void Stop()
        {
            if (!this.Started)
                return;

            this.Log("Stopping TrayAgentServiceHandler...");

            this.StopServiceHost();
            
            // The flag is cleared only after StopServiceHost returns, so a later Start creates a
            // fresh host.
            this.Started = false;

            this.Log("Stopped TrayAgentServiceHandler.");
        }

        /// <summary>
        /// 서비스 호스트를 시작한다.
        /// </summary>
        private void StartServiceHost()
        {
            this.Log("Starting service host.");

            // Passing an object rather than a type to ServiceHost makes every call, from every
            // connected client, run on this one service instance.
            var service = new TrayAgentService(this.Configuration, this.Logger, this.VesselServerProcessManager);

            this._serviceHost = new ServiceHost(service, new Uri("net.pipe://localhost/OrillaVesselServer"));
            this._serviceHost.AddServiceEndpoint(typeof(ITrayAgentService), new NetNamedPipeBinding(), "TrayAgentService");
            this._serviceHost.Open();

            foreach (var ep in this._serviceHost.Description.Endpoints)
            {
            }

            this.Log("Started service host.");
        }

        /// <summary>
        /// 서비스 호스트를 중지한다.
        /// </summary>
        private void StopServiceHost()
        {
            if (this._serviceHost != null)
            {
                this.Log("Stopping service host.");
                // If the host is already faulted, Close throws
                // CommunicationObjectFaultedException, which is swallowed. The field then keeps
                // the old host until the next StartServiceHost overwrites it.
                try
                {
                    // Close waits up to one second for open calls to finish, and the field is set
                    // to null only when Close succeeds.
                    this._serviceHost.Close(TimeSpan.FromSeconds(1));
                    this._serviceHost = null;
                }
                catch (CommunicationObjectFaultedException)
                {
                }

                this.Log("Stopped service host.");
            }
        }

        #endregion /////////////////////////////////////////////////////////////////////////////////////
    }
}
