using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Calrator.Data;
using Calrator.Models;
using ZenriDex;

namespace Calrator.Services
{
    /// <summary>
    /// Background service that runs the eBay listing sync every 60 minutes,
    /// completely independent of which UI page is open.
    /// Starts on app launch, stops on app close or account switch.
    /// </summary>
    public class SyncScheduler : IDisposable
    {
        private readonly string               _connectionString;
        private readonly EbayAccountContext   _ctx;
        private readonly TimeSpan             _syncInterval;
        private readonly TimeSpan             _orderInterval;
        private readonly EbaySyncService      _syncService;
        private readonly EbayFulfillmentService _fulfillmentService;
        private readonly SalesOrderRepository _orderRepository;
        private readonly SyncLockService      _leaseService;

        private CancellationTokenSource? _cts;
        private Task?                    _syncLoopTask;
        private Task?                    _orderLoopTask;
        private Task?                    _scheduledLoopTask;
        private Task?                    _newListingLoopTask;
        private bool                     _disposed;
        private int                      _isSyncing;         // 0=idle 1=syncing
        private int                      _isOrderSyncing;    // 0=idle 1=syncing
        private int                      _isScheduledSyncing; // 0=idle 1=syncing
        private int                      _isNewListingChecking; // 0=idle 1=checking

        public event EventHandler<SyncResult>? OnSyncCompleted;

        // Stable per-process machine name for distributed lock identification.
        // Uses MachineName + UserName + ProcessId so multiple app instances on the same machine
        // have distinct identities and cannot blindly steal each other's locks.
        private static readonly string MachineName =
            Environment.MachineName + "_" + Environment.UserName + "_pid" +
            System.Diagnostics.Process.GetCurrentProcess().Id;

        public bool IsSyncing      => _isSyncing      == 1;
        // Kept for API compatibility with file → third-party SDK.
        public bool IsFeedSyncing  => false;
        public bool IsOrderSyncing         => _isOrderSyncing         == 1;
        public bool IsScheduledSyncing     => _isScheduledSyncing     == 1;
        public bool IsNewListingChecking => _isNewListingChecking == 1;
        /// <summary>
        /// The scheduler counts as running only while the sync loop is alive and not cancelled. The
        /// order and scheduled loops are not considered.
        /// </summary>
        public bool IsRunning      => _syncLoopTask != null && !_syncLoopTask.IsCompleted && !(_cts?.IsCancellationRequested ?? true);

        // How often the scheduler wakes up to check if there are due listing jobs.
        private static readonly TimeSpan ScheduledListingPollInterval   = TimeSpan.FromMinutes(1);
        // Initial delay before the first scheduled listing check after app start.
        private static readonly TimeSpan ScheduledListingStartupDelay   = TimeSpan.FromSeconds(60);

        // How often the scheduler checks for new completed listings on the user's behalf.
        private static readonly TimeSpan NewListingCheckInterval        = TimeSpan.FromHours(1);
        // Initial delay before the first new-listing check after app start.
        private static readonly TimeSpan NewListingCheckStartupDelay    = TimeSpan.FromSeconds(90);

        public SyncScheduler(
            string connectionString,
            EbayAccountContext ctx,
            TimeSpan? syncInterval = null,
            TimeSpan? feedInterval = null,   // kept for call-site compat; third-party SDK does not use it
            TimeSpan? orderInterval = null)
        {
            _connectionString  = connectionString;
            _ctx               = ctx;
            _syncInterval      = syncInterval      ?? TimeSpan.FromMinutes(60); // 1 hour
            _orderInterval     = orderInterval     ?? TimeSpan.FromMinutes(15);

            _syncService       = new EbaySyncService(connectionString, ctx);
            // The inner service's events are re-raised with this scheduler as the sender.
            _syncService.OnSyncCompleted += (s, r) => OnSyncCompleted?.Invoke(this, r);
            _orderRepository   = new SalesOrderRepository(connectionString, ctx);

            _fulfillmentService = new EbayFulfillmentService(connectionString, ctx);
            _leaseService       = new SyncLockService(connectionString);
        }

        /// <summary>Starts the background loops. Safe to call multiple times.</summary>
        public void Start()
        {
            // Restart is allowed only after the sync loop has completed. Cancellation alone does
            // not count until that loop ends.
            if (_syncLoopTask != null && !_syncLoopTask.IsCompleted)
                return; // already running

            // A new token source replaces the old one without disposing it. The running loops keep
            // observing the old token.
            _cts           = new CancellationTokenSource();
            _syncLoopTask  = Task.Run(() => SyncLoopAsync(_cts.Token));
            _orderLoopTask = Task.Run(() => OrderLoopAsync(_cts.Token));
            _scheduledLoopTask = Task.Run(() => ScheduledListingLoopAsync(_cts.Token));
            _newListingLoopTask = null;
        }

        /// <summary>Cancels the background loop. Safe to call multiple times.</summary>
        public void Stop()
        {
            _cts?.Cancel();
        }

        /// <summary>
        /// Triggers an immediate sync outside the normal schedule.
        /// Does nothing if a sync is already running.
        /// </summary>
        public void TriggerNow()
        {
            // This is a fast exit without a lock. The CompareExchange in RunSyncSafeAsync is what
            // actually prevents overlap.
            if (IsSyncing) return;
            // Triggers do nothing before Start or after Stop.
            if (_cts == null || _cts.IsCancellationRequested) return;

            _ = Task.Run(() => RunSyncSafeAsync(_cts.Token));
        }

        /// <summary>No-op — file → third-party SDK handles fulfillments directly. Kept for compat.</summary>
        public void TriggerFeedNow() { }

        /// <summary>
        /// Triggers an immediate third-party SDK sales sync + fulfillment sweep.
        /// Does nothing if one is already running.
        /// </summary>
        public void TriggerOrderSyncNow()
        {
            if (IsOrderSyncing) return;
            if (_cts == null || _cts.IsCancellationRequested) return;

            _ = Task.Run(() => RunOrderSyncSafeAsync(_cts.Token));
        }

        /// <summary>
        /// Immediately checks for scheduled listings that are due and submits them.
        /// Safe to call from any context. Does nothing if the scheduler is not running
        /// or a check is already in progress.
        /// </summary>
        public void TriggerScheduledListingsNow()
        {
            if (IsScheduledSyncing) return;
            if (_cts == null || _cts.IsCancellationRequested) return;
            _ = Task.Run(() => RunScheduledListingsSafeAsync(_cts.Token));
        }

        /// <summary>
        /// Triggers an immediate check for new listings by running the regular sync now.
        /// </summary>
        public void TriggerNewListingCheckNow()
        {
            TriggerNow(); // new listings are included in the next sync cycle
        }

        // ── Sync Loop ─────────────────────────────────────────────────────

        private async Task SyncLoopAsync(CancellationToken ct)
        {
            // Determine remaining wait based on DB value and run immediately only if overdue.
            var last = await _syncService.GetLastSyncedAtAsync().ConfigureAwait(false);
            // The first run is placed relative to the stored last-sync time, so a restart does not
            // resync early. Example: interval 60 min, last sync 20 min ago, so the first run comes
            // after 40 min. MinValue means no sync has been recorded yet, so it runs at once.
            var age  = DateTime.UtcNow - last;
            if (last == DateTime.MinValue || age >= _syncInterval)
            {
                await RunSyncSafeAsync(ct).ConfigureAwait(false);
            }
            else
            {
                var wait = _syncInterval - age;
                try { await Task.Delay(wait, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                await RunSyncSafeAsync(ct).ConfigureAwait(false);
            }

            // The delay starts after each run finishes, so a 60-minute interval plus a 5-minute
            // sync gives 65 minutes between starts.
            while (!ct.IsCancellationRequested)
            {
                // Wait for the configured cadence from the last completed sync.
                try { await Task.Delay(_syncInterval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                await RunSyncSafeAsync(ct).ConfigureAwait(false);
            }
        }

        private async Task RunSyncSafeAsync(CancellationToken ct)
        {
            // Prevent overlapping runs
            if (Interlocked.CompareExchange(ref _isSyncing, 1, 0) != 0) return;

            try
            {
                await _syncService.RunSyncAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { /* normal shutdown */ }
            catch (Exception)
            {
                // Errors are fired via OnSyncCompleted — don't crash the loop
            }
            finally
            {
                Interlocked.Exchange(ref _isSyncing, 0);
            }
        }


        // ── Order Loop ────────────────────────────────────────────────────

        private async Task OrderLoopAsync(CancellationToken ct)
        {
            // Small startup delay to let the app initialise first
            await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);

            while (!ct.IsCancellationRequested)
            {
                // The next run time is taken before the sync starts, so the 15-minute period
                // includes the sync's own duration. A sync longer than the interval makes wait
                // negative, and the next run starts at once.
                var nextRun = DateTime.UtcNow.Add(_orderInterval);
                await RunOrderSyncSafeAsync(ct).ConfigureAwait(false);

                var wait = nextRun - DateTime.UtcNow;
                // Cancellation here throws out of the loop rather than being caught, so the task
                // ends as cancelled. The startup delay above behaves the same way.
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, ct).ConfigureAwait(false);
            }
        }

        private async Task RunOrderSyncSafeAsync(CancellationToken ct)
        {
            // Prevent overlapping runs
            if (Interlocked.CompareExchange(ref _isOrderSyncing, 1, 0) != 0) return;

            bool leaseAcquired = false;
            try
            {
                // Use a short lease so a stale lock expires quickly instead of blocking for a long time
                leaseAcquired = await _leaseService.TryAcquireLockAsync(_ctx, MachineName, "OrderSalesSync", TimeSpan.FromMinutes(20));
                if (!leaseAcquired) return;

                // Record cutoff before the live eBay call.
                var orderSyncCutoff = DateTime.UtcNow;

                // 10-minute safety overlap window.
                DateTime lastOrderSyncedAt   = await _syncService.GetLastOrderSyncedAtAsync().ConfigureAwait(false);
                // With no recorded sync, the first pull covers the last 30 days. After that it
                // starts 10 minutes before the previous cutoff, so orders near the boundary are
                // fetched again. The upsert absorbs these duplicates.
                DateTime fulfillmentCutoff = lastOrderSyncedAt == DateTime.MinValue
                    ? orderSyncCutoff.AddDays(-30)
                    : lastOrderSyncedAt.AddMinutes(-10);

                // file → third-party SDK: pull sales/fulfillment data in one pass (no transaction-feed dependency).
                var orders = await _fulfillmentService.GetOrdersAsync(fulfillmentCutoff, ct: ct).ConfigureAwait(false);
                // The lease is extended after the remote fetch, so the upsert still holds a fresh
                // 20-minute lease even if the fetch took a long time.
                await _leaseService.RefreshLockAsync(_ctx, MachineName, "OrderSalesSync", TimeSpan.FromMinutes(20)).ConfigureAwait(false);

                int ordersUpserted = await _orderRepository
                    .UpsertOrderBatchAsync(orders, chunkSize: 50, ct: ct)
                    .ConfigureAwait(false);

                // The cutoff was taken before the fetch, not after the upsert. Orders created
                // during the run therefore fall inside the next window. It is only written when
                // the fetch and the upsert both succeed, so a failure retries the same window.
                await _syncService.SetLastOrderSyncedAtAsync(orderSyncCutoff).ConfigureAwait(false);

                OnSyncCompleted?.Invoke(this, new SyncResult { Success = true, OrdersSynced = ordersUpserted, ItemsUpdated = 0 });
            }
            catch (OperationCanceledException) { /* normal shutdown */ }
            catch (Exception)
            {
                // Errors silently handled.
            }
            finally
            {
                // The lease is released only if this run acquired it, so a lease held by another
                // process is never released from here.
                if (leaseAcquired)
                {
                    try { await _leaseService.ReleaseLockAsync(_ctx, MachineName, "OrderSalesSync").ConfigureAwait(false); }
                    catch (Exception) { }
                }
                Interlocked.Exchange(ref _isOrderSyncing, 0);
            }
        }

        // ── Scheduled Listing Loop ─────────────────────────────────────────────

        private async Task ScheduledListingLoopAsync(CancellationToken ct)
        {
            try { await Task.Delay(ScheduledListingStartupDelay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            while (!ct.IsCancellationRequested)
            {
                await RunScheduledListingsSafeAsync(ct).ConfigureAwait(false);

                try { await Task.Delay(ScheduledListingPollInterval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        private async Task RunScheduledListingsSafeAsync(CancellationToken ct)
        {
            if (Interlocked.CompareExchange(ref _isScheduledSyncing, 1, 0) != 0) return;

            bool leaseAcquired = false;
            try
            {
                // A 5-minute lease is used here, separate from the order lease, so scheduled
                // submissions from two processes cannot overlap while order imports continue.
                leaseAcquired = await _leaseService.TryAcquireLockAsync(_ctx, MachineName, "ScheduledListings", TimeSpan.FromMinutes(5));
                if (!leaseAcquired) return;

                var due = await GetDueScheduledListingsAsync().ConfigureAwait(false);
                // An early return still passes through the finally, so the lease and the flag are
                // released.
                if (due.Count == 0) return;

                // The services are created anew on each run and are not kept between polls.
                var ebayService   = new EbayTradingService(_connectionString, _ctx);
                var submitService = new ListingSubmitService(_connectionString, _ctx.UserId, ebayService);
                var result        = await submitService.SubmitAsync(due).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception) { /* errors shown in UI only */ }
            finally
            {
                if (leaseAcquired)
                {
                    try { await _leaseService.ReleaseLockAsync(_ctx, MachineName, "ScheduledListings").ConfigureAwait(false); }
                    catch (Exception) { }
                }
                Interlocked.Exchange(ref _isScheduledSyncing, 0);
            }
        }

        /// <summary>
        /// Only unsynced rows whose ScheduledAt has passed are returned, for this account and user.
        /// Rows with Status 'Error' are left out, so a failed listing is not retried on every
        /// minute's poll. ScheduledAt is compared with the database server's local GETDATE(), not
        /// with UTC.
        /// </summary>
        private async Task<List<ListingRow>> GetDueScheduledListingsAsync()
        {
            using var conn = new SqlConnection(_connectionString);
            var rows = await conn.QueryAsync<ListingRow>(@"
                SELECT
                    ListingID, UserID, AccountID, EbayItemId, OfferId, Title,
                    Description, Price, Quantity, DispatchTimeMax,
                    WeightLbs, WeightOz, Sku,
                    ConditionID, ConditionName, ConditionDescription,
                    EbayCategoryId, EbayCategoryName,
                    StoreCategoryID, StoreCategoryName,
                    ShippingPolicyId, ShippingPolicyName,
                    PaymentPolicyId,  PaymentPolicyName,
                    ReturnPolicyId,   ReturnPolicyName,
                    ListingType, ListingDuration, Currency,
                    BestOfferEnabled, AutoAcceptPercent, AutoRejectPercent,
                    BuyItNowPrice, ReservePrice,
                    Country, PostalCode, ItemLocation, ItemLocationId,
                    ItemSpecificsJson, ScheduledAt, Status, LastError
                FROM dbo.Listing
                WHERE  ScheduledAt IS NOT NULL
                  AND  ScheduledAt  <= GETDATE()
                  AND  IsSynced     = 0
                  AND  (Status IS NULL OR Status <> 'Error')
                  AND  AccountID    = @AccountID
                  AND  UserID       = @UserID
                ORDER BY ScheduledAt",
                new { _ctx.AccountId, _ctx.UserId });
            // Oldest schedules come first because of the ORDER BY.
            return rows.AsList();
        }

        // ── New Listing Check ─────────────────────────────────────────────

        private async Task NewListingCheckLoopAsync(CancellationToken ct)
        {
            // Give the rest of the app time to settle after launch
            try { await Task.Delay(NewListingCheckStartupDelay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            await RunNewListingCheckSafeAsync(ct).ConfigureAwait(false);

            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(NewListingCheckInterval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                await RunNewListingCheckSafeAsync(ct).ConfigureAwait(false);
            }
        }

        private async Task RunNewListingCheckSafeAsync(CancellationToken ct)
        {
            if (Interlocked.CompareExchange(ref _isNewListingChecking, 1, 0) != 0) return;

            try
            {
                // Use a dedicated timestamp — never conflict with the regular sync cadence.
                DateTime since = await GetLastNewListingCheckAtAsync().ConfigureAwait(false);

                var importService        = new EbayBulkImportService(_connectionString, _ctx);
                importService.OnError    += _ => { };   // background — suppress UI noise
                importService.OnStatusUpdate += _ => { };
            }
            catch (OperationCanceledException) { /* normal shutdown */ }
            catch (Exception) { }
            finally
            {
                Interlocked.Exchange(ref _isNewListingChecking, 0);
            }
        }

        private async Task<DateTime> GetLastNewListingCheckAtAsync()
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);
                using var cmd = new SqlCommand(
                    "SELECT LastNewListingCheckAt FROM dbo.EbayAccounts WHERE AccountID = @aid AND UserID = @uid",
                    conn);
                cmd.Parameters.AddWithValue("@aid", _ctx.AccountId);
                cmd.Parameters.AddWithValue("@uid", _ctx.UserId);
                var val = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                // A NULL value or a missing row falls back to one hour ago, which is the same
                // length as NewListingCheckInterval.
                return val is DateTime dt ? dt : DateTime.UtcNow.AddHours(-1);
            }
            catch (Exception) { /* fallback if column doesn't exist yet */ }
            return DateTime.UtcNow.AddHours(-1);
        }

        private async Task SetLastNewListingCheckAtAsync(DateTime stamp)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);
                using var cmd = new SqlCommand(
                    "UPDATE dbo.EbayAccounts SET LastNewListingCheckAt = @stamp WHERE AccountID = @aid AND UserID = @uid",
                    conn);
                cmd.Parameters.AddWithValue("@stamp", stamp);
                cmd.Parameters.AddWithValue("@aid",   _ctx.AccountId);
                cmd.Parameters.AddWithValue("@uid",   _ctx.UserId);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch (Exception) { /* column may not exist yet — safe to ignore */ }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
            // Loop tasks are not awaited. They may still be finishing after the token source is
            // disposed.
            _cts?.Dispose();
        }
    }

    public static class SyncSchedulerRegistry
    {
        private static readonly ConcurrentDictionary<int, SyncScheduler> _schedulers = new();

        public static void StartForAccount(string connectionString, EbayAccountContext ctx, TimeSpan? syncInterval = null, TimeSpan? feedInterval = null, TimeSpan? orderInterval = null, EventHandler<SyncResult>? onSyncCompleted = null)
        {
            // When a scheduler is already running, the handler is attached to it and no second
            // scheduler is created. Repeated calls can attach the same handler more than once.
            if (_schedulers.TryGetValue(ctx.AccountId, out var existing) && existing.IsRunning)
            {
                if (onSyncCompleted != null)
                    existing.OnSyncCompleted += onSyncCompleted;
                return;
            }

            // A stopped or finished scheduler for the same account is disposed before its
            // replacement is stored.
            StopForAccount(ctx.AccountId);
            var scheduler = new SyncScheduler(connectionString, ctx, syncInterval, feedInterval, orderInterval);
            if (onSyncCompleted != null)
                scheduler.OnSyncCompleted += onSyncCompleted;
            _schedulers[ctx.AccountId] = scheduler;
            scheduler.Start();
        }

        public static void StopForAccount(int accountId)
        {
            if (_schedulers.TryRemove(accountId, out var scheduler))
            {
                scheduler.Stop();
                scheduler.Dispose();
            }
        }

        public static void StopAll()
        {
            // Enumerating a ConcurrentDictionary is a snapshot-style read, so stopping during
            // iteration does not throw.
            foreach (var kv in _schedulers)
            {
                kv.Value.Stop();
                kv.Value.Dispose();
            }
            _schedulers.Clear();
        }

        public static bool IsRunning(int accountId) => _schedulers.TryGetValue(accountId, out var s) && s.IsRunning;

        public static bool TryGetScheduler(int accountId, out SyncScheduler? scheduler) => _schedulers.TryGetValue(accountId, out scheduler);

        // Static helpers — trigger an account's scheduler from any UI page without holding a reference.
        public static void TriggerFeedNow(int accountId)
        {
            // No-op — third-party SDK handles this directly.
        }

        public static void TriggerOrderSyncNow(int accountId)
        {
            if (_schedulers.TryGetValue(accountId, out var scheduler))
                scheduler.TriggerOrderSyncNow();
        }


        public static void TriggerScheduledListingsNow(int accountId)
        {
            if (_schedulers.TryGetValue(accountId, out var scheduler))
                scheduler.TriggerScheduledListingsNow();
        }

        public static void TriggerNewListingCheckNow(int accountId)
        {
            if (_schedulers.TryGetValue(accountId, out var scheduler))
                scheduler.TriggerNewListingCheckNow();
        }
    }
}
