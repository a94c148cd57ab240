/*
 * Lets the user pick one eBay category from a tree read once from the EbayCategories table, by
 * browsing it as side-by-side columns, searching it by name or jumping to it by numeric ID. After
 * the window loads, LoadCategoriesAsync fills the in-memory lookups and BuildFirstColumn shows the
 * top level. Every later path (column clicks, search-result clicks, ID jumps, preselection) ends
 * in SetSelection, which copies the chosen node into the public Selected* properties that the
 * caller reads. The columns list, the columnsPanel children and _selectionPath are kept in step:
 * column i shows the children of _selectionPath[i-1], and rebuilding any column discards all
 * columns to its right. Select and Cancel close the window with a dialog result.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace ZenriDex
{
    /// <summary>
    /// eBay category picker with:
    /// - Miller columns drill-down (click to expand, breadcrumb updates to full path)
    /// - Text search across all categories (shows full path in results)
    /// - Jump by category ID
    /// - Supports preselecting an existing category
    /// </summary>
    public partial class EbayCategoryPickerWindow : Window
    {
        // ── State ─────────────────────────────────────────────────────────────
        public long?   SelectedCategoryId   { get; private set; }
        public string  SelectedCategoryName { get; private set; }
        public string  SelectedCategoryPath { get; private set; }   // full "A › B › C"

        private readonly string _connectionString;
        private readonly int    _userId;

        // All categories loaded once from DB
        private readonly List<CategoryNode> _allCategories    = new List<CategoryNode>();
        /// <summary>
        /// Top-level nodes (no ParentId), in the order the query returns them. When there is just
        /// one, it may be hidden (see _hiddenRootId).
        /// </summary>
        private readonly List<CategoryNode> _rootCategories   = new List<CategoryNode>();
        /// <summary>
        /// Lookup by CategoryId, used for parent walks and ID jumps. If an ID is duplicated, the
        /// last row read wins.
        /// </summary>
        private readonly Dictionary<long, CategoryNode>        _byId      = new Dictionary<long, CategoryNode>();
        /// <summary>
        /// Children of each parent ID, each list in query order (Level, then CategoryName). Parents
        /// without children have no key, so lookups check ContainsKey or TryGetValue first.
        /// </summary>
        private readonly Dictionary<long, List<CategoryNode>>  _byParent  = new Dictionary<long, List<CategoryNode>>();

        // Current drill-down state
        private CategoryNode        _selectedCategory;
        /// <summary>
        /// The node chosen in each column from the left, so _selectionPath[i] is the selected item
        /// of _columns[i]. It drives the breadcrumb and decides where the next child column goes.
        /// </summary>
        private List<CategoryNode>  _selectionPath = new List<CategoryNode>();
        /// <summary>
        /// One ListBox per visible column, index-matched to the Border shells in columnsPanel. Each
        /// ListBox's Tag holds its own index.
        /// </summary>
        private readonly List<ListBox> _columns    = new List<ListBox>();
        /// <summary>
        /// Set when the tree has exactly one root and that root has children. That root is then
        /// skipped: its children form the first column, and it is left out of paths and ancestor
        /// chains.
        /// </summary>
        private long?                  _hiddenRootId;

        // ── Constructor ───────────────────────────────────────────────────────

        public EbayCategoryPickerWindow(string connectionString, int userId,
            long? preselectedId = null)
        {
            InitializeComponent();
            _connectionString = connectionString;
            _userId           = userId;

            // Loading waits for Loaded so the XAML-named controls and resources are in place.
            // InitAsync catches its own exceptions, which matters because this async lambda has no
            // caller to observe them.
            Loaded += async (s, e) => await InitAsync(preselectedId);
        }

        // ── Init ──────────────────────────────────────────────────────────────

        private async Task InitAsync(long? preselectedId)
        {
            try
            {
                // Order matters: the lookups must be filled before the first column is built, and
                // the first column must exist before PreselectCategory can select ancestors in it.
                await LoadCategoriesAsync();
                BuildFirstColumn();

                // An ID absent from the loaded data is ignored silently, and the picker opens with
                // nothing selected.
                if (preselectedId.HasValue && _byId.ContainsKey(preselectedId.Value))
                {
                    PreselectCategory(preselectedId.Value);
                    SetSelection(_byId[preselectedId.Value]);
                }
            }
            catch (Exception ex)
            {
                // Any failure in loading or preselection is reported here and leaves the window
                // open with whatever columns were already built.
                MessageBox.Show($"Failed to load categories:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Load from DB ──────────────────────────────────────────────────────

        private async Task LoadCategoriesAsync()
        {
            // Clearing first lets this method run again without stacking duplicate nodes.
            _allCategories.Clear();
            _rootCategories.Clear();
            _byId.Clear();
            _byParent.Clear();

            // Track which categories have children (HasChildren flag)
            var childCounts = new Dictionary<long, int>();

            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                // Sorting by Level then name means each parent's child list, and the root list,
                // are filled in that order and so shown alphabetically among same-level siblings.
                const string sql = @"
                                SELECT CategoryId, CategoryName, ParentId, Level, IsLeaf
                                FROM   EbayCategories
                                WHERE  Source = 'eBay'
                                ORDER  BY Level, CategoryName";

                using (var cmd    = new SqlCommand(sql, conn))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Convert.ToInt64/ToInt32 accept whichever numeric column types the table
                        // uses. IsLeaf is read, but browsing is driven by HasChildren, which is
                        // set below from actual child rows.
                        var node = new CategoryNode
                        {
                            CategoryId   = Convert.ToInt64(reader[0]),
                            CategoryName = reader.GetString(1),
                            ParentId     = reader.IsDBNull(2) ? (long?)null : Convert.ToInt64(reader[2]),
                            Level        = Convert.ToInt32(reader[3]),
                            IsLeaf       = Convert.ToInt32(reader[4]) == 1,
                        };

                        _allCategories.Add(node);
                        _byId[node.CategoryId] = node;

                        // Counts children per parent ID. Only whether a key exists is used below,
                        // so a node with rows under it gets HasChildren whatever its IsLeaf value
                        // says.
                        if (node.ParentId.HasValue)
                        {
                            long pid = node.ParentId.Value;
                            if (!childCounts.ContainsKey(pid)) childCounts[pid] = 0;
                            childCounts[pid]++;
                        }
                    }
                }
            }

            // Set HasChildren
            foreach (var node in _allCategories)
                node.HasChildren = childCounts.ContainsKey(node.CategoryId);

            // Build parent→children map and root list
            foreach (var node in _allCategories)
            {
                // A node whose parent ID has no matching row still goes into _byParent under that
                // ID. It then appears in no column but can still be found by search or by ID.
                if (!node.ParentId.HasValue)
                {
                    _rootCategories.Add(node);
                }
                else
                {
                    long pid = node.ParentId.Value;
                    if (!_byParent.ContainsKey(pid))
                        _byParent[pid] = new List<CategoryNode>();
                    _byParent[pid].Add(node);
                }
            }
            // Example: a single root R with children A and B gives _hiddenRootId = R's ID and a
            // first column of A, B. Two roots, or a lone root with no children, leave it null and
            // show the roots themselves.
            _hiddenRootId = _rootCategories.Count == 1 && _byParent.ContainsKey(_rootCategories[0].CategoryId)
                ? _rootCategories[0].CategoryId
                : (long?)null;
        }

        /// <summary>
        /// Returns the live list stored in the lookups, not a copy; callers only read it.
        /// </summary>
        private List<CategoryNode> GetEffectiveRootCategories()
        {
            if (!_hiddenRootId.HasValue)
            {
                return _rootCategories;
            }

            return _byParent[_hiddenRootId.Value];
        }

        // ── Column browser ────────────────────────────────────────────────────

        private void BuildFirstColumn()
        {
            // Resets the browser to a single top-level column with an empty path. The breadcrumb
            // is refreshed first so it shows the empty-path hint.
            columnsPanel.Children.Clear();
            _columns.Clear();
            _selectionPath.Clear();

            UpdateBreadcrumb();
            AddColumn(GetEffectiveRootCategories(), 0);
        }

        /// <summary>
        /// Replaces everything from columnIndex rightward with one new column listing the given
        /// categories. Passing null or an empty list only trims, which callers use to drop stale
        /// columns after a leaf.
        /// </summary>
        private void AddColumn(List<CategoryNode> categories, int columnIndex)
        {
            // Remove columns after this index
            while (_columns.Count > columnIndex)
            {
                // Removes from the end of columnsPanel, which works only because the panel holds
                // nothing but the column shells, in the same order as _columns.
                columnsPanel.Children.RemoveAt(columnsPanel.Children.Count - 1);
                _columns.RemoveAt(_columns.Count - 1);
            }

            if (categories == null || categories.Count == 0) return;

            // Outer shell (gives individual column shadow)
            var shell = new Border
            {
                Width           = 220,
                Background      = Brushes.White,
                CornerRadius    = new CornerRadius(8),
                Margin          = new Thickness(0, 0, 8, 0),
                Effect          = new DropShadowEffect
                {
                    Color       = System.Windows.Media.Color.FromRgb(192, 192, 208),
                    BlurRadius  = 8,
                    ShadowDepth = 1,
                    Opacity     = 0.15,
                },
            };

            // Tag records the column's position so OnColumnSelectionChanged knows which part of
            // the path to replace. The ColumnListBox and ColumnItem styles must exist in the
            // window's resources, or FindResource throws.
            var lb = new ListBox
            {
                Style               = (Style)FindResource("ColumnListBox"),
                ItemContainerStyle  = (Style)FindResource("ColumnItem"),
                MaxHeight           = 460,
                Tag                 = columnIndex,
                DisplayMemberPath   = "CategoryName",
            };

            foreach (var cat in categories)
                lb.Items.Add(cat);

            lb.SelectionChanged += OnColumnSelectionChanged;

            shell.Child = lb;
            columnsPanel.Children.Add(shell);
            _columns.Add(lb);

            // Scroll to right end after layout pass
            Dispatcher.InvokeAsync(() => columnsScroller.ScrollToRightEnd(),
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Handles a click in any column: it truncates the path to that column, appends the new
        /// choice, makes it the current selection and rebuilds the columns to its right. Example:
        /// with path [A, B, C], a click on D in column 1 gives path [A, D] and a new column 2
        /// holding D's children, or no column 2 if D is a leaf.
        /// </summary>
        private void OnColumnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var lb = sender as ListBox;
            if (lb == null) return;

            int colIndex = (int)lb.Tag;
            var selected = lb.SelectedItem as CategoryNode;
            // Clearing a selection raises SelectionChanged with no selected item; returning here
            // keeps that from changing the path.
            if (selected == null) return;

            // Clear the selection in all columns after this one
            for (int i = colIndex + 1; i < _columns.Count; i++)
            {
                // The handler is detached while clearing so the later columns do not re-enter it.
                // Those columns are then removed by AddColumn below.
                _columns[i].SelectionChanged -= OnColumnSelectionChanged;
                _columns[i].SelectedItem = null;
                _columns[i].SelectionChanged += OnColumnSelectionChanged;
            }

            // Trim path and insert selection at correct position
            _selectionPath = _selectionPath.Take(colIndex).ToList();
            _selectionPath.Add(selected);

            // Update selected state
            SetSelection(selected);

            // Add child column if this node has children
            if (selected.HasChildren && _byParent.ContainsKey(selected.CategoryId))
                AddColumn(_byParent[selected.CategoryId], colIndex + 1);
            else
                AddColumn(null, colIndex + 1);  // remove any stale columns

            UpdateBreadcrumb();

            Dispatcher.InvokeAsync(() => columnsScroller.ScrollToRightEnd(),
                DispatcherPriority.Loaded);
        }

        // ── Selection helpers ─────────────────────────────────────────────────

        private void SetSelection(CategoryNode cat)
        {
            // Every way of choosing a category ends here. Together with ClearSelection, it is the
            // only code that writes the public Selected* properties or enables the Select button.
            _selectedCategory = cat;
            string path = BuildPath(cat);
            lblSelectedPath.Text    = path;
            SelectedCategoryId      = cat.CategoryId;
            SelectedCategoryName    = cat.CategoryName;
            SelectedCategoryPath    = path;
            btnSelect.IsEnabled     = true;
        }

        private void ClearSelection()
        {
            _selectedCategory       = null;
            lblSelectedPath.Text    = "None";
            SelectedCategoryId      = null;
            SelectedCategoryName    = null;
            SelectedCategoryPath    = null;
            btnSelect.IsEnabled     = false;
        }

        /// <summary>
        /// Walks parent links upward from the node, prepending each name, and stops at the hidden
        /// root or at a parent ID with no loaded row. Example: with hidden root R above A above B,
        /// BuildPath(B) gives "A › B", while BuildPath(R) gives an empty string.
        /// </summary>
        private string BuildPath(CategoryNode cat)
        {
            var parts = new List<string>();
            var node  = cat;
            while (node != null)
            {
                if (_hiddenRootId.HasValue && node.CategoryId == _hiddenRootId.Value)
                    break;
                parts.Insert(0, node.CategoryName);
                node = (node.ParentId.HasValue && _byId.ContainsKey(node.ParentId.Value))
                    ? _byId[node.ParentId.Value]
                    : null;
            }
            return string.Join(" › ", parts);
        }

        /// <summary>
        /// Used by search-result clicks. It rebuilds the columns from scratch, selects every
        /// ancestor down to cat, sets cat as current and makes sure its child column is present. If
        /// cat is the hidden root, PreselectCategory finds an empty chain, so the child column goes
        /// at index 0 and replaces the top column with the same children.
        /// </summary>
        private void DrillToCategory(CategoryNode cat)
        {
            BuildFirstColumn();
            PreselectCategory(cat.CategoryId);
            SetSelection(cat);
            EnsureChildColumnVisible(cat);
        }

        /// <summary>
        /// Places cat's children in the column right after the current path, or trims to the path
        /// if cat has none. It relies on _selectionPath already ending at cat.
        /// </summary>
        private void EnsureChildColumnVisible(CategoryNode cat)
        {
            if (cat == null) return;

            List<CategoryNode> children;
            if (cat.HasChildren && _byParent.TryGetValue(cat.CategoryId, out children))
            {
                AddColumn(children, _selectionPath.Count);
                return;
            }

            AddColumn(null, _selectionPath.Count);
        }

        // ── Breadcrumb ────────────────────────────────────────────────────────

        private void UpdateBreadcrumb()
        {
            // Rebuilt from scratch on every call: one button per path entry, with separators
            // between them.
            breadcrumbPanel.Children.Clear();

            if (_selectionPath.Count == 0)
            {
                breadcrumbPanel.Children.Add(new TextBlock
                {
                    Text       = "Browse categories below",
                    FontSize   = 11,
                    Foreground = new SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(144, 144, 168)),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                return;
            }

            for (int i = 0; i < _selectionPath.Count; i++)
            {
                var cat     = _selectionPath[i];
                // A for-loop variable is shared by every closure made in the loop, so without this
                // copy every button would see the final value of i.
                int index   = i;       // capture for closure
                bool last   = (i == _selectionPath.Count - 1);

                var btn = new Button
                {
                    Content     = cat.CategoryName,
                    FontSize    = 11,
                    FontFamily  = new System.Windows.Media.FontFamily("Segoe UI"),
                    Foreground  = last
                        ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 58, 106))
                        : new SolidColorBrush(System.Windows.Media.Color.FromRgb(60, 130, 220)),
                    FontWeight  = last ? FontWeights.SemiBold : FontWeights.Normal,
                    Background  = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding     = new Thickness(2, 0, 2, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };

                // Clicking a crumb reselects that column's path entry and scrolls it into view.
                btn.Click += (s, ev) => NavigateToColumn(index);

                breadcrumbPanel.Children.Add(btn);

                if (!last)
                {
                    breadcrumbPanel.Children.Add(new TextBlock
                    {
                        Text       = " › ",
                        FontSize   = 11,
                        Foreground = new SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(144, 144, 168)),
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                }
            }
        }

        private void NavigateToColumn(int index)
        {
            // Guards against a crumb index beyond the current columns. _selectionPath[index] is
            // assumed to exist because the breadcrumb is built from the same path.
            if (index < _columns.Count)
            {
                // Reselect the item at this column so columns after it refresh
                var lb = _columns[index];
                var sel = _selectionPath[index];
                lb.SelectedItem = sel;
                lb.ScrollIntoView(sel);
            }
        }

        // ── Preselect ─────────────────────────────────────────────────────────

        private void PreselectCategory(long categoryId)
        {
            // Selects each ancestor of the target, column by column from the top down, and builds
            // the column for each next level without firing OnColumnSelectionChanged; the chain
            // then becomes the new path. It expects BuildFirstColumn to have just run so that
            // column 0 holds the top level, and it does not call SetSelection itself.
            if (!_byId.TryGetValue(categoryId, out var target)) return;

            // Build ancestor chain (root → target)
            var chain = new List<CategoryNode>();
            var node  = target;
            while (node != null)
            {
                if (_hiddenRootId.HasValue && node.CategoryId == _hiddenRootId.Value)
                    break;
                // Example: target C under B under top-level A gives chain [A, B, C]. The hidden
                // root, if any, is never added.
                chain.Insert(0, node);
                node = (node.ParentId.HasValue && _byId.ContainsKey(node.ParentId.Value))
                    ? _byId[node.ParentId.Value]
                    : null;
            }

            // The chain is empty only when the target is the hidden root, which has no column of
            // its own.
            if (chain.Count == 0) return;

            // Walk down column by column, selecting each ancestor
            for (int i = 0; i < chain.Count; i++)
            {
                // Stops once there is no column at this depth, for example when the top-level list
                // was empty and AddColumn created nothing.
                if (i >= _columns.Count) break;
                // Detaching the handler means setting SelectedItem does not truncate the path or
                // rebuild columns while the chain is still being walked.
                _columns[i].SelectionChanged -= OnColumnSelectionChanged;
                _columns[i].SelectedItem = chain[i];
                _columns[i].ScrollIntoView(chain[i]);
                _columns[i].SelectionChanged += OnColumnSelectionChanged;

                // Pre-build next column for this selection
                if (i < chain.Count - 1 && chain[i].HasChildren
                    && _byParent.ContainsKey(chain[i].CategoryId))
                {
                    AddColumn(_byParent[chain[i].CategoryId], i + 1);
                }
            }

            // The chain list itself becomes the path. The final AddColumn puts the target's
            // children, or nothing, right after it.
            _selectionPath = chain;
            if (target.HasChildren && _byParent.ContainsKey(target.CategoryId))
                AddColumn(_byParent[target.CategoryId], chain.Count);
            else
                AddColumn(null, chain.Count);

            UpdateBreadcrumb();
        }

        // ── Search ────────────────────────────────────────────────────────────

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // If the trimmed text is empty, the window switches back to the column browser and
            // leaves the current columns untouched.
            string query = txtSearch.Text?.Trim() ?? "";

            if (string.IsNullOrEmpty(query))
            {
                panelSearch.Visibility  = Visibility.Collapsed;
                panelColumns.Visibility = Visibility.Visible;
                return;
            }

            panelSearch.Visibility  = Visibility.Visible;
            panelColumns.Visibility = Visibility.Collapsed;

            // Matches a case-insensitive substring of names only, sorts shallowest first then by
            // name, and caps the list at 80 results. The whole list is rebuilt on each keystroke.
            // Because _allCategories includes the hidden root, that root can appear here with an
            // empty path line.
            var results = _allCategories
                .Where(c => c.CategoryName.IndexOf(query,
                    StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(c => c.Level)
                .ThenBy(c => c.CategoryName)
                .Take(80)
                .ToList();

            lstSearchResults.Items.Clear();

            if (results.Count == 0)
            {
                // This placeholder has no Tag and is disabled, so it cannot be picked.
                lstSearchResults.Items.Add(new ListBoxItem
                {
                    Content    = "No categories found",
                    Foreground = new SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(144, 144, 168)),
                    FontStyle  = FontStyles.Italic,
                    IsEnabled  = false,
                });
                return;
            }

            foreach (var cat in results)
            {
                string fullPath = BuildPath(cat);
                var item = BuildSearchResultItem(cat, fullPath, query);
                lstSearchResults.Items.Add(item);
            }
        }

        /// <summary>
        /// Builds one result row: the name with its first match in bold, a note when the category
        /// has children, and the full path underneath. The node is stored in Tag for the click
        /// handler.
        /// </summary>
        private ListBoxItem BuildSearchResultItem(CategoryNode cat,
            string fullPath, string query)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 1, 0, 1) };

            // Match highlighting — bold the matched portion of the name
            var nameTb = new TextBlock { TextWrapping = TextWrapping.Wrap };
            AppendBoldMatch(nameTb, cat.CategoryName, query, 12, "#303048", "#1A3A6A");

            if (cat.HasChildren)
            {
                nameTb.Inlines.Add(new Run("  (has subcategories)")
                {
                    FontSize   = 10,
                    Foreground = new SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(144, 144, 168)),
                    FontStyle  = FontStyles.Italic,
                });
            }

            panel.Children.Add(nameTb);

            // Full path below
            panel.Children.Add(new TextBlock
            {
                Text        = fullPath,
                FontSize    = 10,
                Foreground  = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(144, 144, 168)),
                Margin      = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });

            var item = new ListBoxItem
            {
                Content = panel,
                Tag     = cat,
                Style   = (Style)FindResource("SearchResultItem"),
                Padding = new Thickness(10, 7, 10, 7),
            };
            item.MouseLeftButtonUp += OnSearchItemClicked;
            return item;
        }

        /// <summary>
        /// Splits text into up to three runs (before the match, the match in bold, and after it)
        /// and marks only the first occurrence. Example: text "Vintage Cameras" with query "cam"
        /// gives matchIndex 8 and runs "Vintage ", bold "Cam", "eras". The bold part keeps the
        /// casing of text, not of query.
        /// </summary>
        private void AppendBoldMatch(TextBlock tb, string text, string query,
            double fontSize, string normalColor, string boldColor)
        {
            // The color strings must be valid for ColorConverter, which throws on input it cannot
            // parse.
            var normalBrush = new SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter
                    .ConvertFromString(normalColor));
            var boldBrush = new SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter
                    .ConvertFromString(boldColor));

            // Uses the same comparison as the search filter, so for search results the match is
            // always found and the bold run lines up with what was filtered.
            int matchIndex = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            if (matchIndex < 0)
            {
                tb.Inlines.Add(new Run(text) { FontSize = fontSize, Foreground = normalBrush });
                return;
            }

            if (matchIndex > 0)
                tb.Inlines.Add(new Run(text.Substring(0, matchIndex))
                { FontSize = fontSize, Foreground = normalBrush });

            tb.Inlines.Add(new Run(text.Substring(matchIndex, query.Length))
            {
                FontSize   = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = boldBrush,
            });

            int afterMatch = matchIndex + query.Length;
            if (afterMatch < text.Length)
                tb.Inlines.Add(new Run(text.Substring(afterMatch))
                { FontSize = fontSize, Foreground = normalBrush });
        }

        /// <summary>
        /// Leaves search mode and drills the columns to the clicked category. Once pending layout
        /// work has run, it rebuilds the child column again and scrolls fully right so that column
        /// is in view.
        /// </summary>
        private void OnSearchItemClicked(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;       // Stop this from bubbling to SelectionChanged

            var item = sender as ListBoxItem;
            var cat  = item?.Tag as CategoryNode;
            if (cat == null) return;

            // Suppress TextChanged firing while we clear the box
            txtSearch.TextChanged -= OnSearchTextChanged;
            txtSearch.Text = "";
            txtSearch.TextChanged += OnSearchTextChanged;

            panelSearch.Visibility  = Visibility.Collapsed;
            panelColumns.Visibility = Visibility.Visible;

            DrillToCategory(cat);

            // Background priority runs after layout and render work already queued. UpdateLayout
            // forces a measure pass so ScrollToRightEnd uses the final width.
            Dispatcher.InvokeAsync(() =>
            {
                EnsureChildColumnVisible(cat);
                columnsScroller.UpdateLayout();
                columnsScroller.ScrollToRightEnd();
            }, DispatcherPriority.Background);
        }

        private void OnSearchResultSelected(object sender, SelectionChangedEventArgs e)
        {
            // handled by MouseLeftButtonUp instead — this is a no-op to
            // avoid double-handling when both fire
        }

        private void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;

            txtSearch.Text          = "";
            panelSearch.Visibility  = Visibility.Collapsed;
            panelColumns.Visibility = Visibility.Visible;
        }

        private void OnClearSearchClick(object sender, RoutedEventArgs e)
        {
            txtSearch.Text          = "";
            panelSearch.Visibility  = Visibility.Collapsed;
            panelColumns.Visibility = Visibility.Visible;
        }

        // ── Go to category ID ─────────────────────────────────────────────────

        private void OnGoToCategoryIdClick(object sender, RoutedEventArgs e) => GoToCategoryId();

        private void OnGoToCategoryIdKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) GoToCategoryId();
        }

        /// <summary>
        /// Accepts only text that parses as a 64-bit integer and exists in the loaded data, and
        /// shows a warning otherwise. Blank input is ignored without a message.
        /// </summary>
        private void GoToCategoryId()
        {
            string raw = txtCategoryId.Text?.Trim();
            if (string.IsNullOrEmpty(raw)) return;

            if (!long.TryParse(raw, out long id))
            {
                MessageBox.Show("Please enter a numeric category ID.", "Invalid category ID",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!_byId.TryGetValue(id, out var cat))
            {
                MessageBox.Show($"Category ID {id} was not found.", "Category not found",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Clears and hides the search without triggering OnSearchTextChanged, then rebuilds
            // the columns and selects the category with all its ancestors. PreselectCategory has
            // already added the target's child column.
            txtSearch.TextChanged -= OnSearchTextChanged;
            txtSearch.Text = "";
            txtSearch.TextChanged += OnSearchTextChanged;
            panelSearch.Visibility = Visibility.Collapsed;
            panelColumns.Visibility = Visibility.Visible;
            BuildFirstColumn();
            PreselectCategory(id);
            SetSelection(cat);
        }

        // ── Buttons ───────────────────────────────────────────────────────────

        private void OnSelectClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult works only when the window was opened with ShowDialog; WPF
            // throws otherwise. This code enables the Select button only in SetSelection, so the
            // Selected* properties are filled when this runs.
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Closing leaves the Selected* properties holding the last choice, so only the dialog
            // result tells whether a choice was confirmed.
            DialogResult = false;
            Close();
        }

        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            // Resets the selection and the columns but leaves any search text as it is.
            txtCategoryId.Text = "";
            ClearSelection();
            BuildFirstColumn();
        }
    }
}
