/*
 * Synchronizes one eBay account's listings and orders into SQL Server tables, scoping every query
 * by the context's UserId and AccountId and every cooldown by its Key. RunSyncAsync first checks
 * cooldowns that persist across runs and a database sync lock. When the listing cursor is missing
 * or more than two hours old, it runs a bulk import and then reconciliation. Otherwise it fetches
 * seller events since the cursor, splitting time windows adaptively, and uses them to update known
 * listings, insert unknown items and drain a deep-refresh queue. The LastSyncedAt cursor moves
 * forward only when that event pass finished, and a Trading usage-limit error starts a six-hour
 * backoff that later runs also see. SyncOrdersOnlyAsync pulls orders by creation date, upserts
 * them and then stamps LastOrderSyncedAt.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Calrator.Data;
using Calrator.Models;
using ZenriDex;

namespace Calrator.Services
{
    // ════════════════════════════════════════════════════════════════
    // EbaySyncService.cs
    // Orchestrator — coordinates the eBay API services for a single
    // eBay account.
    //
    // RunSyncAsync: full listing update, scoped to this account.
    //   Adaptive GetSellerEvents windows split on oversized results.
    //
    // SyncOrdersOnlyAsync: orders-only update, scoped to this account.
    // ════════════════════════════════════════════════════════════════
    public class EbaySyncService
    {
        /// <summary>
        /// Every service and repository built in the constructor receives this same connection
        /// string, and each helper below opens its own short-lived SqlConnection from it.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Supplies UserId and AccountId for every SQL filter and Key for every RateLimitManager
        /// entry, so one instance of this class serves exactly one account.
        /// </summary>
        private readonly EbayAccountContext _ctx;
        private readonly EbayInventoryService _inventory;
        private readonly EbayFulfillmentService _fulfillment;
        private readonly EbayTradingService _trading;
        private readonly EbayFeedService _feed;
        private readonly EbayBulkImportService _bulkImport;
        private readonly PictureRepository _pictureRepo;
        private readonly SalesOrderRepository _salesRepo;
        /// <summary>
        /// Guards RunSyncAsync against a concurrent run for the same account, with MachineName
        /// passed as the owner identity on acquire, refresh and release.
        /// </summary>
        private readonly SyncLockService _lockService;
        /// <summary>
        /// Used only by GetEbayRemainingCallsAsync to obtain the bearer token.
        /// </summary>
        private readonly EbayTokenService _tokenService;

        // Machine name alone is not unique when multiple windows/processes
        // run on the same machine — include PID so each process has its own
        // lock identity and never collides with itself.
        private static readonly string MachineName =
            Environment.MachineName + "_" +
            Environment.UserName + "_pid" +
            Process.GetCurrentProcess().Id.ToString();
        /// <summary>
        /// One HttpClient is shared by all instances in the process and is used only for the
        /// rate-limit lookup request.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// While this backoff is active, RunSyncAsync reports a skip instead of calling any Trading
        /// endpoint.
        /// </summary>
        private static readonly TimeSpan TradingUsageLimitCooldown = TimeSpan.FromHours(6);

        // ── Event raised after each sync pass for UI consumers ───────
        public event EventHandler<SyncResult> OnSyncCompleted;

        /// <summary>
        /// All collaborators get the same connection string and context, and a null argument throws
        /// before any of them is created.
        /// </summary>
        public EbaySyncService(string connectionString, EbayAccountContext ctx)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));

            _inventory = new EbayInventoryService(connectionString, ctx);
            _fulfillment = new EbayFulfillmentService(connectionString, ctx);
            _trading = new EbayTradingService(connectionString, ctx);
            _feed = new EbayFeedService(connectionString, ctx);
            _bulkImport = new EbayBulkImportService(connectionString, ctx);
            _pictureRepo = new PictureRepository(connectionString);
            _salesRepo = new SalesOrderRepository(connectionString, ctx);
            _lockService = new SyncLockService(connectionString);
            _tokenService = new EbayTokenService(connectionString, ctx);
        }

        /// <summary>
        /// Walks the exception and each InnerException in turn and matches these phrases
        /// case-insensitively, treating a null Message as empty. For example, a wrapper whose inner
        /// exception says "HTTP 429 Too Many Requests" returns true. The whole test rests on
        /// message text, not on exception types or status codes.
        /// </summary>
        public static bool IsEbayUsageLimitError(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                var msg = current.Message ?? "";
                if (msg.IndexOf("exceeded usage limit", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (msg.IndexOf("GetAPIAccessRules", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (msg.IndexOf("rate limit", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (msg.IndexOf("quota", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (msg.IndexOf("HTTP 429", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Reloads persisted rate-limit state first, so a backoff recorded by an earlier run or
        /// another process is honoured. It returns false when no backoff applies. When it returns
        /// true with a result supplied, it has already filled that result and raised
        /// OnSyncCompleted, so the caller must return without raising it again.
        /// </summary>
        private async Task<bool> IsTradingApiUsageBackoffActiveAsync(SyncResult result = null)
        {
            await RateLimitManager.LoadFromDatabaseAsync(_connectionString, _ctx.UserId, _ctx.AccountId);
            if (RateLimitManager.CanCall(_ctx.Key, "TradingApiUsageLimit", TradingUsageLimitCooldown))
                return false;

            // The remaining time is rounded up to whole minutes, so 90 seconds left (1.5 min) is
            // reported as "2 min".
            var remaining = RateLimitManager.CooldownRemaining(_ctx.Key, "TradingApiUsageLimit", TradingUsageLimitCooldown);
            var message =
                $"Sync skipped — eBay Trading API usage limit backoff is active. " +
                $"Try again in {(int)Math.Ceiling(remaining.TotalMinutes)} min. ({_ctx})";

            if (result != null)
            {
                result.Success = false;
                result.ErrorMessage = message;
                OnSyncCompleted?.Invoke(this, result);
            }
            return true;
        }

        /// <summary>
        /// Marks the shared TradingApiUsageLimit key in memory and persists it, which makes
        /// IsTradingApiUsageBackoffActiveAsync return true for the next six hours in this and other
        /// runs.
        /// </summary>
        private async Task PauseTradingApiAfterUsageLimitAsync(string apiName, Exception ex)
        {
            RateLimitManager.MarkCalled(_ctx.Key, "TradingApiUsageLimit", TradingUsageLimitCooldown);
            await RateLimitManager.PersistToDatabaseAsync(
                _connectionString, _ctx.UserId, _ctx.AccountId,
                "TradingApiUsageLimit", TradingUsageLimitCooldown);
        }

        // ════════════════════════════════════════════════════════════
        // RunSyncAsync — FULL UPDATE
        // ════════════════════════════════════════════════════════════
        public async Task RunSyncAsync(CancellationToken ct = default)
        {
            // Each early-skip branch below fills this result and raises OnSyncCompleted itself
            // before returning. Once the lock is held, the finally block raises it, so each
            // completed call reports once.
            var result = new SyncResult();

            // Loads persisted cooldowns so the checks below see state written by earlier runs, not
            // only this process's memory.
            await RateLimitManager.LoadFromDatabaseAsync(_connectionString, _ctx.UserId, _ctx.AccountId);
            if (await IsTradingApiUsageBackoffActiveAsync(result))
                return;

            // The ten-minute GetSellerEvents window is checked before the lock but marked only
            // after the lock is won, so a run that loses the lock does not use up the window.
            if (!RateLimitManager.CanCall(_ctx.Key, "GetSellerEvents", TimeSpan.FromMinutes(10)))
            {
                var remaining = RateLimitManager.CooldownRemaining(_ctx.Key, "GetSellerEvents", TimeSpan.FromMinutes(10));
                result.Success = false;
                result.ErrorMessage =
                    $"Sync skipped — cooldown active. " +
                    $"Next sync in {(int)remaining.TotalMinutes} min. ({_ctx})";
                OnSyncCompleted?.Invoke(this, result);
                return;
            }

            // ── Acquire account-scoped lock ──────────────────────────
            bool lockAcquired = false;
            try
            {
                // Any failure in the lock service is turned into a reported skip rather than
                // thrown to the caller.
                lockAcquired = await _lockService.TryAcquireLockAsync(_ctx, MachineName);
            }
            catch (Exception lockEx)
            {
                result.Success = false;
                result.ErrorMessage = $"Sync skipped — could not acquire sync lock ({_ctx}): {lockEx.Message}";
                OnSyncCompleted?.Invoke(this, result);
                return;
            }

            // False means another owner currently holds the account lock, and this run leaves it
            // untouched.
            if (!lockAcquired)
            {
                result.Success = false;
                result.ErrorMessage =
                    $"Sync skipped — another machine is already syncing {_ctx}. " +
                    $"Lock expires automatically if that machine crashes.";
                OnSyncCompleted?.Invoke(this, result);
                return;
            }

            var sellerEventsCooldown = TimeSpan.FromMinutes(10);
            RateLimitManager.MarkCalled(_ctx.Key, "GetSellerEvents", sellerEventsCooldown);

            try
            {
                // DateTime.MinValue means the account has never completed a listing sync.
                var lastSynced = await GetLastSyncedAtAsync();
                // The window ends two minutes behind now, and this same value becomes the new
                // cursor, so changes from the last two minutes are read on the next run.
                var modTimeTo = DateTime.UtcNow.AddMinutes(-2);
                var sellerEventsCompleteForSync = true;
                var tradingUsageLimitHit = false;

                // A never-synced account gets TimeSpan.MaxValue so it takes the bulk branch. For
                // example, lastSynced 09:00 and modTimeTo 11:30 give a 2.5-hour gap, which also
                // takes the bulk branch.
                var gap = lastSynced == DateTime.MinValue
                    ? TimeSpan.MaxValue
                    : modTimeTo - lastSynced;

                // ── Long gap (>2hr) or first sync → BulkImport Pass 1 per account ─
                if (lastSynced == DateTime.MinValue || gap > TimeSpan.FromHours(2))
                {
                    // Captured before the bulk import, minus two seconds. After Pass 1, Active
                    // rows whose LastSyncedAt is still older than this were not refreshed by it
                    // and are marked Completed.
                    var reconciliationStartedLocal = DateTime.Now.AddSeconds(-2);
                    // The reconciliation that follows assumes this pass has stamped every listing
                    // eBay still reports as active, so the order of these two calls matters.
                    await _bulkImport.RunPass1Async(ct);
                    await MarkListingsMissingFromActiveReconciliationCompletedAsync(reconciliationStartedLocal, modTimeTo);
                    // On the bulk path the cursor moves to modTimeTo without reading any seller
                    // events.
                    await SetLastSyncedAtAsync(modTimeTo);
                    result.Success = true;
                }
                else
                {
                    // TradingEvents has its own ten-minute cooldown. If it is still running, no
                    // events are read, the pass counts as incomplete, and the cursor stays where
                    // it is.
                    if (!RateLimitManager.CanCall(_ctx.Key, "TradingEvents", TimeSpan.FromMinutes(10)))
                    {
                        sellerEventsCompleteForSync = false;
                    }
                    else
                    {
                        RateLimitManager.MarkCalled(_ctx.Key, "TradingEvents", TimeSpan.FromMinutes(10));

                        // Snapshot of the local Active listings that have an eBay ID, taken before
                        // any event is applied. Later comparisons use these pre-update values.
                        var tradingRows = await GetKnownActiveEbayItemsAsync();
                        // Re-reading a small lookback window is idempotent
                        // and protects against LastSyncedAt races.
                        var eventsFrom = lastSynced == DateTime.MinValue
                            ? DateTime.UtcNow.AddDays(-7)
                            : (lastSynced < DateTime.UtcNow.AddDays(-7)
                                ? DateTime.UtcNow.AddDays(-7)
                                : lastSynced.AddMinutes(-5));

                        var sellerEventsComplete = true;

                        Dictionary<string, EbayTradingService.EbaySellerEventItem> changedEvents;
                        try
                        {
                            // Returns at most one event per item ID, after any window splitting.
                            changedEvents = await GetSellerEventsAdaptiveAsync(eventsFrom, modTimeTo, ct);
                        }
                        catch (Exception sellerEventsEx)
                        {
                            // Any failure, including the adaptive fetch giving up on an
                            // unsplittable window, leaves no events and marks the pass incomplete.
                            // Only usage-limit errors also start the six-hour backoff.
                            sellerEventsComplete = false;
                            changedEvents = new Dictionary<string, EbayTradingService.EbaySellerEventItem>(StringComparer.OrdinalIgnoreCase);
                            if (IsEbayUsageLimitError(sellerEventsEx))
                            {
                                tradingUsageLimitHit = true;
                                await PauseTradingApiAfterUsageLimitAsync("GetSellerEvents", sellerEventsEx);
                            }
                        }

                        sellerEventsCompleteForSync = sellerEventsComplete;

                        // With no events, including after a failed fetch, the run still works
                        // through up to 25 queued deep refreshes.
                        if (changedEvents.Count == 0)
                        {
                            var deepRefresh = await ProcessDeepRefreshQueueAsync(25, ct);
                        }
                        else
                        {
                            // Keys the snapshot by item ID case-insensitively. When several local
                            // rows share an ID, the one with the highest ListingId is used.
                            var tradingLookup = tradingRows
                                .Where(r => !string.IsNullOrEmpty(r.EbayItemId))
                                .GroupBy(r => r.EbayItemId, StringComparer.OrdinalIgnoreCase)
                                .ToDictionary(
                                    g => g.Key,
                                    g => g.OrderByDescending(r => r.ListingId).First(),
                                    StringComparer.OrdinalIgnoreCase);

                            // Events whose item is among the local Active listings; these are
                            // updated in place from the event payload.
                            var changedKnown = changedEvents.Values
                                .Where(e => e != null &&
                                            !string.IsNullOrWhiteSpace(e.EbayItemId) &&
                                            tradingLookup.ContainsKey(e.EbayItemId))
                                .ToList();
                            // IDs eBay reported that are not in the Active snapshot. They may be
                            // new listings or rows stored locally with another status, which
                            // InsertNewTradingItemFromEbayAsync then skips.
                            var changedUnknown = changedEvents
                                .Where(kv => !tradingLookup.ContainsKey(kv.Key))
                                .Select(kv => kv.Key)
                                .ToList();

                            int updateCount = 0;
                            // Entries queued from seller events use priority 60, above the table's
                            // default of 50.
                            var deepCandidates = new List<(string ItemId, string Reason, int Priority)>();
                            foreach (var evt in changedKnown)
                            {
                                ct.ThrowIfCancellationRequested();
                                var local = tradingLookup[evt.EbayItemId];
                                // The row is written first. GetDeepRefreshReason then compares the
                                // event against the snapshot taken earlier, not against the row
                                // just written.
                                await UpdateListingFromSellerEventAsync(local.ListingId, evt);
                                updateCount++;

                                var reason = GetDeepRefreshReason(local, evt);
                                if (!string.IsNullOrWhiteSpace(reason))
                                    deepCandidates.Add((evt.EbayItemId, reason, 60));
                            }
                            // Queued in one batch after the loop, so a cancellation part-way
                            // through queues nothing.
                            if (deepCandidates.Count > 0)
                                await QueueDeepRefreshAsync(deepCandidates);

                            // After a usage-limit hit no further GetItem calls are made, and
                            // unknown items wait for a later run.
                            if (changedUnknown.Count > 0 && !tradingUsageLimitHit)
                            {
                                // Estimates active-listing pages at 200 per page, rounded up and
                                // at least 1. For example, 950 known plus 40 unknown is 990,
                                // giving (990+199)/200 = 5 pages; the threshold is max(25, 5) =
                                // 25, and 40 > 25 selects the bulk import. With 10 unknown IDs,
                                // each is fetched individually instead.
                                var expectedActivePages = Math.Max(1, (tradingRows.Count + changedUnknown.Count + 199) / 200);
                                var shouldRunPass1Instead = changedUnknown.Count > Math.Max(25, expectedActivePages);

                                if (shouldRunPass1Instead)
                                {
                                    await _bulkImport.RunPass1Async(ct);
                                    // NewItemsInserted grows by the number of unknown IDs, not by
                                    // a count reported by the bulk import.
                                    result.NewItemsInserted += changedUnknown.Count;
                                }
                                else
                                {
                                    int newTradingCount = 0;
                                    foreach (var ebayItemId in changedUnknown)
                                    {
                                        ct.ThrowIfCancellationRequested();
                                        try
                                        {
                                            // The lock is refreshed before each GetItem call with
                                            // a 30-minute span, so a long loop does not outlive
                                            // it.
                                            await _lockService.RefreshLockAsync(_ctx, MachineName, "MainListingSync", TimeSpan.FromMinutes(30));
                                            await InsertNewTradingItemFromEbayAsync(ebayItemId);
                                            newTradingCount++;
                                        }
                                        catch (Exception itemEx)
                                        {
                                            // A usage-limit error stops the whole loop and starts
                                            // the backoff. Any other per-item failure is skipped,
                                            // and the loop moves to the next ID.
                                            if (IsEbayUsageLimitError(itemEx))
                                            {
                                                tradingUsageLimitHit = true;
                                                await PauseTradingApiAfterUsageLimitAsync("GetItem", itemEx);
                                                break;
                                            }
                                        }
                                    }
                                    result.NewItemsInserted += newTradingCount;
                                }
                            }

                            // When the usage limit was hit, the queue is not touched, and a tuple
                            // of the same shape stands in for its result.
                            var deepRefresh = tradingUsageLimitHit
                                ? (Processed: 0, PausedByUsageLimit: true)
                                : await ProcessDeepRefreshQueueAsync(25, ct);

                            // A usage-limit hit keeps the cursor in place, so the skipped events
                            // are read again after the cooldown.
                            if (tradingUsageLimitHit)
                                sellerEventsCompleteForSync = false;
                            result.ItemsUpdated += updateCount;
                        }
                    }

                    // The cursor advances only when the event pass was complete. An incomplete
                    // pass leaves it unchanged, so the same window is read again on the next run.
                    if (sellerEventsCompleteForSync)
                        await SetLastSyncedAtAsync(modTimeTo);
                    else
                    {
                        result.Success = false;
                        result.ErrorMessage = tradingUsageLimitHit
                            ? "Sync paused — eBay Trading API usage limit reached. Background listing sync will retry after cooldown."
                            : "Sync incomplete — eBay seller events were not fully returned. Last sync time was not advanced.";
                    }

                    // Success is set only for a complete pass; the incomplete case was already
                    // marked as failed just above.
                    if (sellerEventsCompleteForSync)
                        result.Success = true;
                }
            }
            catch (OperationCanceledException)
            {
                result.Success = false;
                // Cancellation requested through ct is reported as cancelled. Any other
                // OperationCanceledException, such as an HttpClient timeout surfacing as
                // TaskCanceledException, is reported as a timeout.
                result.ErrorMessage = ct.IsCancellationRequested ? "Sync was cancelled." : "Sync timed out — eBay API did not respond in time.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Only the outer message and the first inner message are joined; deeper inner
                // exceptions are dropped.
                result.ErrorMessage = ex.InnerException != null
                    ? ex.Message + " → " + ex.InnerException.Message
                    : ex.Message;
            }
            finally
            {
                // The lock is released on every path after acquisition, and release errors are
                // swallowed so the completion event below is still raised.
                try { await _lockService.ReleaseLockAsync(_ctx, MachineName); }
                catch (Exception) { /* ignore lock release errors */ }

                OnSyncCompleted?.Invoke(this, result);
            }
        }

        // ────────────────────────────────────────────────────────────
        // NightlyFeedSync
        //
        // Runs the eBay Feed task for this account under its own 23-hour
        // cooldown. A negative result from the Feed task is reported as
        // a failure.
        // ────────────────────────────────────────────────────────────
        public async Task<SyncResult> RunNightlyFeedSyncAsync(CancellationToken ct = default)
        {
            // Unlike RunSyncAsync, this method returns its result and does not raise
            // OnSyncCompleted.
            var result = new SyncResult();

            // Feed has its own 23-hour cooldown independent of GetSellerEvents.
            await RateLimitManager.LoadFromDatabaseAsync(_connectionString, _ctx.UserId, _ctx.AccountId);
            // Uses a 23-hour cooldown under the FeedSync key. For example, 5 hours 12 minutes left
            // is reported as "Next run in 5h 12m".
            if (!RateLimitManager.CanCall(_ctx.Key, "FeedSync", TimeSpan.FromHours(23)))
            {
                var remaining = RateLimitManager.CooldownRemaining(_ctx.Key, "FeedSync", TimeSpan.FromHours(23));
                result.Success = false;
                result.ErrorMessage =
                    "Feed sync skipped — ran recently. " +
                    $"Next run in {(int)remaining.TotalHours}h {remaining.Minutes}m. ({_ctx})";
                return result;
            }

            // The window is marked before the feed runs, so a failed or cancelled run still
            // consumes the 23 hours.
            RateLimitManager.MarkCalled(_ctx.Key, "FeedSync", TimeSpan.FromHours(23));
            RateLimitManager.PersistToDatabaseAsync(_connectionString, _ctx.UserId, _ctx.AccountId,
                "FeedSync", TimeSpan.FromHours(23));

            try
            {
                // Feed status, errors and progress go only to debug output.
                _feed.OnStatusUpdate += msg => System.Diagnostics.Debug.WriteLine($"[FEED] {msg}");
                _feed.OnError += err => System.Diagnostics.Debug.WriteLine($"[FEED ERROR] {err}");
                _feed.OnProgress += (done, total, msg) => System.Diagnostics.Debug.WriteLine($"[FEED] {done}/{total} — {msg}");

                // A negative return is taken as failure below; zero or more is the count of
                // inserted items.
                var itemsInserted = await _feed.RunAsync(ct);

                if (itemsInserted < 0)
                {
                    result.Success = false;
                    result.ErrorMessage = $"Feed API task failed for {_ctx} — check debug output for details.";
                    return result;
                }

                result.NewItemsInserted = itemsInserted;

                _bulkImport.OnStatusUpdate += msg => System.Diagnostics.Debug.WriteLine($"[BulkImport] {msg}");
                _bulkImport.OnError += err => System.Diagnostics.Debug.WriteLine($"[BulkImport ERROR] {err}");
                _bulkImport.OnProgress += (done, total, msg) => System.Diagnostics.Debug.WriteLine($"[BulkImport] {done}/{total} — {msg}");


                result.Success = true;
            }
            catch (OperationCanceledException)
            {
                result.Success = false;
                result.ErrorMessage = "Feed sync was cancelled.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.InnerException != null
                    ? ex.Message + " → " + ex.InnerException.Message
                    : ex.Message;
            }

            return result;
        }

        // ────────────────────────────────────────────────────────────
        // RefreshSingleItemAsync — triggered from single-listing dialog
        // ────────────────────────────────────────────────────────────
        public async Task RefreshSingleItemAsync(long localListingId, string sku)
        {
            // Fetches the inventory item by SKU and applies it with the same full overwrite rules
            // as the deep refresh. A null item leaves the listing unchanged.
            var item = await _inventory.GetInventoryItemAsync(sku);
            if (item != null)
                await UpdateListingFromEbayAsync(localListingId, item);
        }

        // ════════════════════════════════════════════════════════════
        // SyncOrdersOnlyAsync — Orders Sync button only
        // ════════════════════════════════════════════════════════════
        public async Task<SyncResult> SyncOrdersOnlyAsync(CancellationToken ct = default)
        {
            // Returns its result to the caller and does not raise OnSyncCompleted.
            var result = new SyncResult();

            await RateLimitManager.LoadFromDatabaseAsync(_connectionString, _ctx.UserId, _ctx.AccountId);
            // Orders have their own ten-minute GetOrders cooldown, marked and persisted before the
            // pull, so a failed pull still waits out the window.
            if (!RateLimitManager.CanCall(_ctx.Key, "GetOrders", TimeSpan.FromMinutes(10)))
            {
                var remaining = RateLimitManager.CooldownRemaining(_ctx.Key, "GetOrders", TimeSpan.FromMinutes(10));
                result.Success = false;
                result.ErrorMessage = $"Orders sync skipped — cooldown. Try again in {(int)remaining.TotalMinutes} min.";
                return result;
            }

            RateLimitManager.MarkCalled(_ctx.Key, "GetOrders", TimeSpan.FromMinutes(10));
            RateLimitManager.PersistToDatabaseAsync(_connectionString, _ctx.UserId, _ctx.AccountId,
                "GetOrders", TimeSpan.FromMinutes(10));

            try
            {
                // The high-water mark is written only after every order has been upserted, so an
                // exception here leaves it unchanged.
                result.OrdersSynced = await SyncOrdersInternalAsync(ct);
                result.Success = true;

                // Persist a UTC high-water-mark AFTER the pull has actually
                // completed, anchored on the current time rather than on any
                // order's own CreationDate / LastModifiedDate.
                await SetLastOrderSyncedAtAsync(DateTime.UtcNow);
            }
            catch (OperationCanceledException ex)
            {
                result.Success = false;
                // A timeout is recognised by "timed out" in the message or an inner
                // TimeoutException; everything else is reported as a cancellation.
                result.ErrorMessage = ex.Message.Contains("timed out") || ex.InnerException is TimeoutException
                    ? "Sync timed out — eBay API did not respond in time."
                    : "Sync was cancelled.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.InnerException != null
                    ? ex.Message + " → " + ex.InnerException.Message
                    : ex.Message;
            }

            return result;
        }

        private async Task<int> SyncOrdersInternalAsync(CancellationToken ct)
        {
            // The stored cursor only chooses the window size. A first sync reads 90 days back; any
            // later sync reads exactly 7 days back, even when the last sync was a month ago.
            var lastSync = await GetLastOrderSyncedAtAsync();
            var days = lastSync == DateTime.MinValue ? 90 : 7;
            var fromDate = DateTime.UtcNow.AddDays(-days);

            // Pulls the full window by creation date: 90 days on first sync,
            // otherwise the last 7 days. GetOrders already returns every
            // field we map, so there is no per-order GetOrder call here.
            var orders = await _fulfillment.GetOrdersAsync(fromDate, null, false, ct);

            int count = 0;
            foreach (var order in orders)
            {
                ct.ThrowIfCancellationRequested();
                // Stamp ownership so each order is scoped to this account.
                order.UserID = _ctx.UserId;
                // Ownership comes from the context, overwriting whatever the fulfillment service
                // set.
                order.AccountID = _ctx.AccountId;
                // Each order gets its own UTC timestamp as it is processed.
                order.LastSyncedAt = DateTime.UtcNow;
                // Orders seen again are upserted, so the returned count covers every order
                // processed, not only new ones.
                await _salesRepo.UpsertOrderAsync(order);
                count++;
            }
            return count;
        }

        // ════════════════════════════════════════════════════════════
        // COMPLETE SALE — marks an order as shipped
        // ════════════════════════════════════════════════════════════
        public Task CompleteSaleAsync(string orderId, string carrier = null, string trackingNumber = null)
        {
            // Delegates directly to the fulfillment service; no local listing or order row is
            // changed here.
            return _fulfillment.MarkOrderShippedAsync(orderId, carrier, trackingNumber);
        }

        // ════════════════════════════════════════════════════════════
        // PRIVATE HELPERS
        // ════════════════════════════════════════════════════════════

        /// <summary>
        /// Adaptive GetSellerEvents coverage probe.
        ///
        /// Tries the requested range first. If the response reaches the
        /// 3,000-record ceiling, or eBay reports the result set as too large,
        /// it is not treated as complete: the range is split in half and both
        /// halves are queried, then merged by ItemID with the later half
        /// winning. If a tiny range (30s or less) or a deep split still
        /// reaches the ceiling, we throw instead of silently stamping
        /// LastSyncedAt forward and losing data.
        ///
        /// Only the eBay-returned record count controls whether to split.
        /// A large range is queried normally first, not preemptively fragmented.
        /// </summary>
        private async Task<Dictionary<string, EbayTradingService.EbaySellerEventItem>> GetSellerEventsAdaptiveAsync(
            DateTime fromUtc,
            DateTime toUtc,
            CancellationToken ct,
            int depth = 0)
        {
            // Cancellation is checked before every request, including recursive calls for split
            // halves.
            ct.ThrowIfCancellationRequested();

            // Do not proactively split only because fromUtc/toUtc spans many
            // hours. The response count is the authority.

            try
            {
                var page = await _trading.GetSellerEventItemsAsync(fromUtc, toUtc);

                // A page of 3,000 or more records is treated as possibly truncated and split. For
                // example, a 4-hour window returning 3,000 records becomes two 2-hour calls, and a
                // half that again reaches 3,000 is halved again.
                if (page.Count >= 3000)
                {
                    var span = toUtc - fromUtc;
                    // Splitting stops at 30 seconds or at depth 14. A 7-day window halved 14 times
                    // gives leaves of about 36.9 seconds (604,800 s / 16,384), so the depth limit
                    // is reached before the 30-second one.
                    if (span <= TimeSpan.FromSeconds(30) || depth >= 14)
                    {
                        throw new InvalidOperationException(
                            $"GetSellerEvents still returned {page.Count} records for a {span.TotalSeconds:F0}s window; cannot split safely any further.");
                    }

                    // Both halves share mid as a boundary, so an item with an event at that
                    // instant can appear in both; the merge keeps one entry per ID.
                    var mid = fromUtc.AddTicks(span.Ticks / 2);
                    var left = await GetSellerEventsAdaptiveAsync(fromUtc, mid, ct, depth + 1);
                    // A 150 ms pause between the two half requests spaces out calls; it is
                    // cancellable through ct.
                    await Task.Delay(150, ct);
                    var right = await GetSellerEventsAdaptiveAsync(mid, toUtc, ct, depth + 1);
                    // Entries from the right half overwrite those from the left, so the later half
                    // wins for any item ID present in both.
                    MergeSellerEvents(left, right);
                    return left;
                }

                // Records with a null or blank item ID are dropped, and when one page holds
                // several records for an ID, the last one returned wins.
                return page
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.EbayItemId))
                    .GroupBy(x => x.EbayItemId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (IsSellerEventsTooLargeError(ex))
            {
                // If the window cannot be split further, the original too-large error is rethrown
                // unchanged.
                var span = toUtc - fromUtc;
                if (span <= TimeSpan.FromSeconds(30) || depth >= 14)
                    throw;

                var mid = fromUtc.AddTicks(span.Ticks / 2);
                var left = await GetSellerEventsAdaptiveAsync(fromUtc, mid, ct, depth + 1);
                await Task.Delay(150, ct);
                var right = await GetSellerEventsAdaptiveAsync(mid, toUtc, ct, depth + 1);
                MergeSellerEvents(left, right);
                return left;
            }
        }

        /// <summary>
        /// Merges in place into target; source values replace existing keys, and target keeps its
        /// own comparer.
        /// </summary>
        private static void MergeSellerEvents(
            Dictionary<string, EbayTradingService.EbaySellerEventItem> target,
            Dictionary<string, EbayTradingService.EbaySellerEventItem> source)
        {
            foreach (var kv in source)
                target[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Decides by message text anywhere in the inner-exception chain. Any message containing
        /// "3000" counts, even one unrelated to result size.
        /// </summary>
        private static bool IsSellerEventsTooLargeError(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                var msg = current.Message ?? "";
                if (msg.IndexOf("3000", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (msg.IndexOf("operational constraints", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (msg.IndexOf("smaller complete result set", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (msg.IndexOf("too many records", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }


        private async Task UpdateListingFromSellerEventAsync(long listingId, EbayTradingService.EbaySellerEventItem item)
        {
            // A null event is a no-op, and the listing keeps all its stored values.
            if (item == null) return;

            // No local fallback is passed, so a blank eBay status yields null and the COALESCE
            // keeps the stored Status.
            var localStatus = MapSellerEventStatusToLocal(item.ListingStatus, item.QuantityAvailable, null);
            var localListingType = NormalizeListingType(item.ListingType);
            // Policy IDs that are blank or not numeric become null and leave the stored policy
            // columns unchanged.
            var shippingPolicyId = TryParseLongNullable(item.ShippingPolicyId);
            var paymentPolicyId = TryParseLongNullable(item.PaymentPolicyId);
            var returnPolicyId = TryParseLongNullable(item.ReturnPolicyId);

            // Do not overwrite fields with NULL. Keeping NULL handling here
            // avoids turning a partial event payload into a local
            // quantity/status reset.
            const string sql = @"UPDATE Listing SET
                    Title            = CASE WHEN @title IS NOT NULL AND @title <> '' THEN @title ELSE Title END,
                    Price            = COALESCE(@price, Price),
                    Quantity         = COALESCE(@qty, Quantity),
                    ListingType      = CASE WHEN @listingType IS NOT NULL AND @listingType <> '' THEN @listingType ELSE ListingType END,
                    ShippingPolicyId = COALESCE(@shippingPolicyId, ShippingPolicyId),
                    PaymentPolicyId  = COALESCE(@paymentPolicyId, PaymentPolicyId),
                    ReturnPolicyId   = COALESCE(@returnPolicyId, ReturnPolicyId),
                    BestOfferEnabled = COALESCE(@bestOfferEnabled, BestOfferEnabled),
                    Status           = COALESCE(@status, Status),
                    IsSynced         = 1,
                    LastSyncedAt     = @now,
                    UpdatedAt        = @updatedAt
                  WHERE ListingId    = @id";

            // Every non-null event field overwrites the stored value. IsSynced is always set,
            // LastSyncedAt is stamped in UTC and UpdatedAt in local time.
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await conn.ExecuteAsync(sql, new
            {
                title = item.Title,
                price = item.Price,
                qty = item.QuantityAvailable,
                listingType = localListingType,
                shippingPolicyId,
                paymentPolicyId,
                returnPolicyId,
                bestOfferEnabled = item.BestOfferEnabled,
                status = localStatus,
                now = DateTime.UtcNow,
                updatedAt = DateTime.Now,
                id = listingId
            });
        }

        /// <summary>
        /// Returns a reason only when eBay reported a change that none of the compared fields
        /// explain. For example, ACTIVE with quantity 3 against a local row with quantity 3 and the
        /// same title, price, type, status, policies and best offer gives
        /// "ambiguous-event-hidden-field-change", which gets the item queued for a full GetItem. A
        /// changed price gives null, because the event already carried the change.
        /// </summary>
        private string GetDeepRefreshReason(TradingItemRow local, EbayTradingService.EbaySellerEventItem evt)
        {
            // Missing inputs are treated as ambiguous; RunSyncAsync always passes both values
            // non-null.
            if (local == null || evt == null) return "ambiguous-event";

            // The local status is passed as fallback, so a blank eBay status compares as unchanged
            // rather than as a move.
            var localStatus = MapSellerEventStatusToLocal(evt.ListingStatus, evt.QuantityAvailable, local.Status);
            if (!string.IsNullOrWhiteSpace(localStatus) &&
                !string.Equals(localStatus, "Active", StringComparison.OrdinalIgnoreCase))
                return null; // already moved out of Active

            bool hasVisibleChange = false;
            if (!string.IsNullOrWhiteSpace(evt.Title) &&
                !string.Equals(local.Title ?? "", evt.Title, StringComparison.Ordinal))
                hasVisibleChange = true;

            var localListingType = NormalizeListingType(local.ListingType);
            var remoteListingType = NormalizeListingType(evt.ListingType);
            if (!string.IsNullOrWhiteSpace(remoteListingType) &&
                !string.Equals(localListingType ?? "", remoteListingType, StringComparison.OrdinalIgnoreCase))
                hasVisibleChange = true;

            // Prices within 0.0001 of each other count as equal.
            if (evt.Price.HasValue && Math.Abs(local.Price - evt.Price.Value) > 0.0001m)
                hasVisibleChange = true;

            // A stored null quantity counts as a change whenever the event carries any quantity.
            if (evt.QuantityAvailable.HasValue &&
                (!local.Quantity.HasValue || local.Quantity.Value != evt.QuantityAvailable.Value))
                hasVisibleChange = true;

            if (!string.IsNullOrWhiteSpace(localStatus) &&
                !string.Equals(local.Status ?? "", localStatus, StringComparison.OrdinalIgnoreCase))
                hasVisibleChange = true;

            if (RemoteIdDiffers(local.ShippingPolicyId, evt.ShippingPolicyId) ||
                RemoteIdDiffers(local.PaymentPolicyId, evt.PaymentPolicyId) ||
                RemoteIdDiffers(local.ReturnPolicyId, evt.ReturnPolicyId))
                hasVisibleChange = true;

            if (evt.BestOfferEnabled.HasValue &&
                local.BestOfferEnabled != evt.BestOfferEnabled.Value)
                hasVisibleChange = true;

            // A null return means the event's own fields account for the change, and the item is
            // not queued.
            return hasVisibleChange ? null : "ambiguous-event-hidden-field-change";
        }

        /// <summary>
        /// A blank status returns the fallback. ACTIVE maps to Active unless the quantity is known
        /// and is 0 or less; for example, ACTIVE with quantity 0 gives Completed, and ACTIVE with
        /// null quantity gives Active. Every other non-blank status gives Completed.
        /// </summary>
        private static string MapSellerEventStatusToLocal(string ebayStatus, int? qtyAvailable, string currentLocalStatus)
        {
            if (string.IsNullOrWhiteSpace(ebayStatus))
                return currentLocalStatus;

            switch (ebayStatus.ToUpperInvariant())
            {
                case "ACTIVE":
                    if (qtyAvailable.HasValue && qtyAvailable.Value <= 0)
                        return "Completed";
                    return "Active";

                case "COMPLETED":
                case "ENDED":
                    return "Completed";

                default:
                    return "Completed";
            }
        }

        /// <summary>
        /// A blank or non-numeric remote ID never counts as a difference. A numeric one differs
        /// when the local value is null or not equal.
        /// </summary>
        private static bool RemoteIdDiffers(long? localId, string remoteId)
        {
            if (string.IsNullOrWhiteSpace(remoteId)) return false;
            if (!long.TryParse(remoteId, out var parsed)) return false;
            return !localId.HasValue || localId.Value != parsed;
        }

        /// <summary>
        /// Null, blank or non-numeric input gives null rather than 0.
        /// </summary>
        private static long? TryParseLongNullable(string value)
        {
            return long.TryParse(value, out var parsed) ? (long?)parsed : null;
        }

        /// <summary>
        /// "Chinese" and "AUCTION", in any case, become "Auction". Every other value, including
        /// null or whitespace, is returned unchanged.
        /// </summary>
        private static string NormalizeListingType(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;

            return string.Equals(value, "Chinese", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "AUCTION", StringComparison.OrdinalIgnoreCase)
                ? "Auction"
                : value;
        }

        /// <summary>
        /// Creates the queue table and its index only when the table is absent, so it can run
        /// before every queue operation. The primary key allows one row per item per account.
        /// </summary>
        private async Task EnsureDeepRefreshQueueSchemaAsync()
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await conn.ExecuteAsync(@"
                IF OBJECT_ID('dbo.EbayDeepRefreshQueue', 'U') IS NULL
                BEGIN
                    CREATE TABLE dbo.EbayDeepRefreshQueue (
                        UserID        INT           NOT NULL,
                        AccountID     INT           NOT NULL,
                        EbayItemId    NVARCHAR(50)  NOT NULL,
                        Reason        NVARCHAR(128) NULL,
                        Priority      INT           NOT NULL CONSTRAINT DF_EbayDeepRefreshQueue_Priority DEFAULT(50),
                        QueuedAt      DATETIME2     NOT NULL CONSTRAINT DF_EbayDeepRefreshQueue_QueuedAt DEFAULT SYSUTCDATETIME(),
                        LastAttemptAt DATETIME2     NULL,
                        Attempts      INT           NOT NULL CONSTRAINT DF_EbayDeepRefreshQueue_Attempts DEFAULT(0),
                        CONSTRAINT PK_EbayDeepRefreshQueue PRIMARY KEY (UserID, AccountID, EbayItemId)
                    );
                    CREATE INDEX IX_EbayDeepRefreshQueue_Order
                        ON dbo.EbayDeepRefreshQueue(UserID, AccountID, Priority DESC, QueuedAt);
                END");
        }

        /// <summary>
        /// Candidates are deduplicated by item ID, keeping the highest priority. On an existing row
        /// the MERGE replaces Reason and keeps the larger priority: a stored 80 with an incoming 60
        /// stays at 80. QueuedAt and Attempts are left as they were. Null or empty input writes
        /// nothing.
        /// </summary>
        private async Task QueueDeepRefreshAsync(IEnumerable<(string ItemId, string Reason, int Priority)> candidates)
        {
            var rows = candidates?
                .Where(x => !string.IsNullOrWhiteSpace(x.ItemId))
                .GroupBy(x => x.ItemId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(x => x.Priority).First())
                .ToList();

            if (rows == null || rows.Count == 0)
                return;

            await EnsureDeepRefreshQueueSchemaAsync();

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            foreach (var row in rows)
            {
                await conn.ExecuteAsync(@"
                MERGE dbo.EbayDeepRefreshQueue AS target
                USING (SELECT @userId AS UserID, @accountId AS AccountID, @itemId AS EbayItemId) AS src
                   ON target.UserID = src.UserID
                  AND target.AccountID = src.AccountID
                  AND target.EbayItemId = src.EbayItemId
                WHEN MATCHED THEN UPDATE SET
                    Reason = @reason,
                    Priority = CASE WHEN @priority > target.Priority THEN @priority ELSE target.Priority END
                WHEN NOT MATCHED THEN INSERT
                    (UserID, AccountID, EbayItemId, Reason, Priority, QueuedAt, Attempts)
                    VALUES (@userId, @accountId, @itemId, @reason, @priority, SYSUTCDATETIME(), 0);",
                    new { userId = _ctx.UserId, accountId = _ctx.AccountId, itemId = row.ItemId, reason = row.Reason, priority = row.Priority });
            }
        }

        /// <summary>
        /// Returns how many items were refreshed and whether the loop stopped on a usage-limit
        /// error. A maxItems of zero or less does nothing.
        /// </summary>
        private async Task<(int Processed, bool PausedByUsageLimit)> ProcessDeepRefreshQueueAsync(int maxItems, CancellationToken ct)
        {
            if (maxItems <= 0) return (0, false);

            await EnsureDeepRefreshQueueSchemaAsync();

            List<DeepRefreshQueueRow> queueRows;
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();

                // Remove stale entries for listings that no longer exist in this account.
                await conn.ExecuteAsync(@"
                    DELETE q
                      FROM dbo.EbayDeepRefreshQueue q
                     WHERE q.UserID=@userId AND q.AccountID=@accountId
                       AND NOT EXISTS (
                           SELECT 1 FROM dbo.Listing l
                            WHERE l.UserID=q.UserID AND l.AccountID=q.AccountID
                              AND l.EbayItemId=q.EbayItemId);",
                    new { userId = _ctx.UserId, accountId = _ctx.AccountId });

                // The join supplies ListingId and restricts the pick to items that still have a
                // listing. Up to maxItems rows are chosen, highest priority first and oldest first
                // within a priority, whatever their Attempts count.
                var rows = await conn.QueryAsync<DeepRefreshQueueRow>(@"
                    SELECT TOP (@maxItems)
                           q.EbayItemId, q.Reason, q.Priority, q.Attempts, l.ListingId
                      FROM dbo.EbayDeepRefreshQueue q
                      JOIN dbo.Listing l
                        ON l.UserID=q.UserID AND l.AccountID=q.AccountID AND l.EbayItemId=q.EbayItemId
                     WHERE q.UserID=@userId AND q.AccountID=@accountId
                     ORDER BY q.Priority DESC, q.QueuedAt ASC;",
                    new { maxItems, userId = _ctx.UserId, accountId = _ctx.AccountId });

                // Materialized before the connection closes, since items are processed after the
                // using block ends.
                queueRows = rows.ToList();
            }

            int processed = 0;
            foreach (var row in queueRows)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // The lock is refreshed before each item so that long queue runs keep it held.
                    await _lockService.RefreshLockAsync(_ctx, MachineName, "MainListingSync", TimeSpan.FromMinutes(30));

                    var item = await _trading.GetItemByIdAsync(row.EbayItemId, "DeepRefreshQueue");
                    // An item GetItem no longer returns gets quantity 0, which UpdateQuantityAsync
                    // turns into Completed.
                    if (item == null)
                    {
                        await UpdateQuantityAsync(row.ListingId, 0);
                    }
                    else
                    {
                        await UpdateListingFromEbayAsync(row.ListingId, item);
                    }

                    using (var conn = new SqlConnection(_connectionString))
                    {
                        await conn.OpenAsync();
                        // The queue row is deleted only after the listing update succeeded.
                        await conn.ExecuteAsync(@"
                        DELETE FROM dbo.EbayDeepRefreshQueue
                         WHERE UserID=@userId AND AccountID=@accountId AND EbayItemId=@itemId;",
                            new { userId = _ctx.UserId, accountId = _ctx.AccountId, itemId = row.EbayItemId });
                    }

                    processed++;
                }
                catch (Exception ex)
                {
                    // A usage-limit error starts the backoff and returns at once, leaving the
                    // current and remaining rows queued for a later run.
                    if (IsEbayUsageLimitError(ex))
                    {
                        await PauseTradingApiAfterUsageLimitAsync("GetItem", ex);
                        return (processed, true);
                    }

                    // Any other failure increments Attempts and stamps LastAttemptAt, and the row
                    // stays queued.
                    using (var conn = new SqlConnection(_connectionString))
                    {
                        await conn.OpenAsync();
                        await conn.ExecuteAsync(@"
                        UPDATE dbo.EbayDeepRefreshQueue
                           SET Attempts = Attempts + 1,
                               LastAttemptAt = SYSUTCDATETIME()
                         WHERE UserID=@userId AND AccountID=@accountId AND EbayItemId=@itemId;",
                            new { userId = _ctx.UserId, accountId = _ctx.AccountId, itemId = row.EbayItemId });
                    }
                }
            }

            return (processed, false);
        }

        private async Task InsertNewTradingItemFromEbayAsync(string ebayItemId)
        {
            // An item already stored for this account, in any status, is skipped before the
            // GetItem call is spent. Dapper opens the closed connection itself for the query.
            using (var conn = new SqlConnection(_connectionString))
            {
                var exists = await conn.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(1) FROM Listing
                       WHERE EbayItemId = @ebayItemId
                         AND UserID     = @userId
                         AND AccountID  = @accountId",
                    new { ebayItemId, userId = _ctx.UserId, accountId = _ctx.AccountId });
                if (exists > 0) return;
            }

            var item = await _trading.GetItemByIdAsync(ebayItemId, "InsertNewTradingItemFromEbayAsync");
            // A null item means nothing is inserted and nothing is thrown.
            if (item == null) return;

            // ListingType here maps only "Chinese" to Auction, and a null type becomes
            // "FixedPriceItem".
            var row = new ListingRow
            {
                UserID = _ctx.UserId,
                AccountID = _ctx.AccountId,
                EbayItemId = item.EbayItemId,
                Title = item.Title,
                Description = item.Description,
                Price = item.Price,
                Quantity = item.QuantityAvailable,
                EbayCategoryId = item.PrimaryCategoryId,
                EbayCategoryName = item.PrimaryCategoryName,
                ConditionId = item.ConditionId,
                ConditionName = item.ConditionName,
                ItemSpecificsJson = item.ItemSpecificsJson,
                StoreCategoryId = item.StoreCategoryId,
                ListingType = string.Equals(item.ListingType, "Chinese", StringComparison.OrdinalIgnoreCase) ? "Auction" : (item.ListingType ?? "FixedPriceItem"),
                ListingDuration = item.ListingDuration,
                Status = MapEbayStatusToLocal(item.ListingStatus, item.QuantityAvailable),
                ApiOrigin = "Trading",
            };

            // policy IDs and best-offer details from the Trading item
            if (long.TryParse(item.ShippingPolicyId, out var shipPolicyId))
                row.ShippingPolicyId = shipPolicyId;
            if (long.TryParse(item.PaymentPolicyId, out var payPolicyId))
                row.PaymentPolicyId = payPolicyId;
            if (long.TryParse(item.ReturnPolicyId, out var retPolicyId))
                row.ReturnPolicyId = retPolicyId;

            // BestOfferEnabled is always copied. The two best-offer prices are set only when eBay
            // supplied them.
            row.BestOfferEnabled = item.BestOfferEnabled;
            if (item.BestOfferAutoAcceptPrice.HasValue)
                row.BestOfferAutoAcceptPrice = item.BestOfferAutoAcceptPrice;
            if (item.MinimumBestOfferPrice.HasValue)
                row.MinimumBestOfferPrice = item.MinimumBestOfferPrice;

            // The location is split on commas: "Austin, TX" gives city "Austin" and state "TX",
            // and text without a comma gives an empty state. Parts after the second are ignored.
            var ebayLocation = item.ItemLocation ?? "";
            if (!string.IsNullOrWhiteSpace(ebayLocation))
            {
                var parts = ebayLocation.Split(',');
                row.ItemLocationCity = parts[0].Trim();
                row.ItemLocationState = parts.Length > 1 ? parts[1].Trim() : "";
            }
            row.PostalCode = item.PostalCode;
            row.Country = item.Country;

            var locationRepo = new ItemLocationRepository(_connectionString);
            // Stored locations are matched on postal code and country, case-insensitively;
            // string.Equals also treats two nulls as equal. A match supplies the stored name and
            // ID; otherwise the raw eBay text is kept and the ID is null.
            var storedLocations = await locationRepo.GetAllAsync(_ctx.UserId, _ctx.AccountId);
            var matched = storedLocations.FirstOrDefault(p =>
                string.Equals(p.PostalCode, row.PostalCode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(p.Country, row.Country, StringComparison.OrdinalIgnoreCase));
            row.ItemLocation = matched?.LocationName ?? ebayLocation;
            row.ItemLocationId = matched?.LocationID;

            if (item.WeightLbs.HasValue) row.WeightLbs = item.WeightLbs;
            if (item.WeightOz.HasValue) row.WeightOz = item.WeightOz;

            row.LastSyncedAt = DateTime.UtcNow;
            row.IsLoadingFromDb = true; row.IsSynced = true; row.IsLoadingFromDb = false;

            var listingRepo = new ListingRepository(_connectionString, _ctx.UserId, _ctx.AccountId);
            // Saved through ListingRepository, which receives the account's UserId and AccountId
            // as well.
            await listingRepo.SaveListingAsync(new[] { row });

            // If the save did not fill ListingId on the row, the new ID is read back by item ID
            // within the account.
            long newListingId = row.ListingId;
            if (newListingId <= 0)
            {
                using var conn = new SqlConnection(_connectionString);
                newListingId = await conn.ExecuteScalarAsync<long>(
                    @"SELECT ListingId FROM Listing
                       WHERE EbayItemId = @ebayItemId
                         AND UserID     = @userId
                         AND AccountID  = @accountId",
                    new { ebayItemId, userId = _ctx.UserId, accountId = _ctx.AccountId });
            }
            // Without a positive ListingId, pictures and the gallery flag are not written.
            if (newListingId <= 0) return;

            if (item.PictureUrls?.Count > 0)
            {
                // SortOrder follows eBay's picture order, starting at 0, and LocalPath is left
                // empty.
                var pictures = item.PictureUrls
                    .Select((url, i) => new Calrator.Models.Picture
                    {
                        ListingId = newListingId,
                        EbayUrl = url,
                        LocalPath = "",
                        SortOrder = i,
                        DateAdded = DateTime.UtcNow
                    })
                    .ToList();
                await _pictureRepo.SavePicturesAsync(newListingId, pictures);
            }

            // The flag is true when there are no picture URLs or when IsInvalidPictureHost rejects
            // every one of them.
            var hasGalleryPictureError = item.PictureUrls == null ||
                item.PictureUrls.Count == 0 ||
                item.PictureUrls.TrueForAll(u => EbayTradingService.IsInvalidPictureHost(u));
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.ExecuteAsync(
                    "UPDATE Listing SET HasGalleryPictureError = @v WHERE ListingId = @id",
                    new { v = hasGalleryPictureError, id = newListingId });
            }
        }

        // ────────────────────────────────────────────────────────────
        // PRIVATE — Trading light monitoring: known active rows
        // ────────────────────────────────────────────────────────────

        private class TradingItemRow
        {
            /// <summary>
            /// Dapper maps Listing columns onto these properties by name. GetStaleListingsAsync
            /// selects only EbayItemId and ListingId, so the other properties keep their defaults
            /// in those rows.
            /// </summary>
            public string EbayItemId { get; set; }
            public long ListingId { get; set; }
            public string Title { get; set; }
            public decimal Price { get; set; }
            public int? Quantity { get; set; }
            public string Status { get; set; }
            public string ListingType { get; set; }
            public long? ShippingPolicyId { get; set; }
            public long? PaymentPolicyId { get; set; }
            public long? ReturnPolicyId { get; set; }
            public bool BestOfferEnabled { get; set; }
        }

        /// <summary>
        /// A queue entry joined with the local ListingId that ProcessDeepRefreshQueueAsync updates.
        /// </summary>
        private class DeepRefreshQueueRow
        {
            public string EbayItemId { get; set; }
            public long ListingId { get; set; }
            public string Reason { get; set; }
            public int Priority { get; set; }
            public int Attempts { get; set; }
        }

        /// <summary>
        /// Returns the account's Active listings with a non-empty eBay ID, together with the fields
        /// GetDeepRefreshReason compares.
        /// </summary>
        private async Task<List<TradingItemRow>> GetKnownActiveEbayItemsAsync()
        {
            using var conn = new SqlConnection(_connectionString);
            var rows = await conn.QueryAsync<TradingItemRow>(
                @"SELECT EbayItemId, ListingId, Title, Price, Quantity, Status, ListingType,
                         ShippingPolicyId, PaymentPolicyId, ReturnPolicyId, BestOfferEnabled
                    FROM Listing
                   WHERE UserID     = @userId
                     AND AccountID  = @accountId
                     AND Status     = 'Active'
                     AND EbayItemId IS NOT NULL
                     AND EbayItemId <> ''",
                new { userId = _ctx.UserId, accountId = _ctx.AccountId });
            return rows.ToList();
        }



        // ────────────────────────────────────────────────────────────
        // PRIVATE — Trading catch-up for stale listings
        // ────────────────────────────────────────────────────────────
        private async Task RunStaleListingCatchUpAsync(CancellationToken ct)
        {
            // Re-fetches up to 50 stale Active listings by GetItem, in batches of three with the
            // semaphore allowing three at once. An item eBay no longer returns gets quantity 0.
            // Individual failures are skipped, and only cancellation leaves the method.
            try
            {
                var stale = await GetStaleListingsAsync(limit: 50);
                if (stale.Count == 0) return;

                int catchUpCount = 0;
                using var sem = new SemaphoreSlim(3, 3);
                // For example, 50 stale rows make 17 batches (16 of three and one of two), with a
                // 300 ms pause after every batch except the last.
                for (int i = 0; i < stale.Count; i += 3)
                {
                    ct.ThrowIfCancellationRequested();
                    var chunk3 = stale.Skip(i).Take(3).ToList();
                    var catchUpTasks = chunk3.Select(async entry =>
                    {
                        await sem.WaitAsync(ct);
                        try
                        {
                            ct.ThrowIfCancellationRequested();
                            var item = await _trading.GetItemByIdAsync(entry.EbayItemId, "RunStaleListingCatchUpAsync");
                            if (item != null)
                                await UpdateListingFromEbayAsync(entry.ListingId, item);
                            else
                                await UpdateQuantityAsync(entry.ListingId, 0);
                            // Interlocked is used because the three tasks in a batch can finish at
                            // the same time.
                            Interlocked.Increment(ref catchUpCount);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception) { /* skip individual failures */ }
                        finally { sem.Release(); }
                    });
                    await Task.WhenAll(catchUpTasks);
                    // pause between batches to stay within rate limits
                    if (i + 3 < stale.Count)
                        await Task.Delay(300, ct);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { /* non-fatal */ }
        }

        /// <summary>
        /// Stale means LastSyncedAt is null or older than six hours in UTC. In SQL Server NULLs
        /// sort first in ascending order, so never-synced rows are picked before old ones.
        /// </summary>
        private async Task<List<TradingItemRow>> GetStaleListingsAsync(int limit)
        {
            using var conn = new SqlConnection(_connectionString);
            var rows = await conn.QueryAsync<TradingItemRow>(
                @"SELECT TOP (@limit) EbayItemId, ListingId
                    FROM Listing
                   WHERE UserID     = @userId
                     AND AccountID  = @accountId
                     AND Status     = 'Active'
                     AND EbayItemId IS NOT NULL
                     AND EbayItemId <> ''
                     AND (LastSyncedAt IS NULL
                          OR LastSyncedAt < @cutoff)
                   ORDER BY LastSyncedAt ASC",
                new { limit, userId = _ctx.UserId, accountId = _ctx.AccountId, cutoff = DateTime.UtcNow.AddHours(-6) });
            return rows.ToList();
        }

        /// <summary>
        /// Unlike the seller-event update, this overwrites Quantity, Status and
        /// HasGalleryPictureError unconditionally. Price changes only when above 0, so an incoming
        /// 0 keeps the stored price. Null or empty text fields keep their stored values.
        /// </summary>
        private async Task UpdateListingFromEbayAsync(long listingId, EbayTradingService.EbayItem item)
        {
            // Status comes from MapEbayStatusToLocal, so a blank eBay status becomes Active here
            // instead of keeping the stored value.
            var status = MapEbayStatusToLocal(item.ListingStatus, item.QuantityAvailable);
            string mappedListingType = null;
            if (!string.IsNullOrEmpty(item.ListingType))
            {
                mappedListingType =
                    string.Equals(item.ListingType, "Chinese", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.ListingType, "AUCTION", StringComparison.OrdinalIgnoreCase)
                        ? "Auction"
                        : item.ListingType;
            }

            // Dapper opens this closed connection for the single statement and closes it again.
            using var conn = new SqlConnection(_connectionString);
            // Empty incoming values preserve the existing DB value via CASE.
            await conn.ExecuteAsync(
                @"UPDATE Listing SET
                    Title                  = CASE WHEN @title           IS NOT NULL AND @title           <> '' THEN @title           ELSE Title             END,
                    Price                  = CASE WHEN @price           > 0                                    THEN @price           ELSE Price             END,
                    Quantity               = @qty,
                    ConditionId            = CASE WHEN @conditionId     IS NOT NULL                            THEN @conditionId     ELSE ConditionId        END,
                    ConditionName          = CASE WHEN @conditionName   IS NOT NULL AND @conditionName   <> '' THEN @conditionName   ELSE ConditionName      END,
                    EbayCategoryId         = CASE WHEN @categoryId      IS NOT NULL AND @categoryId      <> '' THEN @categoryId      ELSE EbayCategoryId     END,
                    EbayCategoryName       = CASE WHEN @categoryName    IS NOT NULL AND @categoryName    <> '' THEN @categoryName    ELSE EbayCategoryName   END,
                    ItemSpecificsJson      = CASE WHEN @specifics       IS NOT NULL AND @specifics       <> '' THEN @specifics       ELSE ItemSpecificsJson  END,
                    ListingType            = CASE WHEN @listingType     IS NOT NULL AND @listingType     <> '' THEN @listingType     ELSE ListingType        END,
                    ListingDuration        = CASE WHEN @listingDuration IS NOT NULL AND @listingDuration <> '' THEN @listingDuration ELSE ListingDuration    END,
                    Status                 = @status,
                    HasGalleryPictureError = @hasGalleryError,
                    LastSyncedAt           = @now
                  WHERE ListingId          = @id",
                new
                {
                    title            = item.Title,
                    price            = item.Price,
                    qty              = item.QuantityAvailable,
                    conditionId      = item.ConditionId,
                    conditionName    = item.ConditionName,
                    categoryId       = item.PrimaryCategoryId,
                    categoryName     = item.PrimaryCategoryName,
                    specifics        = item.ItemSpecificsJson,
                    listingType      = mappedListingType,
                    listingDuration  = item.ListingDuration,
                    status           = status,
                    hasGalleryError  = item.HasGalleryPictureError,
                    now              = DateTime.UtcNow,
                    id               = listingId
                });
        }

        /// <summary>
        /// A null or empty status maps to Active. ACTIVE stays Active only with a quantity above 0,
        /// so ACTIVE with 0 gives Completed, and every other status gives Completed.
        /// </summary>
        private static string MapEbayStatusToLocal(string ebayStatus, int qtyAvailable)
        {
            if (string.IsNullOrEmpty(ebayStatus)) return "Active";
            switch (ebayStatus.ToUpperInvariant())
            {
                case "ACTIVE": return qtyAvailable > 0 ? "Active" : "Completed";
                case "COMPLETED": return "Completed";
                case "ENDED": return "Completed";
                default: return "Completed";
            }
        }

        /// <summary>
        /// Status follows the quantity: 0 gives Completed, and any other value, negative included,
        /// gives Active.
        /// </summary>
        private async Task UpdateQuantityAsync(long listingId, int newQty)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.ExecuteAsync(
                @"UPDATE Listing SET
                        Quantity = @qty,
                        Status = CASE WHEN @qty = 0 THEN 'Completed' ELSE 'Active' END,
                        LastSyncedAt = @now
                      WHERE ListingId = @id",
                new { qty = newQty, now = DateTime.UtcNow, id = listingId });
        }

        /// <summary>
        /// Returns the first "remaining" value found under rateLimits, then resources, then rates
        /// for the resource whose name matches resourceName case-insensitively. It returns -1 on a
        /// missing token, a non-success response, a missing array or any exception, including a
        /// failed integer cast.
        /// </summary>
        private async Task<int> GetEbayRemainingCallsAsync(string resourceName)
        {
            try
            {
                var token = await _tokenService.GetAccessTokenAsync();
                if (string.IsNullOrEmpty(token)) return -1;

                using var req = new HttpRequestMessage(HttpMethod.Get,
                    "https://api.ebay.com/sell/analytics/v1/user_rate_limit/?api_name=Inventory");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Headers.Add("X-EBAY-C-MARKETPLACE-ID", "EBAY_US");

                var resp = await _httpClient.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return -1;

                var responseBody = await resp.Content.ReadAsStringAsync();
                var doc = JObject.Parse(responseBody);

                // Walk rateLimits → resources → rates[] to find remaining.
                var rateLimits = doc["rateLimits"] as JArray;
                if (rateLimits == null) return -1;

                foreach (var rateLimit in rateLimits)
                {
                    var resources = rateLimit["resources"] as JArray;
                    if (resources == null) continue;

                    foreach (var res in resources)
                    {
                        var name = res["name"]?.ToString();
                        if (!string.Equals(name, resourceName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        var rates = res["rates"] as JArray;
                        // A matching resource without a rates array ends the search with -1
                        // instead of checking later resources.
                        if (rates == null) return -1;

                        foreach (var rate in rates)
                        {
                            var remaining = rate["remaining"];
                            if (remaining != null)
                                return (int)remaining;
                        }
                    }
                }

                return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Null, empty or unparseable text gives 0. Invariant culture with NumberStyles.Any accepts
        /// group separators, so "1,234.50" parses as 1234.50.
        /// </summary>
        private static decimal ParseDecimal(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0m;
            return decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;
        }

        /// <summary>
        /// Uses the default integer style, so "1,000" fails to parse and gives 0, as does null or
        /// empty input.
        /// </summary>
        private static int ParseInt(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            return int.TryParse(s, out var v) ? v : 0;
        }

        // ════════════════════════════════════════════════════════════
        // LAST SYNCED AT — persisted to EbayAccounts table
        // ════════════════════════════════════════════════════════════
        // ── MarkListingsMissingFromActiveReconciliationCompleted ────────
        // Runs only after a successful eBay Active pagination pass.
        // Active rows that eBay no longer returns have ended somewhere:
        // sold, ended, withdrawn, or relisted. Their sales are captured
        // by GetOrders, so the stale Active row must stop at Completed.
        private async Task<int> MarkListingsMissingFromActiveReconciliationCompletedAsync(DateTime reconciliationStartedLocal, DateTime syncedAtUtc)
        {
            // Example: a reconciliation started at 10:00:00 passes a marker of 09:59:58. An Active
            // row with a non-blank item ID last stamped at 09:30 gets Quantity 0, Status Completed
            // and the new sync time. Returns the number of rows changed.
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            using var cmd = new SqlCommand(@"
                UPDATE dbo.Listing
                SET Quantity = 0,
                    Status = 'Completed',
                    IsSynced = 1,
                    LastSyncedAt = @syncedAtUtc,
                    UpdatedAt = @updatedAtLocal
                WHERE UserID = @userId
                  AND AccountID = @accountId
                  AND Status = 'Active'
                  AND EbayItemId IS NOT NULL
                  AND LTRIM(RTRIM(EbayItemId)) <> ''
                  AND (LastSyncedAt IS NULL OR LastSyncedAt < @reconciliationStartedLocal);", conn);

            cmd.Parameters.AddWithValue("@syncedAtUtc", syncedAtUtc);
            cmd.Parameters.AddWithValue("@updatedAtLocal", DateTime.Now);
            cmd.Parameters.AddWithValue("@userId", _ctx.UserId);
            cmd.Parameters.AddWithValue("@accountId", _ctx.AccountId);
            cmd.Parameters.AddWithValue("@reconciliationStartedLocal", reconciliationStartedLocal);

            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Reads the high-water-mark for the LAST SUCCESSFUL listing sync
        /// (LastSyncedAt), or DateTime.MinValue when none is stored.
        /// </summary>
        public async Task<DateTime> GetLastSyncedAtAsync()
        {
            // Returns MinValue both for a NULL column and when no account row exists, since
            // ExecuteScalar yields null for an empty result. A MinValue result sends RunSyncAsync
            // down the bulk-import path.
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand(
                @"SELECT LastSyncedAt FROM dbo.EbayAccounts
                WHERE UserID = @userId AND AccountID = @accountId", conn);
            cmd.Parameters.AddWithValue("@userId", _ctx.UserId);
            cmd.Parameters.AddWithValue("@accountId", _ctx.AccountId);
            await conn.OpenAsync();
            var val = await cmd.ExecuteScalarAsync();
            // The stored value is returned with whatever DateTime Kind the driver gives it; no UTC
            // normalisation is applied here.
            return val == null || val == DBNull.Value ? DateTime.MinValue : (DateTime)val;
        }

        private async Task SetLastSyncedAtAsync(DateTime value)
        {
            // An UPDATE only: when no account row exists, nothing is written and the cursor keeps
            // reading as MinValue.
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand(
                @"UPDATE dbo.EbayAccounts SET LastSyncedAt = @ts
                WHERE UserID = @userId AND AccountID = @accountId", conn);
            cmd.Parameters.AddWithValue("@ts", value);
            cmd.Parameters.AddWithValue("@userId", _ctx.UserId);
            cmd.Parameters.AddWithValue("@accountId", _ctx.AccountId);
            await conn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        // ════════════════════════════════════════════════════════════
        // LAST ORDER SYNCED AT — persisted to EbayAccounts table
        // ════════════════════════════════════════════════════════════
        public async Task<DateTime> GetLastOrderSyncedAtAsync()
        {
            // Returns MinValue when nothing is stored, which makes SyncOrdersInternalAsync read 90
            // days back.
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand(
                @"SELECT LastOrderSyncedAt FROM dbo.EbayAccounts
                WHERE UserID = @userId AND AccountID = @accountId", conn);
            cmd.Parameters.AddWithValue("@userId", _ctx.UserId);
            cmd.Parameters.AddWithValue("@accountId", _ctx.AccountId);
            await conn.OpenAsync();
            var val = await cmd.ExecuteScalarAsync();
            if (val == null || val == DBNull.Value)
                return DateTime.MinValue;

            // Defensive clamp: a future timestamp must never become the
            // incremental cursor.
            var persisted = (DateTime)val;
            // Unspecified values are taken as UTC. The result is then capped two minutes behind
            // now: a stored 12:05 read at 12:04 returns 12:02.
            var persistedUtc = persisted.Kind == DateTimeKind.Local
                ? persisted.ToUniversalTime()
                : (persisted.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(persisted, DateTimeKind.Utc)
                    : persisted);
            var safetyCeiling = DateTime.UtcNow.AddMinutes(-2);
            return persistedUtc > safetyCeiling ? safetyCeiling : persistedUtc;
        }

        public async Task SetLastOrderSyncedAtAsync(DateTime value)
        {
            // An UPDATE only, so an account without a row keeps reading MinValue.
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand(
                @"UPDATE dbo.EbayAccounts SET LastOrderSyncedAt = @ts
                WHERE UserID = @userId AND AccountID = @accountId", conn);
            // Always normalise to UTC: Kind=Local is converted to UTC,
            // Kind=Unspecified is treated as UTC.
            DateTime valueUtc = value.Kind == DateTimeKind.Local
                ? value.ToUniversalTime()
                : (value.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
                    : value);
            // Defensive clamp: never record a future timestamp.
            if (valueUtc > DateTime.UtcNow)
                valueUtc = DateTime.UtcNow;
            // Example: 09:00 local time with Kind Local in a UTC-5 zone is stored as 14:00, and a
            // value later than now is stored as now.
            cmd.Parameters.AddWithValue("@ts", valueUtc);
            cmd.Parameters.AddWithValue("@userId", _ctx.UserId);
            cmd.Parameters.AddWithValue("@accountId", _ctx.AccountId);
            await conn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
