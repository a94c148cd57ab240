/*
 * Holds a draft listing with its photos, a review flag and several string fields that start empty
 * rather than null.
 */
using System.Collections.Generic;
using Calrator.Models;

namespace ZenriDex
{
    internal sealed class PendingSmartListDraft
    {
        public ListingRow Listing { get; set; }
        public List<string> PhotoPaths { get; set; } = new List<string>();
        public bool NeedsReview { get; set; }
        public string StorePath { get; set; } = "";
        public string InterpretedText { get; set; } = "";
        public string InputSignature { get; set; } = "";
    }
}
