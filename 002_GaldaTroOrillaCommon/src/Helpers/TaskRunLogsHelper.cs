/*
 * Keeps the run log of one import or export task for a tenant as a JSON file named after the task
 * id, stored under an imports or exports subfolder of the tenant's task log folder. Callers add
 * entries to LogItems and call WriteToDisk, which saves only the newest entries. LoadFromDisk
 * replaces the list with the file's contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Enums;
using GaldaTro.Orilla.Common.Models.Statistics;

namespace GaldaTro.Orilla.Common.Helpers
{
    public class TaskRunLogsHelper
    {
        /// <summary>
        /// This caps what is written, not what is kept in memory. For example, with 60 items only
        /// the 50 newest are saved, while LogItems still holds all 60.
        /// </summary>
        private const int FileLogLimit = 50;

        private readonly long _tenantUid;
        private readonly string _direction;
        private readonly string _taskId;

        /// <summary>
        /// LoadFromDisk may replace this list with a new one, so a reference taken before a load
        /// can point at a stale list.
        /// </summary>
        public List<TaskRunLogItem> LogItems;

        public TaskRunLogsHelper(long tenantUid, TaskType taskType, string taskId, bool loadNow = true)
        {
            switch (taskType)
            {
                case TaskType.FileImport:
                    _direction = "imports";
                    break;
                case TaskType.FileExport:
                    _direction = "exports";
                    break;
                default:
                    // Only FileImport and FileExport have a log folder; any other task type
                    // throws.
                    throw new ArgumentOutOfRangeException(nameof(taskType), taskType, null);
            }

            _tenantUid = tenantUid;
            _taskId = taskId;
            LogItems = new List<TaskRunLogItem>();

            if (loadNow)
            {
                LoadFromDisk();
            }
        }

        private string GetDiskFile()
        {
            var dir = OrillaFileSystemHelpers.GetOrillaVesselTenantTaskLogsFolder(_tenantUid);

            dir = Path.Combine(dir, _direction);
            // The folder is created on every path lookup, so both loading and writing make sure it
            // exists.
            Directory.CreateDirectory(dir);

            return Path.Combine(dir, _taskId);
        }

        public void WriteToDisk()
        {
            // Entries are sorted newest first, so the file is always in descending DateTime order
            // whatever order they were added in.
            var json = JsonConvert.SerializeObject(
                LogItems
                    .OrderByDescending(x => x.DateTime)
                    .Take(FileLogLimit)
            );

            File.WriteAllText(GetDiskFile(), json);
        }

        public void LoadFromDisk()
        {
            var diskFile = GetDiskFile();

            if (!File.Exists(diskFile))
            {
                // A missing file leaves LogItems as it was, which right after construction is an
                // empty list.
                return;
            }

            try
            {
                LogItems = JsonConvert.DeserializeObject<List<TaskRunLogItem>>(File.ReadAllText(diskFile));
            }
            catch
            {
                LogItems = null;
            }

            // A file that fails to read or parse, or that holds JSON null, leaves an empty list
            // instead of throwing. The bad file is kept and is overwritten on the next write.
            if (LogItems == null)
            {
                LogItems = new List<TaskRunLogItem>();
            }
        }
    }
}
