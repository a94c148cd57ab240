using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using Dapper;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json.Linq;

namespace ZenriDex
{
    /// <summary>
    /// Signs an eBay account in on eBay's consent page and stores its tokens in dbo.EbayAccounts
    /// for the given user, where EbayTokenService reads them. On success NewAccountContext holds
    /// the account and the dialog closes with DialogResult true; closing it leaves it null.
    /// </summary>
    public class EbayOAuthWindow : Window
    {
        private const string AUTHORIZE_URL = "https://auth.ebay.com/oauth2/authorize";
        private const string IDENTITY_URL  = "https://apiz.ebay.com/commerce/identity/v1/user/";

        // The Sell and Commerce APIs the services call with the account's token.
        private const string SCOPES =
            "https://api.ebay.com/oauth/api_scope " +
            "https://api.ebay.com/oauth/api_scope/sell.inventory " +
            "https://api.ebay.com/oauth/api_scope/sell.account " +
            "https://api.ebay.com/oauth/api_scope/sell.fulfillment " +
            "https://api.ebay.com/oauth/api_scope/sell.finances " +
            "https://api.ebay.com/oauth/api_scope/sell.analytics.readonly " +
            "https://api.ebay.com/oauth/api_scope/commerce.identity.readonly " +
            "https://api.ebay.com/oauth/api_scope/commerce.message";

        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        private readonly string _connectionString;
        private readonly int _userId;
        private readonly WebView2 _webView = new WebView2();
        // Set once the redirect's code is taken, so a repeated redirect is not exchanged twice.
        private bool _codeReceived;

        public EbayAccountContext NewAccountContext { get; private set; }

        public EbayOAuthWindow(string connectionString, int userId)
        {
            _connectionString = connectionString;
            _userId           = userId;

            Title  = "Connect eBay Account";
            Width  = 900;
            Height = 760;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = _webView;
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Sign-in pages get their own WebView2 profile under LocalApplicationData\Calrator.
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Calrator", "WebView2Auth");
            Directory.CreateDirectory(userDataFolder);

            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await _webView.EnsureCoreWebView2Async(env);
            _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;

            _webView.CoreWebView2.Navigate(AUTHORIZE_URL +
                "?client_id="     + Uri.EscapeDataString(EbayConstants.AppID) +
                "&redirect_uri="  + Uri.EscapeDataString(EbayConstants.RuName) +
                "&response_type=code" +
                "&scope="         + Uri.EscapeDataString(SCOPES));
        }

        /// <summary>
        /// eBay sends the browser to the RuName's accept URL with ?code=… once the user agrees.
        /// That navigation is stopped and the code is exchanged for the account's tokens.
        /// </summary>
        private async void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            string code = HttpUtility.ParseQueryString(new Uri(e.Uri).Query)["code"];
            if (string.IsNullOrEmpty(code)) return;

            e.Cancel = true;
            if (_codeReceived) return;
            _codeReceived = true;

            try
            {
                var token = await EbayTokenService.RequestTokenAsync(new Dictionary<string, string>
                {
                    ["grant_type"]   = "authorization_code",
                    ["code"]         = code,
                    ["redirect_uri"] = EbayConstants.RuName
                });
                string accessToken  = token.Value<string>("access_token");
                string refreshToken = token.Value<string>("refresh_token");
                DateTime expiry     = EbayTokenService.ExpiryOf(token);

                // The eBay user name is the account's eBay user id and its display name.
                string ebayUserId = await GetEbayUserIdAsync(accessToken);
                int accountId = await SaveAccountAsync(ebayUserId, accessToken, refreshToken, expiry);

                NewAccountContext = new EbayAccountContext(_userId, accountId);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // The code is single-use, so the window closes as cancelled.
                MessageBox.Show(this, $"Could not connect the eBay account:\n\n{ex.Message}",
                    "eBay Sign-in", MessageBoxButton.OK, MessageBoxImage.Error);
                DialogResult = false;
            }
        }

        private static async Task<string> GetEbayUserIdAsync(string accessToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, IDENTITY_URL);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"eBay identity HTTP {(int)response.StatusCode}: {body}");
            return JObject.Parse(body).Value<string>("username");
        }

        /// <summary>
        /// Updates the user's row for this eBay user id, or inserts one, and returns its AccountID.
        /// Signing the same eBay account in again (re-authorisation) keeps its AccountID.
        /// </summary>
        private async Task<int> SaveAccountAsync(string ebayUserId, string accessToken, string refreshToken, DateTime expiry)
        {
            using var conn = new SqlConnection(_connectionString);
            return await conn.ExecuteScalarAsync<int>(@"
                UPDATE dbo.EbayAccounts
                SET    DisplayName  = @ebayUserId,
                       AccessToken  = @accessToken,
                       RefreshToken = @refreshToken,
                       TokenExpiry  = @expiry,
                       Scope        = @scope,
                       IsActive     = 1
                WHERE  UserID = @userId AND EbayUserID = @ebayUserId;

                IF @@ROWCOUNT = 0
                    INSERT INTO dbo.EbayAccounts
                        (UserID, EbayUserID, DisplayName, AccessToken, RefreshToken, TokenExpiry, Scope, IsActive)
                    VALUES
                        (@userId, @ebayUserId, @ebayUserId, @accessToken, @refreshToken, @expiry, @scope, 1);

                SELECT TOP 1 AccountID FROM dbo.EbayAccounts
                WHERE  UserID = @userId AND EbayUserID = @ebayUserId
                ORDER  BY AccountID;",
                new { userId = _userId, ebayUserId, accessToken, refreshToken, expiry, scope = SCOPES });
        }
    }
}
