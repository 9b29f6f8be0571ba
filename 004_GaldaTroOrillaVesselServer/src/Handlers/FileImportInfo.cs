/*
 * Data holders only: FileImportInfo keeps an initially empty list of FileImportMessageInfo
 * records, each with a message id and IsMatch and Processed flags.
 */
using System.Collections.Generic;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    public class FileImportInfo
    {
        #region Public Fields

        public readonly List<FileImportMessageInfo> MessageInfos = new List<FileImportMessageInfo>();

        #endregion
    }

    public class FileImportMessageInfo
    {
        #region Public Properties

        public string MessageId { get; set; }
        public bool IsMatch { get; set; }
        public bool Processed { get; set; }

        #endregion
    }
}
