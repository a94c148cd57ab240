/*
 * Copies eBay fee amounts from the Sell Finances transaction API onto SalesOrder rows, either for
 * a batch of recent orders or for one order. Both paths get a token, page through transactions,
 * and turn each response into signed FeeRecords via AppendFeeRecords. They then sum those records
 * by fee type into FeeTotals through AddFee, and clamp and round the sums with NormalizeMoney
 * before setting them on the orders. The batch path fetches the whole window once and joins by
 * order number, while the single path filters the API by order id. When a repository is given,
 * each updated row is also saved, and save failures are ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Calrator.Data;
using Calrator.Models;
using ZenriDex;

namespace Calrator.Services
{
    /// <summary>
    /// Pulls the per-fee detail eBay charged on each of our sales from the Sell Finances
    /// API (getTransactions) and copies it onto SalesOrder.
    /// </summary>
    public class EbayFinancesService
    {
        private readonly string _connectionString;
        private readonly EbayAccountContext _accountContext;
        /// <summary>
        /// Both enrichment paths use this; an empty token makes them return without calling the
        /// API.
        /// </summary>
        private readonly EbayTokenService _tokenManager;
        /// <summary>
        /// One static client serves all instances, so each request sets its own bearer and
        /// marketplace headers instead of using default headers.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        private const string BaseUrl = "https://apiz.ebay.com/sell/finances/v1";
        /// <summary>
        /// Used twice: as the local-time cutoff on OrderDate for candidate rows, and as the UTC
        /// look-back window for the transaction fetch.
        /// </summary>
        private const int RefreshDays = 90;

        /// <summary>
        /// FinalValue, FinalValueShipping and Other feed EbayFee, AdFee and PromotedListing feed
        /// PromotedListingFee, and PaymentProcessing feeds PaymentProcessingFee (see AddFee).
        /// </summary>
        private enum FeeType { FinalValue, FinalValueShipping, PaymentProcessing, AdFee, PromotedListing, Other }
        private class FeeRecord
        {
            public string OrderId { get; set; }
            public FeeType FeeType { get; set; }
            public decimal Amount { get; set; }
        }
        /// <summary>
        /// Running sums for one order. A sum can go negative because CREDIT records are added as
        /// negative amounts, and NormalizeMoney clamps it afterwards.
        /// </summary>
        private class FeeTotals
        {
            public decimal EbayFee { get; set; }
            public decimal PaymentProcessingFee { get; set; }
            public decimal PromotedListingFee { get; set; }
            public bool HasData { get; set; }
        }

        public EbayFinancesService(string connectionString, EbayAccountContext accountContext)
        {
            _connectionString = connectionString;
            _accountContext = accountContext;
            _tokenManager = new EbayTokenService(connectionString, accountContext);
        }

        /// <summary>
        /// Enriches the given orders with eBay fee detail. Fetches the account's last 90
        /// days of transactions once and joins by OrderId, rather than one call per row.
        /// If <paramref name="repo"/> is supplied, each enriched row is persisted
        /// immediately so a mid-run failure doesn't lose already-fetched data.
        /// </summary>
        public async Task EnrichOrdersWithFeesAsync(List<SalesOrder> orders, SalesOrderRepository repo)
        {
            if (orders == null || orders.Count == 0) return;

            // Rows dated before this cutoff could not match anything, since the fetch below covers
            // the same number of days.
            DateTime cutoff = DateTime.Now.AddDays(-RefreshDays);
            var candidates = orders
                .Where(o => !string.IsNullOrWhiteSpace(o.EbayOrderNumber) && o.OrderDate >= cutoff)
                .ToList();
            if (candidates.Count == 0) return;

            string token = await _tokenManager.GetAccessTokenAsync();
            if (string.IsNullOrEmpty(token)) return;

            // Several rows can share one eBay order number. Grouping case-insensitively lets
            // transaction OrderIds match whatever their letter case.
            var rowsByOrder = candidates
                .GroupBy(o => o.EbayOrderNumber, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // A single paged fetch covers the whole window; transactions for orders outside this
            // batch are dropped by the loop below.
            List<FeeRecord> txns = await FetchTransactionsAsync(token, RefreshDays);
            // An empty result, including an HTTP failure on the first page, leaves every row's
            // fees untouched.
            if (txns.Count == 0) return;

            var totalsByOrder = new Dictionary<string, FeeTotals>(StringComparer.OrdinalIgnoreCase);
            foreach (var tx in txns)
            {
                if (tx == null || string.IsNullOrEmpty(tx.OrderId)) continue;
                if (!rowsByOrder.ContainsKey(tx.OrderId)) continue;
                if (!totalsByOrder.TryGetValue(tx.OrderId, out var totals))
                {
                    totals = new FeeTotals();
                    totalsByOrder[tx.OrderId] = totals;
                }
                AddFee(totals, tx);
                totals.HasData = true;
            }

            // Only orders that received at least one transaction are written; orders with none
            // keep their existing fee values.
            foreach (var pair in totalsByOrder)
            {
                if (!pair.Value.HasData) continue;
                if (!rowsByOrder.TryGetValue(pair.Key, out var orderRows) || orderRows.Count == 0) continue;
                // Fees are order-level, so the order-wide total goes onto the first
                // matching row only and the other rows of the same order get zero.
                for (int i = 0; i < orderRows.Count; i++)
                {
                    var row = orderRows[i];
                    // Example: an order with rows A and B and summed fees 3.456, 0.30 and 1.20
                    // gets 3.46, 0.30 and 1.20 on A and zeros on B.
                    if (i == 0)
                    {
                        row.EbayFee = NormalizeMoney(pair.Value.EbayFee);
                        row.PaymentProcessingFee = NormalizeMoney(pair.Value.PaymentProcessingFee);
                        row.PromotedListingFee = NormalizeMoney(pair.Value.PromotedListingFee);
                    }
                    else
                    {
                        row.EbayFee = 0;
                        row.PaymentProcessingFee = 0;
                        row.PromotedListingFee = 0;
                    }
                    if (repo != null)
                    {
                        try { await repo.UpdateFeesAsync(row.EbayOrderNumber, row.EbayItemId, row.EbayFee, row.PaymentProcessingFee, row.PromotedListingFee); }
                        catch { /* keep enriching the rest */ }
                    }
                }
            }
        }

        /// <summary>
        /// Pulls the per-fee breakdown for ONE order straight from Finances
        /// (filtered by orderId), writes it back to SalesOrder, and returns true if fee
        /// data was found.
        /// </summary>
        public async Task<bool> EnrichSingleOrderAsync(SalesOrder order, SalesOrderRepository repo = null)
        {
            // Unlike the batch path, no date cutoff applies here; the fetch filters by this order
            // id alone.
            if (order == null || string.IsNullOrEmpty(order.EbayOrderNumber)) return false;
            string token = await _tokenManager.GetAccessTokenAsync();
            if (string.IsNullOrEmpty(token)) return false;
            // Every returned record is credited to this order whatever its own orderId says,
            // because this id is passed on as the forced id.
            List<FeeRecord> txns = await FetchTransactionsByOrderIdAsync(token, order.EbayOrderNumber);
            if (txns.Count == 0) return false;

            var totals = new FeeTotals();
            foreach (var tx in txns)
            {
                AddFee(totals, tx);
                totals.HasData = true;
            }
            if (!totals.HasData) return false;

            // The fee values on the object are replaced only when at least one record came back;
            // otherwise the method has already returned false and left the order unchanged.
            order.EbayFee = NormalizeMoney(totals.EbayFee);
            order.PaymentProcessingFee = NormalizeMoney(totals.PaymentProcessingFee);
            order.PromotedListingFee = NormalizeMoney(totals.PromotedListingFee);
            if (repo != null)
            {
                try { await repo.UpdateFeesAsync(order.EbayOrderNumber, order.EbayItemId, order.EbayFee, order.PaymentProcessingFee, order.PromotedListingFee); }
                catch { }
            }
            // True means fees were found and set on the object, even if the repository save
            // failed.
            return true;
        }

        /// <summary>
        /// Routes a record's signed amount into one of three buckets; a null totals or record is
        /// ignored.
        /// </summary>
        private static void AddFee(FeeTotals totals, FeeRecord tx)
        {
            if (totals == null || tx == null) return;
            switch (tx.FeeType)
            {
                case FeeType.FinalValue:
                case FeeType.FinalValueShipping:
                    // Final Value Fee and Final Value Shipping Fee are kept in one number.
                    totals.EbayFee += tx.Amount;
                    break;
                case FeeType.AdFee:
                case FeeType.PromotedListing:
                    totals.PromotedListingFee += tx.Amount;
                    break;
                case FeeType.PaymentProcessing:
                    totals.PaymentProcessingFee += tx.Amount;
                    break;
                default:
                    // Fees of an unrecognised type are counted as eBay fees rather than dropped.
                    totals.EbayFee += tx.Amount;
                    break;
            }
        }

        /// <summary>
        /// Clamps a net credit to zero and rounds half away from zero: -0.40 becomes 0, 2.345
        /// becomes 2.35 and 2.344 becomes 2.34.
        /// </summary>
        private static decimal NormalizeMoney(decimal value)
        {
            if (value < 0) return 0;
            return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Pages through the account's transactions from daysBack days ago (UTC) up to now. A
        /// failed or empty page ends the loop, and the records gathered so far are returned.
        /// </summary>
        private async Task<List<FeeRecord>> FetchTransactionsAsync(string token, int daysBack)
        {
            var records = new List<FeeRecord>();

            // An ISO-8601 UTC timestamp with milliseconds, used as an open-ended lower bound in
            // the date filter.
            string minDate = DateTime.UtcNow.AddDays(-daysBack).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            string filter = Uri.EscapeDataString($"transactionDate:[{minDate}..]");

            string offset = null;
            do
            {
                // Each request asks for up to 1000 transactions; later pages add the offset taken
                // from the previous response's next link.
                string url = $"{BaseUrl}/transaction?filter={filter}&limit=1000";
                if (!string.IsNullOrEmpty(offset)) url += $"&offset={Uri.EscapeDataString(offset)}";

                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    req.Headers.Add("X-EBAY-C-MARKETPLACE-ID", "EBAY_US");

                    using (var resp = await _http.SendAsync(req))
                    {
                        if (!resp.IsSuccessStatusCode) break;
                        string json = await resp.Content.ReadAsStringAsync();
                        if (string.IsNullOrWhiteSpace(json)) break;

                        var root = JObject.Parse(json);
                        AppendFeeRecords(root, records, forcedOrderId: null);

                        // Cleared first, so a response without a next link, or one whose offset
                        // cannot be read, ends the do-while loop.
                        offset = null;
                        string next = root["next"]?.Value<string>();
                        if (!string.IsNullOrEmpty(next)) offset = ExtractQueryParam(next, "offset");
                    }
                }
            } while (!string.IsNullOrEmpty(offset));

            return records;
        }

        /// <summary>
        /// Uses the same paging as FetchTransactionsAsync, but filters to one order and forces that
        /// order id onto every record.
        /// </summary>
        private async Task<List<FeeRecord>> FetchTransactionsByOrderIdAsync(string token, string orderId)
        {
            var records = new List<FeeRecord>();
            // Doubled braces in the interpolated string give literal braces, so order id X becomes
            // orderId:{X} before escaping.
            string filter = Uri.EscapeDataString($"orderId:{{{orderId}}}");

            string offset = null;
            do
            {
                string url = $"{BaseUrl}/transaction?filter={filter}&limit=1000";
                if (!string.IsNullOrEmpty(offset)) url += $"&offset={Uri.EscapeDataString(offset)}";

                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    req.Headers.Add("X-EBAY-C-MARKETPLACE-ID", "EBAY_US");

                    using (var resp = await _http.SendAsync(req))
                    {
                        if (!resp.IsSuccessStatusCode) break;
                        string json = await resp.Content.ReadAsStringAsync();
                        if (string.IsNullOrWhiteSpace(json)) break;

                        var root = JObject.Parse(json);
                        AppendFeeRecords(root, records, orderId);

                        offset = null;
                        string next = root["next"]?.Value<string>();
                        if (!string.IsNullOrEmpty(next)) offset = ExtractQueryParam(next, "offset");
                    }
                }
            } while (!string.IsNullOrEmpty(offset));

            return records;
        }

        // Two ways eBay reports fees:
        //  (a) SALE transactions carry fees as an itemized marketplaceFees[] (or fees[])
        //      list INSIDE each orderLineItems[].
        //  (b) Transactions with a top-level feeType, or NON_SALE_CHARGE records whose
        //      transactionMemo describes an ad fee.
        private static void AppendFeeRecords(JObject root, List<FeeRecord> records, string forcedOrderId)
        {
            // A response without a transactions array adds nothing.
            if (root?["transactions"] is not JArray txns) return;

            foreach (var t in txns)
            {
                if (t is not JObject tx) continue;

                string txType = tx["transactionType"]?.Value<string>() ?? "";
                // With a forced id, records are attributed to it even if the transaction names no
                // order or a different one. Without one, transactions whose order id cannot be
                // found are skipped.
                string orderId = !string.IsNullOrEmpty(forcedOrderId) ? forcedOrderId : ResolveOrderId(tx);
                if (string.IsNullOrEmpty(orderId)) continue;

                // SALE line-item fees are added as charges (sign 1). The marketplaceFees array is
                // used when present, and fees only as the fallback.
                if (txType.Equals("SALE", StringComparison.OrdinalIgnoreCase))
                {
                    if (tx["orderLineItems"] is JArray items)
                    {
                        foreach (var li in items)
                        {
                            if (li is not JObject item) continue;
                            var marketplaceFees = item["marketplaceFees"] as JArray ?? item["fees"] as JArray;
                            if (marketplaceFees != null)
                            {
                                foreach (var fee in marketplaceFees)
                                {
                                    var record = ParseFeeRecord(orderId, fee as JObject, sign: 1);
                                    if (record != null) records.Add(record);
                                }
                            }
                        }
                    }
                }

                // This is checked for every transaction type, SALE included, so a SALE that also
                // has a top-level feeType contributes both its line-item fees and this amount.
                string feeType = tx["feeType"]?.Value<string>();
                if (!string.IsNullOrWhiteSpace(feeType))
                {
                    // ReadAmount returns the magnitude; a CREDIT booking entry reverses it.
                    decimal amount = ReadAmount(tx["amount"]);
                    if (amount != 0)
                    {
                        string bookingEntry = tx["bookingEntry"]?.Value<string>() ?? "";
                        // Anything other than CREDIT, including a missing bookingEntry, counts as
                        // a charge.
                        decimal sign = bookingEntry.Equals("CREDIT", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
                        records.Add(new FeeRecord
                        {
                            OrderId = orderId,
                            FeeType = MapFeeType(feeType),
                            Amount = amount * sign
                        });
                    }
                    // Skips the memo check below, so a NON_SALE_CHARGE that has a feeType is
                    // recorded only once.
                    continue;
                }

                if (txType.Equals("NON_SALE_CHARGE", StringComparison.OrdinalIgnoreCase))
                {
                    // Fee-only records without a feeType are identified by their memo text.
                    string memo = tx["transactionMemo"]?.Value<string>() ?? "";
                    if (LooksLikeAdFee(memo))
                    {
                        decimal amount = ReadAmount(tx["amount"]);
                        if (amount != 0)
                        {
                            string bookingEntry = tx["bookingEntry"]?.Value<string>() ?? "";
                            decimal sign = bookingEntry.Equals("CREDIT", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
                            records.Add(new FeeRecord
                            {
                                OrderId = orderId,
                                FeeType = FeeType.AdFee,
                                Amount = amount * sign
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the transaction's own orderId, then falls back to the first ORDER_ID entry in
        /// references with a non-blank id. Returns null when neither exists.
        /// </summary>
        private static string ResolveOrderId(JObject tx)
        {
            string orderId = tx?["orderId"]?.Value<string>();
            if (!string.IsNullOrWhiteSpace(orderId)) return orderId;

            if (tx?["references"] is JArray refs)
            {
                foreach (var r in refs)
                {
                    if (r is not JObject obj) continue;
                    string refType = obj["referenceType"]?.Value<string>() ?? "";
                    if (!refType.Equals("ORDER_ID", StringComparison.OrdinalIgnoreCase)) continue;
                    string refId = obj["referenceId"]?.Value<string>();
                    if (!string.IsNullOrWhiteSpace(refId)) return refId;
                }
            }
            return null;
        }

        /// <summary>
        /// A line-item fee without a feeType, or with a zero or unreadable amount, yields null and
        /// is dropped by the caller.
        /// </summary>
        private static FeeRecord ParseFeeRecord(string orderId, JObject feeObj, decimal sign)
        {
            if (feeObj == null) return null;
            string feeType = feeObj["feeType"]?.Value<string>() ?? "";
            if (string.IsNullOrEmpty(feeType)) return null;

            decimal amount = ReadAmount(feeObj["amount"]);
            if (amount == 0) return null;

            return new FeeRecord
            {
                OrderId = orderId,
                FeeType = MapFeeType(feeType),
                Amount = amount * sign
            };
        }

        /// <summary>
        /// Accepts either an amount object carrying a value string or a bare value, parses it with
        /// the invariant culture and returns the absolute value. Missing, blank or unparseable
        /// input gives 0; for example, an object with value "-4.25" gives 4.25.
        /// </summary>
        private static decimal ReadAmount(JToken amountToken)
        {
            if (amountToken == null) return 0;
            string raw = amountToken.Type == JTokenType.Object
                ? amountToken["value"]?.Value<string>()
                : amountToken.Value<string>();
            if (string.IsNullOrWhiteSpace(raw)) return 0;
            return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
                ? Math.Abs(d)
                : 0;
        }

        /// <summary>
        /// Trims and upper-cases the name before matching, so " final_value_fee " maps to
        /// FinalValue. Names not listed fall back to a substring test: one containing AD_FEE or
        /// PROMOT becomes PromotedListing, and anything else becomes Other.
        /// </summary>
        private static FeeType MapFeeType(string raw)
        {
            string normalized = (raw ?? "").Trim().ToUpperInvariant();
            switch (normalized)
            {
                case "FINAL_VALUE_FEE":
                case "FINAL_VALUE_FEE_FIXED_PER_ORDER":
                    return FeeType.FinalValue;
                case "FINAL_VALUE_SHIPPING_FEE":
                    return FeeType.FinalValueShipping;
                case "PAYMENT_PROCESSING_FEE":
                    return FeeType.PaymentProcessing;
                case "PREMIUM_AD_FEES":
                case "AD_FEE":
                case "PROMOTED_LISTING_FEE":
                    return FeeType.AdFee;
                default:
                    if (normalized.Contains("AD_FEE") || normalized.Contains("PROMOT"))
                        return FeeType.PromotedListing;
                    return FeeType.Other;
            }
        }

        // Matches memo wording that describes an ad or promoted-listing charge.
        private static bool LooksLikeAdFee(string memo)
        {
            if (string.IsNullOrWhiteSpace(memo)) return false;
            // Upper-casing makes the substring test ignore case, so "Promoted listing" and "ad
            // fee" both match.
            string m = memo.ToUpperInvariant();
            return m.Contains("AD FEE") || m.Contains("PROMOTED") || m.Contains("PROMOTION");
        }

        /// <summary>
        /// Reads one query parameter from an absolute URL, comparing the name case-insensitively
        /// and unescaping both name and value. A relative or malformed URL, or a missing parameter,
        /// yields null, which ends paging in the callers.
        /// </summary>
        private static string ExtractQueryParam(string url, string paramName)
        {
            try
            {
                var uri = new Uri(url);
                string query = uri.Query.TrimStart('?');
                foreach (var kv in query.Split('&'))
                {
                    // The split is limited to two parts so that a value containing '=' stays
                    // whole.
                    var parts = kv.Split(new[] { '=' }, 2);
                    if (parts.Length == 2 && string.Equals(
                        Uri.UnescapeDataString(parts[0]), paramName, StringComparison.OrdinalIgnoreCase))
                    {
                        return Uri.UnescapeDataString(parts[1]);
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
