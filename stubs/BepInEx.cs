// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Bootstrap): the plug-in attribute and base class, the config file, the log source and
// a chainloader that starts the plug-ins of an assembly. Also HarmonyX's Harmony.UnpatchSelf,
// which the served Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Falls back to the type's own name when the class has no [BepInPlugin] attribute, where
        /// BepInEx throws instead. This base class also sets up no Config or Info, which BepInEx's
        /// base class provides.
        /// </summary>
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Adds each [BepInPlugin] class of the assembly to a new GameObject; Awake runs at once.</summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
            // Starts the plug-ins in type order with no dependency sorting, each on its own
            // GameObject, where BepInEx adds them all to one manager object.
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) &&
                         t.GetCustomAttribute<BepInPlugin>() != null))
            {
                GameObject host = new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID);
                UnityEngine.Object.DontDestroyOnLoad(host);
                plugins.Add((BaseUnityPlugin)host.AddComponent(type));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither saves the file nor raises a change event, unlike BepInEx.
        /// </summary>
        public T Value { get; set; }
        internal override string Text => Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A .cfg file of [Section] headers, '## ' description lines and 'Key = value' lines. Bind takes
    /// the file's value, or the default when the key is absent or unreadable, and rewrites the file
    /// with every bound entry.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            string section = "";
            if (File.Exists(path))
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                        read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding a key again adds a second entry, and an enum T throws InvalidCastException.
            // BepInEx returns the entry already bound and parses enums.
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (read.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
                catch (OverflowException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> group in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in group)
                {
                    foreach (string line in entry.Description.Split('\n')) text.Append("## ").AppendLine(line);
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.Text).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }
        public void LogDebug(object data) { Write("Debug  ", data); }
        void Write(string level, object data) { Console.WriteLine("[" + level + ":" + SourceName + "] " + data); }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes every patch made by this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
