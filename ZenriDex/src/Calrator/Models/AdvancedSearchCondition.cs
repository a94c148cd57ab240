/*
 * Carries the filters for a listing search: a quick text search on one field, any number of
 * field/operator/value rows from the advanced search window, folder scoping, and the sort column
 * and direction.
 */
using System.Collections.Generic;

namespace Calrator.Models
{
    // ── Single condition row ──────────────────────────────────────
    public class AdvancedSearchCondition
    {
        /// <summary>
        /// A new row defaults to a Title contains search with an empty value.
        /// </summary>
        public string Field    { get; set; } = "Title";
        public string Operator { get; set; } = "Contains";
        public string Value    { get; set; } = "";
    }

    // ── Complete filter criteria ──────────────────────────────────
    public class FilterCriteria
    {
        // Quick search
        public string SearchText    { get; set; }
        public string SearchField   { get; set; } = "Title";
        public string SearchOperator { get; set; } = "Contains";

        // Advanced conditions (from Advanced Search window)
        public List<AdvancedSearchCondition> AdvancedConditions { get; set; } = new List<AdvancedSearchCondition>();

        // Folder
        public string FolderWhereClause { get; set; }
        public int?   FolderId  { get; set; }
        public int    RowNumber { get; set; }

        // Sorting
        public string SortColumn    { get; set; } = "ListingID";
        /// <summary>
        /// Results sort by ListingID ascending unless the caller changes these values.
        /// </summary>
        public bool   SortAscending { get; set; } = true;
    }
}
