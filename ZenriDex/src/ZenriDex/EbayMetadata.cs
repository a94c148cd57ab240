using System;
using System.Collections.Generic;

namespace ZenriDex
{
    /// <summary>
    /// Container for cached eBay Account API metadata (shipping services + handling time options).
    /// </summary>
    public class EbayShippingMetadata
    {
        /// <summary>
        /// Each list starts empty rather than null, so a fresh instance can be bound to pick lists
        /// before any metadata has loaded.
        /// </summary>
        public List<ShippingServiceOption> DomesticServices { get; set; } = new List<ShippingServiceOption>();
        public List<ShippingServiceOption> InternationalServices { get; set; } = new List<ShippingServiceOption>();
        public List<HandlingTimeOption> HandlingTimes { get; set; } = new List<HandlingTimeOption>();
        public DateTime LastUpdated { get; set; }
    }

    public class ShippingServiceOption
    {
        public string ServiceCode { get; set; }
        public string DisplayName { get; set; }
        public string Carrier { get; set; }
        public string Category { get; set; }

        /// <summary>
        /// Pick-list controls show the object's ToString, so a null DisplayName shows as an empty
        /// entry.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    public class HandlingTimeOption
    {
        public int MaxHandlingTime { get; set; }
        public string DisplayName { get; set; }

        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Exception specific to eBay Business Policy API errors, carrying the HTTP status code.
    /// </summary>
    public class EbayPolicyException : Exception
    {
        /// <summary>
        /// The status is kept apart from the message so callers can branch on it without parsing
        /// text.
        /// </summary>
        public int HttpStatusCode { get; }

        public EbayPolicyException(string message, int httpStatusCode) : base(message)
        {
            HttpStatusCode = httpStatusCode;
        }
    }
}
