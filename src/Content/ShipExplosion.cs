using System.Linq;
using ResourceAssets;
using UnityEngine;

namespace VoidGuns.Content;

/// <summary>
/// The Warden's death is the game's own ship burst - the HOLLOW ships' OrbitObjectDeathEffect, found from any HOLLOW ship
/// description and instantiated at the Warden and sized to it.
/// </summary>
internal static class ShipExplosion
{
    private static GameObject prefab;
    private static bool looked;

    public static bool Spawn(Vector3 at, Quaternion rotation, float radius)
    {
        Find();
        if (prefab == null) return false;
        var instance = Object.Instantiate(prefab, at, rotation);
        // The effect's VFX binders are sized to the radius.
        foreach (var binder in instance.GetComponentsInChildren<Component>(true).Where(c => c != null && c.GetType().Name == "OrbitObjectVFXPropertyBinder"))
            binder.GetType().GetMethod("Initialize", new[] { typeof(float) })?.Invoke(binder, new object[] { radius });
        return true;
    }

    private static void Find()
    {
        // Looked up only once; if nothing was found, Spawn returns false every time and callers
        // use their own bursts.
        if (looked) return;
        looked = true;
        // The HOLLOW ships carry the same burst - the Interceptor's first, as the best match for the Warden's size.
        var ships = ResourceAssetContainer<CloneStarObjectContainer, CG.AbstractCloneStarObject, CloneStarObjectDef>.Instance.AssetDescriptions
            .Where(d => d?.Asset is CG.Space.SpaceCraft && d.Asset.name.IndexOf("HOLLOW", System.StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(d => d.Asset.name.StartsWith("Interceptor_HOLLOW") ? 0 : 1).ToList();
        foreach (var description in ships)
        {
            var effect = description.Asset.GetComponentInChildren<VFX.OrbitObjectDeathEffect>(true);
            // The first death VFX entry with a prefab; ships without one are skipped.
            var candidate = effect?.DeathVfxPrefabs?.FirstOrDefault(v => v != null && v.Prefab != null)?.Prefab;
            if (candidate == null) continue;
            prefab = candidate;
            Plugin.Log.LogInfo($"Ship explosion: {candidate.name} (from {description.Asset.name})");
            return;
        }
        Plugin.Log.LogWarning("Ship explosion: no HOLLOW ship's death effect found; the Warden explodes in bursts");
    }
}
