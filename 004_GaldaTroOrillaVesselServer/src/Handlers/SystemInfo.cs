using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using GaldaTro.Orilla.Common.Models.Messages;
using CpuInfo = GaldaTro.Orilla.Common.Models.Messages.CpuInfo;
using DriveInfo = GaldaTro.Orilla.Common.Models.Messages.DriveInfo;
using MemoryInfo = GaldaTro.Orilla.Common.Models.Messages.MemoryInfo;
using SystemInformation = GaldaTro.Orilla.Common.Models.Messages.SystemInformation;

namespace GaldaTro.Orilla.Vessel.Server.Handlers;

/// <summary>
/// Gathers a snapshot of hardware, OS, display and host details; WMI and drive queries can block
/// for several seconds.
/// </summary>
internal static class SystemInfo
{
    public static SystemInformation GetSystemInformation()
    {
        SystemInformation result = new()
        {
            TimeStamp = DateTime.UtcNow,
            CpuInfos = GetCpuInfos().ToArray()
        };

        ComputerInfo x = new();
        result.MemoryInfo = new MemoryInfo
        {
            TotalPhysicalMemory = x.TotalPhysicalMemory,
            AvailablePhysicalMemory = x.AvailablePhysicalMemory,
            TotalVirtualMemory = x.TotalVirtualMemory,
            AvailableVirtualMemory = x.AvailableVirtualMemory
        };
        // Each drive may wait up to 5 seconds for readiness, so many slow drives add up.
        result.DriveInfos = System.IO.DriveInfo.GetDrives().Select(ConvertDriveInfo).ToArray();
        result.MachineUuid = GetMachineUuid();
        result.MachineGuid = GetMachineGuid();

        Tuple<string, string, string> operationSystemInfo = GetOperationSystemInfo();
        if (operationSystemInfo != null)
        {
            result.OperatingSystemCaption = operationSystemInfo.Item1;
            result.OperatingSystemVersion = operationSystemInfo.Item2;
            result.OperatingSystemCsdVersion = operationSystemInfo.Item3;
        }

        result.Is64BitOperationSystem = Environment.Is64BitOperatingSystem;
        // Screen.AllScreens needs Windows Forms; without an interactive desktop the list may be
        // empty.
        result.ScreenInfos = Screen.AllScreens.Select(ConvertScreenInfo).ToArray();
        result.MachineName = Environment.MachineName;
        result.HostName = Dns.GetHostName();
        result.ClrVersion = Environment.Version.ToString();
        result.TimeZoneName = TimeZone.CurrentTimeZone.StandardName;
        // The offset is taken for the current local time, so it includes daylight saving when in
        // effect.
        result.TimeZoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
        result.Language = CultureInfo.CurrentUICulture.Name;
        result.VesselServerVersion = GetVesselServerVersion();

        return result;
    }

    public static string GetVesselServerVersion()
    {
        return Application.ProductVersion;
    }

    private static string GetMachineGuid()
    {
        try
        {
            // ReSharper disable once StringLiteralTypo
            string result = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null);
            return result;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string GetMachineUuid()
    {
        using ManagementObjectSearcher searcher = new("Select * from Win32_BaseBoard");
        // Only the first baseboard is examined; if its UUID qualifier is missing or not a GUID,
        // the result is null rather than trying further boards.
        foreach (ManagementBaseObject queryObj in searcher.Get())
        {
            if (Guid.TryParse(queryObj.Qualifiers["UUID"].Value as string, out Guid uuid))
            {
                return uuid.ToString("D");
            }

            break;
        }
        return null;
    }

    /// <summary>
    /// Lazily enumerated; the searcher stays open until the caller finishes iterating, which
    /// ToArray does at once.
    /// </summary>
    private static IEnumerable<CpuInfo> GetCpuInfos()
    {
        using ManagementObjectSearcher searcher = new("select * from Win32_Processor");
        foreach (ManagementBaseObject obj in searcher.Get())
        {
            CpuInfo info = GetCpuInfo(obj);
            yield return info;
        }
    }

    private static CpuInfo GetCpuInfo(ManagementBaseObject obj)
    {
        // Throws if WMI returns null for any of these properties, failing the whole snapshot.
        CpuInfo info = new()
        {
            Manufacturer = obj["Manufacturer"].ToString(),
            Name = obj["Name"].ToString(),
            Version = obj["Version"].ToString(),
            ClockSpeed = (uint)obj["MaxClockSpeed"],
            NumberOfCores = (uint)obj["NumberOfCores"]
        };
        return info;
    }

    private static DriveInfo ConvertDriveInfo(System.IO.DriveInfo driveInfo)
    {
        DriveInfo result = new()
        {
            Name = driveInfo.Name,
            DriveType = driveInfo.DriveType.ToString(),
            RootDirectory = driveInfo.RootDirectory.ToString()
        };
        // Only fixed, network and RAM drives are polled for size; removable and optical drives
        // report name, type and root alone.
        if (driveInfo.DriveType == DriveType.Fixed || driveInfo.DriveType == DriveType.Network || driveInfo.DriveType == DriveType.Ram)
        {
            // Polls IsReady up to 5 times, one second apart; a drive still not ready keeps its
            // size fields at their defaults.
            for (int i = 0; i < 5; i++)
            {
                if (driveInfo.IsReady)
                {
                    result.VolumeLabel = driveInfo.VolumeLabel;
                    result.DriveFormat = driveInfo.DriveFormat;
                    result.AvailableFreeSpace = driveInfo.AvailableFreeSpace;
                    result.TotalFreeSpace = driveInfo.TotalFreeSpace;
                    result.TotalSize = driveInfo.TotalSize;
                    break;
                }
                Thread.Sleep(1000);
            }
        }
        return result;
    }

    private static ScreenInfo ConvertScreenInfo(Screen screen)
    {
        return new ScreenInfo
        {
            BitsPerPixel = screen.BitsPerPixel,
            Bounds = screen.Bounds.ToString(),
            WorkingArea = screen.WorkingArea.ToString(),
            Primary = screen.Primary
        };
    }

    private static Tuple<string, string, string> GetOperationSystemInfo()
    {
        using ManagementObjectSearcher searcher = new("select * from Win32_OperatingSystem");

        // Only the first operating-system instance is used; null signals that WMI returned none.
        foreach (ManagementBaseObject itemList in searcher.Get())
        {
            string caption = (string)itemList["Caption"];
            string version = (string)itemList["Version"];
            string csdVersion = (string)itemList["CsdVersion"];
            return new Tuple<string, string, string>(caption, version, csdVersion);
        }
        return null;
    }
}
