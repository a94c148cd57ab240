/*
 * Shows and edits a listing's photo slots in the main window, and runs the submit and schedule
 * actions. BuildPhotoSlots fetches a listing's pictures from the repository when needed, then
 * builds a grid of slot borders and starts one image load per filled slot. Each slot's click, drag
 * and context-menu handlers change the listing's picture list, update _photoCache, save through
 * SavePicturesAsync and then call BuildPhotoSlots again. A version counter drops rebuilds that a
 * newer one has overtaken. The submit arrow works out which listings to act on and toggles a
 * dropdown whose handlers submit now or schedule, and helper methods write success, errors,
 * picture URLs and schedule times straight to the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Dapper;
using Calrator.Data;
using Calrator.Helpers;
using Calrator.Models;
using Calrator.Services;

namespace ZenriDex
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Needs at least two selected grid rows; with fewer, it shows an information box and does
        /// nothing else. When the dialog returns true, ItemsSource is set to null and then back to
        /// the same _currentListing collection, which makes the grid rebuild its rows from the
        /// changed listings.
        /// </summary>
        private void OnBulkAssignPhotos(object sender, RoutedEventArgs e)
        {
            var selected = listingGrid.SelectedItems.Cast<ListingRow>().ToList();
            if (selected.Count < 2)
            {
                System.Windows.MessageBox.Show(
                    "Please select at least 2 listings to use Bulk Assign Photos.",
                    "Bulk Assign Photos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new BulkAssignPhotosWindow(selected, _listingRepo, _pictureRepo) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                listingGrid.ItemsSource = null;
                listingGrid.ItemsSource = _currentListing;
                lblStatus.Text = $"Photos assigned to {selected.Count} listing(s)";
            }
        }


        /// <summary>
        /// Raised by every BuildPhotoSlots call. A call that awaited the repository compares its
        /// own number with this field afterwards and stops if a newer call started in the meantime,
        /// so only the most recent listing's grid ends up in photoPanel.
        /// </summary>
        private int _photoSlotsVersion;

        /// <summary>
        /// The panel is cleared at once, before any await. After the optional fetch, slot i shows
        /// Pictures[i] when that index exists and an empty slot otherwise. Image loads are started
        /// without awaiting them, so the grid appears straight away with + placeholders that are
        /// swapped for thumbnails as each image arrives.
        /// </summary>
        private async void BuildPhotoSlots(ListingRow? listing)
        {
            int version = ++_photoSlotsVersion;
            // Clear existing slots from the UniformGrid container
            photoPanel.Children.Clear();

            // Lazy loading for Pictures (local mirror performance optimization)
            if (listing != null && listing.ListingId > 0 && (listing.Pictures == null || listing.Pictures.Count == 0))
            {
                // The fetch runs only for saved listings (ListingId > 0) whose picture list is
                // null or empty. The fetched list is stored on the listing even when it is empty,
                // but Photos and the cache change only when at least one picture comes back. Fetch
                // errors are swallowed, and the slots are then built from whatever Pictures
                // already holds.
                try
                {
                    var pics = await _pictureRepo.GetByListingIdAsync(listing.ListingId);
                    listing.Pictures = pics;
                    if (pics != null && pics.Count > 0)
                    {
                        listing.Photos = pics.Count;
                        _photoCache.Set(listing.ListingId, pics);
                    }
                }
                catch { }
                // Example: selecting listing A starts version 5, and selecting B starts version 6
                // before A's query returns. A's call then sees 5 != 6 and returns without adding
                // its grid, so B's slots are not overwritten.
                if (version != _photoSlotsVersion) return;
            }

            // Two rows of twelve give 24 cells, and slots are added in index order, so they fill
            // the top row from left to right and then the bottom row.
            var uniformGrid = new UniformGrid { Rows = 2, Columns = 12 };

            for (int i = 0; i < PicTabSlotCount; i++)
            {
                var picture = (listing?.Pictures != null && i < listing.Pictures.Count)
                    ? listing.Pictures[i]
                    : null;

                var slot = MakePhotoSlot(i, picture, listing);
                uniformGrid.Children.Add(slot);
                
                if (picture != null)
                {
                    // The task is discarded so the loop keeps going; LoadPhotoAsync catches its
                    // own load errors and leaves the placeholder in place when a load fails.
                    _ = LoadPhotoAsync(slot, picture);
                }
            }

            // The grid is attached only once every slot exists, and only when no fetch was needed
            // or the version check after the fetch passed.
            photoPanel.Children.Add(uniformGrid);
        }

        // Loads a photo image into an existing slot border without blocking the UI thread
        private async Task LoadPhotoAsync(Border border, Calrator.Models.Picture pic)
        {
            // Stays null when neither source gives an image, and the slot then keeps the +
            // placeholder.
            BitmapImage? bmp = null;
            try
            {
                // Both values are read with the null-conditional operator, so a null picture gives
                // no path and no URL and nothing is loaded.
                string? localPath = pic?.LocalPath;
                string? ebayUrl = pic?.EbayUrl;

                // Prefer local file — it is the user's chosen photo, even if an older
                // EbayUrl value also exists on the row from the sync process.
                if (!string.IsNullOrEmpty(localPath) && System.IO.File.Exists(localPath))
                {
                    // Local files do not go through _bitmapCache. They are read and decoded again
                    // on every rebuild, so a file changed on disk shows its current contents.
                    bmp = await LoadFromLocalFileAsync(localPath);
                }
                else if (!string.IsNullOrEmpty(ebayUrl))
                {
                    // Thread-safe cache lookup
                    lock (_bitmapCacheLock)
                    {
                        // On a miss, TryGetValue sets bmp to null, and that null is what starts
                        // the download below.
                        _bitmapCache.TryGetValue(ebayUrl, out bmp);
                    }

                    if (bmp == null)
                    {
                        // Await the full download + decode chain so the HTTP call
                        // and image decode happen sequentially, never concurrently
                        bmp = await LoadFromUrlAsync(ebayUrl);

                        // Only cache on success — never store a null result
                        if (bmp != null)
                        {
                            // Reaching 200 entries empties the whole cache rather than trimming
                            // it. Example: with 200 entries cached, the next new URL clears the
                            // cache and leaves it holding that one image.
                            lock (_bitmapCacheLock)
                            {
                                // Simple eviction — keep cache under 200 entries
                                if (_bitmapCache.Count >= 200) _bitmapCache.Clear();
                                _bitmapCache[ebayUrl] = bmp;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure falls through to the placeholder drawn by MakePhotoSlot
            }

            // Marshal the actual UI update back to the UI thread
            if (bmp != null)
            {
                // Both loaders freeze the bitmap, which is what allows it to be used on the UI
                // thread here. UniformToFill crops the image so it covers the whole 44×44 square
                // inside the 48×48 border.
                await Dispatcher.InvokeAsync(() =>
                {
                    var thumbnail = new Rectangle
                    {
                        Width = 44, Height = 44,
                        Fill = new ImageBrush
                        {
                            ImageSource   = bmp,
                            Stretch       = System.Windows.Media.Stretch.UniformToFill,
                            AlignmentX    = AlignmentX.Center,
                            AlignmentY    = AlignmentY.Center
                        }
                    };
                    // Assigning Child replaces the + TextBlock that AddPlusSign put there.
                    border.Child = thumbnail;
                });
            }
        }

        /// <summary>
        /// Reads and decodes the file on a thread-pool thread, and returns null for any error
        /// instead of throwing.
        /// </summary>
        private static Task<BitmapImage?> LoadFromLocalFileAsync(string path)
        {
            return Task.Run<BitmapImage?>(() =>
            {
                try
                {
                    // Read entire file into memory first — this releases the
                    // file lock immediately so the file can be overwritten
                    // on disk without hitting the "file in use" error
                    byte[] data = System.IO.File.ReadAllBytes(path);

                    // Decode from memory stream — no file handle held open
                    var bmp = new BitmapImage();
                    // With CacheOption OnLoad, EndInit decodes the whole stream straight away,
                    // which is why the MemoryStream can be disposed right after this block.
                    // DecodePixelWidth 48 decodes at slot width to keep memory small, and the
                    // height follows the image's aspect ratio.
                    using (var ms = new System.IO.MemoryStream(data))
                    {
                        bmp.BeginInit();
                        bmp.StreamSource = ms;
                        bmp.DecodePixelWidth = 48;
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                    }
                    // Freezing makes the bitmap read-only, so code on threads other than this
                    // worker can use it.
                    bmp.Freeze();
                    return bmp;
                }
                catch { return null; }
            });
        }

        /// <summary>
        /// Two try layers: the outer one turns download exceptions into null and the inner one
        /// turns decode exceptions into null, so callers only ever get a bitmap or null.
        /// </summary>
        private static async Task<BitmapImage?> LoadFromUrlAsync(string url)
        {
            try
            {
                // Await the download fully on this background thread before
                // doing any decode work. ConfigureAwait(false) ensures we
                // don't re-enter the UI SynchronizationContext between the
                // HTTP operation and the decode Task.Run below.
                byte[] bytes = await _imgClient.GetByteArrayAsync(url).ConfigureAwait(false);

                return await Task.Run<BitmapImage?>(() =>
                {
                    try
                    {
                        var bmp = new BitmapImage();
                        // The using declaration disposes the stream when the lambda returns, which
                        // is after EndInit has already decoded it because of the OnLoad cache
                        // option.
                        using var ms = new MemoryStream(bytes);
                        bmp.BeginInit();
                        bmp.StreamSource = ms;
                        bmp.DecodePixelWidth = 48;
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze(); // Must be frozen before crossing thread boundary to UI
                        return bmp;
                    }
                    catch { return null; }
                }).ConfigureAwait(false);
            }
            catch { return null; }
        }

        // ── Shared slot factory ──────────────────────────────────────────────
        private Border MakePhotoSlot(int index, Calrator.Models.Picture? picture, ListingRow? listing)
        {
            // Tag keeps the slot index on the border. The handlers below use the index, picture
            // and listing captured from this call, so each slot acts on the data as it was when
            // BuildPhotoSlots created it, and every change below ends with a rebuild.
            var border = new Border
            {
                Width            = 48,
                Height           = 48,
                Margin           = new Thickness(2),
                BorderThickness  = new Thickness(1),
                BorderBrush      = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                Background       = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
                AllowDrop        = true,
                Tag              = index
            };

            // Show + placeholder. A photo, once loaded, replaces it via LoadPhotoAsync.
            AddPlusSign(border);

            // Only filled slots get a tooltip; empty slots show just the + sign.
            if (picture != null)
                border.ToolTip = "Click to add more photos • Drag to reorder";

            // Hover highlight: the border turns blue and two pixels thick on enter, and goes back
            // to the idle grey one-pixel border on leave.
            border.MouseEnter += (s, e) =>
            {
                border.BorderBrush     = new SolidColorBrush(Color.FromRgb(76, 140, 200));
                border.BorderThickness = new Thickness(2);
            };
            border.MouseLeave += (s, e) =>
            {
                border.BorderBrush     = new SolidColorBrush(Color.FromRgb(200, 200, 200));
                border.BorderThickness = new Thickness(1);
            };

            // Left-click slot -> add photos starting at this slot
            border.MouseLeftButtonUp += async (s, e) =>
            {
                // Empty and filled slots both open the file picker. Nothing happens when the slots
                // were built without a listing.
                if (listing != null)
                    await AddPhotosFromSlotAsync(index, listing);
            };

            // Left-click on a filled slot from index 6 on swaps its photo with the
            // one in the previous slot.
            border.PreviewMouseLeftButtonDown += async (s, e) =>
            {
                // Guards: a listing is needed, slots 0 to 5 never swap, the slot must have held a
                // picture when it was built, and the index must still fall inside the current
                // picture list.
                if (listing == null) return;
                if (index < 6)                  return;
                if (picture == null)            return; // nothing to move
                if (index >= listing.Pictures.Count) return;
                // Marking the preview event handled means handlers on the bubbling
                // MouseLeftButtonDown that follows it do not run for this click.
                e.Handled = true;

                // Swap picture with the one in the previous slot
                int sourceIndex = index;
                // Example: clicking slot 7 swaps Pictures[7] with Pictures[6]. The swap is done on
                // a copy, and the copy is then assigned back to the listing and the cache.
                int targetIndex = index - 1;
                var pics = new System.Collections.Generic.List<Calrator.Models.Picture>(listing.Pictures);
                var tmp  = pics[sourceIndex];
                pics[sourceIndex] = pics[targetIndex];
                pics[targetIndex] = tmp;
                listing.IsDirty = true;
                listing.Pictures        = pics;
                _photoCache.Set(listing.ListingId, listing.Pictures);
                _hasEditorChanges       = true;
                await _pictureRepo.SavePicturesAsync(listing.ListingId, listing.Pictures);
                // Pictures is not empty here, so the rebuild skips the repository fetch and draws
                // directly from the swapped list in memory.
                BuildPhotoSlots(listing);
            };

            // Dragging a filled slot starts a reorder drag carrying its slot index
            border.PreviewMouseMove += (s, e) =>
            {
                // Only filled slots can be dragged, and only while the left button is held. The
                // drag data is just the slot index under PictureDragFormat.
                if (listing == null || picture == null) return;
                if (e.LeftButton != MouseButtonState.Pressed) return;
                // DoDragDrop does not return until the drop completes or is cancelled.
                DragDrop.DoDragDrop(border, new DataObject(PictureDragFormat, index), DragDropEffects.Move);
            };

            // Drag & Drop between slots → reorders the photos
            border.DragEnter += (s, e) =>
            {
                // Only data in PictureDragFormat is accepted, so files dragged in from outside get
                // the no-drop cursor. The green highlight is applied in every case and is removed
                // again on DragLeave or Drop.
                e.Effects = e.Data.GetDataPresent(PictureDragFormat)
                    ? DragDropEffects.Move
                    : DragDropEffects.None;
                e.Handled = true;
                border.BorderBrush     = new SolidColorBrush(Color.FromRgb(92, 172, 103));
                border.BorderThickness = new Thickness(2);
                border.Background      = new SolidColorBrush(Color.FromRgb(240, 253, 244));
            };
            border.DragOver += (s, e) =>
            {
                e.Effects = e.Data.GetDataPresent(PictureDragFormat)
                    ? DragDropEffects.Move
                    : DragDropEffects.None;
                e.Handled = true;
            };
            border.DragLeave += (s, e) =>
            {
                border.BorderBrush     = new SolidColorBrush(Color.FromRgb(200, 200, 200));
                border.BorderThickness = new Thickness(1);
                border.Background      = new SolidColorBrush(Color.FromRgb(245, 245, 245));
            };
            border.Drop += (s, e) =>
            {
                border.BorderBrush     = new SolidColorBrush(Color.FromRgb(200, 200, 200));
                border.BorderThickness = new Thickness(1);
                border.Background      = new SolidColorBrush(Color.FromRgb(245, 245, 245));

                // The pattern match on int gets back the source slot index that PreviewMouseMove
                // put into the drag data.
                if (listing != null &&
                    e.Data.GetDataPresent(PictureDragFormat) &&
                    e.Data.GetData(PictureDragFormat) is int source)
                {
                    // A drop on a slot past the last picture maps to the end of the list. Example:
                    // with 4 pictures, dragging slot 1 onto slot 10 gives target 4; after the
                    // source is removed ReorderPictures clamps that to 3, so the dragged picture
                    // becomes the last one.
                    int target = index >= listing.Pictures.Count
                        ? listing.Pictures.Count
                        : index;

                    // ReorderPictures is async void, so this handler returns before the save and
                    // the rebuild have finished.
                    ReorderPictures(listing, source, target);
                    e.Handled = true;
                }
            };

            // Right-click context menu
            var ctx = new System.Windows.Controls.ContextMenu();

            // Add does the same as a left click on the slot: photos are inserted starting at this
            // index.
            var miAdd = new System.Windows.Controls.MenuItem { Header = "Add Photo(s)" };
            miAdd.Click += async (s, e) =>
            {
                if (listing != null)
                    await AddPhotosFromSlotAsync(index, listing);
            };

            var miRemove = new System.Windows.Controls.MenuItem { Header = "Remove Photo" };
            miRemove.Click += async (s, e) =>
            {
                // Needs a picture at this index that has a local path or an eBay URL; entries with
                // neither are left alone.
                if (listing == null || listing.Pictures == null || index >= listing.Pictures.Count) return;
                if (string.IsNullOrEmpty(listing.Pictures[index].LocalPath)
                    && string.IsNullOrEmpty(listing.Pictures[index].EbayUrl)) return;

                // Mark for SQL deletion; SavePicturesAsync leaves flagged pictures out
                listing.Pictures[index].DeletedFlag = true;
                // The flag is set on the shared Picture object, so the list stored in the cache
                // carries it as well.
                _photoCache.Set(listing.ListingId, listing.Pictures);
                listing.IsDirty = true;
                _hasEditorChanges          = true;
                await _pictureRepo.SavePicturesAsync(listing.ListingId, listing.Pictures);
                BuildPhotoSlots(listing);
            };

            // "Remove All Photos" — only counts un-deleted pictures
            var miClear = new System.Windows.Controls.MenuItem { Header = "Remove All Photos" };
            miClear.Click += async (s, e) =>
            {
                if (listing == null || listing.Pictures == null) return;
                // Pictures that are already flagged are ignored, and if none are left active the
                // click does nothing.
                var active = listing.Pictures.Where(p => !p.DeletedFlag).ToList();
                if (!active.Any()) return;

                // Mark every active picture for SQL deletion; the save below leaves them out
                foreach (var pic in active)
                    pic.DeletedFlag = true;

                // From here on, Pictures holds only the newly flagged entries, and those are what
                // the save receives.
                listing.Pictures = active; // keep active list for cache + repo save
                _photoCache.Set(listing.ListingId, listing.Pictures);
                listing.IsDirty = true;
                _hasEditorChanges          = true;
                await _pictureRepo.SavePicturesAsync(listing.ListingId, listing.Pictures);
                BuildPhotoSlots(listing);
            };

            // Menu order is Add, Remove, a separator, then Remove All.
            ctx.Items.Add(miAdd);
            ctx.Items.Add(miRemove);
            ctx.Items.Add(new System.Windows.Controls.Separator());
            ctx.Items.Add(miClear);
            border.ContextMenu = ctx;

            return border;
        }

        // Reorders the pictures list by dragging a slot from sourceIndex to targetIndex.
        private async void ReorderPictures(ListingRow listing, int sourceIndex, int targetIndex)
        {
            // The work is done on a copy that is assigned back at the end, and a source index out
            // of range stops the method before anything changes.
            if (listing == null || listing.Pictures == null) return;
            var pics = new System.Collections.Generic.List<Calrator.Models.Picture>(listing.Pictures);
            if (sourceIndex < 0 || sourceIndex >= pics.Count) return;

            var moving = pics[sourceIndex];
            pics.RemoveAt(sourceIndex);

            // The target is clamped to 0..Count of the list after the removal. Example: for A B C
            // D E with source 0 and target 3, removing A leaves B C D E, and inserting at 3 gives
            // B C D A E.
            int insertion = targetIndex;
            if (insertion > pics.Count) insertion = pics.Count;
            if (insertion < 0)          insertion = 0;
            pics.Insert(insertion, moving);

            // SortOrder is renumbered 0..n-1 from list position, so the stored order matches the
            // order of the slots.
            for (int n = 0; n < pics.Count; n++)
                pics[n].SortOrder = n;

            listing.Pictures  = pics;
            listing.IsDirty = true;
            _hasEditorChanges = true;
            _photoCache.Set(listing.ListingId, listing.Pictures);

            // Save the newly ordered list to the repo first
            await _pictureRepo.SavePicturesAsync(listing.ListingId, listing.Pictures);

            // Rebuild the slots only after the data has been reliably written
            await Dispatcher.InvokeAsync(() =>
            {
                // The subtitle is set after the rebuild to show that the listing has pending
                // edits.
                BuildPhotoSlots(listing);
                lblSubtitle.Text = "● Unsaved changes";
            });
        }

        /// <summary>
        /// Puts a centered grey + as the border's only child; LoadPhotoAsync later replaces it with
        /// the thumbnail.
        /// </summary>
        private void AddPlusSign(Border border)
        {
            border.Child = new TextBlock
            {
                Text                = "+",
                FontSize            = 18,
                Foreground          = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center
            };
        }

        // Opens a multi-select file dialog and inserts the chosen photos starting
        // at the given slot index, preserving existing photos at earlier indexes.
        private async Task AddPhotosFromSlotAsync(int startIndex, ListingRow listing)
        {
            // The filter lists common image types first and All Files second. If the dialog is
            // cancelled, nothing changes, including the listing save.
            var dlg = new OpenFileDialog
            {
                Title       = "Select Photo(s)",
                Filter      = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|All Files|*.*",
                Multiselect = true
            };
            if (dlg.ShowDialog(this) != true) return;

            // Save parent listing to get ID if it's a new listing
            if (listing.ListingId == 0)
                await _listingRepo.SaveListingAsync(new[] { listing });
                
            // A null list is replaced with an empty one so the loop below can index into it and
            // add to it.
            if (listing.Pictures == null)
                listing.Pictures = new System.Collections.Generic.List<Calrator.Models.Picture>();

            // One file per slot, moving forward from the clicked slot. Slots holding a local path
            // are skipped, entries that have only an eBay URL are overwritten, and past the end of
            // the list new pictures are appended. Example: start at 2 with 4 entries, where index
            // 2 is local and index 3 is URL-only, and three files chosen: the first file skips 2
            // and replaces 3, the second is appended at 4, the third at 5.
            int slot = startIndex;
            foreach (string filePath in dlg.FileNames)
            {
                // Skip slots already occupied by a local picture
                while (slot < PicTabSlotCount && slot < listing.Pictures.Count &&
                       !string.IsNullOrEmpty(listing.Pictures[slot].LocalPath))
                    slot++;

                // Once PicTabSlotCount is reached, the remaining chosen files are ignored without
                // any message.
                if (slot >= PicTabSlotCount) break;

                if (slot < listing.Pictures.Count)
                {
                    // Replace eBay placeholder in existing slot
                    listing.Pictures[slot].LocalPath = filePath;
                    listing.Pictures[slot].EbayUrl   = null;
                    listing.Pictures[slot].ListingId = listing.ListingId;
                }
                else
                {
                    listing.Pictures.Add(new Calrator.Models.Picture
                    {
                        LocalPath  = filePath,
                        SortOrder  = slot,
                        ListingId  = listing.ListingId
                    });
                }
                slot++;
            }

            listing.IsDirty = true;
            _hasEditorChanges  = true;
            // A new list instance is assigned to the listing, and Photos is set to match its new
            // Count.
            listing.Pictures        = new System.Collections.Generic.List<Calrator.Models.Picture>(listing.Pictures);
            listing.Photos          = listing.Pictures.Count;
            _photoCache.Set(listing.ListingId, listing.Pictures);

            // Save to repo
            await _pictureRepo.SavePicturesAsync(listing.ListingId, listing.Pictures);

            // Rebuild slots after DB save so pictures are saved
            await Dispatcher.InvokeAsync(() =>
            {
                BuildPhotoSlots(listing);
                lblSubtitle.Text = "● Unsaved changes";
            });
        }

        /// <summary>
        /// When called from another thread, it runs itself again on the UI thread with
        /// Dispatcher.Invoke and returns, so callers can use it from any thread.
        /// </summary>
        private void ShowToast(string icon, string message,
                                  string textColor, string bgTop, string bgBottom,
                                  bool autoDismiss = false)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() =>
                    ShowToast(icon, message, textColor, bgTop, bgBottom, autoDismiss));
                return;
            }

            // Stopping any pending timer keeps an earlier auto-dismiss from hiding this new
            // message.
            _toastTimer?.Stop();

            toastIcon.Text = icon;
            toastText.Text = message;
            // Colors arrive as strings, such as the hex values the callers pass, and are parsed by
            // ColorConverter; a string it cannot parse throws.
            toastText.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(textColor));

            // A vertical gradient running from bgTop at the top edge to bgBottom at the bottom
            // edge.
            toastStrip.Background = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(bgTop),
                (Color)ColorConverter.ConvertFromString(bgBottom),
                new Point(0, 0),
                new Point(0, 1));

            toastStrip.Visibility = Visibility.Visible;

            if (autoDismiss)
            {
                // A new timer is created for each auto-dismissing toast; it hides the strip after
                // 5 seconds and stops itself. Without autoDismiss, the toast stays until
                // OnDismissToast or a later toast replaces it.
                _toastTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(5)
                };
                _toastTimer.Tick += (s, e) =>
                {
                    toastStrip.Visibility = Visibility.Collapsed;
                    _toastTimer.Stop();
                };
                _toastTimer.Start();
            }
        }


        private void OnDismissToast(object sender, RoutedEventArgs e)
        {
            _toastTimer?.Stop();
            toastStrip.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The selection rule shared with both dropdown handlers: the grid's selected rows, or the
        /// listing open in the editor when no row is selected.
        /// </summary>
        private void OnSubmitArrowClick(object sender, RoutedEventArgs e)
        {
            var selected = listingGrid.SelectedItems.Cast<ListingRow>().ToList();
            if (selected.Count == 0 && _currentlyEditing != null)
                selected = new List<ListingRow> { _currentlyEditing };

            if (selected.Count == 0)
            {
                ShowToast("ℹ️", "Select one or more listings first.", "#1E40AF", "#EFF6FF", "#DBEAFE", autoDismiss: true);
                return;
            }

            // Update button labels to reflect selection count, then toggle the dropdown
            btnDropSubmitNow.Content = BuildDropdownContent("🚀", selected.Count == 1
                ? "Submit Now"
                : $"Submit Now  ({selected.Count})");
            // Example: with three rows selected the items read "Submit Now  (3)" and "Schedule
            // Listing  (3)"; with one row the count is left off.
            btnDropSchedule.Content = BuildDropdownContent("🗓", selected.Count == 1
                ? "Schedule Listing"
                : $"Schedule Listing  ({selected.Count})");

            // Toggling means a second click on the arrow closes the dropdown.
            submitDropdown.IsOpen = !submitDropdown.IsOpen;
        }

        /// <summary>
        /// Icon then label side by side, with an 8-pixel gap after the icon and both centered
        /// vertically.
        /// </summary>
        private static StackPanel BuildDropdownContent(string icon, string label)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = icon, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }

        /// <summary>
        /// Closes the dropdown and works out the selection again at click time, so the selection
        /// used is the current one rather than the one from when the dropdown opened.
        /// </summary>
        private async void OnDropSubmitNowClick(object sender, RoutedEventArgs e)
        {
            submitDropdown.IsOpen = false;
            var selected = listingGrid.SelectedItems.Cast<ListingRow>().ToList();
            if (selected.Count == 0 && _currentlyEditing != null)
                selected = new List<ListingRow> { _currentlyEditing };
            await OnSubmitNowAsync(selected);
        }

        private void OnDropScheduleClick(object sender, RoutedEventArgs e)
        {
            submitDropdown.IsOpen = false;
            var selected = listingGrid.SelectedItems.Cast<ListingRow>().ToList();
            if (selected.Count == 0 && _currentlyEditing != null)
                selected = new List<ListingRow> { _currentlyEditing };
            OnScheduleListings(selected);
        }

        /// <summary>
        /// The database row is written with the EbayItemId and OfferId already set on the listing.
        /// MarkClean runs only after that update has completed, so if the update throws, the row
        /// keeps its dirty state.
        /// </summary>
        private async Task SetListingSuccessInUiAsync(ListingRow listing)
        {
            // Update the in-memory ListingRow so the grid re-renders
            listing.IsDirty = true;
            listing.Status = "Active";
            listing.ScheduledAt = null;
            listing.IsSynced = true;

            ClearUnsyncedRowStyle(listing);

            listing.IsSynced = true;


            // Updates the database columns via Dapper
            using var conn = new System.Data.SqlClient.SqlConnection(Calrator.Helpers.AppSettings.ConnectionString);
            // The UserID condition limits the update to rows that belong to the current user. It
            // also clears LastError and ScheduledAt and sets ApiOrigin to 'Trading'.
            await conn.ExecuteAsync(@"UPDATE Listing SET
                    IsSynced    = 1,
                    EbayItemId  = @ebayItemId,
                    OfferId     = @offerId,
                    Status      = 'Active',
                    ApiOrigin   = 'Trading',
                    LastError   = NULL,
                    ScheduledAt = NULL,
                    UpdatedAt   = GETDATE()
                  WHERE ListingID = @listingId AND UserID = @userId",
                new {
                    ebayItemId = listing.EbayItemId,
                    offerId = listing.OfferId,
                    listingId = listing.ListingId,
                    userId = _currentUserId
                });
            listing.MarkClean();

            await UpdateErrorBadgeAsync();
        }

        private async Task SetListingErrorInUiAsync(long listingId, string error)
        {
            // Errors longer than 2000 characters are cut to their first 2000. A null error skips
            // the check, because null > 2000 is false, and it is stored as NULL.
            if (error?.Length > 2000) error = error.Substring(0, 2000);

            using var conn = new System.Data.SqlClient.SqlConnection(Calrator.Helpers.AppSettings.ConnectionString);
            // Status changes to 'Error' only when it was null, empty or 'Active'. Any other status
            // is kept and only LastError changes; for example, Active becomes Error but Completed
            // stays Completed.
            await conn.ExecuteAsync(@"UPDATE Listing SET
                    Status    = CASE
                                    WHEN Status IS NULL OR Status = '' OR Status = 'Active'
                                    THEN 'Error'
                                    ELSE Status
                                END,
                    LastError = @error,
                    UpdatedAt = GETDATE()
                  WHERE ListingID = @listingId AND UserID = @userId",
                new {
                    listingId = listingId,
                    error = error,
                    userId = _currentUserId
                });

            // The success and error paths both refresh the error badge after writing.
            await UpdateErrorBadgeAsync();
        }

        /// <summary>
        /// Changes only the database row for the given PictureID; Picture objects in memory and in
        /// _photoCache keep their old EbayUrl.
        /// </summary>
        private async Task UpdatePictureEbayUrlInUiAsync(int pictureId, string ebayUrl)
        {
            using var conn = new System.Data.SqlClient.SqlConnection(Calrator.Helpers.AppSettings.ConnectionString);
            await conn.ExecuteAsync("UPDATE Pictures SET EbayUrl = @ebayUrl WHERE PictureID = @pictureId",
                new {
                    ebayUrl = ebayUrl,
                    pictureId = pictureId
                });
        }

        /// <summary>
        /// Drops rows that IsEditable rejects and tells the user how many were skipped, then asks
        /// the dialog for a start time and an interval.
        /// </summary>
        private void OnScheduleListings(System.Collections.Generic.List<ListingRow> listings)
        {
            if (listings.Count == 0) return;

            // Skip listings that can no longer be edited (Completed/Ended)
            var skipped = listings.Where(l => !IsEditable(l)).ToList();
            // Example: five rows selected, two of them Ended, gives "2 listing(s) skipped
            // (Completed/Ended) — scheduling the remaining 3."
            if (skipped.Count > 0)
            {
                listings = listings.Where(l => IsEditable(l)).ToList();
                if (listings.Count == 0)
                {
                    ShowToast("ℹ️", "None of the selected listings can be scheduled — they are Completed or Ended.",
                        "#1E40AF", "#EFF6FF", "#DBEAFE", autoDismiss: true);
                    return;
                }
                ShowToast("ℹ️",
                    $"{skipped.Count} listing(s) skipped (Completed/Ended) — " +
                    $"scheduling the remaining {listings.Count}.",
                    "#1E40AF", "#EFF6FF", "#DBEAFE", autoDismiss: true);
            }

            var dlg = new SubmitScheduleDialog(listings.Count) { Owner = this };
            // A true dialog result and Confirmed are both required; otherwise nothing is
            // scheduled.
            if (dlg.ShowDialog() != true || !dlg.Confirmed) return;

            // The returned task is not awaited, so this handler returns while the updates run;
            // ApplyScheduleAsync shows its own success and failure messages.
            ApplyScheduleAsync(listings, dlg.ScheduledDateTime, dlg.IntervalMinutes);
        }

        /// <summary>
        /// The submit buttons are disabled for the whole run and turned back on in finally, whether
        /// or not it fails.
        /// </summary>
        private async Task ApplyScheduleAsync(
            System.Collections.Generic.List<ListingRow> listings,
            System.DateTime startTime,
            int intervalMinutes)
        {
            SetSubmitButtonsEnabled(false);
            ShowToast("🗓", $"Scheduling {listings.Count} listing(s)...",
                "#1E40AF", "#EFF6FF", "#DBEAFE");

            try
            {
                string cs = Calrator.Helpers.AppSettings.ConnectionString;
                for (int i = 0; i < listings.Count; i++)
                {
                    // Listing i is scheduled at startTime plus i times the interval. Example:
                    // start 09:00 with a 15-minute interval and three listings gives 09:00, 09:15
                    // and 09:30; an interval of 0 gives every listing the same time.
                    var scheduled = startTime.AddMinutes(intervalMinutes * i);
                    listings[i].ScheduledAt = scheduled;

                    // Each listing gets its own connection and command. The using declarations
                    // dispose them at the end of each loop iteration.
                    using var conn = new System.Data.SqlClient.SqlConnection(cs);
                    using var cmd  = new System.Data.SqlClient.SqlCommand(
                        "UPDATE Listing SET ScheduledAt=@t, UpdatedAt=GETDATE() WHERE ListingID=@id AND UserID=@uid", conn);
                    cmd.Parameters.AddWithValue("@t",   scheduled);
                    cmd.Parameters.AddWithValue("@id",  listings[i].ListingId);
                    cmd.Parameters.AddWithValue("@uid", _currentUserId);
                    await conn.OpenAsync();
                    await cmd.ExecuteNonQueryAsync();
                }

                // The grid is reloaded only after every update has run, so it shows the schedule
                // as stored.
                await LoadListingAsync();

                // For one listing the message shows the full date with the year; for several it
                // shows the start without the year, plus the spacing when the interval is above
                // zero.
                var msg = listings.Count == 1
                    ? $"✓ Scheduled for {startTime:MMM d, yyyy  h:mm tt}"
                    : $"✓ {listings.Count} listings scheduled from {startTime:MMM d h:mm tt}" +
                      (intervalMinutes > 0 ? $"  ({intervalMinutes} min apart)" : "");

                ShowToast("✅", msg, "#166534", "#F0FDF4", "#DCFCE7", autoDismiss: true);
                lblStatus.Text = msg;
            }
            catch (Exception ex)
            {
                // An exception at any listing ends the loop. Rows already updated keep their new
                // times, and this error toast stays until the user dismisses it.
                ShowToast("❌", "Schedule failed: " + ex.Message, "#991B1B", "#FEF2F2", "#FEE2E2");
                lblStatus.Text = "Schedule failed";
            }
            finally
            {
                SetSubmitButtonsEnabled(true);
            }
        }
    }
}
