/*
 * A modal window where the user either picks a CSV file to import or saves a copy of a bundled
 * sample file. Browsing stores the chosen path in SelectedFilePath and closes with a true result,
 * while closing without browsing gives false, so callers should read the path only after a true
 * result. The sample download first looks for Sample.csv in a Resources folder two levels above
 * the base directory, then in the Resources folder under the base directory, and copies the file
 * to wherever the save dialog points.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace ZenriDex
{
    public partial class CsvImportDialog : Window
    {
        /// <summary>
        /// The CSV file the user picked. Null if they cancelled — check before
        /// using.
        /// </summary>
        public string SelectedFilePath { get; private set; }

        public CsvImportDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Location of Sample.csv: the project's Resources folder two levels above
        /// the base directory, otherwise the Resources folder in the base
        /// directory itself. Null if neither exists.
        /// </summary>
        private static string SampleCsvPath
        {
            get
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;

                // The trailing separator lets GetFullPath collapse both parent steps; for example,
                // a base directory of C:\app\bin\Debug\ resolves to C:\app\.
                string repoRoot = Path.GetFullPath(Path.Combine(baseDir, @"..\..\"));
                string repoSample = Path.Combine(repoRoot, "Resources", "Sample.csv");
                if (File.Exists(repoSample)) return repoSample;

                string outputSample = Path.Combine(baseDir, "Resources", "Sample.csv");
                if (File.Exists(outputSample)) return outputSample;

                return null;
            }
        }

        private void OnDownloadSample(object sender, RoutedEventArgs e)
        {
            string source = SampleCsvPath;
            if (source == null)
            {
                // The message names only the first candidate path, even though the Resources
                // folder under the base directory is also checked.
                MessageBox.Show(
                    "Sample.csv could not be found.\n\nExpected location:\n" +
                    Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\Resources\Sample.csv")),
                    "Sample Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "Save Sample CSV",
                FileName = "Sample.csv",
                DefaultExt = ".csv",
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*"
            };
            // If the save dialog is cancelled, the handler returns without copying and shows no
            // message.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // An existing file at the chosen path is replaced, and any copy failure is caught
                // below and reported in a message box instead of escaping the event handler.
                File.Copy(source, dlg.FileName, overwrite: true);
                MessageBox.Show(
                    "Sample saved to:\n" + dlg.FileName,
                    "Download Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save the sample file:\n\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select CSV File to Import",
                DefaultExt = ".csv",
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                SelectedFilePath = dlg.FileName;
                // Setting DialogResult closes the modal window so the caller can read
                // SelectedFilePath, but cancelling the file dialog leaves this window open.
                DialogResult = true;
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // SelectedFilePath stays null here, and the window closes with a false result.
            DialogResult = false;
        }
    }
}
