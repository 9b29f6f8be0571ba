/*
 * Reference-counts requests for a satellite data link and switches the terminal's connection on
 * and off around them. RequestDataConnection works under one lock and takes one of three paths: it
 * assumes a link when no terminal profile is set, detects an existing link by pinging the shore
 * and API hosts, or activates the link through the configured terminal over telnet or a serial
 * port. It then counts the request. UnrequestDataConnection lowers the count; when the count
 * reaches zero for a link this helper activated, a background task waits ten seconds and
 * deactivates it unless a new request has arrived. Each activation or periodic terminal query
 * posts a TerminalInformation message to the outbound queue.
 */
using AsyncSocketHandlerLib.Logging;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.Messages;
using GaldaTro.Terminals;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    internal static class DataConnectionHelper
    {
        /// <summary>
        /// Taken by RequestDataConnection, UnrequestDataConnection and the delayed deactivation
        /// task, so their checks and changes to the fields below do not interleave.
        /// </summary>
        private static readonly object _SyncRoot = new object();
        /// <summary>
        /// Number of requests not yet released; every RequestDataConnection call adds one, whether
        /// or not it obtained a link, and each UnrequestDataConnection call subtracts one.
        /// </summary>
        private static int _activeDataConnectionRequests = 0;
        /// <summary>
        /// Whether the last request found or made a link; it is cleared when the count returns to
        /// zero without a profile or when the link is deactivated.
        /// </summary>
        private static bool _connectionAvailable = false;
        /// <summary>
        /// Profile that activated the link. While it is non-null, later requests skip all checks,
        /// and the zero-count release must deactivate the link through it.
        /// </summary>
        private static OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile _activeTerminalProfile = null;
        /// <summary>
        /// Time terminal information was last sent; it limits the statistics query to one per
        /// minute.
        /// </summary>
        private static DateTime _lastTerminalInfoRequested = DateTime.MinValue;

        /// <summary>
        /// Writes to the service log and also to the status message list under "DataConnection".
        /// Details, when given, follow the message after a colon, so "Failed" with "timeout" is
        /// logged as "Failed:timeout".
        /// </summary>
        private static void Log(IServiceLogger applicationLogger, MessageLevel level, string message, string additionalDetails = null)
        {
            applicationLogger.LogProgramFlowInfoMessage($"{message}{(additionalDetails != null ? ":" + additionalDetails : null)}");
            VesselServerStatus.Instance.AddMessage(level, "DataConnection", message, additionalDetails);
        }

        /// <summary>
        /// Writes to the service log only; the level argument is not used.
        /// </summary>
        private static void LogSilent(IServiceLogger applicationLogger, MessageLevel level, string message, string additionalDetails = null)
        {
            applicationLogger.LogProgramFlowInfoMessage($"{message}{(additionalDetails != null ? ":" + additionalDetails : null)}");
        }

        /// <summary>
        /// Returns a serial or network telnet client as the caller asks; the caller disposes it in
        /// a using block.
        /// </summary>
        private static ITelnet CreateTelnet(IServiceLogger serviceLogger, bool serial)
        {
            // With a debugger attached, no terminal is contacted; a TelnetMock replays the canned
            // response set that matches the serial flag instead.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                if (serial)
                    return new TelnetMock(new LoggerDecorator(serviceLogger), ResponseMocks.SerialResponseMock);
                return new TelnetMock(new LoggerDecorator(serviceLogger), ResponseMocks.SailorResponseMock);
            }

            ITelnet telnet = serial ? (ITelnet)new SerialTelnet() : new Telnet();
            // Forwards the client's log lines to the service log, dropping any flagged as debug.
            telnet.LogMessage += delegate (object sender, LogLineEventArgs args)
                {
                    if (!args.Debug)
                        serviceLogger.LogProgramFlowInfoMessage(args.Message);
                };

            return telnet;
        }

        private static ILogger CreateLogger(IServiceLogger serviceLogger)
        {
            return null;
        }

        /// <summary>
        /// Returns whether a data link can be used now. Each call must be paired with one
        /// UnrequestDataConnection call, even when it returns false, because the count rises either
        /// way.
        /// </summary>
        public static bool RequestDataConnection(IServiceLogger serviceLogger, OrillaVesselServerConfigurationTenant tenant, string source)
        {
            lock (_SyncRoot)
            {
                VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, "DataConnection", $"RequestDataConnection, source: {source}, activeDataConnectionRequests: {_activeDataConnectionRequests}, connectionAvailable: {_connectionAvailable}.");

                // A null profile means this helper has not activated anything, including when the
                // link was found already up. Such requests re-run the check each time, while after
                // an activation later requests go straight to the else branch.
                if (_activeTerminalProfile == null)
                {
                    // Zero means no terminal is configured, and the link is taken as present.
                    uint terminalProfileId = Server.Settings.Default.TerminalProfileId;
                    if (terminalProfileId == 0)
                    {
                        Log(serviceLogger, MessageLevel.Debug, $"No terminal profile is selected, assuming a data connection is available.");
                        _connectionAvailable = true;
                    }
                    else
                    {
                        Log(serviceLogger, MessageLevel.Debug, $"Checking if an active data connection already exists.");

                        // Null when no profile has this id; SingleOrDefault throws if two profiles
                        // share it.
                        OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile terminalProfile = tenant.ServerSettings.VesselServer.TerminalProfiles.SingleOrDefault(tp => tp.Id == terminalProfileId);
                        // The pings run before the profile is validated, so an existing link is
                        // accepted even with an unknown profile id. The API host is taken from the
                        // tenant's base URL for the "clientsettings" endpoint.
                        if (CheckActiveDataConnection(tenant.ServerSettings.ShoreServer.Address, Common.Helpers.OrillaConfigurationUrlHelper.GetEndPointUrl("clientsettings", tenant?.ServerSettings?.Settings?.BaseUrl)))
                        {
                            VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "DataConnection", "An active data connection already exists, so there is no need to activate the terminal connection.");
                            _connectionAvailable = true;

                            if (terminalProfile != null)
                            {
                                // Refreshes terminal statistics at most once a minute: a report
                                // sent 30 s ago skips the query, one sent 61 s ago triggers it.
                                // The query runs inside the lock, so it delays this request.
                                if(_lastTerminalInfoRequested.AddMinutes(1) < DateTime.Now)
                                    GetTerminalInformationForStatistics(serviceLogger, tenant, terminalProfile);
                            }
                        }
                        else if (terminalProfile == null)
                        {
                            Log(serviceLogger, MessageLevel.Error, $"The selected terminal profile ({terminalProfileId}) does not exist. Please check your settings.");
                            _connectionAvailable = false;
                        }
                        else
                        {
                            // Stored before activation; if activation fails, the block below
                            // clears it again.
                            _activeTerminalProfile = terminalProfile;
                            _connectionAvailable = ActivateDataConnection(serviceLogger, tenant, terminalProfile);
                        }
                    }
                }
                else
                {
                    VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, "DataConnection", _connectionAvailable ? "There is already a data connection available." : "A previous data connection request has failed.");
                }


                // On failure, the profile is dropped so the next request starts over, and the
                // status's pending connect flag is cleared.
                if (!_connectionAvailable)
                {
                    VesselServerStatus.Instance.PendingConnectRequest = false;
                    _activeTerminalProfile = null;
                }

                _activeDataConnectionRequests++;

                return _connectionAvailable;
            }
        }

        private static bool CheckActiveDataConnection(string shoreServerAddress, string apiServerAdresss)
        {
            // Pings the shore server address and the host of the API URL; Distinct avoids pinging
            // the same host twice. A URL that does not parse throws here, before any ping.
            var hostsToVerify = new[] { shoreServerAddress, new Uri(apiServerAdresss).Host };

            // Every host must answer within 5000 ms. AsParallel lets the pings overlap, and any
            // exception, such as a name that does not resolve, counts as no link.
            bool success = hostsToVerify.Distinct().AsParallel().All(h =>
            {
                var p = new Ping();
                try
                {
                    var result = p.Send(h, 5000);
                    if (result == null)
                        return false;

                    return result.Status == IPStatus.Success;
                }
                catch { return false; }
            });

            return success;
        }


        /// <summary>
        /// Releases one request made through RequestDataConnection; the source string is only
        /// logged.
        /// </summary>
        public static void UnrequestDataConnection(IServiceLogger serviceLogger, string source)
        {
            VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, "DataConnection", $"UnrequestDataConnection, source: {source}, activeDataConnectionRequests: {_activeDataConnectionRequests}, connectionAvailable: {_connectionAvailable}.");

            lock (_SyncRoot)
            {
                _activeDataConnectionRequests--;

                if (_activeDataConnectionRequests == 0)
                {
                    // A null profile means the link was assumed or found already up, so nothing is
                    // switched off. The flag is cleared so the next request checks again.
                    if (_activeTerminalProfile == null)
                    {
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, "DataConnection", "No terminal profile was used to activate the data connection, so there is no need to deactivate it.");
                        _connectionAvailable = false;
                    }
                    else if (_connectionAvailable)
                    {
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, "DataConnection", "There are no requests for the data connection remaining. Starting deactivation sequence.");

                        // The release waits ten seconds so a request arriving in that window keeps
                        // the link up. For example, a release at t=0 and a new request at t=4
                        // leave the count at 1 at t=10, and deactivation is aborted.
                        Task.Factory.StartNew(() =>
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(10));
                            lock (_SyncRoot)
                            {
                                if (_activeDataConnectionRequests == 0)
                                {
                                    // Deactivation runs while the lock is held, so new requests
                                    // wait for it to finish and then activate the link afresh.
                                    DeactivateConnection(serviceLogger, _activeTerminalProfile);
                                    _activeTerminalProfile = null;
                                    _connectionAvailable = false;
                                }
                                else
                                    VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, "DataConnection", "There are still requests for the data connection remaining. Aborting deactivation sequence.");
                            }
                        });
                    }
                }
                else
                {
                    VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, "DataConnection", $"There {(_activeDataConnectionRequests == 1 ? "is" : "are")} {_activeDataConnectionRequests} request{(_activeDataConnectionRequests == 1 ? "" : "s")} for the data connection remaining.");

                }
            }
        }


        /// <summary>
        /// Opens the terminal, switches the link on and reports the result. Returns false when the
        /// model is unsupported, a terminal call throws, or no IP address comes back. The using
        /// block closes the telnet client on every path.
        /// </summary>
        private static bool ActivateDataConnection(IServiceLogger serviceLogger, OrillaVesselServerConfigurationTenant tenant, OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile terminalProfile)
        {
            string firmwareVersion = null;
            string gpsInformation = null;
            IPAddress ipAddress;
            using (ITelnet telnet = CreateTelnet(serviceLogger, SatelliteTerminalHelper.IsTerminalSerial(terminalProfile.DeviceModel)))
            {
                // Null means the device model has no terminal implementation.
                ISatelliteTerminal satelliteTerminal = SatelliteTerminalHelper.GetTerminalByDeviceModel(terminalProfile.DeviceModel, telnet, CreateLogger(serviceLogger));
                if (satelliteTerminal == null)
                {
                    Log(serviceLogger, MessageLevel.Error, $"The selected terminal profile for device model '{terminalProfile.DeviceModel}' is currently not supported.");
                    return false;
                }

                Log(serviceLogger, MessageLevel.Information, $"The data connection will be activated using terminal profile '{terminalProfile.Name}' ({terminalProfile.Id}).");

                try
                {
                    Thread.Sleep(2000);

                    // This model is reached over its serial port and activated at once, without
                    // the firmware and GPS queries. Other models use host and port; Port.Value
                    // throws when no port is set, and the catch turns that into false.
                    if (terminalProfile.DeviceModel == "Lars Thrane LT-3100S")
                    {
                        telnet.ConnectSerial(terminalProfile.SerialPort, terminalProfile.PortConfiguration);
                        ipAddress = satelliteTerminal.ActivateConnection(terminalProfile.Apn, (int)(terminalProfile.ProfileId ?? 0), terminalProfile.Username, terminalProfile.Password);
                    }
                    else
                    { 
                        telnet.Connect(terminalProfile.Address, (int) terminalProfile.Port.Value);

                        try
                        {
                            // Firmware and GPS readings are best-effort: a failure is logged as a
                            // warning, the value stays null, and activation continues.
                            firmwareVersion = satelliteTerminal.GetFirmwareVersion();
                        }
                        catch (Exception)
                        {
                            Log(serviceLogger, MessageLevel.Warning, $"Unable to get firmware version from terminal.");
                        }

                        Log(serviceLogger, MessageLevel.Information, $"The terminal reported firmware version '{firmwareVersion}'.");

                        try
                        {
                            gpsInformation = satelliteTerminal.GetGpsInformation();
                        }
                        catch (Exception)
                        {
                            Log(serviceLogger, MessageLevel.Warning, $"Unable to get GPS information from terminal.");
                        }

                        Log(serviceLogger, MessageLevel.Information, $"The terminal reported GPS information '{gpsInformation}'.");

                        ipAddress = satelliteTerminal.ActivateConnection(terminalProfile.Apn,
                            (int) (terminalProfile.ProfileId ?? 0), terminalProfile.Username, terminalProfile.Password);
                    }

                    telnet.Disconnect();
                }
                catch (Exception ex)
                {
                    Log(serviceLogger, MessageLevel.Error, "An error occurred while activating the data connection.", ex.Message);
                    return false;
                }
            }

            // A null address from ActivateConnection means the terminal did not bring the link up.
            if (ipAddress == null)
            {
                Log(serviceLogger, MessageLevel.Error, "The data connection could not be activated. Please check your settings or try again later.");
                return false;
            }

            TerminalInformation terminalInformation = new TerminalInformation
            {
                TimeStamp = DateTime.UtcNow,
                DeviceModel = terminalProfile.DeviceModel,
                FirmwareVersion = firmwareVersion,
                GpsInformation = gpsInformation,
                IpAddress = ipAddress.ToString(),
                ConnectionActivated = true
            };
            // Stamping the time here makes the statistics check in RequestDataConnection wait a
            // full minute after an activation.
            _lastTerminalInfoRequested = DateTime.Now;

            var message = new Message
            {
                Name = "TerminalInformation",
                Payload = terminalInformation
            };

            // ConnectionActivated is true here and false in the statistics report.
            VesselServerMessageOutQueue.Instance.EnqueueMessage(tenant, message);
            Log(serviceLogger, MessageLevel.Information, $"The data connection was successfully activated (IP: {ipAddress}).");
            return true;
        }

        /// <summary>
        /// Queries the terminal while the link is already up, for reporting only. Failures go to
        /// the service log alone; successful readings also appear in the status list.
        /// </summary>
        private static void GetTerminalInformationForStatistics(IServiceLogger serviceLogger, OrillaVesselServerConfigurationTenant tenant, OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile terminalProfile)
        {
            string firmwareVersion = null;
            string gpsInformation = null;
            IPAddress ipAddress = null;

            // The serial model is not queried; it still gets a report with the time stamp and
            // model, null firmware and GPS, and an empty IP address.
            if (terminalProfile.DeviceModel != "Lars Thrane LT-3100S")
            {
                using (ITelnet telnet = CreateTelnet(serviceLogger, SatelliteTerminalHelper.IsTerminalSerial(terminalProfile.DeviceModel)))
                {
                    ISatelliteTerminal satelliteTerminal = SatelliteTerminalHelper.GetTerminalByDeviceModel(terminalProfile.DeviceModel, telnet, CreateLogger(serviceLogger));
                    if (satelliteTerminal == null)
                    {
                        LogSilent(serviceLogger, MessageLevel.Error, $"The selected terminal profile for device model '{terminalProfile.DeviceModel}' is currently not supported.");
                        return;
                    }

                    LogSilent(serviceLogger, MessageLevel.Information, $"Terminal information will be requested using terminal profile '{terminalProfile.Name}' ({terminalProfile.Id}).");

                    try
                    {
                        telnet.Connect(terminalProfile.Address, (int)terminalProfile.Port.Value);
                        Thread.Sleep(2000);

                        try
                        {
                            firmwareVersion = satelliteTerminal.GetFirmwareVersion();
                            Log(serviceLogger, MessageLevel.Information, $"The terminal reported firmware version '{firmwareVersion}'.");
                        }
                        catch (Exception)
                        {
                            LogSilent(serviceLogger, MessageLevel.Warning, $"Unable to get firmware version from terminal.");
                        }

                        try
                        {
                            gpsInformation = satelliteTerminal.GetGpsInformation();
                            Log(serviceLogger, MessageLevel.Information, $"The terminal reported GPS information '{gpsInformation}'.");
                        }
                        catch (Exception)
                        {
                            LogSilent(serviceLogger, MessageLevel.Warning, $"Unable to get GPS information from terminal.");
                        }

                        try
                        {
                            // Unlike activation, the address is read rather than assigned. A
                            // failure leaves it null, and it is then reported as an empty string.
                            ipAddress = satelliteTerminal.GetIPAddress();
                        }
                        catch (Exception)
                        {
                            LogSilent(serviceLogger, MessageLevel.Warning, $"Unable to get IPAddress from terminal.");
                            ipAddress = null;
                        }

                        telnet.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        LogSilent(serviceLogger, MessageLevel.Error, "An error occurred while requesting terminal information.", ex.Message);
                        // Returning here skips the time stamp, so the next request with a live
                        // link queries again.
                        return;
                    }
                }
            }

            TerminalInformation terminalInformation = new TerminalInformation
            {
                TimeStamp = DateTime.UtcNow,
                DeviceModel = terminalProfile.DeviceModel,
                FirmwareVersion = firmwareVersion,
                GpsInformation = gpsInformation,
                IpAddress = ipAddress == null ? "" : ipAddress.ToString(),
                ConnectionActivated = false
            };
            _lastTerminalInfoRequested = DateTime.Now;
            var message = new Message
            {
                Name = "TerminalInformation",
                Payload = terminalInformation
            };

            VesselServerMessageOutQueue.Instance.EnqueueMessage(tenant, message);
        }

        /// <summary>
        /// Switches the link off through the profile that activated it. Failures are only logged;
        /// the caller clears the profile and flag either way.
        /// </summary>
        private static void DeactivateConnection(IServiceLogger serviceLogger, OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile terminalProfile)
        {
            Log(serviceLogger, MessageLevel.Information, $"The data connection will be deactivated using terminal profile '{terminalProfile.Name}' ({terminalProfile.Id}).");

            using (ITelnet telnet = CreateTelnet(serviceLogger, SatelliteTerminalHelper.IsTerminalSerial(terminalProfile.DeviceModel)))
            {
                ISatelliteTerminal satelliteTerminal = SatelliteTerminalHelper.GetTerminalByDeviceModel(terminalProfile.DeviceModel, telnet, CreateLogger(serviceLogger));
                if (satelliteTerminal != null)
                {
                    try
                    {
                        // The serial model is reached over its serial port, as on activation.
                        if (SatelliteTerminalHelper.IsTerminalSerial(terminalProfile.DeviceModel))
                            telnet.ConnectSerial(terminalProfile.SerialPort, terminalProfile.PortConfiguration);
                        else
                            telnet.Connect(terminalProfile.Address, (int)terminalProfile.Port.Value);
                        Thread.Sleep(2000);

                        bool success = false;
                        int tries = 0;
                        // Up to five attempts, with a five-second pause after each failure. An
                        // unresponsive terminal therefore holds the lock for about 2 + 5×5 = 27
                        // seconds plus its own response times.
                        while (!success && tries < 5)
                        {
                            tries++;
                            success = satelliteTerminal.DeactivateConnection((int)(terminalProfile.ProfileId ?? 0));
                            if (!success)
                            {
                                Log(serviceLogger, MessageLevel.Debug, $"Deactivation failed, trying again in 10 seconds.");
                                Thread.Sleep(5000);
                            }
                        }

                        telnet.Disconnect();

                        if (success)
                            Log(serviceLogger, MessageLevel.Information, $"The data connection was successfully deactivated.");
                        else
                            Log(serviceLogger, MessageLevel.Warning, "The data connection could not be deactivated. Please deactivate it manually.");
                    }
                    catch (Exception ex)
                    {
                        Log(serviceLogger, MessageLevel.Error, "An error occurred while deactivating the data connection.", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// True while any request is unreleased, including requests that returned false.
        /// </summary>
        public static bool HasActiveDataConnectionRequests => _activeDataConnectionRequests > 0;
    }
}
