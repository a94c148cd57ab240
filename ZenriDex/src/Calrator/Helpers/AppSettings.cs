using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Win32;
using Dapper;
using System.Data.SqlClient;

namespace Calrator.Helpers
{
    public static class AppSettings
    {
        const string RegistryKey = @"SOFTWARE\Calrator";

        public static string? ConnectionString { get; set; }
        public static int LastUserId { get; set; }
        public static int LastAccountId { get; set; }
        public static string? LastFolderName { get; set; }
        public static string LastOpenTabs  { get; set; } = "";
        // Имя на активен таб
        public static string LastActiveTab { get; set; } = "";

        public static bool IsConfigured =>
            !string.IsNullOrWhiteSpace(ConnectionString);

        /// <summary>
        /// Clears only the connection and ids; folder and tabs stay, and nothing is written until
        /// Save is called.
        /// </summary>
        public static void ResetConnection()
        {
            ConnectionString = null;
            LastUserId = 0;
            LastAccountId = 0;
        }

        public static void Save()
        {
            // CreateSubKey opens the key or creates it, so the first save on a new profile also
            // works.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey)!;
            // Null strings are written as "", so Load gets "" back for ConnectionString and
            // LastFolderName rather than null, and IsConfigured stays false for "".
            key.SetValue("ConnectionString", ConnectionString ?? "");
            // Ids are stored as strings, and Load parses them back with int.TryParse; a missing or
            // non-numeric value leaves the current id unchanged.
            key.SetValue("LastUserId", LastUserId.ToString());
            key.SetValue("LastAccountId", LastAccountId.ToString());
            key.SetValue("LastFolderName", LastFolderName ?? "");
            key.SetValue("LastOpenTabs", LastOpenTabs ?? "");
            key.SetValue("LastActiveTab", LastActiveTab ?? "");
        }

        public static void Load()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            // No key means no earlier Save for this user; every property keeps its current value.
            if (key == null) return;
            // A value of another registry type reads as null through "as string".
            ConnectionString = key.GetValue("ConnectionString") as string;
            LastFolderName = key.GetValue("LastFolderName") as string;
            // Tab values fall back to "", matching their non-null defaults.
            LastOpenTabs = key.GetValue("LastOpenTabs") as string ?? "";
            LastActiveTab = key.GetValue("LastActiveTab") as string ?? "";

            if (int.TryParse(key.GetValue("LastUserId") as string, out var uid))
                LastUserId = uid;
            if (int.TryParse(key.GetValue("LastAccountId") as string, out var aid))
                LastAccountId = aid;
        }

        // Reads the install choice recorded by the installer, or null if the value
        // is absent. Checked in both the 64-bit and 32-bit registry views so an
        // x86 or x64 install is found alike.
        public static string? GetInstallerInstallMode()
        {
            // The 64-bit view is tried first, so if both views hold a value the 64-bit one wins.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var key = hklm.OpenSubKey(RegistryKey);
                    var mode = key?.GetValue("InstallMode") as string;
                    // Blank or whitespace values count as absent and fall through to the next
                    // view.
                    if (!string.IsNullOrWhiteSpace(mode))
                        return mode.Trim();
                }
                catch
                {
                    // Can't read this registry view - try the next one.
                }
            }
            return null;
        }

        // True when the installer recorded that this machine should run as a pure
        // Client. Read independently of ConnectionString so it stays correct even
        // when a prior run left a (possibly empty) connection string in the user's
        // registry, which would otherwise mask the choice.
        public static bool InstallerRequestedClientConnection =>
            string.Equals(GetInstallerInstallMode(), "Client", StringComparison.OrdinalIgnoreCase);

        // Reads the SQL Server instance recorded by the installer, or null if it
        // was never recorded. Checked in both the 64-bit and 32-bit registry views
        // so an x86 or x64 install is found alike.
        public static string? GetInstallerPreferredSqlInstance()
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var key = hklm.OpenSubKey(RegistryKey);
                    var instance = key?.GetValue("PreferredSqlInstance") as string;
                    if (!string.IsNullOrWhiteSpace(instance))
                        return instance.Trim();
                }
                catch
                {
                    // Can't read this registry view - try the next one.
                }
            }
            return null;
        }

        // ── Per-account sync timestamps (from UserSyncState table) ─────────

        static readonly ConcurrentDictionary<(int userId, int accountId), DateTime>
            _lastSyncedAt = new();

        /// <summary>
        /// Order and store sync times are cached apart from the general sync time, each keyed by
        /// user and account.
        /// </summary>
        static readonly ConcurrentDictionary<(int userId, int accountId), DateTime>
            _lastOrderSyncedAt = new();
        static readonly ConcurrentDictionary<(int userId, int accountId), DateTime>
            _lastStoreSyncedAt = new();

        // Reads UserSyncState and warms all three in-memory caches.
        public static async Task LoadSyncTimestampsAsync()
        {
            // With no connection string there is nothing to read, and the caches keep whatever
            // they held.
            if (string.IsNullOrWhiteSpace(ConnectionString)) return;
            try
            {
                using var conn = new SqlConnection(ConnectionString);
                var rows = await conn.QueryAsync(
                    "SELECT UserId, AccountId, LastSyncedAt, " +
                            "       LastOrderSyncedAt, LastStoreSyncedAt " +
                    "FROM   UserSyncState");

                // Loaded values overwrite cached ones for the same key but never clear keys absent
                // from the table.
                foreach (var row in rows)
                {
                    // A row is keyed by user and account; a NULL column leaves that cache without
                    // an entry, so its getter returns DateTime.MinValue for the pair.
                    var key = ((int)row.UserId, (int)row.AccountId);
                    if (row.LastSyncedAt != null)
                        _lastSyncedAt[key] = (DateTime)row.LastSyncedAt;
                    if (row.LastOrderSyncedAt != null)
                        _lastOrderSyncedAt[key] = (DateTime)row.LastOrderSyncedAt;
                    if (row.LastStoreSyncedAt != null)
                        _lastStoreSyncedAt[key] = (DateTime)row.LastStoreSyncedAt;
                }
            }
            catch (Exception)
            {
                // Table may not exist yet on first run — silently ignore.
            }
        }

        // ── UPSERT to UserSyncState (fire-and-forget) ──────────────────────

        // Single MERGE handles both insert-new and update-existing in one round-trip.
        // Called via fire-and-forget Task — never awaited on the UI thread.
        static async Task PersistAsync(int userId, int accountId,
            string column, DateTime value)
        {
            // With no connection string the value stays in memory only.
            if (string.IsNullOrWhiteSpace(ConnectionString)) return;
            try
            {
                // The column name is spliced into the SQL text, not bound as a parameter; only the
                // three literal names passed by the Set methods below reach it, so any new caller
                // must pass a fixed column name.
                string sql = $@"
                    MERGE UserSyncState AS target
                    USING (SELECT @userId AS UserId, @accountId AS AccountId) AS source
                       ON  target.UserId    = source.UserId
                      AND  target.AccountId = source.AccountId
                    WHEN MATCHED THEN
                        UPDATE SET {column} = @value
                    WHEN NOT MATCHED THEN
                        INSERT (UserId, AccountId, {column})
                        VALUES (@userId, @accountId, @value);";

                // Each save opens its own connection, so saves started in parallel don't share
                // one.
                using var conn = new SqlConnection(ConnectionString);
                await conn.ExecuteAsync(sql, new { userId, accountId, value });
            }
            catch (Exception)
            {
                // Intentional — network hiccup or timeout while saving a timestamp.
            }
        }

        // ── Public API ─────────────────────────────────────────────────────

        public static DateTime GetLastSyncedAt(int userId, int accountId)
            => _lastSyncedAt.TryGetValue((userId, accountId), out var v) ? v : DateTime.MinValue;

        /// <summary>
        /// Returns before the database write finishes; two quick sets for the same key may reach
        /// the table in either order.
        /// </summary>
        public static void SetLastSyncedAt(int userId, int accountId, DateTime value)
        {
            _lastSyncedAt[(userId, accountId)] = value;
            // The cache is updated first, so reads see the new value at once even if the save
            // fails or is still pending; a failed save leaves only the database behind until the
            // next set.
            _ = PersistAsync(userId, accountId, "LastSyncedAt", value);
        }

        public static DateTime GetLastOrderSyncedAt(int userId, int accountId)
            => _lastOrderSyncedAt.TryGetValue((userId, accountId), out var v) ? v : DateTime.MinValue;

        public static void SetLastOrderSyncedAt(int userId, int accountId, DateTime value)
        {
            _lastOrderSyncedAt[(userId, accountId)] = value;
            _ = PersistAsync(userId, accountId, "LastOrderSyncedAt", value);
        }

        public static DateTime GetLastStoreSyncedAt(int userId, int accountId)
            => _lastStoreSyncedAt.TryGetValue((userId, accountId), out var v) ? v : DateTime.MinValue;

        public static void SetLastStoreSyncedAt(int userId, int accountId, DateTime value)
        {
            _lastStoreSyncedAt[(userId, accountId)] = value;
            _ = PersistAsync(userId, accountId, "LastStoreSyncedAt", value);
        }

        /// <summary>
        /// Clears only the in-memory entries; rows in UserSyncState stay, so the next
        /// LoadSyncTimestampsAsync brings them back.
        /// </summary>
        public static void ResetAccount(int userId, int accountId)
        {
            var k = (userId, accountId);
            _lastSyncedAt.TryRemove(k, out _);
            _lastOrderSyncedAt.TryRemove(k, out _);
            _lastStoreSyncedAt.TryRemove(k, out _);
        }
    }
}
