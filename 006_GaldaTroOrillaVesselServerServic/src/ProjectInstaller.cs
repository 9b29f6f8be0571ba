/*
 * Installer components that the installer utility runs (RunInstaller), registering the service to
 * start automatically under LocalSystem. The constructor replaces the designer's fixed name with
 * the configured service name and appends that name, upper-cased, to the display name.
 */
namespace GaldaTro.Orilla.Vessel.Server.Service
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.Configuration.Install;
    using System.ServiceProcess;

    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private ServiceProcessInstaller _serviceProcessInstaller1;

        private ServiceInstaller _serviceInstaller1;

        public ProjectInstaller()
        {
            this.InitializeComponent();

            // This must come after InitializeComponent, which otherwise leaves the hard-coded name
            // in place.
            this._serviceInstaller1.ServiceName = SelfInstaller.GetServiceName();
            // E.g. "GaldaTro Orilla Mail Vessel Server (ORILLA_VESSEL_SERVER)".
            this._serviceInstaller1.DisplayName = $"{this._serviceInstaller1.DisplayName} ({this._serviceInstaller1.ServiceName.ToUpper()})";
        }

        private void InitializeComponent()
        {
            this._serviceProcessInstaller1 = new ServiceProcessInstaller();
            this._serviceInstaller1        = new ServiceInstaller();

            // 
            // serviceProcessInstaller1
            // 
            this._serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this._serviceProcessInstaller1.Password = null;
            this._serviceProcessInstaller1.Username = null;

            // 
            // serviceInstaller1
            // 
            this._serviceInstaller1.Description = "Manages incoming and outgoing messages between Shore Server and internal mail clients.";
            this._serviceInstaller1.DisplayName = "GaldaTro Orilla Mail Vessel Server";
            this._serviceInstaller1.ServiceName = "ORILLA_VESSEL_SERVER";
            this._serviceInstaller1.StartType   = ServiceStartMode.Automatic;

            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] { this._serviceProcessInstaller1, this._serviceInstaller1 });
        }
    }
}
