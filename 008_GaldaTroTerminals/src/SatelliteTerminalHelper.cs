using System.Linq;

namespace GaldaTro.Terminals
{
    /// <summary>
    /// Picks the driver and the transport for a terminal model.
    /// </summary>
    public static class SatelliteTerminalHelper
    {
        /// <summary>
        /// Whether or not the terminal model is reached over a serial port.
        /// </summary>
        /// <param name="deviceModel">
        /// The terminal model.
        /// </param>
        /// <returns>
        /// True for a serial terminal, false for a TCP terminal.
        /// </returns>
        public static bool IsTerminalSerial(string deviceModel)
        {
            return deviceModel == "Lars Thrane LT-3100S";
        }

        /// <summary>
        /// Get the driver for a terminal model.
        /// </summary>
        /// <param name="deviceModel">
        /// The terminal model.
        /// </param>
        /// <param name="telnet">
        /// The session to the terminal.
        /// </param>
        /// <param name="logger">
        /// The logger, or null for no logging.
        /// </param>
        /// <returns>
        /// The driver, or null when the model is not supported.
        /// </returns>
        public static ISatelliteTerminal GetTerminalByDeviceModel(string deviceModel, ITelnet telnet, ILogger logger)
        {
            if (IsTerminalSerial(deviceModel))
            {
                return new ThraneSerialTerminal(telnet, logger);
            }

            if (DeviceModels.GetDeviceModels().Contains(deviceModel))
            {
                return new SatlinkAddvalueOrIntellianSatelliteTerminal(telnet, logger);
            }

            return null;
        }
    }
}
