/*
 * Spawns a purely visual copy of a kinetic gatling projectile and flies it from a shot's start to
 * its end. Template searches the weapon data once for a matching projectile, and Strip clones it
 * with its scripts, physics, colliders and lights removed; the result is cached for later calls.
 * Play instantiates that template, aims, scales and parents it, then attaches Flight. Flight moves
 * the round over a time derived from distance and speed, hides it on arrival and destroys it after
 * a short fade. When no template exists, Play returns false so the caller can draw its plain
 * tracer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace VoidGuns.Content;

/// <summary>
/// Render-only: the kinetic gatling's own round (taken from the game's kinetic
/// gatling projectile prefab, its gameplay components stripped), flown along the
/// shot in place of the plain tracer.
/// </summary>
internal static class KineticRound
{
    /// <summary>
    /// Cached stripped template; it survives scene loads because Strip marks it DontDestroyOnLoad.
    /// </summary>
    private static GameObject template;
    /// <summary>
    /// Set on the first search, so a failed search is never repeated and Play keeps returning
    /// false.
    /// </summary>
    private static bool looked;

    public static bool Play(Vector3 start, Vector3 end, Transform frame, GunDef gun)
    {
        GameObject template = Template();
        if (template == null)
            return false;

        // The template is inactive, so this clone also starts inactive until it is set up and
        // activated below.
        GameObject gameObject = UnityEngine.Object.Instantiate(template);
        gameObject.name = "VoidGuns_KineticRound";
        if (frame != null)
        {
            // Parenting to the frame and converting both points into its local space lets the
            // round move with the frame; Flight works in localPosition, so both points must be in
            // the parent's space.
            gameObject.transform.SetParent(frame, false);
            start = frame.InverseTransformPoint(start);
            end = frame.InverseTransformPoint(end);
        }
        gameObject.transform.localPosition = start;
        // The template's local forward is the round's own travel direction,
        // so the aim direction is used as-is.
        Vector3 direction = end - start;
        // Guards a zero-length shot, for which LookRotation has no direction.
        gameObject.transform.localRotation = direction.sqrMagnitude > 1E-06f ? Quaternion.LookRotation(direction) : Quaternion.identity;
        // Example: KineticRoundScale 1.5 and RoundScale 2 give 3; with a stretch of 4 the local
        // scale is (3, 3, 12).
        float scale = Plugin.KineticRoundScale.Value * gun.RoundScale;
        // The stretch lengthens the round along its travel axis only.
        gameObject.transform.localScale = new Vector3(scale, scale, scale * Plugin.KineticRoundStretch.Value);
        gameObject.SetActive(true);
        // Speed is floored at 20: a config speed of 100 times ShotSpeed 0.1 gives 10, raised to
        // 20, so a 40-unit shot takes 2 seconds.
        gameObject.AddComponent<Flight>().Init(start, end, Mathf.Max(20f, Plugin.KineticRoundSpeed.Value * gun.ShotSpeed));
        return true;
    }

    /// <summary>The kinetic gatling's own round when it is installed.</summary>
    private static GameObject Template()
    {
        // After the first call this returns either the cached template or null, without searching
        // again.
        if (template != null || looked)
            return template;
        looked = true;
        try
        {
            // Candidates are assets whose names contain Kinetic_Gatling, ordered with names
            // starting Turret_ first, then non-Heavy before Heavy, then by name. Example:
            // Turret_Kinetic_Gatling, Turret_Kinetic_Gatling_Heavy, Kinetic_Gatling_Heavy. The
            // first candidate with a usable projectile wins.
            foreach (ResourceAssets.CompositeWeaponDataDef compositeWeaponDataDef in ResourceAssets.ResourceAssetContainer<ResourceAssets.CompositeWeaponDataContainer, Gameplay.CompositeWeapons.CompositeWeaponData, ResourceAssets.CompositeWeaponDataDef>.Instance.AssetDescriptions.Where(def =>
            {
                UnityEngine.Object asset = def?.Asset;
                return asset != null && asset.name.IndexOf("Kinetic_Gatling", StringComparison.OrdinalIgnoreCase) >= 0;
            }).OrderBy(def => def.Asset.name.StartsWith("Turret_", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(def => def.Asset.name.IndexOf("Heavy", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0).ThenBy(def => def.Asset.name).ToList())
            {
                UnityEngine.Object asset = compositeWeaponDataDef.Asset.Data?.ProjectileElement?.Asset;
                // The projectile element may be a GameObject or a component on one; either way its
                // GameObject is used.
                GameObject gameObject = asset as GameObject ?? (asset as Component)?.gameObject;
                if (gameObject != null)
                {
                    template = Strip(gameObject);
                    // Logs the distinct component types that remain after stripping.
                    Plugin.Log.LogInfo("Kinetic rounds: " + gameObject.name + " from " + compositeWeaponDataDef.Asset.name + "; visuals: " + string.Join(", ", template.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name).Distinct()));
                    return template;
                }
            }
            Plugin.Log.LogWarning("Kinetic rounds: no kinetic gatling projectile found; using the plain tracer");
        }
        catch (Exception ex)
        {
            // Any exception leaves looked set and template null, so the plain tracer is used for
            // the rest of the session.
            Plugin.Log.LogWarning(string.Format("Kinetic rounds: {0}", ex));
            template = null;
        }
        return template;
    }

    private static GameObject Strip(GameObject prefab)
    {
        GameObject holder = new GameObject("VoidGuns_KineticRoundHolder");
        // The holder is inactive, so the clone made under it never runs the Awake or OnEnable of
        // its scripts before they are removed.
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        GameObject go = UnityEngine.Object.Instantiate(prefab, holder.transform);
        go.name = "VoidGuns_KineticRoundTemplate";
        // DestroyImmediate is used so each later GetComponentsInChildren query no longer sees
        // removed parts. Joints go before Rigidbodies because a Joint depends on its Rigidbody.
        foreach (MonoBehaviour monoBehaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            UnityEngine.Object.DestroyImmediate(monoBehaviour);
        foreach (UnityEngine.Object component in go.GetComponentsInChildren<Joint>(true))
            UnityEngine.Object.DestroyImmediate(component);
        foreach (UnityEngine.Object component in go.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.DestroyImmediate(component);
        foreach (UnityEngine.Object component in go.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(component);
        foreach (UnityEngine.Object light in go.GetComponentsInChildren<Light>(true))
            UnityEngine.Object.DestroyImmediate(light);
        List<MeshFilter> meshFilters = go.GetComponentsInChildren<MeshFilter>(true).Where(m => m.sharedMesh != null).ToList();
        // Only when at least one piece is elongated do the other pieces lose their renderers; if
        // none is elongated, every mesh is kept.
        if (meshFilters.Any(IsRound))
        {
            foreach (MeshFilter meshFilter in meshFilters.Where(m => !IsRound(m)))
            {
                Plugin.Log.LogInfo(string.Format("Kinetic rounds: dropped the round glow {0} ({1})", meshFilter.name, meshFilter.sharedMesh.bounds.size));
                UnityEngine.Object.DestroyImmediate(meshFilter.GetComponent<MeshRenderer>());
            }
        }
        foreach (UnityEngine.Object particleSystemRenderer in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            Plugin.Log.LogInfo("Kinetic rounds: particles " + particleSystemRenderer.name);
        // Trails take the scale value read at strip time, so later changes to KineticRoundScale,
        // and any gun's RoundScale, do not reach the cached trails. Their lifetime is capped at
        // 0.12 s.
        float scale = Plugin.KineticRoundScale.Value;
        foreach (TrailRenderer component in go.GetComponentsInChildren<TrailRenderer>(true))
        {
            component.widthMultiplier *= scale;
            component.time = Mathf.Min(component.time, 0.12f);
        }
        foreach (ParticleSystem component in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = component.main;
            // Hierarchy scaling makes particles follow the local scale that Play sets.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
        foreach (Renderer component in go.GetComponentsInChildren<Renderer>(true))
            component.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Detaching to the root is required for DontDestroyOnLoad, and it lets the holder be
        // destroyed without taking the template with it.
        go.transform.SetParent(null, false);
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        UnityEngine.Object.Destroy(holder);
        return go;
    }

    /// <summary>
    /// A mesh piece counts as the round when it is elongated: its longest side
    /// is over 2.5 times its shortest.
    /// </summary>
    internal static bool IsRound(MeshFilter m)
    {
        // lossyScale includes parent scales; here the piece sits under the unscaled holder.
        Vector3 b = Vector3.Scale(m.sharedMesh.bounds.size, m.transform.lossyScale);
        float maxDimension = Mathf.Max(b.x, b.y, b.z);
        // The smallest side is floored at 0.0001 so flat meshes do not divide by zero. Examples:
        // sides (0.1, 0.1, 0.5) give a ratio of 5 and count; (0.2, 0.2, 0.3) give 1.5 and do not;
        // a flat (1, 1, 0) quad gives 10000 and counts.
        float minDimension = Mathf.Max(0.0001f, Mathf.Min(b.x, Mathf.Min(b.y, b.z)));
        return maxDimension / minDimension > 2.5f;
    }

    /// <summary>
    /// Moves the round linearly in local space, then fades it out and destroys it.
    /// </summary>
    private sealed class Flight : MonoBehaviour
    {
        private Vector3 from;
        private Vector3 to;
        private float duration;
        private float age;
        /// <summary>
        /// A value of -1 means the round is still flying; 0 or more counts the seconds since it
        /// arrived.
        /// </summary>
        private float fade = -1f;

        public void Init(Vector3 start, Vector3 end, float speed)
        {
            from = start;
            to = end;
            // Example: a 40-unit flight at speed 200 takes 0.2 s. The 0.02 s floor keeps a
            // zero-length shot from dividing by zero in Update.
            duration = Mathf.Max(0.02f, Vector3.Distance(start, end) / speed);
        }

        private void Update()
        {
            if (fade >= 0f)
            {
                fade += Time.deltaTime;
                // Destroying 0.35 s after arrival gives trails and already emitted particles time
                // to fade.
                if (fade > 0.35f)
                    UnityEngine.Object.Destroy(gameObject);
            }
            else
            {
                age += Time.deltaTime;
                float t = Mathf.Clamp01(age / duration);
                transform.localPosition = Vector3.Lerp(from, to, t);
                if (t < 1f)
                    return;
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
                {
                    // Trails stay enabled so they can fade on their own; every other renderer is
                    // hidden at the end point.
                    if (!(renderer is TrailRenderer))
                        renderer.enabled = false;
                }
                foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>())
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                fade = 0f;
            }
        }
    }
}
