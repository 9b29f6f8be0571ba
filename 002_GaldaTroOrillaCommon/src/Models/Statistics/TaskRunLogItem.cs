/*
 * Records one task run as JSON: task type, id, time, an error text and a string dictionary of
 * metadata. A run counts as successful when the error text is blank. Typed metadata is stored as
 * its JSON text and read back by deserializing, falling back to a given default for a missing key,
 * a null result or a parse failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Enums;

namespace GaldaTro.Orilla.Common.Models.Statistics
{
    public class TaskRunLogItem
    {
	    [JsonProperty("task_type")]
	    public TaskType TaskType { get; set; }

        [JsonProperty("id")]
        public string TaskId { get; set; }

        [JsonProperty("date_time")]
        public DateTime DateTime { get; set; }

        [JsonIgnore]
        public bool SuccessfulRun => string.IsNullOrWhiteSpace(Exception);

        [JsonProperty("error")]
        public string Exception { get; set; }

        [JsonProperty("meta")]
        public Dictionary<string, string> MetaData { get; set; }

        [JsonIgnore]
        public string DateTimeString
        {
            get
            {
                // ToLocalTime treats an Unspecified kind as UTC; the result uses the ja-JP
                // culture's default date and time pattern.
                var ci = new CultureInfo("ja-JP");
                var dateTime = DateTime;
                dateTime = dateTime.ToLocalTime();
                return dateTime.ToString(ci);
            }
        }

        public static TaskRunLogItem FromJson(string json)
        {
            return JsonConvert.DeserializeObject<TaskRunLogItem>(json);
        }

        public override string ToString()
        {
            // Null properties, such as an absent error or metadata, are left out of the JSON.
            return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        public void SetMetaData(string key, string value)
        {
            if (MetaData == null)
                MetaData = new Dictionary<string, string>();

            MetaData[key] = value;
        }

        public void SetMetaData(string key, object value)
        {
            if (MetaData == null)
                MetaData = new Dictionary<string, string>();

            // A string passed as object is stored JSON-quoted, unlike with the string overload;
            // GetMetaData<string> reads it back unquoted.
            MetaData[key] = JsonConvert.SerializeObject(value);
        }

        public string GetMetaData(string key, string fallback = null)
        {
            if (MetaData == null)
                return fallback;

            return !MetaData.TryGetValue(key, out var x) ? fallback : x;
        }

        public T GetMetaData<T>(string key, T fallback = default)
        {
            if (MetaData == null)
                return fallback;

            if (!MetaData.TryGetValue(key, out string x))
                return fallback;

            try
            {
                var ret = JsonConvert.DeserializeObject<T>(x);
                // A stored JSON null deserializes to null and is replaced by fallback.
                return ret != null ? ret : fallback;
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }
}
