/*
 * Pairs a category identifier with the name shown for it.
 */
namespace ZenriDex
{
    public sealed class SmartListStoreCategoryOption
    {
        public string CategoryId { get; set; }
        public string DisplayName { get; set; }
    }
}
