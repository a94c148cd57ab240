/*
 * Builds and drives the folder tree and the item-specifics side of the listing editor.
 * LoadFolderTree reads folders from _folderRepo, turns each visible one into a TreeViewItem with
 * an icon pill, nests them by parent ID and restores the last selected folder. Selecting a folder,
 * or clicking the one already selected, runs OnFolderSelectedAsync, which resets paging and search
 * and reloads listings. When a listing's category changes, OnCategoryChangedAsync refreshes the
 * condition dropdown and loads specifics through CategoryFeaturesService only if the Item
 * Specifics tab is showing; otherwise that load waits until the tab opens. _lastLoadedCategoryId,
 * _currentConditions and _currentSpecifics carry state between these calls.
 */
using Calrator;
using Calrator.Helpers;
using Calrator.Models;
using ZenriDex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;

namespace ZenriDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the whole tree in two passes: the first makes one item per visible folder keyed
        /// by FolderID, and the second attaches each item to its parent's item or to the root.
        /// Because every item exists before any linking, a child listed ahead of its parent is
        /// still nested correctly.
        /// </summary>
        private void LoadFolderTree()
        {
            // Cleared first so a repeated call doesn't stack a second copy of every folder.
            folderTree.Items.Clear();
            var folders = _folderRepo.GetAllFolders();
            var itemMap = new Dictionary<int, TreeViewItem>();

            foreach (var folder in folders)
            {
                // Hidden folders get no entry in itemMap, so in the linking pass any child of a
                // hidden folder finds no parent and lands at the root instead.
                if (_hiddenFolders.Contains(folder.FolderName)) continue;

                var (glyph, iconColor, iconBg) = GetFolderIcon(folder.FolderName);
                var iconPill = MakePillIcon(glyph, iconColor, iconBg);
                iconPill.Margin = new Thickness(0, 0, 11, 0);

                var textBlock = new TextBlock
                {
                    Text = folder.FolderName,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 13.5,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x1F, 0x29, 0x37))
                };

                // The exact name, ignoring case, selects the special Error layout: its header is
                // wrapped in a 2-px border and carries a count badge that starts collapsed until
                // UpdateErrorBadgeAsync shows it.
                if (folder.FolderName.Equals("Error", StringComparison.OrdinalIgnoreCase))
                {
                    var badge = new Border
                    {
                        Background = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26)),
                        CornerRadius = new CornerRadius(8),
                        MinWidth = 18, Height = 18,
                        Padding = new Thickness(4, 0, 4, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(6, 0, 0, 0),
                        Visibility = Visibility.Collapsed,
                        Child = new TextBlock
                        {
                            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                            FontSize = 10,
                            FontWeight = FontWeights.Bold,
                            Foreground = System.Windows.Media.Brushes.White,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center
                        }
                    };

                    // The negative horizontal margin cancels the border's 2-px side thickness, so
                    // the Error row's content lines up with the other rows while the border is
                    // still transparent.
                    var outerBorder = new Border
                    {
                        CornerRadius = new CornerRadius(4),
                        BorderThickness = new Thickness(2),
                        BorderBrush = System.Windows.Media.Brushes.Transparent,
                        Padding = new Thickness(0),
                        Margin = new Thickness(-2, 0, -2, 0),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Child = new StackPanel
                        {
                            Orientation = System.Windows.Controls.Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children = { iconPill, textBlock, badge }
                        }
                    };

                    var errorItem = new TreeViewItem
                    {
                        Header = outerBorder,
                        Tag = folder,
                        Padding = new Thickness(2, 4, 2, 4),
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
                    };
                    // Kept in fields so UpdateErrorBadgeAsync can change the badge text and border
                    // color later without searching the tree; each call of LoadFolderTree that
                    // finds an Error folder replaces them with the new controls.
                    _errorFolderItem = errorItem;
                    _errorBlinkBorder = outerBorder;
                    _errorBadge = badge;
                    itemMap[folder.FolderID] = errorItem;
                }
                else if (folder.FolderName.Equals("Picture Errors", StringComparison.OrdinalIgnoreCase))
                {
                    // Laid out like an ordinary folder; the only difference is that the item is
                    // also stored in _pictureErrorFolderItem.
                    var pictureHeader = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { iconPill, textBlock }
                    };

                    var picItem = new TreeViewItem
                    {
                        Header = pictureHeader,
                        Tag = folder,
                        Padding = new Thickness(2, 4, 2, 4),
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
                    };
                    _pictureErrorFolderItem = picItem;
                    itemMap[folder.FolderID] = picItem;
                }
                else
                {
                    var header = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { iconPill, textBlock }
                    };

                    var treeItem = new TreeViewItem
                    {
                        Header = header,
                        Tag = folder,
                        Padding = new Thickness(2, 4, 2, 4),
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
                    };
                    itemMap[folder.FolderID] = treeItem;
                }
            }

            foreach (var folder in folders)
            {
                if (_hiddenFolders.Contains(folder.FolderName)) continue;
                if (!itemMap.TryGetValue(folder.FolderID, out var item)) continue;
                // A folder with no parent ID, or whose parent is hidden or absent from the list,
                // becomes a root item; for example, a child of a hidden folder 4 sits at the top
                // level.
                if (folder.ParentFolderID.HasValue && itemMap.TryGetValue(folder.ParentFolderID.Value, out var parent))
                    parent.Items.Add(item);
                else
                    folderTree.Items.Add(item);
            }

            // Only root items are expanded; deeper levels stay collapsed until the user opens
            // them.
            foreach (var item in folderTree.Items)
                if (item is TreeViewItem ti) ti.IsExpanded = true;

            // The folder name saved by OnFolderSelectedAsync is searched for across all levels; if
            // none was saved or it no longer exists, the first root item is used, and an empty
            // tree selects nothing.
            var lastFolder = AppSettings.LastFolderName;
            TreeViewItem? itemToSelect = null;
            if (!string.IsNullOrEmpty(lastFolder))
            {
                itemToSelect = FindFolderItemByName(lastFolder);
            }
            if (itemToSelect == null && folderTree.Items.Count > 0)
            {
                itemToSelect = folderTree.Items[0] as TreeViewItem;
            }
            if (itemToSelect != null)
            {
                // Setting IsSelected changes the tree's SelectedItem, which is the value
                // OnFolderSelectedAsync reads.
                itemToSelect.IsSelected = true;
            }
        }

        /// <summary>Re-reads the error count from the database and shows/hides the badge and red border.</summary>
        private async Task UpdateErrorBadgeAsync()
        {
            // These fields are set only by LoadFolderTree when it finds an Error folder, so
            // without one there is nothing to update.
            if (_errorBlinkBorder == null || _errorBadge == null) return;

            // The count query runs on a worker thread; when this is awaited from the UI thread,
            // the code after it resumes there, so the controls below may be touched.
            var count = await Task.Run(() => _folderRepo.GetErrorCount(_currentAccountContext.UserId, _currentAccountContext.AccountId));

            // Update pill text
            var inner = _errorBadge.Child as TextBlock;
            if (inner != null)
                inner.Text = count > 99 ? "99+" : count.ToString();

            // A positive count shows the badge and colors the border; zero hides the badge, makes
            // the border transparent, and stops and discards any running blink storyboard.
            if (count > 0)
            {
                _errorBadge.Visibility = Visibility.Visible;
                // Red border on outer border
                _errorBlinkBorder.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(0xDC, 0x26, 0x26));
            }
            else
            {
                _errorBadge.Visibility = Visibility.Collapsed;
                _errorBlinkBorder.BorderBrush = WpfBrushes.Transparent;
                if (_errorBlinkStoryboard != null)
                {
                    _errorBlinkStoryboard.Stop();
                    _errorBlinkStoryboard = null;
                }
            }
        }

        private Task UpdatePictureErrorBadgeAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Discrete key frames hold full alpha from 0 to 0.7 s and alpha 0 from 0.7 s to 1.4 s,
        /// repeating forever, so the border is shown for 0.7 s and hidden for 0.7 s. Only the alpha
        /// changes, so the color never shifts. The property path animates the Color of the brush in
        /// BorderBrush, so the target's BorderBrush must be a SolidColorBrush when the storyboard
        /// starts.
        /// </summary>
        private static Storyboard BuildBlinkStoryboard(Border target)
        {
            var animation = new ColorAnimationUsingKeyFrames
            {
                RepeatBehavior = RepeatBehavior.Forever,
                Duration = new Duration(TimeSpan.FromSeconds(1.4))
            };
            var red = WpfColor.FromArgb(0xFF, 0xDC, 0x26, 0x26);
            var transparent = WpfColor.FromArgb(0x00, 0xDC, 0x26, 0x26);
            animation.KeyFrames.Add(new DiscreteColorKeyFrame(red, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            animation.KeyFrames.Add(new DiscreteColorKeyFrame(transparent, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.7))));
            animation.KeyFrames.Add(new DiscreteColorKeyFrame(red, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.4))));
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation,
                new PropertyPath("BorderBrush.(SolidColorBrush.Color)"));
            var sb = new Storyboard();
            sb.Children.Add(animation);
            return sb;
        }

        /// <summary>Returns a Segoe MDL2 glyph plus icon/bg colours for a known folder name.</summary>
        private static (string glyph, WpfColor iconColor, WpfColor iconBg) GetFolderIcon(string folderName)
        {
            // Lowercasing makes the match ignore case, and a null name yields null and falls to
            // the default entry. Two spellings of the sync folder share one entry.
            switch (folderName?.ToLower())
            {
                case "all listings":     return ("\uE8FD", WpfColor.FromRgb( 22, 100, 216), WpfColor.FromRgb(232, 241, 255));
                case "work in progress": return ("\uE70F", WpfColor.FromRgb(199, 114,   0), WpfColor.FromRgb(254, 243, 223));
                case "scheduled":        return ("\uE823", WpfColor.FromRgb(103,  67, 195), WpfColor.FromRgb(240, 234, 255));
                case "active":           return ("\uE73E", WpfColor.FromRgb( 24, 138,  53), WpfColor.FromRgb(232, 246, 229));
                case "archived":         return ("\uE7B8", WpfColor.FromRgb(123, 101,  45), WpfColor.FromRgb(245, 240, 228));
                case "error":            return ("\uE783", WpfColor.FromRgb(209,  41,  41), WpfColor.FromRgb(254, 234, 234));
                case "completed":        return ("\uE930", WpfColor.FromRgb( 11, 130, 120), WpfColor.FromRgb(229, 246, 243));
                case "picture errors":   return ("\uEB9F", WpfColor.FromRgb(204,  47, 104), WpfColor.FromRgb(254, 233, 240));
                case "needs sync":
                case "needs syncing":    return ("\uE895", WpfColor.FromRgb(180,  83,   9), WpfColor.FromRgb(254, 243, 199));
                default:                 return ("\uE8B7", WpfColor.FromRgb( 22, 100, 216), WpfColor.FromRgb(232, 241, 255));
            }
        }

        /// <summary>Returns a 36×36 rounded-rect pill containing a Segoe MDL2 glyph.</summary>
        private static Border MakePillIcon(string glyph, WpfColor fg, WpfColor bg)
        {
            // The glyph is centered inside a fixed square with rounded corners; callers set any
            // outer margin themselves, as LoadFolderTree does.
            return new Border
            {
                Width = 36, Height = 36,
                CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(bg),
                Child = new TextBlock
                {
                    Text = glyph,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 17,
                    Foreground = new SolidColorBrush(fg),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }
            };
        }

        /// <summary>
        /// Searches each root item and its descendants depth-first, parent before children, and
        /// returns the first item whose Folder has the given name ignoring case, or null. With
        /// duplicate names, the one earlier in tree order wins.
        /// </summary>
        private TreeViewItem? FindFolderItemByName(string folderName)
        {
            foreach (object itemObj in folderTree.Items)
            {
                if (itemObj is TreeViewItem item)
                {
                    var found = FindFolderItemByNameRecursive(item, folderName);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        private TreeViewItem? FindFolderItemByNameRecursive(TreeViewItem node, string folderName)
        {
            // Nodes whose Tag isn't a Folder are never matched, but their children are still
            // searched.
            var folder = node.Tag as Folder;
            if (folder != null && folder.FolderName.Equals(folderName, StringComparison.OrdinalIgnoreCase))
                return node;
            foreach (object childObj in node.Items)
            {
                if (childObj is TreeViewItem childItem)
                {
                    var found = FindFolderItemByNameRecursive(childItem, folderName);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks up from the pressed element to its TreeViewItem and records whether that item was
        /// already selected. The Preview event runs before the tree handles the click and moves the
        /// selection, which is why the check is made on the way down.
        /// </summary>
        private void OnFolderTreePreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var item = FindVisualParent<TreeViewItem>(e.OriginalSource as DependencyObject);
            _folderWasSelectedOnMouseDown = item != null && item.IsSelected;
        }

        private async void OnFolderTreePreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a click that began on the selected item goes further; the flag is cleared at
            // once so a later release can't reuse it.
            if (!_folderWasSelectedOnMouseDown) return;
            _folderWasSelectedOnMouseDown = false;
            
            var item = FindVisualParent<TreeViewItem>(e.OriginalSource as DependencyObject);
            // The release must land on an item that is still selected and is the tree's
            // SelectedItem, so pressing on the selected folder and releasing over another one does
            // nothing.
            if (item != null && item.IsSelected && item == folderTree.SelectedItem)
            {
                // User mouse-clicked on the currently selected folder.
                // Re-apply the selection to the same folder to refresh.
                await OnFolderSelectedAsync();
            }
        }

        /// <summary>
        /// Walks the visual parent chain from child, including child itself, and returns the first
        /// T found; it returns null for null input or when the top of the tree is reached.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T typed) return typed;
                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        private async Task OnFolderSelectedAsync()
        {
            var selected = folderTree.SelectedItem as TreeViewItem;
            var folder = selected?.Tag as Folder;
            // Does nothing when no item is selected or the item's Tag isn't a Folder.
            if (folder != null)
            {
                // Switching folders drops the advanced filters and starts again at page 1.
                _activeAdvancedConditions = null;
                _currentFolder = folder;
                _currentPage = 1;
                // The flag is raised only while the search box is cleared, so code that checks it
                // can ignore that text change; the single load is then done by LoadListingAsync
                // below.
                _suppressSearchReload = true;
                txtSearch.Text = "";
                _suppressSearchReload = false;
                AppSettings.LastFolderName = folder.FolderName;
                await LoadListingAsync();
                // Built after the load finishes; for example, a folder "Active" with _totalCount
                // 1234 reads "Active  —  1,234 listing(s)", since N0 adds group separators for the
                // current culture.
                lblStatus.Text = $"{folder.FolderName}  —  {_totalCount:N0} listing(s)";
            }
        }

        /// <summary>
        /// Each property looks up the element by name on every access and yields null when the
        /// element is missing or of another type, so callers check before use.
        /// </summary>
        private StackPanel? SpecificsHost => this.FindName("specificsHost") as StackPanel;
        private TextBlock? SpecificsStatusLabel => this.FindName("lblSpecificsStatus") as TextBlock;
        private Button? RefreshSpecificsButton => this.FindName("btnRefreshSpecifics") as Button;

        /// <summary>
        /// _lastLoadedCategoryId is set only at the very end, so if a fetch throws it keeps its old
        /// value and the next call for the same category does not take the debounce path.
        /// </summary>
        public async Task OnCategoryChangedAsync(long categoryId)
        {
            var svc = new CategoryFeaturesService(AppSettings.ConnectionString, _currentAccountContext);

            // Debounce: OnPropertyChanged and Loaded both fire with the same categoryId
            // during listing load. Skip the second call if we just handled this category.
            if (_lastLoadedCategoryId == categoryId && _currentConditions.Count > 0)
            {
                // The debounce applies only when conditions are non-empty, so a category with no
                // conditions is fetched again on each call. The cached lists are reused to redraw
                // the UI without a service call.
                RebuildConditionDropdown(_currentConditions);
                if (IsItemSpecificsTabSelected())
                    RebuildSpecificsGrid(_currentSpecifics, _currentlyEditing?.ItemSpecificsJson);
                return;
            }

            _currentConditions = await svc.GetConditionsWithFallbackAsync(categoryId);
            RebuildConditionDropdown(_currentConditions);

            if (IsItemSpecificsTabSelected())
            {
                await LoadSpecificsForCategoryAsync(categoryId, svc, forceRefresh: false);
            }
            else
            {
                // Just clear host in background without hitting eBay API right now
                _currentSpecifics.Clear();
                // Clearing both the list and the host means the old category's specifics are never
                // shown; OnItemSpecificsTabSelected later loads the new ones through
                // _lastLoadedCategoryId set below.
                SpecificsHost?.Children.Clear();
            }

            _lastLoadedCategoryId = categoryId;
        }

        private void editorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so ComboBoxes or lists inside a tab
            // raise it here too; only changes raised by a TabControl are handled.
            if (e.OriginalSource is not TabControl) return;

            if (IsItemSpecificsTabSelected())
            {
                OnItemSpecificsTabSelected();
            }

            // Queued at Loaded priority so the font size is applied after the newly shown tab's
            // content has been laid out and its fields exist.
            Dispatcher.BeginInvoke(new Action(() =>
                ApplyEditorFieldFontSize(SettingsService.Instance.GetEditorFontSizeValue())),
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Lazily loads item specifics when the user opens the Item Specifics tab.
        /// </summary>
        public async void OnItemSpecificsTabSelected()
        {
            // Null until OnCategoryChangedAsync completes once, and again after
            // OnRefreshSpecificsClick clears it, so the tab loads nothing until a category is
            // known.
            if (_lastLoadedCategoryId == null) return;
            // As an async void handler, its exceptions can't reach a caller. Failures that
            // LoadSpecificsForCategoryAsync doesn't catch itself, such as from GetSpecificsAsync,
            // become a status message here, showing only the first line of the error.
            try
            {
                var svc = new CategoryFeaturesService(AppSettings.ConnectionString, _currentAccountContext);
                await LoadSpecificsForCategoryAsync(_lastLoadedCategoryId.Value, svc, forceRefresh: false);
            }
            catch (Exception ex)
            {
                SetSpecificsStatus("Error loading item specifics: " + ex.Message.Split('\n')[0], true);
                if (RefreshSpecificsButton != null) RefreshSpecificsButton.IsEnabled = true;
            }
        }

        private bool IsItemSpecificsTabSelected()
        {
            // The tab is recognised by its Header text, so the header must be the plain string
            // "Item Specifics"; renaming it, or using a control as the header, makes this always
            // false.
            var tabs = this.FindName("editorTabs") as System.Windows.Controls.TabControl;
            if (tabs?.SelectedItem is TabItem item)
                return item.Header?.ToString() == "Item Specifics";
            return false;
        }

        /// <summary>
        /// Calls the sync only when the category isn't cached or forceRefresh is set, then reads
        /// the specifics from the service and redraws the grid with the listing's saved values. The
        /// refresh button stays disabled while the sync runs.
        /// </summary>
        private async Task LoadSpecificsForCategoryAsync(long categoryId, CategoryFeaturesService svc, bool forceRefresh)
        {
            var alreadyCached = await svc.IsSpecificsCachedAsync(categoryId);
            if (!alreadyCached || forceRefresh)
            {
                SetSpecificsStatus(forceRefresh ? "Refreshing from eBay..." : "Loading item specifics from eBay for first time...", false);
                if (RefreshSpecificsButton != null) RefreshSpecificsButton.IsEnabled = false;

                try
                {
                    await svc.SyncSpecificsForCategoryAsync(categoryId);
                    
                }
                catch (Exception ex)
                {
                    // A failed sync returns before anything is read, leaving the previous grid and
                    // _currentSpecifics as they were and the error in the status line.
                    SetSpecificsStatus("Error loading from eBay: " + ex.Message.Split('\n')[0], true);
                    if (RefreshSpecificsButton != null) RefreshSpecificsButton.IsEnabled = true;
                    return;
                }
            }

            _currentSpecifics = await svc.GetSpecificsAsync(categoryId);
            SetSpecificsStatus(null, false);

            if (RefreshSpecificsButton != null) RefreshSpecificsButton.IsEnabled = true;

            if (SpecificsHost != null)
                RebuildSpecificsGrid(_currentSpecifics, _currentlyEditing?.ItemSpecificsJson);
        }

        /// <summary>
        /// Forces a fresh sync for the edited listing's category. A non-empty EbayCategoryId wins;
        /// otherwise CategoryId is used, so an empty EbayCategoryId with CategoryId 12345 gives
        /// "12345". A value that doesn't parse as a long returns without a message.
        /// </summary>
        public async void OnRefreshSpecificsClick(object sender, RoutedEventArgs e)
        {
            if (_currentlyEditing == null) return;
            var categoryId = !string.IsNullOrEmpty(_currentlyEditing.EbayCategoryId)
                ? _currentlyEditing.EbayCategoryId
                : _currentlyEditing.CategoryId?.ToString();
            if (string.IsNullOrEmpty(categoryId))
            {
                SetSpecificsStatus("No eBay category selected.", true);
                return;
            }

            if (!long.TryParse(categoryId, out var catId)) return;

            // Clearing this makes the next OnCategoryChangedAsync call run in full instead of
            // taking its debounce path. It also makes OnItemSpecificsTabSelected do nothing until
            // that call sets the value again, because LoadSpecificsForCategoryAsync never sets it.
            _lastLoadedCategoryId = null;
            var svc = new CategoryFeaturesService(AppSettings.ConnectionString, _currentAccountContext);
            await LoadSpecificsForCategoryAsync(catId, svc, forceRefresh: true);
        }

        /// <summary>
        /// Refills cmbCondition while keeping the same choice where possible. The old selection is
        /// read before Clear removes it, and the listing's saved condition is used only where the
        /// old selection gives nothing. An ID match is tried first, then a name match ignoring
        /// case; if neither hits, nothing is selected.
        /// </summary>
        private void RebuildConditionDropdown(List<CategoryCondition> conditions)
        {
            var previousConditionId = (cmbCondition.SelectedItem as ComboBoxItem)?.Tag as int?;
            var previousConditionName = (cmbCondition.SelectedItem as ComboBoxItem)?.Content?.ToString();

            // Raised for the whole rebuild so that handlers checking _editorLoading can tell the
            // clearing and reselection apart from user changes; the finally block lowers it even
            // if something throws.
            _editorLoading = true;
            try
            {
                cmbCondition.Items.Clear();
                // A null or empty list falls back to GenericConditions, so a category without its
                // own conditions still gets the generic set.
                var items = conditions != null && conditions.Count > 0
                    ? conditions.Select(c => new { id = c.ConditionId, name = c.ConditionName }).ToList()
                    : GenericConditions().Select(c => new { id = c.Key, name = c.Value }).ToList();

                foreach (var item in items)
                {
                    cmbCondition.Items.Add(new ComboBoxItem
                    {
                        Content = item.name,
                        Tag = item.id,
                        ToolTip = "Condition ID: " + item.id
                    });
                }

                // Each target is chosen on its own: if the old item had no int Tag but had text,
                // targetId comes from the listing while targetName is the old text.
                var targetId = previousConditionId ?? _currentlyEditing?.ConditionId;
                var targetName = previousConditionName ?? _currentlyEditing?.ConditionName;
                var matched = false;

                if (targetId != null)
                {
                    foreach (ComboBoxItem ci in cmbCondition.Items)
                    {
                        // Tags hold boxed ints, so the pattern match unboxes them; a Tag of any
                        // other type never matches.
                        if (ci.Tag is int id && id == targetId.Value)
                        {
                            cmbCondition.SelectedItem = ci;
                            matched = true;
                            break;
                        }
                    }
                }

                if (!matched && !string.IsNullOrEmpty(targetName))
                {
                    foreach (ComboBoxItem ci in cmbCondition.Items)
                    {
                        if (string.Equals(ci.Content?.ToString(), targetName, StringComparison.OrdinalIgnoreCase))
                        {
                            cmbCondition.SelectedItem = ci;
                            break;
                        }
                    }
                }
            }
            finally
            {
                _editorLoading = false;
            }
        }

        /// <summary>
        /// Clears the host and draws a header plus one row per specific, filling each row from the
        /// values parsed out of existingJson; with no specifics, a single notice stands in for the
        /// grid.
        /// </summary>
        private void RebuildSpecificsGrid(List<CategorySpecific> specifics, string? existingJson)
        {
            var host = SpecificsHost;
            if (host == null) return;

            // The earlier flag value is restored rather than reset, so a caller already in a
            // loading section stays in it afterward; the early return below also passes through
            // finally.
            var prevLoading = _editorLoading;
            _editorLoading = true;
            try
            {
                host.Children.Clear();

                var existing = ParseSpecificsJson(existingJson);

                if (specifics == null || specifics.Count == 0)
                {
                    host.Children.Add(new TextBlock
                    {
                        Text = "No item specifics available for this category.",
                        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                        FontSize = 11,
                        Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0x90, 0x90, 0xA8)),
                        Margin = new Thickness(0, 8, 0, 0),
                    });
                    return;
                }

                // Header row
                var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                // The columns are a 200-px name column, a value column taking the remaining width,
                // and a 28-px last column that gets no header text.
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(200) });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(28) });

                AddHeaderCell(headerGrid, "Specific", 0);
                AddHeaderCell(headerGrid, "Value", 1);
                host.Children.Add(headerGrid);
                host.Children.Add(new Border { Height = 1, Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xD0, 0xD0, 0xDC)), Margin = new Thickness(0, 0, 0, 2) });

                var rowIndex = 0;
                foreach (var spec in specifics)
                {
                    // Saved values are looked up by the specific's Name, and a specific with no
                    // saved value starts with an empty string.
                    var currentValue = existing.TryGetValue(spec.Name, out var v) ? v : "";
                    // Rows at index 1, 3, 5 and so on get the alternate style, while rows 0, 2, 4
                    // stay plain, which gives the list its stripes.
                    var row = BuildSpecificRow(spec, currentValue, alternate: rowIndex % 2 == 1);
                    host.Children.Add(row);
                    rowIndex++;
                }

            }
            finally
            {
                _editorLoading = prevLoading;
            }
        }
    }
}
