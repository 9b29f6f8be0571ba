/*
 * Holds a mailbox's folders as items keyed by full path, compared case-insensitively in the
 * current culture, and answers IMAP folder queries over them. AddItem keeps the paths unique, and
 * the filtering methods build new structures that hold the same item objects. FilterByPath turns
 * IMAP LIST wildcards into a regex, and ResponseName picks the spelling of a folder name to send
 * back.
 */
using GaldaTro.Orilla.Common.Models.Queryable;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GaldaTro.Orilla.Vessel.Server.Imap.Models
{
    public class FolderStructure : Queryable<FolderStructureItem>
    {
        public FolderStructure()
            : base(new List<FolderStructureItem>())
        {
        }

        public const char PathSeparator = '/';

        public void ClearItems()
        {
            this.Items.Clear();
        }

        public void AddItem(FolderStructureItem item)
        {
            // A duplicate path, even in a different case, is dropped, so the first item added for
            // a path wins.
            if (ContainsItemByPath(item.FullPath)) { return; }
            this.Items.Add(item);
        }

        public IEnumerable<string> GetPaths()
        {
            foreach (var item in this.Items)
            {
                yield return item.FullPath;
            }
        }

        /// <summary>
        /// Returns the Items collection itself, not a copy.
        /// </summary>
        public IEnumerable<FolderStructureItem> GetItems()
        {
            return this.Items;
        }

        public void RemoveItemByPath(string fullPath)
        {
            this.Items.RemoveAll(i => CompareStrings(i.FullPath, fullPath));
        }

        public bool ContainsItemByPath(string fullPath)
        {
            return this.Items.Any(i => CompareStrings(i.FullPath, fullPath));
        }

        public bool TryGetByPath(string fullPath, out FolderStructureItem item)
        {
            item = this.Items.FirstOrDefault(i => CompareStrings(i.FullPath, fullPath));
            return item != null;
        }

        /// <summary>
        /// Lazy; each item must have a MailFolder, or enumeration throws.
        /// </summary>
        public IEnumerable<int> GetIds()
        {
            foreach (var item in this.Items)
            {
                yield return item.MailFolder.Id;
            }
        }

        public FolderStructure FilterIsSubscribed()
        {
            var folderStructure = new FolderStructure();
            foreach (var item in this.Items.Where(x => x.MailFolder.IsSubscribed))
            {
                folderStructure.AddItem(item);
            }
            return folderStructure;
        }

        public FolderStructure GetRootFolders()
        {
            var folderStructure = new FolderStructure();
            foreach (var item in this.Items.Where(i => i.PathDepth == 0).ToList())
            {
                folderStructure.AddItem(item);
            }

            return folderStructure;
        }

        /// <summary>
        /// Convert 'fullPath' into LumiSoft 'folder' parameter
        /// </summary>
        /// <param name="fullPath">Full path of the folder such as 'Moved/Sent/2018/SomeSubfolder'</param>
        /// <returns>LumiSoft folder parameter</returns>
        public static string ResponseName(string fullPath, string filter)
        {
            // With no filter, or a filter that has a wildcard, the stored path is returned
            // unchanged.
            if (string.IsNullOrEmpty(filter) || filter.Contains("%") || filter.Contains("*"))
            {
                return fullPath;
            }

            // For an exact, case-insensitive match the client's own spelling is echoed: path
            // "Sent" with filter "sent" gives "sent". INBOX in any case keeps the stored spelling,
            // so "Inbox" with filter "inbox" gives "Inbox".
            if (CompareStrings(fullPath, filter) && !CompareStrings(fullPath, "INBOX"))
            {
                return filter;
            }

            return fullPath;
        }

        public FolderStructure FilterByPath(string filter)
        {
            var list = new List<FolderStructureItem>();
            // Without "%" or "*" the filter is treated as an exact, case-insensitive name, and no
            // regex is built.
            bool matchAll = !filter.Contains("%") && !filter.Contains("*");
            var filterRegexString = GetRegexFromFilter(filter);
            var regex = matchAll ? null : new Regex(filterRegexString, RegexOptions.IgnoreCase);
            foreach (var item in this.Items)
            {
                if (matchAll)
                {
                    if (CompareStrings(item.FullPath, filter))
                    {
                        list.Add(item);
                    }
                }
                else
                {
                    if (regex.IsMatch(item.FullPath))
                    {
                        list.Add(item);
                    }
                }
            }

            var result = new FolderStructure();
            foreach (var item in list)
            {
                result.AddItem(item);
            }
            return result;
        }

        private static string GetRegexFromFilter(string filter)
        {
            // Regex.Escape turns "*" into "\*" but leaves "%" alone, which is why the two
            // replacements below look for different text.
            var escaped = Regex.Escape(filter);

            var asterique = escaped.Replace(@"\*", ".*");
            var percent = asterique.Replace("%", $"[^{PathSeparator}]+");
            var regex = "^" + percent + "$";
            return regex;
        }

        // One example when this is needed are: 'INBOX' and 'Inbox'
        private static bool CompareStrings(string a, string b)
        {
            return string.Equals(a, b, System.StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
