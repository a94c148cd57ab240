/*
 * Wraps the eBay Trading XML API and a few REST endpoints for a single seller account. Each public
 * method first gets an access token from EbayTokenService and builds an XML body by string
 * interpolation. The body is posted through CallTradingApiAsync, which sends the call-name headers
 * and turns an Ack of Failure into an exception unless the caller opts into a tolerated error.
 * Responses are read with LINQ to XML in the eBay namespace and mapped into EbayItem,
 * EbaySellerEventItem or EbayBestOffer objects. Creating and revising listings share helpers for
 * item specifics, condition IDs, XML escaping and a SQL lookup of named locations scoped to the
 * account context. Ending items accepts "already ended" replies and otherwise re-reads the item to
 * confirm.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Calrator.Models;
using ZenriDex;

namespace Calrator.Services
{
    /// <summary>
    /// Each instance is tied to one connection string and one account context, and every request it
    /// makes uses the token and the location rows of that account.
    /// </summary>
    public class EbayTradingService
    {
        /// <summary>
        /// Created in the constructor from the same connection string and context, so every token
        /// this service puts into a request belongs to the same account.
        /// </summary>
        private readonly EbayTokenService _tokenService;
        private readonly string _connectionString;
        private readonly EbayAccountContext _ctx;

        /// <summary>
        /// Static, so one client and its connection pool serve every instance and every call,
        /// including the multipart upload and the JSON calls. A request that runs longer than 120
        /// seconds is cancelled by HttpClient and surfaces as a TaskCanceledException.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        /// <summary>
        /// Both arguments are required; a null for either throws ArgumentNullException before any
        /// token service is built.
        /// </summary>
        public EbayTradingService(string connectionString, EbayAccountContext ctx)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            _ctx              = ctx             ?? throw new ArgumentNullException(nameof(ctx));
            // The token service gets the same connection string and context, so it resolves tokens
            // for the account whose locations are later read from SQL.
            _tokenService     = new EbayTokenService(connectionString, ctx);
        }

        // =========================================================
        // FETCH ONE REAL ACTIVE ITEM FROM YOUR EBAY ACCOUNT
        // =========================================================
        public async Task<EbayItem> GetOneSellerItemAsync()
        {
            // One token is reused for both requests below; it is written into each XML body rather
            // than sent as a header.
            string token = await _tokenService.GetAccessTokenAsync();

            // Step 1: Get list of active items (just grab the first one)
            string getSellerListXml = $@"<?xml version=""1.0"" encoding=""utf-8""?>
                          <GetSellerListRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
                            <RequesterCredentials><eBayAuthToken>{token}</eBayAuthToken></RequesterCredentials>
                            <Pagination><EntriesPerPage>1</EntriesPerPage><PageNumber>1</PageNumber></Pagination>
                              <EndTimeFrom>{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ}</EndTimeFrom>
                              <EndTimeTo>{DateTime.UtcNow.AddDays(120):yyyy-MM-ddTHH:mm:ss.fffZ}</EndTimeTo>
                            <GranularityLevel>Fine</GranularityLevel>
                            <Sort>2</Sort>
                          </GetSellerListRequest>";

            // The request asks for one entry on page one among listings whose end time falls
            // between now and 120 days from now, so at most one item ID comes back. The Sort value
            // is passed through unchanged.
            string sellerListResponse = await CallTradingApiAsync(
    "GetSellerList",
    getSellerListXml,
    token);

            var ns = (XNamespace)"urn:ebay:apis:eBLBaseComponents";
            var sellerListDoc = XDocument.Parse(sellerListResponse);

            // The null-conditional chain gives null when ItemArray, Item or ItemID is missing, so
            // an empty result reaches the exception below instead of a NullReferenceException.
            string itemId = sellerListDoc.Root?
                .Element(ns + "ItemArray")?
                .Element(ns + "Item")?
                .Element(ns + "ItemID")?.Value;

            // An empty or missing ID stops the method here, so GetItem is never called with a
            // blank ItemID.
            if (string.IsNullOrEmpty(itemId))
                throw new System.Exception("No active items found in your eBay store.");

            // Step 2: Get full details for that item
            string getItemXml = $@"<?xml version=""1.0"" encoding=""utf-8""?>
  <GetItemRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
    <RequesterCredentials><eBayAuthToken>{token}</eBayAuthToken></RequesterCredentials>
    <ItemID>{itemId}</ItemID>
    <DetailLevel>ReturnAll</DetailLevel>
    <IncludeItemSpecifics>true</IncludeItemSpecifics>
  </GetItemRequest>";

            // Full details and item specifics are requested. The response goes through the same
            // parser as GetItemByIdAsync, but without its not-found filter, so an item error here
            // propagates as an exception.
            string itemDetailResponse = await CallTradingApiAsync(
                "GetItem",
                getItemXml,
                token);

            // Parse the item from GetItem response
            return ParseItemFromGetItem(itemDetailResponse);
        }

        // =========================================================
        // FETCH eBAY SELLER EVENTS — IDs ONLY
        // Used by QUICK SYNC for fast orphan detection.
        // =========================================================
        public async Task<List<string>> GetSellerEventsAsync(DateTime modTimeFrom, DateTime modTimeTo)
        {
            // Reuses the full seller-events fetch and keeps only the IDs, so this costs the same
            // single GetSellerEvents call.
            var items = await GetSellerEventItemsAsync(modTimeFrom, modTimeTo);

            // Blank IDs are dropped and duplicates are removed case-insensitively. For example,
            // "123" returned twice yields a single "123".
            return items
                .Where(x => !string.IsNullOrWhiteSpace(x.EbayItemId))
                .Select(x => x.EbayItemId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // =========================================================
        // FETCH eBAY SELLER EVENTS — FULL SELLER ITEM FIELDS
        // QUICK SYNC header reconciliation uses this to catch sold,
        // sibling-SKU, policy, and status drift in one shot.
        // =========================================================
        public async Task<List<EbaySellerEventItem>> GetSellerEventItemsAsync(DateTime modTimeFrom, DateTime modTimeTo)
        {
            // The token goes into RequesterCredentials. Only the two modification times vary
            // between calls.
            string token = await _tokenService.GetAccessTokenAsync();

            // DetailLevel = ReturnAll is required so GetSellerEvents
            // returns SellerProfiles (Shipping/Return/PaymentProfileId)
            // alongside per-variation Quantity / QuantitySold.
            string xml = $@"<?xml version=""1.0"" encoding=""utf-8""?>
  <GetSellerEventsRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
    <RequesterCredentials><eBayAuthToken>{token}</eBayAuthToken></RequesterCredentials>
    <DetailLevel>ReturnAll</DetailLevel>
    <ModTimeFrom>{modTimeFrom:yyyy-MM-ddTHH:mm:ss.fffZ}</ModTimeFrom>
    <ModTimeTo>{modTimeTo:yyyy-MM-ddTHH:mm:ss.fffZ}</ModTimeTo>
    <NewItemFilter>true</NewItemFilter>
    <HideVariations>false</HideVariations>
    <IncludeVariationSpecifics>false</IncludeVariationSpecifics>
  </GetSellerEventsRequest>";

            // modTimeFrom and modTimeTo are printed with a literal Z and no time-zone conversion,
            // so callers must pass UTC values. A local time would be sent as if it were UTC,
            // shifted by the local offset.
            string response = await CallTradingApiAsync(
                "GetSellerEvents",
                xml,
                token);

            var ns = (XNamespace)"urn:ebay:apis:eBLBaseComponents";
            var doc = XDocument.Parse(response);

            // When the response has no ItemArray, for instance because nothing changed in the
            // window, an empty list is returned rather than null.
            var itemArray = doc.Root?.Element(ns + "ItemArray");
            if (itemArray == null) return new List<EbaySellerEventItem>();

            var itemElements = itemArray.Elements(ns + "Item");

            // Each Item element is parsed on its own. Entries whose parse gives null or no ItemID
            // are filtered out, so every returned object has an ID.
            return itemElements
                .Select(itemEl => ParseSellerEventItem(itemEl, ns))
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.EbayItemId))
                .ToList();
        }

        /// <summary>
        /// Converts one GetSellerEvents Item element into a flat record. Quantities are derived in
        /// one of two ways: from the sum over Variation children when any exist, or from the
        /// item-level Quantity and QuantitySold otherwise. Fields missing from the XML stay null
        /// rather than zero, so callers can tell "not returned" apart from a real 0.
        /// </summary>
        private static EbaySellerEventItem ParseSellerEventItem(XElement itemEl, XNamespace ns)
        {
            if (itemEl == null) return null;

            var sellingStatus = itemEl.Element(ns + "SellingStatus");
            var sellerProfiles = itemEl.Element(ns + "SellerProfiles");
            // A missing Variations element yields an empty list, which sends the code into the
            // single-item branch below.
            var variations = itemEl.Element(ns + "Variations")?.Elements(ns + "Variation").ToList()
                             ?? new List<XElement>();

            // These item-level values are only used when there are no variations; for variation
            // listings the per-variation numbers replace them.
            int? itemQty = TryParseNullableInt(itemEl.Element(ns + "Quantity")?.Value);
            int? itemSold = TryParseNullableInt(sellingStatus?.Element(ns + "QuantitySold")?.Value);

            int? availableQty = null;
            int? soldQty = null;

            // Example: variations with Quantity 5 and 3 and QuantitySold 2 and 1 give variationQty
            // 8 and variationSold 3. That yields QuantitySold 3 and QuantityAvailable 8 − 3 = 5.
            if (variations.Count > 0)
            {
                int variationQty = 0;
                int variationSold = 0;
                bool gotVariationQty = false;
                bool gotVariationSold = false;

                foreach (var variation in variations)
                {
                    int? qty = TryParseNullableInt(variation.Element(ns + "Quantity")?.Value);
                    int? sold = TryParseNullableInt(
                        variation.Element(ns + "SellingStatus")?.Element(ns + "QuantitySold")?.Value);

                    if (qty.HasValue) { variationQty += qty.Value; gotVariationQty = true; }
                    if (sold.HasValue) { variationSold += sold.Value; gotVariationSold = true; }
                }

                if (gotVariationSold) soldQty = variationSold;
                // Available stays null unless at least one variation had a parsable Quantity. Sold
                // is subtracted only when some variation reported it, and the result is floored at
                // 0, so oversold totals never go negative.
                if (gotVariationQty)
                    availableQty = Math.Max(0, variationQty - (gotVariationSold ? variationSold : 0));
            }
            else
            {
                // Example: Quantity 10 and QuantitySold 4 give 6 available. A missing QuantitySold
                // counts as 0, so the result is 10. A missing Quantity leaves availability null.
                soldQty = itemSold;
                if (itemQty.HasValue)
                    availableQty = Math.Max(0, itemQty.Value - (itemSold ?? 0));
            }

            string bestOfferValue = itemEl.Element(ns + "BestOfferDetails")?.Element(ns + "BestOfferEnabled")?.Value;
            // A three-state value: absent or blank gives null, "true" in any case gives true, and
            // any other text gives false.
            bool? bestOfferEnabled = string.IsNullOrWhiteSpace(bestOfferValue)
                ? (bool?)null
                : string.Equals(bestOfferValue, "true", StringComparison.OrdinalIgnoreCase);

            // Policy IDs are copied as the strings eBay returns and are not parsed, so a missing
            // SellerProfiles block leaves all three null.
            return new EbaySellerEventItem
            {
                EbayItemId        = itemEl.Element(ns + "ItemID")?.Value,
                Title             = itemEl.Element(ns + "Title")?.Value,
                ListingType       = itemEl.Element(ns + "ListingType")?.Value,
                ListingStatus     = sellingStatus?.Element(ns + "ListingStatus")?.Value,
                Price             = TryParseNullableDecimal(sellingStatus?.Element(ns + "CurrentPrice")?.Value),
                QuantityAvailable = availableQty,
                QuantitySold      = soldQty,
                BidCount          = TryParseNullableInt(sellingStatus?.Element(ns + "BidCount")?.Value),
                BestOfferEnabled  = bestOfferEnabled,
                ShippingPolicyId  = sellerProfiles?.Element(ns + "SellerShippingProfile")?.Element(ns + "ShippingProfileID")?.Value,
                PaymentPolicyId   = sellerProfiles?.Element(ns + "SellerPaymentProfile")?.Element(ns + "PaymentProfileID")?.Value,
                ReturnPolicyId    = sellerProfiles?.Element(ns + "SellerReturnProfile")?.Element(ns + "ReturnProfileID")?.Value
            };
        }

        /// <summary>
        /// Parses with the invariant culture; the Integer style allows surrounding whitespace and a
        /// leading sign. Null, empty, non-numeric or out-of-range text gives null instead of
        /// throwing. For example, " 12 " becomes 12 and "" becomes null.
        /// </summary>
        private static int? TryParseNullableInt(string value)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)
                ? result
                : (int?)null;
        }

        /// <summary>
        /// NumberStyles.Any also accepts thousands separators, an exponent and the invariant
        /// currency sign, so "1,234.50" parses to 1234.50. Anything that still fails gives null.
        /// </summary>
        private static decimal? TryParseNullableDecimal(string value)
        {
            return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result)
                ? result
                : (decimal?)null;
        }

        // =========================================================
        // UPLOAD SINGLE PICTURE → returns hosted picture URL
        // Uses UploadSiteHostedPictures (multipart/form-data)
        // =========================================================
        public async Task<string> UploadPictureAsync(string localFilePath)
        {
            // Builds a multipart/form-data request by hand. The first part is the XML request
            // named "XML Payload" and the second is the raw image. It posts directly rather than
            // through CallTradingApiAsync, because that helper only sends text/xml bodies.
            string token = await _tokenService.GetAccessTokenAsync();

            // The whole file is read into memory on a pool thread. A missing or locked file throws
            // here, before any request is sent.
            byte[] fileBytes = await Task.Run(() => File.ReadAllBytes(localFilePath));
            string fname     = Path.GetFileName(localFilePath);
            // Chosen from the file extension alone; the file contents are never inspected.
            string mimeType  = GetMimeType(localFilePath);

            // The picture is named after the file name without its extension, escaped because it
            // is placed inside an XML element.
            string xmlPayload =
$@"<?xml version=""1.0"" encoding=""utf-8""?>
  <UploadSiteHostedPicturesRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
    <RequesterCredentials><eBayAuthToken>{token}</eBayAuthToken></RequesterCredentials>
    <PictureName>{EscapeXml(Path.GetFileNameWithoutExtension(fname))}</PictureName>
    <PictureSet>Supersize</PictureSet>
  </UploadSiteHostedPicturesRequest>";

            // Multipart boundary
            string boundary = "EBAY-UPLOAD-" + Guid.NewGuid().ToString("N");

            // The layout is: boundary, headers of the XML part, a blank line, the XML, CRLF and
            // boundary, then headers of the image part and a blank line. The image bytes follow
            // that, and the closing boundary ends with "--".
            var sb = new StringBuilder();
            sb.Append($"--{boundary}\r\n");
            sb.Append("Content-Disposition: form-data; name=\"XML Payload\"\r\n");
            sb.Append("Content-Type: text/xml;charset=utf-8\r\n\r\n");
            sb.Append(xmlPayload);
            sb.Append($"\r\n--{boundary}\r\n");
            sb.Append($"Content-Disposition: form-data; name=\"image\"; filename=\"{fname}\"\r\n");
            sb.Append($"Content-Type: {mimeType}\r\n");
            sb.Append("Content-Transfer-Encoding: binary\r\n\r\n");

            // Only the text parts go through UTF-8 encoding. The file bytes are spliced in
            // unchanged between preamble and epilogue, so binary image data is never passed
            // through a text encoding.
            byte[] preamble  = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] epilogue  = Encoding.UTF8.GetBytes($"\r\n--{boundary}--\r\n");

            // The body size is the exact sum of the three parts. The three BlockCopy calls write
            // them back to back at offsets 0, preamble.Length and preamble.Length +
            // fileBytes.Length.
            byte[] body = new byte[preamble.Length + fileBytes.Length + epilogue.Length];
            Buffer.BlockCopy(preamble, 0, body, 0,                            preamble.Length);
            Buffer.BlockCopy(fileBytes, 0, body, preamble.Length,             fileBytes.Length);
            Buffer.BlockCopy(epilogue, 0, body, preamble.Length + fileBytes.Length, epilogue.Length);

            var request = new HttpRequestMessage(HttpMethod.Post, "https://api.ebay.com/ws/api.dll")
            {
                Content = new ByteArrayContent(body)
            };

            // The Content-Type header must carry the same boundary string that separates the parts
            // in the body, or the parts cannot be split.
            request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(
                $"multipart/form-data; boundary={boundary}");

            // Same header set as CallTradingApiAsync, with the call name fixed to
            // UploadSiteHostedPictures.
            request.Headers.Add("X-EBAY-API-COMPATIBILITY-LEVEL", "1119");
            request.Headers.Add("X-EBAY-API-CALL-NAME",           "UploadSiteHostedPictures");
            request.Headers.Add("X-EBAY-API-SITEID",              EbayConstants.SiteID);
            request.Headers.Add("X-EBAY-API-APP-NAME",            EbayConstants.AppID);
            request.Headers.Add("X-EBAY-API-DEV-NAME",            EbayConstants.DevID);
            request.Headers.Add("X-EBAY-API-CERT-NAME",           EbayConstants.CertId);

            // The HTTP status is not checked here. The body is parsed as XML directly, so a
            // non-XML error page makes XDocument.Parse throw, and success is judged only from Ack.
            var response   = await _http.SendAsync(request);
            string content = await response.Content.ReadAsStringAsync();

            var ns  = (XNamespace)"urn:ebay:apis:eBLBaseComponents";
            var doc = XDocument.Parse(content);
            string ack = doc.Root?.Element(ns + "Ack")?.Value;

            // The error text prefers the first LongMessage, then the first ShortMessage, then a
            // fixed fallback. A Warning ack is not treated as failure.
            if (ack == "Failure")
            {
                string err = doc.Root?.Element(ns + "Errors")?.Element(ns + "LongMessage")?.Value
                          ?? doc.Root?.Element(ns + "Errors")?.Element(ns + "ShortMessage")?.Value
                          ?? "Unknown upload error";
                throw new Exception($"eBay photo upload failed: {err}");
            }

            // The returned value is the hosted FullURL. A response without one throws, and the
            // message names the uploaded file.
            string hosted = doc.Root?.Element(ns + "SiteHostedPictureDetails")?.Element(ns + "FullURL")?.Value;
            if (string.IsNullOrEmpty(hosted))
                throw new Exception($"eBay photo upload returned no URL for {fname}");

            return hosted;
        }

        // =========================================================
        // ADD ITEM — with Photos
        // =========================================================
        public async Task<string> AddItemAsync(ListingRow listing, List<string> hostedPictureUrls)
        {
            // Assembles one AddItem XML body from a ListingRow. Pictures, item specifics,
            // location, condition and Best Offer fragments are built first and then interpolated
            // into the body. If eBay rejects only the condition, the request is sent once more
            // without ConditionID.
            string token = await _tokenService.GetAccessTokenAsync();

            var picXml = new StringBuilder();
            // For a null list, `?.Count > 0` is false, so no PictureDetails block is sent at all.
            // Each URL is XML-escaped.
            if (hostedPictureUrls?.Count > 0)
            {
                picXml.AppendLine("    <PictureDetails>");
                picXml.AppendLine("      <GalleryType>Gallery</GalleryType>");
                foreach (var url in hostedPictureUrls)
                    picXml.AppendLine($"      <PictureURL>{EscapeXml(url)}</PictureURL>");
                picXml.AppendLine("    </PictureDetails>");
            }

            // Returns an empty string when there are no usable specifics, leaving a blank line in
            // the body.
            string specificsXml = BuildItemSpecificsXml(listing.ItemSpecificsJson);

            // Resolve postal code & location from SQL if a named location is set
            var (locPostal, locCountry) = await GetLocationFromSqlAsync(listing.ItemLocation);
            // Non-empty SQL values win over the listing's own fields. Example: a named location
            // that resolves to postal "10001" overrides listing.PostalCode. Without a match, the
            // listing's postal code is used, or nothing, and the country falls back to "US".
            string postal  = string.IsNullOrEmpty(locPostal)  ? (listing.PostalCode ?? "")         : locPostal;
            string country = string.IsNullOrEmpty(locCountry) ? (listing.Country    ?? "US")        : locCountry;
            // A city gives "City, State", even when the state is null, which produces "City, ".
            // Without a city, the raw location name is used.
            string locName = string.IsNullOrWhiteSpace(listing.ItemLocationCity)
                              ? (listing.ItemLocation ?? "")
                              : listing.ItemLocationCity + ", " + listing.ItemLocationState;

            // 1. CONDITION ID MAPPING
            string conditionId = listing.ConditionId?.ToString() ?? MapConditionId(listing.ConditionName);

            // 2. BUILD BEST OFFER XML
            string bestOfferXml;

            // When enabled, the auto-accept and minimum prices are added only if they have values;
            // an absent value leaves a blank line inside BestOfferDetails. When disabled,
            // BestOfferEnabled is sent explicitly as false.
            if (listing.BestOfferEnabled)
            {
                string autoAcceptXml = listing.BestOfferAutoAcceptPrice.HasValue
                    ? $"        <BestOfferAutoAcceptPrice currencyID=\"USD\">{FormatPrice(listing.BestOfferAutoAcceptPrice.Value)}</BestOfferAutoAcceptPrice>"
                    : "";

                string minOfferXml = listing.MinimumBestOfferPrice.HasValue
                    ? $"        <MinimumBestOfferPrice currencyID=\"USD\">{FormatPrice(listing.MinimumBestOfferPrice.Value)}</MinimumBestOfferPrice>"
                    : "";

                bestOfferXml =
                    $@"      <BestOfferDetails>
        <BestOfferEnabled>true</BestOfferEnabled>
{autoAcceptXml}
{minOfferXml}
      </BestOfferDetails>";
            }
            else
            {
                bestOfferXml =
                    @"      <BestOfferDetails>
        <BestOfferEnabled>false</BestOfferEnabled>
      </BestOfferDetails>";
            }

            // "Auction" or "Chinese" (any case) becomes Chinese, and everything else becomes
            // FixedPriceItem. An auction duration of "5" becomes Days_5, "Days_10" is kept, and
            // none gives Days_7; fixed price always gets GTC. Reserve and Buy It Now appear only
            // when positive. ScheduleTime is converted to UTC. Package dimensions are rounded up,
            // so 10.2 becomes 11, and are sent only when all three are positive. Weight defaults
            // to 0 and DispatchTimeMax to 3.
            string xml =
$@"<?xml version=""1.0"" encoding=""utf-8""?>
  <AddItemRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
    <RequesterCredentials>
      <eBayAuthToken>{token}</eBayAuthToken>
    </RequesterCredentials>
    <Item>
      <Title>{EscapeXml(listing.Title)}</Title>
      <Description><![CDATA[{listing.Description ?? ""}]]></Description>
      <PrimaryCategory>
        <CategoryID>{listing.EbayCategoryId}</CategoryID>
      </PrimaryCategory>
      {(!string.IsNullOrEmpty(listing.StoreCategoryId) ? $"<Storefront><StoreCategoryID>{listing.StoreCategoryId}</StoreCategoryID></Storefront>" : "")}
      <StartPrice currencyID=""USD"">{FormatPrice(listing.Price)}</StartPrice>
      <Quantity>{listing.Quantity}</Quantity>
      <ListingType>{(string.Equals(listing.ListingType, "Auction", StringComparison.OrdinalIgnoreCase) || string.Equals(listing.ListingType, "Chinese", StringComparison.OrdinalIgnoreCase) ? "Chinese" : "FixedPriceItem")}</ListingType>
      <ListingDuration>{(string.Equals(listing.ListingType, "Auction", StringComparison.OrdinalIgnoreCase) || string.Equals(listing.ListingType, "Chinese", StringComparison.OrdinalIgnoreCase) ? (string.IsNullOrEmpty(listing.ListingDuration) ? "Days_7" : (listing.ListingDuration.StartsWith("Days_") ? listing.ListingDuration : "Days_" + listing.ListingDuration)) : "GTC")}</ListingDuration>
      {(listing.ReservePrice.HasValue && listing.ReservePrice.Value > 0 ? $"<ReservePrice currencyID=\"USD\">{FormatPrice(listing.ReservePrice.Value)}</ReservePrice>" : "")}
      {(listing.BuyItNowPrice.HasValue && listing.BuyItNowPrice.Value > 0 ? $"<BuyItNowPrice currencyID=\"USD\">{FormatPrice(listing.BuyItNowPrice.Value)}</BuyItNowPrice>" : "")}
      {(listing.ScheduledAt.HasValue ? $"<ScheduleTime>{listing.ScheduledAt.Value.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fffZ}</ScheduleTime>" : "")}
      <Country>{EscapeXml(country)}</Country>
      <Currency>USD</Currency>
      {(!string.IsNullOrEmpty(postal) ? $"<PostalCode>{EscapeXml(postal)}</PostalCode>" : "")}
      {(!string.IsNullOrEmpty(locName) ? $"<Location>{EscapeXml(locName)}</Location>" : "")}
      {(!string.IsNullOrEmpty(conditionId) ? $"<ConditionID>{conditionId}</ConditionID>" : "")}
      {picXml}
      {specificsXml}
      <SellerProfiles>
        <SellerShippingProfile>
          <ShippingProfileID>{listing.ShippingPolicyId}</ShippingProfileID>
        </SellerShippingProfile>
        <SellerReturnProfile>
          <ReturnProfileID>{listing.ReturnPolicyId}</ReturnProfileID>
        </SellerReturnProfile>
        <SellerPaymentProfile>
          <PaymentProfileID>{listing.PaymentPolicyId}</PaymentProfileID>
        </SellerPaymentProfile>
      </SellerProfiles>
      <DispatchTimeMax>{listing.DispatchTimeMax ?? 3}</DispatchTimeMax>
      <ShippingPackageDetails>
        <MeasurementUnit>English</MeasurementUnit>
        <WeightMajor unit=""lbs"">{listing.WeightLbs ?? 0}</WeightMajor>
        <WeightMinor unit=""oz"">{listing.WeightOz ?? 0}</WeightMinor>
        {(listing.PackageLength.HasValue && listing.PackageLength.Value > 0 &&
          listing.PackageWidth.HasValue && listing.PackageWidth.Value > 0 &&
          listing.PackageHeight.HasValue && listing.PackageHeight.Value > 0
          ? $"<PackageLength>{Convert.ToInt32(Math.Ceiling(listing.PackageLength.Value))}</PackageLength><PackageWidth>{Convert.ToInt32(Math.Ceiling(listing.PackageWidth.Value))}</PackageWidth><PackageDepth>{Convert.ToInt32(Math.Ceiling(listing.PackageHeight.Value))}</PackageDepth>"
          : "")}
        <ShippingPackage>PackageThickEnvelope</ShippingPackage>
      </ShippingPackageDetails>
      {bestOfferXml}
    </Item>
  </AddItemRequest>";

            // 3. SUBMIT AND HANDLE CONDITION ERROR FALLBACK
            string response = await CallTradingApiAsync("AddItem", xml, token, true);
            // The first call passes allowConditionError as true, so a condition rejection comes
            // back as content instead of an exception.
            XNamespace ns = "urn:ebay:apis:eBLBaseComponents";
            var doc = XDocument.Parse(response);

            // The retry removes the exact ConditionID element that was emitted. It is sent without
            // the allowance, so any failure on the second attempt throws from CallTradingApiAsync.
            if (IsConditionNotApplicableError(doc, ns))
            {
                // Remove the invalid ID and retry without a condition
                string retryXml = xml.Replace($"<ConditionID>{conditionId}</ConditionID>", "");
                response = await CallTradingApiAsync("AddItem", retryXml, token);
                doc = XDocument.Parse(response);
            }

            // ItemID sits directly under the response root. A response with no ID throws with the
            // first LongMessage, or with a fixed message when none is present.
            string itemId = doc.Root?.Element(ns + "ItemID")?.Value;

            if (string.IsNullOrEmpty(itemId))
            {
                string err = doc.Root?.Element(ns + "Errors")?.Element(ns + "LongMessage")?.Value
                             ?? "eBay AddItem succeeded but returned no Item ID.";
                throw new Exception(err);
            }

            return itemId;
        }

        // =========================================================
        // REVISE ITEM — update photos, price, title etc.
        // =========================================================
        /// <summary>
        /// Full revision of active eBay offer while preserving business policies.
        /// </summary>
        public async Task<bool> ReviseItemFullAsync(ListingRow listing, List<string> hostedPictureUrls)
        {
            // Sends a ReviseFixedPriceItem with the listing's full field set. Missing
            // business-policy IDs are first filled from the live item, and the SellerProfiles
            // block is included only when all three IDs are known.
            string token = await _tokenService.GetAccessTokenAsync();

            // Convert policy IDs to strings (if available)
            string shippingPolicyId = listing.ShippingPolicyId?.ToString();
            string returnPolicyId   = listing.ReturnPolicyId?.ToString();
            string paymentPolicyId  = listing.PaymentPolicyId?.ToString();

            // If policy IDs are empty, try to fetch from current eBay offer (optional)
            if (string.IsNullOrEmpty(shippingPolicyId) || string.IsNullOrEmpty(returnPolicyId) || string.IsNullOrEmpty(paymentPolicyId))
            {
                // The live item is looked up only when at least one ID is missing, and only the
                // missing ones are filled, so local IDs always win. Any error, or a null result
                // for a missing item, leaves them unset and the revision continues.
                try
                {
                    var currentItem = await GetItemByIdAsync(listing.EbayItemId);
                    if (currentItem != null)
                    {
                        if (string.IsNullOrEmpty(shippingPolicyId))
                            shippingPolicyId = currentItem.ShippingPolicyId;
                        if (string.IsNullOrEmpty(returnPolicyId))
                            returnPolicyId   = currentItem.ReturnPolicyId;
                        if (string.IsNullOrEmpty(paymentPolicyId))
                            paymentPolicyId  = currentItem.PaymentPolicyId;
                    }
                }
                catch { /* ignore */ }
            }

            // A partial set, for example shipping and return without payment, makes this false,
            // and the whole SellerProfiles block is left out rather than sent incomplete.
            bool hasPolicies = !string.IsNullOrEmpty(shippingPolicyId) &&
                              !string.IsNullOrEmpty(returnPolicyId) &&
                              !string.IsNullOrEmpty(paymentPolicyId);

            // Same picture block as AddItemAsync; an empty or null list sends no PictureDetails.
            var picXml = new StringBuilder();
            if (hostedPictureUrls?.Count > 0)
            {
                picXml.AppendLine("    <PictureDetails>");
                picXml.AppendLine("      <GalleryType>Gallery</GalleryType>");
                foreach (var url in hostedPictureUrls)
                    picXml.AppendLine($"      <PictureURL>{EscapeXml(url)}</PictureURL>");
                picXml.AppendLine("    </PictureDetails>");
            }

            string specificsXml = BuildItemSpecificsXml(listing.ItemSpecificsJson);

            // A numeric ConditionId on the listing takes precedence. Otherwise the condition name
            // is mapped, which can give an empty string, and then no ConditionID element is sent.
            string conditionId = listing.ConditionId?.ToString() ?? MapConditionId(listing.ConditionName);

            // Склад/Location и почтовый индекс
            var (locPostal, locCountry) = await GetLocationFromSqlAsync(listing.ItemLocation);
            // Same resolution as AddItemAsync: non-empty SQL values first, then the listing's
            // fields, with the country defaulting to "US".
            string postal  = string.IsNullOrEmpty(locPostal)  ? (listing.PostalCode ?? "")         : locPostal;
            string country = string.IsNullOrEmpty(locCountry) ? (listing.Country    ?? "US")        : locCountry;
            string locName = string.IsNullOrWhiteSpace(listing.ItemLocationCity)
                              ? (listing.ItemLocation ?? "")
                              : listing.ItemLocationCity + ", " + listing.ItemLocationState;

            // Filled only when hasPolicies is true; otherwise an empty string is interpolated.
            string sellerProfilesXml = hasPolicies ?
$@"    <SellerProfiles>
        <SellerShippingProfile><ShippingProfileID>{shippingPolicyId}</ShippingProfileID></SellerShippingProfile>
        <SellerReturnProfile><ReturnProfileID>{returnPolicyId}</ReturnProfileID></SellerReturnProfile>
        <SellerPaymentProfile><PaymentProfileID>{paymentPolicyId}</PaymentProfileID></SellerPaymentProfile>
      </SellerProfiles>" : "";

            // The enabled flag is always sent, so turning Best Offer off locally sends an explicit
            // false.
            string bestOfferXml = "<BestOfferDetails><BestOfferEnabled>" + (listing.BestOfferEnabled ? "true" : "false") + "</BestOfferEnabled></BestOfferDetails>";

            // Построение XML для блока <ListingDetails>, содержащего Best Offer значения
            // ListingDetails in ReviseFixedPriceItem accepts BestOfferAutoAcceptPrice/MinimumBestOfferPrice
            // only. Do not send legacy Min/MaxBestOffer nodes.
            string listingDetailsXml = "";
            // Prices go in ListingDetails here, not in BestOfferDetails as in AddItemAsync.
            // Example: enabled with only a minimum of 20.00 gives ListingDetails containing just
            // MinimumBestOfferPrice. Enabled with neither price, or disabled, sends no
            // ListingDetails.
            if (listing.BestOfferEnabled)
            {
                string autoPriceXml = listing.BestOfferAutoAcceptPrice.HasValue
                    ? $"<BestOfferAutoAcceptPrice currencyID=\"USD\">{FormatPrice(listing.BestOfferAutoAcceptPrice.Value)}</BestOfferAutoAcceptPrice>"
                    : "";
                string minPriceXml = listing.MinimumBestOfferPrice.HasValue
                    ? $"<MinimumBestOfferPrice currencyID=\"USD\">{FormatPrice(listing.MinimumBestOfferPrice.Value)}</MinimumBestOfferPrice>"
                    : "";
                if (!string.IsNullOrEmpty(autoPriceXml) || !string.IsNullOrEmpty(minPriceXml))
                {
                    listingDetailsXml = $@"<ListingDetails>{autoPriceXml}{minPriceXml}</ListingDetails>";
                }
            }

            // Unlike the AddItem body, this one carries no ListingType, ListingDuration,
            // ScheduleTime, ReservePrice, BuyItNowPrice or Currency.
            string xml = $@"<?xml version=""1.0"" encoding=""utf-8""?>
  <ReviseFixedPriceItemRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
    <RequesterCredentials>
      <eBayAuthToken>{token}</eBayAuthToken>
    </RequesterCredentials>
    <Item>
      <ItemID>{listing.EbayItemId}</ItemID>
      <Title>{EscapeXml(listing.Title)}</Title>
      <Description><![CDATA[{listing.Description ?? ""}]]></Description>
      <PrimaryCategory>
        <CategoryID>{listing.EbayCategoryId}</CategoryID>
      </PrimaryCategory>
      <StartPrice currencyID=""USD"">{FormatPrice(listing.Price)}</StartPrice>
      <Quantity>{listing.Quantity}</Quantity>
      <Country>{EscapeXml(country)}</Country>
      {(!string.IsNullOrEmpty(postal) ? $"<PostalCode>{EscapeXml(postal)}</PostalCode>" : "")}
      {(!string.IsNullOrEmpty(locName) ? $"<Location>{EscapeXml(locName)}</Location>" : "")}
      {(!string.IsNullOrEmpty(conditionId) ? $"<ConditionID>{conditionId}</ConditionID>" : "")}
      {(!string.IsNullOrEmpty(listing.StoreCategoryId) ? $"<Storefront><StoreCategoryID>{listing.StoreCategoryId}</StoreCategoryID></Storefront>" : "")}
      <DispatchTimeMax>{listing.DispatchTimeMax ?? 3}</DispatchTimeMax>
      <ShippingPackageDetails>
        <MeasurementUnit>English</MeasurementUnit>
        <WeightMajor unit=""lbs"">{listing.WeightLbs ?? 0}</WeightMajor>
        <WeightMinor unit=""oz"">{listing.WeightOz ?? 0}</WeightMinor>
        {(listing.PackageLength.HasValue && listing.PackageLength.Value > 0 &&
          listing.PackageWidth.HasValue && listing.PackageWidth.Value > 0 &&
          listing.PackageHeight.HasValue && listing.PackageHeight.Value > 0
          ? $"<PackageLength>{Convert.ToInt32(Math.Ceiling(listing.PackageLength.Value))}</PackageLength><PackageWidth>{Convert.ToInt32(Math.Ceiling(listing.PackageWidth.Value))}</PackageWidth><PackageDepth>{Convert.ToInt32(Math.Ceiling(listing.PackageHeight.Value))}</PackageDepth>"
          : "")}
        <ShippingPackage>PackageThickEnvelope</ShippingPackage>
      </ShippingPackageDetails>
      {picXml}
      {specificsXml}
      {sellerProfilesXml}
      {bestOfferXml}
      {listingDetailsXml}
    </Item>
  </ReviseFixedPriceItemRequest>";

            // 3. AUTO RETRY ON CONDITION ERROR
            string responseXml = await CallTradingApiAsync("ReviseFixedPriceItem", xml, token, true);
            // As in AddItemAsync, the first call tolerates a condition rejection, and the retry
            // strips the exact ConditionID element and throws on any failure.
            XNamespace ns = "urn:ebay:apis:eBLBaseComponents";
            var doc = XDocument.Parse(responseXml);

            if (IsConditionNotApplicableError(doc, ns))
            {
                // Drop condition from the XML payload and try again
                string retryXml = xml.Replace($"<ConditionID>{conditionId}</ConditionID>", "");
                responseXml = await CallTradingApiAsync("ReviseFixedPriceItem", retryXml, token);
                doc = XDocument.Parse(responseXml);
            }

            // Only Success or Warning count as success; any other Ack, including a missing one,
            // throws with the first LongMessage.
            string ack = doc.Root?.Element(ns + "Ack")?.Value ?? "";
            bool success = ack == "Success" || ack == "Warning";
            if (!success)
            {
                string error = doc.Root?.Element(ns + "Errors")?.Element(ns + "LongMessage")?.Value ?? "eBay returned an unspecified error.";
                throw new Exception($"ReviseFixedPriceItem failed: {error}");
            }
            return true;
        }

        // Legacy overload for simple updates (preserved for backward compatibility)
        public async Task<bool> ReviseItemAsync(
            string ebayItemId,
            string title,
            decimal price,
            int qty,
            string description)
        {
            // Sends only ItemID, Title, StartPrice, Quantity and Description. A null description
            // interpolates as an empty CDATA section.
            string token = await _tokenService.GetAccessTokenAsync();
            string xmlBody = $@"<?xml version=""1.0"" encoding=""utf-8""?>
  <ReviseFixedPriceItemRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
    <RequesterCredentials><eBayAuthToken>{token}</eBayAuthToken></RequesterCredentials>
    <Item>
      <ItemID>{ebayItemId}</ItemID>
      <Title>{EscapeXml(title)}</Title>
      <StartPrice currencyID=""USD"">{FormatPrice(price)}</StartPrice>
      <Quantity>{qty}</Quantity>
      <Description><![CDATA[{description}]]></Description>
    </Item>
  </ReviseFixedPriceItemRequest>";

            string response = await CallTradingApiAsync("ReviseFixedPriceItem", xmlBody, token);
            // A Failure ack never reaches this line because CallTradingApiAsync throws first.
            // False therefore means some other Ack value, such as a missing one. The comparison
            // ignores case.
            return IsAck(response, "Success") || IsAck(response, "Warning") || IsAck(response, "SuccessWithWarning");
        }

        // =========================================================
        // END ITEM
        // =========================================================
        public async Task<bool> EndItemAsync(string ebayItemId, string reason = "NotAvailable")
        {
            // Ends a single listing and returns true both when EndItem succeeds and when the item
            // already appears ended. Any other outcome is settled by re-reading the item through
            // VerifyItemEndedAsync.
            string token = await _tokenService.GetAccessTokenAsync();

            string xmlBody = $@"<?xml version=""1.0"" encoding=""utf-8""?>
  <EndItemRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
    <RequesterCredentials><eBayAuthToken>{token}</eBayAuthToken></RequesterCredentials>
    <ItemID>{ebayItemId}</ItemID>
    <EndingReason>{reason}</EndingReason>
  </EndItemRequest>";

            // Direct POST — we surface eBay errors here to handle the "already ended" case
            try
            {
                // With allowAlreadyEndedError, a Failure whose message matches IsAlreadyEndedError
                // comes back as content, so it can be checked below without an exception.
                string resp = await CallTradingApiAsync("EndItem", xmlBody, token, allowAlreadyEndedError: true);
                var ns  = (XNamespace)"urn:ebay:apis:eBLBaseComponents";
                var doc = XDocument.Parse(resp);
                string ack = doc.Root?.Element(ns + "Ack")?.Value ?? "";
                // All three success acks end the method at once, with no verification call.
                if (ack == "Success" || ack == "Warning" || ack == "SuccessWithWarning") return true;

                // Inspect error message
                string longMsg = doc.Root?.Element(ns + "Errors")?.Element(ns + "LongMessage")?.Value
                              ?? doc.Root?.Element(ns + "Errors")?.Element(ns + "ShortMessage")?.Value
                              ?? "";

                // A matching message on a returned Failure counts as ended. An exception whose
                // message matches counts the same way. Anything else leaves the try/catch and
                // falls through to the GetItem check below.
                if (IsAlreadyEndedError(longMsg)) return true;
            }
            catch (Exception ex)
            {
                // We also swallow this if it's the "already ended" case
                if (IsAlreadyEndedError(ex.Message)) return true;
            }

            // For any other error type, double-check whether the item is actually gone.
            // If so, treat as success (e.g., temporary state mismatch or throttling).
            return await VerifyItemEndedAsync(ebayItemId);
        }

        /// <summary>
        /// Returns true when the item cannot be found or its status reads as finished, and false
        /// otherwise, including when the lookup itself fails.
        /// </summary>
        private async Task<bool> VerifyItemEndedAsync(string ebayItemId)
        {
            try
            {
                var item = await GetItemByIdAsync(ebayItemId);
                // GetItemByIdAsync returns null only for an empty ID or for its listed not-found
                // and no-access messages.
                if (item == null) return true;   // item is gone (deleted / not found)
                string status = item.ListingStatus ?? "";
                // A case-insensitive substring test, so "Completed" and "Ended" give true and
                // "Active" gives false. The parser defaults a missing status to "Active", which
                // therefore reads as not ended.
                return status.IndexOf("Completed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       status.IndexOf("Ended",     StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false; // cannot determine status → assume not ended
            }
        }

        /// <summary>
        /// Ends up to 10 items per batched EndItems (Trading API) call, falling back to a
        /// per-item double-check only for IDs the batch could not confirm. This collapses
        /// O(N) API calls into O(N/10).
        /// Semantics match repeated <see cref="EndItemAsync"/> calls: true = already ended/success.
        /// </summary>
        public async Task<Dictionary<string, bool>> EndItemsAsync(
            List<string> ebayItemIds,
            string reason = "NotAvailable")
        {
            // One token serves every batch. The loop below fills results directly for clear
            // outcomes and defers unclear IDs to per-item verification at the end.
            string token = await _tokenService.GetAccessTokenAsync();
            // Keyed by item ID. needsVerification collects IDs whose outcome the batch response
            // did not settle.
            var results = new Dictionary<string, bool>();
            var needsVerification = new List<string>();

            // Example: 23 IDs become batches of 10, 10 and 3, which means three EndItems calls.
            foreach (var batch in ChunkList(ebayItemIds, 10))
            {
                var sb = new StringBuilder();
                foreach (var id in batch)
                {
                    // MessageID is set to the item ID, so the CorrelationID read from each
                    // response container can be used directly as the key in results.
                    sb.Append($@"
  <EndItemRequestContainer>
    <MessageID>{id}</MessageID>
    <ItemID>{id}</ItemID>
    <EndingReason>{reason}</EndingReason>
  </EndItemRequestContainer>");
                }

                string xml = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<EndItemsRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
  <RequesterCredentials><eBayAuthToken>{token}</eBayAuthToken></RequesterCredentials>
  {sb}
</EndItemsRequest>";

                string resp;
                try
                {
                    // No tolerated errors are passed, so a request-level Failure ack throws and is
                    // sorted by the catch block below.
                    resp = await CallTradingApiAsync("EndItems", xml, token);
                }
                catch (Exception ex)
                {
                    // A request-level "already ended" message marks every ID in the batch as
                    // ended, with no verification.
                    if (IsAlreadyEndedError(ex.Message))
                    {
                        // Whole-request rejection that simply means already ended.
                        foreach (var id in batch) results[id] = true;
                        continue;
                    }
                    // Unknown whole-request failure: let per-item verification decide.
                    needsVerification.AddRange(batch);
                    continue;
                }

                var ns = (XNamespace)"urn:ebay:apis:eBLBaseComponents";
                var doc = XDocument.Parse(resp);
                // A response without a root yields no containers; all of its IDs are then caught
                // by the leftover check after this loop.
                foreach (var container in doc.Root?.Elements(ns + "EndItemResponseContainer")
                                         ?? System.Linq.Enumerable.Empty<XElement>())
                {
                    string correlationId = container.Element(ns + "CorrelationID")?.Value ?? "";
                    string ack = container.Element(ns + "Ack")?.Value ?? "";
                    // Only Success or Warning count as ended for a container.
                    bool ok = ack == "Success" || ack == "Warning";

                    // Failed containers with an ID are sorted two ways: an "already ended" message
                    // counts as success, and anything else is queued for a GetItem check.
                    // Successful containers are recorded as true.
                    if (!ok && !string.IsNullOrEmpty(correlationId))
                    {
                        string msg = container.Element(ns + "Errors")?.Element(ns + "LongMessage")?.Value ?? "";
                        if (IsAlreadyEndedError(msg))
                            results[correlationId] = true;
                        else
                            needsVerification.Add(correlationId);
                    }
                    else
                    {
                        results[correlationId] = ok;
                    }
                }

                // Any ItemID the response did not account for must be double-checked.
                foreach (var id in batch)
                    if (!results.ContainsKey(id) && !needsVerification.Contains(id))
                        needsVerification.Add(id);
            }

            // After all batches, this handles whole-batch failures, per-item errors and IDs
            // missing from a response.
            if (needsVerification.Count > 0)
            {
                // Bound concurrency so a large set of unverifiable errors cannot exhaust
                // TLS/socket slots or hammer the Trading API. Batched mode avoided per-item
                // calls; this keeps the residual double-checks politely parallel.
                using var throttle = new SemaphoreSlim(5);
                // Duplicate IDs are checked once, and the semaphore lets at most five GetItem
                // lookups run at a time. Example: 12 IDs give 12 tasks, but only five requests are
                // in flight at once.
                var verifyTasks = needsVerification.Distinct(StringComparer.Ordinal).Select(async id =>
                {
                    await throttle.WaitAsync();
                    try
                    {
                        bool verified = await VerifyItemEndedAsync(id);
                        // Each task returns its ID with the verification result, so results can be
                        // written after WhenAll without sharing the dictionary between tasks.
                        return (Id: id, EndedOk: verified);
                    }
                    finally
                    {
                        // Released in finally, so the slot is freed even if the awaited call
                        // throws.
                        throttle.Release();
                    }
                });

                // Verification outcomes overwrite any earlier entry for the same ID.
                var verifyResults = await Task.WhenAll(verifyTasks);
                foreach (var (Id, EndedOk) in verifyResults)
                    results[Id] = EndedOk;
            }

            // Every input ID ends up either in results or in needsVerification, and every verified
            // ID is written back, so each input ID has an entry here.
            return results;
        }

        /// <summary>
        /// Each chunk rescans the list with Skip and Take, and the last chunk may be shorter. An
        /// empty list yields no chunks, so no EndItems call is made.
        /// </summary>
        private static IEnumerable<List<T>> ChunkList<T>(List<T> source, int size)
        {
            for (int i = 0; i < source.Count; i += size)
                yield return source.Skip(i).Take(size).ToList();
        }

        // =========================================================
        // BEST OFFERS
        // Seller-facing only. Never exposes the buyer's eBay user id
        // outside the offer model.
        // =========================================================
        public async Task<List<EbayBestOffer>> GetActiveBestOffersAsync(int maxOffers = 2000)
        {
            // Pages through active Best Offers, 200 per page, until the last page or the cap is
            // reached, and then returns them soonest-expiring first.
            string token = await _tokenService.GetAccessTokenAsync();
            var offers = new List<EbayBestOffer>();
            int page = 1;

            // The cap is checked before each page, so a page that crosses it still gets fully
            // parsed and is trimmed at the end.
            while (offers.Count < maxOffers)
            {
                // The page number is the only part of the body that changes between iterations.
                string xml =
$@"<?xml version=""1.0"" encoding=""utf-8""?>
<GetBestOffersRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
  <RequesterCredentials><eBayAuthToken>{token}</eBayAuthToken></RequesterCredentials>
  <BestOfferStatus>Active</BestOfferStatus>
  <DetailLevel>ReturnAll</DetailLevel>
  <Pagination><EntriesPerPage>200</EntriesPerPage><PageNumber>{page}</PageNumber></Pagination>
</GetBestOffersRequest>";

                string response = await CallTradingApiAsync("GetBestOffers", xml, token);
                var ns = (XNamespace)"urn:ebay:apis:eBLBaseComponents";
                var doc = XDocument.Parse(response);

                // Preferred structure from eBay:
                // ItemBestOffersArray > ItemBestOffers > Item + BestOfferArray.
                foreach (var itemBestOffers in doc.Root?.Element(ns + "ItemBestOffersArray")
                    ?.Elements(ns + "ItemBestOffers") ?? System.Linq.Enumerable.Empty<XElement>())
                {
                    // The asking price uses Buy It Now and falls back to the current price when
                    // that is missing or ≤ 0. Example: no Buy It Now and a current price of 45.00
                    // gives 45.00.
                    var itemEl = itemBestOffers.Element(ns + "Item");
                    string itemId = itemEl?.Element(ns + "ItemID")?.Value ?? "";
                    string title = itemEl?.Element(ns + "Title")?.Value ?? "";
                    decimal asking = ParseMoney(itemEl?.Element(ns + "BuyItNowPrice"));
                    if (asking <= 0) asking = ParseMoney(itemEl?.Element(ns + "SellingStatus")?.Element(ns + "CurrentPrice"));

                    foreach (var bo in itemBestOffers.Element(ns + "BestOfferArray")
                        ?.Elements(ns + "BestOffer") ?? System.Linq.Enumerable.Empty<XElement>())
                    {
                        // Every offer carries its item's ID, title and asking price; null results
                        // are skipped.
                        var parsed = ParseBestOffer(bo, itemId, title, asking, ns);
                        if (parsed != null) offers.Add(parsed);
                    }
                }

                // Fallback for flatter payloads if eBay returns item and offers as siblings.
                var topItem = doc.Root?.Element(ns + "Item");
                // Offers that sit directly under the root take the top-level Item's details. They
                // are added only if their BestOfferId was not already collected from the nested
                // structure.
                foreach (var bo in doc.Root?.Element(ns + "BestOfferArray")?.Elements(ns + "BestOffer")
                         ?? System.Linq.Enumerable.Empty<XElement>())
                {
                    var parsed = ParseBestOffer(bo, topItem?.Element(ns + "ItemID")?.Value ?? "",
                        topItem?.Element(ns + "Title")?.Value ?? "", ParseMoney(topItem?.Element(ns + "BuyItNowPrice")), ns);
                    if (parsed != null && !offers.Any(o => o.BestOfferId == parsed.BestOfferId)) offers.Add(parsed);
                }

                // int.TryParse writes 0 on failure, and that is reset to 1, so a response without
                // pagination ends the loop after the first page.
                int totalPages = 1;
                int.TryParse(doc.Root?.Element(ns + "PaginationResult")?.Element(ns + "TotalNumberOfPages")?.Value, out totalPages);
                if (totalPages <= 0) totalPages = 1;
                // Example: maxOffers 2000 at 200 per page stops after at most 10 pages, sooner if
                // eBay reports fewer.
                if (page >= totalPages || offers.Count >= maxOffers) break;
                page++;
            }

            // Take runs before OrderBy, so the cap keeps offers in fetch order and only the kept
            // ones are sorted by expiration.
            return offers.Take(maxOffers).OrderBy(o => o.ExpirationTimeUtc).ToList();
        }

        /// <summary>
        /// Argument checks run before the token is fetched, so a bad offer or action costs no
        /// network call.
        /// </summary>
        public async Task RespondToBestOfferAsync(EbayBestOffer offer, string action, decimal? counterPrice = null)
        {
            if (offer == null) throw new ArgumentNullException(nameof(offer));
            if (string.IsNullOrWhiteSpace(offer.ItemId) || string.IsNullOrWhiteSpace(offer.BestOfferId))
                throw new InvalidOperationException("This offer is missing its eBay item/offer identifier.");

            // The action is trimmed, but its case must match exactly: "Accept" passes, "accept"
            // throws.
            string normalized = action?.Trim();
            if (normalized != "Accept" && normalized != "Decline" && normalized != "Counter")
                throw new ArgumentException("Action must be Accept, Decline, or Counter.", nameof(action));
            if (normalized == "Counter" && (!counterPrice.HasValue || counterPrice.Value <= 0))
                throw new ArgumentException("Enter a valid counter-offer amount.", nameof(counterPrice));

            string token = await _tokenService.GetAccessTokenAsync();
            // The counter currency comes from the offer and defaults to USD. The price uses
            // invariant formatting without fixed decimals, so 12.5 is sent as "12.5". The quantity
            // is at least 1.
            string counterXml = normalized == "Counter"
                ? $"<CounterOfferPrice currencyID=\"{EscapeXml(offer.Currency ?? "USD")}\">{counterPrice.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}</CounterOfferPrice><CounterOfferQuantity>{Math.Max(1, offer.Quantity)}</CounterOfferQuantity>"
                : "";

            string xml =
$@"<?xml version=""1.0"" encoding=""utf-8""?>
<RespondToBestOfferRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
  <RequesterCredentials><eBayAuthToken>{token}</eBayAuthToken></RequesterCredentials>
  <ItemID>{EscapeXml(offer.ItemId)}</ItemID>
  <BestOfferID>{EscapeXml(offer.BestOfferId)}</BestOfferID>
  <Action>{normalized}</Action>
  {counterXml}
</RespondToBestOfferRequest>";

            // The response body is discarded; success means only that no exception was thrown, and
            // a Failure ack throws from CallTradingApiAsync.
            await CallTradingApiAsync("RespondToBestOffer", xml, token);
        }

        /// <summary>
        /// Builds one EbayBestOffer from a BestOffer element plus the item context passed in.
        /// Missing text fields become empty strings and missing numbers get defaults.
        /// </summary>
        private static EbayBestOffer ParseBestOffer(XElement bo, string itemId, string title, decimal asking, XNamespace ns)
        {
            if (bo == null) return null;
            var priceEl = bo.Element(ns + "Price");
            var buyerEl = bo.Element(ns + "Buyer");
            DateTime expires = DateTime.MinValue;
            // A failed parse leaves DateTime.MinValue. AdjustToUniversal turns a parsed value that
            // carries an offset or Z into UTC.
            DateTime.TryParse(bo.Element(ns + "ExpirationTime")?.Value, null, DateTimeStyles.AdjustToUniversal, out expires);
            // TryParse writes 0 on failure; the initializer below turns a quantity of 0 or less
            // into 1. The feedback score stays 0 when absent.
            int qty = 1; int.TryParse(bo.Element(ns + "Quantity")?.Value, out qty);
            int score = 0; int.TryParse(buyerEl?.Element(ns + "FeedbackScore")?.Value, out score);
            // The currency comes from the Price element's currencyID attribute and defaults to
            // USD. Expiration times that are not UTC-kind are converted with ToUniversalTime.
            return new EbayBestOffer
            {
                BestOfferId = bo.Element(ns + "BestOfferID")?.Value ?? "",
                ItemId = itemId ?? "",
                ItemTitle = title ?? "",
                BuyerUserId = buyerEl?.Element(ns + "UserID")?.Value ?? "",
                BuyerFeedbackScore = score,
                OfferPrice = ParseMoney(priceEl),
                Currency = priceEl?.Attribute("currencyID")?.Value ?? "USD",
                AskingPrice = asking,
                Quantity = qty <= 0 ? 1 : qty,
                Status = bo.Element(ns + "Status")?.Value ?? "",
                OfferType = bo.Element(ns + "BestOfferCodeType")?.Value ?? "",
                BuyerMessage = bo.Element(ns + "BuyerMessage")?.Value ?? "",
                ExpirationTimeUtc = expires.Kind == DateTimeKind.Utc ? expires : expires.ToUniversalTime()
            };
        }

        /// <summary>
        /// Null or unparsable values give 0, so callers' "≤ 0" checks treat a missing price the
        /// same as no price.
        /// </summary>
        private static decimal ParseMoney(XElement el)
        {
            if (el == null) return 0m;
            return decimal.TryParse(el.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? d : 0m;
        }

        // =========================================================
        // RELIST ITEM
        // =========================================================
        public async Task<string> RelistItemAsync(string ebayItemId)
        {
            // Only the ItemID is sent, so the relist reuses the ended listing's settings. The new
            // ID is returned, or "" when the response has none; a Failure ack throws first.
            string token = await _tokenService.GetAccessTokenAsync();

            string xml = $@"<?xml version=""1.0"" encoding=""utf-8""?>
  <RelistFixedPriceItemRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
    <RequesterCredentials><eBayAuthToken>{token}</eBayAuthToken></RequesterCredentials>
    <Item><ItemID>{ebayItemId}</ItemID></Item>
  </RelistFixedPriceItemRequest>";

            string response = await CallTradingApiAsync("RelistFixedPriceItem", xml, token);
            var ns = (XNamespace)"urn:ebay:apis:eBLBaseComponents";
            var doc = XDocument.Parse(response);
            return doc.Root?.Element(ns + "ItemID")?.Value ?? "";
        }

        // =========================================================
        // API USAGE
        // =========================================================

        public class ApiAccessRule
        {
            public string CallName { get; set; }
            public int DailyLimit { get; set; }
            public int DailySoftLimit { get; set; }
            /// <summary>
            /// Taken from the rate's count when present; otherwise computed as limit minus
            /// remaining, floored at 0.
            /// </summary>
            public int UsedToday { get; set; }
            public int DailyRemaining { get; set; }
            /// <summary>
            /// Stays 0, along with the other hourly fields, when no rate window falls in the hourly
            /// range.
            /// </summary>
            public int HourlyLimit { get; set; }
            public int HourlySoftLimit { get; set; }
            public int UsedThisHour { get; set; }
            public int HourlyRemaining { get; set; }
            /// <summary>
            /// The daily reset time in local short date/time form, or "Not returned" when absent.
            /// </summary>
            public string ResetTimeText { get; set; }
        }

        /// <summary>
        /// Reads rate limits from the Developer Analytics REST API with an application token and
        /// keeps only Trading API entries. Each resource becomes one ApiAccessRule, sorted by call
        /// name.
        /// </summary>
        public async Task<List<ApiAccessRule>> GetApiAccessRulesAsync()
        {
            // An application-level token from the client-credentials flow, not the seller's user
            // token used by the Trading calls.
            string accessToken = await GetDeveloperAnalyticsAppTokenAsync();
            string url = "https://api.ebay.com/developer/analytics/v1_beta/rate_limit/";

            using var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _http.SendAsync(request);
            string json = await response.Content.ReadAsStringAsync();
            // The body is read first, but 204 No Content returns an empty list before any status
            // or JSON checks.
            if (response.StatusCode == HttpStatusCode.NoContent) return new List<ApiAccessRule>();
            if (!response.IsSuccessStatusCode)
                throw new Exception($"Developer Analytics HTTP {(int)response.StatusCode}: {ExtractDeveloperAnalyticsError(json)}");

            // An empty body is parsed as "{}", so a missing rateLimits array gives no rules
            // instead of a parse error.
            var root = JObject.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var rateLimits = (root["rateLimits"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            // An entry counts as Trading API when either apiName or apiContext equals
            // "tradingapi", ignoring case.
            var tradingApis = rateLimits.Where(rl =>
                string.Equals(rl.Value<string>("apiName"), "tradingapi", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rl.Value<string>("apiContext"), "tradingapi", StringComparison.OrdinalIgnoreCase)).ToList();
            var combined = new List<ApiAccessRule>();

            foreach (var api in tradingApis)
            {
                var resources = api["resources"] as JArray ?? new JArray();
                foreach (var resource in resources.OfType<JObject>())
                {
                    var rates = resource["rates"] as JArray ?? new JArray();
                    // Resources without rates are skipped, which guarantees First() below always
                    // has an element.
                    if (rates.Count == 0) continue;

                    var parsedRates = rates.OfType<JObject>().Select(r => new
                    {
                        Limit = r.Value<int?>("limit") ?? 0,
                        Remaining = r.Value<int?>("remaining") ?? 0,
                        Count = r.Value<int?>("count"),
                        Window = r.Value<int?>("timeWindow") ?? 0,
                        Reset = r.Value<string>("reset") ?? ""
                    }).ToList();

                    // The daily rate is the one with the largest window; the hourly rate is the
                    // largest window above 0 and at most 7200. Example: windows 86400 and 3600
                    // make 86400 daily and 3600 hourly. A single 3600 window serves as both.
                    var daily = parsedRates.OrderByDescending(r => r.Window).First();
                    var hourly = parsedRates.Where(r => r.Window > 0 && r.Window <= 7200)
                        .OrderByDescending(r => r.Window).FirstOrDefault();

                    // Example: no count with limit 5000 and remaining 4200 gives 800 used.
                    int usedToday = daily.Count ?? Math.Max(0, daily.Limit - daily.Remaining);

                    var rule = new ApiAccessRule
                    {
                        CallName = resource.Value<string>("name") ?? "",
                        DailyLimit = daily.Limit,
                        UsedToday = usedToday,
                        DailyRemaining = daily.Remaining,
                        ResetTimeText = FormatAnalyticsReset(daily.Reset)
                    };

                    // Without a qualifying hourly window, the hourly fields keep their default of
                    // 0.
                    if (hourly != null)
                    {
                        rule.HourlyLimit = hourly.Limit;
                        rule.UsedThisHour = hourly.Count ?? Math.Max(0, hourly.Limit - hourly.Remaining);
                        rule.HourlyRemaining = hourly.Remaining;
                    }

                    combined.Add(rule);
                }
            }

            // Ordered by call name, ignoring case, so logged output is stable between runs.
            return combined.OrderBy(r => r.CallName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Requests a new client-credentials token on every call; nothing here caches it, so each
        /// rate-limit query costs two HTTP requests.
        /// </summary>
        private async Task<string> GetDeveloperAnalyticsAppTokenAsync()
        {
            // Use your eBay Production App ID and Secret (Production keys)
            string clientId = EbayConstants.AppID;
            string clientSecret = EbayConstants.CertId; // Your production cert

            // The Basic credential is the Base64 form of "clientId:clientSecret", joined by a
            // single colon.
            string credsB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{clientId}:{clientSecret}"));
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.ebay.com/identity/v1/oauth2/token");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credsB64);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Content = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["scope"] = "https://api.ebay.com/oauth/api_scope"
            });

            using var response = await _http.SendAsync(request);
            string json = await response.Content.ReadAsStringAsync();
            // Error bodies are reduced to one readable message by ExtractDeveloperAnalyticsError.
            if (!response.IsSuccessStatusCode)
                throw new Exception($"Developer Analytics token HTTP {(int)response.StatusCode}: {ExtractDeveloperAnalyticsError(json)}");

            var root = JObject.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            string accessToken = root.Value<string>("access_token");
            // A successful status without an access_token still throws, so callers never get a
            // blank token.
            if (string.IsNullOrWhiteSpace(accessToken)) throw new Exception("eBay did not return an application access token for Developer Analytics.");
            return accessToken;
        }

        /// <summary>
        /// Looks for the most specific message in this order: first errors[].longMessage, then its
        /// message, error_description, error, and finally the raw text. Text that is not JSON is
        /// returned as it is, cut to 500 characters plus an ellipsis when longer.
        /// </summary>
        private static string ExtractDeveloperAnalyticsError(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "No response body returned by eBay.";
            try
            {
                var json = JObject.Parse(text);
                // Only the first element of the errors array is read; later errors are ignored.
                var firstError = json["errors"]?.First as JObject;
                return firstError?.Value<string>("longMessage")
                    ?? firstError?.Value<string>("message")
                    ?? json.Value<string>("error_description")
                    ?? json.Value<string>("error")
                    ?? text;
            }
            catch { return text.Length <= 500 ? text : text.Substring(0, 500) + "…"; }
        }

        /// <summary>
        /// A value without an offset is taken as UTC and then shown in local time, using the
        /// current culture's short date/time pattern. Text that cannot be parsed is returned
        /// unchanged.
        /// </summary>
        private static string FormatAnalyticsReset(string reset)
        {
            if (string.IsNullOrWhiteSpace(reset)) return "Not returned";
            if (DateTimeOffset.TryParse(reset, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt))
                return dt.ToLocalTime().ToString("g");
            return reset;
        }

        /// <summary>
        /// Writes one trace line per rule and never throws: any exception, including HTTP and token
        /// failures, is caught and logged.
        /// </summary>
        public async Task LogTradingApiUsageAsync(string label = "")
        {
            Trace.WriteLine($"[ApiUsage] LogTradingApiUsageAsync entered — label='{label}'");
            try
            {
                var rules = await GetApiAccessRulesAsync();
                // Example: label "sync" produces the tag "[ApiUsage sync]", and an empty label
                // produces "[ApiUsage]".
                string prefix = label != "" ? " " + label : "";
                if (!rules.Any())
                {
                    Trace.WriteLine($"[ApiUsage{prefix}] No rules returned.");
                    return;
                }
                foreach (var r in rules)
                {
                    // The call name is left-aligned to 30 characters, with counts right-aligned to
                    // widths of 5 and 4, so the lines form columns.
                    string line = $"[ApiUsage{prefix}] {r.CallName,-30} | " +
                               $"Daily:  used {r.UsedToday,5} / {r.DailyLimit,5}  remaining {r.DailyRemaining,5} | " +
                               $"Hourly: used {r.UsedThisHour,4} / {r.HourlyLimit,4}  remaining {r.HourlyRemaining,4}";
                    Trace.WriteLine(line);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ApiUsage] Exception: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // =========================================================
        // PUBLIC WRAPPER FOR TAB-SPECIFIC CALLS
        // For Notifications, Feedback, etc. where we have the full
        // XML body already and just need to POST it with auth headers
        // =========================================================
        public async Task<string> CallTradingApiInternalAsync(string callName, string xmlBody)
        {
            // Every occurrence of the placeholder in the body is replaced with the token; a body
            // without it is sent unchanged. A null body throws from Replace.
            string token = await _tokenService.GetAccessTokenAsync();
            xmlBody = xmlBody.Replace("__TOKEN_INJECTED_BY_TRADING_SERVICE__", token);
            return await CallTradingApiAsync(callName, xmlBody, token);
        }

        // =========================================================
        // GET ITEM BY ID (finds item even if it has 0 qty)
        // =========================================================
        public async Task<EbayItem> GetItemByIdAsync(
            string ebayItemId,
            [CallerMemberName] string requestedBy = null)
        {
            // Returns null for an empty ID without fetching a token or calling eBay.
            if (string.IsNullOrEmpty(ebayItemId)) return null;

            string token = await _tokenService.GetAccessTokenAsync();

            string xmlRequest =
$@"<?xml version=""1.0"" encoding=""utf-8""?>
  <GetItemRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
    <RequesterCredentials><eBayAuthToken>{token}</eBayAuthToken></RequesterCredentials>
    <ItemID>{ebayItemId}</ItemID>
    <DetailLevel>ReturnAll</DetailLevel>
    <IncludeItemSpecifics>true</IncludeItemSpecifics>
  </GetItemRequest>";

            // Only exceptions whose message contains one of the listed phrases become null (a
            // case-sensitive match). HTTP errors, parse errors and a missing Item element still
            // propagate.
            try
            {
                // requestedBy is filled by the compiler with the calling member's name, for
                // example "VerifyItemEndedAsync", and is passed to the diagnostic log instead of
                // this method's own name.
                string resp = await CallTradingApiAsync("GetItem", xmlRequest, token, diagnosticReason: requestedBy);
                return ParseItemFromGetItem(resp);
            }
            catch (Exception ex) when (
                ex.Message.Contains("Invalid item ID") ||
                ex.Message.Contains("Item not found") ||
                ex.Message.Contains("has been deleted") ||
                ex.Message.Contains("you are not the seller") ||
                ex.Message.Contains("cannot be accessed"))
            {
                // Item not found or inaccessible
                return null;
            }
        }

        // =========================================================
        // HELPERS
        // =========================================================
        private string BuildItemSpecificsXml(string itemSpecificsJson)
        {
            // Converts a flat JSON object of name/value strings into an ItemSpecifics block of
            // escaped NameValueList entries. Blank, unparsable or empty input gives an empty
            // string.
            if (string.IsNullOrWhiteSpace(itemSpecificsJson)) return "";
            Dictionary<string, string> specifics;
            try
            {
                // The JSON must be a flat object; a nested object or array value makes
                // deserialization throw, and the catch then drops all specifics.
                specifics = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(itemSpecificsJson);
            }
            catch { return ""; }
            // The JSON literal null or {} gives no block at all.
            if (specifics == null || specifics.Count == 0) return "";

            var sb = new StringBuilder();
            sb.AppendLine("    <ItemSpecifics>");
            foreach (var kv in specifics)
            {
                // Example: {"Size":"M","Color":""} yields one NameValueList for Size. If every
                // pair is skipped, an empty ItemSpecifics element is still emitted.
                if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
                sb.AppendLine("      <NameValueList>");
                sb.AppendLine($"        <Name>{EscapeXml(kv.Key)}</Name>");
                sb.AppendLine($"        <Value>{EscapeXml(kv.Value)}</Value>");
                sb.AppendLine("      </NameValueList>");
            }
            sb.AppendLine("    </ItemSpecifics>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the postal code and country of a named location belonging to this user and
        /// account, or (null, null) when the name is empty, no row matches or any database error
        /// occurs.
        /// </summary>
        private async Task<(string postal, string country)> GetLocationFromSqlAsync(string locationName)
        {
            if (string.IsNullOrEmpty(locationName)) return (null, null);
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                using var cmd = new SqlCommand(
                    "SELECT PostalCode, Country FROM ItemLocations WHERE LocationName = @name AND UserID = @userId AND AccountID = @accountId", conn);
                cmd.Parameters.AddWithValue("@name", locationName);
                cmd.Parameters.AddWithValue("@userId", _ctx.UserId);
                cmd.Parameters.AddWithValue("@accountId", _ctx.AccountId);
                // Only the first matching row is read. A database NULL becomes "" through
                // ToString, which callers treat the same as a missing value.
                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                    return (reader["PostalCode"]?.ToString(), reader["Country"]?.ToString());
            }
            catch { }
            return (null, null);
        }

        /// <summary>
        /// Maps a GetItem response into EbayItem and derives QuantityAvailable, a stripped
        /// ListingDuration, the picture-error flag and item-specifics JSON along the way.
        /// </summary>
        private EbayItem ParseItemFromGetItem(string xml)
        {
            var ns = (XNamespace)"urn:ebay:apis:eBLBaseComponents";
            var doc = XDocument.Parse(xml);
            var itemEl = doc.Root?.Element(ns + "Item");
            // A response without an Item element throws, so callers never receive a half-empty
            // EbayItem.
            if (itemEl == null) throw new Exception("GetItem returned no item data.");

            var item = new EbayItem
            {
                EbayItemId        = itemEl.Element(ns + "ItemID")?.Value,
                Title             = itemEl.Element(ns + "Title")?.Value,
                Description       = itemEl.Element(ns + "Description")?.Value,
                ListingType       = itemEl.Element(ns + "ListingType")?.Value,
                PictureUrls       = new List<string>()
            };

            // Listing duration parsing (GTC vs Days_7 etc.)
            string rawDuration = itemEl.Element(ns + "ListingDuration")?.Value ?? "";
            // "Days_7" becomes "7", while "GTC" is unchanged. AddItemAsync re-adds the "Days_"
            // prefix when such a value is sent back.
            item.ListingDuration = rawDuration.Replace("Days_", "").Replace("Day_", "");

            // Condition parsing
            if (int.TryParse(itemEl.Element(ns + "ConditionID")?.Value, out int cid))
                item.ConditionId = cid;
            var condEl = itemEl.Element(ns + "Condition");
            // The name is taken from the ConditionDisplayName child, then from a DisplayName
            // attribute, then empty.
            item.ConditionName = condEl?.Element(ns + "ConditionDisplayName")?.Value ?? condEl?.Attribute("DisplayName")?.Value ?? "";

            var primaryCat = itemEl.Element(ns + "PrimaryCategory");
            item.PrimaryCategoryId   = primaryCat?.Element(ns + "CategoryID")?.Value;
            item.PrimaryCategoryName = primaryCat?.Element(ns + "CategoryName")?.Value;

            var secondaryCat = itemEl.Element(ns + "SecondaryCategory");
            item.SecondaryCategoryId   = secondaryCat?.Element(ns + "CategoryID")?.Value;
            item.SecondaryCategoryName = secondaryCat?.Element(ns + "CategoryName")?.Value;

            item.StoreCategoryId = itemEl.Element(ns + "Storefront")?.Element(ns + "StoreCategoryID")?.Value;

            var startPrice = itemEl.Element(ns + "StartPrice");
            // Parsed with the invariant culture; a missing or unparsable StartPrice leaves Price
            // at 0.
            if (startPrice != null && decimal.TryParse(startPrice.Value,
                NumberStyles.Any, CultureInfo.InvariantCulture, out decimal price))
                item.Price = price;

            if (int.TryParse(itemEl.Element(ns + "Quantity")?.Value, out int qty))
                item.Quantity = qty;

            // Parse listing status, QuantitySold, and available quantity.
            // For single-variation items, GetItem can keep Quantity at the listed
            // variation quantity even after a sale. QuantitySold is authoritative.
            var sellingStatus = itemEl.Element(ns + "SellingStatus");
            // Defaults to "Active" when absent, which VerifyItemEndedAsync reads as not ended.
            item.ListingStatus = sellingStatus?.Element(ns + "ListingStatus")?.Value ?? "Active";
            if (int.TryParse(sellingStatus?.Element(ns + "QuantitySold")?.Value, out int qtySold))
                item.QuantitySold = qtySold;

            // Example: Quantity 3 and QuantitySold 1 give 2 available, ignoring QuantityAvailable.
            // With nothing sold, an explicit QuantityAvailable of 5 is used. With neither,
            // Quantity itself is used, floored at 0.
            int availableByQty = Math.Max(0, item.Quantity - item.QuantitySold);
            if (item.QuantitySold > 0)
            {
                item.QuantityAvailable = availableByQty;
            }
            else if (int.TryParse(itemEl.Element(ns + "QuantityAvailable")?.Value, out int availableQty))
            {
                item.QuantityAvailable = Math.Max(0, availableQty);
            }
            else
            {
                item.QuantityAvailable = Math.Max(0, item.Quantity);
            }

            // The picture-error flag below is set when there are no pictures, when the gallery URL
            // contains "nopicture", or when every picture URL is on a host that
            // IsInvalidPictureHost rejects.
            var pics = itemEl.Element(ns + "PictureDetails");
            if (pics != null)
            {
                foreach (var pic in pics.Elements(ns + "PictureURL"))
                    item.PictureUrls.Add(pic.Value);

                item.GalleryUrl = pics.Element(ns + "GalleryURL")?.Value ?? "";
            }
            // Detect invalid picture hosting
            item.HasGalleryPictureError = item.PictureUrls.Count == 0 ||
                (!string.IsNullOrEmpty(item.GalleryUrl) &&
                 item.GalleryUrl.IndexOf("nopicture", StringComparison.OrdinalIgnoreCase) >= 0) ||
                item.PictureUrls.TrueForAll(url => IsInvalidPictureHost(url));

            // Policy profiles
            var sellerProfiles = itemEl.Element(ns + "SellerProfiles");
            // Without SellerProfiles, all three IDs stay null, which ReviseItemFullAsync treats as
            // missing.
            if (sellerProfiles != null)
            {
                item.ShippingPolicyId = sellerProfiles.Element(ns + "SellerShippingProfile")?.Element(ns + "ShippingProfileID")?.Value;
                item.PaymentPolicyId  = sellerProfiles.Element(ns + "SellerPaymentProfile")?.Element(ns + "PaymentProfileID")?.Value;
                item.ReturnPolicyId   = sellerProfiles.Element(ns + "SellerReturnProfile")?.Element(ns + "ReturnProfileID")?.Value;
            }

            // Best Offer parsing
            var bestOfferDetails = itemEl.Element(ns + "BestOfferDetails");
            if (bestOfferDetails != null)
            {
                // BestOfferEnabled is true only for "true" in any case. The two prices are set
                // only when they parse with the invariant culture.
                item.BestOfferEnabled = string.Equals(bestOfferDetails.Element(ns + "BestOfferEnabled")?.Value, "true", StringComparison.OrdinalIgnoreCase);
                string autoPrice = bestOfferDetails.Element(ns + "BestOfferAutoAcceptPrice")?.Value;
                if (decimal.TryParse(autoPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal autoDec))
                    item.BestOfferAutoAcceptPrice = autoDec;
                string minPrice = bestOfferDetails.Element(ns + "MinimumBestOfferPrice")?.Value;
                if (decimal.TryParse(minPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal minDec))
                    item.MinimumBestOfferPrice = minDec;
            }

            // Item Specifics parsing
            var itemSpecifics = itemEl.Element(ns + "ItemSpecifics");
            // A later duplicate name overwrites an earlier one, and only the first Value of each
            // list is kept. The JSON is stored only when non-empty, in the flat form that
            // BuildItemSpecificsXml reads.
            if (itemSpecifics != null)
            {
                var dict = new Dictionary<string, string>();
                foreach (var nvl in itemSpecifics.Elements(ns + "NameValueList"))
                {
                    string name  = nvl.Element(ns + "Name")?.Value;
                    string val = nvl.Element(ns + "Value")?.Value;
                    if (!string.IsNullOrWhiteSpace(name) && val != null)
                        dict[name] = val;
                }
                if (dict.Count > 0)
                    item.ItemSpecificsJson = Newtonsoft.Json.JsonConvert.SerializeObject(dict);
            }

            // Location
            item.ItemLocation = itemEl.Element(ns + "Location")?.Value;
            // Stored as returned, so a later AddItem or revise can reuse them as listing fields.
            item.PostalCode   = itemEl.Element(ns + "PostalCode")?.Value;
            item.Country      = itemEl.Element(ns + "Country")?.Value;

            // Shipping weight/dims (not strictly needed for listing but useful)
            var pkgDetails = itemEl.Element(ns + "ShippingPackageDetails");
            if (pkgDetails != null)
            {
                string lbs = pkgDetails.Element(ns + "WeightMajor")?.Value;
                string oz  = pkgDetails.Element(ns + "WeightMinor")?.Value;
                // Weights parse as whole numbers. Dimensions parse as invariant decimals, and
                // PackageDepth is stored as PackageHeight, matching how AddItemAsync writes the
                // height.
                if (int.TryParse(lbs, out int lbsInt)) item.WeightLbs = lbsInt;
                if (int.TryParse(oz, out int ozInt))  item.WeightOz  = ozInt;

                string pkgLen = pkgDetails.Element(ns + "PackageLength")?.Value;
                string pkgWid = pkgDetails.Element(ns + "PackageWidth")?.Value;
                string pkgDep = pkgDetails.Element(ns + "PackageDepth")?.Value;
                if (decimal.TryParse(pkgLen, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal lDec)) item.PackageLength = lDec;
                if (decimal.TryParse(pkgWid, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal wDec)) item.PackageWidth = wDec;
                if (decimal.TryParse(pkgDep, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal dDec)) item.PackageHeight = dDec;
            }

            return item;
        }

        /// <summary>
        /// Sends one Trading API call and returns the raw XML response. It throws on a non-success
        /// HTTP status and on an Ack of Failure, unless the failure is one the caller explicitly
        /// allowed.
        /// </summary>
        private async Task<string> CallTradingApiAsync(
            string callName,
            string xmlBody,
            string token,
            bool allowConditionError = false,
            bool allowAlreadyEndedError = false,
            string diagnosticReason = null,
            [CallerMemberName] string directCaller = null)
        {
            // GetItem calls are logged with the reason given by the caller, or otherwise with the
            // name of the method that called this helper directly.
            if (string.Equals(callName, "GetItem", StringComparison.OrdinalIgnoreCase))
            {
                EbayApiDiagnosticLogger.LogGetItem(
                    _ctx,
                    xmlBody,
                    string.IsNullOrWhiteSpace(diagnosticReason) ? directCaller : diagnosticReason,
                    nameof(EbayTradingService));
            }

            // A new request message is built each time because an HttpRequestMessage cannot be
            // sent twice.
            var request = new HttpRequestMessage(HttpMethod.Post, "https://api.ebay.com/ws/api.dll")
            {
                Content = new StringContent(xmlBody, Encoding.UTF8, "text/xml")
            };

            request.Headers.Add("X-EBAY-API-COMPATIBILITY-LEVEL", "1119");
            request.Headers.Add("X-EBAY-API-CALL-NAME",           callName);
            request.Headers.Add("X-EBAY-API-SITEID",              EbayConstants.SiteID);
            request.Headers.Add("X-EBAY-API-APP-NAME",            EbayConstants.AppID);
            request.Headers.Add("X-EBAY-API-DEV-NAME",            EbayConstants.DevID);
            request.Headers.Add("X-EBAY-API-CERT-NAME",           EbayConstants.CertId);

            var  response = await _http.SendAsync(request);
            var  content  = await response.Content.ReadAsStringAsync();

            // Checked before XML parsing, so HTTP errors surface with their status and raw body
            // rather than as XML parse errors.
            if (!response.IsSuccessStatusCode)
                throw new Exception($"eBay API HTTP error {response.StatusCode}: {content}");

            var ns  = (XNamespace)"urn:ebay:apis:eBLBaseComponents";
            var doc = XDocument.Parse(content);

            string ack = doc.Root?.Element(ns + "Ack")?.Value;
            if (ack == "Failure") {
                // eBay AddItem/Revise returns ack=Failure alongside Warning errors when
                // condition is not applicable. We allow that case so the caller can retry
                // with a simpler item payload (no-condition fallback path).
                if (allowConditionError && IsConditionNotApplicableError(doc, ns))
                    return content;

                // The first Errors element's LongMessage is preferred, then its ShortMessage, then
                // a fixed text.
                string longMessage = doc.Root?.Element(ns + "Errors")?.Element(ns + "LongMessage")?.Value
                              ?? doc.Root?.Element(ns + "Errors")?.Element(ns + "ShortMessage")?.Value
                              ?? "Unknown eBay error";

                // Short-circuit: if the caller allows "already ended", surface it to caller cleanly
                if (allowAlreadyEndedError && IsAlreadyEndedError(longMessage))
                    return content; // caller treats ack=Failure + already ended as success

                // Callers match substrings of this message, for example in IsAlreadyEndedError and
                // GetItemByIdAsync, so the eBay text must stay inside it.
                throw new Exception($"eBay {callName} failed: {longMessage}");
            }
            // Success, Warning and any other non-Failure ack are returned unchanged for the caller
            // to judge.
            return content;
        }

        // Matches various eBay error codes/messages meaning "item was already ended"
        private static bool IsAlreadyEndedError(string message)
        {
            // A case-insensitive substring test against a fixed set of phrases and numeric codes.
            // Null or empty input gives false.
            if (string.IsNullOrEmpty(message)) return false;
            return message.IndexOf("Item is not available", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("is not a currently active", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("already ended", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("Item not found", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("ended or is not currently active", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("Errors in Input Data", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("21916635", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("21916626", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("21916587", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("The item was ended", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("listing is not active", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("has been deleted", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("cannot be accessed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Parses the whole document on each call; a case-insensitive comparison means "success"
        /// also matches "Success".
        /// </summary>
        private bool IsAck(string xml, string expected)
        {
            var ns = (XNamespace)"urn:ebay:apis:eBLBaseComponents";
            var doc = XDocument.Parse(xml);
            return string.Equals(doc.Root?.Element(ns + "Ack")?.Value, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Always two decimals with the invariant culture: 12.5 gives "12.50" and 3 gives "3.00". A
        /// null reference gives "".
        /// </summary>
        private static string FormatPrice(IFormattable value) =>
            value?.ToString("F2", CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// Ampersands are replaced first so the entities added afterwards are not escaped again.
        /// Example: "A&amp;B &lt;C&gt;" becomes "A&amp;amp;B &amp;lt;C&amp;gt;". Null gives "".
        /// </summary>
        private string EscapeXml(string s) =>
            s?.Replace("&", "&amp;")
               .Replace("<", "&lt;")
               .Replace(">", "&gt;")
               .Replace("\"", "&quot;")
               .Replace("'", "&apos;") ?? "";

        /// <summary>
        /// The extension is compared case-insensitively. An unknown or missing extension falls back
        /// to image/jpeg.
        /// </summary>
        private string GetMimeType(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png"            => "image/png",
                ".gif"            => "image/gif",
                ".bmp"            => "image/bmp",
                ".webp"           => "image/webp",
                _                 => "image/jpeg"
            };
        }

        /// <summary>
        /// Maps friendly condition names to valid eBay numeric Condition IDs.
        /// </summary>
        private string MapConditionId(string conditionName)
        {
            // Checks run in order, so more specific phrases win. "Like New" gives 2750 before the
            // plain "new" test matches, "New (open box)" gives 1500, and "Very Good" gives 4000
            // before "good" matches. Unmatched names give "".
            if (string.IsNullOrEmpty(conditionName)) return "";
            string lower = conditionName.ToLower();
            if (lower.Contains("like new")) return "2750";
            if (lower.Contains("open box")) return "1500";
            if (lower.Contains("new")) return "1000";
            if (lower.Contains("refurbished")) return "2000";
            if (lower.Contains("very good")) return "4000";
            if (lower.Contains("good")) return "5000";
            if (lower.Contains("acceptable")) return "6000";
            if (lower.Contains("for parts")) return "7000";
            return "";
        }

        // =========================================================
        // CREATE DRAFT OFFER (Inventory API)
        // Step A: createOrReplaceInventoryItem — PUT /sell/inventory/v1/inventory_item/{sku}
        // Step B: createOffer — POST /sell/inventory/v1/offer
        // =========================================================
        public async Task<string> CreateDraftOfferAsync(ListingRow listing)
        {
            // Makes two Inventory API calls in sequence: a PUT that creates or replaces the
            // inventory item for the SKU, and then a POST that creates an offer for that SKU. It
            // returns the new offer ID.
            if (listing == null) throw new ArgumentNullException(nameof(listing));

            string token = await _tokenService.GetAccessTokenAsync();

            // Prefer the listing SKU; fall back to the eBay item ID.
            string sku = !string.IsNullOrEmpty(listing.Sku) ? listing.Sku : listing.EbayItemId;
            // The SKU falls back to the eBay item ID, and the method throws only when both are
            // empty.
            if (string.IsNullOrEmpty(sku))
                throw new InvalidOperationException("Listing must have a SKU or EbayItemId to create a draft offer.");

            // --- Step A: createOrReplaceInventoryItem (PUT) ---
            var invPayload = new
            {
                product = new { title = listing.Title ?? "", description = listing.Description ?? "" },
                availability = new { shipToLocationAvailability = new { quantity = listing.Quantity } },
                condition = MapConditionIdToInventoryName(listing.ConditionId)
            };

            // The SKU is URL-escaped in the path, so "A/B 1" becomes "A%2FB%201".
            using var invReq = new HttpRequestMessage(
                HttpMethod.Put,
                $"https://api.ebay.com/sell/inventory/v1/inventory_item/{Uri.EscapeDataString(sku)}")
            {
                Content = new StringContent(JsonConvert.SerializeObject(invPayload), Encoding.UTF8, "application/json")
            };
            invReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            invReq.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            var invResp = await _http.SendAsync(invReq);
            // Any other non-success status throws with the response body, and the offer step is
            // not attempted.
            if (!invResp.IsSuccessStatusCode && invResp.StatusCode != HttpStatusCode.NoContent)
            {
                string err = await invResp.Content.ReadAsStringAsync();
                throw new Exception($"CreateInventoryItem failed ({(int)invResp.StatusCode}): {err}");
            }

            // --- Step B: createOffer (POST) ---
            var offerPayload = new Dictionary<string, object>
            {
                ["sku"] = sku,
                ["marketplaceId"] = "EBAY_US",
                ["format"] = "FIXED_PRICE",
                ["availableQuantity"] = listing.Quantity,
                ["pricingSummary"] = new { price = new { value = FormatPrice(listing.Price), currency = "USD" } }
            };

            // Category and description are added only when non-empty; otherwise the keys are left
            // out of the JSON entirely.
            if (!string.IsNullOrEmpty(listing.EbayCategoryId))
                offerPayload["categoryId"] = listing.EbayCategoryId;

            if (!string.IsNullOrEmpty(listing.Description))
                offerPayload["listingDescription"] = listing.Description;

            // Attach business policies if present (local value 0 = unset).
            // eBay fields are strings.
            long shippingPolicyId = listing.ShippingPolicyId ?? 0;
            // A missing ID is treated as 0 and left out; positive IDs are sent as strings.
            if (shippingPolicyId > 0) offerPayload["fulfillmentPolicyId"] = shippingPolicyId.ToString();

            long returnPolicyId = listing.ReturnPolicyId ?? 0;
            if (returnPolicyId > 0) offerPayload["returnPolicyId"] = returnPolicyId.ToString();

            long paymentPolicyId = listing.PaymentPolicyId ?? 0;
            if (paymentPolicyId > 0) offerPayload["paymentPolicyId"] = paymentPolicyId.ToString();

            using var offerReq = new HttpRequestMessage(HttpMethod.Post, "https://api.ebay.com/sell/inventory/v1/offer")
            {
                Content = new StringContent(JsonConvert.SerializeObject(offerPayload), Encoding.UTF8, "application/json")
            };
            offerReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            offerReq.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            var offerResp = await _http.SendAsync(offerReq);
            string offerJson = await offerResp.Content.ReadAsStringAsync();
            // A failed offer call throws, even though the inventory item from the first step
            // remains in place.
            if (!offerResp.IsSuccessStatusCode)
                throw new Exception($"CreateOffer failed ({(int)offerResp.StatusCode}): {offerJson}");

            var offerObj = JObject.Parse(offerJson);
            // Returns null when the response JSON has no offerId.
            return offerObj["offerId"]?.Value<string>();
        }

        /// <summary>
        /// Returns true only when the Ack is neither Success nor Warning and some Errors element
        /// carries the fixed error code or a LongMessage containing "Condition is not applicable".
        /// </summary>
        private static bool IsConditionNotApplicableError(XDocument doc, XNamespace ns)
        {
            string ack = doc.Root?.Element(ns + "Ack")?.Value ?? "";
            if (ack == "Success" || ack == "Warning") return false;
            var root = doc.Root;
            if (root == null) return false;
            return root.Elements(ns + "Errors").Any(e =>
                e.Element(ns + "ErrorCode")?.Value == "21916585" ||
                (e.Element(ns + "LongMessage")?.Value ?? "")
                    .IndexOf("Condition is not applicable", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Maps numeric eBay condition ID to Inventory API enum condition names.
        /// </summary>
        public static string MapConditionIdToInventoryName(int? conditionId)
        {
            // A null or unlisted ID falls back to USED_GOOD, so 3000 or null gives USED_GOOD.
            if (conditionId.HasValue)
            {
                switch (conditionId.Value)
                {
                    case 1000: return "NEW";
                    case 1500: return "NEW_OTHER";
                    case 2000: return "SELLER_REFURBISHED";
                    case 2750: return "LIKE_NEW";
                    case 4000: return "USED_VERY_GOOD";
                    case 5000: return "USED_GOOD";
                    case 6000: return "USED_ACCEPTABLE";
                    case 7000: return "FOR_PARTS_OR_NOT_WORKING";
                }
            }
            return "USED_GOOD";
        }
        /// <summary>
        /// Returns true if the URL hosts a known consumer drive / social service that
        /// eBay does not accept as a hosted picture.
        /// </summary>
        public static bool IsInvalidPictureHost(string url)
        {
            // A null or blank URL counts as invalid.
            if (string.IsNullOrWhiteSpace(url)) return true;
            try
            {
                // A relative or malformed URL makes the Uri constructor throw, and the catch
                // treats that as invalid.
                var uri = new Uri(url);
                string host = uri.Host.ToLowerInvariant();
                return host.Contains("drive.google.com")
                    || host.Contains("docs.google.com")
                    || host.Contains("dropbox.com")
                    || host.Contains("onedrive.live.com")
                    || host.Contains("1drv.ms")
                    || host.Contains("icloud.com")
                    || host.Contains("facebook.com")
                    || host.Contains("instagram.com");
            }
            catch { return true; }   // malformed URL → treat as invalid
        }

        /// <summary>
        /// Flat result of one GetSellerEvents item. Each nullable field is null when eBay did not
        /// return it.
        /// </summary>
        public class EbaySellerEventItem
        {
            public string EbayItemId { get; set; }
            public string Title { get; set; }
            public decimal? Price { get; set; }
            /// <summary>
            /// The sum over variations, or the item quantity, minus what was sold and floored at 0.
            /// It is null when no quantity was returned.
            /// </summary>
            public int? QuantityAvailable { get; set; }
            public int? QuantitySold { get; set; }
            public int? BidCount { get; set; }
            public string ListingType { get; set; }
            public string ListingStatus { get; set; }
            public bool? BestOfferEnabled { get; set; }
            public string ShippingPolicyId { get; set; }
            public string PaymentPolicyId { get; set; }
            public string ReturnPolicyId { get; set; }
        }

        /// <summary>
        /// Flat result of a GetItem response, filled by ParseItemFromGetItem.
        /// </summary>
        public class EbayItem
        {
            public string EbayItemId { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public decimal Price { get; set; }
            public int Quantity { get; set; }
            /// <summary>
            /// Derived: Quantity minus QuantitySold when anything has sold, otherwise eBay's
            /// QuantityAvailable or Quantity, floored at 0.
            /// </summary>
            public int QuantityAvailable { get; set; }
            public string ListingType { get; set; }
            /// <summary>
            /// Without the "Days_" or "Day_" prefix, so "Days_7" is stored as "7".
            /// </summary>
            public string ListingDuration { get; set; }
            public int? ConditionId { get; set; }
            public string ConditionName { get; set; }
            public string ItemSpecificsJson { get; set; }
            public List<string> PictureUrls { get; set; }
            public string GalleryUrl { get; set; }
            /// <summary>
            /// True when there are no pictures, the gallery URL contains "nopicture", or every
            /// picture URL is on a rejected host.
            /// </summary>
            public bool HasGalleryPictureError { get; set; }
            public string PrimaryCategoryId { get; set; }
            public string PrimaryCategoryName { get; set; }
            public string SecondaryCategoryId { get; set; }
            public string SecondaryCategoryName { get; set; }
            public string StoreCategoryId { get; set; }
            public string ShippingPolicyId { get; set; }
            public string PaymentPolicyId { get; set; }
            public string ReturnPolicyId { get; set; }
            /// <summary>
            /// "Active" when eBay sends no status.
            /// </summary>
            public string ListingStatus { get; set; }
            public int QuantitySold { get; set; }
            public bool BestOfferEnabled { get; set; }
            public decimal? BestOfferAutoAcceptPrice { get; set; }
            public decimal? MinimumBestOfferPrice { get; set; }
            public string ItemLocation { get; set; }
            public string PostalCode { get; set; }
            public string Country { get; set; }
            public int? WeightLbs { get; set; }
            public int? WeightOz { get; set; }
            public decimal? PackageLength { get; set; }
            public decimal? PackageWidth { get; set; }
            /// <summary>
            /// Read from the response's PackageDepth element.
            /// </summary>
            public decimal? PackageHeight { get; set; }
        }
    }
}
