using System.Windows.Controls;
using System.Windows.Input;

namespace ZenriDex
{
    /// <summary>
    /// Scroll viewer that, while <see cref="WebViewHasFocus"/> is set, leaves
    /// the arrow, Page Up/Down, Home and End keys unhandled instead of
    /// scrolling, so they travel on to the parent element.
    /// </summary>
    public class WebViewScrollViewer : ScrollViewer
    {
        /// <summary>
        /// Set while the embedded web view holds keyboard focus.
        /// </summary>
        public static bool WebViewHasFocus { get; set; }

        /// <summary>
        /// WebViewHasFocus is static, so it applies to every instance of this viewer at once.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Only these navigation keys are let through. All other keys, and all keys while the
            // flag is clear, scroll as usual.
            if (WebViewHasFocus)
            {
                switch (e.Key)
                {
                    case Key.PageUp:
                    case Key.PageDown:
                    case Key.End:
                    case Key.Home:
                    case Key.Left:
                    case Key.Up:
                    case Key.Right:
                    case Key.Down:
                        // Leave unhandled so the key climbs to the parent element
                        // without scrolling this viewer.
                        return;
                }
            }
            base.OnKeyDown(e);
        }
    }
}
