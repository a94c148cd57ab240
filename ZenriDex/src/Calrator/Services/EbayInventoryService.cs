using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Calrator.Models;
using ZenriDex;

namespace Calrator.Services
{
    /// <summary>
    /// Creates and manages eBay listings using the Inventory API.
    /// Settings (conditions, policies, pictures, item specifics) come from listing.
    /// </summary>
    public class EbayInventoryService
    {
        private const string BaseUrl = "https://api.ebay.com/sell/inventory/v1";

        private readonly EbayTokenService _tokenService;
        private readonly EbayAccountContext _ctx;
        private readonly CategoryFeaturesService _categoryFeatures;

        // eBay Media API — required to upload picture files before referencing URLs in inventory items
        const string MediaBaseUrl = "https://api.ebay.com/sell/media/v1";

        private readonly HttpClient _http = new HttpClient(new StripContentLanguageHandler()) { Timeout = TimeSpan.FromSeconds(120) }; // Media uploads can be large

        public EbayInventoryService(string connectionString, EbayAccountContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _tokenService = new EbayTokenService(connectionString, ctx);
            _categoryFeatures = new CategoryFeaturesService(connectionString, ctx);
        }

        private static void DebugLog(string message)
        {
            var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var line = $"{ts} [DEBUG] {message}";
            Console.WriteLine(line);
        }

        // =====================================================
        // ADD ITEM  (create inventory item + offer + publish)
        // Returns (ListingId, OfferId) — OfferId must be stored in dbo.Listing.OfferId
        // for all subsequent ReviseItem, EndItem and RelistItem calls.
        // =====================================================
        public async Task<(string ListingId, string OfferId)> AddItemAsync(ListingRow listing, List<string> hostedPictureUrls)
        {
            // Parse category upfront — reused for supportsCondition check and fallback.
            bool parsedOk = long.TryParse(listing.EbayCategoryId, out long categoryIdLong);

            // Track the offerId across attempts so the fallback re-uses the same offer.
            string offerId = null;

            // Only errors that IsConditionError matches lead to the single retry. Any other
            // EbayApiException or other exception reaches the caller unchanged.
            try
            {
                await CreateOrReplaceInventoryItemAsync(listing, hostedPictureUrls);
                offerId = await CreateOfferAsync(listing);
                var publishedListingId = await PublishOfferAsync(offerId);
                return (publishedListingId, offerId);
            }
            catch (EbayApiException ex) when (IsConditionError(ex))
            {
                // First attempt failed because the category doesn't accept the condition we sent.
                // Invalidate the cache entry, then rebuild and retry without condition.
                DebugLog($"AddItemAsync: condition rejected for category {categoryIdLong} — " +
                         $"retrying without condition. Error: {ex.Message}");

                // The cached support flag is dropped only for a real category ID. Later builds for
                // this category then skip the condition without first failing at eBay.
                if (parsedOk && categoryIdLong != 0)
                {
                    await _categoryFeatures.RemoveConditionSupportAsync(categoryIdLong);
                }

                // forceSkipCondition makes supportsCondition false, so the retry PUT sends no
                // condition field at all. A second condition error is not caught here and reaches
                // the caller.
                await CreateOrReplaceInventoryItemAsync(listing, hostedPictureUrls, forceSkipCondition: true);
                // offerId is non-null here only when CreateOfferAsync already succeeded and
                // PublishOfferAsync raised the condition error. Reusing it avoids a second POST
                // /offer for the same SKU. When the inventory item PUT itself failed, no offer
                // exists yet, so one is created now.
                if (string.IsNullOrEmpty(offerId))
                    offerId = await CreateOfferAsync(listing);
                var publishedListingId = await PublishOfferAsync(offerId);

                DebugLog($"AddItemAsync: retry succeeded without condition for category {categoryIdLong}.");
                return (publishedListingId, offerId);
            }
        }

        // =====================================================
        // STEP 1: Create (or replace) the Inventory Item — product + stock record
        // =====================================================
        public async Task CreateOrReplaceInventoryItemAsync(ListingRow listing, List<string> hostedPictureUrls,
            bool forceSkipCondition = false)
        {
            // The SKU falls back to EbayItemId and then to ListingId. CreateOfferAsync uses the
            // same chain, so the offer and the inventory item stay keyed to one SKU.
            string sku = listing.Sku ?? listing.EbayItemId ?? listing.ListingId.ToString();

            // Build item specifics from JSON saved by the listing UI {"Brand":["Sony"],"Model":["WH-1000XM4"]}
            var aspects = new Dictionary<string, List<string>>();
            if (!string.IsNullOrWhiteSpace(listing.ItemSpecificsJson))
            {
                try
                {
                    // Each item specific takes a single string value, and each is wrapped in a
                    // one-element list to fit eBay's aspects shape. Malformed JSON is swallowed,
                    // and the item is then sent with no aspects.
                    var specifics = JsonConvert.DeserializeObject<Dictionary<string, string>>(listing.ItemSpecificsJson);
                    foreach (var kv in specifics ?? new Dictionary<string, string>())
                        aspects[kv.Key] = new List<string> { kv.Value };
                }
                catch { }
            }

            // Resolve condition string from either ID or name.
            DebugLog($"CreateOrReplaceInventoryItem: SKU='{sku}' EbayCategoryId='{listing.EbayCategoryId}' " +
                     $"ConditionId={listing.ConditionId} ConditionName='{listing.ConditionName}'");

            bool parsedOk = long.TryParse(listing.EbayCategoryId, out long categoryIdLong);
            if (!parsedOk || categoryIdLong == 0)
                DebugLog($"WARNING: EbayCategoryId '{listing.EbayCategoryId}' is null/empty/invalid. " +
                         $"Defaulting supportsCondition=false to avoid eBay rejection. " +
                         $"Check that ListingRow.EbayCategoryId is populated before calling AddItemAsync.");
            // The && chain short-circuits, so the category-features lookup runs only when the
            // retry flag is off and the category ID parsed to a non-zero value.
            bool supportsCondition = !forceSkipCondition // set on retry — skip condition entirely
                && parsedOk && categoryIdLong != 0
                && await _categoryFeatures.CategorySupportsConditionAsync(categoryIdLong);

            DebugLog($"categoryIdLong={categoryIdLong} supportsCondition={supportsCondition}");

            // A null condition disappears from the JSON because SendAsync serializes with
            // NullValueHandling.Ignore. eBay never sees an empty condition key.
            string conditionValue = supportsCondition
                ? MapConditionEnum(listing.ConditionId, listing.ConditionName)
                : null; // omit condition from product block when unsupported

            DebugLog($"conditionValue='{conditionValue ?? "(omitted)"}' — " +
                     $"{(conditionValue == null ? "condition field will NOT be sent to eBay" : "condition field WILL be sent to eBay")}");

            // Anonymous-type property names become the JSON keys, so they must keep eBay's exact
            // camelCase spelling.
            var body = new
            {
                product = new
                {
                    title = listing.Title,
                    description = listing.Description ?? "",
                    imageUrls = hostedPictureUrls ?? new List<string>(),
                    aspects = aspects
                },
                condition = conditionValue,
                availability = new
                {
                    shipToLocationAvailability = new
                    {
                        quantity = listing.Quantity
                    }
                },
                packageWeightAndSize = new
                {
                    weight = new { unit = "POUND", value = (listing.WeightLbs ?? 0) + (listing.WeightOz ?? 0) / 16d },
                    dimensions = (listing.PackageLength.HasValue && listing.PackageLength.Value > 0 && listing.PackageWidth.HasValue && listing.PackageWidth.Value > 0 && listing.PackageHeight.HasValue && listing.PackageHeight.Value > 0) ? (object)new
                    {
                        length = listing.PackageLength.Value,
                        width = listing.PackageWidth.Value,
                        height = listing.PackageHeight.Value,
                        unit = "INCH"
                    } : null,
                    // Use THICK_ENVELOPE — most flexible option; sellers can still charge
                    // the actual shipping cost at purchase time via their shipping policy.
                    packageType = "PACKAGE_THICK_ENVELOPE"
                }
            };

            // The SKU is escaped because it forms a path segment of the URL. The PUT creates the
            // item, or fully replaces it if the SKU already exists.
            var url = $"{BaseUrl}/inventory_item/{Uri.EscapeDataString(sku)}";
            await SendAsync(HttpMethod.Put, url, body);
        }

        // =====================================================
        // STEP 2: Create the Offer (listing policies + category + price)
        // =====================================================
        public async Task<string> CreateOfferAsync(ListingRow listing)
        {
            // Auction listings cannot be created via the Inventory API — only
            // FIXED_PRICE offers are supported here. Use EbayTradingService.AddItemAsync
            // (Trading API AddItem with ListingType="Chinese") for auction listings.
            bool isAuction = string.Equals(listing.ListingType, "Auction", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(listing.ListingType, "Chinese", StringComparison.OrdinalIgnoreCase);

            // The format check runs before any HTTP call, so an auction row sends nothing to the
            // offer endpoint.
            if (isAuction)
                throw new InvalidOperationException(
                    $"Cannot create an Auction listing via the Inventory API (SKU '{listing.Sku ?? listing.EbayItemId}'). " +
                    "The eBay Inventory API only supports FIXED_PRICE format. " +
                    "Route auction listings through EbayTradingService.AddItemAsync instead.");

            string sku = listing.Sku ?? listing.EbayItemId ?? listing.ListingId.ToString();

            var body = new
            {
                sku = sku,
                marketplaceId = "EBAY_US",
                format = "FIXED_PRICE",
                listingDuration = "GTC",
                pricingSummary = new
                {
                    price = new
                    {
                        value = listing.Price?.ToString("F2", CultureInfo.InvariantCulture) ?? "0.00",
                        currency = "USD"
                    }
                },
                categoryId = listing.EbayCategoryId,
                storeCategoryNames = !string.IsNullOrEmpty(listing.StoreCategoryId)
                                     ? new[] { listing.StoreCategoryId }
                                     : null,
                listingPolicies = new
                {
                    fulfillmentPolicyId = listing.ShippingPolicyId,
                    paymentPolicyId = listing.PaymentPolicyId,
                    returnPolicyId = listing.ReturnPolicyId
                },
                bestOfferTerms = listing.BestOfferEnabled
                    ? new
                    {
                        bestOfferEnabled = true,
                        autoAcceptPrice = listing.BestOfferAutoAcceptPrice.HasValue
                            ? new { value = listing.BestOfferAutoAcceptPrice.Value.ToString("F2", CultureInfo.InvariantCulture), currency = "USD" }
                            : null,
                        minimumOfferPrice = listing.MinimumBestOfferPrice.HasValue
                            ? new { value = listing.MinimumBestOfferPrice.Value.ToString("F2", CultureInfo.InvariantCulture), currency = "USD" }
                            : null
                    }
                    : (object)new { bestOfferEnabled = false },
                listingDescription = listing.Description ?? ""
            };

            var responseJson = await SendAsync(HttpMethod.Post, $"{BaseUrl}/offer", body);
            var json = JObject.Parse(responseJson);
            var offerId = json["offerId"]?.Value<string>();

            // A success status without an offerId is still treated as a failure, because publish
            // needs the ID.
            if (string.IsNullOrEmpty(offerId))
                throw new Exception("CreateOffer succeeded but returned no offerId.");

            return offerId;
        }

        // =====================================================
        // STEP 3: Publish the Offer → creates the live eBay listing
        // =====================================================
        public async Task<string> PublishOfferAsync(string offerId)
        {
            // Empty IDs are rejected before building the URL, because an empty segment would hit a
            // different endpoint path.
            if (string.IsNullOrEmpty(offerId)) throw new ArgumentNullException(nameof(offerId));

            var url = $"{BaseUrl}/offer/{Uri.EscapeDataString(offerId)}/publish";
            var responseJson = await SendAsync(HttpMethod.Post, url, null);
            var json = JObject.Parse(responseJson);
            var listingId = json["listingId"]?.Value<string>();

            // The listingId is the live listing number that the caller stores. Publish counts as
            // failed without it.
            if (string.IsNullOrEmpty(listingId))
                throw new Exception("PublishOffer succeeded but returned no listingId.");

            return listingId;
        }

        // =====================================================
        // BACKWARD-COMPAT WRAPPERS
        // =====================================================

        /// <summary>
        /// Re-creates/replaces the inventory item in eBay from the current DB record,
        /// then updates the existing offer. Use this when a full sync is needed.
        /// For quick price/qty-only changes, call BulkUpdatePriceQuantityAsync instead.
        /// </summary>
        public async Task<bool> ReviseItemFullAsync(ListingRow listing, List<string> hostedPictureUrls)
        {
            // Parse category upfront — needed for the fallback supportsCondition flag.
            bool parsedOk = long.TryParse(listing.EbayCategoryId, out long categoryIdLong);
            try
            {
                // This uses the same single retry as AddItemAsync. Only the inventory item PUT is
                // rebuilt, because the offer body here carries no condition.
                await CreateOrReplaceInventoryItemAsync(listing, hostedPictureUrls);
                await UpdateOfferAsync(listing);
                return true;
            }
            catch (EbayApiException ex) when (IsConditionError(ex))
            {
                DebugLog($"ReviseItemFullAsync: condition rejected for category {categoryIdLong} — " +
                         $"retrying without condition. Error: {ex.Message}");

                if (parsedOk && categoryIdLong != 0)
                    await _categoryFeatures.RemoveConditionSupportAsync(categoryIdLong);

                await CreateOrReplaceInventoryItemAsync(listing, hostedPictureUrls, forceSkipCondition: true);
                // A condition error from this second UpdateOfferAsync is not caught again.
                await UpdateOfferAsync(listing);

                DebugLog($"ReviseItemFullAsync: retry succeeded without condition for category {categoryIdLong}.");
                return true;
            }
        }

        public async Task UpdateOfferAsync(ListingRow listing)
        {
            // The offer can only be addressed by its ID, so a row whose OfferId was never saved
            // cannot be revised through this path.
            if (string.IsNullOrEmpty(listing.OfferId))
                throw new ArgumentException(
                    "listing.OfferId is required for UpdateOffer. Ensure dbo.Listing.OfferId was populated when the item was created.");

            // The offer body is sent in full, because this call replaces the whole offer.
            // Quantity changes go through BulkUpdatePriceQuantityAsync via SKU instead.
            string sku = listing.Sku ?? listing.EbayItemId ?? listing.ListingId.ToString();
            var body = new
            {
                sku = sku,
                marketplaceId = "EBAY_US",
                format = "FIXED_PRICE",
                listingDuration = "GTC",
                categoryId = listing.EbayCategoryId,
                storeCategoryNames = !string.IsNullOrEmpty(listing.StoreCategoryId)
                                     ? new[] { listing.StoreCategoryId }
                                     : null,
                listingDescription = listing.Description ?? "",
                pricingSummary = new
                {
                    price = new { value = listing.Price?.ToString("F2", CultureInfo.InvariantCulture) ?? "0.00", currency = "USD" }
                },
                listingPolicies = new
                {
                    fulfillmentPolicyId = listing.ShippingPolicyId,
                    paymentPolicyId = listing.PaymentPolicyId,
                    returnPolicyId = listing.ReturnPolicyId
                },
                bestOfferTerms = listing.BestOfferEnabled
                    ? new
                    {
                        bestOfferEnabled = true,
                        autoAcceptPrice = listing.BestOfferAutoAcceptPrice.HasValue
                            ? new { value = listing.BestOfferAutoAcceptPrice.Value.ToString("F2", CultureInfo.InvariantCulture), currency = "USD" }
                            : null,
                        minimumOfferPrice = listing.MinimumBestOfferPrice.HasValue
                            ? new { value = listing.MinimumBestOfferPrice.Value.ToString("F2", CultureInfo.InvariantCulture), currency = "USD" }
                            : null
                    }
                    : (object)new { bestOfferEnabled = false }
            };

            await SendAsync(HttpMethod.Put, $"{BaseUrl}/offer/{Uri.EscapeDataString(listing.OfferId)}", body);
        }

        /// <summary>
        /// Updates price and quantity for one or more inventory items via SKU.
        /// </summary>
        public async Task<bool> BulkUpdatePriceQuantityAsync(IEnumerable<(string Sku, decimal Price, int Qty)> updates)
        {
            var requests = new List<object>();
            // Each tuple becomes one request entry. Price and quantity are sent together, so a
            // caller cannot change only one of them.
            foreach (var (sku, price, qty) in updates)
            {
                // eBay applies a price only to an offer named by its id, so the SKU's offer is
                // looked up first.
                string offerId = (await GetFirstOfferAsync(sku))?["offerId"]?.Value<string>();
                requests.Add(new
                {
                    sku = sku,
                    shipToLocationAvailability = new
                    {
                        availabilityDistributions = new[]
                        {
                            new
                            {
                                // The distribution quantity mirrors the ship-to-location quantity
                                // below, so both totals agree.
                                quantity = qty,
                                fulfillmentTime = new { value = 1, unit = "BUSINESS_DAY" }
                            }
                        },
                        quantity = qty
                    },
                    offers = new[]
                    {
                        new { offerId = offerId, price = new { value = price.ToString("F2", CultureInfo.InvariantCulture), currency = "USD" } }
                    }
                });
            }

            var body = new { requests = requests };
            var responseJson = await SendAsync(HttpMethod.Post, $"{BaseUrl}/bulk_update_price_quantity", body);

            // Surface partial failures — individual SKUs in a batch can fail
            // without the request itself failing.
            var json = JObject.Parse(responseJson);
            // The HTTP call can succeed while individual SKUs fail, so each per-SKU statusCode is
            // checked. A missing statusCode counts as 0, which is treated as a failure.
            var responses = json["responses"] as JArray;
            if (responses != null)
            {
                var failures = new List<string>();
                foreach (var item in responses)
                {
                    int statusCode = item["statusCode"]?.Value<int>() ?? 0;
                    if (statusCode < 200 || statusCode > 299)
                    {
                        string sku = item["sku"]?.Value<string>() ?? "?";
                        string errMsg = item["errors"]?[0]?["message"]?.Value<string>() ?? "unknown error";
                        failures.Add($"SKU {sku}: {errMsg}");
                    }
                }
                // One exception lists every failed SKU. SKUs that succeeded in the same batch are
                // not rolled back.
                if (failures.Count > 0)
                    throw new Exception(
                        $"BulkUpdatePriceQuantity partial failure:\n{string.Join("\n", failures)}");
            }

            // This returns true only when no per-SKU failure was found. Failures always throw.
            return true;
        }

        /// <summary>
        /// Convenience overload kept for callers that only change price/qty.
        /// title and description params are ignored — use ReviseItemFullAsync to update those.
        /// </summary>
        public Task<bool> ReviseItemAsync(string sku, string title, decimal price, int qty, string description)
            => BulkUpdatePriceQuantityAsync(new[] { (sku, price, qty) });

        /// <summary>
        /// Withdraws an eBay offer — immediately ends the listing.
        /// Takes the offerId from dbo.Listing.OfferId; SKU-based lookup is not supported
        /// by the eBay withdraw endpoint (it only accepts offerId, not sku).
        /// eBay docs: https://developer.ebay.com/api-docs/sell/inventory/msku/resources/offer/methods/withdrawOffer
        /// </summary>
        /// <param name="offerId">eBay OfferId from dbo.Listing.OfferId. Must not be null or empty.</param>
        /// <param name="reason">Optional reason (not sent to API — kept for logging context).</param>
        public async Task<bool> EndItemAsync(string offerId, string reason = null)
        {
            // Withdraw works on the offer, not the SKU, so an empty ID is rejected before any
            // call.
            if (string.IsNullOrEmpty(offerId))
                throw new ArgumentNullException(
                    nameof(offerId),
                    "offerId is required. Pass listing.OfferId from dbo.Listing.");

            try
            {
                await SendAsync(HttpMethod.Post, $"{BaseUrl}/offer/{Uri.EscapeDataString(offerId)}/withdraw", null);
            }
            catch (EbayApiException ex) when (IsAlreadyEndedError(ex))
            {
                // eBay says the listing is already gone — treat this as success so the
                // caller can update its local state without surfacing a confusing error.
                DebugLog($"[EndItemAsync] Offer '{offerId}' already ended or not found " +
                         $"(HTTP {ex.StatusCode}): {ex.Message} — treating as success.");
                return true;
            }

            return true;
        }

        /// <summary>
        /// Best-effort check: does the eBay error indicate the listing already ended / no longer exists?
        /// Matches HTTP 404, eBay error ID 25004, and common message substrings.
        /// </summary>
        private static bool IsAlreadyEndedError(EbayApiException ex)
        {
            // HTTP 404 — offer/inventory item no longer exists on eBay
            if (ex.StatusCode == 404)
                return true;

            // A null message becomes an empty string, so the IndexOf calls below cannot throw.
            var msg = ex.Message ?? "";
            // eBay error 25004: offer is not in a withdrawable/publishable state
            return msg.IndexOf("25004", StringComparison.Ordinal) >= 0   // ITEM_WITHDRAWN / not withdrawable
                || msg.IndexOf("not in publishable", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("no longer active", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("not active", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("already ended", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("already withdrawn", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("offer not found", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("listing has ended", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Publishes an existing offer — used to relist a previously-ended listing.
        /// NOTE: eBay issues a NEW listingId on relist. Update ItemId in dbo.Listing after calling.
        /// </summary>
        /// <param name="offerId">The existing offerId (same one used when the listing was first created).</param>
        public Task<string> RelistItemAsync(string offerId) => PublishOfferAsync(offerId);

        // =====================================================
        // GET INVENTORY ITEM (maps eBay JSON into EbayItem)
        // =====================================================
        public async Task<EbayTradingService.EbayItem> GetInventoryItemAsync(string sku)
        {
            // A null or empty SKU gives null rather than a request for the collection URL.
            if (string.IsNullOrEmpty(sku)) return null;

            try
            {
                var response = await SendAsync(HttpMethod.Get, $"{BaseUrl}/inventory_item/{Uri.EscapeDataString(sku)}", null);
                string offerFormat = null;

                // Also fetch the offer for this SKU to get listing type and format
                try
                {
                    var firstOffer = await GetFirstOfferAsync(sku);
                    var offerStatus = firstOffer?["status"]?.Value<string>();
                    offerFormat = firstOffer?["format"]?.Value<string>();
                    DebugLog($"GetInventoryItemAsync: SKU='{sku}' offerStatus='{offerStatus ?? "(none)"}' offerFormat='{offerFormat ?? "(none)"}'");
                    var item = ParseInventoryItemResponse(response, offerFormat);
                    // Any status other than PUBLISHED, including a missing offer, is reported as
                    // Ended.
                    item.ListingStatus = string.Equals(offerStatus, "PUBLISHED", StringComparison.OrdinalIgnoreCase)
                        ? "Active" : "Ended";
                    return item;
                }
                catch (Exception offerEx)
                {
                    DebugLog($"GetInventoryItemAsync: offer fetch failed for SKU='{sku}': {offerEx.Message}");
                    // Offer lookup failed — return what we have without listing type
                }

                return ParseInventoryItemResponse(response, offerFormat);
            }
            catch (EbayApiException ex) when (ex.Message.Contains("25710") || ex.Message.Contains("not found"))
            {
                return null;
            }
        }

        /// <summary>
        /// The SKU's first offer, or null when it has none. Only the first is read, for its id,
        /// status and format.
        /// </summary>
        private async Task<JToken> GetFirstOfferAsync(string sku)
        {
            var offersJson = JObject.Parse(await SendAsync(HttpMethod.Get, $"{BaseUrl}/offer?sku={Uri.EscapeDataString(sku)}", null));
            return (offersJson["offers"] as JArray)?.FirstOrDefault();
        }

        // =====================================================
        // GET ONE SELLER ITEM (used by the Fetch button to test connectivity)
        // =====================================================
        public async Task<EbayTradingService.EbayItem> GetOneSellerItemAsync()
        {
            var response = await SendAsync(HttpMethod.Get, $"{BaseUrl}/inventory_item?limit=1&offset=0", null);
            var json = JObject.Parse(response);
            var items = json["inventoryItems"] as JArray;

            if (items == null || items.Count == 0)
                throw new Exception("No inventory items found in this account's store.");

            // Each element of the list has the same shape as a single-item response, so the same
            // parser reads it.
            return ParseInventoryItemResponse(items[0].ToString());
        }

        // =====================================================
        // Upload a local image file to eBay Picture Services
        // Returns the hosted eBayImg URL
        // =====================================================
        public async Task<string> UploadPictureFromFileAsync(string localFilePath)
        {
            if (!System.IO.File.Exists(localFilePath))
                throw new System.IO.FileNotFoundException("Image file not found: " + localFilePath, localFilePath);

            // The token is fetched once and reused across all retry attempts.
            var token = await _tokenService.GetAccessTokenAsync();

            // Read file once outside the retry loop — it's the same bytes each attempt.
            byte[] bytes = await Task.Run(() => System.IO.File.ReadAllBytes(localFilePath));
            var fname = System.IO.Path.GetFileName(localFilePath);
            var mime = GetMimeType(localFilePath);

            const int maxAttempts = 3;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // A new multipart content and request are built on each attempt, because an
                // HttpRequestMessage cannot be sent twice.
                var content = new MultipartFormDataContent();
                var imageBytes = new ByteArrayContent(bytes);
                imageBytes.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(mime);
                content.Add(imageBytes, "image", fname); // eBay expects the field name to be "image"

                var uploadReq = new HttpRequestMessage(HttpMethod.Post, MediaBaseUrl + "/image") { Content = content };
                uploadReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // No Accept header is set on the multipart upload request
                var response = await _http.SendAsync(uploadReq);
                var responseText = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                    return ExtractImageUrl(responseText, localFilePath);

                int statusCode = (int)response.StatusCode;
                // Only 502, 503 and 429 are retried. Any other status fails on the first attempt.
                bool isTransient = statusCode == 503 || statusCode == 502 || statusCode == 429;

                if (isTransient && attempt < maxAttempts)
                {
                    // The backoff grows linearly: 3 s after the first attempt and 6 s after the
                    // second. The third attempt is not followed by a delay.
                    int backoffSec = attempt * 3; // 3s → 6s
                    DebugLog($"UploadPictureFromFileAsync: attempt {attempt} got {statusCode}, " +
                             $"retrying in {backoffSec}s for '{fname}'...");
                    await Task.Delay(TimeSpan.FromSeconds(backoffSec));
                    continue;
                }

                // Non-retryable or last attempt — surface a friendly error
                string friendlyMsg = responseText;
                try
                {
                    var errJson = JObject.Parse(responseText);
                    friendlyMsg = errJson["errors"]?[0]?["message"]?.Value<string>() ?? responseText;
                }
                catch { }
                throw new Exception($"Media API image upload failed ({statusCode}): {friendlyMsg}");
            }

            // This line is reached only if the loop ends without returning or throwing. Every path
            // inside the loop does one or the other.
            throw new Exception("Media API image upload failed after all retries.");
        }

        // =====================================================
        // Upload an image to eBay Picture Services from a remote URL.
        // eBay fetches the image directly — no local file needed.
        // Returns the hosted eBayImg URL.
        // =====================================================
        public async Task<string> UploadPictureFromUrlAsync(string remoteImageUrl)
        {
            if (string.IsNullOrEmpty(remoteImageUrl)) throw new ArgumentNullException(nameof(remoteImageUrl));

            var token = await _tokenService.GetAccessTokenAsync();

            // Media API image endpoint: POST /sell/media/v1/image
            // Accepts either multipart (local file) or JSON body {"imageUrl":"https://..."}
            var body = JsonConvert.SerializeObject(new { imageUrl = remoteImageUrl });
            // The content type is set explicitly, so the header reads application/json with
            // charset utf-8 and no default text/plain.
            var content = new StringContent(body, System.Text.Encoding.UTF8);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
                { CharSet = "utf-8" };

            var req = new HttpRequestMessage(HttpMethod.Post, $"{MediaBaseUrl}/image") { Content = content };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            var response = await _http.SendAsync(req);
            var responseText = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                string friendlyMsg = responseText;
                try
                {
                    var errJson = JObject.Parse(responseText);
                    friendlyMsg = errJson["errors"]?[0]?["message"]?.Value<string>() ?? responseText;
                }
                catch { }
                throw new Exception($"Media API image upload from URL failed ({(int)response.StatusCode}): {friendlyMsg}");
            }

            return ExtractImageUrl(responseText, remoteImageUrl);
        }

        // Extract imageUrl / image.imageUrl from a Media API response
        private static string ExtractImageUrl(string responseText, string sourceHint)
        {
            try
            {
                var json = JObject.Parse(responseText);
                // Both response shapes are accepted: a top-level imageUrl or one nested under
                // image. Unparseable JSON falls through to the same exception.
                string url = json["imageUrl"]?.Value<string>()
                          ?? json["image"]?["imageUrl"]?.Value<string>();
                if (!string.IsNullOrEmpty(url)) return url;
            }
            catch { }
            throw new Exception("Media API image upload returned no URL for: " + sourceHint
                + ". Response: " + responseText);
        }

        private static string GetMimeType(string path)
        {
            var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".png":               return "image/png";
                case ".gif":               return "image/gif";
                case ".bmp":               return "image/bmp";
                case ".webp":              return "image/webp";
                // Unknown extensions are sent as JPEG.
                default:                   return "image/jpeg";
            }
        }

        // =====================================================
        // Low-level HTTP with OAuth Bearer
        // =====================================================
        private async Task<string> SendAsync(HttpMethod method, string url, object body)
        {
            var token = await _tokenService.GetAccessTokenAsync();

            var req = new HttpRequestMessage(method, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            if (body != null)
            {
                // Null properties are dropped from every body, and several builders rely on this
                // to omit optional blocks.
                var json = JsonConvert.SerializeObject(body, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                var contentStr = new StringContent(json, System.Text.Encoding.UTF8);
                contentStr.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
                    { CharSet = "utf-8" };
                req.Content = contentStr;
            }
            // Strip Content-Language after the body content is set, so both the
            // request headers and any content headers are covered.
            req.Headers.Remove("Content-Language");
            req.Content?.Headers.Remove("Content-Language");

            var response = await _http.SendAsync(req);
            var responseText = await response.Content.ReadAsStringAsync();

            // DELETE inventory item returns 204 No Content with an empty body
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                return "{}";

            if (!response.IsSuccessStatusCode)
            {
                string friendlyMsg = responseText;
                try
                {
                    var errJson = JObject.Parse(responseText);
                    // The first error message is preferred, then a top-level message, then the raw
                    // body. IsConditionError and IsAlreadyEndedError search this combined text.
                    friendlyMsg = errJson["errors"]?[0]?["message"]?.Value<string>()
                               ?? errJson["message"]?.Value<string>()
                               ?? responseText;
                }
                catch { }

                // The status code travels on the exception so callers can branch on it, as
                // IsAlreadyEndedError does for 404.
                throw new EbayApiException($"eBay Inventory API {method} {url} failed ({(int)response.StatusCode}): {friendlyMsg}",
                    (int)response.StatusCode);
            }

            return responseText;
        }

        // =====================================================
        // Parse eBay v2 Inventory JSON → EbayTradingService.EbayItem
        // =====================================================
        private EbayTradingService.EbayItem ParseInventoryItemResponse(string json, string offerFormat = null)
        {
            var root = JObject.Parse(json);
            var product = root["product"];
            var availability = root["availability"]?["shipToLocationAvailability"];
            var pkg = root["packageWeightAndSize"];

            string conditionEnum = root["condition"]?.Value<string>() ?? "";

            // Derive ListingType from the offer format returned by the Offer API:
            // FIXED_PRICE → "FixedPriceItem", AUCTION → "Auction"
            string listingType = string.Equals(offerFormat, "AUCTION", StringComparison.OrdinalIgnoreCase)
                ? "Auction" : "FixedPriceItem";

            var item = new EbayTradingService.EbayItem
            {
                EbayItemId = root["sku"]?.Value<string>(),
                Title = product?["title"]?.Value<string>(),
                Description = product?["description"]?.Value<string>(),
                PictureUrls = new List<string>(),
                ListingType = listingType,
                ConditionName = conditionEnum,
                ConditionId = MapConditionEnumToId(conditionEnum)
            };

            // pictureUrls
            var images = product?["imageUrls"] as JArray;
            if (images != null)
                foreach (var img in images)
                    item.PictureUrls.Add(img.Value<string>());

            // The quantity is read as a string and parsed, so a missing or non-integer value
            // leaves both quantity fields unset.
            var qtyStr = availability?["quantity"]?.Value<string>();
            if (int.TryParse(qtyStr, out var qty))
            {
                item.Quantity = qty;
                item.QuantityAvailable = qty;
            }

            // Parse eBay product aspects back to JSON so ItemSpecificsJson is populated
            var aspectsObj = product?["aspects"] as JObject;
            if (aspectsObj != null)
            {
                var specifics = new System.Collections.Generic.Dictionary<string, string>();
                foreach (var prop in aspectsObj.Properties())
                {
                    var arr = prop.Value as Newtonsoft.Json.Linq.JArray;
                    // Only the first value of each aspect is kept, which matches the single-value
                    // shape written by CreateOrReplaceInventoryItemAsync.
                    var val = arr?[0]?.Value<string>();
                    if (val != null) specifics[prop.Name] = val;
                }
                // An empty aspects object leaves ItemSpecificsJson unset rather than writing "{}".
                if (specifics.Count > 0)
                    item.ItemSpecificsJson = Newtonsoft.Json.JsonConvert.SerializeObject(specifics);
            }

            return item;
        }

        // =====================================================
        // Map internal ConditionId / name → eBay Inventory API condition enum.
        // =====================================================
        private static string MapConditionEnum(int? conditionId, string conditionName)
        {
            // Map Trading API numeric IDs → Inventory API enum strings.
            if (conditionId.HasValue)
            {
                // Any ID not listed here falls to USED_GOOD.
                switch (conditionId.Value)
                {
                    case 1000: return "NEW";
                    case 1500: return "NEW_OTHER";
                    case 2000: return "EXCELLENT_REFURBISHED";
                    case 2020: return "VERY_GOOD_REFURBISHED";
                    case 2030: return "GOOD_REFURBISHED";
                    case 2500: return "SELLER_REFURBISHED";
                    case 2750: return "LIKE_NEW";
                    case 3000: return "USED_EXCELLENT";
                    case 4000: return "USED_VERY_GOOD";
                    case 5000: return "USED_GOOD";
                    case 6000: return "USED_ACCEPTABLE";
                    case 7000: return "FOR_PARTS_OR_NOT_WORKING";
                    default: return "USED_GOOD";
                }
            }

            // Fall back to name-based matching (works when ConditionDisplayName is populated)
            if (string.IsNullOrEmpty(conditionName)) return "USED_GOOD";

            // The checks run in order, and the first substring match decides the result. Any name
            // containing "new" that matched no earlier check returns NEW.
            var name = conditionName.ToLower();
            if (name.Contains("open box")) return "NEW_OTHER";
            if (name.Contains("like new")) return "LIKE_NEW";
            if (name.Contains("refurbished")) return "EXCELLENT_REFURBISHED";
            if (name.Contains("new")) return "NEW";
            if (name.Contains("very good")) return "USED_VERY_GOOD";
            if (name.Contains("good")) return "USED_GOOD";
            if (name.Contains("acceptable")) return "USED_ACCEPTABLE";
            if (name.Contains("for parts")) return "FOR_PARTS_OR_NOT_WORKING";
            return "USED_GOOD";
        }

        // Reverse map — eBay v2 Inventory condition enum string → internal numeric ID
        private static int? MapConditionEnumToId(string conditionEnum)
        {
            switch (conditionEnum)
            {
                case "NEW":                       return 1000;
                case "NEW_OTHER":                 return 1500;
                case "LIKE_NEW":                  return 2750;
                case "EXCELLENT_REFURBISHED":     return 2000;
                case "VERY_GOOD_REFURBISHED":     return 2020;
                case "GOOD_REFURBISHED":          return 2030;
                case "SELLER_REFURBISHED":        return 2500;
                case "USED_EXCELLENT":            return 3000;
                case "USED_VERY_GOOD":            return 4000;
                case "USED_GOOD":                 return 5000;
                case "USED_ACCEPTABLE":           return 6000;
                case "FOR_PARTS_OR_NOT_WORKING":  return 7000;
                default:                          return null;
            }
        }

        // =====================================================
        // Returns true when the eBay error message indicates the submitted condition
        // is not valid for the listing's category.
        // Matches error IDs 21919303, 25002 and 25702 and known message texts.
        // =====================================================
        private static bool IsConditionError(EbayApiException ex)
        {
            var msg = ex.Message ?? "";
            // Numeric IDs are matched as substrings of the combined message text. Any of them
            // anywhere in the message triggers the retry without condition.
            return msg.IndexOf("condition is not applicable", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("condition not applicable", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("condition value submitted has been dropped", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("not valid for this category", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("21919303", StringComparison.Ordinal) >= 0
                || msg.IndexOf("25002", StringComparison.Ordinal) >= 0
                || msg.IndexOf("25702", StringComparison.Ordinal) >= 0;
        }

        // =====================================================
        // Typed exception so callers can inspect the HTTP status code
        // =====================================================
        public class EbayApiException : Exception
        {
            public int StatusCode { get; }
            public EbayApiException(string message, int statusCode) : base(message)
            {
                StatusCode = statusCode;
            }
        }
    }
}
