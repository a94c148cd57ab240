/*
 * Drives the sales tab: it loads eBay order line items for one account from the database, shows
 * them as one grid row per customer order, and lets the user filter, page, print, export and mark
 * orders shipped. All loaded line items are kept in `_allOrders`. `ApplyFilters` narrows them by
 * folder status or search text and then groups them by order number into `_filteredGroups`.
 * `UpdatePagination` and `ShowCurrentPage` then slice those groups into the grid. Selecting a row
 * fills the detail panel from the group's first line item and its summed fees. Sync and shipping
 * actions write through the repository and sync services, then reload or refresh the grid and
 * folder counts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using Dapper;
using Calrator.Data;
using Calrator.Models;
using Calrator.Services;
using Calrator;
using ZenriDex;

namespace ZenriDex.Controls
{
    public partial class SalesTab : UserControl
    {
        /// <summary>
        /// Repository and the two eBay services are all bound to `_accountContext`; `Initialize`
        /// and `OnSalesAccountChanged` always rebuild them together so they never point at
        /// different accounts.
        /// </summary>
        private SalesOrderRepository _repo;
        private EbaySyncService _syncService;
        private EbayFinancesService _financesService;
        private EbayAccountContext _accountContext;
        private string _connectionString;
        /// <summary>
        /// Set while the account combo is filled in code, so the resulting `SelectionChanged` does
        /// not rebuild services and reload orders a second time.
        /// </summary>
        private bool _suppressAccountChange;

        /// <summary>
        /// Local and Utc values pass through or are converted. An Unspecified value is treated as
        /// UTC, so 14:00 Unspecified becomes 09:00 on a machine at UTC-5.
        /// </summary>
        private static DateTime ToLocalOrderTime(DateTime value) =>
            value.Kind == DateTimeKind.Local ? value
            : value.Kind == DateTimeKind.Utc ? value.ToLocalTime()
            : DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();

        /// <summary>
        /// Every line item from the last load; folder counts and stat chips are computed from this
        /// list, not from the filtered view.
        /// </summary>
        private List<SalesOrder> _allOrders = new List<SalesOrder>();
        /// <summary>
        /// Filtered line items in date-descending order, before the per-order dedupe; CSV export
        /// writes exactly these rows.
        /// </summary>
        private List<SalesOrder> _filteredOrders = new List<SalesOrder>();
        /// <summary>
        /// One entry per customer order after filtering and dedupe; paging, printing and the grid
        /// all work from this list.
        /// </summary>
        private List<SalesOrderGroup> _filteredGroups = new List<SalesOrderGroup>();
        /// <summary>
        /// Null means no status restriction (the "All Orders" folder); otherwise it is compared
        /// case-insensitively to each line's Status.
        /// </summary>
        private string _currentStatusFilter = null;
        private ObservableCollection<SalesFolder> _folders = new ObservableCollection<SalesFolder>();
        /// <summary>
        /// Captured from resources on first load and used as the `BasedOn` parent for the
        /// row-height style.
        /// </summary>
        private Style _salesRowBaseStyle;
        private bool _prefsSubscribed;
        /// <summary>
        /// Records whether the folder under the pointer was already selected at mouse-down, so
        /// mouse-up can tell a re-click from a selection change.
        /// </summary>
        private bool _salesFolderWasSelectedOnMouseDown;

        /// <summary>
        /// Page numbers are 1-based; `UpdatePagination` clamps `_currentPage` into 1.._totalPages
        /// after any change.
        /// </summary>
        private int _currentPage = 1;
        private int _pageSize = 25;
        private int _totalPages = 1;
        public Style SalesRowBaseStyle => _salesRowBaseStyle;

        // ── Inline sales toast ───────────────────────────────────────────────
        private readonly System.Windows.Threading.DispatcherTimer _salesToastTimer =
            new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// After `InitializeComponent` the folder list is filled and the first folder selected.
        /// That fires `OnSalesFolderChanged` and one `ApplyFilters` pass over the still-empty order
        /// list, so the grid and labels start in a consistent empty state.
        /// </summary>
        public SalesTab()
        {
            InitializeComponent();
            // Each toast auto-hides once after five seconds; the timer stops itself so it does not
            // tick again.
            _salesToastTimer.Tick += (s, e) =>
            {
                _salesToastTimer.Stop();
                if (salesToastStrip != null) salesToastStrip.Visibility = Visibility.Collapsed;
            };

            lstSalesFolders.ItemsSource = _folders;
            BuildFolders();
            lstSalesFolders.SelectedIndex = 0;

            // Grab the static row style and apply saved row height once the
            // control is loaded.  Subscribe to future preference changes.
            Loaded += OnFirstLoaded;
        }

        /// <summary>
        /// Loaded can fire again when the control is re-added to the visual tree. The style and row
        /// height are reapplied each time, while `_prefsSubscribed` keeps the preferences handler
        /// from being attached more than once.
        /// </summary>
        private void OnFirstLoaded(object sender, RoutedEventArgs e)
        {
            _salesRowBaseStyle = (Style)FindResource("SalesRowStyle");
            ApplyRowHeightFromPrefs();

            if (!_prefsSubscribed)
            {
                SettingsService.Instance.PreferencesChanged += OnPreferencesChanged;
                _prefsSubscribed = true;
            }
        }

        /// <summary>
        /// Applied when the user saves new preferences.  Marshals to the UI
        /// thread in case settings are saved from a background thread.
        /// </summary>
        private void OnPreferencesChanged(AppPreferences prefs)
        {
            // `PreferencesChanged` may be raised off the UI thread. The handler re-enters itself
            // through `Dispatcher.Invoke` so the grid style is only touched on the dispatcher
            // thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnPreferencesChanged(prefs));
                return;
            }
            ApplyRowHeightFromPrefs();
        }

        /// <summary>
        /// Reads GridRowHeight from saved preferences and applies it as a new
        /// ItemContainerStyle derived from the base SalesRowStyle.
        /// </summary>
        private void ApplyRowHeightFromPrefs()
        {
            var prefs = SettingsService.Instance.LoadPreferences();
            // A stored height of zero or less falls back to 32 device-independent pixels.
            int rowH     = prefs.GridRowHeight > 0 ? prefs.GridRowHeight : 32;
            // Before the first Loaded the base style is unknown, so nothing is applied.
            // `OnFirstLoaded` calls this again once the base style is set.
            if (_salesRowBaseStyle == null) return;

            // A style already in use is sealed and cannot take new setters, so a fresh style based
            // on the resource style is built every time and swapped in whole.
            var rowStyle = new Style(typeof(ListViewItem), _salesRowBaseStyle);
            rowStyle.Setters.Add(new Setter(FrameworkElement.HeightProperty,
                                            (double)rowH));
            dgSales.ItemContainerStyle = rowStyle;
        }

        /// <summary>
        /// Binds the tab to an account and connection and rebuilds the repository and services. It
        /// then starts, without awaiting, the account dropdown fill followed by the first order
        /// load.
        /// </summary>
        public void Initialize(EbayAccountContext accountContext, string connectionString, object userAccounts)
        {
            _accountContext = accountContext;
            _connectionString = connectionString;
            _repo = new SalesOrderRepository(connectionString, accountContext);
            _syncService = new EbaySyncService(connectionString, accountContext);
            _financesService = new EbayFinancesService(connectionString, accountContext);

            _ = InitializeAsync(accountContext);
        }

        /// <summary>
        /// The dropdown is filled before orders load so the combo already shows the active account
        /// when the grid appears.
        /// </summary>
        private async Task InitializeAsync(EbayAccountContext accountContext)
        {
            await PopulateAccountDropdownAsync(accountContext);
            await LoadOrdersFromDbAsync();
        }

        /// <summary>
        /// Reload-only entry point; it does nothing until the account overload has created a
        /// repository.
        /// </summary>
        public void Initialize()
        {
            if (_repo != null)
                _ = LoadOrdersFromDbAsync();
        }

        /// <summary>
        /// Shows a listing's prior sales, searching by eBay item number when known
        /// (exact match) and otherwise by title.
        /// </summary>
        public void ShowSoldHistoryForListing(string ebayItemId, string title)
        {
            // An item id, when present, wins over the title, so a listing with both is searched by
            // its exact id text.
            var query = !string.IsNullOrWhiteSpace(ebayItemId)
                ? ebayItemId.Trim()
                : (title ?? string.Empty).Trim();

            _currentStatusFilter = null;           // clear any folder filter (e.g. Awaiting Shipment)
            _currentPage = 1;

            // Selecting index 0 may raise `OnSalesFolderChanged`, which also clears the status
            // filter and reapplies filters.
            if (lstSalesFolders != null && lstSalesFolders.Items.Count > 0)
                lstSalesFolders.SelectedIndex = 0;  // show the full order list, not a filtered slice

            if (txtSalesSearch != null)
                txtSalesSearch.Text = query;        // fires OnSalesSearchChanged → ApplyFilters

            // Setting Text to the value it already has raises no TextChanged, so filters are
            // applied explicitly here as well.
            if (_allOrders != null)                 // apply now in case the text didn't change
                ApplyFilters();
        }

        /// <summary>
        /// Loads every eBay account row into the account combo and selects the one in
        /// `currentContext`. Any query or binding failure is caught and leaves the combo as it was.
        /// </summary>
        private async Task PopulateAccountDropdownAsync(EbayAccountContext currentContext)
        {
            try
            {
                using (var conn = new System.Data.SqlClient.SqlConnection(_connectionString))
                {
                    // The display name falls back from DisplayName to EbayUserID to "Account "
                    // plus the id, treating empty strings like nulls through NULLIF. An account 7
                    // with both blank shows as "Account 7".
                    var rawAccounts = await conn.QueryAsync<AccountItem>(
                        @"SELECT UserID AS UserId, AccountID AS AccountId,
                                   COALESCE(NULLIF(DisplayName,''),
                                            NULLIF(EbayUserID,''),
                                            'Account ' + CAST(AccountID AS NVARCHAR)) AS DisplayName
                            FROM dbo.EbayAccounts
                            ORDER BY AccountID");
                    var accounts = rawAccounts.ToList();

                    // The combo is updated through the dispatcher, and the suppress flag wraps the
                    // `ItemsSource` and `SelectedValue` assignments so their selection events are
                    // ignored.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _suppressAccountChange = true;
                        cmbSalesAccount.ItemsSource = accounts;
                        cmbSalesAccount.DisplayMemberPath = "DisplayName";
                        cmbSalesAccount.SelectedValuePath = "AccountId";
                        cmbSalesAccount.SelectedValue = currentContext.AccountId;
                        _suppressAccountChange = false;
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// A user-chosen account gets a new context and freshly built repository and services, then
        /// a reload. Orders from the previous account are replaced when the load completes.
        /// </summary>
        private void OnSalesAccountChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressAccountChange) return;
            if (string.IsNullOrEmpty(_connectionString)) return;
            if (cmbSalesAccount.SelectedItem is AccountItem acct)
            {
                _accountContext = new EbayAccountContext(acct.UserId, acct.AccountId);
                _repo = new SalesOrderRepository(_connectionString, _accountContext);
                _syncService = new EbaySyncService(_connectionString, _accountContext);
                _financesService = new EbayFinancesService(_connectionString, _accountContext);
                _ = LoadOrdersFromDbAsync();
            }
        }

        /// <summary>
        /// Writes to the hosting `MainWindow`'s status bar, hopping to the UI thread when called
        /// from elsewhere; when the tab is not hosted in a `MainWindow` the text is dropped.
        /// </summary>
        private void SetMainStatus(string text)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => SetMainStatus(text)); return; }
            if (Window.GetWindow(this) is MainWindow mw) mw.SetStatus(text);
        }

        /// <summary>
        /// Fetches at most 5000 line items, rebuilds the grid through `LoadOrders`, and then starts
        /// fee enrichment on a thread-pool task that this method does not wait for. When enrichment
        /// finishes, the grid and stat chips are refreshed on the UI thread so fee values the
        /// service filled in appear. Enrichment errors are ignored; load errors are reported in the
        /// status bar and a toast.
        /// </summary>
        private async Task LoadOrdersFromDbAsync()
        {
            if (_repo == null) return;
            try
            {
                SetMainStatus("Loading orders…");
                var orders = await _repo.GetOrdersAsync(take: 5000);
                LoadOrders(orders);
                UpdateFolderCounts();

                if (_financesService != null)
                {
                    // The thread-pool task captures the `orders` list from this load. A later
                    // reload hands the grid a new list and does not cancel this task.
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        try
                        {
                            await _financesService.EnrichOrdersWithFeesAsync(orders, _repo);
                            await Dispatcher.InvokeAsync(() =>
                            {
                                dgSales.Items.Refresh();
                                UpdateStats();
                            });
                        }
                        catch { }
                    });
                }
            }
            catch (Exception ex)
            {
                SetMainStatus("Error loading orders: " + ex.Message);
                ShowToast($"Could not load orders: {ex.Message}", "❌", isError: true, autoHide: true);
            }
        }

        // ────────────────────────────────────────────
        //  FOLDERS
        // ────────────────────────────────────────────
        private void BuildFolders()
        {
            // Builds the fixed sidebar folders; each non-null `StatusFilter` must match the order
            // Status text, compared case-insensitively, for the folder to show those orders.
            var bc = new System.Windows.Media.BrushConverter();
            // Local helper turning a hex colour string into a brush through `BrushConverter`.
            Brush B(string hex) => (Brush)bc.ConvertFrom(hex);

            // The "All Orders" folder must stay at index 0, because the constructor and
            // `ShowSoldHistoryForListing` select index 0 to mean no status filter.
            _folders.Clear();
            _folders.Add(new SalesFolder
            {
                Icon = "\uE8FD",
                Name = "All Orders",
                StatusFilter = null,
                IconBrush = B("#1664D8"),
                IconBackground = B("#E8F1FF")
            });
            _folders.Add(new SalesFolder
            {
                Icon = "\uE7C8",
                Name = "Awaiting Shipment",
                StatusFilter = "Awaiting Shipment",
                IconBrush = B("#C77200"),
                IconBackground = B("#FEF3DF")
            });
            _folders.Add(new SalesFolder
            {
                Icon = "\uE823",
                Name = "Awaiting Payment",
                StatusFilter = "Awaiting Payment",
                IconBrush = B("#A86800"),
                IconBackground = B("#FFF4DA")
            });
            _folders.Add(new SalesFolder
            {
                Icon = "\uE709",
                Name = "Shipped",
                StatusFilter = "Shipped",
                IconBrush = B("#6743C3"),
                IconBackground = B("#F0EAFF")
            });
            _folders.Add(new SalesFolder
            {
                Icon = "\uE73E",
                Name = "Delivered",
                StatusFilter = "Delivered",
                IconBrush = B("#188A35"),
                IconBackground = B("#E8F6E5")
            });
            _folders.Add(new SalesFolder
            {
                Icon = "\uE711",
                Name = "Cancelled",
                StatusFilter = "Cancelled",
                IconBrush = B("#D12929"),
                IconBackground = B("#FEEAEA")
            });
        }

        // ── Customer order groups (multi-item invoices) ──────────

        /// <summary>
        /// A customer order is a set of line items that share the same eBay order number
        /// (buyer placed multiple items into one invoice).  The date grid shows one row per
        /// group so multi-item orders fit neatly on one screen; clicking a row loads its
        /// LineItems into the detail panel.
        /// </summary>
        public class SalesOrderGroup
        {
            /// <summary>
            /// Never empty in practice: `ApplyFilters` builds each group from a non-empty `GroupBy`
            /// bucket, and the indexers below rely on that.
            /// </summary>
            public List<SalesOrder> LineItems { get; }

            public SalesOrderGroup(List<SalesOrder> items)
            {
                LineItems = items ?? throw new ArgumentNullException(nameof(items));
            }

            // ── Pass-through to the first line item ──
            // Each group has AT LEAST one element by construction (from grouping in ApplyFilters).
            public string EbayOrderNumber => LineItems[0].EbayOrderNumber;
            /// <summary>
            /// Converted to local time, so sorting and display of groups use local clock time
            /// rather than the stored value.
            /// </summary>
            public DateTime OrderDate => ToLocalOrderTime(LineItems[0].OrderDate);
            public string Status => LineItems[0].Status;
            public string BuyerUsername => LineItems[0].BuyerUsername;
            public string BuyerName => LineItems[0].BuyerName;
            public string BuyerEmail => LineItems[0].BuyerEmail;
            public string BuyerPhone => LineItems[0].BuyerPhone;
            public string TrackingNumber => LineItems[0].TrackingNumber;
            public string Carrier => LineItems[0].Carrier;
            public string FullAddress => LineItems[0].FullAddress;

            // ── Sums across all line items ──
            public decimal TotalSubtotal => LineItems.Sum(o => o.Subtotal);
            /// <summary>
            /// Summed `TotalFees` from each line item; `ShowOrderDetail` uses a zero total here as
            /// the signal to fetch fees from eBay.
            /// </summary>
            public decimal TotalFees => LineItems.Sum(o => o.TotalFees);
            public decimal TotalNetProfit => LineItems.Sum(o => o.NetProfit);
            public int ItemCount => LineItems.Count;
            public bool IsMultiItem => LineItems.Count > 1;
            /// <summary>
            /// Always plural, so a single-item group reads "1 items".
            /// </summary>
            public string ItemCountLabel => $"{LineItems.Count} items";

            // For the grid: the first item's title.
            public string DisplayTitle => LineItems[0].ItemTitle ?? "";

            // ── Display-ready aggregates for the compact sales grid ──
            public decimal DisplayAmount => TotalSubtotal;

            // For the row-number column — set externally when building the page
            public int RowNumber { get; set; }
        }

        /// <summary>
        /// A group counts toward a folder when any of its lines has that status, so one order whose
        /// lines have different statuses can be counted in two folders. Lines with a blank order
        /// number are left out of every count.
        /// </summary>
        private void UpdateFolderCounts()
        {
            // Count distinct orders (not line items) per folder, so "Awaiting Shipment(3)"
            // means three orders, not three line items inside one multi-item order.
            var orderGroups = _allOrders
                .Where(o => !string.IsNullOrWhiteSpace(o.EbayOrderNumber))
                .GroupBy(o => o.EbayOrderNumber)
                .ToList();

            foreach (var folder in _folders)
            {
                folder.Count = folder.StatusFilter == null
                    ? orderGroups.Count
                    : orderGroups.Count(g =>
                        g.Any(o => string.Equals(o.Status, folder.StatusFilter, StringComparison.OrdinalIgnoreCase)));
            }
            // `SalesFolder` raises no property-change notifications, so the list is refreshed to
            // redraw the new counts.
            lstSalesFolders?.Items.Refresh();
        }

        /// <summary>
        /// Each folder change resets to page 1 and reapplies filters with the folder's status.
        /// </summary>
        private void OnSalesFolderChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstSalesFolders.SelectedItem is SalesFolder folder)
            {
                _currentStatusFilter = folder.StatusFilter;
                _currentPage = 1;
                ApplyFilters();
            }
        }

        /// <summary>
        /// Runs before the ListBox handles the click, so `IsSelected` still reflects the state from
        /// before this click.
        /// </summary>
        private void OnSalesFolderPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var listBoxItem = FindVisualParent<ListBoxItem>(e.OriginalSource as DependencyObject);
            _salesFolderWasSelectedOnMouseDown = listBoxItem != null && listBoxItem.IsSelected;
        }

        /// <summary>
        /// Re-clicking the folder that was already selected forces a reload from the database.
        /// Clicking a different folder only changes the selection, which `OnSalesFolderChanged`
        /// handles without a reload.
        /// </summary>
        private async void OnSalesFolderPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_salesFolderWasSelectedOnMouseDown) return;
            _salesFolderWasSelectedOnMouseDown = false;

            var listBoxItem = FindVisualParent<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (listBoxItem != null &&
                listBoxItem.IsSelected &&
                listBoxItem.DataContext == lstSalesFolders.SelectedItem)
            {
                await LoadOrdersFromDbAsync();
            }
        }

        /// <summary>
        /// Walks up the visual tree starting with `child` itself and returns the first element of
        /// type T, or null when the root is reached without a match.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T typed)
                    return typed;
                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        /// <summary>
        /// Every keystroke resets to page 1 and refilters the in-memory list; no database call is
        /// made.
        /// </summary>
        private void OnSalesSearchChanged(object sender, TextChangedEventArgs e)
        {
            _currentPage = 1;
            ApplyFilters();
        }

        /// <summary>
        /// Filters line items, sorts them by date, groups them by order number, dedupes each group
        /// and sorts the groups. It then refreshes pagination, stats and the visible page, in that
        /// order, because `ShowCurrentPage` relies on the clamped page number.
        /// </summary>
        private void ApplyFilters()
        {
            string search = txtSalesSearch?.Text?.Trim();

            // Line-item-level filter first — keep items whose fields match the search
            var filtered = _allOrders.AsEnumerable();

            // The folder status applies only while the search box is empty; any search text
            // searches every status.
            if (string.IsNullOrEmpty(search) && _currentStatusFilter != null)
                filtered = filtered.Where(o => string.Equals(o.Status, _currentStatusFilter, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrEmpty(search))
            {
                // Case-insensitive substring match on any of six fields, so "123" matches an order
                // number, a tracking number or an item id containing those digits.
                filtered = filtered.Where(o =>
                    (o.EbayOrderNumber != null && o.EbayOrderNumber.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (o.ItemTitle != null && o.ItemTitle.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (o.BuyerName != null && o.BuyerName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (o.BuyerUsername != null && o.BuyerUsername.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (o.TrackingNumber != null && o.TrackingNumber.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    // Also match the eBay item number.
                    (o.EbayItemId != null && o.EbayItemId.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // Then group so the grid shows one row per customer order (multi-item invoices collapse)
            var orderByDateDescending = filtered.OrderByDescending(o => o.OrderDate).ToList();
            _filteredOrders = orderByDateDescending;

            // Lines with no order number are not excluded here, so they all fall into a single
            // group with a null key.
            _filteredGroups = orderByDateDescending
                .GroupBy(o => o.EbayOrderNumber)
                .Select(g =>
                {
                    // Collapse duplicate item-line rows (the same line can come back twice
                    // from a re-sync). Dedupe by item id, keeping the first row of each.
                    var lineItems = g.GroupBy(li => li.EbayItemId ?? li.ItemTitle ?? "")
                                     .Select(dg => dg.First())
                                     .ToList();
                    return new SalesOrderGroup(lineItems);
                })
                .OrderByDescending(g => g.OrderDate)
                .ToList();

            UpdatePagination();
            UpdateStats();
            ShowCurrentPage();
        }

        /// <summary>
        /// Recomputes the page count from the grouped orders, clamps the current page, and enables
        /// the navigation buttons. For example, 53 groups at 25 per page gives ceil(2.12) = 3
        /// pages; zero groups still gives one page.
        /// </summary>
        private void UpdatePagination()
        {
            _totalPages = Math.Max(1, (int)Math.Ceiling(_filteredGroups.Count / (double)_pageSize));
            if (_currentPage > _totalPages)
                _currentPage = _totalPages;
            if (_currentPage < 1) _currentPage = 1;

            if (txtSalesPage != null) txtSalesPage.Text = _currentPage.ToString();
            if (lblSalesPageInfo != null)
                lblSalesPageInfo.Text = string.Format("of {0}", _totalPages);

            if (btnSalesFirst != null) btnSalesFirst.IsEnabled = _currentPage > 1;
            if (btnSalesPrev != null) btnSalesPrev.IsEnabled = _currentPage > 1;
            if (btnSalesNext != null) btnSalesNext.IsEnabled = _currentPage < _totalPages;
            if (btnSalesLast != null) btnSalesLast.IsEnabled = _currentPage < _totalPages;
        }

        /// <summary>
        /// Takes one page of groups, numbers them, binds them to the grid, and writes the range
        /// label and status text.
        /// </summary>
        private void ShowCurrentPage()
        {
            // Slice the GROUPED list (not raw line items) so multi-item orders fit on one page
            var page = _filteredGroups.Skip((_currentPage - 1) * _pageSize).Take(_pageSize).ToList();

            // Assign real, stable row numbers: start at (page-1)*size + 1 for each group
            int startRow = (_currentPage - 1) * _pageSize + 1;
            for (int i = 0; i < page.Count; i++)
                page[i].RowNumber = startRow + i;

            if (dgSales != null)
                dgSales.ItemsSource = page;

            if (lblSalesRange != null)
            {
                // With no groups the range reads 0–0 instead of 1–0.
                int from = _filteredGroups.Count == 0 ? 0 : startRow;
                int to = _filteredGroups.Count == 0 ? 0 : startRow + page.Count - 1;
                lblSalesRange.Text = $"{from:N0}–{to:N0} of {_filteredGroups.Count:N0} orders";
            }

            SetMainStatus(page.Count == _filteredGroups.Count
                ? $"{_filteredGroups.Count} orders"
                : $"Showing {page.Count} of {_filteredGroups.Count} orders");
        }

        /// <summary>
        /// Each page button adjusts `_currentPage`, then reuses `UpdatePagination` for clamping and
        /// button states before showing the page.
        /// </summary>
        private void OnSalesPageFirst(object s, RoutedEventArgs e)
        { _currentPage = 1; UpdatePagination(); ShowCurrentPage(); }

        private void OnSalesPagePrev(object s, RoutedEventArgs e)
        {
            if (_currentPage > 1) _currentPage--;
            UpdatePagination(); ShowCurrentPage();
        }

        private void OnSalesPageNext(object s, RoutedEventArgs e)
        {
            if (_currentPage < _totalPages) _currentPage++;
            UpdatePagination(); ShowCurrentPage();
        }

        private void OnSalesPageLast(object s, RoutedEventArgs e)
        { _currentPage = _totalPages; UpdatePagination(); ShowCurrentPage(); }

        /// <summary>
        /// Page size comes from the text of the selected ComboBoxItem; text that does not parse as
        /// an integer leaves the current size unchanged.
        /// </summary>
        private void OnSalesPageSizeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbSalesPageSize.SelectedItem is ComboBoxItem item)
            {
                if (int.TryParse(item.Content?.ToString(), out int sz))
                {
                    _pageSize = sz;
                    _currentPage = 1;
                    UpdatePagination();
                    ShowCurrentPage();
                }
            }
        }

        /// <summary>
        /// Fills the summary chips from every loaded line item, ignoring the current folder and
        /// search. Money totals include lines without an order number, while order and awaiting
        /// counts only include lines that have one.
        /// </summary>
        private void UpdateStats()
        {
            // Count distinct orders rather than line items, so multi-item invoices count once.
            var orderGroups = _allOrders
                .Where(o => !string.IsNullOrWhiteSpace(o.EbayOrderNumber))
                .GroupBy(o => o.EbayOrderNumber)
                .ToList();

            int count = orderGroups.Count;
            decimal totalRevenue = _allOrders.Sum(o => o.Subtotal);
            decimal totalFees = _allOrders.Sum(o => o.TotalFees);
            decimal totalNet = _allOrders.Sum(o => o.NetProfit);
            int awaitingCount = orderGroups.Count(g =>
                g.Any(o => string.Equals(o.Status, "Awaiting Shipment", StringComparison.OrdinalIgnoreCase)));

            if (chipOrders != null) chipOrders.Text = count.ToString("N0");
            if (chipRevenue != null) chipRevenue.Text = totalRevenue.ToString("C");
            // Fees are shown as a negative amount, so 12.50 in fees reads "-$12.50" under a US
            // culture.
            if (chipFees != null) chipFees.Text = $"-{totalFees:C}";
            if (chipNet != null) chipNet.Text = totalNet.ToString("C");
            if (chipAwaiting != null) chipAwaiting.Text = awaitingCount.ToString("N0");
        }

        /// <summary>
        /// No selection clears the panel. One group gets the full detail view. Several groups get a
        /// summary of the count and summed subtotals, with the eBay view button disabled because it
        /// opens one order.
        /// </summary>
        private void OnSalesRowSelected(object sender, SelectionChangedEventArgs e)
        {
            int count = dgSales.SelectedItems.Count;
            if (count == 0) { ClearDetailPanel(); return; }

            if (count == 1 && dgSales.SelectedItem is SalesOrderGroup group)
            {
                ShowOrderDetail(group);
                return;
            }

            // Items are cast to `SalesOrderGroup`, which matches what `ShowCurrentPage` binds to
            // the grid.
            decimal totalRevenue = dgSales.SelectedItems.Cast<SalesOrderGroup>().Sum(g => g.TotalSubtotal);

            pnlSalesDetailContent.Visibility = Visibility.Visible;
            lblDetailTitle.Text = $"{count} orders selected";
            lblDetailSubtitle.Text = $"Total: {totalRevenue:C}";

            btnDetailPrint.IsEnabled = true;
            btnDetailShipped.IsEnabled = true;
            btnDetailEbay.IsEnabled = false;

            btnPrintLabel.IsEnabled = true;
            btnMarkShipped.IsEnabled = true;
        }

        /// <summary>
        /// Fills the detail panel from the group's first line item for header fields and from all
        /// line items for fees. If the group has no cached fees, it fetches them in the background
        /// and redraws the fee lines only when that same order is still selected.
        /// </summary>
        private void ShowOrderDetail(SalesOrderGroup group)
        {
            // Line items (each one gets a row) — only unique rows.
            // eBay/re-sync can return duplicates; dedup happens in ApplyFilters too,
            // but use the same form here in case the panel is updated from elsewhere.
            var items = group.LineItems
                .GroupBy(li => li.EbayItemId ?? li.ItemTitle ?? "")
                .Select(g => g.First())
                .ToList();
            // Safe because a group always has at least one line item, so the deduped list does
            // too.
            var first = items[0];

            pnlSalesDetailContent.Visibility = Visibility.Visible;
            lblDetailTitle.Text = $"Order #{group.EbayOrderNumber}";
            lblDetailSubtitle.Text = !group.IsMultiItem
                ? (first.ItemTitle ?? "")
                : $"{group.ItemCount} items";

            btnDetailPrint.IsEnabled = true;
            btnDetailShipped.IsEnabled = true;
            btnDetailEbay.IsEnabled = true;
            btnPrintLabel.IsEnabled = true;
            btnMarkShipped.IsEnabled = true;

            txtDetailOrderNum.Text = first.EbayOrderNumber ?? "";
            txtDetailDate.Text = ToLocalOrderTime(first.OrderDate).ToString("MM/dd/yyyy h:mm tt");
            txtDetailItem.Text = !group.IsMultiItem
                ? (first.ItemTitle ?? "")
                : string.Join("\n", items.Select((li, i) => $"{i + 1}. {li.ItemTitle ?? ""}"));

            txtDetailBuyer.Text = first.BuyerName ?? "";
            txtDetailAddress.Text = first.FullAddress ?? "";
            txtDetailEmail.Text = first.BuyerEmail ?? "";
            txtDetailPhone.Text = first.BuyerPhone ?? "";
            txtDetailUsername.Text = first.BuyerUsername ?? "";

            // An empty carrier leaves ": 123" before trimming; `TrimStart(':').Trim()` reduces it
            // to "123", while "UPS" plus "123" shows "UPS: 123".
            txtDetailTracking.Text = !string.IsNullOrEmpty(first.TrackingNumber)
                ? $"{first.Carrier}: {first.TrackingNumber}".TrimStart(':').Trim() : "No tracking info";

            // Pre-fill editable fields (on header — group-level)
            if (txtEditTracking != null) txtEditTracking.Text = first.TrackingNumber ?? "";
            if (cmbDetailCarrier != null)
            {
                var carrier = first.Carrier ?? "";
                bool matched = false;
                // Selects the carrier whose text matches case-insensitively; an unknown or empty
                // carrier falls back to the first combo entry.
                foreach (ComboBoxItem ci in cmbDetailCarrier.Items)
                {
                    if (string.Equals(ci.Content?.ToString(), carrier, StringComparison.OrdinalIgnoreCase))
                    { cmbDetailCarrier.SelectedItem = ci; matched = true; break; }
                }
                if (!matched) cmbDetailCarrier.SelectedIndex = 0;
            }

            // Financial totals across all line items
            decimal amount = group.TotalSubtotal;
            decimal ebayFee = group.LineItems.Sum(o => o.EbayFee);
            decimal payFee = group.LineItems.Sum(o => o.PaymentProcessingFee);
            decimal promoFee = group.LineItems.Sum(o => o.PromotedListingFee);
            // Net is recomputed from the three fee parts rather than read from `NetProfit`. For
            // example, 40.00 minus 5.20, 1.30 and 2.00 gives 31.50.
            decimal net = amount - ebayFee - payFee - promoFee;

            txtDetailAmount.Text = amount.ToString("C");
            txtDetailEbayFee.Text = $"-{ebayFee:C}";
            txtDetailPayFee.Text = $"-{payFee:C}";
            txtDetailPromoFee.Text = $"-{promoFee:C}";
            txtDetailNet.Text = net.ToString("C");

            // Async fee fetch if no fees cached
            if (group.TotalFees == 0 && _financesService != null)
            {
                // Runs on the thread pool; each line item is enriched independently, and one
                // line's failure does not stop the rest.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    bool anyChanged = false;
                    foreach (var li in group.LineItems)
                    {
                        try
                        {
                            bool changed = await _financesService.EnrichSingleOrderAsync(li, _repo);
                            if (changed) anyChanged = true;
                        }
                        catch { }
                    }
                    if (anyChanged)
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            var current = dgSales.SelectedItem as SalesOrderGroup;
                            // The user may have selected another order while fees were fetched, so
                            // the panel is only updated if the selected group has the same order
                            // number. The amount line is not redrawn because only fees change.
                            if (current != null && current.EbayOrderNumber == group.EbayOrderNumber)
                            {
                                decimal newAmount = group.TotalSubtotal;
                                decimal newEbayFee = group.LineItems.Sum(o => o.EbayFee);
                                decimal newPayFee = group.LineItems.Sum(o => o.PaymentProcessingFee);
                                decimal newPromoFee = group.LineItems.Sum(o => o.PromotedListingFee);
                                decimal newNet = newAmount - newEbayFee - newPayFee - newPromoFee;
                                txtDetailEbayFee.Text = $"-{newEbayFee:C}";
                                txtDetailPayFee.Text = $"-{newPayFee:C}";
                                txtDetailPromoFee.Text = $"-{newPromoFee:C}";
                                txtDetailNet.Text = newNet.ToString("C");
                                UpdateStats();
                            }
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Returns the panel to its placeholder state and disables every action that needs a
        /// selection.
        /// </summary>
        private void ClearDetailPanel()
        {
            pnlSalesDetailContent.Visibility = Visibility.Collapsed;
            lblDetailTitle.Text = "Order Detail";
            lblDetailSubtitle.Text = "Select an order to view details";

            btnDetailPrint.IsEnabled = false;
            btnDetailShipped.IsEnabled = false;
            btnDetailEbay.IsEnabled = false;

            btnPrintLabel.IsEnabled = false;
            btnMarkShipped.IsEnabled = false;
        }

        /// <summary>
        /// Colours a status badge by matching the status case-insensitively; null or unknown
        /// statuses get the neutral grey pair.
        /// </summary>
        private void ApplyStatusBadge(System.Windows.Controls.Border border,
                                      System.Windows.Controls.TextBlock text,
                                      string status)
        {
            Color bg, fg;
            switch (status?.ToLower())
            {
                case "awaiting payment":
                    bg = (Color)ColorConverter.ConvertFromString("#FEF3C7");
                    fg = (Color)ColorConverter.ConvertFromString("#D97706");
                    break;
                case "awaiting shipment":
                    bg = (Color)ColorConverter.ConvertFromString("#FFF3E0");
                    fg = (Color)ColorConverter.ConvertFromString("#D97706");
                    break;
                case "shipped":
                    bg = (Color)ColorConverter.ConvertFromString("#E3F2FD");
                    fg = (Color)ColorConverter.ConvertFromString("#2196F3");
                    break;
                case "delivered":
                    bg = (Color)ColorConverter.ConvertFromString("#E8F5E9");
                    fg = (Color)ColorConverter.ConvertFromString("#15803D");
                    break;
                case "cancelled":
                    bg = (Color)ColorConverter.ConvertFromString("#FFEBEE");
                    fg = (Color)ColorConverter.ConvertFromString("#DC2626");
                    break;
                case "returned":
                    bg = (Color)ColorConverter.ConvertFromString("#F3E5F5");
                    fg = (Color)ColorConverter.ConvertFromString("#9B59B6");
                    break;
                default:
                    bg = (Color)ColorConverter.ConvertFromString("#F1F5F9");
                    fg = (Color)ColorConverter.ConvertFromString("#64748B");
                    break;
            }
            border.Background = new SolidColorBrush(bg);
            text.Foreground = new SolidColorBrush(fg);
        }

        /// <summary>
        /// The timer is stopped first so an earlier toast's countdown cannot hide this message
        /// early. With `autoHide` false the toast stays until dismissed or replaced.
        /// </summary>
        private void ShowToast(string message, string icon = "\u2139\ufe0f", bool isError = false, bool autoHide = true)
        {
            _salesToastTimer.Stop();
            salesToastIcon.Text = icon;
            salesToastText.Text = message;
            salesToastStrip.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(isError ? "#FEF2F2" : "#EFF6FF"));
            salesToastText.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(isError ? "#DC2626" : "#1E3A5F"));
            salesToastStrip.Visibility = Visibility.Visible;
            if (autoHide) _salesToastTimer.Start();
        }

        private void OnDismissSalesToast(object s, RoutedEventArgs e)
        {
            _salesToastTimer.Stop();
            salesToastStrip.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Incremental sync: reads the last sync watermark, fetches orders since just before it,
        /// upserts them, saves the new watermark, and reloads the grid. Any failure is shown in a
        /// toast and the status bar.
        /// </summary>
        private async void OnSyncOrdersClick(object sender, RoutedEventArgs e)
        {
            if (_accountContext == null || string.IsNullOrEmpty(_connectionString))
            {
                ShowToast("Not connected — no account selected.", "⚠️", isError: true);
                return;
            }

            ShowToast("Syncing orders from eBay…", "⟳", autoHide: false);
            SetMainStatus("Syncing orders…");

            try
            {
                var fulfillmentService = new EbayFulfillmentService(_connectionString, _accountContext);

                // Fetch orders since the last sync (with a small overlap, or the last 24 hours
                // on first run) and upsert them; the line-level upsert keeps this idempotent.
                var syncCutoff = DateTime.UtcNow;
                var lastSync = await _syncService.GetLastOrderSyncedAtAsync();
                const int recentOverlapMinutes = 10;

                // A stored value of `DateTime.MinValue` means no earlier sync, giving a 24-hour
                // window. Otherwise the window starts 10 minutes before the last sync; a 09:00
                // watermark fetches from 08:50.
                DateTime sinceFrom = lastSync == DateTime.MinValue
                    ? syncCutoff.AddHours(-24)
                    : lastSync.AddMinutes(-recentOverlapMinutes);

                var orders = await fulfillmentService.GetOrdersAsync(sinceFrom);

                var synced = await _repo.UpsertOrderBatchAsync(orders);

                // The watermark is saved only after the upsert succeeds, so a failed fetch or
                // upsert keeps the old value and the next sync refetches the same window.
                await _syncService.SetLastOrderSyncedAtAsync(syncCutoff);

                SetMainStatus($"Sync complete — {synced} line items synced.");
                ShowToast($"Sync complete — {synced} line items synced.", "✅");

                await LoadOrdersFromDbAsync();
            }
            catch (Exception ex)
            {
                SetMainStatus("Sync failed: " + ex.Message);
                ShowToast($"Sync failed: {ex.Message}", "❌", isError: true);
            }
        }

        /// <summary>
        /// Writes the filtered line items (current folder or search, all pages, before per-order
        /// dedupe) to a CSV file the user picks. The header and columns are kept in the same fixed
        /// order.
        /// </summary>
        private void OnExportCsvClick(object sender, RoutedEventArgs e)
        {
            if (_filteredOrders.Count == 0)
            {
                ShowToast("No orders to export.", "⚠️", isError: true);
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"SalesExport_{DateTime.Now:yyyyMMdd}",
                DefaultExt = ".csv",
                Filter = "CSV Files (*.csv)|*.csv"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // The column order here must match the values joined below.
                    var lines = new List<string> { "Order #,Date,Item,Buyer,Amount,Status,Tracking,eBay Fee,Payment Fee,Promoted Fee,Net Profit" };
                    foreach (var o in _filteredOrders)
                    {
                        lines.Add(string.Join(",",
                            CsvEscape(o.EbayOrderNumber),
                            o.OrderDate.ToString("MM/dd/yyyy"),
                            CsvEscape(o.ItemTitle),
                            CsvEscape(o.BuyerUsername),
                            o.Subtotal.ToString("F2"),
                            CsvEscape(o.Status),
                            CsvEscape(o.TrackingNumber),
                            o.EbayFee.ToString("F2"),
                            o.PaymentProcessingFee.ToString("F2"),
                            o.PromotedListingFee.ToString("F2"),
                            o.NetProfit.ToString("F2")));
                    }
                    // Any write error, such as a locked file, is shown in a toast rather than
                    // thrown.
                    File.WriteAllLines(dlg.FileName, lines);
                    ShowToast($"Exported {_filteredOrders.Count} line items to CSV.", "✅");
                }
                catch (Exception ex)
                {
                    ShowToast($"Export failed: {ex.Message}", "❌", isError: true);
                }
            }
        }

        /// <summary>Opens the pick-list print field settings.</summary>
        private void OnPrintSettingsClick(object sender, RoutedEventArgs e)
        {
            // The pick-list field options live in the button's context menu, which is opened under
            // the button on a normal click.
            if (btnPrintSettings?.ContextMenu == null) return;
            btnPrintSettings.ContextMenu.PlacementTarget = btnPrintSettings;
            btnPrintSettings.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btnPrintSettings.ContextMenu.IsOpen = true;
        }

        /// <summary>Restores the default pick-list fields: item title only.</summary>
        private void OnResetPrintSettingsClick(object sender, RoutedEventArgs e)
        {
            if (miPickTitle != null) miPickTitle.IsChecked = true;
            if (miPickQuantity != null) miPickQuantity.IsChecked = false;
            if (miPickOrderNumber != null) miPickOrderNumber.IsChecked = false;
            if (miPickBuyer != null) miPickBuyer.IsChecked = false;
            if (miPickBuyerName != null) miPickBuyerName.IsChecked = false;
            if (miPickAmount != null) miPickAmount.IsChecked = false;
            if (miPickDate != null) miPickDate.IsChecked = false;
            if (miPickStatus != null) miPickStatus.IsChecked = false;
            if (miPickTracking != null) miPickTracking.IsChecked = false;
        }

        /// <summary>
        /// A right-click on an unselected row makes it the only selection, so the context menu acts
        /// on that row. Right-clicking a row that is already selected keeps the existing
        /// multi-selection.
        /// </summary>
        private void OnSalesGridPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject source = e.OriginalSource as DependencyObject;
            while (source != null && !(source is ListViewItem))
                source = VisualTreeHelper.GetParent(source);

            if (source is ListViewItem item && !item.IsSelected)
            {
                dgSales.SelectedItems.Clear();
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// Prints a pick list of line items from the selected orders, or from every filtered order
        /// across all pages when nothing is selected. The fields come from the pick-list menu
        /// checkboxes.
        /// </summary>
        private void OnPrintOrdersClick(object sender, RoutedEventArgs e)
        {
            var groups = dgSales.SelectedItems.Cast<SalesOrderGroup>().ToList();
            bool usedSelection = groups.Count > 0;
            if (!usedSelection)
                groups = _filteredGroups.ToList();

            // Print at item-line level so every sold item gets its own entry, even on
            // multi-item invoices.
            var items = groups.SelectMany(g => g.LineItems).ToList();
            if (items.Count == 0)
            {
                ShowToast("There are no orders to print.", "⚠️", isError: true);
                return;
            }

            bool includeTitle = miPickTitle?.IsChecked ?? false;
            bool includeQuantity = miPickQuantity?.IsChecked ?? false;
            bool includeOrderNumber = miPickOrderNumber?.IsChecked ?? false;
            bool includeBuyer = miPickBuyer?.IsChecked ?? false;
            bool includeBuyerName = miPickBuyerName?.IsChecked ?? false;
            bool includeAmount = miPickAmount?.IsChecked ?? false;
            bool includeDate = miPickDate?.IsChecked ?? false;
            bool includeStatus = miPickStatus?.IsChecked ?? false;
            bool includeTracking = miPickTracking?.IsChecked ?? false;

            // With every field unchecked the pick list would be blank, so the title is forced on
            // and its menu item is checked to match.
            if (!includeTitle && !includeQuantity && !includeOrderNumber && !includeBuyer && !includeBuyerName &&
                !includeAmount && !includeDate && !includeStatus && !includeTracking)
            {
                includeTitle = true;
                if (miPickTitle != null) miPickTitle.IsChecked = true;
            }

            // The heading uses the selected account's display name, then the combo text, then a
            // generic label.
            string accountName = (cmbSalesAccount.SelectedItem as AccountItem)?.DisplayName
                                 ?? cmbSalesAccount.Text
                                 ?? "eBay Account";

            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() != true) return;

            try
            {
                var flowDocument = BuildPickListDocument(items, accountName,
                    includeTitle, includeQuantity, includeOrderNumber, includeBuyer, includeBuyerName,
                    includeAmount, includeDate, includeStatus, includeTracking);
                // The document is sized to the printer's printable area when the dialog reports
                // one. A column width of infinity keeps the flow document in a single column
                // instead of splitting the page.
                if (dialog.PrintableAreaWidth > 0)
                    flowDocument.PageWidth = dialog.PrintableAreaWidth;
                if (dialog.PrintableAreaHeight > 0)
                    flowDocument.PageHeight = dialog.PrintableAreaHeight;
                flowDocument.PagePadding = new Thickness(38, 34, 38, 34);
                flowDocument.ColumnWidth = double.PositiveInfinity;

                var paginator = ((IDocumentPaginatorSource)flowDocument).DocumentPaginator;
                dialog.PrintDocument(paginator, $"{accountName} Pick List - {items.Count} item(s)");

                string sourceText = usedSelection ? $"{groups.Count} selected order(s)" : "the current filtered orders";
                ShowToast($"Sent {items.Count} item(s) from {sourceText} to the printer.", "✅");
            }
            catch (Exception ex)
            {
                ShowToast($"Could not print the pick list: {ex.Message}", "❌", isError: true);
            }
        }

        /// <summary>
        /// Builds a flow document with a heading, a summary line, and one bordered section per line
        /// item. Each section has an optional title paragraph and one detail line joining the
        /// selected fields with bullets.
        /// </summary>
        private FlowDocument BuildPickListDocument(IReadOnlyList<SalesOrder> items, string accountName,
            bool includeTitle, bool includeQuantity, bool includeOrderNumber, bool includeBuyer,
            bool includeBuyerName, bool includeAmount, bool includeDate, bool includeStatus, bool includeTracking)
        {
            var document = new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                Foreground = new SolidColorBrush(Color.FromRgb(23, 35, 58)),
                TextAlignment = TextAlignment.Left
            };

            var heading = new Paragraph(new Run(accountName))
            {
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 2)
            };
            document.Blocks.Add(heading);

            var subHeading = new Paragraph(new Run($"Pick List  •  {items.Count} item(s)  •  {DateTime.Now:MMMM d, yyyy h:mm tt}"))
            {
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 0, 0, 14)
            };
            document.Blocks.Add(subHeading);

            foreach (var item in items)
            {
                // One section per item, separated by a thin bottom rule.
                var section = new Section
                {
                    Margin = new Thickness(0, 0, 0, 10),
                    Padding = new Thickness(0, 7, 0, 8),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(0, 0, 0, 0.8)
                };

                if (includeTitle)
                {
                    var title = new Paragraph(new Run((item.ItemTitle ?? string.Empty).Trim()))
                    {
                        FontFamily = new FontFamily("Segoe UI Semibold"),
                        FontSize = 15.5,
                        FontWeight = FontWeights.SemiBold,
                        LineHeight = 21,
                        Margin = new Thickness(0)
                    };
                    section.Blocks.Add(title);
                }

                // Every other selected field, on its own compact detail line
                var detailParts = new List<string>();
                // Quantity prints as at least 1, so a stored 0 shows "Qty: 1". Amount and date
                // print whenever they are checked; the other text fields are skipped when blank.
                if (includeQuantity) detailParts.Add($"Qty: {Math.Max(1, item.Quantity)}");
                if (includeOrderNumber && !string.IsNullOrWhiteSpace(item.EbayOrderNumber)) detailParts.Add("Order #: " + item.EbayOrderNumber);
                if (includeBuyer && !string.IsNullOrWhiteSpace(item.BuyerUsername)) detailParts.Add("Buyer Username: " + item.BuyerUsername);
                if (includeBuyerName && !string.IsNullOrWhiteSpace(item.BuyerName)) detailParts.Add("Buyer Name: " + item.BuyerName);
                if (includeAmount) detailParts.Add($"Amount: {item.Subtotal:C}");
                if (includeDate) detailParts.Add($"Date: {item.OrderDate:MM/dd/yyyy}");
                if (includeStatus && !string.IsNullOrWhiteSpace(item.Status)) detailParts.Add("Status: " + item.Status);
                if (includeTracking && !string.IsNullOrWhiteSpace(item.TrackingNumber)) detailParts.Add("Tracking: " + item.TrackingNumber);

                if (detailParts.Count > 0)
                {
                    // Without a title the detail line is the main text, so it uses a larger font,
                    // no top margin and taller lines.
                    var details = new Paragraph(new Run(string.Join("   •   ", detailParts)))
                    {
                        FontFamily = new FontFamily("Segoe UI"),
                        FontSize = includeTitle ? 10.5 : 13.5,
                        Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                        Margin = new Thickness(0, includeTitle ? 4 : 0, 0, 0),
                        LineHeight = includeTitle ? 15 : 19
                    };
                    section.Blocks.Add(details);
                }

                document.Blocks.Add(section);
            }

            return document;
        }

        /// <summary>
        /// Opens one browser page per selected order with an order number, asking for confirmation
        /// above five. Failures to launch are counted and reported together.
        /// </summary>
        private void OnPrintLabelClick(object sender, RoutedEventArgs e)
        {
            if (dgSales.SelectedItems.Count == 0) return;
            var selected = dgSales.SelectedItems.Cast<SalesOrderGroup>().Where(g => !string.IsNullOrEmpty(g.EbayOrderNumber)).ToList();
            if (selected.Count == 0) return;

            if (selected.Count > 5)
            {
                var confirm = MessageBox.Show(
                    $"This will open {selected.Count} browser tabs. Continue?",
                    "Open Multiple Labels", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;
            }

            int failCount = 0;
            foreach (var group in selected)
            {
                try
                {
                    string encodedOrder = Uri.EscapeDataString(group.EbayOrderNumber);
                    // The order number is URL-escaped before it is appended as the query value.
                    Process.Start(new ProcessStartInfo { FileName = "https://www.ebay.com/sh/ord/details?orderid=" + encodedOrder, UseShellExecute = true });
                }
                catch { failCount++; }
            }
            if (failCount > 0) ShowToast($"Could not open {failCount} label page(s).", "⚠️", isError: true);
        }

        /// <summary>
        /// Asks once for carrier and tracking, then for each selected order notifies eBay and saves
        /// locally. An eBay failure is counted separately and does not stop the local save. It
        /// finishes with a summary toast and a reload from the database.
        /// </summary>
        private async void OnMarkShippedClick(object sender, RoutedEventArgs e)
        {
            if (dgSales.SelectedItems.Count == 0 || _repo == null) return;

            var selected = dgSales.SelectedItems.Cast<SalesOrderGroup>().ToList();
            // The label names the first order and how many more follow, for example "12-345 (+2
            // more)".
            var orderLabel = selected.Count == 1 ? selected[0].EbayOrderNumber : $"{selected[0].EbayOrderNumber} (+{selected.Count - 1} more)";
            var shippingDialog = new ShippingDialog(orderLabel) { Owner = Window.GetWindow(this) };
            if (shippingDialog.ShowDialog() != true) return;

            string carrier = shippingDialog.SelectedCarrier;
            string tracking = shippingDialog.EnteredTrackingNumber;

            SetMainStatus($"Marking {selected.Count} order(s) as shipped…");
            ShowToast($"Marking {selected.Count} order(s) as shipped…", "⟳", autoHide: false);

            int succeeded = 0, failed = 0, ebayFailed = 0;
            foreach (var grp in selected)
            {
                try
                {
                    await _syncService.CompleteSaleAsync(grp.EbayOrderNumber, carrier, tracking);
                }
                catch
                {
                    ebayFailed++;
                }

                try
                {
                    await _repo.UpdateShippingAsync(grp.EbayOrderNumber, carrier, tracking);

                    // Update every line item in the group so the grid reflects the new status/tracking
                    foreach (var li in grp.LineItems)
                    {
                        li.TrackingNumber = tracking;
                        li.Carrier = carrier;
                        li.Status = "Shipped";
                    }
                    succeeded++;
                }
                catch { failed++; }
            }

            // Local failures decide the message. The eBay note is added only when every local save
            // succeeded, so "3 succeeded" may carry "eBay notification failed for 1".
            string msg = failed == 0
                ? $"{succeeded} order(s) marked as shipped."
                : $"{succeeded} succeeded, {failed} failed — check connection and try again.";
            if (ebayFailed > 0 && failed == 0)
                msg += $" (eBay notification failed for {ebayFailed} — tracking saved locally.)";
            ShowToast(msg, failed > 0 ? "⚠️" : "📦", isError: failed > 0);
            SetMainStatus(msg);

            await LoadOrdersFromDbAsync();
        }

        /// <summary>
        /// Saves the detail panel's carrier and tracking for the single selected order. A tracking
        /// number is required; an empty carrier is allowed.
        /// </summary>
        private async void OnSaveTrackingClick(object sender, RoutedEventArgs e)
        {
            if (!(dgSales.SelectedItem is SalesOrderGroup group) || _repo == null) return;

            string carrier = (cmbDetailCarrier?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            string tracking = txtEditTracking?.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(tracking))
            {
                ShowToast("Please enter a tracking number.", "⚠️", isError: true);
                return;
            }

            try
            {
                // Complete the sale on eBay too. Ignore any eBay error — the local save
                // is the source of truth, so a failed eBay call must not block the sale status.
                try { await _syncService.CompleteSaleAsync(group.EbayOrderNumber, carrier, tracking); } catch { }

                await _repo.UpdateShippingAsync(group.EbayOrderNumber, carrier, tracking);

                // Refresh the group and every line item so everything reflects the new shipped status
                foreach (var li in group.LineItems)
                {
                    li.TrackingNumber = tracking;
                    li.Carrier = carrier;
                    li.Status = "Shipped";
                }

                // With no carrier the panel shows the bare tracking number; otherwise it shows
                // "Carrier: number".
                string trackingText = string.IsNullOrEmpty(carrier)
                    ? tracking
                    : $"{carrier}: {tracking}";
                txtDetailTracking.Text = trackingText;

                // Refreshing the bindings redraws the changed status and tracking in place without
                // reloading or refiltering the list.
                dgSales.Items.Refresh();
                UpdateFolderCounts();
                lstSalesFolders?.Items.Refresh();
                ShowToast("Tracking saved — order marked as Shipped!", "✅");
            }
            catch (Exception ex)
            {
                ShowToast($"Failed to save tracking: {ex.Message}", "❌", isError: true);
            }

            // Intentionally no LoadOrdersFromDbAsync here — re-fetching will re-apply the
            // current filter and skip the updated order if you're not on the "Shipped" tab
        }

        /// <summary>
        /// Opens the selected order's eBay page in the default browser; a failed launch is ignored.
        /// </summary>
        private void OnViewOnEbayClick(object sender, RoutedEventArgs e)
        {
            if (dgSales.SelectedItem is SalesOrderGroup group && !string.IsNullOrEmpty(group.EbayOrderNumber))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "https://www.ebay.com/mesh/ord/details?orderid=" + Uri.EscapeDataString(group.EbayOrderNumber),
                        UseShellExecute = true
                    });
                }
                catch { }
            }
        }

        private void OnCopyOrderNumClick(object sender, RoutedEventArgs e)
        {
            if (dgSales.SelectedItem is SalesOrderGroup group && !string.IsNullOrEmpty(group.EbayOrderNumber))
            {
                // Clipboard calls can throw when another process holds the clipboard, so the
                // exception is caught and no toast is shown.
                try { Clipboard.SetText(group.EbayOrderNumber); ShowToast("Order number copied!", "✅"); } catch { }
            }
        }

        /// <summary>
        /// A missing tracking number and a missing selection give the same warning toast.
        /// </summary>
        private void OnCopyTrackingClick(object sender, RoutedEventArgs e)
        {
            if (dgSales.SelectedItem is SalesOrderGroup group && !string.IsNullOrEmpty(group.TrackingNumber))
            {
                try { Clipboard.SetText(group.TrackingNumber); ShowToast("Tracking number copied!", "✅"); } catch { }
            }
            else ShowToast("No tracking number available.", "⚠️", isError: true);
        }

        /// <summary>
        /// Copies the buyer name and address as a block. `TrimEnd` drops the trailing newline when
        /// only the name is present, and an empty result shows a warning instead.
        /// </summary>
        private void OnCopyShipToClick(object sender, RoutedEventArgs e)
        {
            if (!(dgSales.SelectedItem is SalesOrderGroup group)) return;

            // Build a clean multi-line block: buyer name then address
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(group.BuyerName))
                sb.AppendLine(group.BuyerName);
            if (!string.IsNullOrWhiteSpace(group.FullAddress))
                sb.Append(group.FullAddress);

            string result = sb.ToString().TrimEnd();
            if (string.IsNullOrEmpty(result))
            {
                ShowToast("No address available to copy.", "⚠️", isError: true);
                return;
            }

            try
            {
                Clipboard.SetText(result);
                ShowToast("Shipping address copied to clipboard!", "✅");
            }
            catch { }
        }

        /// <summary>
        /// Empty or null becomes an empty field. A value containing a comma, quote or newline is
        /// wrapped in quotes with inner quotes doubled, so 12" Rod, Blue becomes "12"" Rod, Blue".
        /// </summary>
        private static string CsvEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Replaces the loaded line items (null becomes an empty list), updates folder counts, and
        /// rebuilds the view from page 1 with the current folder and search text.
        /// </summary>
        public void LoadOrders(List<SalesOrder> orders)
        {
            _allOrders = orders ?? new List<SalesOrder>();
            UpdateFolderCounts();
            _currentPage = 1;
            ApplyFilters();
        }

        /// <summary>A status folder in the sidebar with its order count.</summary>
        public class SalesFolder
        {
            public string Icon { get; set; }
            public string Name { get; set; }
            public int Count { get; set; }
            public Brush IconBrush { get; set; } = Brushes.SlateGray;
            public Brush IconBackground { get; set; } = Brushes.Transparent;

            public string StatusFilter { get; set; }
        }

        /// <summary>
        /// Row shape for the account query; Dapper fills it from the UserId, AccountId and
        /// DisplayName column aliases.
        /// </summary>
        private class AccountItem
        {
            public int UserId { get; set; }
            public int AccountId { get; set; }
            public string DisplayName { get; set; }
        }
    }
}
