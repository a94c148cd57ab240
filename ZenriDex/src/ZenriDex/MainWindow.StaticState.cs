using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ZenriDex
{
    public partial class MainWindow : Window
    {
        // -----------------------------------------------------------------
        // HIDDEN FOLDERS - ebay_status values that are not shown as
        // working folders in the folder tree.
        // -----------------------------------------------------------------
        private static readonly HashSet<string> _hiddenFolders =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Sold", "Deleted", "Ended"
            };

        // statuses that are CLOSED - the listing already ran on eBay (or ran
        // out), so there's nothing left to edit.
        private static readonly HashSet<string> _nonEditableStatuses =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Completed", "Ended"
            };

        // image cache to avoid reloading the same pictures
        private static readonly Dictionary<string, BitmapImage> _bitmapCache = new Dictionary<string, BitmapImage>(200);
      /// <summary>
      /// Every read and write of _bitmapCache must hold this lock, because Dictionary is not safe
      /// for concurrent use and image loads may finish on other threads.
      /// </summary>
      private static readonly object _bitmapCacheLock = new object();
      // shared HttpClient for eBay images so we don't allocate a new one per cell
      private static readonly HttpClient _imgClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Uses the default comparer, so tab names match case-sensitively, unlike the status sets
        /// above, and must be spelled exactly as listed.
        /// </summary>
        private static readonly HashSet<string> ValidTabs =
    new HashSet<string> { "Inventory", "Sales", "Messages & Offers", "Settings", "Quick List", "Smart List" };

        /// <summary>
        /// Reads the current key state, so it works from any handler without a KeyEventArgs; either
        /// Shift key counts.
        /// </summary>
        internal static bool IsShiftDown()
        {
            return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
        }
    }
}
