/*
 * Turns a flat list of mail folders, each linked to its parent by Id, into a FolderStructure of
 * items that each carry a slash-joined full path and a nesting depth. Callers call SetMailFolders,
 * then Build, then GetFolderStructure. Build indexes the folders by Id and adds root folders under
 * their own names. ProcessSubFolder then walks each other folder up to an ancestor that already
 * has a path and adds the missing levels from the top down.
 */
using GaldaTro.Orilla.Vessel.Server.Imap.Models;
using System.Collections.Generic;
using System.Linq;

namespace GaldaTro.Orilla.Vessel.Server.Imap.Helpers {
    public class FolderStructureBuilder {
        /// <summary>
        /// Stays null until Build runs, and GetFolderStructure checks for that.
        /// </summary>
        private FolderStructure _folderStructure;

        private Dictionary<int, MailFolder> _idLookup;

        private List<MailFolder> _mailFolders;

        /// <summary>
        /// Folder Id to full path; it also marks folders as already added, so none is added twice.
        /// </summary>
        private Dictionary<int, string> _pathLookup;

        public FolderStructureBuilder Build() {
            // All state is rebuilt here, so calling Build again starts over from the current
            // folder list.
            _idLookup = new Dictionary<int, MailFolder>();
            _pathLookup = new Dictionary<int, string>();
            _folderStructure = new FolderStructure();
            foreach (var folder in _mailFolders) {
                // Dictionary.Add throws if two folders share an Id.
                _idLookup.Add(folder.Id, folder);
            }

            foreach (var folder in _mailFolders.Where(m => m.ParentId == null)) {
                _pathLookup.Add(folder.Id, folder.Name);
                _folderStructure.AddItem(new FolderStructureItem {
                    FullPath = folder.Name,
                    PathDepth = 0,
                    MailFolder = folder
                });
            }

            foreach (var folder in _mailFolders.Where(m => m.ParentId != null)) {
                ProcessSubFolder(folder);
            }

            return this;
        }

        public FolderStructure GetFolderStructure() {
            if (_folderStructure == null) {
                throw new System.InvalidOperationException("You have to call Build() before fetching the built paths");
            }

            return _folderStructure;
        }

        public FolderStructureBuilder SetMailFolders(IEnumerable<MailFolder> mailFolders) {
            // Sorting by Id makes the order in which subfolders are processed repeatable.
            _mailFolders = mailFolders.OrderBy(m => m.Id).ToList();
            return this;
        }

        /// <summary>
        /// Example: Inbox(1, root), Work(5, parent 1), Q1(3, parent 5). Id 3 comes first, collects
        /// [Q1, Work] and stops at Inbox, then adds "Inbox/Work" and "Inbox/Work/Q1". Id 5 then
        /// returns early.
        /// </summary>
        private void ProcessSubFolder(MailFolder subFolder) {
            if (_pathLookup.ContainsKey(subFolder.Id)) {
                return;
            }

            var folderHierarchy = new List<MailFolder>();
            var visitedIds = new HashSet<int>();
            var currentFolder = subFolder;
            // Climbs parents until it reaches one with a known path, collecting the folders in
            // between.
            while (!_pathLookup.ContainsKey(currentFolder.Id)) {
                if (currentFolder.ParentId == null) {
                    return;
                }

                // A repeated Id means a parent cycle, so the whole chain is left out.
                if (!visitedIds.Add(currentFolder.Id)) {
                    return;
                }

                folderHierarchy.Add(currentFolder);
                // A parent Id that isn't in the list leaves the chain out as well.
                if (!_idLookup.TryGetValue(currentFolder.ParentId.Value, out currentFolder)) {
                    return;
                }
            }

            // Runs from the topmost collected folder downward, so each parent's path exists before
            // its child's.
            for (var i = folderHierarchy.Count - 1; i >= 0; i--) {
                var folder = folderHierarchy[i];
                var currentPath = $"{_pathLookup[folder.ParentId.Value]}/{folder.Name}";
                // Depth is the number of slashes, so "Inbox/Work/Q1" gives 2.
                _folderStructure.AddItem(new FolderStructureItem {
                    FullPath = currentPath,
                    PathDepth = currentPath.Count(s => s == '/'),
                    MailFolder = folder
                });
                _pathLookup.Add(folder.Id, currentPath);
            }
        }
    }
}
