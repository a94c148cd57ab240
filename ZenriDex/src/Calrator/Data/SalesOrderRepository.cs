/*
 * Reads and writes sales order rows in dbo.SalesOrders for the one user and account held in the
 * EbayAccountContext, and every statement is filtered or keyed by those two ids. The read methods
 * use Dapper on a fresh, unopened connection from Conn() and map each row from SalesOrderRow to
 * the SalesOrder model. Each write method opens its own SqlConnection. Single and batched upserts
 * run the same MERGE, keyed on user, account, eBay order number and item id, and BuildParams gives
 * the batch path the same null defaults as the single-order path. Narrower updates change
 * shipping, status or fees in place, and DeduplicateOrdersAsync deletes extra rows that share a
 * merge key.
 */
using Dapper;
using Calrator.Models;
using ZenriDex;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Calrator.Data {
    public class SalesOrderRepository {
        /// <summary>
        /// Only the connection string and the context are kept between calls, so no call depends on
        /// an earlier one having run.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Supplies UserId and AccountId. Every query and write below binds these two values, so
        /// one repository instance only ever sees and changes rows of a single user and account
        /// pair.
        /// </summary>
        private readonly EbayAccountContext _ctx;
        public SalesOrderRepository(string connectionString, EbayAccountContext ctx) {
            _connectionString = connectionString;
            _ctx = ctx;
        }
        /// <summary>
        /// Returns an unopened connection. Dapper opens a closed connection for the length of one
        /// call and closes it again, so the read methods never call Open themselves.
        /// </summary>
        private IDbConnection Conn() => new SqlConnection(_connectionString);
        /// <summary>
        /// Dapper fills this row type by column name from SELECT *. Columns with no matching
        /// property, such as CreatedAt and UpdatedAt, are ignored. LastSyncedAt is the only
        /// nullable date here, so a NULL OrderDate could not be read into this type.
        /// </summary>
        private class SalesOrderRow {
            public int OrderID { get; set; }
            public int UserID { get; set; }
            public int AccountID { get; set; }
            public string EbayOrderNumber { get; set; }
            public string EbayItemId { get; set; }
            public DateTime OrderDate { get; set; }
            public string ItemTitle { get; set; }
            public string ItemImageUrl { get; set; }
            public decimal ItemPrice { get; set; }
            public int Quantity { get; set; }
            public decimal ShippingPrice { get; set; }
            public decimal EbayFee { get; set; }
            public decimal PaymentProcessingFee { get; set; }
            public decimal PromotedListingFee { get; set; }
            public string Status { get; set; }
            public string TrackingNumber { get; set; }
            public string Carrier { get; set; }
            public string BuyerUsername { get; set; }
            public string BuyerName { get; set; }
            public string BuyerEmail { get; set; }
            public string BuyerPhone { get; set; }
            public int BuyerFeedbackScore { get; set; }
            public string ShipToStreet { get; set; }
            public string ShipToCity { get; set; }
            public string ShipToState { get; set; }
            public string ShipToZip { get; set; }
            public string ShipToCountry { get; set; }
            public DateTime? LastSyncedAt { get; set; }
        }
        /// <summary>
        /// Returns one page of orders, newest first, using OFFSET/FETCH. For example, skip 25 and
        /// take 25 return rows 26 to 50 of the filtered, date-sorted set. A null statusFilter or
        /// sinceDate drops that condition entirely, so it does not match NULL values.
        /// </summary>
        public async Task<List<SalesOrder>> GetOrdersAsync(
            string statusFilter = null, int skip = 0, int take = 25,
            DateTime? sinceDate = null)
        {
            using (var conn = Conn()) {
                // Only fixed text is appended to the WHERE clause. The filter values themselves
                // travel as parameters, so the SQL stays parameterised whatever the caller passes.
                var where = new StringBuilder("WHERE UserID = @uid AND AccountID = @aid");
                if (statusFilter != null) where.Append(" AND Status = @status");
                if (sinceDate.HasValue) where.Append(" AND OrderDate >= @sinceDate");
                // The StringBuilder is interpolated through its ToString. The @status and
                // @sinceDate parameters are always sent, even when the clause that uses them was
                // not added, and SQL Server ignores unused parameters.
                var sql = $@"
                SELECT *
                FROM   dbo.SalesOrders
                {where}
                ORDER BY OrderDate DESC
                OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY";
                var rows = await conn.QueryAsync<SalesOrderRow>(sql, new { uid = _ctx.UserId, aid = _ctx.AccountId, status = statusFilter, sinceDate, skip, take });
                var result = new List<SalesOrder>();
                foreach (var r in rows)
                    result.Add(MapRow(r));
                return result;
            }
        }

        /// <summary>
        /// Counts orders per Status for the context's user and account, optionally only from
        /// sinceDate on. The extra key "" holds the sum of all groups. For example, groups Shipped
        /// 3 and Awaiting Shipment 2 give {"Shipped":3, "Awaiting Shipment":2, "":5}. With no rows,
        /// the result is {"":0}.
        /// </summary>
        public async Task<Dictionary<string, int>> GetStatusCountsAsync(
            DateTime? sinceDate = null)
        {
            using (var conn = Conn()) {
                var sql = @"
                SELECT Status, COUNT(*) AS Cnt
                FROM   dbo.SalesOrders
                WHERE  UserID = @uid AND AccountID = @aid" +
                    (sinceDate.HasValue ? " AND OrderDate >= @sinceDate" : "") +
                    " GROUP BY Status";
                var rows = await conn.QueryAsync(sql, new { uid = _ctx.UserId, aid = _ctx.AccountId, sinceDate });
                // Lookups ignore letter case, so a caller asking for "shipped" finds the "Shipped"
                // group.
                var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int total = 0;
                foreach (var r in rows) {
                    string status = (string)r.Status;
                    // COUNT(*) comes back as a SQL int, so the direct cast from the dynamic row
                    // holds.
                    int cnt = (int)r.Cnt;
                    dict[status] = cnt;
                    total += cnt;
                }
                // The total is written after the loop, so it is always present. It overwrites any
                // group whose Status is stored as an empty string.
                dict[""] = total;
                return dict;
            }
        }

        /// <summary>
        /// Applies the same filters as GetOrdersAsync but without paging, so the count matches the
        /// full set that the pages are cut from. For example, 60 matching rows with take 25 give
        /// three pages.
        /// </summary>
        public async Task<int> GetCountAsync(string statusFilter = null,
            DateTime? sinceDate = null)
        {
            using (var conn = Conn()) {
                var where = new StringBuilder("WHERE UserID = @uid AND AccountID = @aid");
                if (statusFilter != null) where.Append(" AND Status = @status");
                if (sinceDate.HasValue) where.Append(" AND OrderDate >= @sinceDate");
                var sql = $"SELECT COUNT(*) FROM dbo.SalesOrders {where}";
                return await conn.ExecuteScalarAsync<int>(sql, new { uid = _ctx.UserId, aid = _ctx.AccountId, status = statusFilter, sinceDate });
            }
        }
        /// <summary>
        /// Inserts the order, or updates it if a row with the same user, account, order number and
        /// item id already exists. Every column comes from the order except CreatedAt, which is set
        /// only on insert, and UpdatedAt, which is set on both paths.
        /// </summary>
        public async Task UpsertOrderAsync(SalesOrder order) {
            using (var conn = new SqlConnection(_connectionString)) {
                await conn.OpenAsync();
                // The match uses plain equality. A NULL EbayItemId never equals anything under =,
                // so an order without an item id never matches and each call inserts another row.
                // DeduplicateOrdersAsync groups those NULLs together and can remove the extras.
                const string sql = @"
                MERGE dbo.SalesOrders AS target
                USING (SELECT @UserID AS UserID, @AccountID AS AccountID,
                              @EbayOrderNumber AS EbayOrderNumber,
                              @EbayItemId AS EbayItemId) AS src
                      ON target.UserID         = src.UserID
                     AND target.AccountID      = src.AccountID
                     AND target.EbayOrderNumber = src.EbayOrderNumber
                     AND target.EbayItemId      = src.EbayItemId
                WHEN MATCHED THEN UPDATE SET
                    OrderDate            = @OrderDate,
                    ItemTitle            = @ItemTitle,
                    ItemImageUrl         = @ItemImageUrl,
                    ItemPrice            = @ItemPrice,
                    Quantity             = @Quantity,
                    ShippingPrice        = @ShippingPrice,
                    EbayFee              = @EbayFee,
                    PaymentProcessingFee = @PaymentProcessingFee,
                    PromotedListingFee   = @PromotedListingFee,
                    Status               = @Status,
                    TrackingNumber       = @TrackingNumber,
                    Carrier              = @Carrier,
                    BuyerUsername        = @BuyerUsername,
                    BuyerName            = @BuyerName,
                    BuyerEmail           = @BuyerEmail,
                    BuyerPhone           = @BuyerPhone,
                    BuyerFeedbackScore   = @BuyerFeedbackScore,
                    ShipToStreet         = @ShipToStreet,
                    ShipToCity           = @ShipToCity,
                    ShipToState          = @ShipToState,
                    ShipToZip            = @ShipToZip,
                    ShipToCountry        = @ShipToCountry,
                    LastSyncedAt         = @LastSyncedAt,
                    UpdatedAt            = GETDATE()
                WHEN NOT MATCHED THEN INSERT (
                    UserID, AccountID, EbayOrderNumber, EbayItemId, OrderDate,
                    ItemTitle, ItemImageUrl, ItemPrice, Quantity, ShippingPrice,
                    EbayFee, PaymentProcessingFee, PromotedListingFee,
                    Status, TrackingNumber, Carrier,
                    BuyerUsername, BuyerName, BuyerEmail, BuyerPhone, BuyerFeedbackScore,
                    ShipToStreet, ShipToCity, ShipToState, ShipToZip, ShipToCountry,
                    LastSyncedAt, CreatedAt, UpdatedAt
                ) VALUES (
                    @UserID, @AccountID, @EbayOrderNumber, @EbayItemId, @OrderDate,
                    @ItemTitle, @ItemImageUrl, @ItemPrice, @Quantity, @ShippingPrice,
                    @EbayFee, @PaymentProcessingFee, @PromotedListingFee,
                    @Status, @TrackingNumber, @Carrier,
                    @BuyerUsername, @BuyerName, @BuyerEmail, @BuyerPhone, @BuyerFeedbackScore,
                    @ShipToStreet, @ShipToCity, @ShipToState, @ShipToZip, @ShipToCountry,
                    @LastSyncedAt, GETDATE(), GETDATE()
                );";

                // Null handling here must stay in step with BuildParams; otherwise single and
                // batched upserts would store different values for the same order.
                using (var cmd = new SqlCommand(sql, conn)) {
                    cmd.Parameters.AddWithValue("@UserID", _ctx.UserId);
                    cmd.Parameters.AddWithValue("@AccountID", _ctx.AccountId);
                    // A null order number is stored as an empty string rather than NULL, so it
                    // still takes part in the equality match of the MERGE.
                    cmd.Parameters.AddWithValue("@EbayOrderNumber", order.EbayOrderNumber ?? "");
                    cmd.Parameters.AddWithValue("@EbayItemId", (object)order.EbayItemId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@OrderDate", order.OrderDate);
                    cmd.Parameters.AddWithValue("@ItemTitle", order.ItemTitle ?? "");
                    cmd.Parameters.AddWithValue("@ItemImageUrl", (object)order.ItemImageUrl ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ItemPrice", order.ItemPrice);
                    cmd.Parameters.AddWithValue("@Quantity", order.Quantity);
                    cmd.Parameters.AddWithValue("@ShippingPrice", order.ShippingPrice);
                    cmd.Parameters.AddWithValue("@EbayFee", order.EbayFee);
                    cmd.Parameters.AddWithValue("@PaymentProcessingFee", order.PaymentProcessingFee);
                    cmd.Parameters.AddWithValue("@PromotedListingFee", order.PromotedListingFee);
                    // A missing status defaults to "Awaiting Shipment" on both insert and update,
                    // so re-syncing an order with no status resets a stored status to this value.
                    cmd.Parameters.AddWithValue("@Status", order.Status ?? "Awaiting Shipment");
                    cmd.Parameters.AddWithValue("@TrackingNumber", (object)order.TrackingNumber ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Carrier", (object)order.Carrier ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@BuyerUsername", (object)order.BuyerUsername ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@BuyerName", (object)order.BuyerName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@BuyerEmail", (object)order.BuyerEmail ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@BuyerPhone", (object)order.BuyerPhone ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@BuyerFeedbackScore", order.BuyerFeedbackScore);
                    cmd.Parameters.AddWithValue("@ShipToStreet", (object)order.ShipToStreet ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ShipToCity", (object)order.ShipToCity ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ShipToState", (object)order.ShipToState ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ShipToZip", (object)order.ShipToZip ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ShipToCountry", (object)order.ShipToCountry ?? DBNull.Value);
                    // LastSyncedAt is nullable; the cast to object boxes the value or gives null,
                    // which then becomes DBNull.
                    cmd.Parameters.AddWithValue("@LastSyncedAt", (object)order.LastSyncedAt ?? DBNull.Value);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        /// <summary>
        /// Upserts the orders in chunks of chunkSize, each chunk in its own transaction on one
        /// shared connection. Returns how many orders were sent, not how many rows SQL Server
        /// changed. For example, 120 orders with chunkSize 50 commit chunks of 50, 50 and then 20,
        /// and return 120.
        /// </summary>
        public async Task<int> UpsertOrderBatchAsync(
            IEnumerable<SalesOrder> orders, int chunkSize = 50,
            CancellationToken ct = default(CancellationToken))
        {
            // Rises only after a chunk commits, so if a later chunk fails, the count shows how
            // many orders were already committed before the exception.
            int count = 0;
            using (var conn = new SqlConnection(_connectionString)) {
                // One connection serves every chunk. SqlConnection allows one open transaction at
                // a time, and each chunk's transaction is disposed before the next begins.
                await conn.OpenAsync(ct);
                // The capacity is only a size hint. A negative chunkSize makes this constructor
                // throw before any work is done.
                var chunk = new List<SalesOrder>(chunkSize);
                foreach (var order in orders) {
                    // Cancellation is checked only between orders, and the token is not passed to
                    // the MERGE calls. Chunks committed before cancellation stay in the table.
                    ct.ThrowIfCancellationRequested();
                    chunk.Add(order);
                    // With chunkSize 0, this test is true after every add, so each order gets its
                    // own transaction.
                    if (chunk.Count >= chunkSize)
                    {
                        // If any MERGE in the chunk throws, the transaction is disposed without
                        // Commit and rolled back, so no part of that chunk is saved. Earlier
                        // chunks remain committed.
                        using (var tx = conn.BeginTransaction())
                        {
                            foreach (var o in chunk)
                                await conn.ExecuteAsync(
                                    @"
                MERGE dbo.SalesOrders AS target
                USING (SELECT @UserID AS UserID, @AccountID AS AccountID,
                              @EbayOrderNumber AS EbayOrderNumber,
                              @EbayItemId AS EbayItemId) AS src
                      ON target.UserID          = src.UserID
                     AND target.AccountID       = src.AccountID
                     AND target.EbayOrderNumber = src.EbayOrderNumber
                     AND target.EbayItemId      = src.EbayItemId
                WHEN MATCHED THEN UPDATE SET
                    OrderDate            = @OrderDate,
                    ItemTitle            = @ItemTitle,
                    ItemImageUrl         = @ItemImageUrl,
                    ItemPrice            = @ItemPrice,
                    Quantity             = @Quantity,
                    ShippingPrice        = @ShippingPrice,
                    EbayFee              = @EbayFee,
                    PaymentProcessingFee = @PaymentProcessingFee,
                    PromotedListingFee   = @PromotedListingFee,
                    Status               = @Status,
                    TrackingNumber       = @TrackingNumber,
                    Carrier              = @Carrier,
                    BuyerUsername        = @BuyerUsername,
                    BuyerName            = @BuyerName,
                    BuyerEmail           = @BuyerEmail,
                    BuyerPhone           = @BuyerPhone,
                    BuyerFeedbackScore   = @BuyerFeedbackScore,
                    ShipToStreet         = @ShipToStreet,
                    ShipToCity           = @ShipToCity,
                    ShipToState          = @ShipToState,
                    ShipToZip            = @ShipToZip,
                    ShipToCountry        = @ShipToCountry,
                    LastSyncedAt         = @LastSyncedAt,
                    UpdatedAt            = GETDATE()
                WHEN NOT MATCHED THEN INSERT (
                    UserID, AccountID, EbayOrderNumber, EbayItemId, OrderDate,
                    ItemTitle, ItemImageUrl, ItemPrice, Quantity, ShippingPrice,
                    EbayFee, PaymentProcessingFee, PromotedListingFee,
                    Status, TrackingNumber, Carrier,
                    BuyerUsername, BuyerName, BuyerEmail, BuyerPhone, BuyerFeedbackScore,
                    ShipToStreet, ShipToCity, ShipToState, ShipToZip, ShipToCountry,
                    LastSyncedAt, CreatedAt, UpdatedAt
                ) VALUES (
                    @UserID, @AccountID, @EbayOrderNumber, @EbayItemId, @OrderDate,
                    @ItemTitle, @ItemImageUrl, @ItemPrice, @Quantity, @ShippingPrice,
                    @EbayFee, @PaymentProcessingFee, @PromotedListingFee,
                    @Status, @TrackingNumber, @Carrier,
                    @BuyerUsername, @BuyerName, @BuyerEmail, @BuyerPhone, @BuyerFeedbackScore,
                    @ShipToStreet, @ShipToCity, @ShipToState, @ShipToZip, @ShipToCountry,
                    @LastSyncedAt, GETDATE(), GETDATE()
                );",
                                    BuildParams(o), tx);
                            // Commit must come before dispose; otherwise disposing the transaction
                            // rolls back the whole chunk.
                            tx.Commit();
                            count += chunk.Count;
                            // Clearing the list keeps the same storage for the next chunk, and
                            // leaves it empty so the tail step below does not write these orders
                            // again.
                            chunk.Clear();
                        }
                    }
                }
                // Writes the remaining orders when the total is not a multiple of chunkSize, for
                // example the last 20 of 120 with chunkSize 50. Empty input skips this and returns
                // 0.
                if (chunk.Count > 0)
                {
                    // Runs the same MERGE with the same transaction rules as a full chunk.
                    using (var tx = conn.BeginTransaction())
                    {
                        foreach (var o in chunk)
                            await conn.ExecuteAsync(
                                @"
                MERGE dbo.SalesOrders AS target
                USING (SELECT @UserID AS UserID, @AccountID AS AccountID,
                              @EbayOrderNumber AS EbayOrderNumber,
                              @EbayItemId AS EbayItemId) AS src
                      ON target.UserID          = src.UserID
                     AND target.AccountID       = src.AccountID
                     AND target.EbayOrderNumber = src.EbayOrderNumber
                     AND target.EbayItemId      = src.EbayItemId
                WHEN MATCHED THEN UPDATE SET
                    OrderDate            = @OrderDate,
                    ItemTitle            = @ItemTitle,
                    ItemImageUrl         = @ItemImageUrl,
                    ItemPrice            = @ItemPrice,
                    Quantity             = @Quantity,
                    ShippingPrice        = @ShippingPrice,
                    EbayFee              = @EbayFee,
                    PaymentProcessingFee = @PaymentProcessingFee,
                    PromotedListingFee   = @PromotedListingFee,
                    Status               = @Status,
                    TrackingNumber       = @TrackingNumber,
                    Carrier              = @Carrier,
                    BuyerUsername        = @BuyerUsername,
                    BuyerName            = @BuyerName,
                    BuyerEmail           = @BuyerEmail,
                    BuyerPhone           = @BuyerPhone,
                    BuyerFeedbackScore   = @BuyerFeedbackScore,
                    ShipToStreet         = @ShipToStreet,
                    ShipToCity           = @ShipToCity,
                    ShipToState          = @ShipToState,
                    ShipToZip            = @ShipToZip,
                    ShipToCountry        = @ShipToCountry,
                    LastSyncedAt         = @LastSyncedAt,
                    UpdatedAt            = GETDATE()
                WHEN NOT MATCHED THEN INSERT (
                    UserID, AccountID, EbayOrderNumber, EbayItemId, OrderDate,
                    ItemTitle, ItemImageUrl, ItemPrice, Quantity, ShippingPrice,
                    EbayFee, PaymentProcessingFee, PromotedListingFee,
                    Status, TrackingNumber, Carrier,
                    BuyerUsername, BuyerName, BuyerEmail, BuyerPhone, BuyerFeedbackScore,
                    ShipToStreet, ShipToCity, ShipToState, ShipToZip, ShipToCountry,
                    LastSyncedAt, CreatedAt, UpdatedAt
                ) VALUES (
                    @UserID, @AccountID, @EbayOrderNumber, @EbayItemId, @OrderDate,
                    @ItemTitle, @ItemImageUrl, @ItemPrice, @Quantity, @ShippingPrice,
                    @EbayFee, @PaymentProcessingFee, @PromotedListingFee,
                    @Status, @TrackingNumber, @Carrier,
                    @BuyerUsername, @BuyerName, @BuyerEmail, @BuyerPhone, @BuyerFeedbackScore,
                    @ShipToStreet, @ShipToCity, @ShipToState, @ShipToZip, @ShipToCountry,
                    @LastSyncedAt, GETDATE(), GETDATE()
                );",
                                BuildParams(o), tx);
                        tx.Commit();
                        count += chunk.Count;
                    }
                }
            }
            // Equals the number of orders enumerated when the method finishes without an
            // exception.
            return count;
        }
        private object BuildParams(SalesOrder order) => new {
            UserID = _ctx.UserId,
            AccountID = _ctx.AccountId,
            EbayOrderNumber = order.EbayOrderNumber ?? "",
            EbayItemId = (object)order.EbayItemId ?? DBNull.Value,
            OrderDate = order.OrderDate,
            ItemTitle = order.ItemTitle ?? "",
            ItemImageUrl = (object)order.ItemImageUrl ?? DBNull.Value,
            ItemPrice = order.ItemPrice,
            Quantity = order.Quantity,
            ShippingPrice = order.ShippingPrice,
            EbayFee = order.EbayFee,
            PaymentProcessingFee = order.PaymentProcessingFee,
            PromotedListingFee = order.PromotedListingFee,
            Status = order.Status ?? "Awaiting Shipment",
            TrackingNumber = (object)order.TrackingNumber ?? DBNull.Value,
            Carrier = (object)order.Carrier ?? DBNull.Value,
            BuyerUsername = (object)order.BuyerUsername ?? DBNull.Value,
            BuyerName = (object)order.BuyerName ?? DBNull.Value,
            BuyerEmail = (object)order.BuyerEmail ?? DBNull.Value,
            BuyerPhone = (object)order.BuyerPhone ?? DBNull.Value,
            BuyerFeedbackScore = order.BuyerFeedbackScore,
            ShipToStreet = (object)order.ShipToStreet ?? DBNull.Value,
            ShipToCity = (object)order.ShipToCity ?? DBNull.Value,
            ShipToState = (object)order.ShipToState ?? DBNull.Value,
            ShipToZip = (object)order.ShipToZip ?? DBNull.Value,
            ShipToCountry = (object)order.ShipToCountry ?? DBNull.Value,
            LastSyncedAt = (object)order.LastSyncedAt ?? DBNull.Value
        };
        /// <summary>
        /// Sets carrier and tracking number and forces Status to 'Shipped' on every row of the
        /// order number, whatever their item ids. A null carrier or tracking number clears that
        /// column. If no row matches, nothing changes and no error is raised.
        /// </summary>
        public async Task UpdateShippingAsync(string ebayOrderNumber, string carrier, string trackingNumber) {
            using (var conn = new SqlConnection(_connectionString)) {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(@"
                UPDATE dbo.SalesOrders
                SET    Carrier        = @carrier,
                       TrackingNumber = @tracking,
                       Status         = 'Shipped',
                       UpdatedAt      = GETDATE()
                WHERE  UserID          = @uid
                  AND  AccountID       = @aid
                  AND  EbayOrderNumber = @orderNum", conn)) {
                    cmd.Parameters.AddWithValue("@uid", _ctx.UserId);
                    cmd.Parameters.AddWithValue("@aid", _ctx.AccountId);
                    cmd.Parameters.AddWithValue("@orderNum", ebayOrderNumber);
                    cmd.Parameters.AddWithValue("@carrier", (object)carrier ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@tracking", (object)trackingNumber ?? DBNull.Value);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        /// <summary>
        /// Changes Status on every item row of the order number. A null status is stored as an
        /// empty string, which GetStatusCountsAsync then overwrites with its total under the ""
        /// key.
        /// </summary>
        public async Task UpdateStatusAsync(string ebayOrderNumber, string status) {
            using (var conn = new SqlConnection(_connectionString)) {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(@"
                UPDATE dbo.SalesOrders
                SET    Status    = @status,
                       UpdatedAt = GETDATE()
                WHERE  UserID          = @uid
                  AND  AccountID       = @aid
                  AND  EbayOrderNumber = @orderNum", conn)) {
                    cmd.Parameters.AddWithValue("@uid", _ctx.UserId);
                    cmd.Parameters.AddWithValue("@aid", _ctx.AccountId);
                    cmd.Parameters.AddWithValue("@orderNum", ebayOrderNumber);
                    cmd.Parameters.AddWithValue("@status", status ?? "");
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        /// <summary>
        /// Overwrites the three fee columns on the single row matching both order number and item
        /// id, and leaves the order's other item rows unchanged.
        /// </summary>
        public async Task UpdateFeesAsync(string ebayOrderNumber, string ebayItemId,
            decimal ebayFee, decimal paymentProcessingFee, decimal promotedListingFee) {
            using (var conn = new SqlConnection(_connectionString)) {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(@"
                UPDATE dbo.SalesOrders
                SET    EbayFee              = @ebayFee,
                       PaymentProcessingFee = @payFee,
                       PromotedListingFee   = @promoFee,
                       UpdatedAt            = GETDATE()
                WHERE  UserID          = @uid
                  AND  AccountID       = @aid
                  AND  EbayOrderNumber = @orderNum
                  AND  EbayItemId      = @itemId", conn)) {
                    cmd.Parameters.AddWithValue("@uid", _ctx.UserId);
                    cmd.Parameters.AddWithValue("@aid", _ctx.AccountId);
                    cmd.Parameters.AddWithValue("@orderNum", ebayOrderNumber);
                    // A null item id becomes DBNull, and "= NULL" matches no row, so fees for an
                    // order stored without an item id are not updated by this call.
                    cmd.Parameters.AddWithValue("@itemId", (object)ebayItemId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ebayFee", ebayFee);
                    cmd.Parameters.AddWithValue("@payFee", paymentProcessingFee);
                    cmd.Parameters.AddWithValue("@promoFee", promotedListingFee);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        /// <summary>
        /// Removes duplicate rows for the context's user and account and returns the number
        /// deleted. For example, three copies of one order item give 2. Rows of other users or
        /// accounts are never ranked or deleted.
        /// </summary>
        public async Task<int> DeduplicateOrdersAsync() {
            using (var conn = new SqlConnection(_connectionString)) {
                await conn.OpenAsync();
                // Keeps one row per UserID, AccountID, EbayOrderNumber and EbayItemId: the one with
                // the latest LastSyncedAt, with ties going to the highest OrderID. In SQL Server,
                // NULL LastSyncedAt values sort last under DESC, so a synced row wins over an unsynced
                // one. EbayItemId is part of the partition, so rows of one order with different item
                // ids are all kept. Three rows for one order item leave one row and count 2 deletions.
                const string sql = @"
                WITH Ranked AS (
                    SELECT 
                        OrderID,
                        ROW_NUMBER() OVER (
                            PARTITION BY UserID, AccountID, EbayOrderNumber, EbayItemId 
                            ORDER BY LastSyncedAt DESC, OrderID DESC
                        ) AS rn
                    FROM dbo.SalesOrders
                    WHERE UserID = @uid AND AccountID = @aid
                )
                DELETE FROM dbo.SalesOrders
                WHERE OrderID IN (
                    SELECT OrderID FROM Ranked WHERE rn > 1
                );";
                // ExecuteNonQueryAsync reports rows changed by the DELETE, which is the number
                // passed back to the caller.
                using (var cmd = new SqlCommand(sql, conn)) {
                    cmd.Parameters.AddWithValue("@uid", _ctx.UserId);
                    cmd.Parameters.AddWithValue("@aid", _ctx.AccountId);
                    return await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        /// <summary>
        /// OrderId carries the numeric OrderID as text. AccountID is not copied onto the
        /// model.
        /// </summary>
        private static SalesOrder MapRow(SalesOrderRow r) => new SalesOrder {
            OrderId = r.OrderID.ToString(),
            UserID = r.UserID,
            EbayOrderNumber = r.EbayOrderNumber,
            EbayItemId = r.EbayItemId,
            OrderDate = r.OrderDate,
            ItemTitle = r.ItemTitle,
            ItemImageUrl = r.ItemImageUrl,
            ItemPrice = r.ItemPrice,
            Quantity = r.Quantity,
            ShippingPrice = r.ShippingPrice,
            EbayFee = r.EbayFee,
            PaymentProcessingFee = r.PaymentProcessingFee,
            PromotedListingFee = r.PromotedListingFee,
            Status = r.Status,
            TrackingNumber = r.TrackingNumber,
            Carrier = r.Carrier,
            BuyerUsername = r.BuyerUsername,
            BuyerName = r.BuyerName,
            BuyerEmail = r.BuyerEmail,
            BuyerPhone = r.BuyerPhone,
            BuyerFeedbackScore = r.BuyerFeedbackScore,
            ShipToStreet = r.ShipToStreet,
            ShipToCity = r.ShipToCity,
            ShipToState = r.ShipToState,
            ShipToZip = r.ShipToZip,
            ShipToCountry = r.ShipToCountry,
            LastSyncedAt = r.LastSyncedAt
        };
    }
}
