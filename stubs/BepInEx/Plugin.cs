// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute and base class, and the log source, in
// the loader's namespaces. Own code, written from what the plug-in calls.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPluginAttribute : Attribute
    {
        public BepInPluginAttribute(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>
        /// Reads the plug-in's own BepInPlugin attribute: its name names the log, its GUID the
        /// config file below the game's folder.
        /// </summary>
        protected BasePlugin()
        {
            BepInPluginAttribute info = GetType().GetCustomAttribute<BepInPluginAttribute>()
                ?? throw new InvalidOperationException($"{GetType().Name} has no BepInPlugin attribute.");
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
    }
}
