/*
 * Plain data holders for per-category listing traits: allowed item conditions, item specifics with
 * value limits and suggested values, single specific values with a display order, and a done/total
 * counter for reporting sync progress. RecommendedValues starts as an empty list, so it can be
 * added to without a null check.
 */
using System.Collections.Generic;

namespace ZenriDex
{
    public class CategoryCondition
    {
        public long CategoryId { get; set; }
        public int ConditionId { get; set; }
        public string ConditionName { get; set; }
        public string ConditionDescription { get; set; }
    }

    public class CategorySpecific
    {
        public long CategoryId { get; set; }
        public string Name { get; set; }
        public bool Required { get; set; }
        public bool IsFreeText { get; set; }
        public int MinValues { get; set; }
        public int MaxValues { get; set; }
        public List<string> RecommendedValues { get; set; } = new List<string>();
    }

    public class SpecificValue
    {
        public long CategoryId { get; set; }
        public string SpecificName { get; set; }
        public string Value { get; set; }
        public int SortOrder { get; set; }
    }

    public class SyncProgress
    {
        public int Done { get; set; }
        public int Total { get; set; }
        public string Message { get; set; }
    }
}
