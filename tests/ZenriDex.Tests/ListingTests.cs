/*
 * Each test drives one piece of listing code and checks its result through asserts. The duplicate
 * and edit tests build ListingRow objects by hand and check which fields reset and which carry
 * over. The title-casing test changes the shared saved preferences through
 * SettingsService.Instance and restores the earlier value in a finally block, so later tests see
 * what was there before. The cache and sort tests work only on their own local objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calrator;
using Calrator.Models;
using Calrator.Services;
using Xunit;

namespace ZenriDex.Tests
{
    /// <summary>
    /// Jobs on single listings: duplicate, edit, title casing, the editor's photo cache and the
    /// order of bulk-assigned photos.
    /// </summary>
    public class ListingTests
    {
        [Fact]
        public void Duplicate_is_an_unsaved_pending_copy_that_shares_the_hosted_pictures()
        {
            // The original has a database id, eBay ids, a synced Active status and two pictures:
            // one already hosted on eBay, one with only a local path.
            var original = new ListingRow
            {
                ListingId = 42,
                UserID = 3,
                Title = "Brass lamp",
                Price = 12.5m,
                ShippingPolicyId = 7,
                ItemSpecificsJson = "{\"Color\":\"Red\"}",
                EbayItemId = "1234567890",
                OfferId = "offer-1",
                IsSynced = true,
                Status = "Active",
                Pictures = new List<Picture>
                {
                    new Picture { PictureId = 9, ListingId = 42, LocalPath = "/p/a.jpg", EbayUrl = "https://i.ebayimg.com/a.jpg", SortOrder = 0 },
                    new Picture { PictureId = 10, ListingId = 42, LocalPath = "/p/b.jpg", SortOrder = 1 }
                }
            };

            var copy = ListingDuplicator.Duplicate(original);

            // Identity and eBay linkage are cleared so that saving the copy inserts a new row
            // instead of overwriting listing 42, and IsDirty true marks it as needing that save.
            Assert.Equal(0, copy.ListingId);
            Assert.Null(copy.EbayItemId);
            Assert.Null(copy.OfferId);
            Assert.Null(copy.Status);
            Assert.True(copy.IsDirty);
            Assert.False(copy.IsSynced);
            // Seller-facing content (owner, title, price, policy, item specifics) carries over
            // unchanged.
            Assert.Equal(3, copy.UserID);
            Assert.Equal("Brass lamp", copy.Title);
            Assert.Equal(12.5m, copy.Price);
            Assert.Equal(7L, copy.ShippingPolicyId);
            Assert.Equal("{\"Color\":\"Red\"}", copy.ItemSpecificsJson);

            Assert.Equal(2, copy.Pictures.Count);
            // Zero picture ids and listing ids mean the pictures are inserted anew with whatever
            // id the copy gets.
            Assert.All(copy.Pictures, p => Assert.Equal((0, 0L), (p.PictureId, p.ListingId)));
            // EbayUrl is copied, so the copy's first picture points at the same hosted image;
            // order and local paths match too.
            Assert.Equal(
                original.Pictures.Select(p => (p.LocalPath, p.EbayUrl, p.SortOrder)),
                copy.Pictures.Select(p => (p.LocalPath, p.EbayUrl, p.SortOrder)));
            // No copied picture equals an original one, so the copy does not hold the original's
            // Picture objects.
            Assert.Empty(copy.Pictures.Intersect(original.Pictures));
        }

        [Fact]
        public void Editing_a_synced_live_listing_marks_it_unsynced_but_loading_from_the_database_does_not()
        {
            // IsLoadingFromDb is set before the other properties, so these setters count as
            // loading: IsDirty stays false and IsSynced keeps its loaded value.
            var row = new ListingRow { IsLoadingFromDb = true };
            row.EbayItemId = "1234567890";
            row.Status = "Active";
            row.IsSynced = true;
            row.Title = "Loaded title";
            Assert.False(row.IsDirty);
            Assert.True(row.IsSynced);

            // Once loading ends, any property change, here Price, counts as an edit.
            row.IsLoadingFromDb = false;
            row.Price = 20m;

            Assert.True(row.IsDirty);
            Assert.False(row.IsSynced);
            // An Active status with IsSynced false yields IsActiveUnsynced: live on eBay with
            // local edits not yet sent.
            Assert.True(row.IsActiveUnsynced);
        }

        [Fact]
        public void Title_casing_capitalises_word_starts_only_while_the_preference_is_on()
        {
            // The original value is read first so the finally block can put it back.
            var settings = SettingsService.Instance;
            var prefs = settings.LoadPreferences();
            var before = prefs.AutoCapitalizeTitle;
            try
            {
                prefs.AutoCapitalizeTitle = true;
                // ApplyTitleCasing takes no preference argument, so the value is saved through the
                // service before each call.
                settings.SavePreferences(prefs);
                // Only single spaces split words; runs of spaces are kept, a tab is not a break,
                // and only a lowercase first letter changes.
                Assert.Equal("Vintage  Brass Lamp\tiPhone EBay", settings.ApplyTitleCasing("vintage  brass lamp\tiPhone eBay"));

                prefs.AutoCapitalizeTitle = false;
                settings.SavePreferences(prefs);
                // With the preference off, the text comes back unchanged.
                Assert.Equal("vintage brass lamp", settings.ApplyTitleCasing("vintage brass lamp"));
            }
            finally
            {
                prefs.AutoCapitalizeTitle = before;
                settings.SavePreferences(prefs);
            }
        }

        [Fact]
        public void Photo_cache_evicts_the_least_recently_used_listing()
        {
            // Capacity 2, so a third distinct key forces one eviction.
            var cache = new LRUCache<long, string>(2);
            cache.Set(1, "one");
            cache.Set(2, "two");
            Assert.True(cache.TryGet(1, out _));   // 1 is now the most recent
            cache.Set(3, "three");                   // evicts 2

            Assert.False(cache.TryGet(2, out _));
            Assert.True(cache.TryGet(1, out var one));
            Assert.Equal("one", one);

            cache.Set(3, "three again");             // rewriting a key evicts nothing
            Assert.Equal(2, cache.Count);
            Assert.True(cache.TryGet(1, out _));
            Assert.True(cache.TryGet(3, out var three));
            Assert.Equal("three again", three);

            // A zero capacity is rejected at construction.
            Assert.Throws<ArgumentOutOfRangeException>(() => new LRUCache<long, string>(0));
        }

        [Fact]
        public void Bulk_assigned_photos_are_taken_in_natural_file_name_order()
        {
            var names = new[] { "IMG10", "photo", "img2", "IMG1", "img2b", "IMG01x" };

            var sorted = names.OrderBy(n => n, new NaturalStringComparer()).ToArray();

            // Digit runs compare as numbers and letter case is ignored: IMG1 and IMG01x both hold
            // 1, and IMG1 comes first because it ends sooner; img2 precedes img2b for the same
            // reason; 2 precedes 10; photo sorts last because p follows i.
            Assert.Equal(new[] { "IMG1", "IMG01x", "img2", "img2b", "IMG10", "photo" }, sorted);
        }
    }
}
