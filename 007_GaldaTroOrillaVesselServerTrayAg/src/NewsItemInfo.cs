/*
 * Records, for each news item id, when the item was first and last shown and when the user
 * suppressed it, all in UTC.
 */
using System;
using Newtonsoft.Json;

namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
    internal class NewsItemInfo
    {
        #region Public Properties

        public long Id { get; set; }

        public DateTime? SuppressedOn { get; set; }

        public DateTime? FirstShownOn { get; set; }

        public DateTime? LastShownOn { get; set; }

        /// <summary>
        /// Not serialized, so it is false again in every new process and limits display to once per
        /// run.
        /// </summary>
        [JsonIgnore]
        public bool ShownInThisProcess { get; set; }

        #endregion

        public void SetSuppressed()
        {
            SuppressedOn = DateTime.UtcNow;
        }

        public void SetShown()
        {
            var utcNow = DateTime.UtcNow;

            // Only the first call sets this; later calls update only LastShownOn.
            if (FirstShownOn == null)
                FirstShownOn = utcNow;

            LastShownOn = utcNow;

            ShownInThisProcess = true;
        }
    }
}
