/*
 * Keeps an in-memory record of window bounds for each caller-supplied key and applies it again
 * later. StoreWindowState captures the normal-state bounds. RestoreWindowState picks the screen
 * that the saved rectangle overlaps most, converts that screen's working area into WPF units with
 * a per-device scale factor, and clamps the saved size and position into it. The scale factor
 * comes from briefly showing an invisible window on that screen and is cached by device name for
 * 30 minutes. With no saved entry, the window is sized and placed from the primary screen instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace AlveVik
{
    public class WindowStateManager
    {
        /// <summary>
        /// Created lazily on first access to Instance, and the constructor is private, so every
        /// caller shares this one pair of caches.
        /// </summary>
        private static WindowStateManager _instance;
        /// <summary>
        /// Holds the latest WindowConfig per key, and storing again under the same key overwrites
        /// it.
        /// </summary>
        private readonly Dictionary<string, WindowConfig> _cachedConfigs;
        private readonly Dictionary<string, ScalingFactors> _screenScalingFactors;

        public static WindowStateManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WindowStateManager();
                }
                return _instance;
            }
        }

        private WindowStateManager()
        {
            _cachedConfigs = new Dictionary<string, WindowConfig>();
            _screenScalingFactors = new Dictionary<string, ScalingFactors>();
        }

        public WindowConfig StoreWindowState(string key, Window window)
        {
            // When the window is maximized or minimized, RestoreBounds supplies the normal-state
            // rectangle so that a later restore gets a usable size; the casts truncate all four
            // values to int.
            var config = new WindowConfig()
            {
                Width = (int)(window.WindowState != WindowState.Normal ? window.RestoreBounds.Width : window.ActualWidth),
                Height = (int)(window.WindowState != WindowState.Normal ? window.RestoreBounds.Height : window.ActualHeight),
                X = (int)(window.WindowState != WindowState.Normal ? window.RestoreBounds.Left : window.Left),
                Y = (int)(window.WindowState != WindowState.Normal ? window.RestoreBounds.Top : window.Top),
                Maximized = window.WindowState == WindowState.Maximized
            };

            _cachedConfigs[key] = config;
            return config;
        }

        public void LoadWindowState(string key, WindowConfig config)
        {
            _cachedConfigs[key] = config;
        }

        public void RestoreWindowState(string key, Window window)
        {
            // A key that was never stored, or was emptied by ClearCache, falls back to centering
            // on the primary screen.
            if (!_cachedConfigs.TryGetValue(key, out var config))
            {
                CenterWindowOnScreen(window);
                return;
            }

            // Find the target screen first
            var targetScreen = GetTargetScreen(config);
            var scalingFactors = GetScalingFactors(targetScreen);

            // Calculate scaled dimensions and position
            double scaledLeft = targetScreen.WorkingArea.Left * scalingFactors.X;
            double scaledTop = targetScreen.WorkingArea.Top * scalingFactors.Y;
            double scaledWidth = targetScreen.WorkingArea.Width * scalingFactors.X;
            double scaledHeight = targetScreen.WorkingArea.Height * scalingFactors.Y;

            // Ensure window dimensions are properly scaled for this screen
            double width = Math.Min(config.Width, scaledWidth);
            double height = Math.Min(config.Height, scaledHeight);
            // Example: a scaled area with left 0 and width 1280 and a saved X of 1500 gives
            // Min(1500, 1180) = 1180, then Max(0, 1180) = 1180, so the left edge stays at least
            // 100 units inside the right edge; top is clamped the same way.
            double left = Math.Max(scaledLeft, Math.Min(config.X, scaledLeft + scaledWidth - 100));
            double top = Math.Max(scaledTop, Math.Min(config.Y, scaledTop + scaledHeight - 100));

            // Apply window settings
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Width = width;
            window.Height = height;
            window.Left = left;
            window.Top = top;

            // Maximizing after the bounds are set leaves those bounds as the size the window
            // returns to when it is un-maximized.
            if (config.Maximized)
            {
                window.WindowState = WindowState.Maximized;
            }
        }

        private Forms.Screen GetTargetScreen(WindowConfig config)
        {
            Rectangle windowBounds = new Rectangle(config.X, config.Y, config.Width, config.Height);
            Forms.Screen bestScreen = Forms.Screen.PrimaryScreen;
            // Starting at -1 lets the first screen with any overlap win, and strict > keeps the
            // earlier screen on ties; with no overlap at all, the primary screen is returned.
            int maxIntersection = -1;

            foreach (var screen in Forms.Screen.AllScreens)
            {
                // The saved bounds are in WPF units, so each working area is scaled as in
                // RestoreWindowState before they are compared.
                var factors = GetScalingFactors(screen);
                var workingArea = screen.WorkingArea;
                var scaledArea = new Rectangle((int)(workingArea.Left * factors.X), (int)(workingArea.Top * factors.Y), (int)(workingArea.Width * factors.X), (int)(workingArea.Height * factors.Y));
                var intersection = Rectangle.Intersect(windowBounds, scaledArea);
                if (!intersection.IsEmpty)
                {
                    int area = intersection.Width * intersection.Height;
                    if (area > maxIntersection)
                    {
                        maxIntersection = area;
                        bestScreen = screen;
                    }
                }
            }

            return bestScreen;
        }

        private ScalingFactors GetScalingFactors(Forms.Screen screen)
        {
            string deviceName = screen.DeviceName;
            // Cached factors are reused only while IsValid reports them as under 30 minutes old;
            // otherwise they are measured again and replace the entry.
            if (_screenScalingFactors.TryGetValue(deviceName, out var factors) && factors.IsValid())
            {
                return factors;
            }

            // Create temporary window to measure scaling
            factors = CalculateScreenScalingFactors(screen);
            _screenScalingFactors[deviceName] = factors;
            return factors;
        }

        private ScalingFactors CalculateScreenScalingFactors(Forms.Screen screen)
        {
            var tempWindow = new Window
            {
                Left = screen.Bounds.Left + 100,
                Top = screen.Bounds.Top + 100,
                Width = 1,
                Height = 1,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                AllowsTransparency = true,
                Opacity = 0
            };

            try
            {
                // Showing the 1x1, fully transparent window gives it a PresentationSource, whose
                // TransformToDevice supplies the factors below.
                tempWindow.Show();
                var source = PresentationSource.FromVisual(tempWindow);
                // Example: at 150% scaling M11 is 1.5, so X is 1 / 1.5 ≈ 0.667 and a 1920-pixel
                // working area becomes 1280 units; with no composition target, both factors fall
                // back to 1.0.
                return new ScalingFactors
                {
                    X = source?.CompositionTarget != null
                        ? 1.0 / source.CompositionTarget.TransformToDevice.M11
                        : 1.0,
                    Y = source?.CompositionTarget != null
                        ? 1.0 / source.CompositionTarget.TransformToDevice.M22
                        : 1.0,
                    LastUpdated = DateTime.Now
                };
            }
            finally
            {
                // Closing in finally removes the temporary window even if the measurement throws.
                tempWindow.Close();
            }
        }

        private void CenterWindowOnScreen(Window window)
        {
            var screen = Forms.Screen.PrimaryScreen;
            var scalingFactors = GetScalingFactors(screen);

            // Scale the dimensions using the screen's scaling factors
            double scaledWidth = screen.WorkingArea.Width * scalingFactors.X;
            double scaledHeight = screen.WorkingArea.Height * scalingFactors.Y;

            // Set dimensions based on scaled screen size
            window.Width = scaledWidth * 0.8;
            window.Height = scaledHeight * 0.8;
            window.Left = (scaledWidth - window.Width) / 2;
            window.Top = (scaledHeight - window.Height) / 2;
        }

        public void ClearCache()
        {
            // Emptying both caches makes every key restore as centered and forces the scale
            // factors to be measured again.
            _cachedConfigs.Clear();
            _screenScalingFactors.Clear();
        }

        /// <summary>
        /// Holds the factors that convert screen pixels to WPF units for one device, with the time
        /// they were measured.
        /// </summary>
        public class ScalingFactors
        {
            public double X { get; set; }
            public double Y { get; set; }
            public DateTime LastUpdated { get; set; }

            public bool IsValid()
            {
                // Refresh scaling factors every 30 minutes
                return (DateTime.Now - LastUpdated).TotalMinutes < 30;
            }
        }
    }
}
