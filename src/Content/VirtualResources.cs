using System;
using System.Collections.Generic;
using HarmonyLib;
using ResourceAssets;
using UnityEngine;

namespace VoidGuns.Content
{
    // Load paths under our own prefix, each leading to an asset registered here: a load of such a
    // path gets that asset (or, for a component type, the component on a registered GameObject).
    internal static class VirtualResources
    {
        private const string Prefix = "VoidGuns/";
        private static readonly Dictionary<string, UnityEngine.Object> Assets = new Dictionary<string, UnityEngine.Object>();

        // One asset, its own path and its guid registered at it.
        public static void Add(GUIDUnion guid, UnityEngine.Object asset)
        {
            // The path comes from the asset's name, so two assets with one name share a path and
            // the later replaces the earlier.
            string path = Prefix + asset.name;
            Assets[path] = asset;
            ResourcePaths.Instance.SetPath(guid, path);
        }

        // True when the path is one of ours; the result is the asset there when it is, or can be
        // turned into, the asked type, else null.
        public static bool TryLoad(string path, Type type, out UnityEngine.Object result)
        {
            result = null;
            if (path == null || !path.StartsWith(Prefix, StringComparison.Ordinal) || !Assets.TryGetValue(path, out UnityEngine.Object found))
            {
                return false;
            }
            // A null type takes the asset as it is.
            if (type == null || type.IsInstanceOfType(found))
            {
                result = found;
            }
            else if (found is GameObject go && typeof(UnityEngine.Component).IsAssignableFrom(type))
            {
                result = go.GetComponent(type);
            }
            // Still true even when result stays null: a path of ours never falls through to the
            // game's own loader.
            return true;
        }
    }

    // Resource loads of our own paths are answered from VirtualResources; all others go on as usual.
    [HarmonyPatch(typeof(UnityEngine.ResourcesAPI), "Load", new Type[] { typeof(string), typeof(Type) })]
    internal static class ResourcesLoadPatch
    {
        // __0 and __1 are the path and type of Load(string, Type); returning false skips the
        // original call and uses __result.
        private static bool Prefix(string __0, Type __1, ref UnityEngine.Object __result)
        {
            if (VirtualResources.TryLoad(__0, __1, out UnityEngine.Object asset))
            {
                __result = asset;
                return false;
            }
            return true;
        }
    }
}
