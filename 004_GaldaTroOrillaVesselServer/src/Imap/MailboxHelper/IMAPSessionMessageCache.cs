using GaldaTro.Orilla.Vessel.Server.Imap.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace GaldaTro.Orilla.Vessel.Server.Imap.MailboxHelper
{
    /// <summary>
    /// Contains message cache for each active IMAP Session
    /// </summary>
    internal class IMAPSessionMessageCache
    {
        //!P! Message properties are cached to speed up IMAP queries and consolidate complicated cache usage.  Only the FileName and Flags are commonly updated between IMAP sessions, but the complicated
        //!    nature of the cache manager does not allow that to easily be cached.  By re-building the cache after any single change, we are able to speed up message listings in the IMAP protocol.

        private IMailboxHelper mailboxHelper;
        /// <summary>
        /// Keyed by session id; every access is taken under syncRoot and wrapped in a
        /// catch so cache faults fall back silently.
        /// </summary>
        private Dictionary<string, MessageCache> messageCache;
        private readonly object syncRoot = new object();

        public IMAPSessionMessageCache(IMailboxHelper mailboxHelper)
        {
            this.mailboxHelper = mailboxHelper;
            this.messageCache = new Dictionary<string, MessageCache>();
        }

        internal void Clear()
        {
            lock (this.syncRoot)
            try
            {
                foreach(var cache in this.messageCache.Values)
                {
                    cache.Clear();
                }
                this.messageCache.Clear();
            }
            catch { /* Unable to clear SessionCache */ }
        }

        /// <summary>
        /// The SessionId and UID parameters are passed through as is; a missing session makes the
        /// indexer throw, which is caught, and the message is read from the database.
        /// </summary>
        public async Task<MailMessage> GetMailMessage(string SessionId, int UID)
        {
            try
            {
                lock (this.syncRoot)
                if (!string.IsNullOrEmpty(SessionId))
                {
                    MailMessage cacheMessage = this.messageCache[SessionId]?.GetMailMessage(UID);
                    if (cacheMessage != null) { return cacheMessage; }
                }
            }
            catch { /* Unable to retrieve mail message from Session cache */ }

            return await this.mailboxHelper.GetMailMessage(UID).ConfigureAwait(false); //return from DB if not in cache
        }
        
        /// <summary>
        /// Refills replace the session's whole dictionary and stamp FilledAt; duplicate Ids throw
        /// inside and are caught, leaving a partly filled cache.
        /// </summary>
        internal void FillCache(string sessionId, IEnumerable<MailMessage> messages)
        {
            lock (this.syncRoot)
            try
            {
                if (string.IsNullOrEmpty(sessionId)) { return; }
                if (!this.messageCache.ContainsKey(sessionId)) { this.messageCache.Add(sessionId, new MessageCache()); }
                this.messageCache[sessionId].FillCache(messages);
            } catch { /* Unable to fill session cache */ }
        }

        /// <summary>
        /// Empties the entry but keeps the session key, so FilledAt goes back to MinValue and the
        /// next check reports a change.
        /// </summary>
        internal void ClearSessionCache(string sessionId)
        {
            lock (this.syncRoot)
            try
            {
                if (string.IsNullOrEmpty(sessionId)) { return; }
                if (this.messageCache.ContainsKey(sessionId)) { this.messageCache[sessionId]?.Clear(); }
            }
            catch { /* Unable to clear session cache */ }
        }

        internal void RemoveSessionCache(string sessionId)
        {
            lock (this.syncRoot)
            try
            {
                if (string.IsNullOrEmpty(sessionId)) { return; }
                if (this.messageCache.ContainsKey(sessionId))
                {
                    this.messageCache[sessionId]?.Clear();
                    this.messageCache.Remove(sessionId);
                }
            }
            catch { /* Unable to remove session cache */ }
        }

        /// <summary>
        /// Returns true unless the cache was filled strictly after lastWrite; an equal timestamp
        /// still counts as changed.
        /// </summary>
        internal bool DBChangedSinceLastRead(string sessionId, DateTime lastWrite)
        {
            //will be true if cache has not been filled yet (DateTime.MinValue). 
            //Since lastWrite is populated by File.GetLastWriteTime(), it will always be a legitimate time instead of DateTime.MinValue if the file exists.
            bool b = true; 
            DateTime filledAt = DateTime.MinValue;

            // A null sessionId makes ContainsKey throw; the catch leaves filledAt at MinValue, so
            // the result is true.
            try { lock (this.syncRoot) { if (this.messageCache.ContainsKey(sessionId)) { filledAt = this.messageCache[sessionId].FilledAt; } } }
            catch { /* Unable to retrieve session cache fill time. */ }

            if (filledAt > lastWrite) { b = false; }

            return b;
        }
    }

    internal class MessageCache
    { 
        private Dictionary<int, MailMessage> messageCache;

        private DateTime filledAt = DateTime.MinValue;
        public DateTime FilledAt { get { return this.filledAt; } set { this.filledAt = value; } }

        internal void Clear()
        {
            this.messageCache?.Clear();
            this.messageCache = null;
            this.FilledAt = DateTime.MinValue;
        }

        internal void FillCache(IEnumerable<MailMessage> messages)
        {
            // DateTime.Now is local time, matching the local time that File.GetLastWriteTime
            // returns for the comparison.
            this.FilledAt = DateTime.Now;
            this.messageCache = new Dictionary<int, MailMessage>();
            foreach (MailMessage message in messages)
            {
                this.messageCache.Add(message.Id, message);
            }
        }

        internal MailMessage GetMailMessage(int Uid)
        {
            MailMessage cacheMessage = null;
            if (this.messageCache != null) { this.messageCache.TryGetValue(Uid, out cacheMessage); }

            return cacheMessage;
        }
    }
}
