using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
  /// <summary>
  /// POP3 mailbox enumeration. Every message content file that has a
  /// manifest sidecar next to it is treated as one POP3 message.
  /// </summary>
  public static class Pop3Mailbox
  {
    private const string MessagePattern = "*.msg";
    private const string ManifestSuffix = ".manifest.json";

    /// <summary>
    /// Enumerate complete message files, oldest first. A message is "complete" when:
    ///   1. A <c>{base}.msg</c> content file exists in <paramref name="inboxFolder"/>.
    ///   2. A <c>{base}.msg.manifest.json</c> sidecar exists alongside it.
    /// </summary>
    public static IEnumerable<string> EnumerateDeliverableMessageFiles(string inboxFolder)
    {
      if (string.IsNullOrWhiteSpace(inboxFolder) || !Directory.Exists(inboxFolder))
        return Enumerable.Empty<string>();

      try
      {
        // Materialised with ToList so the manifest checks and creation times are read once, not
        // again on each enumeration.
        return Directory.GetFiles(inboxFolder, MessagePattern, SearchOption.TopDirectoryOnly)
          .Where(HasManifest)
          .OrderBy(f => new FileInfo(f).CreationTime)
          .ToList();
      }
      catch (DirectoryNotFoundException)
      {
        return Enumerable.Empty<string>();
      }
    }

    /// <summary>
    /// True if the manifest sidecar exists for the supplied content file.
    /// </summary>
    public static bool HasManifest(string messageFilePath)
    {
      // The sidecar name appends to the full content name, e.g. "a.msg" needs
      // "a.msg.manifest.json".
      return File.Exists(messageFilePath + ManifestSuffix);
    }

    /// <summary>
    /// True if the content file exists.
    /// </summary>
    public static bool IsPresent(string messageFilePath)
    {
      return !string.IsNullOrWhiteSpace(messageFilePath) && File.Exists(messageFilePath);
    }

    /// <summary>
    /// Size of the content file in bytes; false if it is missing or unreadable.
    /// </summary>
    public static bool TryGetMessageLength(string messageFilePath, out long length)
    {
      length = 0L;
      // A missing file reports false with length left at zero rather than throwing.
      if (!IsPresent(messageFilePath)) return false;
      try
      {
        length = new FileInfo(messageFilePath).Length;
        return true;
      }
      catch (IOException)
      {
        return false;
      }
      catch (UnauthorizedAccessException)
      {
        return false;
      }
    }

    /// <summary>
    /// Open a message file for sequential read. Caller disposes the
    /// returned stream.
    /// </summary>
    public static bool TryOpenMessage(string messageFilePath, out Stream messageStream)
    {
      messageStream = null;
      if (!IsPresent(messageFilePath)) return false;
      try
      {
        // Sharing Read and Delete lets other readers open the file and lets it be deleted or
        // renamed while a download is in progress.
        messageStream = new FileStream(
          messageFilePath,
          FileMode.Open,
          FileAccess.Read,
          FileShare.Read | FileShare.Delete);
        return true;
      }
      catch (IOException)
      {
        return false;
      }
      catch (UnauthorizedAccessException)
      {
        return false;
      }
    }
  }
}
