/*
 * Finds message files whose header block has a line that starts with a given field name and
 * contains a given value, compared without regard to case. One entry point checks caller-supplied
 * name and path pairs and returns the matching names. The other scans every file directly inside a
 * folder and returns database file names. Both rely on FileHasHeader, which reads line by line and
 * stops at the first empty line.
 */
using System.Collections.Generic;
using System.IO;

namespace GaldaTro.Orilla.Vessel.Server.Imap.Helpers
{
    internal class FindInMessageFilesHelper
    {
        /// <summary>
        /// A null list yields an empty result. Pairs whose path is null, empty or no longer on disk
        /// are skipped, and the caller's name for each match is kept.
        /// </summary>
        public List<string> FileContainingHeaderValueAt(IList<KeyValuePair<string,string>> namesAndPaths, string field, string value)
        {
            var nameAndPaths = new List<string>();
            
            if(namesAndPaths == null) return nameAndPaths;

            foreach (var kvp in namesAndPaths)
            {
                if (string.IsNullOrEmpty(kvp.Value)) continue;

                if (!File.Exists(kvp.Value) || !FileHasHeader(kvp.Value, field, value)) continue;
                
                   nameAndPaths.Add(kvp.Key);
            }
            
            return nameAndPaths;
        }

        public List<string> FileContainingHeaderValue(string folder, string field, string value)
        {
            var nameAndPaths = new List<string>();

            var files = Directory.GetFiles(folder);

            foreach (var file in files)
            {
                if (!FileHasHeader(file, field, value)) continue;
                nameAndPaths.Add(CleanFileName(file));
            }

            return nameAndPaths;
        }

        /// <summary>
        /// GetFileNameForDatabase keeps the text before the first dot. A name with no dot makes
        /// Substring throw, and the full path is then returned unchanged.
        /// </summary>
        string CleanFileName(string file)
        {
            // reduce the on disk file path (eg ...\Orilla.Imap.Mail\Inbox\f47e9f9c0.eml) down to the database file name ( f47e9f9c0)
            try
            {
                return ImapFolderHelper.GetFileNameForDatabase(new FileInfo(file));
            }
            catch
            {
            }

            return file;
        }

        /// <summary>
        /// Any read error counts as no match, so an unreadable file is left out of the results.
        /// </summary>
        private bool FileHasHeader(string file, string field, string value)
        {
            field = field.ToUpperInvariant();
            value = value.ToUpperInvariant();

            try
            {
                foreach (var line in File.ReadLines(file))
                {
                    if (line.Length < 1) return false; // assume once we hit a carriage return we are done reading header lines

                    // Example: field "Subject" and value "hello" match the line "SUBJECT: Hello
                    // there". The value may sit anywhere on the line, including inside the field
                    // name itself.
                    if (line.ToUpperInvariant().StartsWith(field) && line.ToUpperInvariant().Contains(value))
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
