// Stand-in for the BepInEx loader: plugin attributes, BaseUnityPlugin with its Logger,
// ManualLogSource (writes to the console and keeps the lines) and Chainloader.PluginInfos.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string guid, DependencyFlags flags) { DependencyGUID = guid; Flags = flags; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BaseUnityPlugin Instance;
    }

    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID; the host adds an entry for each plug-in it loads.</summary>
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line written by any source, for hosts that report them.</summary>
        public static readonly List<string> Lines = new List<string>();
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
