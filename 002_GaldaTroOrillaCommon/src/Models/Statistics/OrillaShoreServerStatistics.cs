/*
 * Accumulates shore server counters: bytes uploaded to shore and to vessel, internal and external
 * emails in each direction, and successful and failed connections. It also holds a source label,
 * an API key, the last connection times and the last terminal and system snapshots, all serialized
 * to JSON under camel-case keys. Every locked property reads and writes under the inherited
 * SyncRoot, and notifies through TriggerOnPropertyChanged only on a change. Clear subtracts an
 * earlier copy of these values, so counts added after the copy survive, and nulls each time or
 * snapshot that still matches the copy.
 */
using FrameworkClasses.Helpers;
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.Messages;
using System;
using System.Linq;

namespace GaldaTro.Orilla.Common.Models.Statistics
{
    public class OrillaShoreServerStatistics : EntityBase
    {
        /// <summary>
        /// A plain field with no lock and no change notification, and excluded from JSON.
        /// </summary>
        [JsonIgnore]
        public long Changed;

        private string _apiKey;

        /// <summary>
        /// Each backing field is read and written only under SyncRoot through its property.
        /// </summary>
        private ulong _countBytesUploadedToShore;

        private ulong _countBytesUploadedToVessel;

        private ulong _countEmailsIncomingExternal;

        private ulong _countEmailsIncomingInternal;

        private ulong _countEmailsOutgoingExternal;

        private ulong _countEmailsOutgoingInternal;

        private ulong _countSuccessfulConnections;

        private ulong _countFailedConnections;

        private string _from;

        private DateTime? _lastSuccessfulConnection;

        private DateTime? _lastFailedConnection;

        private TerminalInformation _lastTerminalInformation;

        private SystemInformation _lastSystemInformation;

        /// <summary>
        /// The "o" format gives yyyy-MM-ddTHH:mm:ss.fffffffK; a UTC value ends in Z, a local one
        /// ends in an offset and an Unspecified one has no suffix.
        /// </summary>
        private string FormatDateTime(DateTime value)
        {
            return value.ToString("o");
        }

        /// <summary>
        /// Gets or sets the API key.
        /// </summary>
        [JsonProperty("apiKey")]
        public string ApiKey
        {
            get
            {
                lock (SyncRoot)
                    return _apiKey;
            }
            set
            {
                lock (SyncRoot)
                {
                    // String == compares by value, so assigning an equal key is silent.
                    if (_apiKey == value)
                        return;
                    _apiKey = value;
                }
                TriggerOnPropertyChanged(nameof(ApiKey), value);
            }
        }

        [JsonProperty("countBytesUploadedToShore")]
        public ulong CountBytesUploadedToShore
        {
            get
            {
                lock (SyncRoot)
                    return _countBytesUploadedToShore;
            }
            set
            {
                lock (SyncRoot)
                {
                    // Equal values return early: assigning 5 over 5 is silent, while 5 to 6
                    // notifies once with 6.
                    if (_countBytesUploadedToShore == value)
                        return;
                    _countBytesUploadedToShore = value;
                }
                // Runs after this setter releases SyncRoot, so handlers do not hold it, unless the
                // caller already holds it, as Clear does.
                TriggerOnPropertyChanged(nameof(CountBytesUploadedToShore), value);
            }
        }

        [JsonProperty("countBytesUploadedToVessel")]
        public ulong CountBytesUploadedToVessel
        {
            get
            {
                lock (SyncRoot)
                    return _countBytesUploadedToVessel;
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_countBytesUploadedToVessel == value)
                        return;
                    _countBytesUploadedToVessel = value;
                }
                TriggerOnPropertyChanged(nameof(CountBytesUploadedToVessel), value);
            }
        }

        [JsonProperty("countEmailsIncomingExternal")]
        public ulong CountEmailsIncomingExternal
        {
            get
            {
                lock (SyncRoot)
                    return _countEmailsIncomingExternal;
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_countEmailsIncomingExternal == value)
                        return;
                    _countEmailsIncomingExternal = value;
                }
                TriggerOnPropertyChanged(nameof(CountEmailsIncomingExternal), value);
            }
        }

        [JsonProperty("countEmailsIncomingInternal")]
        public ulong CountEmailsIncomingInternal
        {
            get
            {
                lock (SyncRoot)
                    return _countEmailsIncomingInternal;
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_countEmailsIncomingInternal == value)
                        return;
                    _countEmailsIncomingInternal = value;
                }
                TriggerOnPropertyChanged(nameof(CountEmailsIncomingInternal), value);
            }
        }

        [JsonProperty("countEmailsOutgoingExternal")]
        public ulong CountEmailsOutgoingExternal
        {
            get
            {
                lock (SyncRoot)
                    return _countEmailsOutgoingExternal;
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_countEmailsOutgoingExternal == value)
                        return;
                    _countEmailsOutgoingExternal = value;
                }
                TriggerOnPropertyChanged(nameof(CountEmailsOutgoingExternal), value);
            }
        }

        [JsonProperty("countEmailsOutgoingInternal")]
        public ulong CountEmailsOutgoingInternal
        {
            get
            {
                lock (SyncRoot)
                    return _countEmailsOutgoingInternal;
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_countEmailsOutgoingInternal == value)
                        return;
                    _countEmailsOutgoingInternal = value;
                }
                TriggerOnPropertyChanged(nameof(CountEmailsOutgoingInternal), value);
            }
        }

        [JsonProperty("countSuccessfulConnections")]
        public ulong CountSuccessfulConnections
        {
            get
            {
                lock (SyncRoot)
                    return _countSuccessfulConnections;
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_countSuccessfulConnections == value)
                        return;
                    _countSuccessfulConnections = value;
                }
                TriggerOnPropertyChanged(nameof(CountSuccessfulConnections), value);
            }
        }

        [JsonProperty("countFailedConnections")]
        public ulong CountFailedConnections
        {
            get
            {
                lock (SyncRoot)
                    return _countFailedConnections;
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_countFailedConnections == value)
                        return;
                    _countFailedConnections = value;
                }
                TriggerOnPropertyChanged(nameof(CountFailedConnections), value);
            }
        }

        [JsonProperty("from")]
        public string From
        {
            get
            {
                lock (SyncRoot)
                    return _from;
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_from == value)
                        return;
                    _from = value;
                }
                TriggerOnPropertyChanged(nameof(From), value);
            }
        }

        [JsonProperty("lastSuccessfulConnection")]
        public DateTime? LastSuccessfulConnection
        {
            get
            {
                lock (SyncRoot)
                    return _lastSuccessfulConnection;
            }
            set
            {
                lock (SyncRoot)
                {
                    // Lifted nullable equality: null equals null, a value never equals null, and
                    // two values compare by time.
                    if (_lastSuccessfulConnection == value)
                        return;
                    _lastSuccessfulConnection = value;
                }
                TriggerOnPropertyChanged(nameof(LastSuccessfulConnection), value);
            }
        }

        [JsonProperty("lastSuccessfulConnectionFormatted")]
        public string LastSuccessfulConnectionFormatted
        {
            // This value is derived, not stored, so it is null when there is no connection time.
            // It takes its lock only through LastSuccessfulConnection and raises no notification
            // of its own.
            get => LastSuccessfulConnection == null ? null : FormatDateTime(LastSuccessfulConnection.Value);
            // Discards the incoming value, so deserializing this key cannot change the stored
            // time.
            set => _ = value;
        }

        [JsonProperty("lastFailedConnection")]
        public DateTime? LastFailedConnection
        {
            get
            {
                lock (SyncRoot)
                    return _lastFailedConnection;
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_lastFailedConnection == value)
                        return;
                    _lastFailedConnection = value;
                }
                TriggerOnPropertyChanged(nameof(LastFailedConnection), value);
            }
        }

        [JsonProperty("lastFailedConnectionFormatted")]
        public string LastFailedConnectionFormatted
        {
            // Same scheme as LastSuccessfulConnectionFormatted: null when there is no time, and
            // derived on each read.
            get => LastFailedConnection == null ? null : FormatDateTime(LastFailedConnection.Value);
            set => _ = value;
        }

        [JsonProperty("lastTerminalInformation")]
        public TerminalInformation LastTerminalInformation
        {
            get
            {
                lock (SyncRoot)
                    return _lastTerminalInformation;
            }
            set
            {
                lock (SyncRoot)
                {
                    // Casting to object forces a reference comparison, so a different instance
                    // with identical content still replaces the old one and notifies.
                    if ((object)_lastTerminalInformation == (object)value)
                        return;
                    _lastTerminalInformation = value;
                }
                TriggerOnPropertyChanged(nameof(LastTerminalInformation), value);
            }
        }

        [JsonProperty("lastSystemInformation")]
        public SystemInformation LastSystemInformation
        {
            get
            {
                lock (SyncRoot)
                    return _lastSystemInformation;
            }
            set
            {
                lock (SyncRoot)
                {
                    if ((object)_lastSystemInformation == (object)value)
                        return;
                    _lastSystemInformation = value;
                }
                TriggerOnPropertyChanged(nameof(LastSystemInformation), value);
            }
        }

        /// <summary>
        /// Holds SyncRoot throughout, so other lockers see either none or all of the reset; the
        /// setters re-enter the lock on this thread and their notifications fire while it is held.
        /// Each current count must be at least the clone's, because ulong subtraction in an
        /// unchecked context wraps around instead of going negative.
        /// </summary>
        public void Clear(string from, OrillaShoreServerStatistics clone)
        {
            lock (SyncRoot)
            {
                From = from;
                // For example, 12 current successful connections minus 10 in the clone leaves 2,
                // which are the connections recorded after the copy.
                CountSuccessfulConnections -= clone.CountSuccessfulConnections;
                CountFailedConnections -= clone.CountFailedConnections;
                // The time is nulled only if it has not changed since the copy, so a newer
                // connection time survives.
                if (LastSuccessfulConnection == clone.LastSuccessfulConnection)
                    LastSuccessfulConnection = null;
                if (LastFailedConnection == clone.LastFailedConnection)
                    LastFailedConnection = null;
                CountBytesUploadedToShore -= clone.CountBytesUploadedToShore;
                CountBytesUploadedToVessel -= clone.CountBytesUploadedToVessel;
                CountEmailsOutgoingExternal -= clone.CountEmailsOutgoingExternal;
                CountEmailsOutgoingInternal -= clone.CountEmailsOutgoingInternal;
                CountEmailsIncomingExternal -= clone.CountEmailsIncomingExternal;
                CountEmailsIncomingInternal -= clone.CountEmailsIncomingInternal;
                // Snapshots are compared by serialized JSON text, not by reference, so a
                // content-equal snapshot counts as unchanged and is nulled.
                if (LastTerminalInformation.ToJson(false) == clone.LastTerminalInformation.ToJson(false))
                    LastTerminalInformation = null;
                if (LastSystemInformation.ToJson(false) == clone.LastSystemInformation.ToJson(false))
                    LastSystemInformation = null;
            }
        }
    }
}
