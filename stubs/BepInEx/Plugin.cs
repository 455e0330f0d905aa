using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

// Stand-in for BepInEx (the plug-in loader): the plug-in base class, its attributes and the
// profile's paths. The loader that fills them is Bootstrap/Chainloader.
namespace BepInEx
{
    /// <summary>Names a plug-in to the loader.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    /// <summary>Another plug-in that must load first.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    /// <summary>What the loader knows of a loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>The base of every plug-in: the component the loader adds, with its config and log.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Set by the loader just before the component is added, so Awake sees it.</summary>
        internal static PluginInfo Pending;

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = Pending ?? new PluginInfo { Metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)) };
            Info.Instance = this;
            Logger = new ManualLogSource(Info.Metadata?.Name ?? GetType().Name);
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, (Info.Metadata?.GUID ?? GetType().Name) + ".cfg"), true);
        }
    }

    /// <summary>The profile's folders, set by the loader from the profile it starts in.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath => System.IO.Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => System.IO.Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Points every path at the BepInEx folder of a profile.</summary>
        public static void SetProfile(string profileDir)
        {
            BepInExRootPath = System.IO.Path.Combine(profileDir, "BepInEx");
            System.IO.Directory.CreateDirectory(ConfigPath);
            System.IO.Directory.CreateDirectory(PluginPath);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log that prints to the console.</summary>
    public class ManualLogSource
    {
        /// <summary>Every line logged by any source, for the host and tests to read.</summary>
        public static event Action<string, string> Logged;

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.WriteLine(line);
            Logged?.Invoke(level, line);
        }
    }
}
