using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json.Linq;
using Calrator.Models;
using Calrator.Services;

namespace ZenriDex
{
    /// <summary>
    /// Keeps the OAuth user token of one eBay account: the dbo.EbayAccounts row of the context's
    /// user and account. The access token is refreshed through eBay's token endpoint when it is
    /// missing or about to expire, and the new token is saved back to the row.
    /// </summary>
    public class EbayTokenService
    {
        private const string TOKEN_URL = "https://api.ebay.com/identity/v1/oauth2/token";

        /// <summary>
        /// A token that expires within this margin is refreshed before it is handed out, so a call
        /// never starts with a token that runs out on the way.
        /// </summary>
        private static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(5);

        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        private readonly string _connectionString;
        private readonly EbayAccountContext _ctx;

        public EbayTokenService(string connectionString, EbayAccountContext ctx)
        {
            _connectionString = connectionString;
            _ctx              = ctx;
        }

        // =========================================================
        // ACCESS TOKEN
        // =========================================================

        public async Task<string> GetAccessTokenAsync()
        {
            var row = await LoadTokenRowAsync();
            if (string.IsNullOrEmpty(row.AccessToken) || row.TokenExpiry == null ||
                row.TokenExpiry.Value <= DateTime.UtcNow.Add(ExpiryMargin))
                return await RefreshAsync(row);
            return row.AccessToken;
        }

        /// <summary>
        /// Refreshes now, whatever the stored expiry. Throws EbayRefreshTokenExpiredException when
        /// eBay refuses the refresh token, so the caller can offer re-authorisation.
        /// </summary>
        public async Task ForceRefreshAsync()
        {
            var row = await LoadTokenRowAsync();
            await RefreshAsync(row);
        }

        private async Task<TokenRow> LoadTokenRowAsync()
        {
            using var conn = new SqlConnection(_connectionString);
            // The context's own account when it exists; otherwise (category data is the same for
            // every account of a user) the user's first connected account.
            var row = await conn.QueryFirstOrDefaultAsync<TokenRow>(@"
                SELECT TOP (1) AccountID AS AccountId, AccessToken, RefreshToken, TokenExpiry, Scope
                FROM   dbo.EbayAccounts
                WHERE  UserID = @UserId AND IsActive = 1
                  AND  (AccountID = @AccountId OR RefreshToken IS NOT NULL)
                ORDER  BY CASE WHEN AccountID = @AccountId THEN 0 ELSE 1 END, AccountID",
                new { _ctx.UserId, _ctx.AccountId });
            if (row == null)
                throw new InvalidOperationException($"No connected eBay account {_ctx}. Connect the account in Settings.");
            return row;
        }

        private async Task<string> RefreshAsync(TokenRow row)
        {
            // Without a stored refresh token the account can only be signed in again.
            if (string.IsNullOrEmpty(row.RefreshToken))
                throw new EbayRefreshTokenExpiredException($"eBay account {_ctx} has no refresh token; it must be re-authorised.");

            var form = new Dictionary<string, string>
            {
                ["grant_type"]    = "refresh_token",
                ["refresh_token"] = row.RefreshToken
            };
            if (!string.IsNullOrEmpty(row.Scope))
                form["scope"] = row.Scope;

            var token = await RequestTokenAsync(form);
            string accessToken = token.Value<string>("access_token");
            DateTime expiry    = ExpiryOf(token);

            using var conn = new SqlConnection(_connectionString);
            await conn.ExecuteAsync(@"
                UPDATE dbo.EbayAccounts
                SET    AccessToken = @accessToken, TokenExpiry = @expiry
                WHERE  UserID = @UserId AND AccountID = @AccountId",
                new { accessToken, expiry, _ctx.UserId, row.AccountId });
            return accessToken;
        }

        /// <summary>
        /// Posts one grant to eBay's OAuth token endpoint with the app's client id and secret as
        /// Basic auth, and returns the token response. Used for the refresh_token grant here and
        /// for the authorization_code grant by EbayOAuthWindow. A refused refresh token
        /// (invalid_grant) throws EbayRefreshTokenExpiredException.
        /// </summary>
        internal static async Task<JObject> RequestTokenAsync(Dictionary<string, string> form)
        {
            string credsB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{EbayConstants.AppID}:{EbayConstants.CertId}"));
            using var request = new HttpRequestMessage(HttpMethod.Post, TOKEN_URL);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credsB64);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Content = new FormUrlEncodedContent(form);

            using var response = await _http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
                return JObject.Parse(body);

            // eBay reports OAuth failures as JSON { "error": ..., "error_description": ... }.
            string error = null, description = body;
            try
            {
                var err = JObject.Parse(body);
                error       = err.Value<string>("error");
                description = err.Value<string>("error_description") ?? body;
            }
            catch (Newtonsoft.Json.JsonException) { }

            if (error == "invalid_grant" && form["grant_type"] == "refresh_token")
                throw new EbayRefreshTokenExpiredException($"eBay refused the refresh token: {description}");
            throw new InvalidOperationException($"eBay token request HTTP {(int)response.StatusCode}: {error} {description}");
        }

        /// <summary>
        /// UTC expiry of a token response, from its expires_in seconds.
        /// </summary>
        internal static DateTime ExpiryOf(JObject token)
            => DateTime.UtcNow.AddSeconds(token.Value<int>("expires_in"));

        // =========================================================
        // ACCOUNTS
        // =========================================================

        /// <summary>
        /// The user's eBay accounts. An account is connected when it is active and holds a refresh
        /// token, the same test App.OnStartup uses to start the sync schedulers.
        /// </summary>
        public static async Task<List<EbayUserAccount>> GetAllAccountsAsync(string connectionString, int userId)
        {
            using var conn = new SqlConnection(connectionString);
            var accounts = await conn.QueryAsync<EbayUserAccount>(@"
                SELECT UserID     AS UserId,
                       AccountID  AS AccountId,
                       EbayUserID AS EbayUserId,
                       DisplayName,
                       CAST(CASE WHEN IsActive = 1 AND RefreshToken IS NOT NULL
                                 THEN 1 ELSE 0 END AS BIT) AS IsConnected
                FROM   dbo.EbayAccounts
                WHERE  UserID = @userId
                ORDER  BY AccountID",
                new { userId });
            return accounts.ToList();
        }

        /// <summary>
        /// Removes the account and deletes its listings, policies and other data from the local
        /// database, in one transaction. The account's sync scheduler is stopped first.
        /// </summary>
        public async Task DisconnectAsync()
        {
            SyncSchedulerRegistry.StopForAccount(_ctx.AccountId);

            const string sql = @"
                DELETE vs FROM dbo.VariationSpecifics vs
                  JOIN dbo.Variations v ON v.VariationID = vs.VariationID
                  JOIN dbo.Listing    l ON l.ListingID   = v.ListingID
                 WHERE l.UserID = @UserId AND l.AccountID = @AccountId;
                DELETE FROM dbo.Variations    WHERE ListingID IN (SELECT ListingID FROM dbo.Listing WHERE UserID = @UserId AND AccountID = @AccountId);
                DELETE FROM dbo.ItemSpecifics WHERE ListingID IN (SELECT ListingID FROM dbo.Listing WHERE UserID = @UserId AND AccountID = @AccountId);
                DELETE FROM dbo.ListingImages WHERE ListingID IN (SELECT ListingID FROM dbo.Listing WHERE UserID = @UserId AND AccountID = @AccountId);
                DELETE FROM dbo.Pictures      WHERE ListingID IN (SELECT ListingID FROM dbo.Listing WHERE UserID = @UserId AND AccountID = @AccountId);
                DELETE FROM dbo.Listing          WHERE UserID = @UserId AND AccountID = @AccountId;
                DELETE FROM dbo.BusinessPolicies WHERE UserID = @UserId AND AccountID = @AccountId;
                DELETE FROM dbo.StoreCategories  WHERE UserID = @UserId AND AccountID = @AccountId;
                DELETE FROM dbo.ItemLocations    WHERE UserID = @UserId AND AccountID = @AccountId;
                DELETE FROM dbo.SalesOrders      WHERE UserID = @UserId AND AccountID = @AccountId;
                DELETE FROM dbo.ImportCheckpoint WHERE UserID = @UserId AND AccountID = @AccountId;
                DELETE FROM dbo.SyncHistory      WHERE UserID = @UserId AND AccountID = @AccountId;
                DELETE FROM dbo.SyncCooldowns    WHERE UserID = @UserId AND AccountID = @AccountId;
                DELETE FROM dbo.SyncLock         WHERE UserID = @UserId AND AccountID = @AccountId;
                DELETE FROM dbo.SyncLeases       WHERE UserID = @UserId AND AccountID = @AccountId;
                DELETE FROM dbo.UserSyncState    WHERE UserID = @UserId AND AccountID = @AccountId;
                DELETE FROM dbo.EbayAccounts     WHERE UserID = @UserId AND AccountID = @AccountId;";

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var tx = conn.BeginTransaction();
            try
            {
                await conn.ExecuteAsync(sql, new { _ctx.UserId, _ctx.AccountId }, transaction: tx);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }

        private class TokenRow
        {
            public int       AccountId    { get; set; }
            public string    AccessToken  { get; set; }
            public string    RefreshToken { get; set; }
            public DateTime? TokenExpiry  { get; set; }
            public string    Scope        { get; set; }
        }
    }
}
