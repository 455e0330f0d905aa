/*
 * Puts a small unlit red sphere under a gun model and keeps it at the position and size from the
 * gun's definition. Add builds the sphere, removes its collider, gives it one material shared by
 * every dot, and applies the definition at once. Update reapplies it each frame; when Add was
 * given no definition, Update takes it from a Blaster above the dot.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace VoidGuns.Content;

/// <summary>
/// The laser guide's red dot, on its own: an unlit red sphere placed and sized from the gun's definition.
/// </summary>
internal sealed class RedDot : MonoBehaviour
{
    private static Material? material;
    private GunDef? gun;

    public static void Add(Transform model, GunDef gun)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = "VoidGuns_RedDot";
        // Removed at once so the dot never takes part in physics.
        Object.DestroyImmediate(go.GetComponent<Collider>());
        // Same layer as the model, so layer-based camera culling treats the dot like the gun.
        go.layer = model.gameObject.layer;
        go.transform.SetParent(model, false);
        var renderer = go.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = Material();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        go.AddComponent<RedDot>().gun = gun;
        go.GetComponent<RedDot>().Apply();
    }

    private static Material Material()
    {
        if (material == null)
        {
            material = new Material(Shader.Find("HDRP/Unlit"));
            material.name = "VoidGuns_RedDot";
            // Keeps the shared material alive through unused-asset cleanup.
            material.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var red = new Color(1f, 0.08f, 0.05f);
            material.SetColor("_UnlitColor", red);
            material.SetColor("_EmissiveColor", red * 6f);
            material.SetFloat("_EmissiveExposureWeight", 0.7f);
        }
        return material;
    }

    private void Apply()
    {
        // Without a RedDot position the transform is left as it is.
        if (gun?.RedDot == null) return;
        transform.localPosition = gun.RedDot.Value;
        // With no size set the scale is 0.0016; a size of 0.0001 is raised to 0.0002.
        transform.localScale = Vector3.one * Mathf.Max(0.0002f, gun.RedDotSize?.Value ?? 0.0016f);
    }

    private void Update()
    {
        if (gun == null)
        {
            var blaster = GetComponentInParent<Blaster>();
            gun = blaster != null ? blaster.Def : null;
        }
        Apply();
    }
}
