/*
 * Builds a grid of listing rows whose title and description come from the selected template, then
 * writes each row as a Work In Progress listing with its photos and item location. _fields decides
 * which row properties and custom fields show as columns, and RebuildColumns must run after each
 * change to it. Templates are kept per user as JSON and pushed into every row when the selection
 * or text changes. Policy, category and location defaults are kept per user and account as text
 * lines and reach rows only through Apply Defaults. Initialize must run first, because
 * account-dependent handlers return while _accountContext is null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using Calrator.Data;
using Calrator.Models;
using ZenriDex;

namespace ZenriDex.Controls
{
    /// <summary>
    /// Quick List: rows of QuickListRow rendered through the current template, then written as
    /// Work In Progress listings.
    /// </summary>
    public partial class QuickListTab : UserControl
    {
        /// <summary>
        /// Holds the user and account that every file path and repository call uses; it is null
        /// until Initialize and is replaced when another account is picked.
        /// </summary>
        private EbayAccountContext _accountContext;
        private string _connectionString;
        private List<EbayUserAccount> _accounts;
        /// <summary>
        /// Set while Initialize fills the account picker, so the resulting selection change neither
        /// reloads data nor notifies the main window.
        /// </summary>
        private bool _suppressAccountChange;

        /// <summary>
        /// Bound to the grid; row order is the # column order, which Renumber restores after
        /// inserts and deletes.
        /// </summary>
        private readonly ObservableCollection<QuickListRow> _rows = new ObservableCollection<QuickListRow>();
        /// <summary>
        /// Ordered field list shown in lstFields; its order and visibility flags set the grid's
        /// editable columns.
        /// </summary>
        private readonly ObservableCollection<QuickListFieldOrderItem> _fields = new ObservableCollection<QuickListFieldOrderItem>();
        private List<QuickListTemplateDefinition> _templates = new List<QuickListTemplateDefinition>();
        /// <summary>
        /// eBay category chosen in the defaults area; a null id means none, and both values go to
        /// the defaults file and onto rows through Apply Defaults.
        /// </summary>
        private string _defaultsCategoryId;
        private string _defaultsCategoryName;

        /// <summary>
        /// Choices for the grid's Condition column; a row stores the Id of its pick, so choosing
        /// Very Good sets ConditionId to 4000.
        /// </summary>
        private static readonly List<ConditionOption> Conditions = new List<ConditionOption>
        {
            new ConditionOption(1000, "New"),
            new ConditionOption(2750, "Like New"),
            new ConditionOption(4000, "Very Good"),
            new ConditionOption(5000, "Good"),
            new ConditionOption(6000, "Acceptable"),
        };

        // Built-in tokens and the QuickListRow property each one edits.
        private static readonly (string Token, string Name, string Property)[] BuiltInFields =
        {
            ("YEAR", "Year", nameof(QuickListRow.Year)),
            ("MONTHDAY", "Month/Day", nameof(QuickListRow.MonthDay)),
            ("TITLE", "Title", nameof(QuickListRow.Title)),
            ("COVER", "Cover", nameof(QuickListRow.Cover)),
            ("LABELLETTERS", "Label", nameof(QuickListRow.LabelLetters)),
            ("LABELNUMBER", "Label #", nameof(QuickListRow.LabelNumber)),
            ("CONDITION", "Condition Notes", nameof(QuickListRow.ConditionIssues)),
            ("PRICE", "Price", nameof(QuickListRow.Price)),
            ("QUANTITY", "Quantity", nameof(QuickListRow.Quantity)),
            ("WEIGHTMAJOR", "Weight (lbs)", nameof(QuickListRow.WeightMajor)),
            ("WEIGHTMINOR", "Weight (oz)", nameof(QuickListRow.WeightMinor)),
        };

        /// <summary>
        /// Shared by the defaults and templates files; it is created when saving, not when loading.
        /// </summary>
        private static string DefaultsFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calrator", "QuickListDefaults");

        // Lines by position: 0 shipping, 1 payment, 2 return policy id, 3 store category id,
        // 4 eBay category id, 5 eBay category name, 6 item location id (the mobile API reads 0-2 and 6).
        private string DefaultsFile => Path.Combine(DefaultsFolder, $"user-{_accountContext.UserId}-account-{_accountContext.AccountId}.txt");
        /// <summary>
        /// Keyed by user only, so every account of the same user sees the same templates.
        /// </summary>
        private string TemplatesFile => Path.Combine(DefaultsFolder, $"user-{_accountContext.UserId}-templates.json");

        /// <summary>
        /// Seeds the field list with every built-in field, each visible, and builds the columns
        /// once; no account data exists until Initialize.
        /// </summary>
        public QuickListTab()
        {
            InitializeComponent();
            grid.ItemsSource = _rows;
            lstFields.ItemsSource = _fields;
            foreach (var f in BuiltInFields)
                _fields.Add(new QuickListFieldOrderItem(new QuickListFieldDefinition(f.Token, f.Name, true, true)));
            RebuildColumns();
        }

        /// <summary>
        /// accountContext may be null, in which case no account is selected; templates load
        /// synchronously before account data so new rows already have template texts.
        /// </summary>
        public void Initialize(EbayAccountContext accountContext, string connectionString, List<EbayUserAccount> accounts)
        {
            _accountContext = accountContext;
            _connectionString = connectionString;
            _accounts = accounts ?? new List<EbayUserAccount>();

            _suppressAccountChange = true;
            cmbAccount.ItemsSource = _accounts;
            cmbAccount.SelectedItem = _accounts.FirstOrDefault(a => a.AccountId == accountContext?.AccountId);
            _suppressAccountChange = false;

            LoadTemplates();
            // Not awaited: the pickers fill after Initialize returns, and failures show in the
            // status line instead of throwing.
            _ = LoadAccountDataAsync();
        }

        // ── Account ─────────────────────────────────────────────────────────

        private void OnAccountChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the selection made in code by Initialize and a cleared selection; only the
            // account's pickers and defaults reload here, not the templates.
            if (_suppressAccountChange || !(cmbAccount.SelectedItem is EbayUserAccount account)) return;
            _accountContext = account.ToContext();
            (Window.GetWindow(this) as MainWindow)?.SelectAccountForQuickList(account.AccountId);
            _ = LoadAccountDataAsync();
        }

        /// <summary>
        /// Fills the default pickers for the account and preselects what its defaults file holds.
        /// </summary>
        private async Task LoadAccountDataAsync()
        {
            if (_accountContext == null) return;
            try
            {
                var policyRepo = new PolicyRepository(_connectionString, _accountContext.UserId, _accountContext.AccountId);
                // Each list is awaited in turn; if one query throws, the pickers filled before it
                // keep their new lists and the later ones keep their previous lists.
                cmbShipping.ItemsSource = await policyRepo.GetPoliciesAsync("shipping");
                cmbPayment.ItemsSource = await policyRepo.GetPoliciesAsync("payment");
                cmbReturn.ItemsSource = await policyRepo.GetPoliciesAsync("return");
                cmbLocation.ItemsSource = await new ItemLocationRepository(_connectionString).GetAllAsync(_accountContext.UserId, _accountContext.AccountId);
                cmbStoreCategory.ItemsSource = await new ListingRepository(_connectionString, _accountContext.UserId, _accountContext.AccountId)
                    .GetStoreCategoriesAsync(_accountContext.UserId);

                // A missing file gives no lines, and Line returns an empty string past the end, so
                // a file with fewer than seven lines leaves the later pickers unselected and the
                // category at None.
                var lines = File.Exists(DefaultsFile) ? File.ReadAllLines(DefaultsFile) : new string[0];
                string Line(int i) => lines.Length > i ? lines[i] : "";
                // The id's text is matched against the line, so a blank line or an id no longer in
                // the list selects nothing; the as casts give null for anything other than a List,
                // which also selects nothing.
                cmbShipping.SelectedItem = (cmbShipping.ItemsSource as List<Policy>)?.FirstOrDefault(p => p.Id.ToString() == Line(0));
                cmbPayment.SelectedItem = (cmbPayment.ItemsSource as List<Policy>)?.FirstOrDefault(p => p.Id.ToString() == Line(1));
                cmbReturn.SelectedItem = (cmbReturn.ItemsSource as List<Policy>)?.FirstOrDefault(p => p.Id.ToString() == Line(2));
                cmbStoreCategory.SelectedItem = (cmbStoreCategory.ItemsSource as List<StoreCategory>)?.FirstOrDefault(c => c.CategoryID.ToString() == Line(3));
                SetDefaultsCategory(Line(4), Line(5));
                cmbLocation.SelectedItem = (cmbLocation.ItemsSource as List<ItemLocation>)?.FirstOrDefault(l => l.LocationID.ToString() == Line(6));
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Could not load account defaults: " + ex.Message;
            }
        }

        // ── Templates ───────────────────────────────────────────────────────

        private void LoadTemplates()
        {
            // The file is read only when an account is set, because its name needs the user id; a
            // file holding JSON null keeps the current list.
            try
            {
                if (_accountContext != null && File.Exists(TemplatesFile))
                    _templates = JsonConvert.DeserializeObject<List<QuickListTemplateDefinition>>(File.ReadAllText(TemplatesFile)) ?? _templates;
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Could not read templates: " + ex.Message;
            }
            // An empty list, whether from no file, an empty array or a read failure, gets a single
            // Magazine template whose title is a new row's default title template.
            if (_templates.Count == 0)
                _templates.Add(new QuickListTemplateDefinition("Magazine", new QuickListRow().TitleTemplate,
                    "{TITLE} magazine, {MONTHDAY}{, }{YEAR}.\n\n{CONDITION}"));

            // Clearing ItemsSource first makes the combo box re-read the plain List, which raises
            // no change notices; selecting index 0 then makes the first template current.
            cmbTemplate.ItemsSource = null;
            cmbTemplate.ItemsSource = _templates;
            cmbTemplate.SelectedIndex = 0;
        }

        private QuickListTemplateDefinition CurrentTemplate => cmbTemplate.SelectedItem as QuickListTemplateDefinition;

        private void OnTemplateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Null while no item is selected, as during the ItemsSource resets in LoadTemplates
            // and OnSaveTemplate.
            if (CurrentTemplate == null) return;
            txtTitleTemplate.Text = CurrentTemplate.TitleTemplate;
            txtDescriptionTemplate.Text = CurrentTemplate.DescriptionTemplate;
            ApplyTemplateToRows();
        }

        private void OnTemplateTextChanged(object sender, RoutedEventArgs e)
        {
            // Edits change the selected template object in memory only; they reach the templates
            // file only through Save Template.
            if (CurrentTemplate == null) return;
            CurrentTemplate.TitleTemplate = txtTitleTemplate.Text;
            CurrentTemplate.DescriptionTemplate = txtDescriptionTemplate.Text;
            ApplyTemplateToRows();
        }

        private void ApplyTemplateToRows()
        {
            foreach (var row in _rows)
                ApplyTemplate(row);
        }

        /// <summary>
        /// Each row carries its own copy of the texts currently in the boxes, not a link to the
        /// template object.
        /// </summary>
        private void ApplyTemplate(QuickListRow row)
        {
            row.TitleTemplate = txtTitleTemplate.Text;
            row.DescriptionTemplate = txtDescriptionTemplate.Text;
        }

        /// <summary>
        /// Saves the template texts under the name in the template box, adding it when the name is new.
        /// </summary>
        private void OnSaveTemplate(object sender, RoutedEventArgs e)
        {
            // The name comes from the combo box text, so typing a new name creates a template;
            // matching is exact and case-sensitive, so magazine and Magazine are separate
            // templates.
            string name = (cmbTemplate.Text ?? "").Trim();
            if (name.Length == 0 || _accountContext == null) return;
            var template = _templates.FirstOrDefault(t => t.Name == name);
            if (template == null)
            {
                template = new QuickListTemplateDefinition(name, txtTitleTemplate.Text, txtDescriptionTemplate.Text);
                _templates.Add(template);
            }
            template.TitleTemplate = txtTitleTemplate.Text;
            template.DescriptionTemplate = txtDescriptionTemplate.Text;

            // The whole list is rewritten, including text edits made in memory to other templates
            // while they were selected.
            Directory.CreateDirectory(DefaultsFolder);
            File.WriteAllText(TemplatesFile, JsonConvert.SerializeObject(_templates, Formatting.Indented));
            // Resetting ItemsSource makes a newly added name appear in the list before the saved
            // template is selected again.
            cmbTemplate.ItemsSource = null;
            cmbTemplate.ItemsSource = _templates;
            cmbTemplate.SelectedItem = template;
            lblStatus.Text = $"Saved template \"{name}\".";
        }

        // ── Fields ──────────────────────────────────────────────────────────

        /// <summary>
        /// The # column stays first and frozen; visible fields follow in their order, then the
        /// fixed condition, generated title and photo columns.
        /// </summary>
        private void RebuildColumns()
        {
            grid.Columns.Clear();
            grid.Columns.Add(new DataGridTextColumn { Header = "#", Binding = new Binding(nameof(QuickListRow.RowNumber)), IsReadOnly = true });
            foreach (var item in _fields.Where(f => f.Field.IsVisible))
            {
                // A token with no built-in match gives the default tuple, whose Property is null,
                // so the column binds through the row's CustomFields indexer; for example, token
                // ISSUENO binds to CustomFields[ISSUENO].
                var builtIn = BuiltInFields.FirstOrDefault(f => f.Token == item.Field.Token);
                string path = builtIn.Property ?? $"CustomFields[{item.Field.Token}]";
                // With LostFocus, an edit reaches the row when the cell loses focus rather than on
                // each keystroke.
                grid.Columns.Add(new DataGridTextColumn { Header = item.DisplayName, Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus } });
            }
            grid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = "Condition",
                ItemsSource = Conditions,
                DisplayMemberPath = nameof(ConditionOption.Name),
                SelectedValuePath = nameof(ConditionOption.Id),
                SelectedValueBinding = new Binding(nameof(QuickListRow.ConditionId))
            });
            grid.Columns.Add(new DataGridTextColumn { Header = "Generated Title", Binding = new Binding(nameof(QuickListRow.GeneratedTitle)), Width = new DataGridLength(320) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Image Count", Binding = new Binding(nameof(QuickListRow.ImageSummary)), IsReadOnly = true });
        }

        private void OnFieldVisibilityChanged(object sender, RoutedEventArgs e) => RebuildColumns();

        private void OnFieldUp(object sender, RoutedEventArgs e) => MoveField(-1);

        private void OnFieldDown(object sender, RoutedEventArgs e) => MoveField(1);

        private void MoveField(int step)
        {
            int index = lstFields.SelectedIndex;
            // Moves that would leave the list are ignored: with five fields, Up on the first (0-1)
            // or Down on the last (4+1=5) returns, and no selection gives -1, which also returns.
            if (index < 0 || index + step < 0 || index + step >= _fields.Count) return;
            _fields.Move(index, index + step);
            RebuildColumns();
        }

        /// <summary>
        /// A custom field's token is its name in upper case without spaces or symbols, so
        /// "Issue No" is used in templates as {ISSUENO}.
        /// </summary>
        private void OnAddField(object sender, RoutedEventArgs e)
        {
            string name = txtNewField.Text.Trim();
            // Every character outside A-Z and 0-9 is dropped after upper-casing, so a name made
            // only of symbols gives an empty token and is ignored.
            string token = Regex.Replace(name.ToUpperInvariant(), "[^A-Z0-9]", "");
            // A name whose token equals an existing one, built-in or custom, is refused, so Title
            // can't be added beside TITLE.
            if (token.Length == 0 || _fields.Any(f => f.Field.Token == token)) return;
            // A new custom field is visible at once and goes to the end of the order.
            _fields.Add(new QuickListFieldOrderItem(new QuickListFieldDefinition(token, name, true, false)));
            txtNewField.Clear();
            RebuildColumns();
        }

        // ── Rows ────────────────────────────────────────────────────────────

        private void AddRow(QuickListRow row, int index)
        {
            // Custom field edits go through the dictionary indexer, so the row is told to re-render.
            row.CustomFields.PropertyChanged += (s, e) => row.RaiseGeneratedChanged();
            // Renumbering follows the insert because an insert in the middle shifts the number of
            // every later row.
            _rows.Insert(index, row);
            Renumber();
            grid.SelectedItem = row;
        }

        private void Renumber()
        {
            for (int i = 0; i < _rows.Count; i++)
                _rows[i].RowNumber = i + 1;
        }

        /// <summary>
        /// Copied to a list so rows can be removed from _rows while this list is walked.
        /// </summary>
        private List<QuickListRow> SelectedRows => grid.SelectedItems.Cast<QuickListRow>().ToList();

        private void OnAddRow(object sender, RoutedEventArgs e)
        {
            var row = new QuickListRow();
            // A new row gets the current template texts but none of the saved defaults; those
            // reach it only through a later Apply Defaults.
            ApplyTemplate(row);
            AddRow(row, _rows.Count);
        }

        private void OnDuplicate(object sender, RoutedEventArgs e)
        {
            if (!(grid.SelectedItem is QuickListRow row)) return;
            // The copy goes directly below the original, and the Renumber in AddRow shifts the
            // rows after it.
            AddRow(row.Clone(), _rows.IndexOf(row) + 1);
        }

        private void OnGridKeyDown(object sender, KeyEventArgs e)
        {
            // Delete while a cell is being edited stays with the text box.
            if (e.Key == Key.Delete && !(e.OriginalSource is TextBox))
            {
                // KeyEventArgs is a RoutedEventArgs, so the Delete key reuses the Delete button
                // handler along with its confirmation.
                OnDelete(sender, e);
                e.Handled = true;
            }
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var selected = SelectedRows;
            if (selected.Count == 0) return;
            if (!ConfirmDialog.Show($"Delete {selected.Count} row(s)?", "Delete Rows", owner: Window.GetWindow(this))) return;
            foreach (var row in selected)
                _rows.Remove(row);
            Renumber();
        }

        private void OnClear(object sender, RoutedEventArgs e)
        {
            // The grid is now empty, so no renumbering is needed; unlike Delete, this asks for no
            // confirmation.
            _rows.Clear();
            lblStatus.Text = "";
        }

        private void OnPhotos(object sender, RoutedEventArgs e)
        {
            if (!(grid.SelectedItem is QuickListRow row)) return;
            var dlg = new OpenFileDialog
            {
                Title = "Photos for row " + row.RowNumber,
                Multiselect = true,
                Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|All Files|*.*"
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            // The picked files replace the row's photos rather than being added to them;
            // cancelling the dialog keeps the old ones.
            row.AssignedPhotos.Clear();
            // Files are ordered by name without extension through NaturalStringComparer, and
            // AssignedPhotos keeps that order.
            foreach (string path in dlg.FileNames.OrderBy(f => Path.GetFileNameWithoutExtension(f), new NaturalStringComparer()))
                row.AssignedPhotos.Add(path);
            row.RaisePhotoChanged();
        }

        // ── Defaults ────────────────────────────────────────────────────────

        private void SetDefaultsCategory(string id, string name)
        {
            // A blank id means no category and the label shows None; otherwise it shows name and
            // id, so name Books with id 267 shows as Books (#267).
            _defaultsCategoryId = string.IsNullOrWhiteSpace(id) ? null : id;
            _defaultsCategoryName = name ?? "";
            txtCategory.Text = _defaultsCategoryId == null ? "None" : $"{_defaultsCategoryName} (#{_defaultsCategoryId})";
        }

        private void OnBrowseCategory(object sender, RoutedEventArgs e)
        {
            if (_accountContext == null) return;
            // The current id is passed to the picker as a preselection when it parses as a number,
            // otherwise null.
            var picker = new EbayCategoryPickerWindow(_connectionString, _accountContext.UserId,
                long.TryParse(_defaultsCategoryId, out long id) ? id : (long?)null)
            {
                Owner = Window.GetWindow(this)
            };
            // Cancelling, or closing without a category, keeps the current one.
            if (picker.ShowDialog() == true && picker.SelectedCategoryId.HasValue)
                SetDefaultsCategory(picker.SelectedCategoryId.Value.ToString(), picker.SelectedCategoryName);
        }

        /// <summary>
        /// The empty category reaches the defaults file and the rows only on the next Apply
        /// Defaults.
        /// </summary>
        private void OnClearCategory(object sender, RoutedEventArgs e) => SetDefaultsCategory(null, "");

        /// <summary>
        /// Saves the chosen defaults for this user and account, then fills them into every row.
        /// </summary>
        private void OnApplyDefaults(object sender, RoutedEventArgs e)
        {
            if (_accountContext == null) return;
            var shipping = cmbShipping.SelectedItem as Policy;
            var payment = cmbPayment.SelectedItem as Policy;
            var returns = cmbReturn.SelectedItem as Policy;
            var store = cmbStoreCategory.SelectedItem as StoreCategory;
            var location = cmbLocation.SelectedItem as ItemLocation;

            Directory.CreateDirectory(DefaultsFolder);
            // Seven lines in the order LoadAccountDataAsync reads them; an empty picker writes a
            // blank line so later positions stay in place.
            File.WriteAllLines(DefaultsFile, new[]
            {
                shipping?.Id.ToString() ?? "",
                payment?.Id.ToString() ?? "",
                returns?.Id.ToString() ?? "",
                store?.CategoryID.ToString() ?? "",
                _defaultsCategoryId ?? "",
                _defaultsCategoryName ?? "",
                location?.LocationID.ToString() ?? "",
            });

            // Every row is overwritten, so an empty picker clears that value on rows that had one.
            foreach (var row in _rows)
            {
                row.ShippingPolicyId = shipping?.Id;
                row.PaymentPolicyId = payment?.Id;
                row.ReturnPolicyId = returns?.Id;
                row.StoreCategoryId = store?.CategoryID.ToString();
                row.EbayCategoryId = _defaultsCategoryId;
                row.EbayCategoryName = _defaultsCategoryName;
                row.ItemLocationId = location?.LocationID;
            }
            lblStatus.Text = $"Defaults saved and applied to {_rows.Count} row(s).";
        }

        // ── Create Listings ─────────────────────────────────────────────────

        /// <summary>
        /// Each row becomes one Work In Progress listing with its photos; created rows leave the grid.
        /// </summary>
        private async void OnCreateListings(object sender, RoutedEventArgs e)
        {
            if (_accountContext == null || _rows.Count == 0) return;
            var listingRepo = new ListingRepository(_connectionString, _accountContext.UserId, _accountContext.AccountId);
            var pictureRepo = new PictureRepository(_connectionString);
            var locationRepo = new ItemLocationRepository(_connectionString);
            int created = 0;
            try
            {
                // Walks a snapshot because each created row is removed from _rows inside the loop.
                foreach (var row in _rows.ToList())
                {
                    // Policy and store category names are not kept on the row, so they are looked
                    // up by id in the pickers' current lists; an id missing from those lists
                    // leaves the name null.
                    var listing = QuickListListing.ToListing(row);
                    listing.ShippingPolicyName = (cmbShipping.ItemsSource as List<Policy>)?.FirstOrDefault(p => p.Id == row.ShippingPolicyId)?.Name;
                    listing.PaymentPolicyName = (cmbPayment.ItemsSource as List<Policy>)?.FirstOrDefault(p => p.Id == row.PaymentPolicyId)?.Name;
                    listing.ReturnPolicyName = (cmbReturn.ItemsSource as List<Policy>)?.FirstOrDefault(p => p.Id == row.ReturnPolicyId)?.Name;
                    listing.StoreCategoryName = (cmbStoreCategory.ItemsSource as List<StoreCategory>)?.FirstOrDefault(c => c.CategoryID.ToString() == row.StoreCategoryId)?.Name;

                    // The listing is saved before its pictures and location, which are keyed by
                    // listing.ListingId as it stands after the save.
                    await listingRepo.SaveListingAsync(new[] { listing });
                    await pictureRepo.SavePicturesAsync(listing.ListingId, QuickListListing.ToPictures(listing.ListingId, row.AssignedPhotos));
                    if (row.ItemLocationId.HasValue)
                        await locationRepo.AssignLocationToListingAsync(listing.ListingId, row.ItemLocationId.Value, _accountContext.AccountId);

                    // A row leaves the grid only after all of its writes succeed, so after an
                    // error the grid still holds the failing row and every row after it.
                    _rows.Remove(row);
                    created++;
                }
                Renumber();
                lblStatus.Text = $"Created {created} Work In Progress listing(s).";
            }
            catch (Exception ex)
            {
                // Rows were removed mid-loop, so numbering is redone before the error is shown
                // together with the count already created.
                Renumber();
                MessageBox.Show($"Created {created} listing(s) before an error:\n\n{ex.Message}", "Create Listings", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
