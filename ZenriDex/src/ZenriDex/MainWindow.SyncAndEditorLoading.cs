/*
 * Pulls the selected listings' state back from eBay into both the database and the grid rows. It
 * also checks for a connected eBay account and fills the policy and store-category dropdowns. The
 * editor panel can be collapsed or restored, and a chosen listing is loaded into it. Several
 * pieces of shared state coordinate these steps: `_editorLoading` keeps selection handlers from
 * marking the editor dirty while controls are filled in code, `_currentlyEditing` is the row the
 * editor edits, and `_pendingCategoryId` holds the category whose conditions and specifics are
 * loaded only after the editor is populated. `LoadListingIntoEditorAsync` loads policies and store
 * categories if their combos are empty before selecting saved values, and both selection helpers
 * append a placeholder entry when a saved value has no match.
 */
using System.Windows.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using QRCoder;
using Calrator.Helpers;
using Calrator.Models;
using Calrator.Services;
using ZenriDex;
using System.Windows.Documents;

namespace ZenriDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each eligible listing is handled one at a time. Its eBay item is fetched, the eBay
        /// status is mapped to a local status, the database and the grid row are updated, and
        /// success, failure and status changes are counted. After the loop, the grid reloads only
        /// if a status changed, the error badge refreshes, the open editor reloads if its listing
        /// was in the batch, and a toast or dialog summarises the run.
        /// </summary>
        private async void OnSyncFromEbayClick(object sender, RoutedEventArgs e)
        {
            // ── Validate selection ───────────────────────────────────────────
            var selected = listingGrid.SelectedItems.OfType<ListingRow>().ToList();

            if (!selected.Any())
            {
                MessageBox.Show("Please select one or more listings first.",
                    "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // ✅ Filter: only Active or Error listings can be synced.
            // Ended/Completed/Review listings are excluded upfront.
            var activeListings = selected.Where(l =>
                string.Equals(l.Status, "Active",    StringComparison.OrdinalIgnoreCase) ||
                string.Equals(l.Status, "Error",     StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(l.LastError)   // include listings that have a recorded error
            ).ToList();

            // Reaching here means every selected row was excluded by the status filter above, so
            // nothing is fetched and the button is never disabled.
            if (!activeListings.Any())
            {
                MessageBox.Show("None of the selected listings are Active or in Error in Calrator.\n\n" +
                    "Sync From eBay only works on Active or Error listings.",
                    "Nothing to Sync", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // This is computed before rows without an eBay Item ID are removed, so it counts only
            // status-excluded rows. Example: 5 selected with 3 eligible gives 2; if one of the 3
            // has no ID, it is reported in the dialog below, 2 are synced, and the status text
            // still says 2 skipped.
            int skippedCount = selected.Count - activeListings.Count;

            // ✅ Skip listings without an EbayItemId — can't query eBay without it
            var missingItemId = activeListings.Where(l => string.IsNullOrEmpty(l.EbayItemId)).ToList();
            if (missingItemId.Any())
            {
                MessageBox.Show(
                    $"{missingItemId.Count} listing(s) have no eBay Item ID and will be skipped:\n\n" +
                    string.Join("\n", missingItemId.Take(5).Select(l => l.Title))
                    + (missingItemId.Count > 5 ? "\n…and more" : ""),
                    "Missing eBay Item ID", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                // Returning here happens before the button is disabled, so there is nothing to
                // restore.
                activeListings = activeListings.Where(l => !string.IsNullOrEmpty(l.EbayItemId)).ToList();
                if (!activeListings.Any()) return;
            }

            // The handler is async void, so disabling the button is what keeps a second click from
            // starting an overlapping run while the awaits below are pending.
            var btn = sender as Button;
            if (btn != null) btn.IsEnabled = false;

            // `synced` and `failed` both advance once per processed listing, so their sum plus one
            // is the 1-based position shown in the progress text.
            int synced = 0, failed = 0, statusChanged = 0;
            var errors = new List<string>();

            // A single service instance is built with the current account context and reused for
            // every item in the batch.
            var ebayService = new EbayTradingService(
                AppSettings.ConnectionString, _currentAccountContext);

            // ── Process each eligible listing ────────────────────────────────
            lblStatus.Text = skippedCount > 0
                ? $"Syncing {activeListings.Count} listing(s) from eBay ({skippedCount} skipped — not Active/Error)…"
                : $"Syncing {activeListings.Count} listing(s) from eBay…";

            foreach (var listing in activeListings)
            {
                try
                {
                    // Example: after 2 synced and 1 failed out of 6, this shows 4/6.
                    lblStatus.Text = $"Syncing {listing.EbayItemId} ({synced + failed + 1}/{activeListings.Count})…";

                    // Requests run sequentially. Any exception from the fetch, the repository
                    // calls or the row updates lands in the catch below and counts the listing as
                    // failed without stopping the loop.
                    var ebayItem = await ebayService.GetItemByIdAsync(
                        listing.EbayItemId, nameof(OnSyncFromEbayClick));

                    // ✅ Item not found on eBay = no longer listed → mark Completed
                    if (ebayItem == null)
                    {
                        // The flag is raised around programmatic writes to the row and lowered in
                        // `finally`, so it cannot stay set if a setter throws. This path counts as
                        // both a status change and a success, even if the row was already
                        // Completed.
                        listing.IsLoadingFromDb = true;
                        try
                        {
                            listing.Status = "Completed";
                            listing.IsSynced = true;
                            listing.LastSyncedAt = DateTime.Now;
                        }
                        finally { listing.IsLoadingFromDb = false; }

                        await _listingRepo.SetStatusAsync(listing.ListingId, "Completed");
                        statusChanged++;
                        synced++;
                        continue;
                    }

                    // ✅ Determine mapped status
                    string newStatus = ebayItem.ListingStatus switch
                    {
                        "Completed" => "Completed",
                        "Ended"     => "Ended",
                        "Active"    => ebayItem.QuantityAvailable <= 0 ? "Completed" : "Active",
                        _           => ebayItem.QuantityAvailable <= 0 ? "Completed" : "Active"
                    };

                    // The mapping turns a listing with no remaining quantity into Completed. For
                    // example, eBay reporting Active with QuantityAvailable 0 maps to Completed,
                    // and any unrecognised eBay status is decided by quantity the same way. The
                    // comparison must run before `Status` is overwritten below, or it would always
                    // see equal values.
                    bool statusWillChange = !string.Equals(
                        listing.Status, newStatus, StringComparison.OrdinalIgnoreCase);

                    // The database is written before the row changes, so if this call throws, the
                    // grid row keeps its old values and the listing counts as failed.
                    await _listingRepo.SyncFromEbayAsync(listing.ListingId, ebayItem);

                    // As in the not-found path, the flag brackets the property writes so they are
                    // applied as a load rather than as user edits, and `finally` guarantees it is
                    // cleared.
                    listing.IsLoadingFromDb = true;
                    try
                    {
                        listing.Title        = ebayItem.Title;
                        listing.Description  = ebayItem.Description;
                        listing.Price        = ebayItem.Price;
                        listing.Quantity     = ebayItem.QuantityAvailable;
                        listing.Status       = newStatus;
                        listing.IsSynced     = true;
                        listing.LastSyncedAt = DateTime.Now;
                    }
                    finally { listing.IsLoadingFromDb = false; }

                    // Only an actual status change counts toward `statusChanged`, which decides
                    // whether the whole grid is reloaded after the loop.
                    if (statusWillChange) statusChanged++;
                    synced++;
                }
                catch (Exception ex)
                {
                    // Errors are keyed by eBay Item ID so the summary dialog can tell the user
                    // which listings failed.
                    errors.Add($"{listing.EbayItemId} — {ex.Message}");
                    failed++;
                }
            }

            // ── Reload grid if any statuses changed ──────────────────────────
            if (statusChanged > 0)
                await LoadListingAsync();

            // The error badge is refreshed after every run, whatever the counts, since any listing
            // in the batch may have gained or lost an error.
            await UpdateErrorBadgeAsync();

            // ── Reload editor if currently-edited listing was in the batch ───
            if (_currentlyEditing != null &&
                activeListings.Any(l => l.ListingId == _currentlyEditing.ListingId))
            {
                // The match is by ListingId rather than object identity. The editor then re-reads
                // the listing so it shows the values the sync just wrote.
                await LoadListingIntoEditorAsync(_currentlyEditing);
            }

            // Clearing the status text here removes the last per-item progress message before the
            // summary appears.
            lblStatus.Text = string.Empty;

            // ── Summary ──────────────────────────────────────────────────────
            if (failed == 0)
            {
                // Example: 4 synced with 2 status changes gives "Synced 4 listing(s) from eBay (2
                // status change(s))"; with no changes the suffix is empty.
                string detail = statusChanged > 0 ? $" ({statusChanged} status change(s))" : "";
                ShowToast("✅", $"Synced {synced} listing(s) from eBay{detail}",
                    "#166534", "#F0FDF4", "#DCFCE7");
            }
            else if (synced > 0)
            {
                // Partial success leaves the toast visible (autoDismiss off) and lists at most 10
                // errors in the dialog.
                ShowToast("⚠️", $"Synced {synced}, failed {failed}. See details.",
                    "#92400E", "#FFFBEB", "#FEF3C7", autoDismiss: false);
                MessageBox.Show(
                    "Sync completed with errors:\n\n"
                    + string.Join("\n", errors.Take(10))
                    + (errors.Count > 10 ? $"\n…and {errors.Count - 10} more" : ""),
                    "Sync Errors", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // This branch means `synced` is 0 and every listing threw. At most 10 error lines
                // are shown, with no count of the remainder.
                MessageBox.Show(
                    $"Sync failed for all {failed} listing(s):\n\n"
                    + string.Join("\n", errors.Take(10)),
                    "Sync Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The button is re-enabled only after the summary dialogs close, because
            // `MessageBox.Show` blocks until dismissed.
            if (btn != null) btn.IsEnabled = true;
        }

        /// <summary>
        /// The current user's accounts are fetched. If none is connected, the user is asked once,
        /// and answering Yes starts `AddNewAccountAsync`. Either answer returns without choosing an
        /// active account. When an account is connected, the first connected one becomes active,
        /// but only if no account context has been set yet.
        /// </summary>
        public async Task CheckEbayConnectionAsync()
        {
            var connStr = AppSettings.ConnectionString;
            var accounts = await EbayTokenService.GetAllAccountsAsync(connStr, _currentUserId);

            // An account that exists but is not connected does not count, so a user whose only
            // accounts are disconnected still gets the prompt.
            bool hasConnection = accounts.Any(a => a.IsConnected);

            if (!hasConnection)
            {
                var result = MessageBox.Show(
                    "No eBay account is connected yet.\n\n" +
                    "Connect now to enable submitting and managing listings on eBay?\n\n" +
                    "(You can also connect later via eBay → Connect eBay Account)",
                    "Connect eBay Account",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                    await AddNewAccountAsync();

                // The return also follows a successful connection, so auto-selection below does
                // not run in the same call.
                return;
            }

            // Auto-select the first connected account if none selected yet
            if (_activeAccountContext == null)
            {
                // The order comes from `GetAllAccountsAsync`, so "first" is whichever connected
                // account that call lists first.
                var first = accounts.FirstOrDefault(a => a.IsConnected);
                if (first != null)
                    _activeAccountContext = new EbayAccountContext(_currentUserId, first.AccountId);
            }
        }

        /// <summary>
        /// The three policy types are fetched in sequence, and the combos are filled only after all
        /// three fetches succeed. If a later fetch throws, earlier fields may already hold new
        /// lists while every combo keeps its previous items, and the user sees a warning.
        /// </summary>
        private async Task LoadPoliciesAsync()
        {
            try
            {
                _shippingPolicies = await _policyRepo.GetPoliciesAsync("shipping");
                _paymentPolicies = await _policyRepo.GetPoliciesAsync("payment");
                _returnPolicies = await _policyRepo.GetPoliciesAsync("return");
                FillCombo(cmbShipping, _shippingPolicies);
                FillCombo(cmbPayment, _paymentPolicies);
                FillCombo(cmbReturns, _returnPolicies);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to load policies:\n\n{ex.Message}",
                    "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ── Store Category helpers ──────────────────────────────────────────────

        private async Task LoadCategoriesFromDbAsync()
        {
            try
            {
                // Store categories for the current account context are read from the database, and
                // the dropdown is rebuilt from them. Any exception is caught with no message, so
                // the cache and dropdown stay as they were and the calling editor load continues.
                var svc = new EbayCategoryService(Calrator.Helpers.AppSettings.ConnectionString, _currentAccountContext);
                _storeCategoriesCache = await svc.GetStoreCategoriesFromDbAsync();
                PopulateCategoryDropdowns();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The dropdown is rebuilt from `_storeCategoriesCache`, showing each leaf category under
        /// its full ancestor path. `ToDictionary` throws if two cached categories share a
        /// CategoryId or one has a null CategoryId.
        /// </summary>
        private void PopulateCategoryDropdowns()
        {
            // Build a lookup of all loaded categories for resolving parent paths
            var lookup = _storeCategoriesCache.ToDictionary(c => c.CategoryId);

            // Helper: resolve full ancestor path by walking up the ParentId chain
            string GetFullPath(EbayCategory cat)
            {
                // The walk stops at the first missing or unknown parent. Example: leaf "Rings"
                // with parent "Jewelry", whose own ParentId is empty, yields "Jewelry › Rings". If
                // "Jewelry" were absent from the cache, the result would be just "Rings".
                var parts = new List<string>();
                var current = cat;
                while (current != null)
                {
                    parts.Insert(0, current.CategoryName);
                    current = !string.IsNullOrEmpty(current.ParentId) && lookup.ContainsKey(current.ParentId)
                        ? lookup[current.ParentId]
                        : null;
                }
                return string.Join(" › ", parts);
            }

            // "(none)" always sits at index 0. `SelectStoreCategory` selects index 0 for an empty
            // ID, and the editor load treats a count of at most 1 as "categories not loaded yet".
            cmbStoreCategory.Items.Clear();
            cmbStoreCategory.Items.Add(new StoreCategoryItem
            {
                CategoryId = null,
                DisplayName = "(none)",
                FullPath = "(none)"
            });

            // Only leaves become entries, so parent categories appear only as parts of a path and
            // cannot be chosen.
            foreach (var cat in _storeCategoriesCache.Where(c => c.IsLeaf))
            {
                var fullPath = GetFullPath(cat);
                cmbStoreCategory.Items.Add(new StoreCategoryItem
                {
                    CategoryId = cat.CategoryId,
                    DisplayName = fullPath,
                    FullPath = fullPath,
                    IsLeaf = true,
                    FontWeight = FontWeights.Normal,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x4B, 0x55, 0x63))
                });
            }
        }

        // Opens the category picker, pre-selecting the current listing's category
        private void OnBrowseCategoryClick(object sender, RoutedEventArgs e)
        {
            // Get pre-populated category ID from the current listing being edited
            long? preSelectedId = null;
            // The stored eBay category ID is text. A value that does not parse as a long opens the
            // picker with nothing preselected.
            if (!string.IsNullOrEmpty(_currentlyEditing?.EbayCategoryId))
            {
                if (long.TryParse(_currentlyEditing.EbayCategoryId, out long parsedId))
                {
                    preSelectedId = parsedId;
                }
            }

            // `ShowDialog` blocks until the picker closes, and only a true result applies the
            // choice.
            var picker = new EbayCategoryPickerWindow(
                Calrator.Helpers.AppSettings.ConnectionString, _currentUserId, preSelectedId)
            {
                Owner = this
            };

            if (picker.ShowDialog() == true)
            {
                // Both the internal and the eBay category fields receive the same picked ID and
                // name, so later code reading either one sees the new category.
                if (picker.SelectedCategoryId.HasValue && _currentlyEditing != null)
                {
                    _currentlyEditing.CategoryId = picker.SelectedCategoryId.Value;
                    _currentlyEditing.CategoryName = picker.SelectedCategoryName;
                    _currentlyEditing.EbayCategoryId = picker.SelectedCategoryId.Value.ToString();
                    _currentlyEditing.EbayCategoryName = picker.SelectedCategoryName;
                    CategoryDisplay.Text = picker.SelectedCategoryPath;

                    _lastLoadedCategoryId = null;
                    if (long.TryParse(_currentlyEditing.EbayCategoryId, out long categoryId))
                    {
                        // The category-dependent load is started without awaiting, so the listing
                        // is marked dirty right away while conditions and specifics load in the
                        // background.
                        _ = OnCategoryChangedAsync(categoryId);
                    }

                    _hasEditorChanges = true;
                    _currentlyEditing.IsDirty = true;
                    lblSubtitle.Text = "● Unsaved changes";

                    // `ContainerFromItem` returns null when the row has no generated container,
                    // for example when it is scrolled out of a virtualised list. In that case the
                    // whole list is refreshed instead of one row.
                    if (listingGrid.ItemContainerGenerator.ContainerFromItem(_currentlyEditing) is ListViewItem row)
                        row.InvalidateVisual();
                    else
                        listingGrid.Items.Refresh();
                }
            }
        }

        /// <summary>
        /// The `_editorLoading` guard matters because `LoadListingIntoEditorAsync` sets this combo
        /// in code while that flag is true. Without the guard, merely opening a listing would mark
        /// it dirty and unsynced.
        /// </summary>
        private void OnStoreCategoryChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_editorLoading || _currentlyEditing == null) return;

            _hasEditorChanges = true;
            _currentlyEditing.IsDirty = true;
            lblSubtitle.Text = "● Unsaved changes";
            MarkUnsyncedAndRefreshRow(_currentlyEditing);
        }

        /// <summary>Selects the store category by ID; adds a pending entry when the ID is set but not found in the list.</summary>
        private void SelectStoreCategory(ComboBox combo, string categoryId, string categoryName)
        {
            if (combo == null) return;

            // Clearing the selection first means an unmatched ID can never leave the previous
            // listing's category selected.
            combo.SelectedIndex = -1;

            var id = categoryId?.Trim();
            if (!string.IsNullOrEmpty(id))
            {
                // Items may be `StoreCategoryItem` entries from `PopulateCategoryDropdowns` or
                // plain `ComboBoxItem` entries carrying the ID in `Tag`. Both are compared trimmed
                // and case-insensitively.
                foreach (var item in combo.Items)
                {
                    if (item is StoreCategoryItem sc)
                    {
                        if (string.Equals(sc.CategoryId?.Trim(), id, StringComparison.OrdinalIgnoreCase))
                        {
                            combo.SelectedItem = item;
                            return;
                        }
                    }
                    if (item is ComboBoxItem ci)
                    {
                        if (string.Equals(ci.Tag?.ToString()?.Trim(), id, StringComparison.OrdinalIgnoreCase))
                        {
                            combo.SelectedItem = item;
                            return;
                        }
                    }
                }
            }

            // Example: ID "123" with no match and an empty name adds "Saved store category (123)
            // (choose a final category)" in orange-red. A later call with the same ID matches this
            // entry in the loop above instead of adding a second one, until the dropdown is
            // rebuilt.
            if (!string.IsNullOrEmpty(id))
            {
                var label = !string.IsNullOrWhiteSpace(categoryName)
                    ? categoryName.Trim()
                    : "Saved store category (" + id + ")";
                var pending = new StoreCategoryItem
                {
                    CategoryId = id,
                    DisplayName = label + "  (choose a final category)",
                    FullPath = label,
                    IsLeaf = false,
                    Foreground = Brushes.OrangeRed
                };
                combo.Items.Add(pending);
                combo.SelectedItem = pending;
            }
            else
            {
                // This relies on `PopulateCategoryDropdowns` having placed "(none)" at index 0.
                combo.SelectedIndex = 0; // (none)
            }
        }

        private void OnToggleEditorClick(object sender, RoutedEventArgs e)
        {
            ToggleEditorPanel();
        }

        /// <summary>
        /// Collapsing saves the current width so that showing the panel again restores the user's
        /// layout. `MinWidth` is zeroed because a nonzero minimum would stop the column from
        /// shrinking to 0.
        /// </summary>
        private void ToggleEditorPanel()
        {
            if (_editorPanelOpen)
            {
                _editorColumnSavedWidth = editorColumn.Width;
                editorColumn.Width = new GridLength(0);
                editorColumn.MinWidth = 0;
                editorSplitter.Visibility = Visibility.Collapsed;
                btnToggleEditor.Content = "Show Editor";
                _editorPanelOpen = false;
            }
            else
            {
                editorColumn.Width = _editorColumnSavedWidth;
                editorColumn.MinWidth = 200;
                editorSplitter.Visibility = Visibility.Visible;
                btnToggleEditor.Content = "Hide Editor";
                _editorPanelOpen = true;

                // The editor load returns early while the panel is closed, so the editor may be
                // stale on reopening. The current selection is loaded again without awaiting.
                if (listingGrid.SelectedItem is ListingRow sel)
                    _ = LoadListingIntoEditorAsync(sel);
            }
        }

        /// <summary>
        /// The editor controls are cleared first. The listing's detail fields are then read from
        /// the database, keeping grid policy and store-category values wherever the database has
        /// none. Policies and categories are loaded if their combos are empty, and every field and
        /// combo is filled. Photos load in the background. Only after `_editorLoading` is cleared
        /// does the method load the category's conditions and specifics and write the resulting
        /// condition back to the database.
        /// </summary>
        private async Task LoadListingIntoEditorAsync(ListingRow listing)
        {
            if (!_editorPanelOpen) return;
            // While this flag is true, `OnStoreCategoryChanged` ignores the programmatic
            // selections made below.
            _editorLoading = true;
            // Resetting it here means a null listing or an exception during population leaves no
            // stale category for the step after `finally`.
            _pendingCategoryId = null;

            try
            {
                // ── Reset ALL editor controls immediately ─────────────────────────
                cmbDuration.SelectedItem = null;
                // The combos are reset before any await, so the previous listing's selections are
                // not visible while the database read is pending.
                cmbCondition.SelectedItem = null;
                cmbShipping.SelectedItem = null;
                cmbPayment.SelectedItem = null;
                cmbReturns.SelectedItem = null;
                cmbStoreCategory.SelectedItem = null;

                if (listing == null)
                {
                    editorPanel.IsEnabled = false;
                    lblSubtitle.Text = "Select a listing or click + Create Listing";
                    _hasEditorChanges = false;
                    _committedText = "";
                    ClearEditorFields();
                    // Returning inside `try` runs the `finally` block but skips the category step
                    // and the `IsLoadingFromDb` reset below.
                    return;
                }

                // The flag stays raised until the very end of the method, after conditions are
                // loaded and patched.
                listing.IsLoadingFromDb = true;

                // ✅ Save grid values BEFORE overwriting with DB data
                // (the grid row is fresh and more reliable than the potentially stale DB row)
                var gridShippingPolicyId = listing.ShippingPolicyId;
                var gridPaymentPolicyId = listing.PaymentPolicyId;
                var gridReturnPolicyId = listing.ReturnPolicyId;
                var gridShippingPolicyName = listing.ShippingPolicyName;
                var gridPaymentPolicyName = listing.PaymentPolicyName;
                var gridReturnPolicyName = listing.ReturnPolicyName;
                var gridStoreCategoryId = listing.StoreCategoryId;
                var gridStoreCategoryName = listing.StoreCategoryName;

                // ✅ Load descriptions, notes, and policies directly from DB
                var fullListing = await _listingRepo.GetByIdAsync(listing.ListingId);
                if (fullListing != null)
                {
                    // Unlike the policy and store-category fields below, these fields are copied
                    // from the database unconditionally, including null values.
                    listing.Description = fullListing.Description;
                    listing.ItemSpecificsJson = fullListing.ItemSpecificsJson;
                    listing.PackageLength = fullListing.PackageLength;
                    listing.PackageWidth = fullListing.PackageWidth;
                    listing.PackageHeight = fullListing.PackageHeight;
                    listing.SellerNotes = fullListing.SellerNotes;
                    listing.VatPercent = fullListing.VatPercent;

                    // ✅ Use DB policy ID only if it has a value; otherwise keep the grid value
                    listing.ShippingPolicyId = fullListing.ShippingPolicyId.HasValue ? fullListing.ShippingPolicyId : gridShippingPolicyId;
                    // Example: a database PaymentPolicyId of null with a grid value of 42 keeps
                    // 42, while a database value of 7 replaces it.
                    listing.PaymentPolicyId = fullListing.PaymentPolicyId.HasValue ? fullListing.PaymentPolicyId : gridPaymentPolicyId;
                    listing.ReturnPolicyId = fullListing.ReturnPolicyId.HasValue ? fullListing.ReturnPolicyId : gridReturnPolicyId;
                    listing.ShippingPolicyName = !string.IsNullOrWhiteSpace(fullListing.ShippingPolicyName) ? fullListing.ShippingPolicyName : gridShippingPolicyName;
                    listing.PaymentPolicyName = !string.IsNullOrWhiteSpace(fullListing.PaymentPolicyName) ? fullListing.PaymentPolicyName : gridPaymentPolicyName;
                    listing.ReturnPolicyName = !string.IsNullOrWhiteSpace(fullListing.ReturnPolicyName) ? fullListing.ReturnPolicyName : gridReturnPolicyName;
                    listing.StoreCategoryId = !string.IsNullOrWhiteSpace(fullListing.StoreCategoryId) ? fullListing.StoreCategoryId : gridStoreCategoryId;
                    listing.StoreCategoryName = !string.IsNullOrWhiteSpace(fullListing.StoreCategoryName) ? fullListing.StoreCategoryName : gridStoreCategoryName;
                }

                // ✅ Wait for policies to load if not already in memory
                if (cmbShipping.Items.Count == 0 || cmbPayment.Items.Count == 0 || cmbReturns.Items.Count == 0)
                    await LoadPoliciesAsync();

                // ✅ Wait for categories to load if not already in memory
                if (cmbStoreCategory.Items.Count <= 1)
                    await LoadCategoriesFromDbAsync();

                // The panel is enabled only once a real listing is being shown. The null branch
                // above disables it.
                editorPanel.IsEnabled = true;
                txtTitle.Text = listing.Title ?? "";
                // Missing numbers display as zero. Example: a null Price shows "0.00" and a null
                // WeightOz shows "0".
                txtPrice.Text = (listing.Price ?? 0).ToString("0.00");
                txtQty.Text = listing.Quantity.ToString();
                txtWtLbs.Text = (listing.WeightLbs ?? 0).ToString();
                txtWtOz.Text = (listing.WeightOz ?? 0).ToString();
                txtSku.Text = listing.Sku ?? "";
                // The "0.##" format drops trailing zeros. Example: 12.50 shows "12.5", 12 shows
                // "12", and null leaves the box empty.
                txtDimLength.Text = listing.PackageLength?.ToString("0.##") ?? "";
                txtDimWidth.Text = listing.PackageWidth?.ToString("0.##") ?? "";
                txtDimHeight.Text = listing.PackageHeight?.ToString("0.##") ?? "";
                txtSellerNotes.Text = listing.SellerNotes ?? "";
                txtVatPercent.Text = listing.VatPercent?.ToString("0.##") ?? "";

                // ✅ Use the fully loaded description from fullListing, not the stale grid row
                await SetDescEditorHtmlAsync(DecodeStoredDescription(listing.Description ?? ""));
                // `BestOfferEnabled` is assigned straight to the checkbox, with no transformation.
                chkBestOffer.IsChecked = listing.BestOfferEnabled;

                // ✅ Rebuild duration options for the listing type before selecting the saved duration
                UpdateDurationComboBox(listing.ListingType);

                // Any listing type other than exactly "Auction", including null, checks Fixed.
                rbFixed.IsChecked = listing.ListingType != "Auction";
                rbAuction.IsChecked = listing.ListingType == "Auction";

                // ✅ Duration combo is filled & correct BEFORE IsLoadingFromDb = false
                SelectComboItem(cmbDuration, listing.ListingDuration);
                // Each policy combo is matched first by ID and then by name, with a placeholder
                // added if neither matches; see `SelectPolicyCombo`.
                SelectPolicyCombo(cmbShipping, listing.ShippingPolicyId, listing.ShippingPolicyName);
                SelectPolicyCombo(cmbPayment, listing.PaymentPolicyId, listing.PaymentPolicyName);
                SelectPolicyCombo(cmbReturns, listing.ReturnPolicyId, listing.ReturnPolicyName);
                SelectStoreCategory(cmbStoreCategory, listing.StoreCategoryId, listing.StoreCategoryName);

                // ✅ Load and select item location
                await LoadItemLocationDropdown(forceRefresh: false);
                // The location dropdown is loaded, reusing cached data because of forceRefresh:
                // false, before the saved location is selected by ID, with the stored location
                // text also passed.
                SelectLocationById(cmbItemLocation, listing.ItemLocationId, listing.ItemLocation);

                // The eBay category name is preferred, then the internal category name, and
                // otherwise the display is cleared.
                CategoryDisplay.Text = !string.IsNullOrEmpty(listing.EbayCategoryName)
                    ? listing.EbayCategoryName
                    : (!string.IsNullOrEmpty(listing.CategoryName)
                        ? listing.CategoryName
                        : "");

                // This default applies only when no duration is saved. Example: FixedPriceItem
                // selects "GTC", and any other type selects "7". If the combo has no such item,
                // `FirstOrDefault` yields null and the selection is cleared.
                if (string.IsNullOrEmpty(listing.ListingDuration))
                {
                    if (listing.ListingType == "FixedPriceItem")
                        cmbDuration.SelectedItem = cmbDuration.Items.OfType<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(i => i.Content.ToString() == "GTC");
                    else
                        cmbDuration.SelectedItem = cmbDuration.Items.OfType<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(i => i.Content.ToString() == "7");
                }

                // The "g" format shows the last update as a short date and time in the current
                // culture.
                lblSubtitle.Text = $"ID: {listing.ListingId}  |  {listing.UpdatedAt:g}";
                // The change tracking is reset only after every control is filled, so the editor
                // starts out clean.
                _hasEditorChanges = false;
                _committedText = "";
                UpdateCharCount();

                // ✅ Load photos - but wrap in try-catch to prevent blocking
                _ = Task.Run(async () =>
                {
                    // Photo loading runs on the thread pool and is not awaited, so the editor is
                    // usable before pictures arrive.
                    try
                    {
                        // Check cache first
                        if (!_photoCache.TryGet(listing.ListingId, out var pictures))
                        {
                            // Not in cache, load from database
                            pictures = await _pictureRepo.GetByListingIdAsync(listing.ListingId);
                            // The cache is keyed by ListingId. A cache miss loads the pictures
                            // from the database once and stores them for the next time this
                            // listing is opened.
                            _photoCache.Set(listing.ListingId, pictures);
                        }

                        // Assign to grid row so slots show immediately
                        await Dispatcher.InvokeAsync(() =>
                        {
                            // The row and the photo slots are UI state, so they are updated
                            // through the Dispatcher rather than on the pool thread.
                            listing.Pictures = pictures;
                            BuildPhotoSlots(listing);
                        });
                    }
                    catch (Exception)
                    {
                        // Photos are optional
                    }
                });

                // The eBay category ID is preferred, with the internal CategoryId as a fallback.
                // Setting it last means only a fully populated editor triggers the category step.
                _pendingCategoryId = !string.IsNullOrEmpty(listing.EbayCategoryId)
                    ? listing.EbayCategoryId
                    : listing.CategoryId?.ToString();
            }
            finally
            {
                // Clearing the flag before the category step lets handlers fired by the condition
                // and specifics rebuild behave as they would for normal edits.
                _editorLoading = false;
            }
            // ✅ Load specifics/conditions AFTER editor is fully populated
            if (!string.IsNullOrEmpty(_pendingCategoryId)
                && long.TryParse(_pendingCategoryId, out long catId))
            {
                // The load is awaited so the condition combo is rebuilt before its selection is
                // read below.
                await OnCategoryChangedAsync(catId);

                // ✅ Now patch condition AFTER conditions are loaded
                if (_currentlyEditing != null)
                {
                    // The condition selected after the rebuild is written to the row and saved to
                    // the database at once. `Tag as int?` yields null when the tag is not an int,
                    // and the patch is skipped when no condition name is present.
                    if (cmbCondition.SelectedItem is ComboBoxItem selectedCondition)
                    {
                        _currentlyEditing.ConditionName = selectedCondition.Content?.ToString();
                        _currentlyEditing.ConditionId = selectedCondition.Tag as int?;
                        if (!string.IsNullOrEmpty(_currentlyEditing.ConditionName))
                            await _listingRepo.PatchConditionAsync(
                                _currentlyEditing.ListingId, _currentlyEditing.ConditionId, _currentlyEditing.ConditionName);
                    }
                }
            }
            else
            {
                // With no usable category, for example when the ID is empty or non-numeric, the
                // condition and specifics controls and their collections are emptied.
                RebuildConditionDropdown(null);
                RebuildSpecificsGrid(null, null);
                _currentConditions.Clear();
                _currentSpecifics.Clear();
            }

            // `listing` cannot be null on this path, because a null listing returned inside `try`
            // before reaching here.
            if (listing != null)
                listing.IsLoadingFromDb = false;
        }

        /// <summary>
        /// A policy is selected by ID through `TryGetPolicyId` on each item's Tag. If that fails it
        /// is matched by trimmed, case-insensitive name, and as a last resort a placeholder item is
        /// appended. Example: ID 42 and name "Free Ship" with no match adds and selects "Free Ship"
        /// tagged 42. With only an ID, or only a name, and no match, the combo is left unselected
        /// at -1.
        /// </summary>
        private static void SelectPolicyCombo(ComboBox combo, long? policyId, string policyName)
        {
            if (combo == null) return;
            combo.SelectedIndex = -1;

            if (policyId.HasValue)
            {
                foreach (var item in combo.Items.OfType<ComboBoxItem>())
                {
                    if (TryGetPolicyId(item.Tag, out long tagId) && tagId == policyId.Value)
                    {
                        combo.SelectedItem = item;
                        return;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(policyName))
            {
                var byName = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(item =>
                    string.Equals(item.Content?.ToString()?.Trim(), policyName.Trim(), StringComparison.OrdinalIgnoreCase));
                if (byName != null)
                {
                    combo.SelectedItem = byName;
                    return;
                }
            }

            if (policyId.HasValue && !string.IsNullOrWhiteSpace(policyName))
            {
                var pendingItem = new ComboBoxItem
                {
                    Tag = policyId.Value,
                    Content = policyName.Trim()
                };
                combo.Items.Add(pendingItem);
                combo.SelectedItem = pendingItem;
            }
        }
    }
}
