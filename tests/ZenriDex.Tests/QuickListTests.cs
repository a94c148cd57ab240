/*
 * Builds a ListingRow from a QuickListRow. The title is the row's fields in upper case, joined
 * with fixed MAGAZINE and COVER words. The description comes from a template or an edited text and
 * is turned into HTML paragraphs. The tests check that later field edits still flow into both.
 */
using Calrator.Models;
using ZenriDex;
using Xunit;

namespace ZenriDex.Tests
{
    public class QuickListTests
    {
        private static QuickListRow MagazineRow()
        {
            // Placeholders in braces take the row's fields; here "{, }" yields ", " between the
            // month-day and the year.
            return new QuickListRow
            {
                DescriptionTemplate = "{TITLE} magazine, {MONTHDAY}{, }{YEAR}.\n\n{CONDITION}",
                Year = "1985",
                MonthDay = "June 3",
                Title = "Life",
                Cover = "Marilyn",
                LabelLetters = "AB",
                LabelNumber = "12",
                ConditionIssues = "Light wear & a small tear",
                Price = "$12.50",
            };
        }

        [Fact]
        public void GeneratedTitleAndDescriptionGoIntoTheListing()
        {
            ListingRow listing = QuickListListing.ToListing(MagazineRow());

            Assert.Equal("1985 JUNE 3 LIFE MAGAZINE - MARILYN COVER - AB 12", listing.Title);
            // Each line becomes a paragraph, the blank line becomes "<p><br></p>", and "&" is
            // escaped as "&amp;".
            Assert.Equal("<p>Life magazine, June 3, 1985.</p><p><br></p><p>Light wear &amp; a small tear</p>", listing.Description);
            // The "$12.50" text is parsed to 12.50m, and ListingId 0 marks an unsaved listing.
            Assert.Equal(12.50m, listing.Price);
            Assert.Equal(0, listing.ListingId);
        }

        [Fact]
        public void EditedDescriptionStillFollowsLaterFieldChangesIntoTheListing()
        {
            var row = MagazineRow();
            // The edited text still holds the old year 1985; after the Year change the listing
            // shows 1986 while keeping the added "Complete.".
            row.Description = "Life magazine, June 3, 1985. Complete.\n\nLight wear & a small tear";
            row.Year = "1986";

            ListingRow listing = QuickListListing.ToListing(row);

            Assert.Equal("1986 JUNE 3 LIFE MAGAZINE - MARILYN COVER - AB 12", listing.Title);
            Assert.Equal("<p>Life magazine, June 3, 1986. Complete.</p><p><br></p><p>Light wear &amp; a small tear</p>", listing.Description);
        }

        [Fact]
        public void EditedTitleOfARowWithoutAYearStillFollowsLaterFieldChanges()
        {
            var row = MagazineRow();
            row.Year = "";
            // The title is edited while Year is empty; the later year is then put in front and
            // label 12 becomes 13, while the added "SIGNED" stays.
            row.GeneratedTitle = "JUNE 3 LIFE MAGAZINE - MARILYN COVER - AB 12 SIGNED";
            row.Year = "1986";
            row.LabelNumber = "13";

            Assert.Equal("1986 JUNE 3 LIFE MAGAZINE - MARILYN COVER - AB 13 SIGNED", QuickListListing.ToListing(row).Title);
        }
    }
}
