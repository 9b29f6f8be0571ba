/*
 * Drives a satellite terminal through AT commands sent with the base class's ExecuteTelnetCommand,
 * always working on PDP context 7. ActivateConnection first reads the context list with
 * AT+CGDCONT?, and the reply decides the path: define context 7 and then activate it, only
 * activate it, or return the address it already has. After activating with AT+CGACT it queries the
 * list again, and the private GetIpAddress parser pulls the address from the context 7 line on
 * every path. Each reply is judged by the text that follows a leading line break.
 */
using System;
using System.Net;

namespace GaldaTro.Terminals
{
    public class SatlinkAddvalueOrIntellianSatelliteTerminal : SatelliteTerminal
    {
        public SatlinkAddvalueOrIntellianSatelliteTerminal(ITelnet telnet, ILogger logger)
            : base(telnet, logger)
        { }

        public override int DefaultPort { get { return 9998; } }

        public override string DefaultAddress { get { return "192.168.1.35"; } }

        /// <summary>
        /// Get the IP address (if provided)
        /// </summary>
        /// <param name="response">
        /// Response.
        /// </param>
        /// <returns>
        /// The IP Address.
        /// </returns>
        private IPAddress GetIpAddress(string response)
        {
            // Only the context 7 line is parsed and other contexts in the listing are ignored; if
            // there is no such line, the method returns null.
            int start = response.IndexOf("+CGDCONT: 7,");
            if (start < 0)
            {
                return null;
            }

            int end = response.IndexOf('\n', start);
            string line = end >= 0 ? response.Substring(start, end - start) : response.Substring(start);
            // Splitting on double quotes puts each quoted field at an odd index. For +CGDCONT:
            // 7,"IP","x","y",0,0 the parts are '+CGDCONT: 7,', 'IP', ',', 'x', ',', 'y', ',0,0',
            // so the fourth field y is parts[5].
            string[] parts = line.Split('"');

            // A line whose address field is blank and unquoted, such as 7,"IP","x", ,0,1, splits
            // into only five parts and gives null.
            if (parts.Length < 6)
            {
                return null;
            }

            IPAddress parsedAddress;

            // The success flag is ignored because TryParse sets the out value to null when the
            // text is not an address, so a failed parse also returns null.
            IPAddress.TryParse(parts[5], out parsedAddress);

            return parsedAddress;
        }

        public override IPAddress ActivateConnection(string apn, int profileId, string username, string password)
        {
            LogLine("[Satlink, Addvalue, Intellian] Activating the data connection...");

            string response = ExecuteTelnetCommand("AT+CGDCONT?", "OK|ERROR");
            IPAddress ipAddress;
            bool configure;

            if (response.StartsWith(Environment.NewLine + "ERROR"))
            {
                LogLine("Received error response.");
                return null;
            }
            else if (response.StartsWith(Environment.NewLine + "OK"))
            {
                // An OK with no +CGDCONT lines before it means the terminal has no contexts yet,
                // so context 7 must be defined first.
                configure = true;
                LogLine("A data connection is not configured yet.");
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(response, "\r?\n\\+CGDCONT: 7,\"IP\",\"[^\"]+\", ,0,1.+"))
            {
                // A space between the commas in place of a quoted address means context 7 exists
                // but has no address, so only the AT+CGACT step runs.
                configure = false;
                LogLine("A data connection is already configured, but still needs to be activated.");
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(response, "\r?\n\\+CGDCONT: 7,\"IP\",\"[^\"]+\",\"[^\"]+\".*"))
            {
                // A quoted fourth field counts as an address that is already assigned, so it is
                // returned without sending any further command.
                ipAddress = GetIpAddress(response);

                if (ipAddress == null)
                {
                    LogLine("Unable to obtain IP address from response.");
                    return null;
                }
                else
                {
                    LogLine("IP address: {0}", ipAddress);
                }

                LogLine("An active data connection is already present.");

                return ipAddress;
            }
            else if (response.Contains("+CGDCONT: ") && !response.Contains("+CGDCONT: 7,"))
            {
                configure = true;
                LogLine("A data connection is not configured yet.");
            }
            else
            {
                LogLine("Unknown response");
                return null;
            }

            // Reached only from the OK or no-context-7 branches (configure) or the blank-address
            // branch (already configured).
            if (configure)
            {
                LogLine("Configuring the data connection...");

                // Credentials are appended only when a user name is given. With a null or empty
                // user name the definition is sent without them, and the password is ignored.
                if (string.IsNullOrEmpty(username))
                {
                    response = ExecuteTelnetCommand(string.Format("AT+CGDCONT=7,\"IP\",\"{0}\",,0,1,", apn), "OK");
                }
                else
                {
                    response = ExecuteTelnetCommand(string.Format("AT+CGDCONT=7,\"IP\",\"{0}\",,0,1,\"{1}\",\"{2}\"", apn, username, password), "OK");
                }

                LogLine("The data connection was successfully configured.");
            }

            LogLine("Trying to activate the data connection...");

            response = ExecuteTelnetCommand("AT+CGACT=1,7", "OK|ERROR");

            if (response.StartsWith(Environment.NewLine + "ERROR"))
            {
                LogLine("Received error response.");
                return null;
            }
            else if (response.StartsWith(Environment.NewLine + "OK"))
            {
                LogLine("Activation was successful.");
            }
            else
            {
                LogLine("Unknown response.");
                return null;
            }

            // The address appears in the listing only after activation, so the listing is read
            // again and parsed by the same helper.
            response = ExecuteTelnetCommand("AT+CGDCONT?", "OK|ERROR");

            if (response.StartsWith(Environment.NewLine + "ERROR"))
            {
                LogLine("Received error response.");
                return null;
            }

            ipAddress = GetIpAddress(response);

            // Activation has already succeeded at this point, so a missing address is only logged,
            // and the method returns null after logging success.
            if (ipAddress == null)
            {
                LogLine("Unable to obtain IP address from response.");
            }
            else
            {
                LogLine("IP address: {0}", ipAddress);
            }

            LogLine("The data connection was successfully activated.");

            return ipAddress;
        }

        public override bool DeactivateConnection(int profileId)
        {
            LogLine("[Satlink, Addvalue, Intellian] Deactivating the data connection...");

            // This always targets context 7 and does not use profileId. It returns true only when
            // the reply starts with a line break followed by OK.
            var response = ExecuteTelnetCommand("AT+CGACT=0,7", "OK|ERROR");

            if (response.StartsWith(Environment.NewLine + "ERROR"))
            {
                LogLine("An error occurred while deactivating the data connection.");
                return false;
            }
            else if (response.StartsWith(Environment.NewLine + "OK"))
            {
                LogLine("The data connection was successfully deactivated.");
                return true;
            }
            else
            {
                LogLine("Unknown response.");
            }

            return false;
        }

        public override string GetFirmwareVersion()
        {
            LogLine("Retrieving satellite terminal firmware version.");

            // The reply is split into non-empty lines and the first one is kept, which leaves out
            // the final OK line.
            var response = ExecuteTelnetCommand("AT+CGMR", "OK").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)[0];

            LogLine("Firmware version: {0}", response);

            return response;
        }

        public override string GetGpsInformation()
        {
            LogLine("Retrieving GPS information.");

            var response = ExecuteTelnetCommand("AT_IGPS?", "OK").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)[0];

            LogLine("GPS information: {0}", response);

            return response;
        }

        public override IPAddress GetIPAddress()
        {
            IPAddress ipAddress = null;

            LogLine("Retrieving IP address.");

            var response = ExecuteTelnetCommand("AT+CGDCONT?", "OK|ERROR");

            if (response.StartsWith(Environment.NewLine + "ERROR"))
            {
                LogLine("Received error response.");
                return null;
            }

            ipAddress = GetIpAddress(response);

            if (ipAddress == null)
            {
                LogLine("Unable to obtain IP address from response.");
            }
            else
            {
                LogLine("IP address: {0}", ipAddress);
            }

            return ipAddress;
        }
    }
}
