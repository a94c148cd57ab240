using System;

namespace Calrator.Models
{
    /// <summary>
    /// A listing picture row — one row per image, linked to a listing via ListingId.
    /// </summary>
    public class Picture
    {
        /// <summary>
        /// One row per image; several rows may share a ListingId, and SortOrder gives their display
        /// order.
        /// </summary>
        public int      PictureId  { get; set; }
        public long     ListingId  { get; set; }
        public string?  LocalPath  { get; set; }
        public string?  EbayUrl    { get; set; }
        public int      SortOrder  { get; set; }
        public DateTime DateAdded  { get; set; }
        /// <summary>
        /// Set by "Remove Photo"; SavePicturesAsync leaves flagged pictures out, which deletes their rows.
        /// </summary>
        public bool     DeletedFlag { get; set; }

        // Convenience: returns best available source for rendering
        public string? EffectivePath => !string.IsNullOrEmpty(EbayUrl) ? EbayUrl : LocalPath;
        /// <summary>
        /// EffectivePath prefers EbayUrl and falls back to LocalPath only when the URL is null or
        /// empty; both may be empty.
        /// </summary>
        public bool    HasLocalFile  => !string.IsNullOrEmpty(LocalPath);
        public bool    HasEbayUrl    => !string.IsNullOrEmpty(EbayUrl);
    }
}
