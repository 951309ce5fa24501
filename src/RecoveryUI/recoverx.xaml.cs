/*
 * Recovery window whose four buttons each act on their own: one deletes the settings file, one
 * deletes the whole local data folder, one deletes the saved window-state file, and one opens the
 * data folder in the shell. All paths come from AppGlobals, so this window acts on the same files
 * the main client reads. The data, window-state and open-folder handlers report their outcome in a
 * WPF-UI message box owned by this window.
 */
using AlveVik;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using TextBlock = Wpf.Ui.Controls.TextBlock;

namespace RecoveryUI
{
    public partial class RecoverX : FluentWindow
    {
        public RecoverX()
        {
            InitializeComponent();
            // The Mica backdrop and the variable Segoe font are applied only on Windows 11; older
            // systems keep the default backdrop and font.
            if (AppGlobals.IsWindows11())
            {
                WindowBackdropType = WindowBackdropType.Mica;
                FontFamily = new FontFamily("Segoe UI Variable");
            }
        }

        private void ResetConfigBtn_Click(object sender, RoutedEventArgs e)
        {
            // The existence check keeps the delete from running on a file that is already gone;
            // unlike the other handlers, this one shows no message afterwards.
            if (File.Exists(AppGlobals.SpaConfigPath))
            {
                File.Delete(AppGlobals.SpaConfigPath);
            }
        }

        private void ResetAppDataBtn_Click(object sender, RoutedEventArgs e)
        {
            // The true flag makes the delete recursive, removing every file and subfolder beneath
            // the data folder rather than only an empty folder.
            if (Directory.Exists(AppGlobals.AppDataPath))
            {
                Directory.Delete(AppGlobals.AppDataPath, true);
            }

            
            // The confirmation is shown whether or not the folder existed beforehand.
            var msgBox = new MessageBox
            {
                Owner = this,
                Title = "Reset AppData",
                Content = new TextBlock
                { 
                    Text = "AppData has been reset", 
                    TextWrapping = TextWrapping.Wrap 
                }, 
                ShowInTaskbar = false, 
                Topmost = false,
                ResizeMode = ResizeMode.NoResize
            };
            msgBox.ShowDialogAsync(true);
        }

        private void ResetWindowPosBtn_Click(object sender, RoutedEventArgs e)
        {
            if (File.Exists(AppGlobals.WindowStatePath))
            {
                File.Delete(AppGlobals.WindowStatePath);
            }

            var msgBox = new MessageBox
            {
                Owner = this,
                Title = "Reset Window Position",
                Content = new TextBlock
                {
                    Text = "Window position has been reset",
                    TextWrapping = TextWrapping.Wrap
                },
                ShowInTaskbar = false,
                Topmost = false,
                ResizeMode = ResizeMode.NoResize
            };
            msgBox.ShowDialogAsync(true);
        }

        private void OpenAppDataDirBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(AppGlobals.AppDataPath))
            {
                // UseShellExecute lets the shell open a folder path, which shows it in the file
                // browser instead of trying to run it.
                Process.Start(new ProcessStartInfo() { FileName = AppGlobals.AppDataPath, UseShellExecute = true });
            }
            else
            {
                var msgBox = new MessageBox
                {
                    Owner = this,
                    Title = "Open AppData",
                    Content = new TextBlock
                    {
                        Text = "AppData directory does not exist",
                        TextWrapping = TextWrapping.Wrap
                    },
                    ShowInTaskbar = false,
                    Topmost = false,
                    ResizeMode = ResizeMode.NoResize
                };
                msgBox.ShowDialogAsync(true);
            }
        }
    }

}
