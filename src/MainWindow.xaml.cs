/*
 * Builds the main window. It applies Mica and the Windows 11 font when available, restores the
 * saved size and position under the "main" key, and hosts the web view in the grid's second row. A
 * status line shows runtime progress and errors until the page is ready. On closing, the window
 * state is written back to the same file that was read at construction.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;

namespace AlveVik
{
    public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
    {
        private const string WindowStateKey = "main";

        public static System.Windows.Forms.Control DummyControl = new System.Windows.Forms.Control();

        public MainWindow()
        {
            InitializeComponent();
            AppGlobals.mainWindow = this;
            if (AppGlobals.IsWindows11())
            {
                WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.Mica;
                FontFamily = new FontFamily("Segoe UI Variable");
            }
            DummyHost.Child = DummyControl;

            // With nothing saved yet, RestoreWindowState centres the window on the primary screen.
            if (File.Exists(AppGlobals.WindowStatePath))
            {
                WindowStateManager.Instance.LoadWindowState(WindowStateKey, JsonConvert.DeserializeObject<WindowConfig>(File.ReadAllText(AppGlobals.WindowStatePath)));
            }
            WindowStateManager.Instance.RestoreWindowState(WindowStateKey, this);

            // Runtime checks, downloads and load failures are shown until the page is ready.
            CoreWV.RuntimeDownloadProgress += (sender, e) =>
            {
                StatusText.Text = e.Status;
                // Errors turn the text red, and any later non-error status sets it back to the
                // system text colour.
                StatusText.Foreground = e.IsError ? Brushes.Red : SystemColors.ControlTextBrush;
            };
            CoreWV.WebViewIsReady += (sender, e) => StatusText.Visibility = Visibility.Collapsed;
            CoreWV.InitWV();
            Grid.SetRow(CoreWV.WV, 1);
            MainGrid.Children.Add(CoreWV.WV);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // The file is written after the base handler on every close, even if a Closing handler
            // cancelled it. The data folder already exists because it is created at startup.
            var config = WindowStateManager.Instance.StoreWindowState(WindowStateKey, this);
            File.WriteAllText(AppGlobals.WindowStatePath, JsonConvert.SerializeObject(config));
        }
    }
}
