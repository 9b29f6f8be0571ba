namespace GaldaTro.Orilla.Common
{
    /// <summary>
    /// Higher values are more severe, so a level can be filtered by comparing against a threshold
    /// such as Information (0).
    /// </summary>
    public enum MessageLevel
    {
        /// <summary>
        /// Something bad happened 
        /// </summary>
        Error = 2,

        /// <summary>
        /// Something suspicious, but not outright wrong, happened
        /// </summary>
        Warning = 1,

        /// <summary>
        /// Something everyone should know has happened
        /// </summary>
        Information = 0,

        /// <summary>
        /// Debugging messages
        /// </summary>
        Debug = -1
    }
}
