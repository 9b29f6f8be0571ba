namespace GaldaTro.Orilla.Common.Helpers
{
    /// <summary>
    /// Unknown is 0, so an unset value reads as Unknown; manifest kinds come before the file kinds
    /// they describe.
    /// </summary>
    public enum OrillaFileType
    {
        /// <summary>
        /// The file is an Orilla message file manifest that has an accompanying .msg file
        /// </summary>
        MessageFileManifestThatHasMsg = 1,

        /// <summary>
        /// The file is an Orilla message file manifest
        /// </summary>
        MessageFileManifest = 2,

        /// <summary>
        /// The file is an Orilla message file (.msg)
        /// </summary>
        MessageFile = 3,

        /// <summary>
        /// The file is an Orilla message file that does not have a manifest
        /// </summary>
        MessageFileThatHasNoManifest = 4,

        /// <summary>
        /// The file is an Orilla file export manifest with a filespec that points to a file that does not exist
        /// </summary>
        FileExportPackageFileManifestThatHasNoPackage = 5,

        /// <summary>
        /// The file is an Orilla file export manifest with a filespec that points to a file that exists
        /// </summary>
        FileExportPackageFileManifest = 6,

        /// <summary>
        /// The file is an Orilla file export package (.zip)
        /// </summary>
        FileExportPackage = 7,

        /// <summary>
        /// The file is an Orilla file export package that does not have a manifest
        /// </summary>
        FileExportPackageThatHasNoManifest = 8,

        /// <summary>
        /// The file type is unknown
        /// </summary>
        Unknown = 0
    }
}
