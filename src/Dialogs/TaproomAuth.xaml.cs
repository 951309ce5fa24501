/*
 * Shows a prompt window, styled with Mica and Segoe UI Variable on Windows 11, whose button opens
 * a fixed web address and then ends the process.
 */
using System;
using System.Windows;
using AlveVik;
using Windows.System;

namespace Dialogs
{
    /// <summary>
    /// Interaction logic for TaproomAuth.xaml
    /// </summary>
    public partial class TaproomAuth : Wpf.Ui.Controls.FluentWindow
    {
        public TaproomAuth()
        {
            InitializeComponent();
            if(AppGlobals.IsWindows11())
            {
                WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.Mica;
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable");
            }
        }

        private async void GetWebView2Button_Click(object? sender, RoutedEventArgs e)
        {
            // Awaiting the launch lets the system take the address before Environment.Exit ends
            // the process with code 0.
            await Launcher.LaunchUriAsync(new Uri(@"https://go.microsoft.com/fwlink/p/?LinkId=2124703"));
            Environment.Exit(0);
        }

    }
}
