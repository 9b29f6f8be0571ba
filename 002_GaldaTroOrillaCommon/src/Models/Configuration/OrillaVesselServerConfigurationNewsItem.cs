/*
 * A thread-safe model of one news item: an id, title, content, optional start and end dates, and
 * optional width and height. Each property reads and writes under SyncRoot and raises a change
 * event named after the property only when the value differs. Update copies all seven values from
 * another news item and then lets the base class queue OnUpdated.
 */
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Helpers;
using System;
using System.Xml.Serialization;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    public class OrillaVesselServerConfigurationNewsItem : EntityBase
    {
        [JsonProperty("id")]
        public long Id
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._id;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    // Returning early inside the lock means assigning an equal value produces no
                    // event, so handlers only see real changes.
                    if (this._id == value) return;
                    this._id = value;
                }
                // The new value, boxed as object, travels with the event, so handlers need not
                // read the property back.
                this.TriggerOnPropertyChanged("Id", value);
            }
        }

        [JsonProperty("title")]
        public string Title
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._title;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._title == value) return;
                    this._title = value;
                }
                this.TriggerOnPropertyChanged("Title", value);
            }
        }

        [JsonProperty("content")]
        public string Content
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._content;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._content == value) return;
                    this._content = value;
                }
                this.TriggerOnPropertyChanged("Content", value);
            }
        }

        /// <summary>
        /// Nullable, so an absent date is held and serialized as null rather than as
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("startDate")]
        public DateTime? StartDate
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._startDate;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    // Lifted equality on nullable values treats two nulls as equal and a null
                    // against a date as different. Clearing a date raises an event, but clearing
                    // it twice does not.
                    if (this._startDate == value) return;
                    this._startDate = value;
                }
                this.TriggerOnPropertyChanged("StartDate", value);
            }
        }

        [JsonProperty("endDate")]
        public DateTime? EndDate
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._endDate;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._endDate == value) return;
                    this._endDate = value;
                }
                this.TriggerOnPropertyChanged("EndDate", value);
            }
        }

        [JsonProperty("width")]
        public int? Width
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._width;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    // Uses the same lifted comparison as the dates, so going from null to 0 counts
                    // as a change.
                    if (this._width == value) return;
                    this._width = value;
                }
                this.TriggerOnPropertyChanged("Width", value);
            }
        }

        [JsonProperty("height")]
        public int? Height
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._height;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._height == value) return;
                    this._height = value;
                }
                this.TriggerOnPropertyChanged("Height", value);
            }
        }

        /// <summary>
        /// Backing fields start at their type defaults: a zero id, null strings, and null for the
        /// four optional values.
        /// </summary>
        private long _id;
        private string _title;
        private string _content;
        private DateTime? _startDate;
        private DateTime? _endDate;
        private int? _width;
        private int? _height;

        /// <summary>
        /// A source of any other type, or null, leaves every field unchanged, but base.Update still
        /// queues OnUpdated.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            var settings = entity as OrillaVesselServerConfigurationNewsItem;
            if (settings != null)
            {
                // Each setter below fires its own event only where a field differs, so copying an
                // identical item fires none. The outer lock keeps other threads from reading a
                // half-copied item, because their getters wait on the same SyncRoot.
                lock (SyncRoot)
                {
                    this.Id = settings.Id;
                    this.Title = settings.Title;
                    this.Content = settings.Content;
                    this.StartDate = settings.StartDate;
                    this.EndDate = settings.EndDate;
                    this.Width = settings.Width;
                    this.Height = settings.Height;
                }
            }

            base.Update(entity);
        }
    }
}
