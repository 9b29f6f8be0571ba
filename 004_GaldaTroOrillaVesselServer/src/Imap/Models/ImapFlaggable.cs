/*
 * Stores IMAP flags as one "|"-joined string in Flags, and every edit reads the list through
 * GetFlags and writes it back through SetFlags.
 */
using System.Collections.Generic;
using System.Linq;

namespace GaldaTro.Orilla.Vessel.Server.Imap.Models
{
    public abstract class ImapFlaggable
    {
        private const char SplitChar = '|';
        private const string SplitString = "|";
        private const string RecentFlag = "Recent";

        public string Flags { get; set; }

        public string GetFlagsString()
        {
            return this.Flags ?? string.Empty;
        }

        public void AddFlag(string flag)
        {
            var flags = this.GetFlags().ToList();
            flags.Add(flag);
            this.SetFlags(flags.ToArray());
        }

        public void ClearFlags()
        {
            this.Flags = "";
        }

        public bool ContainsFlag(string flag)
        {
            return this.GetFlags().Contains(flag);
        }

        public IEnumerable<string> GetFlags()
        {
            // Empty entries and any "Recent" flag, in any case, are dropped, so "\Seen|Recent|"
            // reads as just "\Seen", and a later add or remove also erases Recent from Flags.
            var flags = GetFlagsString().Split(new char[] { SplitChar }, System.StringSplitOptions.RemoveEmptyEntries)
                .Where(f => !string.Equals(f, RecentFlag, System.StringComparison.OrdinalIgnoreCase));
            return flags;
        }

        public void RemoveFlag(string flag)
        {
            var flags = this.GetFlags().ToList();
            // Removes only the first exact, case-sensitive match; AddFlag likewise adds a flag
            // without checking for duplicates.
            flags.Remove(flag);
            this.SetFlags(flags.ToArray());
        }

        public void SetFlags(string[] flags)
        {
            this.Flags = string.Join(SplitString, flags.Where(f => !string.IsNullOrEmpty(f)));
        }
    }
}
