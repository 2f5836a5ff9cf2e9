// Stand-in for BepInEx 6 (IL2CPP): the config file with its bound entries, and the keyboard
// shortcut that a setting names. Own code, written from what the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Unity.IL2CPP.Configuration;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A "[section]" and "key = value" text file. Values found in it at start win over the bound
    /// defaults, and every bind writes all bound entries back, each under its description.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string Section, string Key), string> valuesInFile = new();
        private readonly List<(string Section, string Key, string Description, string Value)> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }

            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                }
                else if (!line.StartsWith('#') && equals > 0)
                {
                    valuesInFile[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = valuesInFile.TryGetValue((section, key), out string? text) ? Parse(text, defaultValue) : defaultValue;
            entries.Add((section, key, description, value is bool flag ? (flag ? "true" : "false") : $"{value}"));
            Save();
            return new ConfigEntry<T>(value);
        }

        /// <summary>
        /// The two value types that are bound: a bool, and a shortcut by its key's name. Text that
        /// is neither keeps the default.
        /// </summary>
        private static T Parse<T>(string text, T defaultValue)
        {
            object? value = typeof(T) == typeof(bool)
                ? (bool.TryParse(text, out bool flag) ? flag : null)
                : (Enum.TryParse(text, true, out KeyCode key) ? new KeyboardShortcut(key) : null);
            return value is T parsed ? parsed : defaultValue;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(entry => entry.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (var entry in section)
                {
                    lines.Add("");
                    lines.Add($"# {entry.Description}");
                    lines.Add($"{entry.Key} = {entry.Value}");
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}

namespace BepInEx.Unity.IL2CPP.Configuration
{
    public readonly struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        public KeyCode MainKey { get; }

        /// <summary>
        /// True in the frame in which the game's input reports the key pressed.
        /// </summary>
        public bool IsDown() => Input.GetKeyDown(MainKey);

        public override string ToString() => MainKey.ToString();
    }
}
