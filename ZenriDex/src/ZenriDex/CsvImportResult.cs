/*
 * Collects a CSV import's outcome: parsed ListingRow rows, messages keyed by an int, and
 * unrecognised headers; the counts and HasErrors are computed from these collections.
 */
using System.Collections.Generic;
using Calrator.Models;

namespace ZenriDex
{
    public class CsvImportResult
    {
        public List<ListingRow> Rows { get; set; } = new List<ListingRow>();
        public Dictionary<int, string> Errors { get; set; } = new Dictionary<int, string>();
        public List<string> UnknownHeaders { get; set; } = new List<string>();
        public int SuccessCount => Rows.Count;
        public int ErrorCount => Errors.Count;
        public bool HasErrors => Errors.Count > 0;
    }
}
