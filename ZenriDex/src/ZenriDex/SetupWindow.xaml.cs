/*
 * Runs the first-run database setup window, where the user picks a SQL Server instance, an
 * authentication mode and a database name, with a live connection-string preview kept in step on
 * every edit. A background scan fills the server list from the registry, connection probes and, in
 * client mode, network enumeration. Test opens the master database, and btnConnect ends that step
 * enabled only on success. Connect creates the database if it is missing, runs DatabaseInitializer
 * on it, saves the connection string to AppSettings and closes with DialogResult true. The
 * installer's client-connection flag changes the defaults, the window title and the hint text
 * throughout.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Calrator.Data;
using Calrator.Helpers;

namespace ZenriDex
{
    public partial class SetupWindow : Window
    {
        public SetupWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // An editable ComboBox has no TextChanged event of its own, so the text-box event
            // raised inside it is handled here; together with SelectionChanged, typing and picking
            // from the list both reach OnServerChanged.
            cmbServer.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                new System.Windows.Controls.TextChangedEventHandler((s, e) => OnServerChanged()));
            cmbServer.SelectionChanged += (s, e) => OnServerChanged();
            txtDatabase.TextChanged += (s, e) => UpdatePreview();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            bool clientMode = AppSettings.InstallerRequestedClientConnection;
            string preferredInstance = AppSettings.GetInstallerPreferredSqlInstance();

            // In client mode, never prefill the local SQL instance selected during installer setup.
            if (!clientMode && !string.IsNullOrWhiteSpace(preferredInstance))
                cmbServer.Items.Add(preferredInstance);

            // The Contains check stops the preferred instance from being listed twice when it
            // matches one of these common names.
            foreach (var inst in new[] { @".\CALRATOR", @".\SQLEXPRESS", "(local)", "localhost" })
                if (!cmbServer.Items.Contains(inst)) cmbServer.Items.Add(inst);

            if (clientMode)
            {
                Title = "Calrator — Connect to Main Computer";
                cmbServer.Text = "";
                rbSql.IsChecked = true;
                txtUsername.Text = "sa";
                txtPassword.Password = "YOUR_SA_PASSWORD";
                panelSqlAuth.Visibility = Visibility.Visible;
                lblServerHint.Text = "Enter the main computer name and SQL instance, for example OFFICE-PC\\CALRATOR, or use its IP address.";
                SetStatus("This workstation will use the existing Calrator database on your main/server computer. SQL Server is not being installed here.", false);
            }
            else
            {
                // Pre-fill with the installer's instance if available.
                cmbServer.Text = !string.IsNullOrWhiteSpace(preferredInstance) ? preferredInstance : @".\CALRATOR";
            }
            UpdatePreview();

            // Auto-scan for SQL instances on load without blocking startup.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(async () => await ScanForServersAsync(silent: true)));
        }

        private void OnServerChanged()
        {
            // Skips all work until both radio buttons exist, because these handlers can be reached
            // while the window is still being built.
            if (rbWindows == null || rbSql == null) return;
            // When a remote server name is typed, automatically switch to SQL auth.
            string server = cmbServer.Text?.Trim() ?? "";
            bool isRemote = IsRemoteServer(server);
            // The switch happens only while SQL auth is not already chosen, so credentials the
            // user has typed are not overwritten on each later keystroke of a remote name.
            if (isRemote && rbSql.IsChecked != true)
            {
                rbSql.IsChecked = true;
                // Pre-fill default SQL credentials for convenience.
                txtUsername.Text = "sa";
                txtPassword.Password = "YOUR_SA_PASSWORD";
            }
            if (panelSqlAuth != null)
                panelSqlAuth.Visibility = rbSql.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            UpdatePreview();
        }

        /// <summary>
        /// Only the local forms count as local. For example ".\SQLEXPRESS" and "LOCALHOST" are
        /// local (case is ignored), while "OFFICE-PC\CALRATOR" or an IP address is remote. Empty
        /// text counts as local, so it does not force SQL authentication.
        /// </summary>
        private bool IsRemoteServer(string server)
        {
            if (string.IsNullOrWhiteSpace(server)) return false;
            string s = server.ToLower();
            // Local patterns: starts with .\ or is (local) or localhost or .
            if (s.StartsWith(@".\")) return false;
            if (s.StartsWith("(local)")) return false;
            if (s.StartsWith("localhost")) return false;
            if (s == ".") return false;
            return true; // treat everything else as remote
        }

        private async void OnScanServersClick(object sender, RoutedEventArgs e)
        {
            SetStatus("Scanning for SQL Server instances...", false);
            await ScanForServersAsync(silent: false);
        }

        /// <summary>
        /// Runs the discovery on a worker thread and returns a list without duplicates. It then
        /// rebuilds the combo list on the UI thread as found names, then the preferred instance,
        /// then the fallbacks, and finally restores whatever text the user had typed.
        /// </summary>
        private async Task ScanForServersAsync(bool silent)
        {
            bool clientMode = AppSettings.InstallerRequestedClientConnection;
            var found = await Task.Run(() =>
            {
                var results = new System.Collections.Generic.List<string>();

                // ── Registry scan ──
                try
                {
                    // A missing key or any registry error is swallowed by the empty catch below,
                    // so the probe step still runs.
                    var key = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");
                    if (key != null)
                    {
                        var instanceNames = key.OpenSubKey(@"Instance Names\SQL");
                        if (instanceNames != null)
                        {
                            foreach (var name in instanceNames.GetValueNames())
                            {
                                // Registry stores instance names like "SQLEXPRESS", "MSSQLSERVER", or "CALRATOR"
                                // Build the display name as shown in SSMS
                                string display;
                                if (name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                                    display = "(local)";
                                else
                                    display = @".\" + name;

                                if (!results.Contains(display)) results.Add(display);
                            }
                        }
                    }
                }
                catch { }

                // ── Probe common instance names by connecting ──────────────
                string[] probeNames = { @".\CALRATOR", @".\SQLEXPRESS", "(local)", @"localhost\SQLEXPRESS", "localhost" };
                foreach (var probe in probeNames)
                {
                    // Names already found in the registry are not probed again. Each probe tries
                    // Windows auth against master with a 2-second timeout, so an absent instance
                    // costs at most about that long, and any failure simply leaves the name out.
                    if (results.Contains(probe)) continue;
                    try
                    {
                        string testCs = $"Server={probe};Database=master;Trusted_Connection=True;TrustServerCertificate=True;Connect Timeout=2;";
                        using var c = new SqlConnection(testCs);
                        c.Open();
                        results.Add(probe);
                    }
                    catch { }
                }

                // ── SqlDataSourceEnumerator (networked instances, client mode only) ──
                if (clientMode)
                {
                    try
                    {
                        // Rows are joined as server plus instance; for example, OFFICE-PC with
                        // CALRATOR gives "OFFICE-PC\CALRATOR". The duplicate test here ignores
                        // case, unlike the Contains checks used above.
                        var table = Microsoft.Data.Sql.SqlDataSourceEnumerator.Instance.GetDataSources();
                        foreach (System.Data.DataRow row in table.Rows)
                        {
                            string server = Convert.ToString(row["ServerName"])?.Trim() ?? "";
                            string instance = Convert.ToString(row["InstanceName"])?.Trim() ?? "";
                            if (string.IsNullOrWhiteSpace(server)) continue;

                            string fullName = string.IsNullOrWhiteSpace(instance)
                                ? server
                                : server + @"\" + instance;

                            if (!results.Exists(r => string.Equals(r, fullName, StringComparison.OrdinalIgnoreCase)))
                                results.Add(fullName);
                        }
                    }
                    catch { }
                }

                return results;
            });

            // The typed text is captured before Items.Clear and put back afterwards, so a rescan
            // never replaces what the user entered.
            Dispatcher.Invoke(() =>
            {
                string? typedServer = cmbServer.Text;
                cmbServer.Items.Clear();
                foreach (var instance in found)
                    cmbServer.Items.Add(instance);

                string preferredInstance = AppSettings.GetInstallerPreferredSqlInstance();
                if (!clientMode && !string.IsNullOrWhiteSpace(preferredInstance) && !cmbServer.Items.Contains(preferredInstance))
                    cmbServer.Items.Add(preferredInstance);

                // These three names are present after every scan, even when nothing was
                // discovered.
                foreach (var fallback in new[] { @".\CALRATOR", @".\SQLEXPRESS", "(local)" })
                    if (!cmbServer.Items.Contains(fallback))
                        cmbServer.Items.Add(fallback);

                cmbServer.Text = typedServer;

                // In client mode: if exactly one Calrator instance was found, pre-select it
                if (clientMode && string.IsNullOrWhiteSpace(typedServer))
                {
                    // Pre-selection happens only when the server box is empty and exactly one name
                    // ending in \CALRATOR was found. With zero or several matches the box stays
                    // empty for the user to choose. A local ".\CALRATOR" also counts toward this
                    // total.
                    var calratorInstances = found.FindAll(r =>
                        r.EndsWith(@"\CALRATOR", StringComparison.OrdinalIgnoreCase));
                    if (calratorInstances.Count == 1) cmbServer.Text = calratorInstances[0];
                }

                // Silent scans leave the status text untouched.
                if (!silent)
                    SetStatus(found.Count > 0
                        ? $"Found {found.Count} SQL Server instance(s). Select the Calrator server or enter it manually."
                        : clientMode
                            ? "No network SQL Server was discovered. Enter the main computer name manually, for example OFFICE-PC\\CALRATOR."
                            : "No instances auto-detected. Enter your server name manually.", false);
            });
        }

        private async void OnTestConnectionClick(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled while the attempt runs, so no second test or connect can
            // start alongside it.
            btnTest.IsEnabled = false;
            btnConnect.IsEnabled = false;
            SetStatus("Testing connection...", false);

            string masterCs = BuildConnectionString(useMaster: true);

            (bool ok, string msg) = await Task.Run(() =>
            {
                try
                {
                    using var conn = new SqlConnection(masterCs);
                    conn.Open();
                    return (true, "✓ Connected to SQL Server successfully.");
                }
                catch (Exception ex)
                {
                    // Only the first line of the exception message is shown in the status area.
                    return (false, "Connection failed: " + ex.Message.Split('\n')[0]);
                }
            });

            SetStatus(msg, !ok);
            btnTest.IsEnabled = true;
            btnConnect.IsEnabled = ok;
        }

        private async void OnConnectClick(object sender, RoutedEventArgs e)
        {
            btnConnect.IsEnabled = false;
            btnTest.IsEnabled = false;
            SetStatus("Creating database and tables...", false);

            string dbName = txtDatabase.Text.Trim();
            // Two strings are built: master is used to create the database, because the target may
            // not exist yet, and the target string is what the initializer uses and what gets
            // saved.
            string cs = BuildConnectionString(false);
            string masterCs = BuildConnectionString(true);

            (bool ok, string msg) = await Task.Run(() =>
            {
                try
                {
                    // Create DB if it doesn't exist
                    using (var conn = new SqlConnection(masterCs))
                    {
                        conn.Open();
                        // The existence check takes the name as a parameter, but CREATE DATABASE
                        // needs an identifier. The name is therefore bracket-quoted with each ]
                        // doubled; for example, My]Db becomes [My]]Db].
                        string sql = "IF NOT EXISTS (SELECT * FROM sys.databases WHERE name = @name) " +
                                     "CREATE DATABASE [" + dbName.Replace("]", "]]") + "]";
                        using var cmd = new SqlCommand(sql, conn);
                        cmd.Parameters.AddWithValue("@name", dbName);
                        cmd.ExecuteNonQuery();
                    }

                    var init = new DatabaseInitializer(cs);
                    init.Initialize();
                    return (true, "✓ Database ready.");
                }
                catch (Exception ex)
                {
                    return (false, "Setup failed: " + ex.Message.Split('\n')[0]);
                }
            });

            if (ok)
            {
                // The connection string is stored only after both steps succeed. The short delay
                // keeps the success message visible before DialogResult true closes the window for
                // the caller.
                AppSettings.ConnectionString = cs;
                AppSettings.Save();
                SetStatus("✓ All done! Launching Calrator...", false);
                await Task.Delay(700);
                DialogResult = true;
                Close();
            }
            else
            {
                // Both buttons come back on after a failure, so the user can change settings and
                // retry.
                SetStatus(msg, true);
                btnConnect.IsEnabled = true;
                btnTest.IsEnabled = true;
            }
        }

        private void OnAuthTypeChanged(object sender, RoutedEventArgs e)
        {
            // Skips work until the SQL-auth panel exists, as in OnServerChanged.
            if (panelSqlAuth == null) return;
            panelSqlAuth.Visibility = rbSql.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            UpdatePreview();
        }

        /// <summary>
        /// Only a null Text falls back to the defaults, so an empty server box gives "Server=;".
        /// Windows auth gives, for example,
        /// "Server=.\CALRATOR;Database=Calrator;Trusted_Connection=True;TrustServerCertificate=True;",
        /// and SQL auth puts User Id and Password in place of Trusted_Connection.
        /// </summary>
        private string BuildConnectionString(bool useMaster = false)
        {
            string server = cmbServer.Text?.Trim() ?? @".\CALRATOR";
            string db = useMaster ? "master" : txtDatabase.Text?.Trim() ?? "Calrator";

            if (rbWindows?.IsChecked == true)
                return $"Server={server};Database={db};Trusted_Connection=True;TrustServerCertificate=True;";

            string user = txtUsername?.Text?.Trim() ?? "";
            string pass = txtPassword?.Password ?? "";
            return $"Server={server};Database={db};User Id={user};Password={pass};TrustServerCertificate=True;";
        }

        private void UpdatePreview()
        {
            // Skips until the preview label exists, because the server and database handlers can
            // call this early.
            if (lblPreview == null) return;
            lblPreview.Text = BuildConnectionString();
        }

        private void SetStatus(string message, bool isError)
        {
            lblStatus.Text = message;
            // Picks the error brush when isError is true and the normal brush otherwise; a new
            // brush is created on each call.
            lblStatus.Foreground = isError
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105));
        }
    }
}
