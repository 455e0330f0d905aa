using System;
using System.Collections.Generic;
using System.Linq;

// Stand-in for the Unity engine's resource loading: assets live under paths in one registry
// (the game registers its templates there when it loads); loads go through ResourcesAPI, which
// can be patched.
namespace UnityEngine
{
    public class ResourcesAPI
    {
        internal static readonly Dictionary<string, Object> Registry = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static ResourcesAPI ActiveAPI { get; } = new ResourcesAPI();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected internal virtual Object Load(string path, Type systemTypeInstance)
        {
            if (path == null || !Registry.TryGetValue(path, out Object found) || !found) return null;
            if (systemTypeInstance == null || systemTypeInstance.IsInstanceOfType(found)) return found;
            return found is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance) ? go.GetComponent(systemTypeInstance) : null;
        }
    }

    public static class Resources
    {
        /// <summary>Puts an asset at a path, as the game's build does.</summary>
        public static void Register(string path, Object asset) => ResourcesAPI.Registry[path] = asset;

        public static Object Load(string path) => ResourcesAPI.ActiveAPI.Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance) => ResourcesAPI.ActiveAPI.Load(path, systemTypeInstance);
        public static T Load<T>(string path) where T : Object => (T)ResourcesAPI.ActiveAPI.Load(path, typeof(T));

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => o).ToArray();
    }
}
