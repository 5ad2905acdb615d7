/*
 * Stand-in for the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging,
 * BepInEx.Bootstrap): plug-in metadata, a config file per plug-in that keeps what the user wrote
 * and adds each newly bound key with its default and description, console logging, the loaded
 * plug-in list, and the UnpatchSelf extension of the loader's Harmony build.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, while BepInEx parses it and keeps it in the
        /// attribute's Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx sets this itself at start-up, under the game's folder; here it is relative to
        /// the working directory until the host sets it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = new PluginInfo(GetType(), this);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(Info.Metadata.Name);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public sealed class PluginInfo
    {
        internal PluginInfo(Type type, BaseUnityPlugin instance)
        {
            Metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            Instance = instance;
        }
        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; }
    }

    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes every patch that this Harmony instance's id applied.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Loads a plug-in type as the loader does: on a game object of its own, listed by its GUID.
        /// </summary>
        public static T Load<T>() where T : BaseUnityPlugin
        {
            T plugin = new GameObject(typeof(T).FullName).AddComponent<T>();
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to the console, while in BepInEx a source's messages reach only the log
        /// listeners registered with its Logger.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads "key = value" lines under "[section]" headers; Bind adds a key that the file lacks,
    /// with its description and accepted values as comments, and writes the file again.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly List<string> lines;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            lines = File.Exists(configPath) ? File.ReadAllLines(configPath).ToList() : new List<string>();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            string text = Read(section, key);
            if (text == null)
                Write(section, key, defaultValue, description);
            return new ConfigEntry<T>(defaultValue, text, description.AcceptableValues);
        }

        private string Read(string section, string key)
        {
            string current = null;
            foreach (string line in lines.Select(line => line.Trim()))
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2);
                else if (current == section && !line.StartsWith("#") && line.Contains('=') &&
                    line.Substring(0, line.IndexOf('=')).Trim() == key)
                    return line.Substring(line.IndexOf('=') + 1).Trim();
            return null;
        }

        private void Write(string section, string key, object value, ConfigDescription description)
        {
            int header = lines.FindIndex(line => line.Trim() == $"[{section}]");
            if (header < 0)
            {
                lines.AddRange(new[] { $"[{section}]", "" });
                header = lines.Count - 2;
            }
            int end = lines.FindIndex(header + 1, line => line.Trim().StartsWith("["));
            string text = value is bool flag ? (flag ? "true" : "false") : value.ToString();
            var entry = new List<string>
            {
                "## " + description.Description, "# Setting type: " + value.GetType().Name, "# Default value: " + text
            };
            if (description.AcceptableValues != null)
                entry.Add("# " + description.AcceptableValues.ToDescriptionString());
            entry.AddRange(new[] { $"{key} = {text}", "" });
            lines.InsertRange(end < 0 ? lines.Count : end, entry);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>
    /// The text from the file, converted to T (the default where it does not convert), then
    /// passed through the accepted-values rule.
    /// </summary>
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T defaultValue, string text, AcceptableValueBase acceptable)
        {
            object value = defaultValue;
            // Only format errors fall back to the default here; BepInEx catches any parse failure,
            // logs a warning and keeps the default.
            try
            {
                if (text != null)
                    value = TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
            catch (Exception error) when (error is FormatException || error.InnerException is FormatException)
            {
            }
            Value = (T)(acceptable == null ? value : acceptable.Clamp(value));
        }
        /// <summary>
        /// Read-only here; in BepInEx the Value setter stores the new value, raises SettingChanged
        /// and can save the file.
        /// </summary>
        public T Value { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// A value outside the list becomes the list's first value.
    /// </summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// The list is taken without a check here, while BepInEx throws for a null or empty list.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) =>
            value is T item && AcceptableValues.Contains(item) ? item : AcceptableValues[0];
        public override string ToDescriptionString() =>
            "Acceptable values: " + string.Join(", ", AcceptableValues);
    }
}
