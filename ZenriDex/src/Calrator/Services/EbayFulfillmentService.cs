using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Calrator.Data;
using Calrator.Models;
using ZenriDex;

namespace Calrator.Services
{
    /// <summary>
    /// Pulls orders from the eBay Sell Fulfillment API and maps them to
    /// SalesOrder rows ready for SalesOrderRepository.UpsertOrderBatchAsync.
    ///
    /// Flow:
    ///   1. GetOrdersAsync(fromDate?) → calls /order, paginates, returns
    ///      fully populated SalesOrder list (one row per merged line item).
    ///   2. Caller passes the list to SalesOrderRepository.UpsertOrderBatchAsync.
    /// </summary>
    public class EbayFulfillmentService
    {
        // Production base URL
        private const string BaseUrl = "https://api.ebay.com/sell/fulfillment/v1";
        
        // Reuse a single HttpClient across requests for connection pooling.
        // HttpClient with Stripping eBay's locale decoration (Content-Language)
        // off 4xx error responses, so the diagnostics we surface to users match
        // the exact message eBay returned.
        private static readonly HttpClient _http = new HttpClient(new StripContentLanguageHandler())
        {
            Timeout = TimeSpan.FromSeconds(120),
        };
        private const int PageSize = 200; // eBay's max for /order

        // -------- Construction (matches EbayApiService pattern) ---------

        private readonly string _connectionString;
        private readonly EbayTokenService _tokenService;
        private readonly EbayAccountContext _ctx;

        public EbayFulfillmentService(string connectionString, EbayAccountContext ctx)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            // The token service shares this service's connection string and account context.
            _tokenService = new EbayTokenService(connectionString, ctx);
        }

        // -------- Public API -----------

        /// <summary>
        /// Pulls orders modified in the last <paramref name="daysBack"/> days
        /// from eBay and upserts them into <c>Orders</c>. Returns the count
        /// of rows upserted.
        /// </summary>
        public async Task<int> SyncRecentOrdersAsync(SalesOrderRepository repo,
                                                     int daysBack = 30,
                                                     CancellationToken ct = default)
        {
            // Sliding window: pull orders modified in the last daysBack days
            // so updated orders are picked up as well as new ones.
            var modifiedAfter = DateTime.UtcNow.AddDays(-daysBack);
            var orders = await GetOrdersAsync(modifiedAfter, useModifiedDate: true, ct: ct);
            // Orders are written in batches of 50. The returned count is whatever the repository
            // reports.
            return await repo.UpsertOrderBatchAsync(orders, 50, ct);
        }

        /// <summary>
        /// Retrieves orders from eBay and maps them to local schema lines.
        /// </summary>
        /// <param name="createdAfter">
        /// Optional. Filter orders by creation (or modification) date. eBay's
        /// filter syntax: <c>filter={date_field}:[{from}..{to}]</c> where the
        /// dates are RFC 3339 UTC strings (<c>yyyy-MM-ddTHH:mm:ss.fffZ</c>).
        /// </param>
        /// <param name="statusFilter">
        /// Optional. eBay's fulfillment status, e.g. <c>NOT_SHIPPED</c>,
        /// <c>FULFILLED</c>, <c>IN_PROGRESS</c>.
        /// </param>
        /// <param name="useModifiedDate">
        /// When true, the date range filters by <c>lastmodifieddate</c>
        /// instead of <c>creationdate</c>.
        /// </param>
        public async Task<List<SalesOrder>> GetOrdersAsync(DateTime? createdAfter = null,
                                                            string statusFilter = null,
                                                            bool useModifiedDate = false,
                                                            CancellationToken ct = default)
        {
            var all = new List<SalesOrder>();
            int offset = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();

                var url = BuildOrderListUrl(offset, createdAfter, statusFilter, useModifiedDate);
                var payload = await SendAsync(HttpMethod.Get, url, null, ct);
                var jobj = JObject.Parse(payload);

                var orders = jobj["orders"] as JArray;
                // A page without an orders array ends paging just like an empty page does.
                if (orders == null || orders.Count == 0) break;

                foreach (var o in orders)
                {
                    var lineItems = MapOrder(o);
                    
                    // Check if we need to fetch tracking info from the separate
                    // fulfillment endpoint. Any of these signals warrants a fetch:
                    //
                    //   1. fulfillmentHrefs is non-empty — a shippingFulfillment
                    //      object exists
                    //   2. orderFulfillmentStatus == "IN_PROGRESS" — eBay has
                    //      partially shipped
                    //   3. orderFulfillmentStatus == "FULFILLED" — fully
                    //      shipped
                    var fhrefs = o["fulfillmentHrefs"] as JArray;
                    bool hasShippingFulfillment = fhrefs != null && fhrefs.Count > 0;
                    string fulfillStatus = o["orderFulfillmentStatus"]?.Value<string>() ?? "";
                    var looksShipped = hasShippingFulfillment
                                       || fulfillStatus == "IN_PROGRESS"
                                       || fulfillStatus == "FULFILLED";
                    if (looksShipped)
                    {
                        var orderId = o["orderId"]?.Value<string>();
                        // This makes one extra request per order that looks shipped, on top of the
                        // page requests. An error from that request aborts the whole pull, and
                        // orders already collected are lost.
                        var tracking = await GetShippingDetailsAsync(orderId, ct);
                        if (tracking != null)
                        {
                            // If multiple items, apply tracking to all (eBay often groups this way)
                            foreach (var item in lineItems)
                            {
                                // Every row of the order gets the same tracking number and
                                // carrier. When the order had several fulfillments, only the first
                                // non-empty values found are used.
                                item.TrackingNumber = tracking.TrackingNumber;
                                item.Carrier = tracking.Carrier;
                            }
                        }
                    }
                    all.AddRange(lineItems);
                }

                // Paging stops when the running offset reaches eBay's reported total, or when a
                // page comes back empty. A missing total reads as 0, so the loop stops after the
                // first page.
                var total = jobj["total"]?.Value<int>() ?? 0;
                // The offset advances by the number of orders actually returned, not by PageSize.
                // A short page therefore cannot skip any orders.
                offset += orders.Count;
                if (offset >= total) break;
            }
            return all;
        }

        /// <summary>
        /// Convenience overload matching the spec: pull orders created on or
        /// after <paramref name="from"/> (filters by creationdate only).
        /// </summary>
        public Task<List<SalesOrder>> FetchOrdersAsync(DateTime from, CancellationToken ct = default)
            => GetOrdersAsync(createdAfter: from, statusFilter: null, useModifiedDate: false, ct: ct);

        /// <summary>
        /// Retrieves a single order by its eBay orderId. Returns null when
        /// eBay returns 404 (i.e. order doesn't exist).
        /// </summary>
        public async Task<SalesOrder> GetOrderAsync(string orderId, CancellationToken ct = default)
        {
            // An empty id throws ArgumentNullException as well, not only a null one.
            if (string.IsNullOrEmpty(orderId)) throw new ArgumentNullException(nameof(orderId));
            var url = $"{BaseUrl}/order/{Uri.EscapeDataString(orderId)}";
            try
            {
                var payload = await SendAsync(HttpMethod.Get, url, null, ct);
                var orders = MapOrder(JObject.Parse(payload));
                // A single order always maps to at least one row, either merged lines or a
                // sentinel row. Only the first row is returned, so other merged lines are dropped.
                return orders.Count > 0 ? orders[0] : null;
            }
            catch (EbayFulfillmentApiException ex) when (ex.StatusCode == 404)
            {
                return null;
            }
        }

        /// <summary>
        /// POSTs a shipping fulfillment to eBay's fullfillment API.
        /// </summary>
        public async Task MarkOrderShippedAsync(
            string orderId, 
            string carrier, 
            string trackingNumber,
            CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(orderId)) throw new ArgumentNullException(nameof(orderId));

            var url = $"{BaseUrl}/order/{Uri.EscapeDataString(orderId)}/shipping_fulfillment";
            
            // Build the JSON payload
            var fulfillmentData = new 
            {
                shippingDate = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                shippingCarrierCode = carrier ?? "Other",
                trackingNumber = trackingNumber ?? ""
            };

            // POST is not idempotent — don't retry on transient errors.
            await SendAsync(HttpMethod.Post, url, fulfillmentData, ct);
        }

        // -------- Internals -----------

        private sealed class ShippingDetails
        {
            public string TrackingNumber { get; set; }
            public string Carrier { get; set; }
        }

        /// <summary>
        /// Fetches tracking info from eBay's shipping fulfillment API.
        /// Endpoint: GET /order/{orderId}/shipping_fulfillment
        /// Returns null if no tracking info is available.
        /// </summary>
        private async Task<ShippingDetails> GetShippingDetailsAsync(string orderId, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(orderId))
                return null;

            var url = $"{BaseUrl}/order/{Uri.EscapeDataString(orderId)}/shipping_fulfillment";

            var payload = await SendAsync(HttpMethod.Get, url, null, ct);
            var jobj = JObject.Parse(payload);

            // eBay returns fulfillments array. We capture tracking number and
            // carrier from whichever fulfillment carries a non-empty value.
            var fulfillments = jobj["fulfillments"] as JArray;
            if (fulfillments == null || fulfillments.Count == 0)
                return null;

            string tracking = null;
            string carrier = null;

            foreach (var f in fulfillments)
            {
                // The value is read from shipmentTrackingNumber first, with trackingNumber as the
                // fallback. Tracking and carrier may come from different fulfillments.
                var trk = f["shipmentTrackingNumber"]?.Value<string>()
                          ?? f["trackingNumber"]?.Value<string>();
                var car = f["shippingCarrierCode"]?.Value<string>();

                if (string.IsNullOrWhiteSpace(tracking) && !string.IsNullOrWhiteSpace(trk))
                    tracking = trk;
                if (string.IsNullOrWhiteSpace(carrier) && !string.IsNullOrWhiteSpace(car))
                    carrier = car;

                if (!string.IsNullOrWhiteSpace(tracking) && !string.IsNullOrWhiteSpace(carrier))
                    break;
            }

            // The method returns null only when both values are blank. If just one was found, the
            // other is returned as null.
            if (string.IsNullOrWhiteSpace(tracking) && string.IsNullOrWhiteSpace(carrier))
                return null;

            return new ShippingDetails { TrackingNumber = tracking, Carrier = carrier };
        }

        private static string BuildOrderListUrl(int offset,
                                                DateTime? createdAfter,
                                                string statusFilter,
                                                bool useModifiedDate = false)
        {
            var sb = new System.Text.StringBuilder(
                $"{BaseUrl}/order?limit={PageSize}&offset={offset}");
            if (createdAfter.HasValue)
            {
                // eBay rejects filter date ranges where from > to.
                // DateTime.Kind==Unspecified would serialize as a naive local
                // time, which compared against eBay's UTC wall-clock would
                // break when local TZ != UTC. Normalize first: if caller
                // already has a Kind, to-UTC via the framework; if Unspecified
                // (common for stored DB dates / parsed literals without "Z"),
                // specify Utc directly — that just relabels the wall-clock as
                // already-UTC, no arithmetic.
                var fromUtc = createdAfter.Value.Kind switch
                {
                    DateTimeKind.Local => createdAfter.Value.ToUniversalTime(),
                    DateTimeKind.Unspecified => DateTime.SpecifyKind(createdAfter.Value, DateTimeKind.Utc),
                    _ => createdAfter.Value,
                };
                // Never let `from` race ahead of now. Small clock skew could
                // produce a value ~ "now", which eBay rejects because the
                // filter range requires from <= to.
                var nowUtc = DateTime.UtcNow.AddMinutes(-2);
                // The two-minute margin keeps `from` strictly behind eBay's clock even when the
                // local clock runs slightly ahead. A future `from` is clamped to now minus 2
                // minutes rather than rejected.
                if (fromUtc > nowUtc) fromUtc = nowUtc;
                var from = fromUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                var dateField = useModifiedDate ? "lastmodifieddate" : "creationdate";
                // Open-ended range: eBay accepts "[from..]" for open-ended.
                sb.Append($"&filter={dateField}:[{from}..]");
            }
            if (!string.IsNullOrEmpty(statusFilter))
            {
                // Extend existing filter or add new one.
                if (createdAfter.HasValue)
                    sb.Append($",orderfulfillmentstatus:{{{statusFilter}}}");
                else
                    sb.Append($"&filter=orderfulfillmentstatus:{{{statusFilter}}}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Maps one eBay order object to one or more SalesOrder rows. eBay's
        /// /order endpoint may return an order with multiple lineItems[] —
        /// we want one SalesOrder per item so each item gets its own
        /// ItemTitle / EbayItemId / Quantity. Order-level fields (buyer,
        /// ship-to, status) are duplicated across each row of the same order.
        /// </summary>
        private List<SalesOrder> MapOrder(JToken o)
        {
            var result = new List<SalesOrder>();

            var ebayOrderNumber = o["orderId"]?.Value<string>() ?? "";
            var orderDate = DateTime.UtcNow;
            // DateTime.TryParse uses the current culture and converts the result to local time.
            // ToUniversalTime then brings it back to UTC. If parsing fails, the order date falls
            // back to the sync time.
            if (DateTime.TryParse(o["creationDate"]?.Value<string>(), out var dt))
                orderDate = dt.ToUniversalTime();

            // Order-level totals
            decimal shippingPrice = 0m;
            var ship = o["pricingSummary"]?["deliveryCost"]?["value"]?.Value<string>();
            if (decimal.TryParse(ship, System.Globalization.NumberStyles.Any,
                                 System.Globalization.CultureInfo.InvariantCulture, out var sh))
                shippingPrice = sh;

            // Map eBay fulfillment status to our local status enum
            // eBay statuses: NOT_STARTED, IN_PROGRESS, FULFILLED
            var fulfillmentStatus = o["orderFulfillmentStatus"]?.Value<string>() ?? "";
            var paymentStatus = o["orderPaymentStatus"]?.Value<string>() ?? "";
            var status = MapStatus(fulfillmentStatus, paymentStatus);

            // Tracking is filled in later by GetOrdersAsync from the
            // shipping fulfillment endpoint.
            const string trackingNumber = null;
            const string carrier = null;

            // Buyer info
            var buyerUsername = o["buyer"]?["username"]?.Value<string>();
            var buyerName = o["buyer"]?["buyerRegistrationAddress"]?["fullName"]?.Value<string>();
            // Email and phone may come back as null depending on the order's
            // state; that is expected, not an error.
            var buyerEmail = o["buyer"]?["buyerRegistrationAddress"]?["email"]?.Value<string>();
            var buyerPhone = o["buyer"]?["buyerRegistrationAddress"]?["primaryPhone"]?["phoneNumber"]?.Value<string>();

            // Prefer fulfillmentStartInstructions[0].shippingStep.shipTo for
            // the buyer name and ship-to address; the buyer name falls back to
            // buyer.buyerRegistrationAddress when no ship-to name is present.
            string shipToStreet = null, shipToCity = null, shipToState = null;
            string shipToZip = null, shipToCountry = null;

            var fsiList = o["fulfillmentStartInstructions"] as JArray;
            var fsi = (fsiList?.Count > 0) ? fsiList[0] : null;
            var shipTo = fsi?["shippingStep"]?["shipTo"];
            if (shipTo != null)
            {
                var fullName = shipTo["fullName"]?.Value<string>();
                // A blank ship-to name keeps the buyer name from the registration address.
                if (!string.IsNullOrEmpty(fullName))
                    buyerName = fullName;

                var addr = shipTo["contactAddress"];
                shipToStreet  = addr?["addressLine1"]?.Value<string>();
                shipToCity    = addr?["city"]?.Value<string>();
                shipToState   = addr?["stateOrProvince"]?.Value<string>();
                shipToZip     = addr?["postalCode"]?.Value<string>();
                shipToCountry = addr?["countryCode"]?.Value<string>();
            }

            // lineItems[] entries can be split when shipped separately — the
            // same legacyItemId appears more than once with different
            // quantities — so entries are merged by legacyItemId (or title)
            // and their quantities summed.

            var lineItems = (o["lineItems"] as JArray);
            if (lineItems == null || lineItems.Count == 0)
            {
                // Edge case: eBay returned no line items (rare). Emit one
                // sentinel row tied to the order.
                result.Add(BuildOrderLine(ebayOrderNumber, orderDate, null,
                                          shippingPrice, status, trackingNumber, carrier,
                                          buyerUsername, buyerName, buyerEmail, buyerPhone,
                                          shipToStreet, shipToCity, shipToState, shipToZip,
                                          shipToCountry, isFirstItem: true, lineIndex: 0));
            }
            else
            {
                // Combine lineItems by legacyItemId (or title fallback)
                var mergedLines = new System.Collections.Generic.Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
                var mergedQuantities = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var mergedCosts = new System.Collections.Generic.Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

                foreach (var li in lineItems)
                {
                    var legId = li["legacyItemId"]?.Value<string>() ?? "";
                    var title = li["title"]?.Value<string>() ?? "";
                    var key = !string.IsNullOrEmpty(legId) ? legId : title;
                    // An entry with neither legacyItemId nor title gets a key from the current
                    // merged count. Each such entry therefore stays its own row and is never
                    // folded into another one.
                    if (string.IsNullOrEmpty(key)) key = $"_IDX_{mergedLines.Count}";

                    if (!mergedLines.ContainsKey(key))
                    {
                        mergedLines[key] = li;
                        mergedQuantities[key] = 0;
                    }
                    
                    var qStr = li["quantity"]?.Value<string>();
                    // A missing or non-numeric quantity counts as 1, so every entry still adds to
                    // the merged total. Two split entries with quantities 2 and 3 merge into one
                    // row with quantity 5.
                    if (int.TryParse(qStr, out var qVal)) mergedQuantities[key] += qVal;
                    else mergedQuantities[key] += 1;

                    var cStr = li["lineItemCost"]?["value"]?.Value<string>();
                    if (decimal.TryParse(cStr, System.Globalization.NumberStyles.Any,
                                         System.Globalization.CultureInfo.InvariantCulture, out var cVal))
                        mergedCosts[key] = (mergedCosts.TryGetValue(key, out var prevCost) ? prevCost : 0m) + cVal;
                }

                // Only the first aggregated row carries the order's shipping
                // price. Without this gate every UI sum of shipping would be
                // N× the real total on multi-line orders.
                var isFirst = true;
                int lIdx = 0;
                // Rows come out in the order their keys were first added. The first row gets
                // lineIndex 0 and is the only one given the order's shipping price.
                foreach (var kvp in mergedLines)
                {
                    var mergedJson = kvp.Value;
                    var mergedId = kvp.Key;

                    // The merged line is re-serialised into a fresh JObject so the summed quantity
                    // can be written into it without touching the token held in the page payload.
                    // BuildOrderLine then reads that summed quantity instead of the first entry's
                    // own value.
                    JObject mergedObj = JObject.FromObject(mergedJson);
                    mergedObj["quantity"] = mergedQuantities[mergedId].ToString();
                    if (mergedCosts.TryGetValue(mergedId, out var mergedCost) && mergedObj["lineItemCost"] is JObject costObj)
                        costObj["value"] = mergedCost.ToString(System.Globalization.CultureInfo.InvariantCulture);

                    result.Add(BuildOrderLine(ebayOrderNumber, orderDate, mergedObj,
                                              isFirst ? shippingPrice : 0m,
                                              status, trackingNumber, carrier,
                                              buyerUsername, buyerName, buyerEmail, buyerPhone,
                                              shipToStreet, shipToCity, shipToState, shipToZip,
                                              shipToCountry, isFirst, lIdx));
                    isFirst = false;
                    lIdx++;
                }
            }

            return result;
        }

        private SalesOrder BuildOrderLine(string ebayOrderNumber, DateTime orderDate,
                                          JToken line,
                                          decimal shippingPrice, 
                                          string status,
                                          string trackingNumber, string carrier,
                                          string buyerUsername, string buyerName, string buyerEmail, string buyerPhone,
                                          string shipToStreet, string shipToCity, string shipToState, string shipToZip,
                                          string shipToCountry, 
                                          bool isFirstItem,
                                          int lineIndex) // To create a unique index if legacyItemId is null
        {
            var so = new SalesOrder
            {
                UserID = _ctx.UserId,
                AccountID = _ctx.AccountId,
                EbayOrderNumber = ebayOrderNumber,
                OrderDate = orderDate,
                Status = status,
            };

            // 1. LINE-LEVEL IDENTIFICATION (EbayItemId)
            if (line != null)
            {
                // Unique identifier logic:
                var legacyItemId = line["legacyItemId"]?.Value<string>();
                var title = line["title"]?.Value<string>() ?? "";

                if (!string.IsNullOrEmpty(legacyItemId))
                {
                     so.EbayItemId = legacyItemId;
                 }
                 else if (!string.IsNullOrEmpty(title))
                 {
                     // Fallback Level 1: stable id derived from order number and
                     // title — the first 16 hex chars of their SHA-256 hash.
                     var seed = ebayOrderNumber + "|" + title;
                     // The hash depends only on the order number and the title, so re-syncing the
                     // same order gives the same EbayItemId every time. Two lines with the same
                     // title in one order would get the same id, but they have already been merged
                     // by title above.
                     var hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(seed));
                     // The 32-byte hash becomes 64 hex characters once the dashes are removed.
                     // Only the first 16 of those characters are kept.
                     var hex = BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);
                     so.EbayItemId = "_FB_" + hex;
                 }
                 else
                 {
                     // Fallback Level 2 (last resort): no legacyItemId AND no title.
                     // _FB_<orderId>_<lineIndex> stays unique per-order-line.
                     so.EbayItemId = $"_FB_{ebayOrderNumber}_{lineIndex}";
                 }

                so.ItemTitle = title;
                so.ItemImageUrl = line["image"]?["imageUrl"]?.Value<string>();

                // eBay's lineItemCost is the total for that line.
                var lineJsonCost = line["lineItemCost"]?["value"]?.Value<string>();
                if (decimal.TryParse(lineJsonCost, System.Globalization.NumberStyles.Any,
                                     System.Globalization.CultureInfo.InvariantCulture, out var cost))
                    so.ItemPrice = cost;

                // Store quantity directly from lineItems[].quantity —
                // lineItemCost is already the total for the line, so it is
                // not multiplied by quantity.
                var qty = line["quantity"]?.Value<string>();
                if (int.TryParse(qty, out var q)) so.Quantity = q;
                else so.Quantity = 1;
            }
            else
            {
                // No line item at all (eBay returned an order with empty
                // lineItems). This shouldn't happen in practice, but if
                // it does we don't want a literal NULL in the unique part
                // of the dedup key. Sentinel ensures each orphan row is still
                // distinguishable.
                so.EbayItemId = $"_NOITEM_{ebayOrderNumber}_{lineIndex}";
                so.ItemTitle = "";
                so.Quantity = 0;
            }

            // Order financials. shippingPrice arrives as 0 for non-first lines
            // (we only want to charge shipping once per order, not once per
            // line). EbayFee / PaymentProcessingFee / PromotedListingFee stay
            // 0 here because GetOrders doesn't have them.
            so.ShippingPrice = shippingPrice;
            // The three fee fields are always 0 from this mapping.
            so.EbayFee = 0m;
            so.PaymentProcessingFee = 0m;
            so.PromotedListingFee = 0m;

            // Tracking
            so.TrackingNumber = trackingNumber;
            so.Carrier = carrier;

            // Buyer info
            so.BuyerUsername = buyerUsername;
            so.BuyerName = buyerName;
            so.BuyerEmail = buyerEmail;
            so.BuyerPhone = buyerPhone;
            // The feedback score is always stored as 0 by this mapping.
            so.BuyerFeedbackScore = 0; // eBay doesn't expose this on order
                                       // (separate Feedback API call needed)

            // Ship-to address
            so.ShipToStreet = shipToStreet;
            so.ShipToCity = shipToCity;
            so.ShipToState = shipToState;
            so.ShipToZip = shipToZip;
            so.ShipToCountry = shipToCountry;

            // Sync metadata
            so.LastSyncedAt = DateTime.UtcNow;

            return so;
        }

        private static string MapStatus(string fulfillmentStatus, string paymentStatus)
        {
            // eBay fulfillment statuses: NOT_STARTED, IN_PROGRESS, FULFILLED
            // eBay payment statuses:     PAYMENT_PENDING, PAID, FAILED,
            //                            FULLY_REFUNDED, PARTIALLY_REFUNDED

            // Payment failures and refunds override fulfillment status
            if (paymentStatus == "FAILED") return "Payment Failed";
            if (paymentStatus == "FULLY_REFUNDED") return "Refunded";

            return fulfillmentStatus switch
            {
                "FULFILLED" => "Shipped",
                "IN_PROGRESS" => "Awaiting Shipment",
                _ => "Awaiting Shipment",
            };
        }

        /// <summary>
        /// Send an authenticated request to eBay's fulfillment API, using the
        /// shared EbayTokenService for token lifecycle and a shared HttpClient
        /// for connection pooling.
        /// </summary>
        private async Task<string> SendAsync(HttpMethod method,
                                              string url,
                                              object body,
                                              CancellationToken ct = default)
        {
            // A token is requested on every call, so any caching is left to EbayTokenService. The
            // cancellation token is not passed to this call.
            var token = await _tokenService.GetAccessTokenAsync();

            var req = new HttpRequestMessage(method, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (body != null)
            {
                var json = JsonConvert.SerializeObject(body, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                });
                var content = new StringContent(json, Encoding.UTF8);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
                {
                    CharSet = "utf-8",
                };
                req.Content = content;
            }

            // Send the request via the shared HttpClient
            var response = await _http.SendAsync(req, ct);
            // The body is read before the status is checked, so that it is available for error
            // diagnostics.
            var responseBody = await response.Content.ReadAsStringAsync();

            // Some eBay endpoints legitimately return 204 No Content.
            // Returning "{}" lets downstream JObject.Parse on the caller side
            // succeed without throwing on an empty body.
            if (response.StatusCode == HttpStatusCode.NoContent)
                return "{}";

            if (!response.IsSuccessStatusCode)
            {
                // Prefer the structured eBay errors[0].message when present,
                // fall back to the raw body for non-JSON error responses.
                var diag = responseBody;
                // errors[0].message is preferred, then a top-level message, then the raw body. A
                // body that is not JSON falls through the catch and stays raw.
                try
                {
                    var parsed = JObject.Parse(responseBody);
                    diag = parsed["errors"]?[0]?["message"]?.Value<string>()
                           ?? parsed["message"]?.Value<string>()
                           ?? responseBody;
                }
                catch { /* response wasn't JSON, keep raw body */ }

                // The numeric status code is kept on the exception so callers can filter on it.
                // GetOrderAsync, for example, turns a 404 into null.
                throw new EbayFulfillmentApiException(
                    $"eBay Fulfillment API {method} {url} failed ({(int)response.StatusCode}): {diag}",
                    (int)response.StatusCode);
            }

            return responseBody;
        }
        /// <summary>
        /// Exception thrown when eBay Fulfillment API returns an error response.
        /// </summary>
        public class EbayFulfillmentApiException : Exception
        {
            public int StatusCode { get; }

            public EbayFulfillmentApiException(string message, int statusCode) : base(message)
            {
                StatusCode = statusCode;
            }
        }
    }
}
