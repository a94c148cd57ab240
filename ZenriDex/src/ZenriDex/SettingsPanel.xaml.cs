/*
 * Drives a settings control whose two navigation lists switch between the preferences, accounts,
 * policies, item-locations, sync and database pages. Initialize must run first: it stores the
 * account context, connection string and account list, builds the policy repository and fills the
 * pages, and the handlers below read those fields. Selecting a policy sends its stored JSON into a
 * type-specific editor, and saving reads the editor back into a Policy, sends it through the
 * policy service, stores the result in the local repository and reloads the list. The shipping
 * editor is a four-step wizard whose panels, buttons and rail markers all follow _currentStep,
 * while _domCostType, _intlEnabled and _intlCostType carry toggle state from loading to reading.
 * Backup and compact run raw SQL on a worker thread and keep both database buttons disabled until
 * they finish.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Calrator;
using Calrator.Data;
using Calrator.Models;
using ZenriDex;

namespace ZenriDex
{
    public partial class SettingsPanel : UserControl
    {
        /// <summary>
        /// Account context passed to Initialize. It picks the starting selection in the account
        /// selectors and is the fallback for building the shipping metadata context. When it is
        /// null, Initialize creates no policy repository.
        /// </summary>
        private EbayAccountContext _accountContext;
        /// <summary>
        /// Connection string shared by every repository, service and raw SQL call in this control.
        /// When it is empty, Initialize skips creating the repository, and backup and compact stop
        /// with a warning.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// One list instance bound to the policy, sync and item-location selectors and to the
        /// accounts list. Disconnecting removes an account from this list and then rebinds the
        /// controls.
        /// </summary>
        private List<EbayUserAccount> _userAccounts;
        /// <summary>
        /// Repository for one user and account. It is rebuilt whenever the policy or sync selector
        /// changes and again before each save, so it follows _selectedAccount. It stays null if
        /// construction failed in Initialize, and then policy loads return early.
        /// </summary>
        private IPolicyRepository _policyRepo;
        /// <summary>
        /// Set by LoadPoliciesPageAsync. LoadEditorFromPolicy and ReadEditorIntoPolicy switch on
        /// it, so it decides which editor panel appears and which Read method runs on save.
        /// </summary>
        private string _currentPolicyType;   // "shipping" | "payment" | "return"
        /// <summary>
        /// Policy open in the editor, or null for a new one. OnSavePolicy uses its Id, or 0 when it
        /// is null, to choose between create and update, and OnDeletePolicy does nothing without
        /// it.
        /// </summary>
        private Policy _editingPolicy;
        /// <summary>
        /// Account used by policy save, delete, usage counts and every sync action. The policy and
        /// sync selector handlers both write it and mirror each other's choice.
        /// </summary>
        private EbayUserAccount _selectedAccount;

        // Step navigation
        private int _currentStep = 0;
        /// <summary>
        /// Rail labels indexed by step number. GoToStep also reads the next entry for the Next
        /// button caption, so the array length must equal TotalSteps.
        /// </summary>
        private static readonly string[] StepLabels = { "Basics", "Domestic", "International", "Package" };
        /// <summary>
        /// GoToStep clamps to the range 0 to TotalSteps-1 and toggles exactly four step panels, so
        /// a new step also needs its own panel and label.
        /// </summary>
        private const int TotalSteps = 4;

        // Domestic cost type state
        private string _domCostType = "FLAT_RATE";

        // International state
        private bool _intlEnabled = false;
        /// <summary>
        /// Selected international cost-type tag, flat rate by default. The cost-type buttons and
        /// LoadShippingEditor write it, and ReadShippingEditor copies it into
        /// InternationalCostType.
        /// </summary>
        private string _intlCostType = "FLAT_RATE";

        // Shipping metadata cache (loaded once per session)
        private EbayShippingMetadata _shippingMetadata;


        /// <summary>
        /// Builds only the XAML tree. The account fields stay empty until Initialize supplies them.
        /// </summary>
        public SettingsPanel()
        {
            InitializeComponent();
        }

        // ======================================================
        // PUBLIC API — called by MainWindow
        // ======================================================
        public void SelectNavItem(string tag)
        {
            // Both lists are cleared before matching, so a tag found in either list leaves exactly
            // one selection. The SelectionChanged handlers return early on the null selections
            // this produces.
            navList.SelectedItem = null;
            navListEbay.SelectedItem = null;

            // Check the policies/accounts list first (blue section)
            foreach (ListBoxItem item in navListEbay.Items)
            {
                // Tags are compared exactly, including case, and the first match wins. If no item
                // matches in either list, both lists stay unselected and the visible page does not
                // change.
                if (item.Tag?.ToString() == tag)
                {
                    navListEbay.SelectedItem = item;
                    return;
                }
            }
            // Then check system settings (gray section)
            foreach (ListBoxItem item in navList.Items)
            {
                if (item.Tag?.ToString() == tag)
                {
                    navList.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Call once before the panel is used. The order matters: the account list is stored before
        /// the pages and selectors bind to it, and setting navList.SelectedIndex at the end opens
        /// the preferences page after everything is filled.
        /// </summary>
        public void Initialize(EbayAccountContext accountContext,
                               string connectionString,
                               List<EbayUserAccount> userAccounts)
        {
            _accountContext = accountContext;
            _connectionString = connectionString;
            _userAccounts = userAccounts;

            if (_accountContext != null && !string.IsNullOrEmpty(_connectionString))
            {
                try
                {
                    // The repository is tied to the context's user and account. If construction
                    // throws, _policyRepo stays null and the policy loaders return without
                    // querying.
                    _policyRepo = new PolicyRepository(_connectionString,
                                                       _accountContext.UserId,
                                                       _accountContext.AccountId);
                }
                catch { /* DB offline — policy page will be empty but won't crash */ }
            }

            // Pushes saved preferences into the checkboxes and combos before any page is shown.
            LoadPreferencesPage();
            LoadAccountsPage();
            // The rail is built once here. Later GoToStep calls only restyle the existing
            // elements.
            BuildStepRail();

            // Populate account selectors
            cmbPolicyAccountSelector.ItemsSource = _userAccounts;
            // Both selectors bind to the same list instance and show each account's Label
            // property.
            cmbPolicyAccountSelector.DisplayMemberPath = "Label";
            cmbSyncAccountSelector.ItemsSource = _userAccounts;
            cmbSyncAccountSelector.DisplayMemberPath = "Label";

            // Select the current account in both — match by AccountId, fall back to first
            if (_accountContext != null && _userAccounts?.Count > 0)
            {
                // Example: with accounts whose AccountIds are 5 and 9 and a context AccountId of
                // 9, the second account is chosen. With no match, the first account is used.
                // _selectedAccount is also set directly, so policy and sync actions have an
                // account even if the user never changes a selector.
                var currentAccount = _userAccounts.FirstOrDefault(
                    a => a.AccountId == _accountContext.AccountId) ?? _userAccounts[0];

                cmbPolicyAccountSelector.SelectedItem = currentAccount;
                cmbSyncAccountSelector.SelectedItem = currentAccount;
                _selectedAccount = currentAccount;
            }

            // Shows the last backup time from saved preferences the first time the Database page
            // opens.
            UpdateLastBackupLabel();

            // Show preferences page on open — user picks section from nav list
            navList.SelectedIndex = 0;
        }

        // ======================================================
        // STEP RAIL
        // ======================================================
        private void BuildStepRail()
        {
            // Clearing first means a second call rebuilds the rail instead of appending a second
            // copy.
            stepRail.Children.Clear();
            for (int i = 0; i < TotalSteps; i++)
            {
                // The loop variable is copied because a for-loop variable is shared by every
                // iteration. Without the copy, every label's handler would call GoToStep(4), which
                // clamps to the last step.
                int idx = i;

                // Each step is a horizontal StackPanel holding a round Border with the step
                // number, a clickable label and, except after the last step, a thin connector.
                var circle = new Border
                {
                    Width = 20,
                    Height = 20,
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                var numberLabel = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                circle.Child = numberLabel;

                // The label gets a right margin of 18 on every step but the last, which separates
                // it from the connector that follows.
                var labelBlock = new TextBlock
                {
                    Text = StepLabels[i],
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, i < TotalSteps - 1 ? 18 : 0, 0)
                };
                labelBlock.Tag = idx;
                // Clicking a label jumps straight to that step. Earlier steps are not validated.
                labelBlock.MouseLeftButtonUp += (s, e) => GoToStep(idx);

                // UpdateStepRailVisuals parses this step_{i} tag to recover the index, so the
                // format must match the prefix removed there.
                var sp = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Tag = $"step_{i}"
                };
                sp.Children.Add(circle);
                sp.Children.Add(labelBlock);

                if (i < TotalSteps - 1)
                {
                    // Connectors follow steps 0 to 2 only, so the rail holds four circles and
                    // three connectors.
                    var connector = new Border
                    {
                        Width = 18,
                        Height = 1,
                        Background = new SolidColorBrush(Color.FromRgb(226, 234, 246)),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 0)
                    };
                    sp.Children.Add(connector);
                }

                stepRail.Children.Add(sp);
            }
            // Applies the starting look, marking _currentStep as the current step.
            UpdateStepRailVisuals();
        }

        /// <summary>
        /// Restyles each rail entry by comparing its parsed index with _currentStep. Earlier steps
        /// show a check mark instead of the number. The current step shows its number with a
        /// semibold label. Later steps show the number with a muted label.
        /// </summary>
        private void UpdateStepRailVisuals()
        {
            for (int i = 0; i < stepRail.Children.Count; i++)
            {
                // Children that are not StackPanels are skipped. The code relies on
                // BuildStepRail's layout: child 0 is the circle and child 1 is the label.
                if (!(stepRail.Children[i] is StackPanel sp)) continue;
                var tag = sp.Tag?.ToString() ?? "";
                // Example: removing the prefix from step_2 leaves 2. A tag that does not parse is
                // skipped.
                if (!int.TryParse(tag.Replace("step_", ""), out int stepIndex)) continue;

                var circle = sp.Children[0] as Border;
                var label = sp.Children[1] as TextBlock;
                if (circle == null || label == null) continue;
                var numBlock = circle.Child as TextBlock;

                // Completed steps swap the digit for a check mark. The other two branches put the
                // digit back, so moving backwards undoes the mark.
                if (stepIndex < _currentStep)
                {
                    circle.Background = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                    if (numBlock != null) numBlock.Text = "✓";
                    label.Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81));
                    label.FontWeight = FontWeights.Normal;
                }
                else if (stepIndex == _currentStep)
                {
                    circle.Background = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                    if (numBlock != null) numBlock.Text = (stepIndex + 1).ToString();
                    label.Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                    label.FontWeight = FontWeights.SemiBold;
                }
                else
                {
                    circle.Background = new SolidColorBrush(Color.FromRgb(203, 213, 225));
                    if (numBlock != null) numBlock.Text = (stepIndex + 1).ToString();
                    label.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                    label.FontWeight = FontWeights.Normal;
                }
            }
        }

        /// <summary>
        /// Clamps the request into range. Example: GoToStep(5) lands on 3 and GoToStep(-1) on 0, so
        /// Prev on the first step and Next on the last change nothing.
        /// </summary>
        private void GoToStep(int step)
        {
            _currentStep = Math.Max(0, Math.Min(step, TotalSteps - 1));

            // After this block exactly one of the four step panels is visible.
            stepPanel0.Visibility = _currentStep == 0 ? Visibility.Visible : Visibility.Collapsed;
            stepPanel1.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            stepPanel2.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
            stepPanel3.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;

            // Prev hides on the first step. Next hides on the last step, where the save button
            // replaces it, so a shipping policy can only be saved from the Package step.
            btnStepPrev.Visibility = _currentStep > 0 ? Visibility.Visible : Visibility.Collapsed;
            btnStepNext.Visibility = _currentStep < TotalSteps - 1 ? Visibility.Visible : Visibility.Collapsed;
            btnSavePolicy.Visibility = _currentStep == TotalSteps - 1 ? Visibility.Visible : Visibility.Collapsed;

            // Example: on step 1 the caption names step 2, International. The caption is left
            // alone on the last step because the button is hidden there.
            if (_currentStep < TotalSteps - 1)
                btnStepNext.Content = "Next: " + StepLabels[_currentStep + 1] + " →";

            UpdateStepRailVisuals();
        }

        /// <summary>
        /// Prev and Next only move the index. Fields are validated once, in ReadShippingEditor,
        /// when the policy is saved.
        /// </summary>
        private void OnStepPrev(object sender, RoutedEventArgs e) => GoToStep(_currentStep - 1);
        private void OnStepNext(object sender, RoutedEventArgs e) => GoToStep(_currentStep + 1);

        // ======================================================
        // NAV
        // ======================================================
        private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection comes from code clearing this list, such as the other handler or
            // SelectNavItem, so it is ignored rather than reopening a page.
            if (navList.SelectedItem == null) return;
            // Deselecting the other list keeps one highlighted item across both sections. The null
            // check covers a moment when that list field is not yet assigned.
            if (navListEbay != null) navListEbay.SelectedItem = null;
            ShowPage((navList.SelectedItem as ListBoxItem)?.Tag?.ToString());
        }

        private void NavListEbay_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (navListEbay.SelectedItem == null) return;
            if (navList != null) navList.SelectedItem = null;
            ShowPage((navListEbay.SelectedItem as ListBoxItem)?.Tag?.ToString());
        }

        /// <summary>
        /// Hides all six pages, then shows the one matching the tag. An unknown tag leaves every
        /// page hidden, while a null or empty tag returns before anything is hidden.
        /// </summary>
        public void ShowPage(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return;

            pagePreferences.Visibility = Visibility.Collapsed;
            pageEbayAccounts.Visibility = Visibility.Collapsed;
            pagePolicies.Visibility = Visibility.Collapsed;
            pageDatabase.Visibility = Visibility.Collapsed;
            pageSync.Visibility = Visibility.Collapsed;
            pageItemLocations.Visibility = Visibility.Collapsed;

            switch (tag)
            {
                case "Preferences":
                    pagePreferences.Visibility = Visibility.Visible;
                    break;
                case "EbayAccounts":
                    pageEbayAccounts.Visibility = Visibility.Visible;
                    break;
                case "Database":
                    pageDatabase.Visibility = Visibility.Visible;
                    break;
                case "Sync":
                    pageSync.Visibility = Visibility.Visible;
                    break;
                case "ItemLocations":
                    pageItemLocations.Visibility = Visibility.Visible;
                    // The page becomes visible first and its data loads afterwards. The returned
                    // task is discarded, so errors are handled inside the loader.
                    _ = LoadItemLocationsPageAsync();
                    break;
                case "Shipping":
                    // The three policy tags share one page. The type string passed here becomes
                    // _currentPolicyType, which selects the repository query and the editor panel.
                    pagePolicies.Visibility = Visibility.Visible;
                    _ = LoadPoliciesPageAsync("shipping", "Shipping Policies", "Manage your eBay shipping policies.");
                    break;
                case "Payment":
                    pagePolicies.Visibility = Visibility.Visible;
                    _ = LoadPoliciesPageAsync("payment", "Payment Policies", "Manage your eBay payment policies.");
                    break;
                case "Returns":
                    pagePolicies.Visibility = Visibility.Visible;
                    _ = LoadPoliciesPageAsync("return", "Return Policies", "Manage your eBay return policies.");
                    break;
            }
        }

        // ======================================================
        // PREFERENCES PAGE
        // ======================================================
        private void LoadPreferencesPage()
        {
            // Copies each stored preference into its control. Combos are matched by item Tag, so a
            // stored value with no matching item leaves the combo as it was. A stored grid row
            // height of zero or less becomes 32 on the slider.
            var p = Calrator.SettingsService.Instance.LoadPreferences();

            chkAutoCapTitle.IsChecked = p.AutoCapitalizeTitle;
            SelectComboByTag(cmbGridFontSize, p.GridFontSize);
            SelectComboByTag(cmbEditorFontSize, p.EditorFontSize);
            SelectComboByTag(cmbDefaultPageSize, p.DefaultPageSize.ToString());

            chkShowSKU.IsChecked = p.ShowSKU;
            chkShowPrice.IsChecked = p.ShowPrice;
            chkShowQuantity.IsChecked = p.ShowQuantity;
            chkShowCondition.IsChecked = p.ShowCondition;
            chkShowLotSize.IsChecked = p.ShowLotSize;
            chkShowDuration.IsChecked = p.ShowDuration;
            chkShowScheduled.IsChecked = p.ShowScheduled;
            chkShowShipping.IsChecked = p.ShowShipping;
            chkShowPayment.IsChecked = p.ShowPayment;
            chkShowReturns.IsChecked = p.ShowReturns;
            chkShowWeight.IsChecked = p.ShowWeight;
            chkShowDimensions.IsChecked = p.ShowDimensions;
            chkShowItemLocation.IsChecked = p.ShowItemLocation;
            chkShowCategory.IsChecked = p.ShowCategory;
            chkShowStoreCategory.IsChecked = p.ShowStoreCategory;
            chkShowDescription.IsChecked = p.ShowDescription;
            chkShowPictures.IsChecked = p.ShowPictures;
            chkShowNotes.IsChecked = p.ShowNotes;
            chkShowVAT.IsChecked = p.ShowVAT;

            // Grid density
            sldGridDensity.Value = p.GridRowHeight > 0 ? p.GridRowHeight : 32;

            // The column checkboxes map one to one onto the ColVisible_ properties, and
            // OnSavePreferences writes the same set back.
            chkColRowNumber.IsChecked = p.ColVisible_RowNumber;
            chkColTitle.IsChecked = p.ColVisible_Title;
            chkColPrice.IsChecked = p.ColVisible_Price;
            chkColQuantity.IsChecked = p.ColVisible_Quantity;
            chkColStatus.IsChecked = p.ColVisible_Status;
            chkColQuantityToList.IsChecked = p.ColVisible_QuantityToList;
            chkColConditionName.IsChecked = p.ColVisible_ConditionName;
            chkColListingType.IsChecked = p.ColVisible_ListingType;
            chkColListingDuration.IsChecked = p.ColVisible_ListingDuration;
            chkColSku.IsChecked = p.ColVisible_Sku;
            chkColListingId.IsChecked = p.ColVisible_ListingId;
            chkColEbayItemId.IsChecked = p.ColVisible_EbayItemId;
            chkColCategoryName.IsChecked = p.ColVisible_CategoryName;
            chkColCategoryId.IsChecked = p.ColVisible_CategoryId;
            chkColStoreCategoryName.IsChecked = p.ColVisible_StoreCategoryName;
            chkColBestOfferEnabled.IsChecked = p.ColVisible_BestOfferEnabled;
            chkColAutoAcceptPercent.IsChecked = p.ColVisible_AutoAcceptPercent;
            chkColAutoRejectPercent.IsChecked = p.ColVisible_AutoRejectPercent;
            chkColShippingPolicyName.IsChecked = p.ColVisible_ShippingPolicyName;
            chkColPaymentPolicyName.IsChecked = p.ColVisible_PaymentPolicyName;
            chkColReturnPolicyName.IsChecked = p.ColVisible_ReturnPolicyName;
            chkColCountry.IsChecked = p.ColVisible_Country;
            chkColPostalCode.IsChecked = p.ColVisible_PostalCode;
            chkColItemLocation.IsChecked = p.ColVisible_ItemLocation;
            chkColItemLocationCity.IsChecked = p.ColVisible_ItemLocationCity;
            chkColItemLocationState.IsChecked = p.ColVisible_ItemLocationState;
            chkColCurrency.IsChecked = p.ColVisible_Currency;
            chkColBuyItNowPrice.IsChecked = p.ColVisible_BuyItNowPrice;
            chkColReservePrice.IsChecked = p.ColVisible_ReservePrice;
            chkColIsSynced.IsChecked = p.ColVisible_IsSynced;
            chkColPhotoCount.IsChecked = p.ColVisible_PhotoCount;
            chkColScheduledAt.IsChecked = p.ColVisible_ScheduledAt;
            chkColCreatedAt.IsChecked = p.ColVisible_CreatedAt;
            chkColUpdatedAt.IsChecked = p.ColVisible_UpdatedAt;
        }

        /// <summary>
        /// Reloads the stored preferences and overwrites only the fields this page edits. Values
        /// this page does not show, such as the last backup time and path, are saved back
        /// unchanged.
        /// </summary>
        private void OnSavePreferences(object sender, RoutedEventArgs e)
        {
            var p = Calrator.SettingsService.Instance.LoadPreferences();

            p.AutoCapitalizeTitle = chkAutoCapTitle.IsChecked == true;
            // A combo with no selection falls back to Medium for font sizes.
            p.GridFontSize = (cmbGridFontSize.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Medium";
            p.EditorFontSize = (cmbEditorFontSize.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Medium";
            // The page size falls back to 250 when nothing is selected or the tag is not an
            // integer. Example: an item tagged 100 saves 100.
            p.DefaultPageSize = int.TryParse((cmbDefaultPageSize.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out int pgSize) ? pgSize : 250;

            p.ShowSKU = chkShowSKU.IsChecked == true;
            p.ShowPrice = chkShowPrice.IsChecked == true;
            p.ShowQuantity = chkShowQuantity.IsChecked == true;
            p.ShowCondition = chkShowCondition.IsChecked == true;
            p.ShowLotSize = chkShowLotSize.IsChecked == true;
            p.ShowDuration = chkShowDuration.IsChecked == true;
            p.ShowScheduled = chkShowScheduled.IsChecked == true;
            p.ShowShipping = chkShowShipping.IsChecked == true;
            p.ShowPayment = chkShowPayment.IsChecked == true;
            p.ShowReturns = chkShowReturns.IsChecked == true;
            p.ShowWeight = chkShowWeight.IsChecked == true;
            p.ShowDimensions = chkShowDimensions.IsChecked == true;
            p.ShowItemLocation = chkShowItemLocation.IsChecked == true;
            p.ShowCategory = chkShowCategory.IsChecked == true;
            p.ShowStoreCategory = chkShowStoreCategory.IsChecked == true;
            p.ShowDescription = chkShowDescription.IsChecked == true;
            p.ShowPictures = chkShowPictures.IsChecked == true;
            p.ShowNotes = chkShowNotes.IsChecked == true;
            p.ShowVAT = chkShowVAT.IsChecked == true;

            // Grid density
            p.GridRowHeight = (int)sldGridDensity.Value;

            // The slider value above is cast, so 31.7 is stored as 31. Here and for every flag, a
            // checkbox in the indeterminate state counts as false.
            p.ColVisible_RowNumber = chkColRowNumber.IsChecked == true;
            p.ColVisible_Title = chkColTitle.IsChecked == true;
            p.ColVisible_Price = chkColPrice.IsChecked == true;
            p.ColVisible_Quantity = chkColQuantity.IsChecked == true;
            p.ColVisible_Status = chkColStatus.IsChecked == true;
            p.ColVisible_QuantityToList = chkColQuantityToList.IsChecked == true;
            p.ColVisible_ConditionName = chkColConditionName.IsChecked == true;
            p.ColVisible_ListingType = chkColListingType.IsChecked == true;
            p.ColVisible_ListingDuration = chkColListingDuration.IsChecked == true;
            p.ColVisible_Sku = chkColSku.IsChecked == true;
            p.ColVisible_ListingId = chkColListingId.IsChecked == true;
            p.ColVisible_EbayItemId = chkColEbayItemId.IsChecked == true;
            p.ColVisible_CategoryName = chkColCategoryName.IsChecked == true;
            p.ColVisible_CategoryId = chkColCategoryId.IsChecked == true;
            p.ColVisible_StoreCategoryName = chkColStoreCategoryName.IsChecked == true;
            p.ColVisible_BestOfferEnabled = chkColBestOfferEnabled.IsChecked == true;
            p.ColVisible_AutoAcceptPercent = chkColAutoAcceptPercent.IsChecked == true;
            p.ColVisible_AutoRejectPercent = chkColAutoRejectPercent.IsChecked == true;
            p.ColVisible_ShippingPolicyName = chkColShippingPolicyName.IsChecked == true;
            p.ColVisible_PaymentPolicyName = chkColPaymentPolicyName.IsChecked == true;
            p.ColVisible_ReturnPolicyName = chkColReturnPolicyName.IsChecked == true;
            p.ColVisible_Country = chkColCountry.IsChecked == true;
            p.ColVisible_PostalCode = chkColPostalCode.IsChecked == true;
            p.ColVisible_ItemLocation = chkColItemLocation.IsChecked == true;
            p.ColVisible_ItemLocationCity = chkColItemLocationCity.IsChecked == true;
            p.ColVisible_ItemLocationState = chkColItemLocationState.IsChecked == true;
            p.ColVisible_Currency = chkColCurrency.IsChecked == true;
            p.ColVisible_BuyItNowPrice = chkColBuyItNowPrice.IsChecked == true;
            p.ColVisible_ReservePrice = chkColReservePrice.IsChecked == true;
            p.ColVisible_IsSynced = chkColIsSynced.IsChecked == true;
            p.ColVisible_PhotoCount = chkColPhotoCount.IsChecked == true;
            p.ColVisible_ScheduledAt = chkColScheduledAt.IsChecked == true;
            p.ColVisible_CreatedAt = chkColCreatedAt.IsChecked == true;
            p.ColVisible_UpdatedAt = chkColUpdatedAt.IsChecked == true;

            // Persists the preferences, then shows the confirmation label, which hides itself
            // after two seconds.
            SettingsService.Instance.SavePreferences(p);
            ShowSavedMessage(lblPrefsSaved);
        }

        private void OnPresetAllFields(object sender, RoutedEventArgs e)
        {
            SetAllFieldCheckboxes(true);
        }

        private void OnPresetMinimal(object sender, RoutedEventArgs e)
        {
            SetAllFieldCheckboxes(false);
            chkShowPrice.IsChecked = true;
            chkShowQuantity.IsChecked = true;
            chkShowCondition.IsChecked = true;
            chkShowShipping.IsChecked = true;
            chkShowDescription.IsChecked = true;
            chkShowPictures.IsChecked = true;
        }

        private void OnPresetNoPolicies(object sender, RoutedEventArgs e)
        {
            SetAllFieldCheckboxes(true);
            chkShowShipping.IsChecked = false;
            chkShowPayment.IsChecked = false;
            chkShowReturns.IsChecked = false;
        }

        /// <summary>
        /// The presets change only checkboxes, and nothing is stored until OnSavePreferences runs.
        /// The array holds all nineteen field checkboxes, so a new field checkbox must be added
        /// here for the presets to reach it.
        /// </summary>
        private void SetAllFieldCheckboxes(bool value)
        {
            CheckBox[] all = {
                chkShowSKU, chkShowPrice, chkShowQuantity, chkShowCondition,
                chkShowLotSize, chkShowDuration, chkShowScheduled,
                chkShowShipping, chkShowPayment, chkShowReturns,
                chkShowWeight, chkShowDimensions, chkShowItemLocation,
                chkShowCategory, chkShowStoreCategory, chkShowDescription,
                chkShowPictures, chkShowNotes, chkShowVAT
            };
            foreach (var cb in all) cb.IsChecked = value;
        }

        private void OnColPresetShowAll(object sender, RoutedEventArgs e)
        {
            SetAllColumnCheckboxes(true);
        }

        /// <summary>
        /// Turns every column off, then turns twelve columns back on.
        /// </summary>
        private void OnColPresetEssential(object sender, RoutedEventArgs e)
        {
            SetAllColumnCheckboxes(false);
            chkColRowNumber.IsChecked = true;
            chkColTitle.IsChecked = true;
            chkColPrice.IsChecked = true;
            chkColQuantity.IsChecked = true;
            chkColStatus.IsChecked = true;
            chkColConditionName.IsChecked = true;
            chkColListingType.IsChecked = true;
            chkColSku.IsChecked = true;
            chkColShippingPolicyName.IsChecked = true;
            chkColIsSynced.IsChecked = true;
            chkColPhotoCount.IsChecked = true;
            chkColCreatedAt.IsChecked = true;
        }

        /// <summary>
        /// Keeps every column except the five location columns.
        /// </summary>
        private void OnColPresetNoLocation(object sender, RoutedEventArgs e)
        {
            SetAllColumnCheckboxes(true);
            chkColCountry.IsChecked = false;
            chkColPostalCode.IsChecked = false;
            chkColItemLocation.IsChecked = false;
            chkColItemLocationCity.IsChecked = false;
            chkColItemLocationState.IsChecked = false;
        }

        /// <summary>
        /// Holds all 34 column checkboxes. The column presets rely on this list being complete.
        /// </summary>
        private void SetAllColumnCheckboxes(bool value)
        {
            CheckBox[] all = {
                chkColRowNumber, chkColTitle, chkColPrice, chkColQuantity, chkColStatus,
                chkColQuantityToList, chkColConditionName, chkColListingType, chkColListingDuration,
                chkColSku, chkColListingId, chkColEbayItemId, chkColCategoryName, chkColCategoryId,
                chkColStoreCategoryName, chkColBestOfferEnabled, chkColAutoAcceptPercent, chkColAutoRejectPercent,
                chkColShippingPolicyName, chkColPaymentPolicyName, chkColReturnPolicyName,
                chkColCountry, chkColPostalCode, chkColItemLocation, chkColItemLocationCity, chkColItemLocationState,
                chkColCurrency, chkColBuyItNowPrice, chkColReservePrice, chkColIsSynced, chkColPhotoCount,
                chkColScheduledAt, chkColCreatedAt, chkColUpdatedAt
            };
            foreach (var cb in all) cb.IsChecked = value;
        }

        // ======================================================
        // POLICY PAGES
        // ======================================================
        private void OnPolicyAccountChanged(object sender, SelectionChangedEventArgs e)
        {
            // Switching accounts rebuilds the repository for the new account and copies the choice
            // into the sync selector. Giving a selector the item it already holds raises no new
            // selection change, so the two handlers do not loop.
            if (!(cmbPolicyAccountSelector.SelectedItem is EbayUserAccount account)) return;
            _selectedAccount = account;
            _policyRepo = new PolicyRepository(_connectionString, account.UserId, account.AccountId);
            cmbSyncAccountSelector.SelectedItem = account;
            // Reloads only when the policies page is on screen, and reuses the current title and
            // subtitle so the header stays the same.
            if (pagePolicies.Visibility == Visibility.Visible)
                _ = LoadPoliciesPageAsync(_currentPolicyType, lblPolicyTitle.Text, lblPolicySubtitle.Text);
        }

        /// <summary>
        /// Resets the editor first, so a policy from another type or account cannot be saved by
        /// mistake. It then loads the requested type's policies. For shipping, the metadata load is
        /// awaited first, so the service dropdowns are filled before a policy can be opened.
        /// </summary>
        private async Task LoadPoliciesPageAsync(string type, string title, string subtitle)
        {
            _currentPolicyType = type;
            _editingPolicy = null;
            lblPolicyTitle.Text = title;
            lblPolicySubtitle.Text = subtitle;
            policyEditor.Visibility = Visibility.Collapsed;

            // With no repository or account, the header still updates, but the list keeps whatever
            // it showed before.
            if (_policyRepo == null || _selectedAccount == null) return;

            // Load shipping metadata first so the dropdowns are populated before the user opens a policy
            if (type == "shipping")
                await EnsureShippingMetadataAsync();

            try
            {
                var policies = await _policyRepo.GetPoliciesAsync(type);
                lstPolicies.ItemsSource = policies;
            }
            catch (Exception ex)
            {
                // Load failures appear in a message box and leave the list as it was.
                MessageBox.Show("Error loading policies: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs its body at most once per panel instance. After the first call, whether it
        /// succeeded or failed, _shippingMetadata is non-null, so later calls return at once. A
        /// failed fetch stores empty metadata, so the service combos hold only (none) for the rest
        /// of the session.
        /// </summary>
        private async Task EnsureShippingMetadataAsync()
        {
            if (_shippingMetadata != null) return;
            if (_accountContext == null && _selectedAccount == null)
            {
                _shippingMetadata = new EbayShippingMetadata();
                PopulateShippingDropdowns();
                return;
            }
            try
            {
                // The selected account supplies both ids. The context given to Initialize is the
                // fallback for each one.
                var ctx = new EbayAccountContext(
                    _selectedAccount?.UserId ?? _accountContext.UserId,
                    _selectedAccount?.AccountId ?? _accountContext.AccountId);
                var svc = new EbayPolicyService(_connectionString, ctx);
                _shippingMetadata = await svc.GetShippingMetadataAsync(false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Shipping metadata load failed: {ex.Message}");
                _shippingMetadata = new EbayShippingMetadata(); // empty — user can still type manually
            }
            PopulateShippingDropdowns();
        }

        /// <summary>
        /// Rebuilds the three domestic and two international service combos from the cached
        /// metadata. Each combo starts with a (none) item whose tag is an empty string and selects
        /// it. ReadShippingEditor treats the empty tag as no service on that row.
        /// </summary>
        private void PopulateShippingDropdowns()
        {
            if (_shippingMetadata == null) return;

            // Domestic service dropdowns
            foreach (var cmb in new[] { cmbDomShip1, cmbDomShip2, cmbDomShip3 })
            {
                cmb.Items.Clear();
                cmb.Items.Add(new ComboBoxItem { Content = "(none)", Tag = "" });
                foreach (var svc in _shippingMetadata.DomesticServices)
                    cmb.Items.Add(new ComboBoxItem { Content = svc.DisplayName, Tag = svc.ServiceCode });
                cmb.SelectedIndex = 0;
            }

            // International service dropdowns
            foreach (var cmb in new[] { cmbIntlShip1, cmbIntlShip2 })
            {
                cmb.Items.Clear();
                cmb.Items.Add(new ComboBoxItem { Content = "(none)", Tag = "" });
                foreach (var svc in _shippingMetadata.InternationalServices)
                    cmb.Items.Add(new ComboBoxItem { Content = svc.DisplayName, Tag = svc.ServiceCode });
                cmb.SelectedIndex = 0;
            }

            // Handling times
            if (_shippingMetadata.HandlingTimes?.Count > 0)
            {
                // The handling-time combo is replaced only when the metadata has entries, so with
                // empty metadata its existing items stay. Each tag is the MaxHandlingTime value as
                // text, which ReadShippingEditor parses back into HandlingTimeDays.
                cmbHandlingTime.Items.Clear();
                foreach (var ht in _shippingMetadata.HandlingTimes)
                    cmbHandlingTime.Items.Add(new ComboBoxItem { Content = ht.DisplayName, Tag = ht.MaxHandlingTime.ToString() });
            }
        }

        // ======================================================
        // ITEM LOCATIONS
        // ======================================================
        private async Task LoadItemLocationsPageAsync()
        {
            // The selector is bound on the first visit only, while its ItemsSource is still null,
            // so later visits keep the user's choice. It prefers the account matching the startup
            // context, otherwise the first account.
            if (cmbItemLocationsAccountSelector.ItemsSource == null && _userAccounts != null)
            {
                cmbItemLocationsAccountSelector.ItemsSource = _userAccounts;
                cmbItemLocationsAccountSelector.DisplayMemberPath = "Label";
                var matched = _userAccounts.FirstOrDefault(a => a.AccountId == _accountContext?.AccountId);
                cmbItemLocationsAccountSelector.SelectedItem = matched ?? _userAccounts.FirstOrDefault();
            }

            var account = cmbItemLocationsAccountSelector.SelectedItem as EbayUserAccount;
            // When no account can be selected, the list and editor are cleared and a prompt
            // replaces the query.
            if (account == null)
            {
                lblItemLocationsStatus.Text = "Please select an account to manage locations.";
                lblItemLocationsStatus.Foreground = Brushes.OrangeRed;
                lstItemLocations.ItemsSource = null;
                itemLocationEditor.Visibility = Visibility.Collapsed;
                return;
            }

            await RefreshItemLocationsListAsync(account);
        }

        private async Task RefreshItemLocationsListAsync(EbayUserAccount account)
        {
            // Queries every location for the account's user and account ids with a new repository,
            // binds the result and shows the count. On success ClearItemLocationEditor also clears
            // the list selection, so a caller that wants a row selected must reselect it after
            // awaiting this.
            lblItemLocationsStatus.Text = $"Loading locations for {account.Label}…";
            lblItemLocationsStatus.Foreground = Brushes.DodgerBlue;
            try
            {
                var repo = new ItemLocationRepository(_connectionString);
                var locations = await repo.GetAllAsync(account.UserId, account.AccountId);
                lstItemLocations.ItemsSource = locations;
                lblItemLocationsStatus.Text = $"Showing {locations.Count} location(s)";
                lblItemLocationsStatus.Foreground = Brushes.Green;
                ClearItemLocationEditor();
            }
            catch (Exception ex)
            {
                // On failure the previous list stays bound and the editor is left unchanged.
                lblItemLocationsStatus.Text = $"Error loading locations: {ex.Message}";
                lblItemLocationsStatus.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Account changes reload the list without awaiting. The refresh reports its own errors in
        /// the status label.
        /// </summary>
        private void OnItemLocationsAccountChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(cmbItemLocationsAccountSelector.SelectedItem is EbayUserAccount account)) return;
            _ = RefreshItemLocationsListAsync(account);
        }

        private void OnItemLocationSelected(object sender, SelectionChangedEventArgs e)
        {
            // A null selection puts the form back into new-location mode.
            if (!(lstItemLocations.SelectedItem is ItemLocation loc))
            {
                ClearItemLocationEditor();
                return;
            }
            LoadItemLocationIntoEditor(loc);
        }

        /// <summary>
        /// Null fields show as empty text. The editor switches to update mode and enables delete.
        /// OnSaveItemLocation later chooses between update and create from the list selection, not
        /// from this caption.
        /// </summary>
        private void LoadItemLocationIntoEditor(ItemLocation loc)
        {
            txtItemLocationName.Text = loc.LocationName ?? "";
            txtItemLocationCity.Text = loc.City ?? "";
            txtItemLocationState.Text = loc.State ?? "";
            txtItemLocationPostal.Text = loc.PostalCode ?? "";
            txtItemLocationCountry.Text = loc.Country ?? "";
            lblItemLocationEditorTitle.Text = "Edit Location";
            btnSaveItemLocation.Content = "✓ Update";
            btnDeleteItemLocation.IsEnabled = true;
            itemLocationEditor.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Back to create mode: the list row is deselected, so the next save takes the new-location
        /// path, every field is emptied and delete is disabled.
        /// </summary>
        private void ClearItemLocationEditor()
        {
            lstItemLocations.SelectedItem = null;
            txtItemLocationName.Clear();
            txtItemLocationPostal.Clear();
            txtItemLocationCountry.Clear();
            txtItemLocationCity.Clear();
            txtItemLocationState.Clear();
            lblItemLocationEditorTitle.Text = "New Location";
            btnSaveItemLocation.Content = "✓ Save";
            btnDeleteItemLocation.IsEnabled = false;
            // Keep editor visible so user can type a new location
            itemLocationEditor.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Focus goes to the name, the only field a save requires.
        /// </summary>
        private void OnNewItemLocation(object sender, RoutedEventArgs e)
        {
            ClearItemLocationEditor();
            txtItemLocationName.Focus();
        }

        /// <summary>
        /// Whether a list row is selected decides create or update. The name must not be blank.
        /// Every text field is trimmed, and blank optional fields are saved as empty strings.
        /// </summary>
        private async void OnSaveItemLocation(object sender, RoutedEventArgs e)
        {
            if (!(cmbItemLocationsAccountSelector.SelectedItem is EbayUserAccount account)) return;

            if (string.IsNullOrWhiteSpace(txtItemLocationName.Text))
            {
                MessageBox.Show("Location Name is required.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var existing = lstItemLocations.SelectedItem as ItemLocation;
            bool isNew = existing == null;

            // A new record has LocationID 0 until CreateAsync returns its id. The id is written
            // back so the row can be found again after the reload.
            var locationToSave = new ItemLocation
            {
                LocationID = isNew ? 0 : existing.LocationID,
                UserID = account.UserId,
                AccountID = account.AccountId,
                LocationName = txtItemLocationName.Text.Trim(),
                PostalCode = txtItemLocationPostal.Text.Trim(),
                Country = txtItemLocationCountry.Text.Trim(),
                City = txtItemLocationCity.Text.Trim(),
                State = txtItemLocationState.Text.Trim()
            };

            try
            {
                var repo = new ItemLocationRepository(_connectionString);
                if (isNew)
                {
                    locationToSave.LocationID = await repo.CreateAsync(locationToSave);
                    ShowItemLocationSavedMessage("✓ Location created.");
                }
                else
                {
                    await repo.UpdateAsync(locationToSave);
                    ShowItemLocationSavedMessage("✓ Location updated.");
                }
                // The refresh clears the selection, so the saved row is found again by LocationID
                // and reselected, which keeps the editor in update mode. The lookup works only
                // when the bound source is a List<ItemLocation>; otherwise the cast gives null and
                // nothing is selected.
                await RefreshItemLocationsListAsync(account);
                var reloaded = (lstItemLocations.ItemsSource as List<ItemLocation>)
                    ?.FirstOrDefault(l => l.LocationID == locationToSave.LocationID);
                if (reloaded != null) lstItemLocations.SelectedItem = reloaded;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving location:\n\n" + ex.Message,
                    "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void OnDeleteItemLocation(object sender, RoutedEventArgs e)
        {
            // Needs a selected location and a selected account. The usage count chooses the
            // dialog: a location used by draft, in-progress or active listings gets a warning with
            // the count, any other location gets a plain confirmation. Either way, only Yes
            // continues.
            if (!(lstItemLocations.SelectedItem is ItemLocation loc)) return;
            if (!(cmbItemLocationsAccountSelector.SelectedItem is EbayUserAccount account)) return;

            // A failed count query returns 0, so the plain confirmation is shown.
            int usageCount = await GetItemLocationUsageCountAsync(loc.LocationID, account);
            if (usageCount > 0)
            {
                var usageConfirm = MessageBox.Show(
                    $"\"{loc.LocationName}\" is assigned to {usageCount} listing(s).\n\n" +
                    "Deleting will clear the location from these listings. Continue?",
                    "Location In Use", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (usageConfirm != MessageBoxResult.Yes) return;
            }
            else
            {
                var confirm = MessageBox.Show(
                    $"Delete \"{loc.LocationName}\"?",
                    "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;
            }

            try
            {
                var repo = new ItemLocationRepository(_connectionString);
                // The delete is limited to the account's user and account ids as well as the
                // location id. The saved-message helper also marks the main window's location
                // dropdown stale before the list reloads.
                await repo.DeleteAsync(loc.LocationID, account.UserId, account.AccountId);
                ShowItemLocationSavedMessage("✓ Location deleted.");
                await RefreshItemLocationsListAsync(account);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error deleting location:\n\n" + ex.Message,
                    "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Counts listings for this account, in the Draft, WorkInProgress or Active state, that use
        /// this location. The values are passed as parameters. Any exception, including a failed
        /// connection, returns 0.
        /// </summary>
        private async Task<int> GetItemLocationUsageCountAsync(int locationId, EbayUserAccount account)
        {
            try
            {
                using var conn = new System.Data.SqlClient.SqlConnection(_connectionString);
                await conn.OpenAsync();
                using var cmd = new System.Data.SqlClient.SqlCommand(
                    @"SELECT COUNT(*) FROM Listing 
              WHERE ItemLocationId = @locId 
              AND AccountID = @accountId 
              AND Status IN ('Draft', 'WorkInProgress', 'Active')", conn);
                cmd.Parameters.AddWithValue("@locId", locationId);
                cmd.Parameters.AddWithValue("@accountId", account.AccountId);
                // COUNT(*) comes back as a boxed int, so the unboxing cast matches the scalar's
                // type.
                return (int)await cmd.ExecuteScalarAsync();
            }
            catch { return 0; }
        }

        private void ShowItemLocationSavedMessage(string message)
        {
            // Shown after every create, update and delete: the editor's location dropdown reloads on its next open.
            (Window.GetWindow(this) as MainWindow)?.InvalidateLocationDropdown();
            lblItemLocationSaved.Text = message;
            lblItemLocationSaved.Visibility = Visibility.Visible;
            // Each call creates its own two-second timer, which hides the label on its first tick
            // and then stops itself.
            var timer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, _) => { lblItemLocationSaved.Visibility = Visibility.Collapsed; timer.Stop(); };
            timer.Start();
        }

        private void OnPolicySelected(object sender, SelectionChangedEventArgs e)
        {
            // Selecting a policy makes it the editing target. A null selection, as when
            // OnNewPolicy clears the list, returns early and leaves _editingPolicy as it is.
            if (!(lstPolicies.SelectedItem is Policy policy)) return;
            _editingPolicy = policy;
            LoadEditorFromPolicy(policy);
        }

        private void OnNewPolicy(object sender, RoutedEventArgs e)
        {
            // _editingPolicy is cleared before the list selection, so the next save creates a
            // policy with Id 0 instead of updating the one selected before.
            _editingPolicy = null;
            lstPolicies.SelectedItem = null;
            LoadEditorFromPolicy(null);
        }

        /// <summary>
        /// Hides the three type panels and clears the status labels, then shows the panel for
        /// _currentPolicyType. That panel is filled with defaults for a new policy or from the
        /// policy's RawJSON otherwise. Delete is disabled for new policies. An unknown type shows
        /// the editor with no type panel.
        /// </summary>
        private void LoadEditorFromPolicy(Policy policy)
        {
            panelShipping.Visibility = Visibility.Collapsed;
            panelPayment.Visibility = Visibility.Collapsed;
            panelReturn.Visibility = Visibility.Collapsed;
            ClearPolicyStatus();

            bool isNew = policy == null;
            lblPolicyEditorTitle.Text = isNew ? "New Policy" : "Edit Policy";
            btnDeletePolicy.IsEnabled = !isNew;

            switch (_currentPolicyType)
            {
                case "shipping":
                    panelShipping.Visibility = Visibility.Visible;
                    // LoadShippingEditor also moves the wizard back to its first step.
                    var shipDetails = isNew ? new ShippingDetails() : ShippingDetails.FromRawJSON(policy.RawJSON);
                    LoadShippingEditor(shipDetails);
                    break;
                case "payment":
                    panelPayment.Visibility = Visibility.Visible;
                    var payDetails = isNew ? new PaymentDetails() : PaymentDetails.FromRawJSON(policy.RawJSON);
                    LoadPaymentEditor(payDetails);
                    break;
                case "return":
                    panelReturn.Visibility = Visibility.Visible;
                    var retDetails = isNew ? new ReturnDetails() : ReturnDetails.FromRawJSON(policy.RawJSON);
                    LoadReturnEditor(retDetails);
                    break;
            }

            policyEditor.Visibility = Visibility.Visible;
        }

        // ======================================================
        // SHIPPING EDITOR
        // ======================================================
        private void LoadShippingEditor(ShippingDetails d)
        {
            // Every opened policy starts on Basics, whatever step the previous one was left on.
            GoToStep(0);

            txtPolicyName.Text = d.Name ?? "";
            txtPolicyDescription.Text = d.Description ?? "";
            // Handling time is matched by its number as text. Example: HandlingTimeDays 3 selects
            // the item tagged 3. A value with no matching item leaves the combo as it was.
            SelectComboByTag(cmbHandlingTime, d.HandlingTimeDays.ToString());

            // Domestic
            _domCostType = string.IsNullOrEmpty(d.DomesticCostType) ? "FLAT_RATE" : d.DomesticCostType;
            // An empty stored cost type counts as flat rate. The button array and tag array are
            // paired by position, so reordering one means reordering the other.
            ApplyCostTypeStyle(new[] { btnDomFlat, btnDomFree, btnDomCalculated, btnDomFreight },
                               _domCostType,
                               new[] { "FLAT_RATE", "FREE", "CALCULATED", "NOT_SPECIFIED" });
            // Both run before the service rows are written, so the cost text set below replaces
            // any text these two methods put into the cost boxes.
            UpdateDomHint();
            UpdateDomCostFieldStates();

            // Up to three domestic services are shown, in list order. A cost of zero or less shows
            // as an empty box, and amounts use two decimals, so 4.5 shows as 4.50.
            var domSvcs = d.DomesticServices;
            SelectComboByTag(cmbDomShip1, domSvcs.Count > 0 ? domSvcs[0].ServiceCode : "");
            txtDomShipCost1.Text = domSvcs.Count > 0 && domSvcs[0].ShippingCost > 0 ? domSvcs[0].ShippingCost.ToString("F2") : "";
            txtDomShipAdd1.Text = domSvcs.Count > 0 && domSvcs[0].AdditionalCost > 0 ? domSvcs[0].AdditionalCost.ToString("F2") : "";
            chkDomFree1.IsChecked = domSvcs.Count > 0 && domSvcs[0].FreeShipping;

            SelectComboByTag(cmbDomShip2, domSvcs.Count > 1 ? domSvcs[1].ServiceCode : "");
            txtDomShipCost2.Text = domSvcs.Count > 1 && domSvcs[1].ShippingCost > 0 ? domSvcs[1].ShippingCost.ToString("F2") : "";
            txtDomShipAdd2.Text = domSvcs.Count > 1 && domSvcs[1].AdditionalCost > 0 ? domSvcs[1].AdditionalCost.ToString("F2") : "";
            chkDomFree2.IsChecked = domSvcs.Count > 1 && domSvcs[1].FreeShipping;

            SelectComboByTag(cmbDomShip3, domSvcs.Count > 2 ? domSvcs[2].ServiceCode : "");
            txtDomShipCost3.Text = domSvcs.Count > 2 && domSvcs[2].ShippingCost > 0 ? domSvcs[2].ShippingCost.ToString("F2") : "";
            txtDomShipAdd3.Text = domSvcs.Count > 2 && domSvcs[2].AdditionalCost > 0 ? domSvcs[2].AdditionalCost.ToString("F2") : "";
            chkDomFree3.IsChecked = domSvcs.Count > 2 && domSvcs[2].FreeShipping;

            txtDomHandlingCharge.Text = d.DomesticHandlingCharge > 0 ? d.DomesticHandlingCharge.ToString("F2") : "";

            // International
            _intlEnabled = (d.InternationalServices?.Count > 0) || d.IntlEnabled;
            // International is on when the policy has any international service or its flag is
            // set. A policy with services but a false flag still opens with the section enabled.
            ApplyIntlToggle(_intlEnabled);
            _intlCostType = string.IsNullOrEmpty(d.InternationalCostType) ? "FLAT_RATE" : d.InternationalCostType;
            // The international buttons have their own three tags, paired by position with the
            // buttons.
            ApplyCostTypeStyle(new[] { btnIntlFlat, btnIntlCalculated, btnIntlEbay },
                               _intlCostType,
                               new[] { "FLAT_RATE", "CALCULATED", "EBAY_INTL" });

            // A null international list counts as empty, so both rows get an empty service code
            // and blank costs.
            var intlSvcs = d.InternationalServices ?? new List<ShippingServiceEntry>();
            SelectComboByTag(cmbIntlShip1, intlSvcs.Count > 0 ? intlSvcs[0].ServiceCode : "");
            txtIntlShipCost1.Text = intlSvcs.Count > 0 && intlSvcs[0].ShippingCost > 0 ? intlSvcs[0].ShippingCost.ToString("F2") : "";
            txtIntlShipAdd1.Text = intlSvcs.Count > 0 && intlSvcs[0].AdditionalCost > 0 ? intlSvcs[0].AdditionalCost.ToString("F2") : "";
            SelectComboByTag(cmbIntlShip2, intlSvcs.Count > 1 ? intlSvcs[1].ServiceCode : "");
            txtIntlShipCost2.Text = intlSvcs.Count > 1 && intlSvcs[1].ShippingCost > 0 ? intlSvcs[1].ShippingCost.ToString("F2") : "";
            txtIntlShipAdd2.Text = intlSvcs.Count > 1 && intlSvcs[1].AdditionalCost > 0 ? intlSvcs[1].AdditionalCost.ToString("F2") : "";
            txtIntlHandlingCharge.Text = d.InternationalHandlingCharge > 0 ? d.InternationalHandlingCharge.ToString("F2") : "";

            // Package
            txtWeightLbs.Text = d.WeightLbs > 0 ? d.WeightLbs.ToString("F0") : "";
            // Package values are shown without decimals, so a stored 2.4 shows as 2. Values of
            // zero or less show as empty boxes.
            txtWeightOz.Text = d.WeightOz > 0 ? d.WeightOz.ToString("F0") : "";
            txtDimLength.Text = d.DimLength > 0 ? d.DimLength.ToString("F0") : "";
            txtDimWidth.Text = d.DimWidth > 0 ? d.DimWidth.ToString("F0") : "";
            txtDimHeight.Text = d.DimHeight > 0 ? d.DimHeight.ToString("F0") : "";
            // A null package type falls back to the thick-envelope tag.
            SelectComboByTag(cmbPackageType, d.PackageType ?? "PACKAGE_THICK_ENVELOPE");
        }

        /// <summary>
        /// Each cost-type button keeps its type in Tag, and a missing tag falls back to flat rate.
        /// The styling, hint and cost-field states are then refreshed for the new value.
        /// </summary>
        private void OnDomCostTypeSelected(object sender, RoutedEventArgs e)
        {
            _domCostType = (sender as Button)?.Tag?.ToString() ?? "FLAT_RATE";
            ApplyCostTypeStyle(new[] { btnDomFlat, btnDomFree, btnDomCalculated, btnDomFreight },
                               _domCostType,
                               new[] { "FLAT_RATE", "FREE", "CALCULATED", "NOT_SPECIFIED" });
            UpdateDomHint();
            UpdateDomCostFieldStates();
        }

        private void UpdateDomHint()
        {
            // An unknown cost type clears the hint.
            switch (_domCostType)
            {
                case "FLAT_RATE": lblDomHint.Text = "Enter a cost per shipment. Use 'Add'l item' to discount combined orders."; break;
                case "FREE": lblDomHint.Text = "Buyer pays $0 — you absorb the shipping cost. The first service row will be marked free."; break;
                case "CALCULATED": lblDomHint.Text = "eBay quotes the cost at checkout using buyer location + package dimensions (step 4)."; break;
                case "NOT_SPECIFIED": lblDomHint.Text = "Freight shipping for heavy items over 150 lbs. Configure via your eBay account's freight settings."; break;
                default: lblDomHint.Text = ""; break;
            }
        }

        /// <summary>
        /// Calculated mode locks the three cost boxes with the disabled style and fills them with
        /// calc. ReadShippingEditor cannot parse that text and stores a cost of 0. Free mode checks
        /// the first row's free box and sets every cost to 0.00. The per-row free boxes are enabled
        /// only in flat-rate and freight modes.
        /// </summary>
        private void UpdateDomCostFieldStates()
        {
            bool isCalc = _domCostType == "CALCULATED";
            bool isFree = _domCostType == "FREE";
            var costBoxStyle = isCalc ? (Style)FindResource("DisabledTextBox") : (Style)FindResource("SmallTextBox");
            foreach (var tb in new[] { txtDomShipCost1, txtDomShipCost2, txtDomShipCost3 })
            {
                tb.Style = costBoxStyle;
                tb.IsReadOnly = isCalc;
                if (isCalc) tb.Text = "calc";
            }
            foreach (var chk in new[] { chkDomFree1, chkDomFree2, chkDomFree3 })
                chk.IsEnabled = !isCalc && !isFree;
            if (isFree)
            {
                chkDomFree1.IsChecked = true;
                foreach (var tb in new[] { txtDomShipCost1, txtDomShipCost2, txtDomShipCost3 })
                    tb.Text = "0.00";
            }
        }

        /// <summary>
        /// Ignores the sender and always locks the first row's cost box at 0.00.
        /// </summary>
        private void OnDomFreeChecked(object sender, RoutedEventArgs e)
        {
            txtDomShipCost1.Text = "0.00";
            txtDomShipCost1.IsReadOnly = true;
            txtDomShipCost1.Style = (Style)FindResource("DisabledTextBox");
        }
        /// <summary>
        /// Unlocks the first cost box and blanks it only if it still reads 0.00.
        /// </summary>
        private void OnDomFreeUnchecked(object sender, RoutedEventArgs e)
        {
            txtDomShipCost1.IsReadOnly = false;
            txtDomShipCost1.Style = (Style)FindResource("SmallTextBox");
            if (txtDomShipCost1.Text == "0.00") txtDomShipCost1.Text = "";
        }

        /// <summary>
        /// Works like the domestic handler, with two cost boxes and no free option. Leaving
        /// calculated mode unlocks the boxes, but their calc text stays until edited and parses as
        /// 0 on save.
        /// </summary>
        private void OnIntlCostTypeSelected(object sender, RoutedEventArgs e)
        {
            _intlCostType = (sender as Button)?.Tag?.ToString() ?? "FLAT_RATE";
            ApplyCostTypeStyle(new[] { btnIntlFlat, btnIntlCalculated, btnIntlEbay },
                               _intlCostType,
                               new[] { "FLAT_RATE", "CALCULATED", "EBAY_INTL" });
            bool isCalc = _intlCostType == "CALCULATED";
            var costBoxStyle = isCalc ? (Style)FindResource("DisabledTextBox") : (Style)FindResource("SmallTextBox");
            foreach (var tb in new[] { txtIntlShipCost1, txtIntlShipCost2 })
            {
                tb.Style = costBoxStyle;
                tb.IsReadOnly = isCalc;
                if (isCalc) tb.Text = "calc";
            }
        }

        /// <summary>
        /// Highlights the button whose paired tag equals selectedTag and resets the others. Buttons
        /// and tags are matched by index, so tags must be at least as long as buttons. If nothing
        /// matches, every button looks unselected. When a button's content is a StackPanel, its
        /// first child TextBlock gets the text brush.
        /// </summary>
        private void ApplyCostTypeStyle(Button[] buttons, string selectedTag, string[] tags)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                bool sel = tags[i] == selectedTag;
                buttons[i].Background = sel
                    ? new SolidColorBrush(Color.FromRgb(219, 234, 254))
                    : Brushes.White;
                buttons[i].BorderBrush = sel
                    ? new SolidColorBrush(Color.FromRgb(59, 130, 246))
                    : new SolidColorBrush(Color.FromRgb(192, 212, 240));
                if (buttons[i].Content is StackPanel sp && sp.Children[0] is TextBlock t)
                    t.Foreground = sel
                        ? new SolidColorBrush(Color.FromRgb(29, 78, 216))
                        : new SolidColorBrush(Color.FromRgb(55, 65, 81));
            }
        }

        /// <summary>
        /// The toggle is a clickable element, not a checkbox, so its state lives in _intlEnabled
        /// and is flipped here. ReadShippingEditor collects international rows and regions only
        /// while it is true.
        /// </summary>
        private void OnIntlToggleClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _intlEnabled = !_intlEnabled;
            ApplyIntlToggle(_intlEnabled);
        }

        /// <summary>
        /// Shows or hides the international fields, recolors the track and moves the thumb to the
        /// right or left edge with a 2-unit inset.
        /// </summary>
        private void ApplyIntlToggle(bool enabled)
        {
            panelIntlFields.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            intlToggleSwitch.Background = enabled
                ? new SolidColorBrush(Color.FromRgb(59, 130, 246))
                : new SolidColorBrush(Color.FromRgb(203, 213, 225));
            intlToggleThumb.HorizontalAlignment = enabled
                ? HorizontalAlignment.Right
                : HorizontalAlignment.Left;
            intlToggleThumb.Margin = enabled
                ? new Thickness(0, 0, 2, 0)
                : new Thickness(2, 0, 0, 0);
        }

        // ======================================================
        // READ SHIPPING EDITOR → Policy
        // ======================================================
        private ShippingDetails ReadShippingEditor()
        {
            // Every numeric box that does not parse, including a blank or calc box, becomes 0, and
            // handling time falls back to 1 day. When the name is blank the method shows an error,
            // jumps to Basics and returns null, which callers treat as do not save.
            var d = new ShippingDetails
            {
                Name = txtPolicyName.Text.Trim(),
                Description = txtPolicyDescription.Text.Trim(),
                HandlingTimeDays = int.TryParse(SelectedTag(cmbHandlingTime), out int ht) ? ht : 1,

                DomesticCostType = _domCostType,
                DomesticHandlingCharge = decimal.TryParse(txtDomHandlingCharge.Text, out decimal dhc) ? dhc : 0m,

                IntlEnabled = _intlEnabled,
                InternationalCostType = _intlCostType,
                InternationalHandlingCharge = decimal.TryParse(txtIntlHandlingCharge.Text, out decimal ihc) ? ihc : 0m,

                // Package
                PackageType = SelectedTag(cmbPackageType) ?? "PACKAGE_THICK_ENVELOPE",
                WeightLbs = decimal.TryParse(txtWeightLbs.Text, out decimal lbs) ? lbs : 0,
                WeightOz = decimal.TryParse(txtWeightOz.Text, out decimal oz) ? oz : 0,
                DimLength = decimal.TryParse(txtDimLength.Text, out decimal len) ? len : 0,
                DimWidth = decimal.TryParse(txtDimWidth.Text, out decimal wid) ? wid : 0,
                DimHeight = decimal.TryParse(txtDimHeight.Text, out decimal hgt) ? hgt : 0
            };

            // Domestic services
            void AddDom(ComboBox svc, TextBox cost, TextBox add, CheckBox free, int order)
            {
                // Rows left on (none) or unselected add nothing, so SortOrder values can skip.
                // Example: filling rows 1 and 3 gives orders 1 and 3.
                var code = SelectedTag(svc) ?? "";
                if (string.IsNullOrEmpty(code)) return;
                d.DomesticServices.Add(new ShippingServiceEntry
                {
                    ServiceCode = code,
                    SortOrder = order,
                    FreeShipping = free.IsChecked == true,
                    ShippingCost = decimal.TryParse(cost.Text, out decimal c) ? c : 0m,
                    AdditionalCost = decimal.TryParse(add.Text, out decimal a) ? a : 0m
                });
            }

            // The name is checked before services are collected, so an invalid form returns
            // without building any service list.
            if (string.IsNullOrWhiteSpace(d.Name))
            {
                ShowPolicyError("Policy name is required.");
                GoToStep(0);
                return null;
            }

            AddDom(cmbDomShip1, txtDomShipCost1, txtDomShipAdd1, chkDomFree1, 1);
            AddDom(cmbDomShip2, txtDomShipCost2, txtDomShipAdd2, chkDomFree2, 2);
            AddDom(cmbDomShip3, txtDomShipCost3, txtDomShipAdd3, chkDomFree3, 3);

            // Any row marked free forces the whole domestic cost type to FREE. Example: flat rate
            // with row 2's free box checked is saved as FREE.
            if (_domCostType == "FREE" || d.DomesticServices.Any(s => s.FreeShipping))
                d.DomesticCostType = "FREE";

            // International services
            void AddIntl(ComboBox svc, TextBox cost, TextBox add, int order)
            {
                var code = SelectedTag(svc) ?? "";
                if (string.IsNullOrEmpty(code)) return;
                d.InternationalServices.Add(new ShippingServiceEntry
                {
                    ServiceCode = code,
                    SortOrder = order,
                    ShippingCost = decimal.TryParse(cost.Text, out decimal c) ? c : 0m,
                    AdditionalCost = decimal.TryParse(add.Text, out decimal a) ? a : 0m
                });
            }

            // With international off, the international rows and region lists are not read, so
            // those collections keep their initial contents. The flag and cost type are still
            // saved.
            if (_intlEnabled)
            {
                AddIntl(cmbIntlShip1, txtIntlShipCost1, txtIntlShipAdd1, 1);
                AddIntl(cmbIntlShip2, txtIntlShipCost2, txtIntlShipAdd2, 2);

                // Regions come from the selected items of the include and exclude lists. Items
                // with an empty or missing tag are dropped.
                d.IncludeRegions = lstIntlInclude.SelectedItems.Cast<ListBoxItem>()
                    .Select(i => i.Tag?.ToString()).Where(t => !string.IsNullOrEmpty(t)).ToList();
                d.ExcludeRegions = lstIntlExclude.SelectedItems.Cast<ListBoxItem>()
                    .Select(i => i.Tag?.ToString()).Where(t => !string.IsNullOrEmpty(t)).ToList();
            }

            return d;
        }

        // ======================================================
        // PAYMENT EDITOR
        // ======================================================
        private void LoadPaymentEditor(PaymentDetails d)
        {
            txtPaymentPolicyName.Text = d.Name ?? "";
            txtPaymentPolicyDescription.Text = d.Description ?? "";
            chkImmediatePayment.IsChecked = d.ImmediatePay;
        }

        private PaymentDetails ReadPaymentEditor()
        {
            return new PaymentDetails
            {
                Name = txtPaymentPolicyName.Text.Trim(),
                Description = txtPaymentPolicyDescription.Text.Trim(),
                ImmediatePay = chkImmediatePayment.IsChecked == true
            };
        }

        // ======================================================
        // RETURN EDITOR
        // ======================================================
        private void LoadReturnEditor(ReturnDetails d)
        {
            txtReturnPolicyName.Text = d.Name ?? "";
            txtReturnPolicyDescription.Text = d.Description ?? "";
            // The returns flag maps to the combo tags true and false, matched ignoring case. The
            // details panel appears only when returns are accepted, and a null refund method or
            // payer falls back to a default tag.
            SelectComboByTag(cmbReturnsAccepted, d.ReturnsAccepted ? "true" : "false");
            SelectComboByTag(cmbReturnWindow, d.ReturnWindowDays.ToString());
            SelectComboByTag(cmbRefundMethod, d.RefundMethod ?? "MONEY_BACK");
            SelectComboByTag(cmbReturnShippingPaidBy, d.ReturnShippingCostPayer ?? "BUYER");
            panelReturnDetails.Visibility = d.ReturnsAccepted ? Visibility.Visible : Visibility.Collapsed;
        }

        private ReturnDetails ReadReturnEditor()
        {
            // Only the exact tag true counts as accepting returns. The window falls back to 30
            // days when its tag is missing or not a number. The other fields are read even when
            // returns are not accepted.
            bool acceptsReturns = (cmbReturnsAccepted.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "true";
            return new ReturnDetails
            {
                Name = txtReturnPolicyName.Text.Trim(),
                Description = txtReturnPolicyDescription.Text.Trim(),
                ReturnsAccepted = acceptsReturns,
                ReturnWindowDays = int.TryParse(SelectedTag(cmbReturnWindow), out int w) ? w : 30,
                RefundMethod = SelectedTag(cmbRefundMethod) ?? "MONEY_BACK",
                ReturnShippingCostPayer = SelectedTag(cmbReturnShippingPaidBy) ?? "BUYER"
            };
        }

        /// <summary>
        /// Keeps the details panel in step with the combo while editing, using the same rule
        /// LoadReturnEditor applies on load.
        /// </summary>
        private void OnReturnsAcceptedChanged(object sender, SelectionChangedEventArgs e)
        {
            bool accepted = (cmbReturnsAccepted.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "true";
            panelReturnDetails.Visibility = accepted ? Visibility.Visible : Visibility.Collapsed;
        }

        // ======================================================
        // READ EDITOR → Policy model
        // ======================================================
        private Policy ReadEditorIntoPolicy()
        {
            // Switches on _currentPolicyType, checks the name and wraps the details in a Policy.
            // The Policy carries the editing policy's Id, 0 for a new one, and the details
            // serialized to RawJSON. Null means validation failed and the error is already shown.
            // An unknown type also returns null, with no message.
            switch (_currentPolicyType)
            {
                case "shipping":
                    var sd = ReadShippingEditor();
                    // ReadShippingEditor has already shown the error and moved to the first step.
                    if (sd == null) return null;
                    return new Policy
                    {
                        Id = _editingPolicy?.Id ?? 0,
                        Type = "shipping",
                        Name = sd.Name,
                        Description = sd.Description,
                        RawJSON = sd.ToRawJSON()
                    };

                case "payment":
                    var pd = ReadPaymentEditor();
                    if (string.IsNullOrWhiteSpace(pd.Name)) { ShowPolicyError("Policy name is required."); return null; }
                    return new Policy
                    {
                        Id = _editingPolicy?.Id ?? 0,
                        Type = "payment",
                        Name = pd.Name,
                        Description = pd.Description,
                        RawJSON = pd.ToRawJSON()
                    };

                case "return":
                    var rd = ReadReturnEditor();
                    if (string.IsNullOrWhiteSpace(rd.Name)) { ShowPolicyError("Policy name is required."); return null; }
                    return new Policy
                    {
                        Id = _editingPolicy?.Id ?? 0,
                        Type = "return",
                        Name = rd.Name,
                        Description = rd.Description,
                        RawJSON = rd.ToRawJSON()
                    };
            }
            return null;
        }

        // ======================================================
        // SAVE / DELETE POLICY
        // ======================================================
        private async void OnSavePolicy(object sender, RoutedEventArgs e)
        {
            // Sends the policy to the service first and stores the returned object locally, so the
            // local row carries whatever the service gave back. If the service call throws,
            // nothing is saved locally.
            if (_selectedAccount == null)
            {
                ShowPolicyError("Select an account first.");
                return;
            }

            var policy = ReadEditorIntoPolicy();
            if (policy == null) return;

            // Disables save, delete and the step buttons while the calls run. The finally block
            // turns them back on, whatever the outcome.
            SetPolicyBusy(true);
            ClearPolicyStatus();

            try
            {
                var accountCtx = new EbayAccountContext(_selectedAccount.UserId, _selectedAccount.AccountId);
                var svc = new EbayPolicyService(_connectionString, accountCtx);

                // Rebuilds the repository for the selected account, so the local save targets the
                // same account as the service call even if _policyRepo was null or made for
                // another account.
                _policyRepo = new PolicyRepository(_connectionString, _selectedAccount.UserId, _selectedAccount.AccountId);

                // Id 0 means there is no editing policy, so the policy is created. Any other Id
                // updates it.
                if (policy.Id == 0)
                {
                    // NEW: Create on eBay first so we get the real ePolicyId back
                    policy = await svc.CreatePolicyAsync(policy);
                    ShowCurrentSavedLabel("✓ Policy created on eBay and saved locally.");
                }
                else
                {
                    policy = await svc.UpdatePolicyAsync(policy);
                    ShowCurrentSavedLabel("✓ Policy updated.");
                }

                // Save to local DB
                await _policyRepo.SavePolicyAsync(policy);
                // The returned policy becomes the editing target, so the refresh can reselect it
                // and another save updates it instead of creating a second one. The main window's
                // reload call is not awaited.
                _editingPolicy = policy;
                await RefreshPolicyListAsync();
                ((MainWindow)Window.GetWindow(this))?.ReloadPoliciesAsync();
            }
            catch (EbayPolicyException epEx)
            {
                // Both catch blocks put the message in the open panel's error label. The specific
                // exception type must be caught before the general one.
                ShowPolicyError("eBay rejected this policy:\n" + epEx.Message);
            }
            catch (Exception ex)
            {
                ShowPolicyError("Unexpected error: " + ex.Message);
            }
            finally
            {
                SetPolicyBusy(false);
            }
        }

        /// <summary>
        /// Does nothing without a saved policy. Active listings that use the policy block the
        /// delete outright. Otherwise the user confirms, and the policy is removed from the service
        /// and then from the local store, so a service failure leaves the local copy in place.
        /// </summary>
        private async void OnDeletePolicy(object sender, RoutedEventArgs e)
        {
            if (_editingPolicy == null || _editingPolicy.Id == 0) return;

            // A failed count query returns 0, so the delete goes on to the confirmation.
            int usageCount = await GetPolicyUsageCountAsync(_editingPolicy.Id, _editingPolicy.Type);
            if (usageCount > 0)
            {
                MessageBox.Show(
                    $"\"{_editingPolicy.Name}\" is currently assigned to {usageCount} active listing(s).\n\n" +
                    "Remove this policy from all active listings before deleting it.",
                    "Policy In Use",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                $"Delete \"{_editingPolicy.Name}\" from eBay and this application?\n\nThis cannot be undone.",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            SetPolicyBusy(true);
            ClearPolicyStatus();

            try
            {
                var accountCtx = new EbayAccountContext(_selectedAccount.UserId, _selectedAccount.AccountId);
                var svc = new EbayPolicyService(_connectionString, accountCtx);

                await svc.DeletePolicyAsync(_editingPolicy.Id, _editingPolicy.Type);
                await _policyRepo.DeletePolicyAsync(_editingPolicy.Id);

                // After the delete the editor hides and the list reloads with nothing selected,
                // because _editingPolicy is now null.
                _editingPolicy = null;
                policyEditor.Visibility = Visibility.Collapsed;
                await RefreshPolicyListAsync();
            }
            catch (EbayPolicyException epEx)
            {
                ShowPolicyError("eBay error: " + epEx.Message);
            }
            catch (Exception ex)
            {
                ShowPolicyError("Unexpected error: " + ex.Message);
            }
            finally
            {
                SetPolicyBusy(false);
            }
        }

        /// <summary>
        /// Maps the policy type, ignoring case, to its Listing column, and an unknown type returns
        /// 0 without a query. The column name comes only from this fixed map and is joined into the
        /// SQL text, while the ids are passed as parameters. Any exception returns 0.
        /// </summary>
        private async Task<int> GetPolicyUsageCountAsync(long policyId, string policyType)
        {
            string column = policyType.ToLower() switch
            {
                "shipping" => "ShippingPolicyID",
                "payment" => "PaymentPolicyID",
                "return" => "ReturnPolicyID",
                _ => null
            };
            if (column == null) return 0;

            try
            {
                using var conn = new System.Data.SqlClient.SqlConnection(_connectionString);
                await conn.OpenAsync();
                using var cmd = new System.Data.SqlClient.SqlCommand(
                    "SELECT COUNT(*) FROM dbo.Listing WHERE " + column +
                    " = @policyId AND UserID = @userId AND AccountID = @accountId AND Status = 'Active'", conn);
                cmd.Parameters.AddWithValue("@policyId", policyId);
                cmd.Parameters.AddWithValue("@userId", _selectedAccount.UserId);
                cmd.Parameters.AddWithValue("@accountId", _selectedAccount.AccountId);
                return (int)await cmd.ExecuteScalarAsync();
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reloads the current type's list and reselects the editing policy by Id if it is still
        /// there. Any failure is swallowed and leaves the list unchanged.
        /// </summary>
        private async Task RefreshPolicyListAsync()
        {
            if (_policyRepo == null) return;
            try
            {
                var policies = await _policyRepo.GetPoliciesAsync(_currentPolicyType);
                lstPolicies.ItemsSource = policies;
                if (_editingPolicy != null)
                {
                    var match = policies.FirstOrDefault(p => p.Id == _editingPolicy.Id);
                    if (match != null) lstPolicies.SelectedItem = match;
                }
            }
            catch { }
        }

        // ======================================================
        // SYNC ACCOUNT SELECTOR
        // ======================================================
        private void OnSyncAccountChanged(object sender, SelectionChangedEventArgs e)
        {
            // Mirrors OnPolicyAccountChanged for the sync page. It updates the shared account and
            // repository and copies the choice into the policy selector, but does not reload the
            // policy list.
            if (!(cmbSyncAccountSelector.SelectedItem is EbayUserAccount account)) return;
            _selectedAccount = account;
            _policyRepo = new PolicyRepository(_connectionString, account.UserId, account.AccountId);
            cmbPolicyAccountSelector.SelectedItem = account;
        }

        // ======================================================
        // SYNC HELPERS
        // ======================================================
        private EbayAccountContext GetSelectedSyncContext()
        {
            // Builds a new context from the selected account, or returns null when none is
            // selected. Each sync handler turns null into a prompt.
            if (_selectedAccount == null) return null;
            return new EbayAccountContext(_selectedAccount.UserId, _selectedAccount.AccountId);
        }

        private void SetSyncStatus(TextBlock label, string text, System.Windows.Media.Brush brush)
        {
            // A missing label is ignored.
            if (label == null) return;
            label.Text = text;
            label.Foreground = brush;
        }

        // ======================================================
        // SYNC: Import Listings
        // ======================================================
        private async void OnImportAllFromEbayClick(object sender, RoutedEventArgs e)
        {
            // Opens a non-modal progress window and starts the import there without awaiting it.
            // The window's status messages update the import label, and closing the window always
            // sets the completion text. The catch sees only exceptions thrown while the window is
            // created, shown or started.
            var accountCtx = GetSelectedSyncContext();
            if (accountCtx == null)
            {
                SetSyncStatus(lblImportStatus, "Please select an account first.",
                    System.Windows.Media.Brushes.OrangeRed);
                return;
            }

            try
            {
                SetSyncStatus(lblImportStatus, $"Importing listings for {_selectedAccount.Label}…",
                    System.Windows.Media.Brushes.DodgerBlue);

                var progressWindow = new ImportProgressWindow
                {
                    Owner = Window.GetWindow(this)
                };
                progressWindow.OnStatusUpdate += msg =>
                    SetSyncStatus(lblImportStatus, msg, System.Windows.Media.Brushes.DodgerBlue);
                progressWindow.Closed += (s, args) =>
                    SetSyncStatus(lblImportStatus, "Import complete. Refresh Inventory to view changes.", System.Windows.Media.Brushes.Green);
                progressWindow.Show();
                progressWindow.StartImport(_connectionString, accountCtx);
            }
            catch (Exception ex)
            {
                SetSyncStatus(lblImportStatus, $"Import failed: {ex.Message}",
                    System.Windows.Media.Brushes.Red);
            }
        }

        // ======================================================
        // SYNC: Categories
        // ======================================================
        private async void OnSyncCategoriesClick(object sender, RoutedEventArgs e)
        {
            var accountCtx = GetSelectedSyncContext();
            if (accountCtx == null)
            {
                SetSyncStatus(lblSyncCategoriesStatus, "Please select an account first.",
                    System.Windows.Media.Brushes.OrangeRed);
                return;
            }

            // Ask which categories to sync
            var typeWindow = new CategorySyncWindow { Owner = Window.GetWindow(this) };
            // Any answer other than a confirmed dialog cancels before the status changes.
            if (typeWindow.ShowDialog() != true)
            {
                return;
            }

            try
            {
                SetSyncStatus(lblSyncCategoriesStatus, $"Syncing categories for {_selectedAccount.Label}…",
                    System.Windows.Media.Brushes.DodgerBlue);

                var categoryService = new EbayCategoryService(_connectionString, accountCtx);
                string message;
                // Both choices run the combined sync, eBay alone runs the eBay sync, and every
                // other answer, including neither box checked, runs the store sync.
                if (typeWindow.SyncEbay && typeWindow.SyncStore)
                    message = await categoryService.SyncAllCategoriesAsync();
                else if (typeWindow.SyncEbay)
                    message = await categoryService.SyncEbayCategoriesAsync();
                else
                    message = await categoryService.SyncStoreCategoriesAsync();

                SetSyncStatus(lblSyncCategoriesStatus, message, System.Windows.Media.Brushes.Green);
            }
            catch (Exception ex)
            {
                SetSyncStatus(lblSyncCategoriesStatus, $"Category sync failed: {ex.Message}",
                    System.Windows.Media.Brushes.Red);
            }
        }

        // ======================================================
        // SYNC: Item Specifics & Conditions
        // ======================================================
        private void OnSyncSpecificsClick(object sender, RoutedEventArgs e)
        {
            var accountCtx = GetSelectedSyncContext();
            if (accountCtx == null)
            {
                SetSyncStatus(lblSyncSpecificsStatus, "Please select an account first.",
                    System.Windows.Media.Brushes.OrangeRed);
                return;
            }

            try
            {
                SetSyncStatus(lblSyncSpecificsStatus,
                    $"Syncing conditions and item specifics for {_selectedAccount.Label}…",
                    System.Windows.Media.Brushes.DodgerBlue);

                // The sync runs in a modal window that receives only the user id. The success text
                // is set once the dialog closes, whatever happened inside it.
                var win = new CategoryFeaturesSyncWindow(accountCtx.UserId) { Owner = Window.GetWindow(this) };
                win.ShowDialog();
                SetSyncStatus(lblSyncSpecificsStatus, "Conditions and item specifics synced.", System.Windows.Media.Brushes.Green);
            }
            catch (Exception ex)
            {
                SetSyncStatus(lblSyncSpecificsStatus, $"Specifics sync failed: {ex.Message}",
                    System.Windows.Media.Brushes.Red);
            }
        }

        // ======================================================
        // SYNC: Policies from eBay
        // ======================================================
        private async void OnSyncPoliciesClick(object sender, RoutedEventArgs e)
        {
            // Fetches all policies for the selected account through the policy service and shows
            // the message it returns. If the policies page is visible, it is reloaded so the list
            // shows the synced data.
            if (_selectedAccount == null)
            {
                lblSyncPoliciesStatus.Text = "Please select an account first.";
                lblSyncPoliciesStatus.Foreground = System.Windows.Media.Brushes.OrangeRed;
                return;
            }

            lblSyncPoliciesStatus.Text = $"Syncing policies for {_selectedAccount.Label}…";
            lblSyncPoliciesStatus.Foreground = System.Windows.Media.Brushes.DodgerBlue;

            try
            {
                var accountCtx = new EbayAccountContext(_selectedAccount.UserId, _selectedAccount.AccountId);
                var svc = new EbayPolicyService(_connectionString, accountCtx);
                string message = await svc.SyncAllPoliciesAsync();
                lblSyncPoliciesStatus.Text = message;
                lblSyncPoliciesStatus.Foreground = System.Windows.Media.Brushes.Green;

                // Refresh the policy list in the policies tab
                if (pagePolicies.Visibility == Visibility.Visible)
                    _ = LoadPoliciesPageAsync(_currentPolicyType, lblPolicyTitle.Text, lblPolicySubtitle.Text);
            }
            catch (Exception ex)
            {
                lblSyncPoliciesStatus.Text = $"Sync failed: {ex.Message}";
                lblSyncPoliciesStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        // ======================================================
        // EBAY ACCOUNTS
        // ======================================================
        private void LoadAccountsPage()
        {
            // Binds the shared list directly. A null list leaves the accounts list empty.
            if (_userAccounts != null)
                lstAccounts.ItemsSource = _userAccounts;
        }

        /// <summary>
        /// The main window adds the account, and its returned task is not awaited here.
        /// </summary>
        private void OnAddEbayAccount(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(this) as MainWindow)?.AddNewAccountAsync();
        }

        private async void OnDisconnectEbayAccount(object sender, RoutedEventArgs e)
        {
            // The account comes from the clicked button's Tag. The dialog's default answer is No.
            if (!((sender as Button)?.Tag is EbayUserAccount account)) return;

            var confirm = MessageBox.Show(
                $"Disconnect \"{account.Label}\"?\n\nThis will remove the account and permanently delete all associated listings, policies, and data from the local database. This cannot be undone.\n\nAre you sure you want to continue?",
                "Disconnect eBay Account",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (confirm != MessageBoxResult.Yes) return;

            SetAccountsStatus($"Disconnecting account…", "#3B82F6");
            try
            {
                var mainWin = Window.GetWindow(this) as MainWindow;
                // Without a main window the disconnect call is skipped, but the account is still
                // removed from this panel. Each binding is set to null and back because a plain
                // List raises no change notifications, so the controls would not notice the
                // removal otherwise.
                if (mainWin != null) await mainWin.DisconnectAccountAsync(account);
                _userAccounts?.Remove(account);
                lstAccounts.ItemsSource = null;
                lstAccounts.ItemsSource = _userAccounts;
                cmbPolicyAccountSelector.ItemsSource = null;
                cmbPolicyAccountSelector.ItemsSource = _userAccounts;
                cmbSyncAccountSelector.ItemsSource = null;
                cmbSyncAccountSelector.ItemsSource = _userAccounts;
                SetAccountsStatus($"✓ {account.Label} disconnected.", "#16A34A");
            }
            catch (Exception ex)
            {
                SetAccountsStatus($"Failed to disconnect: {ex.Message}", "#EF4444");
            }
        }

        /// <summary>
        /// On success the status hides after three seconds. On failure it stays visible.
        /// </summary>
        private async void OnRefreshEbayToken(object sender, RoutedEventArgs e)
        {
            if (!((sender as Button)?.Tag is EbayUserAccount account)) return;
            SetAccountsStatus($"Refreshing token for {account.Label}…", "#3B82F6");
            try
            {
                var mainWin = Window.GetWindow(this) as MainWindow;
                if (mainWin != null) await mainWin.RefreshEbayTokenAsync(account);
                SetAccountsStatus($"✓ Token refreshed for {account.Label}.", "#16A34A");
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                timer.Tick += (s, _) =>
                {
                    lblAccountsStatus.Visibility = Visibility.Collapsed;
                    timer.Stop();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                SetAccountsStatus($"Token refresh failed: {ex.Message}", "#EF4444");
            }
        }

        /// <summary>
        /// Converts the hex color text with ColorConverter and makes the label visible on every
        /// call, which undoes an earlier timed hide.
        /// </summary>
        private void SetAccountsStatus(string message, string hexColor)
        {
            lblAccountsStatus.Text = message;
            lblAccountsStatus.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hexColor));
            lblAccountsStatus.Visibility = Visibility.Visible;
        }

        // ======================================================
        // STATUS HELPERS
        // ======================================================
        private void ShowPolicyError(string message)
        {
            // Always sets the shared error label, and also sets the payment or return label when
            // that panel is visible, so the message shows in the open editor. The matching saved
            // labels are hidden.
            lblPolicyError.Text = message;
            lblPolicyError.Visibility = Visibility.Visible;
            lblPolicySaved.Visibility = Visibility.Collapsed;
            // Show error in whichever editor panel is currently open
            if (panelPayment.Visibility == Visibility.Visible)
            {
                lblPolicyErrorPayment.Text = message;
                lblPolicyErrorPayment.Visibility = Visibility.Visible;
                lblPolicySavedPayment.Visibility = Visibility.Collapsed;
            }
            if (panelReturn.Visibility == Visibility.Visible)
            {
                lblPolicyErrorReturn.Text = message;
                lblPolicyErrorReturn.Visibility = Visibility.Visible;
                lblPolicySavedReturn.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Uses the saved label of the first visible panel, checked in shipping, payment, return
        /// order. With no panel visible, nothing is shown.
        /// </summary>
        private void ShowCurrentSavedLabel(string message)
        {
            if (panelShipping.Visibility == Visibility.Visible)
            {
                lblPolicySaved.Text = message;
                ShowSavedMessage(lblPolicySaved);
            }
            else if (panelPayment.Visibility == Visibility.Visible)
            {
                lblPolicySavedPayment.Text = message;
                ShowSavedMessage(lblPolicySavedPayment);
            }
            else if (panelReturn.Visibility == Visibility.Visible)
            {
                lblPolicySavedReturn.Text = message;
                ShowSavedMessage(lblPolicySavedReturn);
            }
        }

        /// <summary>
        /// Hides all six success and error labels across the three panels.
        /// </summary>
        private void ClearPolicyStatus()
        {
            foreach (var lbl in new[] { lblPolicySaved, lblPolicyError })
                lbl.Visibility = Visibility.Collapsed;
            lblPolicyError.Text = "";
            lblPolicySavedPayment.Visibility = Visibility.Collapsed;
            lblPolicyErrorPayment.Visibility = Visibility.Collapsed;
            lblPolicySavedReturn.Visibility = Visibility.Collapsed;
            lblPolicyErrorReturn.Visibility = Visibility.Collapsed;
        }

        private void SetPolicyBusy(bool busy)
        {
            btnSavePolicy.IsEnabled = !busy;
            btnSavePaymentPolicy.IsEnabled = !busy;
            btnSaveReturnPolicy.IsEnabled = !busy;
            // Delete is enabled after busy ends only while a policy is being edited. After a
            // create it becomes usable because OnSavePolicy sets _editingPolicy before its finally
            // block runs.
            btnDeletePolicy.IsEnabled = !busy && _editingPolicy != null;
            btnStepNext.IsEnabled = !busy;
            btnStepPrev.IsEnabled = !busy;
            // Each saving indicator shows only while busy and only in its own visible panel.
            lblPolicySaving.Visibility = panelShipping.Visibility == Visibility.Visible && busy ? Visibility.Visible : Visibility.Collapsed;
            lblPolicySavingPayment.Visibility = panelPayment.Visibility == Visibility.Visible && busy ? Visibility.Visible : Visibility.Collapsed;
            lblPolicySavingReturn.Visibility = panelReturn.Visibility == Visibility.Visible && busy ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the label, then hides it after two seconds with a timer that stops itself on its
        /// first tick.
        /// </summary>
        private void ShowSavedMessage(TextBlock label)
        {
            label.Visibility = Visibility.Visible;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, _) =>
            {
                label.Visibility = Visibility.Collapsed;
                timer.Stop();
            };
            timer.Start();
        }

        // ======================================================
        // COMBO HELPERS
        // ======================================================
        private void SelectComboByTag(ComboBox combo, string tagValue)
        {
            // Matches the Tag text ignoring case and selects the first match. An empty value or no
            // match leaves the selection unchanged. Every item must be a ComboBoxItem because the
            // foreach casts each one.
            if (string.IsNullOrEmpty(tagValue)) return;
            foreach (ComboBoxItem cbi in combo.Items)
            {
                if (string.Equals(cbi.Tag?.ToString(), tagValue, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = cbi;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or the item has no tag. Callers replace null with
        /// their own defaults.
        /// </summary>
        private static string SelectedTag(ComboBox combo)
            => (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString();

        /// <summary>
        /// Shows the last backup time from preferences. A time stored as UTC is converted to local
        /// time, and any other kind is shown as stored, in the current culture's short date and
        /// time format. The tooltip shows the path only when one was recorded.
        /// </summary>
        private void UpdateLastBackupLabel()
        {
            if (lblLastBackup == null) return;

            var preferences = SettingsService.Instance.LoadPreferences();
            if (preferences.LastDatabaseBackupUtc.HasValue)
            {
                var localTime = preferences.LastDatabaseBackupUtc.Value.Kind == DateTimeKind.Utc
                    ? preferences.LastDatabaseBackupUtc.Value.ToLocalTime()
                    : preferences.LastDatabaseBackupUtc.Value;

                lblLastBackup.Text = $"Last backup: {localTime:g}";
                if (!string.IsNullOrWhiteSpace(preferences.LastDatabaseBackupPath))
                    lblLastBackup.ToolTip = preferences.LastDatabaseBackupPath;
            }
            else
            {
                lblLastBackup.Text = "Last backup: Never";
                lblLastBackup.ToolTip = null;
            }
        }

        /// <summary>
        /// Suggests a file name built from the connection string's database, or a fixed default
        /// name, followed by a timestamp in the pattern name_yyyyMMdd_HHmmss.bak. The user picks
        /// the final location before anything is written.
        /// </summary>
        private async void OnBackupDatabaseClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                MessageBox.Show("No database connection is available.",
                    "Backup Database", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var builder = new SqlConnectionStringBuilder(_connectionString);
            var databaseName = string.IsNullOrWhiteSpace(builder.InitialCatalog)
                ? "Calrator"
                : builder.InitialCatalog;
            // Splits on characters invalid in file names and joins the pieces with underscores.
            // Example: a/b becomes a_b.
            var safeDatabaseName = string.Join("_", databaseName.Split(Path.GetInvalidFileNameChars()));

            var dialog = new SaveFileDialog
            {
                Title = "Choose Database Backup Location",
                Filter = "SQL Server Backup (*.bak)|*.bak|All Files (*.*)|*.*",
                DefaultExt = ".bak",
                AddExtension = true,
                FileName = $"{safeDatabaseName}_{DateTime.Now:yyyyMMdd_HHmmss}.bak",
                OverwritePrompt = true
            };

            if (dialog.ShowDialog() != true)
                return;

            var requestedBackupPath = Path.GetFullPath(dialog.FileName);
            // Both database buttons stay disabled until the finally block, so backup and compact
            // cannot overlap from this page.
            btnBackupDatabase.IsEnabled = false;
            btnCompactDatabase.IsEnabled = false;
            lblDatabaseStatus.Text = "Creating backup...";

            try
            {
                // The blocking backup runs on a worker thread. The preference update after it runs
                // on the UI thread and records the time and path only on success.
                var backupPath = await Task.Run(() => CreateDatabaseBackup(_connectionString, requestedBackupPath));
                var preferences = SettingsService.Instance.LoadPreferences();
                preferences.LastDatabaseBackupUtc = DateTime.UtcNow;
                preferences.LastDatabaseBackupPath = backupPath;
                SettingsService.Instance.SavePreferences(preferences);
                UpdateLastBackupLabel();

                lblDatabaseStatus.Text = $"✓ Backup completed: {backupPath}";
                MessageBox.Show($"Database backup completed successfully.\n\n{backupPath}",
                    "Backup Database", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                lblDatabaseStatus.Text = $"Backup failed: {ex.Message}";
                MessageBox.Show(
                    "Database backup failed.\n\n" + ex.Message +
                    "\n\nIf you selected Desktop/Documents or a network folder, SQL Server's service account may not have permission to write there. Try another folder or grant the SQL Server service write access.",
                    "Backup Database", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnBackupDatabase.IsEnabled = true;
                btnCompactDatabase.IsEnabled = true;
            }
        }

        /// <summary>
        /// Unlike the suggested file name, this requires a database name in the connection string
        /// and throws without one. The path is made absolute again and must have a parent folder.
        /// The database server writes the file, so the path is resolved on that server's machine.
        /// </summary>
        private static string CreateDatabaseBackup(string connectionString, string backupPath)
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            var databaseName = builder.InitialCatalog;
            if (string.IsNullOrWhiteSpace(databaseName))
                throw new InvalidOperationException("The database name is missing from the connection string.");
            if (string.IsNullOrWhiteSpace(backupPath))
                throw new ArgumentException("A backup file location is required.", nameof(backupPath));

            backupPath = Path.GetFullPath(backupPath);
            var backupFolder = Path.GetDirectoryName(backupPath);
            if (string.IsNullOrWhiteSpace(backupFolder))
                throw new InvalidOperationException("The selected backup folder is invalid.");

            using var connection = new SqlConnection(connectionString);
            connection.Open();

            // Wraps the database name in brackets and doubles any closing bracket. Example: a]b
            // becomes [a]]b]. The file path is passed as a parameter.
            var quotedDatabase = "[" + databaseName.Replace("]", "]]") + "]";
            // COPY_ONLY keeps this backup out of the regular backup sequence, INIT overwrites
            // backup sets already in the file, and CHECKSUM checks page checksums while writing.
            var sql = "BACKUP DATABASE " + quotedDatabase +
                      " TO DISK = @backupPath WITH COPY_ONLY, INIT, CHECKSUM;";

            using var command = new SqlCommand(sql, connection);
            // A timeout of 0 removes the command time limit, so a long backup is not cut off.
            command.CommandTimeout = 0;
            command.Parameters.AddWithValue("@backupPath", backupPath);
            command.ExecuteNonQuery();

            return backupPath;
        }

        /// <summary>
        /// After confirmation, runs a checkpoint and shrinks the current database, given as 0, to a
        /// target of 10 percent free space. This runs on a worker thread with no command timeout,
        /// and both database buttons stay disabled until it ends.
        /// </summary>
        private async void OnCompactDatabaseClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                MessageBox.Show("No database connection is available.",
                    "Compact Database", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                "Compact Database will ask SQL Server to reclaim unused database-file space. This can take a while and should normally be used only when you need to reduce file size.\n\nContinue?",
                "Compact Database", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            btnBackupDatabase.IsEnabled = false;
            btnCompactDatabase.IsEnabled = false;
            lblDatabaseStatus.Text = "Compacting database...";

            try
            {
                await Task.Run(() =>
                {
                    using var connection = new SqlConnection(_connectionString);
                    using var command = new SqlCommand("CHECKPOINT; DBCC SHRINKDATABASE (0, 10);", connection);
                    command.CommandTimeout = 0;
                    connection.Open();
                    command.ExecuteNonQuery();
                });

                lblDatabaseStatus.Text = "✓ Database compact completed.";
                MessageBox.Show("Database compact completed successfully.",
                    "Compact Database", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                lblDatabaseStatus.Text = $"Compact failed: {ex.Message}";
                MessageBox.Show("Database compact failed.\n\n" + ex.Message,
                    "Compact Database", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnBackupDatabase.IsEnabled = true;
                btnCompactDatabase.IsEnabled = true;
            }
        }
    }
}
