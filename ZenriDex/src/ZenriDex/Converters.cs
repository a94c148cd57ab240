/*
 * Two WPF value converters for bindings: one turns a value into a bool by testing it as a string,
 * and one turns a list row container into its 1-based row number as text.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;
using System.Globalization;
using Calrator.Helpers;

namespace ZenriDex
{
    public class NullOrEmptyToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => string.IsNullOrEmpty(value as string);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class SalesRowIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ListViewItem item && ItemsControl.ItemsControlFromItemContainer(item) is ListView lv)
            {
                int idx = lv.ItemContainerGenerator.IndexFromContainer(item);
                // A row at container index 2 shows "3". An item not produced by the list gives -1,
                // and a value that is not a ListViewItem skips this block; both fall through to
                // "".
                if (idx >= 0) return (idx + 1).ToString();
            }
            return "";
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
