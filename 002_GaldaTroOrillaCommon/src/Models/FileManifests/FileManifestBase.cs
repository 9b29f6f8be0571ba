/*
 * Loads a manifest file as JSON in two passes: first into the base type to read ManifestType,
 * then, if that is "Message", into the concrete type. A read failure, any exception, a null parse
 * or any other manifest type yields false with a null result.
 */
using FrameworkClasses.Helpers;

namespace GaldaTro.Orilla.Common.Models.FileManifests
{
    public class FileManifestBase
    {
        public string ManifestType { get; set; }

        /// <summary>
        /// T is parsed whenever ManifestType is "Message", whatever T is; a true result only means
        /// that parse was not null.
        /// </summary>
        public static bool FromFile<T>(string filePath, out T result) where T : FileManifestBase
        {
            result = null;
            try
            {
                if (!FileSystemHelpers.TryReadAllTextShared(filePath, out var text))
                    return false;
                var test = text.FromJson<FileManifestBase>();
                if (test == null)
                    return false;
                var manifestType = test.ManifestType;
                // Only "Message" is recognised, so a manifest such as RetryableManifest with
                // "Don't save" falls through to false.
                switch (manifestType)
                {
                    case "Message":
                        result = text.FromJson<T>();
                        return result != null;
                }
            }
            catch
            {
                // ignored
            }
            return false;
        }

        /// <summary>
        /// The result is always a MessageFileManifest typed as the base class, or null.
        /// </summary>
        public static bool FromFile(string filePath, out FileManifestBase result)
        {
            result = null;
            try
            {
                if (!FileSystemHelpers.TryReadAllTextShared(filePath, out var text))
                    return false;
                var test = text.FromJson<FileManifestBase>();
                if (test == null)
                    return false;
                var manifestType = test.ManifestType;
                switch (manifestType)
                {
                    case "Message":
                        result = text.FromJson<MessageFileManifest>();
                        return result != null;
                }
            }
            catch
            {
                // ignored
            }
            return false;
        }
    }
}
