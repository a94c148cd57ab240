/*
 * Code-behind for a modal dialog that collects a carrier and tracking number for one order.
 * Confirm copies the choices into read-only properties and sets DialogResult true, which closes a
 * window shown with ShowDialog; Cancel sets it false. With no carrier selected, "USPS" is used,
 * and the tracking text is trimmed.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZenriDex.Controls
{
    public partial class ShippingDialog : Window
    {
        public string SelectedCarrier { get; private set; }
        public string EnteredTrackingNumber { get; private set; }
        public bool Confirmed { get; private set; }

        public ShippingDialog(string orderNumber)
        {
            InitializeComponent();
            lblOrderNum.Text = $"Order #{orderNumber}";
        }

        private void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            SelectedCarrier = (cmbCarrier.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "USPS";
            EnteredTrackingNumber = txtTracking.Text?.Trim();
            Confirmed = true;
            DialogResult = true;
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
        }
    }
}
