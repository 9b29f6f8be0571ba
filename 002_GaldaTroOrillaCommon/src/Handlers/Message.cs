/*
 * Carries a named payload and its send and receive timestamps, serialized with Json.NET.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Handlers
{
    [DebuggerDisplay("{" + nameof(Name) + "}")]
    public class Message
    {
        public string Name { get; set; }

        /// <summary>
        /// Auto writes a type name when the runtime type differs from object, so the payload
        /// deserializes back to its concrete type.
        /// </summary>
        [JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
        public object Payload { get; set; }

        public DateTime SentAt { get; set; }
        public DateTime ReceivedAt { get; set; }
    }
}
