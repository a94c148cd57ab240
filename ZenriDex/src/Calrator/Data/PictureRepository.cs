/*
 * Reads, replaces and deletes the picture rows tied to listings through Dapper over SQL Server,
 * opening a new connection per call from the stored connection string. Reads come back ordered by
 * SortOrder, and SavePicturesAsync rewrites that order from list position, so the two agree after
 * a save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using System.Data.SqlClient;
using Calrator.Models;

namespace Calrator.Data
{
    public class PictureRepository
    {
        private readonly string _connectionString;

        public PictureRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        // Get all pictures for a listing
        public async Task<List<Picture>> GetByListingIdAsync(long listingId)
        {
            using var conn = new SqlConnection(_connectionString);
            string sql = @"
                SELECT PictureID  AS PictureId,
                       ListingID  AS ListingId,
                       LocalPath, EbayUrl, SortOrder, DateAdded
                FROM   Pictures
                WHERE  ListingID = @listingId
                ORDER  BY SortOrder";
            // Dapper opens the closed connection for the query, and the column aliases map onto
            // Picture properties; a listing with no pictures yields an empty list.
            var results = await conn.QueryAsync<Picture>(sql, new { listingId });
            return results.ToList();
        }

        // Save pictures — deletes existing and re-inserts
        public async Task SavePicturesAsync(long listingId, List<Picture> pictures)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            // The delete and all inserts share this transaction, so a failure anywhere, including
            // a null list throwing at RemoveAll, rolls back to the old pictures instead of leaving
            // the listing empty.
            using var tx = conn.BeginTransaction();
            try
            {
                // Delete existing pictures first
                await conn.ExecuteAsync(
                    "DELETE FROM Pictures WHERE ListingID = @listingId",
                    new { listingId }, transaction: tx);

                // Insert new pictures with sort order; pictures flagged as deleted are dropped from
                // the caller's list too, so the editor, the photo cache and duplicates no longer see them
                pictures.RemoveAll(p => p.DeletedFlag);
                for (int i = 0; i < pictures.Count; i++)
                {
                    var pic       = pictures[i];
                    // SortOrder is the position after flagged entries are removed: with three
                    // pictures and the middle one flagged, the remaining two get 0 and 1.
                    // ListingId is overwritten so every row lands on this listing.
                    pic.SortOrder = i;
                    pic.ListingId = listingId;

                    // DateAdded comes from the server clock, so any value on the Picture object is
                    // ignored.
                    await conn.ExecuteAsync(@"
                        INSERT INTO Pictures (ListingID, LocalPath, EbayUrl, SortOrder, DateAdded)
                        VALUES (@ListingId, @LocalPath, @EbayUrl, @SortOrder, GETDATE())",
                        pic, transaction: tx);
                }

                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }

        // Delete all pictures for a listing
        public async Task DeleteByListingIdAsync(long listingId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.ExecuteAsync(
                "DELETE FROM Pictures WHERE ListingID = @listingId",
                new { listingId });
        }

        public async Task DeleteByListingIdsAsync(List<long> listingIds)
        {
            if (listingIds == null || listingIds.Count == 0) return;
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            // Process in chunks of 1000 to stay within SQL IN clause limits.
            for (int i = 0; i < listingIds.Count; i += 1000)
            {
                // The chunks run without a transaction: with 2500 ids the deletes cover items
                // 0–999, 1000–1999 and 2000–2499, and a failure in a later chunk leaves the
                // earlier chunks deleted.
                var chunk = listingIds
                    .Skip(i).Take(1000).ToList();
                await conn.ExecuteAsync(
                    "DELETE FROM Pictures WHERE ListingID IN @listingIds",
                    new { listingIds = chunk });
            }
        }
    }
}
