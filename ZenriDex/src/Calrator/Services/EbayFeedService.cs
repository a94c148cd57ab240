/*
 * Fetches eBay's active-inventory report through the Sell Feed API and upserts each listing into
 * the local database for one user and account. RunAsync runs the stages in order: ensure the audit
 * table exists, get a token, create an inventory task, record it, poll until eBay finishes,
 * download and unzip the TSV if needed, then map rows and save them in batches. Each stage reports
 * through the three events and writes the task's status to dbo.EbayFeedTask, so failed, cancelled
 * and completed runs all leave a row. The result is the number of rows saved, or -1 on the failure
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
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
    public class EbayFeedService
    {
        private const string FeedBaseUrl = "https://api.ebay.com/sell/feed/v1";
        private const string FeedType = "LMS_ACTIVE_INVENTORY_REPORT";
        private const string SchemaVersion = "1.0";
        /// <summary>
        /// Polling every 30 s for up to 30 min gives a task at most about 60 status checks before
        /// it counts as timed out.
        /// </summary>
        private const int PollIntervalSecs = 30;
        private const int MaxPollMinutes = 30;
        /// <summary>
        /// Rows per SaveListingAsync call; 1,250 data rows would go out as 500, 500 and 250.
        /// </summary>
        private const int UpsertBatchSize = 500;

        // Required TSV columns — if ANY are missing the entire upsert aborts
        // to prevent writing garbage rows due to a schema drift.
        private static readonly string[] RequiredTsvColumns =
        {
            "ItemID", "Title", "StartPrice", "Quantity", "ConditionID"
        };

        // Optional columns — missing ones are tolerated; default values are used.
        private static readonly string[] OptionalTsvColumns =
        {
            "CustomLabel", "Format", "Currency", "Category",
            "ConditionDescription", "OfferId", "Duration"
        };

        /// <summary>
        /// Static, so every instance reuses one client and its StripContentLanguageHandler
        /// pipeline.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient(new StripContentLanguageHandler());

        private readonly EbayAccountContext _ctx;
        private readonly EbayTokenService   _tokenService;
        private readonly string             _connectionString;

        public event Action<string>              OnStatusUpdate;
        /// <summary>
        /// Arguments are rows saved so far, total data rows, and a display message.
        /// </summary>
        public event Action<int, int, string>    OnProgress;
        public event Action<string>              OnError;

        /// <summary>
        /// The token service is built from the same connection string and account, so tokens belong
        /// to the account whose listings are written.
        /// </summary>
        public EbayFeedService(string connectionString, EbayAccountContext ctx)
        {
            _connectionString = connectionString;
            _ctx              = ctx;
            _tokenService     = new EbayTokenService(connectionString, ctx);
        }

        // ── Primary entry point ──────────────────────────────────────────

        public async Task<int> RunAsync(CancellationToken ct = default)
        {
            // Runs first so RecordFeedTaskAsync can insert into dbo.EbayFeedTask on a fresh
            // database; errors here and in the token call are not caught and propagate to the
            // caller.
            await EnsureFeedTaskSchemaAsync();
            string token = await _tokenService.GetAccessTokenAsync();

            OnStatusUpdate?.Invoke("Feed API — Submitting inventory task...");

            // 1. Create the inventory task
            string taskId;
            try { taskId = await CreateInventoryTaskAsync(token, ct); }
            catch (Exception ex)
            {
                OnError?.Invoke("Failed to create feed task: " + ex.Message);
                return -1;
            }

            // Inserts the CREATED row that the later status updates depend on; a repeated task ID
            // would violate the primary key and throw out of RunAsync.
            await RecordFeedTaskAsync(taskId);
            OnStatusUpdate?.Invoke($"Feed API — Task {taskId} created. Waiting for eBay...");

            // 2. Poll until complete or timeout
            string downloadUrl;
            // Only cancellation is caught here; HTTP or JSON errors while polling propagate out of
            // RunAsync and leave the task row at CREATED.
            try   { downloadUrl = await PollUntilCompleteAsync(taskId, token, ct); }
            catch (OperationCanceledException) { await UpdateFeedTaskStatusAsync(taskId, "CANCELLED"); return -1; }

            // Null covers a timeout, an eBay FAILED status, a COMPLETED reply without a URL, and
            // cancellation seen by the loop condition rather than by Task.Delay.
            if (downloadUrl == null)
            {
                OnError?.Invoke($"Feed task {taskId} timed out or failed after {MaxPollMinutes} min.");
                await UpdateFeedTaskStatusAsync(taskId, "FAILED");
                return -1;
            }

            // 3. Download the gzipped TSV
            OnStatusUpdate?.Invoke("Feed API — Downloading inventory file...");
            List<string> lines;
            try   { lines = await DownloadFeedFileAsync(downloadUrl, token, ct); }
            catch (Exception ex)
            {
                OnError?.Invoke("Download failed: " + ex.Message);
                await UpdateFeedTaskStatusAsync(taskId, "FAILED");
                return -1;
            }

            // Blank lines are dropped during download, so fewer than two lines means there is at
            // most a header and no listings.
            if (lines == null || lines.Count < 2)
            {
                OnError?.Invoke("Feed file was empty or could not be parsed.");
                await UpdateFeedTaskStatusAsync(taskId, "FAILED");
                return -1;
            }

            // Example: 1,001 lines give 1,000 listings to report against.
            int totalRows = lines.Count - 1; // exclude header
            OnStatusUpdate?.Invoke($"Feed API — Processing {totalRows:N0} listings...");

            // 4. Parse TSV and bulk-upsert
            int upserted = await UpsertListingsAsync(lines, ct);

            // The count covers only rows in batches that saved; failed batches and rows without an
            // ItemID are left out, so it can be lower than totalRows.
            await MarkFeedTaskCompleteAsync(taskId, upserted);
            OnStatusUpdate?.Invoke($"✓ Feed sync complete — {upserted:N0} of {totalRows:N0} listings upserted.");
            return upserted;
        }

        // ── Create inventory task ────────────────────────────────────────

        private async Task<string> CreateInventoryTaskAsync(string token, CancellationToken ct)
        {
            // Serializes to {"feedType":"LMS_ACTIVE_INVENTORY_REPORT","schemaVersion":"1.0"}.
            var body = new { feedType = FeedType, schemaVersion = SchemaVersion };

            using (var request = new HttpRequestMessage(HttpMethod.Post, FeedBaseUrl + "/inventory_task"))
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8);
                // Replaces the text/plain type StringContent sets by default, so the body goes out
                // as JSON.
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                AddAuthHeader(request, token);

                var response  = await _http.SendAsync(request, ct);
                // The body is read before the status check so the failure message can include
                // eBay's error payload.
                string resp   = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception($"HTTP {(int)response.StatusCode}: {resp}");

                var json   = JObject.Parse(resp);
                // A 2xx reply without inventoryTaskId counts as a failure, because there would be
                // nothing to poll.
                string tid = json["inventoryTaskId"]?.Value<string>();
                if (string.IsNullOrEmpty(tid))
                    throw new Exception("Response missing inventoryTaskId: " + resp);

                return tid;
            }
        }

        // ── Poll until task completes ────────────────────────────────────

        private async Task<string> PollUntilCompleteAsync(string taskId, string token, CancellationToken ct)
        {
            // The deadline is fixed on entry; because the delay comes before each check, the first
            // status request goes out about 30 s after the task is created.
            DateTime deadline = DateTime.UtcNow.AddMinutes(MaxPollMinutes);

            while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                // Passing ct makes the delay throw OperationCanceledException on cancellation,
                // which RunAsync records as CANCELLED.
                await Task.Delay(TimeSpan.FromSeconds(PollIntervalSecs), ct);

                using (var request = new HttpRequestMessage(HttpMethod.Get,
                    FeedBaseUrl + "/inventory_task/" + taskId))
                {
                    AddAuthHeader(request, token);
                    var response = await _http.SendAsync(request, ct);
                    string resp  = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        // Non-2xx replies are reported and retried at the next interval until the
                        // deadline.
                        OnError?.Invoke($"Poll returned {(int)response.StatusCode} — retrying...");
                        continue;
                    }

                    var json   = JObject.Parse(resp);
                    string status = json["status"]?.Value<string>() ?? "UNKNOWN";

                    OnStatusUpdate?.Invoke($"Feed API — Task {taskId}: {status}");

                    switch (status)
                    {
                        // Falls back to a top-level href when resultFile.href is absent; with
                        // neither, the run ends as failed.
                        case "COMPLETED":
                            // resultFile is a downloadable file object, not a plain string.
                            // The URL lives at resultFile.href.
                            string dlUrl = json["resultFile"]?["href"]?.Value<string>()
                                        ?? json["href"]?.Value<string>();
                            if (!string.IsNullOrEmpty(dlUrl))
                                return dlUrl;

                            OnError?.Invoke($"Task COMPLETED but download URL not found in response.");
                            return null;

                        case "FAILED":
                            OnError?.Invoke($"Feed task {taskId} reported FAILED by eBay.");
                            return null;

                        default:
                            // Still running — refresh token on long waits
                            var elapsed = DateTime.UtcNow - deadline.AddMinutes(-MaxPollMinutes);
                            // elapsed is the time since polling began, the deadline minus 30 min.
                            // The token is refreshed on any poll whose whole-minute count divides
                            // by 15: at 15.4 min, (int)15 % 15 is 0, and with 30 s polls that
                            // minute usually matches twice. An elapsed of 0.5 min gives (int)0 and
                            // matches too. A failed refresh keeps the old token.
                            if (elapsed.TotalMinutes > 0 && (int)elapsed.TotalMinutes % 15 == 0)
                            {
                                try { token = await _tokenService.GetAccessTokenAsync(); }
                                catch { /* non-fatal */ }
                            }
                            break;
                    }
                }
            }

            // Reached when the deadline passes or when the loop check sees cancellation.
            return null; // timed out
        }

        // ── Download the result file ─────────────────────────────────────

        private async Task<List<string>> DownloadFeedFileAsync(string url, string token, CancellationToken ct)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                AddAuthHeader(request, token);
                // Decompression happens below and depends on the response's Content-Encoding
                // header.
                request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));

                // ResponseHeadersRead lets the body be read as a stream rather than buffered whole
                // before the method continues.
                var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Download failed — HTTP {(int)response.StatusCode}");

                using (var rawStream = await response.Content.ReadAsStreamAsync())
                {
                    // Decompress on the fly if the server returned gzip
                    Stream readStream = response.Content.Headers.ContentEncoding?.Contains("gzip") == true
                        ? new GZipStream(rawStream, CompressionMode.Decompress)
                        : rawStream;

                    var lines = new List<string>();
                    using (var reader = new StreamReader(readStream, Encoding.UTF8))
                    {
                        string line;
                        // Whitespace-only lines are dropped, so list positions don't match line
                        // numbers in the file.
                        while ((line = await reader.ReadLineAsync()) != null)
                            if (!string.IsNullOrWhiteSpace(line))
                                lines.Add(line);
                    }

                    return lines;
                }
            }
        }

        // ── TSV parsing and bulk upsert ──────────────────────────────────

        private async Task<int> UpsertListingsAsync(List<string> lines, CancellationToken ct)
        {
            // Guards direct callers; RunAsync already rejects this case.
            if (lines.Count < 2) return 0;

            // Parse header row
            var headers = lines[0].Split('\t');
            // Header names are trimmed and matched without regard to case, so "itemid" satisfies
            // the ItemID requirement.
            var idx     = BuildColumnIndex(headers); // column name → array index

            // ── Guard: abort if required columns are missing ──────────────
            // A header drift (eBay renamed or dropped a column) would cause
            // empty/default values to be written for every listing silently.
            var missingRequired  = new List<string>();
            var missingOptional  = new List<string>();
            foreach (var req in RequiredTsvColumns)
                if (!idx.ContainsKey(req)) missingRequired.Add(req);
            foreach (var opt in OptionalTsvColumns)
                if (!idx.ContainsKey(opt)) missingOptional.Add(opt);

            // Missing optional columns are only reported; MapTsvToListingRow falls back to
            // defaults for those fields.
            if (missingOptional.Count > 0)
                OnError?.Invoke($"Feed TSV schema drift — optional columns missing (non-fatal): {string.Join(", ", missingOptional)}");

            if (missingRequired.Count > 0)
            {
                OnError?.Invoke(
                    $"Feed TSV schema drift — REQUIRED columns missing: {string.Join(", ", missingRequired)}. " +
                    $"Known columns: {string.Join(", ", idx.Keys)}. " +
                    $"Aborting upsert — check eBay LMS report schema version.");
                // No rows are written when any required column is absent.
                return -1;
            }

            // Pre-load existing EbayItemIds to know which rows already exist
            var existingIds = await GetExistingEbayItemIdsAsync();

            var repo      = new ListingRepository(_connectionString, _ctx.UserId, _ctx.AccountId);
            int upserted  = 0;
            int total     = lines.Count - 1;
            var batch     = new List<ListingRow>(UpsertBatchSize);

            // Starts at 1 to skip the header; cancellation stops the loop between rows, and rows
            // already saved stay saved.
            for (int i = 1; i < lines.Count; i++)
            {
                if (ct.IsCancellationRequested) break;

                var row = MapTsvToListingRow(lines[i], idx);
                // Rows with an empty ItemID are skipped and never counted.
                if (row == null) continue;

                // Attach existing ListingID
                if (existingIds.TryGetValue(row.EbayItemId ?? "", out long existingId))
                    row.ListingId = existingId;

                batch.Add(row);

                // The final partial batch is flushed on the last line; any rows still queued when
                // the loop ends are flushed after it.
                bool isLastItem = (i == lines.Count - 1);
                bool batchFull  = batch.Count >= UpsertBatchSize;

                // Sends the batch when it reaches 500 rows or at the last line; 1,250 rows flush
                // after rows 500, 1,000 and 1,250.
                if (batchFull || isLastItem)
                {
                    try
                    {
                        await repo.SaveListingAsync(batch);
                        upserted += batch.Count;
                        OnProgress?.Invoke(upserted, total, $"Feed API — {upserted:N0} of {total:N0} listings upserted...");
                        OnStatusUpdate?.Invoke($"Upserting: {upserted:N0}/{total:N0}...");
                    }
                    catch (Exception ex)
                    {
                        // A failed batch is reported and dropped, not retried, and the loop
                        // continues with the next rows.
                        OnError?.Invoke($"Batch upsert failed near row {i}: {ex.Message}");
                    }
                    // Cleared whether or not the save succeeded, so a failed batch is never resent
                    // with the next one.
                    batch.Clear();
                }
            }

            // Rows remain here only when cancellation broke the loop, or when the last line
            // produced no row and so skipped the flush inside the loop.
            if (batch.Count > 0)
            {
                try
                {
                    await repo.SaveListingAsync(batch);
                    upserted += batch.Count;
                    OnProgress?.Invoke(upserted, total, $"Feed API — {upserted:N0} of {total:N0} listings upserted...");
                    OnStatusUpdate?.Invoke($"Upserting: {upserted:N0}/{total:N0}...");
                }
                catch (Exception ex)
                {
                    OnError?.Invoke($"Batch upsert failed on final batch: {ex.Message}");
                }
                batch.Clear();
            }

            return upserted;
        }

        // ── TSV → ListingRow mapping ─────────────────────────────────────

        private ListingRow MapTsvToListingRow(string line, Dictionary<string, int> idx)
        {
            // Split keeps empty fields, so column positions line up with the header even when
            // values are blank.
            var cols = line.Split('\t');

            // Returns null when the column is absent from the header or the row is too short, and
            // a trimmed string otherwise. The ?? defaults below apply only to null, so an empty
            // Currency cell gives "" and not "USD".
            string Get(string colName) =>
                idx.TryGetValue(colName, out int i) && i < cols.Length ? cols[i].Trim() : null;

            string itemId = Get("ItemID");
            if (string.IsNullOrEmpty(itemId)) return null;

            // StartPrice and Quantity are the TSV column names
            var row = new ListingRow
            {
                EbayItemId          = itemId,
                Sku                 = Get("CustomLabel") ?? "",
                Title               = Get("Title") ?? "",
                ListingType         = Get("Format") ?? "FixedPriceItem",
                Currency            = Get("Currency") ?? "USD",
                OfferId             = Get("OfferId"),
                UserID              = _ctx.UserId,
                AccountID           = _ctx.AccountId,
                IsSynced            = true,
                Status              = "Active",
                UpdatedAt           = DateTime.Now,
                ApiOrigin           = "Trading"
            };

            // NumberStyles.Any with the invariant culture accepts thousands separators, so
            // "1,234.50" parses as 1234.50; an unparsable price leaves Price at its default.
            if (decimal.TryParse(Get("StartPrice"), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out decimal price))
                row.Price = price;

            // Parsed with the current culture and the default integer style, so "1,000" fails and
            // Quantity keeps its default.
            if (int.TryParse(Get("Quantity"), out int qty))
                row.Quantity = qty;

            // Category is the TSV column name
            if (long.TryParse(Get("Category"), out long catId))
            { row.CategoryId = catId; row.EbayCategoryId = catId.ToString(); }

            // An unparsable ConditionID leaves ConditionId at its default even though the column
            // is required.
            if (int.TryParse(Get("ConditionID"), out int cid))
                row.ConditionId = cid;

            row.ConditionDescription = Get("ConditionDescription") ?? "";

            return row;
        }

        // ── Helpers ──────────────────────────────────────────────────────

        /// <summary>
        /// Builds a case-insensitive column-name → zero-based-index map from the
        /// TSV header row. This allows Get() to perform a direct array index lookup
        /// instead of an O(n) IndexOf scan per [Get()] call.
        /// </summary>
        private static Dictionary<string, int> BuildColumnIndex(string[] headers)
        {
            // A repeated header name overwrites the earlier entry, so the last such column wins.
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headers.Length; i++)
                dict[headers[i].Trim()] = i;
            return dict;
        }

        private static void AddAuthHeader(HttpRequestMessage request, string token)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        private async Task<Dictionary<string, long>> GetExistingEbayItemIdsAsync()
        {
            // Case-insensitive like the TSV lookups; if the table holds the same EbayItemId twice,
            // the ListingID read last is kept.
            var ids = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(
                    "SELECT EbayItemId, ListingID FROM dbo.Listing WHERE UserID=@uid AND AccountID=@aid AND EbayItemId IS NOT NULL", conn))
                {
                    cmd.Parameters.AddWithValue("@uid", _ctx.UserId);
                    cmd.Parameters.AddWithValue("@aid", _ctx.AccountId);
                    using (var r = await cmd.ExecuteReaderAsync())
                        while (await r.ReadAsync())
                            if (!r.IsDBNull(0)) ids[r.GetString(0)] = r.GetInt64(1);
                }
            }
            return ids;
        }

        // ── Feed task audit trail ────────────────────────────────────────

        private async Task EnsureFeedTaskSchemaAsync()
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                // Looks in sysobjects for a user table with this name and creates it only when
                // absent, so the call can run on every sync.
                using (var cmd = new SqlCommand(@"
                IF NOT EXISTS (
                    SELECT * FROM sysobjects WHERE name='EbayFeedTask' AND xtype='U'
                )
                BEGIN
                    CREATE TABLE dbo.EbayFeedTask (
                        FeedTaskId       NVARCHAR(100) NOT NULL PRIMARY KEY,
                        UserID           INT           NOT NULL,
                        AccountID        INT           NOT NULL,
                        Status           NVARCHAR(20)  NOT NULL DEFAULT 'CREATED',
                        ListingsUpserted INT           NULL,
                        CreatedAt        DATETIME      NOT NULL DEFAULT GETDATE(),
                        CompletedAt      DATETIME      NULL,
                        INDEX IX_EbayFeedTask_Account (UserID, AccountID)
                    );
                END", conn))
                    await cmd.ExecuteNonQueryAsync();
            }
        }

        private async Task RecordFeedTaskAsync(string taskId)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                // Status starts as CREATED, and CreatedAt uses the database server's clock.
                using (var cmd = new SqlCommand(@"
                INSERT INTO dbo.EbayFeedTask
                    (FeedTaskId, UserID, AccountID, Status, CreatedAt)
                VALUES
                    (@tid, @uid, @aid, 'CREATED', GETDATE())", conn))
                {
                    cmd.Parameters.AddWithValue("@tid", taskId);
                    cmd.Parameters.AddWithValue("@uid", _ctx.UserId);
                    cmd.Parameters.AddWithValue("@aid", _ctx.AccountId);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Used for the CANCELLED and FAILED paths; it leaves ListingsUpserted and CompletedAt
        /// untouched.
        /// </summary>
        private async Task UpdateFeedTaskStatusAsync(string taskId, string status)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.EbayFeedTask SET Status=@status WHERE FeedTaskId=@tid", conn))
                {
                    cmd.Parameters.AddWithValue("@status", status);
                    cmd.Parameters.AddWithValue("@tid", taskId);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Sets the final status, the count and the completion time in one statement.
        /// </summary>
        private async Task MarkFeedTaskCompleteAsync(string taskId, int upserted)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(@"
                UPDATE dbo.EbayFeedTask
                SET Status='COMPLETED',
                    ListingsUpserted=@count,
                    CompletedAt=GETDATE()
                WHERE FeedTaskId=@tid", conn))
                {
                    cmd.Parameters.AddWithValue("@count", upserted);
                    cmd.Parameters.AddWithValue("@tid", taskId);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
    }
}
