using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calrator;
using Calrator.Helpers;
using Calrator.Licensing;
using Calrator.Models;
using Calrator.Services;
using ZenriDex.Controls;

namespace ZenriDex
{
    public partial class MainWindow : Window
    {
        #region Core Fields

        private int _currentUserId;
        private List<ListingRow> _currentListing = new List<ListingRow>();
        private int _currentPage = 1;
        private int _pageSize = 250;
        private string _sortColumn = "ListingID";
        private bool _sortAscending = true;
        private readonly Dictionary<long, int> _listingIndexMap = new Dictionary<long, int>();
        private readonly Dictionary<int, (string Name, string City, string State, string Postal, string Country)> _locationLookup =
            new Dictionary<int, (string Name, string City, string State, string Postal, string Country)>();
        private readonly LRUCache<long, List<Picture>> _photoCache = new LRUCache<long, List<Picture>>(200);
        private List<Policy> _shippingPolicies = new List<Policy>();
        private List<Policy> _paymentPolicies = new List<Policy>();
        private List<Policy> _returnPolicies = new List<Policy>();
        private List<EbayCategory> _storeCategoriesCache = new List<EbayCategory>();
        private List<EbayUserAccount> _userAccounts = new List<EbayUserAccount>();
        private List<CategoryCondition> _currentConditions = new List<CategoryCondition>();
        private List<CategorySpecific> _currentSpecifics = new List<CategorySpecific>();
        // The editor column starts open, as laid out in MainWindow.xaml.
        private bool _editorPanelOpen = true;
        private GridLength _editorColumnSavedWidth = new GridLength(520);
        private bool _picTabShowLocal = true;
        private string _committedText;

        private bool _quickListInitialized;
        private bool _smartListInitialized;

        #endregion

        #region Start-up

        public MainWindow()
        {
            InitializeComponent();

            // The columns and tables these add are read by the repositories, so they run first.
            EnsureListingStatusSchema();
            EnsureListingEditorExtraFieldsSchema();
            EnsureFolderSchema();
            EnsurePictureSchema();
            EnsureGalleryPictureErrorSchema();

            var prefs = SettingsService.Instance.LoadPreferences();
            _pageSize = prefs.DefaultPageSize > 0 ? prefs.DefaultPageSize : 250;
            // UserID 1 is the Default user App.OnStartup guarantees when none was saved yet.
            _currentUserId = AppSettings.LastUserId > 0 ? AppSettings.LastUserId : 1;
            RebuildRepositories();
            RegisterNumericHandlers();

            SettingsService.Instance.PreferencesChanged += OnPreferencesChanged;
            Loaded += OnMainWindowLoaded;

            // Unread messages plus open offers, in the tab's header; nothing when there are none.
            messagesPanel.NotificationCountChanged += count =>
            {
                lblMessagesCount.Text = $"({count})";
                lblMessagesCount.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            };
        }

        private async void OnMainWindowLoaded(object sender, RoutedEventArgs e)
        {
            // The account comes first: policies, categories and locations are all scoped to it, and
            // LoadAccountDropdownAsync (or the connect prompt's AddNewAccountAsync) rebuilds the
            // repositories for it.
            await LoadAccountDropdownAsync();
            await CheckEbayConnectionAsync();

            // App.OnStartup starts schedulers only for connected accounts; the same rule applies here.
            if ((cmbAccount.SelectedItem as EbayUserAccount)?.IsConnected == true)
                SyncSchedulerRegistry.StartForAccount(AppSettings.ConnectionString, _activeAccountContext);
            SubscribeToCurrentAccountScheduler();

            await Task.WhenAll(
                LoadPoliciesAsync(),
                LoadCategoriesFromDbAsync()
            );
            await LoadItemLocationDropdown();
            await InitializeDataAsync();
            OnPreferencesChanged(SettingsService.Instance.LoadPreferences());

            // Last, because it waits for the editor control to be shown; a listing loaded before
            // then keeps its description in _pendingDescHtml.
            await InitializeDescEditorAsync();
        }

        private void SubscribeToCurrentAccountScheduler()
        {
            if (_subscribedScheduler != null)
                _subscribedScheduler.OnSyncCompleted -= SyncScheduler_OnSyncCompleted;
            _subscribedScheduler = null;

            if (_activeAccountContext != null &&
                SyncSchedulerRegistry.TryGetScheduler(_activeAccountContext.AccountId, out var scheduler) &&
                scheduler != null)
            {
                _subscribedScheduler = scheduler;
                _subscribedScheduler.OnSyncCompleted += SyncScheduler_OnSyncCompleted;
            }
        }

        private void OnPreferencesChanged(AppPreferences prefs)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnPreferencesChanged(prefs));
                return;
            }

            listingGrid.FontSize = SettingsService.Instance.GetGridFontSizeValue();
            ApplyEditorFieldFontSize(SettingsService.Instance.GetEditorFontSizeValue());
            ApplyColumnVisibility(prefs);
            ApplyEditorFieldVisibility(prefs);

            // A new style derived from the base is set each time, so heights never stack.
            var rowStyle = new Style(typeof(ListViewItem), (Style)FindResource("ListingRowStyle"));
            rowStyle.Setters.Add(new Setter(HeightProperty, (double)(prefs.GridRowHeight > 0 ? prefs.GridRowHeight : 32)));
            listingGrid.ItemContainerStyle = rowStyle;
        }

        /// <summary>
        /// Shows or hides each editor field with its label, as chosen in Settings. The editor has
        /// no Lot Size or Scheduled field, so ShowLotSize and ShowScheduled have nothing to hide.
        /// </summary>
        private void ApplyEditorFieldVisibility(AppPreferences prefs)
        {
            foreach (var (field, show) in new (FrameworkElement, bool)[]
                     {
                         (fieldSku, prefs.ShowSKU), (fieldPrice, prefs.ShowPrice), (fieldQuantity, prefs.ShowQuantity),
                         (fieldCondition, prefs.ShowCondition), (fieldDuration, prefs.ShowDuration),
                         (fieldShipping, prefs.ShowShipping), (fieldPayment, prefs.ShowPayment), (fieldReturns, prefs.ShowReturns),
                         (fieldWeight, prefs.ShowWeight), (fieldDimensions, prefs.ShowDimensions),
                         (fieldItemLocation, prefs.ShowItemLocation), (fieldCategory, prefs.ShowCategory),
                         (fieldStoreCategory, prefs.ShowStoreCategory), (fieldDescription, prefs.ShowDescription),
                         (fieldPictures, prefs.ShowPictures), (fieldNotes, prefs.ShowNotes), (fieldVat, prefs.ShowVAT)
                     })
                field.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ApplyEditorFieldFontSize(double size)
        {
            foreach (var field in new Control[] { txtTitle, txtPrice, txtQty, txtWtLbs, txtWtOz, txtSku,
                         txtDimLength, txtDimWidth, txtDimHeight, txtVatPercent, txtSellerNotes, CategoryDisplay,
                         cmbCondition, cmbDuration, cmbShipping, cmbPayment, cmbReturns, cmbStoreCategory, cmbItemLocation })
                field.FontSize = size;
        }

        #endregion

        #region Main Tabs

        /// <summary>
        /// Shows the tab (TabItem Tag = tab name) and selects it. Sales, Messages & Offers,
        /// Settings, Quick List and Smart List are initialised the first time they open.
        /// </summary>
        private void OpenTab(string tabName)
        {
            var tab = mainTabs.Items.OfType<TabItem>().FirstOrDefault(t => (t.Tag as string) == tabName);
            if (tab == null) return;
            if (tabName == TAB_QUICKLIST && !PlanAllows(CurrentLicense.Entitlements.QuickList, "Quick List")) return;
            tab.Visibility = Visibility.Visible;

            string conn = AppSettings.ConnectionString;
            if (tabName == TAB_SALES && !_salesInitialized)
            {
                _salesInitialized = true;
                salesPanel.Initialize(_currentAccountContext, conn, _userAccounts);
            }
            else if (tabName == TAB_MESSAGES && !_messagesInitialized)
            {
                _messagesInitialized = true;
                messagesPanel.Initialize(_currentAccountContext, conn, _userAccounts);
            }
            else if (tabName == TAB_SETTINGS && !_settingsInitialized)
            {
                _settingsInitialized = true;
                settingsPanel.Initialize(_currentAccountContext, conn, _userAccounts);
            }
            else if (tabName == TAB_QUICKLIST && !_quickListInitialized)
            {
                _quickListInitialized = true;
                quickListPanel.Initialize(_currentAccountContext, conn, _userAccounts);
            }
            else if (tabName == TAB_SMARTLIST && !_smartListInitialized)
            {
                _smartListInitialized = true;
                smartListPanel.Initialize(_currentAccountContext, conn, _userAccounts);
            }

            mainTabs.SelectedItem = tab;
            SaveOpenTabs();
        }

        private void OpenInventoryTabOnStartup()
        {
            // The saved tabs are read before OpenTab saves over them.
            var savedTabs = (AppSettings.LastOpenTabs ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            var savedActive = AppSettings.LastActiveTab;

            OpenTab(TAB_INVENTORY);
            foreach (var name in savedTabs.Where(ValidTabs.Contains))
                OpenTab(name);
            OpenTab(ValidTabs.Contains(savedActive ?? "") ? savedActive : TAB_INVENTORY);
        }

        private void SaveOpenTabs()
        {
            AppSettings.LastOpenTabs = string.Join(",", mainTabs.Items.OfType<TabItem>()
                .Where(t => t.Visibility == Visibility.Visible)
                .Select(t => t.Tag as string));
            AppSettings.LastActiveTab = (mainTabs.SelectedItem as TabItem)?.Tag as string ?? TAB_INVENTORY;
        }

        private void OnMainTabsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes of inner lists and combos bubble up here too; and the tab control's
            // own first selection, before Loaded, must not overwrite the saved tabs.
            if (e.OriginalSource != mainTabs || !IsLoaded) return;
            SaveOpenTabs();
        }

        /// <summary>
        /// Open tabs are initialised again, with the current account and account list, when
        /// OpenInventoryTabOnStartup (run by InitializeDataAsync) reopens them.
        /// </summary>
        private void ReinitializeTabsOnNextOpen()
        {
            _salesInitialized = _messagesInitialized = _settingsInitialized = false;
            _quickListInitialized = _smartListInitialized = false;
        }

        /// <summary>
        /// Whether the licence plan includes the feature; when it does not, the user is told so.
        /// </summary>
        private bool PlanAllows(bool included, string feature)
        {
            if (!included)
                MessageBox.Show($"{feature} is not included in your {CurrentLicense.Entitlements.PlanName} plan.",
                    "Not in your plan", MessageBoxButton.OK, MessageBoxImage.Information);
            return included;
        }

        private void OnOpenTabClick(object sender, RoutedEventArgs e)
        {
            OpenTab((sender as FrameworkElement)?.Tag as string);
        }

        private void OnCloseTabClick(object sender, RoutedEventArgs e)
        {
            var tab = mainTabs.Items.OfType<TabItem>()
                .FirstOrDefault(t => Equals(t.Tag, (sender as FrameworkElement)?.Tag));
            if (tab == null) return;

            tab.Visibility = Visibility.Collapsed;
            if (tab.IsSelected)
                OpenTab(TAB_INVENTORY);
            SaveOpenTabs();
        }

        private void OnMenuOpenSettings(object sender, RoutedEventArgs e)
        {
            OpenTab(TAB_SETTINGS);
        }

        #endregion

        #region Account

        private async void OnAccountSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Raised while LoadAccountDropdownAsync refills the combo; that is not a user switch.
            if (_suppressAccountSwitch) return;
            if (!(cmbAccount.SelectedItem is EbayUserAccount account)) return;
            if (_activeAccountContext?.AccountId == account.AccountId) return;

            _currentUserId = account.UserId;
            _activeAccountContext = account.ToContext();
            AppSettings.LastUserId = account.UserId;
            AppSettings.LastAccountId = account.AccountId;
            AppSettings.Save();

            _photoCache.Clear(); // drop cached pictures from the previous account
            RebuildRepositories();
            ClearInventoryForAccountSwitch();
            if (account.IsConnected)
                SyncSchedulerRegistry.StartForAccount(AppSettings.ConnectionString, _activeAccountContext);
            SubscribeToCurrentAccountScheduler();

            ReinitializeTabsOnNextOpen();

            await Task.WhenAll(
                LoadPoliciesAsync(),
                LoadCategoriesFromDbAsync()
            );
            await LoadItemLocationDropdown(forceRefresh: true);
            await InitializeDataAsync();
            lblStatus.Text = $"Switched to {account.Label}";
        }

        private void UpdateEbayButtonStates()
        {
            btnSyncFromEbay.IsEnabled = listingGrid.SelectedItems.Count > 0;
            btnReviseEbay.IsEnabled = _currentlyEditing != null && !string.IsNullOrEmpty(_currentlyEditing.EbayItemId);
        }

        #endregion

        #region Folders, Search and Paging

        private async void OnFolderTreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            await OnFolderSelectedAsync();
        }

        private async void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressSearchReload) return;

            // Each keystroke restarts the wait, so only a pause in typing reloads the grid.
            _searchDebounceCts?.Cancel();
            _searchDebounceCts = new CancellationTokenSource();
            try
            {
                await Task.Delay(400, _searchDebounceCts.Token);
            }
            catch (OperationCanceledException) { return; }

            // Typed search replaces an advanced search, which would otherwise ignore the text.
            _activeAdvancedConditions = null;
            _currentPage = 1;
            await LoadListingAsync();
        }

        private async void OnPrevPageClick(object sender, RoutedEventArgs e)
        {
            if (_currentPage <= 1) return;
            _currentPage--;
            await LoadListingAsync();
        }

        private async void OnNextPageClick(object sender, RoutedEventArgs e)
        {
            if (_currentPage >= MaxPage()) return;
            _currentPage++;
            await LoadListingAsync();
        }

        private async void OnPageTextChanged(object sender, TextChangedEventArgs e)
        {
            // UpdatePageDisplay sets the text with _suppressPageJump raised.
            if (_suppressPageJump) return;
            if (!int.TryParse(txtPage.Text, out int page)) return;

            page = Math.Max(1, Math.Min(page, MaxPage()));
            if (page == _currentPage) return;
            _currentPage = page;
            await LoadListingAsync();
        }

        #endregion

        #region Grid and Editor

        private void OnGridPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press on a row starts a drag selection; ListViewItem_MouseEnter extends it from
            // _dragSelectAnchor while the button stays down.
            _dragStartPoint = e.GetPosition(listingGrid);
            _isDragSelecting = FindVisualParent<ListViewItem>(e.OriginalSource as DependencyObject) != null;
        }

        private void OnGridPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDragSelecting = false;
        }

        private void OnTitleTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateCharCount();
            if (_suppressTitleChanged || _editorLoading) return;

            // Casing only changes letters, never the length, so the caret stays where it was.
            string cased = SettingsService.Instance.ApplyTitleCasing(txtTitle.Text);
            if (cased != txtTitle.Text)
            {
                int caret = txtTitle.CaretIndex;
                _suppressTitleChanged = true;
                txtTitle.Text = cased;
                txtTitle.CaretIndex = caret;
                _suppressTitleChanged = false;
            }

            OnEditorFieldChanged(sender, e);
        }

        private void OnPicturesTabSelected(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource == tabPictures)
                RefreshPicTab();
        }

        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            await DoSaveAsync();
        }

        #endregion

        #region Submit

        private async Task OnSubmitNowAsync(List<ListingRow> listings)
        {
            // ValidateListing reads the rows, so the open listing first takes what the editor shows.
            if (_currentlyEditing != null && listings.Contains(_currentlyEditing))
                await PushEditorToModel(_currentlyEditing);
            await SubmitSelectedListings(listings);
        }

        private void SetSubmitButtonsEnabled(bool enabled)
        {
            btnSubmit.IsEnabled = enabled;
            btnSubmitArrow.IsEnabled = enabled;
            btnDropSubmitNow.IsEnabled = enabled;
            btnDropSchedule.IsEnabled = enabled;
        }

        /// <summary>
        /// Returns what would make eBay refuse the listing; an empty list means it can be
        /// submitted. A listing already on eBay keeps its live policies when none is set here.
        /// </summary>
        private List<string> ValidateListing(ListingRow listing)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(listing.Title))
                errors.Add("Title is required.");
            else if (listing.Title.Length > 80)
                errors.Add("Title is longer than 80 characters.");
            if (!listing.Price.HasValue || listing.Price.Value <= 0)
                errors.Add("Price must be greater than 0.");
            if (listing.Quantity < 1)
                errors.Add("Quantity must be at least 1.");
            if (string.IsNullOrEmpty(listing.EbayCategoryId) && !listing.CategoryId.HasValue)
                errors.Add("eBay category is required.");
            if (string.IsNullOrEmpty(listing.EbayItemId) &&
                (!listing.ShippingPolicyId.HasValue || !listing.PaymentPolicyId.HasValue || !listing.ReturnPolicyId.HasValue))
                errors.Add("Shipping, payment and return policies are required.");
            return errors;
        }

        #endregion

        #region Toolbar and Menu

        private async void OnNewListingClick(object sender, RoutedEventArgs e)
        {
            await OnNewListingAsync();
        }

        private async void OnDuplicateClick(object sender, RoutedEventArgs e)
        {
            await OnDuplicateAsync();
        }

        private async void OnBulkDuplicateClick(object sender, RoutedEventArgs e)
        {
            await OnBulkDuplicateAsync();
        }

        private async void OnDeleteSelectedClick(object sender, RoutedEventArgs e)
        {
            await OnDeleteSelectedAsync();
        }

        private void OnBulkEditClick(object sender, RoutedEventArgs e)
        {
            OnBulkEdit();
        }

        private void OnConnectMobileClick(object sender, RoutedEventArgs e)
        {
            var win = new ConnectMobileWindow { Owner = this };
            win.ShowDialog();
        }

        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            var win = new HelpCenterWindow { Owner = this };
            win.Show();
        }

        #endregion
    }
}
