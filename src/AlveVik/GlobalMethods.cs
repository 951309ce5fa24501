/*
 * Checks whether a WebView2 runtime is present and, when needed, downloads, unpacks and copies a
 * fixed-version runtime into the app's data folder, reporting progress through one static event.
 * The runtime version and package URLs come from a JSON cache file under a day old or else from an
 * HTTP endpoint. They are held in static fields that the download and the version check read
 * later, so FetchRuntimeInformationAsync should run before either of them. An install picks the
 * architecture, builds the URL, streams the package to a temp file, unpacks it with expand.exe,
 * copies it in parallel, then writes runtime-version.txt, which IsFixedRuntimeUpdateNeeded
 * compares against. Progress is spread over 0–100: download 5–60, extraction 60–85, copy 85–100.
 * Smaller types classify version strings, hold window settings and change Win32 window styles on
 * WPF windows.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Windows.Threading;

namespace AlveVik{
    /// <summary>
    /// All members are static, so the runtime version, the package URLs and the DownloadProgress
    /// subscribers are process-wide state shared by every caller.
    /// </summary>
    public static class WebView2Install
    {
        #region Data Models
        
        /// <summary>
        /// Represents the entire API response
        /// </summary>
        private class WebView2ApiResponse
        {
            /// <summary>
            /// FetchFromApiAndCache accepts a response only when Code is 0 and Data is non-null;
            /// anything else makes it return false.
            /// </summary>
            [JsonPropertyName("code")]
            public int Code { get; set; }

            [JsonPropertyName("data")]
            public WebView2ApiData? Data { get; set; }
        }

        /// <summary>
        /// Represents the data part of the API response
        /// </summary>
        private class WebView2ApiData
        {
            /// <summary>
            /// Any of these may be absent from the JSON and stay null; a missing package URL leads
            /// GetDownloadUrl to build a URL from the version instead.
            /// </summary>
            [JsonPropertyName("runtimeVersion")]
            public string? RuntimeVersion { get; set; }

            [JsonPropertyName("package_arm64")]
            public string? PackageArm64 { get; set; }

            [JsonPropertyName("package_x64")]
            public string? PackageX64 { get; set; }
        }

        /// <summary>
        /// Cache data structure
        /// </summary>
        private class WebView2CacheData
        {
            /// <summary>
            /// Milliseconds since the Unix epoch in UTC, written by SaveToCache and checked against
            /// CacheMaxAge in TryLoadFromCache.
            /// </summary>
            [JsonPropertyName("timestamp")]
            public long Timestamp { get; set; }

            [JsonPropertyName("data")]
            public WebView2ApiData? Data { get; set; }
        }

        /// <summary>
        /// Event args for download progress updates
        /// </summary>
        public class DownloadProgressEventArgs : EventArgs
        {
            /// <summary>
            /// ProgressPercentage uses the 0–100 scale described for this class; IsError is set
            /// only by the failure report in DownloadAndInstallFixedRuntime.
            /// </summary>
            public string Status { get; set; }
            public int ProgressPercentage { get; set; }
            public bool IsError { get; set; }
        }

        #endregion

        #region Configuration
        
        private static readonly string WebView2ApiEndpoint = "https://api.vendor.example/api/v1/updates/webview2";
        /// <summary>
        /// A cache entry written 25 hours ago is older than this, so it is ignored and the API is
        /// queried again.
        /// </summary>
        private static readonly TimeSpan CacheMaxAge = TimeSpan.FromDays(1);
        
        // Cache for runtime info (now loaded dynamically)
        private static string _currentRuntimeVersion = "136.0.3240.50"; 
        
        // These will be populated from the API
        private static string PackageUrlArm64 = string.Empty;
        /// <summary>
        /// These stay empty until FetchRuntimeInformationAsync succeeds; GetDownloadUrl treats an
        /// empty value as missing.
        /// </summary>
        private static string PackageUrlX64 = string.Empty;

        // HTTP client configured for optimal performance
        private static readonly Lazy<HttpClient> _httpClient = new(() =>
        {
            // Created once, on first access through Lazy, and then shared by the API call and the
            // package download, so these handler settings apply to both.
            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                MaxConnectionsPerServer = 10,
                UseCookies = false,
                UseProxy = false
            };

            // The timeout and default headers apply to every request sent through this client, and
            // HTTP/2 is the requested version.
            var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(10),
                DefaultRequestHeaders =
                {
                    { "User-Agent", "Cider" },
                    { "Accept-Encoding", "gzip, deflate" },
                    { "Connection", "keep-alive" }
                },
                DefaultRequestVersion = new Version(2, 0)
            };

            return client;
        });

        #endregion

        #region Public Properties
        
        /// <summary>
        /// Gets the currently loaded runtime version
        /// </summary>
        public static string CurrentRuntimeVersion => _currentRuntimeVersion;

        /// <summary>
        /// Event raised when download progress changes
        /// </summary>
        public static event EventHandler<DownloadProgressEventArgs>? DownloadProgress;
        
        #endregion

        #region Core Methods
        
        /// <summary>
        /// Checks if WebView2 is installed and available
        /// </summary>
        public static bool IsWebView2Installed()
        {
            // GetAvailableBrowserVersionString throws when no runtime can be found; any exception,
            // not only that one, is read as not installed.
            try
            {
                 CoreWebView2Environment.GetAvailableBrowserVersionString();
                 return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static InstallInfo GetInfo()
        {
            // When no runtime is found, the version string is empty and InstallInfo.InstallType
            // reports NotInstalled.
            return new InstallInfo(GetWebView2Version());
        }
        
        private static string GetWebView2Version()
        {
            try
            {
                // Same probe as IsWebView2Installed, but it keeps the version text; on failure it
                // returns an empty string rather than null, because InstallInfo calls Contains on
                // it.
                return CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (Exception)
            {
                return "";
            }
        }
        
        /// <summary>
        /// Fetch runtime information from API with caching
        /// </summary>
        public static async Task<bool> FetchRuntimeInformationAsync()
        {
            // Returns true once the static version and URLs were set from the cache or the API; on
            // false they keep whatever values they held before.
            try
            {
                Debug.WriteLine("Loading runtime information...");
                
                // Try loading from cache first
                if (TryLoadFromCache(out var cachedData))
                {
                    // TryLoadFromCache only guarantees that Data is non-null; the individual
                    // fields are assigned as they come.
                    _currentRuntimeVersion = cachedData!.RuntimeVersion!;
                    PackageUrlArm64 = cachedData.PackageArm64!;
                    PackageUrlX64 = cachedData.PackageX64!;
                    Debug.WriteLine($"Loaded runtime info from cache: {cachedData.RuntimeVersion}");
                    return true;
                }
                
                // Fallback to API if needed
                return await FetchFromApiAndCache();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to fetch runtime information: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Downloads and installs the fixed WebView2 runtime
        /// </summary>
        public static async Task<bool> DownloadAndInstallFixedRuntime(bool silent = false)
        {
            // Progress is raised only when silent is false, but exceptions are rethrown in both
            // modes, so callers must catch them.
            try
            {
                if (!silent)
                    OnDownloadProgress("Preparing to download WebView2 runtime...", 0);
                
                // Determine architecture
                string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
                // An Arm64 process overrides the OS-based choice. An x86 result never matches a
                // stored package URL, so GetDownloadUrl builds the URL for it from the version.
                if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == 
                    System.Runtime.InteropServices.Architecture.Arm64)
                {
                    arch = "arm64";
                }

                // Get the download URL from the dynamically loaded data
                string downloadUrl = GetDownloadUrl(arch);
                
                // Create output directory
                string outputPath = FixedRuntimePath;
                if (!Directory.Exists(outputPath))
                    Directory.CreateDirectory(outputPath);

                // Download and extract
                string tempFile = Path.GetTempFileName();
                // GetTempFileName has already created an empty file, which the download
                // overwrites; the extraction folder gets a GUID name so it does not match an
                // existing folder.
                string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

                try
                {
                    Directory.CreateDirectory(tempDir);

                    // Download
                    if (!silent)
                        OnDownloadProgress($"Downloading WebView2 runtime ({arch})...", 5);
                    // Download fills 5–60, extraction 60–85 and copying 85–100, between the fixed
                    // values reported before each step.
                    await DownloadFileWithProgressAsync(downloadUrl, tempFile, silent);

                    // Extract
                    if (!silent)
                        OnDownloadProgress("Extracting WebView2 runtime...", 60);
                    await ExtractRuntimeAsync(tempFile, tempDir, silent);

                    // Find the extracted folder
                    string? extractedFolder = Directory.GetDirectories(tempDir, "Microsoft.WebView2.FixedVersion*").FirstOrDefault();
                    // The first directory whose name starts with Microsoft.WebView2.FixedVersion
                    // is taken as the runtime root.
                    if (string.IsNullOrEmpty(extractedFolder))
                    {
                        throw new Exception("Could not find extracted WebView2 runtime folder");
                    }

                    // Copy to final location
                    if (!silent)
                        OnDownloadProgress("Installing WebView2 runtime...", 85);
                    // Only the contents of that folder are copied into FixedRuntimePath, and files
                    // with the same relative path are overwritten.
                    await CopyDirectoryAsync(extractedFolder, outputPath, silent);

                    // Write version file
                    File.WriteAllText(Path.Combine(outputPath, "runtime-version.txt"), CurrentRuntimeVersion);

                    // runtime-version.txt now holds CurrentRuntimeVersion, which
                    // IsFixedRuntimeUpdateNeeded compares against on later runs.
                    if (!silent)
                        OnDownloadProgress("WebView2 runtime installed successfully!", 100);
                    
                    return true;
                }
                finally
                {
                    // Cleanup
                    await Task.Run(() =>
                    {
                        // Runs after success and after failure, before the outer catch sees an
                        // exception; deletion errors are swallowed so they cannot replace the real
                        // result or exception.
                        try
                        {
                            if (File.Exists(tempFile)) File.Delete(tempFile);
                            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                        }
                        catch { }
                    });
                }
            }
            catch (Exception ex)
            {
                // This final report is the only one with IsError set; the percentage drops back to
                // 0 and the original exception is rethrown unchanged.
                if (!silent)
                    OnDownloadProgress($"Failed: {ex.Message}", 0, true);
                throw;
            }
        }
        
        /// <summary>
        /// Checks if the fixed runtime needs updating
        /// </summary>
        public static bool IsFixedRuntimeUpdateNeeded()
        {
            // Each uncertain case returns true: a missing folder, a missing version file or a read
            // error all call for a reinstall.
            try
            {
                if (!Directory.Exists(FixedRuntimePath))
                    return true;

                string versionFile = Path.Combine(FixedRuntimePath, "runtime-version.txt");
                if (!File.Exists(versionFile))
                    return true;

                string currentVersion = File.ReadAllText(versionFile).Trim();
                // Exact match after trimming. The result depends on FetchRuntimeInformationAsync
                // having set CurrentRuntimeVersion; otherwise the built-in default is used for the
                // comparison.
                return currentVersion != CurrentRuntimeVersion;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error checking runtime version: {ex.Message}");
                return true;
            }
        }

        #endregion

        #region Private Methods - File Operations

        private static async Task DownloadFileWithProgressAsync(string url, string filePath, bool silent)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // in 81920-byte chunks instead of being buffered in memory.
            using var response = await _httpClient.Value.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // Without a Content-Length header, totalBytes is -1 and no progress is raised, not
            // even the closing Download complete report.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            bool canReportProgress = totalBytes > 0 && !silent;

            using var contentStream = await response.Content.ReadAsStreamAsync();
            using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true);

            var buffer = new byte[81920];
            long totalBytesRead = 0;
            int bytesRead;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var lastReportTime = stopwatch.Elapsed;

            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead);
                totalBytesRead += bytesRead;

                // Reports are throttled to at most one per 100 ms of elapsed time.
                if (canReportProgress && (stopwatch.Elapsed - lastReportTime).TotalMilliseconds >= 100)
                {
                    int percentage = (int)((totalBytesRead * 100) / totalBytes);
                    // Maps the download's own 0–100 onto 5–60. At 50% of the bytes, 50 × 0.55 =
                    // 27.5 truncates to 27, giving 32.
                    int uiProgress = 5 + (int)(percentage * 0.55);
                    
                    double completedMB = totalBytesRead / 1048576.0;
                    double totalMB = totalBytes / 1048576.0;
                    // Average speed since the request started, not the current rate.
                    double speedMBps = completedMB / stopwatch.Elapsed.TotalSeconds;
                    
                    OnDownloadProgress($"Downloading: {completedMB:F1}/{totalMB:F1} MB ({speedMBps:F1} MB/s)", uiProgress);
                    lastReportTime = stopwatch.Elapsed;
                }
            }
            
            if (canReportProgress)
                OnDownloadProgress("Download complete", 60);
        }

        private static async Task ExtractRuntimeAsync(string cabFile, string outputDir, bool silent)
        {
            // expand.exe with -F:* unpacks every file of the cab into outputDir; both paths are
            // quoted so spaces in them survive.
            var startInfo = new ProcessStartInfo()
            {
                FileName = "expand.exe",
                Arguments = $"\"{cabFile}\" -F:* \"{outputDir}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = new Process { StartInfo = startInfo };

            var outputBuilder = new System.Text.StringBuilder();
            var errorBuilder = new System.Text.StringBuilder();

            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null) outputBuilder.AppendLine(e.Data);
            };
            process.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null) errorBuilder.AppendLine(e.Data);
            };

            process.Start();
            // Both streams are drained asynchronously into the builders, because a redirected
            // stream that is never read can fill up and block the child process.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            if (!silent)
            {
                // Time-based ticker from 60 to 85, one step every 200 ms (step 10 reports 70 and
                // 40%). It stops after 26 steps or when the process exits, and it does not measure
                // real extraction work.
                _ = Task.Run(async () =>
                {
                    int startProgress = 60;
                    int endProgress = 85;
                    int totalSteps = endProgress - startProgress;
                    
                    for (int step = 0; step <= totalSteps && !process.HasExited; step++)
                    {
                        int progress = startProgress + step;
                        int progressPercent = (int)((step * 100.0) / totalSteps);
                        
                        OnDownloadProgress($"Extracting files... {progressPercent}%", progress);
                        await Task.Delay(200);
                    }
                });
            }

            int timeoutMs = 300000;
            // WaitForExit blocks, so it runs on a pool thread; 300000 ms is 5 minutes, which the
            // timeout message computes as 300000/1000/60.
            bool exited = await Task.Run(() => process.WaitForExit(timeoutMs));
            
            if (!exited)
            {
                try
                {
                    // If Kill itself throws, that error replaces the timeout message.
                    process.Kill();
                }
                catch (Exception ex)
                {
                    throw new Exception($"Extraction process hung and could not be terminated: {ex.Message}");
                }
                throw new Exception($"Extraction process timed out after {timeoutMs/1000/60} minutes");
            }
            
            int exitCode = process.ExitCode;
            // A non-zero exit code carries both captured streams into the exception text.
            if (exitCode != 0)
            {
                string errorMessage = errorBuilder.ToString();
                string outputMessage = outputBuilder.ToString();
                throw new Exception($"Extraction failed with exit code {exitCode}.\nError: {errorMessage}\nOutput: {outputMessage}");
            }

            await Task.Delay(500);
            
            // Uses the same name pattern DownloadAndInstallFixedRuntime searches for, so an
            // extraction that produced no such folder fails here.
            var directories = Directory.GetDirectories(outputDir, "Microsoft.WebView2.FixedVersion*");
            if (!directories.Any())
            {
                throw new Exception($"Extraction completed but no WebView2 runtime folder was found in {outputDir}");
            }
        }

        private static async Task CopyDirectoryAsync(string sourceDir, string destinationDir, bool silent)
        {
            if (!Directory.Exists(destinationDir))
                Directory.CreateDirectory(destinationDir);

            // Get all files in the source directory recursively
            var allFiles = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
            // The file count is fixed before copying begins and sets the scale for the 85–100
            // progress band.
            int totalFiles = allFiles.Length;
            int copiedFiles = 0;

            // Use parallel processing for copying files
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount
            };

            await Task.Run(() =>
            {
                // Each file is copied on a worker thread. Two workers creating the same
                // destination directory do no harm, because CreateDirectory does nothing when it
                // already exists.
                System.Threading.Tasks.Parallel.ForEach(allFiles, parallelOptions, filePath =>
                {
                    // Determine relative path
                    string relativePath = Path.GetRelativePath(sourceDir, filePath);
                    string destinationPath = Path.Combine(destinationDir, relativePath);
                    
                    // Create destination directory if it doesn't exist
                    string? destDirPath = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(destDirPath))
                        Directory.CreateDirectory(destDirPath);
                    
                    // Copy the file
                    File.Copy(filePath, destinationPath, true);
                    
                    // Update progress
                    int currentCount = System.Threading.Interlocked.Increment(ref copiedFiles);
                    
                    // Update UI only every few files to reduce UI thread pressure
                    if (!silent && currentCount % 10 == 0)
                    {
                        // Interlocked keeps the count exact across workers. Every tenth file
                        // reports: with 100 of 200 files done, 85 + 7.5 truncates to 92. Reports
                        // come from worker threads and can arrive out of order, and a source with
                        // no files reports nothing.
                        int progress = 85 + (int)((currentCount * 15.0) / totalFiles);
                        OnDownloadProgress($"Installing files... {currentCount}/{totalFiles}", progress);
                    }
                });
            });
        }

        /// <summary>
        /// A stored URL is used only for arm64 or x64 and only when it is non-empty; every other
        /// case, x86 included, gets a URL built from CurrentRuntimeVersion and the architecture.
        /// </summary>
        private static string GetDownloadUrl(string arch)
        {
            if (arch == "arm64" && !string.IsNullOrEmpty(PackageUrlArm64))
                return PackageUrlArm64;
            if (arch == "x64" && !string.IsNullOrEmpty(PackageUrlX64))
                return PackageUrlX64;
            
            // Fallback URLs if API data is incomplete
            string runtimeFolder = "Microsoft.WebView2.FixedVersionRuntime." + CurrentRuntimeVersion;
            return $"https://ota.vendor.example/devenv/{runtimeFolder}.{arch}.cab";
        }
        
        #endregion

        #region API and Cache Methods

        /// <summary>
        /// Attempts to load runtime information from cache
        /// </summary>
        private static bool TryLoadFromCache(out WebView2ApiData? data)
        {
            // data stays null on every false return, so callers must check the result before using
            // it.
            data = null;
            
            try
            {
                if (!File.Exists(CacheFilePath))
                    return false;

                var cacheJson = File.ReadAllText(CacheFilePath);
                var cacheData = JsonSerializer.Deserialize<WebView2CacheData>(cacheJson);

                if (cacheData?.Data == null)
                    return false;

                var cacheTime = DateTimeOffset.FromUnixTimeMilliseconds(cacheData.Timestamp);
                // An entry stays valid while its age is at most CacheMaxAge, measured from the UTC
                // timestamp written by SaveToCache.
                if (DateTimeOffset.UtcNow - cacheTime > CacheMaxAge)
                    return false;

                data = cacheData.Data;
                return true;
            }
            catch
            {
                // An unreadable or malformed cache file counts as a miss, which sends the caller
                // to the API.
                return false;
            }
        }

        /// <summary>
        /// Fetches runtime information from the API and updates the cache
        /// </summary>
        private static async Task<bool> FetchFromApiAndCache()
        {
            try
            {
                // GetStringAsync throws on a non-success status, and the catch turns that into
                // false.
                var jsonResponse = await _httpClient.Value.GetStringAsync(WebView2ApiEndpoint);
                var apiResponse = JsonSerializer.Deserialize<WebView2ApiResponse>(jsonResponse);

                // A null response makes the null-conditional Code compare as null, which is not 0,
                // so the method returns false before apiResponse is dereferenced.
                if (apiResponse?.Code != 0 || apiResponse.Data == null) 
                    return false;

                // The fields are updated before caching; a failure inside SaveToCache neither
                // undoes them nor changes the result.
                _currentRuntimeVersion = apiResponse.Data.RuntimeVersion!;
                PackageUrlArm64 = apiResponse.Data.PackageArm64!;
                PackageUrlX64 = apiResponse.Data.PackageX64!;
                
                SaveToCache(apiResponse.Data); // Save for next time
                Debug.WriteLine($"Fetched from API and cached: {_currentRuntimeVersion}");
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Saves the API response data to the cache for future use
        /// </summary>
        private static void SaveToCache(WebView2ApiData data)
        {
            try
            {
                var cacheDir = Path.GetDirectoryName(CacheFilePath);
                if (cacheDir != null && !Directory.Exists(cacheDir))
                    Directory.CreateDirectory(cacheDir);

                // Stores the time of saving, so the one-day age counts from this write.
                var cacheData = new WebView2CacheData
                {
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    Data = data
                };

                var cacheJson = JsonSerializer.Serialize(cacheData, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                File.WriteAllText(CacheFilePath, cacheJson);
            }
            catch
            {
                // Ignore caching errors
            }
        }

        /// <summary>
        /// Triggers the download progress event
        /// </summary>
        private static void OnDownloadProgress(string status, int percentage, bool isError = false)
        {
            // Subscribers run synchronously on whichever thread reports, often a pool thread from
            // the download loop, the extraction ticker or the parallel copy, so WPF handlers must
            // marshal to the dispatcher.
            DownloadProgress?.Invoke(null, new DownloadProgressEventArgs
            {
                Status = status,
                ProgressPercentage = percentage,
                IsError = isError
            });
        }

        #endregion
        
        /// <summary>
        /// Both paths are recomputed on each access from AppGlobals.AppDataPath.
        /// </summary>
        public static string FixedRuntimePath => Path.Combine(AppGlobals.AppDataPath, "FixedRuntime");
        
        private static string CacheFilePath => Path.Combine(AppGlobals.AppDataPath, "webview2_info_cache.json");
    }
    
    public class InstallInfo
    {
        public InstallInfo(string version)
        {
            Version = version;
        }
        public string Version { get; }
        public InstallType InstallType
        {
            get
            {
                // Checks run in order with case-sensitive matching, so a version containing dev is
                // reported as Dev even if it also contains beta; any other non-empty text counts
                // as a stable WebView2 install.
                if (Version.Contains("dev"))
                    return InstallType.EdgeChromiumDev;
                if (Version.Contains("beta"))
                    return InstallType.EdgeChromiumBeta;
                if (Version.Contains("canary"))
                    return InstallType.EdgeChromiumCanary;
                if (!string.IsNullOrEmpty(Version))
                    return InstallType.WebView2;
                return InstallType.NotInstalled;
            }
        }
    }

    public enum InstallType
    {
        WebView2,
        EdgeChromiumBeta,
        EdgeChromiumDev,
        EdgeChromiumCanary,
        NotInstalled
    }

    /// <summary>
    /// Plain settings bag whose default size is 1280 × 720 and not maximized; X and Y start at 0.
    /// </summary>
    public class WindowConfig
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; } = 1280;
        public int Height { get; set; } = 720;
        public bool Maximized { get; set; } = false;
    }

    internal static class WindowExtensions
    {
        // Window styles
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        private const int GWL_STYLE = -16;
        private const int WS_MINIMIZEBOX = 0x20000;
        private const int WS_MAXIMIZEBOX = 0x10000;
        private const int WS_SYSMENU = 0x80000;

        /// <summary>
        /// WindowInteropHelper.Handle is zero until the native window exists, so call this after
        /// the window's source has been initialized.
        /// </summary>
        internal static void HideMinimizeAndMaximizeButtons(this System.Windows.Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            var currentStyle = GetWindowLong(hwnd, GWL_STYLE);
            // Clears only the maximize and minimize box bits and keeps every other style bit.
            SetWindowLong(hwnd, GWL_STYLE, currentStyle & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX);
        }

        internal static void HideAll(this System.Windows.Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            var currentStyle = GetWindowLong(hwnd, GWL_STYLE);
            // Clearing WS_SYSMENU removes the system menu and, with it, the caption buttons.
            SetWindowLong(hwnd, GWL_STYLE, currentStyle & ~WS_SYSMENU);
            // Both writes start from the same style read earlier, so this second one, which also
            // clears 0xC00000, is the style left in place.
            SetWindowLong(hwnd, GWL_STYLE, currentStyle & ~WS_SYSMENU & ~0xC00000);
        }
    }
}
