// Stand-in of the game: paths, constants, language strings and config files, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Config
{
    public static class GamePaths
    {
        public static string DataPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "data");
        public static string ModConfig => Path.Combine(DataPath, "ModConfig");
        public static string Logs => Path.Combine(DataPath, "Logs");
    }

    public static class GlobalConstants
    {
        public const int ChunkSize = 32;
        public const int GeneralChatGroup = 0;
        public static string characterInvClassName = "character";
        public static string[] IgnoredStackAttributes = new string[] { "temperature", "toolMode", "renderVariant", "transitionstate" };
    }

    public static class Lang
    {
        private static readonly Dictionary<string, string> entries = new Dictionary<string, string>();
        public static string CurrentLocale = "en";

        public static void LoadAssets(string assetsFolder)
        {
            lock (entries)
            {
                entries.Clear();
                if (!Directory.Exists(assetsFolder)) return;
                foreach (var domainDir in Directory.GetDirectories(assetsFolder))
                {
                    var file = Path.Combine(domainDir, "lang", CurrentLocale + ".json");
                    if (!File.Exists(file)) continue;
                    var domain = Path.GetFileName(domainDir);
                    foreach (var kv in JObject.Parse(File.ReadAllText(file)))
                    {
                        string key = kv.Key.Contains(':') ? kv.Key : domain + ":" + kv.Key;
                        entries[key] = (string)kv.Value;
                    }
                }
            }
        }

        private static string Full(string key) => key != null && !key.Contains(':') ? "game:" + key : key;

        private static bool TryGet(string key, out string value)
        {
            lock (entries) return entries.TryGetValue(Full(key), out value);
        }

        private static string Format(string text, object[] args)
        {
            if (args == null || args.Length == 0) return text;
            try { return string.Format(text, args); } catch (FormatException) { return text; }
        }

        public static string Get(string key, params object[] args)
        {
            if (key == null) return null;
            return Format(TryGet(key, out var v) ? v : key, args);
        }

        public static string GetL(string langcode, string key, params object[] args) => Get(key, args);

        public static string GetMatching(string key, params object[] args)
        {
            if (TryGet(key, out var v)) return Format(v, args);
            lock (entries)
            {
                string full = Full(key);
                foreach (var kv in entries)
                {
                    if (kv.Key.EndsWith("*") && full.StartsWith(kv.Key.Substring(0, kv.Key.Length - 1))) return Format(kv.Value, args);
                }
            }
            return Format(key, args);
        }

        public static bool HasTranslation(string key) => TryGet(key, out _);
    }
}

namespace Vintagestory.API.Util
{
    public static class ModConfigFiles
    {
        public static T Load<T>(string filename)
        {
            var path = System.IO.Path.Combine(Vintagestory.API.Config.GamePaths.ModConfig, filename);
            if (!File.Exists(path)) return default;
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        public static void Store<T>(T data, string filename)
        {
            var dir = Vintagestory.API.Config.GamePaths.ModConfig;
            Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir, filename);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
        }
    }
}
