/*
 * Provides the listing editor in the main window. It copies editor controls into a ListingRow,
 * saves it through the listing and picture repositories, and can push a revision to eBay through
 * ListingSubmitService. Saving follows a fixed order: pull the picture tab and the editor into the
 * model, save the listing, then save the pictures. Revising also saves locally first and stops if
 * that save fails. Change handlers share `_editorLoading`, `_hasEditorChanges` and the listing's
 * IsDirty/IsSynced flags, so a user edit marks the row unsaved and flips an active listed row to
 * unsynced. The file also filters numeric input, runs the policy, category and specifics sync
 * buttons, handles messages from the WebView2 description editor, and picks the item-location
 * dropdown entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Calrator.Data;
using Calrator.Helpers;
using Calrator.Models;
using Calrator.Services;
using ZenriDex;

namespace ZenriDex
{
    public partial class MainWindow
    {
        // ── Policy IDs may be stored as long, int or string in the combo tag ─
        private static bool TryGetPolicyId(object tag, out long policyId)
        {
            // Checks the tag's runtime type in the order long, int, then string, and widens an int
            // tag to long. A boxed value of any other type falls through to the failure path.
            if (tag is long longId)
            {
                policyId = longId;
                return true;
            }
            if (tag is int intId)
            {
                policyId = intId;
                return true;
            }
            // A string tag such as "42" parses to 42. Non-numeric text, or a number beyond the
            // long range, fails TryParse and falls through.
            if (tag is string text && long.TryParse(text, out long parsed))
            {
                policyId = parsed;
                return true;
            }
            // On failure the out value is 0, but callers check only the bool, so a blank or
            // unrecognised tag leaves their stored policy fields untouched.
            policyId = 0L;
            return false;
        }

        // ── Push editor UI values into the in-memory model (no DB call) ───────
        private async Task PushEditorToModel(ListingRow listing)
        {
            // The title is copied verbatim. Price and quantity change only when their text parses,
            // so "" or "abc" in txtPrice keeps the previous Price instead of zeroing it.
            listing.Title = txtTitle.Text;
            if (decimal.TryParse(txtPrice.Text, out decimal price))
                listing.Price = price;
            if (int.TryParse(txtQty.Text, out int qty))
                listing.Quantity = qty;

            // Fetches the HTML from the WebView2 description editor and runs it through
            // DecodeStoredDescription before storing it. The method yields to the UI thread here,
            // so every control read below happens after the script call returns.
            listing.Description = DecodeStoredDescription(await GetDescEditorHtmlAsync());
            // Only an explicitly checked auction button gives "Auction". Unchecked or null states
            // all become "FixedPriceItem".
            listing.ListingType = rbAuction.IsChecked == true ? "Auction" : "FixedPriceItem";
            listing.BestOfferEnabled = chkBestOffer.IsChecked == true;

            // Condition name and id come from the same selected item. The `as int?` cast gives
            // null when the tag is not a boxed int. Unlike the policies, both fields are
            // overwritten even when nothing is selected, and then they become null.
            listing.ConditionName = (cmbCondition.SelectedItem as ComboBoxItem)?.Content?.ToString();
            listing.ConditionId = (cmbCondition.SelectedItem as ComboBoxItem)?.Tag as int?;

            // Duration stores the item's display text. These are the same contents ("GTC", "7")
            // that OnListingTypeChanged searches for.
            listing.ListingDuration = (cmbDuration.SelectedItem as ComboBoxItem)?.Content?.ToString();

            // Policies — skip (keep current values) if nothing's selected, so we
            // never clobber existing policy IDs with null when the dropdown is blank.
            if (cmbShipping.SelectedItem is ComboBoxItem shipItem && TryGetPolicyId(shipItem.Tag, out long shipId))
            {
                listing.ShippingPolicyId   = shipId;
                listing.ShippingPolicyName = shipItem.Content?.ToString();
            }
            if (cmbPayment.SelectedItem is ComboBoxItem payItem && TryGetPolicyId(payItem.Tag, out long payId))
            {
                listing.PaymentPolicyId   = payId;
                listing.PaymentPolicyName = payItem.Content?.ToString();
            }
            if (cmbReturns.SelectedItem is ComboBoxItem retItem && TryGetPolicyId(retItem.Tag, out long retId))
            {
                listing.ReturnPolicyId   = retId;
                listing.ReturnPolicyName = retItem.Content?.ToString();
            }

            // Only a leaf store category, or no category, is kept. Example: a parent with
            // CategoryId 12 and IsLeaf false stores null/null, while a leaf with id 15 stores 15
            // and its FullPath.
            var sci = cmbStoreCategory.SelectedItem as StoreCategoryItem;
            if (sci != null && sci.CategoryId != null && !sci.IsLeaf)
            {
                listing.StoreCategoryId   = null;
                listing.StoreCategoryName = null;
            }
            else
            {
                listing.StoreCategoryId   = sci?.CategoryId;
                // If the selected item has no CategoryId, or nothing is selected, the name is
                // nulled as well, so id and name stay paired.
                listing.StoreCategoryName = sci?.CategoryId == null ? null : sci.FullPath;
            }

            // ── Physical fields ────────────────────────────────────
            if (int.TryParse(txtWtLbs.Text, out int wtLbs))
                listing.WeightLbs = wtLbs;
            // Pounds and ounces are kept as separate integers and keep their old values on
            // unparseable text. The package dimensions below work differently: they become null on
            // blank or bad text.
            if (int.TryParse(txtWtOz.Text, out int wtOz))
                listing.WeightOz = wtOz;
            // SKU and seller notes are normalised the same way: whitespace-only text becomes null,
            // anything else is trimmed.
            listing.Sku = string.IsNullOrWhiteSpace(txtSku.Text) ? null : txtSku.Text.Trim();
            listing.PackageLength = decimal.TryParse(txtDimLength.Text, out decimal dimLength) ? (decimal?)dimLength : null;
            listing.PackageWidth  = decimal.TryParse(txtDimWidth.Text, out decimal dimWidth) ? (decimal?)dimWidth : null;
            listing.PackageHeight = decimal.TryParse(txtDimHeight.Text, out decimal dimHeight) ? (decimal?)dimHeight : null;
            listing.SellerNotes   = string.IsNullOrWhiteSpace(txtSellerNotes.Text) ? null : txtSellerNotes.Text.Trim();
            // VAT is accepted only within 0 to 100 inclusive. For example, "20" stores 20, while
            // "120" or "" stores null.
            listing.VatPercent = decimal.TryParse(txtVatPercent.Text, out decimal vat) && vat >= 0 && vat <= 100 ? vat : (decimal?)null;

            // ── Item location dropdown ─────────────────────────────
            if (cmbItemLocation.SelectedItem is ComboBoxItem locItem && locItem.Tag is int locId && locId > 0)
            {
                // Only a positive int tag counts as a real location. A placeholder tag or an empty
                // selection clears ItemLocationId but leaves ItemLocation and the address fields
                // as they were.
                listing.ItemLocationId = locId;
                listing.ItemLocation   = locItem.Content?.ToString();
                // Address fields are copied only when the id exists in `_locationLookup`. If it is
                // missing, the id and display name still update while city, state, postal code and
                // country keep their previous values.
                if (_locationLookup.TryGetValue(locId, out var loc))
                {
                    listing.ItemLocationCity  = loc.City;
                    listing.ItemLocationState = loc.State;
                    listing.PostalCode        = loc.Postal;
                    listing.Country           = loc.Country;
                }
            }
            else
            {
                listing.ItemLocationId = null;
            }

            // Note: DO NOT push CategoryDisplay.Text from the Store Category dropdown.
            // The Store Category is a completely separate concept from the eBay marketplace category.

            if (!string.IsNullOrEmpty(CategoryDisplay.Text))
            {
                // While the category display shows text, EbayCategoryId and EbayCategoryName are
                // backfilled from CategoryId and CategoryName only if they are still empty.
                // Existing values are never overwritten here.
                if (string.IsNullOrEmpty(listing.EbayCategoryId))
                {
                    if (listing.CategoryId.HasValue)
                        listing.EbayCategoryId = listing.CategoryId.Value.ToString();
                }
                if (string.IsNullOrEmpty(listing.EbayCategoryName) && !string.IsNullOrEmpty(listing.CategoryName))
                {
                    listing.EbayCategoryName = listing.CategoryName;
                }
            }

            // Item specifics — only overwrite if user filled in at least one field.
            // Otherwise keep whatever was in ItemSpecificsJson when the listing loaded
            // from the DB (preserves Brand/MPN/EAN/etc. when user doesn't touch them).
            var collected = CollectSpecificsFromGrid();
            // The grid is serialised when it yields at least one entry, or when nothing is stored
            // yet. A fresh listing with an empty grid therefore still gets the serialised empty
            // collection.
            if (collected.Count > 0 || string.IsNullOrEmpty(listing.ItemSpecificsJson))
                listing.ItemSpecificsJson = SerializeSpecifics(collected);
        }

        // ── Save to database ─────────────────────────────────────────
        private async Task DoSaveAsync()
        {
            // Does nothing when no listing is open in the editor.
            if (_currentlyEditing == null) return;
            var listing = _currentlyEditing;
            // Edits on the Pictures tab live in that tab's controls. They are written to the model
            // only while the tab is selected, and before the rest of the editor is pushed.
            if (editorTabs.SelectedItem == tabPictures) SavePicTabToModel();
            await PushEditorToModel(listing);
            // AutoSaveAsync catches and reports its own failures without rethrowing, so execution
            // continues to the picture step below either way.
            await AutoSaveAsync(listing);

            // Pictures are keyed by ListingId, which a new listing has only after its save.
            if (listing.Pictures == null || listing.ListingId <= 0) return;
            try
            {
                // Pictures are written first, and the photo cache is updated only after the write
                // succeeds. A failure shows on the status bar only, with no dialog.
                await _pictureRepo.SavePicturesAsync(listing.ListingId, listing.Pictures);
                _photoCache.Set(listing.ListingId, listing.Pictures);
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Saving pictures failed: " + ex.Message;
            }
        }

        // ── Quiet auto-save (no confirmation dialog) ──────────────────
        private async Task AutoSaveAsync(ListingRow listing)
        {
            // Saves a one-element batch. On success it clears both the row's IsDirty and the
            // window-wide `_hasEditorChanges`. On failure both stay as they were.
            try
            {
                await _listingRepo.SaveListingAsync(new[] { listing });
                listing.IsDirty = false;
                // The time uses the "h:mm tt" format, for example "3:05 PM".
                lblSubtitle.Text = $"✓ Saved  ID: {listing.ListingId}  {DateTime.Now:h:mm tt}";
                lblStatus.Text = $"Saved '{listing.Title}'";
                _hasEditorChanges = false;
            }
            catch (Exception ex)
            {
                // The failure path reports through the status bar and a modal error dialog, and
                // leaves IsDirty set.
                lblStatus.Text = "Save failed: " + ex.Message;
                MessageBox.Show("Failed to save: " + ex.Message, "Save Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Save + push update to eBay (Revise Item) ─────────────────
        private async Task DoReviseAsync()
        {
            // Does nothing when no listing is open in the editor.
            if (_currentlyEditing == null) return;

            var listing = _currentlyEditing;

            await PushEditorToModel(listing);

            // Save locally first so edits aren't lost even if the eBay push fails
            listing.IsDirty = true;
            // IsDirty was forced true just before this call. So if it is still true afterwards,
            // the save failed, whatever the flag's earlier value was.
            await AutoSaveAsync(listing);
            // AutoSaveAsync clears IsDirty only on success; a failed save has already been reported.
            if (listing.IsDirty)
                return;

            // A listing with no EbayItemId has never been submitted. Its local save is kept, and
            // the user is told to submit instead; no eBay call is made.
            if (string.IsNullOrEmpty(listing.EbayItemId))
            {
                MessageBox.Show(
                    "This listing hasn't been submitted to eBay yet, so there's nothing to revise.\n\n" +
                    "Your changes were saved locally — use \"Submit to eBay\" to list it for the first time.",
                    "Not Yet Listed", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Shares the revise path with the submit flow, which does the status and UI updates.
            await PushReviseToEbayAsync(listing);
        }

        // ── Revise push + UI state update (shared by Revise / Submit paths) ─
        private async Task PushReviseToEbayAsync(ListingRow listing)
        {
            // Every failure, whether a missing database row or a rejected submit, is raised as an
            // exception and ends in the single warning path below.
            try
            {
                lblStatus.Text = $"Revising eBay listing {listing.EbayItemId}...";

                // Reloads the complete row from the database instead of sending the editor model,
                // so the submit sees what was just saved. Only a non-blank editor Description
                // overrides the reloaded one.
                var fullListing = await _listingRepo.GetByIdAsync(listing.ListingId);
                if (fullListing == null)
                    throw new Exception($"Listing ID {listing.ListingId} not found in database.");

                if (!string.IsNullOrWhiteSpace(listing.Description))
                    fullListing.Description = listing.Description;

                // Both services are built fresh on each call from the connection string and the
                // current account context.
                var tradingSvc = new EbayTradingService(AppSettings.ConnectionString, _currentAccountContext);
                var submitSvc  = new ListingSubmitService(AppSettings.ConnectionString, _currentAccountContext.UserId, tradingSvc);
                // Submits a one-item batch. If anything fails, only the first failure's Error text
                // is surfaced.
                var result     = await submitSvc.SubmitAsync(new[] { fullListing });

                if (result.FailCount > 0)
                    throw new Exception(result.Failed[0].Error);

                // Copies the ids the submit may have set on the reloaded row back onto the
                // editor's row, and clears LastError before the UI success update.
                listing.EbayItemId = fullListing.EbayItemId;
                listing.OfferId    = fullListing.OfferId;
                listing.LastError  = null;
                await SetListingSuccessInUiAsync(listing);
                lblSubtitle.Text   = $"✓ Revised on eBay  {DateTime.Now:h:mm tt}";
                lblStatus.Text     = $"Revised '{listing.Title}' on eBay";
            }
            catch (Exception ex)
            {
                // Only the status text and a dialog happen here; this catch does not change
                // IsSynced itself.
                lblStatus.Text = "Saved locally, but eBay revise failed: " + ex.Message;
                MessageBox.Show(
                    "Your changes were saved locally, but could not be pushed to eBay:\n\n" +
                    ex.Message + "\n\nThe listing is still marked as unsynced (yellow) — use \"Revise on eBay\" to try again.",
                    "eBay Revise Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ── Called when editor fields change by user interaction ───
        private void OnEditorFieldChanged(object sender, EventArgs e)
        {
            // Two guards apply. `_editorLoading` covers programmatic filling of controls, and
            // IsLoadingFromDb covers the listing's own load, so populating fields never counts as
            // a user edit.
            if (_editorLoading || _currentlyEditing == null)
                return;
            if (_currentlyEditing.IsLoadingFromDb)
                return;

            // Sets three markers together: the window flag, the row's IsDirty and the subtitle
            // text.
            _hasEditorChanges = true;
            _currentlyEditing.IsDirty = true;
            lblSubtitle.Text = "● Unsaved changes";

            // Editing an eBay listing (i.e. one already synced once) flips it
            // into the "unsynced" state until the user revises it back up.
            MarkUnsyncedAndRefreshRow(_currentlyEditing);
        }

        // ── Unsynced flag: any edit to a live eBay listing not yet revised back ─
        private void MarkUnsyncedAndRefreshRow(ListingRow listing)
        {
            // A null listing is ignored.
            if (listing == null)
                return;

            // Ignore changes fired while the listing is still loading from the database.
            if (listing.IsLoadingFromDb)
                return;

            // Already in the flipped state — nothing more to mark.
            if (listing.IsActiveUnsynced)
                return;

            // The flip happens only for an Active status (case-insensitive) that has an eBay item
            // id and is currently synced. Drafts and unsubmitted listings stay as they are.
            if (string.Equals(listing.Status, "Active", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(listing.EbayItemId)
                && listing.IsSynced)
                listing.IsSynced = false;
        }

        public void ClearUnsyncedRowStyle(ListingRow listing)
        {
            // Restores IsSynced to true. A null listing is ignored.
            if (listing == null) return;
            listing.IsSynced = true;
        }

        private void ResetRowContainerStyle(ListingRow listing) { }

        // ── Listing type radio button changed (called from XAML only) ─
        private void OnListingTypeChanged(object sender, RoutedEventArgs e)
        {
            // Ignores toggles raised while the editor is loading or when no listing is open.
            if (_editorLoading || _currentlyEditing == null) return;
            if (!(sender is RadioButton rb)) return;

            // Any content other than exactly "Fixed Price" is treated as an auction, so the radio
            // button text must match this string.
            var newType = rb.Content.ToString() == "Fixed Price" ? "FixedPriceItem" : "Auction";
            _currentlyEditing.ListingType = newType;

            // Duration options are refreshed for the new type before a default is chosen: "GTC"
            // for fixed price, "7" for auction. If no item matches, FirstOrDefault returns null
            // and the selection clears.
            UpdateDurationComboBox(newType);

            if (newType == "FixedPriceItem")
            {
                cmbDuration.SelectedItem = cmbDuration.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => i.Content.ToString() == "GTC");
            }
            else
            {
                cmbDuration.SelectedItem = cmbDuration.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => i.Content.ToString() == "7");
            }

            // Marks the listing dirty directly, but does not call MarkUnsyncedAndRefreshRow as the
            // other change handlers do.
            _currentlyEditing.IsDirty = true;
            _hasEditorChanges = true;
            lblSubtitle.Text = "● Unsaved changes";
        }

        // ── Title character counter ─────────────────────────────────
        private void UpdateCharCount()
        {
            // Uses an 80-character budget. A title of 85 characters shows "Remaining: -5/80", and
            // the label turns red once fewer than 10 characters remain.
            int remaining = 80 - (txtTitle.Text?.Length ?? 0);
            lblCharCount.Text = $"Remaining: {remaining}/80";
            lblCharCount.Foreground = remaining < 10
                ? System.Windows.Media.Brushes.Red
                : System.Windows.Media.Brushes.Gray;
        }

        // ── Register numeric validation on all numeric txtbx ─────────────
        private void RegisterNumericHandlers()
        {
            // Price: Decimal only
            txtPrice.PreviewTextInput += NumericDecimal_PreviewTextInput;
            // Each box gets three filters: typed text, the space key (a WPF TextBox does not raise
            // PreviewTextInput for space) and pasting.
            txtPrice.PreviewKeyDown += Numeric_PreviewKeyDown;
            DataObject.AddPastingHandler(txtPrice, Numeric_Pasting);

            // Quantity: Integer only
            txtQty.PreviewTextInput += NumericInt_PreviewTextInput;
            // Quantity uses the integer rules.
            txtQty.PreviewKeyDown += Numeric_PreviewKeyDown;
            DataObject.AddPastingHandler(txtQty, Numeric_Pasting);

            // Weight lbs: Integer only
            txtWtLbs.PreviewTextInput += NumericInt_PreviewTextInput;
            // Pounds use the integer rules.
            txtWtLbs.PreviewKeyDown += Numeric_PreviewKeyDown;
            DataObject.AddPastingHandler(txtWtLbs, Numeric_Pasting);

            // Weight oz: Integer only
            txtWtOz.PreviewTextInput += NumericInt_PreviewTextInput;
            // Ounces use the integer rules.
            txtWtOz.PreviewKeyDown += Numeric_PreviewKeyDown;
            DataObject.AddPastingHandler(txtWtOz, Numeric_Pasting);

            // Package dims: Decimal only
            foreach (var dimTextBox in new[] { txtDimLength, txtDimWidth, txtDimHeight, txtVatPercent })
            {
                // VAT percent shares the decimal rules with the package dimensions. This set must
                // match the isDecimal test in Numeric_Pasting.
                dimTextBox.PreviewTextInput += NumericDecimal_PreviewTextInput;
                dimTextBox.PreviewKeyDown   += Numeric_PreviewKeyDown;
                DataObject.AddPastingHandler(dimTextBox, Numeric_Pasting);
            }
        }

        private void NumericDecimal_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var tb = (TextBox)sender;
            // Builds the text as it would look once the input replaces the current selection, then
            // accepts it only if it is digits with at most one dot. Example: typing "." into
            // "12.5" gives "12.5.", which is rejected; typing "." into "" gives ".", which is
            // accepted.
            var proposed = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength)
                                     .Insert(tb.SelectionStart, e.Text);
            e.Handled = !Regex.IsMatch(proposed, @"^\d*\.?\d*$");
        }

        private void NumericInt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Checks only the incoming characters, not the resulting value, so the length is not
            // limited. A number too large for int later fails int.TryParse in PushEditorToModel,
            // and the old value is kept.
            e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");
        }

        private void Numeric_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Blocks the space key, which bypasses the PreviewTextInput filters.
            if (e.Key == Key.Space) e.Handled = true;
        }

        private void Numeric_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                // The pasted string is trimmed before matching. Empty or whitespace-only text
                // passes the decimal pattern but fails the integer one.
                var text = (string)e.DataObject.GetData(typeof(string));
                var tb = (TextBox)sender;
                // A box counts as decimal only through this identity list; every other registered
                // box gets the integer pattern.
                var isDecimal = (tb == txtPrice || tb == txtDimLength || tb == txtDimWidth || tb == txtDimHeight || tb == txtVatPercent);
                var regex = isDecimal ? @"^\d*\.?\d*$" : @"^\d+$";

                if (!Regex.IsMatch(text?.Trim() ?? "", regex))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                // Clipboard content that is not text is always refused.
                e.CancelCommand();
            }
        }

        // ── Clear editor fields for new listing ───────────────────────
        private void ClearEditorFields()
        {
            // Resets price to "0.00" and quantity to "1", and blanks the other text fields listed
            // here.
            txtTitle.Text = "";
            txtPrice.Text = "0.00";
            txtQty.Text = "1";
            txtSku.Text = "";
            txtDimLength.Text = "";
            txtDimWidth.Text = "";
            txtDimHeight.Text = "";
            txtSellerNotes.Text = "";
            txtVatPercent.Text = "";

            // Clear the previous listing's description.
            _ = SetDescEditorHtmlAsync("");

            // Removes the previous listing's photo thumbnails and shows the empty-editor prompt.
            photoPanel.Children.Clear();
            lblSubtitle.Text = "Select a listing or click + Create Listing";

            // Clear Specifics panel and condition dropdown
            var host = FindName("specificsHost") as StackPanel;
            // Looks up the specifics host by name and skips it if it is not found.
            if (host != null) host.Children.Clear();
            cmbCondition.Items.Clear();
            // The specifics and conditions lists are cleared together with the remembered category
            // id.
            _currentSpecifics?.Clear();
            _currentConditions?.Clear();
            _lastLoadedCategoryId = null;
        }

        // ── Sync policies ───────────────────────────────────────────
        private async void OnSyncPoliciesClick(object sender, RoutedEventArgs e)
        {
            // In this async void handler, the button is disabled for the whole sync and re-enabled
            // in finally, even after an error.
            var btn = sender as Button;
            if (btn != null) btn.IsEnabled = false;
            lblStatus.Text = "Syncing eBay policies...";
            try
            {
                // The returned summary is shown both on the status bar and in a dialog.
                string summary = await SyncPoliciesAsync();
                lblStatus.Text = "✓ " + summary;
                MessageBox.Show(summary, "Policies Synced", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Policy sync failed: " + ex.Message;
                MessageBox.Show("Failed to sync policies:\n\n" + ex.Message, "Sync Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (btn != null) btn.IsEnabled = true;
            }
        }

        public async Task<string> SyncPoliciesAsync()
        {
            // Syncs through the policy service, then reloads the policy dropdowns so they show the
            // new data. Exceptions propagate to the caller.
            var policySvc = new EbayPolicyService(AppSettings.ConnectionString, _currentAccountContext);
            string summary = await policySvc.SyncAllPoliciesAsync();
            await LoadPoliciesAsync();
            return summary;
        }

        // ── Category sync ───────────────────────────────────────────
        public async void OnSyncCategoriesClick(object sender, RoutedEventArgs e)
        {
            // Modal dialog; cancelling returns before any service is created.
            var dlg = new CategorySyncWindow { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;

            var svc = new EbayCategoryService(AppSettings.ConnectionString, _currentAccountContext);
            lblStatus.Text = "Syncing categories...";
            try
            {
                string result;
                // Both ticked syncs everything and eBay alone syncs marketplace categories. Any
                // other combination falls through to the store-only sync.
                if (dlg.SyncEbay && dlg.SyncStore)
                    result = await svc.SyncAllCategoriesAsync();
                else if (dlg.SyncEbay)
                    result = await svc.SyncEbayCategoriesAsync();
                else
                    result = await svc.SyncStoreCategoriesAsync();

                lblStatus.Text = result;
                // The categories are reloaded from the database before the dropdowns are
                // repopulated from them.
                await LoadCategoriesFromDbAsync();
                PopulateCategoryDropdowns();
                MessageBox.Show(result, "Sync Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Sync failed.";
                MessageBox.Show("Sync failed:\n\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Item Specifics sync ─────────────────────────────────────
        public void OnSyncSpecificsClick(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null) btn.IsEnabled = false;
            try
            {
                // The dialog is modal and runs the sync itself. The status text below is set once
                // it closes, whatever its outcome.
                var dlg = new CategoryFeaturesSyncWindow(_currentUserId)
                {
                    Owner = Window.GetWindow(this)
                };
                dlg.ShowDialog();
                lblStatus.Text = "✓ Conditions & specifics synced";
            }
            finally
            {
                // Re-enables the button even if the dialog throws.
                if (btn != null) btn.IsEnabled = true;
            }
        }

        // ── Title voice dictation ─────────────────────────────────────
        private async void btnTitleVoice_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until the page has sent "ready". The dictated text comes back later as
            // a "titleText:" message.
            if (_descEditorReady)
                await descEditor.CoreWebView2.ExecuteScriptAsync("startTitleDictation()");
        }

        // ── Messages from JS ───────────────────────────────────
        private async void DescEditor_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Handles three string messages from the page: "ready", "changed" and a "titleText:"
            // prefix.
            string message = e.TryGetWebMessageAsString();

            if (message == "ready")
            {
                // Enables title dictation through btnTitleVoice_Click.
                _descEditorReady = true;
            }
            else if (message == "changed")
            {
                // Uses the same guards as OnEditorFieldChanged except IsLoadingFromDb, which
                // MarkUnsyncedAndRefreshRow still checks for itself.
                if (!_editorLoading && _currentlyEditing != null)
                {
                    _hasEditorChanges = true;
                    _currentlyEditing.IsDirty = true;
                    lblSubtitle.Text = "● Unsaved changes";
                    MarkUnsyncedAndRefreshRow(_currentlyEditing);
                }
            }
            else if (message.StartsWith("titleText:"))
            {
                // Appends the spoken text with no separator. Example: "titleText:Blue" on the
                // title "Vase " gives "Vase Blue", and the caret moves to the end.
                string spokenText = message.Substring("titleText:".Length);
                txtTitle.Text += spokenText;
                txtTitle.Focus();
                txtTitle.CaretIndex = txtTitle.Text.Length;
            }
        }
        // =========================================================
        // LOCATION DROPDOWN
        // =========================================================

        public void InvalidateLocationDropdown() => _locationDropdownNeedsRefresh = true;

        // Select item by ID, falling back to name match, falling back to first item.
        private void SelectLocationById(ComboBox combo, int? locationId, string locationName = null)
        {
            // Tries a match in three steps: id, then display name, then the first entry. An id of
            // 0 counts as no id.
            if (locationId.HasValue && locationId != 0)
            {
                // Every combo entry is expected to be a ComboBoxItem.
                foreach (ComboBoxItem item in combo.Items)
                {
                    if (item.Tag is int id && id == locationId.Value)
                    {
                        combo.SelectedItem = item;
                        return;
                    }
                }
            }

            if (!string.IsNullOrEmpty(locationName))
            {
                foreach (ComboBoxItem item in combo.Items)
                {
                    // Matches the display name case-insensitively.
                    if (string.Equals(item.Content?.ToString(), locationName, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedItem = item;
                        return;
                    }
                }
            }

            // Falls back to the first entry when neither the id nor the name matches.
            combo.SelectedIndex = 0;
        }

        // Called when user picks a different location — writes city/state/zip/country to model
        private void OnItemLocationSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Applies the same location rules as PushEditorToModel, but immediately, whenever the
            // user changes the selection.
            if (_editorLoading || _currentlyEditing == null) return;

            if (cmbItemLocation.SelectedItem is ComboBoxItem item && item.Tag is int locId && locId > 0)
            {
                _currentlyEditing.ItemLocationId = locId;
                _currentlyEditing.ItemLocation = item.Content?.ToString();
                if (_locationLookup.TryGetValue(locId, out var loc))
                {
                    _currentlyEditing.ItemLocationCity = loc.City;
                    _currentlyEditing.ItemLocationState = loc.State;
                    _currentlyEditing.PostalCode = loc.Postal;
                    _currentlyEditing.Country = loc.Country;
                }
            }
            else
            {
                _currentlyEditing.ItemLocationId = null;
            }

            // Marks the listing dirty and, if it is an active listed row, unsynced.
            _hasEditorChanges = true;
            _currentlyEditing.IsDirty = true;
            lblSubtitle.Text = "● Unsaved changes";
            MarkUnsyncedAndRefreshRow(_currentlyEditing);
        }
    }
}
