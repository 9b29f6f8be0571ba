using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// JSON serialization through Newtonsoft.Json, usable as static or as extension methods.
    /// </summary>
    public static class SerializationHelpers
    {
        /// <summary>Serializes an object to JSON.</summary>
        /// <param name="value">The object to serialize.</param>
        /// <param name="indented">Whether the JSON is indented.</param>
        /// <returns>The JSON text.</returns>
        public static string ToJson(this object value, bool indented = false)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
        }

        /// <summary>Deserializes JSON text; invalid JSON throws a <see cref="JsonException"/>.</summary>
        /// <typeparam name="T">The type to create.</typeparam>
        /// <param name="json">The JSON text.</param>
        /// <returns>The object read.</returns>
        public static T FromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>Serializes an object to a JSON file (UTF-8), creating its folder when missing.</summary>
        /// <param name="value">The object to serialize.</param>
        /// <param name="filePath">The file to write; an existing file is overwritten.</param>
        /// <param name="indented">Whether the JSON is indented.</param>
        /// <returns>True when the file was written, false when serializing or writing failed.</returns>
        public static bool ToJsonFile(this object value, string filePath, bool indented = false)
        {
            try
            {
                string json = ToJson(value, indented);
                FileSystemHelpers.ForciblyPrepareTargetFilePath(filePath);
                File.WriteAllText(filePath, json, new UTF8Encoding(false));
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
