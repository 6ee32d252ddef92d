// Stand-in for BepInEx, the plugin loader: BaseUnityPlugin with its Config
// and Logger, the plugin attributes, ManualLogSource (to the console) and
// ConfigFile, which reads and writes the plugin's .cfg file under
// Paths.ConfigPath.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>Where plugins' config files go; the host may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version is dropped, unlike BepInEx, which parses and keeps it.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency is neither recorded nor checked, unlike BepInEx, which refuses to load a
        /// plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;
        /// <summary>
        /// Setting Value neither saves the file nor raises SettingChanged here, unlike BepInEx,
        /// which writes out and announces each change.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>Values are what the file holds, else the defaults; Bind
    /// writes every bound entry back so that a user can edit them.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, Func<string> Text, string Description)> bound =
            new List<(string, string, Func<string>, string)>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    string[] parts = line.Split('=', 2);
                    fileValues[(section, parts[0].Trim())] = parts[1].Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            T value = fileValues.TryGetValue((section, key), out string text)
                ? (T)converter.ConvertFromInvariantString(text)
                : defaultValue;
            var entry = new ConfigEntry<T>(value);
            bound.Add((section, key, () => converter.ConvertToInvariantString(entry.Value), description));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var group in bound.GroupBy(b => b.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                foreach (var b in group)
                {
                    writer.WriteLine();
                    writer.WriteLine($"## {b.Description}");
                    writer.WriteLine($"{b.Key} = {b.Text()}");
                }
                writer.WriteLine();
            }
        }
    }
}
