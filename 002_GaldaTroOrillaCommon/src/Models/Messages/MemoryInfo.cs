namespace GaldaTro.Orilla.Common.Models.Messages
{
    /// <summary>
    /// Memory figures are ulong values; no unit is fixed here.
    /// </summary>
    public class MemoryInfo
    {
        /// <summary>
        /// The physical RAM installed on the device.
        /// </summary>
        public ulong TotalPhysicalMemory { get; set; }

        /// <summary>
        /// The physical RAM available on the device.
        /// </summary>
        public ulong AvailablePhysicalMemory { get; set; }

        /// <summary>
        /// The total virtual memory installed on the device.
        /// </summary>
        public ulong TotalVirtualMemory { get; set; }

        /// <summary>
        /// The virtual memory available on the device.
        /// </summary>
        public ulong AvailableVirtualMemory { get; set; }
    }
}
