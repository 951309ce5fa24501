using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlveVik
{
    /// <summary>
    /// The client's own settings, kept as the ClientOptions object of the settings file; the
    /// file's other keys belong to the web app.
    /// </summary>
    public class ClientOptions
    {
        public bool RuntimeTestingMode { get; set; }
        public bool WebView2RuntimeTainted { get; set; }
        public bool UseEvergreenRuntime { get; set; } = true;
        public string[] WebView2RuntimeFlags { get; set; } = new string[0];
        public bool UseProxy { get; set; }
        public string ProxyServer { get; set; }
        public string ProxyPAC { get; set; }
        public bool EnableGSMTC { get; set; }
    }

    public static class AppConfig
    {
        // Null values in the file are skipped, so the defaults above stay.
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        public static ClientOptions ClientOptions { get; } = Load();

        private static JObject ReadFile()
        {
            return File.Exists(AppGlobals.SpaConfigPath) ? JObject.Parse(File.ReadAllText(AppGlobals.SpaConfigPath)) : new JObject();
        }

        private static ClientOptions Load()
        {
            return ReadFile()["ClientOptions"]?.ToObject<ClientOptions>(Serializer) ?? new ClientOptions();
        }

        public static void Save()
        {
            var config = ReadFile();
            config["ClientOptions"] = JObject.FromObject(ClientOptions);
            Directory.CreateDirectory(AppGlobals.AppDataPath);
            File.WriteAllText(AppGlobals.SpaConfigPath, config.ToString());
        }
    }
}
