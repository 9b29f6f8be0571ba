// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the COPYUID response code (RFC 4315).

using System.Globalization;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// COPYUID: the UIDVALIDITY of the target mailbox, the source UIDs and the UIDs of the copies, in the same
    /// order (RFC 4315).
    /// </summary>
    public class IMAP_t_orc_CopyUid : IMAP_t_orc
    {
        private readonly long targetUidValidity;
        private readonly IMAP_t_SeqSet sourceSeqSet;
        private readonly IMAP_t_SeqSet targetSeqSet;

        /// <summary>
        /// Initializes the code.
        /// </summary>
        /// <param name="targetUidValidity">UIDVALIDITY of the target mailbox.</param>
        /// <param name="sourceSeqSet">UIDs of the copied messages.</param>
        /// <param name="targetSeqSet">UIDs of the copies.</param>
        public IMAP_t_orc_CopyUid(long targetUidValidity, IMAP_t_SeqSet sourceSeqSet, IMAP_t_SeqSet targetSeqSet)
        {
            this.targetUidValidity = targetUidValidity;
            this.sourceSeqSet = sourceSeqSet;
            this.targetSeqSet = targetSeqSet;
        }

        /// <inheritdoc />
        internal override string ToWire()
        {
            return "COPYUID " + this.targetUidValidity.ToString(CultureInfo.InvariantCulture) + " " + this.sourceSeqSet + " " + this.targetSeqSet;
        }
    }
}
