namespace GaldaTro.Orilla.Common.Models.FileManifests
{
    /// <summary>
    /// Represents a file manifest that can be retried upon failure
    /// </summary>
    public interface IRetryableFileManifest
    {
        /// <summary>
        /// The number of times the associated file transmit/receive operation has failed
        /// </summary>
        int FailureCount { get; set; }

        /// <summary>
        /// When the object was created in Boxcar format
        /// </summary>
        long Created { get; set; }

        /// <summary>
        /// The time of the next retry attempt in Boxcar format
        /// </summary>
        long NextRetry { get; set; }
    }
}
