/*
 * Reads and writes rows of a SQL Server Listing table through Dapper and ADO.NET. Most queries are
 * confined to the user id and account id fixed at construction. ValidateSchemaAsync checks the
 * expected columns and the StoreCategories table, and creates the ListingIdSeq sequence when it is
 * absent. The filtered count and the paged read share one WHERE text built by BuildWhereClause
 * from FilterCriteria, and GetSafeColumnName limits every column name spliced into SQL to a fixed
 * set. Saves run in one transaction that inserts rows whose id is 0 and updates the rest, while
 * the bulk status and delete methods split id lists into batches of 1000.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Calrator.Models;

namespace Calrator.Data
{
    /// <summary>
    /// Holds no open connection: each method creates its own connection and disposes it before
    /// returning, so an instance carries only the connection string and the user and account scope.
    /// </summary>
    public class ListingRepository
    {
        private readonly string _connectionString;
        /// <summary>
        /// _userId and _accountId go into the WHERE clause of every Listing query and overwrite
        /// UserID and AccountID on each saved row, so one instance reads and writes only that
        /// pair's listings.
        /// </summary>
        private readonly int _userId;
        private readonly int _accountId;

        /// <summary>
        /// accountId defaults to 1 when a caller passes only a connection string and a user id.
        /// </summary>
        public ListingRepository(string connectionString, int userId, int accountId = 1)
        {
            _connectionString = connectionString;
            _userId = userId;
            _accountId = accountId;
        }

        /// <summary>
        /// Returns an unopened connection. The methods that use it rely on Dapper opening a closed
        /// connection for the call and closing it afterwards; the other methods call OpenAsync
        /// themselves.
        /// </summary>
        private IDbConnection Conn() => new SqlConnection(_connectionString);

        // ── Schema validation ─────────────────────────────────────────────────────

        public async Task ValidateSchemaAsync()
        {
            // Runs three checks in order on one connection: the StoreCategories table, the
            // required Listing columns, and then the sequence. Because the table check comes
            // first, a database lacking both the table and some columns reports only the missing
            // table.
            using var conn = Conn();

            // Names from the database are upper-cased into a set, and the required names are
            // upper-cased the same way, so the comparison ignores case; for example, a database
            // column 'listingid' satisfies "ListingID".
            var dbColumns = (await conn.QueryAsync<string>(
                "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Listing'"))
                .Select(c => c.ToUpperInvariant()).ToHashSet();

            // Adding a name to this list makes validation fail on any database whose Listing table
            // lacks that column.
            var required = new[]
            {
                "ListingID", "UserID", "AccountID", "EbayItemId",
                "Title", "Description", "Price", "Quantity", "QuantityToList",
                "Sku",
                "PackageLength", "PackageWidth", "PackageHeight",
                "SellerNotes", "VatPercent",
                "ConditionID", "ConditionName", "ConditionDescription",
                "CategoryID", "CategoryName", "StoreCategoryID", "StoreCategoryName",
                "ShippingPolicyId", "ShippingPolicyName",
                "PaymentPolicyId", "PaymentPolicyName",
                "ReturnPolicyId", "ReturnPolicyName",
                "ListingType", "ListingDuration", "Currency",
                "BestOfferEnabled", "AutoAcceptPercent", "AutoRejectPercent",
                "BuyItNowPrice", "ReservePrice",
                "BestOfferAutoAcceptPrice", "MinimumBestOfferPrice",
                "Country", "PostalCode", "DispatchTimeMax", "ItemSpecificsJson",
                "ItemLocation", "ItemLocationCity", "ItemLocationState", "ItemLocationId",
                "CrossBorderTrade", "CharityId", "DonationPercent",
                "IsSynced", "CreatedAt", "UpdatedAt",
                "WeightLbs", "WeightOz", "Status", "SubTitle", "OfferId",
                "IsArchived", "ScheduledAt",
            }
            .Select(s => s.ToUpperInvariant()).ToList();

            // StoreCategories table must exist
            var tableCount = await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'StoreCategories'");
            // A count of zero means no table of that name exists in any schema visible to
            // INFORMATION_SCHEMA.
            if (tableCount == 0)
                throw new InvalidOperationException("StoreCategories table missing. Run a store category sync first.");

            // Collects every absent column before throwing, so one error message names all of them
            // at once.
            var missing = required.Where(rc => !dbColumns.Contains(rc)).ToList();
            if (missing.Any())
                throw new InvalidOperationException(
                    "Schema validation failed. Missing columns: " + string.Join(", ", missing));

            // ListingIdSeq must exist — create it if missing
            var seqCount = await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM sys.sequences WHERE name='ListingIdSeq' AND schema_id=SCHEMA_ID('dbo')");
            // The sequence is created only when dbo.ListingIdSeq is absent, and it starts just
            // past the highest existing ListingID, so new values never repeat an existing id. For
            // example, MAX(ListingID) = 41 gives START WITH 42.
            if (seqCount == 0)
            {
                // MAX over an empty table yields NULL, which arrives as null or DBNull.Value; both
                // cases fall back to a start value of 1 on the next line.
                var maxObj = await conn.ExecuteScalarAsync<object?>("SELECT MAX(ListingID) FROM Listing");
                long startValue = maxObj != null && maxObj != DBNull.Value ? Convert.ToInt64(maxObj) + 1 : 1L;
                // startValue is a long computed here, so the interpolated DDL text contains only
                // digits in that spot.
                await conn.ExecuteAsync($"CREATE SEQUENCE dbo.ListingIdSeq AS BIGINT START WITH {startValue} INCREMENT BY 1;");
            }

        }

        // ── Read: count ──────────────────────────────────────────────────────────

        public async Task<int> GetTotalCountAsync(FilterCriteria criteria)
        {
            // Uses the SqlParameter list from BuildWhereClause directly on a SqlCommand, whereas
            // GetListingAsync copies the same list into DynamicParameters. Both share the WHERE
            // text, so the total matches the set of rows that the paging walks through.
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string where = BuildWhereClause(criteria, out var parameters);
            using var cmd = new SqlCommand("SELECT COUNT(*) FROM Listing " + where, conn);
            // Uses the same 120-second timeout as the paged query, because both scan the same
            // filtered set.
            cmd.CommandTimeout = 120;
            cmd.Parameters.AddRange(parameters.ToArray());
            var result = await cmd.ExecuteScalarAsync();
            // SQL Server returns COUNT(*) as int, so the unboxing cast matches the scalar's type.
            return (int)result!;
        }

        // ── Read: paged listings ─────────────────────────────────────────────────

        public async Task<List<ListingRow>> GetListingAsync(FilterCriteria criteria, int skip, int take)
        {
            // Builds the filter, sort direction and sort column first, then splices them into one
            // query that pages with OFFSET/FETCH.
            using var conn = Conn();

            string where = BuildWhereClause(criteria, out var parameters);
            // Only an explicit false gives DESC. A null criteria object, or a SortAscending that
            // is not false, sorts ascending.
            string sortDir = criteria?.SortAscending == false ? "DESC" : "ASC";
            // A null sort column becomes ListingID. Any name outside the whitelist becomes Title;
            // for example, "Price DESC; --" sorts by Title.
            string safeSort = GetSafeColumnName(criteria?.SortColumn ?? "ListingID");

            // The WHERE text is applied inside a derived table over Listing alone, so unqualified
            // column names in filters and in the folder clause resolve only against Listing. The
            // outer query then fills blank name columns: NULLIF turns '' into NULL so COALESCE can
            // fall through to the joined lookup value. For example, ConditionID 3000 with
            // ConditionName '' and no CategoryConditions row yields 'Used'. LEFT JOINs keep
            // listings that have no matching lookup. Photos counts only pictures that have a local
            // path or an eBay URL.
            string sql = $@"
                SELECT
                    l.ListingID, l.UserID, l.AccountID, l.EbayItemId,
                    l.Title, l.SubTitle, l.Price, l.Quantity, l.QuantityToList, l.Sku,
                    l.ConditionID,
                    COALESCE(
                        NULLIF(l.ConditionName, ''),
                        cc.ConditionName,
                        CASE l.ConditionID
                            WHEN 1000 THEN 'Brand New'
                            WHEN 1500 THEN 'New Other'
                            WHEN 1750 THEN 'New with Defects'
                            WHEN 2000 THEN 'Certified Refurbished'
                            WHEN 2010 THEN 'Excellent - Refurbished'
                            WHEN 2020 THEN 'Very Good - Refurbished'
                            WHEN 2030 THEN 'Good - Refurbished'
                            WHEN 2500 THEN 'Seller Refurbished'
                            WHEN 2750 THEN 'Like New'
                            WHEN 3000 THEN 'Used'
                            WHEN 4000 THEN 'Very Good'
                            WHEN 5000 THEN 'Good'
                            WHEN 6000 THEN 'Acceptable'
                            WHEN 7000 THEN 'For Parts or Not Working'
                        END
                    )                                                                            AS ConditionName,
                    COALESCE(NULLIF(l.ConditionDescription, ''), cc.ConditionDescription) AS ConditionDescription,
                    l.CategoryID, l.CategoryName, l.EbayCategoryId, l.EbayCategoryName,
                    l.StoreCategoryID,
                    COALESCE(NULLIF(l.StoreCategoryName, ''), sc.Name)       AS StoreCategoryName,
                    l.ShippingPolicyId,
                    COALESCE(NULLIF(l.ShippingPolicyName, ''), bpShip.Name)  AS ShippingPolicyName,
                    l.PaymentPolicyId,
                    COALESCE(NULLIF(l.PaymentPolicyName,  ''), bpPay.Name)   AS PaymentPolicyName,
                    l.ReturnPolicyId,
                    COALESCE(NULLIF(l.ReturnPolicyName,   ''), bpRet.Name)   AS ReturnPolicyName,
                    l.ListingType, l.ListingDuration, l.Currency,
                    l.BestOfferEnabled, l.AutoAcceptPercent, l.AutoRejectPercent,
                    l.BuyItNowPrice, l.ReservePrice,
                    l.BestOfferAutoAcceptPrice, l.MinimumBestOfferPrice,
                    COALESCE(NULLIF(l.Country,    ''), il.Country)    AS Country,
                    COALESCE(NULLIF(l.PostalCode, ''), il.PostalCode) AS PostalCode,
                    l.DispatchTimeMax,
                    l.WeightLbs, l.WeightOz,
                    l.ItemLocation, l.ItemLocationCity, l.ItemLocationState, l.ItemLocationId,
                    l.CrossBorderTrade, l.CharityId, l.DonationPercent,
                    l.Status, l.OfferId, l.IsArchived, l.ScheduledAt,
                    l.CreatedAt, l.UpdatedAt,
                    (SELECT COUNT(*) FROM Pictures p
                     WHERE p.ListingID = l.ListingID
                       AND (p.LocalPath IS NOT NULL OR p.EbayUrl IS NOT NULL)) AS Photos,
                    l.IsSynced
                FROM (
                    SELECT
                        ListingID, UserID, AccountID, EbayItemId,
                        Title, SubTitle, Description, Price, Quantity, QuantityToList, Sku,
                        ConditionID, ConditionName, ConditionDescription,
                        CategoryID, CategoryName, EbayCategoryId, EbayCategoryName,
                        StoreCategoryID, StoreCategoryName,
                        ShippingPolicyId, ShippingPolicyName,
                        PaymentPolicyId,  PaymentPolicyName,
                        ReturnPolicyId,   ReturnPolicyName,
                        ListingType, ListingDuration, Currency,
                        BestOfferEnabled, AutoAcceptPercent, AutoRejectPercent,
                        BuyItNowPrice, ReservePrice,
                        BestOfferAutoAcceptPrice, MinimumBestOfferPrice,
                        Country, PostalCode, DispatchTimeMax,
                        WeightLbs, WeightOz,
                        ItemLocation, ItemLocationCity, ItemLocationState, ItemLocationId,
                        CrossBorderTrade, CharityId, DonationPercent,
                        Status, OfferId, IsArchived, ScheduledAt,
                        CreatedAt, UpdatedAt, IsSynced
                    FROM Listing {where}
                ) l
                LEFT JOIN dbo.ItemLocations il ON il.LocationID = l.ItemLocationId
                LEFT JOIN dbo.BusinessPolicies bpShip
                    ON  bpShip.PolicyID   = l.ShippingPolicyId
                    AND bpShip.UserID     = l.UserID
                    AND bpShip.AccountID  = l.AccountID
                    AND bpShip.PolicyType = 'shipping'
                LEFT JOIN dbo.BusinessPolicies bpPay
                    ON  bpPay.PolicyID   = l.PaymentPolicyId
                    AND bpPay.UserID     = l.UserID
                    AND bpPay.AccountID  = l.AccountID
                    AND bpPay.PolicyType = 'payment'
                LEFT JOIN dbo.BusinessPolicies bpRet
                    ON  bpRet.PolicyID   = l.ReturnPolicyId
                    AND bpRet.UserID     = l.UserID
                    AND bpRet.AccountID  = l.AccountID
                    AND bpRet.PolicyType = 'return'
                LEFT JOIN dbo.StoreCategories sc
                    ON  CAST(sc.CategoryID AS NVARCHAR(50)) = CAST(l.StoreCategoryID AS NVARCHAR(50))
                    AND sc.UserID    = l.UserID
                    AND sc.AccountID = l.AccountID
                LEFT JOIN dbo.CategoryConditions cc
                    ON  cc.CategoryId  = l.CategoryID
                    AND cc.ConditionId = l.ConditionID
                ORDER BY l.{safeSort} {sortDir}
                OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY;";

            // Dapper takes parameter names without the '@' prefix, so each SqlParameter's name is
            // trimmed and its value copied. Skip and Take are added afterwards; no filter
            // parameter uses either name.
            var dp = new DynamicParameters();
            foreach (var p in parameters)
                dp.Add(p.ParameterName.TrimStart('@'), p.Value);
            dp.Add("Skip", skip);
            dp.Add("Take", take);

            // Dapper fills each row through its property setters, and IsDirty is then reset so a
            // freshly loaded row starts out unmodified.
            var rows = (await conn.QueryAsync<ListingRow>(sql, dp, commandTimeout: 120)).ToList();
            foreach (var r in rows) r.IsDirty = false;
            return rows;
        }

        // ── Read: single listing ─────────────────────────────────────────────────

        public async Task<ListingRow?> GetByIdAsync(long id)
        {
            // Returns null when the id belongs to another user or account, just as when it does
            // not exist. Unlike the paged query, it also selects Description, ItemSpecificsJson,
            // RawJSON and the package fields, but it joins no lookup tables: blank policy and
            // category names stay blank, and the condition name falls back only to the built-in
            // labels, where 1000 reads as 'New'.
            using var conn = Conn();
            var row = await conn.QueryFirstOrDefaultAsync<ListingRow>(
                @"SELECT
                      ListingID, UserID, AccountID, EbayItemId, Title, SubTitle, Description,
                      Price, Quantity, QuantityToList, Sku, PackageLength, PackageWidth, PackageHeight, SellerNotes, VatPercent, ConditionID,
                      COALESCE(
                          NULLIF(ConditionName, ''),
                          CASE ConditionID
                              WHEN 1000 THEN 'New'
                              WHEN 1500 THEN 'New Other'
                              WHEN 1750 THEN 'New with Defects'
                              WHEN 2000 THEN 'Certified Refurbished'
                              WHEN 2010 THEN 'Excellent - Refurbished'
                              WHEN 2020 THEN 'Very Good - Refurbished'
                              WHEN 2030 THEN 'Good - Refurbished'
                              WHEN 2500 THEN 'Seller Refurbished'
                              WHEN 2750 THEN 'Like New'
                              WHEN 3000 THEN 'Used'
                              WHEN 4000 THEN 'Very Good'
                              WHEN 5000 THEN 'Good'
                              WHEN 6000 THEN 'Acceptable'
                              WHEN 7000 THEN 'For Parts or Not Working'
                          END
                      ) AS ConditionName,
                      ConditionDescription,
                      CategoryID, CategoryName, EbayCategoryId, EbayCategoryName, StoreCategoryID, StoreCategoryName,
                      ShippingPolicyId, ShippingPolicyName, PaymentPolicyId, PaymentPolicyName, ReturnPolicyId, ReturnPolicyName,
                      ListingType, ListingDuration, Currency, BestOfferEnabled, AutoAcceptPercent, AutoRejectPercent,
                      BuyItNowPrice, ReservePrice, BestOfferAutoAcceptPrice, MinimumBestOfferPrice,
                      Country, PostalCode, DispatchTimeMax, WeightLbs, WeightOz, ItemSpecificsJson,
                      ItemLocation, ItemLocationCity, ItemLocationState, ItemLocationId, CrossBorderTrade, CharityId, DonationPercent,
                      Status, OfferId, IsArchived, ScheduledAt, CreatedAt, UpdatedAt, RawJSON,
                      IsSynced
                    FROM Listing
                    WHERE ListingId=@id AND UserID=@userId AND AccountID=@accountId",
                new { id, userId = _userId, accountId = _accountId });
            // Only a found row has its dirty flag cleared; a missing row returns null.
            if (row != null) row.IsDirty = false;
            return row;
        }

        // ── Write: upsert ────────────────────────────────────────────────────────

        public async Task SaveListingAsync(IEnumerable<ListingRow> listings)
        {
            // All rows are saved on one connection inside one transaction, so either every row's
            // statement is committed or none is.
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            // A rollback undoes only the database writes. ListingRow objects handled earlier in
            // the loop keep the ids and clean state assigned to them before the failure.
            using var tx = conn.BeginTransaction();
            try
            {
                foreach (var l in listings)
                {
                    // The row's own UserID and AccountID are replaced before binding, so a save
                    // always lands in this instance's user and account.
                    l.UserID = _userId;
                    l.AccountID = _accountId;

                    // ListingId 0 marks a row that has never been stored; any other value takes
                    // the UPDATE path.
                    if (l.ListingId == 0)
                    {
                        // Dapper binds every @name from the same-named property of l inside the
                        // transaction. The trailing SELECT returns SCOPE_IDENTITY() from this same
                        // batch, cast to BIGINT to match the long result. This INSERT also writes
                        // CreatedAt, ApiOrigin and LastSyncedAt from the row.
                        var newId = await conn.ExecuteScalarAsync<long>(@"
  INSERT INTO Listing (
      UserID, AccountID, EbayItemId, Title, SubTitle, Description,
      Price, Quantity, QuantityToList, Sku,
      PackageLength, PackageWidth, PackageHeight, SellerNotes, VatPercent,
      ConditionID, ConditionName, ConditionDescription,
      CategoryID, CategoryName, EbayCategoryId, EbayCategoryName,
      StoreCategoryID, StoreCategoryName,
      ShippingPolicyId, ShippingPolicyName,
      PaymentPolicyId,  PaymentPolicyName,
      ReturnPolicyId,   ReturnPolicyName,
      ListingType, ListingDuration, Currency,
      BestOfferEnabled, AutoAcceptPercent, AutoRejectPercent,
      BuyItNowPrice, ReservePrice,
      BestOfferAutoAcceptPrice, MinimumBestOfferPrice,
      Country, PostalCode, DispatchTimeMax,
      WeightLbs, WeightOz,
      ItemSpecificsJson,
      ItemLocation, ItemLocationCity, ItemLocationState, ItemLocationId,
      CrossBorderTrade, CharityId, DonationPercent,
      Status, OfferId,
      IsArchived, ScheduledAt,
      IsSynced, CreatedAt, UpdatedAt, ApiOrigin, LastSyncedAt
  ) VALUES (
      @UserID, @AccountID, @EbayItemId, @Title, @SubTitle, @Description,
      @Price, @Quantity, @QuantityToList, @Sku,
      @PackageLength, @PackageWidth, @PackageHeight, @SellerNotes, @VatPercent,
      @ConditionId, @ConditionName, @ConditionDescription,
      @CategoryId, @CategoryName, @EbayCategoryId, @EbayCategoryName,
      @StoreCategoryId, @StoreCategoryName,
      @ShippingPolicyId, @ShippingPolicyName,
      @PaymentPolicyId,  @PaymentPolicyName,
      @ReturnPolicyId,   @ReturnPolicyName,
      @ListingType, @ListingDuration, @Currency,
      @BestOfferEnabled, @AutoAcceptPercent, @AutoRejectPercent,
      @BuyItNowPrice, @ReservePrice,
      @BestOfferAutoAcceptPrice, @MinimumBestOfferPrice,
      @Country, @PostalCode, @DispatchTimeMax,
      @WeightLbs, @WeightOz,
      @ItemSpecificsJson,
      @ItemLocation, @ItemLocationCity, @ItemLocationState, @ItemLocationId,
      @CrossBorderTrade, @CharityId, @DonationPercent,
      @Status, @OfferId,
      @IsArchived, @ScheduledAt,
      @IsSynced, @CreatedAt, @UpdatedAt, @ApiOrigin, @LastSyncedAt
  );
  SELECT CAST(SCOPE_IDENTITY() AS BIGINT);", l, tx);
                        // Writing the new id back means a later save of the same object takes the
                        // UPDATE path instead of inserting a duplicate.
                        l.ListingId = newId;

                        // The IsSynced assignment is bracketed by setting IsLoadingFromDb to true
                        // and then back to false, so the flag is set only for that one assignment.
                        l.IsLoadingFromDb = true;
                        l.IsSynced = true;
                        l.IsLoadingFromDb = false;
                    }
                    else
                    {
                        // The UPDATE leaves CreatedAt and LastSyncedAt untouched and takes
                        // UpdatedAt from the row, not from the server clock. Because the WHERE
                        // also matches user and account, a ListingId from another account updates
                        // nothing and raises no error.
                        await conn.ExecuteAsync(@"
  UPDATE Listing SET
      UserID                   = @UserID,
      AccountID                = @AccountID,
      EbayItemId               = @EbayItemId,
      Title                    = @Title,
      SubTitle                 = @SubTitle,
      Description              = @Description,
      Price                    = @Price,
      Quantity                 = @Quantity,
      QuantityToList           = @QuantityToList,
      Sku                      = @Sku,
      PackageLength            = @PackageLength,
      PackageWidth             = @PackageWidth,
      PackageHeight            = @PackageHeight,
      SellerNotes              = @SellerNotes,
      VatPercent               = @VatPercent,
      ConditionID              = @ConditionId,
      ConditionName            = @ConditionName,
      ConditionDescription     = @ConditionDescription,
      CategoryID               = @CategoryId,
      CategoryName             = @CategoryName,
      EbayCategoryId           = @EbayCategoryId,
      EbayCategoryName         = @EbayCategoryName,
      StoreCategoryID          = @StoreCategoryId,
      StoreCategoryName        = @StoreCategoryName,
      ShippingPolicyId         = @ShippingPolicyId,
      ShippingPolicyName       = @ShippingPolicyName,
      PaymentPolicyId          = @PaymentPolicyId,
      PaymentPolicyName        = @PaymentPolicyName,
      ReturnPolicyId           = @ReturnPolicyId,
      ReturnPolicyName         = @ReturnPolicyName,
      ListingType              = @ListingType,
      ListingDuration          = @ListingDuration,
      Currency                 = @Currency,
      BestOfferEnabled         = @BestOfferEnabled,
      AutoAcceptPercent        = @AutoAcceptPercent,
      AutoRejectPercent        = @AutoRejectPercent,
      BuyItNowPrice            = @BuyItNowPrice,
      ReservePrice             = @ReservePrice,
      BestOfferAutoAcceptPrice = @BestOfferAutoAcceptPrice,
      MinimumBestOfferPrice    = @MinimumBestOfferPrice,
      Country                  = @Country,
      PostalCode               = @PostalCode,
      DispatchTimeMax          = @DispatchTimeMax,
      WeightLbs                = @WeightLbs,
      WeightOz                 = @WeightOz,
      ItemSpecificsJson        = @ItemSpecificsJson,
      ItemLocation             = @ItemLocation,
      ItemLocationCity         = @ItemLocationCity,
      ItemLocationState        = @ItemLocationState,
      ItemLocationId           = @ItemLocationId,
      CrossBorderTrade         = @CrossBorderTrade,
      CharityId                = @CharityId,
      DonationPercent          = @DonationPercent,
      Status                   = @Status,
      OfferId                  = @OfferId,
      IsArchived               = @IsArchived,
      ScheduledAt              = @ScheduledAt,
      IsSynced                 = @IsSynced,
      UpdatedAt                = @UpdatedAt,
      ApiOrigin                = @ApiOrigin
  WHERE ListingID = @ListingId AND UserID = @UserID AND AccountID = @AccountID;", l, tx);
                    }
                    // Each row is marked clean as soon as its statement succeeds, before the
                    // transaction commits.
                    l.MarkClean();
                }

                // The commit runs only after every row in the sequence has been written.
                tx.Commit();
            }
            catch
            {
                // Errors from Rollback itself are swallowed so that the bare throw rethrows the
                // original exception with its stack trace.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        // ── Write: archive / status ──────────────────────────────────────────────

        public async Task SetArchivedAsync(IEnumerable<long> ids, bool archived)
        {
            // The ids are enumerated once. An empty list returns before any connection is opened.
            // Unlike SetSyncedAsync, all ids go in one statement; Dapper expands IN @ids into one
            // parameter per id.
            var idList = ids.ToList();
            if (idList.Count == 0) return;
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            // UpdatedAt is taken from the server's clock through GETDATE(), not from any in-memory
            // row.
            await conn.ExecuteAsync(
                "UPDATE Listing SET IsArchived = @archived, UpdatedAt = GETDATE() " +
                "WHERE ListingID IN @ids AND UserID = @userId AND AccountID = @accountId",
                new { archived, ids = idList, userId = _userId, accountId = _accountId });
        }

        /// <summary>
        /// The status string is written as given. An id outside this user and account changes
        /// nothing and raises no error.
        /// </summary>
        public async Task SetStatusAsync(long id, string status)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await conn.ExecuteAsync(
                "UPDATE Listing SET Status = @status, UpdatedAt = GETDATE() WHERE ListingID = @id AND UserID = @userId AND AccountID = @accountId",
                new { status, id, userId = _userId, accountId = _accountId });
        }

        /// <summary>
        /// Marks many listings as synced or unsynced. Each batch is its own statement with no
        /// enclosing transaction, so a failure part-way leaves earlier batches applied.
        /// </summary>
        public async Task SetSyncedAsync(IEnumerable<long> ids, bool synced)
        {
            var idList = ids.ToList();
            if (idList.Count == 0) return;
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            // Dapper turns each id into its own parameter, so a batch of 1000 ids plus three
            // scalars stays under SQL Server's limit of 2100 parameters per request. For example,
            // 2500 ids run as batches of 1000, 1000 and 500.
            const int batchSize = 1000;
            for (int i = 0; i < idList.Count; i += batchSize)
            {
                // Skip(i) walks the list from the start for each batch, so the cost grows with the
                // number of batches times the list length.
                var batch = idList.Skip(i).Take(batchSize).ToList();
                await conn.ExecuteAsync(
                    @"UPDATE Listing
                SET IsSynced  = @synced,
                    UpdatedAt = GETDATE()
                WHERE ListingID IN @ids
                  AND UserID    = @userId
                  AND AccountID = @accountId",
                    new { synced, ids = batch, userId = _userId, accountId = _accountId });
            }
        }

        /// <summary>
        /// Writes HasGalleryPictureError and stamps UpdatedAt. This column is not in the list that
        /// ValidateSchemaAsync checks.
        /// </summary>
        public async Task SetGalleryPictureErrorAsync(long id, bool hasError)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await conn.ExecuteAsync(
                @"UPDATE Listing
                  SET HasGalleryPictureError = @hasError,
                      UpdatedAt              = GETDATE()
                  WHERE ListingID = @id
                    AND UserID    = @userId
                    AND AccountID = @accountId",
                new { hasError, id, userId = _userId, accountId = _accountId });
        }

        /// <summary>
        /// Loads Description and ItemSpecificsJson for rows that lack them; the paged query's outer
        /// select returns neither column. Only fields that are still null are filled, so values
        /// already present or edited in memory are kept.
        /// </summary>
        public async Task HydrateDescriptionsAsync(IEnumerable<ListingRow> listings)
        {
            var rows = listings.ToList();
            if (rows.Count == 0) return;

            // Ids are taken in row order, and rows whose id is 0 simply find no match.
            var ids = rows.Select(r => r.ListingId).ToList();
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            const int batchSize = 1000;
            for (int i = 0; i < ids.Count; i += batchSize)
            {
                var batch = ids.Skip(i).Take(batchSize).ToList();

                var result = await conn.QueryAsync<(long Id, string Description, string ItemSpecificsJson)>(
                    @"SELECT ListingID AS Id, Description, ItemSpecificsJson
                        FROM Listing
                        WHERE ListingID IN @ids AND UserID = @userId AND AccountID = @accountId",
                    new { ids = batch, userId = _userId, accountId = _accountId });

                // Keyed by ListingID, so each lookup in the loop below is a dictionary hit or
                // miss.
                var byId = result.ToList().ToDictionary(x => x.Id);
                // Every row is checked against every batch, and rows outside the current batch
                // simply miss. For example, 2500 rows give three batches and 7500 lookups.
                foreach (var row in rows)
                {
                    if (byId.TryGetValue(row.ListingId, out var r))
                    {
                        // An empty string counts as present; only null is replaced.
                        if (row.Description == null)
                            row.Description = r.Description;
                        if (row.ItemSpecificsJson == null)
                            row.ItemSpecificsJson = r.ItemSpecificsJson;
                    }
                }
            }
        }

        // ── Write: delete ────────────────────────────────────────────────────────

        public async Task DeleteListingAsync(long id)
        {
            // Deletes one listing; an id outside this user and account deletes nothing.
            using var conn = Conn();
            await conn.ExecuteAsync(
                "DELETE FROM Listing WHERE ListingID=@id AND UserID=@userId AND AccountID=@accountId",
                new { id, userId = _userId, accountId = _accountId });
        }

        /// <summary>
        /// A null or empty list returns without connecting. The ids are deleted in batches of 1000
        /// for the same parameter-limit reason as SetSyncedAsync, with no transaction across
        /// batches.
        /// </summary>
        public async Task DeleteListingAsync(List<long> ids)
        {
            if (ids == null || ids.Count == 0) return;
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            const int batchSize = 1000;
            for (int i = 0; i < ids.Count; i += batchSize)
            {
                var batch = ids.Skip(i).Take(batchSize).ToList();
                await conn.ExecuteAsync(
                    "DELETE FROM Listing WHERE ListingID IN @ids AND UserID = @userId AND AccountID = @accountId",
                    new { ids = batch, userId = _userId, accountId = _accountId });
            }
        }

        // ── Lookups ──────────────────────────────────────────────────────────────

        public async Task<List<Policy>> GetPoliciesAsync(int userId, string policyType)
        {
            // Filters by the userId argument rather than the instance's user, and not by account
            // at all. The aliases map PolicyID and PolicyType onto the Id and Type properties of
            // Policy.
            using var conn = Conn();
            var rows = await conn.QueryAsync<Policy>(
                @"SELECT PolicyID AS Id, Name, PolicyType AS Type, Description
                    FROM BusinessPolicies
                    WHERE UserID=@userId AND PolicyType=@policyType",
                new { userId, policyType });
            return rows.ToList();
        }

        /// <summary>
        /// Like GetPoliciesAsync, this uses the userId argument and no account filter. Rows are
        /// ordered by Level and then by Name, so lower levels come first and ties are alphabetical.
        /// </summary>
        public async Task<List<StoreCategory>> GetStoreCategoriesAsync(int userId)
        {
            using var conn = Conn();
            var rows = await conn.QueryAsync<StoreCategory>(@"
          SELECT 
              CategoryID  AS CategoryID,
              Name        AS Name,
              ParentID    AS ParentID,
              Level       AS Level,
              IsLeaf      AS IsLeaf
          FROM dbo.StoreCategories
          WHERE UserID = @userId
          ORDER BY Level, Name",
                new { userId });
            return rows.ToList();
        }

        // ── SQL helper ───────────────────────────────────────────────────────────

        private string BuildWhereClause(FilterCriteria criteria, out List<SqlParameter> parameters)
        {
            // The user and account conditions are always added first, so the result is never an
            // empty WHERE and every filtered read stays inside this instance's scope.
            parameters = new List<SqlParameter>();
            var where = new List<string>
            {
                "UserID = @UserID",
                "AccountID = @AccountID"
            };
            parameters.Add(new SqlParameter("@UserID", _userId));
            parameters.Add(new SqlParameter("@AccountID", _accountId));

            // A non-empty list of advanced conditions takes precedence: SearchText is then
            // ignored, even if every advanced condition is skipped as blank.
            if (criteria?.AdvancedConditions?.Count > 0)
            {
                // ci advances once for each condition that is not skipped, giving unique names
                // @adv0, @adv1 and so on. Is Null, Is Not Null and unknown operators also use up a
                // number without adding a parameter.
                int ci = 0;
                foreach (var cond in criteria.AdvancedConditions)
                {
                    // A blank value skips the condition unless the operator needs no value.
                    if (string.IsNullOrWhiteSpace(cond.Value) &&
                        cond.Operator != "Is Null" && cond.Operator != "Is Not Null") continue;

                    // A null or unlisted field falls back to Title, as in GetSafeColumnName.
                    string col = GetSafeColumnName(cond.Field ?? "Title");
                    string p = $"@adv{ci++}";
                    // The value is trimmed before wildcards are added; for example, Contains with
                    // "  lamp " sends "%lamp%".
                    string val = cond.Value?.Trim() ?? "";

                    // A null operator is treated as Contains. An operator string matching no case
                    // adds no condition.
                    switch (cond.Operator ?? "Contains")
                    {
                        case "Contains":
                            where.Add($"{col} LIKE {p}"); parameters.Add(new SqlParameter(p, $"%{val}%")); break;
                        case "Does not contain":
                            where.Add($"{col} NOT LIKE {p}"); parameters.Add(new SqlParameter(p, $"%{val}%")); break;
                        case "Equal to":
                            where.Add($"{col} = {p}"); parameters.Add(new SqlParameter(p, val)); break;
                        case "Not equal to":
                            where.Add($"{col} <> {p}"); parameters.Add(new SqlParameter(p, val)); break;
                        case "Starting with":
                            where.Add($"{col} LIKE {p}"); parameters.Add(new SqlParameter(p, $"{val}%")); break;
                        case "Ending with":
                            where.Add($"{col} LIKE {p}"); parameters.Add(new SqlParameter(p, $"%{val}")); break;
                        case "Is Null":
                            where.Add($"{col} IS NULL"); break;
                        case "Is Not Null":
                            where.Add($"{col} IS NOT NULL"); break;
                        // The value is passed as a string parameter, so Greater than and Less than
                        // rely on SQL Server converting it to the column's type for the
                        // comparison.
                        case "Greater than":
                            where.Add($"{col} > {p}"); parameters.Add(new SqlParameter(p, val)); break;
                        case "Less than":
                            where.Add($"{col} < {p}"); parameters.Add(new SqlParameter(p, val)); break;
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(criteria?.SearchText))
            {
                // The simple search uses one field and a single @search parameter, except for the
                // all-words case.
                string col = GetSafeColumnName(criteria.SearchField ?? "Title");
                switch (criteria.SearchOperator ?? "Contains")
                {
                    case "Contains":
                        where.Add($"{col} LIKE @search");
                        parameters.Add(new SqlParameter("@search", $"%{criteria.SearchText.Trim()}%"));
                        break;
                    // Splitting with an empty separator array splits on whitespace, and empty
                    // entries are dropped. Each word becomes its own LIKE, joined with AND, so the
                    // words may appear in any order. For example, "red  shoe" gives Title LIKE
                    // @searchWord0 AND Title LIKE @searchWord1 with %red% and %shoe%.
                    case "All words (any order)":
                        var words = criteria.SearchText.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
                        for (int wi = 0; wi < words.Length; wi++)
                        {
                            string wp = $"@searchWord{wi}";
                            where.Add($"{col} LIKE {wp}");
                            parameters.Add(new SqlParameter(wp, $"%{words[wi]}%"));
                        }
                        break;
                    case "Does not contain":
                        where.Add($"{col} NOT LIKE @search");
                        parameters.Add(new SqlParameter("@search", $"%{criteria.SearchText.Trim()}%"));
                        break;
                    case "Equal to":
                        where.Add($"{col} = @search");
                        parameters.Add(new SqlParameter("@search", criteria.SearchText.Trim()));
                        break;
                    case "Not equal to":
                        where.Add($"{col} <> @search");
                        parameters.Add(new SqlParameter("@search", criteria.SearchText.Trim()));
                        break;
                    case "Starting with":
                        where.Add($"{col} LIKE @search");
                        parameters.Add(new SqlParameter("@search", $"{criteria.SearchText.Trim()}%"));
                        break;
                    case "Ending with":
                        where.Add($"{col} LIKE @search");
                        parameters.Add(new SqlParameter("@search", $"%{criteria.SearchText.Trim()}"));
                        break;
                    // SearchText must still be non-blank to reach this branch, even though Is Null
                    // and Is Not Null ignore its value.
                    case "Is Null":
                        where.Add($"{col} IS NULL"); break;
                    case "Is Not Null":
                        where.Add($"{col} IS NOT NULL"); break;
                }
            }

            // Folder filter
            if (!string.IsNullOrWhiteSpace(criteria?.FolderWhereClause))
                where.Add($"({criteria.FolderWhereClause})");

            // The folder text is inserted as given inside parentheses, so any OR within it stays
            // grouped under the AND chain. With no filters, the result is "WHERE UserID = @UserID
            // AND AccountID = @AccountID".
            return "WHERE " + string.Join(" AND ", where);
        }

        // ── Write: condition fix ─────────────────────────────────────────────────

        public async Task PatchConditionAsync(long listingId, int? conditionId, string? conditionName)
        {
            // Both condition fields are overwritten even when the arguments are null, and
            // UpdatedAt is not touched.
            using var conn = Conn();
            await conn.ExecuteAsync(
                @"UPDATE Listing
                  SET ConditionID   = @conditionId,
                      ConditionName = @conditionName
                  WHERE ListingID  = @listingId
                    AND UserID     = @userId
                    AND AccountID  = @accountId",
                new { listingId, conditionId, conditionName, userId = _userId, accountId = _accountId });
        }

        /// <summary>
        /// Writes back the current live state from eBay. If Quantity reached 0
        /// the item has ended — we set Status to 'Completed' to reflect that.
        /// </summary>
        public async Task SyncFromEbayAsync(
            long listingId,
            Services.EbayTradingService.EbayItem ebayItem)
        {
            // The null check runs before any connection is opened, so a missing item fails fast
            // without touching the database.
            if (ebayItem == null)
                throw new ArgumentNullException(nameof(ebayItem));

            // Map eBay's ListingStatus to our internal Status vocabulary
            string status = ebayItem.ListingStatus switch
            {
                "Completed" => "Completed",
                "Ended" => "Ended",
                "Active" when ebayItem.QuantityAvailable <= 0 => "Completed",
                _ when ebayItem.QuantityAvailable <= 0 => "Completed",
                _ => ebayItem.ListingStatus ?? "Active"
            };

            // In the status mapping, arms are tried in order. "Ended" with zero quantity stays
            // "Ended" because its arm comes first. "Active" with quantity 0 becomes "Completed". A
            // null status with quantity 5 becomes "Active". Any other status with positive
            // quantity is kept as given.
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            // Only title, description, price, quantity and status come from the item. LastError is
            // cleared, IsSynced is set to 1, and both timestamps come from the server clock. All
            // other columns keep their stored values.
            await conn.ExecuteAsync(
                @"
                UPDATE Listing SET
                    Title        = @title,
                    Description  = @description,
                    Price        = @price,
                    Quantity     = @quantity,
                    Status       = @status,
                    LastError    = NULL,
                    IsSynced     = 1,
                    LastSyncedAt = GETDATE(),
                    UpdatedAt    = GETDATE()
                WHERE ListingID  = @listingId
                  AND UserID     = @userId
                  AND AccountID  = @accountId",
                new
                {
                    title = ebayItem.Title,
                    description = ebayItem.Description,
                    price = ebayItem.Price,
                    quantity = ebayItem.QuantityAvailable,
                    status,
                    listingId,
                    userId = _userId,
                    accountId = _accountId
                });
        }

        // ── Private: column-name whitelist ───────────────────────────────────────

        private string GetSafeColumnName(string field)
        {
            // The set is rebuilt on each call and uses the default case-sensitive comparer, so
            // "price" falls back to Title just as an unknown name does. Only members of this set,
            // or "Title", ever reach SQL text as column names.
            var valid = new HashSet<string>
            {
                "ListingID", "Title", "SubTitle", "Price", "Quantity", "QuantityToList",
                "Sku", "EbayItemId", "ConditionName", "CategoryName", "CategoryID",
                "EbayCategoryId", "EbayCategoryName", "StoreCategoryName", "ListingType",
                "ListingDuration", "BestOfferEnabled", "AutoAcceptPercent", "AutoRejectPercent",
                "ShippingPolicyName", "ShippingPolicyId", "PaymentPolicyName", "PaymentPolicyId",
                "ReturnPolicyName", "ReturnPolicyId",
                "Country", "PostalCode", "ItemLocation", "ItemLocationCity", "ItemLocationState", "ItemLocationId",
                "Currency", "BuyItNowPrice", "ReservePrice",
                "Description", "WeightLbs", "WeightOz",
                "Status", "OfferId", "IsArchived", "ScheduledAt",
                "CreatedAt", "UpdatedAt", "IsSynced"
            };
            return valid.Contains(field) ? field : "Title";
        }
    }
}
