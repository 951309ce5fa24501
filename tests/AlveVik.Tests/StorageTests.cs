/*
 * Tests the code that reads and writes under the data folder: AppIO's two roots and the paths it
 * refuses, the ClientOptions round trip through the settings file together with the launch flags
 * built from it, and the runtime version cache and install checks. The constructor points
 * AppGlobals.AppDataPath at a new temporary folder with a UserData subfolder, and Dispose deletes
 * that folder with everything in it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using AlveVik;
using ipcHandlers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlveVik.Tests
{
    /// <summary>
    /// Everything that lives under the data folder, which each test points at a folder of its own.
    /// </summary>
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// A GUID in N format (32 hex digits, no dashes) gives each test instance a folder of its
        /// own.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "alvevik-tests-" + Guid.NewGuid().ToString("N"));

        public StorageTests()
        {
            // SpaConfigPath, WindowStatePath and AppDataUserData are recomputed on every access,
            // so they follow this assignment.
            AppGlobals.AppDataPath = _root;
            Directory.CreateDirectory(AppGlobals.AppDataUserData);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void AppIOWritesAndReadsInBothRoots()
        {
            var io = new AppIO();

            // writeFile targets the data folder and writeFileUserData targets its UserData
            // subfolder. The checks below confirm each file landed in its own root and cannot be
            // seen from the other.
            io.writeFile("settings.json", "{\"volume\":0.5}");
            io.writeFileUserData("notes.txt", "hello");

            Assert.Equal("{\"volume\":0.5}", io.readFile("settings.json"));
            Assert.Equal("hello", io.readFileUserData("notes.txt"));
            Assert.True(File.Exists(Path.Combine(_root, "settings.json")));
            Assert.True(io.fileExistsUserData("notes.txt"));
            Assert.False(io.fileExists("notes.txt"));
            Assert.True(io.directoryExists("UserData"));
        }

        [Fact]
        public void AppIORefusesPathsOutsideItsRootsAndReadsMissingFilesAsNull()
        {
            var io = new AppIO();
            string inside = Path.Combine(_root, "settings.json");
            File.WriteAllText(inside, "kept");

            // A relative path that climbs out of UserData is refused without error, and so is an
            // absolute path even when it points inside the root. The file keeps its content,
            // readers return "Invalid path", the exists checks return false, and a missing file
            // inside a root reads as the string "null".
            io.writeFileUserData("../settings.json", "overwritten");
            io.writeFile(inside, "overwritten");

            Assert.Equal("kept", File.ReadAllText(inside));
            Assert.Equal("Invalid path", io.readFileUserData("../settings.json"));
            Assert.Equal("Invalid path", io.readFile(inside));
            Assert.False(io.fileExists(inside));
            Assert.False(io.directoryExistsUserData(".."));
            Assert.Equal("null", io.readFile("missing.json"));
            Assert.Equal("null", io.readFileUserData("missing.json"));
        }

        /// <summary>
        /// The options are read once per process, so this is the one test that reads them.
        /// </summary>
        [Fact]
        public void ResettingTheRuntimeStatusClearsTheSavedFlagAndKeepsTheAppsKeys()
        {
            // The file mixes an app key, "theme", with ClientOptions. The null
            // WebView2RuntimeFlags is skipped, so its empty-array default stays, and the absent
            // UseEvergreenRuntime keeps its default of true.
            File.WriteAllText(AppGlobals.SpaConfigPath,
                "{\"theme\":\"dark\",\"ClientOptions\":{\"WebView2RuntimeTainted\":true,\"EnableGSMTC\":true,\"WebView2RuntimeFlags\":null," +
                "\"UseProxy\":true,\"ProxyServer\":\"http://127.0.0.1:8888\"}}");

            // The first access to ClientOptions loads the file, which is why the file has to be
            // written before this line.
            Assert.True(AppConfig.ClientOptions.WebView2RuntimeTainted);
            Assert.True(AppConfig.ClientOptions.UseEvergreenRuntime);
            Assert.Empty(AppConfig.ClientOptions.WebView2RuntimeFlags);

            // The reset saves a cleared tainted flag, and the saved file still holds "theme" and
            // the other options.
            CoreWV.ResetRuntimeStatus();

            var saved = JObject.Parse(File.ReadAllText(AppGlobals.SpaConfigPath));
            Assert.Equal("dark", (string)saved["theme"]);
            Assert.False((bool)saved["ClientOptions"]["WebView2RuntimeTainted"]);
            Assert.True((bool)saved["ClientOptions"]["EnableGSMTC"]);

            // The browser the web view starts reaches remote hosts and goes through the proxy.
            var flags = (string)typeof(CoreWV).GetMethod("GetRuntimeFlags", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Assert.Contains("--proxy-server=http://127.0.0.1:8888", flags);
            Assert.DoesNotContain("--host-resolver-rules", flags);
            Assert.DoesNotContain("--allow-file-access-from-files", flags);
        }

        [Fact]
        public async Task AFreshRuntimeCacheIsTakenWithoutTheNetwork()
        {
            // A timestamp of the current Unix milliseconds makes the cache current. Its package
            // URLs point at loopback.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            File.WriteAllText(Path.Combine(_root, "webview2_info_cache.json"),
                "{\"timestamp\":" + now + ",\"data\":{\"runtimeVersion\":\"140.0.3485.14\"," +
                "\"package_x64\":\"http://127.0.0.1/x64.cab\",\"package_arm64\":\"http://127.0.0.1/arm64.cab\"}}");

            Assert.True(await WebView2Install.FetchRuntimeInformationAsync());
            // CurrentRuntimeVersion is taken from the cache's runtimeVersion.
            Assert.Equal("140.0.3485.14", WebView2Install.CurrentRuntimeVersion);
        }

        [Fact]
        public void TheFixedRuntimeNeedsUpdatingUnlessItHasTheCurrentVersion()
        {
            // The new data folder holds no fixed runtime, so an update is needed.
            Assert.True(WebView2Install.IsFixedRuntimeUpdateNeeded());

            Directory.CreateDirectory(WebView2Install.FixedRuntimePath);
            string versionFile = Path.Combine(WebView2Install.FixedRuntimePath, "runtime-version.txt");
            // A version file holding the current version with a trailing newline still counts as
            // up to date.
            File.WriteAllText(versionFile, WebView2Install.CurrentRuntimeVersion + "\n");
            Assert.False(WebView2Install.IsFixedRuntimeUpdateNeeded());

            // Any other version, here an older one, needs an update.
            File.WriteAllText(versionFile, "1.0.0.0");
            Assert.True(WebView2Install.IsFixedRuntimeUpdateNeeded());
        }

        [Theory]
        [InlineData("121.0.2277.4 dev", InstallType.EdgeChromiumDev)]
        [InlineData("121.0.2277.4 beta", InstallType.EdgeChromiumBeta)]
        [InlineData("122.0.2300.0 canary", InstallType.EdgeChromiumCanary)]
        [InlineData("120.0.2210.91", InstallType.WebView2)]
        [InlineData("", InstallType.NotInstalled)]
        public void InstallTypeFollowsTheRuntimeVersion(string version, InstallType expected)
        {
            // A channel word after the version picks the matching Edge preview type. A bare
            // version means the WebView2 runtime, and an empty string means not installed.
            Assert.Equal(expected, new InstallInfo(version).InstallType);
        }
    }
}
