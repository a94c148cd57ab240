/*
 * Reads and seeds saved listing views kept in a Folders table; each row holds a WHERE fragment,
 * sort text and column list meant for the Listing table, plus an optional parent for nesting. Each
 * public method opens its own SqlConnection from the stored connection string, runs its query or
 * batch, and disposes everything before returning, so no open state is kept between calls.
 * UpsertDefaultFolders writes the built-in set as root folders and then merges 'Needs Sync' rows
 * into a single 'Needs Syncing' root. The read methods map rows through MapFolder, while the two
 * count methods query Listing directly with the same filters the 'Error' and 'Picture Errors'
 * system folders store.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Calrator
{
    /// <summary>
    /// SQLWhereClause, SortOrder and DisplayColumns hold SQL text fragments, and a null
    /// ParentFolderID marks a root folder.
    /// </summary>
    public class Folder
    {
        public int FolderID { get; set; }
        public string FolderName { get; set; }
        public string SQLWhereClause { get; set; }
        public string SortOrder { get; set; }
        public string DisplayColumns { get; set; }
        public int? ParentFolderID { get; set; }
    }

    public class FolderRepository
    {
        /// <summary>
        /// The only state kept; every method builds a fresh connection from it.
        /// </summary>
        private readonly string _connectionString;

        public FolderRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        public List<Folder> GetAllFolders()
        {
            var folders = new List<Folder>();
            // SQL Server sorts NULLs first in ascending order, so root folders come before child
            // folders, and folders under the same parent follow ID order.
            const string sql = @"
                SELECT FolderID, FolderName, SQLWhereClause,
                       SortOrder, DisplayColumns, ParentFolderID
                FROM   Folders
                ORDER  BY ParentFolderID, FolderID";

            using var conn = new SqlConnection(_connectionString);
            using var cmd  = new SqlCommand(sql, conn);
            conn.Open();
            using var reader = cmd.ExecuteReader();

            while (reader.Read())
                folders.Add(MapFolder(reader));

            return folders;
        }

        public Folder GetFolder(int folderId)
        {
            const string sql = @"
                SELECT FolderID, FolderName, SQLWhereClause,
                       SortOrder, DisplayColumns, ParentFolderID
                FROM   Folders
                WHERE  FolderID = @FolderID";

            using var conn = new SqlConnection(_connectionString);
            using var cmd  = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@FolderID", folderId);
            conn.Open();
            using var reader = cmd.ExecuteReader();

            // Returns null when no row has that ID; only the first row read is mapped.
            return reader.Read() ? MapFolder(reader) : null;
        }

        /// <summary>
        /// Both filters null, so the count covers every non-archived listing with Status 'Error'.
        /// </summary>
        public int GetErrorCount() => GetErrorCount(null, null);

        public int GetErrorCount(int? userId, int? accountId)
        {
            var sql = @"
                SELECT COUNT(*)
                FROM   Listing
                WHERE  IsArchived = 0
                  AND  Status = 'Error'";

            // Each optional filter adds a clause here and its parameter further down under the
            // same HasValue test; the two must stay paired, since a clause without its parameter
            // makes SQL Server reject the undeclared variable.
            if (userId.HasValue)
                sql += " AND UserID = @UserID";
            if (accountId.HasValue)
                sql += " AND AccountID = @AccountID";

            using var conn = new SqlConnection(_connectionString);
            using var cmd  = new SqlCommand(sql, conn);
            if (userId.HasValue)
                cmd.Parameters.AddWithValue("@UserID", userId.Value);
            if (accountId.HasValue)
                cmd.Parameters.AddWithValue("@AccountID", accountId.Value);
            conn.Open();
            // COUNT(*) comes back as an int, so the cast holds, and no matches gives 0 rather than
            // null.
            return (int)cmd.ExecuteScalar();
        }

        public int GetPictureErrorCount()
        {
            // Same filter text as the 'Picture Errors' system folder, so this count equals that
            // folder's row count as long as the two texts stay identical.
            const string sql = @"
                SELECT COUNT(*)
                FROM   Listing
                WHERE  IsArchived = 0
                  AND  HasGalleryPictureError = 1
                  AND  Status NOT IN ('Completed', 'Ended')";

            using var conn = new SqlConnection(_connectionString);
            using var cmd  = new SqlCommand(sql, conn);
            conn.Open();
            return (int)cmd.ExecuteScalar();
        }

        // Default system folders
        private static readonly (string Name, string Where, string Sort, string Cols)[] SystemFolders =
        {
            ("All Listings",
             "IsArchived = 0",
             "UpdatedAt DESC",
             "ListingID, Title, Price, Quantity, Status, UpdatedAt"),

            ("Work In Progress",
             "IsArchived = 0 AND (Status IS NULL OR Status = '') AND (ScheduledAt IS NULL)",
             "UpdatedAt DESC",
             "ListingID, Title, Price, UpdatedAt"),

            ("Scheduled",
             "IsArchived = 0 AND ScheduledAt IS NOT NULL AND ScheduledAt > GETDATE()",
             "ScheduledAt ASC",
             "ListingID, Title, Price, ScheduledAt"),

            ("Active",
             "IsArchived = 0 AND Status = 'Active'",
             "UpdatedAt DESC",
             "ListingID, Title, Price, Quantity, UpdatedAt"),

            ("Error",
             "IsArchived = 0 AND Status = 'Error'",
             "UpdatedAt DESC",
             "ListingID, Title, Price, UpdatedAt"),

            ("Completed",
             "IsArchived = 0 AND Status = 'Completed'",
             "UpdatedAt DESC",
             "ListingID, Title, Price, UpdatedAt"),

            ("Archived",
             "IsArchived = 1",
             "UpdatedAt DESC",
             "ListingID, Title, Price, UpdatedAt"),

            ("Picture Errors",
             "IsArchived = 0 AND HasGalleryPictureError = 1 AND Status NOT IN ('Completed', 'Ended')",
             "UpdatedAt DESC",
             "ListingID, Title, Price, Quantity, Status, UpdatedAt"),

            ("Needs Syncing",
             "IsArchived = 0 AND Status = 'Active' AND IsSynced = 0 AND EbayItemId IS NOT NULL",
             "UpdatedAt DESC",
             "ListingID, Title, Price, Quantity, Status, IsSynced, UpdatedAt"),
        };

        /// <summary>
        /// Runs on every call and upserts each system folder, so it also rewrites edited system
        /// folders back to their defaults.
        /// </summary>
        public void UpsertDefaultFolders()
        {
            // Upserts each by name: inserts if no root folder with that name exists, otherwise refreshes stale SQL
            using var conn = new SqlConnection(_connectionString);
            // One connection serves every check, insert and update in the loop and the final
            // batch.
            conn.Open();
            foreach (var f in SystemFolders)
            {
                // Check if exists
                int existingId = 0;
                // existingId 0 doubles as "not found", which relies on real FolderIDs never being
                // 0.
                string existingWhere = null;
                const string checkSql = @"
                        SELECT FolderID, SQLWhereClause
                        FROM   Folders
                        WHERE  FolderName = @Name AND ParentFolderID IS NULL";
                // The reader is disposed when this block ends, before the insert or update runs; a
                // connection can't run another command while a reader is open on it unless
                // multiple active result sets are enabled.
                using (var checkCmd = new SqlCommand(checkSql, conn))
                {
                    checkCmd.Parameters.AddWithValue("@Name", f.Name);
                    using var r = checkCmd.ExecuteReader();
                    // GetString throws if the stored SQLWhereClause is NULL.
                    if (r.Read()) { existingId = r.GetInt32(0); existingWhere = r.GetString(1); }
                }

                // Only root folders are matched by the check, so a child folder with the same name
                // doesn't stop a root copy from being inserted.
                if (existingId == 0)
                {
                    const string insertSql = @"
                            INSERT INTO Folders
                                (FolderName, SQLWhereClause, SortOrder, DisplayColumns, ParentFolderID)
                            VALUES
                                (@Name, @Where, @Sort, @Cols, NULL)";
                    using var cmd = new SqlCommand(insertSql, conn);
                    cmd.Parameters.AddWithValue("@Name", f.Name);
                    cmd.Parameters.AddWithValue("@Where", f.Where);
                    cmd.Parameters.AddWithValue("@Sort", f.Sort);
                    cmd.Parameters.AddWithValue("@Cols", f.Cols);
                    cmd.ExecuteNonQuery();
                }
                else if (existingWhere != f.Where)
                {
                    // Update stale SQL for system folders
                    const string updateSql = @"
                            UPDATE Folders
                            SET    SQLWhereClause = @Where,
                                   SortOrder      = @Sort,
                                   DisplayColumns = @Cols
                            WHERE  FolderID = @Id";
                    // Reached only when the stored WHERE text differs from the default; a folder
                    // whose WHERE already matches keeps any edited sort or columns, and the name
                    // is never touched.
                    using var upCmd = new SqlCommand(updateSql, conn);
                    upCmd.Parameters.AddWithValue("@Where", f.Where);
                    upCmd.Parameters.AddWithValue("@Sort", f.Sort);
                    upCmd.Parameters.AddWithValue("@Cols", f.Cols);
                    upCmd.Parameters.AddWithValue("@Id", existingId);
                    upCmd.ExecuteNonQuery();
                }
            }

            // Runs after the loop, which may just have inserted a root 'Needs Syncing'. The batch
            // keeps one row among all 'Needs Sync' and 'Needs Syncing' folders, preferring the
            // name 'Needs Sync', then a root, then the lowest ID; it resets that row to a root
            // with the default texts and deletes the rest. Example: row 3 'Needs Sync' under
            // folder 1 and row 12 'Needs Syncing' at root gives 3 kept, moved to root and renamed,
            // and 12 deleted. With no such rows, the IF skips everything.
            const string normalizeNeedsSyncFolderSql = @"
                    DECLARE @needsSyncWhere NVARCHAR(MAX) = 'IsArchived = 0 AND Status = ''Active'' AND IsSynced = 0 AND EbayItemId IS NOT NULL';
                    DECLARE @needsSyncSort NVARCHAR(255) = 'UpdatedAt DESC';
                    DECLARE @needsSyncCols NVARCHAR(MAX) = 'ListingID, Title, Price, Quantity, Status, IsSynced, UpdatedAt';
                    DECLARE @keepNeedsSyncId INT;

                    SELECT TOP 1 @keepNeedsSyncId = FolderID
                    FROM Folders
                    WHERE FolderName IN ('Needs Sync', 'Needs Syncing')
                    ORDER BY CASE WHEN FolderName = 'Needs Sync' THEN 0 ELSE 1 END,
                             CASE WHEN ParentFolderID IS NULL THEN 0 ELSE 1 END,
                             FolderID;

                    IF @keepNeedsSyncId IS NOT NULL
                    BEGIN
                        UPDATE Folders
                        SET FolderName = 'Needs Syncing',
                            SQLWhereClause = @needsSyncWhere,
                            SortOrder = @needsSyncSort,
                            DisplayColumns = @needsSyncCols,
                            ParentFolderID = NULL
                        WHERE FolderID = @keepNeedsSyncId;

                        DELETE FROM Folders
                        WHERE FolderName IN ('Needs Sync', 'Needs Syncing')
                          AND FolderID <> @keepNeedsSyncId;
                    END";
            using var normalizeNeedsSyncFolderCmd = new SqlCommand(normalizeNeedsSyncFolderSql, conn);
            normalizeNeedsSyncFolderCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Columns are looked up by name, so the order in the SELECT doesn't matter; only
        /// ParentFolderID is checked for DBNull, so the four text columns must be non-null or
        /// GetString throws.
        /// </summary>
        private static Folder MapFolder(IDataReader reader) => new Folder
        {
            FolderID       = reader.GetInt32(reader.GetOrdinal("FolderID")),
            FolderName     = reader.GetString(reader.GetOrdinal("FolderName")),
            SQLWhereClause = reader.GetString(reader.GetOrdinal("SQLWhereClause")),
            SortOrder      = reader.GetString(reader.GetOrdinal("SortOrder")),
            DisplayColumns = reader.GetString(reader.GetOrdinal("DisplayColumns")),
            ParentFolderID = reader.IsDBNull(reader.GetOrdinal("ParentFolderID"))
                                ? (int?)null
                                : reader.GetInt32(reader.GetOrdinal("ParentFolderID")),
        };
    }
}
