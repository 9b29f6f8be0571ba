/*
 * Sends IMAP log messages to the server status display, to the service log, or both, depending on
 * the two flags. The file entry gets an "IMAP | " prefix, and additional details are appended only
 * when they are not empty.
 */
using AsyncSocketHandlerLib.Logging;
using Ninject;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Vessel.Server.Handlers;


namespace GaldaTro.Orilla.Vessel.Server.Imap
{
    public class ImapLogger
    {
        private readonly IServiceLogger _serviceLogger;

        [Inject]
        public ImapLogger(IServiceLogger serviceLogger)
        {
            _serviceLogger = serviceLogger;
        }

        public void LogMessage(string message, string additionalDetails = null, MessageLevel messageLevel = MessageLevel.Information, bool logToTray = true, bool logToFile = true)
        {
            if (logToTray)
            {
                VesselServerStatus.Instance.AddMessage(messageLevel, "ImapServer", message, additionalDetails);
            }

            if (logToFile)
            {
                string logMessage = "IMAP | " + message;

                if (!string.IsNullOrEmpty(additionalDetails))
                    logMessage += " additional information: " + additionalDetails;

                _serviceLogger.LogThreadInfoMessage(logMessage);
            }
        }
    }
}
