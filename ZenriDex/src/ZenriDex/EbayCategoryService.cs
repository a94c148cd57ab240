/*
 * Pulls two category trees from eBay and stores them in SQL Server. The marketplace tree comes
 * from the Taxonomy REST endpoint as nested JSON, and the seller's store tree comes from the
 * Trading API GetStore call as XML. Each sync makes sure its table exists, gets one access token
 * from EbayTokenService, fetches and parses the tree into flat EbayCategory rows that carry parent
 * id and depth, then deletes the old rows and inserts the new ones in batches. Store rows are
 * scoped throughout by the UserId and AccountId of the shared account context. Read methods load
 * the rows back, and store rows are reordered into depth-first tree order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenriDex
{
    // ================================================================
    //  SERVICE
    // ================================================================

    public class EbayCategoryService
    {
        /// <summary>
        /// Each method opens and disposes its own connection from this string, so no connection is
        /// held between calls.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Supplies the UserId and AccountId that scope store rows in the parsed objects, the
        /// deletes and the reads.
        /// </summary>
        private readonly EbayAccountContext _ctx;
        /// <summary>
        /// Built in the constructor from the same connection string and context, so tokens belong
        /// to the same account as the store rows.
        /// </summary>
        private readonly EbayTokenService _tokenService;

        // ── eBay Trading API endpoint (GetStore only) ──
        private const string TRADING_API_URL = "https://api.ebay.com/ws/api.dll";
        /// <summary>
        /// Sent as the X-EBAY-API-SITEID header on every Trading API request.
        /// </summary>
        private const string SITE_ID = "0";  // 0 = US marketplace

        // ── GetCategoryTree — Taxonomy v1 ──
        // Endpoint: GET /commerce/taxonomy/v1/category_tree/{id}
        // Returns a nested tree under rootCategoryNode. Category Tree ID = 0 is the
        // US marketplace tree.
        private const string TAXONOMY_BASE = "https://api.ebay.com/commerce/taxonomy/v1";
        /// <summary>
        /// Appended to the taxonomy URL path, giving ".../category_tree/0".
        /// </summary>
        private const string CATEGORY_TREE_ID = "0";

        /// <summary>
        /// Only stores its dependencies; no database or network work happens until a sync or load
        /// method is called.
        /// </summary>
        public EbayCategoryService(string connectionString, EbayAccountContext ctx)
        {
            _connectionString = connectionString;
            _ctx              = ctx;
            _tokenService     = new EbayTokenService(connectionString, ctx);
        }

        // ================================================================
        //  EBAY CATEGORIES
        //  Source: eBay Taxonomy API getCategoryTree — the full
        //  marketplace category tree.
        // ================================================================

        public async Task<string> SyncEbayCategoriesAsync()
        {
            // Runs before the token and fetch, so the table exists even if the eBay call later
            // fails.
            EnsureEbayCategorySchema();

            string token = await _tokenService.GetAccessTokenAsync();
            // If the fetch throws (HTTP error or no root node), the save is never reached and the
            // previously stored rows stay as they were.
            var categories = await FetchEbayCategoriesAsync(token);
            await SaveEbayCategoriesAsync(categories);

            // N0 adds group separators, so 12345 rows reads "Synced 12,345 eBay categories." under
            // a culture that uses commas.
            return $"Synced {categories.Count:N0} eBay categories.";
        }

        // ================================================================
        //  STORE CATEGORIES
        //  Source: eBay Trading API GetStore (CategoryStructureOnly=true).
        //  This is the seller's custom eBay store category tree.
        //  Requires eBay Store subscription on the seller account.
        // ================================================================

        public async Task<string> SyncStoreCategoriesAsync()
        {
            // Same order as the eBay sync: schema, token, fetch, then replace.
            EnsureStoreCategorySchema();

            string token = await _tokenService.GetAccessTokenAsync();
            var categories = await FetchStoreCategoriesAsync(token);
            // An empty store tree saves nothing, because SaveStoreCategoriesAsync returns early,
            // so old store rows are kept.
            await SaveStoreCategoriesAsync(categories);

            return $"Synced {categories.Count:N0} store categories.";
        }

        // ================================================================
        //  SYNC ALL — both sources
        // ================================================================

        public async Task<string> SyncAllCategoriesAsync()
        {
            // Both tables are ensured up front, before either request is made.
            EnsureEbayCategorySchema();
            EnsureStoreCategorySchema();

            // One token is shared by both fetches.
            string token      = await _tokenService.GetAccessTokenAsync();
            // Both fetches are started before any await, so the two HTTP requests run
            // concurrently.
            var ebayTask = FetchEbayCategoriesAsync(token);
            var storeTask = FetchStoreCategoriesAsync(token);

            // If either fetch throws, the exception surfaces here and neither save runs, so both
            // tables keep their old contents.
            await Task.WhenAll(ebayTask, storeTask);

            // Both tasks have already completed, so Result returns at once; the saves run one
            // after the other.
            await SaveEbayCategoriesAsync(ebayTask.Result);
            await SaveStoreCategoriesAsync(storeTask.Result);

            return $"Synced {ebayTask.Result.Count:N0} eBay categories + " +
                   $"{storeTask.Result.Count:N0} store categories.";
        }

        // ================================================================
        //  PUBLIC LOAD METHODS
        // ================================================================

        public async Task<List<EbayCategory>> GetEbayCategoriesFromDbAsync(
            int? level = null, string parentId = null)
        {
            // "WHERE 1=1" lets each optional filter be appended as " AND ...". For example, level
            // 2 with no parentId gives "... WHERE 1=1 AND Level = @level ORDER BY Level,
            // CategoryName".
            var results = new List<EbayCategory>();
            var sb = new StringBuilder(
                "SELECT CategoryId, CategoryName, ParentId, Level, IsLeaf, Source, UserID " +
                "FROM dbo.EbayCategories WHERE 1=1");

            if (level.HasValue) sb.Append(" AND Level = @level");
            // An empty or null parentId adds no filter, so this method cannot select only the rows
            // whose ParentId is NULL.
            if (!string.IsNullOrEmpty(parentId)) sb.Append(" AND ParentId = @parentId");
            sb.Append(" ORDER BY Level, CategoryName");

            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(sb.ToString(), conn))
                {
                    // Parameters are added under the same conditions as their clauses, so every
                    // placeholder in the text has a value.
                    if (level.HasValue) cmd.Parameters.AddWithValue("@level", level.Value);
                    if (!string.IsNullOrEmpty(parentId)) cmd.Parameters.AddWithValue("@parentId", parentId);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        // Every row is built as an eBay row, with Source "eBay" and UserID and
                        // AccountID 0. A DBNull ParentId becomes null.
                        while (await reader.ReadAsync())
                            results.Add(new EbayCategory
                            {
                                CategoryId   = reader["CategoryId"].ToString(),
                                CategoryName = reader["CategoryName"].ToString(),
                                ParentId     = reader["ParentId"] == DBNull.Value ? null : reader["ParentId"].ToString(),
                                Level        = Convert.ToInt32(reader["Level"]),
                                IsLeaf       = Convert.ToBoolean(reader["IsLeaf"]),
                                Source       = "eBay",
                                UserID       = 0,
                                AccountID    = 0
                            });
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Reads only the current context's user and account rows. The SQL has no ORDER BY because
        /// ordering is done in memory afterward.
        /// </summary>
        public async Task<List<EbayCategory>> GetStoreCategoriesFromDbAsync()
        {
            var results = new List<EbayCategory>();

            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(
                    "SELECT CategoryID, Name, ParentID, Level, IsLeaf " +
                    "FROM dbo.StoreCategories WHERE UserID = @userId AND AccountID = @accountId",
                    conn))
                {
                    // Values come from the context, matching how SaveStoreCategoriesAsync deletes
                    // and inserts them.
                    cmd.Parameters.AddWithValue("@userId",    _ctx.UserId);
                    cmd.Parameters.AddWithValue("@accountId", _ctx.AccountId);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                            results.Add(new EbayCategory
                            {
                                CategoryId   = reader["CategoryID"].ToString(),
                                CategoryName = reader["Name"].ToString(),
                                ParentId     = reader["ParentID"] == DBNull.Value ? null : reader["ParentID"].ToString(),
                                Level        = Convert.ToInt32(reader["Level"]),
                                IsLeaf       = Convert.ToBoolean(reader["IsLeaf"]),
                                Source       = "Store",
                                UserID       = _ctx.UserId,
                                AccountID    = _ctx.AccountId
                            });
                    }
                }
            }
            // Returns the rows in depth-first order instead of the order the database gave them.
            return SortIntoTreeOrder(results);
        }

        // Depth-first ordering by parent → child so the tree reads top-down,
        // each parent followed by its children, siblings sorted by name.
        private List<EbayCategory> SortIntoTreeOrder(List<EbayCategory> flat)
        {
            // Groups children under their parent id, with null mapped to "" so that Walk("") finds
            // the roots. A key with no children gives an empty sequence, which ends the recursion
            // at leaves.
            var lookup = flat.ToLookup(c => c.ParentId ?? "");
            var sorted = new List<EbayCategory>(flat.Count);

            // Adds each category and then, at once, all of its descendants before moving to its
            // next sibling.
            void Walk(string parentId)
            {
                // With roots "B" (id 1) and "A" (id 2), and "X" (id 3) under id 1, the output is
                // A, B, X. Rows whose ParentId matches no loaded CategoryId are never reached, so
                // they do not appear in the result.
                foreach (var cat in lookup[parentId].OrderBy(c => c.CategoryName))
                {
                    sorted.Add(cat);
                    Walk(cat.CategoryId);
                }
            }

            Walk("");
            return sorted;
        }

        // ================================================================
        //  PRIVATE FETCH METHODS
        // ================================================================

        // Taxonomy v1 getCategoryTree — returns the full US category tree in one
        // nested JSON response under rootCategoryNode.
        private async Task<List<EbayCategory>> FetchEbayCategoriesAsync(string token)
        {
            string url = $"{TAXONOMY_BASE}/category_tree/{CATEGORY_TREE_ID}";

            string raw;
            // A new HttpClient is used per call with a 120-second timeout for the large full-tree
            // response.
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(120);

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Authorization", $"Bearer {token}");
                request.Headers.Add("Accept", "application/json");

                var response = await client.SendAsync(request);
                // A non-2xx status throws HttpRequestException here, before any parsing.
                response.EnsureSuccessStatusCode();
                raw = await response.Content.ReadAsStringAsync();
            }

            return ParseCategoryTreeResponse(raw);
        }

        // Trading API GetStore — the seller's store category structure.
        private async Task<List<EbayCategory>> FetchStoreCategoriesAsync(string token)
        {
            // The Trading API takes the token inside the XML body's RequesterCredentials instead
            // of an Authorization header. CategoryStructureOnly asks for the category tree alone.
            string xmlRequest = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<GetStoreRequest xmlns=\"urn:ebay:apis:eBLBaseComponents\">\n" +
                "  <RequesterCredentials><eBayAuthToken>" + token + "</eBayAuthToken></RequesterCredentials>\n" +
                "  <CategoryStructureOnly>true</CategoryStructureOnly>\n" +
                "</GetStoreRequest>";

            // "GetStore" becomes the X-EBAY-API-CALL-NAME header value.
            string raw = await PostTradingApiAsync(xmlRequest, "GetStore");
            return ParseGetStoreResponse(raw);
        }

        // ================================================================
        //  PARSERS
        // ================================================================

        // Parses getCategoryTree JSON:
        //   { "rootCategoryNode": {
        //       "category":            { "categoryId": "...", "categoryName": "..." },
        //       "leafCategoryTreeNode": false,
        //       "childCategoryTreeNodes": [ { ...nested node... }, ... ] } }
        // Walks the whole tree depth-first, emitting one EbayCategory per node with
        // leafCategoryTreeNode=true marking the leaves.
        private List<EbayCategory> ParseCategoryTreeResponse(string json)
        {
            var categories = new List<EbayCategory>();
            var root = JObject.Parse(json);

            // A response without the root node, such as an error payload, throws with the raw JSON
            // included in the message.
            var rootNode = root["rootCategoryNode"];
            if (rootNode == null)
                throw new Exception("eBay getCategoryTree failed: no rootCategoryNode in response. Raw response: " + json);

            // parentId is the id of the enclosing node, and level is the depth, counting from 1 at
            // the root node.
            void Walk(JToken node, string parentId, int level)
            {
                // The null-conditional chain yields null when the category object or a field is
                // missing, instead of throwing.
                string catId   = node["category"]?["categoryId"]?.Value<string>();
                string catName = node["category"]?["categoryName"]?.Value<string>();

                // A node without id or name is not emitted, but its children are still walked with
                // that null id as their ParentId. If the root node has no category, its children
                // become parentless rows at Level 2.
                if (!string.IsNullOrEmpty(catId) && !string.IsNullOrEmpty(catName))
                {
                    // A missing leaf flag counts as not a leaf.
                    bool isLeaf = node["leafCategoryTreeNode"]?.Value<bool>() ?? false;
                    categories.Add(new EbayCategory
                    {
                        CategoryId   = catId,
                        CategoryName = catName,
                        ParentId     = parentId,
                        Level        = level,
                        IsLeaf       = isLeaf,
                        Source       = "eBay",
                        UserID       = 0,
                        AccountID    = 0
                    });
                }

                // The pattern match ends the recursion when the children field is absent or is not
                // an array.
                if (node["childCategoryTreeNodes"] is JArray children)
                    foreach (var child in children)
                        Walk(child, catId, level + 1);
            }

            Walk(rootNode, null, 1);

            return categories;
        }

        private List<EbayCategory> ParseGetStoreResponse(string xml)
        {
            var categories = new List<EbayCategory>();
            var doc = XDocument.Parse(xml);
            // Every element lookup must carry this namespace; without it, Descendants and Element
            // would match nothing.
            XNamespace ns = "urn:ebay:apis:eBLBaseComponents";

            // Only an Ack of "Failure" throws, and its first LongMessage becomes the error. Any
            // other Ack value continues to parsing.
            string ack = doc.Descendants(ns + "Ack").FirstOrDefault()?.Value;
            if (ack == "Failure")
            {
                string error = doc.Descendants(ns + "LongMessage").FirstOrDefault()?.Value ?? "Unknown error";
                throw new Exception($"eBay GetStore failed: {error}");
            }

            // Only the direct CustomCategory children of the first CustomCategories element are
            // roots. With none present the result is empty, and the save then leaves stored rows
            // untouched.
            var customCategories = doc
                .Descendants(ns + "CustomCategories")
                .FirstOrDefault()
                ?.Elements(ns + "CustomCategory")
                ?? Enumerable.Empty<XElement>();

            void Walk(XElement cat, string parentId, int level)
            {
                var catIdEl  = cat.Element(ns + "CategoryID");
                var catNameEl = cat.Element(ns + "Name");

                // Unlike the JSON parser, an element missing its id or name is skipped together
                // with its whole subtree.
                if (catIdEl == null || catNameEl == null) return;

                // The id is trimmed before it is stored and passed down as the children's
                // ParentId. The name is kept as given.
                string catId   = catIdEl.Value.Trim();
                var    children = cat.Elements(ns + "ChildCategory").ToList();
                // Leaf status is derived from the absence of ChildCategory elements, since the XML
                // has no leaf flag.
                bool   isLeaf  = children.Count == 0;

                categories.Add(new EbayCategory
                {
                    CategoryId   = catId,
                    CategoryName = catNameEl.Value,
                    ParentId     = parentId,
                    Level        = level,
                    IsLeaf       = isLeaf,
                    Source       = "Store",
                    UserID       = _ctx.UserId,
                    AccountID    = _ctx.AccountId
                });

                foreach (var child in children)
                    Walk(child, catId, level + 1);
            }

            // Each top-level custom category starts at Level 1 with a null ParentId.
            foreach (var cat in customCategories)
                Walk(cat, null, 1);

            return categories;
        }

        // ================================================================
        //  SAVE METHODS
        // ================================================================

        private async Task SaveEbayCategoriesAsync(List<EbayCategory> categories)
        {
            // Returning on an empty list keeps the existing rows, because the delete below never
            // runs.
            if (categories == null || categories.Count == 0) return;

            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();

                // Full replace — eBay's tree doesn't change often
                using (var del = new SqlCommand("DELETE FROM dbo.EbayCategories WHERE Source = 'eBay'", conn))
                    await del.ExecuteNonQueryAsync();

                // Bulk insert in batches of 200
                for (int i = 0; i < categories.Count; i += 200)
                {
                    // For 450 rows, i takes 0, 200 and 400, giving batches of 200, 200 and 50.
                    // Seven parameters per row makes 1,400 per batch, under SQL Server's limit of
                    // 2,100 parameters per command.
                    var batch = categories.Skip(i).Take(200).ToList();
                    await InsertEbayCategoryBatchAsync(conn, batch);
                }
            }
        }

        private async Task SaveStoreCategoriesAsync(List<EbayCategory> categories)
        {
            // Empty input returns before the delete, so the stored store tree is kept.
            if (categories == null || categories.Count == 0) return;

            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();

                // Full replace per user+account — store structure changes when seller edits it
                using (var del = new SqlCommand(
                    "DELETE FROM dbo.StoreCategories WHERE UserID = @userId AND AccountID = @accountId",
                    conn))
                {
                    // Deletes only this user's and account's rows; other accounts' store trees are
                    // untouched.
                    del.Parameters.AddWithValue("@userId",    _ctx.UserId);
                    del.Parameters.AddWithValue("@accountId", _ctx.AccountId);
                    await del.ExecuteNonQueryAsync();
                }

                for (int i = 0; i < categories.Count; i += 200)
                {
                    // Same 200-row batching as the eBay save, with seven parameters per row.
                    var batch = categories.Skip(i).Take(200).ToList();
                    await InsertStoreCategoryBatchAsync(conn, batch);
                }
            }
        }

        // ================================================================
        //  HELPERS
        // ================================================================

        private async Task<string> PostTradingApiAsync(string xmlBody, string callName)
        {
            // Shared by Trading API calls; callName selects the operation on the single endpoint.
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(120);

                var request = new HttpRequestMessage(HttpMethod.Post, TRADING_API_URL);
                request.Headers.Add("X-EBAY-API-CALL-NAME",       callName);
                request.Headers.Add("X-EBAY-API-SITEID",          SITE_ID);
                request.Headers.Add("X-EBAY-API-COMPATIBILITY-LEVEL", "967");
                // The XML body is sent as UTF-8 text/xml.
                request.Content = new StringContent(xmlBody, Encoding.UTF8, "text/xml");

                var response = await client.SendAsync(request);
                // Only HTTP-level failures throw here. Errors that eBay reports inside the XML are
                // checked by the parser through the Ack element.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        // ================================================================
        //  SCHEMA — auto-create tables if they don't exist yet
        // ================================================================

        private void EnsureEbayCategorySchema()
        {
            // Creates the table only when no user table of that name exists, so an existing table
            // is never altered by changes to this script. The unique key (CategoryId, Source,
            // UserID) makes a batch that repeats a category id fail on insert.
            const string sql = @"
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='EbayCategories' AND xtype='U')
                BEGIN
                    CREATE TABLE dbo.EbayCategories (
                        Id           INT IDENTITY(1,1) PRIMARY KEY,
                        CategoryId   NVARCHAR(50)  NOT NULL,
                        CategoryName NVARCHAR(500) NOT NULL,
                        ParentId     NVARCHAR(50)  NULL,
                        Level        INT           NOT NULL DEFAULT 1,
                        IsLeaf       BIT           NOT NULL DEFAULT 0,
                        Source       NVARCHAR(20)  NOT NULL DEFAULT 'eBay',
                        UserID       INT           NOT NULL DEFAULT 0,
                        SyncedAt     DATETIME      NOT NULL DEFAULT GETDATE(),
                        CONSTRAINT UQ_EbayCategories UNIQUE (CategoryId, Source, UserID)
                    );
                    CREATE INDEX IX_EbayCategories_Source ON dbo.EbayCategories(Source);
                    CREATE INDEX IX_EbayCategories_Parent ON dbo.EbayCategories(ParentId);
                    CREATE INDEX IX_EbayCategories_Level  ON dbo.EbayCategories(Level);
                    CREATE INDEX IX_EbayCategories_User   ON dbo.EbayCategories(UserID);
                END";
            // Runs synchronously, so it blocks the calling thread even when it is called from the
            // async sync methods.
            using (var conn = new SqlConnection(_connectionString))
            using (var cmd  = new SqlCommand(sql, conn))
            { conn.Open(); cmd.ExecuteNonQuery(); }
        }

        private void EnsureStoreCategorySchema()
        {
            // IsLeaf defaults to 1 here, whereas EbayCategories defaults it to 0. Uniqueness is
            // per CategoryID, UserID and AccountID.
            const string sql = @"
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='StoreCategories' AND xtype='U')
                BEGIN
                    CREATE TABLE dbo.StoreCategories (
                        Id           INT IDENTITY(1,1) PRIMARY KEY,
                        CategoryID   NVARCHAR(50)  NOT NULL,
                        Name         NVARCHAR(500) NOT NULL,
                        ParentID     NVARCHAR(50)  NULL,
                        Level        INT           NOT NULL DEFAULT 1,
                        IsLeaf       BIT           NOT NULL DEFAULT 1,
                        UserID       INT           NOT NULL,
                        AccountID    INT           NOT NULL,
                        SyncedAt     DATETIME      NOT NULL DEFAULT GETDATE(),
                        CONSTRAINT UQ_StoreCategories UNIQUE (CategoryID, UserID, AccountID)
                    );
                    CREATE INDEX IX_StoreCategories_Account ON dbo.StoreCategories(UserID, AccountID);
                    CREATE INDEX IX_StoreCategories_Parent  ON dbo.StoreCategories(ParentID);
                    CREATE INDEX IX_StoreCategories_Level   ON dbo.StoreCategories(Level);
                END";
            // Synchronous, like the eBay schema check.
            using (var conn = new SqlConnection(_connectionString))
            using (var cmd  = new SqlCommand(sql, conn))
            { conn.Open(); cmd.ExecuteNonQuery(); }
        }

        private async Task InsertEbayCategoryBatchAsync(SqlConnection conn, List<EbayCategory> batch)
        {
            var sb = new StringBuilder(
                "INSERT INTO dbo.EbayCategories (CategoryId,CategoryName,ParentId,Level,IsLeaf,Source,UserID,SyncedAt) VALUES ");
            // Parameters are added while the SQL text is being built; CommandText is assigned once
            // the loop completes.
            var cmd = new SqlCommand { Connection = conn };

            for (int i = 0; i < batch.Count; i++)
            {
                // A comma goes before every tuple except the first.
                if (i > 0) sb.Append(",");
                sb.Append($"(@cid{i},@cname{i},@pid{i},@lvl{i},@leaf{i},@src{i},@uid{i},GETDATE())");
                var c = batch[i];
                // A null id or name is stored as an empty string because the columns are NOT NULL.
                // A null ParentId must be DBNull.Value to be written as SQL NULL.
                cmd.Parameters.AddWithValue($"@cid{i}",   c.CategoryId   ?? "");
                cmd.Parameters.AddWithValue($"@cname{i}", c.CategoryName ?? "");
                cmd.Parameters.AddWithValue($"@pid{i}",   (object)c.ParentId ?? DBNull.Value);
                cmd.Parameters.AddWithValue($"@lvl{i}",   c.Level);
                cmd.Parameters.AddWithValue($"@leaf{i}",  c.IsLeaf);
                // A row without a Source is stored as "eBay", matching the column default.
                cmd.Parameters.AddWithValue($"@src{i}",   c.Source       ?? "eBay");
                cmd.Parameters.AddWithValue($"@uid{i}",   c.UserID);
            }
            cmd.CommandText = sb.ToString();
            // The command runs on the caller's already-open connection, which is owned and
            // disposed by the save method.
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Same multi-row INSERT pattern, targeting the store table's column names.
        /// </summary>
        private async Task InsertStoreCategoryBatchAsync(SqlConnection conn, List<EbayCategory> batch)
        {
            var sb = new StringBuilder(
                "INSERT INTO dbo.StoreCategories (CategoryID,Name,ParentID,Level,IsLeaf,UserID,AccountID,SyncedAt) VALUES ");
            var cmd = new SqlCommand { Connection = conn };

            for (int i = 0; i < batch.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append($"(@cid{i},@name{i},@pid{i},@lvl{i},@leaf{i},@uid{i},@aid{i},GETDATE())");
                var c = batch[i];
                // Null handling matches the eBay batch: empty strings for NOT NULL text and DBNull
                // for a missing parent.
                cmd.Parameters.AddWithValue($"@cid{i}",  c.CategoryId   ?? "");
                cmd.Parameters.AddWithValue($"@name{i}", c.CategoryName ?? "");
                cmd.Parameters.AddWithValue($"@pid{i}",  (object)c.ParentId ?? DBNull.Value);
                cmd.Parameters.AddWithValue($"@lvl{i}",  c.Level);
                cmd.Parameters.AddWithValue($"@leaf{i}", c.IsLeaf);
                cmd.Parameters.AddWithValue($"@uid{i}",  c.UserID);
                // AccountID is written here but has no counterpart in the eBay batch.
                cmd.Parameters.AddWithValue($"@aid{i}",  c.AccountID);
            }
            cmd.CommandText = sb.ToString();
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// A display item for a category picker. Only DisplayName raises PropertyChanged, so changes to
    /// other properties after binding are not pushed to the view.
    /// </summary>
    public class StoreCategoryItem : INotifyPropertyChanged
    {
        public string CategoryId    { get; set; }
        public string FullPath      { get; set; }
        /// <summary>
        /// Defaults to true, so an item is selectable unless it has a CategoryId and is explicitly
        /// marked as a non-leaf.
        /// </summary>
        public bool   IsLeaf        { get; set; } = true;
        // Selectable when it has no CategoryId or is a leaf
        public bool   IsSelectable  => CategoryId == null || IsLeaf;

        // Appearance
        public System.Windows.FontWeight              FontWeight { get; set; }
        /// <summary>
        /// Uses WPF types, so this class depends on the WPF assemblies.
        /// </summary>
        public System.Windows.Media.Brush             Foreground { get; set; }

        private string _displayName;
        public string DisplayName
        {
            get => _displayName;
            // The event is raised on every set, even when the value is unchanged.
            set { _displayName = value; OnPropertyChanged(nameof(DisplayName)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null-conditional invoke does nothing when no one is subscribed.
        /// </summary>
        private void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // Shows the full path
        public override string ToString() => FullPath;
    }

}
