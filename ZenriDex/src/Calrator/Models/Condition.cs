namespace Calrator.Models
{
    /// <summary>
    /// Represents an eBay item condition option for a given category.
    /// </summary>
    public class Condition
    {
        /// <summary>
        /// Id is this row's own key and is distinct from ConditionId, the numeric condition value
        /// carried with the category.
        /// </summary>
        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>The eBay category ID this condition belongs to.</summary>
        public string EbayCategoryId { get; set; }

        /// <summary>Numeric eBay condition ID.</summary>
        public long ConditionId { get; set; }

        /// <summary>Machine-readable condition name.</summary>
        public string ConditionName { get; set; }

        /// <summary>Human-readable label shown in the UI.</summary>
        public string DisplayName { get; set; }

        /// <summary>Serialized Item Specifics.</summary>
        public string? ItemSpecificsJson { get; set; }

        /// <summary>Serialized ItemCondition object.</summary>
        public string? ItemConditionJson { get; set; }

        /// <summary>The eBay offer_id associated with this condition.</summary>
        public string? OfferId { get; set; }

        /// <summary>The store SKU this condition belongs to.</summary>
        public string? Sku { get; set; }

        /// <summary>
        /// ListingId links this condition row to a listing, in the same way Picture rows link to a
        /// listing through ListingId.
        /// </summary>
        public long ListingId { get; set; }

        /// <summary>Description text for this condition.</summary>
        public string? Description { get; set; }
    }
}
