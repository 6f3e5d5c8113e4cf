// Stand-in for the BepInEx loader: the plug-in base class and attributes, the log source, the
// settings file under BepInEx/config, and the loader call that starts a plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here, unlike BepInEx, whose attribute keeps the dependency
        /// GUID and minimum version for the chainloader to check.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumVersion) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }

        internal void Prepare(BepInPlugin info)
        {
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Starts each plug-in of the assembly as the loader does: a game object of its own, the
        /// component added while the object is inactive, its Logger and Config set, then Awake.
        /// </summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var holder = new GameObject(type.FullName);
                holder.SetActive(false);
                var plugin = (BaseUnityPlugin)holder.Attach(type);
                // A type without BepInPlugin reaches Prepare with null and fails there, unlike the
                // BepInEx chainloader, which skips such types.
                plugin.Prepare(type.GetCustomAttribute<BepInPlugin>());
                holder.SetActive(true);
                plugins.Add(plugin);
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Lines go straight to standard output, whereas BepInEx hands each log event to its
        /// registered listeners.
        /// </summary>
        private void Write(string level, object data) => System.Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that the minimum lies below the maximum, unlike BepInEx, which throws
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public object DefaultValue { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>
        /// Text that will not convert throws here, whereas BepInEx catches the failure, logs a
        /// warning and keeps the old value.
        /// </summary>
        public void SetSerializedValue(string value) =>
            BoxedValue = Convert.ChangeType(value.Trim(), DefaultValue.GetType(), CultureInfo.InvariantCulture);

        internal static string Serialize(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        /// <summary>
        /// Clamped to the acceptable values; the file is saved when the value changes.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                T clamped = Description.AcceptableValues is null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                // Every change saves and no SettingChanged event is raised, whereas BepInEx raises
                // that event and saves only while SaveOnConfigSet is on.
                File.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A settings file of [Section] headers and "Key = Value" lines, each under a "#" comment
    /// with its description, read when opened and written when an entry is bound or changed.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> stored = new();
        private readonly List<ConfigEntryBase> entries = new();

        /// <summary>
        /// saveOnInit is ignored, so nothing is written before the first Bind, whereas BepInEx
        /// saves at once when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string line in System.IO.File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                    stored[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        public ConfigEntryBase this[string section, string key] =>
            entries.FirstOrDefault(e => e.Section == section && e.Key == key) ?? throw new KeyNotFoundException(section + "." + key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>
            {
                File = this, Section = section, Key = key, DefaultValue = defaultValue,
                Description = configDescription ?? new ConfigDescription("")
            };
            entries.Add(entry);
            entry.Value = defaultValue;
            if (stored.TryGetValue((section, key), out string text))
            {
                try { entry.SetSerializedValue(text); }
                catch (FormatException) { }
            }
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var writer = new StreamWriter(path);
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    writer.WriteLine();
                    writer.WriteLine("# " + entry.Description.Description);
                    writer.WriteLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
                    writer.WriteLine(entry.Key + " = " + entry.GetSerializedValue());
                }
                writer.WriteLine();
            }
        }
    }
}

namespace HarmonyLib
{
    /// <summary>
    /// The loader's own Harmony build offers UnpatchSelf; with the plain Harmony package it is
    /// UnpatchAll of the instance's own id.
    /// </summary>
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
