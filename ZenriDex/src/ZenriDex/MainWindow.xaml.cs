/*
 * Drives two parts of the main window: a picture tab that shows the edited listing's images as 24
 * editable text rows, and a CSV import that turns a file into saved listings. Picture rows are
 * rebuilt from the listing being edited. Typed text flows back into its Pictures list on focus
 * loss, on browse, or before the mode switch that chooses between local paths and eBay URLs. The
 * import parses off the UI thread and reports empty files, unknown columns and bad rows. It then
 * resolves policy names to ids from the policy combo boxes, saves listings and then pictures,
 * reloads the grid and fills in missing display names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Calrator.Data;
using Calrator.Models;
using Calrator.Services;
using ZenriDex;

namespace ZenriDex
{
    public partial class MainWindow : Window
    {
        #region Fields

        private EbayAccountContext _activeAccountContext;
        private bool _locationDropdownInitialized;
        private bool _locationDropdownNeedsRefresh;
        private TreeViewItem _errorFolderItem;
        private Border _errorBlinkBorder;
        private Border _errorBadge;
        private Storyboard _errorBlinkStoryboard;
        private TreeViewItem _pictureErrorFolderItem;
        private bool _folderWasSelectedOnMouseDown;
        private long? _lastLoadedCategoryId;
        private bool _unsyncedRepaintHooked;
        private bool _isProcessingSelection;
        private Point _dragStartPoint;
        private const string PictureDragFormat = "CalratorPictureSlotIndex";
        private DispatcherTimer _toastTimer;

        private const string TAB_INVENTORY = "Inventory";
        private const string TAB_SALES = "Sales";
        private const string TAB_SETTINGS = "Settings";
        private const string TAB_MESSAGES = "Messages & Offers";
        private const string TAB_QUICKLIST = "Quick List";
        private const string TAB_SMARTLIST = "Smart List";

        private bool _salesInitialized;
        private bool _settingsInitialized;
        private bool _messagesInitialized;

        private ListingRepository _listingRepo;
        private IPolicyRepository _policyRepo;
        private Calrator.FolderRepository _folderRepo;
        private PictureRepository _pictureRepo;

        private bool _suppressAccountSwitch;
        private bool _addingAccount;
        private CancellationTokenSource _loadingCts;
        private CancellationTokenSource _searchDebounceCts;
        private int _totalCount;
        private ListingRow _currentlyEditing;
        private Calrator.Folder _currentFolder;
        private bool _suppressPageJump;
        private bool _editorLoading;
        private bool _hasEditorChanges;
        private bool _isDragSelecting;
        private ListingRow _dragSelectAnchor;
        private bool _suppressSearchReload;
        private bool _isRefreshing;
        private bool _descEditorFocused;
        private List<AdvancedSearchCondition> _activeAdvancedConditions;
        private CancellationTokenSource _editorLoadCts;
        private IInputElement _lastFocusedInput;
        private string _pendingCategoryId;
        private bool _descEditorReady;
        private string _pendingDescHtml;
        private bool _suppressTitleChanged;
        private SyncScheduler _subscribedScheduler;

        [DllImport("user32.dll", EntryPoint = "GetFocus")]
        private static extern IntPtr GetFocus();

        [DllImport("user32.dll", EntryPoint = "GetParent")]
        private static extern IntPtr GetParent(IntPtr hWnd);

        #endregion

        #region Picture Tab-sheet Support

        /// <summary>
        /// Fixed number of rows shown; pictures beyond index 23 stay in the model but get no row,
        /// and SavePicTabToModel never touches them because it only walks the panel's children.
        /// </summary>
        private const int PicTabSlotCount = 24;

        /// <summary>
        /// Discards and rebuilds the whole panel: the toggle bar as child 0, then one row per slot.
        /// SavePicTabToModel depends on this exact layout. With 3 pictures, rows 1–3 get text and
        /// rows 4–24 start empty.
        /// </summary>
        private void RefreshPicTab()
        {
            picTabPanel.Children.Clear();
            picTabPanel.Children.Add(BuildPicToggleBar());

            var pictures = _currentlyEditing?.Pictures ?? new List<Picture>();
            for (int i = 0; i < PicTabSlotCount; i++)
            {
                string value = "";
                if (i < pictures.Count)
                {
                    // The mode flag picks which of the two picture fields is shown; a null field
                    // shows as an empty box.
                    value = _picTabShowLocal
                        ? pictures[i].LocalPath ?? ""
                        : pictures[i].EbayUrl ?? "";
                }
                picTabPanel.Children.Add(BuildPicTabRow(i, value));
            }
        }

        /// <summary>
        /// The button for the active mode is drawn at full opacity and the other at half, so the
        /// pair doubles as a mode indicator.
        /// </summary>
        private UIElement BuildPicToggleBar()
        {
            var bar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };

            var localButton = new Button
            {
                Content = "📁  Local Path",
                Height = 26,
                Padding = new Thickness(12, 0, 12, 0),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = Cursors.Arrow,
                Style = (Style)FindResource("ToolbarButton"),
                Opacity = _picTabShowLocal ? 1.0 : 0.5
            };

            var urlButton = new Button
            {
                Content = "🌐  eBay URL",
                Height = 26,
                Padding = new Thickness(12, 0, 12, 0),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                Cursor = Cursors.Arrow,
                Style = (Style)FindResource("ToolbarButton"),
                Opacity = _picTabShowLocal ? 0.5 : 1.0
            };

            localButton.Click += (s, e) =>
            {
                // Clicking the button of the mode already shown does nothing.
                if (_picTabShowLocal) return;
                // Saving must happen before the flag flips: SavePicTabToModel writes box text into
                // the field chosen by the current flag, so flipping first would store the shown
                // URLs as local paths, or the reverse.
                SavePicTabToModel();
                _picTabShowLocal = true;
                RefreshPicTab();
            };

            urlButton.Click += (s, e) =>
            {
                if (!_picTabShowLocal) return;
                SavePicTabToModel();
                _picTabShowLocal = false;
                RefreshPicTab();
            };

            bar.Children.Add(localButton);
            bar.Children.Add(urlButton);
            return bar;
        }

        /// <summary>
        /// Lays out three columns: a 1-based number label, the text box and a browse button. The
        /// box is tinted light blue whenever it holds text, and the tint follows edits.
        /// </summary>
        private Grid BuildPicTabRow(int index, string value)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

            var label = new TextBlock
            {
                Text = (index + 1).ToString() + ".",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(label, 0);

            var urlBox = new TextBox
            {
                Text = value,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                Height = 26,
                Padding = new Thickness(6, 0, 6, 0),
                BorderBrush = new SolidColorBrush(Color.FromRgb(192, 212, 240)),
                BorderThickness = new Thickness(1),
                Background = string.IsNullOrEmpty(value)
                    ? Brushes.White
                    : new SolidColorBrush(Color.FromRgb(240, 248, 255))
            };
            Grid.SetColumn(urlBox, 1);

            urlBox.TextChanged += (s, e) =>
            {
                urlBox.Background = string.IsNullOrEmpty(urlBox.Text)
                    ? Brushes.White
                    : new SolidColorBrush(Color.FromRgb(240, 248, 255));
            };
            // Each focus loss writes every row back to the model, not only this one.
            urlBox.LostFocus += (s, e) => SavePicTabToModel();

            // In URL mode the button stays clickable but dimmed; clicking it only shows a hint
            // instead of a file dialog.
            var browseButton = new Button
            {
                Content = "…",
                Width = 26,
                Height = 26,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(0),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Arrow,
                Style = (Style)FindResource("ToolbarButton"),
                Opacity = _picTabShowLocal ? 1.0 : 0.35,
                ToolTip = _picTabShowLocal ? "Browse for an image file" : "Switch to Local Path mode to browse"
            };

            browseButton.Click += (s, e) =>
            {
                if (!_picTabShowLocal)
                {
                    MessageBox.Show("Switch to Local Path mode (📁 Local Path button) to browse for image files.",
                        "Browse", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dialog = new OpenFileDialog
                {
                    Title = "Select Image",
                    Filter = "Image Files|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp|All Files|*.*",
                    Multiselect = false
                };
                if (dialog.ShowDialog() == true)
                {
                    // Setting Text here fires TextChanged, which updates the tint, but not
                    // LostFocus, so the save is called explicitly.
                    urlBox.Text = dialog.FileName;
                    SavePicTabToModel();
                }
            };
            Grid.SetColumn(browseButton, 2);

            row.Children.Add(label);
            row.Children.Add(urlBox);
            row.Children.Add(browseButton);
            return row;
        }

        /// <summary>
        /// Maps panel child i to picture index i−1. Existing pictures get the current mode's field
        /// set, or cleared when the box is blank. Nonblank rows past the end of the list append a
        /// new Picture whose SortOrder is the slot. Example: with 2 pictures, text in row 5 appends
        /// a third picture with SortOrder 4. Nothing happens when no listing is being edited.
        /// </summary>
        private void SavePicTabToModel()
        {
            if (_currentlyEditing == null) return;

            // When Pictures is null a fresh list is used and assigned back to the listing below.
            var pictures = _currentlyEditing.Pictures ?? new List<Picture>();

            // Child 0 is the toggle bar; slot rows follow.
            for (int i = 1; i < picTabPanel.Children.Count; i++)
            {
                int slot = i - 1;
                // Only Grid rows hold slots; anything else in the panel is skipped.
                if (!(picTabPanel.Children[i] is Grid row)) continue;

                var box = row.Children.OfType<TextBox>().FirstOrDefault();
                if (box == null) continue;

                // Text is trimmed, so a whitespace-only box counts as empty and clears the field.
                string text = box.Text.Trim();
                if (slot < pictures.Count)
                {
                    if (_picTabShowLocal)
                        pictures[slot].LocalPath = string.IsNullOrEmpty(text) ? null : text;
                    else
                        pictures[slot].EbayUrl = string.IsNullOrEmpty(text) ? null : text;
                }
                else if (!string.IsNullOrEmpty(text))
                {
                    var picture = new Picture { SortOrder = slot };
                    if (_picTabShowLocal)
                        picture.LocalPath = text;
                    else
                        picture.EbayUrl = text;
                    pictures.Add(picture);
                }
            }

            // A picture is dropped only when both fields are empty. Clearing a URL therefore keeps
            // the picture if it still has a local path.
            int removed = pictures.RemoveAll(p => string.IsNullOrEmpty(p.LocalPath) && string.IsNullOrEmpty(p.EbayUrl));
            _currentlyEditing.Pictures = pictures;
            // The editor is marked changed on every call, even when no text differed.
            _hasEditorChanges = true;
            // Rows are rebuilt when entries were dropped so each box again matches its picture.
            if (removed > 0)
                RefreshPicTab();
        }

        #endregion

        #region CSV Import

        /// <summary>
        /// Async void click handler. Parse and save failures are each caught and shown in a message
        /// box, and lblStatus reports the current stage.
        /// </summary>
        private async void OnCreateByCsvAsync(object sender, RoutedEventArgs e)
        {
            var dialog = new CsvImportDialog { Owner = this };
            if (dialog.ShowDialog() != true) return;

            string filePath = dialog.SelectedFilePath;
            lblStatus.Text = "Importing CSV…";

            CsvImportResult result;
            try
            {
                var service = new CsvImportService();
                // Parsing runs on a thread-pool thread so the window stays responsive. The await
                // resumes on the UI thread, so the UI updates that follow are valid.
                result = await Task.Run(() => service.Import(filePath));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not read the CSV file:\n\n" + ex.Message, "Import Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                lblStatus.Text = "Import failed.";
                return;
            }

            // Zero successes with no errors means the file had no data rows. This is kept apart
            // from the all-rows-failed case handled further down.
            if (result.SuccessCount == 0 && !result.HasErrors)
            {
                MessageBox.Show("The file appears to be empty (no data rows found).", "Import",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                lblStatus.Text = "Ready";
                return;
            }

            // Unknown headers only produce a warning; the import carries on without those columns.
            if (result.UnknownHeaders.Count > 0)
            {
                string unknown = string.Join(", ", result.UnknownHeaders);
                MessageBox.Show("The following column header(s) were not recognised and will be ignored:\n\n" + unknown,
                    "Unknown Columns", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            if (result.SuccessCount == 0)
            {
                ShowImportErrors(result);
                lblStatus.Text = "Import failed — no valid rows.";
                return;
            }

            // With some bad rows, the user sees the counts and a preview and chooses whether to go
            // on. Answering No stops before anything is saved.
            if (result.HasErrors)
            {
                string preview = BuildErrorPreview(result, 8);
                var answer = MessageBox.Show(
                    $"{result.ErrorCount} row(s) had errors and will be skipped.\n" +
                    $"{result.SuccessCount} row(s) are ready to import.\n\n" +
                    preview + "\n\nContinue importing the valid rows?",
                    "Partial Import", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (answer != MessageBoxResult.Yes)
                {
                    lblStatus.Text = "Import cancelled.";
                    return;
                }
            }

            try
            {
                // Every imported row is stamped with the current user id before saving.
                foreach (var row in result.Rows)
                    row.UserID = _currentUserId;

                // Names are resolved to ids before the save so the stored rows carry policy ids.
                ResolveImportedPolicyIds(result.Rows);

                lblStatus.Text = $"Saving {result.SuccessCount} listing(s)…";
                // Listings are saved first. Pictures are then saved per row, keyed by that row's
                // ListingId, and only for rows that have at least one picture.
                await _listingRepo.SaveListingAsync(result.Rows);

                foreach (var row in result.Rows)
                {
                    if (row.Pictures != null && row.Pictures.Count > 0)
                        await _pictureRepo.SavePicturesAsync(row.ListingId, row.Pictures);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Import parsed OK but saving failed:\n\n" + ex.Message, "Save Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                lblStatus.Text = "Save failed.";
                return;
            }

            // After saving, the grid is reloaded and missing names are filled into the loaded
            // rows. Items.Refresh then redraws the rows so the filled names appear.
            await LoadListingAsync(CancellationToken.None);
            BackfillPolicyAndCategoryNames();
            listingGrid.Items.Refresh();

            lblStatus.Text = result.HasErrors
                ? $"Imported {result.SuccessCount} listing(s) — {result.ErrorCount} row(s) skipped."
                : $"Imported {result.SuccessCount} listing(s) from CSV.";

            // On a partial import the full error list is shown once more after saving.
            if (result.HasErrors)
                ShowImportErrors(result);
        }

        /// <summary>
        /// Inverts each combo lookup into a case-insensitive name-to-id map. An id is filled only
        /// when it is missing and the row's nonblank name matches an entry. Example: the name "free
        /// shipping" matches an item whose content is "Free Shipping" and whose tag is 42, so the
        /// id becomes 42. Unmatched names leave the id null.
        /// </summary>
        private void ResolveImportedPolicyIds(IEnumerable<ListingRow> rows)
        {
            var shippingByName = BuildComboLookup(cmbShipping)
                .ToDictionary(x => x.Value, x => x.Key, StringComparer.OrdinalIgnoreCase);
            var paymentByName = BuildComboLookup(cmbPayment)
                .ToDictionary(x => x.Value, x => x.Key, StringComparer.OrdinalIgnoreCase);
            var returnByName = BuildComboLookup(cmbReturns)
                .ToDictionary(x => x.Value, x => x.Key, StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows)
            {
                if (!row.ShippingPolicyId.HasValue && !string.IsNullOrWhiteSpace(row.ShippingPolicyName)
                    && shippingByName.TryGetValue(row.ShippingPolicyName, out long shippingId))
                    row.ShippingPolicyId = shippingId;

                if (!row.PaymentPolicyId.HasValue && !string.IsNullOrWhiteSpace(row.PaymentPolicyName)
                    && paymentByName.TryGetValue(row.PaymentPolicyName, out long paymentId))
                    row.PaymentPolicyId = paymentId;

                if (!row.ReturnPolicyId.HasValue && !string.IsNullOrWhiteSpace(row.ReturnPolicyName)
                    && returnByName.TryGetValue(row.ReturnPolicyName, out long returnId))
                    row.ReturnPolicyId = returnId;
            }
        }

        /// <summary>
        /// Does the reverse for rows already in the grid: where an id is set but its name is empty,
        /// the name comes from the matching combo item, or becomes null when the id is not listed.
        /// Store category names are filled as full paths from the category cache; with no cache,
        /// none are filled.
        /// </summary>
        private void BackfillPolicyAndCategoryNames()
        {
            var shippingNames = BuildComboLookup(cmbShipping);
            var paymentNames = BuildComboLookup(cmbPayment);
            var returnNames = BuildComboLookup(cmbReturns);

            var catById = _storeCategoriesCache != null
                ? _storeCategoriesCache.ToDictionary(c => c.CategoryId)
                : new Dictionary<string, EbayCategory>();

            // Walks ParentId links upward, putting each name in front, and stops at an empty or
            // unknown parent. Example: "Shoes" whose parent is "Clothing" gives "Clothing ›
            // Shoes".
            string GetFullPath(EbayCategory cat)
            {
                var parts = new List<string>();
                var current = cat;
                while (current != null)
                {
                    parts.Insert(0, current.CategoryName);
                    current = !string.IsNullOrEmpty(current.ParentId) && catById.ContainsKey(current.ParentId)
                        ? catById[current.ParentId]
                        : null;
                }
                return string.Join(" › ", parts);
            }

            foreach (var item in listingGrid.Items)
            {
                if (!(item is ListingRow row)) continue;

                if (row.ShippingPolicyId.HasValue && string.IsNullOrEmpty(row.ShippingPolicyName))
                    row.ShippingPolicyName = shippingNames.TryGetValue(row.ShippingPolicyId.Value, out var shipping) ? shipping : null;

                if (row.PaymentPolicyId.HasValue && string.IsNullOrEmpty(row.PaymentPolicyName))
                    row.PaymentPolicyName = paymentNames.TryGetValue(row.PaymentPolicyId.Value, out var payment) ? payment : null;

                if (row.ReturnPolicyId.HasValue && string.IsNullOrEmpty(row.ReturnPolicyName))
                    row.ReturnPolicyName = returnNames.TryGetValue(row.ReturnPolicyId.Value, out var returns) ? returns : null;

                // Only rows with a category id, no category name, and an id found in the cache get
                // a path.
                if (!string.IsNullOrEmpty(row.StoreCategoryId) && string.IsNullOrEmpty(row.StoreCategoryName)
                    && catById.TryGetValue(row.StoreCategoryId, out var category))
                    row.StoreCategoryName = GetFullPath(category);
            }
        }

        /// <summary>
        /// Includes only ComboBoxItem entries whose Tag is a long; other items are skipped. A null
        /// combo gives an empty map, a later duplicate id overwrites an earlier one, and null
        /// content becomes an empty string.
        /// </summary>
        private static Dictionary<long, string> BuildComboLookup(ComboBox combo)
        {
            var lookup = new Dictionary<long, string>();
            if (combo == null) return lookup;

            foreach (var item in combo.Items)
            {
                if (item is ComboBoxItem comboItem && comboItem.Tag is long id)
                    lookup[id] = comboItem.Content?.ToString() ?? string.Empty;
            }
            return lookup;
        }

        /// <summary>
        /// Lists each error ordered by its key, the row number shown in the message.
        /// </summary>
        private static void ShowImportErrors(CsvImportResult result)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{result.ErrorCount} row(s) were skipped due to errors:\n");
            foreach (var error in result.Errors.OrderBy(x => x.Key))
                sb.AppendLine($"  Row {error.Key}: {error.Value}");

            MessageBox.Show(sb.ToString(), "Import Errors", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        #endregion
    }
}
