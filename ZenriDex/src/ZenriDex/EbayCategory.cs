namespace ZenriDex
{
    /// <summary>
    /// A single category from either source.
    /// ParentId is null for top-level items.
    /// </summary>
    public class EbayCategory
    {
        /// <summary>
        /// Kept as strings in both sources. The database column is NVARCHAR(50).
        /// </summary>
        public string CategoryId   { get; set; }
        public string CategoryName { get; set; }
        public string ParentId     { get; set; }   // null == root / top-level
        /// <summary>
        /// For marketplace rows, the tree's root node is stored as level 1.
        /// </summary>
        public int    Level        { get; set; }   // 1 = top-level
        public bool   IsLeaf       { get; set; }

        // "eBay" | "Store"
        public string Source       { get; set; }

        // Populated only for Store source rows; 0 for eBay rows
        public int    UserID       { get; set; }
        /// <summary>
        /// The EbayCategories table has no AccountID column, so this value is always 0 when read
        /// back from that table.
        /// </summary>
        public int    AccountID    { get; set; }
    }
}
