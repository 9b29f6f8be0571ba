/*
 * Passes a vessel tenant to handlers and lets a handler return an X509 certificate through the
 * settable Result property.
 */
using GaldaTro.Orilla.Common.Models.Configuration;
using System;
using System.Security.Cryptography.X509Certificates;

namespace GaldaTro.Orilla.Common.Models.EventArgs
{
    public class DownloadCertificateAuthorityCertificateEventArgs : System.EventArgs
    {
        public OrillaVesselServerConfigurationTenant Tenant { get; internal set; }

        public X509Certificate2 Result { get; set; }
    }
}
