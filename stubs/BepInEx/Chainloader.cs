using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

// Stand-in for BepInEx's chainloader: loads each plug-in DLL from the profile's plugins folder,
// reads its [BepInPlugin] and adds the plug-in component to a GameObject so Awake runs. VoidManager
// (which hooks the chainloader in the game) then registers the plug-in's parts.
namespace BepInEx.Bootstrap
{
    /// <summary>Loads the plug-ins of a profile.</summary>
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        private static GameObject managerObject;

        /// <summary>Loads every plug-in DLL below the profile's plugins folder.</summary>
        public static void LoadAll()
        {
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly assembly = Assembly.LoadFrom(dll);
                foreach (Type type in assembly.GetTypes())
                {
                    if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.IsAbstract) continue;
                    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (metadata == null) continue;
                    Load(type, metadata, dll);
                }
            }
        }

        private static void Load(Type type, BepInPlugin metadata, string location)
        {
            if (managerObject == null)
            {
                managerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(managerObject);
            }
            var info = new PluginInfo { Metadata = metadata, Location = location };
            Console.WriteLine($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
            BaseUnityPlugin.Pending = info;
            try { managerObject.AddComponent(type); }
            finally { BaseUnityPlugin.Pending = null; }
            PluginInfos[metadata.GUID] = info;
            VoidManager.Registry.Register(type.Assembly);
        }
    }
}
