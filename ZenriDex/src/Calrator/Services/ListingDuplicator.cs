/*
 * Builds a copy of a listing row without changing the source. Every listing setting is carried
 * over field by field, while the row id, timestamps, status, sync flags and eBay identifiers are
 * reset. The copy therefore has no eBay item or offer of its own. Pictures are copied as new
 * records that still point at the source's local file and eBay URL.
 */
using System;
using Calrator.Models;
using System.Collections.Generic;
using System.Linq;

namespace Calrator.Services
{
    public class ListingDuplicator
    {
        /// <summary>
        /// original must not be null, since its members are read without a check. Any ListingRow
        /// property not named in the initializer below keeps its default value in the copy. A
        /// property added to ListingRow is therefore not duplicated unless it is also added here.
        /// </summary>
        public static ListingRow Duplicate(ListingRow original)
        {
            // A null Pictures list becomes an empty list, so the copy never has null Pictures.
            // Picture and listing ids are zeroed so each picture is a separate record. SortOrder
            // is kept so the pictures stay in the source's order. The EbayUrl is kept, so the
            // submit step can reuse the already hosted image instead of uploading the file again.
            var pictures = original.Pictures?
                .Select(p => new Picture
                {
                    PictureId = 0,
                    ListingId = 0,
                    LocalPath = p.LocalPath,
                    EbayUrl   = p.EbayUrl,
                    SortOrder = p.SortOrder,
                    DateAdded = DateTime.Now
                })
                .ToList() ?? new List<Picture>();

            // IsDirty is true and IsSynced is false, which marks the copy as changed and not yet
            // on eBay. Status, EbayItemId and OfferId are null, so nothing ties the copy to the
            // source's eBay listing. CreatedAt and UpdatedAt take the local time at the moment of
            // duplication.
            return new ListingRow
            {
                ListingId = 0,
                UserID = original.UserID,
                Title = original.Title,
                SubTitle = original.SubTitle,
                Price = original.Price,
                Quantity = original.Quantity,
                QuantityToList = original.QuantityToList,
                ListingType = original.ListingType,
                ListingDuration = original.ListingDuration,
                Currency = original.Currency,
                CategoryId = original.CategoryId,
                CategoryName = original.CategoryName,
                EbayCategoryId = original.EbayCategoryId,
                EbayCategoryName = original.EbayCategoryName,
                StoreCategoryId = original.StoreCategoryId,
                StoreCategoryName = original.StoreCategoryName,
                ConditionId = original.ConditionId,
                ConditionName = original.ConditionName,
                ConditionDescription = original.ConditionDescription,
                Description = original.Description,
                ItemSpecificsJson = original.ItemSpecificsJson,
                Sku = original.Sku,
                PackageLength = original.PackageLength,
                PackageWidth = original.PackageWidth,
                PackageHeight = original.PackageHeight,
                SellerNotes = original.SellerNotes,
                VatPercent = original.VatPercent,
                ItemLocation = original.ItemLocation,
                ItemLocationId = original.ItemLocationId,
                ItemLocationCity = original.ItemLocationCity,
                ItemLocationState = original.ItemLocationState,
                Country = original.Country,
                PostalCode = original.PostalCode,
                ShippingPolicyId = original.ShippingPolicyId,
                ShippingPolicyName = original.ShippingPolicyName,
                PaymentPolicyId = original.PaymentPolicyId,
                PaymentPolicyName = original.PaymentPolicyName,
                ReturnPolicyId = original.ReturnPolicyId,
                ReturnPolicyName = original.ReturnPolicyName,
                WeightLbs = original.WeightLbs,
                WeightOz = original.WeightOz,
                DispatchTimeMax = original.DispatchTimeMax,
                BestOfferEnabled = original.BestOfferEnabled,
                AutoAcceptPercent = original.AutoAcceptPercent,
                AutoRejectPercent = original.AutoRejectPercent,
                BestOfferAutoAcceptPrice = original.BestOfferAutoAcceptPrice,
                MinimumBestOfferPrice = original.MinimumBestOfferPrice,
                BuyItNowPrice = original.BuyItNowPrice,
                ReservePrice = original.ReservePrice,
                CharityId = original.CharityId,
                DonationPercent = original.DonationPercent,
                CrossBorderTrade = original.CrossBorderTrade,
                Pictures = pictures,
                CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.Now,
                IsDirty = true,
                IsSynced = false,
                Status = null,
                EbayItemId = null,
                OfferId = null
            };
        }
    }
}
