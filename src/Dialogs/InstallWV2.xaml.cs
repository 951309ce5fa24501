/*
 * Shows a prompt window whose only button ends the process with exit code 0.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using AlveVik;

namespace Dialogs
{
    /// <summary>
    /// Interaction logic for InstallWV2.xaml
    /// </summary>
    public partial class InstallWV2 : Wpf.Ui.Controls.FluentWindow
    {
        public InstallWV2()
        {
            InitializeComponent();
            // On Windows 11 the window switches to the Mica backdrop and the Segoe UI Variable
            // font; elsewhere its defaults stay.
            if(AppGlobals.IsWindows11())
            {
                WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.Mica;
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable");
            }
        }

        private async void GetWebView2Button_Click(object? sender, RoutedEventArgs e)
        {
            Environment.Exit(0);
        }

    }
}
