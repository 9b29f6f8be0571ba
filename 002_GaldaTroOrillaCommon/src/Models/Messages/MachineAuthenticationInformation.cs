/*
 * Describes a machine by name, one local IP address, and arrays of host names and IPs.
 */
namespace GaldaTro.Orilla.Common.Models.Messages
{
    public class MachineAuthenticationInformation
    {
        public string MachineName { get; set; }

        public string LocalIpAddress { get; set; }

        public string[] HostNames { get; set; }

        public string[] IpAddresses { get; set; }
    }
}
