using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Models.FileManifests;

namespace GaldaTro.Orilla.Vessel.Server.Handlers;

/// <summary>
/// Writes security entries to a console echo and to one file under the application root, which is
/// trimmed as it grows.
/// </summary>
public static class SecurityLogger
{
    private static readonly object _PadLock = new();
    private static readonly string _LogFilePath = Path.Combine(EnvironmentHelper.GetApplicationRootDirectory(), "ORILLA_Security.txt");
    private static long _idx;

    public static void Log(string message, bool addTime = true)
    {
        try
        {
            // One lock serializes the appends and the periodic trim, so a rewrite never
            // interleaves with a concurrent append.
            lock (_PadLock)
            {
                string logMessage = addTime ? string.Format("{0} | ", DateTime.UtcNow.ToString(CultureInfo.InvariantCulture)) : "";
                // The console shows only the text before the first " =>" and ends that line; the
                // file always gets the full message.
                int index = message.IndexOf(" =>", StringComparison.Ordinal);
                if (index > 0)
                {
                    Console.WriteLine(logMessage + message.Substring(0, index));
                }
                else
                {
                    Console.Write(logMessage + message);
                }
                File.AppendAllText(_LogFilePath, logMessage + message);
                File.AppendAllText(_LogFilePath, "--------------------------------------------\r\n");

                // Keep the file short
                if (_idx++ % 1000 == 0)
                {
                    List<string> lines = File.ReadAllLines(_LogFilePath).ToList();
                    // Trims only every 1000th call, counting from the first: the counter starts at
                    // zero, so call 0, 1000, 2000 trim. It drops lines until at most 10000 remain
                    // and the first kept line starts with "-", so the file never opens mid-entry.
                    while (lines.Count > 10000 || (lines.Count > 0 && !lines[0].StartsWith("-")))
                    {
                        lines.RemoveAt(0);
                    }
                    // The file is prepared before the rewrite, and any failure here is swallowed
                    // by the outer catch, so logging never throws to callers.
                    FileSystemHelpers.ForciblyPrepareTargetFilePath(_LogFilePath, true);
                    File.WriteAllLines(_LogFilePath, lines);
                }
            }
        }
        catch
        {
        }
    }

    public static void LogMessageActivity(string activityDescription, MessageFileManifest manifest, string manifestFilePath = null)
    {
        try
        {
            // Passes addTime as false because the block carries its own "Moment" line; the leading
            // CRLF starts the entry on a fresh line.
            Log("\r\n"
                + "Moment   : " + DateTime.UtcNow.ToString(CultureInfo.InvariantCulture) + "\r\n"
                + "Activity : " + activityDescription + "\r\n"
                + (manifest.MessageId == null ? "" : "Msg Id   : " + manifest.MessageId + "\r\n")
                + "From     : " + manifest.SenderAddress + "\r\n"
                + "To       : " + string.Join(", ", manifest.Recipients) + "\r\n"
                + "Subject  : " + manifest.Subject + "\r\n"
                + "Received : " + new DateTime(manifest.Created).ToString(CultureInfo.InvariantCulture) + "\r\n"
                + (manifestFilePath == null ? "" : "FileName : " + GetFileName(manifestFilePath) + "\r\n")
                , false);
        }
        catch
        {
        }
    }

    public static void LogMessageActivity(string activityDescription, string manifestFilePath)
    {
        try
        {
            // A manifest that cannot be read is silently not logged.
            if (!FileManifestBase.FromFile(manifestFilePath, out MessageFileManifest manifest))
            {
                return;
            }

            LogMessageActivity(activityDescription, manifest, manifestFilePath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Falls back to the raw path when FileInfo rejects it, such as for invalid characters.
    /// </summary>
    private static string GetFileName(string manifestFilePath)
    {
        string result = manifestFilePath;
        try
        {
            result = new FileInfo(manifestFilePath).Name;
        }
        catch
        {
            result = manifestFilePath;
        }
        return result;
    }
}
