/*
 * Keeps one process-wide store of display state for news items, keyed by item id. The store is
 * loaded once, on first use of the class, from a JSON file beside the executing assembly. SetShown
 * and SetSuppressed create the entry if needed, update it and rewrite the whole file. ShouldShow
 * uses that state and the item's start and end dates to decide whether the news window should
 * appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
    internal class NewsItemInfos
    {
        #region Private Static Members

        private const string NewsItemInfosFileName = "GaldaTro.Orilla.Vessel.Server.TrayAgent.NewsItemInfos.json";

        private static readonly NewsItemInfos _Instance;

        #endregion

        #region Static Constructor

        /// <summary>
        /// Runs once, on first access to the type, so Instance is already loaded when callers
        /// receive it.
        /// </summary>
        static NewsItemInfos()
        {
            _Instance = new NewsItemInfos();

            _Instance.Load();
        }

        #endregion

        #region Public Static Properties

        public static NewsItemInfos Instance => _Instance;

        #endregion

        #region Private Members

        private readonly object _syncRoot = new object();

        /// <summary>
        /// Load replaces this whole dictionary when the file holds valid JSON; otherwise it stays
        /// empty.
        /// </summary>
        private IDictionary<long, NewsItemInfo> _newsItemInfos = new Dictionary<long, NewsItemInfo>();

        #endregion

        #region Constructor

        private NewsItemInfos()
        {
            // NOTE: Purposefully private.
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Adds a new entry for an unknown id, so even a read through ShouldShow leaves an entry in
        /// memory; that entry reaches the file only on the next Save.
        /// </summary>
        private NewsItemInfo GetOrCreateNewsItemInfo(long id)
        {
            if (!_newsItemInfos.TryGetValue(id, out var newsItemInfo))
            {
                newsItemInfo = new NewsItemInfo { Id = id };

                _newsItemInfos[id] = newsItemInfo;
            }

            return newsItemInfo;
        }

        private void Load()
        {
            lock (_syncRoot)
            {
                var filePath = GetNewsItemInfosFilePath();

                if (File.Exists(filePath))
                {
                    var content = File.ReadAllText(filePath);

                    // A missing, blank or unparseable file leaves the empty dictionary, so every
                    // item counts as never shown and never suppressed.
                    if (string.IsNullOrWhiteSpace(content) == false)
                    {
                        try
                        {
                            _newsItemInfos = SerializationHelpers.FromJson<Dictionary<long, NewsItemInfo>>(content);
                        }
                        catch
                        {
                            // Ignore
                        }
                    }
                }
            }
        }

        private void Save()
        {
            lock (_newsItemInfos)
            {
                var filePath = GetNewsItemInfosFilePath();

                try
                {
                    // The whole dictionary is written each time, indented; a failed write is
                    // swallowed and the change then lives only in memory for this process.
                    var content = SerializationHelpers.ToJson(_newsItemInfos, true);

                    File.WriteAllText(filePath, content);
                }
                catch
                {
                    // Ignore
                }
            }
        }

        private static string GetNewsItemInfosFilePath()
        {
            // Uses the directory of the executing assembly's file location.
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), NewsItemInfosFileName);
        }

        #endregion
        public void SetShown(long id)
        {
            GetOrCreateNewsItemInfo(id).SetShown();

            Save();
        }

        public void SetSuppressed(long id)
        {
            GetOrCreateNewsItemInfo(id).SetSuppressed();

            Save();
        }

        public bool ShouldShow(OrillaVesselServerConfigurationNewsItem newsItem)
        {
            var newsItemInfo = GetOrCreateNewsItemInfo(newsItem.Id);

            // Both dates are compared with DateTime.UtcNow, so they are expected in UTC. Example:
            // an item that started a day ago, has no EndDate, is not suppressed and has not been
            // shown in this process returns true. After SetShown it returns false until the
            // process restarts. After SetSuppressed it also returns false in later runs, as long
            // as the file keeps the entry.
            if ((newsItemInfo.SuppressedOn == null) &&
                (newsItemInfo.ShownInThisProcess == false) &&
                ((newsItem.StartDate == null) || (newsItem.StartDate < DateTime.UtcNow)) &&
                ((newsItem.EndDate == null) || (newsItem.EndDate > DateTime.UtcNow)))
            {
                return true;
            }

            return false;
        }
    }
}
