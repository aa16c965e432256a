// Stand-in for the mod loader: the plug-in attributes and base class, the registry of loaded plug-ins,
// settings files and log sources, with only the members that the mod and its example call.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored in this stub, while BepInEx's attribute keeps them as
        /// DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // The loader registers a plug-in before it creates it.
            Info = Chainloader.PluginInfos[meta.GUID];
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", meta.GUID + ".cfg")));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it, while a BepInEx ConfigEntry also raises
        /// SettingChanged and saves its file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string path) { _path = path; }

        /// <summary>The value under [section] as "key = value", else the default. The file is only read.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // BepInEx's Bind also writes a missing setting with its default into the file, which
            // this stub never does.
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (!File.Exists(_path)) return entry;
            var current = "";
            foreach (var raw in File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var eq = line.IndexOf('=');
                if (current != section || eq <= 0 || line.Substring(0, eq).Trim() != key) continue;
                var value = line.Substring(eq + 1).Trim();
                entry.Value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), value, true)
                    : (T)Convert.ChangeType(value, typeof(T));
            }
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) { _name = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to the console, while BepInEx hands each message to its log listeners;
        /// the tests read these lines back from Console.Out.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + ": " + _name + "] " + data);
    }
}
