/*
 * Stand-in for the WPF-UI theme manager AlveVik uses (the library is not served by the package
 * registry here): the app theme follows Windows' light/dark setting for apps, and Changed is raised
 * with the new theme and the accent colour when that setting changes.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme
    {
        Light,
        Dark
    }

    public delegate void ThemeChangedEvent(ApplicationTheme currentApplicationTheme, Color systemAccent);

    public static class ApplicationThemeManager
    {
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        private static ApplicationTheme _currentTheme = GetAppTheme();

        public static event ThemeChangedEvent Changed;

        static ApplicationThemeManager()
        {
            // Windows reports a changed light/dark choice as a general user-preference change.
            SystemEvents.UserPreferenceChanged += (sender, e) =>
            {
                var theme = GetAppTheme();
                if (theme != _currentTheme)
                {
                    _currentTheme = theme;
                    Changed?.Invoke(theme, SystemParameters.WindowGlassColor);
                }
            };
        }

        public static ApplicationTheme GetAppTheme()
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("AppsUseLightTheme") is int useLight && useLight == 0
                ? ApplicationTheme.Dark
                : ApplicationTheme.Light;
        }
    }
}
