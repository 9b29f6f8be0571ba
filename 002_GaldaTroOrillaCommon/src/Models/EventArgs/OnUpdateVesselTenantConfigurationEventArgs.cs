/*
 * Carries a vessel tenant and a Force flag to event handlers; the constructor fixes both and
 * nothing outside the class can change them.
 */
using GaldaTro.Orilla.Common.Models.Configuration;
using System;

namespace GaldaTro.Orilla.Common.Models.EventArgs
{
    public class OnUpdateVesselTenantConfigurationEventArgs : System.EventArgs
    {
        public bool Force { get; private set; }

        public OrillaVesselServerConfigurationTenant Tenant { get; private set; }

        public OnUpdateVesselTenantConfigurationEventArgs(OrillaVesselServerConfigurationTenant tenant, bool force)
        {
            Tenant = tenant;
            Force = force;
        }
    }
}
