// Stand-in for the plug-in loader (BepInEx): the plug-in attributes, the plug-in base class with its
// config file and logger, the config folder, and the chain loader that finds the plug-ins in the
// given assemblies, orders them by dependency, puts each on a GameObject and lets it wake.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public static class Paths
    {
        /// <summary>The folder that holds each plug-in's config file; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (Info?.GUID ?? GetType().FullName) + ".cfg"), true);
            Logger = new ManualLogSource(Info?.Name ?? GetType().Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>GUIDs counted as loaded before any plug-in starts (the loader's own libraries).</summary>
        public static readonly HashSet<string> Preloaded = new HashSet<string> { Jotunn.Main.ModGuid };
        public static readonly Dictionary<string, BaseUnityPlugin> PluginInfos = new Dictionary<string, BaseUnityPlugin>();
        public static GameObject ManagerObject;

        /// <summary>Starts every plug-in class of the assemblies, each after those it depends on; a plug-in
        /// whose hard dependency is missing is skipped with an error.</summary>
        public static List<BaseUnityPlugin> Start(IEnumerable<Assembly> assemblies)
        {
            var pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .OrderBy(t => t.GetCustomAttribute<BepInPlugin>().GUID, StringComparer.Ordinal).ToList();
            var started = new List<BaseUnityPlugin>();
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            bool progress = true;
            while (pending.Count > 0 && progress)
            {
                progress = false;
                foreach (Type type in pending.ToList())
                {
                    var hard = type.GetCustomAttributes<BepInDependency>().Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency);
                    if (!hard.All(d => Preloaded.Contains(d.DependencyGUID) || PluginInfos.ContainsKey(d.DependencyGUID))) continue;
                    pending.Remove(type);
                    progress = true;
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    Debug.Log($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                    var holder = new GameObject(info.Name);
                    holder.transform.SetParent(ManagerObject.transform, false);
                    var plugin = (BaseUnityPlugin)holder.AddComponent(type);
                    PluginInfos[info.GUID] = plugin;
                    started.Add(plugin);
                }
            }
            foreach (Type type in pending)
                Debug.LogError($"[Error  :   BepInEx] Could not load [{type.GetCustomAttribute<BepInPlugin>().Name}] because a dependency is missing");
            return started;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Write(string level, object data) => Debug.Log($"[{level,-7}:{SourceName,10}] {data}");
        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}
