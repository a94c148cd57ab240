/*
 * A plain data holder for one listing, with no logic of its own. Nullable value types let an
 * absent value stay distinct from zero or false.
 */
using System;

namespace ZenriDex
{
    /// <summary>
    /// Lightweight read-model of a listing row for the Listings tab.
    /// </summary>
    public class ImportListingRow
    {
        /// <summary>eBay item number.</summary>
        public string EbayItemId { get; set; }

        /// <summary>Seller SKU.</summary>
        public string Sku { get; set; }

        /// <summary>
        /// A numeric id, kept separate from the string EbayItemId.
        /// </summary>
        public long ListingId { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// Two description fields are held side by side; this class does not keep them in sync.
        /// </summary>
        public string Description { get; set; }

        public string EbayDescription { get; set; }

        /// <summary>
        /// Each price is nullable, so null means no value given, which is different from 0.
        /// </summary>
        public decimal? StartPrice { get; set; }
        public decimal? CurrentPrice { get; set; }
        public decimal? BuyItNowPrice { get; set; }
        public decimal? ReservePrice { get; set; }
        public decimal? BestOfferAutoAcceptPrice { get; set; }
        public decimal? MinimumBestOfferPrice { get; set; }

        public int? Quantity { get; set; }
        public int? QuantitySold { get; set; }

        public int? DispatchTimeMax { get; set; }

        /// <summary>Item weight — stored as two values, pounds and ounces.</summary>
        public decimal? WeightLbs { get; set; }
        public decimal? WeightOz { get; set; }

        /// <summary>
        /// Category ids are strings here, while StoreCategoryId below is a long. Matching against
        /// the NVARCHAR CategoryID column in StoreCategories therefore needs a conversion.
        /// </summary>
        public string CategoryId { get; set; }
        public string EbayCategoryId { get; set; }
        public string EbayCategoryName { get; set; }

        public string Condition { get; set; }

        /// <summary>eBay's numeric condition code (e.g. 1000 = New).</summary>
        public long? ConditionId { get; set; }

        /// <summary>The human-readable name for <see cref="ConditionId"/>.</summary>
        public string ConditionName { get; set; }

        /// <summary>Free-text item condition description.</summary>
        public string ConditionDescription { get; set; }

        /// <summary>
        /// Held as raw JSON text; this class does not parse it.
        /// </summary>
        public string ItemSpecificsJson { get; set; }
        public string ItemConditionJson { get; set; }
        public string Country { get; set; }
        public string PostalCode { get; set; }

        public string ItemLocation { get; set; }

        public string ItemLocationCity { get; set; }

        public string ItemLocationState { get; set; }

        public long? ItemLocationId { get; set; }

        public string Storefront { get; set; }

        public long? StoreCategoryId { get; set; }
        public string StoreCategoryName { get; set; }

        public string ListingType { get; set; }
        public string ListingDuration { get; set; }
        public string Currency { get; set; }

        /// <summary>
        /// Null means unknown, which is different from false.
        /// </summary>
        public bool? BestOfferEnabled { get; set; }
        public decimal? AutoAcceptPercent { get; set; }
        public decimal? AutoRejectPercent { get; set; }

        /// <summary>
        /// Each policy is held as an id and name pair.
        /// </summary>
        public long? ShippingPolicyId { get; set; }
        public string ShippingPolicyName { get; set; }
        public long? PaymentPolicyId { get; set; }
        public string PaymentPolicyName { get; set; }
        public long? ReturnPolicyId { get; set; }
        public string ReturnPolicyName { get; set; }

        public DateTime? EndTime { get; set; }

        public int? BiddingDetails { get; set; }
        public int? WatchCount { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// Not nullable, so it defaults to false when unset.
        /// </summary>
        public bool IsSynced { get; set; }
        public string ApiOrigin { get; set; }

        public DateTime? LastSyncedAt { get; set; }

        /// <summary>The full raw listing JSON.</summary>
        public string RawJSON { get; set; }

        public string SubTitle { get; set; }

        public string CrossBorderTrade { get; set; }

        public long? CharityId { get; set; }

        public decimal? DonationPercent { get; set; }

        public DateTime? ScheduledAt { get; set; }

        public bool IsArchived { get; set; }

        public bool HasGalleryPictureError { get; set; }

        public string OfferId { get; set; }

        public bool NeedsDesc { get; set; }

        /// <summary>Owning user.</summary>
        public int UserId { get; set; }

        /// <summary>Owning store account.</summary>
        public int AccountId { get; set; }

        /// <summary>
        /// Not nullable, so it is DateTime.MinValue until it is assigned.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
