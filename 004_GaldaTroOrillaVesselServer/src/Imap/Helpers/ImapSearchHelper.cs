namespace GaldaTro.Orilla.Vessel.Server.Imap.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using LumiSoft.Net;
    using LumiSoft.Net.IMAP;
    using GaldaTro.Orilla.Vessel.Server.Imap.Models;
    using SQLite;

    /// <summary>
    /// Exposes the <see cref="WhereCriteria"/> extension method used to match search criteria for emails.
    /// </summary>
    public static class ImapSearchHelper
    {
        /// <summary>
        /// Returns a query that filters the specified criteria using the <see cref="IMAP_Search_Key"/>.
        /// </summary>
        /// <param name="query">Async query object to filter.</param>
        /// <param name="key">IMAP search key.</param>
        /// <param name="user">User to verify (added for internal logging)</param>
        /// <param name="mailFolder">Current folder of mailbox (id)</param>
        /// <exception cref="ArgumentNullException">If <paramref name="key"/> is null.</exception>
        /// <exception cref="NotImplementedException">
        /// If one of the search keys (or combination) is not supported.
        /// Special cases: Body (content-based searching is not supported at this time).
        /// </exception>
        public static AsyncRawTableQuery<MailMessage> WhereCriteria(this AsyncRawTableQuery<MailMessage> query, IMAP_Search_Key key, ImapUser user, MailFolder mailFolder = null)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            // Convert the IMAP search key / criterias to an equivalent raw SQL query

            string where = ToWhereClause(key, user, mailFolder, out object[] values);
            // The clause and its parameter array must stay paired: every "?" in the text is filled
            // positionally from values, so the order in which sub-keys append parameters must
            // match the order their clauses appear.
            query = query.RawQuery(new RawWhereQuery(where, values));

            return query;
        }

        /// <summary>
        /// Gets a query where-clause string that filters the specified criteria using the <see cref="IMAP_Search_Key"/>.
        /// </summary>
        /// <param name="key">IMAP search key.</param>
        /// <param name="parameters">Values that are part of the where clause.</param>
        /// <exception cref="ArgumentNullException">If <paramref name="key"/> is null.</exception>
        /// <exception cref="NotImplementedException">
        /// If one of the search keys (or combination) is not supported.
        /// Special cases: Body (content-based searching is not supported at this time).
        /// </exception>
        public static string ToWhereClause(IMAP_Search_Key key, ImapUser user, MailFolder mailFolder, out object[] parameters)
        {
            // Convert the IMAP search key / criterias to an equivalent raw SQL query

            string where = GetRawQuery(key, user, mailFolder, out parameters);

            return where;
        }

        /// <summary>
        /// Formats the specified date for queries.
        /// </summary>
        /// <param name="date">Date value.</param>
        /// <returns>String representing the date value in Universal ISO format: "2015-04-06 13:32:34"</returns>
        internal static string SqlDate(DateTime date)
        {
            // Format as string to enable converting date values to string on query execution.

            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks the specified condition for a sequence set.
        /// </summary>
        /// <param name="column">Where column to apply.</param>
        /// <param name="ranges">Range to filter on.</param>
        /// <param name="largest">Max value.</param>
        /// <returns>Where-clause condition (raw query).</returns>
        /// <exception cref="Exception">Sequence set query could not be generated.</exception>
        private static string RangeCondition(string column, IEnumerable<Range_long> ranges, string largest)
        {
            // Generate a query segment for the valid/equivalent IMAP sequence set values, for detailed info please refer to RFC 3501, 6.4.4.  SEARCH Command
            // https://tools.ietf.org/html/rfc3501#section-6.4.4

            var sequenceSet = new List<string>();

            // Every range contributes one condition; an empty set leaves the list empty and throws
            // below.
            foreach (Range_long range in ranges)
            {
                // Sequence set value may include wildcards ("*"), which represent the last/largest value.
                string start = range.Start == long.MaxValue ? largest : range.Start.ToString(CultureInfo.InvariantCulture);
                // long.MaxValue is how the sequence-set parser represents "*".
                string end = range.End == long.MaxValue ? largest : range.End.ToString(CultureInfo.InvariantCulture);

                // Generate a query segment that matches a single mail message (on conflict or if both start / end values were wildcards).
                if (start == end)
                {
                    // Covers single values and ranges like "*:*" where both ends resolve to the
                    // same expression text.
                    sequenceSet.Add(column + " = " + start);
                }
                else
                {
                    // MIN/MAX lets reversed ranges such as "10:3" match 3 through 10, as IMAP
                    // allows either order.
                    sequenceSet.Add(column + " BETWEEN MIN(" + start + ", " + end + ") AND MAX(" + start + ", " + end + ")");
                }
            }

            if (sequenceSet.Count == 0)
            {
                throw new Exception("Sequence set query could not be generated");
            }

            // Parentheses keep the OR list from mixing with the enclosing clause.
            return "(" + string.Join(" OR ", sequenceSet) + ")";
        }

        /// <summary>
        /// Gets a raw SQLite query / statement from the <see cref="IMAP_Search_Key"/>.
        /// </summary>
        /// <param name="key">IMAP search key.</param>
        /// <param name="user">User to verify (added for internal logging)</param>
        /// <param name="mailFolder">Current folder of mailbox (id)</param>
        /// <param name="parameters">Output parameters belonging to the raw SQLite query</param>
        /// <returns>Raw SQLite query statement.</returns>
        private static string GetRawQuery(IMAP_Search_Key key, ImapUser user, MailFolder mailFolder, out object[] parameters)
        {
            // Convert the IMAP search key to an SQLite query string

            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            // Keys with no placeholders leave parameters null; callers that merge sub-results skip
            // null arrays rather than treating them as empty.
            parameters = null;

            // Recursively handle nested search key groups
            if (key is IMAP_Search_Key_Group group)
            {
                string where = string.Empty;
                var allValues = new List<object>();

                // An empty group yields an empty clause string and an empty parameter array, so
                // the caller receives "()" when nested.
                for (int i = 0; i < group.Keys.Count; i++)
                {
                    if (i > 0)
                    {
                        where += " AND ";
                    }

                    where += "(" + GetRawQuery(group.Keys[i], user, mailFolder, out object[] values) + ")";

                    if (values != null)
                    {
                        allValues.AddRange(values);
                    }
                }

                parameters = allValues.ToArray();

                return where;
            }
            else if (key is IMAP_Search_Key_Not not)
            {
                // NOT reuses the child's parameters unchanged, since it adds no placeholders of
                // its own.
                return "NOT IFNULL((" + GetRawQuery(not.SearchKey, user, mailFolder, out parameters) + "), 0)";
            }
            else if (key is IMAP_Search_Key_All)
            {
                // Matches every stored row, assuming ids start at 1.
                return "\"Id\" > 0";
            }
            else if (key is IMAP_Search_Key_Answered)
            {
                // Flags are matched as substrings of one text column, so a keyword whose name
                // contains "Answered" would also match here.
                return "\"Flags\" LIKE '%Answered%'";
            }
            else if (key is IMAP_Search_Key_Before before)
            {
                // Only the calendar day is used; time of day is dropped, so BEFORE 2015-04-06
                // 14:00 compares against "2015-04-06 00:00:00".
                parameters = new object[] { SqlDate(before.Date.Date) };

                return "\"InternalDate\" < ?";
            }
            else if (key is IMAP_Search_Key_Bcc bcc)
            {
                string value = TrimForSearch(bcc.Value);

                parameters = new object[] { value };

                // The value is bound as a parameter and wrapped with '%' in SQL, so quotes in the
                // value cannot break out of the literal; LIKE wildcards in the value still act as
                // wildcards.
                return "\"HeaderBcc\" like '%' || ? || '%'";
            }
            else if (key is IMAP_Search_Key_Body)
            {
                throw new NotImplementedException("Searching based on body content is not supported");
            }
            else if (key is IMAP_Search_Key_Cc cc)
            {
                string value = TrimForSearch(cc.Value);

                parameters = new object[] { value };

                return "\"HeaderCc\" like '%' || ? || '%'";
            }
            else if (key is IMAP_Search_Key_Deleted)
            {
                return "\"Flags\" LIKE '%Deleted%'";
            }
            else if (key is IMAP_Search_Key_Draft)
            {
                return "\"Flags\" LIKE '%Draft%'";
            }
            else if (key is IMAP_Search_Key_Flagged)
            {
                return "\"Flags\" LIKE '%Flagged%'";
            }
            else if (key is IMAP_Search_Key_From from)
            {
                string value = TrimForSearch(from.Value);

                parameters = new object[] { value };

                return "\"HeaderFrom\" like '%' || ? || '%'";
            }
            else if (key is IMAP_Search_Key_Header header)
            {
                // Convert generic header queries (e.g. "Message-Id: <123@test.entity>") containing a more basic set of informations

                switch (header.FieldName.ToUpperInvariant())
                {
                    case "FROM":
                        // Known address and subject headers are routed to their indexed columns
                        // instead of scanning files.
                        return GetRawQuery(new IMAP_Search_Key_From(header.Value), user, mailFolder, out parameters);

                    case "TO":
                        return GetRawQuery(new IMAP_Search_Key_To(header.Value), user, mailFolder, out parameters);

                    case "BCC":
                        return GetRawQuery(new IMAP_Search_Key_Bcc(header.Value), user, mailFolder, out parameters);

                    case "CC":
                        return GetRawQuery(new IMAP_Search_Key_Cc(header.Value), user, mailFolder, out parameters);

                    case "SUBJECT":
                        return GetRawQuery(new IMAP_Search_Key_Subject(header.Value), user, mailFolder, out parameters);

                    case "MESSAGE-ID":
                        return GetMessageIdQuery(user, mailFolder, header, out parameters);
                }

                // Any other header name falls back to scanning message files.
                return GetRawHeaderQuery(user, mailFolder, header, out parameters);
            }
            else if (key is IMAP_Search_Key_Keyword keyword)
            {
                string value = TrimForSearch(keyword.Value);

                parameters = new object[] { value };

                return "\"Flags\" like '%' || ? || '%'";
            }
            else if (key is IMAP_Search_Key_Larger larger)
            {
                parameters = new object[] { larger.Value };

                return "\"Size\" > ?";
            }
            else if (key is IMAP_Search_Key_New)
            {
                // No message is ever reported as NEW or RECENT, so these keys match nothing, while
                // OLD below matches everything.
                return "1 = 0";
            }
            else if (key is IMAP_Search_Key_On on)
            {
                parameters = new object[]
                {
                    SqlDate(on.Date.Date),
                    SqlDate(on.Date.Date.AddDays(1)),
                };

                // ON is a half-open day range: for 2015-04-06 the parameters are "2015-04-06
                // 00:00:00" and "2015-04-07 00:00:00".
                return "\"InternalDate\" >= ? and \"InternalDate\" < ?";
            }
            else if (key is IMAP_Search_Key_Recent)
            {
                return "1 = 0";
            }
            else if (key is IMAP_Search_Key_Seen)
            {
                return "\"Flags\" LIKE '%Seen%'";
            }
            else if (key is IMAP_Search_Key_SentBefore sentBefore)
            {
                parameters = new object[] { SqlDate(sentBefore.Date.Date) };

                return "\"HeaderDate\" < ?";
            }
            else if (key is IMAP_Search_Key_SentOn sentOn)
            {
                parameters = new object[]
                {
                    SqlDate(sentOn.Date.Date),
                    SqlDate(sentOn.Date.Date.AddDays(1)),
                };

                return "\"HeaderDate\" >= ? and \"HeaderDate\" < ?";
            }
            else if (key is IMAP_Search_Key_SentSince sentSince)
            {
                parameters = new object[] { SqlDate(sentSince.Date.Date) };

                return "\"HeaderDate\" >= ?";
            }
            else if (key is IMAP_Search_Key_Since since)
            {
                // Internal date specifies the date and time when the message arrived at the local storage
                parameters = new object[] { SqlDate(since.Date.Date) };

                return "\"InternalDate\" >= ?";
            }
            else if (key is IMAP_Search_Key_Smaller smaller)
            {
                parameters = new object[] { smaller.Value };

                return "\"Size\" < ?";
            }
            else if (key is IMAP_Search_Key_Subject subject)
            {
                string value = TrimForSearch(subject.Value);

                parameters = new object[] { value };

                return "\"HeaderSubject\" like '%' || ? || '%'";
            }
            else if (key is IMAP_Search_Key_Text)
            {
                throw new NotImplementedException("Searching based on body content is not supported");
            }
            else if (key is IMAP_Search_Key_To to)
            {
                string value = TrimForSearch(to.Value);

                parameters = new object[] { value };

                return "\"HeaderTo\" like '%' || ? || '%'";
            }
            else if (key is IMAP_Search_Key_Unseen)
            {
                // A null Flags column means no flags, so it must count as unseen; NOT LIKE alone
                // yields NULL for such rows and would drop them.
                return "\"Flags\" IS NULL OR \"Flags\" NOT LIKE '%Seen%'";
            }
            else if (key is IMAP_Search_Key_Old)
            {
                return "1 = 1";
            }
            else if (key is IMAP_Search_Key_Unanswered)
            {
                return "\"Flags\" IS NULL OR \"Flags\" NOT LIKE '%Answered%'";
            }
            else if (key is IMAP_Search_Key_Undeleted)
            {
                return "\"Flags\" IS NULL OR \"Flags\" NOT LIKE '%Deleted%'";
            }
            else if (key is IMAP_Search_Key_Undraft)
            {
                return "\"Flags\" IS NULL OR \"Flags\" NOT LIKE '%Draft%'";
            }
            else if (key is IMAP_Search_Key_Unflagged)
            {
                return "\"Flags\" IS NULL OR \"Flags\" NOT LIKE '%Flagged%'";
            }
            else if (key is IMAP_Search_Key_SeqSet seqSet)
            {
                // Sequence ids need to be re-assigned

                if (mailFolder == null)
                {
                    // Sequence numbers are relative to one folder, so they cannot be computed
                    // without it.
                    throw new ArgumentException("Argument is not nullable for SeqSet Search Key", nameof(mailFolder));
                }

                // Sequence numbers are rebuilt as 1..n ordered by Id within the folder, so they
                // shift whenever a lower-id message leaves the folder. The folder id is an integer
                // concatenated into the SQL, not a parameter.
                string sqlInternalnumbering = "SELECT ROW_NUMBER() OVER (ORDER BY Id) AS SeqNo, Id FROM MailMessage WHERE FolderId = " + mailFolder.Id;
                // "*" in a sequence set becomes the folder's message count, i.e. the highest
                // sequence number.
                string largest = "(SELECT COUNT(*) FROM MailMessage WHERE FolderId = " + mailFolder.Id + ")";

                return "Id IN (SELECT Id FROM (" + sqlInternalnumbering + ") WHERE " + RangeCondition("SeqNo", seqSet.Value.Items, largest) + ")";
            }
            else if (key is IMAP_Search_Key_Uid uid)
            {
                // "*" in a UID set becomes the largest Id, or 0 for an empty table; without a
                // folder the maximum spans all folders.
                string largest = mailFolder != null ?
                    "(SELECT IFNULL(MAX(Id), 0) FROM MailMessage WHERE FolderId = " + mailFolder.Id + ")" :
                    "(SELECT IFNULL(MAX(Id), 0) FROM MailMessage)";

                return RangeCondition("Id", uid.Value.Items, largest);
            }
            else if (key is IMAP_Search_Key_Or or)
            {
                // Combine the or-clause as a group / nested query

                var values = new List<object>();

                // Parameters are appended in clause order: all of the first key's, then the
                // second's, matching the "?" order in the returned text.
                string where1 = GetRawQuery(or.SearchKey1, user, mailFolder, out object[] values1);
                if (values1 != null)
                {
                    values.AddRange(values1);
                }

                string where2 = GetRawQuery(or.SearchKey2, user, mailFolder, out object[] values2);
                if (values2 != null)
                {
                    values.AddRange(values2);
                }

                parameters = values.ToArray();

                return "(" + where1 + ") OR (" + where2 + ")";
            }

            // Reached by any key type not handled above, including new key types added to the
            // library.
            throw new NotImplementedException($"Operation [{key.GetType()}] is not supported at this time");
        }

        /// <summary>
        /// Gets the message identifier query. Checks if file on disk matches the Message-Id header value.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="mailFolder">The mail folder.</param>
        /// <param name="header">The header.</param>
        /// <param name="parameters">Output parameters belonging to the raw SQLite query</param>
        /// <returns>Where-clause condition (raw query).</returns>
        private static string GetMessageIdQuery(ImapUser user, MailFolder mailFolder, IMAP_Search_Key_Header header, out object[] parameters)
        {
            string param1 = TrimForSearch(header.Value);

            // With no unindexed rows, the Message-Id column alone answers the search.
            IList<MailMessage> rows = GetUnindexedFileNames != null && mailFolder != null ? GetUnindexedFileNames.Invoke(mailFolder) : null;
            if (rows == null || rows.Count == 0)
            {
                parameters = new object[] { param1 };

                return "\"HeaderMessageId\" = ?";
            }

            // NOTE: Only handling unindexed message-ids (same principal, but cannot use the "sql-header" index query for the search to make it faster since we need custom parsing/matching)

            var findHelper = new FindInMessageFilesHelper();
            List<string> names = findHelper.FileContainingHeaderValueAt(ToFilePaths(user, rows), header.FieldName, header.Value);

            // The single parameter belongs to the HeaderMessageId "?" in either returned form.
            parameters = new object[] { param1 };

            string matchClause = FileNameInList(names);
            if (matchClause == null)
            {
                return "\"HeaderMessageId\" = ?";
            }

            // A message matches if its indexed id equals the value or its file was found to carry
            // the header on disk.
            return "(\"HeaderMessageId\" = ? OR " + matchClause + ")";
        }

        private static IList<KeyValuePair<string, string>> ToFilePaths(ImapUser user, IList<MailMessage> rows)
        {
            var candidates = new List<KeyValuePair<string, string>>();

            if (rows == null)
            {
                return candidates;
            }

            foreach (MailMessage row in rows)
            {
                if (row == null || string.IsNullOrEmpty(row.FileName))
                {
                    continue;
                }

                string path;
                try
                {
                    // An ArgumentOutOfRangeException here drops just that row; other exceptions
                    // propagate.
                    path = user.GetMailFilePath(user, row);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Skip if index-path does not belong to the root folder of the user, we only cover imap-files / unindexed here.
                    continue;
                }

                candidates.Add(new KeyValuePair<string, string>(row.FileName, path));
            }

            return candidates;
        }

        private static string FileNameInList(IList<string> names)
        {
            if (names == null)
            {
                return null;
            }

            // Only include safe, explicit file names. The helper already returns base-names,
            // and we extra-check that they do not contain any blank (" ") characters.

            var nameParts = names
                .Where(n => !string.IsNullOrEmpty(n) && SafeFileName.IsMatch(n))
                .Distinct(StringComparer.Ordinal)
                .Select(n => "'" + n + "'")
                .ToList();

            // Names are inlined as quoted literals rather than parameters, so only names passing
            // SafeFileName reach the SQL; duplicates are removed with ordinal comparison. Returns
            // null when nothing qualifies.
            return nameParts.Count == 0 ? null : ("\"FileName\" IN (" + string.Join(",", nameParts) + ")");
        }

        /// <summary>
        /// Gets a generic header query (e.g. "Message-Id: <123@test.entity>").
        /// </summary>
        private static string GetRawHeaderQuery(ImapUser user, MailFolder mailFolder, IMAP_Search_Key_Header header, out object[] parameters)
        {
            // NOTE: Only handling unindexed headers (same principal, but cannot use the "sql-header" index query for the search to make it faster since we need custom parsing/matching)

            var findHelper = new FindInMessageFilesHelper();
            IList<MailMessage> rows = GetFolderFileNames != null && mailFolder != null ? GetFolderFileNames.Invoke(mailFolder) : null;

            // With folder rows, only those files are scanned; otherwise the whole IMAP folder of
            // the user is searched.
            List<string> names = rows != null ?
                findHelper.FileContainingHeaderValueAt(ToFilePaths(user, rows), header.FieldName, header.Value) :
                findHelper.FileContainingHeaderValue(user.GetImapFolder(), header.FieldName, header.Value);

            // Return all matching file names
            parameters = Array.Empty<object>();

            // No matching file means no match, expressed as an always-false clause with no
            // parameters.
            return FileNameInList(names) ?? "1 = 0";
        }

        /// <summary>
        /// Strips leading and trailing quotes from a search value.
        /// </summary>
        private static string TrimForSearch(string str)
        {
            // Removes any run of leading and trailing " and ' characters, e.g. "\"'abc'\"" becomes
            // "abc"; quotes inside the value stay.
            return str.TrimStart(CharactersToTrim).TrimEnd(CharactersToTrim);
        }

        /// <summary>
        /// Interface negotiation; method used to fetch mk-data / File names (with complete file path, e.g "C:\dir\filename.mk").
        /// </summary>
        internal static Func<MailFolder, IList<MailMessage>> GetUnindexedFileNames;

        /// <summary>
        /// Interface negotiation; method used to fetch mk-data / File names (with complete file path, e.g "C:\dir\filename.mk").
        /// </summary>
        internal static Func<MailFolder, IList<MailMessage>> GetFolderFileNames;

        /// <summary>
        /// Strip quotes to prevent sqlite from interpreting it as an IDENTIFIER instead of an STRING. If not, the only way to escape them is to use RTRIM("ABC", '"'), which is significantly slower.
        /// </summary>
        private static readonly char[] CharactersToTrim = new char[] { '"', '\'' };

        /// <summary>
        /// Safe characters for inlined "IN (...)" lists. Only accept even more explicit file names.
        /// </summary>
        private static readonly Regex SafeFileName = new Regex(@"\A[A-Za-z0-9._-]+\z");
    }
}
