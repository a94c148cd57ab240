using System;
using Calrator.Models;
using System.Linq;
using System.Net.Http;

namespace Calrator.Services
{
    // =========================================================================
    // EbayBestOffer
    //
    // Represents one Best Offer received on an eBay listing.
    // Fetched via GetBestOffers, responded to via RespondToBestOffer.
    // =========================================================================
    public sealed class EbayBestOffer
    {
        /// <summary>eBay's unique identifier for this offer.</summary>
        public string BestOfferId { get; set; }

        /// <summary>The eBay listing this offer is for.</summary>
        public string ItemId { get; set; }

        /// <summary>Title of the listed item.</summary>
        public string ItemTitle { get; set; }

        /// <summary>eBay username (not email) of the person who made the offer.</summary>
        public string BuyerUserId { get; set; }

        /// <summary>Buyer's eBay feedback score. Higher = more trustworthy buyer.</summary>
        public int BuyerFeedbackScore { get; set; }

        /// <summary>The price the buyer has offered.</summary>
        public decimal OfferPrice { get; set; }

        /// <summary>The seller's current asking price for the listing.</summary>
        public decimal AskingPrice { get; set; }

        /// <summary>Currency code, e.g. "GBP".</summary>
        public string Currency { get; set; }

        /// <summary>Quantity being purchased.</summary>
        public int Quantity { get; set; }

        /// <summary>
        /// Offer status: "Pending" = awaiting seller response, "Accept" = already accepted,
        /// "Decline" = already declined.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Whether this is a standard Best Offer or a counter from the buyer.
        /// "BestOffer" = initial buyer offer. "Counter" = buyer countered your counter.
        /// </summary>
        public string OfferType { get; set; }

        /// <summary>Optional message the buyer included with their offer.</summary>
        public string BuyerMessage { get; set; }

        /// <summary>
        /// UTC expiry time of the offer. The seller must respond before this date.
        /// eBay sets this.
        /// </summary>
        public DateTime ExpirationTimeUtc { get; set; }

        /// <summary>
        /// Human-readable expiry in local time — for display in the action dialog.
        /// </summary>
        public DateTime ExpirationLocal =>
            ExpirationTimeUtc != DateTime.MinValue
                ? ExpirationTimeUtc.ToLocalTime()
                : DateTime.MinValue;
    }
}
