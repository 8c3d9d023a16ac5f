// Stand-in for the BepInEx-style plug-in loader's API: attributes, BaseUnityPlugin, config file, log.
// Loading the plug-ins is the host's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped in this stub, while BepInEx keeps it as the plug-in's version.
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
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// Both arguments are ignored in this stub, so nothing is checked, unlike BepInEx's loader,
        /// which skips a plug-in whose hard dependency is absent.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Both are made from the plug-in's own BepInPlugin attribute.
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The `key = value` lines under each `[section]` of a plug-in's config file.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            // A missing file stays missing in this stub, whereas BepInEx writes the bound defaults
            // out to it.
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            object value = defaultValue;
            if (values.TryGetValue(section + "\n" + key, out string text))
                value = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            if (configDescription.AcceptableValues != null) value = configDescription.AcceptableValues.Clamp(value);
            return new ConfigEntry<T>((T)value);
        }
    }

    public sealed class ConfigEntry<T>
    {
        public ConfigEntry(T value) { Value = value; }

        public T Value { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }

        public override object Clamp(object value)
        {
            if (min.CompareTo(value) > 0) return min;
            if (max.CompareTo(value) < 0) return max;
            return value;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) { source = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogDebug(object data) { Log("Debug", data); }

        private void Log(string level, object data)
        {
            // Goes straight to the console, which the tests capture, instead of through BepInEx's
            // log listeners.
            Console.WriteLine("[" + level + " : " + source + "] " + data);
        }
    }
}
