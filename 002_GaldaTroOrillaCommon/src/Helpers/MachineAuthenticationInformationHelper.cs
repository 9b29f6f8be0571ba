/*
 * Collects identifying details of the local machine (its DNS host name, machine name and IPv4
 * addresses) into a MachineAuthenticationInformation message, and parses such a message back from
 * JSON. Every lookup catches its own failures and falls back to empty values, so building the
 * message never throws because of name resolution.
 */
using GaldaTro.Orilla.Common.Models.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FrameworkClasses.Helpers;

namespace GaldaTro.Orilla.Common.Helpers
{
    class MachineAuthenticationInformationHelper
    {
        /// <summary>
        /// LocalIpAddress is always left empty; the addresses that were found go into IpAddresses
        /// instead.
        /// </summary>
        public static MachineAuthenticationInformation GetMachineAuthenticationInformation()
        {
            MachineAuthenticationInformation authInfo = new MachineAuthenticationInformation()
            {
                LocalIpAddress = "",
                HostNames = GetHostNames(),
                MachineName = GetMachineName(),
                IpAddresses = GetIpAddresses()
            };

            return authInfo;
        }

        /// <summary>
        /// Returns null instead of throwing when the JSON cannot be parsed, so callers must check
        /// the result.
        /// </summary>
        public static MachineAuthenticationInformation GetMachineAuthenticationInformationFromJson(string MachineAuthenticationInformationJson)
        {
            MachineAuthenticationInformation MachineAuthenticationInformation = null;
            try
            {
                MachineAuthenticationInformation = MachineAuthenticationInformationJson.FromJson<MachineAuthenticationInformation>();
            }
            catch (Exception)
            {
                MachineAuthenticationInformation = null;
            }
            return MachineAuthenticationInformation;
        }

        /// <summary>
        /// Returns an array of zero or one entries: the DNS host name, or nothing if the lookup
        /// fails or yields only whitespace.
        /// </summary>
        static string[] GetHostNames()
        {
            List<string> tmpNames = new List<string>();
            string value = "";
            
            try
            {
                value = Dns.GetHostName();
            }
            catch
            {
                value = "";
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                tmpNames.Add(value);
            }
            return tmpNames.ToArray();
        }

        static string GetMachineName()
        {
            string value = "";

            try
            {
                value = Environment.MachineName;
            }
            catch
            {
                value = "";
            }

            return value;
        }

        /// <summary>
        /// Resolves the machine's own host name and keeps only IPv4 (InterNetwork) addresses in
        /// text form; IPv6 entries are skipped, and a failed resolution gives an empty array.
        /// </summary>
        static string[] GetIpAddresses()
        {
            List<string> ipAdresses = new List<string>();

            try
            {
                foreach (IPAddress myIpAddress in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    try
                    {
                        if (myIpAddress.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ipAdresses.Add(myIpAddress.ToString());
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return ipAdresses.ToArray();
        }

    }
}
