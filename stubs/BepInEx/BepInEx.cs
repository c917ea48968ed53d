// Stand-in for BepInEx (the mod loader): plugin base class, metadata, paths, chainloader registry, logging. Not the loader; see README.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    // As in BepInEx, the constructor sets Info, Logger and Config from the class's [BepInPlugin] and Paths, so they
    // are ready before Awake. A host that wants another Location registers a PluginInfo under the GUID first.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin]");
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info))
                Chainloader.PluginInfos[meta.GUID] = info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            info.Metadata ??= meta;
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    // Settable by the host; default under the temp folder.
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
        public static string CachePath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "cache");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Nothing here scans for plugins. BepInEx's chainloader fills this while it loads plugin
        /// assemblies; here entries come from the host or from BaseUnityPlugin's constructor.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Writes straight to System.Console. In BepInEx a log source raises a log event, and the
        /// registered listeners, such as the console and the log file, write it out.
        /// </summary>
        private void Log(string level, object data) => System.Console.WriteLine($"[{level}: {SourceName}] {data}");
        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
