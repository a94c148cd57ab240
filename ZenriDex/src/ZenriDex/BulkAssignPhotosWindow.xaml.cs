/*
 * A three-step WPF dialog takes a batch of listings, asks how many photos each one gets, and lets
 * the user pick and reorder exactly that many image files. It then attaches the files to the
 * listings in order and saves them. Step 1 parses the per-listing count into _photosPerListing.
 * Step 2 fills _selectedPhotos from a file dialog in natural file-name order, shows thumbnails
 * that decode in the background, and allows reordering by drag and drop. Step 3 gives each listing
 * the next consecutive slice of photos and saves it through the two repositories, while
 * _currentStep decides what the Back and Next buttons do.
 */
using Microsoft.Win32;
using Calrator.Data;
using Calrator.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZenriDex
{
    public partial class BulkAssignPhotosWindow : Window
    {
        // ── Static fields ────────────────────────────────────────────
        private static string? _lastBrowseFolder = null;

        // Limits concurrent background thumbnail loads to avoid thread pool thrashing
        private static readonly SemaphoreSlim _thumbSemaphore = new SemaphoreSlim(6, 6);

        // ── Instance fields ──────────────────────────────────────────
        private readonly List<ListingRow> _listings;
        private readonly ListingRepository _listingRepo;
        private readonly PictureRepository _pictureRepo;
        /// <summary>
        /// The default of 2 matches the fallback in UpdateExpectedLabel. If parsing fails in
        /// btnNext_Click, TryParse writes 0 here, and the range check then rejects it.
        /// </summary>
        private int _photosPerListing = 2;
        /// <summary>
        /// Order matters: listing i receives the entries from index i × _photosPerListing onward,
        /// so this list is rebuilt from the panel after every drop and again before saving.
        /// </summary>
        private List<string> _selectedPhotos = new();
        private int _currentStep = 1;
        /// <summary>
        /// Set when a drag starts in a thumbnail's MouseMove handler, and cleared only after a drop
        /// that actually moves a thumbnail.
        /// </summary>
        private UIElement? _draggedThumb;

        // Cancels in-flight thumbnail background tasks when folder changes or window closes
        private CancellationTokenSource? _thumbCts;

        /// <summary>
        /// The listings list is stored by reference, so the Pictures and IsDirty changes made while
        /// saving show up on the caller's objects.
        /// </summary>
        public BulkAssignPhotosWindow(
            List<ListingRow> listings,
            ListingRepository listingRepo,
            PictureRepository pictureRepo)
        {
            InitializeComponent();

            _listings = listings;
            _listingRepo = listingRepo;
            _pictureRepo = pictureRepo;

            lblListingCount.Text = $"{_listings.Count:N0} listing(s) selected";
            lblListingCountSub.Text = $"You have selected {_listings.Count} listing(s).";
            // TextChanged keeps the label current for edits that PreviewTextInput does not report,
            // such as Backspace or Delete.
            txtPhotosPerListing.TextChanged += (s, e) => UpdateExpectedLabel();
            UpdateExpectedLabel();
        }

        // ── Step navigation ──────────────────────────────────────────
        private void ShowStep(int step)
        {
            _currentStep = step;

            step1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            step2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            step3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;

            // Back exists only on step 2; Next is hidden on step 3, where Cancel is disabled until
            // AssignPhotosAsync re-enables it as Close.
            btnBack.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            btnNext.Visibility = step <= 2 ? Visibility.Visible : Visibility.Collapsed;
            btnNext.Content = step == 2 ? "Assign Photos" : "Next →";
            btnCancel.IsEnabled = step < 3;

            // New brushes are built on every call; they are cheap and are not shared between
            // calls.
            var activeBrush = new SolidColorBrush(Color.FromRgb(60, 130, 220));
            var inactiveBrush = new SolidColorBrush(Color.FromRgb(58, 64, 96));
            var whiteBrush = new SolidColorBrush(Colors.White);
            var greyBrush = new SolidColorBrush(Color.FromRgb(96, 112, 160));
            var labelActive = new SolidColorBrush(Color.FromRgb(144, 168, 208));
            var labelInactive = new SolidColorBrush(Color.FromRgb(80, 96, 128));

            // Only two indicators exist, so on step 3 both stay in the active colours.
            stepCircle1.Background = step >= 1 ? activeBrush : inactiveBrush;
            stepCircle2.Background = step >= 2 ? activeBrush : inactiveBrush;

            if (stepCircle1.Child is TextBlock tb1)
                tb1.Foreground = step >= 1 ? whiteBrush : greyBrush;
            if (stepCircle2.Child is TextBlock tb2)
                tb2.Foreground = step >= 2 ? whiteBrush : greyBrush;

            stepLabel1.Foreground = step >= 1 ? labelActive : labelInactive;
            stepLabel2.Foreground = step >= 2 ? labelActive : labelInactive;
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            if (_currentStep == 2) ShowStep(1);
        }

        /// <summary>
        /// The async void event handler lets the save loop run without blocking the UI thread while
        /// the window stays responsive.
        /// </summary>
        private async void btnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_currentStep == 1)
            {
                // The parse writes straight into the field, so any value from 1 to 24 becomes the
                // per-listing count used by both later steps.
                if (!int.TryParse(txtPhotosPerListing.Text, out _photosPerListing)
                    || _photosPerListing < 1 || _photosPerListing > 24)
                {
                    MessageBox.Show("Please enter a number between 1 and 24.", "Invalid Input");
                    return;
                }
                UpdateReorderInfo();
                ShowStep(2);
            }
            else if (_currentStep == 2)
            {
                // Validation runs first, so a rejected count leaves the thumbnails loading and the
                // user stays on step 2.
                if (!ValidatePhotos()) return;

                // Cancel in-flight thumbnail loads before starting the save loop
                _thumbCts?.Cancel();

                // The final order is read from the panel, whose border Tags hold the file paths,
                // so what is saved matches what is on screen.
                _selectedPhotos = thumbPanel.Children
                    .OfType<Border>()
                    .Select(b => b.Tag as string)
                    .Where(p => p != null)
                    .ToList()!;

                // The progress view is shown before the save starts, so its bar and status label
                // are visible while they update.
                ShowStep(3);
                await AssignPhotosAsync();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The source is set to null after disposal so nothing later calls Cancel on a disposed
            // source.
            _thumbCts?.Cancel();
            _thumbCts?.Dispose();
            _thumbCts = null;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // On step 3 this is the Close button, enabled once the save has run, and it tells the
            // caller that photos were assigned.
            DialogResult = _currentStep == 3;
            Close();
        }

        private void UpdateExpectedLabel()
        {
            // The null check and fallback keep the label meaningful when the box is empty or
            // unparsable: with 5 listings and empty text, it shows 10.
            if (!int.TryParse(txtPhotosPerListing?.Text ?? "2", out int rawPhotos))
                rawPhotos = 2;
            int expected = _listings.Count * rawPhotos;
            if (lblExpected != null)
                lblExpected.Text = $"→ You will need to select exactly {expected} photo(s)";
        }

        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text that is not entirely ASCII digits is marked handled, so it never reaches
            // the box.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
            UpdateExpectedLabel();
        }

        // ── Photo selection ──────────────────────────────────────────
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select Photos",
                Multiselect = true,
                Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|All Files|*.*",
                CheckFileExists = true,
                CheckPathExists = true,
                InitialDirectory = _lastBrowseFolder
            };

            // A cancelled dialog leaves the current selection and thumbnails untouched.
            if (dlg.ShowDialog(this) != true) return;

            // The folder is static, so it is remembered for the next dialog even in a new instance
            // of this window.
            _lastBrowseFolder = Path.GetDirectoryName(
                dlg.FileNames.FirstOrDefault() ?? "");

            // Natural sort on the file name (numbers compared as numbers).
            // This guarantees 1,2,3,…,10,11 rather than 1,10,11,2,3,…
            _selectedPhotos = dlg.FileNames
                .OrderBy(f => Path.GetFileNameWithoutExtension(f), new NaturalStringComparer())
                .ToList();

            // A new selection replaces the previous one entirely; it is not appended.
            RebuildThumbnails();
            UpdateReorderInfo();
        }

        private void RebuildThumbnails()
        {
            // The old source is cancelled before the new one is created, so loads started for the
            // previous selection stop and cannot write into the new thumbnails.
            _thumbCts?.Cancel();
            _thumbCts?.Dispose();
            _thumbCts = new CancellationTokenSource();
            var token = _thumbCts.Token;

            thumbPanel.Children.Clear();
            foreach (var path in _selectedPhotos)
                thumbPanel.Children.Add(BuildThumb(path, token));
        }

        /// <summary>
        /// Builds a thumbnail border with an Image that starts blank.
        /// The bitmap is decoded on a background thread and applied when ready.
        /// </summary>
        private UIElement BuildThumb(string path, CancellationToken token)
        {
            // The Tag carries the file path, which is how the drop handler finds thumbnails and
            // how the photo order is read back.
            var border = new Border
            {
                Width = 92,
                Height = 102,
                Margin = new Thickness(4),
                Background = new SolidColorBrush(Color.FromRgb(245, 245, 248)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(200, 200, 210)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Tag = path,
                Cursor = Cursors.SizeAll
            };

            var panel = new StackPanel();

            // Start blank — the bitmap is swapped in once decoding finishes
            var img = new Image
            {
                Width = 80,
                Height = 70,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(4, 4, 4, 2)
            };

            // The load is not awaited, so each thumbnail appears whenever its decode finishes.
            // Passing the token also stops a task that has not started yet once the token is
            // cancelled.
            _ = Task.Run(() => LoadThumbnailAsync(path, img, token), token);

            var lbl = new TextBlock
            {
                Text = Path.GetFileName(path),
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(80, 80, 100)),
                TextAlignment = TextAlignment.Center,
                Width = 84,
                Margin = new Thickness(4, 0, 4, 4),
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            panel.Children.Add(img);
            panel.Children.Add(lbl);
            border.Child = panel;

            // The drag carries the border itself. DoDragDrop does not return until the drop ends,
            // so the drop handler sees _draggedThumb already set.
            border.MouseMove += (s, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    _draggedThumb = border;
                    DragDrop.DoDragDrop(border, border, DragDropEffects.Move);
                }
            };

            return border;
        }

        /// <summary>
        /// Decodes the image on a background thread and assigns it to the Image control.
        /// Respects the CancellationToken so abandoned tasks stop work promptly.
        /// </summary>
        private async Task LoadThumbnailAsync(string path, Image img, CancellationToken token)
        {
            try
            {
                // At most six loads hold the semaphore at once. A cancelled wait throws before the
                // inner try, so Release runs only for loads that actually acquired it.
                await _thumbSemaphore.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    if (token.IsCancellationRequested) return;

                    // The whole file is read into memory, so decoding never keeps the file open.
                    var bytes = await Task.Run(() => File.ReadAllBytes(path), token)
                                          .ConfigureAwait(false);

                    if (token.IsCancellationRequested) return;

                    var bmp = new BitmapImage();
                    using var ms = new MemoryStream(bytes);
                    bmp.BeginInit();
                    bmp.StreamSource = ms;
                    // Decoding at 80 pixels wide matches the Image width and avoids holding
                    // full-size bitmaps.
                    bmp.DecodePixelWidth = 80;
                    // OnLoad decodes during EndInit, so the memory stream can be disposed at the
                    // end of this block. Freeze makes the bitmap usable from the UI thread even
                    // though it was built on a pool thread.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();

                    if (token.IsCancellationRequested) return;

                    // The Image belongs to the UI thread, so its Source has to be set through its
                    // Dispatcher.
                    await img.Dispatcher.InvokeAsync(() => img.Source = bmp);
                }
                finally
                {
                    _thumbSemaphore.Release();
                }
            }
            catch (OperationCanceledException) { /* folder changed — expected */ }
            catch { /* file missing or corrupt — thumb stays blank */ }
        }

        private void thumbPanel_DragOver(object sender, DragEventArgs e)
        {
            // A move is accepted anywhere over the panel; whether anything moves is decided in the
            // drop handler.
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void thumbPanel_Drop(object sender, DragEventArgs e)
        {
            if (_draggedThumb == null) return;

            // The walk goes up from the element hit by the drop until it reaches a Border whose
            // Tag is a path, which identifies the target thumbnail.
            FrameworkElement? target = e.OriginalSource as FrameworkElement;
            while (target != null && (target is not Border || target.Tag is not string))
                target = VisualTreeHelper.GetParent(target) as FrameworkElement;

            if (target == null || target == _draggedThumb) return;

            int srcIdx = thumbPanel.Children.IndexOf(_draggedThumb);
            int dstIdx = thumbPanel.Children.IndexOf(target);
            if (srcIdx < 0 || dstIdx < 0) return;

            // Removing first shifts later indexes. Dragging index 0 onto index 2 lands the item
            // after the target, while dragging index 3 onto index 1 lands it before the target.
            thumbPanel.Children.RemoveAt(srcIdx);
            thumbPanel.Children.Insert(dstIdx, _draggedThumb);

            _selectedPhotos = thumbPanel.Children
                .OfType<Border>()
                .Select(b => b.Tag as string)
                .Where(p => p != null)
                .ToList()!;

            _draggedThumb = null;
            UpdateReorderInfo();
        }

        private void UpdateReorderInfo()
        {
            // For example, 4 listings with 3 photos each require 12.
            int required = _listings.Count * _photosPerListing;
            lblReorderInfo.Text =
                $"{_listings.Count} listings × {_photosPerListing} photos = " +
                $"{required} required.  Selected: {_selectedPhotos.Count}";
        }

        // ── Validation ───────────────────────────────────────────────
        private bool ValidatePhotos()
        {
            int required = _listings.Count * _photosPerListing;

            // An empty selection gets its own message before the general count check.
            if (_selectedPhotos.Count == 0)
            {
                MessageBox.Show(
                    "No photos selected. Please click 'Select Photos' first.",
                    "No Photos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (_selectedPhotos.Count != required)
            {
                MessageBox.Show(
                    $"Photo count mismatch.\n\n" +
                    $"  Listings selected:   {_listings.Count}\n" +
                    $"  Photos per listing:  {_photosPerListing}\n" +
                    $"  Expected total:      {required}\n" +
                    $"  You selected:        {_selectedPhotos.Count}\n\n" +
                    $"Please select exactly {required} photo(s) and try again.",
                    "Wrong Number of Photos",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        // ── Assign photos (runs on button click → step 3) ────────────
        private async Task AssignPhotosAsync()
        {
            // Progress is counted in listings, not photos.
            progressBar.Maximum = _listings.Count;
            progressBar.Value = 0;
            btnCancel.IsEnabled = false;

            int saved = 0, failed = 0;

            // Slices are taken up front. With 2 photos per listing, the listing at index 2 gets
            // photos 4 and 5, and any existing pictures are left as they are.
            var listingSnapshots = _listings.Select((listing, i) =>
            {
                var newPictures = _selectedPhotos
                    .Skip(i * _photosPerListing)
                    .Take(_photosPerListing)
                    .Select((path, idx) => new Picture
                    {
                        ListingId = listing.ListingId,
                        LocalPath = path,
                        EbayUrl = null,
                        SortOrder = (listing.Pictures?.Count ?? 0) + idx
                    })
                    .ToList();

                return (listing, newPictures);
            }).ToList();

            for (int i = 0; i < listingSnapshots.Count; i++)
            {
                var (listing, newPictures) = listingSnapshots[i];

                try
                {
                    // Repository calls run on the thread pool. ConfigureAwait(true) resumes on the
                    // UI thread so the progress controls can be updated afterwards.
                    await Task.Run(async () =>
                    {
                        // A listing with id 0 is saved first, and ListingId is read again
                        // afterwards when stamping the new pictures.
                        if (listing.ListingId == 0)
                            await _listingRepo.SaveListingAsync(new[] { listing }).ConfigureAwait(false);

                        if (listing.Pictures == null) listing.Pictures = new();
                        // Sort orders are recomputed here so they follow the existing pictures:
                        // with 3 existing and 2 new, the new ones get 3 and 4.
                        int nextSort = listing.Pictures.Count;
                        foreach (var p in newPictures)
                        {
                            p.SortOrder = nextSort++;
                            p.ListingId = listing.ListingId;
                            listing.Pictures.Add(p);
                        }

                        // The full list, existing plus new pictures, is saved for the listing.
                        await _pictureRepo.SavePicturesAsync(listing.ListingId, listing.Pictures)
                                          .ConfigureAwait(false);
                    }).ConfigureAwait(true);

                    // Only listings whose save completed are marked dirty and counted.
                    listing.IsDirty = true;
                    saved++;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(
                        $"[BulkAssignPhotos] Failed for listing '{listing.Title}': {ex.Message}");
                    failed++;
                }

                progressBar.Value = i + 1;
                lblProgressStatus.Text =
                    $"Assigned listing {i + 1} of {_listings.Count}: {listing.Title}";
                // The short delay yields so the progress bar and label can render between
                // listings.
                await Task.Delay(1).ConfigureAwait(true);
            }

            string status = failed == 0
                ? $"✔ Done — assigned photos to {saved} listing(s)."
                : $"✔ Done — {saved} succeeded, {failed} failed. Check debug output for details.";

            lblProgressStatus.Text = status;
            btnNext.Visibility = Visibility.Collapsed;
            btnCancel.Content = "Close";
            btnCancel.IsEnabled = true;

            // The caller is told that photos were assigned when the user clicks Close.
        }
    }

    /// <summary>
    /// Sorts strings such that embedded numbers are compared as integers,
    /// e.g. "photo2" comes before "photo10", matching Windows Explorer behaviour.
    /// </summary>
    internal class NaturalStringComparer : System.Collections.Generic.IComparer<string>
    {
        /// <summary>
        /// Nulls sort before any string.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            var xParts = SplitNumeric(x);
            var yParts = SplitNumeric(y);

            // Runs are compared pairwise. Two numeric runs compare by value, and anything else
            // compares ordinally, ignoring case. "img2" against "img10" gives "img" equal, then 2
            // less than 10.
            for (int i = 0; i < Math.Min(xParts.Count, yParts.Count); i++)
            {
                int cmp;
                // A digit run too long for a long fails to parse and falls back to string
                // comparison.
                if (long.TryParse(xParts[i], out long xVal) &&
                    long.TryParse(yParts[i], out long yVal))
                    cmp = xVal.CompareTo(yVal);
                else
                    cmp = string.Compare(xParts[i], yParts[i], StringComparison.OrdinalIgnoreCase);

                if (cmp != 0) return cmp;
            }
            // When every shared run is equal, the name with fewer runs sorts first.
            return xParts.Count.CompareTo(yParts.Count);
        }

        /// <summary>
        /// The string is split into alternating digit and non-digit runs, so "a12b" becomes "a",
        /// "12" and "b". An empty string yields no runs.
        /// </summary>
        private static System.Collections.Generic.List<string> SplitNumeric(string s)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (s.Length == 0) return parts;
            int start = 0;
            bool inDigit = char.IsDigit(s[0]);

            // The loop runs one position past the end, so the final run is flushed there.
            for (int i = 1; i <= s.Length; i++)
            {
                bool curDigit = i < s.Length && char.IsDigit(s[i]);
                if (i == s.Length || curDigit != inDigit)
                {
                    parts.Add(s.Substring(start, i - start));
                    start = i;
                    if (i < s.Length) inDigit = curDigit;
                }
            }
            return parts;
        }
    }
}
