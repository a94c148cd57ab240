/*
 * Fetches a seller's shipping, payment and return business policies from eBay's Account API for
 * one marketplace and maps each entry to a Policy. Each public fetch builds a marketplace-scoped
 * URL and passes it to SendAsync. SendAsync gets a bearer token from the token service and throws
 * EbayAccountApiException on any non-success status. The fetch then reads the named JSON array
 * into Policy objects. GetAllPoliciesAsync runs the three fetches concurrently and joins their
 * results in shipping, payment, return order. When a policy has no description, the shipping and
 * return descriptions are assembled from other fields of the policy.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Calrator.Models;
using ZenriDex;

namespace Calrator.Data
{
    /// <summary>
    /// Calls eBay's Account API to list seller-managed business policies
    /// (fulfillment / payment / return) for a given marketplace and maps them
    /// into <see cref="Calrator.Models.Policy"/> for the UI.
    ///
    /// Reuses <see cref="EbayTokenService"/> for OAuth.
    /// </summary>
    public class EbayAccountService
    {
        private const string BaseUrl = "https://api.ebay.com/sell/account/v1";
        private readonly string _marketplaceId;
        private readonly EbayTokenService _tokenService;
        private readonly EbayAccountContext _ctx;
        /// <summary>
        /// One client per service instance with a 60 second timeout, shared by every request,
        /// including the three concurrent ones started by GetAllPoliciesAsync.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public EbayAccountService(string connectionString, EbayAccountContext ctx, string marketplaceId = "EBAY_US")
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            // Built from the same connection string and context; SendAsync asks it for a token
            // before every request.
            _tokenService = new EbayTokenService(connectionString, ctx);
            // Inserted as is into the query string of every fetch URL; defaults to EBAY_US.
            _marketplaceId = marketplaceId;
        }

        // ---------------- Public fetches ----------------

        public async Task<List<Policy>> GetFulfillmentPoliciesAsync()
        {
            var json = await SendAsync($"{BaseUrl}/fulfillment_policy?marketplace_id={_marketplaceId}");
            var result = new List<Policy>();

            var jsonObj = JObject.Parse(json);
            var items = jsonObj["fulfillmentPolicies"] as JArray;
            // A missing key or a non-array value gives an empty list rather than an error, while a
            // body that is not a JSON object makes JObject.Parse throw.
            if (items == null) return result;

            foreach (var item in items)
            {
                // Id becomes 0 when the id is missing or not numeric, and Name becomes an empty
                // string when absent.
                result.Add(new Policy
                {
                    Id = ParsePolicyId(item["fulfillmentPolicyId"]?.Value<string>()),
                    Name = item["name"]?.Value<string>() ?? "",
                    Type = "Shipping",
                    Description = BuildFulfillmentDescription(item),
                });
            }
            return result;
        }

        public async Task<List<Policy>> GetPaymentPoliciesAsync()
        {
            var json = await SendAsync($"{BaseUrl}/payment_policy?marketplace_id={_marketplaceId}");
            var result = new List<Policy>();

            var jsonObj = JObject.Parse(json);
            var items = jsonObj["paymentPolicies"] as JArray;
            if (items == null) return result;

            foreach (var item in items)
            {
                // Unlike shipping and return policies, payment policies take the API description
                // directly and fall back only to an empty string.
                result.Add(new Policy
                {
                    Id = ParsePolicyId(item["paymentPolicyId"]?.Value<string>()),
                    Name = item["name"]?.Value<string>() ?? "",
                    Type = "Payment",
                    Description = item["description"]?.Value<string>() ?? "",
                });
            }
            return result;
        }

        public async Task<List<Policy>> GetReturnPoliciesAsync()
        {
            var json = await SendAsync($"{BaseUrl}/return_policy?marketplace_id={_marketplaceId}");
            var result = new List<Policy>();

            var jsonObj = JObject.Parse(json);
            var items = jsonObj["returnPolicies"] as JArray;
            if (items == null) return result;

            foreach (var item in items)
            {
                result.Add(new Policy
                {
                    Id = ParsePolicyId(item["returnPolicyId"]?.Value<string>()),
                    Name = item["name"]?.Value<string>() ?? "",
                    Type = "Return",
                    Description = BuildReturnDescription(item),
                });
            }
            return result;
        }

        /// <summary>Fetch all three types in parallel.</summary>
        public async Task<List<Policy>> GetAllPoliciesAsync()
        {
            // Creating the tuple calls all three methods, so every request is started before any
            // is awaited and they run concurrently.
            var tasks = (
                GetFulfillmentPoliciesAsync(),
                GetPaymentPoliciesAsync(),
                GetReturnPoliciesAsync()
            );
            // If any fetch fails, awaiting rethrows its exception and no combined list is
            // returned.
            var (sh, py, rt) = await tasks.WhenAll();
            var all = new List<Policy>(sh.Count + py.Count + rt.Count);
            all.AddRange(sh);
            all.AddRange(py);
            all.AddRange(rt);
            return all;
        }

        // ---------------- HTTP helpers ----------------

        private async Task<string> SendAsync(string url)
        {
            // A token is requested for each call, so every concurrent fetch asks the token service
            // separately.
            var token = await _tokenService.GetAccessTokenAsync();

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var response = await _http.SendAsync(request);
                // The body is read before the status check so that an error body can feed the
                // exception message.
                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    var msg = body;
                    // A body that is not JSON makes parsing throw, and the empty catch keeps the
                    // raw body as the message.
                    try
                    {
                        var err = JObject.Parse(body);
                        // Takes errors[0].message first, then a top-level message, then the raw
                        // body; e.g. {"errors":[{"message":"Invalid access token"}]} yields
                        // "Invalid access token".
                        msg = err["errors"]?[0]?["message"]?.Value<string>()
                              ?? err["message"]?.Value<string>()
                              ?? body;
                    }
                    catch { }
                    throw new EbayAccountApiException(
                        $"eBay Account API GET {url} failed ({(int)response.StatusCode}): {msg}",
                        (int)response.StatusCode);
                }

                return body;
            }
        }

        // ---------------- Parsers ----------------

        private static string BuildFulfillmentDescription(JToken item)
        {
            var desc = item["description"]?.Value<string>();
            // A non-blank description from the API is used as is and skips the built summary.
            if (!string.IsNullOrWhiteSpace(desc)) return desc;

            var handling = item["handlingTime"];
            // Value 1 with unit DAY gives 1 followed by day; without handlingTime this part is
            // dropped.
            string handlingStr = handling == null ? null
                : $"{handling["value"]}  {handling["unit"]?.Value<string>()?.ToLower()}";

            var shippingOptions = item["shippingOptions"] as JArray;
            string serviceStr = null;
            // Only the first shipping option and its first service are read; a missing array
            // leaves serviceStr null.
            if (shippingOptions?.Count > 0)
            {
                var first = shippingOptions[0];
                var costType = first["costType"]?.Value<string>();
                var services = first["shippingServices"] as JArray;
                var serviceCode = services?.FirstOrDefault()?["shippingServiceCode"]?.Value<string>();
                serviceStr = string.Join(", ",
                    new[] { costType, serviceCode }.Where(s => !string.IsNullOrEmpty(s)));
            }

            // E.g. "1 day" and "FLAT_RATE, USPSPriority" join as "1 day — FLAT_RATE,
            // USPSPriority"; with neither part present the result is an empty string.
            return string.Join(" — ",
                new[] { handlingStr, serviceStr }.Where(s => !string.IsNullOrEmpty(s)));
        }

        private static string BuildReturnDescription(JToken item)
        {
            var desc = item["description"]?.Value<string>();
            if (!string.IsNullOrWhiteSpace(desc)) return desc;

            // A missing returnsAccepted field is treated the same as false.
            var accepted = item["returnsAccepted"]?.Value<bool>() == true;
            if (!accepted) return "No returns accepted";

            var period = item["returnPeriod"];
            var periodStr = period == null ? null
                : $"{period["value"]} {period["unit"]?.Value<string>()?.ToLower()}";

            var cost = item["returnShippingCostPayer"]?.Value<string>();
            // E.g. BUYER becomes "buyer pays return shipping".
            var costStr = cost == null ? null : $"{cost.ToLower()} pays return shipping";

            // E.g. period 30 DAY and payer SELLER give "Returns within 30 day, seller pays return
            // shipping"; if returns are accepted but both fields are missing, the result is empty.
            return string.Join(", ",
                new[] { periodStr != null ? $"Returns within {periodStr}" : null, costStr }
                    .Where(s => !string.IsNullOrEmpty(s)));
        }

        private static long ParsePolicyId(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return 0;
            // Ids that are non-numeric or too large for long also become 0, so several policies
            // can end up with Id 0.
            return long.TryParse(raw, out var id) ? id : 0;
        }

        public class EbayAccountApiException : Exception
        {
            /// <summary>
            /// Numeric HTTP status of the failed response, so callers can tell cases apart, for
            /// example 401 from 404.
            /// </summary>
            public int StatusCode { get; }
            public EbayAccountApiException(string message, int statusCode) : base(message)
            {
                StatusCode = statusCode;
            }
        }
    }

    internal static class TaskTupleExtensions
    {
        // Tiny helper so we can await three fetches in parallel.
        public static async Task<(T1, T2, T3)> WhenAll<T1, T2, T3>(
            this (Task<T1>, Task<T2>, Task<T3>) tasks)
        {
            await Task.WhenAll(tasks.Item1, tasks.Item2, tasks.Item3);
            // Result does not block here because all three tasks have already completed, and any
            // failure was already rethrown by the await above.
            return (tasks.Item1.Result, tasks.Item2.Result, tasks.Item3.Result);
        }
    }
}
