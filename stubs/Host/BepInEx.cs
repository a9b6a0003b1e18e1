// Stand-in for the BepInEx 6 IL2CPP loader: the attributes, paths, config file, log source and
// plug-in base class that the plug-in uses. Finding, loading and starting plug-ins is not rebuilt;
// the example program plays that part.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string exeName) { }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder; a host run points it at a folder of its own.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file of "[Section]" and "Key = Value" lines. Bind takes the value written there,
    /// else the default; with SaveOnConfigSet every assignment to an entry's Value rewrites the file.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _values = new();
        private readonly Dictionary<(string Section, string Key), string> _descriptions = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    _values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public bool SaveOnConfigSet { get; set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var converter = TypeDescriptor.GetConverter(typeof(T));
            var value = _values.TryGetValue((section, key), out var text)
                ? (T)converter.ConvertFromInvariantString(text)
                : defaultValue;
            _values[(section, key)] = converter.ConvertToInvariantString(value);
            _descriptions[(section, key)] = description;
            return new ConfigEntry<T>(this, section, key, value);
        }

        internal void Set<T>(string section, string key, T value)
        {
            _values[(section, key)] = TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);
            if (!SaveOnConfigSet) return;
            var lines = new List<string>();
            foreach (var group in _values.GroupBy(v => v.Key.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var (id, text) in group)
                {
                    if (_descriptions.TryGetValue(id, out var description)) lines.Add("## " + description);
                    lines.Add($"{id.Key} = {text}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllLines(_path, lines);
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly string _section, _key;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            _file = file; _section = section; _key = key; _value = value;
        }

        public T Value
        {
            get => _value;
            set { _value = value; _file.Set(_section, _key, value); }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each message as one console line with its level and source.</summary>
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) => _source = source;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>Base of a plug-in: its Log and its Config, both made from its own BepInPlugin attribute.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}
