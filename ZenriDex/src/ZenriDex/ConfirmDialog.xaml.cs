/*
 * Code-behind for a reusable confirmation dialog whose message, title and button captions come
 * from constructor arguments; passing danger false restyles the Yes button with the PrimaryButton
 * resource. Show wraps construction, owner assignment and ShowDialog and returns Confirmed.
 */
using System.Windows;

namespace ZenriDex
{
    public partial class ConfirmDialog : Window
    {
        public bool Confirmed { get; private set; }

        public ConfirmDialog(string message, string title = "Confirm", string yesText = "Delete", string noText = "Cancel", bool danger = true)
        {
            InitializeComponent();
            txtMessage.Text = message;
            txtTitle.Text = title;
            btnYes.Content = yesText;
            btnNo.Content = noText;
            if (!danger)
                btnYes.Style = (Style)FindResource("PrimaryButton");
        }

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException unless the left button is down, hence the
            // check.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            // On a modal window, setting DialogResult closes it and ends ShowDialog.
            DialogResult = true;
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
        }

        public static bool Show(string message, string title = "Confirm", string yesText = "Delete", string noText = "Cancel", bool danger = true, Window owner = null)
        {
            var dlg = new ConfirmDialog(message, title, yesText, noText, danger)
            {
                Owner = owner ?? Application.Current.MainWindow
            };
            dlg.ShowDialog();
            // Returns Confirmed rather than ShowDialog's result, so closing any way other than Yes
            // yields false.
            return dlg.Confirmed;
        }
    }
}
