/*
 * COM-visible objects that let the page act on the main window: EventForwarder starts a window
 * move from the page's own title bar, WindowControl minimizes, maximizes or closes the window, and
 * AppIPC takes a JSON message and runs the window action its channel names.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using Newtonsoft.Json;

namespace AlveVik
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class EventForwarder
    {
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;

        private readonly IntPtr _target;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public EventForwarder(IntPtr target)
        {
            _target = target;
        }

        public void MouseDownDrag()
        {
            // A left-button-down on the caption hands the drag to Windows' own window move.
            ReleaseCapture();
            SendMessage(_target, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class WindowControl
    {
        private readonly MainWindow _window;

        public WindowControl(MainWindow window)
        {
            _window = window;
        }

        public void Minimize()
        {
            _window.WindowState = WindowState.Minimized;
        }

        public void Maximize()
        {
            _window.WindowState = _window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        public void Close()
        {
            _window.Close();
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class AppIPC
    {
        private readonly WindowControl _windowControl;

        public AppIPC(MainWindow window, WindowControl windowControl)
        {
            _windowControl = windowControl;
        }

        public void SendMessage(string message)
        {
            switch (JsonConvert.DeserializeObject<IPCMessage>(message)?.channel)
            {
                case "minimize":
                    _windowControl.Minimize();
                    break;
                case "maximize":
                    _windowControl.Maximize();
                    break;
                case "close":
                    _windowControl.Close();
                    break;
            }
        }
    }
}
