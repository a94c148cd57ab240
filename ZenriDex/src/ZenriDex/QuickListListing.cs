using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Calrator.Models;

namespace ZenriDex
{
    /// <summary>
    /// Turns Quick List and Smart List rows into Work In Progress listing and picture rows. Nothing
    /// here touches the screen or the database; the tabs save what it returns.
    /// </summary>
    internal static class QuickListListing
    {
        /// <summary>
        /// The row's generated title and rendered description go in as they are shown; the
        /// listing keeps ListingId 0 so SaveListingAsync inserts it.
        /// </summary>
        public static ListingRow ToListing(QuickListRow row)
        {
            return new ListingRow
            {
                ListingId            = 0,
                ListingType          = "FixedPriceItem",
                ListingDuration      = row.Duration,
                Currency             = "USD",
                Title                = row.GeneratedTitle,
                Description          = DescriptionToHtml(row.Description),
                Price                = ParsePrice(row.Price),
                Quantity             = int.TryParse(row.Quantity, out int quantity) ? quantity : 1,
                ConditionId          = (int)row.ConditionId,
                ConditionName        = row.ConditionName,
                ConditionDescription = row.ConditionDescription,
                WeightLbs            = ParseInt(row.WeightMajor),
                WeightOz             = ParseInt(row.WeightMinor),
                ShippingPolicyId     = row.ShippingPolicyId,
                PaymentPolicyId      = row.PaymentPolicyId,
                ReturnPolicyId       = row.ReturnPolicyId,
                StoreCategoryId      = row.StoreCategoryId,
                CategoryId           = long.TryParse(row.EbayCategoryId, out long categoryId) ? categoryId : (long?)null,
                CategoryName         = row.EbayCategoryName,
                EbayCategoryId       = row.EbayCategoryId,
                EbayCategoryName     = row.EbayCategoryName,
                ItemLocationId       = row.ItemLocationId,
                CreatedAt            = DateTime.Now,
                UpdatedAt            = DateTime.Now,
                IsDirty              = true,
            };
        }

        /// <summary>
        /// One picture row per path, in the order given, for a listing that already has its id.
        /// </summary>
        public static List<Picture> ToPictures(long listingId, IEnumerable<string> paths)
        {
            return paths.Select((path, index) => new Picture
            {
                ListingId = listingId,
                LocalPath = path,
                SortOrder = index,
                DateAdded = DateTime.Now
            }).ToList();
        }

        /// <summary>
        /// Each line becomes a paragraph and a blank line an empty paragraph, so the spacing shown
        /// in the list survives in the Work In Progress rich-text editor.
        /// </summary>
        public static string DescriptionToHtml(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";

            var lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            return string.Concat(lines.Select(line => string.IsNullOrWhiteSpace(line)
                ? "<p><br></p>"
                : "<p>" + WebUtility.HtmlEncode(line.TrimEnd()) + "</p>"));
        }

        /// <summary>
        /// Accepts "$12.50", "12.50" or "1,200"; anything else gives null.
        /// </summary>
        public static decimal? ParsePrice(string text)
        {
            return decimal.TryParse((text ?? "").Replace("$", "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal price)
                ? price
                : (decimal?)null;
        }

        public static int? ParseInt(string text)
        {
            return int.TryParse((text ?? "").Trim(), out int value) ? value : (int?)null;
        }
    }
}
