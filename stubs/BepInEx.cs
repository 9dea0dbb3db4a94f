// Stand-in for BepInEx, the plugin loader: only the API the plugin calls. The .cfg file and the log work for real.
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
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// The version argument is ignored in this stub. BepInEx's attribute stores it as Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// This is read-only in this stub, whereas BepInEx's ConfigEntry&lt;T&gt;.Value can be set.
        /// </summary>
        public T Value { get; }

        internal ConfigEntry(T value) { Value = value; }
    }

    // "[section]" headers, "## description" comments and "key = value" lines.
    public sealed class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string path) { _path = path; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var lines = File.Exists(_path) ? new List<string>(File.ReadAllLines(_path)) : new List<string>();
            int end = lines.FindIndex(l => l.Trim() == "[" + section + "]");
            if (end < 0)
            {
                if (lines.Count > 0) lines.Add("");
                lines.Add("[" + section + "]");
                end = lines.Count;
            }
            else
            {
                for (end++; end < lines.Count && !lines[end].TrimStart().StartsWith("["); end++)
                {
                    var parts = lines[end].Split('=', 2);
                    if (!lines[end].TrimStart().StartsWith("#") && parts.Length == 2 && parts[0].Trim() == key)
                        return new ConfigEntry<T>((T)Convert.ChangeType(parts[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
                }
            }

            lines.InsertRange(end, new[] { "## " + description, key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture), "" });
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// The message is written straight to the console, while BepInEx hands it to its log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}: {_sourceName}] {data}");
    }
}
