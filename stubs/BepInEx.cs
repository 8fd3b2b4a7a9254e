// Stand-in for BepInEx: plug-in base class, attributes, console logging, and a loader that does the
// chainloader's part (one GameObject per plug-in, in the order given, GUIDs recorded in PluginInfos).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is accepted and dropped, so this attribute has no Version property; BepInEx's
        /// attribute keeps one.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored and nothing is stored, unlike BepInEx, which keeps the GUID
        /// and flags for the chainloader's dependency check.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name); }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        void Write(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Stand-in only: creates each plug-in type on its own GameObject, in order, so its Awake runs.</summary>
        public static BaseUnityPlugin[] Load(params Type[] plugins)
        {
            var loaded = new BaseUnityPlugin[plugins.Length];
            for (int i = 0; i < plugins.Length; i++)
            {
                string guid = plugins[i].GetCustomAttribute<BepInPlugin>().GUID;
                var info = new PluginInfo();
                PluginInfos[guid] = info;
                info.Instance = loaded[i] = (BaseUnityPlugin)new GameObject(guid).AddComponent(plugins[i]);
            }
            return loaded;
        }
    }
}
