using System;

namespace Calrator.Models
{
    /// <summary>
    /// Holds a fully populated order including line item, buyer, and shipping data.
    /// </summary>
    public class SalesOrder
    {
        public int      UserID                { get; set; }
        public int      AccountID             { get; set; }
        public string?   OrderId               { get; set; }
        public string?   EbayOrderNumber       { get; set; }
        public string?   EbayItemId            { get; set; }

        /// <summary>
        /// Example: SalePrice 10, QuantitySold 2, ShippingCost 5 gives Subtotal 25; fees of 3, 1
        /// and 0.50 give TotalFees 4.50 and NetProfit 20.50.
        /// </summary>
        public DateTime  OrderDate             { get; set; }
        public DateTime? LastSyncedAt          { get; set; }

        // ── Item ──────────────────────────────────────────────────────────────
        public string?   Title                 { get; set; }
        /// <summary>Alias for Title — used by grid and detail panel bindings.</summary>
        public string?   ItemTitle             { get => Title; set => Title = value; }
        /// <summary>
        /// The alias properties in this class hold no storage of their own, so setting either name
        /// of a pair changes both.
        /// </summary>
        public string? ItemImageUrl          { get; set; }
        public decimal   SalePrice             { get; set; }
        /// <summary>Alias for SalePrice — used by grid and detail panel bindings.</summary>
        public decimal   ItemPrice             { get => SalePrice; set => SalePrice = value; }
        /// <summary>
        /// QuantitySold of zero makes Subtotal equal ShippingCost alone, so NetProfit can go
        /// negative once fees are taken away.
        /// </summary>
        public int       QuantitySold          { get; set; }
        /// <summary>Alias for QuantitySold — used by detail panel binding.</summary>
        public int       Quantity              { get => QuantitySold; set => QuantitySold = value; }

        // ── Financials ────────────────────────────────────────────────────────
        public decimal   ShippingCost          { get; set; }
        /// <summary>Alias for ShippingCost — used by detail panel binding.</summary>
        public decimal   ShippingPrice         { get => ShippingCost; set => ShippingCost = value; }

        /// <summary>
        /// These three fees are summed into TotalFees, so a new fee field must be added there too
        /// or NetProfit will overstate profit.
        /// </summary>
        public decimal   EbayFee               { get; set; }
        public decimal   PaymentProcessingFee  { get; set; }
        public decimal   PromotedListingFee    { get; set; }   // Promoted Listings ad fee

        /// <summary>
        /// Total eBay fees = EbayFee + PaymentProcessingFee + PromotedListingFee.
        /// </summary>
        public decimal   TotalFees             => EbayFee + PaymentProcessingFee + PromotedListingFee;

        /// <summary>
        /// Gross order total = SalePrice × QuantitySold + ShippingCost.
        /// This is the buyer-facing total before any fees are deducted.
        /// </summary>
        public decimal   Subtotal              => SalePrice * QuantitySold + ShippingCost;

        /// <summary>Net profit = gross order total minus all eBay fees.</summary>
        public decimal   NetProfit             => Subtotal - TotalFees;

        // ── Shipment ──────────────────────────────────────────────────────────
        public string?   Status                { get; set; }
        public string?   TrackingNumber        { get; set; }

        public string?   ShippingCarrier       { get; set; }
        /// <summary>Alias for ShippingCarrier — used by detail panel binding.</summary>
        public string?   Carrier               { get => ShippingCarrier; set => ShippingCarrier = value; }

        // ── Buyer ─────────────────────────────────────────────────────────────
        public string?   BuyerUsername         { get; set; }
        /// <summary>
        /// Null address parts render as empty text, so FullAddress can show stray commas, spaces or
        /// blank lines.
        /// </summary>
        public string?   BuyerName             { get; set; }
        public string?   BuyerEmail            { get; set; }
        public string?   BuyerPhone            { get; set; }
        public int       BuyerFeedbackScore    { get; set; }

        // ── Shipping address ──────────────────────────────────────────────────
        public string?   ShipToStreet          { get; set; }
        public string?   ShipToCity            { get; set; }
        public string?   ShipToState           { get; set; }
        public string?   ShipToZip             { get; set; }
        public string?   ShipToCountry         { get; set; }

        /// <summary>
        /// Convenience property for binding a multi-line address string
        /// to the WPF detail panel in a single TextBlock.
        /// </summary>
        public string FullAddress =>
            $"{ShipToStreet}\n{ShipToCity}, {ShipToState} {ShipToZip}\n{ShipToCountry}";
    }
}
