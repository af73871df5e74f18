/*
 * Keeps the add-in's settings (session token, email, cached credit count and the two prompts) as
 * one JSON object that is cached in memory and mirrored to config.json. The object is loaded on
 * first access, or again by PreloadConfig. Each save changes the cached object and rewrites the
 * whole file. All access to the cached object goes through one lock. A missing or unreadable file
 * gives an empty object, so the getters fall back to null, zero or the default prompts.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace DrariFen.Config
{
    /// <summary>
    /// The add-in's settings, kept in one JSON file in the user's application-data folder "DrariFen".
    /// </summary>
    public static class ConfigManager
    {
        /// <summary>
        /// Used only when no "prompt" key is stored. A saved empty prompt comes back as empty,
        /// since only a missing key falls back to this.
        /// </summary>
        private const string DefaultPrompt = "Photorealistic architectural render, natural daylight, realistic materials and landscaping";
        private const string DefaultReworkPrompt = "Keep the composition, improve the lighting and the realism of the materials";

        private static readonly string ConfigFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DrariFen");
        private static readonly string ConfigPath = Path.Combine(ConfigFolder, "config.json");
        private static readonly object _lock = new object();
        private static JObject? _config;

        /// <summary>
        /// The DrariFen backend's address: the environment variable DRARIFEN_BACKEND_URL, else the real backend.
        /// </summary>
        public static string BackendUrl =>
            Environment.GetEnvironmentVariable("DRARIFEN_BACKEND_URL") ?? "https://backend.example";

        public static string LogPath => Path.Combine(ConfigFolder, "DrariFen.log");

        public static string RendersFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DrariFen", "Renders");

        /// <summary>
        /// Reads the settings file again, so that what was saved before a restart is what the add-in sees.
        /// </summary>
        public static void PreloadConfig()
        {
            lock (_lock)
            {
                // Replaces the cached object, so edits made to the file outside the add-in since
                // the first load become visible.
                _config = Load();
            }
        }

        public static string GetJwtToken() => Get("jwtToken");

        public static void SaveJwtToken(string token) => Save("jwtToken", token);

        /// <summary>
        /// Checks only that a token is stored, not whether the backend still accepts it.
        /// </summary>
        public static bool IsLoggedIn() => !string.IsNullOrEmpty(GetJwtToken());

        /// <summary>
        /// Ends the session; the email stays so that the sign-in dialog can offer it again.
        /// </summary>
        public static void ClearAuth()
        {
            lock (_lock)
            {
                // Removing a key that is absent does nothing, and the file is rewritten either
                // way.
                Config.Remove("jwtToken");
                Config.Remove("credits");
                Write();
            }
        }

        public static string GetUserEmail() => Get("userEmail");

        public static void SaveUserEmail(string email) => Save("userEmail", email);

        public static int GetCachedCredits()
        {
            lock (_lock)
            {
                return Config["credits"]?.Value<int>() ?? 0;
            }
        }

        public static void SaveCachedCredits(int credits) => Save("credits", credits);

        public static string GetPrompt() => Get("prompt") ?? DefaultPrompt;

        public static void SavePrompt(string prompt) => Save("prompt", prompt);

        public static string GetReworkPrompt() => Get("reworkPrompt") ?? DefaultReworkPrompt;

        public static void SaveReworkPrompt(string prompt) => Save("reworkPrompt", prompt);

        /// <summary>
        /// Callers must hold _lock, since ??= is not atomic; every caller in this class does.
        /// </summary>
        private static JObject Config => _config ??= Load();

        private static JObject Load()
        {
            try
            {
                // Any read or parse failure, such as a truncated file, gives an empty object
                // instead of throwing. The next save then overwrites the bad file with only the
                // keys set since.
                return File.Exists(ConfigPath) ? JObject.Parse(File.ReadAllText(ConfigPath)) : new JObject();
            }
            catch
            {
                return new JObject();
            }
        }

        private static string Get(string key)
        {
            lock (_lock)
            {
                // On a string token, ToString gives the bare text without quotes; a missing key
                // gives null.
                return Config[key]?.ToString();
            }
        }

        private static void Save(string key, JToken value)
        {
            lock (_lock)
            {
                Config[key] = value;
                Write();
            }
        }

        private static void Write()
        {
            // Needed before the first write on a new install; it does nothing when the folder
            // already exists.
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(ConfigPath, Config.ToString());
        }
    }
}
