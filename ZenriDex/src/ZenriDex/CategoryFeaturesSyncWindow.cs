/*
 * Builds a fixed-size WPF dialog in code that runs a category conditions and item specifics sync
 * as soon as the window loads, showing step labels, a progress bar and a status line. Loaded
 * starts RunSyncAsync, which creates a CategoryFeaturesService for the user and awaits
 * SyncAllAsync with a progress callback and the token from _cts. The Cancel button and OnClosing
 * both cancel through that same _cts. However the sync ends, the finally block hides Cancel and
 * shows Close. A close attempt while the sync is still running is blocked and turned into a cancel
 * request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calrator.Helpers;
using ZenriDex;

namespace ZenriDex
{
    public class CategoryFeaturesSyncWindow : Window
    {
        private readonly ProgressBar _bar;
        private readonly TextBlock   _lblStep1;
        private readonly TextBlock   _lblStep2;
        private readonly TextBlock   _lblMessage;
        private readonly Button      _btnCancel;
        private readonly Button      _btnClose;

        /// <summary>
        /// Shared by the Cancel button, OnClosing and the token passed to SyncAllAsync; it is never
        /// replaced, so once cancelled it stays cancelled for the life of this window.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly int _userId;
        /// <summary>
        /// Set by RunSyncAsync's finally after success, cancellation or error; OnClosing reads it
        /// to decide whether a close must be blocked.
        /// </summary>
        private bool _finished = false;

        public CategoryFeaturesSyncWindow(int userId)
        {
            _userId = userId;
            Title = "Sync Conditions & Item Specifics";
            Width = 500; Height = 240;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(245, 245, 248));

            var root = new StackPanel { Margin = new Thickness(24, 20, 24, 16) };

            // Header
            root.Children.Add(new TextBlock
            {
                Text = "Downloading conditions and item specifics from eBay...",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(26, 58, 106)),
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Step indicators
            var steps = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            _lblStep1 = new TextBlock
            {
                Text = "○  Step 1: Fetch all category conditions",
                FontFamily = new FontFamily("Segoe UI"), FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 152)),
                Margin = new Thickness(0, 0, 0, 4)
            };
            _lblStep2 = new TextBlock
            {
                Text = "○  Step 2: Fetch all item specifics",
                FontFamily = new FontFamily("Segoe UI"), FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 152))
            };
            steps.Children.Add(_lblStep1);
            steps.Children.Add(_lblStep2);
            root.Children.Add(steps);

            // Progress bar
            _bar = new ProgressBar
            {
                Height = 16, Minimum = 0, Maximum = 100, Value = 0,
                Margin = new Thickness(0, 0, 0, 6),
                Foreground = new SolidColorBrush(Color.FromRgb(60, 130, 220))
            };
            root.Children.Add(_bar);

            // Status message
            _lblMessage = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"), FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(80, 80, 104)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 14)
            };
            root.Children.Add(_lblMessage);

            // Buttons
            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            _btnCancel = new Button
            {
                Content = "Cancel", Width = 80, Height = 28, Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(Color.FromRgb(200, 200, 210)), BorderThickness = new Thickness(1)
            };
            // This only requests cancellation; the window stays open until SyncAllAsync observes
            // the token and RunSyncAsync's finally swaps the buttons. Disabling the button stops
            // repeat clicks.
            _btnCancel.Click += (s, e) => { _cts.Cancel(); _btnCancel.IsEnabled = false; _lblMessage.Text = "Cancelling..."; };

            _btnClose = new Button
            {
                Content = "Close", Width = 80, Height = 28,
                Background = new SolidColorBrush(Color.FromRgb(60, 130, 220)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold,
                Visibility = Visibility.Collapsed
            };
            // Setting DialogResult requires the window to have been opened with ShowDialog;
            // otherwise WPF throws InvalidOperationException.
            _btnClose.Click += (s, e) => { DialogResult = true; Close(); };

            btnRow.Children.Add(_btnCancel);
            btnRow.Children.Add(_btnClose);
            root.Children.Add(btnRow);

            Content = root;
            // The sync starts only once the window is on screen; RunSyncAsync catches its own
            // exceptions, so none escape this async event handler.
            Loaded += async (s, e) => await RunSyncAsync();
        }

        private async Task RunSyncAsync()
        {
            // The same user id is passed as both arguments of EbayAccountContext.
            var service = new CategoryFeaturesService(AppSettings.ConnectionString, new EbayAccountContext(_userId, _userId));

            // Progress<T> created on the UI thread posts each report back to that thread, so the
            // callback can update the controls directly.
            var progress = new Progress<SyncProgress>(p =>
            {
                // Example: Done 1 of Total 2 gives 1 / 2 * 100 = 50; a Total of 0 gives 0 instead
                // of dividing by zero.
                double pct = p.Total > 0 ? (double)p.Done / p.Total * 100 : 0;
                _bar.Value = pct;
                _lblMessage.Text = p.Message;

                // Update step indicators
                if (p.Done >= 1)
                {
                    // Done counts finished steps: Done 1 marks step 1 finished and step 2 running,
                    // and Done 2 marks both finished.
                    _lblStep1.Text = "✓  Step 1: Fetch all category conditions";
                    _lblStep1.Foreground = new SolidColorBrush(Color.FromRgb(26, 138, 58));
                }
                // Exact match, so on Done 2 this is skipped and the block below sets step 2's
                // finished text.
                if (p.Done == 1)
                {
                    _lblStep2.Text = "●  Step 2: Fetch all item specifics...";
                    _lblStep2.Foreground = new SolidColorBrush(Color.FromRgb(26, 58, 106));
                }
                if (p.Done >= 2)
                {
                    _lblStep2.Text = "✓  Step 2: Fetch all item specifics";
                    _lblStep2.Foreground = new SolidColorBrush(Color.FromRgb(26, 138, 58));
                }
            });

            try
            {
                // Code after the await resumes on the UI thread. The bar is forced to 100 whatever
                // value the last report gave.
                await service.SyncAllAsync(progress, _cts.Token);
                _bar.Value = 100;
                _lblMessage.Text = "Sync complete. Close this window to continue.";
                _lblMessage.Foreground = new SolidColorBrush(Color.FromRgb(26, 138, 58));
                _finished = true;
            }
            catch (OperationCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException, so a cancel from
                // either the button or a close attempt lands here.
                _lblMessage.Text = "Sync was cancelled.";
                _lblMessage.Foreground = new SolidColorBrush(Color.FromRgb(192, 57, 43));
            }
            catch (Exception ex)
            {
                // Only the first line of the message is kept, e.g. "Timeout\nat ..." shows "Error:
                // Timeout"; the label's ellipsis trimming shortens anything longer.
                _lblMessage.Text = "Error: " + ex.Message.Split('\n')[0];
                _lblMessage.Foreground = new SolidColorBrush(Color.FromRgb(192, 57, 43));
            }
            finally
            {
                // Runs on all three outcomes; from here on OnClosing no longer blocks closing.
                _finished = true;
                _btnCancel.Visibility = Visibility.Collapsed;
                _btnClose.Visibility  = Visibility.Visible;
            }
        }

        /// <summary>
        /// The first close during a running sync is cancelled and becomes a cancel request, leaving
        /// the window open until RunSyncAsync shows the Close button. Once cancellation has been
        /// requested, by the button or an earlier close, a further close goes through even if the
        /// sync has not stopped yet. base.OnClosing runs last, so Closing handlers see e.Cancel
        /// already set.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Only warn if sync is actively running
            if (!_finished && !_cts.IsCancellationRequested)
            {
                e.Cancel = true;
                _cts.Cancel();
                _btnCancel.IsEnabled = false;
                _lblMessage.Text = "Cancelling...";
            }
            base.OnClosing(e);
        }
    }
}
