namespace Calrator.Models
{
    /// <summary>Represents an eBay Store custom category.</summary>
    public class StoreCategory
    {
        /// <summary>eBay CategoryID.</summary>
        public long CategoryID { get; set; }

        /// <summary>Category display name.</summary>
        public string Name { get; set; }

        /// <summary>Parent category ID; null for top-level categories.</summary>
        public long? ParentID { get; set; }

        /// <summary>Depth level.</summary>
        public int Level { get; set; }
    }
}
