/*
 * Drives a terminal over a serial line with Hayes AT commands, where the data connection is a
 * dialled call. Activation turns echo off, sets the bearer service with AT+CBST and dials a fixed
 * number; only a CONNECT result counts as success and yields the loopback address. Deactivation
 * hangs up with ATH and falls back to the +++ escape sequence. DefaultPort is 0 and DefaultAddress
 * is empty, and the firmware and GPS queries throw NotSupportedException.
 */
using System;
using System.Net;
using System.Threading;


namespace GaldaTro.Terminals
{
    public class ThraneSerialTerminal : SatelliteTerminal
    {

        public ThraneSerialTerminal(ITelnet telnet, ILogger logger):
            base(telnet, logger)
        { 
        }

        public override int DefaultPort { get { return 0; } }

        public override string DefaultAddress { get { return ""; } }

        public override IPAddress ActivateConnection(string apn, int profileId, string username, string password)
        {
            LogLine("[Serial T3100S] Activating the data connection...");

            ExecuteTelnetCommand("ATE0V1", "OK|ERROR");
            var response = ExecuteTelnetCommand("AT+CBST=71,0,1", "OK|ERROR");

            // An ERROR reply here is only logged, and the number is dialled anyway.
            if (response.StartsWith(Environment.NewLine + "ERROR"))
            {
                LogLine("Received error response.");
            }
            
            response = ExecuteTelnetCommand("ATDT00881600005006", "OK|ERROR|CONNECT");

            if (response.StartsWith(Environment.NewLine + "ERROR"))
            {
                LogLine("Received error response.");
            }
            else if (response.StartsWith(Environment.NewLine + "CONNECT"))
            {
                LogLine("Received connect response");
                // No address is queried; the loopback address stands for success, the same value
                // that GetIPAddress returns.
                return new System.Net.IPAddress(new byte[] { 127, 0, 0, 1 });
            }

            return null;
        }

        public override bool DeactivateConnection(int profileId)
        {
            LogLine("[Serial T3100S] Deactivating the data connection...");
            if (ExecuteTelnetCommand("ATH", "OK|ERROR").Contains("OK"))
            {
                LogLine("Connetion deactivated");
                return true;
            }
            // ATH is tried twice before escaping, and a reply counts as success if it contains OK
            // anywhere.
            if (ExecuteTelnetCommand("ATH", "OK|ERROR").Contains("OK"))
            {
                LogLine("Connetion deactivated");
                return true;
            }

            // The one-second pauses on both sides of +++ provide the silent guard time a Hayes
            // modem needs to treat the sequence as an escape to command mode rather than as data.
            Thread.Sleep(1000);

            ExecuteTelnetCommand("+++", "");

            Thread.Sleep(1000);

            if (ExecuteTelnetCommand("ATH", "OK|ERROR").Contains("OK"))
            {
                LogLine("Connetion deactivated");
                return true;
            }

            return false;
        }

        public override string GetFirmwareVersion()
        {
            throw new NotSupportedException();
        }

        public override string GetGpsInformation()
        {
            throw new NotSupportedException();
        }

        public override IPAddress GetIPAddress()
        {
            return new System.Net.IPAddress(new byte[] { 127, 0, 0, 1 });
        }
    }
}
