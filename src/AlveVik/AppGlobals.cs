using System;
using System.IO;
using System.Reflection;

namespace AlveVik
{
    /// <summary>
    /// Paths, the main window and the address of the local web app that the whole client shares.
    /// </summary>
    public static class AppGlobals
    {
        public static string AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlveVik");

        public static string AppDataUserData => Path.Combine(AppDataPath, "UserData");

        public static string SpaConfigPath => Path.Combine(AppDataPath, "spa-config.json");

        public static string WindowStatePath => Path.Combine(AppDataPath, "window-state.json");

        public static MainWindow mainWindow;

        // The launch flags keep this host off the proxy.
        public static string HostURL = "http://127.0.0.1:10767/";

        public static bool IsWindows11()
        {
            return OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);
        }

        public static string GetUserAgent()
        {
            return $"{CoreWV.WV.CoreWebView2.Settings.UserAgent} AlveVik/{Assembly.GetExecutingAssembly().GetName().Version}";
        }
    }
}
