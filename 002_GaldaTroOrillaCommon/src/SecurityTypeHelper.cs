/*
 * Maps a numeric security type to its display name for the None, Starttls and SslTls values,
 * returning Unknown for any other number.
 */
using GaldaTro.Orilla.Common.Enums;

namespace GaldaTro.Orilla.Common
{
    public static class SecurityTypeHelper
    {
        public static string GetSecurityTypeString(uint securityType)
        {
            switch (securityType)
            {
                case (uint)SecurityType.None:
                    return "None";

                case (uint)SecurityType.Starttls:
                    return "STARTTLS";

                case (uint)SecurityType.SslTls:
                    return "SSL/TLS";

                default:
                    return "Unknown";
            }
        }
    }
}
