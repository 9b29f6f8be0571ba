/*
 * Persisted state for one export: the FirstRun flag and the last UTC write time of each found
 * file, keyed by full path.
 */
using System;
using System.Collections.Generic;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    public class FileExportInfo
    {
        #region Public Fields

        public bool FirstRun = false;

        public readonly Dictionary<string, DateTime> LastWriteTimes = new Dictionary<string, DateTime>();

        #endregion
    }
}
