/*
 * Snapshot of a machine's CPUs, memory, drives, screens, identifiers, operating system, time zone,
 * language and runtime versions, stamped with TimeStamp.
 */
using Newtonsoft.Json;
using System;

namespace GaldaTro.Orilla.Common.Models.Messages
{
    public class SystemInformation
    {
        private string FormatDateTime(DateTime value)
        {
            return value.ToString("o");
        }

        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// The getter always rebuilds the text from TimeStamp in ISO 8601 round-trip "o" form. The
        /// setter discards its value, so a deserializer can write this property without changing
        /// anything.
        /// </summary>
        public string TimeStampFormatted { get => FormatDateTime(TimeStamp); set => _ = value; }

        public CpuInfo[] CpuInfos { get; set; }

        public MemoryInfo MemoryInfo { get; set; }

        public DriveInfo[] DriveInfos { get; set; }

        public ScreenInfo[] ScreenInfos { get; set; }

        public string MachineUuid { get; set; }

        public string MachineGuid { get; set; }

        public string MachineName { get; set; }

        public string HostName { get; set; }

        public string OperatingSystemCaption { get; set; }

        public string OperatingSystemVersion { get; set; }

        public string OperatingSystemCsdVersion { get; set; }

        public bool Is64BitOperationSystem { get; set; }

        public string TimeZoneName { get; set; }

        public TimeSpan TimeZoneOffset { get; set; }

        public string Language { get; set; }

        public string ClrVersion { get; set; }

        public string VesselServerVersion { get; set; }
    }
}
