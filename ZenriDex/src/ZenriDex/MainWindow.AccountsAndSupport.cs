/*
 * Extends the main window with eBay account handling, database schema setup and general window
 * support. Changing the active account always follows the same order. First set _currentUserId and
 * _activeAccountContext, then rebuild the repositories. Then start and subscribe to that account's
 * sync scheduler. Finally reload the account dropdown, policies, categories and data. The
 * _suppressAccountSwitch, _suppressPageJump and _suppressSearchReload flags are raised around
 * programmatic control updates. The rest of the file maps grid column visibility from preferences
 * and adds Listing columns or tables only when they are absent. It also handles sync-completion
 * refreshes, combo-box helpers, and a native window hook for editor key handling and maximize
 * bounds.
 */
using Dapper;
using global::Calrator;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using QRCoder;
using Calrator.Data;
using Calrator.Helpers;
using Calrator.Licensing;
using Calrator.Models;
using Calrator.Services;
using ZenriDex;
using ZenriDex.Controls;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace ZenriDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows or hides each listing grid column from the matching preference flag. The column
        /// header's Tag is used as the key. The dictionary uses an ordinal comparer, so a Tag must
        /// match a key exactly, case included.
        /// </summary>
        private void ApplyColumnVisibility(AppPreferences prefs)
        {
            // Map of column Tag → visibility from preferences
            var visibilityMap = new System.Collections.Generic.Dictionary<string, bool>(System.StringComparer.Ordinal)
            {
                { "RowNumber",           prefs.ColVisible_RowNumber },
                { "Title",               prefs.ColVisible_Title },
                { "Price",               prefs.ColVisible_Price },
                { "Quantity",            prefs.ColVisible_Quantity },
                { "Status",              prefs.ColVisible_Status },
                { "QuantityToList",      prefs.ColVisible_QuantityToList },
                { "ConditionName",       prefs.ColVisible_ConditionName },
                { "ListingType",         prefs.ColVisible_ListingType },
                { "ListingDuration",     prefs.ColVisible_ListingDuration },
                { "Sku",                 prefs.ColVisible_Sku },
                { "ListingId",           prefs.ColVisible_ListingId },
                { "EbayItemId",          prefs.ColVisible_EbayItemId },
                { "CategoryName",        prefs.ColVisible_CategoryName },
                { "CategoryId",          prefs.ColVisible_CategoryId },
                { "StoreCategoryName",   prefs.ColVisible_StoreCategoryName },
                { "BestOfferEnabled",    prefs.ColVisible_BestOfferEnabled },
                { "AutoAcceptPercent",   prefs.ColVisible_AutoAcceptPercent },
                { "AutoRejectPercent",   prefs.ColVisible_AutoRejectPercent },
                { "ShippingPolicyName",  prefs.ColVisible_ShippingPolicyName },
                { "PaymentPolicyName",   prefs.ColVisible_PaymentPolicyName },
                { "ReturnPolicyName",    prefs.ColVisible_ReturnPolicyName },
                { "Country",             prefs.ColVisible_Country },
                { "PostalCode",          prefs.ColVisible_PostalCode },
                { "ItemLocation",        prefs.ColVisible_ItemLocation },
                { "ItemLocationCity",    prefs.ColVisible_ItemLocationCity },
                { "ItemLocationState",   prefs.ColVisible_ItemLocationState },
                { "Currency",            prefs.ColVisible_Currency },
                { "BuyItNowPrice",       prefs.ColVisible_BuyItNowPrice },
                { "ReservePrice",        prefs.ColVisible_ReservePrice },
                { "IsSynced",            prefs.ColVisible_IsSynced },
                { "PhotoCount",          prefs.ColVisible_PhotoCount },
                { "ScheduledAt",         prefs.ColVisible_ScheduledAt },
                { "CreatedAt",           prefs.ColVisible_CreatedAt },
                { "UpdatedAt",           prefs.ColVisible_UpdatedAt }
            };

            foreach (var col in listingGridView.Columns)
            {
                // Columns without a GridViewColumnHeader, or whose header has no Tag, are left
                // exactly as they are.
                var header = col.Header as GridViewColumnHeader;
                if (header == null) continue;
                var tag = header.Tag?.ToString();
                if (tag == null) continue;
                // Tags that are not in the map are skipped, so such columns keep their current
                // width whatever the preferences say.
                if (visibilityMap.TryGetValue(tag, out bool visible))
                {
                    // Hiding sets the width to 0. Showing keeps a positive width, so 120 stays
                    // 120. A width of 0 or less becomes NaN, which makes WPF auto-size a column
                    // hidden earlier. NaN <= 0 is false, so an auto-sized column stays auto-sized.
                    col.Width = visible ? (col.Width <= 0 ? double.NaN : col.Width) : 0;
                }
            }
        }

        /// <summary>
        /// Adds the IsArchived flag and ScheduledAt columns to Listing only when they are absent,
        /// so running it on every start changes nothing once both exist. SQL Server fills existing
        /// rows with the default 0 when a NOT NULL column with a default is added.
        /// </summary>
        private void EnsureListingStatusSchema()
        {
            const string sql = @"
                IF NOT EXISTS (
                    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE  TABLE_NAME  = 'Listing'
                    AND    COLUMN_NAME = 'IsArchived'
                )
                BEGIN
                    ALTER TABLE Listing
                    ADD IsArchived BIT NOT NULL DEFAULT 0;
                END

                IF NOT EXISTS (
                    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE  TABLE_NAME  = 'Listing'
                    AND    COLUMN_NAME = 'ScheduledAt'
                )
                BEGIN
                    ALTER TABLE Listing
                    ADD ScheduledAt DATETIME NULL;
                END";

            // Each call opens and disposes its own connection. Any SQL or connection error is
            // thrown to the caller.
            using (var con = new SqlConnection(AppSettings.ConnectionString))
            using (var cmd = new SqlCommand(sql, con))
            {
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The whole batch is skipped when dbo.Listing does not exist. COL_LENGTH returns NULL for
        /// an absent column, so each column is checked on its own and a partly migrated table only
        /// gets the columns it lacks.
        /// </summary>
        private void EnsureListingEditorExtraFieldsSchema()
        {
            const string sql = @"
                IF OBJECT_ID('dbo.Listing', 'U') IS NOT NULL
                BEGIN
                    IF COL_LENGTH('dbo.Listing', 'PackageLength') IS NULL
                        ALTER TABLE dbo.Listing ADD PackageLength DECIMAL(10,2) NULL;
                    IF COL_LENGTH('dbo.Listing', 'PackageWidth') IS NULL
                        ALTER TABLE dbo.Listing ADD PackageWidth DECIMAL(10,2) NULL;
                    IF COL_LENGTH('dbo.Listing', 'PackageHeight') IS NULL
                        ALTER TABLE dbo.Listing ADD PackageHeight DECIMAL(10,2) NULL;
                    IF COL_LENGTH('dbo.Listing', 'SellerNotes') IS NULL
                        ALTER TABLE dbo.Listing ADD SellerNotes NVARCHAR(MAX) NULL;
                    IF COL_LENGTH('dbo.Listing', 'VatPercent') IS NULL
                        ALTER TABLE dbo.Listing ADD VatPercent DECIMAL(5,2) NULL;
                END";

            using (var con = new SqlConnection(AppSettings.ConnectionString))
            using (var cmd = new SqlCommand(sql, con))
            {
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Must run after _currentUserId or _activeAccountContext changes, because the repositories
        /// take the user and account ids when they are built. The listing repository uses
        /// _currentUserId, while the policy repository prefers the context's UserId. Both fall back
        /// to account id 1 when there is no context. The folder and picture repositories take only
        /// the connection string.
        /// </summary>
        private void RebuildRepositories()
        {
            string conn = AppSettings.ConnectionString;
            _listingRepo = new ListingRepository(conn, _currentUserId, _activeAccountContext?.AccountId ?? 1);
            _policyRepo  = new PolicyRepository(conn, _activeAccountContext?.UserId ?? _currentUserId, _activeAccountContext?.AccountId ?? 1);
            _folderRepo  = new FolderRepository(conn);
            _pictureRepo = new PictureRepository(conn);
        }

        /// <summary>
        /// Fetches the user's accounts and refills cmbAccount, with _suppressAccountSwitch held
        /// true while items are cleared, re-added and selected. The selection is chosen in four
        /// passes. The first pass looks for the current context's account. The second looks for the
        /// saved LastAccountId. The third looks for the first account whose UserId equals the saved
        /// LastUserId. The last takes the first item. For example, with no context and
        /// LastAccountId 5 in the list, account 5 is chosen.
        /// </summary>
        private async Task LoadAccountDropdownAsync()
        {
            var conn = AppSettings.ConnectionString;
            _userAccounts = await EbayTokenService.GetAllAccountsAsync(conn, _currentUserId);
            _suppressAccountSwitch = true;
            cmbAccount.Items.Clear();
            foreach (var account in _userAccounts)
                cmbAccount.Items.Add(account);

            // Restore previous selection.
            // CRITICAL: We must NOT clear _activeAccountContext, _currentUserId, or repos here.
            // Doing so would break all health checks, form saves, and publish operations.
            var prevAccountId = _activeAccountContext?.AccountId ?? 0;
            // These saved values come from settings and are only read here; this method never
            // writes them.
            var lastAccountId = AppSettings.LastAccountId;
            var lastUserId    = AppSettings.LastUserId;
            EbayUserAccount selected = null;

            // First try: restore exact account by AccountId
            foreach (EbayUserAccount item in cmbAccount.Items)
            {
                // The > 0 check keeps a missing context, where the id becomes 0, from matching
                // anything.
                if (prevAccountId > 0 && item.AccountId == prevAccountId)
                { selected = item; break; }
            }
            // Second try: restore by LastAccountId
            if (selected == null)
            {
                foreach (EbayUserAccount item in cmbAccount.Items)
                {
                    if (lastAccountId > 0 && item.AccountId == lastAccountId)
                    { selected = item; break; }
                }
            }
            // Third try: restore by UserId match
            if (selected == null)
            {
                foreach (EbayUserAccount item in cmbAccount.Items)
                {
                    // Unlike the first two passes, this one has no > 0 guard, and the first
                    // account with a matching UserId wins.
                    if (item.UserId == lastUserId)
                    { selected = item; break; }
                }
            }
            // Fourth try: fall back to first account in list
            if (selected == null && cmbAccount.Items.Count > 0)
                selected = cmbAccount.Items[0] as EbayUserAccount;

            // When the list is empty, nothing is selected, and the existing context and
            // repositories are left unchanged.
            if (selected != null)
            {
                cmbAccount.SelectedItem = selected;
                // The active user and context are replaced and the repositories rebuilt even when
                // the same account is chosen again.
                _currentUserId      = selected.UserId;
                _activeAccountContext = new EbayAccountContext(selected.UserId, selected.AccountId);
                RebuildRepositories();
            }

            // The combo shows each account's Label property.
            cmbAccount.DisplayMemberPath = "Label";
            _suppressAccountSwitch = false;
        }

        /// <summary>
        /// Called from QuickListWindow to pre-select a specific eBay account.
        /// Does NOT reload the full dropdown — uses what's already in cmbAccount.
        /// </summary>
        public void SelectAccountForQuickList(int accountId)
        {
            // Uses the cached account list instead of querying again. A null list or an unknown id
            // returns without changing anything.
            var target = _userAccounts?.FirstOrDefault(a => a.AccountId == accountId);
            if (target == null) return;

            // The flag is cleared before the assignment so this selection change is not handled as
            // a suppressed programmatic update.
            _suppressAccountSwitch = false;
            cmbAccount.SelectedItem = target;
        }

        /// <summary>
        /// Opens the eBay sign-in dialog and, on success, makes the new account active and reloads
        /// everything that depends on the account. The _addingAccount flag blocks a second
        /// concurrent call. The plan check allows another account only while the count is below the
        /// licence maximum; with a maximum of 2 and 2 accounts, the call stops here.
        /// </summary>
        public async Task AddNewAccountAsync()
        {
            // Guard: prevent multiple OAuth windows from opening simultaneously
            if (_addingAccount) return;
            if (!PlanAllows(_userAccounts.Count < CurrentLicense.Entitlements.MaxEbayAccounts,
                    $"More than {CurrentLicense.Entitlements.MaxEbayAccounts} eBay account(s)")) return;
            // The flag is set only after both early returns, and the finally block clears it even
            // if a load step throws.
            _addingAccount = true;
            try
            {
                var conn = AppSettings.ConnectionString;
                // The dialog is modal and owned by this window, so execution waits here until it
                // closes.
                var authWindow = new EbayOAuthWindow(conn, _currentUserId) { Owner = this };
                var result = authWindow.ShowDialog();
                // ShowDialog returns bool?, so only an explicit true together with a new context
                // counts as success; cancel or close falls to the else branch.
                if (result == true && authWindow.NewAccountContext != null)
                {
                    // The context changes first, cached photos are cleared, and the repositories
                    // are rebuilt, so every later load queries the new account.
                    _currentUserId      = authWindow.NewAccountContext.UserId;
                    _activeAccountContext = authWindow.NewAccountContext;
                    _photoCache.Clear(); // drop cached pictures from the previous account
                    RebuildRepositories();

                    // The new account's scheduler is started before subscribing, so the
                    // subscription can attach to the scheduler that is now current.
                    SyncSchedulerRegistry.StartForAccount(conn, authWindow.NewAccountContext);
                    SubscribeToCurrentAccountScheduler();

                    // The new context is already set, so the first selection pass in
                    // LoadAccountDropdownAsync picks the new account.
                    await LoadAccountDropdownAsync();

                    // Load policies and categories in parallel.
                    await Task.WhenAll(
                        LoadPoliciesAsync(),
                        LoadCategoriesFromDbAsync()
                    );
                    // The item location list is force-refreshed after policies and categories are
                    // loaded; the other tabs rebuild the next time they open.
                    LoadItemLocationDropdown(forceRefresh: true);
                    ReinitializeTabsOnNextOpen();
                    await InitializeDataAsync();

                    lblStatus.Text = "✓ New eBay account connected";
                }
                else
                {
                    // On cancel, only the dropdown is reloaded; the active account and
                    // repositories stay as they were.
                    await LoadAccountDropdownAsync();
                }
            }
            finally
            {
                _addingAccount = false;
            }
        }

        /// <summary>
        /// Revokes the account's tokens and, if it was the active account, switches to the first
        /// remaining account. With no accounts left, the editor is cleared and the context set to
        /// null. If DisconnectAsync throws, no local state has been changed yet.
        /// </summary>
        public async Task DisconnectAccountAsync(EbayUserAccount account)
        {
            var conn = AppSettings.ConnectionString;
            var ctx = new EbayAccountContext(account.UserId, account.AccountId);
            var tokenSvc = new EbayTokenService(conn, ctx);
            await tokenSvc.DisconnectAsync();

            // Removing it from the cached list keeps FirstOrDefault below from choosing the
            // account just disconnected.
            _userAccounts.Remove(account);

            // Disconnecting an inactive account leaves the active context and the saved settings
            // unchanged.
            if (_activeAccountContext?.AccountId == account.AccountId)
            {
                var next = _userAccounts.FirstOrDefault();
                if (next != null)
                {
                    _currentUserId        = next.UserId;
                    _activeAccountContext = new EbayAccountContext(next.UserId, next.AccountId);
                    // The new choice is saved so a later start, or the second pass of the dropdown
                    // reload, restores this account.
                    AppSettings.LastUserId    = next.UserId;
                    AppSettings.LastAccountId = next.AccountId;
                    AppSettings.Save();

                    _photoCache.Clear(); // drop cached pictures from the previous account
                    RebuildRepositories();
                    SyncSchedulerRegistry.StartForAccount(conn, _activeAccountContext);
                    SubscribeToCurrentAccountScheduler();

                    // Load policies and categories in parallel, as in AddNewAccountAsync.
                    await Task.WhenAll(
                        LoadPoliciesAsync(),
                        LoadCategoriesFromDbAsync()
                    );
                    LoadItemLocationDropdown(forceRefresh: true);
                    await InitializeDataAsync();
                }
                else
                {
                    // _currentUserId and the repositories keep their old values here; only the
                    // context is cleared.
                    _activeAccountContext = null;
                    ClearEditorFields();
                }
            }

            // Reloading replaces _userAccounts with a fresh query. With a null context, the
            // selection falls back to the saved ids or the first account.
            await LoadAccountDropdownAsync();
            // The open tabs get the reloaded account list.
            ReinitializeTabsOnNextOpen();
            // The inventory tab is reopened on every path, including when no account remains.
            OpenInventoryTabOnStartup();
            lblStatus.Text = $"✓ {account.Label} disconnected";
        }

        /// <summary>
        /// Forces a token refresh for the specified account.
        /// If the refresh token has expired, offers to re-authorise the account.
        /// </summary>
        public async Task RefreshEbayTokenAsync(EbayUserAccount account)
        {
            var conn = AppSettings.ConnectionString;
            var ctx = new EbayAccountContext(account.UserId, account.AccountId);
            var tokenSvc = new EbayTokenService(conn, ctx);
            try
            {
                await tokenSvc.ForceRefreshAsync();
                lblStatus.Text = $"✓ Token refreshed for {account.Label}";
            }
            catch (EbayRefreshTokenExpiredException)
            {
                // Refresh token expired / revoked by eBay.
                // Show a dedicated MessageBox and offer to launch re-authorisation.
                var result = MessageBox.Show(
                    $"The refresh token for \"{account.Label}\" has expired or been revoked by eBay.\n\n" +
                    $"You need to re-authorise this account. This will NOT delete any listings or data - " +
                    $"only the token will be updated.\n\n" +
                    $"Open the eBay login window now?",
                    "Re-authorisation Required",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.Yes);

                // Yes is the default button; No, or closing the box, raises the cancellation
                // exception.
                if (result != MessageBoxResult.Yes)
                    throw new InvalidOperationException($"Token refresh cancelled for {account.Label}. The account may stop working until it is re-authorised.");

                // The dialog is opened with the expired account's UserId, and its result is
                // checked the same way as in AddNewAccountAsync.
                var authWindow = new EbayOAuthWindow(conn, account.UserId) { Owner = this };
                var dlgResult = authWindow.ShowDialog();
                if (dlgResult != true || authWindow.NewAccountContext == null)
                    throw new InvalidOperationException($"Re-authorisation was not completed for {account.Label}.");

                // If the reconnected account is also the active one, switch to it.
                if (_activeAccountContext?.AccountId == account.AccountId)
                {
                    _activeAccountContext = authWindow.NewAccountContext;
                    _currentUserId = authWindow.NewAccountContext.UserId;
                    AppSettings.LastUserId = _currentUserId;
                    AppSettings.LastAccountId = _activeAccountContext.AccountId;
                    AppSettings.Save();
                    RebuildRepositories();
                    SyncSchedulerRegistry.StartForAccount(conn, _activeAccountContext);
                    SubscribeToCurrentAccountScheduler();
                }

                await LoadAccountDropdownAsync();
                lblStatus.Text = $"✓ {account.Label} re-authorised successfully";
            }
        }

        /// <summary>
        /// Any exception from LoadPoliciesAsync is discarded, so callers never see a failure.
        /// </summary>
        public async Task ReloadPoliciesAsync()
        {
            try { await LoadPoliciesAsync(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Creates the Folders table only when no user table (xtype 'U') of that name exists; an
        /// existing table is never altered. ParentFolderID refers back to Folders so folders can
        /// nest, with NULL marking a top-level folder.
        /// </summary>
        private void EnsureFolderSchema()
        {
            const string sql = @"
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Folders' AND xtype='U')
                BEGIN
                    CREATE TABLE Folders (
                        FolderID       INT IDENTITY(1,1) PRIMARY KEY,
                        FolderName     NVARCHAR(200) NOT NULL,
                        SQLWhereClause NVARCHAR(MAX) NOT NULL,
                        SortOrder      NVARCHAR(200) NOT NULL,
                        DisplayColumns NVARCHAR(MAX) NOT NULL,
                        ParentFolderID INT NULL REFERENCES Folders(FolderID)
                    );
                END";
            using (var con = new SqlConnection(AppSettings.ConnectionString))
            using (var cmd = new SqlCommand(sql, con))
            {
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates the Pictures table when absent. Its foreign key references dbo.Listing, so the
        /// CREATE fails unless that table already exists. DateAdded defaults to the server's
        /// GETDATE() value.
        /// </summary>
        private void EnsurePictureSchema()
        {
            const string sql = @"
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Pictures' AND xtype='U')
                BEGIN
                    CREATE TABLE Pictures (
                        PictureID INT IDENTITY(1,1) PRIMARY KEY,
                        ListingID BIGINT NOT NULL,
                        LocalPath NVARCHAR(500) NULL,
                        EbayUrl   NVARCHAR(500) NULL,
                        SortOrder INT NOT NULL DEFAULT 0,
                        DateAdded DATETIME NOT NULL DEFAULT GETDATE(),
                        FOREIGN KEY (ListingID) REFERENCES dbo.Listing(ListingID)
                    );
                END";

            using (var con = new SqlConnection(AppSettings.ConnectionString))
            using (var cmd = new SqlCommand(sql, con))
            {
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private void EnsureGalleryPictureErrorSchema()
        {
            // Adds the HasGalleryPictureError flag column to Listing if it is missing.
            const string sql = @"
                IF NOT EXISTS (
                    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE  TABLE_NAME = 'Listing'
                      AND  COLUMN_NAME = 'HasGalleryPictureError'
                )
                BEGIN
                    ALTER TABLE dbo.Listing
                        ADD HasGalleryPictureError BIT NOT NULL DEFAULT 0;
                END";

            // As with the other schema steps, each call uses its own connection, and errors go to
            // the caller.
            using (var con = new SqlConnection(AppSettings.ConnectionString))
            using (var cmd = new SqlCommand(sql, con))
            {
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        // ---------------------------------------------------------
        // PAGINATION HELPERS
        // ---------------------------------------------------------
        private int MaxPage() => Math.Max(1, (int)Math.Ceiling((double)_totalCount / _pageSize));

        /// <summary>
        /// Writes the page number with _suppressPageJump raised, so setting txtPage.Text is marked
        /// as programmatic. MaxPage gives at least 1. For example, _totalCount 0 shows "of 1", and
        /// 101 rows with a page size of 50 gives ceil(2.02), shown as "of 3".
        /// </summary>
        private void UpdatePageDisplay()
        {
            _suppressPageJump = true;
            txtPage.Text = _currentPage.ToString();
            lblPageInfo.Text = $"of {MaxPage()}";
            _suppressPageJump = false;
        }

        // ---------------------------------------------------------
        // POLICY HELPERS
        // ---------------------------------------------------------
        private void FillCombo(ComboBox combo, List<Calrator.Models.Policy> policies)
        {
            // Each item shows the policy name and keeps the policy Id in Tag. SelectComboByTag
            // only matches when that boxed Tag is a long.
            combo.Items.Clear();
            foreach (var p in policies)
                combo.Items.Add(new ComboBoxItem { Content = p.Name, Tag = p.Id });
        }

        /// <summary>
        /// Selects the first item whose text contains the given text, ignoring case. For example,
        /// "free" matches "Free Shipping". Null or empty text, or no match, leaves the selection as
        /// it was.
        /// </summary>
        private void SelectComboItem(ComboBox combo, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // foreach casts every item to ComboBoxItem, so the combo must hold only ComboBoxItems,
            // as FillCombo builds.
            foreach (ComboBoxItem item in combo.Items)
                if (item.Content?.ToString()?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                { combo.SelectedItem = item; return; }
        }

        /// <summary>
        /// A null id or no matching long Tag leaves the current selection unchanged.
        /// </summary>
        private void SelectComboByTag(ComboBox combo, long? id)
        {
            if (!id.HasValue) return;
            foreach (ComboBoxItem item in combo.Items)
                if (item.Tag is long tag && tag == id.Value) { combo.SelectedItem = item; return; }
        }

        /// <summary>
        /// FixedPriceItem gets only the GTC duration; every other value, null included, gets the
        /// day counts 1, 3, 5, 7 and 10. Nothing here selects an item.
        /// </summary>
        private void UpdateDurationComboBox(string listingType)
        {
            cmbDuration.Items.Clear();
            if (listingType == "FixedPriceItem")
            {
                cmbDuration.Items.Add(new ComboBoxItem { Content = "GTC" });
            }
            else
            {
                foreach (var day in new[] { "1", "3", "5", "7", "10" })
                    cmbDuration.Items.Add(new ComboBoxItem { Content = day });
            }
        }

        private void CategoryDisplay_TextChanged(object sender, TextChangedEventArgs e){}

        /// <summary>
        /// The scheduler event may be raised off the UI thread, so all work is queued on the
        /// dispatcher without waiting. The status text is always updated. The sales panel is
        /// re-initialised when orders were synced. The listing grid reloads only when items changed
        /// and the current folder is affected.
        /// </summary>
        private void SyncScheduler_OnSyncCompleted(object sender, SyncResult result)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // Update status bar with sync result
                if (FindName("lblStatus") is TextBlock lblStatus)
                    lblStatus.Text = result.Summary;

                // Refresh sales panel if orders were synced
                if (result.OrdersSynced > 0)
                    salesPanel.Initialize();

                // Refresh listing grid if items were updated or added
                var itemsChanged = result.ItemsUpdated > 0 || result.NewItemsInserted > 0;
                // For example, ItemsUpdated 3 and NewItemsInserted 0 reloads the grid in the
                // "Active" folder but not in a custom folder.
                if (itemsChanged && CurrentFolderAffectedBySync(result))
                    _ = LoadListingAsync();
            });
        }

        /// <summary>
        /// Decides whether the currently-viewed folder is worth re-querying after a sync,
        /// based on what the sync actually changed.
        /// </summary>
        private bool CurrentFolderAffectedBySync(SyncResult result)
        {
            // A null folder means the default all-listings view, which is always refreshed.
            if (_currentFolder == null) return true; // default "All Listings" pane

            // Names are compared in lower case, so "Active" and "ACTIVE" both match the status
            // checks below.
            var name = _currentFolder.FolderName?.ToLowerInvariant() ?? "";

            // "All Listings" and the status folders are always refreshed.
            if (name == "all listings" || name == "active" || name == "ended" ||
                name == "completed")
                return true;

            // New rows may show up in these folders.
            if (result.NewItemsInserted > 0 && (name == "work in progress" || name == "scheduled"))
                return true;

            // Otherwise only newly inserted rows warrant a refresh.
            return result.NewItemsInserted > 0;
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread, it re-enters itself through
        /// Dispatcher.Invoke, which blocks the caller until the label is set.
        /// </summary>
        public void SetStatus(string text)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetStatus(text));
                return;
            }

            lblStatus.Text = text;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The native window handle first exists at this point, so the message hook is
            // installed here.
            var hwnd = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(hwnd).AddHook(WndProc);
        }

        /// <summary>
        /// When a keydown for an arrow key or Tab arrives while focus is in the description
        /// editor's native window, the message is marked handled so WPF does no further processing
        /// of it. WM_GETMINMAXINFO is also rewritten to limit maximize size and drag size to the
        /// work area.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if ((msg == 0x0100 /*WM_KEYDOWN*/ || msg == 0x0104 /*WM_SYSKEYDOWN*/))
            {
                int key = wParam.ToInt32();
                bool navKey = key == 0x25 /*VK_LEFT*/
                           || key == 0x26 /*VK_UP*/
                           || key == 0x27 /*VK_RIGHT*/
                           || key == 0x28 /*VK_DOWN*/
                           || key == 0x09 /*VK_TAB*/;
                // Other keys, and navigation keys outside the editor, pass through unchanged.
                if (navKey && IsFocusInsideDescEditor())
                    handled = true;
            }

            // Constrain window size to the usable work area (excludes taskbar) so the
            // window can never overlap the taskbar when the user maximizes it.
            if (msg == 0x0024 /*WM_GETMINMAXINFO*/)
            {
                // The native structure is copied out, edited and copied back to lParam; the edits
                // would not reach Windows without the final StructureToPtr.
                var mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
                // SystemParameters.WorkArea describes the primary display's work area.
                var workArea = SystemParameters.WorkArea;
                // WorkArea is in device-independent units; MINMAXINFO expects device pixels.
                var toDevice = HwndSource.FromHwnd(hwnd)?.CompositionTarget?.TransformToDevice ?? System.Windows.Media.Matrix.Identity;
                // The maximized window is placed at the top-left corner, with both its maximized
                // size and its maximum drag size capped at the work area.
                mmi.ptMaxPosition.x = 0;
                mmi.ptMaxPosition.y = 0;
                mmi.ptMaxSize.x = (int)(workArea.Width * toDevice.M11);
                mmi.ptMaxSize.y = (int)(workArea.Height * toDevice.M22);
                mmi.ptMaxTrackSize.x = (int)(workArea.Width * toDevice.M11);
                mmi.ptMaxTrackSize.y = (int)(workArea.Height * toDevice.M22);
                Marshal.StructureToPtr(mmi, lParam, true);
                handled = true;
            }

            // The hook returns zero for every message; only the handled flag tells WPF whether a
            // message was consumed.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Opens advanced search when the licence allows it, passing policy names that may be null
        /// if policies are not loaded. A result is applied only when the dialog returns true with
        /// at least one condition.
        /// </summary>
        private void OnAdvancedSearchOpen(object sender, RoutedEventArgs e)
        {
            if (!PlanAllows(CurrentLicense.Entitlements.AdvancedSearch, "Advanced Search")) return;
            var shippingNames = _shippingPolicies?.Select(p => p.Name);
            var returnNames   = _returnPolicies?.Select(p => p.Name);
            var paymentNames  = _paymentPolicies?.Select(p => p.Name);

            var dlg = new Calrator.Views.AdvancedSearchWindow(shippingNames, returnNames, paymentNames) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultConditions?.Count > 0)
            {
                _activeAdvancedConditions = dlg.ResultConditions;
                // Clear the normal search box to avoid confusing dual-mode
                _suppressSearchReload = true;
                txtSearch.Text = "";
                _suppressSearchReload = false;
                _currentPage = 1;
                _ = LoadListingAsync();
            }
        }

        /// <summary>
        /// Opens the listing's eBay page in the default browser. The row comes from the clicked
        /// element's DataContext, then the grid selection, then the listing being edited.
        /// </summary>
        private void ViewOnEbay_Click(object sender, RoutedEventArgs e)
        {
            // Resolve which listing was right-clicked in the ListView.
            ListingRow row = (sender as FrameworkElement)?.DataContext as ListingRow
                          ?? listingGrid.SelectedItem as ListingRow
                          ?? _currentlyEditing;

            if (row != null)
            {
                string itemId = row.EbayItemId;
                if (!string.IsNullOrWhiteSpace(itemId))
                {
                    // A row without an eBay item id gets the not-active status message instead of
                    // a URL.
                    string url = $"https://www.ebay.com/itm/{itemId}";
                    try
                    {
                        // UseShellExecute true lets the shell open the URL with the default
                        // browser instead of trying to run it as an executable.
                        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        lblStatus.Text = $"Error opening browser: {ex.Message}";
                    }
                }
                else
                {
                    lblStatus.Text = "This listing is not ACTIVE.";
                }
            }
            else
            {
                lblStatus.Text = "Please select a listing first.";
            }
        }

        /// <summary>
        /// Finds whether the focused native window is the description editor or one of its
        /// children. It walks the parent chain from GetFocus up to the top. A missing focus, a null
        /// editor, a zero handle or any exception gives false.
        /// </summary>
        private bool IsFocusInsideDescEditor()
        {
            try
            {
                IntPtr focus = GetFocus();
                if (focus == IntPtr.Zero) return false;

                IntPtr editorHwnd = descEditor?.Handle ?? IntPtr.Zero;
                if (editorHwnd == IntPtr.Zero) return false;

                // Walk up the parent chain from focused window — if editorHwnd is an
                // ancestor the focus is inside the editor.
                for (IntPtr h = focus; h != IntPtr.Zero; h = GetParent(h))
                    if (h == editorHwnd) return true;

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Detaches from the settings singleton and the current scheduler. Both can outlive this
        /// window, and their handlers would otherwise still point at it after it closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribe from events to prevent memory leaks
            SettingsService.Instance.PreferencesChanged -= OnPreferencesChanged;
            if (_subscribedScheduler != null)
                _subscribedScheduler.OnSyncCompleted -= SyncScheduler_OnSyncCompleted;

            base.OnClosed(e);
        }

        // Jump straight from the folder pane's "+" header into Item Locations management.
        private void OpenItemLocationsInSettings_Click(object sender, RoutedEventArgs e)
        {
            // The settings view is opened first, then moved to the Item Locations page, and its
            // navigation entry is highlighted to match.
            OnMenuOpenSettings(sender, e);
            settingsPanel.ShowPage("ItemLocations");
            settingsPanel.SelectNavItem("ItemLocations");
        }
    }
}
