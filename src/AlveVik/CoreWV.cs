using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ipcHandlers;
using System.Threading.Tasks;
using System.Timers;
// For message box. Bit of a hack to avoid making another project.
using System.Windows.Forms;
using System.Net.Http;
using System.Linq;

namespace AlveVik
{
    public static class CoreWV
    {
        // Bootstrapper variables and the underlying runtime version
        public static WebView2 WV;
        public static bool WVReady = false;
        public static CoreWebView2Environment env;
        public static bool DEBUG_SIMULATE_RUNTIME_FAILURE = false;

        // GSMTC Integration
        public static GSMTCController gsmtcController;


        // Progress event for splash screen updates
        public static event EventHandler<RuntimeDownloadProgressEventArgs> RuntimeDownloadProgress;

        /// <summary>
        /// Initialize the WebView2 environment and component with resilient approach:
        /// 1. First try with Evergreen runtime (system installed)
        /// 2. If that fails, fallback to Fixed runtime (bundled)
        /// Each step has multiple fallback mechanisms to ensure maximum compatibility
        /// </summary>
        public static async void InitWV()
        {
            DEBUG_SIMULATE_RUNTIME_FAILURE = AppConfig.ClientOptions.RuntimeTestingMode;

            // Set up WebView2 user data folder
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", AppGlobals.AppDataPath);
            WV = new WebView2();

            // Subscribe to WebView2 install progress events
            WebView2Install.DownloadProgress += (s, e) => UpdateStatus(e.Status, e.ProgressPercentage, e.IsError);

            UpdateStatus("Starting WebView2 initialization process...", 5);

            try
            {
                // Check for updates
                UpdateStatus("Checking for WebView2 runtime updates...", 7);
                await WebView2Install.FetchRuntimeInformationAsync();

                // Initialize the directory
                if (!Directory.Exists(AppGlobals.AppDataPath))
                {
                    Directory.CreateDirectory(AppGlobals.AppDataPath);
                }

                // First determine which runtime to use
                bool useEvergreenRuntime = DetermineRuntimeStrategy();
                bool initializationSuccessful = false;
                Exception lastException = null;

                // Try Evergreen runtime first if it's the preferred approach
                bool evergreenIsUpdated = false;
                if (useEvergreenRuntime)
                {
                    try
                    {
                        UpdateStatus("Initializing with system WebView2 runtime...", 20);
                        evergreenIsUpdated = await InitializeWithEvergreenRuntime();
                        initializationSuccessful = true;
                        UpdateStatus("System WebView2 runtime initialized successfully", 40);

                        if (WebView2Install.IsFixedRuntimeUpdateNeeded() && !evergreenIsUpdated)
                        {
                            // Clean up existing runtime, install new one (in background)
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await CleanupFixedRuntime();
                                    await WebView2Install.DownloadAndInstallFixedRuntime(true);
                                }
                                catch (Exception) { }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                        UpdateStatus($"System WebView2 runtime failed: {ex.Message}", 10, true);

                        if (AppConfig.ClientOptions != null && !AppConfig.ClientOptions.RuntimeTestingMode)
                        {
                            AppConfig.ClientOptions.WebView2RuntimeTainted = true;
                            AppConfig.Save();
                        }
                    }
                }

                // If Evergreen failed or wasn't attempted, try Fixed runtime
                if (!initializationSuccessful)
                {
                    try
                    {
                        UpdateStatus($"Preparing to use bundled WebView2 runtime...", 15);

                        // Clean up old runtime if needed
                        if (!Directory.Exists(WebView2Install.FixedRuntimePath) || WebView2Install.IsFixedRuntimeUpdateNeeded())
                        {
                            if (Directory.Exists(WebView2Install.FixedRuntimePath) && WebView2Install.IsFixedRuntimeUpdateNeeded())
                            {
                                UpdateStatus("Cleaning up outdated WebView2 runtime...", 20);
                                await CleanupFixedRuntime();
                            }
                            await WebView2Install.DownloadAndInstallFixedRuntime(false);
                        }
                        else
                        {
                            UpdateStatus("Using existing bundled WebView2 runtime...", 30);
                        }

                        UpdateStatus("Initializing WebView2 with bundled runtime...", 75);
                        await InitializeWithFixedRuntime();
                        initializationSuccessful = true;
                        UpdateStatus("WebView2 runtime initialized successfully", 85);
                    }
                    catch (Exception ex)
                    {
                        string errorMessage = $"Fatal error: Fixed runtime failed: {ex.Message}";

                        // If we have a previous error from Evergreen runtime, include that too
                        if (lastException != null)
                        {
                            errorMessage += $"\n\nEvergreen runtime also failed: {lastException.Message}";
                        }

                        UpdateStatus(errorMessage, 0, true);
                        ShowFatalError($"Critical error initializing WebView2: {ex.Message}");
                        return;
                    }
                }

                // Final updates before dismissing splash screen
                UpdateStatus("WebView2 runtime initialized successfully", 95);
                await AnimateProgressAsync(95, 100, "Preparing Cider interface...", 100);
                InitializeWebView();
                UpdateStatus("WebView2 initialization complete", 100);
            }
            catch (Exception ex)
            {
                UpdateStatus($"Unhandled error: {ex.Message}", 0, true);
                ShowFatalError($"Unhandled error during WebView2 initialization: {ex.Message}");
            }
        }

        /// <summary>
        /// Determine which runtime approach to use based on settings and previous failures
        /// </summary>
        private static bool DetermineRuntimeStrategy()
        {
            // Default to the system (Evergreen) runtime
            bool useEvergreenRuntime = true;

            if (AppConfig.ClientOptions != null)
            {
                if (AppConfig.ClientOptions.RuntimeTestingMode)
                {
                    // Testing mode forces fixed runtime
                    useEvergreenRuntime = false;
                    UpdateStatus("Runtime testing mode: Using bundled WebView2 runtime...", 10);
                }
                else if (AppConfig.ClientOptions.WebView2RuntimeTainted)
                {
                    // If Evergreen previously failed, use Fixed runtime
                    useEvergreenRuntime = false;
                    UpdateStatus("Using bundled WebView2 runtime due to previous issues...", 10);
                }
                else if (!AppConfig.ClientOptions.UseEvergreenRuntime)
                {
                    // User has explicitly configured to use bundled runtime
                    useEvergreenRuntime = false;
                    UpdateStatus("Using bundled WebView2 runtime per settings...", 10);
                }
            }

            // Check for environment variable to force fixed runtime
            if (Environment.GetEnvironmentVariable("CIDER_FORCE_FIXED_RUNTIME") == "true")
            {
                useEvergreenRuntime = false;
                UpdateStatus("Using bundled WebView2 runtime (forced via environment)...", 10);
            }

            return useEvergreenRuntime;
        }

        /// <summary>
        /// Reset runtime status to allow trying Evergreen runtime again
        /// </summary>
        public static void ResetRuntimeStatus()
        {
            if (AppConfig.ClientOptions != null)
            {
                AppConfig.ClientOptions.WebView2RuntimeTainted = false;
                AppConfig.Save();
            }
        }

        /// <summary>
        /// Cleans up the fixed runtime directory
        /// Handles cases where files are locked or in use
        /// </summary>
        public static async Task<bool> CleanupFixedRuntime()
        {
            try
            {
                if (Directory.Exists(WebView2Install.FixedRuntimePath))
                {
                    await Task.Run(() =>
                    {
                        Directory.Delete(WebView2Install.FixedRuntimePath, true);
                    });
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Updates splash screen status
        /// </summary>
        private static void UpdateStatus(string message, int progress, bool isError = false)
        {
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    RuntimeDownloadProgress?.Invoke(null, new RuntimeDownloadProgressEventArgs
                    {
                        Status = message,
                        ProgressPercentage = progress,
                        IsError = isError
                    });
                }));
            }
            else
            {
                RuntimeDownloadProgress?.Invoke(null, new RuntimeDownloadProgressEventArgs
                {
                    Status = message,
                    ProgressPercentage = progress,
                    IsError = isError
                });
            }
        }

        /// <summary>
        /// Try to initialize WebView2 with the system-installed runtime (Evergreen)
        /// </summary>
        private static async Task<bool> InitializeWithEvergreenRuntime()
        {
            try
            {
                UpdateStatus("Initializing with system WebView2 runtime...", 20);
                var WVOptions = new CoreWebView2EnvironmentOptions(GetRuntimeFlags());
                env = await CoreWebView2Environment.CreateAsync(null, null, WVOptions);
                UpdateStatus("System WebView2 environment created successfully", 30);

                // For proper version checking:
                Version currentVersion = Version.Parse(env.BrowserVersionString);
                Version requiredVersion = Version.Parse(WebView2Install.CurrentRuntimeVersion);
                bool versionMeetsRequirements = currentVersion >= requiredVersion;

                // We inform the user about being BELOW the required version
                if (!versionMeetsRequirements)
                {
                    string downloadLink = GetWebView2DownloadLink();

                    // Since this is just informational, we will block with a message
                    // but always continue execution
                    var tcs = new TaskCompletionSource<bool>();

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (System.Windows.Forms.MessageBox.Show(
                            $"Your WebView2 runtime (version {currentVersion}) is outdated.\n\n" +
                            $"Cider requires version {requiredVersion} or newer for optimal performance and stability.\n\n" +
                            "Would you like to download the latest WebView2 runtime now?",
                            "WebView2 Runtime Update Required",
                            System.Windows.Forms.MessageBoxButtons.YesNo,
                            System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
                        {
                            Process.Start(new ProcessStartInfo(downloadLink) { UseShellExecute = true });
                            System.Windows.Forms.MessageBox.Show(
                                "Please install the WebView2 runtime from the downloaded installer, then restart Cider.\n\n" +
                                "Cider will continue with limited functionality for now.",
                                "WebView2 Runtime Update",
                                System.Windows.Forms.MessageBoxButtons.OK,
                                System.Windows.Forms.MessageBoxIcon.Information);
                        }

                        tcs.SetResult(true);
                    }));

                    // Wait for dialog to be dismissed or download
                    await tcs.Task;

                    // Always continue execution with a warning
                    UpdateStatus($"Using outdated WebView2 runtime version {currentVersion}", 30, true);
                }
                else
                {
                    UpdateStatus($"Using system WebView2 runtime (version {currentVersion})", 35);
                }

                // Try to initialize with the system runtime
                await WV.EnsureCoreWebView2Async(env);
                UpdateStatus("System WebView2 component initialized successfully", 40);

                // If success and we previously had failures, reset the tainted status
                if (AppConfig.ClientOptions != null)
                {
                    AppConfig.ClientOptions.WebView2RuntimeTainted = false;
                    AppConfig.Save();
                }

                return versionMeetsRequirements;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Try to initialize WebView2 with the bundled runtime
        /// </summary>
        private static async Task InitializeWithFixedRuntime()
        {
            try
            {
                // Verify runtime directory exists
                if (!Directory.Exists(WebView2Install.FixedRuntimePath))
                {
                    throw new Exception($"Fixed runtime directory does not exist at {WebView2Install.FixedRuntimePath}");
                }

                // Verify critical executable exists
                string executablePath = Path.Combine(WebView2Install.FixedRuntimePath, "msedgewebview2.exe");
                if (!File.Exists(executablePath))
                {
                    throw new Exception($"WebView2 executable not found at {executablePath}");
                }

                // Set environment variable for the WebView2 runtime
                Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", WebView2Install.FixedRuntimePath);
                UpdateStatus("Initializing bundled WebView2 runtime...", 85);

                // Windows 11 specific optimizations
                if (AppGlobals.IsWindows11())
                {
                    WV.DefaultBackgroundColor = System.Drawing.Color.Transparent;
                }
                var WVOptions = new CoreWebView2EnvironmentOptions(GetRuntimeFlags());
                env = await CoreWebView2Environment.CreateAsync(null, null, WVOptions);
                UpdateStatus("WebView2 environment created successfully", 90);
                // Attempt initialization
                var tcs = new TaskCompletionSource<bool>();
                EventHandler<CoreWebView2InitializationCompletedEventArgs> completedHandler = null;
                completedHandler = (s, e) =>
                {
                    WV.CoreWebView2InitializationCompleted -= completedHandler;
                    if (e.IsSuccess)
                    {
                        tcs.TrySetResult(true);
                    }
                    else
                        tcs.TrySetException(
                            e.InitializationException
                            ?? new Exception("CoreWebView2 initialization failed"));
                };
                WV.CoreWebView2InitializationCompleted += completedHandler;
                await WV.EnsureCoreWebView2Async(env);
                await tcs.Task;
                // Check if CoreWebView2 was successfully initialized
                if (WV.CoreWebView2 == null)
                {
                    throw new Exception("CoreWebView2 was not initialized properly");
                }

                UpdateStatus("WebView2 component initialized successfully", 95);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns appropriate download link based on system architecture
        /// </summary>
        private static string GetWebView2DownloadLink()
        {
            // Default installer link
            string link = "https://go.microsoft.com/fwlink/?linkid=2124701";

            if (Environment.Is64BitOperatingSystem)
            {
                // Check if running ARM
                if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture ==
                    System.Runtime.InteropServices.Architecture.Arm64)
                {
                    return "https://go.microsoft.com/fwlink/?linkid=2099616";
                }
            }

            return link;
        }

        /// <summary>
        /// Show a fatal error dialog and exit the application
        /// </summary>
        private static void ShowFatalError(string message)
        {
            // Use dispatcher to ensure we're on UI thread
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                System.Windows.Forms.MessageBox.Show(message + "\n\nThe application will exit.",
                    "Cider Startup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // Force application exit with error code
                Environment.Exit(1);
            }));
        }


        /// <summary>
        /// Execute script asynchronously
        /// </summary>
        public static async Task<string> ExecuteScriptAsync(string script)
        {
            return await WV.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Get optimized runtime flags based on user settings and potential performance issues
        /// </summary>
        private static string GetRuntimeFlags()
        {
            string[] defaultFlags = new string[]
            {
               // The page's API requests are cross-origin; their headers are set in WebResourceRequested
               "--disable-web-security",
               "--js-flags=--expose-gc,--max-old-space-size=2048,--optimize-for-size",
               "--autoplay-policy=no-user-gesture-required",
               "--exclusive-mode-audio",
               "--enable-modern-media-controls",
               "--enable-features=enable_same_site/true,msRefreshRateBoostOnScroll,msEnhancedTextContrast,MsControlsFluentStyle,msEdgeFluentOverlayScrollbar,EdgeOverlayScrollbarsWinStyle,OverlayScrollbar,msOverlayScrollbarWinStyle:scrollbar_mode/full_mode,msOverlayScrollbarWinStyleAnimation,msMediaFoundationOverride,msEdgeResourceControlsRamLimiter,msWidevinePlatform,msEdgeMediaControls,kWindowsScrollingPersonality",
               "--ignore-gpu-blocklist",
               "--enable-gpu-rasterization",
               "--enable-zero-copy",
               "--enable-accelerated-2d-canvas",
               "--enable-accelerated-video-decode",
               "--disable-background-network-throttling",
               "--enable-quic",
               "--max-connections-per-host=100",
               "--disable-network-throttling",
               "--disk-cache-size=104857600",
               "--enable-parallel-downloading",
               "--enable-throttle-display-none",
               "--enable-highres-timer",
               "--renderer-process-limit=16",
               "--enable-aggressive-domstorage-flushing",
               "--enable-memory-coordinator",
               "--enable-memory-ablation",
               "--reduce-memory-usage",
               "--disable-extensions",
               "--disable-translate",
               "--disable-lcd-text",
               "--disable-blink-features=AutomationControlled",
               "--disable-features=EdgeCollections",
               "--disable-popup-blocking",
               "--disable-prompt-on-repost",
               "--enable-surface-synchronization",
               "--disable-features=HardwareMediaKeyHandling",
            };

            if (AppConfig.ClientOptions != null && AppConfig.ClientOptions.WebView2RuntimeFlags.Length > 0)
            {
                defaultFlags = defaultFlags.Concat(AppConfig.ClientOptions.WebView2RuntimeFlags).ToArray();
            }

            // These flags are not recommended to be removed by users as they are meant to improve performance
            // But they can be overridden by specifying the same flag twice. Might break stuff if used incorrectly
            if (AppConfig.ClientOptions != null && AppConfig.ClientOptions.UseProxy)
            {
                if (AppConfig.ClientOptions.ProxyServer != null && AppConfig.ClientOptions.ProxyServer.Length > 0)
                {
                    defaultFlags = defaultFlags.Concat(new[] { $"--proxy-server={AppConfig.ClientOptions.ProxyServer}" }).ToArray();
                }
                else if (AppConfig.ClientOptions.ProxyPAC != null && AppConfig.ClientOptions.ProxyPAC.Length > 0)
                {
                    defaultFlags = defaultFlags.Concat(new[] { $"--proxy-pac-url={AppConfig.ClientOptions.ProxyPAC}" }).ToArray();
                }
                else
                {
                    defaultFlags = defaultFlags.Concat(new[] { "--proxy-auto-detect" }).ToArray();
                }
                defaultFlags = defaultFlags.Concat(new[] { "--proxy-bypass-list=\"*127.0.0.1:10767\"" }).ToArray();
            }

            return string.Join(" ", defaultFlags);
        }

        /// <summary>
        /// Initialize WebView2 settings and event handlers
        /// </summary>
        private static void InitializeWebView()
        {
            try
            {
                if (WV.CoreWebView2 == null)
                {
                    throw new Exception("CoreWebView2 is not initialized. Cannot proceed with initialization.");
                }

                // IPC Setup
                EventForwarder eventForwarder = new EventForwarder(Process.GetCurrentProcess().MainWindowHandle);
                WindowControl windowControlHandler = new WindowControl(AppGlobals.mainWindow);
                AppIPC appIpc = new AppIPC(AppGlobals.mainWindow, windowControlHandler);
                DNCResources dncResources = new DNCResources();


                WV.CoreWebView2.AddWebResourceRequestedFilter("*://*.apple.com/*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);

                // Windows 11 special backgrounds
                if (AppGlobals.IsWindows11())
                {
                    var color = System.Drawing.ColorTranslator.FromHtml("#00000000");
                    WV.DefaultBackgroundColor = color;
                }

                // Setup WebView2 events and configuration
                WV.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
                WV.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                WV.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

                // Configure WebView2 settings
                WV.CoreWebView2.Settings.UserAgent = AppGlobals.GetUserAgent();

                // Add host objects for JavaScript communication
                try
                {
                    WV.CoreWebView2.AddHostObjectToScript("eventForwarder", eventForwarder);
                    WV.CoreWebView2.AddHostObjectToScript("appIPC", appIpc);
                    WV.CoreWebView2.AddHostObjectToScript("dncResources", dncResources);
                    WV.CoreWebView2.AddHostObjectToScript("agentHelper", new CAgent());
                    WV.CoreWebView2.AddHostObjectToScript("appIO", new AppIO());
                    WV.CoreWebView2.AddHostObjectToScript("windowControls", windowControlHandler);
                    WV.CoreWebView2.AddHostObjectToScript("playbackState", AppState.playbackState);
                    WV.CoreWebView2.AddHostObjectToScript("powerMgr", new PowerMgr());
                    WV.CoreWebView2.AddHostObjectToScript("contextMenu", new NativeContextMenu());
                    WV.CoreWebView2.AddHostObjectToScript("contextMenuWinForms", new NativeContextMenuWinForms());
                    WV.CoreWebView2.AddHostObjectToScript("fetch", new Fetch());

                    // GSMTC Integration
                    try
                    {
                        if (AppConfig.ClientOptions?.EnableGSMTC ?? false)
                        {
                            gsmtcController = new GSMTCController();
                            WV.CoreWebView2.AddHostObjectToScript("gsmtcController", gsmtcController);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                // Configure WebView2 security settings
                WV.CoreWebView2.PermissionRequested += (s, e) =>
                {
                    // Allow essential permissions
                    if (e.PermissionKind == CoreWebView2PermissionKind.Notifications ||
                        e.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                        e.PermissionKind == CoreWebView2PermissionKind.Camera ||
                        e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead ||
                        e.PermissionKind == CoreWebView2PermissionKind.OtherSensors ||
                        e.PermissionKind == CoreWebView2PermissionKind.Geolocation ||
                        e.PermissionKind == CoreWebView2PermissionKind.UnknownPermission)
                    {
                        e.State = CoreWebView2PermissionState.Allow;
                    }
                };

                // Disable context menu items we don't want in the app
                WV.CoreWebView2.ContextMenuRequested += (obj, args) =>
                {
                    var menuItems = args.MenuItems;
                    var kind = args.ContextMenuTarget.Kind;
                    List<CoreWebView2ContextMenuItem> newMenuItems =
                        new List<CoreWebView2ContextMenuItem>();

                    // Look for things we want to keep
                    foreach (CoreWebView2ContextMenuItem menuItem in menuItems)
                    {
                        // Keep paste, copy, and select all
                        if (
                            menuItem.Name == "paste" ||
                            menuItem.Name == "copy" ||
                            menuItem.Name == "selectall" ||
                            menuItem.Name == "select-all" ||
                            menuItem.Name == "cut")
                        {
                            newMenuItems.Add(menuItem);
                        }
                    }

                    // As we cannot add our own menu items, clear the WebView2 menu
                    // and replace it with only what we want to keep
                    menuItems.Clear();
                    foreach (CoreWebView2ContextMenuItem menuItem in newMenuItems)
                    {
                        menuItems.Add(menuItem);
                    }
                };

                // Apply additional WebView2 configuration
                WV.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                WV.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
                WV.CoreWebView2.Settings.IsStatusBarEnabled = false;
                WV.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
                WV.CoreWebView2.Settings.IsWebMessageEnabled = true;

                // Block Ctrl+P shortcut
                WV.KeyDown += (s, e) =>
                {
                    if (e.Key == System.Windows.Input.Key.P &&
                        (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
                    {
                        e.Handled = true;
                    }
                };

                // Register theme changed event
                Wpf.Ui.Appearance.ApplicationThemeManager.Changed += (Wpf.Ui.Appearance.ApplicationTheme theme, System.Windows.Media.Color accent) =>
                {
                };

                // Navigate to the host URL
                WV.CoreWebView2.Navigate(AppGlobals.HostURL);
            }
            catch (Exception ex)
            {
                UpdateStatus($"Failed to initialize WebView2: {ex.Message}", 0, true);
                ShowFatalError($"Critical error initializing WebView2:\n{ex.Message}");
            }
        }

        /// <summary>
        /// Handle WebView2 navigation completed event
        /// </summary>
        private static void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                // Handle navigation error
                string message = $"Navigation failed with error: {e.WebErrorStatus}";
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.HostNameNotResolved)
                {
                    message = "Could not resolve host name. Check your network connection.";
                }
                else if (e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted)
                {
                    message = "Connection was aborted. The local server may not be running.";
                }
                UpdateStatus(message, 0, true);
                return;
            }

            WVReady = true;

            // Inject preload script
            try
            {
                string preloadScriptPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "./Resources/scripts/preload.js");
                if (File.Exists(preloadScriptPath))
                {
                    string preloadScript = File.ReadAllText(preloadScriptPath);
                    WV.CoreWebView2.ExecuteScriptAsync(preloadScript);
                }

                // Notify that WebView is ready
                WebViewIsReady?.Invoke(sender, e);
            }
            catch (Exception)
            {
                // If CoreWebView2 isn't initialized
            }
        }

        /// <summary>
        /// Open Apple sign-in windows in the sign-in dialog. WebView2 does not allow a modal window
        /// inside its event handler, so the dialog is shown right after it, and the deferral keeps
        /// the request alive until the dialog has set its web view as the new window
        /// </summary>
        private static void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            string host = new Uri(e.Uri).Host;
            if (host == "apple.com" || host.EndsWith(".apple.com"))
            {
                e.Handled = true;
                var deferral = e.GetDeferral();
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    new Dialogs.AppleSignIn(e) { wvDeferral = deferral }.ShowDialog();
                }));
            }
        }

        /// <summary>
        /// Handle WebView2 web resource requested event
        /// </summary>
        private static void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Set CORS headers
            e.Request.Headers.SetHeader("DNT", "1");
            e.Request.Headers.SetHeader("authority", "amp-api.music.apple.com");
            e.Request.Headers.SetHeader("origin", "https://beta.music.apple.com");
            e.Request.Headers.SetHeader("referer", "https://beta.music.apple.com");
            // String - Static Origins
            e.Request.Headers.SetHeader("sec-fetch-dest", "empty");
            e.Request.Headers.SetHeader("sec-fetch-mode", "cors");
            e.Request.Headers.SetHeader("sec-fetch-site", "same-site");
        }

        /// <summary>
        /// Animate progress between two points for smoother UI
        /// </summary>
        private static async Task AnimateProgressAsync(int start, int end, string message, int delayMs)
        {
            start = Math.Max(0, Math.Min(start, 100));
            end = Math.Max(0, Math.Min(end, 100));

            int steps = Math.Max(5, Math.Min(20, end - start));
            int stepSize = (end - start) / steps;
            int stepDelay = delayMs / steps;

            UpdateStatus(message, start);
            await Task.Delay(10);

            for (int i = 1; i < steps; i++)
            {
                int progress = start + (i * stepSize);
                UpdateStatus(message, progress);
                await Task.Delay(stepDelay);
            }

            UpdateStatus(message, end);
            await Task.Delay(5);
        }
        public class RuntimeDownloadProgressEventArgs : EventArgs
        {
            public string Status { get; set; }
            public int ProgressPercentage { get; set; }
            public bool IsError { get; set; }
        }

        /// <summary>
        /// Event raised when WebView is ready
        /// </summary>
        public static EventHandler WebViewIsReady;
    }
}
