using System.Net;

namespace GaldaTro.Terminals
{
    /// <summary>
    /// Operations common to each terminal model. Implementations differ in transport and in which
    /// operations they support; some throw NotSupportedException.
    /// </summary>
    public interface ISatelliteTerminal
    {
        /// <summary>
        /// The default TCP port to connect to.
        /// </summary>
        int DefaultPort { get; }

        /// <summary>
        /// The default address to connect to.
        /// </summary>
        string DefaultAddress { get; }

        /// <summary>
        /// Activate the data connection.
        /// </summary>
        /// <param name="apn">
        /// The access point name to use.
        /// </param>
        /// <param name="profileId">
        /// The profile ID to use.
        /// </param>
        /// <param name="username">
        /// The user name to use.
        /// </param>
        /// <param name="password">
        /// The password to use.
        /// </param>
        /// <returns>
        /// The IP address.
        /// </returns>
        IPAddress ActivateConnection(string apn, int profileId, string username, string password);

        /// <summary>
        /// Deactivate the data connection.
        /// </summary>
        /// <param name="profileId">
        /// The profile ID to use.
        /// </param>
        /// <returns>
        /// A value indicating wheter or not the data connection was successfully deactivated.
        /// </returns>
        bool DeactivateConnection(int profileId);

        /// <summary>
        /// Get the firmware version.
        /// </summary>
        /// <returns>
        /// The firmware version.
        /// </returns>
        string GetFirmwareVersion();

        /// <summary>
        /// Get the GPS information.
        /// </summary>
        /// <returns>
        /// The GPS information.
        /// </returns>
        string GetGpsInformation();

        /// <summary>
        /// Get the IP address.
        /// </summary>
        /// <returns>
        /// The IP address.
        /// </returns>
        IPAddress GetIPAddress();
    }
}
