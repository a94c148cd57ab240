/*
 * Talks to the eBay Sell Metadata and Sell Account REST APIs for the EBAY_US marketplace, keeping
 * shipping metadata in a SQL cache table and business policies in a SQL table.
 * GetShippingMetadataAsync reads the cached row first and calls eBay only when the row is missing,
 * stale, unreadable or a refresh is forced, then writes the fresh result back.
 * SyncAllPoliciesAsync pulls fulfillment, payment and return policies and upserts them under the
 * account context's user and account IDs. The create, update and delete methods map a policy type
 * to an endpoint, build a JSON body from details parsed out of the policy's RawJSON, and raise
 * EbayPolicyException carrying eBay's message on failure. Every call fetches a bearer token from
 * the token service and sends through one shared static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenriDex
{
    /// <summary>
    /// Fetches and SQL-caches eBay marketplace metadata and account-level policies.
    /// </summary>
    public class EbayPolicyService
    {
        /// <summary>
        /// Root of the metadata API; callers append a path that already includes the EBAY_US
        /// marketplace segment.
        /// </summary>
        private const string METADATA_BASE = "https://api.ebay.com/sell/metadata/v1";
        /// <summary>
        /// Age limit for the cached metadata row, compared with TotalDays using strictly greater: a
        /// row 7.5 days old is stale, one exactly 7.0 days old is still served.
        /// </summary>
        private const int CACHE_DAYS = 7;
        /// <summary>
        /// Root of the account API used for every policy read and write; the endpoint name, and for
        /// update and delete the policy ID, are appended to it.
        /// </summary>
        private const string BASE_URL = "https://api.ebay.com/sell/account/v1";

        /// <summary>
        /// Supplies the UserId and AccountId that scope every BusinessPolicies row, and is also
        /// handed to the token service.
        /// </summary>
        private readonly EbayAccountContext _ctx;
        private readonly EbayTokenService _tokenService;
        private readonly string _connectionString;

        /// <summary>
        /// When forceRefresh is true the cache is never read but is still overwritten afterwards.
        /// Errors from the eBay fetch propagate to the caller, while cache write errors are
        /// swallowed, so the fresh result is returned either way.
        /// </summary>
        public async Task<EbayShippingMetadata> GetShippingMetadataAsync(bool forceRefresh = false)
        {
            if (!forceRefresh)
            {
                // Null here covers several cases alike: no row, a stale row, or any failure
                // reading or deserializing it.
                var cached = await LoadMetadataFromCacheAsync();
                if (cached != null) return cached;
            }
            var fresh = await FetchMetadataFromEbayAsync();
            await SaveMetadataToCacheAsync(fresh);
            return fresh;
        }

        /// <summary>
        /// Reads the single row keyed 'shipping_metadata'. Connection, query and JSON errors are
        /// all caught and turned into null, so the caller treats them exactly like a cache miss and
        /// fetches from eBay.
        /// </summary>
        private async Task<EbayShippingMetadata> LoadMetadataFromCacheAsync()
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                var row = await conn.QueryFirstOrDefaultAsync<CacheRow>(
                    @"SELECT MetadataType, JsonData, LastUpdated FROM   EbayMetadataCache WHERE  MetadataType = 'shipping_metadata'");

                if (row == null) return null;
                // Both sides are UTC, matching the DateTime.UtcNow stamp that
                // SaveMetadataToCacheAsync writes, so local time zone offsets do not skew the age.
                var age = DateTime.UtcNow - row.LastUpdated;
                if (age.TotalDays > CACHE_DAYS) return null;

                return JsonConvert.DeserializeObject<EbayShippingMetadata>(row.JsonData);
            }
            catch { return null; }
        }

        /// <summary>
        /// MERGE keyed on MetadataType, so repeated saves update the same row instead of adding new
        /// ones. Any exception is discarded; the cache is best-effort and the caller's result does
        /// not depend on it.
        /// </summary>
        private async Task SaveMetadataToCacheAsync(EbayShippingMetadata metadata)
        {
            try
            {
                var json = JsonConvert.SerializeObject(metadata);
                using var conn = new SqlConnection(_connectionString);
                await conn.ExecuteAsync(
                    @"
                    MERGE EbayMetadataCache AS target
                    USING (VALUES (@MetadataType, @JsonData, @LastUpdated))
                          AS source (MetadataType, JsonData, LastUpdated)
                    ON target.MetadataType = source.MetadataType
                    WHEN MATCHED    THEN UPDATE SET JsonData    = source.JsonData,
                                                    LastUpdated = source.LastUpdated
                    WHEN NOT MATCHED THEN INSERT (MetadataType, JsonData, LastUpdated)
                                          VALUES (source.MetadataType, source.JsonData, source.LastUpdated);",
                    new { MetadataType = "shipping_metadata", JsonData = json, LastUpdated = DateTime.UtcNow });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Makes two sequential GETs with one token, then sorts shipping services into domestic and
        /// international lists and collects handling times.
        /// </summary>
        private async Task<EbayShippingMetadata> FetchMetadataFromEbayAsync()
        {
            var token = await _tokenService.GetAccessTokenAsync();

            var servicesArray = await FetchMetadataArrayAsync(token, $"{METADATA_BASE}/shipping/marketplace/EBAY_US/get_shipping_services", "shippingServices");
            var handlingArray = await FetchMetadataArrayAsync(token, $"{METADATA_BASE}/shipping/marketplace/EBAY_US/get_handling_times", "handlingTimes");

            var result = new EbayShippingMetadata();

            foreach (var item in servicesArray)
            {
                // Services missing validForSellingFlow, or with it false, are dropped. A missing
                // internationalService flag counts as domestic, and missing text fields become
                // empty strings.
                var validForSelling = item["validForSellingFlow"]?.Value<bool>() ?? false;
                if (!validForSelling) continue;
                var isIntl = item["internationalService"]?.Value<bool>() ?? false;
                var svc = new ShippingServiceOption
                {
                    ServiceCode = item["shippingService"]?.Value<string>() ?? "",
                    DisplayName = item["description"]?.Value<string>() ?? "",
                    Carrier = item["shippingCarrier"]?.Value<string>() ?? "",
                    Category = item["shippingCategory"]?.Value<string>() ?? "",
                };
                if (isIntl) result.InternationalServices.Add(svc);
                else result.DomesticServices.Add(svc);
            }

            foreach (var item in handlingArray)
            {
                // Every handling time entry is kept; a missing maxHandlingTime defaults to 1.
                result.HandlingTimes.Add(new HandlingTimeOption
                {
                    MaxHandlingTime = item["maxHandlingTime"]?.Value<int>() ?? 1,
                    DisplayName = item["description"]?.Value<string>() ?? ""
                });
            }

            // This timestamp is serialized with the object, separately from the LastUpdated column
            // that controls cache age.
            result.LastUpdated = DateTime.UtcNow;
            return result;
        }

        /// <summary>
        /// Shared GET helper for the metadata endpoints. A non-success status throws with the
        /// numeric code and body. A missing or non-array key yields an empty JArray instead of
        /// null, so the callers' foreach loops need no null check.
        /// </summary>
        private async Task<JArray> FetchMetadataArrayAsync(string token, string url, string arrayKey)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Authorization", $"Bearer {token}");
            request.Headers.Add("Accept", "application/json");
            request.Headers.Add("X-EBAY-C-MARKETPLACE-ID", "EBAY_US");

            var response = await _http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new Exception($"eBay Metadata API error {(int)response.StatusCode}: {body}");

            var obj = JObject.Parse(body);
            return obj[arrayKey] as JArray ?? new JArray();
        }
        /// <summary>
        /// One client shared by all instances. Headers are set per request rather than as client
        /// defaults, because each request carries its own token.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();

        /// <summary>
        /// A null ctx throws immediately. The connection string is passed on to the token service
        /// and kept for SQL without being checked here.
        /// </summary>
        public EbayPolicyService(string connectionString, EbayAccountContext ctx)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _tokenService = new EbayTokenService(connectionString, ctx);
            _connectionString = connectionString;
        }

        /// <summary>
        /// All three fetches finish before any save, so an HTTP error on any type throws before the
        /// database is touched. A SQL error mid-save leaves earlier types written. Example: 2
        /// shipping, 1 payment and 3 return policies give "Synced 6 policies — 2 shipping, 1
        /// payment, 3 return."
        /// </summary>
        public async Task<string> SyncAllPoliciesAsync()
        {
            var token = await _tokenService.GetAccessTokenAsync();
            var shipping = await FetchPoliciesAsync(token, "fulfillment_policy", "fulfillmentPolicies", "shipping");
            var payment = await FetchPoliciesAsync(token, "payment_policy", "paymentPolicies", "payment");
            var returns = await FetchPoliciesAsync(token, "return_policy", "returnPolicies", "return");

            var total = shipping.Count + payment.Count + returns.Count;
            await SavePoliciesToSqlAsync(shipping);
            await SavePoliciesToSqlAsync(payment);
            await SavePoliciesToSqlAsync(returns);
            return $"Synced {total} policies — {shipping.Count} shipping, {payment.Count} payment, {returns.Count} return.";
        }

        /// <summary>
        /// Unlike the metadata helper, the error text formats StatusCode by its enum name, not its
        /// number. A missing array key returns an empty list.
        /// </summary>
        private async Task<List<PolicyRecord>> FetchPoliciesAsync(string token, string endpoint, string jsonArrayKey, string policyType)
        {
            var url = $"{BASE_URL}/{endpoint}?marketplace_id=EBAY_US";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Authorization", $"Bearer {token}");
            request.Headers.Add("Accept", "application/json");
            request.Headers.Add("X-EBAY-C-MARKETPLACE-ID", "EBAY_US");
            var response = await _http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new Exception($"eBay {endpoint} API error {response.StatusCode}: {body}");
            var json = JObject.Parse(body);
            var array = json[jsonArrayKey] as JArray;
            var list = new List<PolicyRecord>();
            if (array == null) return list;
            foreach (var item in array)
            {
                // Each item carries the ID property named for its type, so the chain tries all
                // three names and falls back to 0 when none exists. RawJson keeps the whole item
                // in compact form.
                list.Add(new PolicyRecord
                {
                    PolicyId = item["fulfillmentPolicyId"]?.Value<long>()
                               ?? item["paymentPolicyId"]?.Value<long>()
                               ?? item["returnPolicyId"]?.Value<long>() ?? 0,
                    PolicyType = policyType,
                    Name = item["name"]?.Value<string>() ?? "",
                    Description = item["description"]?.Value<string>() ?? "",
                    RawJson = item.ToString(Formatting.None)
                });
            }
            return list;
        }

        /// <summary>
        /// An empty list returns before any connection opens. Each policy gets a COUNT check and
        /// then an UPDATE or INSERT on one open connection with no transaction. Rows for policies
        /// no longer returned by eBay are left in place.
        /// </summary>
        private async Task SavePoliciesToSqlAsync(List<PolicyRecord> policies)
        {
            if (policies.Count == 0) return;
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            foreach (var p in policies)
            {
                using (var checkCmd = new SqlCommand(
                    "SELECT COUNT(*) FROM BusinessPolicies WHERE PolicyID = @id AND UserID = @userId AND AccountID = @accountId", conn))
                {
                    checkCmd.Parameters.AddWithValue("@id", p.PolicyId);
                    checkCmd.Parameters.AddWithValue("@userId", _ctx.UserId);
                    checkCmd.Parameters.AddWithValue("@accountId", _ctx.AccountId);
                    // COUNT(*) comes back as a boxed int, which this cast unboxes.
                    int existing = (int)await checkCmd.ExecuteScalarAsync();
                    var sql = existing > 0
                        ? "UPDATE BusinessPolicies SET Name=@name, Description=@desc, RawJSON=@json, PolicyType=@type "
                          + "WHERE PolicyID=@id AND UserID=@userId AND AccountID=@accountId"
                        : "INSERT INTO BusinessPolicies (PolicyID, UserID, AccountID, PolicyType, Name, Description, RawJSON) "
                          + "VALUES (@id, @userId, @accountId, @type, @name, @desc, @json)";
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", p.PolicyId);
                        cmd.Parameters.AddWithValue("@userId", _ctx.UserId);
                        cmd.Parameters.AddWithValue("@accountId", _ctx.AccountId);
                        cmd.Parameters.AddWithValue("@name", p.Name);
                        cmd.Parameters.AddWithValue("@desc", p.Description ?? "");
                        cmd.Parameters.AddWithValue("@json", p.RawJson ?? "");
                        cmd.Parameters.AddWithValue("@type", p.PolicyType);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
        }
        /// <summary>
        /// The type is resolved to an endpoint and ID field before the body is built, so an unknown
        /// type throws ArgumentException before any network call. On success, the same instance is
        /// mutated: Id comes from the type's ID field (0 if absent), and RawJSON is replaced by
        /// eBay's response.
        /// </summary>
        public async Task<Calrator.Models.Policy> CreatePolicyAsync(Calrator.Models.Policy policy)
        {
            var token = await _tokenService.GetAccessTokenAsync();
            var endpoint = EndpointFor(policy.Type);
            var idField  = IdFieldFor(policy.Type);
            var body = BuildRequestBody(policy);

            // Use StringContent with UTF-8 charset so punctuation (—, ’) survives the wire.
            var content = new StringContent(body, System.Text.Encoding.UTF8);
            // This StringContent overload labels the body text/plain, so the header is replaced
            // with application/json while keeping the utf-8 charset.
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
            {
                CharSet = "utf-8"
            };

            var request = new HttpRequestMessage(HttpMethod.Post, $"{BASE_URL}/{endpoint}");
            request.Headers.Add("Authorization", $"Bearer {token}");
            request.Headers.Add("Accept", "application/json");
            request.Headers.Add("X-EBAY-C-MARKETPLACE-ID", "EBAY_US");
            request.Content = content;

            var response = await _http.SendAsync(request);
            var respBody = await response.Content.ReadAsStringAsync();

            // The thrown exception carries the parsed eBay message and the numeric HTTP status.
            if (!response.IsSuccessStatusCode)
                throw new EbayPolicyException(ParseEbayError(respBody), (int)response.StatusCode);

            var result = JObject.Parse(respBody);
            policy.Id = result[idField]?.Value<long>() ?? 0;
            policy.RawJSON = respBody;
            return policy;
        }

        /// <summary>
        /// An Id of 0 is rejected before any token is fetched. Sends a PUT to endpoint/Id with a
        /// body rebuilt from the current RawJSON. Id is left unchanged, and RawJSON becomes the
        /// response body.
        /// </summary>
        public async Task<Calrator.Models.Policy> UpdatePolicyAsync(Calrator.Models.Policy policy)
        {
            if (policy.Id == 0)
                throw new InvalidOperationException("Cannot update a policy with no ID. Use CreatePolicyAsync.");

            var token = await _tokenService.GetAccessTokenAsync();
            var endpoint = EndpointFor(policy.Type);
            var idField  = IdFieldFor(policy.Type);
            var body = BuildRequestBody(policy);

            // Use StringContent with UTF-8 charset so punctuation (—, ’) survives the wire.
            var content = new StringContent(body, System.Text.Encoding.UTF8);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
            {
                CharSet = "utf-8"
            };

            var request = new HttpRequestMessage(HttpMethod.Put, $"{BASE_URL}/{endpoint}/{policy.Id}");
            request.Headers.Add("Authorization", $"Bearer {token}");
            request.Headers.Add("Accept", "application/json");
            request.Headers.Add("X-EBAY-C-MARKETPLACE-ID", "EBAY_US");
            request.Content = content;

            var response = await _http.SendAsync(request);
            var respBody = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
                throw new EbayPolicyException(ParseEbayError(respBody), (int)response.StatusCode);

            // Later updates of this instance will build their body by parsing this response text.
            policy.RawJSON = respBody;
            return policy;
        }

        /// <summary>
        /// policyType only chooses the endpoint segment. The response body is read only when the
        /// status is not successful, to build the exception message.
        /// </summary>
        public async Task DeletePolicyAsync(long policyId, string policyType)
        {
            if (policyId == 0)
                throw new InvalidOperationException("Cannot delete a policy with no ID.");

            var token = await _tokenService.GetAccessTokenAsync();
            var endpoint = EndpointFor(policyType);

            var request = new HttpRequestMessage(HttpMethod.Delete, $"{BASE_URL}/{endpoint}/{policyId}");
            request.Headers.Add("Authorization", $"Bearer {token}");
            request.Headers.Add("Accept", "application/json");
            request.Headers.Add("X-EBAY-C-MARKETPLACE-ID", "EBAY_US");

            var response = await _http.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var respBody = await response.Content.ReadAsStringAsync();
                throw new EbayPolicyException(ParseEbayError(respBody), (int)response.StatusCode);
            }
        }

        // ---------------------------------------------------------------
        // Write API — internal body builders
        // ---------------------------------------------------------------

        private string BuildRequestBody(Calrator.Models.Policy policy)
        {
            // Lowercasing lets "Shipping" and "SHIPPING" match. Create and update call EndpointFor
            // first, which throws for the same unknown types, so this branch is reached only by
            // other callers.
            return policy.Type.ToLower() switch
            {
                "shipping" => BuildShippingBody(policy),
                "payment" => BuildPaymentBody(policy),
                "return" => BuildReturnBody(policy),
                _ => throw new InvalidOperationException($"Unknown policy type: {policy.Type}")
            };
        }

        /// <summary>
        /// Every shipping field except name and description is parsed out of the policy's RawJSON.
        /// The result is compact JSON with handling time in days and the global shipping flag fixed
        /// to false.
        /// </summary>
        private string BuildShippingBody(Calrator.Models.Policy policy)
        {
            var d = ShippingDetails.FromRawJSON(policy.RawJSON);

            var body = new JObject
            {
                ["name"] = policy.Name,
                ["description"] = policy.Description ?? "",
                ["marketplaceId"] = "EBAY_US",
                ["handlingTime"] = new JObject { ["value"] = d.HandlingTimeDays, ["unit"] = "DAY" },
                ["globalShipping"] = false, // default off
            };

            // Package weight and size
            if (d.WeightLbs > 0 || d.WeightOz > 0 || d.DimLength > 0)
            {
                // The package block is added when pounds, ounces or length is positive; width or
                // height alone do not trigger it. Ounces convert by dividing by 16 in decimal: 2
                // lbs 8 oz gives 2 + 8/16 = 2.5, sent as "2.5000".
                var totalWeightLbs = d.WeightLbs + (d.WeightOz / 16m);
                body["packageWeightAndSize"] = new JObject
                {
                    ["packageType"] = d.PackageType,
                    ["weight"] = new JObject { ["value"] = totalWeightLbs.ToString("F4", CultureInfo.InvariantCulture), ["unit"] = "POUND" },
                    ["dimensions"] = new JObject
                    {
                        ["length"] = d.DimLength, ["width"] = d.DimWidth,
                        ["height"] = d.DimHeight, ["unit"] = "INCH"
                    }
                };
            }

            // Collects zero, one or two shipping options, one per type. It is assigned even when
            // empty.
            var optionsArray = new JArray();

            // ---- Domestic ----
            var domesticServices = new JArray();
            // Services with an empty code are skipped. Costs use two decimals in the invariant
            // culture, so 5 becomes "5.00" with a dot on any machine locale.
            foreach (var svc in d.DomesticServices)
            {
                if (string.IsNullOrEmpty(svc.ServiceCode)) continue;
                domesticServices.Add(new JObject
                {
                    ["shippingServiceCode"] = svc.ServiceCode,
                    ["sortOrder"] = svc.SortOrder,
                    ["freeShipping"] = svc.FreeShipping,
                    ["shippingCost"] = new JObject { ["value"] = (svc.ShippingCost).ToString("F2", CultureInfo.InvariantCulture), ["currency"] = "USD" },
                    ["additionalShippingCost"] = new JObject { ["value"] = (svc.AdditionalCost).ToString("F2", CultureInfo.InvariantCulture), ["currency"] = "USD" }
                });
            }
            // The domestic option is emitted only if at least one service survived the filter; the
            // handling charge is added only when positive.
            if (domesticServices.Count > 0)
            {
                var domesticOption = new JObject
                {
                    ["optionType"] = "DOMESTIC",
                    ["costType"] = d.DomesticCostType,
                    ["shippingServices"] = domesticServices
                };
                if (d.DomesticHandlingCharge > 0)
                    domesticOption["handlingCost"] = new JObject { ["value"] = d.DomesticHandlingCharge.ToString("F2", CultureInfo.InvariantCulture), ["currency"] = "USD" };
                optionsArray.Add(domesticOption);
            }

            // ---- International (only when enabled) ----
            if (d.IntlEnabled)
            {
                var intlServices = new JArray();
                // Each international service gets its own Worldwide shipToLocations regardless of
                // the option-level region lists.
                foreach (var svc in d.InternationalServices)
                {
                    if (string.IsNullOrEmpty(svc.ServiceCode)) continue;
                    intlServices.Add(new JObject
                    {
                        ["shippingServiceCode"] = svc.ServiceCode,
                        ["sortOrder"] = svc.SortOrder,
                        ["shippingCost"] = new JObject { ["value"] = (svc.ShippingCost).ToString("F2", CultureInfo.InvariantCulture), ["currency"] = "USD" },
                        ["additionalShippingCost"] = new JObject { ["value"] = (svc.AdditionalCost).ToString("F2", CultureInfo.InvariantCulture), ["currency"] = "USD" },
                        ["shipToLocations"] = new JObject
                        {
                            ["regionIncluded"] = new JArray { new JObject { ["regionName"] = "Worldwide" } }
                        }
                    });
                }
                // The international option is emitted only when enabled and at least one service
                // has a code; disabled international settings are ignored entirely.
                if (intlServices.Count > 0)
                {
                    var intlOption = new JObject
                    {
                        ["optionType"] = "INTERNATIONAL",
                        ["costType"] = d.InternationalCostType,
                        ["shippingServices"] = intlServices
                    };
                    if (d.InternationalHandlingCharge > 0)
                        intlOption["handlingCost"] = new JObject { ["value"] = d.InternationalHandlingCharge.ToString("F2", CultureInfo.InvariantCulture), ["currency"] = "USD" };
                    // The option-level region object is added when either list is non-empty. The
                    // other list, even if null, is still sent as an empty array via RegionArray.
                    if ((d.IncludeRegions?.Count > 0) || (d.ExcludeRegions?.Count > 0))
                        intlOption["shipToLocations"] = new JObject
                        {
                            ["regionIncluded"] = RegionArray(d.IncludeRegions),
                            ["regionExcluded"] = RegionArray(d.ExcludeRegions)
                        };
                    optionsArray.Add(intlOption);
                }
            }

            body["shippingOptions"] = optionsArray;
            return body.ToString(Formatting.None);
        }

        /// <summary>
        /// Wraps each region name as {"regionName": name}; a null sequence yields an empty array.
        /// </summary>
        private static JArray RegionArray(IEnumerable<string> regions)
        {
            var arr = new JArray();
            if (regions == null) return arr;
            foreach (var r in regions)
                arr.Add(new JObject { ["regionName"] = r });
            return arr;
        }

        /// <summary>
        /// Only immediatePay is read from the parsed details. The payment method list is fixed to a
        /// single PAYPAL_MANAGED entry.
        /// </summary>
        private string BuildPaymentBody(Calrator.Models.Policy policy)
        {
            var d = PaymentDetails.FromRawJSON(policy.RawJSON);

            var body = new JObject
            {
                ["name"] = policy.Name,
                ["description"] = policy.Description ?? "",
                ["marketplaceId"] = "EBAY_US",
                ["immediatePay"] = d.ImmediatePay,
                ["paymentMethods"] = new JArray
                {
                    new JObject { ["paymentMethodType"] = "PAYPAL_MANAGED" }
                }
            };

            return body.ToString(Formatting.None);
        }

        /// <summary>
        /// When returns are not accepted, only the four base fields are sent. When they are,
        /// period, refund method and cost payer are added.
        /// </summary>
        private string BuildReturnBody(Calrator.Models.Policy policy)
        {
            var d = ReturnDetails.FromRawJSON(policy.RawJSON);

            var body = new JObject
            {
                ["name"] = policy.Name,
                ["description"] = policy.Description ?? "",
                ["marketplaceId"] = "EBAY_US",
                ["returnsAccepted"] = d.ReturnsAccepted
            };

            if (d.ReturnsAccepted)
            {
                // A 30-day window is sent as {"value":30,"unit":"DAY"}.
                body["returnPeriod"] = new JObject { ["value"] = d.ReturnWindowDays, ["unit"] = "DAY" };
                body["refundMethod"] = d.RefundMethod;
                body["returnShippingCostPayer"] = d.ReturnShippingCostPayer;
            }

            return body.ToString(Formatting.None);
        }
        /// <summary>
        /// Maps a case-insensitive type to the account API path segment shared by create, update
        /// and delete.
        /// </summary>
        private static string EndpointFor(string policyType) => policyType.ToLower() switch
        {
            "shipping" => "fulfillment_policy",
            "payment" => "payment_policy",
            "return" => "return_policy",
            _ => throw new ArgumentException($"Unknown policy type: {policyType}")
        };

        /// <summary>
        /// Names the property holding the new ID in a create response. These are the same three
        /// names FetchPoliciesAsync probes when reading policies.
        /// </summary>
        private static string IdFieldFor(string policyType) => policyType.ToLower() switch
        {
            "shipping" => "fulfillmentPolicyId",
            "payment" => "paymentPolicyId",
            "return" => "returnPolicyId",
            _ => throw new ArgumentException($"Unknown policy type: {policyType}")
        };

        /// <summary>
        /// Parses an eBay error response and returns the best human-readable message.
        /// Falls back to the raw body if the shape is unexpected.
        /// </summary>
        private static string ParseEbayError(string responseBody)
        {
            // Uses only the first error entry, preferring longMessage over message. Example:
            // {"errors":[{"message":"Bad"}]} returns "Bad". Bodies that are not JSON, or have no
            // errors array, come back as-is.
            try
            {
                var obj = JObject.Parse(responseBody);
                var errors = obj["errors"] as JArray;
                if (errors != null && errors.Count > 0)
                {
                    var first = errors[0];
                    var longMsg = first["longMessage"]?.Value<string>();
                    var msg = first["message"]?.Value<string>();
                    return longMsg ?? msg ?? responseBody;
                }
            }
            catch { /* body wasn't JSON — return as-is */ }

            return responseBody;
        }

        /// <summary>
        /// Dapper fills these properties by matching the selected column names.
        /// </summary>
        private class CacheRow
        {
            public string MetadataType { get; set; }
            public string JsonData { get; set; }
            public DateTime LastUpdated { get; set; }
        }

        /// <summary>
        /// Carries one fetched policy from FetchPoliciesAsync to SavePoliciesToSqlAsync. PolicyType
        /// holds the lowercase labels "shipping", "payment" or "return".
        /// </summary>
        private class PolicyRecord
        {
            public long PolicyId { get; set; }
            public string PolicyType { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string RawJson { get; set; }
        }
    }
}
