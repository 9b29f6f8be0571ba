using System;

namespace GaldaTro.Orilla.Common.Models.Messages
{
    /// <summary>
    /// ClockSpeed and NumberOfCores are unsigned, so they are zero when the value is not known.
    /// </summary>
    public class CpuInfo
    {
        /// <summary>
        /// The name of the processor manufacturer.
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// The CPU name, if any.
        /// </summary>
		public string Name { get; set; }

        /// <summary>
        /// The CPU version, if any.
        /// </summary>
		public string Version { get; set; }

        /// <summary>
        /// The clock speed of the processor.
        /// </summary>
        public uint ClockSpeed { get; set; }

        /// <summary>
        /// The number of cores.
        /// </summary>
        public uint NumberOfCores { get; set; }
	}
}
