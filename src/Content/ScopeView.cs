using UnityEngine;

namespace VoidGuns.Content;

/// <summary>
/// Scope zoom for the local player: the game camera's field of view narrows from 1x to the gun's ScopeZoom
/// as Blaster.Ads rises, and is restored once aiming ends.
/// </summary>
internal static class ScopeView
{
    private static Texture2D lens;
    private static float baseFov;
    private static bool zoomed;
    private static float lastFov = -1f;
    private static float lastNear = -1f;

    /// <summary>0..1: how far the current hold's magnification has come - 0 for holds without a scope zoom.</summary>
    public static float Amount
    {
        get
        {
            var blaster = Blaster.HeldLocal;
            // Below half first-person blend the view is third person, so no magnification.
            if (blaster == null || blaster.Def.ScopeZoom == null || blaster.FirstPersonBlend < 0.5f) return 0f;
            // Zoom only ramps over the middle of aiming: Ads 0.55 gives 0, 0.7 about 0.5, 0.85 and
            // above full.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.85f, blaster.Ads));
        }
    }

    /// <summary>0..1: how much of the gun to hide once the rifle is basically up.</summary>
    public static float GunHidden(Blaster blaster)
    {
        if (blaster.Def.ScopeZoom == null) return 0f;
        // Starts where the zoom ramp ends: the gun fades out between Ads 0.85 and 1.
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.85f, 1f, blaster.Ads));
    }

    /// <summary>
    /// Aiming pulls the camera's near plane in so the rifle can be looked past without clipping into the view;
    /// the old plane comes back once aiming ends, unless something else changed it in the meantime.
    /// </summary>
    private static void ApplyNear(Camera camera)
    {
        var blaster = Blaster.HeldLocal;
        if (blaster != null && blaster.Ads > 0f && blaster.FirstPersonBlend >= 0.5f)
        {
            // A plane that differs from the one last written means something else set it, so that
            // becomes the new base.
            if (!nearSet || Mathf.Abs(camera.nearClipPlane - lastNear) > 0.0001f)
                baseNear = camera.nearClipPlane;
            // Min so an already nearer plane is never pushed out.
            camera.nearClipPlane = Mathf.Min(baseNear, AimNear);
            lastNear = camera.nearClipPlane;
            nearSet = true;
            if (!nearLogged)
            {
                nearLogged = true;
                Plugin.Log.LogInfo($"Aiming: camera near plane {baseNear:0.###} m -> {Mathf.Min(baseNear, AimNear):0.###} m");
            }
        }
        else if (nearSet)
        {
            // Restored only if nobody touched the plane since it was last written.
            if (Mathf.Abs(camera.nearClipPlane - lastNear) <= 0.0001f) camera.nearClipPlane = baseNear;
            nearSet = false;
            lastNear = -1f;
        }
    }
    private const float AimNear = 0.02f;
    private static float baseNear;
    private static bool nearSet, nearLogged;

    public static void Apply()
    {
        var camera = Camera.main;
        // With no camera the state resets without restoring, since there is nothing to restore to.
        if (camera == null) { zoomed = false; nearSet = false; return; }
        ApplyNear(camera);
        float amount = Amount;
        var held = Blaster.HeldLocal;
        // ScopeZoom is floored at 1 so a value below 1 can't widen the view.
        float zoom = amount > 0f && held != null ? Mathf.Lerp(1f, Mathf.Max(1f, held.Def.ScopeZoom.Value), amount) : 1f;
        if (zoom > 1.001f)
        {
            // Remember the base so changing zoom between holds keeps the true 1x; leave the moment it's overwritten.
            if (!zoomed || Mathf.Abs(camera.fieldOfView - lastFov) > 0.01f) baseFov = camera.fieldOfView;
            // Unity's mode: vertical FOV set on one axis gives an equally magnified image on the other.
            float vertical = 2f * Mathf.Rad2Deg * Mathf.Atan(Mathf.Tan(baseFov * 0.5f * Mathf.Deg2Rad) / zoom);
            camera.fieldOfView = vertical;
            lastFov = vertical;
            zoomed = true;
        }
        else if (zoomed)
        {
            // Same rule as the near plane: another change to the FOV since the last write is kept.
            if (Mathf.Abs(camera.fieldOfView - lastFov) <= 0.01f) camera.fieldOfView = baseFov;
            zoomed = false;
            lastFov = -1f;
        }
    }

    /// <summary>
    /// The scope overlay while scoped, on the repaint pass only: a round lens with a black edge, centered on the screen at
    /// the screen height's width, black pillars beyond it on wider screens, and a crosshair with a red dot at the aim point.
    /// </summary>
    public static void Draw()
    {
        float amount = Amount;
        if (amount <= 0f || Event.current.type != EventType.Repaint) return;
        if (lens == null) lens = MakeLens(512);

        var oldColor = GUI.color;
        float height = Screen.height;
        // The lens is a square of screen height; left is the pillar width on each side, negative
        // on screens taller than wide.
        float left = (Screen.width - height) * 0.5f;
        GUI.color = new Color(1f, 1f, 1f, amount);
        GUI.DrawTexture(new Rect(left, 0f, height, height), lens);
        // Black pillars over the world beyond the sight on wider screens.
        GUI.color = new Color(0f, 0f, 0f, amount);
        // The pillars are one pixel wider than the gap so they overlap the lens edge and leave no
        // seam.
        GUI.DrawTexture(new Rect(0f, 0f, left + 1f, Screen.height), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(left + height - 1f, 0f, left + 1f, Screen.height), Texture2D.whiteTexture);

        // Crosshair over the hole: thin arms with a red dot at the aim point.
        float cx = Screen.width * 0.5f, cy = Screen.height * 0.5f;
        float radius = height * 0.46f, gap = height * 0.02f;
        float line = Mathf.Max(1f, height / 900f);
        GUI.color = new Color(0f, 0f, 0f, 0.9f * amount);
        GUI.DrawTexture(new Rect(cx - radius, cy - line * 0.5f, radius - gap, line), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(cx + gap, cy - line * 0.5f, radius - gap, line), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(cx - line * 0.5f, cy + gap, line, radius - gap), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(cx - line * 0.5f, cy - radius, line, radius - gap), Texture2D.whiteTexture);
        // Thick posts on the outer parts of the left, right and lower arms.
        float tick = line * 3f;
        GUI.DrawTexture(new Rect(cx - radius, cy - tick * 0.5f, radius * 0.45f, tick), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(cx + radius * 0.55f, cy - tick * 0.5f, radius * 0.45f, tick), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(cx - tick * 0.5f, cy + radius * 0.55f, tick, radius * 0.45f), Texture2D.whiteTexture);
        // The red aim dot at the center.
        float dot = Mathf.Max(2f, height / 360f);
        GUI.color = new Color(1f, 0.15f, 0.1f, amount);
        GUI.DrawTexture(new Rect(cx - dot * 0.5f, cy - dot * 0.5f, dot, dot), Texture2D.whiteTexture);
        GUI.color = oldColor;
    }

    /// <summary>A circular lens, clear in the middle and black at its soft edge, for the scope view.</summary>
    private static Texture2D MakeLens(int size)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[size * size];
        float center = size * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Distance from the center, 1 at the edge of the inscribed circle.
                float distance = new Vector2(x + 0.5f - center, y + 0.5f - center).magnitude / center;
                // Fully black from 0.92 outward, a steep 0.85-to-1 rim between 0.89 and 0.92, and
                // a faint vignette inside: at 0.5 it is about 0.01.
                float coverage = distance >= 0.92f ? 1f
                    : distance >= 0.89f ? Mathf.Lerp(0.85f, 1f, (distance - 0.89f) / 0.03f)
                    : Mathf.Pow(distance / 0.89f, 6f) * 0.35f;
                pixels[y * size + x] = new Color32(0, 0, 0, (byte)(coverage * 255f));
            }
        }
        texture.SetPixels32(pixels);
        texture.Apply();
        return texture;
    }
}
