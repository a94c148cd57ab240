/*
 * Runs an eBay bulk import through EbayBulkImportService and shows its progress in a WPF window.
 * StartImport wires the service's progress and error events onto the UI thread with
 * Dispatcher.Invoke, relays status messages to this window's own event, then awaits one pass.
 * Success, cancellation and failure each end in MarkDone. MarkDone sets _completed, which Cancel
 * and closing check before signalling the shared token source.
 */
using System;
using System.Data.Odbc;
using System.Threading;
using System.Windows;
using ZenriDex;

namespace ZenriDex
{
    public partial class ImportProgressWindow : Window
    {
        public event Action<string>? OnStatusUpdate;
        private bool _completed;
        public int TotalImported { get; private set; }

        /// <summary>
        /// One source per window; the running pass gets its token, and both Cancel and closing
        /// signal it.
        /// </summary>
        private CancellationTokenSource _cts = new();
        public ImportProgressWindow() => InitializeComponent();

        /// <summary>
        /// async void, so an exception escaping the try would not reach any caller; every outcome
        /// is caught below and ends in MarkDone so Cancel becomes Close. With descriptionsOnly it
        /// runs only the description pass, for listings an earlier import left without one.
        /// </summary>
        public async void StartImport(string connectionString, EbayAccountContext ctx, bool descriptionsOnly = false)
        {
            var svc = new EbayBulkImportService(connectionString, ctx);

            svc.OnProgress += (current, total, message) =>
                Dispatcher.Invoke(() =>
                {
                    lblStatus.Text = message;
                    // A total of zero or less means the count is unknown, so the bar spins; with
                    // current 40 of total 200 it shows one fifth.
                    if (total > 0) { progressImport.Maximum = total; progressImport.Value = current; progressImport.IsIndeterminate = false; }
                    else progressImport.IsIndeterminate = true;
                });

            svc.OnError += error => Dispatcher.Invoke(() => lblErrors.Text = error);
            // Relayed without Dispatcher, so handlers run on whichever thread the service raises
            // it from.
            svc.OnStatusUpdate += msg => OnStatusUpdate?.Invoke(msg);

            try
            {
                // TotalImported is set only when the pass returns, so the cancel message below
                // shows the value from before the pass.
                TotalImported = descriptionsOnly ? await svc.RunPass2Async(_cts.Token) : await svc.RunPass1Async(_cts.Token);
                string counted = descriptionsOnly ? "descriptions fetched" : "listings imported";
                Dispatcher.Invoke(() =>
                {
                    progressImport.IsIndeterminate = false;
                    // Fills the bar even when the last progress report stopped short of the total.
                    progressImport.Value = progressImport.Maximum;
                    lblStatus.Text = $"✓ {TotalImported:N0} {counted}.";
                    lblTitle.Text = "✓ Import Complete";
                    lblSubtitle.Text = "";
                    MarkDone();
                    OnStatusUpdate?.Invoke($"✓ Import complete — {TotalImported:N0} {counted}.");
                });
            }
            catch (OperationCanceledException)
            {
                Dispatcher.Invoke(() => { lblStatus.Text = $"Cancelled — {TotalImported:N0} imported."; MarkDone(); });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => { lblStatus.Text = "Import failed."; lblErrors.Text = ex.Message; MarkDone(); });
            }
        }

        private void MarkDone()
        {
            _completed = true;
            btnCancel.Content = "Close";
            btnMinimize.IsEnabled = false;
        }

        private void OnMinimizeClick(object sender, RoutedEventArgs e)
            => WindowState = WindowState.Minimized;

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Close then raises OnWindowClosing, which checks the same flag.
            if (!_completed) _cts.Cancel();
            Close();
        }

        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Covers closing from the title bar; the window does not wait for the pass to stop.
            if (!_completed) _cts.Cancel();
        }
    }
}
