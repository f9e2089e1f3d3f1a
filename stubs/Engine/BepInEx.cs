// Stand-in for BepInEx 5: the plugin base class and attributes, the config file and the log,
// and HarmonyX's PatchAll(Type), which Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID) : Attribute
    {
        public string DependencyGUID { get; } = DependencyGUID;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            // This ConfigFile lives only in memory and nothing is read from or saved to a .cfg
            // file, unlike BepInEx, which loads the plugin's file from its config folder and by
            // default saves on each change.
            Config = new ConfigFile();
            Configs.Add(Config);
        }

        /// <summary>Every loaded plugin's config, for a config editor.</summary>
        public static readonly List<ConfigFile> Configs = new();

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    /// <summary>Writes each line to the console as BepInEx's console does, debug included.</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();

        public IEnumerable<ConfigEntryBase> Entries => _entries.Values;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// BepInEx throws ArgumentException here for a type its TOML converter can't handle and for
        /// a section or key with invalid characters, while this stub binds anything.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            _entries[(section, key)] = entry;
            return entry;
        }
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>A value not on the list becomes the list's first.</summary>
    public sealed class AcceptableValueList<T>(params T[] acceptableValues) : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// BepInEx's constructor throws for an empty list, while here an empty list fails only when
        /// a value is clamped, with an index error.
        /// </summary>
        public override object Clamp(object value) => acceptableValues.Contains((T)value) ? value : acceptableValues[0]!;
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx's constructor throws when minValue is greater than maxValue, while this one
        /// takes any pair.
        /// </summary>
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public abstract class ConfigEntryBase(string section, string key, ConfigDescription description)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;
        public abstract object BoxedValue { get; set; }

        /// <summary>Reads the value as the config file writes it: enums by name, numbers in the invariant culture.
        /// A value that doesn't parse is ignored with a warning, and the setting keeps its value.</summary>
        public void SetSerializedValue(string value)
        {
            var type = BoxedValue.GetType();
            try { BoxedValue = type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is ArgumentException or FormatException or OverflowException)
            {
                new ManualLogSource("BepInEx").LogWarning($"Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored: \"{value}\"");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description) =>
            _value = Clamp(defaultValue);

        public event EventHandler? SettingChanged;

        /// <summary>A new value is clamped to what the description accepts, and a change raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => _value!;
            set => Value = (T)value;
        }

        T Clamp(T value) => Description.AcceptableValues is { } accepted ? (T)accepted.Clamp(value!) : value;
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's PatchAll(Type): patches the methods that one class declares.</summary>
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
