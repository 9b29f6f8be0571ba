/*
 * Holds four text fields for support, post address, company name and product name, serialized to
 * JSON under camel-case keys. Each read and write takes the SyncRoot lock inherited from
 * EntityBase. A setter calls TriggerOnPropertyChanged only when the value differs, and only after
 * releasing its own lock. Update copies all four fields from another instance of the same type,
 * then hands the entity to the base class.
 */
using Newtonsoft.Json;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    public class OrillaVesselServerConfigurationAboutInfo : EntityBase
    {
        private string _support;

        private string _postAddress;

        private string _companyName;

        private string _productName;

        /// <summary>
        /// Every field starts as an empty string, so the getters return "" rather than null until a
        /// caller assigns null.
        /// </summary>
        public OrillaVesselServerConfigurationAboutInfo()
        {
            this._support = "";
            this._postAddress = "";
            this._productName = "";
            this._companyName = "";
        }

        [JsonProperty("support")]
        public string Support
        {
            get
            {
                lock (SyncRoot)
                    return _support;
            }
            set
            {
                lock (SyncRoot)
                {
                    // String == compares by value, so assigning an equal string returns early and
                    // raises no notification.
                    if (_support == value)
                        return;
                    _support = value;
                }
                // Passes the property name and the new value. A lone setter calls it after
                // releasing the lock, but inside Update the outer lock is still held here.
                TriggerOnPropertyChanged(nameof(Support), value);
            }
        }

        [JsonProperty("postAddress")]
        public string PostAddress
        {
            get
            {
                lock (SyncRoot)
                    return _postAddress;
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_postAddress == value)
                        return;
                    _postAddress = value;
                }
                TriggerOnPropertyChanged(nameof(PostAddress), value);
            }
        }

        [JsonProperty("companyName")]
        public string CompanyName
        {
            get
            {
                lock (SyncRoot)
                    return _companyName;
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_companyName == value)
                        return;
                    _companyName = value;
                }
                TriggerOnPropertyChanged(nameof(CompanyName), value);
            }
        }

        [JsonProperty("productName")]
        public string ProductName
        {
            get
            {
                lock (SyncRoot)
                    return _productName;
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_productName == value)
                        return;
                    _productName = value;
                }
                TriggerOnPropertyChanged(nameof(ProductName), value);
            }
        }

        public override void Update(EntityBase entity)
        {
            // For any other EntityBase type the copy is skipped, but base.Update still runs.
            if (entity is OrillaVesselServerConfigurationAboutInfo castEntity)
            {
                lock (SyncRoot)
                {
                    // Because the copy goes through the setters, only fields that differ raise a
                    // notification. The setters re-enter SyncRoot, which the Monitor-based lock
                    // allows on the same thread.
                    Support = castEntity.Support;
                    PostAddress = castEntity.PostAddress;
                    ProductName = castEntity.ProductName;
                    CompanyName = castEntity.CompanyName;
                }
            }
            base.Update(entity);
        }
    }
}
