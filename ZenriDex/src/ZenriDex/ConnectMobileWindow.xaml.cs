/*
 * Runs the dialog that pairs a phone with the local mobile server through a QR code and shows live
 * pairing status. Window load reuses or starts a server session through the shared
 * MobileServerManager instance and draws that session's URL as a QR. A one-second timer then polls
 * the pairing state until the pairing expires or the server stops. The setup button swaps the QR
 * between the pairing URL and the certificate setup URL. The upload-folder buttons change where
 * phone photos are saved and restart a running server so it uses the new folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;
using ZenriDex;

namespace ZenriDex
{
    public partial class ConnectMobileWindow : Window
    {
        /// <summary>
        /// Ticks every second while a session is shown. It is stopped on expiry, on disconnect,
        /// when the server is found stopped, and before any forced restart.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;
        /// <summary>
        /// Session currently shown. It is null before the first start and after Disconnect, and
        /// most handlers return early in that case.
        /// </summary>
        private MobileServerSession _session;
        /// <summary>
        /// Re-entrancy guard for StartOrReuseSessionAsync. The async handlers can be clicked again
        /// while a start is still awaiting.
        /// </summary>
        private bool _starting;
        /// <summary>
        /// True while the QR shows the certificate setup URL instead of the pairing URL. Polling
        /// checks it so that it does not overwrite the setup instructions.
        /// </summary>
        private bool _showingHttpsSetup;
        /// <summary>
        /// Exact URL encoded in the current QR, query string included. Copy Link uses it, while
        /// UrlText shows it with the query removed.
        /// </summary>
        private string _displayedQrUrl;

        public ConnectMobileWindow()
        {
            InitializeComponent();

            _statusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _statusTimer.Tick += StatusTimer_Tick;
        }

        /// <summary>
        /// Shows the upload folder first, then reuses any running session rather than forcing a new
        /// one.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshUploadFolderText();
            await StartOrReuseSessionAsync(false);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Stops polling before asking the manager to stop. The manager stops the server only
            // when no phone has paired, so a connected phone keeps working after the dialog
            // closes.
            _statusTimer.Stop();
            MobileServerManager.Instance.StopIfNeverConnected();
        }

        /// <summary>
        /// With forceNew the manager generates a fresh session, and without it the manager reuses
        /// or starts one. On success this resets the view to the pairing QR, restarts polling and
        /// reads the state at once, so the status is right before the first tick. On failure the
        /// placeholder and an error box stay up, and the timer remains stopped.
        /// </summary>
        private async System.Threading.Tasks.Task StartOrReuseSessionAsync(bool forceNew)
        {
            // A second call made while the first is still awaiting is dropped and does not queue.
            if (_starting) return;

            _starting = true;
            SetButtonsEnabled(false);
            QrImage.Source = null;
            QrPlaceholder.Visibility = Visibility.Visible;
            QrPlaceholder.Text = "Starting Calrator Mobile...";
            SetStatus("Starting Calrator Mobile...", StatusKind.Working);
            ExpiryText.Text = "The pairing session expires 24 hours after the first successful phone connection.";
            UrlText.Text = "";

            try
            {
                _session = forceNew
                    ? await MobileServerManager.Instance.GenerateNewSessionAsync()
                    : await MobileServerManager.Instance.EnsureStartedAsync(false);

                _showingHttpsSetup = false;
                HttpsSetupButton.Content = "First-Time Phone Setup";
                ShowQr(_session.Url);
                SetStatus("Ready — scan the QR code with your phone camera.", StatusKind.Ready);
                _statusTimer.Start();
                RefreshPairingStatus();
            }
            catch (Exception ex)
            {
                QrPlaceholder.Text = "Could not start Calrator Mobile";
                QrPlaceholder.Visibility = Visibility.Visible;
                SetStatus("Could not start Calrator Mobile.", StatusKind.Error);
                MessageBox.Show(ex.Message, "Connect Mobile", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _starting = false;
                // Runs on both success and failure. SetButtonsEnabled reads _session and IsRunning
                // at this point, so Copy, Setup and Disconnect only become enabled when a session
                // or server exists.
                SetButtonsEnabled(true);
            }
        }

        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            RefreshPairingStatus();
        }

        /// <summary>
        /// Decides the status from the manager's pairing state in a fixed order: setup view, no
        /// state, expired, connected, waiting. Only the no-state-and-stopped and expired cases stop
        /// the timer.
        /// </summary>
        private void RefreshPairingStatus()
        {
            if (_session == null) return;

            // Returns early so that each tick does not replace the certificate instructions with
            // pairing text.
            if (_showingHttpsSetup)
            {
                SetStatus("First-time HTTPS setup — scan this QR on the phone once.", StatusKind.Ready);
                ExpiryText.Text = "Install and trust the Calrator Mobile Local CA on the phone, then click Show Mobile QR.";
                return;
            }

            var state = MobileServerManager.Instance.ReadPairingState();

            // With no pairing state and the server still running, the current status is left
            // unchanged.
            if (state == null)
            {
                if (!MobileServerManager.Instance.IsRunning)
                {
                    SetStatus("Calrator Mobile is not running. Generate a new QR to restart it.", StatusKind.Error);
                    _statusTimer.Stop();
                }
                return;
            }

            var now = DateTime.UtcNow;

            // The comparison uses <=, so an expiry of 10:00:00 UTC counts as expired at exactly
            // 10:00:00. Times are kept in UTC and converted to local time only for display.
            if (state.ExpiresUtc.HasValue && state.ExpiresUtc.Value <= now)
            {
                SetStatus("This mobile pairing has expired. Generate a new QR code.", StatusKind.Error);
                ExpiryText.Text = "Pairing expired " + state.ExpiresUtc.Value.ToLocalTime().ToString("g") + ".";
                _statusTimer.Stop();
                return;
            }

            if (state.FirstUsedUtc.HasValue)
            {
                SetStatus("Phone connected — Calrator Mobile is ready.", StatusKind.Connected);

                if (state.ExpiresUtc.HasValue)
                    ExpiryText.Text = "Connected. This pairing expires " + state.ExpiresUtc.Value.ToLocalTime().ToString("g") + ".";

                // Keep polling so the dialog can turn red automatically when the timer expires.
            }
            else
            {
                SetStatus("Ready — scan the QR code with your phone camera.", StatusKind.Ready);
                ExpiryText.Text = "The 24-hour timer starts only after the phone connects successfully.";
            }
        }

        /// <summary>
        /// Stops polling first so that no tick reads the old session's state while the replacement
        /// is being created.
        /// </summary>
        private async void NewQrButton_Click(object sender, RoutedEventArgs e)
        {
            _statusTimer.Stop();
            await StartOrReuseSessionAsync(true);
        }

        private void CopyLinkButton_Click(object sender, RoutedEventArgs e)
        {
            // Copies whichever QR is showing, which can be the setup URL, and copies it with the
            // full query, unlike the text shown under the QR.
            if (_session == null || string.IsNullOrWhiteSpace(_displayedQrUrl))
                return;

            try
            {
                // The clipboard can be held by another process and throw, which is why the call is
                // wrapped.
                Clipboard.SetText(_displayedQrUrl);
                SetStatus("Mobile link copied to the clipboard.", StatusKind.Ready);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not copy the mobile link.\n\n" + ex.Message, "Connect Mobile", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }


        /// <summary>
        /// Toggles between the two QRs. Returning to the pairing QR reruns RefreshPairingStatus so
        /// the status and expiry text match the real state again.
        /// </summary>
        private void HttpsSetupButton_Click(object sender, RoutedEventArgs e)
        {
            if (_session == null)
                return;

            if (!_showingHttpsSetup)
            {
                _showingHttpsSetup = true;
                HttpsSetupButton.Content = "Show Mobile QR";
                // The button is enabled only when CertificateSetupUrl is non-blank, but ShowQr
                // also handles a blank URL by showing a placeholder.
                ShowQr(_session.CertificateSetupUrl);
                SetStatus("First-time HTTPS setup — scan this QR on the phone once.", StatusKind.Ready);
                ExpiryText.Text = "Install the Calrator certificate on the phone and enable full trust, then click Show Mobile QR.";
            }
            else
            {
                _showingHttpsSetup = false;
                HttpsSetupButton.Content = "First-Time Phone Setup";
                ShowQr(_session.Url);
                RefreshPairingStatus();
            }
        }

        /// <summary>
        /// Stops the server unconditionally and clears every piece of session state in the dialog.
        /// Only NewQr or a folder change starts a new session.
        /// </summary>
        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            MobileServerManager.Instance.Stop();
            _statusTimer.Stop();
            _session = null;
            _displayedQrUrl = null;
            _showingHttpsSetup = false;
            HttpsSetupButton.Content = "First-Time Phone Setup";
            QrImage.Source = null;
            QrPlaceholder.Text = "Disconnected";
            QrPlaceholder.Visibility = Visibility.Visible;
            UrlText.Text = "";
            ExpiryText.Text = "Generate a new QR whenever you want to reconnect a phone.";
            SetStatus("Calrator Mobile disconnected.", StatusKind.Disconnected);
        }

        private void RefreshUploadFolderText()
        {
            try
            {
                UploadFolderText.Text = MobileServerManager.Instance.GetMobileUploadRoot();
            }
            catch
            {
                // Fixed path shown when the manager throws while resolving the folder.
                UploadFolderText.Text = @"C:\ProgramData\Calrator\MobileUploads";
            }
        }

        /// <summary>
        /// Seeds the picker with the current folder. Cancel leaves everything unchanged.
        /// </summary>
        private async void BrowseUploadFolderButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Choose where Calrator Mobile should save phone photos.";
                dialog.ShowNewFolderButton = true;
                dialog.SelectedPath = MobileServerManager.Instance.GetMobileUploadRoot();

                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                await SaveUploadFolderAsync(dialog.SelectedPath);
            }
        }

        private void OpenUploadFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var folder = MobileServerManager.Instance.GetMobileUploadRoot();
                // Creates the folder if it is missing, so the shell has an existing folder to
                // open.
                Directory.CreateDirectory(folder);
                // UseShellExecute makes the shell open the folder path with its default handler.
                Process.Start(new ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the mobile photo folder.\n\n" + ex.Message, "Connect Mobile", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void ResetUploadFolderButton_Click(object sender, RoutedEventArgs e)
        {
            await SaveUploadFolderAsync(MobileServerManager.Instance.DefaultMobileUploadRoot);
        }

        /// <summary>
        /// Saves the folder through the manager and then shows the stored value rather than the
        /// argument. If the server is running, it forces a new session so the server uses the new
        /// folder. The "saved" status is then replaced by the restart status. Start errors are
        /// reported by StartOrReuseSessionAsync itself, and only a save error reaches this catch.
        /// </summary>
        private async System.Threading.Tasks.Task SaveUploadFolderAsync(string folder)
        {
            try
            {
                MobileServerManager.Instance.SetMobileUploadRoot(folder);
                RefreshUploadFolderText();
                SetStatus("Mobile photo folder saved.", StatusKind.Ready);

                if (MobileServerManager.Instance.IsRunning)
                {
                    _statusTimer.Stop();
                    SetStatus("Restarting Calrator Mobile with the new photo folder...", StatusKind.Working);
                    await StartOrReuseSessionAsync(true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Calrator could not use that folder for Mobile photos.\n\n" + ex.Message, "Connect Mobile", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ShowQr(string url)
        {
            // Null becomes an empty string so that Copy Link and the blank check below see a
            // string.
            _displayedQrUrl = url ?? "";

            if (string.IsNullOrWhiteSpace(_displayedQrUrl))
            {
                QrImage.Source = null;
                QrPlaceholder.Text = "QR code unavailable";
                QrPlaceholder.Visibility = Visibility.Visible;
                UrlText.Text = "";
                return;
            }

            QrImage.Source = CreateQrBitmap(_displayedQrUrl);
            QrPlaceholder.Visibility = Visibility.Collapsed;
            UrlText.Text = RemoveTokenFromDisplay(_displayedQrUrl);
        }

        /// <summary>
        /// Disabling is unconditional, while enabling each button also needs its own precondition:
        /// New QR needs none, Copy needs a session, Setup needs a session with a setup URL, and
        /// Disconnect needs a running server.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            NewQrButton.IsEnabled = enabled;
            CopyLinkButton.IsEnabled = enabled && _session != null;
            HttpsSetupButton.IsEnabled = enabled && _session != null && !string.IsNullOrWhiteSpace(_session.CertificateSetupUrl);
            DisconnectButton.IsEnabled = enabled && MobileServerManager.Instance.IsRunning;
        }

        /// <summary>
        /// Each kind sets its own fixed brushes for the border background, border, text and dot.
        /// Ready has no case of its own and uses the default branch.
        /// </summary>
        private void SetStatus(string text, StatusKind kind)
        {
            StatusText.Text = text;

            switch (kind)
            {
                case StatusKind.Connected:
                    StatusBorder.Background = BrushFromRgb(236, 253, 245);
                    StatusBorder.BorderBrush = BrushFromRgb(167, 243, 208);
                    StatusText.Foreground = BrushFromRgb(22, 101, 52);
                    StatusDot.Fill = BrushFromRgb(34, 197, 94);
                    break;

                case StatusKind.Error:
                    StatusBorder.Background = BrushFromRgb(254, 242, 242);
                    StatusBorder.BorderBrush = BrushFromRgb(254, 202, 202);
                    StatusText.Foreground = BrushFromRgb(153, 27, 27);
                    StatusDot.Fill = BrushFromRgb(239, 68, 68);
                    break;

                case StatusKind.Disconnected:
                    StatusBorder.Background = BrushFromRgb(248, 250, 252);
                    StatusBorder.BorderBrush = BrushFromRgb(226, 232, 240);
                    StatusText.Foreground = BrushFromRgb(71, 85, 105);
                    StatusDot.Fill = BrushFromRgb(148, 163, 184);
                    break;

                case StatusKind.Working:
                    StatusBorder.Background = BrushFromRgb(255, 251, 235);
                    StatusBorder.BorderBrush = BrushFromRgb(253, 230, 138);
                    StatusText.Foreground = BrushFromRgb(120, 83, 15);
                    StatusDot.Fill = BrushFromRgb(245, 158, 11);
                    break;

                default:
                    StatusBorder.Background = BrushFromRgb(239, 246, 255);
                    StatusBorder.BorderBrush = BrushFromRgb(191, 219, 254);
                    StatusText.Foreground = BrushFromRgb(30, 58, 138);
                    StatusDot.Fill = BrushFromRgb(59, 130, 246);
                    break;
            }
        }

        private static SolidColorBrush BrushFromRgb(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // A frozen brush cannot be changed, which lets WPF share it without tracking changes.
            // A new brush is made on every call.
            brush.Freeze();
            return brush;
        }

        private static string RemoveTokenFromDisplay(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return "";

            // Cuts at the first '?', so everything from the query onward is hidden. A URL without
            // '?' is returned unchanged.
            var index = url.IndexOf('?');
            return index < 0 ? url : url.Substring(0, index);
        }

        /// <summary>
        /// Encodes the text at error-correction level Q, with each module drawn 12 pixels wide in
        /// black on white and a quiet zone. The System.Drawing bitmap is converted to a WPF
        /// BitmapSource through a GDI handle.
        /// </summary>
        private static BitmapSource CreateQrBitmap(string text)
        {
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q, false, false, QRCodeGenerator.EciMode.Default, -1))
            using (var qrCode = new QRCode(data))
            using (var bitmap = qrCode.GetGraphic(12, System.Drawing.Color.Black, System.Drawing.Color.White, true))
            {
                // GetHbitmap creates a new GDI bitmap. The caller owns it, and disposing the
                // managed bitmap does not free it.
                var hBitmap = bitmap.GetHbitmap();

                try
                {
                    var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                        hBitmap,
                        IntPtr.Zero,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());

                    // Frozen so the image no longer depends on the GDI handle that is deleted next
                    // and can be used across threads.
                    source.Freeze();
                    return source;
                }
                finally
                {
                    // Frees the GDI handle even if the conversion throws. Without this, each QR
                    // redraw would leave a GDI object behind.
                    DeleteObject(hBitmap);
                }
            }
        }

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Ready is the only kind without its own case in SetStatus and falls through to the
        /// default styling.
        /// </summary>
        private enum StatusKind
        {
            Working,
            Ready,
            Connected,
            Error,
            Disconnected
        }
    }
}
