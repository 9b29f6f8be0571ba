using Newtonsoft.Json;
using System;

namespace GaldaTro.Orilla.Common.Models.Messages
{
    /// <summary>
    /// Snapshot of the satellite terminal's state. It is compared by its JSON in
    /// OrillaShoreServerStatistics.Clear.
    /// </summary>
    public class TerminalInformation
    {
        private string FormatDateTime(DateTime value)
        {
            return value.ToString("o");
        }

        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Derived from TimeStamp; the setter discards its value so deserialization does not fail.
        /// </summary>
        public string TimeStampFormatted { get => FormatDateTime(TimeStamp); set => _ = value; }

        public string DeviceModel { get; set; }

        public string FirmwareVersion { get; set; }

        public string GpsInformation { get; set; }

        public string IpAddress { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the connection is activated.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [connection activated]; otherwise, <c>false</c>.
        /// </value>
        public bool ConnectionActivated { get; set; }
    }
}
