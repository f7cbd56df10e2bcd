// Stand-in for the BepInEx plug-in loader: the plug-in base class and attributes, paths, logging
// to standard output, and a chainloader that loads the plug-in DLLs of a game folder.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type Type;
    }

    public static class Paths
    {
        public static string PluginPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).First();
            Info = new PluginInfo { Metadata = meta, Instance = this, Type = GetType() };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? ".", meta.GUID + ".cfg"), false);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Stand-in only: the whole start of the loader for <game folder>/BepInEx. Plug-ins that
        // another one names in a BepInDependency are added first.
        public static void Start(string gameRoot)
        {
            Paths.PluginPath = Path.Combine(gameRoot, "BepInEx", "plugins");
            Paths.ConfigPath = Path.Combine(gameRoot, "BepInEx", "config");
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            GameObject manager = new GameObject("BepInEx_Manager");

            List<PluginInfo> found = new List<PluginInfo>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    foreach (Type t in Assembly.LoadFrom(dll).GetTypes())
                    {
                        BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                        if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t) || t.IsAbstract) continue;
                        PluginInfo info = new PluginInfo { Metadata = meta, Type = t };
                        found.Add(info);
                        // A second plug-in with the same GUID replaces the first one in
                        // PluginInfos, but both stay in found and both are loaded by this stub.
                        // BepInEx loads only one plug-in per GUID.
                        PluginInfos[meta.GUID] = info;
                    }
                }
                catch (Exception e) { Log.LogError("Could not load " + Path.GetFileName(dll) + ": " + e.Message); }
            }
            Log.LogInfo(found.Count + " plugins to load");

            List<PluginInfo> ordered = new List<PluginInfo>();
            foreach (PluginInfo info in found) Visit(info, found, ordered, new HashSet<PluginInfo>());
            foreach (PluginInfo info in ordered)
            {
                Log.LogInfo("Loading [" + info.Metadata.Name + " " + info.Metadata.Version + "]");
                try { info.Instance = (BaseUnityPlugin)manager.AddComponent(info.Type); }
                catch (Exception e) { Log.LogError("Error loading [" + info.Metadata.Name + "]: " + (e.InnerException ?? e)); }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static void Visit(PluginInfo info, List<PluginInfo> all, List<PluginInfo> ordered, HashSet<PluginInfo> path)
        {
            if (ordered.Contains(info) || !path.Add(info)) return;
            // A hard dependency whose GUID matches no plug-in that was found is passed over here,
            // and the plug-in still loads. BepInEx skips such a plug-in and logs an error.
            foreach (BepInDependency dep in info.Type.GetCustomAttributes<BepInDependency>())
                foreach (PluginInfo other in all)
                    if (other.Metadata.GUID == dep.DependencyGUID) Visit(other, all, ordered, path);
            ordered.Add(info);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogMessage(object data) { Write("Message", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine(string.Format("[{0,-7}:{1,10}] {2}", level, SourceName, data));
        }
    }
}
