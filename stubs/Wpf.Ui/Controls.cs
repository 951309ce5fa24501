/*
 * Stand-in for the WPF-UI controls AlveVik uses (the library is not served by the package registry
 * here): a window with a system backdrop, the button and text block its XAML names, and a message
 * box window shown with ShowDialogAsync. Only the members AlveVik calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls
{
    public enum WindowBackdropType
    {
        None,
        Mica
    }

    public class FluentWindow : Window
    {
        // DWMWA_SYSTEMBACKDROP_TYPE and its main-window (Mica) value, Windows 11 build 22621 and later.
        private const int DwmSystemBackdropType = 38;
        private const int DwmMainWindowBackdrop = 2;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public WindowBackdropType WindowBackdropType { get; set; }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            if (WindowBackdropType == WindowBackdropType.Mica)
            {
                int backdrop = DwmMainWindowBackdrop;
                DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, DwmSystemBackdropType, ref backdrop, sizeof(int));
            }
        }
    }

    public class Button : System.Windows.Controls.Button
    {
    }

    public class TextBlock : System.Windows.Controls.TextBlock
    {
    }

    public class MessageBox : Window
    {
        public MessageBox()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            MinWidth = 280;
            Padding = new Thickness(16);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Shows the box, modally when showAsDialog is set; the task completes when it is closed.
        /// </summary>
        public Task ShowDialogAsync(bool showAsDialog)
        {
            var closed = new TaskCompletionSource<bool>();
            Closed += (sender, e) => closed.TrySetResult(true);
            if (showAsDialog)
            {
                ShowDialog();
            }
            else
            {
                Show();
            }
            return closed.Task;
        }
    }
}
