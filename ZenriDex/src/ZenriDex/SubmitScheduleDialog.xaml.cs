/*
 * Modal dialog that collects a future date and time, a submission interval and a scheduling mode
 * for a number of listings. OnSchedule parses the combo boxes, rejects a missing date or a time
 * that is not in the future, and then fills the public properties. The caller reads these
 * properties after the dialog closes. Setting DialogResult closes a dialog opened with ShowDialog,
 * and Confirmed mirrors that result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZenriDex
{
    public partial class SubmitScheduleDialog : Window
    {
        public bool UseEbayScheduling { get; private set; }
        public DateTime ScheduledDateTime { get; private set; }
        public int IntervalMinutes { get; private set; }
        public bool Confirmed { get; private set; }

        public SubmitScheduleDialog(int listingCount)
        {
            InitializeComponent();
            // N0 groups digits, so 1500 shows as "1,500".
            lblCount.Text = listingCount == 1 ? "Schedule 1 listing for future submission." : $"Schedule {listingCount:N0} listings for future submission.";
            dpDate.SelectedDate = DateTime.Today;

            cmbHour.Items.Clear();
            for (int h = 0; h < 24; h++)
            {
                string ampm = h < 12 ? "AM" : "PM";
                // The 24-hour value is kept in Tag while the text is on a 12-hour clock: 0 gives
                // "12 AM", 12 gives "12 PM" and 13 gives "01 PM".
                int display = h == 0 ? 12 : (h <= 12 ? h : h - 12);
                cmbHour.Items.Add(new ComboBoxItem { Content = $"{display:00} {ampm}", Tag = h });
            }
            // Index 9 is "09 AM", which matches the fallback hour used in OnSchedule.
            cmbHour.SelectedIndex = 9;
        }

        private void OnSchedule(object sender, RoutedEventArgs e)
        {
            if (dpDate.SelectedDate == null)
            {
                MessageBox.Show("Please select a date.", "Schedule", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var date = dpDate.SelectedDate.Value;
            int hour = 9;
            // With no hour selected, the time falls back to 9, and no minute selection counts as
            // :00.
            if (cmbHour.SelectedItem is ComboBoxItem hourItem && hourItem.Tag is int h) hour = h;
            int minute = 0;
            var minItem = cmbMinute.SelectedItem as ComboBoxItem;
            string minStr = minItem?.Content?.ToString() ?? ":00";
            if (minStr == ":15") minute = 15;
            else if (minStr == ":30") minute = 30;
            else if (minStr == ":45") minute = 45;

            ScheduledDateTime = new DateTime(date.Year, date.Month, date.Day, hour, minute, 0);
            // The check uses local time, so today at 09:00 is rejected once 09:00 has passed.
            if (ScheduledDateTime <= DateTime.Now)
            {
                MessageBox.Show("Scheduled time must be in the future.", "Schedule", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            IntervalMinutes = 0;
            var ivItem = cmbInterval.SelectedItem as ComboBoxItem;
            string ivText = ivItem?.Content?.ToString() ?? "";
            // "15 min" is tested before "5 min" because any text containing "15 min" also contains
            // "5 min". Unmatched text leaves IntervalMinutes at 0.
            if (ivText.Contains("1 minute"))  IntervalMinutes = 1;
            else if (ivText.Contains("2 min")) IntervalMinutes = 2;
            else if (ivText.Contains("15 min")) IntervalMinutes = 15;
            else if (ivText.Contains("5 min")) IntervalMinutes = 5;
            else if (ivText.Contains("10 min")) IntervalMinutes = 10;
            else if (ivText.Contains("30 min")) IntervalMinutes = 30;
            else if (ivText.Contains("1 hour")) IntervalMinutes = 60;

            UseEbayScheduling = rbEbay.IsChecked == true;
            Confirmed = true;
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
        }
    }
}
