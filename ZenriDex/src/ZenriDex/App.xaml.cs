/*
 * Runs application startup. It loads settings, stops unless the license gate authorizes, and
 * secures a working database connection through installer auto-configuration or an interactive
 * setup dialog. It then initializes the database, seeds a default user and shows the main window
 * behind a splash. When the splash closes, periodic license validation and a sync scheduler for
 * each active eBay account with a refresh token are started. OnExit saves settings and stops every
 * scheduler.
 */
using System;
using System.Data.SqlClient;
using System.Windows;
using Calrator.Data;
using Calrator.Helpers;
using Calrator.Licensing;
using Calrator.Services;
using ZenriDex;

namespace ZenriDex;

public class EbayRefreshTokenExpiredException : Exception
{
    public EbayRefreshTokenExpiredException(string message) : base(message) { }
    public EbayRefreshTokenExpiredException(string message, Exception inner) : base(message, inner) { }
}

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Keeps the process alive while setup and message dialogs open and close, so closing one
        // of them cannot end the application before the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        AppSettings.Load();

        // Gate check runs before any window is shown.
        if (!LicenseGate.EnsureAuthorized())
        {
            Shutdown();
            return;
        }

        // Registered only after authorization; the exception text is shown and marked handled, so
        // the application keeps running.
        DispatcherUnhandledException += (s, ex) =>
        {
            MessageBox.Show(ex.Exception.ToString(), "Unhandled Error");
            ex.Handled = true;
        };

        if (!AppSettings.IsConfigured)
        {

            // An installer request for a client connection goes straight to the setup dialog.
            if (AppSettings.InstallerRequestedClientConnection)
            {
                if (!RunSetup())
                {
                    Shutdown();
                    return;
                }
            }
            else if (!TryAutoConfigureDatabaseFromInstaller() && !RunSetup())
            {
                Shutdown();
                return;
            }
        }

        // Also runs after a fresh setup; on failure the user may reset and run setup once more,
        // and declining exits.
        if (!VerifyConnection())
        {
            var result = MessageBox.Show(
                "Calrator could not connect to the database using your saved settings.\n\nWould you like to reconfigure the database connection?",
                "Connection Failed",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                AppSettings.ResetConnection();
                if (!RunSetup())
                {
                    Shutdown();
                    return;
                }
            }
            else
            {
                Shutdown();
                return;
            }
        }

        // From here, closing the main window ends the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        var splash = new SplashWindow();
        splash.Show();

        var init = new DatabaseInitializer(AppSettings.ConnectionString);
        init.Initialize();

        using (var conn = new SqlConnection(AppSettings.ConnectionString))
        {
            conn.Open();
            // Inserts the 'Default' row only when dbo.Users is empty, so repeated startups add no
            // more rows.
            var cmdUsers = new SqlCommand(
                "IF NOT EXISTS (SELECT 1 FROM dbo.Users) " +
                "INSERT INTO dbo.Users (Email, DisplayName) VALUES (NULL, 'Default');",
                conn);
            cmdUsers.ExecuteNonQuery();
        }

        var mainWindow = new MainWindow();
        Current.MainWindow = mainWindow;

        // The main window is shown only once the splash has closed.
        splash.Closed += async (s, args) =>
        {
            mainWindow.Show();
            LicenseGate.StartPeriodicValidation();

            // Any failure here is swallowed, so the main window stays open; accounts read before
            // the failure keep their started schedulers.
            try
            {
                using var sc  = new SqlConnection(AppSettings.ConnectionString);
                using var cmd = new SqlCommand(
                    "SELECT UserID, AccountID FROM dbo.EbayAccounts " +
                    "WHERE IsActive = 1 AND RefreshToken IS NOT NULL", sc);
                await sc.OpenAsync();
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    var ctx = new EbayAccountContext(r.GetInt32(0), r.GetInt32(1));
                    SyncSchedulerRegistry.StartForAccount(
                        AppSettings.ConnectionString, ctx);
                }
            }
            catch { }
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppSettings.Save();
        SyncSchedulerRegistry.StopAll();

        base.OnExit(e);
    }

    private bool TryAutoConfigureDatabaseFromInstaller()
    {
        // A blank instance returns false, letting the caller fall back to the setup dialog.
        var preferredInstance = AppSettings.GetInstallerPreferredSqlInstance();
        if (string.IsNullOrWhiteSpace(preferredInstance))
        {
            return false;
        }

        var masterCs =
            $"Server={preferredInstance};Database=master;Trusted_Connection=True;TrustServerCertificate=True;Connect Timeout=5;";
        var appCs =
            $"Server={preferredInstance};Database=Calrator;Trusted_Connection=True;TrustServerCertificate=True;";

        try
        {
            using (var probeConn = new SqlConnection(masterCs))
            {
                probeConn.Open();

                using (var versionCmd = new SqlCommand(
                           "SELECT CONVERT(int, SERVERPROPERTY('ProductMajorVersion'))", probeConn))
                {
                    var major = Convert.ToInt32(versionCmd.ExecuteScalar());
                    // A server whose major version is below 17 is rejected without creating
                    // anything.
                    if (major < 17)
                    {
                        return false;
                    }
                }

                // Creates the database only if it is absent, so running it again is harmless;
                // creation is allowed 60 seconds.
                using (var createDbCmd = new SqlCommand(
                           "IF DB_ID(N'Calrator') IS NULL CREATE DATABASE [Calrator];",
                           probeConn))
                {
                    createDbCmd.CommandTimeout = 60;
                    createDbCmd.ExecuteNonQuery();
                }
            }

            // Opens the new database once to confirm it is reachable before the connection string
            // is saved; any exception returns false and saves nothing.
            using (SqlConnection appConn = new SqlConnection(appCs)) { appConn.Open(); }

            AppSettings.ConnectionString = appCs;
            AppSettings.Save();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private bool RunSetup()
    {
        var win = new SetupWindow();
        // ShowDialog returns a nullable bool, so both null and false count as a cancelled setup.
        return win.ShowDialog() == true;
    }

    private bool VerifyConnection()
    {
        try
        {
            // Opens and disposes a connection only as a probe; any exception, including a bad
            // connection string, yields false.
            using var conn = new SqlConnection(AppSettings.ConnectionString);
            conn.Open();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
