/*
 * Turns the ListViewItem it is bound to into its 1-based row number as text by asking the owning
 * ListView's generator for that container's index. Any other value, or an item the generator
 * doesn't know (index -1), yields an empty string. Conversion is one-way; ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace ZenriDex.Controls
{
    public class SalesRowIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ListViewItem lvi && ItemsControl.ItemsControlFromItemContainer(lvi) is ListView lv)
            {
                int index = lv.ItemContainerGenerator.IndexFromContainer(lvi);
                if (index >= 0)
                    return (index + 1).ToString();
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
