/*
 * Lets the user group photos into rows, has Gemini describe each row's item, and turns the results
 * into Work In Progress listings. RunBatchAsync hands the rows and _pending, keyed by row, to
 * SmartListBatch.RunAsync with two callbacks: AnalyzeRowAsync builds one PendingSmartListDraft
 * from a row, and WriteDraftsAsync applies the batch defaults and writes the drafts. Create
 * Listings empties _pending before running, while Retry Failed keeps it. The policy, location and
 * weight pickers are mirrored into a session context file, and the style boxes are saved per user
 * as JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using Calrator;
using Calrator.Data;
using Calrator.Models;
using ZenriDex;

namespace ZenriDex.Controls
{
    /// <summary>
    /// Smart List: Gemini reads each row's photos, every row is staged as a PendingSmartListDraft,
    /// and the whole batch is written as Work In Progress listings in row order (SmartListBatch).
    /// </summary>
    public partial class SmartListTab : UserControl
    {
        /// <summary>
        /// Null until Initialize and replaced when another account is picked; StyleFile and every
        /// repository call read it.
        /// </summary>
        private EbayAccountContext _accountContext;
        private string _connectionString;
        private List<EbayUserAccount> _accounts;
        /// <summary>
        /// Blocks account changes and session-context writes while pickers are filled in code, so
        /// selections made while loading don't each rewrite the context file.
        /// </summary>
        private bool _suppressDefaults;

        /// <summary>
        /// Bound to the grid; rows are not removed here once their listings exist, and counts and
        /// bulk photos skip rows with IsCreated set.
        /// </summary>
        private readonly ObservableCollection<SmartListRow> _rows = new ObservableCollection<SmartListRow>();
        /// <summary>
        /// Drafts staged by earlier analysis; an entry is dropped with its row and the whole map is
        /// cleared by Create Rows and Create Listings.
        /// </summary>
        private readonly Dictionary<SmartListRow, PendingSmartListDraft> _pending = new Dictionary<SmartListRow, PendingSmartListDraft>();
        /// <summary>
        /// Read by AnalyzeRowAsync to match a row's choice or Gemini's suggestion; empty until
        /// account data loads.
        /// </summary>
        private List<StoreCategory> _storeCategories = new List<StoreCategory>();

        /// <summary>
        /// One style file per user, shared by all of that user's accounts.
        /// </summary>
        private string StyleFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Calrator", "SmartListDefaults", $"user-{_accountContext.UserId}-listing-style.json");

        public SmartListTab()
        {
            InitializeComponent();
            grid.ItemsSource = _rows;
        }

        /// <summary>
        /// The selection made here is ignored by OnAccountChanged through _suppressDefaults; the AI
        /// status and account data load in the background without being awaited.
        /// </summary>
        public void Initialize(EbayAccountContext accountContext, string connectionString, List<EbayUserAccount> accounts)
        {
            _accountContext = accountContext;
            _connectionString = connectionString;
            _accounts = accounts ?? new List<EbayUserAccount>();

            _suppressDefaults = true;
            cmbAccount.ItemsSource = _accounts;
            cmbAccount.SelectedItem = _accounts.FirstOrDefault(a => a.AccountId == accountContext?.AccountId);
            _suppressDefaults = false;

            _ = RefreshAiStatusAsync();
            _ = LoadAccountDataAsync();
            UpdateReady();
        }

        // ── Cloud AI Setup ──────────────────────────────────────────────────

        private async Task RefreshAiStatusAsync()
        {
            var status = await SmartListAiService.GetStatusAsync();
            lblAiStatus.Text = status.Detail;
        }

        private void OnSaveApiKey(object sender, RoutedEventArgs e)
        {
            // The password box is cleared once the key is handed to the service, then the status
            // line is refreshed.
            SmartListAiService.SetSessionApiKey(txtApiKey.Password);
            txtApiKey.Clear();
            _ = RefreshAiStatusAsync();
        }

        private void OnClearApiKey(object sender, RoutedEventArgs e)
        {
            SmartListAiService.ClearSessionApiKey();
            _ = RefreshAiStatusAsync();
        }

        private void OnOpenApiKeyPage(object sender, RoutedEventArgs e) => SmartListAiService.OpenApiKeyPage();

        // ── Listing Style (also read by the mobile API) ─────────────────────

        private void LoadStyle()
        {
            // The boxes are blanked first so a user without a style file doesn't keep another
            // user's text.
            txtTitleStyle.Text = "";
            txtDescriptionStyle.Text = "";
            try
            {
                if (!File.Exists(StyleFile)) return;
                var style = JObject.Parse(File.ReadAllText(StyleFile));
                // A missing key reads as empty text.
                txtTitleStyle.Text = (string)style["titleInstructions"] ?? "";
                txtDescriptionStyle.Text = (string)style["descriptionInstructions"] ?? "";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Could not read the listing style: " + ex.Message;
            }
        }

        private void OnSaveStyle(object sender, RoutedEventArgs e)
        {
            if (_accountContext == null) return;
            // The folder is created on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(StyleFile));
            File.WriteAllText(StyleFile, JsonConvert.SerializeObject(new
            {
                titleInstructions = txtTitleStyle.Text.Trim(),
                descriptionInstructions = txtDescriptionStyle.Text.Trim()
            }, Formatting.Indented));
            lblStatus.Text = "Listing style saved.";
        }

        // ── Account and defaults ────────────────────────────────────────────

        private void OnAccountChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during Initialize and while account data is loading.
            if (_suppressDefaults || !(cmbAccount.SelectedItem is EbayUserAccount account)) return;
            _accountContext = account.ToContext();
            _ = LoadAccountDataAsync();
        }

        /// <summary>
        /// Fills the default pickers for the account and preselects what the session context
        /// holds for it; the context is rewritten once the pickers are filled.
        /// </summary>
        private async Task LoadAccountDataAsync()
        {
            if (_accountContext == null) return;
            // The style is reloaded too, because StyleFile depends on the account's user.
            LoadStyle();
            _suppressDefaults = true;
            try
            {
                var policyRepo = new PolicyRepository(_connectionString, _accountContext.UserId, _accountContext.AccountId);
                // Every list is fetched before any picker changes, so a failed query leaves all
                // the previous lists in place.
                var shipping = await policyRepo.GetPoliciesAsync("shipping");
                var payment = await policyRepo.GetPoliciesAsync("payment");
                var returns = await policyRepo.GetPoliciesAsync("return");
                var locations = await new ItemLocationRepository(_connectionString).GetAllAsync(_accountContext.UserId, _accountContext.AccountId);
                _storeCategories = await new ListingRepository(_connectionString, _accountContext.UserId, _accountContext.AccountId)
                    .GetStoreCategoriesAsync(_accountContext.UserId);

                cmbShipping.ItemsSource = shipping;
                cmbPayment.ItemsSource = payment;
                cmbReturn.ItemsSource = returns;
                cmbLocation.ItemsSource = locations;
                // The Auto entry has an empty id, which matches the empty StoreCategoryId of new
                // rows; AnalyzeRowAsync then uses Gemini's store category suggestion for them.
                colStoreCategory.ItemsSource = new[] { new SmartListStoreCategoryOption { CategoryId = "", DisplayName = "Auto" } }
                    .Concat(_storeCategories.Select(c => new SmartListStoreCategoryOption { CategoryId = c.CategoryID.ToString(), DisplayName = c.Name }))
                    .ToList();

                // Saved selections apply only when the file belongs to this same user and account;
                // otherwise the pickers stay unselected and the weight boxes keep their current
                // text.
                var saved = File.Exists(MobileServerManager.SessionContextFile)
                    ? JsonConvert.DeserializeObject<MobileSmartListContext>(File.ReadAllText(MobileServerManager.SessionContextFile))
                    : null;
                if (saved != null && saved.UserId == _accountContext.UserId && saved.AccountId == _accountContext.AccountId)
                {
                    cmbShipping.SelectedItem = shipping.FirstOrDefault(p => p.Id == saved.ShippingPolicyId);
                    cmbPayment.SelectedItem = payment.FirstOrDefault(p => p.Id == saved.PaymentPolicyId);
                    cmbReturn.SelectedItem = returns.FirstOrDefault(p => p.Id == saved.ReturnPolicyId);
                    cmbLocation.SelectedItem = locations.FirstOrDefault(l => l.LocationID == saved.ItemLocationId);
                    // A missing weight shows as an empty box.
                    txtWeightLbs.Text = saved.WeightLbs?.ToString() ?? "";
                    txtWeightOz.Text = saved.WeightOz?.ToString() ?? "";
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Could not load account defaults: " + ex.Message;
            }
            // Runs after success or failure, so the context file is then rewritten from this
            // account's current pickers, replacing one saved for another account.
            _suppressDefaults = false;
            WriteSessionContext();
        }

        private void OnDefaultsChanged(object sender, RoutedEventArgs e)
        {
            // Each picker or weight edit rewrites the file at once.
            if (!_suppressDefaults) WriteSessionContext();
        }

        /// <summary>
        /// The mobile API reads this file (Calrator:SessionContextFile), so drafts made on the
        /// phone for the same account take these defaults too.
        /// </summary>
        private void WriteSessionContext()
        {
            if (_accountContext == null) return;
            // Weights are parsed with QuickListListing.ParseInt and the auto-capitalize flag comes
            // from saved preferences; CapturedUtc records when this snapshot was taken.
            var context = new MobileSmartListContext
            {
                UserId = _accountContext.UserId,
                AccountId = _accountContext.AccountId,
                ShippingPolicyId = (cmbShipping.SelectedItem as Policy)?.Id,
                PaymentPolicyId = (cmbPayment.SelectedItem as Policy)?.Id,
                ReturnPolicyId = (cmbReturn.SelectedItem as Policy)?.Id,
                ItemLocationId = (cmbLocation.SelectedItem as ItemLocation)?.LocationID,
                WeightLbs = QuickListListing.ParseInt(txtWeightLbs.Text),
                WeightOz = QuickListListing.ParseInt(txtWeightOz.Text),
                AutoCapitalizeTitle = SettingsService.Instance.LoadPreferences().AutoCapitalizeTitle,
                CapturedUtc = DateTime.UtcNow
            };
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MobileServerManager.SessionContextFile));
                File.WriteAllText(MobileServerManager.SessionContextFile, JsonConvert.SerializeObject(context, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // A write failure is shown but not thrown, because this runs from change handlers
                // and after every load.
                lblStatus.Text = "Could not save the Smart List defaults for the phone: " + ex.Message;
            }
        }

        // ── Rows ────────────────────────────────────────────────────────────

        private SmartListRow AddRow()
        {
            // Appending needs no renumbering, since the new number is the count plus one; the
            // empty store category selects Auto.
            var row = new SmartListRow { RowNumber = _rows.Count + 1, StoreCategoryId = "" };
            _rows.Add(row);
            return row;
        }

        private void Renumber()
        {
            for (int i = 0; i < _rows.Count; i++)
                _rows[i].RowNumber = i + 1;
            // Deleting changes the counts, so the ready label is refreshed here as well.
            UpdateReady();
        }

        private void UpdateReady()
        {
            // Created rows are left out: with 5 rows, 2 of them created and 2 of the other 3
            // holding photos, the label reads Ready: 2 of 3.
            int ready = _rows.Count(r => !r.IsCreated && r.PhotoCount > 0);
            lblReady.Text = $"Ready: {ready} of {_rows.Count(r => !r.IsCreated)}";
        }

        private void OnCreateRows(object sender, RoutedEventArgs e)
        {
            // Text that isn't a whole number, or is below 1, changes nothing; otherwise every row
            // and staged draft is discarded, created rows included.
            if (!int.TryParse(txtRowCount.Text, out int count) || count < 1) return;
            _rows.Clear();
            _pending.Clear();
            for (int i = 0; i < count; i++)
                AddRow();
            UpdateReady();
        }

        private void OnAddRow(object sender, RoutedEventArgs e)
        {
            AddRow();
            UpdateReady();
        }

        private void OnDeleteRow(object sender, RoutedEventArgs e)
        {
            if (!(grid.SelectedItem is SmartListRow row)) return;
            _rows.Remove(row);
            // The staged draft is removed with the row so it can't be written by a later run.
            _pending.Remove(row);
            Renumber();
        }

        /// <summary>
        /// Buttons inside a grid row have that row as DataContext; any other sender gives null.
        /// </summary>
        private static SmartListRow RowOf(object sender) => (sender as FrameworkElement)?.DataContext as SmartListRow;

        private string[] PickPhotos(string title)
        {
            var dlg = new OpenFileDialog
            {
                Title = title,
                Multiselect = true,
                Filter = "Image Files|*.jpg;*.jpeg;*.png;*.webp;*.heic;*.heif|All Files|*.*"
            };
            // Returns null on cancel; otherwise the names are ordered by file name without
            // extension through NaturalStringComparer, which is the order photos are assigned in.
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return null;
            return dlg.FileNames.OrderBy(f => Path.GetFileNameWithoutExtension(f), new NaturalStringComparer()).ToArray();
        }

        private void OnAddRowPhotos(object sender, RoutedEventArgs e)
        {
            var row = RowOf(sender);
            // A null row or a cancelled dialog leaves everything unchanged.
            var photos = row == null ? null : PickPhotos("Photos for row " + row.RowNumber);
            if (photos == null) return;
            row.ReplacePhotos(photos);
            UpdateReady();
        }

        /// <summary>
        /// Hands the selected photos out in name order, Photos/listing at a time, to the rows that
        /// have no listing yet, adding rows when the selection runs past the last one.
        /// </summary>
        private void OnBulkAddPhotos(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(txtPhotosPerListing.Text, out int perListing) || perListing < 1) return;
            var photos = PickPhotos("Bulk Add Photos");
            if (photos == null) return;

            // Created rows are skipped, so photos go only to rows still waiting for a listing.
            var open = _rows.Where(r => !r.IsCreated).ToList();
            // For 7 photos at 3 per listing with 2 open rows, photos 1-3 go to the first row, 4-6
            // to the second, and a new row gets photo 7; open rows past the last group keep their
            // photos.
            for (int i = 0; i * perListing < photos.Length; i++)
            {
                var row = i < open.Count ? open[i] : AddRow();
                row.ReplacePhotos(photos.Skip(i * perListing).Take(perListing));
            }
            UpdateReady();
        }

        private void OnBrowseRowCategory(object sender, RoutedEventArgs e)
        {
            var row = RowOf(sender);
            if (row == null || _accountContext == null) return;
            var picker = new EbayCategoryPickerWindow(_connectionString, _accountContext.UserId,
                long.TryParse(row.EbayCategoryId, out long id) ? id : (long?)null)
            {
                Owner = Window.GetWindow(this)
            };
            // A category set here is used as-is by AnalyzeRowAsync instead of being chosen by
            // Gemini.
            if (picker.ShowDialog() == true && picker.SelectedCategoryId.HasValue)
            {
                row.EbayCategoryId = picker.SelectedCategoryId.Value.ToString();
                row.EbayCategoryName = picker.SelectedCategoryName;
                row.EbayCategoryPath = picker.SelectedCategoryPath;
            }
        }

        /// <summary>
        /// Clearing lets Gemini choose the category on the row's next analysis.
        /// </summary>
        private void OnClearRowCategory(object sender, RoutedEventArgs e) => RowOf(sender)?.ClearEbayCategory();

        private void OnShowResults(object sender, RoutedEventArgs e)
        {
            var row = RowOf(sender);
            if (row == null) return;
            // InterpretedText is filled by AnalyzeRowAsync, so a blank value means the row hasn't
            // been analyzed.
            MessageBox.Show(string.IsNullOrWhiteSpace(row.InterpretedText) ? "This row has not been analyzed yet." : row.InterpretedText,
                $"Smart List Results - Row {row.RowNumber}", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ── Create Listings / Retry Failed ──────────────────────────────────

        private async void OnCreateListings(object sender, RoutedEventArgs e)
        {
            // Discarding every staged draft makes this a full run in which each row is analyzed
            // again.
            _pending.Clear();
            await RunBatchAsync();
        }

        /// <summary>
        /// Staged rows whose inputs are unchanged are kept, so only rows needing attention are sent again.
        /// </summary>
        private async void OnRetryFailed(object sender, RoutedEventArgs e) => await RunBatchAsync();

        private async Task RunBatchAsync()
        {
            // Does nothing without an account or rows.
            if (_accountContext == null || _rows.Count == 0) return;
            // Both buttons stay disabled until the finally block, so a second batch can't start on
            // top of this one.
            btnCreateListings.IsEnabled = btnRetryFailed.IsEnabled = false;
            lblStatus.Text = "Analyzing rows with Gemini...";
            try
            {
                // The style is read once, so edits made during the run don't differ between rows.
                var style = (txtTitleStyle.Text.Trim(), txtDescriptionStyle.Text.Trim());
                List<SmartListCategoryCandidate> categories;
                using (var conn = new SqlConnection(_connectionString))
                {
                    // Only leaf eBay categories are loaded, once per run; CategoryName also fills
                    // FullPath.
                    categories = (await conn.QueryAsync<SmartListCategoryCandidate>(@"
                        SELECT CategoryId, CategoryName, CategoryName AS FullPath
                        FROM   EbayCategories
                        WHERE  Source = 'eBay' AND IsLeaf = 1")).ToList();
                }

                // The AI service is disposed after the batch, so each run uses a new one.
                using (var ai = new SmartListAiService())
                {
                    // RunAsync reports whether the batch was written, and the status line tells
                    // the two outcomes apart.
                    bool written = await SmartListBatch.RunAsync(_rows, _pending,
                        row => AnalyzeRowAsync(ai, row, style.Item1, style.Item2, categories),
                        WriteDraftsAsync);
                    int waiting = _rows.Count(r => !r.IsCreated);
                    lblStatus.Text = written
                        ? "Created the batch as Work In Progress listings, in row order."
                        : $"{waiting} row(s) not created yet; fix the failed rows and click Retry Failed. Nothing was written.";
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Create Listings failed: " + ex.Message;
            }
            finally
            {
                btnCreateListings.IsEnabled = btnRetryFailed.IsEnabled = true;
                UpdateReady();
            }
        }

        /// <summary>
        /// Sends the row's photos to Gemini and stages the listing it describes. A store category or
        /// eBay category chosen on the row wins; otherwise Gemini's suggestion picks one.
        /// </summary>
        private async Task<PendingSmartListDraft> AnalyzeRowAsync(SmartListAiService ai, SmartListRow row,
            string titleInstructions, string descriptionInstructions, List<SmartListCategoryCandidate> categories)
        {
            // A row without photos throws instead of returning a draft, with a message naming what
            // the row lacks.
            if (row.PhotoCount == 0)
                throw new InvalidOperationException("Add the photos that belong to this listing.");

            // The timing covers the photo analysis only, because it is read before the category
            // and condition lookups.
            var watch = Stopwatch.StartNew();
            var result = await ai.AnalyzeGeminiPhotosAsync(row.AssignedPhotos.ToList(), row.Hint, titleInstructions, descriptionInstructions, CancellationToken.None);
            // The results go onto the row before any later step can throw, so Show Results works
            // even when staging fails.
            row.VisionText = result.Item;
            row.OcrText = result.VisibleText;
            row.InterpretedText = result.ToDisplayText();
            row.TotalTiming = $"{watch.Elapsed.TotalSeconds:0.0}s";
            row.AnalysisCompleted = true;

            // A store category picked on the row wins, and an id no longer in the list gives none
            // rather than falling back; Auto (empty id) matches Gemini's suggestion by name,
            // trimmed and ignoring case.
            var store = !string.IsNullOrWhiteSpace(row.StoreCategoryId)
                ? _storeCategories.FirstOrDefault(c => c.CategoryID.ToString() == row.StoreCategoryId)
                : _storeCategories.FirstOrDefault(c => string.Equals(c.Name, (result.StoreCategorySuggestion ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

            string categoryId = row.EbayCategoryId;
            string categoryName = row.EbayCategoryName;
            // Only rows without an eBay category ask Gemini, which picks from at most ten ranked
            // leaf categories; the name comes from the loaded list, so an id outside it leaves the
            // name null.
            if (string.IsNullOrWhiteSpace(categoryId))
            {
                var analysis = new SmartListAiAnalysis { Title = result.Title, CategorySearchQuery = result.Category };
                var choice = await ai.ChooseEbayCategoryAsync(analysis, RankCategories(categories, result.Category));
                categoryId = choice.EbayCategoryId;
                categoryName = categories.FirstOrDefault(c => c.CategoryId == categoryId)?.CategoryName;
            }

            // Gemini's condition suggestion becomes the category's condition of that name, if any.
            long? parsedCategoryId = long.TryParse(categoryId, out long parsedId) ? parsedId : null;
            // Needs both a numeric category id and a suggestion, and the suggestion must equal one
            // of that category's condition names, ignoring case and outer spaces, or the listing
            // gets no condition.
            var condition = parsedCategoryId == null || string.IsNullOrWhiteSpace(result.ConditionSuggestion) ? null
                : (await new CategoryFeaturesService(_connectionString, _accountContext).GetConditionsAsync(parsedCategoryId.Value))
                    .FirstOrDefault(c => string.Equals(c.ConditionName, result.ConditionSuggestion.Trim(), StringComparison.OrdinalIgnoreCase));

            // Blank names or values are dropped and names are trimmed; on repeats the first value
            // wins, so Brand: Acme followed by Brand with a trailing space: Other gives {Brand:
            // Acme}.
            var specifics = (result.ItemSpecifics ?? new List<SmartListAiSpecific>())
                .Where(s => !string.IsNullOrWhiteSpace(s?.Name) && !string.IsNullOrWhiteSpace(s.Value))
                .GroupBy(s => s.Name.Trim())
                .ToDictionary(g => g.Key, g => g.First().Value.Trim());

            // Fixed-price, GTC, USD and quantity 1, with ListingId starting at 0; Sku joins the
            // label letters and number, trimmed, so AB with no number gives AB. Policies, location
            // and weights are set later in WriteDraftsAsync, from the pickers as they are when the
            // batch is written.
            var listing = new ListingRow
            {
                ListingId            = 0,
                ListingType          = "FixedPriceItem",
                ListingDuration      = "GTC",
                Currency             = "USD",
                Quantity             = 1,
                Title                = result.Title,
                Description          = QuickListListing.DescriptionToHtml(result.Description),
                Price                = QuickListListing.ParsePrice(row.Price),
                Sku                  = (row.LabelLetters + " " + row.LabelNumber).Trim(),
                ConditionId          = condition?.ConditionId,
                ConditionName        = condition?.ConditionName,
                ConditionDescription = result.ConditionNotes,
                CategoryId           = parsedCategoryId,
                CategoryName         = categoryName,
                EbayCategoryId       = categoryId,
                EbayCategoryName     = categoryName,
                StoreCategoryId      = store?.CategoryID.ToString(),
                StoreCategoryName    = store?.Name,
                ItemSpecificsJson    = specifics.Count == 0 ? null : JsonConvert.SerializeObject(specifics),
                CreatedAt            = DateTime.Now,
                UpdatedAt            = DateTime.Now,
                IsDirty              = true,
            };

            // NeedsReview is set whenever Gemini returned any review notes; the photo list is
            // copied into a new list for the draft.
            return new PendingSmartListDraft
            {
                Listing = listing,
                PhotoPaths = row.AssignedPhotos.ToList(),
                NeedsReview = !string.IsNullOrWhiteSpace(result.ReviewNotes),
                StorePath = store?.Name ?? "",
                InterpretedText = row.InterpretedText
            };
        }

        /// <summary>
        /// Leaf categories ranked by how many words of Gemini's category phrase their name holds.
        /// </summary>
        private static List<SmartListCategoryCandidate> RankCategories(List<SmartListCategoryCandidate> categories, string phrase)
        {
            // Words come from splitting on spaces and the characters , & / -, keeping only those
            // longer than two letters, so Books & Magazines gives Books and Magazines.
            var words = (phrase ?? "").Split(new[] { ' ', ',', '&', '/', '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length > 2).ToList();
            // The score counts the words found anywhere in the category name, ignoring case; it is
            // written onto the shared candidate objects, so each call overwrites the scores from
            // the previous row.
            foreach (var c in categories)
                c.Score = words.Count(w => c.CategoryName.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
            // Unmatched categories are dropped, ties go to the shorter name, and at most ten
            // remain; an empty phrase gives an empty list.
            return categories.Where(c => c.Score > 0)
                .OrderByDescending(c => c.Score).ThenBy(c => c.CategoryName.Length)
                .Take(10).ToList();
        }

        /// <summary>
        /// Writes the whole batch: the batch defaults go onto every draft, the listings are saved in
        /// one call in row order, then each listing's photos and item location.
        /// </summary>
        private async Task WriteDraftsAsync(IReadOnlyList<PendingSmartListDraft> drafts)
        {
            // The pickers are read when the batch is written and put onto every draft alike; the
            // weight boxes give the same parsed values for every draft.
            var shipping = cmbShipping.SelectedItem as Policy;
            var payment = cmbPayment.SelectedItem as Policy;
            var returns = cmbReturn.SelectedItem as Policy;
            var location = cmbLocation.SelectedItem as ItemLocation;
            foreach (var draft in drafts)
            {
                draft.Listing.ShippingPolicyId = shipping?.Id;
                draft.Listing.ShippingPolicyName = shipping?.Name;
                draft.Listing.PaymentPolicyId = payment?.Id;
                draft.Listing.PaymentPolicyName = payment?.Name;
                draft.Listing.ReturnPolicyId = returns?.Id;
                draft.Listing.ReturnPolicyName = returns?.Name;
                draft.Listing.WeightLbs = QuickListListing.ParseInt(txtWeightLbs.Text);
                draft.Listing.WeightOz = QuickListListing.ParseInt(txtWeightOz.Text);
            }

            // A single save call for all listings keeps them in row order.
            await new ListingRepository(_connectionString, _accountContext.UserId, _accountContext.AccountId)
                .SaveListingAsync(drafts.Select(d => d.Listing));

            var pictureRepo = new PictureRepository(_connectionString);
            var locationRepo = new ItemLocationRepository(_connectionString);
            // Pictures and location follow for each draft, keyed by its listing's ListingId after
            // the save.
            foreach (var draft in drafts)
            {
                await pictureRepo.SavePicturesAsync(draft.Listing.ListingId, QuickListListing.ToPictures(draft.Listing.ListingId, draft.PhotoPaths));
                // With no location picked, no location is assigned to any listing.
                if (location != null)
                    await locationRepo.AssignLocationToListingAsync(draft.Listing.ListingId, location.LocationID, _accountContext.AccountId);
            }
        }
    }
}
