/*
 * Holds an ordered list of messages, persisted as a JSON file and served first-in first-out
 * through Enqueue and TryDequeue. When the file cannot be deserialized, Load renames it aside and
 * returns null, so the next load starts fresh.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FrameworkClasses.Helpers;
using Newtonsoft.Json;

namespace GaldaTro.Orilla.Common.Handlers
{
    public class MessageQueue
    {
        [JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
        public List<Message> Items { get; } = new List<Message>();

        [JsonIgnore]
        public bool Empty => !Items.Any();

        public static MessageQueue Load(string path)
        {
            // The read sits outside the try, so a missing or locked file throws to the caller;
            // only JsonException is handled.
            var json = File.ReadAllText(path);
            try
            {
                var msgq = SerializationHelpers.FromJson<MessageQueue>(json);
                return msgq;
            }
            catch (JsonException)
            {
                // For whatever reason, we could not deserialize.
                // Move file out of play
                try
                {
                    // The UTC timestamp suffix keeps repeated corrupt copies apart. If the rename
                    // itself fails, the failure is ignored and null is still returned.
                    File.Move(path, path + ".corrupt-" + System.DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                }
                catch (System.Exception)
                {
                    // no-op
                }
                return null;
            }
        }

        public void Save(string path)
        {
            SerializationHelpers.ToJsonFile(this, path, true);
        }

        public void Enqueue(Message message)
        {
            Items.Add(message);
        }

        public bool TryDequeue(out Message message)
        {
            if (Items.Any())
            {
                message = Items.First();
                // RemoveAt(0) shifts every remaining item, so each dequeue costs time in
                // proportion to the queue length.
                Items.RemoveAt(0);
                return true;
            }

            message = null;
            return false;
        }
    }
}
