/*
 * Keeps the context menu brushes in application resources in step with the Wpf.Ui theme.
 * StartDynamicTheming subscribes to theme changes, and each change runs OnThemeChanged, which
 * stores a light or dark brush pair. Each call to StartDynamicTheming adds one more handler.
 */
using System;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace AlveVik
{
    public static class DynamicTheming
    {
        public static void StartDynamicTheming()
        {
            ApplicationThemeManager.Changed += (ApplicationTheme theme, Color accent) =>
            {
                OnThemeChanged();
            };
        }

        /// <summary>
        /// Reads the current theme instead of the event arguments, so it can also be called
        /// directly to apply the present theme.
        /// </summary>
        public static void OnThemeChanged()
        {
            // Every theme other than Light gets the dark pair.
            if (ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Light)
            {
                Console.WriteLine("Light theme");

                var color = Color.FromRgb(255, 255, 255);
                System.Windows.Application.Current.Resources["ContextMenuBackgroundBrush"] = new SolidColorBrush(color);
                System.Windows.Application.Current.Resources["ContextMenuForegroundBrush"] = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            }
            else
            {
                Console.WriteLine("Dark theme");

                var color = Color.FromRgb(25, 25, 25);
                System.Windows.Application.Current.Resources["ContextMenuBackgroundBrush"] = new SolidColorBrush(color);
                System.Windows.Application.Current.Resources["ContextMenuForegroundBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }
        }
    }
}
