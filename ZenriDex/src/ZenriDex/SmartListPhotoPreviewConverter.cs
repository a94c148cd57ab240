/*
 * Converts a file path into a small preview image for binding, returning null for a blank or
 * missing path or an image that cannot be loaded. The conversion works one way only.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ZenriDex
{
    public sealed class SmartListPhotoPreviewConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var path = value as string;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open after
                // loading.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at a width of 110 pixels with the aspect ratio kept, so a large photo
                // uses little memory.
                bitmap.DecodePixelWidth = 110;
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
