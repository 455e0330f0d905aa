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
    /// Built once per session from the game's prefab and kept across scene loads; every shot clones
    /// this copy.
    /// </summary>
    private static GameObject template;
    /// <summary>
    /// Set after the first search, so a failed lookup is not repeated on every shot.
    /// </summary>
    private static bool looked;

    /// <summary>
    /// Returns false when no template exists, so the caller can fall back to the plain tracer.
    /// </summary>
    public static bool Play(Vector3 start, Vector3 end, Transform frame, GunDef gun)
    {
        GameObject template = Template();
        if ((UnityEngine.Object)template == (UnityEngine.Object)null)
            return false;

        GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(template);
        ((UnityEngine.Object)gameObject).name = "VoidGuns_KineticRound";
        // With a frame, the round is parented to it and both endpoints become local to it, so the
        // flight follows a moving ship instead of being left behind.
        if ((UnityEngine.Object)frame != (UnityEngine.Object)null)
        {
            gameObject.transform.SetParent(frame, false);
            start = frame.InverseTransformPoint(start);
            end = frame.InverseTransformPoint(end);
        }
        gameObject.transform.localPosition = start;
        // The template's local forward is the round's own travel direction,
        // so the aim direction is used as-is.
        Vector3 lhs = end - start;
        // A zero-length shot has no direction; LookRotation would complain, so identity is used.
        gameObject.transform.localRotation = lhs.sqrMagnitude > 1E-06f ? Quaternion.LookRotation(lhs) : Quaternion.identity;
        float num = Plugin.KineticRoundScale.Value * gun.RoundScale;
        Transform transform = gameObject.transform;
        Vector3 localScale;
        // The stretch lengthens the round along its travel axis only.
        localScale = new Vector3(num, num, num * Plugin.KineticRoundStretch.Value);
        transform.localScale = localScale;
        gameObject.SetActive(true);
        // Speed is floored at 20 so a low or zero setting cannot stretch a flight out or divide by
        // zero; at 20 units a second a 100-unit shot takes 5 seconds.
        gameObject.AddComponent<Flight>().Init(start, end, Mathf.Max(20f, Plugin.KineticRoundSpeed.Value * gun.ShotSpeed));
        return true;
    }

    /// <summary>The kinetic gatling's own round when it is installed.</summary>
    private static GameObject Template()
    {
        // A cached template or a finished search both return at once, so a null template stays
        // null until restart.
        if ((UnityEngine.Object)template != (UnityEngine.Object)null || looked)
            return template;
        looked = true;
        try
        {
            // Candidates are ordered turret variants first, then non-Heavy names, then by name, so
            // the same round is chosen every time.
            foreach (ResourceAssets.CompositeWeaponDataDef compositeWeaponDataDef in ResourceAssets.ResourceAssetContainer<ResourceAssets.CompositeWeaponDataContainer, Gameplay.CompositeWeapons.CompositeWeaponData, ResourceAssets.CompositeWeaponDataDef>.Instance.AssetDescriptions.Where<ResourceAssets.CompositeWeaponDataDef>((Func<ResourceAssets.CompositeWeaponDataDef, bool>)(def =>
            {
                UnityEngine.Object asset = ((ResourceAssets.ResourceAssetDef<Gameplay.CompositeWeapons.CompositeWeaponData>)def)?.Asset;
                return asset != (UnityEngine.Object)null && asset.name.IndexOf("Kinetic_Gatling", StringComparison.OrdinalIgnoreCase) >= 0;
            })).OrderBy<ResourceAssets.CompositeWeaponDataDef, int>((Func<ResourceAssets.CompositeWeaponDataDef, int>)(def => ((ResourceAssets.ResourceAssetDef<Gameplay.CompositeWeapons.CompositeWeaponData>)def).Asset.name.StartsWith("Turret_", StringComparison.OrdinalIgnoreCase) ? 0 : 1)).ThenBy<ResourceAssets.CompositeWeaponDataDef, int>((Func<ResourceAssets.CompositeWeaponDataDef, int>)(def => ((ResourceAssets.ResourceAssetDef<Gameplay.CompositeWeapons.CompositeWeaponData>)def).Asset.name.IndexOf("Heavy", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)).ThenBy<ResourceAssets.CompositeWeaponDataDef, string>((Func<ResourceAssets.CompositeWeaponDataDef, string>)(def => ((ResourceAssets.ResourceAssetDef<Gameplay.CompositeWeapons.CompositeWeaponData>)def).Asset.name)).ToList<ResourceAssets.CompositeWeaponDataDef>())
            {
                UnityEngine.Object asset = ((ResourceAssets.ResourceAssetDef<Gameplay.CompositeWeapons.CompositeWeaponData>)compositeWeaponDataDef).Asset.Data?.ProjectileElement?.Asset;
                // The projectile element may be a GameObject or a component on one; both are
                // accepted.
                GameObject gameObject = asset as GameObject ?? (asset as Component)?.gameObject;
                if (!((UnityEngine.Object)gameObject == (UnityEngine.Object)null))
                {
                    template = Strip(gameObject);
                    Plugin.Log.LogInfo((object)("Kinetic rounds: " + ((UnityEngine.Object)gameObject).name + " from " + ((UnityEngine.Object)((ResourceAssets.ResourceAssetDef<Gameplay.CompositeWeapons.CompositeWeaponData>)compositeWeaponDataDef).Asset).name + "; visuals: " + string.Join(", ", template.GetComponentsInChildren<Component>(true).Select<Component, string>((Func<Component, string>)(c => ((object)c).GetType().Name)).Distinct<string>())));
                    return template;
                }
            }
            Plugin.Log.LogWarning((object)"Kinetic rounds: no kinetic gatling projectile found; using the plain tracer");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning((object)string.Format("Kinetic rounds: {0}", (object)ex));
            // Any failure leaves no template and, because the search is marked done, is logged
            // only once.
            template = (GameObject)null;
        }
        return template;
    }

    /// <summary>
    /// Clones the prefab under an inactive holder so none of its scripts run Awake or OnEnable
    /// while they are being removed.
    /// </summary>
    private static GameObject Strip(GameObject prefab)
    {
        GameObject gameObject1 = new GameObject("VoidGuns_KineticRoundHolder");
        gameObject1.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad((UnityEngine.Object)gameObject1);
        GameObject go = UnityEngine.Object.Instantiate<GameObject>(prefab, gameObject1.transform);
        ((UnityEngine.Object)go).name = "VoidGuns_KineticRoundTemplate";
        // Scripts go first, since they may depend on the joints, bodies and colliders removed
        // after them.
        foreach (MonoBehaviour monoBehaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            UnityEngine.Object.DestroyImmediate((UnityEngine.Object)monoBehaviour);
        // Joints must go before Rigidbodies, which they require.
        foreach (UnityEngine.Object component in go.GetComponentsInChildren<Joint>(true))
            UnityEngine.Object.DestroyImmediate(component);
        foreach (UnityEngine.Object component in go.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.DestroyImmediate(component);
        foreach (UnityEngine.Object component in go.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(component);
        foreach (UnityEngine.Object light in go.GetComponentsInChildren<Light>(true))
            UnityEngine.Object.DestroyImmediate(light);
        List<MeshFilter> list = go.GetComponentsInChildren<MeshFilter>(true).Where<MeshFilter>((Func<MeshFilter, bool>)(m => (UnityEngine.Object)m.sharedMesh != (UnityEngine.Object)null)).ToList<MeshFilter>();
        // Non-round meshes lose their renderer only when some elongated piece exists; otherwise
        // everything is kept so the round is never invisible.
        if (list.Any<MeshFilter>(IsRound))
        {
            foreach (MeshFilter meshFilter in list.Where<MeshFilter>((Func<MeshFilter, bool>)(m => !IsRound(m))))
            {
                Plugin.Log.LogInfo((object)string.Format("Kinetic rounds: dropped the round glow {0} ({1})", (object)((UnityEngine.Object)meshFilter).name, (object)meshFilter.sharedMesh.bounds.size));
                UnityEngine.Object.DestroyImmediate((UnityEngine.Object)((Component)meshFilter).GetComponent<MeshRenderer>());
            }
        }
        foreach (UnityEngine.Object particleSystemRenderer in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            Plugin.Log.LogInfo((object)("Kinetic rounds: particles " + ((UnityEngine.Object)particleSystemRenderer).name));
        // Trails are scaled by the global setting only, as their width does not follow the
        // transform scale; the per-gun factor applies to the transform alone.
        float num = Plugin.KineticRoundScale.Value;
        foreach (TrailRenderer component in go.GetComponentsInChildren<TrailRenderer>(true))
        {
            component.widthMultiplier *= num;
            // Trails are capped at 0.12 seconds so a long game trail does not linger behind a
            // short flight.
            component.time = Mathf.Min(component.time, 0.12f);
        }
        foreach (ParticleSystem component in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = component.main;
            // Hierarchy scaling lets particles follow the round's transform scale and stretch.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
        foreach (Renderer component in go.GetComponentsInChildren<Renderer>(true))
            component.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Unparented and deactivated before the holder is destroyed, so the template survives
        // while the holder's Destroy is deferred.
        go.transform.SetParent((Transform)null, false);
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad((UnityEngine.Object)go);
        UnityEngine.Object.Destroy((UnityEngine.Object)gameObject1);
        return go;
    }

    /// <summary>
    /// A mesh piece counts as the round when it is elongated: its longest side
    /// is over 2.5 times its shortest.
    /// </summary>
    internal static bool IsRound(MeshFilter m)
    {
        Vector3 b = Vector3.Scale(m.sharedMesh.bounds.size, ((Component)m).transform.lossyScale);
        float num = Mathf.Max(new float[3] { b.x, b.y, b.z });
        // The shortest side is floored at 0.0001 so a flat mesh does not divide by zero; a 0.1 by
        // 0.1 by 0.3 piece gives 3 and counts.
        float minDimension = Mathf.Max(0.0001f, Mathf.Min(b.x, Mathf.Min(b.y, b.z)));
        return num / minDimension > 2.5f;
    }

    private sealed class Flight : MonoBehaviour
    {
        private Vector3 from;
        private Vector3 to;
        private float duration;
        private float age;
        /// <summary>
        /// Negative means still flying; from 0 it counts the fade time after arrival.
        /// </summary>
        private float fade = -1f;

        public void Init(Vector3 start, Vector3 end, float speed)
        {
            this.from = start;
            this.to = end;
            // At least 0.02 seconds, so a shot with equal ends still lasts a frame or two.
            this.duration = Mathf.Max(0.02f, Vector3.Distance(start, end) / speed);
        }

        private void Update()
        {
            if ((double)this.fade >= 0.0)
            {
                this.fade += Time.deltaTime;
                if ((double)this.fade > 0.35)
                    UnityEngine.Object.Destroy((UnityEngine.Object)((Component)this).gameObject);
            }
            else
            {
                this.age += Time.deltaTime;
                float t = Mathf.Clamp01(this.age / this.duration);
                ((Component)this).transform.localPosition = Vector3.Lerp(this.from, this.to, t);
                // On arrival, renderers other than trails are hidden and particles stop emitting,
                // so trails and live particles can die out over 0.35 seconds before the object is
                // destroyed.
                if ((double)t < 1.0)
                    return;
                foreach (Renderer componentsInChild in ((Component)this).GetComponentsInChildren<Renderer>())
                {
                    if (!(componentsInChild is TrailRenderer))
                        componentsInChild.enabled = false;
                }
                foreach (ParticleSystem componentsInChild in ((Component)this).GetComponentsInChildren<ParticleSystem>())
                    componentsInChild.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                this.fade = 0.0f;
            }
        }
    }
}
