/*
 * Keeps a SQL Server cache of eBay category item conditions and item specifics, and reads that
 * cache back for callers. SyncAllAsync gets every category's condition policies in one Sell
 * Metadata call and replaces the whole CategoryConditions table inside a transaction.
 * SyncSpecificsForCategoryAsync gets one category's aspects from the Taxonomy API and replaces
 * only that category's rows in CategoryItemSpecifics and CategorySpecificValues. Both sync paths
 * call EnsureSchema first so the three tables exist, then take a bearer token from the token
 * service. The read methods open their own connection per call and map rows to CategoryCondition
 * and CategorySpecific objects, and GetConditionsWithFallbackAsync walks the EbayCategories tree
 * when a category has no conditions of its own.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenriDex
{
    /// <summary>
    /// Each method opens and disposes its own SqlConnection, so an instance holds no open
    /// connection between calls; it keeps only the connection string and the token service.
    /// </summary>
    public class CategoryFeaturesService
    {
        /// <summary>
        /// Used for every SqlConnection this class opens, and also passed to the token service.
        /// </summary>
        private readonly string           _connectionString;
        /// <summary>
        /// Built per instance from the same connection string and account context; supplies the
        /// bearer token for both the metadata and the taxonomy requests.
        /// </summary>
        private readonly EbayTokenService _tokenService;

        private const string TRADING_API_URL   = "https://api.ebay.com/ws/api.dll";
        private const string SITE_ID           = "0";
        private const string COMPAT_LEVEL      = "967";

        /// <summary>
        /// CATEGORY_TREE is placed in the taxonomy URL path as the category tree id.
        /// </summary>
        private const string TAXONOMY_BASE     = "https://api.ebay.com/commerce/taxonomy/v1";
        private const string CATEGORY_TREE     = "0";
        /// <summary>
        /// MARKETPLACE_ID is placed in the metadata URL path, so conditions are fetched for that
        /// one marketplace.
        /// </summary>
        private const string METADATA_BASE     = "https://api.ebay.com/sell/metadata/v1";
        private const string MARKETPLACE_ID    = "EBAY_US";

        /// <summary>
        /// Only stores the connection string and builds the token service; no database or network
        /// work happens until a method is called.
        /// </summary>
        public CategoryFeaturesService(string connectionString, EbayAccountContext ctx)
        {
            _connectionString = connectionString;
            _tokenService     = new EbayTokenService(connectionString, ctx);
        }

        public async Task SyncAllAsync(IProgress<SyncProgress>? progress = null, CancellationToken ct = default)
        {
            // Runs before the token and fetch so the CategoryConditions table exists by the time
            // the save runs; it is synchronous and blocks the caller for its three statements.
            EnsureSchema();

            string token = await _tokenService.GetAccessTokenAsync();

            // One single metadata API call returns conditions for ALL categories.
            // Item specifics are fetched on-demand per category when user selects it.
            progress?.Report(new SyncProgress
            {
                Done    = 0,
                Total   = 1,
                Message = "Fetching all category conditions from eBay..."
            });

            // If the fetch throws, the exception propagates before SaveConditionsAsync, so the
            // stored conditions stay as they were.
            var conditions = await FetchAllConditionsAsync(token);
            // A cancel during the fetch keeps the stored conditions as they were.
            ct.ThrowIfCancellationRequested();
            // Deletes every existing condition row and inserts the fetched list in one
            // transaction; an empty list returns early without deleting, so a sync that yields
            // nothing keeps the old data.
            await SaveConditionsAsync(conditions);

            // The N0 format adds group separators, so 12345 records show as 12,345.
            progress?.Report(new SyncProgress
            {
                Done    = 1,
                Total   = 1,
                Message = $"Done. {conditions.Count:N0} condition records saved. Item specifics load on demand.",
            });
        }

        // Called on-demand when user selects a specific category in New Listing.
        // Fetches item specifics for ONE category and caches it for future use.
        public async Task SyncSpecificsForCategoryAsync(long categoryId)
        {
            // Creates the specifics tables if needed before the save below writes to them.
            EnsureSchema();
            var token   = await _tokenService.GetAccessTokenAsync();
            var result  = await FetchSpecificsViaTaxonomyAsync(token, categoryId);
            // Replaces this category's rows; a 404 from the taxonomy call yields two empty lists,
            // which clears the cached specifics and inserts nothing, so IsSpecificsCachedAsync
            // then reports false for the category again.
            await SaveSpecificsForCategoryAsync(categoryId, result.Specifics, result.Values);
        }

        // Quick check — returns true if we already have specifics cached for this category.
        public async Task<bool> IsSpecificsCachedAsync(long categoryId)
        {
            // Counts only CategoryItemSpecifics rows, so a category whose fetch returned no
            // aspects reads as not cached.
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(@"
                  SELECT COUNT(*)
                  FROM   dbo.CategoryItemSpecifics
                  WHERE  CategoryId = @catId", conn);
            cmd.Parameters.AddWithValue("@catId", categoryId);
            // COUNT(*) returns an int in SQL Server, so the direct cast matches the scalar's type.
            var count = (int)await cmd.ExecuteScalarAsync();
            return count > 0;
        }

        /// <summary>
        /// Reads only rows stored under this exact category id, ordered by ConditionId; an unknown
        /// category gives an empty list, not null.
        /// </summary>
        public async Task<List<CategoryCondition>> GetConditionsAsync(long categoryId)
        {
            var results = new List<CategoryCondition>();
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(@"
                  SELECT CategoryId, ConditionId, ConditionName, ConditionDescription
                  FROM   dbo.CategoryConditions
                  WHERE  CategoryId = @catId
                  ORDER  BY ConditionId", conn);
            cmd.Parameters.AddWithValue("@catId", categoryId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                results.Add(new CategoryCondition
                {
                    CategoryId           = categoryId,
                    ConditionId          = Convert.ToInt32(r["ConditionId"]),
                    ConditionName        = r["ConditionName"].ToString()!,
                    ConditionDescription = r["ConditionDescription"] == DBNull.Value
                                           ? "" : r["ConditionDescription"].ToString()!
                });
            return results;
        }

        // Returns true if any conditions are stored for this category.
        public async Task<bool> CategorySupportsConditionAsync(long categoryId)
        {
            // Loads the full list only to test whether it is empty; unlike
            // GetConditionsWithFallbackAsync, this does no parent or sibling lookup.
            var conditions = await GetConditionsAsync(categoryId);
            return conditions.Count > 0;
        }

        // Removes all stored conditions for this category.
        public async Task RemoveConditionSupportAsync(long categoryId)
        {
            // Deletes only from CategoryConditions; the specifics tables are left untouched.
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "DELETE FROM dbo.CategoryConditions WHERE CategoryId = @catId", conn);
            cmd.Parameters.AddWithValue("@catId", categoryId);
            await cmd.ExecuteNonQueryAsync();
        }

        // Hybrid lookup: try direct category first, then fall back up the tree.
        public async Task<List<CategoryCondition>> GetConditionsWithFallbackAsync(long categoryId)
        {
            // A category with its own conditions returns at once without touching the category
            // tree.
            var direct = await GetConditionsAsync(categoryId);
            if (direct.Count > 0) return direct;

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            // Stays null when the category has no eBay-sourced row with a parent, in which case
            // every fallback is skipped.
            long? parentId = null;
            using (var cmd = new SqlCommand(@"
                      SELECT ParentId
                      FROM   dbo.EbayCategories
                      WHERE  CategoryId = @catId AND Source = 'eBay' AND ParentId IS NOT NULL", conn))
            {
                // The id is bound as a string here, so the lookup compares it against CategoryId
                // in EbayCategories as text; only rows with Source 'eBay' and a non-null ParentId
                // match.
                cmd.Parameters.AddWithValue("@catId", categoryId.ToString());
                var r = await cmd.ExecuteScalarAsync();
                // ExecuteScalarAsync gives null when no row matches and DBNull when the value is
                // NULL; both leave parentId unset.
                if (r != null && r != DBNull.Value)
                    parentId = Convert.ToInt64(r);
            }

            // Fallback order: parent, then a sibling under the same parent, then the grandparent.
            // For leaf 100 under parent 50 under 10, it checks 100, 50, any child of 50 with
            // conditions, then 10.
            if (parentId.HasValue)
            {
                // Reuses GetConditionsAsync, which opens its own second connection while this one
                // stays open.
                var fromParent = await GetConditionsAsync(parentId.Value);
                if (fromParent.Count > 0) return fromParent;

                // Try sibling
                using (var cmd = new SqlCommand(@"
                          SELECT TOP 1 CAST(c2.CategoryId AS BIGINT)
                          FROM   dbo.EbayCategories  c1
                          JOIN   dbo.EbayCategories  c2
                                 ON  c2.ParentId = c1.ParentId AND c2.Source = 'eBay'
                          JOIN   dbo.CategoryConditions cc
                                 ON  cc.CategoryId = CAST(c2.CategoryId AS BIGINT)
                          WHERE  c1.CategoryId = @catId AND c1.Source = 'eBay'", conn))
                {
                    // The join keeps only categories sharing this category's ParentId that have at
                    // least one stored condition, so the category itself, already known to have
                    // none, is never picked; TOP 1 with no ORDER BY leaves which qualifying
                    // sibling is chosen unspecified.
                    cmd.Parameters.AddWithValue("@catId", categoryId.ToString());
                    var r = await cmd.ExecuteScalarAsync();
                    if (r != null && r != DBNull.Value)
                    {
                        // Re-reads the chosen sibling's conditions through GetConditionsAsync so
                        // the result keeps the same ordering and mapping.
                        var sibling = await GetConditionsAsync(Convert.ToInt64(r));
                        if (sibling.Count > 0) return sibling;
                    }
                }

                // Try grandparent
                using (var cmd = new SqlCommand(@"
                          SELECT ParentId
                          FROM   dbo.EbayCategories
                          WHERE  CategoryId = @parentId AND Source = 'eBay' AND ParentId IS NOT NULL", conn))
                {
                    // The grandparent's result is returned even when empty, so the walk stops two
                    // levels above the category.
                    cmd.Parameters.AddWithValue("@parentId", parentId.Value.ToString());
                    var r = await cmd.ExecuteScalarAsync();
                    if (r != null && r != DBNull.Value)
                        return await GetConditionsAsync(Convert.ToInt64(r));
                }
            }

            // Reached when there is no parent or the grandparent lookup finds no row.
            return new List<CategoryCondition>();
        }

        /// <summary>
        /// Reads the specifics first, then runs one value query per specific on the same
        /// connection; the first reader is block-scoped so it is closed before those queries start,
        /// since a connection serves one open reader at a time. Required DESC lists required
        /// specifics first, then by name.
        /// </summary>
        public async Task<List<CategorySpecific>> GetSpecificsAsync(long categoryId)
        {
            var results = new List<CategorySpecific>();
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(@"
                  SELECT Id, Name, Required, IsFreeText, MinValues, MaxValues
                  FROM   dbo.CategoryItemSpecifics
                  WHERE  CategoryId = @catId
                  ORDER  BY Required DESC, Name", conn);
            cmd.Parameters.AddWithValue("@catId", categoryId);
            using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                    results.Add(new CategorySpecific
                    {
                        CategoryId = categoryId,
                        Name       = r["Name"].ToString()!,
                        Required   = Convert.ToBoolean(r["Required"]),
                        IsFreeText = Convert.ToBoolean(r["IsFreeText"]),
                        MinValues  = Convert.ToInt32(r["MinValues"]),
                        MaxValues  = Convert.ToInt32(r["MaxValues"])
                    });

            // Each value reader is disposed at the end of its iteration by using var, which frees
            // the connection for the next specific's query.
            foreach (var spec in results)
            {
                using var vcmd = new SqlCommand(@"
                  SELECT Value
                  FROM   dbo.CategorySpecificValues
                  WHERE  CategoryId = @catId AND SpecificName = @name
                  ORDER  BY SortOrder, Value", conn);
                vcmd.Parameters.AddWithValue("@catId", categoryId);
                vcmd.Parameters.AddWithValue("@name",  spec.Name);
                using var vr = await vcmd.ExecuteReaderAsync();
                while (await vr.ReadAsync())
                    spec.RecommendedValues.Add(vr["Value"].ToString()!);
            }

            return results;
        }

        /// <summary>
        /// Loads every cached specific and every value in two queries, instead of one query per
        /// specific, then joins values to specifics in memory.
        /// </summary>
        public async Task<List<CategorySpecific>> GetAllSpecificsFromDbAsync()
        {
            var results = new List<CategorySpecific>();
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            using (var cmd = new SqlCommand(@"
                  SELECT CategoryId, Name, Required, IsFreeText, MinValues, MaxValues
                  FROM   dbo.CategoryItemSpecifics
                  ORDER  BY Required DESC, Name", conn))
            using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                    results.Add(new CategorySpecific
                    {
                        CategoryId = Convert.ToInt64(r["CategoryId"]),
                        Name       = r["Name"].ToString()!,
                        Required   = Convert.ToBoolean(r["Required"]),
                        IsFreeText = Convert.ToBoolean(r["IsFreeText"]),
                        MinValues  = Convert.ToInt32(r["MinValues"]),
                        MaxValues  = Convert.ToInt32(r["MaxValues"])
                    });

            // Keys look like 12345|Brand and ignore case, so a value row whose SpecificName
            // differs only in letter case still attaches; if two specifics share a key, the later
            // one read wins.
            var lookup = new Dictionary<string, CategorySpecific>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in results)
                lookup[$"{s.CategoryId}|{s.Name}"] = s;

            using (var cmd = new SqlCommand(@"
                  SELECT CategoryId, SpecificName, Value
                  FROM   dbo.CategorySpecificValues
                  ORDER  BY CategoryId, SpecificName, SortOrder, Value", conn))
            using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                {
                    // Value rows with no matching specific are dropped; the ORDER BY keeps each
                    // list in SortOrder because rows are appended in read order.
                    var key = $"{Convert.ToInt64(r["CategoryId"])}|{r["SpecificName"]}";
                    if (lookup.TryGetValue(key, out var spec))
                        spec.RecommendedValues.Add(r["Value"].ToString()!);
                }

            return results;
        }

        /// <summary>
        /// True once any condition row exists for any category; EnsureSchema runs first so the
        /// count does not fail on a database without the table.
        /// </summary>
        public async Task<bool> IsSyncedAsync()
        {
            EnsureSchema();
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.CategoryConditions", conn);
            var count = (int)await cmd.ExecuteScalarAsync();
            return count > 0;
        }

        // ── One API call — all categories, all conditions ────────────────────────
        // GET /sell/metadata/v1/marketplace/EBAY_US/get_item_condition_policies
        // No category ID filter. Returns the item condition policies of every
        // category in the marketplace.
        private async Task<List<CategoryCondition>> FetchAllConditionsAsync(string token)
        {
            // No category filter is sent, so the one response covers every category in the
            // marketplace.
            var url = $"{METADATA_BASE}/marketplace/{MARKETPLACE_ID}/get_item_condition_policies";
            string json;

            // Automatic decompression lets the gzip-encoded body be read as plain text; the
            // 180-second timeout is three times the 60 seconds given to the per-category taxonomy
            // request.
            var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(180);
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("Authorization",   "Bearer " + token);
            req.Headers.Add("Accept",          "application/json");
            req.Headers.Add("Accept-Encoding", "gzip");
            var resp = await client.SendAsync(req);
            // Throws on any non-success status, so nothing reaches the save step.
            resp.EnsureSuccessStatusCode();
            json = await resp.Content.ReadAsStringAsync();
            return ParseConditionPoliciesResponse(json);
        }

        /// <summary>
        /// A response without an itemConditionPolicies array gives an empty list, which
        /// SaveConditionsAsync treats as nothing to save.
        /// </summary>
        private List<CategoryCondition> ParseConditionPoliciesResponse(string json)
        {
            var results = new List<CategoryCondition>();
            var root    = JObject.Parse(json);
            var arr     = root["itemConditionPolicies"] as JArray;
            if (arr == null) return results;

            foreach (var item in arr)
            {
                var categoryId = item["categoryId"]?.Value<string>();
                // Policies with a missing or non-numeric category id are skipped rather than
                // failing the whole parse.
                if (string.IsNullOrEmpty(categoryId) || !long.TryParse(categoryId, out long catId)) continue;

                // Note: root node is "itemConditions", each item uses "conditionId" and "conditionDescription"
                var conditions = item["itemConditions"] as JArray;
                // A policy with no itemConditions array adds no rows for that category.
                if (conditions == null) continue;

                foreach (var cond in conditions)
                {
                    var idStr = cond["conditionId"]?.Value<string>();
                    var name  = cond["conditionDescription"]?.Value<string>();
                    // A condition is kept only when it has both an id and a description and the id
                    // parses as an int.
                    if (!string.IsNullOrEmpty(idStr) && !string.IsNullOrEmpty(name)
                        && int.TryParse(idStr, out int id))
                    {
                        // The description text fills both ConditionName and ConditionDescription,
                        // so the two stored columns hold the same value.
                        results.Add(new CategoryCondition
                        {
                            CategoryId           = catId,
                            ConditionId          = id,
                            ConditionName        = name,
                            ConditionDescription = name
                        });
                    }
                }
            }
            return results;
        }

        // ── Taxonomy item aspects (returns required fields + selection mode) ─────
        private async Task<FetchSpecificsResult> FetchSpecificsViaTaxonomyAsync(
            string token, long categoryId)
        {
            // The category id goes into the query string, and the tree id into the path.
            var url = $"{TAXONOMY_BASE}/category_tree/{CATEGORY_TREE}"
                    + $"/get_item_aspects_for_category?category_id={categoryId}";
            string json;

            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(60);
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("Authorization", "Bearer " + token);
            req.Headers.Add("Accept",        "application/json");
            var resp = await client.SendAsync(req);
            // A 404 returns an empty result instead of throwing, so the caller still runs the
            // delete and leaves the category with no specifics.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return new FetchSpecificsResult();
            resp.EnsureSuccessStatusCode();
            json = await resp.Content.ReadAsStringAsync();
            return ParseTaxonomyResponse(json, categoryId);
        }

        /// <summary>
        /// Builds one CategorySpecific per named aspect and one SpecificValue per non-empty aspect
        /// value, all tagged with the requested category id.
        /// </summary>
        private FetchSpecificsResult ParseTaxonomyResponse(string json, long categoryId)
        {
            var result = new FetchSpecificsResult();
            var root   = JObject.Parse(json);
            var arr    = root["aspects"] as JArray;
            if (arr == null) return result;

            foreach (var aspect in arr)
            {
                var name = aspect["localizedAspectName"]?.Value<string>();
                // Aspects without a localized name are skipped along with their values.
                if (string.IsNullOrEmpty(name)) continue;

                var constraint  = aspect["aspectConstraint"];
                // A missing constraint or field falls back to not required, FREE_TEXT and SINGLE.
                bool required   = constraint?["aspectRequired"]?.Value<bool>() ?? false;
                var aspectMode  = constraint?["aspectMode"]?.Value<string>() ?? "FREE_TEXT";
                // Only SELECTION_ONLY turns free text off; any other mode, including an
                // unrecognised one, counts as free text.
                bool isFreeText = aspectMode != "SELECTION_ONLY";
                var valueMode   = constraint?["itemToAspectCardinality"]?.Value<string>() ?? "SINGLE";

                // A required MULTI aspect gets MinValues 1 and MaxValues int.MaxValue, while an
                // optional SINGLE one gets 0 and 1.
                int minValues   = required ? 1 : 0;
                int maxValues   = valueMode == "MULTI" ? int.MaxValue : 1;

                result.Specifics.Add(new CategorySpecific
                {
                    CategoryId = categoryId,
                    Name       = name,
                    Required   = required,
                    IsFreeText = isFreeText,
                    MinValues  = minValues,
                    MaxValues  = maxValues
                });

                var values    = aspect["aspectValues"] as JArray;
                if (values != null)
                {
                    // Increments only for kept values, so the order stays contiguous (0, 1, 2)
                    // even when empty values are skipped.
                    int sortOrder = 0;
                    foreach (var val in values)
                    {
                        var valName = val["localizedValue"]?.Value<string>();
                        if (!string.IsNullOrEmpty(valName))
                            result.Values.Add(new SpecificValue
                            {
                                CategoryId   = categoryId,
                                SpecificName = name,
                                Value        = valName,
                                SortOrder    = sortOrder++
                            });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Both lists start empty, so a 404 or a missing aspects array yields two empty lists
        /// rather than nulls.
        /// </summary>
        private class FetchSpecificsResult
        {
            public List<CategorySpecific> Specifics { get; set; } = new();
            public List<SpecificValue>    Values    { get; set; } = new();
        }

        // ── Save methods ──────────────────────────────────────────────────────────
        private async Task SaveConditionsAsync(List<CategoryCondition> conditions)
        {
            // Returning before the delete keeps the existing rows when there is nothing to insert.
            if (conditions == null || conditions.Count == 0) return;

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            // The delete and every insert batch share this transaction, so readers see either the
            // old set or the complete new one.
            using var tx = conn.BeginTransaction();
            using (var del = new SqlCommand("DELETE FROM dbo.CategoryConditions", conn, tx))
                await del.ExecuteNonQueryAsync();

            // 200 rows times 4 parameters gives 800 parameters per command, under SQL Server's
            // limit of 2100 parameters per request.
            const int batchSize = 200;
            for (int b = 0; b < conditions.Count; b += batchSize)
            {
                // 450 conditions, for example, become batches of 200, 200 and 50.
                var batch = conditions.Skip(b).Take(batchSize).ToList();
                var sb    = new StringBuilder();
                sb.Append("INSERT INTO dbo.CategoryConditions (CategoryId,ConditionId,ConditionName,ConditionDescription) VALUES ");
                // Each command must carry the transaction explicitly, because SqlClient rejects a
                // command on a connection with a pending transaction unless it is enlisted.
                using var cmd = new SqlCommand { Connection = conn, Transaction = tx };
                for (int i = 0; i < batch.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    // Parameter names restart at index 0 in each batch, which is fine because each
                    // batch uses a new command.
                    sb.Append($"(@cid{i},@did{i},@nm{i},@desc{i})");
                    var c = batch[i];
                    cmd.Parameters.AddWithValue($"@cid{i}",  c.CategoryId);
                    cmd.Parameters.AddWithValue($"@did{i}",  c.ConditionId);
                    cmd.Parameters.AddWithValue($"@nm{i}",   c.ConditionName        ?? "");
                    cmd.Parameters.AddWithValue($"@desc{i}", c.ConditionDescription ?? "");
                }
                cmd.CommandText = sb.ToString();
                await cmd.ExecuteNonQueryAsync();
            }
            // If any batch throws, Commit is never reached and disposing the uncommitted
            // transaction rolls back the delete as well, so the old rows remain. A duplicate
            // (CategoryId, ConditionId) pair breaks the UQ_CatCondition constraint and causes such
            // a rollback.
            tx.Commit();
        }

        /// <summary>
        /// Runs the delete and the inserts as separate commands on one connection with no
        /// transaction around them.
        /// </summary>
        private async Task SaveSpecificsForCategoryAsync(
            long categoryId, List<CategorySpecific>? specifics, List<SpecificValue>? values)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            // Values are deleted together with their specifics so the category keeps no values
            // from an earlier sync.
            using (var del = new SqlCommand(@"
                  DELETE FROM dbo.CategorySpecificValues WHERE CategoryId = @catId;
                  DELETE FROM dbo.CategoryItemSpecifics  WHERE CategoryId = @catId;", conn))
            {
                del.Parameters.AddWithValue("@catId", categoryId);
                await del.ExecuteNonQueryAsync();
            }

            // Null or empty specifics stop after the delete, leaving the category with no rows at
            // all.
            if (specifics == null || specifics.Count == 0) return;

            // Six parameters per row gives 1,200 per full batch of 200.
            const int batchSize = 200;
            for (int b = 0; b < specifics.Count; b += batchSize)
            {
                var batch = specifics.Skip(b).Take(batchSize).ToList();
                var sb    = new StringBuilder();
                sb.Append("INSERT INTO dbo.CategoryItemSpecifics (CategoryId,Name,Required,IsFreeText,MinValues,MaxValues) VALUES ");
                using var cmd = new SqlCommand { Connection = conn };
                for (int i = 0; i < batch.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append($"(@cid{i},@nm{i},@req{i},@ft{i},@min{i},@mx{i})");
                    var s      = batch[i];
                    cmd.Parameters.AddWithValue($"@cid{i}", s.CategoryId);
                    cmd.Parameters.AddWithValue($"@nm{i}",  s.Name       ?? "");
                    cmd.Parameters.AddWithValue($"@req{i}", s.Required);
                    cmd.Parameters.AddWithValue($"@ft{i}",  s.IsFreeText);
                    cmd.Parameters.AddWithValue($"@min{i}", s.MinValues);
                    cmd.Parameters.AddWithValue($"@mx{i}",  s.MaxValues);
                }
                cmd.CommandText = sb.ToString();
                await cmd.ExecuteNonQueryAsync();
            }

            // Values are inserted only after their specifics, so a stored value always has a
            // specific from the same sync.
            if (values == null || values.Count == 0) return;

            // Uses the same batch size; with four parameters per row that gives 800 parameters per
            // command.
            for (int b = 0; b < values.Count; b += batchSize)
            {
                var batch = values.Skip(b).Take(batchSize).ToList();
                var sb    = new StringBuilder();
                sb.Append("INSERT INTO dbo.CategorySpecificValues (CategoryId,SpecificName,Value,SortOrder) VALUES ");
                using var cmd = new SqlCommand { Connection = conn };
                for (int i = 0; i < batch.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append($"(@cid{i},@nm{i},@val{i},@srt{i})");
                    var v = batch[i];
                    cmd.Parameters.AddWithValue($"@cid{i}", v.CategoryId);
                    cmd.Parameters.AddWithValue($"@nm{i}",  v.SpecificName ?? "");
                    cmd.Parameters.AddWithValue($"@val{i}", v.Value        ?? "");
                    cmd.Parameters.AddWithValue($"@srt{i}", v.SortOrder);
                }
                cmd.CommandText = sb.ToString();
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Each statement checks sysobjects for a user table (xtype 'U') before creating it, so
        /// after the first call every later call does nothing; it uses synchronous Open and
        /// ExecuteNonQuery.
        /// </summary>
        private void EnsureSchema()
        {
            // The unique constraints on (CategoryId, ConditionId) and (CategoryId, Name) reject
            // duplicate rows at insert time; CategorySpecificValues has no such constraint. The
            // CategoryItemSpecifics statement also adds the MinValues column to an existing table
            // that lacks it.
            var stmts = new[]
            {
                @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CategoryConditions' AND xtype='U')
                  BEGIN
                      CREATE TABLE dbo.CategoryConditions (
                          Id                   INT IDENTITY(1,1) PRIMARY KEY,
                          CategoryId           BIGINT        NOT NULL,
                          ConditionId          INT           NOT NULL,
                          ConditionName        NVARCHAR(100) NOT NULL,
                          ConditionDescription NVARCHAR(500) NOT NULL DEFAULT '',
                          CONSTRAINT UQ_CatCondition UNIQUE (CategoryId, ConditionId)
                      );
                      CREATE INDEX IX_CategoryConditions_Cat ON dbo.CategoryConditions (CategoryId);
                  END",

                @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CategoryItemSpecifics' AND xtype='U')
                  BEGIN
                      CREATE TABLE dbo.CategoryItemSpecifics (
                          Id         INT IDENTITY(1,1) PRIMARY KEY,
                          CategoryId BIGINT        NOT NULL,
                          Name       NVARCHAR(200) NOT NULL,
                          Required   BIT           NOT NULL DEFAULT 0,
                          IsFreeText BIT           NOT NULL DEFAULT 1,
                          MinValues  INT           NOT NULL DEFAULT 0,
                          MaxValues  INT           NOT NULL DEFAULT 1,
                          CONSTRAINT UQ_CatSpecific UNIQUE (CategoryId, Name)
                      );
                      CREATE INDEX IX_CategoryItemSpecifics_Cat ON dbo.CategoryItemSpecifics (CategoryId);
                  END
                  ELSE
                  BEGIN
                      IF NOT EXISTS (
                          SELECT * FROM sys.columns
                          WHERE  object_id = OBJECT_ID('dbo.CategoryItemSpecifics')
                          AND    name = 'MinValues')
                      BEGIN
                          ALTER TABLE dbo.CategoryItemSpecifics ADD MinValues INT NOT NULL DEFAULT 0;
                      END
                  END",

                @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CategorySpecificValues' AND xtype='U')
                  BEGIN
                      CREATE TABLE dbo.CategorySpecificValues (
                          Id           INT IDENTITY(1,1) PRIMARY KEY,
                          CategoryId   BIGINT        NOT NULL,
                          SpecificName NVARCHAR(200) NOT NULL,
                          Value        NVARCHAR(500) NOT NULL,
                          SortOrder    INT           NOT NULL DEFAULT 0
                      );
                      CREATE INDEX IX_CategorySpecificValues_Cat
                          ON dbo.CategorySpecificValues (CategoryId, SpecificName);
                  END"
            };

            using var conn = new SqlConnection(_connectionString);
            conn.Open();
            // The statements run in order on one connection, each in its own command.
            foreach (var stmt in stmts)
                using (var cmd = new SqlCommand(stmt, conn))
                    cmd.ExecuteNonQuery();
        }
    }
}
