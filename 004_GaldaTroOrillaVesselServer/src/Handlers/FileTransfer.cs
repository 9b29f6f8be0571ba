/*
 * Holds byte counters and state flags for one file transfer, from which ProgressPercentage is
 * derived.
 */
using System.Diagnostics;

namespace GaldaTro.Orilla.Vessel.Server.Handlers;

/// <summary>
/// Represents a transfer of a single file.
/// </summary>
[DebuggerDisplay("FileTransfer of {FileName}, Started: {Started}, Ended: {Ended}, Progress: {ProgressPercentage}")]
public class FileTransfer
{
    public string FileName { get; set; }

    public bool Started { get; set; }

    public bool Ended { get; set; }

    public long BytesTotal { get; set; }

    public long BytesTransferred { get; set; }

    public double ProgressPercentage
    {
        get
        {
            if (BytesTotal == 0)
            {
                return 0;
            }

            // Returns a fraction from 0 to 1, not a percentage: 512 of 2048 bytes gives 0.25.
            return BytesTransferred * 1d / BytesTotal;
        }
    }

}
