/*
 * Starts the client. Only when both the packaging check and the licence check pass does it create
 * the data folders, start theme tracking and apply the current theme, then show the window: the
 * recovery window if --recovery is among the arguments, otherwise the main window.
 */
using System.IO;
using System.Linq;
using System.Windows;
using AlveVik.Licensing;

namespace AlveVik
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Because of the short-circuiting ||, the licence check runs only after the packaging
            // check has passed.
            if (!await LicenseMgr.CheckPackaged() || !await new LicenseMgr().CheckLicenseAsync())
            {
                Shutdown();
                return;
            }

            // appIO writes into both folders without creating them.
            Directory.CreateDirectory(AppGlobals.AppDataPath);
            Directory.CreateDirectory(AppGlobals.AppDataUserData);

            DynamicTheming.StartDynamicTheming();
            DynamicTheming.OnThemeChanged();

            Window window = e.Args.Contains("--recovery") ? new RecoveryUI.RecoverX() : new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
