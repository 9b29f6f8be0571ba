// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the APPENDUID response code (RFC 4315).

using System.Globalization;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// APPENDUID: the UIDVALIDITY of the target mailbox and the UID the appended message got (RFC 4315).
    /// </summary>
    public class IMAP_t_orc_AppendUid : IMAP_t_orc
    {
        private readonly long uidValidity;
        private readonly long uid;

        /// <summary>
        /// Initializes the code.
        /// </summary>
        /// <param name="uidValidity">UIDVALIDITY of the target mailbox.</param>
        /// <param name="uid">UID of the appended message.</param>
        public IMAP_t_orc_AppendUid(long uidValidity, long uid)
        {
            this.uidValidity = uidValidity;
            this.uid = uid;
        }

        /// <inheritdoc />
        internal override string ToWire()
        {
            return "APPENDUID " + this.uidValidity.ToString(CultureInfo.InvariantCulture) + " " + this.uid.ToString(CultureInfo.InvariantCulture);
        }
    }
}
