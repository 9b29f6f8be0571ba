using GaldaTro.Orilla.Common.Models.Protocols;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GaldaTro.Orilla.Vessel.Server.Handlers;

/// <summary>
/// Represents a single transfer session, and contains information
/// about the start, end and file transfers that are associated to it.
/// </summary>
class FileTransferSession
{
    private readonly object _syncRoot = new();

    /// <summary>
    /// When the session has started.
    /// </summary>
    public DateTime SessionStart { get; private set; }

    /// <summary>
    /// When the session has ended.
    /// </summary>
    public DateTime? SessionEnd { get; private set; }

    /// <summary>
    /// Information about incoming file transfers keyed by file name.
    /// </summary>
    public Dictionary<string, FileTransfer> IncomingFileTransfers { get; private set; }

    /// <summary>
    /// Information about outgoing file transfers keyed by file name.
    /// </summary>
    public Dictionary<string, FileTransfer> OutgoingFileTransfers { get; private set; }

    private FileTransferSession()
    {
        SessionStart = DateTime.Now;

        // Keys are bare file names compared case-insensitively, so the same name in different
        // folders maps to one entry.
        IncomingFileTransfers = new Dictionary<string, FileTransfer>(StringComparer.InvariantCultureIgnoreCase);
        OutgoingFileTransfers = new Dictionary<string, FileTransfer>(StringComparer.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// The current session instance.
    /// </summary>
    public static FileTransferSession Current { get; private set; }

    /// <summary>
    /// Starts a new session.
    /// </summary>
    public static void StartNew()
    {
        Current = new FileTransferSession();
    }

    /// <summary>
    /// Stops the session.
    /// </summary>
    public void Stop()
    {
        lock (_syncRoot)
        {
            // The maps are cleared before SessionEnd is set. This makes the update below reset all
            // status values to null.
            IncomingFileTransfers.Clear();
            OutgoingFileTransfers.Clear();

            SessionEnd = DateTime.Now;

            UpdateFileTransferInfo();
        }
    }

    /// <summary>
    /// Gets the amount of seconds for which the session has run.
    /// </summary>
    public double Duration
    {
        get
        {
            if (SessionEnd.HasValue)
            {
                return SessionEnd.Value.Subtract(SessionStart).TotalSeconds;
            }

            return DateTime.Now.Subtract(SessionStart).TotalSeconds;
        }
    }

    public bool IsActive => !SessionEnd.HasValue;

    /// <summary>
    /// Gets the number of bytes that have been transmitted (client interpretation: uploaded).
    /// </summary>
    public long BytesSent => OutgoingFileTransfers.Values.Sum(ft => ft.BytesTransferred);

    /// <summary>
    /// Gets the number of bytes that have been received (client interpretation: downloaded).
    /// </summary>
    public long BytesReceived => IncomingFileTransfers.Values.Sum(ft => ft.BytesTransferred);

    /// <summary>
    /// Gets the associated file transfer for the specified channel.
    /// </summary>
    /// <param name="channelData">Channel for which to retrieve file transfer.</param>
    /// <param name="incoming">Whether to retrieve an incoming or outgoing transfer.</param>
    /// <returns>A file transfer.</returns>
    public FileTransfer GetOrAddFileTransfer(MpxChannelData channelData, bool incoming, long size)
    {
        return GetFileTransfer(channelData, incoming) ?? AddFileTransfer(channelData, incoming, size);
    }

    /// <summary>
    /// Gets the associated file transfer for the specified channel.
    /// </summary>
    /// <param name="channelData">Channel for which to retrieve file transfer.</param>
    /// <param name="incoming">Whether to retrieve an incoming or outgoing transfer.</param>
    /// <returns>A file transfer, or <c>null</c> if none exists.</returns>
    public FileTransfer GetFileTransfer(MpxChannelData channelData, bool incoming)
    {
        FileTransfer value;

        if (incoming)
        {
            // Only the file-name part of the channel's path is used as the key, matching the
            // catalog keys.
            var fileName = Path.GetFileName(channelData.IncomingFileName);
            IncomingFileTransfers.TryGetValue(fileName, out value);
        }
        else
        {
            var fileName = Path.GetFileName(channelData.OutgoingFileName);
            OutgoingFileTransfers.TryGetValue(fileName, out value);
        }

        return value;
    }

    private FileTransfer AddFileTransfer(MpxChannelData channelData, bool incoming, long size)
    {
        FileTransfer fileTransfer;

        if (incoming)
        {
            var fileName = Path.GetFileName(channelData.IncomingFileName);
            fileTransfer = new FileTransfer { FileName = fileName, BytesTotal = size };
            IncomingFileTransfers[fileName] = fileTransfer;
        }
        else
        {
            var fileName = Path.GetFileName(channelData.OutgoingFileName);
            fileTransfer = new FileTransfer { FileName = fileName, BytesTotal = size };
            OutgoingFileTransfers[fileName] = fileTransfer;
        }

        return fileTransfer;
    }

    /// <summary>
    /// Updates all known file transfer information with the specified catalog of incoming
    /// or outgoing files.
    /// </summary>
    /// <param name="incoming">Indicates whether the list contains incoming or outgoing files.</param>
    /// <param name="catalog">List of files and their file sizes.</param>
    public void UpdateFileTransfers(bool incoming, IDictionary<string, long> catalog)
    {
        lock (_syncRoot)
        {
            var currentFileTransfers = incoming ? IncomingFileTransfers : OutgoingFileTransfers;

            UpdateFileTransfers(currentFileTransfers, catalog);
        }
    }

    private void UpdateFileTransfers(IDictionary<string, FileTransfer> fileTransfers, IDictionary<string, long> catalog)
    {
        foreach (var catalogEntry in catalog)
        {
            var fileName = catalogEntry.Key;
            var size = catalogEntry.Value;

            if (!fileTransfers.TryGetValue(fileName, out var fileTransfer))
            {
                fileTransfer = new FileTransfer { FileName = fileName };
                fileTransfers[fileName] = fileTransfer;
            }

            // Catalog entries are added as not started, so they count as waiting. Entries missing
            // from the catalog are never removed.
            fileTransfer.BytesTotal = size;
        }
    }

    /// <summary>
    /// Checks whether there are any active file transfers (that are not aborted).
    /// </summary>
    public bool HasActiveFileTransfers
    {
        get
        {
            lock (_syncRoot)
            {
                // A catalog entry that has not started yet also counts as active.
                return IncomingFileTransfers.Values.Any(ft => !ft.Ended)
                    || OutgoingFileTransfers.Values.Any(ft => !ft.Ended);
            }
        }
    }

    /// <summary>
    /// Notifies the session that a file transfer is starts.
    /// </summary>
    /// <param name="channelData">Channel over which the file is transmitted.</param>
    /// <param name="incoming">Indicates whether the transfer is incoming or outgoing.</param>
    /// <param name="position">Position at which to resume.</param>
    /// <param name="size">Size of the file being transferred.</param>
    public void NotifyFileTransferStarted(MpxChannelData channelData, bool incoming, long position, long size)
    {
        lock (_syncRoot)
        {
            var fileTransfer = GetOrAddFileTransfer(channelData, incoming, size);

            fileTransfer.Started = true;
            // The position is where a resumed transfer picks up, so the bytes already there count
            // as transferred.
            fileTransfer.BytesTransferred = position;
            fileTransfer.BytesTotal = size;

            UpdateFileTransferInfo();
        }
    }

    /// <summary>
    /// Notifies the session that a file transfer has completed.
    /// </summary>
    /// <param name="channelData">Channel over which the file was transmitted.</param>
    /// <param name="incoming">Indicates whether the transfer was incoming or outgoing.</param>
    public void NotifyFileTransferEnded(MpxChannelData channelData, bool incoming)
    {
        lock (_syncRoot)
        {
            var fileTransfer = GetFileTransfer(channelData, incoming);

            if (fileTransfer is null)
            {
                // Notifications for files that were never started or listed in the catalog are
                // ignored.
                return;
            }

            fileTransfer.Ended = true;

            UpdateFileTransferInfo();
        }
    }

    /// <summary>
    /// Notifies the session that a file transfer has been aborted.
    /// </summary>
    /// <param name="channelData">Channel over which the file was transmitted.</param>
    /// <param name="incoming">Indicates whether the transfer was incoming or outgoing.</param>
    public void NotifyFileTransferAborted(MpxChannelData channelData, bool incoming)
    {
        lock (_syncRoot)
        {
            var fileTransfer = GetFileTransfer(channelData, incoming);
            if (fileTransfer is null)
            {
                return;
            }

            // An aborted transfer is capped at what was sent, so it no longer holds the progress
            // maximum below 100 percent.
            fileTransfer.BytesTotal = fileTransfer.BytesTransferred;
            fileTransfer.Ended = true;

            UpdateFileTransferInfo();
        }
    }

    /// <summary>
    /// Notifies the session that a block of data has been transmitted over a channel.
    /// </summary>
    /// <param name="channelData">Channel over which the block was transmitted.</param>
    /// <param name="incoming">Indicates whether the block was incoming or outgoing.</param>
    /// <param name="increment">Number of bytes transmitted.</param>
    public void NotifyFileTransferProgress(MpxChannelData channelData, bool incoming, long increment)
    {
        lock (_syncRoot)
        {
            var fileTransfer = GetFileTransfer(channelData, incoming);
            if (fileTransfer is null)
            {
                return;
            }

            fileTransfer.BytesTransferred += increment;

            UpdateFileTransferInfo();
        }
    }

    /// <summary>
    /// These run under _syncRoot, because every caller holds it.
    /// </summary>
    private void UpdateFileTransferInfo()
    {
        UpdateProgressValue();
        UpdateProgressMaximum();
        UpdateProgressMessage();
        UpdateSendReceiveSpeed();
    }

    private void UpdateProgressValue()
    {
        if (IsActive)
        {
            if (IncomingFileTransfers.Any() || OutgoingFileTransfers.Any())
            {
                VesselServerStatus.Instance.ProgressValue = IncomingFileTransfers.Values.Sum(ft => ft.BytesTransferred)
                + OutgoingFileTransfers.Values.Sum(ft => ft.BytesTransferred);
                return;
            }
        }

        VesselServerStatus.Instance.ProgressValue = null;
    }

    private void UpdateProgressMaximum()
    {
        if (IsActive)
        {
            if (IncomingFileTransfers.Any() || OutgoingFileTransfers.Any())
            {
                VesselServerStatus.Instance.ProgressMaximum = IncomingFileTransfers.Values.Sum(ft => ft.BytesTotal)
                    + OutgoingFileTransfers.Values.Sum(ft => ft.BytesTotal);
                return;
            }
        }

        VesselServerStatus.Instance.ProgressMaximum = null;
    }

    private void UpdateProgressMessage()
    {
        // Speed is the average over the whole session, not a recent rate. For example, 10 MB sent
        // in 20 s shows as 0.5 MB/s.
        if (IsActive && Duration > 0)
        {
            var bytesSent = BytesSent;
            var bytesReceived = BytesReceived;

            var sendingSpeed = bytesSent == 0 ? "n/a" : $"{Common.Handlers.FileSizeHelper.GetFileSizeString(Convert.ToInt64(bytesSent / Duration))}/s";
            var receivingSpeed = bytesReceived == 0 ? "n/a" : $"{Common.Handlers.FileSizeHelper.GetFileSizeString(Convert.ToInt64(bytesReceived / Duration))}/s";

            VesselServerStatus.Instance.ProgressMessage = $"[Incoming]   Waiting: {IncomingFileTransfers.Values.Count(ft => !ft.Started)} - Active: {IncomingFileTransfers.Values.Count(ft => ft.Started && !ft.Ended)} - Ready: {IncomingFileTransfers.Values.Count(ft => ft.Ended)} - Speed: {receivingSpeed}" + Environment.NewLine +
                $"[Outgoing]   Waiting: {OutgoingFileTransfers.Values.Count(ft => !ft.Started)} - Active: {OutgoingFileTransfers.Values.Count(ft => ft.Started && !ft.Ended)} - Ready: {OutgoingFileTransfers.Values.Count(ft => ft.Ended)} - Speed: {sendingSpeed}";
        }
        else
        {
            VesselServerStatus.Instance.ProgressMessage = null;
        }
    }

    private void UpdateSendReceiveSpeed()
    {
        if (IsActive && Duration > 0)
        {
            VesselServerStatus.Instance.BytesReceivedPerSecond = BytesReceived / Duration;
        }
        else
        {
            VesselServerStatus.Instance.BytesReceivedPerSecond = null;
        }

        if (IsActive && Duration > 0)
        {
            VesselServerStatus.Instance.BytesSentPerSecond = BytesSent / Duration;
        }
        else
        {
            VesselServerStatus.Instance.BytesSentPerSecond = null;
        }
    }
}
