/*
 * A bulk-edit dialog that writes the same chosen changes onto every listing row it is given. It
 * can then save those rows through the listing repository and signal the caller to send them to
 * eBay as revisions. Each field has a checkbox that enables its input, and on Apply only the
 * checked fields are written. Title, description and condition description are changed by Update,
 * Append, Prepend or Search & Replace. Store categories and item locations load after the window
 * appears; policies are filled straight away. Item specifics rows are built in code and merged
 * into each row's JSON specifics when changes are applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using Calrator.Data;
using Calrator.Helpers;
using Calrator.Models;
using ZenriDex;

namespace ZenriDex
{
    public partial class BulkEditWindow : Window
    {
        /// <summary>
        /// This is the caller's own list, not a copy, and Apply changes these row objects in place.
        /// The caller therefore sees the edits even when the database save fails.
        /// </summary>
        private readonly List<ListingRow> _listings;
        /// <summary>
        /// The three policy lists default to empty when the caller passes null. The matching combo
        /// then stays empty, and checking its box changes nothing.
        /// </summary>
        private readonly List<Policy> _shippingPolicies;
        private readonly List<Policy> _paymentPolicies;
        private readonly List<Policy> _returnPolicies;
        /// <summary>
        /// Replaced by LoadStoreCategoriesAsync after the window loads. It stays empty if that load
        /// fails, which leaves only the "(none)" entry in the combo.
        /// </summary>
        private List<EbayCategory> _storeCategories;
        /// <summary>
        /// Filled by LoadItemLocationsAsync after loading, scoped to the current user and account.
        /// It stays empty if that load fails.
        /// </summary>
        private List<ItemLocation> _itemLocations;
        private readonly ItemLocationRepository _locationRepo;
        /// <summary>
        /// Optional. When it is null, descriptions are not loaded, nothing is saved to the database
        /// and the photo window is refused, but Apply still edits the rows in memory.
        /// </summary>
        private readonly ListingRepository? _listingRepo;
        private readonly PictureRepository? _pictureRepo;
        private readonly int _currentUserId;
        private readonly EbayAccountContext _accountContext;
        private readonly string _connectionString;

        // eBay category picker state
        private long? _selectedEbayCategoryId   = null;
        /// <summary>
        /// Set only by the picker dialog and never cleared here. Once set, it overrides any
        /// category the listings already carry, both for Apply and for the item specifics lookup.
        /// </summary>
        private string? _selectedEbayCategoryName = null;

        /// <summary>
        /// Reset to false at the start of each Apply run. It gets the requested value only after
        /// the save step, so it is true only when Apply &amp; Submit got past the save.
        /// </summary>
        public bool SubmitToEbayAfterApply { get; private set; }

        public BulkEditWindow(
            List<ListingRow> listings,
            EbayAccountContext accountContext,
            List<Policy>? shippingPolicies = null,
            List<Policy>? paymentPolicies = null,
            List<Policy>? returnPolicies = null,
            ListingRepository? listingRepo = null,
            PictureRepository? pictureRepo = null)
        {
            InitializeComponent();
            _listings = listings;
            _currentUserId = accountContext.UserId;
            _accountContext = accountContext;
            _connectionString = AppSettings.ConnectionString;
            _shippingPolicies = shippingPolicies ?? new List<Policy>();
            _paymentPolicies = paymentPolicies ?? new List<Policy>();
            _returnPolicies = returnPolicies ?? new List<Policy>();
            _storeCategories = new List<EbayCategory>();
            _listingRepo = listingRepo;
            _pictureRepo = pictureRepo;
            _locationRepo = new ItemLocationRepository(_connectionString);
            _itemLocations = new List<ItemLocation>();

            // With one row this reads "1 listing selected". With 1234 rows under an English
            // culture it reads "1,234 listings selected".
            lblCount.Text = $"{_listings.Count:N0} listing{(_listings.Count == 1 ? "" : "s")} selected";

            // "Apply & Submit to eBay" is only meaningful when every selected listing is eligible
            // to be re-submitted as a revision (active and already has an eBay item number)
            bool allReviseEligible = _listings.Count > 0 && _listings.All(l =>
                string.Equals(l.Status, "Active", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(l.EbayItemId));
            // This is decided once, when the dialog opens. Status or item id changes made later do
            // not show or hide the button.
            btnApplyAndSubmit.Visibility = allReviseEligible ? Visibility.Visible : Visibility.Collapsed;

            // The checkbox wiring only toggles IsEnabled on the inputs. Apply tests each checkbox
            // itself, not whether its input is enabled.
            WireCheckBoxes();
            WireMethodDropdowns();
            FillPolicyCombos();

            // The order matters: each combo is filled only after its own load has finished, and
            // the category label is refreshed last. A failed load shows a message, and the
            // sequence carries on with an empty list.
            Loaded += async (_, _) =>
            {
                await LoadStoreCategoriesAsync();
                FillStoreCategoryCombo();
                await LoadItemLocationsAsync();
                FillLocationProfileCombo();
                RefreshSpecificsCategoryLabel();
            };
        }

        // ── Load store categories ─────────────────────────────────────

        private async Task LoadStoreCategoriesAsync()
        {
            try
            {
                var catSvc = new EbayCategoryService(_connectionString, _accountContext);
                _storeCategories = await catSvc.GetStoreCategoriesFromDbAsync();
            }
            catch (Exception ex)
            {
                // The error is shown and then swallowed, so the combo below is still filled, with
                // only its "(none)" entry.
                MessageBox.Show($"Failed to load store categories:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void FillStoreCategoryCombo()
        {
            cmbStoreCategory.Items.Clear();

            // This entry has a null CategoryId but IsLeaf true. Choosing it with the store
            // category box checked clears both StoreCategoryId and StoreCategoryName on every row.
            cmbStoreCategory.Items.Add(new StoreCategoryItem
            {
                CategoryId = null,
                DisplayName = "(none)",
                FullPath = "(none)",
                IsLeaf = true
            });

            // Keys are category ids. ToDictionary throws if two categories share an id or an id is
            // null, which would stop the combo from being filled.
            var lookup = _storeCategories.ToDictionary(c => c.CategoryId!, c => c);

            // Walks the parent links towards the root, inserting each name at the front. For a
            // leaf "Rings" whose parent "Jewelry" has no parent in the list, the result is
            // "Jewelry › Rings". A parent id missing from the lookup ends the walk at that point.
            string GetFullPath(EbayCategory cat)
            {
                var parts = new List<string>();
                var current = cat;
                while (current != null)
                {
                    parts.Insert(0, current.CategoryName);
                    current = !string.IsNullOrEmpty(current.ParentId) && lookup.ContainsKey(current.ParentId!)
                        ? lookup[current.ParentId!]
                        : null;
                }
                return string.Join(" › ", parts);
            }

            // Only leaf categories can be chosen; non-leaf categories appear only as segments of a
            // leaf's path.
            var leafCats = _storeCategories.Where(c => c.IsLeaf);
            foreach (var cat in leafCats)
            {
                var fullPath = GetFullPath(cat);
                cmbStoreCategory.Items.Add(new StoreCategoryItem
                {
                    CategoryId = cat.CategoryId,
                    DisplayName = fullPath,
                    FullPath = fullPath,
                    IsLeaf = true
                });
            }

            cmbStoreCategory.DisplayMemberPath = "DisplayName";
        }

        private async Task LoadItemLocationsAsync()
        {
            try
            {
                _itemLocations = await _locationRepo.GetAllAsync(_currentUserId, _accountContext.AccountId);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to load item locations:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void FillLocationProfileCombo()
        {
            cmbLocationProfile.Items.Clear();
            // The "(none)" entry carries a null Tag. Apply reads that as "leave the location
            // unchanged", not as a request to clear it.
            cmbLocationProfile.Items.Add(new ComboBoxItem { Content = "(none)", Tag = null });
            foreach (var loc in _itemLocations)
            {
                cmbLocationProfile.Items.Add(new ComboBoxItem
                {
                    Content = loc.LocationName,
                    Tag = loc,
                    ToolTip = $"{loc.City}, {loc.State}  {loc.PostalCode}  {loc.Country}"
                });
            }
            // This is always true once "(none)" has been added, so that entry is selected by
            // default.
            if (cmbLocationProfile.Items.Count > 0) cmbLocationProfile.SelectedIndex = 0;
        }

        // ── eBay category browse ──────────────────────────────────────

        private void OnBrowseEbayCategoryClick(object sender, RoutedEventArgs e)
        {
            // The current choice is passed in so the picker can start from it.
            var picker = new EbayCategoryPickerWindow(_connectionString, _currentUserId, _selectedEbayCategoryId)
            {
                Owner = this
            };

            // Cancelling, or closing without choosing a category, keeps the previous selection.
            if (picker.ShowDialog() == true && picker.SelectedCategoryId.HasValue)
            {
                _selectedEbayCategoryId   = picker.SelectedCategoryId;
                _selectedEbayCategoryName = picker.SelectedCategoryName;

                // Falls back to the numeric id as text when the picker supplies no name.
                txtEbayCategoryDisplay.Text    = _selectedEbayCategoryName ?? _selectedEbayCategoryId.Value.ToString();
                txtEbayCategoryDisplay.Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 95));

                // Refresh item specifics header so the user sees the newly-chosen category
                RefreshSpecificsCategoryLabel();
            }
        }

        /// <summary>
        /// Each call links a checkbox to the input it governs. The category checkbox governs the
        /// browse button rather than a value field.
        /// </summary>
        private void WireCheckBoxes()
        {
            Wire(chkPrice, txtPrice);
            Wire(chkQty, txtQty);
            Wire(chkListingType, cmbListingType);
            Wire(chkDuration, cmbDuration);
            Wire(chkCondition, cmbCondition);
            Wire(chkBestOffer, cmbBestOffer);
            Wire(chkShipping, cmbShipping);
            Wire(chkPayment, cmbPayment);
            Wire(chkReturns, cmbReturns);
            Wire(chkWeightLbs, txtWeightLbs);
            Wire(chkWeightOz, txtWeightOz);
            Wire(chkCategory, btnBrowseEbayCategory);
            Wire(chkStoreCategory, cmbStoreCategory);
            Wire(chkLocationProfile, cmbLocationProfile);
            Wire(chkCountry, txtCountry);

            // Title
            WireText(chkTitle, cmbTitleMethod, txtTitleValue, txtTitleSearch);

            // Subtitle
            WireText(chkSubtitle, cmbSubtitleMethod, txtSubtitleValue, txtSubtitleSearch);

            // Description
            WireText(chkDescription, cmbDescriptionMethod, txtDescriptionValue, txtDescSearch);

            // Condition Description
            WireText(chkCondDesc, cmbCondDescMethod, txtCondDescValue, txtCondDescSearch);
        }

        private void Wire(CheckBox chk, Control field)
        {
            // Only the enabled state follows the checkbox. Typed contents remain when the box is
            // unchecked, and Apply ignores them because it tests the checkbox.
            chk.Checked += (_, _) => field.IsEnabled = true;
            chk.Unchecked += (_, _) => field.IsEnabled = false;
        }

        /// <summary>
        /// Text fields have three controls, the method, the value and the search term, and all
        /// three are toggled together.
        /// </summary>
        private void WireText(CheckBox chk, ComboBox methodCombo, Control valueField, Control searchField)
        {
            chk.Checked += (_, _) =>
            {
                methodCombo.IsEnabled = true;
                valueField.IsEnabled = true;
                searchField.IsEnabled = true;
            };
            chk.Unchecked += (_, _) =>
            {
                methodCombo.IsEnabled = false;
                valueField.IsEnabled = false;
                searchField.IsEnabled = false;
            };
        }

        private void WireMethodDropdowns()
        {
            // Each call captures its own combo, search grid and label in the closure, so the four
            // method dropdowns toggle independently of each other.
            void WireSearchReplaceUi(ComboBox combo, Grid searchGrid, TextBlock replaceLabel)
            {
                combo.SelectionChanged += (_, _) =>
                {
                    // The Find row and the "Replace with" label are visible only while Search &
                    // Replace is the chosen method.
                    bool sr = IsSearchReplace(combo);
                    searchGrid.Visibility = sr ? Visibility.Visible : Visibility.Collapsed;
                    replaceLabel.Visibility = sr ? Visibility.Visible : Visibility.Collapsed;
                };
            }
            WireSearchReplaceUi(cmbTitleMethod, gridTitleSearch, lblTitleReplaceWith);
            WireSearchReplaceUi(cmbSubtitleMethod, gridSubtitleSearch, lblSubtitleReplaceWith);
            WireSearchReplaceUi(cmbDescriptionMethod, gridDescSearch, lblDescReplaceWith);
            WireSearchReplaceUi(cmbCondDescMethod, gridCondDescSearch, lblCondDescReplaceWith);
        }

        private bool IsSearchReplace(ComboBox combo)
        {
            var item = combo.SelectedItem as ComboBoxItem;
            // This compares the item's displayed text exactly, so the item in XAML must read
            // "Search & Replace". ApplyTextMethod matches the same string.
            return item?.Content?.ToString() == "Search & Replace";
        }

        private void FillPolicyCombos()
        {
            FillCombo(cmbShipping, _shippingPolicies);
            FillCombo(cmbPayment, _paymentPolicies);
            FillCombo(cmbReturns, _returnPolicies);
        }

        private void FillCombo(ComboBox combo, List<Policy> policies)
        {
            combo.Items.Clear();
            foreach (var p in policies)
            {
                // The policy Id is stored in Tag. Apply reads it back with a long pattern test, so
                // a row is assigned a policy only when the Id is boxed as a long.
                combo.Items.Add(new ComboBoxItem
                {
                    Content = p.Name,
                    Tag = p.Id
                });
            }
            // With no policies nothing is selected, and Apply then leaves the rows' policy
            // unchanged even when the box is checked.
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        private int? GetConditionIdFromName(string? conditionName)
        {
            if (string.IsNullOrWhiteSpace(conditionName)) return null;

            // Names must match the fixed table below exactly, including case. "New" and "Brand
            // New" both map to 1000, and any other name, such as "new", yields null.
            return conditionName switch
            {
                "New" => 1000,
                "Brand New" => 1000,
                "New Other" => 1500,
                "New with Defects" => 1750,
                "Certified Refurbished" => 2000,
                "Excellent - Refurbished" => 2010,
                "Very Good - Refurbished" => 2020,
                "Good - Refurbished" => 2030,
                "Seller Refurbished" => 2500,
                "Like New" => 2750,
                "Used" => 3000,
                "Very Good" => 4000,
                "Good" => 5000,
                "Acceptable" => 6000,
                "For Parts or Not Working" => 7000,
                _ => null
            };
        }

        private async void btnApply_Click(object sender, RoutedEventArgs e)
        {
            // "Apply" = update in memory and save to the database, but do NOT push to eBay
            await ApplyChangesAsync(submitToEbayAfterApply: false);
        }

        private async void btnApplyAndSubmit_Click(object sender, RoutedEventArgs e)
        {
            // This button is reachable only when every listing was Active and had an eBay item id
            // at the time the window opened.
            await ApplyChangesAsync(submitToEbayAfterApply: true);
        }

        private async Task ApplyChangesAsync(bool submitToEbayAfterApply)
        {
            // The flag is cleared first, so a run that stops after a failed save leaves it false.
            // Disabling both buttons keeps a second click from starting an overlapping run.
            SubmitToEbayAfterApply = false;
            btnApply.IsEnabled = false;
            btnApplyAndSubmit.IsEnabled = false;

            // The listing rows don't carry the stored description, so load it before editing
            bool needsDescriptionLoad = chkDescription.IsChecked == true;
            // This step is skipped when there is no repository. A failed load shows a warning but
            // the edit continues, with a null description treated as empty text.
            if (needsDescriptionLoad && _listingRepo != null)
            {
                try
                {
                    lblResult.Text = "Loading descriptions…";
                    await _listingRepo.HydrateDescriptionsAsync(_listings);
                }
                catch (Exception loadEx)
                {
                    MessageBox.Show($"Could not load existing descriptions from the database:\n\n{loadEx.Message}",
                        "Load Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // Every listing receives the same edits in a single pass, and each block below runs
            // only when its checkbox is checked.
            foreach (var row in _listings)
            {
                // Text that does not parse under the current culture silently leaves Price
                // unchanged. The same holds for quantity, both weights, and the auto-accept and
                // auto-reject percentages.
                if (chkPrice.IsChecked == true && decimal.TryParse(txtPrice.Text, out var price))
                    row.Price = price;

                if (chkQty.IsChecked == true && int.TryParse(txtQty.Text, out var qty))
                    row.Quantity = qty;

                if (chkWeightLbs.IsChecked == true && int.TryParse(txtWeightLbs.Text, out var wLbs))
                    row.WeightLbs = wLbs;

                if (chkWeightOz.IsChecked == true && int.TryParse(txtWeightOz.Text, out var wOz))
                    row.WeightOz = wOz;

                if (chkListingType.IsChecked == true)
                {
                    // An empty string is written when nothing is selected; the duration below
                    // works the same way.
                    row.ListingType = GetComboText(cmbListingType);
                }

                if (chkDuration.IsChecked == true)
                {
                    row.ListingDuration = GetComboText(cmbDuration);
                }

                if (chkCondition.IsChecked == true)
                {
                    var condName = GetComboText(cmbCondition);
                    // An empty selection skips the condition entirely. A name missing from the
                    // table still sets ConditionName but leaves ConditionId null.
                    if (!string.IsNullOrEmpty(condName))
                    {
                        row.ConditionName = condName;
                        row.ConditionId = GetConditionIdFromName(condName);
                    }
                }

                if (chkBestOffer.IsChecked == true)
                {
                    // Any selection other than "Yes", including no selection at all, turns Best
                    // Offer off.
                    row.BestOfferEnabled = GetComboText(cmbBestOffer) == "Yes";
                }

                if (chkAutoAccept.IsChecked == true && decimal.TryParse(txtAutoAccept.Text, out var accept))
                    row.AutoAcceptPercent = accept;

                if (chkAutoReject.IsChecked == true && decimal.TryParse(txtAutoReject.Text, out var reject))
                    row.AutoRejectPercent = reject;

                if (chkShipping.IsChecked == true)
                {
                    var item = cmbShipping.SelectedItem as ComboBoxItem;
                    if (item?.Tag is long id) row.ShippingPolicyId = id;
                }

                if (chkPayment.IsChecked == true)
                {
                    var item = cmbPayment.SelectedItem as ComboBoxItem;
                    if (item?.Tag is long id) row.PaymentPolicyId = id;
                }

                if (chkReturns.IsChecked == true)
                {
                    var item = cmbReturns.SelectedItem as ComboBoxItem;
                    if (item?.Tag is long id) row.ReturnPolicyId = id;
                }

                // This needs both the checkbox and a picker choice. The id is written as the
                // string EbayCategoryId and as the numeric CategoryId, and the name goes into both
                // name fields.
                if (chkCategory.IsChecked == true && _selectedEbayCategoryId.HasValue)
                {
                    row.EbayCategoryId   = _selectedEbayCategoryId.Value.ToString();
                    row.EbayCategoryName = _selectedEbayCategoryName;
                    row.CategoryId       = _selectedEbayCategoryId.Value;
                    row.CategoryName     = _selectedEbayCategoryName;
                }

                if (chkStoreCategory.IsChecked == true)
                {
                    var storeCat = cmbStoreCategory.SelectedItem as StoreCategoryItem;
                    // A real leaf entry sets its id and its full path as the name. The "(none)"
                    // entry, or no selection, sets both to null.
                    row.StoreCategoryId = storeCat?.IsLeaf == true ? storeCat.CategoryId : null;
                    row.StoreCategoryName = storeCat?.IsLeaf == true && storeCat.CategoryId != null
                        ? storeCat.FullPath : null;
                }

                if (chkLocationProfile.IsChecked == true)
                {
                    var item = cmbLocationProfile.SelectedItem as ComboBoxItem;
                    var loc  = item?.Tag as ItemLocation;
                    // Only a real profile is copied. With "(none)" or no selection, the rows keep
                    // their current location fields.
                    if (loc != null)
                    {
                        row.ItemLocationId    = loc.LocationID;
                        row.ItemLocation      = loc.LocationName;
                        row.ItemLocationCity  = loc.City;
                        row.ItemLocationState = loc.State;
                        row.PostalCode        = loc.PostalCode;
                        row.Country           = loc.Country;
                    }
                }

                // This runs after the location profile, so a typed country overrides the profile's
                // country when both boxes are checked.
                if (chkCountry.IsChecked == true)
                {
                    row.Country = txtCountry.Text;
                }

                // Apply text operations
                if (chkTitle.IsChecked == true)
                {
                    // The title uses the raw box text. The description goes through
                    // GetDescriptionText first, which normalises its line endings.
                    row.Title = ApplyTextMethod(row.Title, cmbTitleMethod, txtTitleValue.Text, txtTitleSearch.Text);
                }

                if (chkDescription.IsChecked == true)
                {
                    // Editing starts from the loaded description, or from empty text when none is
                    // present.
                    row.Description = ApplyTextMethod(
                        row.Description ?? "",
                        cmbDescriptionMethod,
                        GetDescriptionText(txtDescriptionValue),
                        GetDescriptionText(txtDescSearch));
                }

                if (chkCondDesc.IsChecked == true)
                {
                    row.ConditionDescription = ApplyTextMethod(
                        row.ConditionDescription, cmbCondDescMethod,
                        txtCondDescValue.Text, txtCondDescSearch.Text);
                }

                // Merge item specifics — preserve existing, overlay changed/added rows
                if (_specificRowGrids.Count > 0)
                {
                    // This runs whenever at least one specifics row exists, even if every row is
                    // blank. The stored JSON must be an object mapping string names to string
                    // values.
                    Dictionary<string, string> existing;
                    if (!string.IsNullOrWhiteSpace(row.ItemSpecificsJson))
                        existing = JsonConvert.DeserializeObject<Dictionary<string, string>>(row.ItemSpecificsJson)
                                   ?? new Dictionary<string, string>();
                    else
                        existing = new Dictionary<string, string>();

                    // Rows with a blank name or a blank value are skipped, so this can add or
                    // overwrite a specific but never remove one. When two rows share a name, the
                    // later one wins. Example: stored {"Color":"Red","Size":"M"} plus a row
                    // Color=Blue gives {"Color":"Blue","Size":"M"}.
                    foreach (var grid in _specificRowGrids)
                    {
                        var (name, value) = GetRowData(grid);
                        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(value))
                            existing[name] = value;
                    }

                    row.ItemSpecificsJson = JsonConvert.SerializeObject(existing);
                }

                // Every row is flagged as dirty, even when no box was checked.
                row.IsDirty = true;
            }

            // Save to the database
            if (_listingRepo != null)
            {
                try
                {
                    lblResult.Text = "Saving…";
                    // Descriptions are loaded again right before the save, regardless of the
                    // description checkbox.
                    await _listingRepo.HydrateDescriptionsAsync(_listings);
                    await _listingRepo.SaveListingAsync(_listings);
                }
                catch (Exception saveEx)
                {
                    // After a failed save the buttons are enabled again. Apply & Submit stops here
                    // and leaves the window open, while plain Apply carries on past the warning to
                    // the success message and closes.
                    btnApply.IsEnabled = true;
                    btnApplyAndSubmit.IsEnabled = true;
                    MessageBox.Show($"Changes were applied in memory but could not be saved to the database:\n\n{saveEx.Message}",
                        "Save Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    if (submitToEbayAfterApply)
                    {
                        lblResult.Text = "Save failed — nothing was sent to eBay.";
                        return;
                    }
                }
            }

            btnApply.IsEnabled = true;
            btnApplyAndSubmit.IsEnabled = true;
            lblResult.Text = $"✓ Applied to {_listings.Count:N0} listing(s)";

            // Set only after the save step, so the caller sees true only for an Apply & Submit
            // that got past the save.
            SubmitToEbayAfterApply = submitToEbayAfterApply;

            // Only a plain "Apply" shows its own confirmation; "Apply & Submit to eBay" closes quietly
            // and leaves the submission to the caller via SubmitToEbayAfterApply
            if (!submitToEbayAfterApply)
                MessageBox.Show($"Changes applied to {_listings.Count:N0} listing(s).",
                    "Done", MessageBoxButton.OK, MessageBoxImage.Information);
            // The window closes without setting DialogResult.
            Close();
        }

        // ── Photos ────────────────────────────────────────────────────

        private void btnOpenBulkPhotos_Click(object sender, RoutedEventArgs e)
        {
            // The photo window needs both repositories, so when either is missing the user is
            // pointed to the toolbar button instead.
            if (_listingRepo == null || _pictureRepo == null)
            {
                MessageBox.Show("Photo assignment requires repository access.\nPlease use the Bulk Assign Photos button in the main toolbar.",
                    "Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The photo window receives the same row list, so its changes act on these same
            // objects.
            var win = new BulkAssignPhotosWindow(_listings, _listingRepo, _pictureRepo)
            {
                Owner = this
            };
            win.ShowDialog();
        }

        // ── Item Specifics ────────────────────────────────────────────

        private List<CategorySpecific> _availableSpecifics = new();
        /// <summary>
        /// Holds every item specifics row currently shown in pnlSpecificRows, in the order they
        /// were created. Apply reads this list, so it must change together with the panel.
        /// </summary>
        private readonly List<Grid> _specificRowGrids = new();

        /// <summary>Returns the category ID to use for specifics — picker selection takes priority.</summary>
        private long? GetEffectiveCategoryId()
        {
            if (_selectedEbayCategoryId.HasValue)
                return _selectedEbayCategoryId;

            // Fall back to category set on listings (if all share the same one)
            var usedCats = _listings.Where(l => !string.IsNullOrEmpty(l.EbayCategoryId))
                                    .Select(l => l.EbayCategoryId!)
                                    .Distinct()
                                    .ToList();
            // Example: listings with ids "123", "123" and none give 123. Ids "123" and "456" give
            // null, and so does a single id that is not numeric.
            if (usedCats.Count == 1 && long.TryParse(usedCats[0], out var catId))
                return catId;

            return null;
        }

        /// <summary>
        /// Used for display only. Without a picker choice it takes the name of the first listing
        /// that has one, then the effective id as text, then "(unknown)".
        /// </summary>
        private string GetEffectiveCategoryName()
        {
            if (_selectedEbayCategoryId.HasValue)
                return _selectedEbayCategoryName ?? _selectedEbayCategoryId.Value.ToString();

            var fromListing = _listings.FirstOrDefault(l => !string.IsNullOrEmpty(l.EbayCategoryName));
            return fromListing?.EbayCategoryName
                   ?? GetEffectiveCategoryId()?.ToString()
                   ?? "(unknown)";
        }

        private void RefreshSpecificsCategoryLabel()
        {
            var catId = GetEffectiveCategoryId();
            if (catId.HasValue)
            {
                var name = GetEffectiveCategoryName();
                // When the name is only the id as text, the label shows just "ID 123". Otherwise
                // it reads, for example, "Rings  (ID 123)".
                lblSpecificsCategory.Text = string.IsNullOrEmpty(name) || name == catId.Value.ToString()
                    ? $"ID {catId.Value}"
                    : $"{name}  (ID {catId.Value})";
                lblSpecificsCategory.Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 95));
            }
            else
            {
                lblSpecificsCategory.Text = "(none selected)";
                lblSpecificsCategory.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            }
        }

        private async void btnLoadSpecifics_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons are disabled during the load. Load is enabled again in finally, but Add
            // is enabled again only when specifics were found.
            btnLoadSpecifics.IsEnabled = false;
            btnAddSpecific.IsEnabled = false;
            lblSpecificsHint.Text = "Loading from database…";
            lblSpecificsHint.Visibility = Visibility.Visible;
            lblSpecificsStatus.Text = "";

            try
            {
                var svc = new CategoryFeaturesService(_connectionString, _accountContext);
                var catId = GetEffectiveCategoryId();

                if (catId.HasValue)
                {
                    // ── Specific category known — use it ──────────────────
                    bool cached = await svc.IsSpecificsCachedAsync(catId.Value);
                    // Specifics for a category are fetched from eBay only when the database holds
                    // no cached copy. They are then always read back from the database.
                    if (!cached)
                    {
                        lblSpecificsHint.Text = "Fetching from eBay for the first time…";
                        await svc.SyncSpecificsForCategoryAsync(catId.Value);
                    }
                    _availableSpecifics = await svc.GetSpecificsAsync(catId.Value);
                    RefreshSpecificsCategoryLabel();
                }
                else
                {
                    // ── No category selected — load the FULL specifics database ──
                    _availableSpecifics = await svc.GetAllSpecificsFromDbAsync();
                }

                // Returning here leaves Add disabled and keeps any rows already on screen.
                if (_availableSpecifics.Count == 0)
                {
                    lblSpecificsHint.Text = catId.HasValue
                        ? "No item specifics found for this category in the database."
                        : "No item specifics found in the database. Select a category and try again.";
                    lblSpecificsStatus.Text = "0 specifics available";
                    return;
                }

                lblSpecificsHint.Visibility = Visibility.Collapsed;
                btnAddSpecific.IsEnabled = true;

                int requiredCount = _availableSpecifics.Count(s => s.Required);
                lblSpecificsStatus.Text = $"{_availableSpecifics.Count} specifics available" +
                    (requiredCount > 0 ? $"  •  {requiredCount} required (bold)" : "");

                // Always add one blank row if none present (e.g. after clear/reload)
                if (_specificRowGrids.Count == 0)
                    AddSpecificRow();
            }
            catch (Exception ex)
            {
                // The error appears only in the hint line, and Add stays disabled.
                lblSpecificsHint.Text = $"Error loading specifics: {ex.Message}";
                lblSpecificsHint.Visibility = Visibility.Visible;
            }
            finally
            {
                btnLoadSpecifics.IsEnabled = true;
            }
        }

        private void btnAddSpecific_Click(object sender, RoutedEventArgs e)
        {
            AddSpecificRow();
        }

        /// <summary>
        /// Builds one row in four columns: the name combo, a 10-pixel gap, the value box, and the
        /// Remove button. GetRowData finds the name and value by columns 0 and 2, so those
        /// positions must stay as they are.
        /// </summary>
        private void AddSpecificRow(string? presetName = null, string? presetValue = null)
        {
            var row = new Grid
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

            // ── Name combo (editable) — preloaded with category specifics ──
            var nameCombo = new ComboBox
            {
                IsEditable       = true,
                IsTextSearchEnabled = false,   // disable typeahead so nothing is auto-selected on load
                Height           = 28,
                FontFamily       = new FontFamily("Segoe UI"),
                FontSize         = 12,
                ToolTip          = "Select a specific or type a custom name.\nBold = required by eBay.",
                Padding          = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(nameCombo, 0);

            // The name list is copied from _availableSpecifics when the row is created. Rows added
            // before a reload keep the older list.
            foreach (var spec in _availableSpecifics)
            {
                nameCombo.Items.Add(new ComboBoxItem
                {
                    Content    = spec.Name,
                    FontWeight = spec.Required ? FontWeights.SemiBold : FontWeights.Normal,
                    ToolTip    = spec.Required ? "Required" : (spec.IsFreeText ? "Free text" : "Select from list")
                });
            }

            // Set preset text if provided
            if (!string.IsNullOrEmpty(presetName))
                nameCombo.Text = presetName;

            // ── Value container — plain TextBox by default (no dropdown arrow) ──
            // When user selects a name with RecommendedValues, this gets replaced with an editable ComboBox.
            var valueContainer = new Border
            {
                CornerRadius    = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(192, 212, 240)),
                Background      = Brushes.White,
                Height          = 28
            };
            Grid.SetColumn(valueContainer, 2);

            var plainVal = new TextBox
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(6, 0, 6, 0),
                FontFamily = new FontFamily("Segoe UI"), FontSize = 12,
                Text = presetValue ?? ""
            };
            valueContainer.Child = plainVal;

            // When name changes, upgrade to ComboBox if that specific has recommended values
            nameCombo.SelectionChanged += (_, _) =>
            {
                // This fires only when a list item is picked; typing a custom name leaves the
                // value box unchanged. The lookup matches the exact name against the current
                // _availableSpecifics.
                var selected = nameCombo.SelectedItem as ComboBoxItem;
                if (selected == null) return;
                string? selName = selected.Content?.ToString();
                var match = _availableSpecifics.FirstOrDefault(x => x.Name == selName);
                if (match == null) return;

                // The value entered so far is carried into the replacement control, so switching
                // names does not lose it.
                string currentVal = GetValueFromContainer(valueContainer);

                if (match.RecommendedValues != null && match.RecommendedValues.Count > 0)
                {
                    var valCombo = new ComboBox
                    {
                        IsEditable = true,
                        IsTextSearchEnabled = false,
                        Height = 26,
                        FontFamily = new FontFamily("Segoe UI"), FontSize = 12,
                        BorderThickness = new Thickness(0),
                        Background = Brushes.Transparent,
                        Padding = new Thickness(4, 0, 4, 0)
                    };
                    foreach (var v in match.RecommendedValues)
                        valCombo.Items.Add(new ComboBoxItem { Content = v });
                    // Setting Text rather than SelectedItem keeps a value that is not among the
                    // recommended ones.
                    if (!string.IsNullOrEmpty(currentVal)) valCombo.Text = currentVal;
                    valueContainer.Child = valCombo;
                }
                else
                {
                    // Swaps back to a plain box only when a dropdown is present, so an existing
                    // TextBox and its content are kept.
                    if (valueContainer.Child is not TextBox)
                    {
                        valueContainer.Child = new TextBox
                        {
                            VerticalContentAlignment = VerticalAlignment.Center,
                            BorderThickness = new Thickness(0),
                            Background = Brushes.Transparent,
                            Padding = new Thickness(6, 0, 6, 0),
                            FontFamily = new FontFamily("Segoe UI"), FontSize = 12,
                            Text = currentVal
                        };
                    }
                }
            };

            // ── Remove button ──
            var removeBtn = new Button
            {
                Content   = "Remove",
                Height    = 28,
                Padding   = new Thickness(10, 0, 10, 0),
                Margin    = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize  = 11,
                ToolTip   = "Remove this specific"
            };
            Grid.SetColumn(removeBtn, 3);
            // FindResource throws if the "SecondaryButton" style key cannot be found in the
            // resource lookup.
            removeBtn.Style = (Style)FindResource("SecondaryButton");
            removeBtn.Click += (_, _) =>
            {
                // The row is removed from both the panel and the tracking list, so Apply no longer
                // reads it.
                pnlSpecificRows.Children.Remove(row);
                _specificRowGrids.Remove(row);
            };

            row.Children.Add(nameCombo);
            row.Children.Add(valueContainer);
            row.Children.Add(removeBtn);

            pnlSpecificRows.Children.Add(row);
            _specificRowGrids.Add(row);

            nameCombo.Focus();
        }

        private static string GetValueFromContainer(Border container)
        {
            // A TextBox value is returned as typed, and GetRowData trims it afterwards.
            if (container.Child is TextBox tb) return tb.Text ?? "";
            if (container.Child is ComboBox cb)
            {
                // For the dropdown, typed text takes priority; the selected item's content is used
                // only when Text is empty.
                if (!string.IsNullOrEmpty(cb.Text)) return cb.Text;
                return (cb.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            }
            return "";
        }

        private static (string name, string value) GetRowData(Grid row)
        {
            string name = "", val = "";
            foreach (UIElement child in row.Children)
            {
                if (child is ComboBox cb && Grid.GetColumn(cb) == 0)
                {
                    // The name prefers the selected list item and falls back to the typed text.
                    name = (cb.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? cb.Text ?? "";
                }
                if (child is Border border && Grid.GetColumn(border) == 2)
                {
                    val = GetValueFromContainer(border);
                }
            }
            // Both parts are trimmed, so a value of only spaces counts as blank in the merge.
            return (name.Trim(), val.Trim());
        }

        private string ApplyTextMethod(string original, ComboBox methodCombo, string value, string searchTerm)
        {
            // An empty or unrecognised method falls through to the default branch and behaves like
            // Update.
            string method = GetComboText(methodCombo);
            original ??= "";

            switch (method)
            {
                case "Append":
                    // Append and Prepend join the two texts directly, with no separator and no
                    // line-ending conversion.
                    return original + value;
                case "Prepend":
                    return value + original;
                case "Search & Replace":
                    // An empty Find term returns the text unchanged.
                    if (string.IsNullOrEmpty(searchTerm)) return original;
                    {
                        // Normalise both sides so the user's 'Find' text matches regardless of
                        // whether they typed \r\n or how the stored HTML encodes line breaks
                        string searchPlain = NormaliseLineEndings(searchTerm);
                        string originalPlain = HtmlToPlainLineEndings(original);
                        string replacePlain = NormaliseLineEndings(value);
                        // Replaces every occurrence using an ordinal, case-sensitive match.
                        // Example: stored "Red<br />Blue", Find "Red\r\nBlue", Replace "Green":
                        // both sides become "Red\nBlue", giving "Green". Every newline that
                        // remains comes back as "<br>", whichever br form it started as.
                        string replacedPlain = originalPlain.Replace(searchPlain, replacePlain);
                        return PlainLineEndingsToHtml(replacedPlain);
                    }
                // Update replaces the whole text, and an empty value clears it. Newlines in the
                // value become "<br>" for the title and condition description too.
                case "Update":
                default:
                    // Replaces the whole value — store it as HTML regardless of method
                    return PlainLineEndingsToHtml(value);
            }
        }

        /// <summary>Returns the text box's text with normalised line endings.</summary>
        private static string GetDescriptionText(TextBox tb)
        {
            // A null Text is treated as empty.
            return NormaliseLineEndings(tb.Text ?? "");
        }

        /// <summary>Converts \r\n and lone \r to \n</summary>
        private static string NormaliseLineEndings(string? s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // "\r\n" must be replaced before a lone "\r"; in the other order "a\r\nb" would become
            // "a\n\nb".
            return s.Replace("\r\n", "\n").Replace("\r", "\n");
        }

        /// <summary>
        /// Converts a stored HTML description back to plain line endings so the
        /// Search &amp; Replace value box can be matched against the user's typed Find text
        /// </summary>
        private static string HtmlToPlainLineEndings(string? html)
        {
            if (string.IsNullOrEmpty(html)) return html ?? "";
            // <br>, <br/> and <br /> all count
            string withNewlines = Regex.Replace(html, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            // Only br tags are turned into newlines. Other markup, and a br carrying attributes
            // such as "<br class=x>", is left as it is.
            return NormaliseLineEndings(withNewlines);
        }

        /// <summary>Converts plain \n line endings to &lt;br&gt; for storage as HTML</summary>
        private static string PlainLineEndingsToHtml(string? plain)
        {
            if (string.IsNullOrEmpty(plain)) return plain ?? "";
            // Example: "a\r\nb\rc" becomes "a<br>b<br>c".
            return NormaliseLineEndings(plain).Replace("\n", "<br>");
        }

        private string GetComboText(ComboBox combo)
        {
            var item = combo.SelectedItem as ComboBoxItem;
            // Returns empty text when nothing is selected or the item is not a ComboBoxItem.
            // Callers compare the result against the visible labels.
            return item?.Content?.ToString() ?? "";
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is valid only when the window was opened with ShowDialog.
            DialogResult = false;
            Close();
        }
    }
}
