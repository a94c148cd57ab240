/*
 * Builds and reads the item-specifics editor rows, loads pages of listings into the grid, and
 * handles grid selection and drag-selection. Each specifics row is a Border holding a three-column
 * Grid: the editor sits in column 1 with the specific's name in its Tag, and
 * CollectSpecificsFromGrid and the remove button depend on that layout. Edits in a row pass
 * through change handlers to FlushSpecificsToModel. That method serializes the grid into JSON and
 * marks the active listing dirty only when the JSON differs as a dictionary from what is stored.
 * Listing loads and selection changes share _currentlyEditing, _hasEditorChanges, _isRefreshing
 * and several cancellation sources. Selection handling saves the previous row before loading the
 * next one, and it queues selection events that arrive while it is awaiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Calrator;
using Calrator.Models;
using ZenriDex;

namespace ZenriDex
{
    public partial class MainWindow
    {
        // ─────────────────────────────────────────────────────────────────────────────
        // ITEM SPECIFICS GRID
        // ─────────────────────────────────────────────────────────────────────────────

        private UIElement BuildSpecificRow(CategorySpecific spec, string currentValue, bool alternate)
        {
            // Each row is a Border whose Child is a Grid; CollectSpecificsFromGrid only looks at
            // Border children of SpecificsHost that contain a Grid, so changing this nesting stops
            // the row's value from being collected.
            Border shell = new Border
            {
                Background = new SolidColorBrush(alternate ? Color.FromRgb(244, 246, 248) : Colors.White),
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(4, 3, 4, 3)
            };

            // Column 0 is a fixed 200px label, column 1 is the star-sized editor, and column 2 is
            // a 28px slot for the 22px remove button.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

            StackPanel labelPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };

            // Required specifics get a semi-bold green label; the name is repeated as a tooltip
            // because long names are cut off with an ellipsis at 200px.
            labelPanel.Children.Add(new TextBlock
            {
                Text = spec.Name,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                FontWeight = spec.Required ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = new SolidColorBrush(spec.Required
                    ? Color.FromRgb(26, 122, 58)
                    : Color.FromRgb(48, 48, 72)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = spec.Name
            });

            // A MaxValues of 0 or less, or int.MaxValue, is shown as "unlimited". For example,
            // MinValues 1 and MaxValues 0 render "(Min:1, Max:unlimited)", while MaxValues 3
            // renders "(Min:1, Max:3)".
            string maxLabel = spec.MaxValues >= int.MaxValue || spec.MaxValues <= 0
                ? "unlimited"
                : spec.MaxValues.ToString();
            labelPanel.Children.Add(new TextBlock
            {
                Text = $"(Min:{spec.MinValues}, Max:{maxLabel})",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(160, 160, 184))
            });

            Grid.SetColumn(labelPanel, 0);
            grid.Children.Add(labelPanel);

            // Value entry — combo if recommended values exist, plain text otherwise
            double editorFontSize = SettingsService.Instance.GetEditorFontSizeValue();
            // Both branches below set Tag to spec.Name, because collection reads the specific's
            // name from the editor's Tag and not from the label.
            FrameworkElement valueEditor;

            // A combo is used only when the spec has at least one recommended value; an empty list
            // falls through to a plain TextBox.
            if (spec.RecommendedValues.Count > 0)
            {
                // Height grows with the configured font but never drops below 24: a font size of
                // 12 gives max(24, 23) = 24, and 16 gives 27.
                ComboBox comb = new ComboBox
                {
                    IsEditable = spec.IsFreeText,   // open combo accepts free typing
                    IsTextSearchEnabled = true,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = editorFontSize,
                    Height = Math.Max(24, editorFontSize + 11),
                    Tag = spec.Name,
                    VerticalContentAlignment = VerticalAlignment.Center
                };

                // Blank entry first
                comb.Items.Add(new ComboBoxItem { Content = "", Tag = "" });

                // The recommended values follow the blank item, so index 0 is always the blank
                // choice; OnRemoveSpecificClick relies on SelectedIndex 0 meaning "cleared".
                foreach (string val in spec.RecommendedValues)
                    comb.Items.Add(new ComboBoxItem { Content = val, Tag = val });

                // Set current value
                if (!string.IsNullOrEmpty(currentValue))
                {
                    // The stored value is matched against item Content by exact, case-sensitive
                    // string comparison, and the first match is selected.
                    bool found = false;
                    foreach (ComboBoxItem item in comb.Items)
                    {
                        if (item.Content?.ToString() == currentValue)
                        {
                            comb.SelectedItem = item;
                            found = true;
                            break;
                        }
                    }
                    // A value missing from the list is shown only on an editable combo, through
                    // its Text. On a non-editable combo nothing is selected, and the grid reads
                    // back an empty value for this row.
                    if (!found && spec.IsFreeText)
                        comb.Text = currentValue;
                }

                // The handlers are attached only after the initial value is set, so populating the
                // row does not raise a flush from this control.
                comb.SelectionChanged += OnSpecificValueChanged;
                // Typing into an editable combo changes its inner text box without raising
                // SelectionChanged; TextChanged bubbles up from that text box, so it is caught
                // here on the combo.
                if (spec.IsFreeText)
                    comb.AddHandler(TextBox.TextChangedEvent,
                        new TextChangedEventHandler(OnSpecificComboTextChanged));

                valueEditor = comb;
            }
            else
            {
                // The initial Text is assigned before the TextChanged handler is attached at the
                // next step, so building the row does not count as an edit.
                TextBox txt = new TextBox
                {
                    Text = currentValue,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = editorFontSize,
                    Height = Math.Max(24, editorFontSize + 11),
                    Tag = spec.Name,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(200, 200, 210)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(4, 0, 4, 0)
                };
                txt.TextChanged += OnSpecificTextChanged;
                valueEditor = txt;
            }

            // Column 1 is the only column that CollectSpecificsFromGrid and OnRemoveSpecificClick
            // scan for editors.
            Grid.SetColumn(valueEditor, 1);
            grid.Children.Add(valueEditor);

            // Remove button — clears the value of this row.
            Button removeBtn = new Button
            {
                Content = "−",
                Width = 22,
                Height = 22,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.White),
                Background = new SolidColorBrush(Color.FromRgb(224, 80, 80)),
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Tag = spec.Name,
                ToolTip = "Clear this value"
            };
            // The click handler finds its row through the button's Parent and not through this
            // Tag, so the button must stay a direct child of the row Grid.
            removeBtn.Click += OnRemoveSpecificClick;

            Grid.SetColumn(removeBtn, 2);
            grid.Children.Add(removeBtn);

            // The returned shell is what SpecificsHost is expected to hold for
            // CollectSpecificsFromGrid to read it.
            shell.Child = grid;
            return shell;
        }

        // Clears the value for a single specific and pushes the cleared state into the model.
        private void OnRemoveSpecificClick(object sender, RoutedEventArgs e)
        {
            // Clicks during an editor load are ignored entirely, so no editor is cleared.
            if (_editorLoading) return;
            Button btn = sender as Button;
            // The button's Parent is the row Grid it was added to. Anything else yields null and
            // the click does nothing.
            Grid row = btn?.Parent as Grid;
            if (row == null) return;

            // Clear the value editor for this row.
            foreach (UIElement child in row.Children)
            {
                // Column 0 holds the label panel and column 2 holds this button, so only column-1
                // children are reset.
                if (Grid.GetColumn(child) != 1) continue;
                if (child is ComboBox combo)
                {
                    // SelectionChanged is detached while the combo is reset, so the reset does not
                    // flush through that event; the explicit flush after the loop writes the
                    // result.
                    combo.SelectionChanged -= OnSpecificValueChanged;
                    // Index 0 is the blank item added first in BuildSpecificRow.
                    combo.SelectedIndex = 0;
                    // Editable combos are read through Text during collection, so Text must be
                    // emptied as well as the selection.
                    if (combo.IsEditable) combo.Text = "";
                    combo.SelectionChanged += OnSpecificValueChanged;
                }
                else if (child is TextBox txt)
                {
                    // The TextChanged handler is detached for the same reason as the combo's
                    // SelectionChanged handler.
                    txt.TextChanged -= OnSpecificTextChanged;
                    txt.Text = "";
                    txt.TextChanged += OnSpecificTextChanged;
                }
            }

            // The flush runs after the editor is cleared, so the empty value drops out of the
            // collected dictionary. If the stored JSON is already equivalent, nothing is marked
            // dirty.
            FlushSpecificsToModel();
        }

        /// <summary>Collects the currently rendered grid values into a specifics dictionary.</summary>
        // Reads SpecificsHost's live children and builds the spec-name → value dictionary.
        public Dictionary<string, string> CollectSpecificsFromGrid()
        {
            // Keys ignore case, so two rows whose names differ only in case produce one entry, and
            // the later row in display order wins.
            Dictionary<string, string> dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            StackPanel list = SpecificsHost;
            // A missing host yields an empty dictionary, which SerializeSpecifics turns into null.
            if (list == null) return dic;

            // Only Border children are read; any other element placed in the host is skipped.
            foreach (Border row in list.Children.OfType<Border>())
            {
                if (!(row.Child is Grid grid)) continue;
                foreach (UIElement child in grid.Children)
                {
                    if (Grid.GetColumn(child) != 1) continue;
                    string name = null;
                    string val = null;
                    if (child is ComboBox combo)
                    {
                        name = combo.Tag?.ToString();
                        // Editable combos are read through Text, which holds both typed and picked
                        // values. Non-editable combos use the selected item's Content, or "" when
                        // nothing is selected.
                        val = combo.IsEditable
                            ? combo.Text
                            : (combo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
                    }
                    else if (child is TextBox txt)
                    {
                        name = txt.Tag?.ToString();
                        val = txt.Text;
                    }
                    // Empty names and empty values are left out, so a cleared row disappears from
                    // the dictionary instead of being stored as "". For example, Brand=X with an
                    // empty Color collects as {Brand: X}.
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(val))
                        dic[name] = val;
                }
            }
            return dic;
        }

        // Writes the current grid values back into the active listing and marks it unsaved
        // when they differ from what it already holds.
        private void FlushSpecificsToModel()
        {
            // This guard keeps the editor's own population, and the state with no listing
            // selected, from writing JSON or setting dirty flags.
            if (_currentlyEditing == null || _editorLoading) return;
            string json = SerializeSpecifics(CollectSpecificsFromGrid());
            // If the stored and collected specifics match as dictionaries, nothing is written and
            // the listing stays clean.
            if (SpecificsJsonEquivalent(_currentlyEditing.ItemSpecificsJson, json)) return;
            _currentlyEditing.ItemSpecificsJson = json;
            // The editor flag, the row's IsDirty and the subtitle are set together.
            // OnGridSelectionChanged reads _hasEditorChanges to decide whether to auto-save.
            _hasEditorChanges = true;
            _currentlyEditing.IsDirty = true;
            lblSubtitle.Text = "● Unsaved changes";
        }

        // Compares as dictionaries rather than raw strings so key order does not matter and a
        // semantically-identical edit does not mark the item dirty.
        private bool SpecificsJsonEquivalent(string leftJson, string rightJson)
        {
            // Null, blank or malformed JSON parses to an empty dictionary, so a stored null and a
            // grid with no values compare as equal.
            Dictionary<string, string> left = ParseSpecificsJson(leftJson);
            Dictionary<string, string> right = ParseSpecificsJson(rightJson);
            // A different number of keys means a difference, and the loop is skipped.
            if (left.Count != right.Count) return false;

            foreach (KeyValuePair<string, string> kv in left)
            {
                // These parsed dictionaries use the default case-sensitive comparer, so keys
                // "brand" and "Brand" count as different here.
                if (!right.TryGetValue(kv.Key, out var otherValue)) return false;
                // Values are compared ordinally, with null treated as "".
                if (!string.Equals(kv.Value ?? "", otherValue ?? "", StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        // Serializes the specifics dictionary to the JSON shape stored on the Item row.
        public string SerializeSpecifics(Dictionary<string, string> values)
        {
            // Null or empty input returns null instead of "{}", so a listing with no specifics
            // stores null.
            if (values == null || values.Count == 0) return null;
            // The dictionary is written as a flat JSON object of name-to-value strings, the shape
            // ParseSpecificsJson reads back.
            return Newtonsoft.Json.JsonConvert.SerializeObject(values);
        }

        // Restores the dictionary shape from the stored JSON. Catches malformed strings and treats them
        // as an empty dictionary so a single bad row cannot fail the whole editor load.
        private Dictionary<string, string> ParseSpecificsJson(string json)
        {
            // A null or whitespace-only string returns a new empty dictionary without calling the
            // deserializer.
            if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, string>();
            try
            {
                // The JSON literal null deserializes to null, which is replaced with an empty
                // dictionary so callers never receive null.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(json)
                       ?? new Dictionary<string, string>();
            }
            catch { return new Dictionary<string, string>(); }
        }

        // Updates the status line: hidden for an empty message, error colour when isError is set.
        private void SetSpecificsStatus(string message, bool isError)
        {
            // The call does nothing when the label is absent.
            TextBlock lbl = SpecificsStatusLabel;
            if (lbl == null) return;
            if (string.IsNullOrEmpty(message))
            {
                // An empty message collapses the label and leaves its previous text and colour
                // untouched.
                lbl.Visibility = Visibility.Collapsed;
                return;
            }
            lbl.Text = message;
            // Red is used for errors and a muted grey-blue for information.
            lbl.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(192, 57, 43)
                : Color.FromRgb(80, 80, 104));
            lbl.Visibility = Visibility.Visible;
        }

        // Wires the individual grid controls back into the dirty flag so the user's in-grid edits are
        // carried forward when they switch listings or hit Save.
        private void OnSpecificTextChanged(object sender, TextChangedEventArgs e)
        {
            // All three change handlers only forward to FlushSpecificsToModel; this early return
            // repeats that method's own guard.
            if (_editorLoading || _currentlyEditing == null) return;
            FlushSpecificsToModel();
        }

        // Same flush path as the textbox handler, but bound to ComboBox selection events.
        private void OnSpecificValueChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_editorLoading || _currentlyEditing == null) return;
            FlushSpecificsToModel();
        }

        // Same flush path, bound to text typed into an editable ComboBox.
        private void OnSpecificComboTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_editorLoading || _currentlyEditing == null) return;
            FlushSpecificsToModel();
        }

        // Grid-header cell helper for the Specifics tab so columns feel consistent with the listing grid.
        private void AddHeaderCell(Grid grid, string text, int column)
        {
            // The header text is placed in the given column of the caller's Grid, with the same
            // font and colour as the specifics labels' secondary text.
            TextBlock tb = new TextBlock
            {
                Text = text,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(80, 80, 104)),
                Margin = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(tb, column);
            grid.Children.Add(tb);
        }

        // Generic condition IDs and their display names.
        private static Dictionary<int, string> GenericConditions()
        {
            // A new dictionary is built on every call, so a caller that changes the result does
            // not affect other callers.
            return new Dictionary<int, string>
            {
                { 1000, "New" },
                { 1500, "New other (see details)" },
                { 1750, "New with defects" },
                { 2000, "Manufacturer refurbished" },
                { 2500, "Seller refurbished" },
                { 2750, "Like New" },
                { 3000, "Used" },
                { 4000, "Very Good" },
                { 5000, "Good" },
                { 6000, "Acceptable" },
                { 7000, "For parts or not working" }
            };
        }

        // ─────────────────────────────────────────────────────────────────────────────
        // ROW STATE
        // ─────────────────────────────────────────────────────────────────────────────

        private static bool IsEditable(ListingRow row)
        {
            // A null row is never editable. A null Status is checked as "", so a row is editable
            // unless its status appears in _nonEditableStatuses.
            if (row == null) return false;
            return !_nonEditableStatuses.Contains(row.Status ?? "");
        }

        private static bool ShouldShowUnsyncedAmber(ListingRow row)
        {
            // A null row gives false, so no amber styling is applied.
            return row?.IsActiveUnsynced ?? false;
        }

        private void RepaintAllRowStyles()
        {
        }

        private void EnsureUnsyncedRepaintHook()
        {
            // Only the flag is set here. LoadListingAsync calls this at the start of every load.
            _unsyncedRepaintHooked = true;
        }

        // ─────────────────────────────────────────────────────────────────────────────
        // LISTING LOADING
        // ─────────────────────────────────────────────────────────────────────────────

        private async Task LoadListingAsync(CancellationToken token = default(CancellationToken))
        {
            // The previous load is cancelled first. The token parameter is then replaced with the
            // new source's token, so this load is cancelled only by a later LoadListingAsync or by
            // ClearInventoryForAccountSwitch.
            EnsureUnsyncedRepaintHook();
            _loadingCts?.Cancel();
            _loadingCts = new CancellationTokenSource();
            token = _loadingCts.Token;

            lblStatus.Text = "Loading...";

            try
            {
                // Whitespace-only search text counts as no search; any other text is trimmed.
                string search = string.IsNullOrWhiteSpace(txtSearch.Text) ? null : txtSearch.Text.Trim();
                // The defaults are "Title" and "Contains" when no dropdown item is selected. The
                // folder filter applies only without search text, so a search runs across all
                // folders.
                FilterCriteria criteria = new FilterCriteria
                {
                    SearchText = search,
                    SearchField = (cmbSearchField.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Title",
                    SearchOperator = (cmbSearchOperator.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Contains",
                    FolderWhereClause = string.IsNullOrWhiteSpace(search) ? _currentFolder?.SQLWhereClause : null,
                    SortColumn = _sortColumn,
                    SortAscending = _sortAscending
                };

                // When advanced conditions are active, the basic search text and folder filter
                // step aside so they are not combined with the multi-condition query.
                if (_activeAdvancedConditions != null && _activeAdvancedConditions.Count > 0)
                {
                    criteria.AdvancedConditions = _activeAdvancedConditions;
                    criteria.SearchText = null;
                    criteria.FolderWhereClause = null;
                }

                // The total is fetched before the page so that _currentPage can be clamped to a
                // page that exists.
                _totalCount = await _listingRepo.GetTotalCountAsync(criteria);
                // After each await, a superseded load returns before it touches any grid or editor
                // state.
                if (token.IsCancellationRequested) return;

                // The page is clamped to the range 1..MaxPage(): page 7 with MaxPage 3 becomes 3,
                // and a MaxPage of 0 still gives page 1.
                _currentPage = Math.Max(1, Math.Min(_currentPage, MaxPage()));
                // The offset is zero-based; for example, page 3 with a page size of 50 skips 100
                // rows.
                int offset = (_currentPage - 1) * _pageSize;

                List<ListingRow> list = await _listingRepo.GetListingAsync(criteria, offset, _pageSize);
                if (token.IsCancellationRequested) return;

                _currentListing = list.ToList();
                // The map goes from ListingId to position on the current page. Drag-select uses it
                // to turn two rows into an index range.
                _listingIndexMap.Clear();
                for (int i = 0; i < _currentListing.Count; i++)
                    _listingIndexMap[_currentListing[i].ListingId] = i;

                // While _isRefreshing is set, OnGridSelectionChanged ignores the SelectionChanged
                // events raised by resetting ItemsSource; the finally block clears it even if the
                // assignment throws.
                _isRefreshing = true;
                try
                {
                    // Always reassign ItemsSource with a fresh list so the grid never keeps showing stale rows.
                    listingGrid.ItemsSource = null;
                    listingGrid.ItemsSource = _currentListing;
                }
                finally { _isRefreshing = false; }

                // LAST-CLICKED-ROW RESTORE
                // Find the previously edited listing in the reloaded page and re-load the editor from it.
                if (_currentListing.Count == 0)
                {
                    // An empty page clears the editor, even if a listing was being edited before.
                    _currentlyEditing = null;
                    await LoadListingIntoEditorAsync(null);
                }
                else if (_currentlyEditing != null)
                {
                    // Reloaded rows are new objects, so the edited listing is matched by
                    // ListingId. _currentlyEditing is then pointed at the new object, so later
                    // flushes write to the row the grid shows.
                    ListingRow stillThere = _currentListing.FirstOrDefault(r => r.ListingId == _currentlyEditing.ListingId);
                    if (stillThere != null)
                    {
                        _currentlyEditing = stillThere;
                        listingGrid.SelectedItem = stillThere;
                        listingGrid.ScrollIntoView(stillThere);
                        await LoadListingIntoEditorAsync(stillThere);
                    }
                    else
                    {
                        // If the edited listing is not on this page, the editor is emptied.
                        _currentlyEditing = null;
                        await LoadListingIntoEditorAsync(null);
                    }
                }

                // Row numbers count across pages: page 2 with a page size of 50 numbers rows 51 to
                // 100.
                int rowNumBase = (_currentPage - 1) * _pageSize;
                for (int i = 0; i < _currentListing.Count; i++)
                    _currentListing[i].RowNumber = rowNumBase + i + 1;

                UpdatePageDisplay();
                // N0 formats both counts with group separators and no decimals, for example
                // "Showing 50 of 1,234 listings".
                lblStatus.Text = $"Showing {_currentListing.Count:N0} of {_totalCount:N0} listings";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure is shown only in the status line; the grid keeps whatever it
                // showed before.
                lblStatus.Text = "Error: " + ex.Message;
            }
        }

        // Resets the in-memory listing, grid, and editor fields when the user switches accounts.
        private void ClearInventoryForAccountSwitch()
        {
            // The in-flight page load and any pending search debounce are cancelled, so a load
            // still awaiting returns at its next cancellation check and does not repopulate the
            // grid.
            _loadingCts?.Cancel();
            _searchDebounceCts?.Cancel();

            _currentListing = new List<ListingRow>();
            _listingIndexMap.Clear();
            _currentlyEditing = null;
            _dragSelectAnchor = null;
            _hasEditorChanges = false;
            _currentPage = 1;
            _totalCount = 0;
            // Clearing the selection and ItemsSource raises SelectionChanged; _isRefreshing makes
            // OnGridSelectionChanged ignore those events, so no auto-save or editor load runs
            // during the reset.
            _isRefreshing = true;
            try
            {
                listingGrid.SelectedItems.Clear();
                listingGrid.SelectedItem = null;
                listingGrid.ItemsSource = null;
            }
            finally
            {
                _isRefreshing = false;
            }

            // The editor fields are cleared after the grid, once _currentlyEditing is already
            // null.
            ClearEditorFields();
            UpdatePageDisplay();
        }

        // ─────────────────────────────────────────────────────────────────────────────
        // INITIAL LOAD
        // ─────────────────────────────────────────────────────────────────────────────

        private async Task InitializeDataAsync()
        {
            // The columns and the search-field dropdown are built before the first load, because
            // LoadListingAsync reads the dropdown's selected item.
            BuildGridColumns();
            BuildSearchFieldDropdown();
            LoadFolderTree();

            await UpdateErrorBadgeAsync();

            // If no folder is selected yet, the first top-level folder is selected before the
            // first load.
            if (folderTree.SelectedItem == null && folderTree.Items.Count > 0)
            {
                if (folderTree.Items[0] is TreeViewItem item)
                    item.IsSelected = true;
            }

            // The first page is loaded before the inventory tab is opened.
            await LoadListingAsync();
            OpenInventoryTabOnStartup();
        }

        // ─────────────────────────────────────────────────────────────────────────────
        // GRID SELECTION
        // ─────────────────────────────────────────────────────────────────────────────

        private SelectionChangedEventArgs _pendingSelectionArgs;

        /// <summary>
        /// This is an async void event handler. _isProcessingSelection and _pendingSelectionArgs
        /// together make selection runs happen one at a time.
        /// </summary>
        private async void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting ItemsSource raises SelectionChanged; ignore those events while the grid is refreshing.
            if (_isRefreshing) return;
            // This handler awaits, so a selection change raised during its own awaits would
            // otherwise re-enter and run a second save and load at the same time; it is kept and
            // processed once the current run finishes.
            if (_isProcessingSelection)
            {
                // Only the latest queued event is kept, and earlier queued ones are overwritten.
                // Cancelling _editorLoadCts ends the current run's 150 ms debounce early.
                _pendingSelectionArgs = e;
                _editorLoadCts?.Cancel();
                return;
            }
            _isProcessingSelection = true;

            try
            {
                // STEP 1 — If the user clicked a single row without Ctrl/Shift, collapse any prior
                // multi-selection back to just this row FIRST, before the Step 2 save awaits.
                bool isMultiKey = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
                // The added rows are cast to ListingRow, so the grid must contain only ListingRow
                // items.
                List<ListingRow> newItems = e.AddedItems.Cast<ListingRow>().ToList();
                // A plain click that adds exactly one row replaces any multi-selection and makes
                // that row the drag anchor.
                if (!isMultiKey && newItems.Count == 1)
                {
                    listingGrid.SelectedItems.Clear();
                    listingGrid.SelectedItems.Add(newItems[0]);
                    _dragSelectAnchor = newItems[0];
                    listingGrid.ScrollIntoView(newItems[0]);
                }

                // STEP 2 — AutoSave the previous edited row BEFORE loading the newly selected one, so
                // whatever the user typed gets persisted before it's overwritten in the editor.
                // Skipped when the previously selected row is not editable.
                if (_currentlyEditing != null && _hasEditorChanges && IsEditable(_currentlyEditing))
                {
                    // The row is captured because _currentlyEditing can change while the save is
                    // awaited.
                    ListingRow itemToSave = _currentlyEditing;
                    // The flag is cleared before the awaits and set back to true only if the save
                    // throws.
                    _hasEditorChanges = false;
                    try
                    {
                        await PushEditorToModel(itemToSave);
                        await AutoSaveAsync(itemToSave);
                    }
                    catch (Exception ex)
                    {
                        // On failure, the status shows the error and the grid reselects the row
                        // that failed, with _isRefreshing set so this does not re-enter. The run
                        // then returns without loading the clicked row.
                        _hasEditorChanges = true;
                        lblStatus.Text = "Auto-save failed: " + ex.Message;
                        ListingRow failedRow = _currentListing.FirstOrDefault(r => r.ListingId == itemToSave.ListingId);
                        _isRefreshing = true;
                        try
                        {
                            listingGrid.SelectedItems.Clear();
                            if (failedRow != null) listingGrid.SelectedItems.Add(failedRow);
                        }
                        finally { _isRefreshing = false; }
                        return;
                    }

                    // If the save triggered a grid refresh, restore the selection
                    if (!isMultiKey && newItems.Count == 1 && _pendingSelectionArgs == null)
                    {
                        listingGrid.SelectedItems.Clear();
                        listingGrid.SelectedItems.Add(newItems[0]);
                    }
                }

                // STEP 3 — Now that the prev save has been flushed, load the newly selected row. The
                // multi-select bulk-edit case skips the editor load entirely.
                List<ListingRow> selected = listingGrid.SelectedItems.Cast<ListingRow>().ToList();

                // With nothing selected, the editor is re-enabled and emptied.
                if (selected.Count == 0)
                {
                    _currentlyEditing = null;
                    editorPanel.IsEnabled = true;
                    await LoadListingIntoEditorAsync(null);
                }
                else if (selected.Count == 1)
                {
                    // _currentlyEditing is set immediately, before the debounce completes, so a
                    // queued run that saves next time sees this row.
                    _currentlyEditing = selected[0];
                    // Cancel any pending editor load, then start a fresh debounce window.
                    _editorLoadCts?.Cancel();
                    // Each single selection cancels the previous 150 ms delay. When the arrow keys
                    // are held down, only the last row's editor load runs.
                    _editorLoadCts = new CancellationTokenSource();
                    var cts = _editorLoadCts;
                    try
                    {
                        await Task.Delay(150, cts.Token);
                        if (!cts.IsCancellationRequested)
                        {
                            await LoadListingIntoEditorAsync(selected[0]);
                            // The pictures tab is refreshed only when it is the visible editor
                            // tab.
                            if (editorTabs.SelectedItem == tabPictures) RefreshPicTab();

                            // The panel is disabled for rows whose status is in
                            // _nonEditableStatuses, and the subtitle shows that status.
                            bool isEditable = IsEditable(selected[0]);
                            editorPanel.IsEnabled = isEditable;
                            if (!isEditable)
                                lblSubtitle.Text = "Read-only — listing is " + selected[0].Status + " and can no longer be revised";
                        }
                    }
                    catch (OperationCanceledException) { } // Another selection came in — discard
                }
                else
                {
                    // When two or more rows are selected, the editor is cleared and disabled, and
                    // the subtitle shows the count.
                    _currentlyEditing = null;
                    ClearEditorFields();
                    editorPanel.IsEnabled = false;
                    lblSubtitle.Text = $"{selected.Count} items selected — use Bulk Edit";
                }
            }
            finally
            {
                // The flag is released before a queued event is replayed, so the replay runs as a
                // normal, non-queued run.
                _isProcessingSelection = false;
                UpdateEbayButtonStates();
                SelectionChangedEventArgs pending = _pendingSelectionArgs;
                _pendingSelectionArgs = null;
                // The replay uses the most recent queued event only, and it runs synchronously up
                // to its first await.
                if (pending != null) OnGridSelectionChanged(sender, pending);
            }
        }

        private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // When the editor panel is closed, a double-click only opens it. When it is open, the
            // debounce is cancelled and the row loads straight away without being awaited.
            if (listingGrid.SelectedItem is ListingRow row)
            {
                if (!_editorPanelOpen)
                {
                    ToggleEditorPanel();
                    return;
                }
                _editorLoadCts?.Cancel();
                _ = LoadListingIntoEditorAsync(row);
            }
        }

        // ─────────────────────────────────────────────────────────────────────────────
        // DRAG SELECT (MOUSE ENTER)
        // ─────────────────────────────────────────────────────────────────────────────

        private void ListViewItem_MouseEnter(object sender, MouseEventArgs e)
        {
            // Drag-selection acts only while the left button is held, _isDragSelecting is set, and
            // an anchor row exists.
            if (e.LeftButton == MouseButtonState.Pressed && _isDragSelecting && _dragSelectAnchor != null)
            {
                ListViewItem item = sender as ListViewItem;
                ListingRow row = item?.DataContext as ListingRow;
                if (row == null) return;

                // If either the anchor or the hovered row is not on the current page, the
                // selection is left unchanged.
                if (_listingIndexMap.TryGetValue(_dragSelectAnchor.ListingId, out var anchorIdx) &&
                    _listingIndexMap.TryGetValue(row.ListingId, out var currentIdx))
                {
                    // The range is inclusive in either direction: anchor index 5 and hovered index
                    // 2 select rows 2 through 5.
                    int start = Math.Min(anchorIdx, currentIdx);
                    int end = Math.Max(anchorIdx, currentIdx);

                    listingGrid.SelectedItems.Clear();
                    for (int i = start; i <= end; i++)
                        listingGrid.SelectedItems.Add(_currentListing[i]);
                }
            }
        }
    }
}
