/*
 * Holds one mailbox's sent-message and sent-byte counters for the current day, week and month,
 * serialized as JSON. AddMessage and Cleanup call CheckForRollover first, which zeroes each
 * counter whose period has changed since LastUpdate and then moves LastUpdate forward;
 * RemoveMessage decrements without a rollover.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Models.Statistics
{
	public class MailboxMessagingStatisticsMailbox : EntityBase
	{
		public void AddMessage(uint MessageSize)
		{
			var adjustmentTime = DateTime.UtcNow;
			CheckForRollover(adjustmentTime);
			SentDay++;
			SentWeek++;
			SentMonth++;
			SentBytesDay += MessageSize;
			SentBytesWeek += MessageSize;
			SentBytesMonth += MessageSize;
			LastUpdate = adjustmentTime;
		}

		public void CheckForRollover(DateTime rollovertime)
		{
			// Comparing day, month and year means 31 January to 1 February resets both the day and
			// the month counts.
			if (LastUpdate.Day != rollovertime.Day || LastUpdate.Month != rollovertime.Month || LastUpdate.Year != rollovertime.Year)
			{
				SentDay = 0;
				SentBytesDay = 0;
			}
			if (LastUpdate.Month != rollovertime.Month || LastUpdate.Year != rollovertime.Year)
			{
				SentMonth = 0;
				SentBytesMonth = 0;
			}

			// Week numbers use the current culture's calendar, week rule and first weekday, so the
			// same dates can roll over differently under another culture; a change of year always
			// resets the week.
			var myDfi = DateTimeFormatInfo.CurrentInfo;
			var myCal = myDfi.Calendar;

			if (myCal.GetWeekOfYear(LastUpdate, myDfi.CalendarWeekRule, myDfi.FirstDayOfWeek) != myCal.GetWeekOfYear(rollovertime, myDfi.CalendarWeekRule, myDfi.FirstDayOfWeek) ||
				 LastUpdate.Year != rollovertime.Year)
			{
				SentWeek = 0;
				SentBytesWeek = 0;
			}

			LastUpdate = rollovertime;
		}

		public void RemoveMessage(uint MessageSize)
		{
			// Each counter stops at zero; a byte counter equal to or below MessageSize becomes 0.
			SentDay = SentDay > 0 ? SentDay - 1 : 0;
			SentWeek = SentWeek > 0 ? SentWeek - 1 : 0;
			SentMonth = SentMonth > 0 ? SentMonth - 1 : 0;
			SentBytesDay = SentBytesDay > MessageSize ? SentBytesDay - MessageSize : 0;
			SentBytesWeek = SentBytesWeek > MessageSize ? SentBytesWeek - MessageSize : 0;
			SentBytesMonth = SentBytesMonth > MessageSize ? SentBytesMonth - MessageSize : 0;
			LastUpdate = DateTime.UtcNow;;
		}

		public void Reset()
		{
			LastUpdate = DateTime.UtcNow;
			SentDay = 0;
			SentBytesDay = 0;

			SentWeek = 0;
			SentBytesWeek = 0;

			SentMonth = 0;
			SentBytesMonth = 0;
		}

		/// <summary>
		/// Only message counts are checked, not byte counts.
		/// </summary>
		public bool IsUnused()
		{
			if (SentMonth == 0 && SentWeek == 0 && SentDay == 0)
				return true;

			return false;
		}

		#region server identity info

		[JsonProperty("mailboxUid")]
		public long MailboxUid { get; set; }

		#endregion

		[JsonProperty("lastUpdate")]
		public DateTime LastUpdate { get; set; }

		#region Statistics

		[JsonProperty("sentday")]
		public uint SentDay { get; set; }

		[JsonProperty("sentbytesday")]
		public uint SentBytesDay { get; set; }

		[JsonProperty("sentweek")]
		public uint SentWeek { get; set; }

		[JsonProperty("sentbytesweek")]
		public uint SentBytesWeek { get; set; }

		[JsonProperty("sentmonth")]
		public uint SentMonth { get; set; }

		[JsonProperty("sentbytesmonth")]
		public uint SentBytesMonth { get; set; }

		#endregion
	}
}
