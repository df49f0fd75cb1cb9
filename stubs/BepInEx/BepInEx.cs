/*
 * Stand-in of the BepInEx mod loader: the plugin base class with its logger and config file, the
 * loader's paths, log sources that write to the console, and config entries that ConfigFile.Bind
 * reads from and writes to BepInEx/config/<plugin guid>.cfg ("Key = Value" under "[Section]").
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version argument is ignored here, while BepInEx keeps it as the plugin's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = Logging.Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }

    public static class Paths
    {
        /// <summary>The game's folder: the folder the game was started in.</summary>
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string ExecutablePath => Environment.ProcessPath;
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Initialize here only writes one log line and loads no plugins, unlike BepInEx's chainloader.
    /// </summary>
    public static class Chainloader
    {
        /// <summary>Called from the engine's entry point that the preloader patched.</summary>
        public static void Initialize() => Logger.CreateLogSource("BepInEx").LogInfo("Chainloader initialized");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        void Log(string level, object data)
        {
            lock (Console.Out) Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        public T Value { get => value; set { this.value = value; file.Save(); } }
        internal string Text => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        readonly List<(string section, string key, string description, Func<string> text)> entries = new List<(string, string, string, Func<string>)>();

        /// <summary>
        /// saveOnInit is ignored: with no file yet, nothing is written until the first Bind,
        /// whereas BepInEx saves a new file at once when it is true.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string l = raw.Trim();
                if (l.StartsWith("[") && l.EndsWith("]")) section = l.Substring(1, l.Length - 2);
                else if (!l.StartsWith("#") && l.Contains('='))
                {
                    int eq = l.IndexOf('=');
                    read[(section, l.Substring(0, eq).Trim())] = l.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (read.TryGetValue((section, key), out var s))
            {
                try { value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), s, true) : (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            var e = new ConfigEntry<T>(this, value);
            // Binding the same section and key twice adds a second entry here, so the key is
            // written twice; BepInEx hands back the entry already bound.
            entries.Add((section, key, description, () => e.Text));
            Save();
            return e;
        }

        internal void Save()
        {
            var lines = new List<string>();
            // The settings that the file holds and that are not bound yet stay in it as they are.
            var kept = read.Where(r => !entries.Any(e => (e.section, e.key) == r.Key))
                           .Select(r => (section: r.Key.Item1, key: r.Key.Item2, description: (string)null, text: (Func<string>)(() => r.Value)));
            foreach (var g in entries.Concat(kept).GroupBy(e => e.section))
            {
                lines.Add("[" + g.Key + "]");
                foreach (var e in g) { if (e.description != null) lines.Add("# " + e.description); lines.Add(e.key + " = " + e.text()); }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Written whole beside the file, then moved over it: a reader gets the old file or the new one.
            string part = path + "." + Environment.ProcessId;
            File.WriteAllLines(part, lines);
            File.Move(part, path, true);
        }
    }
}
