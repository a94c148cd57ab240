/*
 * Plays a timed splash sequence: the window fades and scales in, the feature row slides up, and
 * then the progress bar steps through four fixed ranges, each with its own status and detail text.
 * Afterwards it shows "Ready", fades out and closes itself. The progress is driven only by fixed
 * delays in this class. Each animation helper wraps a WPF animation's Completed event in a
 * TaskCompletionSource so OnLoaded can await the steps in order.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZenriDex
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null)
            {
                // Show the assembly version.
                versionText.Text = $"Version {version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
            }
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Elegant intro
            var fadeInTask = AnimateFadeAsync(0, 1, 420);
            // Fade and scale start together and are awaited as a pair, so the intro lasts about
            // 420 ms.
            var scaleTask = AnimateScaleAsync(0.97, 1.0, 420);
            await Task.WhenAll(fadeInTask, scaleTask);

            // Feature row motion after the card appears
            await AnimateFeatureCardsAsync();

            // The ranges run back to back with no gaps. The loop steps give about 23×15 + 26×14 +
            // 28×14 + 24×13 ≈ 1413 ms of delays in all, before any timer slack.
            await AnimateProgressRangeAsync(0, 22, 15, "Loading your workspace...", "Preparing application settings");
            await AnimateProgressRangeAsync(23, 48, 14, "Preparing accounts...", "Loading eBay accounts, policies, and locations");
            await AnimateProgressRangeAsync(49, 76, 14, "Preparing listing tools...", "Loading categories, templates, Quick List, and Smart List");
            await AnimateProgressRangeAsync(77, 100, 13, "Almost ready...", "Finishing your Calrator workspace");

            // After the loops the final texts are set directly, replacing the "Almost ready..."
            // step text.
            statusText.Text = "Ready";
            detailText.Text = "Your workspace is ready";
            percentText.Text = "100%";
            progressBar.Value = 100;

            await Task.Delay(260);

            await AnimateFadeAsync(1, 0, 320);
            Close();
        }

        private Task AnimateFadeAsync(double from, double to, int milliseconds)
        {
            var tcs = new TaskCompletionSource<bool>();

            var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            animation.Completed += (s, e) => tcs.TrySetResult(true);
            // Animating the window's own Opacity fades the whole splash, and the returned task
            // completes from the Completed handler.
            this.BeginAnimation(OpacityProperty, animation);

            return tcs.Task;
        }

        private Task AnimateScaleAsync(double from, double to, int milliseconds)
        {
            var tcs = new TaskCompletionSource<bool>();
            int completed = 0;

            var scaleX = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var scaleY = scaleX.Clone();

            // The counter reaches 2 only after both the X and Y animations report completion, so
            // the task waits for both axes.
            EventHandler done = (s, e) =>
            {
                if (++completed >= 2)
                    tcs.TrySetResult(true);
            };

            scaleX.Completed += done;
            scaleY.Completed += done;

            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);

            return tcs.Task;
        }

        private Task AnimateFeatureCardsAsync()
        {
            var tcs = new TaskCompletionSource<bool>();

            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var lift = new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // Only the fade is awaited; the lift uses the same 260 ms duration, so the two end
            // together.
            fade.Completed += (s, e) => tcs.TrySetResult(true);

            FeatureRow.BeginAnimation(OpacityProperty, fade);
            FeatureTranslate.BeginAnimation(TranslateTransform.YProperty, lift);

            return tcs.Task;
        }

        private async Task AnimateProgressRangeAsync(int from, int to, int delayMilliseconds, string status, string detail)
        {
            statusText.Text = status;
            detailText.Text = detail;

            // The loop includes both ends, so 0 to 22 takes 23 steps and each range shows its last
            // value.
            for (int value = from; value <= to; value++)
            {
                progressBar.Value = value;
                percentText.Text = $"{value}%";
                await Task.Delay(delayMilliseconds);
            }
        }
    }
}
