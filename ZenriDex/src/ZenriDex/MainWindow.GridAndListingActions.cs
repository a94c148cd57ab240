/*
 * Builds the listing grid's columns from ColumnRegistry and saved column preferences, and wires
 * each header click into a three-state sort that reloads the listing. It also fills the
 * search-field dropdown and implements the toolbar actions: create, duplicate, bulk duplicate,
 * delete, sold history and bulk edit. The create and duplicate paths follow one order. They save
 * rows through _listingRepo so the rows get IDs, copy photo records for the new IDs, switch to the
 * "Work In Progress" folder, await OnFolderSelectedAsync, then select the first new row in
 * _currentListing. The sort state (_sortColumn, _sortAscending), the editor state
 * (_currentlyEditing, _hasEditorChanges) and _photoCache are shared with the rest of the window.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Calrator;
using Calrator.Data;
using Calrator.Licensing;
using Calrator.Models;
using Calrator.Services;
using ZenriDex.Controls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZenriDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds every grid column from scratch, so it can be called again after preferences
        /// change. Column order follows ColumnRegistry.All, and each header carries the key that
        /// sorting and UpdateSortIndicators compare against.
        /// </summary>
        private void BuildGridColumns()
        {
            // Without clearing first, a second call would append a full second set of columns.
            listingGridView.Columns.Clear();
            var prefs = SettingsService.Instance.LoadPreferences();

            // Maps a column's Binding name to the user's show/hide checkbox. The comparer is
            // ordinal, so a key must match colDef.Binding exactly, including case.
            var visibilityMap = new Dictionary<string, bool>(StringComparer.Ordinal)
            {
                ["RowNumber"]         = prefs.ColVisible_RowNumber,
                ["Title"]             = prefs.ColVisible_Title,
                ["Price"]             = prefs.ColVisible_Price,
                ["Quantity"]          = prefs.ColVisible_Quantity,
                ["Status"]            = prefs.ColVisible_Status,
                ["QuantityToList"]    = prefs.ColVisible_QuantityToList,
                ["ConditionName"]     = prefs.ColVisible_ConditionName,
                ["ListingType"]       = prefs.ColVisible_ListingType,
                ["ListingDuration"]   = prefs.ColVisible_ListingDuration,
                ["Sku"]               = prefs.ColVisible_Sku,
                ["ListingId"]         = prefs.ColVisible_ListingId,
                ["EbayItemId"]        = prefs.ColVisible_EbayItemId,
                ["CategoryName"]      = prefs.ColVisible_CategoryName,
                ["CategoryId"]        = prefs.ColVisible_CategoryId,
                ["StoreCategoryName"] = prefs.ColVisible_StoreCategoryName,
                ["BestOfferEnabled"]  = prefs.ColVisible_BestOfferEnabled,
                ["AutoAcceptPercent"] = prefs.ColVisible_AutoAcceptPercent,
                ["AutoRejectPercent"] = prefs.ColVisible_AutoRejectPercent,
                ["ShippingPolicyName"] = prefs.ColVisible_ShippingPolicyName,
                ["PaymentPolicyName"] = prefs.ColVisible_PaymentPolicyName,
                ["ReturnPolicyName"]  = prefs.ColVisible_ReturnPolicyName,
                ["Country"]           = prefs.ColVisible_Country,
                ["PostalCode"]        = prefs.ColVisible_PostalCode,
                ["ItemLocation"]      = prefs.ColVisible_ItemLocation,
                ["ItemLocationCity"]  = prefs.ColVisible_ItemLocationCity,
                ["ItemLocationState"] = prefs.ColVisible_ItemLocationState,
                ["Currency"]          = prefs.ColVisible_Currency,
                ["BuyItNowPrice"]     = prefs.ColVisible_BuyItNowPrice,
                ["ReservePrice"]      = prefs.ColVisible_ReservePrice,
                ["IsSynced"]          = prefs.ColVisible_IsSynced,
                ["PhotoCount"]        = prefs.ColVisible_PhotoCount,
                ["ScheduledAt"]       = prefs.ColVisible_ScheduledAt,
                ["CreatedAt"]         = prefs.ColVisible_CreatedAt,
                ["UpdatedAt"]         = prefs.ColVisible_UpdatedAt
            };

            foreach (var colDef in ColumnRegistry.All)
            {
                // A registry-level Visible of false leaves the column out of the grid entirely,
                // while a preference of false still adds it but at width 0.
                if (!colDef.Visible) continue;
                // A binding missing from the map is shown by default. For example, "Foo" has no
                // entry, so TryGetValue fails and show is true; "Price" with its preference false
                // gives show false.
                bool show = !visibilityMap.TryGetValue(colDef.Binding, out bool isChecked) || isChecked;

                // Tag holds the binding name, and DataContext holds the sort key (SearchField, or
                // Binding when there is none); UpdateSortIndicators compares that key with
                // _sortColumn.
                var header = new GridViewColumnHeader
                {
                    Content             = colDef.Header,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    MinWidth            = colDef.MinWidth > 0 ? colDef.MinWidth : 0,
                    Tag                 = colDef.Binding,
                    DataContext         = colDef.SearchField ?? colDef.Binding,
                    Height              = 28,
                };
                header.Click += async (s, e) =>
                {
                    // Columns without a SearchField sort by "ListingID". Because their DataContext
                    // holds their Binding instead, the arrow is never placed on such a column's
                    // own header.
                    string key = colDef.SearchField ?? "ListingID";
                    // Clicks cycle through three states: first ascending, then descending, then
                    // back to ListingID ascending. For example, Price↑ → Price↓ → ListingID↑, and
                    // clicking another column always starts it ascending.
                    if (_sortColumn == key)
                    {
                        if (_sortAscending) _sortAscending = false;
                        else { _sortColumn = "ListingID"; _sortAscending = true; }
                    }
                    else { _sortColumn = key; _sortAscending = true; }
                    // Headers are relabelled before the awaited reload, so the arrow reflects the
                    // new order while data is still loading.
                    UpdateSortIndicators();
                    await LoadListingAsync();
                };

                // Hidden columns stay in the grid at width 0 instead of being removed. NaN tells
                // WPF to auto-size a visible column that has no registry width.
                var gvc = new GridViewColumn
                {
                    Width  = show ? (colDef.Width > 0 ? colDef.Width : double.NaN) : 0,
                    Header = header
                };

                // Watches the column's Width and snaps it back when the user drags it narrower
                // than MinWidth. Width 0 (hidden) and NaN (auto) fail the "> 0 && < minW" test, so
                // neither is changed. For example, with minW 60 a drag to 40 resets the width to
                // 60.
                if (colDef.MinWidth > 0)
                {
                    double minW = colDef.MinWidth;
                    // A local copy is captured so each handler refers to its own column.
                    var gvcRef = gvc;
                    DependencyPropertyDescriptor.FromProperty(GridViewColumn.WidthProperty, typeof(GridViewColumn))
                        .AddValueChanged(gvc, (s, e) =>
                        {
                            if (gvcRef.Width > 0 && gvcRef.Width < minW)
                                gvcRef.Width = minW;
                        });
                }

                // Picks one of four cell renderings: a formatted text cell, plain Title text, the
                // Status badge, or centered plain text.
                if (!string.IsNullOrEmpty(colDef.Format))
                {
                    var template = new DataTemplate();
                    var textBlock = new FrameworkElementFactory(typeof(TextBlock));
                    textBlock.SetBinding(TextBlock.TextProperty,
                        new System.Windows.Data.Binding(colDef.Binding) { StringFormat = colDef.Format });
                    // Only Title keeps the default left alignment; every other formatted cell is
                    // centered.
                    if (colDef.Binding != "Title")
                        textBlock.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
                    template.VisualTree = textBlock;
                    gvc.CellTemplate = template;
                }
                else if (colDef.Binding == "Title")
                {
                    // DisplayMemberBinding gives Title a plain left-aligned text cell with no
                    // custom template.
                    gvc.DisplayMemberBinding = new System.Windows.Data.Binding(colDef.Binding);
                }
                else if (colDef.Binding == "Status")
                {
                    // Builds the Status badge as a rounded Border around a TextBlock. The base
                    // style is transparent with zero padding, so any status other than "Active"
                    // shows as bare text.
                    var statusTemplate = new DataTemplate();
                    var borderFactory = new FrameworkElementFactory(typeof(Border));
                    borderFactory.SetValue(Border.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                    borderFactory.SetValue(Border.VerticalAlignmentProperty, VerticalAlignment.Center);
                    borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
                    var badgeStyle = new Style(typeof(Border));
                    badgeStyle.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Transparent));
                    badgeStyle.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.Transparent));
                    badgeStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0)));
                    badgeStyle.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(0)));
                    // The trigger matches the bound value against the exact string "Active"; only
                    // that value gets the green pill background, border and padding.
                    var activeTrigger = new DataTrigger
                    {
                        Binding = new System.Windows.Data.Binding(colDef.Binding),
                        Value = "Active"
                    };
                    activeTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(229, 247, 235))));
                    activeTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(190, 231, 204))));
                    activeTrigger.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
                    activeTrigger.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(8, 1, 8, 1)));
                    badgeStyle.Triggers.Add(activeTrigger);
                    borderFactory.SetValue(Border.StyleProperty, badgeStyle);
                    var statusText = new FrameworkElementFactory(typeof(TextBlock));
                    statusText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(colDef.Binding));
                    statusText.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
                    var statusStyle = new Style(typeof(TextBlock));
                    // A second trigger on the text turns "Active" green, matching the badge
                    // colours.
                    var activeTextTrigger = new DataTrigger
                    {
                        Binding = new System.Windows.Data.Binding(colDef.Binding),
                        Value = "Active"
                    };
                    activeTextTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(34, 139, 77))));
                    statusStyle.Triggers.Add(activeTextTrigger);
                    statusText.SetValue(TextBlock.StyleProperty, statusStyle);
                    borderFactory.AppendChild(statusText);
                    statusTemplate.VisualTree = borderFactory;
                    gvc.CellTemplate = statusTemplate;
                }
                else
                {
                    // Default rendering: the bound value as centered text with no formatting.
                    var template = new DataTemplate();
                    var textBlock = new FrameworkElementFactory(typeof(TextBlock));
                    textBlock.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(colDef.Binding));
                    textBlock.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
                    template.VisualTree = textBlock;
                    gvc.CellTemplate = template;
                }

                listingGridView.Columns.Add(gvc);
            }
        }

        /// <summary>
        /// Moves the sort arrow to the current sort column. Each header's text is stripped of
        /// trailing spaces and arrows, and " ↑" or " ↓" is appended only where DataContext equals
        /// _sortColumn. For example, "Price ↑" becomes "Price" and then "Price ↓" after a second
        /// click.
        /// </summary>
        private void UpdateSortIndicators()
        {
            foreach (GridViewColumn gvc in listingGridView.Columns)
            {
                if (!(gvc.Header is GridViewColumnHeader header)) continue;
                // DataContext holds the sort key set in BuildGridColumns, not a data object.
                string searchField = header.DataContext?.ToString();
                string baseText    = header.Content?.ToString()?.TrimEnd(' ', '↑', '↓');
                header.Content     = searchField == _sortColumn
                    ? baseText + (_sortAscending ? " ↑" : " ↓")
                    : baseText;
            }
        }

        /// <summary>
        /// Fills the search-field combo box with only the registry columns that have a SearchField.
        /// Each item shows the column header, and its Tag carries the field name used for
        /// searching.
        /// </summary>
        private void BuildSearchFieldDropdown()
        {
            cmbSearchField.Items.Clear();
            foreach (var col in ColumnRegistry.All)
            {
                if (col.SearchField == null) continue;
                cmbSearchField.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = col.Header,
                    Tag     = col.SearchField
                });
            }
            // Starts on the first searchable column in registry order.
            cmbSearchField.SelectedIndex = 0;
        }

        /// <summary>
        /// Creates and saves a blank fixed-price, GTC, USD listing with quantity 1, then shows it
        /// selected in the Work In Progress folder.
        /// </summary>
        private async Task OnNewListingAsync()
        {
            try
            {
                // ListingId starts at 0. The lookup and status message below read blank.ListingId
                // after the save, so they find the new row only if the save sets the ID on this
                // object.
                var blank = new ListingRow
                {
                    ListingId       = 0,
                    ListingType     = "FixedPriceItem",
                    ListingDuration = "GTC",
                    Currency        = "USD",
                    Quantity        = 1,
                    Price           = 0,
                    Title           = "",
                    CreatedAt       = DateTime.Now,
                    UpdatedAt       = DateTime.Now,
                    IsDirty         = true,
                };

                await _listingRepo.SaveListingAsync(new[] { blank });
                // Both the IsDirty flag and MarkClean are reset, so the freshly saved row is not
                // treated as having unsaved changes.
                blank.IsDirty = false;
                blank.MarkClean();
                // Clears the row the editor is tracking before the folder reload replaces the grid
                // contents.
                _currentlyEditing = null;

                // The folder is selected only if needed, and the reload is awaited explicitly
                // either way. That way _currentListing is up to date before the search below, even
                // when the folder was already selected.
                var wipNode = FindFolderItemByName("Work In Progress");
                if (wipNode != null && !wipNode.IsSelected)
                    wipNode.IsSelected = true;

                await OnFolderSelectedAsync();

                // found can be null if the reloaded folder does not contain the new ID; selection
                // is then skipped.
                var found = _currentListing.FirstOrDefault(r => r.ListingId == blank.ListingId);
                if (found != null)
                {
                    listingGrid.SelectedItem = found;
                    listingGrid.ScrollIntoView(found);
                }

                lblStatus.Text = $"Created new listing (ID: {blank.ListingId})";
            }
            catch (Exception ex)
            {
                // A failure after the save still leaves the new listing in the repository.
                MessageBox.Show(ex.Message, "Create Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the original's photo records, trying _photoCache first. An empty cached list
        /// counts as a miss, so the repository is queried again. Only non-empty results are cached.
        /// A null result becomes an empty list, so callers can read Count without a null check.
        /// </summary>
        private async Task<List<Picture>> GetPhotosForDuplicateAsync(ListingRow row)
        {
            if (_photoCache.TryGet(row.ListingId, out var cached) && cached?.Count > 0)
                return cached;

            var photos = await _pictureRepo.GetByListingIdAsync(row.ListingId);
            if (photos?.Count > 0)
                _photoCache.Set(row.ListingId, photos);

            return photos ?? new List<Picture>();
        }

        /// <summary>
        /// Makes one copy of each selected listing, including its photo records, and selects the
        /// first copy afterwards.
        /// </summary>
        private async Task OnDuplicateAsync()
        {
            var selected = listingGrid.SelectedItems.Cast<ListingRow>().ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Please select a listing to duplicate.", "Duplicate");
                return;
            }

            try
            {
                // Pending editor changes are pushed into the model and saved first, so the copies
                // read from the repository include them.
                if (_currentlyEditing != null && _hasEditorChanges)
                {
                    await PushEditorToModel(_currentlyEditing);
                    await AutoSaveAsync(_currentlyEditing);
                    _hasEditorChanges = false;
                }

                var freshRows = new List<ListingRow>();
                foreach (var row in selected)
                {
                    // Each row is re-read from the repository; if it is not found, the in-memory
                    // grid row is used instead.
                    var fresh = await _listingRepo.GetByIdAsync(row.ListingId);
                    freshRows.Add(fresh ?? row);
                }

                // copies stays index-aligned with freshRows, which the photo loop below relies on
                // to pair each original with its copy.
                var copies = freshRows.Select(ListingDuplicator.Duplicate).ToList();
                // All copies are saved in one call before any photos are written, because picture
                // records need the copies' IDs.
                await _listingRepo.SaveListingAsync(copies);

                for (int i = 0; i < freshRows.Count; i++)
                {
                    var original = freshRows[i];
                    var copy     = copies[i];

                    var photos = await GetPhotosForDuplicateAsync(original);

                    // Photos are attached only when the original has some and the save produced a
                    // positive ID for the copy.
                    if (photos.Count > 0 && copy.ListingId > 0)
                    {
                        // The new picture records point at the same LocalPath and EbayUrl as the
                        // original's and keep its SortOrder; no file operation happens here.
                        var picCopies = photos.Select(p => new Picture
                        {
                            LocalPath = p.LocalPath,
                            EbayUrl   = p.EbayUrl,
                            SortOrder = p.SortOrder,
                            ListingId = copy.ListingId,
                            DateAdded = DateTime.Now
                        }).ToList();

                        await _pictureRepo.SavePicturesAsync(copy.ListingId, picCopies);
                        // Priming the cache lets later photo lookups for the copy skip the
                        // repository.
                        _photoCache.Set(copy.ListingId, picCopies);
                    }
                }

                _currentlyEditing = null;

                var wipNode = FindFolderItemByName("Work In Progress");
                if (wipNode != null && !wipNode.IsSelected)
                    wipNode.IsSelected = true;

                await OnFolderSelectedAsync();

                // copies[0] exists because an empty selection returned early.
                var found = _currentListing.FirstOrDefault(r => r.ListingId == copies[0].ListingId);
                if (found != null)
                {
                    listingGrid.SelectedItem = found;
                    listingGrid.ScrollIntoView(found);
                }

                lblStatus.Text = $"Duplicated {selected.Count} listing(s)";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Duplicate Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks how many copies to make of each selected listing, then saves them all in one batch
        /// and copies photo records to every new row.
        /// </summary>
        private async Task OnBulkDuplicateAsync()
        {
            var selected = listingGrid.SelectedItems.Cast<ListingRow>().ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Please select at least one listing to duplicate.", "Bulk Duplicate",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The prompt is a modal window built in code, owned by and centered on the main
            // window.
            var win = new Window
            {
                Title = "Bulk Duplicate",
                Width = 300, Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = "Number of copies per listing:",
                Margin = new Thickness(0, 0, 0, 8)
            });

            var countBox = new TextBox { Text = "1", Height = 28, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(countBox);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // confirmed is set only by OK or Enter; closing the window any other way leaves it
            // false and the method returns.
            bool confirmed = false;

            var cancelBtn = new Button { Content = "Cancel", Width = 80, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            cancelBtn.Click += (s, e) => win.Close();

            var okBtn = new Button { Content = "OK", Width = 80, Height = 28,
                                      Background = new SolidColorBrush(Color.FromRgb(60, 130, 220)),
                                      Foreground = Brushes.White, BorderThickness = new Thickness(0),
                                      FontWeight = FontWeights.Bold };
            okBtn.Click += (s, e) => { confirmed = true; win.Close(); };

            // Pressing Enter in the count box acts like OK.
            countBox.KeyDown += (s, e) => { if (e.Key == Key.Return) { confirmed = true; win.Close(); } };

            btnRow.Children.Add(cancelBtn);
            btnRow.Children.Add(okBtn);
            panel.Children.Add(btnRow);
            win.Content = panel;
            win.ShowDialog();

            if (!confirmed) return;
            // The count is validated only after the dialog closes. "0", "-2" and "abc" are
            // rejected; there is no upper bound.
            if (!int.TryParse(countBox.Text, out int copies) || copies < 1)
            {
                MessageBox.Show("Please enter a valid number of copies.", "Invalid Input");
                return;
            }

            try
            {
                if (_currentlyEditing != null && _hasEditorChanges)
                {
                    await PushEditorToModel(_currentlyEditing);
                    await AutoSaveAsync(_currentlyEditing);
                    _hasEditorChanges = false;
                }

                var freshRows = new List<ListingRow>();
                foreach (var row in selected)
                {
                    var fresh = await _listingRepo.GetByIdAsync(row.ListingId);
                    freshRows.Add(fresh ?? row);
                }

                // Photos are loaded once per original, before any copies exist, keyed by
                // ListingId. Rows sharing an ID share one entry.
                var photosByOriginalId = new Dictionary<long, List<Picture>>();
                foreach (var row in freshRows)
                    photosByOriginalId[row.ListingId] = await GetPhotosForDuplicateAsync(row);

                var newListings = new List<ListingRow>();
                var photosToCopy = new List<(ListingRow original, ListingRow copy)>();

                // The outer loop counts rounds and the inner loop walks the originals. For 3
                // copies of A and B the order is A1, B1, A2, B2, A3, B3, so newListings[0] is a
                // copy of the first selected row.
                for (int i = 0; i < copies; i++)
                {
                    foreach (var original in freshRows)
                    {
                        var copy = ListingDuplicator.Duplicate(original);
                        newListings.Add(copy);
                        photosToCopy.Add((original, copy));
                    }
                }

                // One save for every new row; the photo loop below needs the IDs it assigns.
                await _listingRepo.SaveListingAsync(newListings);

                foreach (var (original, copy) in photosToCopy)
                {
                    // A missing entry falls back to an empty list, which skips photo copying for
                    // that row.
                    var originalPhotos = photosByOriginalId.TryGetValue(original.ListingId, out var existing)
                        ? existing : new List<Picture>();

                    if (originalPhotos.Count > 0 && copy.ListingId > 0)
                    {
                        var picCopies = originalPhotos.Select(p => new Picture
                        {
                            LocalPath = p.LocalPath,
                            EbayUrl   = p.EbayUrl,
                            SortOrder = p.SortOrder,
                            ListingId = copy.ListingId,
                            DateAdded = DateTime.Now
                        }).ToList();

                        await _pictureRepo.SavePicturesAsync(copy.ListingId, picCopies);
                        _photoCache.Set(copy.ListingId, picCopies);
                    }
                }

                _currentlyEditing = null;

                var wipNode = FindFolderItemByName("Work In Progress");
                if (wipNode != null && !wipNode.IsSelected)
                    wipNode.IsSelected = true;

                await OnFolderSelectedAsync();

                var found = _currentListing.FirstOrDefault(r => r.ListingId == newListings[0].ListingId);
                if (found != null)
                {
                    listingGrid.SelectedItem = found;
                    listingGrid.ScrollIntoView(found);
                }

                // The wording switches between "copy" and "copies". For example, 3 copies of 2
                // listings gives "Created 6 duplicate(s) (3 copies × 2 listing(s))".
                lblStatus.Text = $"Created {newListings.Count} duplicate(s) " +
                                 $"({copies} cop{(copies == 1 ? "y" : "ies")} × {selected.Count} listing(s))";
            }
            catch (Exception ex)
            {
                // The error is shown both in the status bar and in a message box.
                lblStatus.Text = "Error during bulk duplicate: " + ex.Message;
                MessageBox.Show(ex.Message, "Bulk Duplicate Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the selected listings and their picture records after a danger-styled
        /// confirmation, then reloads the grid and the error badge.
        /// </summary>
        private async Task OnDeleteSelectedAsync()
        {
            var selected = listingGrid.SelectedItems.Cast<ListingRow>().ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Please select at least one listing to delete.", "Delete");
                return;
            }

            // The prompt wording changes for a single row versus several.
            var msg = selected.Count == 1
                ? "Delete the selected listing?"
                : $"Delete {selected.Count} selected listings?";

            if (!ConfirmDialog.Show(msg, "Delete", "Delete", "Cancel", danger: true, owner: this))
                return;

            try
            {
                // Rows with an ID of 0 or less are not sent to either repository. Picture records
                // are deleted before the listings, and the repositories are not called at all when
                // no positive IDs remain.
                var ids = selected.Where(r => r.ListingId > 0).Select(r => r.ListingId).ToList();
                if (ids.Count > 0)
                {
                    await _pictureRepo.DeleteByListingIdsAsync(ids);
                    await _listingRepo.DeleteListingAsync(ids);
                }
                // The reload runs even when nothing was deleted. The status count includes every
                // selected row, including those without a positive ID.
                await LoadListingAsync();
                await UpdateErrorBadgeAsync();
                lblStatus.Text = $"Deleted {selected.Count} listing(s)";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the sales tab with sold history for the single selected row, passing both the eBay
        /// item ID and the title to the sales panel.
        /// </summary>
        private void OnSoldHistoryClick(object sender, RoutedEventArgs e)
        {
            var selected = listingGrid.SelectedItem as ListingRow;
            if (selected == null)
            {
                MessageBox.Show("Please select a listing first.", "Sold History",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            OpenTab(TAB_SALES);
            salesPanel.ShowSoldHistoryForListing(selected.EbayItemId, selected.Title);

            // The status text reflects which value the history is shown for: the item ID when
            // EbayItemId is not blank, otherwise a search by title.
            lblStatus.Text = !string.IsNullOrWhiteSpace(selected.EbayItemId)
                ? "Showing sold history for eBay item " + selected.EbayItemId + "."
                : "Showing sold history search for '" + selected.Title + "'.";
        }

        /// <summary>
        /// Opens the bulk edit dialog for the selected rows that pass IsEditable, after a license
        /// check and a confirmation when some rows are skipped. It can then submit those rows and
        /// refreshes the grid.
        /// </summary>
        private async void OnBulkEdit()
        {
            // The plan check runs before anything else, so an unlicensed user never sees the
            // selection prompts.
            if (!PlanAllows(CurrentLicense.Entitlements.BulkEdit, "Bulk Edit")) return;
            var selected = listingGrid.SelectedItems.Cast<ListingRow>().ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Please select at least one listing.", "Bulk Edit");
                return;
            }

            var editable = selected.Where(IsEditable).ToList();
            // skipped is the number of selected rows that failed IsEditable. For example, 5
            // selected with 3 editable gives 2 skipped.
            int skipped = selected.Count - editable.Count;

            if (editable.Count == 0)
            {
                MessageBox.Show(
                    "None of the selected listings can be bulk edited.\n\n" +
                    "Completed and Ended listings are read-only. " +
                    "Work In Progress, Active, and Error listings can be edited.",
                    "Bulk Edit Blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The user must answer Yes to continue with only the editable rows; any other answer
            // cancels.
            if (skipped > 0)
            {
                var proceed = MessageBox.Show(
                    $"{skipped} of {selected.Count} selected listing(s) are Completed or Ended " +
                    $"and cannot be edited — they will be skipped.\n\n" +
                    $"Continue editing the remaining {editable.Count} listing(s)?",
                    "Some Listings Skipped", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (proceed != MessageBoxResult.Yes) return;
            }

            // The dialog gets the editable rows, the active account context, the three policy
            // lists and both repositories, and is shown modally.
            var win = new BulkEditWindow(editable, _activeAccountContext, _shippingPolicies, _paymentPolicies, _returnPolicies, _listingRepo, _pictureRepo);
            win.Owner = this;
            win.ShowDialog();

            // SubmitToEbayAfterApply is read after the dialog closes, and submission covers only
            // the editable rows.
            if (win.SubmitToEbayAfterApply)
                await OnSubmitNowAsync(editable);

            // Setting ItemsSource to null and back makes the grid rebuild its rows from
            // _currentListing, so edits made to the same row objects become visible.
            listingGrid.ItemsSource = null;
            listingGrid.ItemsSource = _currentListing;
        }
    }
}
