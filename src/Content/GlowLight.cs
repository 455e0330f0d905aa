using System;
using System.Reflection;
using UnityEngine;

namespace VoidGuns.Content;

// Makes point lights for the shots and for glowing projectiles.
// Under the HD Render Pipeline a light also gets HDRP's own data
// component, with its intensity set in lumens.
internal static class GlowLight
{
    private static Type hdType;
    private static MethodInfo setIntensity;
    private static object lumen;
    private static bool looked;
    private static bool warned;

    // Finds HDRP's light classes in the game's assemblies.
    private static void Look()
    {
        if (looked) return;
        // The search runs once, even if it fails, so each light doesn't search again.
        looked = true;
        try
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // HDRP is found by name, so a game without it needs no reference to it.
                hdType = assembly.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData");
                if (hdType == null) continue;
                var unitType = assembly.GetType("UnityEngine.Rendering.HighDefinition.LightUnit");
                // Without the unit type only the data component is added, and intensities fall
                // back to the plain light.
                if (unitType == null) break;
                lumen = Enum.Parse(unitType, "Lumen");
                setIntensity = hdType.GetMethod("SetIntensity", new[] { typeof(float), unitType });
                break;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Glow lights: HDRP light data not found ({e.Message})");
        }
        Plugin.Log.LogInfo($"Glow lights: {(hdType != null ? "HDRP" : "plain")} lights{(setIntensity != null ? ", lumens" : "")}");
    }

    // A point light without shadows on a game object. The plain light's
    // intensity is the lumens over a hundred.
    public static Light Add(GameObject on, Color color, float range, float lumens)
    {
        Look();
        try
        {
            var point = on.AddComponent<Light>();
            point.type = LightType.Point;
            point.color = color;
            point.range = range;
            point.shadows = LightShadows.None;
            // For example 500 lumens give the plain light an intensity of 5.
            point.intensity = lumens / 100f;
            if (hdType != null)
            {
                // The data component is reused if the object already has one, so there is never a
                // second.
                var data = on.GetComponent(hdType) ?? on.AddComponent(hdType);
                if (setIntensity != null) setIntensity.Invoke(data, new object[] { lumens, lumen });
            }
            return point;
        }
        catch (Exception e)
        {
            // Only the first failure is logged so many projectiles don't flood the log.
            if (!warned)
            {
                warned = true;
                Plugin.Log.LogWarning($"Glow lights: couldn't add one ({e.Message}); projectiles glow without lighting their surroundings");
            }
            return null;
        }
    }

    // Sets a light's brightness in lumens.
    public static void Set(Light light, float lumens)
    {
        if (light == null) return;
        // The plain value is kept in step with the HDRP value so either pipeline shows the change.
        light.intensity = lumens / 100f;
        if (hdType != null && setIntensity != null)
        {
            var data = light.GetComponent(hdType);
            // A failed HDRP call is ignored and the light keeps its plain intensity.
            if (data != null) try { setIntensity.Invoke(data, new object[] { lumens, lumen }); } catch { }
        }
    }
}
