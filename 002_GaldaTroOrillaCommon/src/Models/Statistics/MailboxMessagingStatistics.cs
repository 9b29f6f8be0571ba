/*
 * Keeps per-mailbox counts of sent messages and bytes in one process-wide instance, persisted as
 * JSON in the application root directory. The static constructor creates the instance and loads
 * the file. AddMessageStats finds or creates a mailbox entry through GetMailBox, updates its
 * counters and rewrites the whole file. Cleanup rolls every entry's periods forward to the current
 * UTC time, drops entries whose message counts are all zero and saves only when it removed any.
 * GetMessageSize estimates a message's size from its decoded MIME parts.
 */
using System;
using System.IO;
using System.Text;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Containers;
using FrameworkClasses.Helpers;
using MimeKit;
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Models.Statistics
{
	public class MailboxMessagingStatistics : EntityBase
	{
		private static readonly MailboxMessagingStatistics _Instance;
		private const string FileName = "GaldaTro.Orilla.Vessel.Server.MailboxMessagingStatistics.json";

		public IServiceLogger Logger;

		private ThreadSafeList<MailboxMessagingStatisticsMailbox> _mailboxes;

		public static MailboxMessagingStatistics Instance
		{
			get { return _Instance; }
		}


		static MailboxMessagingStatistics()
		{
			_Instance = new MailboxMessagingStatistics();
			_Instance.Load();
		}

		[JsonProperty("mailboxes")]
		public ThreadSafeList<MailboxMessagingStatisticsMailbox> Mailboxes
		{
			get
			{
				lock (SyncRoot)
				{
					return _mailboxes;
				}
			}
			set
			{
				lock (SyncRoot)
				{
					if (_mailboxes == value)
						return;

					_mailboxes = value;
				}

				// The change notification is raised outside the lock, and only when the list
				// reference actually changes.
				TriggerOnPropertyChanged(nameof(Mailboxes), value);
			}
		}

		public void Load()
		{
			var filename = Path.Combine(EnvironmentHelper.GetApplicationRootDirectory(), FileName);
			if (File.Exists(filename))
			{
				try
				{
					// The file is read into a separate instance; its list is adopted here, and the
					// instance is then passed to Update.
					var instance = SerializationHelpers.FromJson<MailboxMessagingStatistics>(File.ReadAllText(filename, Encoding.UTF8));
					// A file without a mailboxes value gives a null list, replaced with an empty
					// one so later lookups can enumerate it.
					if (instance.Mailboxes == null)
						instance.Mailboxes = new ThreadSafeList<MailboxMessagingStatisticsMailbox>();
					Mailboxes = instance.Mailboxes;
					Update(instance);
				}
				catch (Exception exception)
				{
					// Read and parse errors are caught and are logged only when a Logger has been
					// set.
					if (Logger != null)
						Logger.LogException(exception, "Could not load maibox statisctics from file \"" + filename + "\"");
				}
			}
			else
			{
				Mailboxes = new ThreadSafeList<MailboxMessagingStatisticsMailbox>();
			}
		}

		public void Save()
		{
			var filename = Path.Combine(EnvironmentHelper.GetApplicationRootDirectory(), FileName);

			try
			{
				// Serializing under SyncRoot keeps the Mailboxes setter from swapping the list
				// during the write.
				lock (SyncRoot)
				{
					File.WriteAllText(filename, SerializationHelpers.ToJson(this, true), Encoding.UTF8);
				}
			}
			catch (Exception exception)
			{
				if(Logger != null)
					Logger.LogException(exception, string.Format("Could not save maibox statisctics to file \"{0}\"", filename));
			}
		}

		public void AddMessageStats(uint MailboxUid, uint MessageSize)
		{
			// The file is rewritten for every recorded message.
			GetMailBox(MailboxUid).AddMessage(MessageSize);
			Save();				
		}

		public MailboxMessagingStatisticsMailbox GetMailBox(long mailboxUid)
		{
			// Creates the list on first use so lookups work even when Load never assigned one.
			if (_mailboxes == null)
				_mailboxes = new ThreadSafeList<MailboxMessagingStatisticsMailbox>();

			foreach (var statisticsMailbox in _mailboxes)
			{
				if (statisticsMailbox.MailboxUid == mailboxUid) 
					return statisticsMailbox;
			}

			// Reset gives the new entry a LastUpdate of now and zero counters before it is added.
			var newMailbox = new MailboxMessagingStatisticsMailbox { MailboxUid = mailboxUid };
			newMailbox.Reset();
			_mailboxes.Add(newMailbox);
			return newMailbox;
		}

		public static long GetMessageSize(string messageFilepath)
		{
			try
			{
				// Any load or parse failure gives 0 instead of an exception.
				return GetMessageSize(MimeMessage.Load(messageFilepath));
			}
			catch
			{
			}

			return 0L;
		}

		public static long GetMessageSize(MimeMessage message)
		{
			long otherSize = 0;
			long attachementSize = 0;

			long textSize = 0;
			long richTextPartSize = 0;
			long htmlTextPartSize = 0;

			try
			{
				foreach (var mimeEntity in message.BodyParts)
				{
					if (mimeEntity.IsAttachment)//this is counted as AttachmentSize within the for-each message.Attachments below
						continue;
						
					using (var memoryStream = new MemoryStream())
					{
						// An inline embedded message is counted by its serialized form, as an attached one.
						var mimePart = mimeEntity as MimePart;
						if (mimePart is null)
							((MessagePart)mimeEntity).Message.WriteTo(memoryStream);
						else
							mimePart.Content.DecodeTo(memoryStream);
						memoryStream.Flush();

						// Text parts are sized by their decoded content; if several plain parts
						// exist, the last one wins.
						if (mimePart is TextPart)
						{
							var textMimePart = (TextPart)mimePart;
							if (textMimePart.IsPlain)
								textSize = memoryStream.Length;
							if (textMimePart.IsHtml)
								htmlTextPartSize = memoryStream.Length;
							if (textMimePart.IsRichText)
								richTextPartSize = memoryStream.Length;
						}

						else
							otherSize += memoryStream.Length;

						memoryStream.Close();
					}
				}

				// Only one text alternative is counted, preferring HTML, then rich text, then
				// plain: a 3,000-byte HTML body plus a 1,000-byte plain body adds 3,000.
				if (htmlTextPartSize > 0)
					otherSize += htmlTextPartSize;
				else if (richTextPartSize > 0)
					otherSize += richTextPartSize;
				else if (textSize > 0)
					otherSize += textSize;

				// Attachments are sized by decoded content, or by the serialized message when the
				// attachment is itself a message.
				foreach (var attachment in message.Attachments)
				{
					using (var ms = new MemoryStream())
					{
						if (attachment is MessagePart)
							((MessagePart)attachment).Message.WriteTo(ms);
						else
							((MimePart)attachment).Content.DecodeTo(ms);

						ms.Flush();
						attachementSize += ms.Length;

						ms.Close();
					}

				}

				// Any failure during the walk gives 0 for the whole message.
				return attachementSize + otherSize;
			}
			catch
			{
				return 0L;
			}
		}

		/// <summary>
		/// Subtracts the header block from the stream length, counting each header line plus two
		/// bytes for its line break, up to the first empty line.
		/// </summary>
		private static long ContentSize(Stream messageStream)
		{
			long total = messageStream.Length;
			long headerlength = 0;


			try
			{
				messageStream.Seek(0, SeekOrigin.Begin);

				using (var reader = new StreamReader(messageStream))
				{
					string line;
					do
					{
						line = reader.ReadLine();
						headerlength += (line.Length + 2);
					} while (line != "");

					headerlength += 2; //the 0 length field header is not calculated in the loop

				}
			}
			catch (Exception e)
			{
				Console.WriteLine("The process failed: {0}", e.ToString());
			}

			return total - headerlength;

		}

		public void Cleanup()
		{
			var mailboxesToRemove = new System.Collections.Generic.List<MailboxMessagingStatisticsMailbox>();
			if (Mailboxes != null)
			{
				foreach (var mailbox in Mailboxes)
				{
					// Rolling over first zeroes counts from past periods, so a mailbox with no
					// messages this day, week or month then counts as unused.
					mailbox.CheckForRollover(DateTime.UtcNow);

					if (mailbox.IsUnused())
						mailboxesToRemove.Add(mailbox);
				}
				if (mailboxesToRemove.Count > 0)
				{
					// Entries are collected first and removed after the enumeration, so the list
					// is not changed while it is being iterated.
					foreach (var mailbox in mailboxesToRemove)
					{
						Mailboxes.Remove(mailbox);
					}
					Save();
				}
			}
		}
	}
}
