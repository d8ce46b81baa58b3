// Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class with its log and
// its cfg file. Not the real loader: a host program adds the plug-in to a GameObject itself.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Names the log after the plug-in and opens its cfg file,
        /// BepInEx/config/&lt;GUID&gt;.cfg under the working directory.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes each entry straight to the console. BepInEx's own ManualLogSource hands each
        /// entry to the loader's registered log listeners instead.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// The loader's cfg file: [Section] headers, "Key = Value" lines and # comments. A bound setting
    /// takes the file's value where it parses; a setting the file lacks is written into it.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly List<string> _lines;

        public ConfigFile(string path)
        {
            _path = path;
            _lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(defaultValue);
            int sectionEnd = FindSectionEnd(section);
            for (int i = sectionEnd - 1; i >= 0 && !IsHeader(_lines[i]); i--)
            {
                int equals = _lines[i].IndexOf('=');
                if (_lines[i].TrimStart().StartsWith("#") || equals < 0 || _lines[i].Substring(0, equals).Trim() != key)
                {
                    continue;
                }
                if (TryParse(_lines[i].Substring(equals + 1).Trim(), out T value))
                {
                    entry.Value = value;
                }
                return entry;
            }

            if (sectionEnd < 0)
            {
                if (_lines.Count > 0) _lines.Add("");
                _lines.Add("[" + section + "]");
                sectionEnd = _lines.Count;
            }
            _lines.InsertRange(sectionEnd, new[] { "", "# " + description, "# Default value: " + Format(defaultValue), key + " = " + Format(defaultValue) });
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _lines);
            return entry;
        }

        private static bool IsHeader(string line) => line.Trim().StartsWith("[");

        /// <summary>The index after the section's last line, or -1 when the file has no such section.</summary>
        private int FindSectionEnd(string section)
        {
            int start = _lines.FindIndex(line => line.Trim() == "[" + section + "]");
            if (start < 0) return -1;
            int end = start + 1;
            while (end < _lines.Count && !IsHeader(_lines[end])) end++;
            while (end > start + 1 && _lines[end - 1].Trim().Length == 0) end--;
            return end;
        }

        private static string Format<T>(T value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static bool TryParse<T>(string text, out T value)
        {
            try
            {
                value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException)
            {
                value = default(T);
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T defaultValue)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// Setting Value here only stores it. It neither writes the cfg file nor raises an event.
        /// BepInEx's ConfigEntry raises SettingChanged when Value is set, and its file saves itself
        /// when SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }
    }
}
