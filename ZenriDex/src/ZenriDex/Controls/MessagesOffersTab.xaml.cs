/*
 * Shows one eBay account's member conversations, eBay system messages and active Best Offers in a
 * three-pane WPF workspace, and lets the user read, reply, archive, delete and answer offers.
 * Initialize picks the account, ConfigureServices builds the message and trading services for it,
 * and RefreshAsync fetches active conversations and offers, enriches them from the local Listing
 * table and fills the folder counters. ApplyFilter then turns the current folder's source list
 * into CommunicationRow objects in the bound _rows collection, and selecting a row loads its
 * thread or offer into the detail pane. Actions update the in-memory lists and row objects
 * directly instead of fetching everything again. Revision counters let a newer refresh or
 * keystroke supersede an older one, and reply times are kept in a per-user, per-account text file
 * under local application data.
 */
using Microsoft.Win32;
using Calrator.Models;
using Calrator.Services;
using ZenriDex;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfTextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using WpfThickness = System.Windows.Thickness;
using WpfVisibility = System.Windows.Visibility;
using WpfWindow = System.Windows.Window;
using WpfWindowStartupLocation = System.Windows.WindowStartupLocation;
using WpfResizeMode = System.Windows.ResizeMode;
using WpfGrid = System.Windows.Controls.Grid;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfButton = System.Windows.Controls.Button;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfRowDefinition = System.Windows.Controls.RowDefinition;
using WpfGridLength = System.Windows.GridLength;
using WpfGridUnitType = System.Windows.GridUnitType;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextWrapping = System.Windows.TextWrapping;
using WpfTextAlignment = System.Windows.TextAlignment;
using WpfScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using CheckBox = System.Windows.Controls.CheckBox;
using Orientation = System.Windows.Controls.Orientation;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using TextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
namespace ZenriDex.Controls
{
    // Messages & Offers workspace: folders on the left, message rows in the middle,
    // and a conversation/offer detail pane on the right.
    public partial class MessagesOffersTab : UserControl
    {
        /// <summary>
        /// Context of the account whose services, listing lookup and reply-time file are in use; it
        /// is null until Initialize runs, and it is replaced when another account is picked.
        /// </summary>
        private EbayAccountContext _ctx;
        private List<EbayUserAccount> _accounts = new List<EbayUserAccount>();
        /// <summary>
        /// Both services stay null until ConfigureServices has a context and a connection string;
        /// RefreshAsync and the folder loaders return at once while they are null.
        /// </summary>
        private string _connectionString;
        private EbayMessageService _messageService;
        private EbayTradingService _tradingService;

        /// <summary>
        /// Bound once as rowList's ItemsSource in the constructor; ApplyFilter clears and refills
        /// this same instance so the binding never has to be reset.
        /// </summary>
        private readonly ObservableCollection<CommunicationRow> _rows = new ObservableCollection<CommunicationRow>();
        /// <summary>
        /// Source lists per folder. The active member and eBay lists come from RefreshAsync, and
        /// the archived and deleted lists are loaded on first use; Archive and Delete move a
        /// summary object from one list to another.
        /// </summary>
        private List<EbayConversationSummary> _memberConversations = new List<EbayConversationSummary>();
        private List<EbayConversationSummary> _ebayConversations = new List<EbayConversationSummary>();
        private List<EbayConversationSummary> _archivedConversations = new List<EbayConversationSummary>();
        private List<EbayConversationSummary> _deletedConversations = new List<EbayConversationSummary>();
        /// <summary>
        /// Active offers from the last refresh, minus any whose BestOfferId is in
        /// _resolvedOfferIds.
        /// </summary>
        private List<EbayBestOffer> _offers = new List<EbayBestOffer>();
        /// <summary>
        /// Tag of the selected folder. ApplyFilter checks for "offers", "unread", "questions",
        /// "ebay", "archived" and "deleted"; any other value, including "all", shows member and
        /// eBay conversations together.
        /// </summary>
        private string _filter = "all";
        /// <summary>
        /// True while RefreshAsync is running. ApplyFilter does nothing while it is set, and the
        /// loading overload of Initialize returns early.
        /// </summary>
        private bool _initializing;
        /// <summary>
        /// Set while the account combo box is filled in code, so Account_SelectionChanged does not
        /// start a second refresh during Initialize.
        /// </summary>
        private bool _suppressAccountChange;
        /// <summary>
        /// Makes the reconnect toast appear at most once for the life of this control; later
        /// permission failures show the generic error toast.
        /// </summary>
        private bool _messageScopeWarningShown;
        /// <summary>
        /// Bumped on each search keystroke; a delayed search continues only while its captured
        /// value is still current.
        /// </summary>
        private int _searchRevision;
        /// <summary>
        /// Bumped by every RefreshAsync call; an older run that sees a different value stops
        /// without touching the lists or the loading text.
        /// </summary>
        private int _refreshRevision;
        /// <summary>
        /// Lazy-load flags, set only after a successful fetch and reset to false on account change.
        /// </summary>
        private bool _archivedLoaded;
        private bool _deletedLoaded;
        /// <summary>
        /// BestOfferIds answered from this control; a later refresh drops offers with these ids so
        /// an answered offer does not come back. Cleared on account change.
        /// </summary>
        private readonly HashSet<string> _resolvedOfferIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Conversation id mapped to the UTC time of the last reply sent from here. It is loaded
        /// from and saved to the per-account file, and IsPendingBuyerQuestion and HasReplied read
        /// it.
        /// </summary>
        private readonly Dictionary<string, DateTime> _localReplyTimes = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Conversations read while the Unread folder is open. They stay listed there until the
        /// user leaves that folder or a refresh runs, so a row does not vanish as soon as it is
        /// opened.
        /// </summary>
        private readonly HashSet<string> _openedUnreadConversationIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Listing data keyed by eBay item id, filled by LoadItemTitlesAsync. The Get helpers
        /// return empty values for ids that have no local listing.
        /// </summary>
        private readonly Dictionary<string, string> _itemTitles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, decimal> _itemPrices = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _itemQuantities = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _itemCurrencies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Plain-text index of full message threads, keyed by conversation id. It is filled when a
        /// thread is opened or when a search runs, and cleared on every refresh.
        /// </summary>
        private readonly Dictionary<string, string> _conversationSearchText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// While true, Row_SelectionChanged ignores selection changes raised because ApplyFilter is
        /// refilling _rows, so the open detail pane survives the refill.
        /// </summary>
        private bool _preserveDetailDuringListRefresh;
        /// <summary>
        /// Photo files picked for the next reply, at most five; they are cleared after a send and
        /// whenever the detail pane is reset.
        /// </summary>
        private readonly List<string> _replyPhotoPaths = new List<string>();
        /// <summary>
        /// Raised by UpdateCounts with unread messages plus active offers, for a badge outside this
        /// control.
        /// </summary>
        public event Action<int> NotificationCountChanged;

        /// <summary>
        /// Hides the toast five seconds after the most recent ShowToast call.
        /// </summary>
        private readonly DispatcherTimer _toastTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Binds the row list to _rows and starts the folder list on its first entry; no data is
        /// fetched until Initialize is called.
        /// </summary>
        public MessagesOffersTab()
        {
            InitializeComponent();
            rowList.ItemsSource = _rows;
            folderList.SelectedIndex = 0;
            _toastTimer.Tick += ToastTimer_Tick;
        }

        /// <summary>
        /// Accepts the accounts as a plain object. If it is not an
        /// IEnumerable&lt;EbayUserAccount&gt;, the accounts are read from the database for the
        /// context's user, falling back to user id 1 when there is no context. The combo box is
        /// then set to the account matching the context's AccountId, or else to the first one.
        /// ConfigureServices must run before RefreshAsync, because the refresh returns at once
        /// without services.
        /// </summary>
        public async void Initialize(
            EbayAccountContext accountContext,
            string connectionString,
            object userAccounts)
        {
            // A second call made while a refresh is running is ignored.
            if (_initializing) return;
            _ctx = accountContext;
            _connectionString = connectionString;
            IEnumerable<EbayUserAccount> preloaded = userAccounts as IEnumerable<EbayUserAccount>;
            _accounts = preloaded?.ToList()
                ?? await EbayTokenService.GetAllAccountsAsync(connectionString, accountContext?.UserId ?? 1);

            // Setting ItemsSource and SelectedItem raises the selection handler; the flag makes
            // that handler return, so only the explicit RefreshAsync below runs.
            _suppressAccountChange = true;
            cmbAccount.ItemsSource = _accounts;
            cmbAccount.SelectedItem =
                _accounts.FirstOrDefault(a => a.AccountId == accountContext?.AccountId) ??
                _accounts.FirstOrDefault();
            _suppressAccountChange = false;

            ConfigureServices();
            await RefreshAsync();
        }

        /// <summary>
        /// Overload that fetches nothing and only rebuilds the row list from data already loaded,
        /// using the current folder and search text.
        /// </summary>
        public void Initialize()
        {
            ApplyFilter();
        }

        /// <summary>
        /// Creates both services for the current context and reloads that account's reply times. If
        /// the context or connection string is missing, it returns and the previous services stay
        /// in place.
        /// </summary>
        private void ConfigureServices()
        {
            if (_ctx == null || string.IsNullOrWhiteSpace(_connectionString)) return;
            _messageService = new EbayMessageService(_connectionString, _ctx);
            _tradingService = new EbayTradingService(_connectionString, _ctx);
            LoadLocalReplyTimes();
        }

        /// <summary>
        /// Fetches active member and eBay conversations together, then enriches listings, then
        /// fetches offers, and finally updates the counters and row list. A message failure and an
        /// offer failure are caught apart, so one can still load when the other fails. If a newer
        /// refresh starts, this run returns at its next revision check; its finally block leaves
        /// the loading state to the newer run, and ApplyFilter is skipped.
        /// </summary>
        private async Task RefreshAsync()
        {
            if (_ctx == null || _messageService == null || _tradingService == null) return;

            _initializing = true;
            // A refresh started later (Refresh, or another account) takes over: this one then
            // stops at its next await and leaves the lists, the flag and the text to it.
            int revision = ++_refreshRevision;
            // The search index and the kept-open unread ids belong to the previous data set; they
            // are rebuilt as threads are opened or searched again.
            _conversationSearchText.Clear();
            _openedUnreadConversationIds.Clear();
            loadingText.Text = "Refreshing from eBay...";
            try
            {
                string messageError = null;
                try
                {
                    // Both requests start before either is awaited, so they run at the same time;
                    // each asks for up to 250 conversations.
                    Task<List<EbayConversationSummary>> memberTask =
                        _messageService.GetConversationsAsync("FROM_MEMBERS", "ACTIVE", 250);
                    Task<List<EbayConversationSummary>> ebayTask =
                        _messageService.GetConversationsAsync("FROM_EBAY", "ACTIVE", 250);
                    await Task.WhenAll(memberTask, ebayTask);
                    if (revision != _refreshRevision) return;
                    _memberConversations = memberTask.Result;
                    _ebayConversations = ebayTask.Result;
                }
                catch (EbayMessageApiException ex)
                {
                    if (revision != _refreshRevision) return;
                    messageError = ex.Message;
                    // Failed message loads empty both lists, so the counters show zero instead of
                    // stale data from before the refresh.
                    _memberConversations.Clear();
                    _ebayConversations.Clear();
                    if (ex.RequiresReconnect && !_messageScopeWarningShown)
                    {
                        _messageScopeWarningShown = true;
                        ShowToast("Messages need eBay's Commerce Message permission. Reconnect this eBay account once in Settings, then refresh this tab.", true);
                    }
                    else
                    {
                        ShowToast("Messages could not be loaded: " + ShortError(messageError), true);
                    }
                }

                // Runs after the conversations are known, because it looks up their item ids; it
                // also runs when messages failed and then covers only archived and deleted
                // conversations.
                await LoadItemTitlesAsync();
                try
                {
                    List<EbayBestOffer> offers = await _tradingService.GetActiveBestOffersAsync(2000);
                    if (revision != _refreshRevision) return;
                    // Offers with no BestOfferId are always kept, because nothing can match them
                    // in _resolvedOfferIds.
                    _offers = offers
                        .Where(o => string.IsNullOrWhiteSpace(o.BestOfferId) || !_resolvedOfferIds.Contains(o.BestOfferId))
                        .ToList();
                }
                catch (Exception ex)
                {
                    if (revision != _refreshRevision) return;
                    _offers.Clear();
                    ShowToast("Offers could not be loaded: " + ShortError(ex.Message), true);
                }

                UpdateCounts();
            }
            finally
            {
                // Only the newest refresh clears the loading text and _initializing; an older run
                // ending here leaves both as the newer run set them.
                if (revision == _refreshRevision)
                {
                    loadingText.Text = "";
                    _initializing = false;
                }
            }
            // Reached only when no revision check returned early, so a superseded run never
            // rebuilds the rows.
            ApplyFilter();
        }

        /// <summary>
        /// Merges archived member and eBay conversations into one list. The loaded flag is set only
        /// after both fetches succeed, so a failed load is tried again the next time the folder is
        /// opened. Enrichment then runs again over all lists.
        /// </summary>
        private async Task LoadArchivedAsync()
        {
            if (_messageService == null) return;
            try
            {
                Task<List<EbayConversationSummary>> memberTask =
                    _messageService.GetConversationsAsync("FROM_MEMBERS", "ARCHIVED", 250);
                Task<List<EbayConversationSummary>> ebayTask =
                    _messageService.GetConversationsAsync("FROM_EBAY", "ARCHIVED", 250);
                await Task.WhenAll(memberTask, ebayTask);
                _archivedConversations = memberTask.Result
                    .Concat(ebayTask.Result)
                    .ToList();
                _archivedLoaded = true;
                await LoadItemTitlesAsync();
            }
            catch (Exception ex)
            {
                ShowToast("Archived messages could not be loaded: " + ShortError(ex.Message), true);
            }
        }

        /// <summary>
        /// Like LoadArchivedAsync, but it also keeps only recent deleted conversations and
        /// refreshes the counters afterwards.
        /// </summary>
        private async Task LoadDeletedAsync()
        {
            if (_messageService == null) return;
            try
            {
                Task<List<EbayConversationSummary>> memberTask =
                    _messageService.GetConversationsAsync("FROM_MEMBERS", "DELETED", 250);
                Task<List<EbayConversationSummary>> ebayTask =
                    _messageService.GetConversationsAsync("FROM_EBAY", "DELETED", 250);
                await Task.WhenAll(memberTask, ebayTask);
                // A conversation whose sort date is 100 days old is dropped and one from 30 days
                // ago is kept; one with no date (DateTime.MinValue) is always kept.
                DateTime cutoff = DateTime.UtcNow.AddDays(-90);
                _deletedConversations = memberTask.Result
                    .Concat(ebayTask.Result)
                    .Where(c => c.SortDateUtc == DateTime.MinValue || c.SortDateUtc >= cutoff)
                    .ToList();
                _deletedLoaded = true;
                await LoadItemTitlesAsync();
                UpdateCounts();
            }
            catch (Exception ex)
            {
                ShowToast("Deleted messages could not be loaded: " + ShortError(ex.Message), true);
            }
        }

        /// <summary>
        /// The All and Unread counts use only active member and eBay conversations. Negative unread
        /// counts count as zero. Example: member unread counts 2, 0 and 1, one eBay message with 1
        /// unread and 2 offers give Unread 4 and a notification count of 6.
        /// </summary>
        private void UpdateCounts()
        {
            var allConversations = _memberConversations.Concat(_ebayConversations).ToList();
            int unread = allConversations.Sum(c => Math.Max(0, c.UnreadCount));
            int questions = _memberConversations.Count(IsPendingBuyerQuestion);
            countAll.Text = allConversations.Count.ToString();
            countUnread.Text = unread.ToString();
            countQuestions.Text = questions.ToString();
            countOffers.Text = _offers.Count.ToString();
            countEbay.Text = _ebayConversations.Count.ToString();
            countArchived.Text = _archivedConversations.Count.ToString();
            countDeleted.Text = _deletedConversations.Count.ToString();
            NotificationCountChanged?.Invoke(unread + _offers.Count);
        }

        /// <summary>
        /// Builds the current folder's rows, applies the search text, sorts newest first and
        /// refills _rows. With preserveDetail false, the detail pane is then reset; callers that
        /// keep the pane pass true.
        /// </summary>
        private void ApplyFilter(bool preserveDetail = false)
        {
            if (_initializing) return;
            string search = (txtSearch.Text ?? "").Trim();
            IEnumerable<CommunicationRow> rows;
            if (_filter == "offers")
            {
                rows = _offers.Select(CommunicationRow.FromOffer);
            }
            else
            {
                // The Unread folder also keeps conversations that were read while it was open
                // (their UnreadCount is already 0), so opening a row does not remove it from under
                // the cursor.
                IEnumerable<EbayConversationSummary> convos =
                    _filter == "unread" ? _memberConversations
                        .Concat(_ebayConversations)
                        .Where(c => c.UnreadCount > 0
                            || (!string.IsNullOrWhiteSpace(c.ConversationId)
                                && _openedUnreadConversationIds.Contains(c.ConversationId))) :
                    _filter == "questions" ? _memberConversations.Where(IsPendingBuyerQuestion) :
                    _filter == "ebay" ? _ebayConversations :
                    _filter == "archived" ? _archivedConversations :
                    _filter == "deleted" ? _deletedConversations :
                    _memberConversations.Concat(_ebayConversations);

                // Each conversation is paired with its listing data and cached thread text here,
                // so a row always reflects the caches as they were when the filter ran.
                rows = convos.Select(c => CommunicationRow.FromConversation(
                    c,
                    CurrentEbayUserId,
                    GetItemTitle(c.ReferenceId),
                    GetItemPrice(c.ReferenceId),
                    GetItemQuantity(c.ReferenceId),
                    GetItemCurrency(c.ReferenceId),
                    GetConversationSearchText(c),
                    HasReplied(c)));
            }

            // A case-insensitive substring test on each row's SearchBlob. For conversations this
            // covers the cached full-thread text, which Search_TextChanged fills before calling
            // here.
            if (!string.IsNullOrWhiteSpace(search))
            {
                rows = rows.Where(r =>
                    r.SearchBlob.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // The sorted list is built in full before _rows is cleared, so the bound list never
            // shows a half-built result.
            var sorted = rows.OrderByDescending(r => r.SortDate).ToList();
            // Clearing and refilling _rows changes the selection and raises Row_SelectionChanged.
            // With the flag set to preserveDetail, that handler returns, and the previous value is
            // restored afterwards even if the refill throws.
            bool oldDetailFlag = _preserveDetailDuringListRefresh;
            _preserveDetailDuringListRefresh = preserveDetail;
            try
            {
                _rows.Clear();
                foreach (var row in sorted) _rows.Add(row);
                listSummary.Text = _filter == "offers"
                    ? $"{_rows.Count} active offer{(_rows.Count == 1 ? "" : "s")}"
                    : $"{_rows.Count} conversation{(_rows.Count == 1 ? "" : "s")}";
            }
            finally
            {
                _preserveDetailDuringListRefresh = oldDetailFlag;
            }
            if (!preserveDetail)
                ClearDetail();
        }

        /// <summary>
        /// Switching accounts rebuilds the context and services, then empties every per-account
        /// list and the answered-offer ids before refreshing. Otherwise rows from the previous
        /// account would remain until the fetch returned.
        /// </summary>
        private async void Account_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            if (_suppressAccountChange
                || !(cmbAccount.SelectedItem is EbayUserAccount account))
                return;

            _ctx = account.ToContext();
            ConfigureServices();
            _memberConversations.Clear();
            _ebayConversations.Clear();
            _archivedConversations.Clear();
            _deletedConversations.Clear();
            _archivedLoaded = _deletedLoaded = false;
            _offers.Clear();
            _resolvedOfferIds.Clear();
            await RefreshAsync();
        }

        private async void Refresh_Click(object sender, WpfRoutedEventArgs e)
        {
            await RefreshAsync();
        }

        /// <summary>
        /// Offers and an empty query filter at once, since they need no message bodies. Other
        /// queries wait 250 ms. Example: typing "abc" quickly raises revisions 1, 2 and 3, and only
        /// revision 3 is still current after its delay, so only that one indexes and filters.
        /// </summary>
        private async void Search_TextChanged(object sender, WpfTextChangedEventArgs e)
        {
            if (searchPlaceholder != null)
                searchPlaceholder.Visibility = string.IsNullOrWhiteSpace(txtSearch.Text)
                    ? Visibility.Visible : Visibility.Collapsed;

            int revision = ++_searchRevision;
            string query = (txtSearch.Text ?? string.Empty).Trim();

            if (_filter == "offers")
            {
                ApplyFilter();
                return;
            }

            if (query.Length == 0)
            {
                ApplyFilter();
                return;
            }

            // Debounce: typing many characters cancels earlier revisions. Once the user
            // stops typing, index message bodies and search sender/subject/message together.
            await Task.Delay(250);
            if (revision != _searchRevision) return;
            // Indexing can fetch many threads, so the revision is checked again afterwards, and a
            // newer keystroke discards this result.
            await EnsureConversationSearchIndexAsync();
            if (revision != _searchRevision) return;
            ApplyFilter();
        }

        /// <summary>
        /// Leaving the Unread folder forgets the conversations kept there after being read, so the
        /// next visit lists only ones that are still unread.
        /// </summary>
        private async void Folder_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            if (!(folderList.SelectedItem is ListBoxItem item)) return;
            string oldFilter = _filter;
            // A folder item without a Tag falls back to "all".
            string newFilter = item.Tag?.ToString() ?? "all";
            if (string.Equals(oldFilter, "unread", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(newFilter, "unread", StringComparison.OrdinalIgnoreCase))
            {
                _openedUnreadConversationIds.Clear();
            }
            _filter = newFilter;
            // Archived and Deleted are fetched lazily, the first time each is opened for the
            // account (again after a failed fetch), even when a conversation was moved there.
            if (_filter == "archived" && !_archivedLoaded)
                await LoadArchivedAsync();
            else if (_filter == "deleted" && !_deletedLoaded)
                await LoadDeletedAsync();
            ApplyFilter();
        }

        /// <summary>
        /// Resets the reply box, attachments and detail pane, then fills the pane for the newly
        /// selected row. An offer is shown from data already in memory. A conversation loads its
        /// thread from eBay and is then marked read if it had unread messages.
        /// </summary>
        private async void Row_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            if (_preserveDetailDuringListRefresh)
                return;

            replyBox.Clear();
            ClearReplyAttachments();
            ClearDetail();
            if (!(rowList.SelectedItem is CommunicationRow row)) return;
            // The View on eBay button is usable only when the row carries an item id.
            btnViewEbay.IsEnabled = !string.IsNullOrWhiteSpace(row.ItemId);

            if (row.Offer != null)
            {
                offerDetail.Visibility = WpfVisibility.Visible;
                emptyDetail.Visibility = WpfVisibility.Collapsed;
                btnAccept.IsEnabled = btnCounter.IsEnabled = btnDecline.IsEnabled = true;
                btnAccept.Visibility = btnCounter.Visibility = btnDecline.Visibility = WpfVisibility.Visible;
                offerTitle.Text = string.IsNullOrWhiteSpace(row.Offer.ItemTitle) ? "eBay listing" : row.Offer.ItemTitle;
                offerItemId.Text = "eBay Item Number: " + row.Offer.ItemId;
                offerPrice.Text = $"{row.Offer.Currency} {row.Offer.OfferPrice:N2}";
                offerBuyer.Text = row.Offer.BuyerUserId;
                offerFeedback.Text = $"Feedback: {row.Offer.BuyerFeedbackScore:N0}   Quantity: {row.Offer.Quantity}";
                offerAsking.Text = row.Offer.AskingPrice > 0 ? $"Current price: {row.Offer.Currency} {row.Offer.AskingPrice:N2}" : "";
                offerExpires.Text = row.Offer.ExpirationTimeUtc == DateTime.MinValue
                    ? "" : $"Expires: {row.Offer.ExpirationLocal:g}";
                offerMessage.Text = string.IsNullOrWhiteSpace(row.Offer.BuyerMessage)
                    ? "No buyer message." : row.Offer.BuyerMessage;
                return;
            }

            if (row.Conversation != null)
            {
                messageDetail.Visibility = WpfVisibility.Visible;
                emptyDetail.Visibility = WpfVisibility.Collapsed;
                // Deleted conversations allow no actions, and archived ones cannot be archived
                // again; both ARCHIVED and ARCHIVE count as archived.
                bool deleted = string.Equals(row.Conversation.ConversationStatus, "DELETED", StringComparison.OrdinalIgnoreCase);
                bool archived = string.Equals(row.Conversation.ConversationStatus, "ARCHIVED", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(row.Conversation.ConversationStatus, "ARCHIVE", StringComparison.OrdinalIgnoreCase);
                btnMarkRead.IsEnabled = !deleted;
                btnArchive.IsEnabled = !deleted && !archived;
                btnDelete.IsEnabled = !deleted;
                btnMarkRead.Visibility = WpfVisibility.Visible;
                btnArchive.Visibility = WpfVisibility.Visible;
                btnDelete.Visibility = WpfVisibility.Visible;
                btnViewEbay.Visibility = string.IsNullOrWhiteSpace(row.ItemId) ? WpfVisibility.Collapsed : WpfVisibility.Visible;
                msgAvatarInitial.Text = row.Initial;
                msgAvatarBorder.Background = row.AvatarBrush;
                msgAvatarInitial.Foreground = row.AvatarForeground;
                msgTitle.Text = row.From;
                msgItem.Text = row.ItemTitleDisplay;
                msgPrice.Text = row.PriceDisplay;
                msgQuantity.Text = row.QuantityDisplay;
                loadingText.Text = "Loading conversation...";
                threadNoticeBorder.Visibility = WpfVisibility.Collapsed;
                try
                {
                    // The fetched thread is cached for search even if the selection has moved on,
                    // so a later search can use it.
                    List<EbayConversationMessage> messages = await _messageService.GetConversationAsync(
                        row.Conversation.ConversationId, row.Conversation.ConversationType, 250);
                    CacheConversationSearchText(row.Conversation, messages);
                    // A fetch that ends after another row was selected leaves that row's thread.
                    if (rowList.SelectedItem == row)
                        threadList.ItemsSource = messages
                            .OrderBy(m => m.CreatedDateUtc)
                            .Select(m => new ThreadRow(m, CurrentEbayUserId))
                            .ToList();
                    ScrollThreadToEnd();
                }
                catch (EbayMessageApiException ex) when (IsStaleConversationError(ex) && rowList.SelectedItem == row)
                {
                    // eBay sometimes removes stale conversations from the per-conversation
                    // endpoint while the broader list still returns a recent preview.
                    // Keep the inbox usable and show the latest safe message.
                    var fallback = row.Conversation.LatestMessage == null
                        ? new List<EbayConversationMessage>()
                        : new List<EbayConversationMessage> { row.Conversation.LatestMessage };
                    threadList.ItemsSource = fallback.OrderBy(m => m.CreatedDateUtc).Select(m => new ThreadRow(m, CurrentEbayUserId)).ToList();
                    ScrollThreadToEnd();
                    threadNoticeText.Text = fallback.Count > 0
                        ? "eBay no longer exposes the full thread for this conversation. The latest message is shown below."
                        : "eBay returned this conversation in the list, but its full thread is no longer available.";
                    threadNoticeBorder.Visibility = WpfVisibility.Visible;
                }
                catch (EbayMessageApiException ex) when (IsStaleConversationError(ex))
                {
                    // Another row is selected by now, so its pane stays as it is.
                }
                catch (Exception ex)
                {
                    // Any other failure leaves the thread empty and shows a toast; the read step
                    // below still runs.
                    ShowToast("Conversation could not be loaded: " + ShortError(ex.Message), true);
                }
                finally { loadingText.Text = ""; }

                // Opening a conversation marks it read in eBay, matching the Messages workflow.
                // A single stale member conversation should not leave the tab broken.
                if (row.Conversation.UnreadCount > 0)
                {
                    // In the Unread folder the conversation is kept listed after being marked
                    // read, as with the other read paths.
                    if (_filter == "unread" && !string.IsNullOrWhiteSpace(row.Conversation.ConversationId))
                        _openedUnreadConversationIds.Add(row.Conversation.ConversationId);
                    try
                    {
                        await _messageService.SetReadAsync(
                            row.Conversation.ConversationId, row.Conversation.ConversationType, true);
                    }
                    catch (EbayMessageApiException ex) when (IsStaleConversationError(ex))
                    {
                        // Stale conversations are still marked read locally below.
                    }
                    catch (Exception ex)
                    {
                        ShowToast("Could not mark read: " + ShortError(ex.Message), true);
                        // Any other failure returns without the local update, so the row, the
                        // counters and UnreadCount stay unread.
                        return;
                    }
                    // The local read state is updated even when the server call hit a
                    // stale-conversation error, so the row and counts stop showing it as unread.
                    // Other errors leave it unread.
                    row.Conversation.UnreadCount = 0;
                    row.MarkRead();
                    UpdateCounts();
                    // CommunicationRow raises no change notifications, so the list is refreshed to
                    // show the new status, icon and unread dot.
                    rowList.Items.Refresh();
                }
            }
        }

        /// <summary>
        /// Shows the empty placeholder, hides both detail panes, and disables and hides every
        /// action button. It also empties the thread, the notice, the reply box and the
        /// attachments. btnThreadBottom is checked for null before use.
        /// </summary>
        private void ClearDetail()
        {
            emptyDetail.Visibility = WpfVisibility.Visible;
            messageDetail.Visibility = offerDetail.Visibility = WpfVisibility.Collapsed;
            btnMarkRead.IsEnabled = btnArchive.IsEnabled = btnDelete.IsEnabled =
                btnAccept.IsEnabled = btnCounter.IsEnabled = btnDecline.IsEnabled = btnViewEbay.IsEnabled = false;
            btnViewEbay.Visibility = btnMarkRead.Visibility = btnArchive.Visibility = btnDelete.Visibility =
                btnAccept.Visibility = btnCounter.Visibility = btnDecline.Visibility = WpfVisibility.Collapsed;
            threadList.ItemsSource = null;
            threadNoticeBorder.Visibility = WpfVisibility.Collapsed;
            threadNoticeText.Text = "";
            if (btnThreadBottom != null) btnThreadBottom.Visibility = WpfVisibility.Collapsed;
            if (!string.IsNullOrEmpty(replyBox.Text)) replyBox.Clear();
            ClearReplyAttachments();
        }

        /// <summary>
        /// Marks the selected conversation read on eBay and locally. A stale-conversation error
        /// still marks it read locally with a notice, while any other error changes nothing and
        /// shows a toast.
        /// </summary>
        private async void MarkRead_Click(object sender, WpfRoutedEventArgs e)
        {
            if (!(rowList.SelectedItem is CommunicationRow row) || row.Conversation == null) return;
            try
            {
                if (_filter == "unread" && !string.IsNullOrWhiteSpace(row.Conversation.ConversationId))
                    _openedUnreadConversationIds.Add(row.Conversation.ConversationId);
                await _messageService.SetReadAsync(
                    row.Conversation.ConversationId, row.Conversation.ConversationType, true);
                row.Conversation.UnreadCount = 0;
                row.MarkRead();
                UpdateCounts();
                rowList.Items.Refresh();
                ShowToast("✓ Conversation marked read.", false);
            }
            catch (EbayMessageApiException ex) when (IsStaleConversationError(ex))
            {
                if (_filter == "unread" && !string.IsNullOrWhiteSpace(row.Conversation.ConversationId))
                    _openedUnreadConversationIds.Add(row.Conversation.ConversationId);
                row.Conversation.UnreadCount = 0;
                row.MarkRead();
                UpdateCounts();
                rowList.Items.Refresh();
                ShowToast("This older eBay conversation can no longer be updated through the Message API. Calrator marked it read locally.", false);
            }
            catch (Exception ex)
            {
                ShowToast("Could not mark read: " + ShortError(ex.Message), true);
            }
        }

        /// <summary>
        /// Only after eBay accepts the ARCHIVE request, the summary leaves the active and deleted
        /// lists and joins the archived list with status ARCHIVED. ApplyFilter then rebuilds the
        /// current folder and resets the detail pane. Any failure leaves every list untouched.
        /// </summary>
        private async void Archive_Click(object sender, WpfRoutedEventArgs e)
        {
            if (!(rowList.SelectedItem is CommunicationRow row) || row.Conversation == null) return;
            try
            {
                await _messageService.SetConversationStatusAsync(
                    row.Conversation.ConversationId, row.Conversation.ConversationType, "ARCHIVE");
                _memberConversations.Remove(row.Conversation);
                _ebayConversations.Remove(row.Conversation);
                _deletedConversations.Remove(row.Conversation);
                row.Conversation.ConversationStatus = "ARCHIVED";
                if (!_archivedConversations.Contains(row.Conversation))
                    _archivedConversations.Add(row.Conversation);
                UpdateCounts();
                ApplyFilter();
                ShowToast("✓ Conversation archived.", false);
            }
            catch (EbayMessageApiException ex) when (IsStaleConversationError(ex))
            {
                ShowToast("eBay no longer allows this older conversation to be archived through the Message API.", true);
            }
            catch (Exception ex)
            {
                ShowToast("Could not archive conversation: " + ShortError(ex.Message), true);
            }
        }

        /// <summary>
        /// Asks for confirmation first, then mirrors Archive_Click: on success the summary moves
        /// into the deleted list with status DELETED, and on failure nothing moves.
        /// </summary>
        private async void Delete_Click(object sender, WpfRoutedEventArgs e)
        {
            if (!(rowList.SelectedItem is CommunicationRow row) || row.Conversation == null) return;
            if (WpfMessageBox.Show(
                "Delete this eBay conversation?\n\nDeleted conversations cannot be recovered.",
                "Delete Message",
                WpfMessageBoxButton.YesNo,
                WpfMessageBoxImage.Warning) != WpfMessageBoxResult.Yes) return;

            try
            {
                await _messageService.SetConversationStatusAsync(
                    row.Conversation.ConversationId, row.Conversation.ConversationType, "DELETE");
                _memberConversations.Remove(row.Conversation);
                _ebayConversations.Remove(row.Conversation);
                _archivedConversations.Remove(row.Conversation);
                row.Conversation.ConversationStatus = "DELETED";
                if (!_deletedConversations.Contains(row.Conversation))
                    _deletedConversations.Add(row.Conversation);
                UpdateCounts();
                ApplyFilter();
                ShowToast("✓ Conversation deleted from eBay Messages.", false);
            }
            catch (EbayMessageApiException ex) when (IsStaleConversationError(ex))
            {
                ShowToast("eBay no longer allows this older conversation to be deleted through the Message API.", true);
            }
            catch (Exception ex)
            {
                ShowToast("Could not delete conversation: " + ShortError(ex.Message), true);
            }
        }

        /// <summary>
        /// Sends the trimmed reply, uploading any photos first. The local state is then updated
        /// without a full refresh: reply time, read and replied flags, latest message, and the
        /// thread reloaded from eBay. A whitespace-only reply is rejected with a toast even though
        /// the Reply button is enabled.
        /// </summary>
        private async void Reply_Click(object sender, WpfRoutedEventArgs e)
        {
            if (!(rowList.SelectedItem is CommunicationRow row) || row.Conversation == null) return;
            string body = (replyBox.Text ?? "").Trim();
            if (body.Length == 0)
            {
                ShowToast("Type a reply first.", true);
                return;
            }
            try
            {
                if (_replyPhotoPaths.Count > 0)
                {
                    // Throwing here sends the flow to the outer catch, so nothing is uploaded or
                    // sent for a system conversation with photos.
                    if (string.Equals(row.Conversation.ConversationType, "FROM_EBAY", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Photo attachments are only available for member conversations.");

                    var uploaded = new List<EbayMessageMedia>();
                    // Pictures are uploaded one at a time through the trading service, and each
                    // returned URL becomes an IMAGE media entry. A failed upload skips the send.
                    foreach (string path in _replyPhotoPaths)
                    {
                        string mediaUrl = await _tradingService.UploadPictureAsync(path);
                        uploaded.Add(new EbayMessageMedia
                        {
                            MediaName = Path.GetFileName(path),
                            MediaType = "IMAGE",
                            MediaUrl = mediaUrl
                        });
                    }
                    await _messageService.SendReplyAsync(
                        row.Conversation.ConversationId,
                        body,
                        uploaded);
                }
                else
                {
                    await _messageService.SendReplyAsync(row.Conversation.ConversationId, body, null);
                }

                replyBox.Clear();
                ClearReplyAttachments();
                // Captured once, so the saved reply time, the local copy of the message and the
                // retrievability check below all use the same instant.
                var repliedAt = DateTime.UtcNow;
                _localReplyTimes[row.Conversation.ConversationId] = repliedAt;
                SaveLocalReplyTimes();
                if (_filter == "unread" && !string.IsNullOrWhiteSpace(row.Conversation.ConversationId))
                    _openedUnreadConversationIds.Add(row.Conversation.ConversationId);
                row.Conversation.UnreadCount = 0;
                row.MarkRead();
                row.MarkReplied();
                var localSentMessage = new EbayConversationMessage
                {
                    MessageBody = body,
                    SenderUsername = CurrentEbayUserId,
                    RecipientUsername = row.From,
                    IsRead = true,
                    CreatedDateUtc = repliedAt
                };
                // Replacing LatestMessage with the reply makes HasReplied and
                // IsPendingBuyerQuestion treat the conversation as answered. It also gives the
                // stale-thread fallback below the reply to show.
                row.Conversation.LatestMessage = localSentMessage;
                List<EbayConversationMessage> refreshed;
                try
                {
                    refreshed = await _messageService.GetConversationAsync(
                        row.Conversation.ConversationId, row.Conversation.ConversationType, 250);
                    CacheConversationSearchText(row.Conversation, refreshed);
                    threadNoticeBorder.Visibility = WpfVisibility.Collapsed;
                }
                catch (EbayMessageApiException ex) when (IsStaleConversationError(ex))
                {
                    refreshed = row.Conversation.LatestMessage == null
                        ? new List<EbayConversationMessage>()
                        : new List<EbayConversationMessage> { row.Conversation.LatestMessage };
                    threadNoticeText.Text = "Reply sent. eBay is not exposing the older thread detail for this conversation.";
                    threadNoticeBorder.Visibility = WpfVisibility.Visible;
                }
                // The reloaded thread counts as containing the reply when a message from this
                // account, created no more than 10 seconds before repliedAt, has the same trimmed
                // body. Example: repliedAt 12:00:00 and a server message at 11:59:55 match; one at
                // 11:59:45 does not.
                bool sentMessageIsRetrievable = refreshed.Any(m =>
                    string.Equals(m.SenderUsername, CurrentEbayUserId, StringComparison.OrdinalIgnoreCase) &&
                    m.CreatedDateUtc >= repliedAt.AddSeconds(-10) &&
                    string.Equals((m.MessageBody ?? string.Empty).Trim(), body, StringComparison.Ordinal));
                // If eBay has not returned the new message yet, the local copy is appended so the
                // user still sees what was sent.
                if (!sentMessageIsRetrievable)
                    refreshed.Add(localSentMessage);
                threadList.ItemsSource = refreshed
                    .OrderBy(m => m.CreatedDateUtc)
                    .Select(m => new ThreadRow(m, CurrentEbayUserId))
                    .ToList();
                ScrollThreadToEnd();
                UpdateCounts();
                // In the Questions folder the answered conversation must drop out, so the list is
                // rebuilt; elsewhere only the row's display is refreshed.
                if (_filter == "questions")
                    ApplyFilter();
                else
                    rowList.Items.Refresh();
                ShowToast("✓ Reply sent through eBay.", false);
            }
            catch (Exception ex)
            {
                ShowToast("Reply failed: " + ShortError(ex.Message), true);
            }
        }

        private async void Accept_Click(object sender, WpfRoutedEventArgs e)
            => await RespondToSelectedOfferAsync("Accept", null);

        private async void Decline_Click(object sender, WpfRoutedEventArgs e)
            => await RespondToSelectedOfferAsync("Decline", null);

        /// <summary>
        /// Asks for the counter amount first; a cancelled, invalid or non-positive amount sends
        /// nothing.
        /// </summary>
        private async void Counter_Click(object sender, WpfRoutedEventArgs e)
        {
            if (!(rowList.SelectedItem is CommunicationRow row) || row.Offer == null) return;
            decimal? price = PromptCounterPrice(row.Offer);
            if (price == null) return;
            await RespondToSelectedOfferAsync("Counter", price);
        }

        /// <summary>
        /// Confirms with the user, sends the action, then removes the offer locally. Removal
        /// matches the same object or the same BestOfferId, so duplicates of that offer also go.
        /// Recording the id keeps a later refresh from bringing it back. A failure leaves the offer
        /// listed.
        /// </summary>
        private async Task RespondToSelectedOfferAsync(string action, decimal? counterPrice)
        {
            if (!(rowList.SelectedItem is CommunicationRow row) || row.Offer == null) return;
            // For a counter the prompt reads, for example, "Counter this offer at USD 12.50?";
            // Accept and Decline add nothing.
            string extra = action == "Counter" ? $" at {row.Offer.Currency} {counterPrice:N2}" : "";
            if (WpfMessageBox.Show(
                $"{action} this offer{extra}?\n\n{row.Offer.ItemTitle}\nBuyer: {row.Offer.BuyerUserId}\nOffer: {row.Offer.Currency} {row.Offer.OfferPrice:N2}",
                action + " Offer",
                WpfMessageBoxButton.YesNo,
                WpfMessageBoxImage.Question) != WpfMessageBoxResult.Yes) return;

            try
            {
                var handledOffer = row.Offer;
                await _tradingService.RespondToBestOfferAsync(handledOffer, action, counterPrice);
                if (!string.IsNullOrWhiteSpace(handledOffer.BestOfferId))
                    _resolvedOfferIds.Add(handledOffer.BestOfferId);
                _offers.RemoveAll(o => ReferenceEquals(o, handledOffer)
                    || (!string.IsNullOrWhiteSpace(handledOffer.BestOfferId)
                        && string.Equals(o.BestOfferId, handledOffer.BestOfferId, StringComparison.OrdinalIgnoreCase)));
                UpdateCounts();
                ApplyFilter();
                ShowToast("✓ Offer " + action.ToLowerInvariant() + " action sent to eBay.", false);
            }
            catch (Exception ex)
            {
                ShowToast("Offer action failed: " + ShortError(ex.Message), true);
            }
        }

        /// <summary>
        /// Builds a small modal dialog in code, with a label, a price box prefilled with the offer
        /// amount in the current culture, and Cancel and Counter buttons. Cancel is the cancel
        /// button, so Escape or closing gives a false result and returns null. Only Counter sets
        /// DialogResult to true.
        /// </summary>
        private decimal? PromptCounterPrice(EbayBestOffer offer)
        {
            var win = new WpfWindow
            {
                Title = "Counter Offer",
                Width = 360,
                Height = 180,
                WindowStartupLocation = WpfWindowStartupLocation.CenterOwner,
                ResizeMode = WpfResizeMode.NoResize,
                Owner = WpfWindow.GetWindow(this),
                Background = WpfBrushes.White
            };
            var grid = new WpfGrid { Margin = new WpfThickness(16) };
            grid.RowDefinitions.Add(new WpfRowDefinition { Height = WpfGridLength.Auto });
            grid.RowDefinitions.Add(new WpfRowDefinition { Height = WpfGridLength.Auto });
            grid.RowDefinitions.Add(new WpfRowDefinition { Height = WpfGridLength.Auto });

            var label = new WpfTextBlock
            {
                Text = "Counter amount (" + offer.Currency + "):",
                Margin = new WpfThickness(0, 0, 0, 6)
            };
            var priceBox = new WpfTextBox
            {
                Height = 28,
                Text = offer.OfferPrice.ToString("0.00", CultureInfo.CurrentCulture),
                Padding = new WpfThickness(6, 3, 6, 3)
            };
            WpfGrid.SetRow(priceBox, 1);

            var buttons = new WpfStackPanel
            {
                Orientation = WpfOrientation.Horizontal,
                HorizontalAlignment = WpfHorizontalAlignment.Right,
                Margin = new WpfThickness(0, 12, 0, 0)
            };
            WpfGrid.SetRow(buttons, 2);

            var cancel = new WpfButton { Content = "Cancel", Width = 80, Height = 28, Margin = new WpfThickness(0, 0, 7, 0), IsCancel = true };
            var ok = new WpfButton { Content = "Counter", Width = 80, Height = 28, IsDefault = true };
            ok.Click += (_, __) => { win.DialogResult = true; win.Close(); };
            buttons.Children.Add(cancel);
            buttons.Children.Add(ok);

            grid.Children.Add(label);
            grid.Children.Add(priceBox);
            grid.Children.Add(buttons);
            win.Content = grid;

            if (win.ShowDialog() != true) return null;
            // The current culture is tried first, so a local format like "12,50" and the
            // prefilled amount parse. The invariant culture is the fallback for "0.00" text.
            // Zero and negative amounts count as cancel, with no error toast.
            if (decimal.TryParse(priceBox.Text, NumberStyles.Currency, CultureInfo.CurrentCulture, out decimal price)
                || decimal.TryParse(priceBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out price))
            {
                // An amount such as 15.00 is returned; 0 or -5 returns null, which Counter_Click
                // treats like cancel.
                return price > 0 ? (decimal?)price : null;
            }
            ShowToast("Enter a valid counter-offer amount.", true);
            return null;
        }

        /// <summary>
        /// Opens the listing page for the row's item id in the default browser through shell
        /// execution; a failure shows a toast.
        /// </summary>
        private void ViewEbay_Click(object sender, WpfRoutedEventArgs e)
        {
            if (!(rowList.SelectedItem is CommunicationRow row) || string.IsNullOrWhiteSpace(row.ItemId)) return;
            try
            {
                Process.Start(new ProcessStartInfo($"https://www.ebay.com/itm/{row.ItemId}") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowToast("Could not open eBay: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Replaces any earlier selection with up to five existing image files, duplicates removed
        /// without regard to case. System messages from eBay cannot take photos. The warning counts
        /// every name picked in the dialog, including unsupported ones.
        /// </summary>
        private void AttachPhotos_Click(object sender, WpfRoutedEventArgs e)
        {
            if (!(rowList.SelectedItem is CommunicationRow row) || row.Conversation == null) return;
            if (string.Equals(row.Conversation.ConversationType, "FROM_EBAY", StringComparison.OrdinalIgnoreCase))
            {
                ShowToast("Photo attachments are available for messages with eBay members, not system messages from eBay.", true);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Attach photos to eBay message",
                Multiselect = true,
                Filter = "Image files|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp|All files|*.*"
            };
            if (dialog.ShowDialog() != true) return;

            var selected = dialog.FileNames
                .Where(File.Exists)
                .Where(IsSupportedMessagePhoto)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToList();
            if (dialog.FileNames.Length > 5)
                ShowToast("eBay allows up to 5 media attachments per message. The first 5 supported images were selected.", false);
            _replyPhotoPaths.Clear();
            _replyPhotoPaths.AddRange(selected);
            UpdateAttachmentSummary();
        }

        private void ClearAttachments_Click(object sender, WpfRoutedEventArgs e)
        {
            ClearReplyAttachments();
        }

        private void ClearReplyAttachments()
        {
            _replyPhotoPaths.Clear();
            UpdateAttachmentSummary();
        }

        /// <summary>
        /// Shows, for example, "2/5: a.jpg, b.png" and the clear button; with nothing attached it
        /// shows the empty text and hides the button. It returns if the named elements are still
        /// null.
        /// </summary>
        private void UpdateAttachmentSummary()
        {
            if (attachmentSummary == null || btnClearAttachments == null) return;
            if (_replyPhotoPaths.Count == 0)
            {
                attachmentSummary.Text = "No photos attached";
                btnClearAttachments.Visibility = WpfVisibility.Collapsed;
                return;
            }

            attachmentSummary.Text = $"{_replyPhotoPaths.Count}/5: " + string.Join(", ", _replyPhotoPaths.Select(System.IO.Path.GetFileName));
            btnClearAttachments.Visibility = WpfVisibility.Visible;
        }

        /// <summary>
        /// Compares the lower-cased extension with six image types; a path with no extension
        /// matches none of them and is rejected.
        /// </summary>
        private static bool IsSupportedMessagePhoto(string path)
        {
            string extension = Path.GetExtension(path)?.ToLowerInvariant();
            return extension == ".jpg" || extension == ".jpeg" || extension == ".png"
                || extension == ".gif" || extension == ".bmp" || extension == ".webp";
        }

        /// <summary>
        /// Shows the character count against 2000 and toggles the placeholder. The Reply button is
        /// enabled whenever any character is present.
        /// </summary>
        private void ReplyBox_TextChanged(object sender, WpfTextChangedEventArgs e)
        {
            int length = replyBox.Text?.Length ?? 0;
            replyCount.Text = $"{length}/2000";
            if (replyPlaceholder != null)
                replyPlaceholder.Visibility = length == 0 ? WpfVisibility.Visible : WpfVisibility.Collapsed;
            if (btnReply != null)
                btnReply.IsEnabled = length > 0;
        }

        /// <summary>
        /// Ctrl+Enter sends when Reply is enabled; marking the key handled stops the box from also
        /// inserting a new line.
        /// </summary>
        private void ReplyBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
                && btnReply.IsEnabled)
            {
                e.Handled = true;
                Reply_Click(btnReply, new System.Windows.RoutedEventArgs());
            }
        }

        private void ThreadBottom_Click(object sender, WpfRoutedEventArgs e)
        {
            ScrollThreadToEnd();
        }

        private void ThreadScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateThreadBottomButtonVisibility();
        }

        /// <summary>
        /// Runs at Background priority, after the new thread items have been generated and laid
        /// out, so ScrollToEnd reaches the real bottom; UpdateLayout forces any measure still
        /// pending.
        /// </summary>
        private void ScrollThreadToEnd()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                threadScroll.UpdateLayout();
                threadScroll.ScrollToEnd();
                UpdateThreadBottomButtonVisibility();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Uses a 24-pixel tolerance. Example: with ScrollableHeight 300, offset 280 hides the
        /// button (280 is not below 276) and offset 200 shows it; a ScrollableHeight of 20 never
        /// shows it.
        /// </summary>
        private void UpdateThreadBottomButtonVisibility()
        {
            if (btnThreadBottom == null || threadScroll == null) return;
            bool hasOverflow = threadScroll.ScrollableHeight > 24;
            bool notAtBottom = threadScroll.VerticalOffset < threadScroll.ScrollableHeight - 24;
            btnThreadBottom.Visibility = (hasOverflow && notAtBottom)
                ? WpfVisibility.Visible : WpfVisibility.Collapsed;
        }

        /// <summary>
        /// Only listing-linked conversations can be questions, and one with no latest message
        /// counts as pending. A local reply covers the latest message if that message is no more
        /// than 5 seconds newer. Example: a reply at 10:00:00 covers a latest message at 10:00:04,
        /// while a buyer message at 10:02:00 puts it back in the queue.
        /// </summary>
        private bool IsPendingBuyerQuestion(EbayConversationSummary conversation)
        {
            if (conversation == null || !string.Equals(conversation.ReferenceType, "LISTING", StringComparison.OrdinalIgnoreCase))
                return false;
            var latest = conversation.LatestMessage;
            if (latest == null) return true;

            // A locally recorded reply, or a latest message sent by this account, takes the
            // conversation out of the Questions queue until a newer buyer message arrives.
            if (!string.IsNullOrWhiteSpace(conversation.ConversationId) &&
                _localReplyTimes.TryGetValue(conversation.ConversationId, out DateTime localReply) &&
                (latest.CreatedDateUtc == DateTime.MinValue || latest.CreatedDateUtc <= localReply.AddSeconds(5)))
                return false;
            if (!string.IsNullOrWhiteSpace(CurrentEbayUserId) &&
                string.Equals(latest.SenderUsername, CurrentEbayUserId, StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        /// <summary>
        /// Clears all four listing dictionaries, then queries the Listing table for up to 2000
        /// distinct item ids from every conversation list, limited to the current user and account.
        /// Clearing first means that no ids, a missing context or a failed query leave every lookup
        /// empty. The 2000 ids plus the two scope parameters stay under the 2100-parameter limit
        /// SQL Server puts on one command.
        /// </summary>
        private async Task LoadItemTitlesAsync()
        {
            _itemTitles.Clear();
            _itemPrices.Clear();
            _itemQuantities.Clear();
            _itemCurrencies.Clear();
            if (_ctx == null || string.IsNullOrWhiteSpace(_connectionString)) return;
            List<string> ids = _memberConversations.Concat(_ebayConversations)
                .Concat(_archivedConversations)
                .Concat(_deletedConversations)
                .Select(c => c.ReferenceId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(2000)
                .ToList();
            if (ids.Count == 0) return;
            try
            {
                using (var conn = new SqlConnection(_connectionString))
                {
                    await conn.OpenAsync();
                    using (var cmd = conn.CreateCommand())
                    {
                        var names = new List<string>();
                        for (int i = 0; i < ids.Count; i++)
                        {
                            // Each id gets its own parameter, so three ids produce "IN
                            // (@id0,@id1,@id2)"; only these generated names are joined into the
                            // SQL text.
                            string name = "@id" + i;
                            names.Add(name);
                            cmd.Parameters.AddWithValue(name, ids[i]);
                        }
                        cmd.Parameters.AddWithValue("@uid", _ctx.UserId);
                        cmd.Parameters.AddWithValue("@aid", _ctx.AccountId);
                        cmd.CommandText =
                            @"SELECT EbayItemId, Title, Price, Quantity, Currency FROM Listing
                                    WHERE UserID=@uid AND AccountID=@aid
                                      AND EbayItemId IN (" + string.Join(",", names) + ")";
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                string itemId = reader[0]?.ToString();
                                if (string.IsNullOrWhiteSpace(itemId)) continue;
                                string title = reader[1]?.ToString();
                                if (!string.IsNullOrWhiteSpace(title))
                                    _itemTitles[itemId] = HtmlToPlainText(title);
                                if (reader[2] != DBNull.Value)
                                    _itemPrices[itemId] = Convert.ToDecimal(reader[2], CultureInfo.InvariantCulture);
                                if (reader[3] != DBNull.Value)
                                    _itemQuantities[itemId] = Convert.ToInt32(reader[3], CultureInfo.InvariantCulture);
                                string currency = reader[4]?.ToString();
                                if (!string.IsNullOrWhiteSpace(currency))
                                    _itemCurrencies[itemId] = currency.Trim().ToUpperInvariant();
                            }
                        }
                    }
                }
            }
            catch
            {
                // Local listing enrichment is optional; messages remain usable without it.
            }
        }

        /// <summary>
        /// Returns an empty string for a blank or unknown id, which ItemTitleDisplay then replaces
        /// with the subject or a generic label.
        /// </summary>
        private string GetItemTitle(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return string.Empty;
            lock (_itemTitles)
                return _itemTitles.TryGetValue(itemId, out string title) ? title : string.Empty;
        }

        /// <summary>
        /// Null, not zero, marks a missing price or quantity, so the row shows a dash instead of a
        /// real-looking 0.
        /// </summary>
        private decimal? GetItemPrice(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return null;
            lock (_itemTitles)
                return _itemPrices.TryGetValue(itemId, out decimal price) ? (decimal?)price : null;
        }

        private int? GetItemQuantity(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return null;
            lock (_itemTitles)
                return _itemQuantities.TryGetValue(itemId, out int quantity) ? (int?)quantity : null;
        }

        private string GetItemCurrency(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return string.Empty;
            lock (_itemTitles)
                return _itemCurrencies.TryGetValue(itemId, out string currency) ? currency : string.Empty;
        }

        private string GetConversationSearchText(EbayConversationSummary conversation)
        {
            if (conversation == null || string.IsNullOrWhiteSpace(conversation.ConversationId))
                return string.Empty;
            lock (_conversationSearchText)
                return _conversationSearchText.TryGetValue(conversation.ConversationId, out string value)
                    ? value : string.Empty;
        }

        /// <summary>
        /// Joins the subject, body, sender and recipient of every message into one plain-text
        /// string. An empty message list caches an empty string, which
        /// EnsureConversationSearchIndexAsync treats as not yet loaded.
        /// </summary>
        private void CacheConversationSearchText(EbayConversationSummary conversation, IEnumerable<EbayConversationMessage> messages)
        {
            if (conversation == null || string.IsNullOrWhiteSpace(conversation.ConversationId))
                return;
            string text = string.Join(" ", (messages ?? Enumerable.Empty<EbayConversationMessage>())
                .SelectMany(m => new[] { m.Subject, m.MessageBody, m.SenderUsername, m.RecipientUsername })
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(HtmlToPlainText));
            lock (_conversationSearchText)
                _conversationSearchText[conversation.ConversationId] = text;
        }

        /// <summary>
        /// Takes up to 120 conversations from all four lists that have an id but no cached text,
        /// keeping one per id. Their threads are fetched with at most four requests at a time. On
        /// any failure the summary's latest message is indexed instead, so one bad conversation
        /// does not stop the search. Because a refresh clears the cache, the next search after a
        /// refresh indexes again.
        /// </summary>
        private async Task EnsureConversationSearchIndexAsync()
        {
            if (_messageService == null) return;
            const int maxConversations = 120;
            var unloaded = _memberConversations
                .Concat(_ebayConversations)
                .Concat(_archivedConversations)
                .Concat(_deletedConversations)
                .GroupBy(c => c.ConversationId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Where(c => !string.IsNullOrWhiteSpace(c.ConversationId)
                    && string.IsNullOrEmpty(GetConversationSearchText(c)))
                .Take(maxConversations)
                .ToList();
            if (unloaded.Count == 0) return;

            using (var gate = new System.Threading.SemaphoreSlim(4))
            {
                var tasks = unloaded.Select(async c =>
                {
                    await gate.WaitAsync();
                    try
                    {
                        var messages = await _messageService.GetConversationAsync(
                            c.ConversationId, c.ConversationType, 250);
                        CacheConversationSearchText(c, messages);
                    }
                    catch (EbayMessageApiException ex) when (IsStaleConversationError(ex))
                    {
                        CacheConversationSearchText(c, c.LatestMessage == null
                            ? Array.Empty<EbayConversationMessage>()
                            : new[] { c.LatestMessage });
                    }
                    catch
                    {
                        CacheConversationSearchText(c, c.LatestMessage == null
                            ? Array.Empty<EbayConversationMessage>()
                            : new[] { c.LatestMessage });
                    }
                    finally
                    {
                        gate.Release();
                    }
                });
                await Task.WhenAll(tasks);
            }
        }

        /// <summary>
        /// Stopping the timer before starting it again gives each new toast its full five seconds,
        /// even if another toast was still showing; the colours depend only on the error flag.
        /// </summary>
        private void ShowToast(string message, bool error)
        {
            _toastTimer.Stop();
            toastBorder.Visibility = WpfVisibility.Visible;
            toastBorder.Background = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(error ? "#FEF2F2" : "#F0FDF4"));
            toastBorder.BorderBrush = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(error ? "#FECACA" : "#BBF7D0"));
            toastText.Foreground = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(error ? "#991B1B" : "#166534"));
            toastBorder.Opacity = 1;
            toastText.Text = message;
            _toastTimer.Start();
        }

        private void ToastTimer_Tick(object sender, EventArgs e)
        {
            _toastTimer.Stop();
            toastBorder.Visibility = WpfVisibility.Collapsed;
            toastText.Text = string.Empty;
        }

        // Converts HTML fragments to readable plain text without exposing tags.
        private static string HtmlToPlainText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string s = value;

            RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            // The back-reference means a block ends only at its own closing tag, and Singleline
            // lets the lazy match run across lines.
            s = Regex.Replace(s, "<(script|style|head)[^>]*>.*?</\\1>", "", options);
            s = Regex.Replace(s, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "<li[^>]*>", "• ", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "</(p|div|li|tr|h[1-6])\\s*>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "<[^>]+>", "", options);
            // Entities are decoded only after tags are gone, so an encoded "&lt;b&gt;" stays
            // visible text and is not stripped as a tag.
            s = WebUtility.HtmlDecode(s);
            // Removes spaces and tabs next to line breaks, collapses runs of spaces and tabs to
            // one space, and allows at most one blank line in a row.
            s = s.Replace("\r\n", "\n").Replace('\r', '\n');
            s = Regex.Replace(s, "[ \\t]+\\n", "\n");
            s = Regex.Replace(s, "\\n[ \\t]+", "\n");
            s = Regex.Replace(s, "[ \\t]{2,}", " ");
            s = Regex.Replace(s, "\\n{3,}", "\n\n");
            return s.Trim();
        }

        /// <summary>
        /// True when the latest message was sent by this account, or when a locally recorded reply
        /// covers it under the same 5-second rule as IsPendingBuyerQuestion.
        /// </summary>
        private bool HasReplied(EbayConversationSummary conversation)
        {
            if (conversation == null) return false;
            var latest = conversation.LatestMessage;
            if (latest != null && !string.IsNullOrWhiteSpace(CurrentEbayUserId) &&
                string.Equals(latest.SenderUsername, CurrentEbayUserId, StringComparison.OrdinalIgnoreCase))
                return true;
            return !string.IsNullOrWhiteSpace(conversation.ConversationId)
                && _localReplyTimes.TryGetValue(conversation.ConversationId, out DateTime localReply)
                && (latest == null || latest.CreatedDateUtc == DateTime.MinValue || latest.CreatedDateUtc <= localReply.AddSeconds(5));
        }

        /// <summary>
        /// One file per user and account, for example user-3-account-7-replies.txt, so accounts
        /// never share reply state; a missing context uses 0 for both numbers.
        /// </summary>
        private string GetLocalReplyStatePath()
        {
            int userId = _ctx?.UserId ?? 0;
            int accountId = _ctx?.AccountId ?? 0;
            string folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Calrator", "MessageState");
            return System.IO.Path.Combine(folder, $"user-{userId}-account-{accountId}-replies.txt");
        }

        /// <summary>
        /// Each line holds the Base64 of the UTF-8 conversation id, a tab, and a round-trip
        /// timestamp. Lines that cannot be split, decoded or parsed are skipped, replies older than
        /// 180 days are dropped, and non-UTC times are converted to UTC. If reading fails, the
        /// dictionary stays as far as it got.
        /// </summary>
        private void LoadLocalReplyTimes()
        {
            _localReplyTimes.Clear();
            try
            {
                string path = GetLocalReplyStatePath();
                if (!File.Exists(path)) return;
                var cutoff = DateTime.UtcNow.AddDays(-180);
                foreach (var line in File.ReadAllLines(path))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var parts = line.Split(new[] { '\t' }, 2);
                    if (parts.Length != 2) continue;
                    string id;
                    try
                    {
                        id = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                    }
                    catch
                    {
                        continue;
                    }
                    if (!string.IsNullOrWhiteSpace(id)
                        && DateTime.TryParse(parts[1], CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out DateTime utc))
                    {
                        utc = utc.Kind == DateTimeKind.Utc ? utc : utc.ToUniversalTime();
                        if (utc >= cutoff)
                            _localReplyTimes[id] = utc;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file with replies from the last 180 days, newest first. Encoding ids
        /// as Base64 keeps tabs or line breaks inside an id from breaking the line format. Write
        /// failures are ignored, and the in-memory times stay in effect.
        /// </summary>
        private void SaveLocalReplyTimes()
        {
            try
            {
                string path = GetLocalReplyStatePath();
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                var cutoff = DateTime.UtcNow.AddDays(-180);
                var lines = _localReplyTimes
                    .Where(kvp => kvp.Value >= cutoff && !string.IsNullOrWhiteSpace(kvp.Key))
                    .OrderByDescending(kvp => kvp.Value)
                    .Select(kvp => Convert.ToBase64String(
                            System.Text.Encoding.UTF8.GetBytes(kvp.Key))
                        + "\t" + kvp.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
                File.WriteAllLines(path, lines);
            }
            catch { }
        }

        /// <summary>
        /// Empty when no account is selected; every comparison with it checks for a blank value
        /// first.
        /// </summary>
        private string CurrentEbayUserId =>
            (cmbAccount.SelectedItem as EbayUserAccount)?.EbayUserId ?? string.Empty;

        /// <summary>
        /// Any 404 counts as stale, but a 400 counts only when its message names an invalid
        /// conversation or the chat-entity client; other errors go to the general error paths.
        /// </summary>
        private static bool IsStaleConversationError(EbayMessageApiException ex)
        {
            if (ex == null) return false;
            if (ex.StatusCode == HttpStatusCode.NotFound) return true;
            if (ex.StatusCode != HttpStatusCode.BadRequest) return false;
            string message = ex.Message ?? string.Empty;
            return message.IndexOf("Invalid conversation", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("M2MChatEntityClient", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// DateTime.MinValue is kept as the "no date" marker. Values whose kind is not UTC are
        /// relabelled as UTC without shifting before conversion to local time.
        /// </summary>
        private static DateTime ToComputerLocal(DateTime utc)
        {
            if (utc == DateTime.MinValue) return DateTime.MinValue;
            DateTime normalized = utc.Kind == DateTimeKind.Utc
                ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            return TimeZoneInfo.ConvertTimeFromUtc(normalized, TimeZoneInfo.Local);
        }

        /// <summary>
        /// Messages over 220 characters are cut to 220 and given an ellipsis, so long API errors
        /// fit in the toast.
        /// </summary>
        private static string ShortError(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "Unknown eBay error.";
            return s.Length > 220 ? s.Substring(0, 220) + "…" : s;
        }

        /// <summary>
        /// One row of the middle list, wrapping either a conversation or an offer, and the other
        /// stays null. It is built by the two factory methods below. Display properties are
        /// computed on each read, so rowList.Items.Refresh is enough after MarkRead or MarkReplied.
        /// </summary>
        private sealed class CommunicationRow
        {
            public EbayConversationSummary Conversation { get; private set; }
            public EbayBestOffer Offer { get; private set; }
            public string Icon { get; private set; }
            public string From { get; private set; }
            public string Subject { get; private set; }
            public string ItemCaption { get; private set; }
            public string ItemTitle { get; private set; }
            public string ItemId { get; private set; }
            public decimal? ItemPrice { get; private set; }
            public int? ItemQuantity { get; private set; }
            public string ItemCurrency { get; private set; }
            public string MessageSearchText { get; private set; }
            public string Status { get; private set; }
            public DateTime SortDate { get; private set; }
            public bool IsReplied { get; private set; }
            /// <summary>
            /// Reads the live UnreadCount on the summary, so the dot goes away once callers set it
            /// to zero.
            /// </summary>
            public bool IsUnread => Conversation != null && Conversation.UnreadCount > 0;
            public string UnreadDot => IsUnread ? "•" : "";
            /// <summary>
            /// First character of the trimmed sender, upper-cased, or "?" when there is no sender.
            /// </summary>
            public string Initial
            {
                get
                {
                    string value = (From ?? string.Empty).Trim();
                    return string.IsNullOrEmpty(value) ? "?" : value.Substring(0, 1).ToUpperInvariant();
                }
            }
            public WpfBrush AvatarBrush => AvatarPalette(From).Item1;
            public WpfBrush AvatarForeground => AvatarPalette(From).Item2;
            /// <summary>
            /// Falls back from the listing title to the subject and then to "eBay listing".
            /// </summary>
            public string ItemTitleDisplay =>
                string.IsNullOrWhiteSpace(ItemTitle) ? (string.IsNullOrWhiteSpace(Subject) ? "eBay listing" : Subject) : ItemTitle;
            /// <summary>
            /// USD or an unknown currency is formatted as US currency, for example "Price: $12.50".
            /// Other codes show the code and the amount with two decimals in the current culture,
            /// for example "Price: EUR 12.50".
            /// </summary>
            public string PriceDisplay
            {
                get
                {
                    if (!ItemPrice.HasValue) return "Price: —";
                    if (string.Equals(ItemCurrency, "USD", StringComparison.OrdinalIgnoreCase)
                        || string.IsNullOrWhiteSpace(ItemCurrency))
                        return "Price: " + ItemPrice.Value.ToString("C2", CultureInfo.GetCultureInfo("en-US"));
                    return $"Price: {ItemCurrency} {ItemPrice.Value:N2}";
                }
            }
            public string QuantityDisplay =>
                ItemQuantity.HasValue ? $"Quantity: {ItemQuantity.Value:N0}" : "Quantity: —";
            /// <summary>
            /// Offers show the item number and offer amount. Conversations show the item number,
            /// plus the subject when it differs from the title line, and without an item they fall
            /// back to the subject or the caption.
            /// </summary>
            public string SecondaryLine
            {
                get
                {
                    string item = string.IsNullOrWhiteSpace(ItemId) ? string.Empty : "eBay Item Number: " + ItemId;
                    if (Offer != null)
                        return string.IsNullOrEmpty(item)
                            ? $"Offer {Offer.Currency} {Offer.OfferPrice:N2}"
                            : $"{item}  •  Offer {Offer.Currency} {Offer.OfferPrice:N2}";
                    if (string.IsNullOrWhiteSpace(item))
                        return string.IsNullOrWhiteSpace(Subject) ? ItemCaption : Subject;
                    if (!string.IsNullOrWhiteSpace(Subject)
                        && !string.Equals(Subject, ItemTitleDisplay, StringComparison.OrdinalIgnoreCase))
                        return item + "  •  " + Subject;
                    return item;
                }
            }
            /// <summary>
            /// A local time today shows as "3:05 PM", yesterday shows as "Yesterday", another year
            /// shows as "3/4/2023", and other dates this year show month, day and time.
            /// </summary>
            public string DateDisplay
            {
                get
                {
                    if (SortDate == DateTime.MinValue) return string.Empty;
                    DateTime local = ToComputerLocal(SortDate);
                    if (local.Date == DateTime.Today) return local.ToString("h:mm tt");
                    if (local.Date == DateTime.Today.AddDays(-1)) return "Yesterday";
                    if (local.Year != DateTime.Today.Year) return local.ToString("M/d/yyyy");
                    return local.ToString("M/d h:mm tt");
                }
            }
            /// <summary>
            /// string.Join writes null parts as empty text, so rows missing some fields can still
            /// be searched.
            /// </summary>
            public string SearchBlob => string.Join(" ", From, Subject, ItemCaption, ItemTitle, ItemId, Status, Conversation?.LatestMessage?.MessageBody, MessageSearchText);

            // Initials avatar tint: each sender gets one of eight muted but set-apart
            // colours, derived deterministically from the name so it never re-shuffles.
            private static Tuple<WpfBrush, WpfBrush> AvatarPalette(string value)
            {
                string[] fills = { "#E4DDFB", "#F5D5E2", "#FADCCB", "#CDEDE3", "#DCD8FB", "#D7E7FB", "#F5E1B9", "#D8EBD5" };
                string[] fores = { "#6751C8", "#A54A6C", "#A85A32", "#2F7D67", "#5C54BC", "#376EA9", "#8C651D", "#517B49" };
                unchecked
                {
                    int hash = 0;
                    string s = value ?? string.Empty;
                    for (int i = 0; i < s.Length; i++) hash = (hash * 31) + s[i];
                    int index = (hash & int.MaxValue) % fills.Length;
                    return Tuple.Create<WpfBrush, WpfBrush>(
                        new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(fills[index])),
                        new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(fores[index])));
                }
            }
            /// <summary>
            /// Picks the subject from the conversation title, or else the latest message's subject.
            /// The status and icon are chosen in a fixed order. The row is named after the other
            /// party: "eBay" for system messages, and the recipient when this account sent the
            /// latest message.
            /// </summary>
            public static CommunicationRow FromConversation(
                EbayConversationSummary c,
                string currentEbayUserId,
                string itemTitle,
                decimal? itemPrice,
                int? itemQuantity,
                string itemCurrency,
                string messageSearchText,
                bool isReplied)
            {
                var latest = c.LatestMessage;
                string subject = !string.IsNullOrWhiteSpace(c.ConversationTitle) ? c.ConversationTitle :
                    latest?.Subject;
                // Order of precedence: Unread, then Deleted, then Archived, then eBay, then
                // Question for listing conversations, else Message.
                string status = c.UnreadCount > 0 ? "Unread" :
                    string.Equals(c.ConversationStatus, "DELETED", StringComparison.OrdinalIgnoreCase) ? "Deleted" :
                    (string.Equals(c.ConversationStatus, "ARCHIVED", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(c.ConversationStatus, "ARCHIVE", StringComparison.OrdinalIgnoreCase)) ? "Archived" :
                    string.Equals(c.ConversationType, "FROM_EBAY", StringComparison.OrdinalIgnoreCase) ? "eBay" :
                    string.Equals(c.ReferenceType, "LISTING", StringComparison.OrdinalIgnoreCase) ? "Question" :
                    "Message";
                string icon = c.UnreadCount > 0 ? "•" :
                    string.Equals(c.ConversationType, "FROM_EBAY", StringComparison.OrdinalIgnoreCase) ? "e" :
                    string.Equals(c.ReferenceType, "LISTING", StringComparison.OrdinalIgnoreCase) ? "?" : "✉";
                string from;
                if (string.Equals(c.ConversationType, "FROM_EBAY", StringComparison.OrdinalIgnoreCase))
                {
                    from = "eBay";
                }
                else if (latest == null)
                {
                    from = "Member";
                }
                else if (!string.IsNullOrWhiteSpace(currentEbayUserId) &&
                    string.Equals(latest.SenderUsername, currentEbayUserId, StringComparison.OrdinalIgnoreCase))
                {
                    from = string.IsNullOrWhiteSpace(latest.RecipientUsername) ? "Member" : latest.RecipientUsername;
                }
                else
                {
                    // For a member conversation, the sender is used first, then the recipient,
                    // then "Member".
                    from = !string.IsNullOrWhiteSpace(latest.SenderUsername) ? latest.SenderUsername : (latest.RecipientUsername ?? "Member");
                }
                return new CommunicationRow
                {
                    Conversation = c,
                    Icon = icon,
                    From = HtmlToPlainText(from),
                    Subject = HtmlToPlainText(subject),
                    ItemCaption = string.IsNullOrWhiteSpace(c.ReferenceId)
                        ? (c.ConversationType == "FROM_EBAY" ? "eBay message" : "Buyer conversation")
                        : "eBay Item Number: " + c.ReferenceId,
                    ItemTitle = itemTitle,
                    ItemId = c.ReferenceId,
                    ItemPrice = itemPrice,
                    ItemQuantity = itemQuantity,
                    ItemCurrency = itemCurrency,
                    MessageSearchText = messageSearchText,
                    Status = status,
                    IsReplied = isReplied,
                    SortDate = c.SortDateUtc
                };
            }
            /// <summary>
            /// Recomputes the status and icon as FromConversation would with no unread messages. It
            /// does not change UnreadCount, so callers set that to zero first.
            /// </summary>
            public void MarkRead()
            {
                if (Conversation == null) return;
                if (string.Equals(Conversation.ConversationStatus, "DELETED", StringComparison.OrdinalIgnoreCase))
                    Status = "Deleted";
                else if (string.Equals(Conversation.ConversationStatus, "ARCHIVED", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Conversation.ConversationStatus, "ARCHIVE", StringComparison.OrdinalIgnoreCase))
                    Status = "Archived";
                else if (string.Equals(Conversation.ConversationType, "FROM_EBAY", StringComparison.OrdinalIgnoreCase))
                    Status = "eBay";
                else
                    Status = string.Equals(Conversation.ReferenceType, "LISTING", StringComparison.OrdinalIgnoreCase)
                        ? "Question" : "Message";
                Icon = string.Equals(Conversation.ConversationType, "FROM_EBAY", StringComparison.OrdinalIgnoreCase)
                    ? "e" : string.Equals(Conversation.ReferenceType, "LISTING", StringComparison.OrdinalIgnoreCase)
                        ? "?" : "✉";
            }
            public void MarkReplied()
            {
                IsReplied = true;
            }
            /// <summary>
            /// Offers sort by expiration minus 48 hours; an offer expiring Friday 18:00 UTC sorts
            /// as Wednesday 18:00. An offer with no expiration sorts as now, which puts it at the
            /// top.
            /// </summary>
            public static CommunicationRow FromOffer(EbayBestOffer o) => new CommunicationRow
            {
                Offer = o,
                Icon = "◇",
                From = o.BuyerUserId,
                Subject = $"Offer: {o.Currency} {o.OfferPrice:N2}",
                ItemCaption = string.IsNullOrWhiteSpace(o.ItemId) ? "Best Offer" : "eBay Item Number: " + o.ItemId,
                ItemTitle = o.ItemTitle,
                ItemId = o.ItemId,
                ItemPrice = o.AskingPrice > 0 ? (decimal?)o.AskingPrice : null,
                ItemQuantity = o.Quantity,
                ItemCurrency = o.Currency,
                MessageSearchText = o.BuyerMessage,
                Status = "Offer",
                SortDate = o.ExpirationTimeUtc == DateTime.MinValue ? DateTime.UtcNow : o.ExpirationTimeUtc.AddHours(-48)
            };
        }

        /// <summary>
        /// One message in the thread pane. Sender and body are plain-text versions of the message,
        /// and IsMine compares the cleaned sender with the account id, ignoring case. The
        /// attachment line counts MediaUrls, for example "📎 2 attachments".
        /// </summary>
        private sealed class ThreadRow
        {
            public string SenderUsername { get; }
            public string MessageBody { get; }
            public string DateDisplay { get; }
            public bool IsMine { get; }
            public string AttachmentSummary { get; }
            public ThreadRow(EbayConversationMessage m, string ebayUserId)
            {
                SenderUsername = HtmlToPlainText(m.SenderUsername);
                MessageBody = HtmlToPlainText(m.MessageBody);
                DateTime displayDate = ToComputerLocal(m.CreatedDateUtc);
                // Messages with no creation date show an empty date instead of a placeholder year.
                DateDisplay = displayDate == DateTime.MinValue ? "" : displayDate.ToString("M/d/yyyy, h:mm tt");
                IsMine = !string.IsNullOrWhiteSpace(ebayUserId) && string.Equals(SenderUsername, ebayUserId, StringComparison.OrdinalIgnoreCase);
                int imageCount = m.MediaUrls?.Count ?? 0;
                AttachmentSummary = imageCount == 0
                    ? string.Empty
                    : $"📎 {imageCount} attachment{(imageCount == 1 ? string.Empty : "s")}";
            }
        }

    }
}
