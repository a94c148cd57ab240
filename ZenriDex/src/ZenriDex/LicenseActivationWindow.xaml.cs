/*
 * A modal window that sends the typed license key to LicenseClient.ActivateAsync and closes with a
 * true result only when activation is allowed. A denial or an exception is shown in lblStatus, and
 * the window stays open so the user can try again.
 */
using System;
using System.Windows;
using Calrator.Licensing;

namespace ZenriDex
{
    /// <summary>
    /// The screen where the user enters a license key to activate this computer.
    /// </summary>
    public partial class LicenseActivationWindow : Window
    {
        public LicenseActivationWindow()
        {
            InitializeComponent();
            // Focus is set once the window has loaded so the user can start typing the key right
            // away.
            Loaded += (s, e) =>
            {
                txtLicenseKey.Focus();
            };
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the request is pending to block overlapping
            // activations, and the finally block re-enables it on every path.
            btnActivate.IsEnabled = false;
            lblStatus.Text = "Activating this computer...";
            try
            {
                var client = new LicenseClient();
                var result = await client.ActivateAsync(txtLicenseKey.Text);
                if (result.Allowed)
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // If the server gives no message, the user sees generic denial text instead.
                    lblStatus.Text = result.Message ?? "Activation was denied.";
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Could not reach the Calrator licensing server: " + ex.Message;
            }
            finally
            {
                btnActivate.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
