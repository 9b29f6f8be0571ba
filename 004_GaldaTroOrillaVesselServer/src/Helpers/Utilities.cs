/*
 * Small string and date extensions, plus a cache mapping processed file names to the time each was
 * processed. Entries older than MaxAgeInDays are pruned on every set, lookup and save. The cache
 * is stored as JSON in the vessel root folder, reloaded with Load, and used by CleanupFolder to
 * delete the files it names.
 */
using GaldaTro.Orilla.Common.Models.Configuration;
using System;
using System.Collections.Generic;

namespace GaldaTro.Orilla.Vessel.Server.Helpers
{
    public static class HelperExtensions
    {
        public static string ReplaceLastOccurrence(this string source, string find, string replace)
        {
            // The search ignores case under the current culture and replaces only the last match;
            // with no match, the input is returned unchanged. For example, "a.TXT.txt" with ".txt"
            // replaced by ".bak" gives "a.TXT.bak".
            int place = source.LastIndexOf(find, StringComparison.CurrentCultureIgnoreCase);
            string result = place == -1 ? source : source.Remove(place, find.Length).Insert(place, replace);
            return result;
        }

        public static long ToUnixTimeStamp(this DateTime source)
        {
            // The epoch value has unspecified kind and the subtraction ignores kinds, so a local
            // time yields local rather than UTC seconds. Fractions are cut off: 90.9 s becomes 90.
            TimeSpan elapsedTime = source - new DateTime(1970, 1, 1, 0, 0, 0);
            return (long)elapsedTime.TotalSeconds;
        }

    }

    public class ProcessedFileCache : EntityBase
    {
        private static readonly string FileFolder = Common.Helpers.OrillaFileSystemHelpers.GetOrillaVesselRootFolder();
        private const string FileName = "GaldaTro.Orilla.Vessel.Server.ProcessedMessageIdCache.json";
        public Dictionary<string, DateTime> cache = new Dictionary<string, DateTime>();

        private int maxAgeInDays = 2;
        public int MaxAgeInDays { get { return maxAgeInDays; } set { maxAgeInDays = value; } }

        public void SetProcessed(string FileName)
        {
            SetProcessed(FileName, DateTime.Now);
        }

        public void SetProcessed(string FileName, DateTime when)
        {
            // A repeated name overwrites its stored time.
            lock (SyncRoot) { cache[FileName] = when; }
            Cleanup();
        }

        public bool IsRecentlyProcessed(string FileName)
        {
            // Pruning first makes expired names answer false.
            Cleanup();

            lock (SyncRoot)
            {
                if (cache.ContainsKey(FileName))
                    return true;
            }
            return false;
        }

        private void Cleanup()
        {
            // Keys are collected first because removing from a dictionary while enumerating it
            // throws.
            var toRemove = new List<string>();
            DateTime now = DateTime.Now;
            lock (SyncRoot)
            {
                foreach (var kv in cache)
                {
                    // The comparison is strictly greater: with two days, an entry 2.5 days old is
                    // removed and one exactly two days old is kept.
                    if ((now - kv.Value).TotalDays > maxAgeInDays)
                        toRemove.Add(kv.Key);
                }
                foreach (var rmid in toRemove)
                {
                    cache.Remove(rmid);
                }
            }
        }

        public void Load()
        {
            var path = System.IO.Path.Combine(FileFolder, FileName);
            if (System.IO.File.Exists(path))
            {
                // Deserialize the object from the file path
                try
                {
                    var temp = FrameworkClasses.Helpers.SerializationHelpers.FromJson<ProcessedFileCache>(System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8));
                    if (temp == null)
                        temp = new ProcessedFileCache();

                    // Adopts the loaded dictionary, then rewrites the file. Any read or parse
                    // error is swallowed and leaves the cache as it was.
                    this.Update(temp);

                    this.Save();
                }
                catch { }
            }
        }

        public override void Update(EntityBase entity)
        {
            this.cache = ((ProcessedFileCache)entity).cache;
            base.Update(entity);
        }

        public void Save()
        {
            var path = System.IO.Path.Combine(FileFolder, FileName);
            try
            {
                lock (SyncRoot)
                {
                    System.IO.File.WriteAllText(path, FrameworkClasses.Helpers.SerializationHelpers.ToJson(this, true), System.Text.Encoding.UTF8);
                }
                // Because pruning follows the write, entries that expire now stay in the file
                // until the next save. Write errors are ignored.
                Cleanup();
            }
            catch
            {
            }
        }

        static private string GetFileName(string manifestFilePath)
        {
            string todelFilename = manifestFilePath;
            // Falls back to the full path when it cannot be parsed.
            try { todelFilename = new System.IO.FileInfo(manifestFilePath).Name; } catch { todelFilename = manifestFilePath; }
            return todelFilename;
        }
        internal void CleanupFolder(string folder)
        {
            if (System.IO.Directory.Exists(folder))
            {
                foreach (var file in System.IO.Directory.EnumerateFiles(folder))
                {
                    // Matches by bare file name; a failed delete throws out of the loop.
                    if (this.cache.ContainsKey(GetFileName(file)))
                    {
                        System.IO.File.Delete(file);
                    }
                }
            }
        }

    }
}
