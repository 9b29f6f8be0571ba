/*
 * Queues import and export run-log items per tenant in a JSON file named queued_for_api in the
 * tenant's task logs folder. AddToQueue reads that file or starts with empty lists, replaces any
 * item with the same Id in the list for the task type, and writes the file back. GetAndClear reads
 * the file and deletes it. Both run under one static lock, so within this process an update and a
 * drain cannot interleave.
 */
using GaldaTro.Orilla.Common.Enums;
using GaldaTro.Orilla.Common.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GaldaTro.Orilla.Common.Models.Statistics
{
	public class RunLogApiRequest
	{
		public static void AddToQueue(long tenantUid, TaskType taskType, Item runLog)
		{
			lock (Padlock)
			{
				var folderPath = GetFolderPath(tenantUid);
				// Builds the same path as GetFilePath.
				var filepath = Path.Combine(folderPath, "queued_for_api");

				RunLogApiRequest directories;
				if (!File.Exists(filepath))
				{
					directories = new RunLogApiRequest
					{
						Exports = new List<Item>(),
						Imports = new List<Item>(),
					};
				}
				else
				{
					using (var file = File.OpenText(filepath))
					{
						var reader = new JsonTextReader(file);
						var serializer = new JsonSerializer();
						directories = (RunLogApiRequest)serializer.Deserialize(reader, typeof(RunLogApiRequest));
					}
				}

				switch (taskType)
				{
					case TaskType.FileImport:
						// Removing by Id first keeps one entry per Id, with the newest item last
						// in the list.
						directories.Imports.RemoveAll(x => x.Id == runLog.Id);
						directories.Imports.Add(runLog);
						break;

					case TaskType.FileExport:
						directories.Exports.RemoveAll(x => x.Id == runLog.Id);
						directories.Exports.Add(runLog);
						break;

					default:
						// Other task types throw before anything is written.
						throw new ArgumentOutOfRangeException(nameof(taskType), taskType, null);
				}

				directories.Save(tenantUid);
			}
		}

		private void Save(long tenantUid)
		{
			var filepath = GetFilePath(tenantUid);
			var directoryPath = GetFolderPath(tenantUid);

			// Creates the tenant folder when it is missing, so CreateText has a directory to write
			// into.
			Directory.CreateDirectory(directoryPath);

			using (var file = File.CreateText(filepath))
			{
				var writer = new JsonTextWriter(file);
				var serializer = new JsonSerializer();
				serializer.Serialize(writer, this);
			}
		}

		public static RunLogApiRequest GetAndClear(long tenantUid)
		{
			lock (Padlock)
			{
				var filepath = GetFilePath(tenantUid);

				// Null means nothing is queued.
				if (!File.Exists(filepath))
					return null;

				RunLogApiRequest directories;
				using (var file = File.OpenText(filepath))
				{
					var reader = new JsonTextReader(file);
					var serializer = new JsonSerializer();
					directories = (RunLogApiRequest)serializer.Deserialize(reader, typeof(RunLogApiRequest));
				}

				// After the delete the caller holds the only copy; the next AddToQueue starts from
				// empty lists.
				File.Delete(filepath);

				return directories;
			}
		}

		[JsonProperty("imports")]
		public List<Item> Imports { get; set; }

		[JsonProperty("exports")]
		public List<Item> Exports { get; set; }

		public class Item
		{
			[JsonProperty("id")]
			public string Id { get; set; }

			[JsonProperty("ts")]
			public long TimeStamp { get; set; }
		}

		public override string ToString()
		{
			return JsonConvert.SerializeObject(this, Formatting.None);
		}

		private static string GetFilePath(long tenantUid)
		{
			var folderPath = GetFolderPath(tenantUid);
			return Path.Combine(folderPath, "queued_for_api");
		}

		private static string GetFolderPath(long tenantUid)
		{
			return OrillaFileSystemHelpers.GetOrillaVesselTenantTaskLogsFolder(tenantUid);
		}

		private static readonly object Padlock = new object();
	}
}
