/*
 * Code-behind for a dialog where the user picks eBay categories, store categories or both to sync.
 * Clicking a bordered card toggles its checkbox, and each change restyles both cards and enables
 * Sync only while at least one box is checked. OnSyncClick copies the choices into SyncEbay and
 * SyncStore and closes with DialogResult true, so callers should read them only after a true
 * result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZenriDex
{
    public partial class CategorySyncWindow : Window
    {
        public bool SyncEbay { get; private set; } = false;
        public bool SyncStore { get; private set; } = false;

        public CategorySyncWindow()
        {
            InitializeComponent();
            // Applies the card styling for the checkbox states set by the XAML.
            UpdateBorders();
        }

        private void OnEbayBorderClick(object sender, MouseButtonEventArgs e)
        {
            // IsChecked is bool?; negating null stays null, which the == true checks elsewhere
            // treat as unchecked.
            chkEbay.IsChecked = !chkEbay.IsChecked;
        }

        private void OnStoreBorderClick(object sender, MouseButtonEventArgs e)
        {
            chkStore.IsChecked = !chkStore.IsChecked;
        }

        private void OnCheckChanged(object sender, RoutedEventArgs e)
        {
            UpdateBorders();
            // The null checks here and in UpdateBorders let the handler run when a checkbox event
            // fires before the named elements exist, as can happen while InitializeComponent is
            // still loading the XAML.
            if (btnSync != null)
                btnSync.IsEnabled = chkEbay.IsChecked == true || chkStore.IsChecked == true;
        }

        private void UpdateBorders()
        {
            if (borderEbay == null || borderStore == null) return;
            // A checked card gets a blue border and a faint blue fill (alpha 15 of 255); an
            // unchecked card gets a grey border and a transparent background.
            borderEbay.BorderBrush = chkEbay.IsChecked == true
                ? new SolidColorBrush(Color.FromRgb(60, 130, 220))
                : new SolidColorBrush(Color.FromRgb(200, 200, 216));
            borderEbay.Background = chkEbay.IsChecked == true
                ? new SolidColorBrush(Color.FromArgb(15, 60, 130, 220))
                : Brushes.Transparent;

            borderStore.BorderBrush = chkStore.IsChecked == true
                ? new SolidColorBrush(Color.FromRgb(60, 130, 220))
                : new SolidColorBrush(Color.FromRgb(200, 200, 216));
            borderStore.Background = chkStore.IsChecked == true
                ? new SolidColorBrush(Color.FromArgb(15, 60, 130, 220))
                : Brushes.Transparent;
        }

        private void OnSyncClick(object sender, RoutedEventArgs e)
        {
            SyncEbay = chkEbay.IsChecked == true;
            SyncStore = chkStore.IsChecked == true;
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
