/*
 * Imports a seller's eBay listings into the SQL Server Listing and Pictures tables through the
 * eBay Trading API, in two passes. RunAllAsync first runs RunPass1Async. It pages through
 * GetSellerList, maps each Item element to an ImportListingRow, resolves its location, upserts the
 * rows, replaces their photos, and queues existing listings that still lack a description in
 * ImportCheckpoint. RunPass2Async then drains that queue with one GetItem call per item and writes
 * each description back to Listing. Outgoing calls pass through ThrottleAsync, which uses this
 * instance's timing fields, and repeated calls go through RetryWithBackoffAsync; results surface
 * only through OnProgress, OnError and OnStatusUpdate.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Calrator.Services;
using Calrator.Data;
using Calrator.Models;

namespace ZenriDex
{
    /// <summary>
    /// One instance serves one account context, and every database query filters by its UserId and
    /// AccountId. The throttle timestamp belongs to the instance, so two instances do not space
    /// their calls against each other.
    /// </summary>
    public class EbayBulkImportService
    {
        private const string BASE_URL = "https://api.ebay.com/sell/account/v1";
        /// <summary>
        /// Tuning values; the defaults serve direct callers and EbayImportServiceBuilder sets its own.
        /// </summary>
        public int PageSize { get; set; } = 200;
        /// <summary>
        /// Number of ImportCheckpoint rows Pass 2 loads per round; it is pasted into a TOP clause,
        /// and each row costs one GetItem call.
        /// </summary>
        public int DescBatchSize { get; set; } = 20;
        /// <summary>
        /// Reads and writes _currentThrottleMs directly, so the value set here is the minimum gap
        /// ThrottleAsync keeps between call starts; with the default 500, calls begin at least half
        /// a second apart.
        /// </summary>
        public int MinThrottleMs { get => _currentThrottleMs; set => _currentThrottleMs = value; }
        private const int MAX_THROTTLE_MS = 5000;
        /// <summary>
        /// Total tries RetryWithBackoffAsync makes; with 3, the waits between tries are about 2 and
        /// 4 seconds plus jitter, and no wait follows the last try.
        /// </summary>
        public int RetryAttempts { get; set; } = 3;
        /// <summary>
        /// Rows per MERGE statement in BatchSaveDescriptionsAsync and
        /// BatchMarkNeedsDescriptionAsync; at 50, a list of 120 items goes out as three statements
        /// of 50, 50 and 20 rows.
        /// </summary>
        public int CheckpointBatchSize { get; set; } = 50;
        /// <summary>
        /// When set, RunAllAsync stops after this long, as if cancelled.
        /// </summary>
        public TimeSpan? ImportTimeout { get; set; }

        /// <summary>
        /// One client for all instances, which lets HttpClient reuse its connections; each request
        /// sets its own headers, so no default headers are set here.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        private readonly EbayAccountContext _ctx;
        private readonly EbayTokenService _tokenService;
        private readonly EbayTradingService _trading;
        private readonly ItemLocationRepository _locationRepository;
        private readonly string _connectionString;

        /// <summary>
        /// Arguments are (done, total, message); total is 0 until page 1 or the pending count has
        /// been read.
        /// </summary>
        public event Action<int, int, string> OnProgress;
        public event Action<string> OnError;
        public event Action<string> OnStatusUpdate;
        public event Action<string> OnApiQuotaUpdate;

        /// <summary>
        /// Minimum spacing in milliseconds between call starts, exposed as MinThrottleMs and read
        /// on every ThrottleAsync call.
        /// </summary>
        private int _currentThrottleMs = 500;
        /// <summary>
        /// Start time of the most recent throttled call, shared by Pass 1 and Pass 2 because both
        /// run on this instance.
        /// </summary>
        private DateTime _lastApiCall = DateTime.MinValue;

        /// <summary>
        /// Null arguments or any blank Trading API credential throw before the token, trading and
        /// location services are built, so the credential headers set in CallTradingApiAsync have
        /// values when the instance is created.
        /// </summary>
        public EbayBulkImportService(string connectionString, EbayAccountContext ctx)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));

            if (string.IsNullOrWhiteSpace(EbayConstants.AppID) ||
                string.IsNullOrWhiteSpace(EbayConstants.DevID) ||
                string.IsNullOrWhiteSpace(EbayConstants.CertId) ||
                string.IsNullOrWhiteSpace(EbayConstants.SiteID))
            {
                throw new InvalidOperationException("EbayBulkImportService cannot start: one or more eBay Trading API credentials (AppID/ClientId, DevID, CertID/ClientSecret, SiteID) are missing from EbayConstants.");
            }

            _tokenService = new EbayTokenService(connectionString, ctx);
            _trading = new EbayTradingService(connectionString, ctx);
            _locationRepository = new ItemLocationRepository(connectionString);
        }

        /// <summary>
        /// Runs Pass 1 then Pass 2 under one token that combines the caller's token with the
        /// optional ImportTimeout. Failures are reported through events, not rethrown, so callers
        /// learn of completion, cancellation or failure only through OnStatusUpdate and OnError.
        /// </summary>
        public async Task RunAllAsync(CancellationToken ct = default)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // With ImportTimeout set to two hours, the linked token fires after two hours even if
            // the caller never cancels, and the rest of the run sees it the same way as a caller
            // cancellation.
            if (ImportTimeout.HasValue) timeout.CancelAfter(ImportTimeout.Value);
            // Reassigned so every later step, both passes included, observes the timeout as well
            // as the caller's token.
            ct = timeout.Token;
            try
            {
                await _trading.LogTradingApiUsageAsync("BEFORE import");
                OnProgress?.Invoke(0, 0, "Starting Pass 1 — importing listings...");
                int listingsImported = await RunPass1Async(ct);

                // Pass 1 can return normally after cancellation, so this check keeps Pass 2 from
                // starting; on this path no status update is raised.
                if (ct.IsCancellationRequested)
                    return;

                OnProgress?.Invoke(0, 0, $"Pass 1 complete — {listingsImported:N0} listings imported. Starting Pass 2 — fetching missing descriptions...");
                // Pause between passes; cancellation during it throws and lands in the
                // OperationCanceledException handler below.
                await Task.Delay(1000, ct);
                await RunPass2Async(ct);

                await _trading.LogTradingApiUsageAsync("AFTER import");
                OnStatusUpdate?.Invoke("Import completed successfully");
            }
            catch (OperationCanceledException)
            {
                // Also reached when ImportTimeout expires, because the linked token does not
                // distinguish the two causes.
                OnStatusUpdate?.Invoke("Import cancelled by user");
            }
            catch (Exception ex)
            {
                // Only the message is reported here; the stack trace and any inner exception are
                // not passed on.
                OnError?.Invoke($"Import failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Walks GetSellerList page by page and upserts every returned listing. The returned count
        /// includes both new and updated rows.
        /// </summary>
        public async Task<int> RunPass1Async(CancellationToken ct = default)
        {
            // Creates ImportCheckpoint and its index when absent, so
            // BatchMarkNeedsDescriptionAsync later has a table to merge into.
            await EnsureCheckpointSchemaAsync();
            int page = 1;
            int totalImported = 0;
            int totalUpdated = 0;
            int totalPages = 0;
            int totalCount = 0;

            // Loaded once before paging. It maps the eBay item ID, case-insensitively, to its
            // ListingID and to whether the stored description is empty; listings inserted during
            // this run are not added to it.
            var existing = await GetExistingEbayItemIdsAsync();

            OnProgress?.Invoke(0, 0, "Pass 1 — Connecting to eBay...");

            // The loop has three exits: cancellation, a page with no Item elements, or passing the
            // page count read from page 1.
            while (!ct.IsCancellationRequested)
            {
                // The " of N" part appears only after page 1 has reported TotalNumberOfPages.
                OnProgress?.Invoke(totalImported, totalCount, $"Pass 1 — Page {page}{(totalPages > 0 ? $" of {totalPages}" : "")} ({totalImported:N0} imported, {totalUpdated:N0} updated)");

                string xml;
                try
                {
                    // Only the first attempt is throttled; if it fails, the retries are spaced by
                    // RetryWithBackoffAsync's backoff delays.
                    await ThrottleAsync(ct);
                    string token = await _tokenService.GetAccessTokenAsync();
                    if (string.IsNullOrWhiteSpace(token))
                        throw new InvalidOperationException($"GetSellerList page {page} aborted: eBay access token is null or empty.");
                    // A network error, HTTP error status, unparseable XML or Ack=Failure all reach
                    // the catch below as exceptions from CallTradingApiAsync, sending the page
                    // into the retry path.
                    xml = await CallTradingApiAsync("GetSellerList", BuildGetSellerListXml(token, page), token);
                }
                catch (Exception ex)
                {
                    // After this failure RetryWithBackoffAsync tries up to RetryAttempts more times,
                    // so one page can cost up to RetryAttempts + 1 calls.
                    OnError?.Invoke($"Page {page} failed: {ex.Message}");
                    // The lambda fetches the token and rebuilds the request on every try, so each
                    // retry uses whatever token the token service returns at that moment.
                    var retryResult = await RetryWithBackoffAsync(async () =>
                    {
                        string token = await _tokenService.GetAccessTokenAsync();
                        if (string.IsNullOrWhiteSpace(token))
                            throw new InvalidOperationException($"GetSellerList retry for page {page}: eBay access token is null or empty.");
                        return await CallTradingApiAsync(
                            "GetSellerList",
                            BuildGetSellerListXml(token, page),
                            token);
                    }, "GetSellerList", ct);

                    // A page that fails every retry is not skipped: the exception ends Pass 1, and
                    // RunAllAsync reports it through OnError without running Pass 2.
                    if (retryResult.Success == false)
                    {
                        OnError?.Invoke($"Page {page} — giving up after retries. Aborting Pass 1.");
                        throw new InvalidOperationException(
                            $"GetSellerList failed permanently on page {page}: {retryResult.Exception?.Message ?? "unknown error"}",
                            retryResult.Exception);
                    }
                    xml = retryResult.Data;
                }

                var ns = (XNamespace)"urn:ebay:apis:eBLBaseComponents";
                // CallTradingApiAsync already parsed this body to check Ack; it is parsed again
                // here to read pagination and items.
                var doc = XDocument.Parse(xml);

                // Totals are read only from page 1; if TryParse fails they stay 0, and the page
                // check at the end of the loop then stops after page 1.
                if (page == 1)
                {
                    var pagination = doc.Root?.Element(ns + "PaginationResult");
                    int.TryParse(pagination?.Element(ns + "TotalNumberOfPages")?.Value, out totalPages);
                    int.TryParse(pagination?.Element(ns + "TotalNumberOfEntries")?.Value, out totalCount);
                    OnProgress?.Invoke(0, totalCount, $"Pass 1 — Found {totalCount:N0} active listings");
                }

                var items = doc.Root?.Element(ns + "ItemArray")?.Elements(ns + "Item");
                // An empty or missing ItemArray ends the loop even when totalPages says more pages
                // remain.
                if (items == null || !items.Any()) break;

                var batch = new List<ImportListingRow>();
                // Keys are the eBay item ID for new listings and "itemId|existing|listingId" for
                // existing ones; SavePhotosAsync uses only the text before the first "|", so both
                // forms address the same listing.
                var photosToSave = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                // Existing listings whose description is still missing; they become
                // ImportCheckpoint rows that Pass 2 drains.
                var toCheckpoint = new List<(string, long)>();
                var descriptionsToSave = new List<(long, string)>();

                foreach (var item in items)
                {
                    // Stops mid-page, but the rows gathered so far are still saved below before
                    // the while condition ends the pass.
                    if (ct.IsCancellationRequested) break;
                    var ebayItemId = item.Element(ns + "ItemID")?.Value;
                    // Items without an ItemID are skipped, since the merge, photos and checkpoint
                    // all key on that ID.
                    if (string.IsNullOrEmpty(ebayItemId)) continue;

                    var pics = item.Element(ns + "PictureDetails")?
                        .Elements(ns + "PictureURL")
                        .Select(p => p.Value)
                        .Where(v => !string.IsNullOrEmpty(v))
                        .ToList();

                    // For a known listing the row is mapped the same way as a new one, and the
                    // stored ListingID is copied onto it.
                    if (existing.TryGetValue(ebayItemId, out var existingItem))
                    {
                        var updateRow = MapToListingRow(item, ns);
                        updateRow.ListingId = existingItem.ListingId;
                        batch.Add(updateRow);

                        if (pics?.Count > 0)
                            photosToSave[$"{ebayItemId}|existing|{existingItem.ListingId}"] = pics;
                        // Queued for Pass 2 only when both the stored description and this
                        // response's description are empty; a listing whose page now carries a
                        // description receives it through SaveListingsAsync.
                        if (existingItem.NeedsDesc && string.IsNullOrEmpty(updateRow.Description))
                            toCheckpoint.Add((ebayItemId, existingItem.ListingId));
                        totalUpdated++;
                    }
                    else
                    {
                        // New listings are inserted by the MERGE in SaveListingsAsync and are not
                        // queued for Pass 2 here, even when the row's NeedsDesc is true.
                        var row = MapToListingRow(item, ns);
                        batch.Add(row);
                        if (pics?.Count > 0)
                            photosToSave[ebayItemId] = pics;
                    }
                }

                if (batch.Count > 0)
                {
                    // Locations are resolved first because ItemLocationId is one of the merged
                    // columns, and photos come after the MERGE because SavePhotosAsync looks up
                    // ListingID from the saved row.
                    await AssignImportedLocationsAsync(batch);
                    await SaveListingsAsync(batch);
                    await SavePhotosAsync(photosToSave);
                    // Counts every saved row, updates included: a page of 200 rows of which 150
                    // were already stored adds 200 here, while totalUpdated grows by 150.
                    totalImported += batch.Count;
                }
                if (descriptionsToSave.Count > 0)
                    await BatchSaveDescriptionsAsync(descriptionsToSave);
                if (toCheckpoint.Count > 0)
                    await BatchMarkNeedsDescriptionAsync(toCheckpoint);

                page++;
                batch.Clear();
                photosToSave.Clear();
                toCheckpoint.Clear();
                descriptionsToSave.Clear();

                // With totalPages 3, page becomes 4 after the third page and the loop ends without
                // a fourth request.
                if (page > totalPages)
                    break;
            }

            OnProgress?.Invoke(totalImported, totalCount, $"Pass 1 complete — {totalImported:N0} new listings, {totalUpdated:N0} updated");
            return totalImported;
        }

        /// <summary>
        /// Drains ImportCheckpoint rows with NeedsDesc=1 in batches of DescBatchSize, oldest
        /// first. Failed items keep NeedsDesc=1 and are picked again in the next batch. Returns the
        /// number of descriptions fetched.
        /// </summary>
        public async Task<int> RunPass2Async(CancellationToken ct = default)
        {
            int processed = 0;
            // Counted once at the start, so every later progress report uses this fixed total even
            // as rows are marked done.
            int pendingTotal = await GetPendingDescriptionCountAsync();

            OnProgress?.Invoke(0, pendingTotal, "Pass 2 — Fetching missing descriptions...");

            while (true)
            {
                if (ct.IsCancellationRequested) break;

                // Rows are re-read from the table each round instead of paged by offset, because
                // successful items leave the NeedsDesc=1 set once they are marked done.
                var batch = await GetPendingDescriptionBatchAsync(DescBatchSize);
                if (batch.Count == 0) break;

                // Snapshot for the check after the inner loop that stops Pass 2 when a whole batch
                // produced nothing.
                int processedBeforeBatch = processed;
                foreach (var (ebayItemId, listingId) in batch)
                {
                    if (ct.IsCancellationRequested) break;
                    try
                    {
                        // The throttle runs once per item; the tries inside RetryWithBackoffAsync
                        // are spaced only by its backoff delays.
                        await ThrottleAsync(ct);
                        var result = await RetryWithBackoffAsync(async () =>
                        {
                            string token = await _tokenService.GetAccessTokenAsync();
                            if (string.IsNullOrWhiteSpace(token))
                                throw new InvalidOperationException($"GetItem for {ebayItemId} aborted: eBay access token is null or empty.");
                            string getItemXml = BuildGetItemXml(token, ebayItemId);
                            return await CallTradingApiAsync(
                                "GetItem",
                                getItemXml,
                                token);
                        }, "GetItem", ct);

                        // The failure is reported and the item is left pending; continue skips the
                        // save and the checkpoint update.
                        if (!result.Success)
                        {
                            OnError?.Invoke($"Failed to fetch description for {ebayItemId} after retries: {result.Exception?.Message ?? "unknown error"}");
                            continue;
                        }

                        // A response without Item/Description yields an empty string, which is
                        // still saved and marked done, so such an item does not come back in later
                        // rounds.
                        string description = ExtractDescriptionFromResponse(result.Data);
                        await SaveDescriptionAsync(listingId, description);
                        // The description is written before the checkpoint is cleared; if this
                        // second step throws, the item stays pending and the next round fetches
                        // and writes it again.
                        await MarkDescriptionDoneAsync(ebayItemId);
                        processed++;
                        OnProgress?.Invoke(processed, pendingTotal, $"Pass 2 — {processed:N0} descriptions fetched");
                    }
                    catch (Exception ex)
                    {
                        OnError?.Invoke($"Failed to fetch description for {ebayItemId}: {ex.Message}");
                    }
                }

                // Items that keep failing stay pending; stop instead of fetching the same batch forever.
                if (processed == processedBeforeBatch) break;
            }

            OnProgress?.Invoke(processed, pendingTotal, $"Pass 2 complete — {processed:N0} descriptions fetched");
            return processed;
        }

        // ==============================================================
        // RATE LIMITING + RETRY
        // ==============================================================
        private async Task<string> CallTradingApiAsync(
            string callName,
            string xml,
            string token,
            [System.Runtime.CompilerServices.CallerMemberName] string requestedBy = null)
        {
            // GetItem requests are logged before any checks. requestedBy is filled in through
            // CallerMemberName, which for a call inside a lambda gives the name of the method
            // containing it, such as RunPass2Async.
            if (string.Equals(callName, "GetItem", StringComparison.OrdinalIgnoreCase))
            {
                EbayApiDiagnosticLogger.LogGetItem(
                    _ctx,
                    xml,
                    requestedBy,
                    "EbayBulkImportService");
            }

            // The token is not sent as a header; it is already embedded in xml, so this check only
            // rejects a body that was built with an empty token.
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException($"{callName} aborted: eBay access token is missing or empty.");

            // Every Trading API call posts XML to this one endpoint; the X-EBAY-API-CALL-NAME
            // header names the operation, and the site and app credentials travel as headers.
            var request = new HttpRequestMessage(HttpMethod.Post, "https://api.ebay.com/ws/api.dll")
            {
                Content = new StringContent(xml, Encoding.UTF8, "text/xml")
            };
            request.Headers.Add("X-EBAY-API-COMPATIBILITY-LEVEL", "1119");
            request.Headers.Add("X-EBAY-API-CALL-NAME", callName);
            request.Headers.Add("X-EBAY-API-SITEID", EbayConstants.SiteID);
            request.Headers.Add("X-EBAY-API-APP-NAME", EbayConstants.AppID);
            request.Headers.Add("X-EBAY-API-DEV-NAME", EbayConstants.DevID);
            request.Headers.Add("X-EBAY-API-CERT-NAME", EbayConstants.CertId);

            HttpResponseMessage response;
            string responseBody;
            try
            {
                // No cancellation token is passed, so a request already sent runs to completion
                // even when the import is cancelled.
                response = await _http.SendAsync(request);
                responseBody = await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                // The full exception, stack trace included, is reported, then rethrown unchanged
                // so the caller's retry handling still receives the original exception.
                OnError?.Invoke($"{callName} — network error: {ex}");
                throw;
            }

            // eBay Trading API signals application-level failure inside a HTTP 200 response,
            // not just on non-200 HTTP codes. We need to inspect the body directly.
            if (!response.IsSuccessStatusCode)
            {
                OnError?.Invoke($"{callName} — HTTP {(int)response.StatusCode} {response.StatusCode}. Response body: {Truncate(responseBody)}");
                throw new HttpRequestException($"{callName} failed with HTTP {response.StatusCode}: {Truncate(responseBody, 500)}");
            }

            XDocument responseDoc;
            try
            {
                responseDoc = XDocument.Parse(responseBody);
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"{callName} — response was not valid XML: {ex.Message}. Raw response: {Truncate(responseBody)}");
                throw new InvalidOperationException($"{callName} returned unparseable XML.", ex);
            }

            // The root must be named after the call, for example GetSellerListResponse for
            // GetSellerList; any other well-formed document is rejected.
            if (responseDoc.Root == null || responseDoc.Root.Name.LocalName != $"{callName}Response")
            {
                OnError?.Invoke($"{callName} — unexpected root element '{responseDoc.Root?.Name.LocalName ?? "<none>"}'. Raw response: {Truncate(responseBody)}");
                throw new InvalidOperationException($"{callName} returned an unexpected XML structure (expected root '{callName}Response').");
            }

            var ns = (XNamespace)"urn:ebay:apis:eBLBaseComponents";
            string ack = responseDoc.Root.Element(ns + "Ack")?.Value;

            // A missing Ack is treated like Failure, so a response that parsed but lacks the
            // status element is never returned as success.
            if (ack == "Failure" || ack == null)
            {
                // Each Errors entry contributes its LongMessage, or its ShortMessage when the long
                // one is absent; entries with neither are dropped.
                var errors = responseDoc.Root.Elements(ns + "Errors")
                    .Select(e => e.Element(ns + "LongMessage")?.Value ?? e.Element(ns + "ShortMessage")?.Value)
                    .Where(m => !string.IsNullOrEmpty(m))
                    .ToList();

                string errorDetail = errors.Count > 0 ? string.Join("; ", errors) : "no Ack/Errors element found in response";
                OnError?.Invoke($"{callName} — eBay returned Ack={ack ?? "<missing>"}: {errorDetail}. Raw response: {Truncate(responseBody)}");
                throw new InvalidOperationException($"{callName} failed: {errorDetail}");
            }

            // Warning responses are returned normally; only their LongMessage texts are surfaced,
            // so a Warning without any LongMessage raises no status update.
            if (ack == "Warning")
            {
                // Non-fatal, but still worth logging so the import screen can surface it.
                var warnings = responseDoc.Root.Elements(ns + "Errors")
                    .Select(e => e.Element(ns + "LongMessage")?.Value)
                    .Where(m => !string.IsNullOrEmpty(m));
                if (warnings.Any())
                {
                    OnStatusUpdate?.Invoke($"{callName} — completed with warnings: {string.Join("; ", warnings)}");
                }
            }

            // The raw body is returned, not the parsed document, so callers parse it again.
            return responseBody;
        }

        // Keeps log/error output readable when an eBay response is huge.
        private static string Truncate(string s, int maxLength = 2000)
            => string.IsNullOrEmpty(s) || s.Length <= maxLength ? s : s.Substring(0, maxLength) + "… (truncated)";

        /// <summary>
        /// Spaces calls by start time: with _currentThrottleMs at 500 and 200 ms since the last
        /// call it waits 300 ms, and after 600 ms it does not wait. The timestamp is taken after
        /// the wait, so the next gap counts from when this call was allowed to go.
        /// </summary>
        private async Task ThrottleAsync(CancellationToken ct)
        {
            var elapsed = DateTime.Now - _lastApiCall;
            var waitNeeded = _currentThrottleMs - (int)elapsed.TotalMilliseconds;
            if (waitNeeded > 0)
                await Task.Delay(waitNeeded, ct);
            _lastApiCall = DateTime.Now;
        }

        /// <summary>
        /// Runs apiCall up to RetryAttempts times and reports the result as a tuple. Failures
        /// come back as Success=false with the last exception, while cancellation during a delay
        /// throws.
        /// </summary>
        private async Task<(bool Success, string Data, Exception Exception)> RetryWithBackoffAsync(
            Func<Task<string>> apiCall, string callName, CancellationToken ct)
        {
            Exception lastException = null;
            // Every try, the first included, raises a "retry attempt" status; in Pass 1 these
            // follow a failed first call, while in Pass 2 this loop makes the item's only calls.
            for (int attempt = 1; attempt <= RetryAttempts; attempt++)
            {
                try
                {
                    OnStatusUpdate?.Invoke($"{callName} — retry attempt {attempt} of {RetryAttempts}...");
                    var result = await apiCall();
                    return (true, result, null);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    OnError?.Invoke($"{callName} — retry attempt {attempt} of {RetryAttempts} failed: {ex.Message}");
                    // No wait follows the final try; with RetryAttempts at 0 or less the loop
                    // never runs and the result is failure with a null exception.
                    if (attempt >= RetryAttempts)
                        break;
                    // Exponential backoff with up to one second of jitter: after try 1 it waits
                    // 2000 to 2999 ms, after try 2 it waits 4000 to 4999 ms.
                    int delayMs = (int)(Math.Pow(2, attempt) * 1000) + new Random().Next(0, 1000);
                    await Task.Delay(delayMs, ct);
                }
            }
            OnError?.Invoke($"{callName} — giving up after {RetryAttempts} attempts. Last error: {lastException?.Message}");
            return (false, null, lastException);
        }

        // ==============================================================
        // DATA MAPPING + DATABASE SAVE
        // ==============================================================
        private ImportListingRow MapToListingRow(XElement item, XNamespace ns)
        {
            // Every field is read with null-conditional access, so a missing element yields null
            // or a null parse result instead of an exception; of these fields,
            // AssignImportedLocationsAsync later changes only the location fields.
            var sellerProfiles = item.Element(ns + "SellerProfiles");
            var paymentProfile = sellerProfiles?.Element(ns + "SellerPaymentProfile");
            var shippingProfile = sellerProfiles?.Element(ns + "SellerShippingProfile");
            var returnProfile = sellerProfiles?.Element(ns + "SellerReturnProfile");
            var primaryCategory = item.Element(ns + "PrimaryCategory");
            var storefront = item.Element(ns + "Storefront");
            var sellingStatus = item.Element(ns + "SellingStatus");
            var bestOffer = item.Element(ns + "BestOfferDetails");
            var conditionId = item.Element(ns + "ConditionID")?.Value;
            var description = item.Element(ns + "Description")?.Value;
            var conditionName = item.Element(ns + "ConditionDisplayName")?.Value;
            var conditionDescription = item.Element(ns + "ConditionDescription")?.Value;
            var categoryId = primaryCategory?.Element(ns + "CategoryID")?.Value;
            var categoryName = primaryCategory?.Element(ns + "CategoryName")?.Value;
            var quantityTotal = ParseInt(item.Element(ns + "Quantity")?.Value);
            // SellingStatus/QuantitySold is preferred, with a top-level QuantitySold element as
            // the fallback.
            var quantitySold = ParseInt(sellingStatus?.Element(ns + "QuantitySold")?.Value) ?? ParseInt(item.Element(ns + "QuantitySold")?.Value);
            // Quantity holds eBay's total, so the available count subtracts sold units: total 10
            // and sold 3 give 7, sold 12 clamps to 0, and a missing total leaves null.
            var quantityAvailable = quantityTotal.HasValue ? Math.Max(0, quantityTotal.Value - (quantitySold ?? 0)) : (int?)null;
            // The current price may sit under SellingStatus or directly on the item; the chosen
            // element also supplies the currencyID fallback for Currency.
            var currentPriceElement = sellingStatus?.Element(ns + "CurrentPrice") ?? item.Element(ns + "CurrentPrice");
            var startPriceElement = item.Element(ns + "StartPrice");
            // The description fills both EbayDescription and Description, and NeedsDesc is true
            // when the response carried no description text. Currency falls back from the Currency
            // element to the currencyID attribute of the current price, then of the start price.
            // RawJSON stores the item's XML on one line.
            return new ImportListingRow
            {
                EbayItemId = item.Element(ns + "ItemID")?.Value,
                Sku = item.Element(ns + "SKU")?.Value,
                Title = item.Element(ns + "Title")?.Value,
                EbayDescription = description,
                Description = description,
                StartPrice = ParseDecimal(startPriceElement?.Value),
                CurrentPrice = ParseDecimal(currentPriceElement?.Value),
                Quantity = quantityAvailable,
                QuantitySold = quantitySold,
                CategoryId = categoryId,
                EbayCategoryId = categoryId,
                EbayCategoryName = categoryName,
                Condition = conditionId,
                ConditionId = ParseLong(conditionId),
                ConditionName = conditionName,
                ConditionDescription = conditionDescription,
                ItemSpecificsJson = BuildItemSpecificsJson(item.Element(ns + "ItemSpecifics"), ns),
                ItemConditionJson = BuildConditionJson(conditionId, conditionName, conditionDescription, ns),
                Country = item.Element(ns + "Country")?.Value,
                PostalCode = item.Element(ns + "PostalCode")?.Value,
                ItemLocation = item.Element(ns + "Location")?.Value,
                ItemLocationCity = item.Element(ns + "LocationDetails")?.Element(ns + "City")?.Value,
                ItemLocationState = item.Element(ns + "LocationDetails")?.Element(ns + "StateOrProvince")?.Value,
                ItemLocationId = null,
                Storefront = storefront?.Element(ns + "StoreURL")?.Value ?? storefront?.Value,
                StoreCategoryId = ParseLong(storefront?.Element(ns + "StoreCategoryID")?.Value),
                StoreCategoryName = storefront?.Element(ns + "StoreCategoryName")?.Value,
                ListingType = item.Element(ns + "ListingType")?.Value,
                ListingDuration = item.Element(ns + "ListingDuration")?.Value,
                Currency = item.Element(ns + "Currency")?.Value ?? GetCurrencyCode(currentPriceElement) ?? GetCurrencyCode(startPriceElement),
                BestOfferEnabled = ParseBool(bestOffer?.Element(ns + "BestOfferEnabled")?.Value),
                AutoAcceptPercent = ParseDecimal(bestOffer?.Element(ns + "AutoAcceptPercent")?.Value),
                AutoRejectPercent = ParseDecimal(bestOffer?.Element(ns + "AutoRejectPercent")?.Value),
                BuyItNowPrice = ParseDecimal(item.Element(ns + "BuyItNowPrice")?.Value),
                ReservePrice = ParseDecimal(item.Element(ns + "ReservePrice")?.Value),
                BestOfferAutoAcceptPrice = ParseDecimal(item.Element(ns + "ListingDetails")?.Element(ns + "BestOfferAutoAcceptPrice")?.Value),
                MinimumBestOfferPrice = ParseDecimal(item.Element(ns + "ListingDetails")?.Element(ns + "MinimumBestOfferPrice")?.Value),
                DispatchTimeMax = ParseInt(item.Element(ns + "DispatchTimeMax")?.Value),
                WeightLbs = ParseDecimal(item.Element(ns + "ShippingPackageDetails")?.Element(ns + "WeightMajor")?.Value),
                WeightOz = ParseDecimal(item.Element(ns + "ShippingPackageDetails")?.Element(ns + "WeightMinor")?.Value),
                SubTitle = item.Element(ns + "SubTitle")?.Value,
                CrossBorderTrade = string.Join(",", item.Elements(ns + "CrossBorderTrade").Select(x => x.Value).Where(x => !string.IsNullOrWhiteSpace(x))),
                CharityId = ParseLong(item.Element(ns + "Charity")?.Element(ns + "CharityID")?.Value),
                DonationPercent = ParseDecimal(item.Element(ns + "Charity")?.Element(ns + "DonationPercent")?.Value),
                ShippingPolicyId = ParseLong(shippingProfile?.Element(ns + "ShippingProfileID")?.Value),
                ShippingPolicyName = shippingProfile?.Element(ns + "ShippingProfileName")?.Value,
                PaymentPolicyId = ParseLong(paymentProfile?.Element(ns + "PaymentProfileID")?.Value),
                PaymentPolicyName = paymentProfile?.Element(ns + "PaymentProfileName")?.Value,
                ReturnPolicyId = ParseLong(returnProfile?.Element(ns + "ReturnProfileID")?.Value),
                ReturnPolicyName = returnProfile?.Element(ns + "ReturnProfileName")?.Value,
                BiddingDetails = ParseInt(sellingStatus?.Element(ns + "BidCount")?.Value),
                WatchCount = ParseInt(item.Element(ns + "WatchCount")?.Value),
                EndTime = ParseDateTime(item.Element(ns + "EndTime")?.Value),
                Status = NormalizeImportedStatus(sellingStatus?.Element(ns + "ListingStatus")?.Value),
                IsSynced = true,
                ApiOrigin = "eBay",
                LastSyncedAt = DateTime.Now,
                ScheduledAt = ParseDateTime(item.Element(ns + "ListingDetails")?.Element(ns + "ScheduleTime")?.Value),
                IsArchived = false,
                HasGalleryPictureError = false,
                RawJSON = item.ToString(SaveOptions.DisableFormatting),
                UserId = _ctx.UserId,
                AccountId = _ctx.AccountId,
                CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.Now,
                NeedsDesc = string.IsNullOrEmpty(description)
            };
        }

        /// <summary>
        /// Returns null when the element or its currencyID attribute is absent, letting the ??
        /// chain in MapToListingRow try the next source.
        /// </summary>
        private static string GetCurrencyCode(XElement element)
        {
            return element?.Attribute("currencyID")?.Value;
        }

        /// <summary>
        /// Builds a JSON object by hand from NameValueList entries: Name Color with values Red and
        /// Blue becomes {"Color":["Red","Blue"]}. It returns null only when ItemSpecifics is
        /// absent; an element with no usable entries gives {}.
        /// </summary>
        private static string BuildItemSpecificsJson(XElement itemSpecifics, XNamespace ns)
        {
            if (itemSpecifics == null)
                return null;

            var parts = new List<string>();
            foreach (var entry in itemSpecifics.Elements(ns + "NameValueList"))
            {
                var name = entry.Element(ns + "Name")?.Value;
                // Entries without a Name are dropped, because the name becomes the JSON key.
                if (string.IsNullOrEmpty(name))
                    continue;

                var values = entry.Elements(ns + "Value")
                    .Select(v => JsonQuote(v.Value))
                    .ToList();

                // A Name with no Value elements gets [""], so the key still appears with a
                // one-element array.
                if (values.Count == 0)
                    values.Add(JsonQuote(string.Empty));

                parts.Add(JsonQuote(name) + ":[" + string.Join(",", values) + "]");
            }

            return "{" + string.Join(",", parts) + "}";
        }

        private static string BuildConditionJson(string conditionId, string conditionName, string conditionDescription, XNamespace ns)
        {
            // Returns null only when all three parts are empty; otherwise each part goes through
            // JsonQuote, so a missing ID is written as "ConditionID":null.
            if (string.IsNullOrEmpty(conditionId) && string.IsNullOrEmpty(conditionName) && string.IsNullOrEmpty(conditionDescription))
                return null;

            return "{\"ConditionID\":" + JsonQuote(conditionId)
                + ",\"ConditionName\":" + JsonQuote(conditionName)
                + ",\"ConditionDescription\":" + JsonQuote(conditionDescription) + "}";
        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added for quotes and control characters
        /// are not escaped again; the text a"b comes out as "a\"b". A null value becomes the
        /// unquoted JSON literal null.
        /// </summary>
        private static string JsonQuote(string value)
        {
            if (value == null)
                return "null";

            return "\"" + value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t") + "\"";
        }

        /// <summary>
        /// Both CREATE statements run only when the table or index is missing, so calling this at
        /// the start of every Pass 1 changes nothing after the first run. The primary key allows
        /// one checkpoint row per user, account and eBay item, which the MERGE in
        /// BatchMarkNeedsDescriptionAsync matches on.
        /// </summary>
        private async Task EnsureCheckpointSchemaAsync()
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME='ImportCheckpoint')
                CREATE TABLE ImportCheckpoint (
                    UserID     INT          NOT NULL,
                    AccountID  INT          NOT NULL,
                    EbayItemId NVARCHAR(50) NOT NULL,
                    ListingId  BIGINT       NOT NULL,
                    NeedsDesc  BIT          NOT NULL DEFAULT 1,
                    CreatedAt  DATETIME     NOT NULL DEFAULT GETDATE(),
                    PRIMARY KEY (UserID, AccountID, EbayItemId)
                );

                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_ImportCheckpoint_Checkpoint')
                CREATE INDEX IX_ImportCheckpoint_Checkpoint ON ImportCheckpoint(UserID, AccountID, NeedsDesc);
            ", conn);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Case-insensitive set of the Listing table's column names, so SaveListingsAsync can match
        /// them against its mapping keys regardless of letter case.
        /// </summary>
        private async Task<HashSet<string>> GetListingColumnsAsync(SqlConnection conn)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = new SqlCommand(@"
                SELECT COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_NAME='Listing'", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                result.Add(reader.GetString(0));
            }
            return result;
        }

        /// <summary>
        /// Rewrites the rows in place before they are saved, with one repository call per row that
        /// has any location data. Rows with no postal code, country, location text or city get no
        /// ItemLocationId. Otherwise the repository's stored location replaces all six location
        /// fields, so rows sharing a location carry identical values; a null result keeps the
        /// parsed values.
        /// </summary>
        private async Task AssignImportedLocationsAsync(List<ImportListingRow> listings)
        {
            if (listings == null || listings.Count == 0)
                return;

            foreach (var listing in listings)
            {
                if (string.IsNullOrWhiteSpace(listing.PostalCode) &&
                    string.IsNullOrWhiteSpace(listing.Country) &&
                    string.IsNullOrWhiteSpace(listing.ItemLocation) &&
                    string.IsNullOrWhiteSpace(listing.ItemLocationCity))
                    continue;

                var location = await _locationRepository.GetOrCreateByPostalAsync(
                    listing.UserId,
                    listing.AccountId,
                    listing.ItemLocation,
                    listing.ItemLocationCity,
                    listing.ItemLocationState,
                    listing.PostalCode,
                    listing.Country);

                if (location != null)
                {
                    listing.ItemLocationId = location.LocationID;
                    listing.ItemLocation = location.LocationName;
                    listing.ItemLocationCity = location.City;
                    listing.ItemLocationState = location.State;
                    listing.PostalCode = location.PostalCode;
                    listing.Country = location.Country;
                }
            }
        }

        /// <summary>
        /// Upserts rows in chunks of 25, one MERGE per chunk, keyed on EbayItemId, UserID and
        /// AccountID. Only mapped columns that exist in the Listing table are written, so a mapped
        /// column absent from the table is left out, but the three key columns are required.
        /// </summary>
        private async Task SaveListingsAsync(List<ImportListingRow> listings)
        {
            if (listings == null || listings.Count == 0)
                return;

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            var listingColumns = await GetListingColumnsAsync(conn);
            // Maps column name to value getter. Price takes CurrentPrice and falls back to
            // StartPrice, CategoryName reuses EbayCategoryName, and BestOfferEnabled writes false
            // instead of null. CreatedAt is not mapped, so this statement never sets it.
            var values = new Dictionary<string, Func<ImportListingRow, object>>(StringComparer.OrdinalIgnoreCase)
            {
                ["EbayItemId"] = x => x.EbayItemId,
                ["UserID"] = x => x.UserId,
                ["AccountID"] = x => x.AccountId,
                ["Title"] = x => x.Title,
                ["Description"] = x => x.Description,
                ["Price"] = x => x.CurrentPrice ?? x.StartPrice,
                ["Quantity"] = x => x.Quantity,
                ["QuantitySold"] = x => x.QuantitySold,
                ["DispatchTimeMax"] = x => x.DispatchTimeMax,
                ["WeightLbs"] = x => x.WeightLbs,
                ["WeightOz"] = x => x.WeightOz,
                ["EbayCategoryId"] = x => x.EbayCategoryId,
                ["EbayCategoryName"] = x => x.EbayCategoryName,
                ["CategoryID"] = x => x.CategoryId,
                ["CategoryName"] = x => x.EbayCategoryName,
                ["Sku"] = x => x.Sku,
                ["ConditionID"] = x => x.ConditionId,
                ["ConditionName"] = x => x.ConditionName,
                ["ConditionDescription"] = x => x.ConditionDescription,
                ["ItemSpecificsJson"] = x => x.ItemSpecificsJson,
                ["ItemConditionJson"] = x => x.ItemConditionJson,
                ["Country"] = x => x.Country,
                ["PostalCode"] = x => x.PostalCode,
                ["ItemLocation"] = x => x.ItemLocation,
                ["ItemLocationCity"] = x => x.ItemLocationCity,
                ["ItemLocationState"] = x => x.ItemLocationState,
                ["ItemLocationId"] = x => x.ItemLocationId,
                ["StoreCategoryID"] = x => x.StoreCategoryId,
                ["StoreCategoryName"] = x => x.StoreCategoryName,
                ["Storefront"] = x => x.Storefront,
                ["ShippingPolicyId"] = x => x.ShippingPolicyId,
                ["ShippingPolicyName"] = x => x.ShippingPolicyName,
                ["PaymentPolicyId"] = x => x.PaymentPolicyId,
                ["PaymentPolicyName"] = x => x.PaymentPolicyName,
                ["ReturnPolicyId"] = x => x.ReturnPolicyId,
                ["ReturnPolicyName"] = x => x.ReturnPolicyName,
                ["ListingType"] = x => x.ListingType,
                ["ListingDuration"] = x => x.ListingDuration,
                ["Currency"] = x => x.Currency,
                ["BestOfferEnabled"] = x => x.BestOfferEnabled ?? false,
                ["AutoAcceptPercent"] = x => x.AutoAcceptPercent,
                ["AutoRejectPercent"] = x => x.AutoRejectPercent,
                ["BuyItNowPrice"] = x => x.BuyItNowPrice,
                ["ReservePrice"] = x => x.ReservePrice,
                ["BestOfferAutoAcceptPrice"] = x => x.BestOfferAutoAcceptPrice,
                ["MinimumBestOfferPrice"] = x => x.MinimumBestOfferPrice,
                ["EndTime"] = x => x.EndTime,
                ["BiddingDetails"] = x => x.BiddingDetails,
                ["WatchCount"] = x => x.WatchCount,
                ["OfferId"] = x => x.OfferId,
                ["IsSynced"] = x => x.IsSynced,
                ["RawJSON"] = x => x.RawJSON,
                ["SubTitle"] = x => x.SubTitle,
                ["CrossBorderTrade"] = x => x.CrossBorderTrade,
                ["CharityId"] = x => x.CharityId,
                ["DonationPercent"] = x => x.DonationPercent,
                ["ApiOrigin"] = x => x.ApiOrigin,
                ["LastSyncedAt"] = x => x.LastSyncedAt,
                ["Status"] = x => x.Status,
                ["ScheduledAt"] = x => x.ScheduledAt,
                ["IsArchived"] = x => x.IsArchived,
                ["HasGalleryPictureError"] = x => x.HasGalleryPictureError,
                ["UpdatedAt"] = x => x.UpdatedAt
            };

            // Keeps the mapping's order, which fixes both the parameter numbering and the column
            // lists built below.
            var columns = values.Keys.Where(listingColumns.Contains).ToList();
            if (!columns.Contains("EbayItemId", StringComparer.OrdinalIgnoreCase) ||
                !columns.Contains("UserID", StringComparer.OrdinalIgnoreCase) ||
                !columns.Contains("AccountID", StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Listing table is missing one of the required key columns: EbayItemId, UserID, AccountID.");
            }

            // 25 rows times at most 63 mapped columns is 1,575 parameters, below SQL Server's
            // limit of 2,100 parameters per command.
            for (int start = 0; start < listings.Count; start += 25)
            {
                var chunk = listings.Skip(start).Take(25).ToList();
                var sb = new StringBuilder("MERGE INTO Listing AS t USING (VALUES ");
                for (int i = 0; i < chunk.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append("(");
                    for (int col = 0; col < columns.Count; col++)
                    {
                        if (col > 0) sb.Append(",");
                        // Parameters are named by row and column: the third column of the second
                        // row is @p1_2.
                        sb.Append($"@p{i}_{col}");
                    }
                    sb.Append(")");
                }
                sb.Append(") AS s(");
                sb.Append(string.Join(",", columns.Select(c => $"[{c}]")));
                sb.Append(") ON t.[EbayItemId]=s.[EbayItemId] AND t.[UserID]=s.[UserID] AND t.[AccountID]=s.[AccountID] ");
                var keyColumns = new HashSet<string>(new[] { "EbayItemId", "UserID", "AccountID" }, StringComparer.OrdinalIgnoreCase);
                // The key columns identify the row and are never overwritten on a match.
                var updateColumns = columns.Where(c => !keyColumns.Contains(c) && !c.Equals("ListingID", StringComparison.OrdinalIgnoreCase) && !c.Equals("CreatedAt", StringComparison.OrdinalIgnoreCase)).ToList();
                if (updateColumns.Count > 0)
                {
                    sb.Append("WHEN MATCHED THEN UPDATE SET ");
                    // COALESCE keeps the stored value when the incoming one is null, so a field
                    // missing from this import, such as an absent SubTitle, does not erase what is
                    // already saved.
                    sb.Append(string.Join(",", updateColumns.Select(c => $"t.[{c}] = COALESCE(s.[{c}], t.[{c}] )")));
                    sb.Append(" ");
                }
                sb.Append("WHEN NOT MATCHED THEN INSERT (");
                sb.Append(string.Join(",", columns.Select(c => $"[{c}]")));
                sb.Append(") VALUES (");
                sb.Append(string.Join(",", columns.Select(c => $"s.[{c}]")));
                sb.Append(");");
                using var cmd = new SqlCommand(sb.ToString(), conn);
                for (int i = 0; i < chunk.Count; i++)
                {
                    for (int col = 0; col < columns.Count; col++)
                    {
                        var value = values[columns[col]](chunk[i]);
                        // null becomes DBNull.Value, which ADO.NET needs to send SQL NULL;
                        // AddWithValue infers each parameter's SQL type from the value.
                        cmd.Parameters.AddWithValue($"@p{i}_{col}", value ?? DBNull.Value);
                    }
                }
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Replaces each listing's photos: deletes its Pictures rows, then inserts each distinct
        /// URL. ListingID is looked up from Listing by eBay item ID, so this must run after
        /// SaveListingsAsync; if no row matches, the DELETE removes nothing and each INSERT ...
        /// SELECT inserts nothing.
        /// </summary>
        private async Task SavePhotosAsync(Dictionary<string, List<string>> photos)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            foreach (var kvp in photos)
            {
                // The key "123|existing|45" yields "123"; a new-item key has no "|" and is used
                // whole.
                var ebayItemId = kvp.Key.Split('|')[0];
                using (var delete = new SqlCommand(@"
                    DELETE FROM Pictures
                    WHERE ListingID = (SELECT TOP 1 ListingID FROM Listing WHERE EbayItemId=@id AND UserID=@uid AND AccountID=@aid)
                ", conn))
                {
                    delete.Parameters.AddWithValue("@id", ebayItemId);
                    delete.Parameters.AddWithValue("@uid", _ctx.UserId);
                    delete.Parameters.AddWithValue("@aid", _ctx.AccountId);
                    await delete.ExecuteNonQueryAsync();
                }

                // URLs that differ only in letter case count as one; the first occurrence is kept,
                // in the order eBay listed them.
                foreach (var url in kvp.Value.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    using var insert = new SqlCommand(@"
                        INSERT INTO Pictures (ListingID, EbayUrl)
                        SELECT TOP 1 ListingID, @url FROM Listing WHERE EbayItemId=@id AND UserID=@uid AND AccountID=@aid
                    ", conn);
                    insert.Parameters.AddWithValue("@url", url);
                    insert.Parameters.AddWithValue("@id", ebayItemId);
                    insert.Parameters.AddWithValue("@uid", _ctx.UserId);
                    insert.Parameters.AddWithValue("@aid", _ctx.AccountId);
                    await insert.ExecuteNonQueryAsync();
                }
            }
        }

        // ==============================================================
        // API BUILDERS
        // ==============================================================
        private string BuildGetSellerListXml(string token, int page)
        {
            // EndTimeFrom and EndTimeTo limit GetSellerList to listings ending between now and 30
            // days ahead, in UTC with the round-trip "O" format. Both are recomputed for every
            // page, so the window moves slightly between pages of one run.
            var endTimeFrom = DateTime.UtcNow;
            var endTimeTo = DateTime.UtcNow.AddDays(30);

            // DetailLevel ItemReturnDescription requests full item data, descriptions included,
            // within the page itself, so Pass 1 can fill descriptions without a GetItem call per
            // item.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
                <GetSellerListRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
                    <RequesterCredentials><eBayAuthToken>{token}</eBayAuthToken></RequesterCredentials>
                    <Pagination><EntriesPerPage>{PageSize}</EntriesPerPage><PageNumber>{page}</PageNumber></Pagination>
                    <DetailLevel>ItemReturnDescription</DetailLevel>
                    <IncludeWatchCount>true</IncludeWatchCount>
                    <EndTimeFrom>{endTimeFrom:O}</EndTimeFrom>
                    <EndTimeTo>{endTimeTo:O}</EndTimeTo>
                </GetSellerListRequest>";
        }

        /// <summary>
        /// IncludeSelector asks GetItem for details and the description, though only the
        /// description is read back by ExtractDescriptionFromResponse. The item ID is XML-escaped
        /// before it is placed in the element.
        /// </summary>
        private string BuildGetItemXml(string token, string itemId)
        {
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
                <GetItemRequest xmlns=""urn:ebay:apis:eBLBaseComponents"">
                    <RequesterCredentials><eBayAuthToken>{token}</eBayAuthToken></RequesterCredentials>
                    <ItemID>{EscapeXml(itemId)}</ItemID>
                    <IncludeSelector>Details,Description</IncludeSelector>
                </GetItemRequest>";
        }

        /// <summary>
        /// Returns an empty string instead of null when Item or Description is missing; the body
        /// was already parsed once in CallTradingApiAsync before reaching here.
        /// </summary>
        private string ExtractDescriptionFromResponse(string responseXml)
        {
            var ns = (XNamespace)"urn:ebay:apis:eBLBaseComponents";
            var doc = XDocument.Parse(responseXml);
            return doc.Root?.Element(ns + "Item")?.Element(ns + "Description")?.Value ?? "";
        }

        /// <summary>
        /// One entry per listing of this account, with NeedsDesc computed in SQL as 1 for a NULL or
        /// empty Description. GetInt64 expects ListingID as BIGINT, and GetInt32 matches the CASE
        /// result type. A duplicate item ID keeps the last row read.
        /// </summary>
        private async Task<Dictionary<string, (long ListingId, bool NeedsDesc)>> GetExistingEbayItemIdsAsync()
        {
            var ids = new Dictionary<string, (long, bool)>(StringComparer.OrdinalIgnoreCase);
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(@"
                SELECT EbayItemId, ListingID,
                       CASE WHEN Description IS NULL OR Description = '' THEN 1 ELSE 0 END AS NeedsDesc
                FROM Listing
                WHERE UserID=@uid AND AccountID=@aid", conn);
            cmd.Parameters.AddWithValue("@uid", _ctx.UserId);
            cmd.Parameters.AddWithValue("@aid", _ctx.AccountId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                ids[r.GetValue(0).ToString()] = (r.GetInt64(1), r.GetInt32(2) == 1);
            return ids;
        }

        /// <summary>
        /// COUNT(*) returns an int, hence the direct cast; the count is a snapshot used only for
        /// progress totals.
        /// </summary>
        private async Task<int> GetPendingDescriptionCountAsync()
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(@"
                SELECT COUNT(*) FROM ImportCheckpoint
                WHERE UserID=@uid AND AccountID=@aid AND NeedsDesc=1", conn);
            cmd.Parameters.AddWithValue("@uid", _ctx.UserId);
            cmd.Parameters.AddWithValue("@aid", _ctx.AccountId);
            return (int)(await cmd.ExecuteScalarAsync() ?? 0);
        }

        /// <summary>
        /// batchSize is concatenated into TOP as an integer, while user and account go in as
        /// parameters; ordering by CreatedAt serves the oldest checkpoint rows first.
        /// </summary>
        private async Task<List<(string EbayItemId, long ListingId)>> GetPendingDescriptionBatchAsync(int batchSize)
        {
            var result = new List<(string, long)>();
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(@"
                SELECT TOP " + batchSize + @" EbayItemId, ListingId
                FROM ImportCheckpoint
                WHERE UserID=@uid AND AccountID=@aid AND NeedsDesc=1
                ORDER BY CreatedAt ASC", conn);
            cmd.Parameters.AddWithValue("@uid", _ctx.UserId);
            cmd.Parameters.AddWithValue("@aid", _ctx.AccountId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Add((r.GetValue(0).ToString(), r.GetInt64(1)));
            return result;
        }

        /// <summary>
        /// Writes one description by ListingID and stamps UpdatedAt with the server's time; an ID
        /// with no matching row updates nothing.
        /// </summary>
        private async Task SaveDescriptionAsync(long listingId, string description)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(@"
                UPDATE Listing SET Description=@desc, UpdatedAt=GETDATE() WHERE ListingID=@id", conn);
            cmd.Parameters.AddWithValue("@desc", (object)description ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", listingId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Sets Description by ListingID in chunks of CheckpointBatchSize. Ids with no matching
        /// row are ignored.
        /// </summary>
        private async Task BatchSaveDescriptionsAsync(List<(long ListingId, string Description)> items)
        {
            if (items.Count == 0) return;

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            int batchSize = CheckpointBatchSize;
            for (int i = 0; i < items.Count; i += batchSize)
            {
                var chunk = items.Skip(i).Take(batchSize).ToList();
                var sb = new StringBuilder(@"
                    MERGE INTO Listing t USING (VALUES ");
                for (int j = 0; j < chunk.Count; j++)
                {
                    if (j > 0) sb.Append(",");
                    sb.Append($"(@id{j}, @desc{j})");
                }
                sb.Append(@") AS s(ListingId, Description)
                    ON t.ListingID = s.ListingId
                    WHEN MATCHED THEN UPDATE SET Description=s.Description, UpdatedAt=GETDATE();");
                // Two parameters per row, @idN and @descN, matching the VALUES list built above;
                // the MERGE has only a MATCHED branch, so it never inserts.
                using var cmd = new SqlCommand(sb.ToString(), conn);
                for (int j = 0; j < chunk.Count; j++)
                {
                    cmd.Parameters.AddWithValue($"@id{j}", chunk[j].ListingId);
                    cmd.Parameters.AddWithValue($"@desc{j}", (object)chunk[j].Description ?? DBNull.Value);
                }
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Clears the flag but keeps the row, so a later Pass 1 can set it back to 1 through
        /// BatchMarkNeedsDescriptionAsync.
        /// </summary>
        private async Task MarkDescriptionDoneAsync(string ebayItemId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(@"
                UPDATE ImportCheckpoint SET NeedsDesc=0
                WHERE UserID=@uid AND AccountID=@aid AND EbayItemId=@id", conn);
            cmd.Parameters.AddWithValue("@uid", _ctx.UserId);
            cmd.Parameters.AddWithValue("@aid", _ctx.AccountId);
            cmd.Parameters.AddWithValue("@id", ebayItemId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Upserts checkpoint rows with NeedsDesc=1: a known item is flagged again and its
        /// ListingId refreshed, while a new one is inserted with the current time. CreatedAt is
        /// left unchanged on a match, so a re-flagged item keeps its original place in Pass 2's
        /// oldest-first order.
        /// </summary>
        private async Task BatchMarkNeedsDescriptionAsync(List<(string EbayItemId, long ListingId)> items)
        {
            if (items.Count == 0) return;

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            int batchSize = CheckpointBatchSize;
            for (int i = 0; i < items.Count; i += batchSize)
            {
                var chunk = items.Skip(i).Take(batchSize).ToList();
                using var cmd = new SqlCommand("", conn);
                var sb = new StringBuilder(@"
                    MERGE INTO ImportCheckpoint t USING (VALUES");
                for (int j = 0; j < chunk.Count; j++)
                {
                    if (j > 0) sb.Append(",");
                    sb.Append($"(@uid{j}, @aid{j}, @id{j}, @lid{j})");
                }
                sb.Append(@") AS s(UserID, AccountID, EbayItemId, ListingId)
                ON t.UserID = s.UserID AND t.AccountID = s.AccountID AND t.EbayItemId = s.EbayItemId
                WHEN MATCHED THEN UPDATE SET NeedsDesc=1, ListingId=s.ListingId
                WHEN NOT MATCHED THEN INSERT (UserID, AccountID, EbayItemId, ListingId, NeedsDesc, CreatedAt)
                VALUES (s.UserID, s.AccountID, s.EbayItemId, s.ListingId, 1, GETDATE());");
                cmd.CommandText = sb.ToString();
                for (int j = 0; j < chunk.Count; j++)
                {
                    // Four parameters per row; the user and account values repeat on every row
                    // because the VALUES list carries them as columns for the MERGE match.
                    cmd.Parameters.AddWithValue($"@uid{j}", _ctx.UserId);
                    cmd.Parameters.AddWithValue($"@aid{j}", _ctx.AccountId);
                    cmd.Parameters.AddWithValue($"@id{j}", chunk[j].EbayItemId);
                    cmd.Parameters.AddWithValue($"@lid{j}", chunk[j].ListingId);
                }
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==============================================================
        // HELPERS
        // ==============================================================
        private decimal? ParseDecimal(string value) =>
            decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;

        /// <summary>
        /// Unlike ParseDecimal, which uses invariant culture with NumberStyles.Number so "1,234.50"
        /// parses as 1234.50, the integer, long, bool and date parsers use the current culture's
        /// defaults; any null or unparseable input gives null.
        /// </summary>
        private int? ParseInt(string value) =>
            int.TryParse(value, out var i) ? i : (int?)null;

        private long? ParseLong(string value) =>
            long.TryParse(value, out var l) ? l : (long?)null;

        private bool? ParseBool(string value) =>
            bool.TryParse(value, out var b) ? b : (bool?)null;

        /// <summary>
        /// With default styles, a time ending in Z is converted to local time, so EndTime and
        /// ScheduledAt are stored in the machine's local time.
        /// </summary>
        private DateTime? ParseDateTime(string value) =>
            DateTime.TryParse(value, out var d) ? d : (DateTime?)null;

        /// <summary>
        /// Trims eBay's ListingStatus: " Completed " is stored as "Completed", and a missing or
        /// blank status becomes "Active".
        /// </summary>
        private static string NormalizeImportedStatus(string ebayStatus)
        {
            if (!string.IsNullOrWhiteSpace(ebayStatus))
                return ebayStatus.Trim();

            return "Active";
        }

        /// <summary>
        /// &amp; is replaced first so the ampersands of entities added afterwards are not escaped
        /// again; a&lt;b becomes a&amp;lt;b, and null gives an empty string.
        /// </summary>
        private static string EscapeXml(string text) =>
            text?.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                .Replace("\"", "&quot;").Replace("'", "&apos;") ?? "";
    }
}
