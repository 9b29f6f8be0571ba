/*
 * Appends one quoted, comma-separated line per IMAP message action to a daily log file in the
 * vessel root folder. LogMessageAction builds the line and Log writes it to the file named by
 * GetLogFile, and every failure is swallowed so logging never interrupts the caller.
 */
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Vessel.Server.Imap.Models;
using System;
using System.IO;

namespace GaldaTro.Orilla.Vessel.Server.Imap.MailboxHelper
{
    public class MessageActionLogger
    {

        public static void LogMessageAction(MessageAction action, MailMessage mailMessage)
        {
            try
            {
                // Id is zero-padded to eight digits, so 42 is written as "00000042".
                Log($"\"{DateTime.UtcNow.ToString("HH:mm:ss.fff")}\",\"{action.ToString()}\",\"{mailMessage.Id.ToString("D8")}\",\"{mailMessage.MailboxUid}\",\"{mailMessage.HeaderFrom}\",\"{mailMessage.HeaderSubject}\",\"{mailMessage.HeaderDate}\",\"{mailMessage.FileName}\",\"{mailMessage.FolderId}\"");
            }
            catch
            {
                // If building the full line throws, for example when mailMessage is null, only the
                // time and action are written.
                Log($"\"{DateTime.UtcNow.ToString("HH:mm:ss.fff")}\",\"{action.ToString()}\",\"no message info\"");
            }
        }

        private static void Log(string logline)
        {
            try
            {
                File.AppendAllText(GetLogFile(), logline + Environment.NewLine);
            }
            catch
            { }
        }
        private static string GetLogFile() { return Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselRootFolder(), "IMAPMessageActions " + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
    }
}
