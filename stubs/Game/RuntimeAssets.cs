using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Stand-in for the game's runtime asset loading: the service that loads the game's assets when a
// session starts (the plug-in waits on it to register its guns), and the register of assets added
// at runtime.
namespace RuntimeAssets
{
    public class RuntimeAssetLoadingService
    {
        /// <summary>Raised for each loading step, so the game can fill its containers.</summary>
        public static event System.Action Loading;

        /// <summary>Loads the game's assets, a step a frame.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public IEnumerator Initialize()
        {
            Loading?.Invoke();
            yield return null;
        }
    }
}

namespace CG
{
    public enum SessionModificationEffect { DoNothing, AllDrops }

    public class RuntimeAssetInfo
    {
        public string Name;
        public string DisplayName;
    }

    /// <summary>The assets registered at runtime, with how they take part in a session.</summary>
    public class RuntimeAssetsRegister
    {
        public static RuntimeAssetsRegister Instance { get; } = new RuntimeAssetsRegister();
        public readonly Dictionary<GUIDUnion, (GameObject Asset, SessionModificationEffect Effect, RuntimeAssetInfo Info)> Assets = new Dictionary<GUIDUnion, (GameObject, SessionModificationEffect, RuntimeAssetInfo)>();

        public void RegisterAsset(GUIDUnion guid, GameObject asset, SessionModificationEffect effect, RuntimeAssetInfo info)
            => Assets[guid] = (asset, effect, info);
    }
}
