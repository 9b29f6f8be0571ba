/*
 * Holds the default and alternative API base addresses plus the relative endpoint names, and joins
 * a base and an endpoint into one request URL.
 */
using System;
using System.Windows.Threading;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Helpers
{
    /// <summary>
    /// Helper class to get info about the basic servers to connect to
    /// contains main API base and endpoint names
    /// </summary>
    public class OrillaConfigurationUrlHelper
    {
        public const string DefaultBaseUrl = "https://203.0.113.10:41337/mailapi/";

        public static readonly string[] BackupUrls = new string[]
        {
            "https://203.0.113.10:41337/mailapi/",
            "https://api.shipmail.example:41337/mailapi/",
            "https://203.0.113.10/mailapi/",
            "https://api.shipmail.example/mailapi/"
        };

        /// <summary>
        /// Endpoint names are relative paths that GetEndPointUrl appends to a base address.
        /// </summary>
        public const string ShoreSettingsEndpoint = "shore/settings";
        public const string ShoreVesselSettingsEndpoint = "shore/vessel_settings";
        public const string ShoreSessionEndpoint = "shore/session";
        public const string VesselSettingsEndpoint = "clientsettings";
        public const string NewMailEndpoint = "newmail";
        public const string StatisticsEndpoint = "statistics";
        public const string CertificateEndPoint = "certificate";
        public const string LimitsEndPoint = "limits";

        
        /// <summary>
        /// A blank base_url falls back to DefaultBaseUrl. A separating slash is added only when the
        /// base does not end with one and the endpoint does not start with one; for example a base
        /// ending in mailapi joined with newmail yields mailapi/newmail, while a base already
        /// ending in mailapi/ is used as it is.
        /// </summary>
        public static string GetEndPointUrl(string endpoint, string base_url)
        {
            string mailEndPointUrl = base_url;
            if (string.IsNullOrWhiteSpace(mailEndPointUrl))
            {
                mailEndPointUrl = DefaultBaseUrl;
            }

            if (endpoint.StartsWith("/") || mailEndPointUrl.EndsWith("/")) 
            { 
                return mailEndPointUrl + endpoint; 
            }
            return mailEndPointUrl + "/" + endpoint;
        }

    }

}
