/*
 * Decides which machine may run a given kind of sync for one user and account by keeping lease
 * rows in the SQL Server table dbo.SyncLeases, keyed by user, account and sync type. Each public
 * method opens its own connection and first creates the table if it is missing, so no setup call
 * is needed. A caller acquires, refreshes while working and releases, always passing the same
 * machine name and sync type. A lease that is not refreshed before ExpiresAt is removed by the
 * next acquire from any machine. A blank sync type maps to "MainListingSync", the type the short
 * overloads use.
 */
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Dapper;
using ZenriDex;

namespace Calrator.Services
{
    public class SyncLockService
    {
        private readonly string _connectionString;
        /// <summary>
        /// Refresh must run more often than this interval, or another machine may take over a sync
        /// that is still running.
        /// </summary>
        private static readonly TimeSpan DefaultLease = TimeSpan.FromMinutes(30);

        public SyncLockService(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Try to acquire the per-user-per-account sync lock or renew an owned lease.
        /// Returns true if this machine now owns the sync, false if another healthy
        /// machine already owns it.
        /// </summary>
        public Task<bool> TryAcquireLockAsync(EbayAccountContext ctx, string machineName)
            => TryAcquireLockAsync(ctx, machineName, "MainListingSync", DefaultLease);

        /// <summary>
        /// Returns true when no other machine holds an unexpired lease for the key, and then takes
        /// or renews the lease. The same machine calling again counts as a renewal, which also
        /// resets LockedAt.
        /// </summary>
        public async Task<bool> TryAcquireLockAsync(EbayAccountContext ctx, string machineName, string syncType, TimeSpan? leaseTime = null)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                await EnsureLeaseSchemaAsync(conn);

                // Timestamps come from this machine's UTC clock, not the database's, so clock skew
                // between machines shifts when leases look expired.
                var now       = DateTime.UtcNow;
                var expiresAt = now + (leaseTime ?? DefaultLease);

                // One transaction does all of it. Expired rows for every key are deleted first.
                // UPDLOCK with HOLDLOCK keeps the key range locked until commit, so a concurrent
                // acquire for the same key waits instead of reading the same free state. After the
                // check, a matching row can only be this machine's own lease, so WHEN MATCHED is a
                // renewal. XACT_ABORT rolls everything back on error.
                var outcome = await conn.ExecuteScalarAsync<int>(@"
                SET XACT_ABORT ON;
                BEGIN TRAN;

                DELETE FROM dbo.SyncLeases
                 WHERE ExpiresAt <= @now;

                DECLARE @canTake bit = 0;

                IF NOT EXISTS (
                    SELECT 1
                      FROM dbo.SyncLeases WITH (UPDLOCK, HOLDLOCK)
                     WHERE UserID = @userId
                       AND AccountID = @accountId
                       AND SyncType = @syncType
                       AND ExpiresAt > @now
                       AND MachineName <> @machineName)
                BEGIN
                    MERGE dbo.SyncLeases WITH (HOLDLOCK) AS target
                    USING (SELECT @userId AS UserID, @accountId AS AccountID, @syncType AS SyncType) AS src
                       ON target.UserID = src.UserID
                      AND target.AccountID = src.AccountID
                      AND target.SyncType = src.SyncType
                    WHEN MATCHED THEN
                        UPDATE SET MachineName = @machineName,
                                   LockedAt = @now,
                                   LastHeartbeatAt = @now,
                                   ExpiresAt = @expiresAt
                    WHEN NOT MATCHED THEN
                        INSERT (UserID, AccountID, SyncType, MachineName, LockedAt, LastHeartbeatAt, ExpiresAt)
                        VALUES (@userId, @accountId, @syncType, @machineName, @now, @now, @expiresAt);

                    SET @canTake = 1;
                END

                COMMIT;
                SELECT @canTake;",
                    new
                    {
                        userId      = ctx.UserId,
                        accountId   = ctx.AccountId,
                        syncType    = NormalizeSyncType(syncType),
                        machineName,
                        now,
                        expiresAt
                    });

                // 1 is returned only when the MERGE ran.
                return outcome == 1;
            }
        }

        /// <summary>
        /// Heartbeat: extend the lock's expiry. Call this while
        /// the sync is running so a slow run doesn't accidentally age out.
        /// </summary>
        public Task RefreshLockAsync(EbayAccountContext ctx, string machineName)
            => RefreshLockAsync(ctx, machineName, "MainListingSync", DefaultLease);

        /// <summary>
        /// Updates only the row owned by this machine name. If another machine has taken the lease,
        /// or the row is already gone, no rows change and the method still returns normally without
        /// recreating the lease. An expired row that has not been purged yet is extended again.
        /// </summary>
        public async Task RefreshLockAsync(EbayAccountContext ctx, string machineName, string syncType, TimeSpan? leaseTime = null)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                await EnsureLeaseSchemaAsync(conn);

                var now       = DateTime.UtcNow;
                var expiresAt = now + (leaseTime ?? DefaultLease);
                await conn.ExecuteAsync(
                    @"UPDATE dbo.SyncLeases
                     SET LastHeartbeatAt = @now,
                         ExpiresAt = @expiresAt
                   WHERE UserID = @userId
                     AND AccountID = @accountId
                     AND SyncType = @syncType
                     AND MachineName = @machineName",
                    new { userId = ctx.UserId, accountId = ctx.AccountId, syncType = NormalizeSyncType(syncType), machineName, now, expiresAt });
            }
        }

        /// <summary>
        /// Release the lock when the sync completes (success or failure).
        /// </summary>
        public Task ReleaseLockAsync(EbayAccountContext ctx, string machineName)
            => ReleaseLockAsync(ctx, machineName, "MainListingSync");

        /// <summary>
        /// Deletes only this machine's row, so releasing a lease held elsewhere, or not held at
        /// all, changes nothing.
        /// </summary>
        public async Task ReleaseLockAsync(EbayAccountContext ctx, string machineName, string syncType)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                await EnsureLeaseSchemaAsync(conn);

                await conn.ExecuteAsync(@"DELETE FROM dbo.SyncLeases
                   WHERE UserID      = @userId
                     AND AccountID   = @accountId
                     AND SyncType    = @syncType
                     AND MachineName = @machineName",
                    new { userId = ctx.UserId, accountId = ctx.AccountId, syncType = NormalizeSyncType(syncType), machineName });
            }
        }

        /// <summary>
        /// Trimming makes " MainListingSync " and "MainListingSync" the same lease key.
        /// </summary>
        private static string NormalizeSyncType(string syncType)
            => string.IsNullOrWhiteSpace(syncType) ? "MainListingSync" : syncType.Trim();

        /// <summary>
        /// Runs on every call. The existence check makes repeat runs do nothing, and the primary
        /// key allows at most one lease per user, account and sync type.
        /// </summary>
        private static async Task EnsureLeaseSchemaAsync(SqlConnection conn)
        {
            await conn.ExecuteAsync(@"
                IF OBJECT_ID('dbo.SyncLeases', 'U') IS NULL
                BEGIN
                    CREATE TABLE dbo.SyncLeases (
                        UserID          INT           NOT NULL,
                        AccountID       INT           NOT NULL,
                        SyncType        NVARCHAR(64)  NOT NULL,
                        MachineName     NVARCHAR(256) NOT NULL,
                        LockedAt        DATETIME2     NOT NULL DEFAULT SYSUTCDATETIME(),
                        LastHeartbeatAt DATETIME2     NOT NULL DEFAULT SYSUTCDATETIME(),
                        ExpiresAt       DATETIME2     NOT NULL,
                        CONSTRAINT PK_SyncLeases PRIMARY KEY (UserID, AccountID, SyncType)
                    );
                END");
        }
    }
}
