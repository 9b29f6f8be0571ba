/*
 * Gives handlers a shore tenant fixed at construction; a handler returns a vessel server
 * configuration through Result, which stays null if none sets it.
 */
using GaldaTro.Orilla.Common.Models.Configuration;
using System;

namespace GaldaTro.Orilla.Common.Models.EventArgs
{
    public class OnProvideVesselClientConfigurationEventArgs : System.EventArgs
    {
        public OrillaShoreServerConfigurationTenant LocationInfo { get; private set; }

        public OrillaVesselServerConfiguration Result{ get; set; }

        public OnProvideVesselClientConfigurationEventArgs(OrillaShoreServerConfigurationTenant locationInfo)
        {
            LocationInfo = locationInfo;
        }
    }
}
