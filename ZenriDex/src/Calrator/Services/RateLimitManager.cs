using System;
using System.Collections.Concurrent;

namespace Calrator.Services
{
    /// <summary>
    /// Thread-safe in-memory rate limit manager for Trading API calls.
    ///
    /// Tracks when each operation can next be called. Cooldowns can be
    /// persisted to the SyncCooldowns DB table and loaded back from it,
    /// so a restart doesn't bypass an active cooldown.
    /// </summary>
    public static class RateLimitManager
    {
        // Key: "userKey:apiName" → Value: earliest time we can call again
        private static readonly ConcurrentDictionary<string, DateTime> _lockedUntil
            = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Checks whether a Trading API call is allowed for this user+account.
        /// </summary>
        public static bool CanCall(string userKey, string apiName, TimeSpan cooldown)
        {
            var key = $"{userKey}:{apiName}";

            // A key with no entry counts as unlocked; expiry is checked by time alone, so expired
            // entries stay in the dictionary until overwritten or reset.
            if (_lockedUntil.TryGetValue(key, out var lockedUntil))
                return DateTime.UtcNow >= lockedUntil;

            return true; // Not locked — fine to call
        }

        /// <summary>
        /// Records that an API call happened and sets the cooldown window.
        /// </summary>
        public static void MarkCalled(string userKey, string apiName, TimeSpan cooldown)
        {
            var key = $"{userKey}:{apiName}";
            // Overwrites any earlier window, so calling again before expiry moves the unlock time
            // later rather than keeping the earlier one.
            _lockedUntil[key] = DateTime.UtcNow + cooldown;
        }

        /// <summary>
        /// How much longer until the cooldown expires (for display in UI if needed).
        /// Returns TimeSpan.Zero if not locked.
        /// </summary>
        public static TimeSpan CooldownRemaining(string userKey, string apiName, TimeSpan cooldown)
        {
            var key = $"{userKey}:{apiName}";
            if (!_lockedUntil.TryGetValue(key, out var lockedUntil))
                return TimeSpan.Zero;

            // Both sides are UTC, so the difference is not skewed by local time zone or daylight
            // saving changes.
            var remaining = lockedUntil - DateTime.UtcNow;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        /// <summary>
        /// Loads existing cooldowns from the SyncCooldowns DB table into
        /// the in-memory cache.
        /// </summary>
        public static async System.Threading.Tasks.Task LoadFromDatabaseAsync(
            string connectionString, int userId, int accountId)
        {
            try
            {
                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    var rows = await Dapper.SqlMapper.QueryAsync(conn, @"
                        SELECT Reason, LockedUntil FROM dbo.SyncCooldowns
                        WHERE UserID    = @userId
                          AND AccountID = @accountId
                          AND LockedUntil > GETUTCDATE()",
                        new { userId, accountId });

                    foreach (var row in rows)
                    {
                        // The key is built as userId:accountId:Reason, so a caller whose userKey
                        // is "userId:accountId" and apiName equals the stored Reason finds these
                        // rows.
                        var key = $"{userId}:{accountId}:{row.Reason}";
                        // Only rows still in the future are loaded, and any in-memory value for
                        // the same key is replaced by the stored one.
                        _lockedUntil[key] = (DateTime)row.LockedUntil;
                    }
                }
            }
            catch { } // Non-critical
        }

        /// <summary>
        /// Persists a cooldown to the DB so it survives app restarts.
        /// Uses MERGE — insert if new, update if already exists.
        /// </summary>
        public static async System.Threading.Tasks.Task PersistToDatabaseAsync(
            string connectionString, int userId, int accountId,
            string apiName, TimeSpan cooldown)
        {
            try
            {
                // The time is taken from this machine's UTC clock, while loading filters on the
                // database's GETUTCDATE(), so the two clocks decide expiry jointly.
                var lockedUntil = DateTime.UtcNow + cooldown;
                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    // Rows are matched on UserID, AccountID and Reason together, so each
                    // combination holds at most one LockedUntil written by this statement.
                    await Dapper.SqlMapper.ExecuteAsync(conn, @"
                        MERGE dbo.SyncCooldowns AS target
                        USING (SELECT @userId AS UserID, @accountId AS AccountID, @reason AS Reason) AS src
                        ON  target.UserID    = src.UserID
                        AND target.AccountID = src.AccountID
                        AND target.Reason    = src.Reason
                        WHEN MATCHED     THEN UPDATE SET LockedUntil = @lockedUntil
                        WHEN NOT MATCHED THEN INSERT (UserID, AccountID, LockedUntil, Reason)
                             VALUES (@userId, @accountId, @lockedUntil, @reason);",
                        new { userId, accountId, reason = apiName, lockedUntil });
                }
            }
            catch { } // Non-critical
        }

        /// <summary>
        /// Clears in-memory cooldowns for a user.
        /// </summary>
        public static void ResetUser(string userKey)
        {
            // The keys are copied to a list before removal; the trailing colon keeps user "1" from
            // matching keys for user "12".
            var keysToRemove = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_lockedUntil.Keys, k => k.StartsWith(userKey + ":")));
            foreach (var key in keysToRemove)
                _lockedUntil.TryRemove(key, out _);
        }
    }
}
