/*
 * Data holder for one category: id, name, optional parent id, a Level number and leaf/children
 * flags.
 */
namespace ZenriDex
{
    public class CategoryNode
    {
        public long CategoryId { get; set; }
        public string CategoryName { get; set; }
        public long? ParentId { get; set; }
        public int Level { get; set; }
        public bool IsLeaf { get; set; }
        public bool HasChildren { get; set; }
    }
}
