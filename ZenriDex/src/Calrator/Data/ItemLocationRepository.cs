/*
 * Saves and reads item locations in a SQL Server table and copies their address fields onto rows
 * of the listing table. Every public method builds its own connection from the string held at
 * construction, so calls share no connection. Rows are turned into objects by Map, and the
 * location's seven columns are bound by AddParams. Update and delete run their two statements in
 * one transaction, so the location table and the listings that point at it change together.
 * EnsurePostalCodeAsync chains GetByIdAsync and AssignLocationToListingAsync to fill a listing's
 * blank postal code, and throws if it is still blank.
 */
using Calrator.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Calrator.Data
{
    /// <summary>
    /// Holds only the connection string. Each method creates its own SqlConnection and disposes it
    /// when the method ends.
    /// </summary>
    public class ItemLocationRepository
    {
        private readonly string _connectionString;

        /// <summary>
        /// The string is stored without checks, so a bad value only surfaces when a method builds
        /// or opens its connection.
        /// </summary>
        public ItemLocationRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        // ── Queries ────────────────────────────────────────────────────────────

        public async Task<List<ItemLocation>> GetAllAsync(int userId, int accountId)
        {
            // Stays empty and is returned as is when no row matches.
            var list = new List<ItemLocation>();
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand(@"
                SELECT LocationID, UserID, AccountID, LocationName, City, State, PostalCode, Country
                        FROM   dbo.ItemLocations
                WHERE  UserID    = @UserID
                  AND  AccountID = @AccountID
                ORDER  BY LocationName", conn);
            // Both filters must match. A row saved with a NULL AccountID is never returned,
            // because comparing NULL with = is not true in SQL.
            cmd.Parameters.AddWithValue("@UserID", userId);
            cmd.Parameters.AddWithValue("@AccountID", accountId);
            await conn.OpenAsync();
            // Map reads each column by name. NULL text columns become "" and a NULL AccountID
            // becomes null, so callers never see DBNull.
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(Map(r));
            return list;
        }

        /// <summary>
        /// Filters on LocationID alone, with no user or account condition.
        /// </summary>
        public async Task<ItemLocation> GetByIdAsync(int locationId)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand(@"
                SELECT LocationID, UserID, AccountID, LocationName, City, State, PostalCode, Country
                FROM   dbo.ItemLocations
                WHERE  LocationID = @LocationID", conn);
            cmd.Parameters.AddWithValue("@LocationID", locationId);
            await conn.OpenAsync();
            using var r = await cmd.ExecuteReaderAsync();
            // Only the first row is read; null means no location has that id.
            return await r.ReadAsync() ? Map(r) : null;
        }

        // ── Create ─────────────────────────────────────────────────────────────

        public async Task<int> CreateAsync(ItemLocation location)
        {
            // Runs on its own connection, separate from GetOrCreateByPostalAsync's insert.
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand(@"
                INSERT INTO dbo.ItemLocations (UserID, AccountID, LocationName, City, State, PostalCode, Country)
                OUTPUT INSERTED.LocationID
                VALUES (@UserID, @AccountID, @LocationName, @City, @State, @PostalCode, @Country)", conn);
            AddParams(cmd, location);
            await conn.OpenAsync();
            // OUTPUT INSERTED.LocationID returns the new identity as a single value. The passed
            // object's LocationID is left unchanged, so callers must use the return value.
            return (int)await cmd.ExecuteScalarAsync();
        }

        // ── GetOrCreate by postal code ─────────────────────────────────────────
        // Searches this account's saved locations first; creates a new one if not found.

        public async Task<ItemLocation> GetOrCreateByPostalAsync(
            int userId, int accountId,
            string locationName, string city, string state,
            string postalCode, string country)
        {
            // One connection is opened here and reused for both the search and the insert below.
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            // 1. Search by PostalCode + Country for this account
            using (var cmd = new SqlCommand(@"
                SELECT LocationID, UserID, AccountID, LocationName, City, State, PostalCode, Country
                FROM   dbo.ItemLocations
                WHERE  UserID     = @UserID
                  AND  AccountID  = @AccountID
                  AND  PostalCode = @PostalCode
                  AND  Country    = @Country", conn))
            {
                // These values must match what the insert below stores. A null postal code or
                // country is searched as "", which is how it is saved, so a second call with the
                // same nulls finds the row that the first call created.
                cmd.Parameters.AddWithValue("@UserID", userId);
                cmd.Parameters.AddWithValue("@AccountID", accountId);
                cmd.Parameters.AddWithValue("@PostalCode", postalCode ?? "");
                cmd.Parameters.AddWithValue("@Country", country ?? "");

                // The reader is disposed when this block ends. That must happen before the insert,
                // because the connection cannot run another command while a reader is open on it.
                using var r = await cmd.ExecuteReaderAsync();
                // The query has no ORDER BY, so if several rows share the postal code and country,
                // any one of them may be returned.
                if (await r.ReadAsync()) return Map(r);
            }

            // 2. Not found – create a new location
            var loc = new ItemLocation
            {
                UserID = userId,
                AccountID = accountId,
                LocationName = string.IsNullOrWhiteSpace(locationName)
                    ? (string.IsNullOrWhiteSpace(city) ? postalCode ?? "" : city)
                    : locationName,
                City = city ?? "",
                State = state ?? "",
                PostalCode = postalCode ?? "",
                Country = country ?? ""
            };

            // The insert reuses the open connection. LocationName falls back to the city, then to
            // the postal code. For example, name "  " and city "Springfield" give "Springfield",
            // while name null, city null and postal "12345" give "12345".
            using (var cmd = new SqlCommand(@"
                    INSERT INTO dbo.ItemLocations
                        (UserID, AccountID, LocationName, City, State, PostalCode, Country)
                    OUTPUT INSERTED.LocationID
                    VALUES
                        (@UserID, @AccountID, @LocationName, @City, @State, @PostalCode, @Country)", conn))
            {
                AddParams(cmd, loc);
                // Sets the new id on loc, so the returned object looks like a row read back by
                // Map.
                loc.LocationID = (int)await cmd.ExecuteScalarAsync();
            }

            return loc;
        }

        // ── Update ─────────────────────────────────────────────────────────────

        public async Task UpdateAsync(ItemLocation location)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            // The transaction makes the location update and the listing update succeed or fail as
            // one.
            using var tx = conn.BeginTransaction();
            try
            {
                using (var cmd = new SqlCommand(@"
               UPDATE dbo.ItemLocations
                   SET    LocationName = @LocationName,
                   City         = @City,
                   State        = @State,
                   PostalCode   = @PostalCode,
                   Country      = @Country
                  WHERE  LocationID = @LocationID
                  AND  UserID     = @UserID
                  AND  AccountID  = @AccountID", conn, tx))
                {
                    // AddParams supplies @UserID and @AccountID for the WHERE clause. A null
                    // AccountID is bound as DBNull, and "AccountID = NULL" matches no row.
                    AddParams(cmd, location);
                    cmd.Parameters.AddWithValue("@LocationID", location.LocationID);
                    await cmd.ExecuteNonQueryAsync();
                }

                // Copies the new address onto every listing of this account that points at the
                // location, so the listings' copied columns stay in step with it.
                using (var cmd = new SqlCommand(@"
                UPDATE dbo.Listing
                SET    PostalCode         = @PostalCode,
               Country            = @Country,
               ItemLocation       = @LocationName,
               ItemLocationCity   = @City,
               ItemLocationState  = @State
                WHERE  ItemLocationId = @LocationID AND AccountID = @AccountID", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@PostalCode", location.PostalCode ?? string.Empty);
                    cmd.Parameters.AddWithValue("@Country", location.Country ?? string.Empty);
                    cmd.Parameters.AddWithValue("@LocationName", location.LocationName ?? string.Empty);
                    cmd.Parameters.AddWithValue("@City", location.City ?? string.Empty);
                    cmd.Parameters.AddWithValue("@State", location.State ?? string.Empty);
                    cmd.Parameters.AddWithValue("@LocationID", location.LocationID);
                    cmd.Parameters.AddWithValue("@AccountID", location.AccountID);
                    await cmd.ExecuteNonQueryAsync();
                }

                // Commit runs only after both statements succeed. The catch rolls back and
                // rethrows, so a failure leaves neither table changed.
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        // ── Delete ─────────────────────────────────────────────────────────────

        public async Task DeleteAsync(int locationId, int userId, int accountId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var tx = conn.BeginTransaction();
            try
            {
                // Clears the references first, so no listing of this account keeps pointing at the
                // deleted id. The listing's copied name, postal code, country, city and state are
                // left as they were.
                using (var cmd = new SqlCommand(@"
                UPDATE dbo.Listing
                SET    ItemLocationId = NULL
                WHERE  ItemLocationId = @LocationID
                  AND  AccountID      = @AccountID", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@LocationID", locationId);
                    cmd.Parameters.AddWithValue("@AccountID", accountId);
                    await cmd.ExecuteNonQueryAsync();
                }

                // This delete also requires the UserID, which the listing update above does not
                // check.
                using (var cmd = new SqlCommand(@"
                DELETE FROM dbo.ItemLocations
                WHERE  LocationID = @LocationID
                  AND  UserID     = @UserID
                  AND  AccountID  = @AccountID", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@LocationID", locationId);
                    cmd.Parameters.AddWithValue("@UserID", userId);
                    cmd.Parameters.AddWithValue("@AccountID", accountId);
                    await cmd.ExecuteNonQueryAsync();
                }

                // Commits both steps together; any failure rolls back both and rethrows.
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        // ── AssignLocationToListingAsync ───────────────────────────────────────
        // Copies the location's id, name, postal code, country, city and state
        // into the listing's columns.

        public async Task<ItemLocation> AssignLocationToListingAsync(
            long listingId, int locationId, int accountId)
        {
            // Loads the location on a separate connection before the update. If no location has
            // that id, the method returns null and the listing is not touched.
            var location = await GetByIdAsync(locationId);
            if (location == null) return null;

            // The affected row count is not read, so the location is returned even when no listing
            // matched the id and account.
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand(@"
                UPDATE dbo.Listing
        SET    ItemLocationId    = @LocationID,
               ItemLocation      = @LocationName,
               PostalCode        = @PostalCode,
               Country           = @Country,
               ItemLocationCity  = @City,
               ItemLocationState = @State
        WHERE  ListingID = @ListingID AND AccountID = @AccountID", conn);
            cmd.Parameters.AddWithValue("@LocationID", locationId);
            cmd.Parameters.AddWithValue("@LocationName", location.LocationName ?? string.Empty);
            cmd.Parameters.AddWithValue("@PostalCode", location.PostalCode ?? string.Empty);
            cmd.Parameters.AddWithValue("@Country", location.Country ?? string.Empty);
            cmd.Parameters.AddWithValue("@City", location.City ?? string.Empty);
            cmd.Parameters.AddWithValue("@State", location.State ?? string.Empty);
            cmd.Parameters.AddWithValue("@ListingID", listingId);
            cmd.Parameters.AddWithValue("@AccountID", accountId);
            await conn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
            return location;
        }

        // ── EnsurePostalCodeAsync ──────────────────────────────────────────────
        // Fills a missing postal code from the listing's saved location.
        // Throws InvalidOperationException if it is still blank.

        public async Task<ListingRow> EnsurePostalCodeAsync(ListingRow listing)
        {
            // A code made only of whitespace counts as missing and goes on to the lookup below.
            if (!string.IsNullOrWhiteSpace(listing.PostalCode))
                return listing;   // already set – nothing to do

            // Try loading from ItemLocations table; with no saved location the check below throws
            var loc = listing.ItemLocationId.HasValue ? await GetByIdAsync(listing.ItemLocationId.Value) : null;
            // A saved location with a blank postal code changes nothing, so the check below still
            // throws.
            if (loc != null && !string.IsNullOrWhiteSpace(loc.PostalCode))
            {
                // Updates the passed object in memory so the caller sees the filled values without
                // reloading. The call below writes the same fields to the database.
                listing.PostalCode = loc.PostalCode;
                listing.Country = loc.Country;
                listing.ItemLocation = loc.LocationName;
                listing.ItemLocationCity = loc.City;
                listing.ItemLocationState = loc.State;
                // AssignLocationToListingAsync loads the location again by id, then updates the
                // listing row.
                await AssignLocationToListingAsync(
                    listing.ListingId, loc.LocationID, listing.AccountID);
            }

            // For example, PostalCode "" with ItemLocationId null gives loc null, no change, and
            // this exception naming the listing's title.
            if (string.IsNullOrWhiteSpace(listing.PostalCode))
                throw new InvalidOperationException(
                    $"Listing \"{listing.Title}\" has no PostalCode. " +
                    $"Please open the listing, pick a Location with a valid postal code, " +
                    $"and save before submitting.");

            // Returns the same object it was given, now filled in.
            return listing;
        }

        // ── Helpers ────────────────────────────────────────────────────────────

        private static ItemLocation Map(SqlDataReader r) => new ItemLocation
        {
            LocationID = r.GetInt32(r.GetOrdinal("LocationID")),
            UserID = r.GetInt32(r.GetOrdinal("UserID")),
            AccountID = r.IsDBNull(r.GetOrdinal("AccountID")) ? (int?)null : r.GetInt32(r.GetOrdinal("AccountID")),
            LocationName = r.IsDBNull(r.GetOrdinal("LocationName")) ? "" : r.GetString(r.GetOrdinal("LocationName")),
            City = r.IsDBNull(r.GetOrdinal("City")) ? "" : r.GetString(r.GetOrdinal("City")),
            State = r.IsDBNull(r.GetOrdinal("State")) ? "" : r.GetString(r.GetOrdinal("State")),
            PostalCode = r.IsDBNull(r.GetOrdinal("PostalCode")) ? "" : r.GetString(r.GetOrdinal("PostalCode")),
            Country = r.IsDBNull(r.GetOrdinal("Country")) ? "" : r.GetString(r.GetOrdinal("Country")),
        };

        private static void AddParams(SqlCommand cmd, ItemLocation loc)
        {
            cmd.Parameters.AddWithValue("@UserID", loc.UserID);
            cmd.Parameters.AddWithValue("@AccountID", loc.AccountID ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@LocationName", loc.LocationName ?? "");
            cmd.Parameters.AddWithValue("@City", loc.City ?? "");
            cmd.Parameters.AddWithValue("@State", loc.State ?? "");
            cmd.Parameters.AddWithValue("@PostalCode", loc.PostalCode ?? "");
            cmd.Parameters.AddWithValue("@Country", loc.Country ?? "");
        }
    }
}
