namespace GaldaTro.Orilla.Vessel.Server.Service
{
    using System.ComponentModel;

    partial class VesselServerService
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.ServiceName = "ORILLA_VESSEL_SERVER";
        }
    }
}
