using System.IO;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// Names and file paths of the vessel server's certificates. They lie below the vessel data
    /// root (<see cref="EnvironmentHelper.GetVesselRootDirectory"/>). The certificate authority
    /// (downloaded from the mail API) lies in that root; each server certificate lies in its tenant
    /// folder (tenant_#&lt;uid&gt;), where a new authority certificate sweeps the old .pfx files away
    /// so they are issued again.
    /// </summary>
    public static class CertificateHelper
    {
        /// <summary>The name of the certificate authority that issues the server certificates.</summary>
        public static string VesselServerCertificateAuthorityName
        {
            get { return "GaldaTro Orilla Vessel Server CA"; }
        }

        /// <summary>The path of the certificate authority's .pfx file.</summary>
        public static string VesselServerCertificateAuthorityCertificatePath
        {
            get { return Path.Combine(EnvironmentHelper.GetVesselRootDirectory(), "VesselServerCertificateAuthority.pfx"); }
        }

        /// <summary>Gets the path of a tenant's POP3 server certificate (.pfx).</summary>
        /// <param name="tenantUid">The tenant.</param>
        /// <returns>The file path.</returns>
        public static string GetPop3ServerCertificatePath(long tenantUid)
        {
            return GetServerCertificatePath(tenantUid, "Pop3Server");
        }

        /// <summary>Gets the path of a tenant's SMTP server certificate (.pfx).</summary>
        /// <param name="tenantUid">The tenant.</param>
        /// <returns>The file path.</returns>
        public static string GetSmtpServerCertificatePath(long tenantUid)
        {
            return GetServerCertificatePath(tenantUid, "SmtpServer");
        }

        private static string GetServerCertificatePath(long tenantUid, string serverName)
        {
            return Path.Combine(EnvironmentHelper.GetVesselRootDirectory(), $"tenant_#{tenantUid}", serverName + ".pfx");
        }
    }
}
