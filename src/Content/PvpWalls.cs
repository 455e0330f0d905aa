/*
 * Builds an invisible box of six collider walls around the PvP arena stations, and sends the local
 * player back to a spawn point after they stay outside it. Ensure measures each arena's main body
 * with MainExtent, which takes percentiles over the renderer bounds that Parts yields. It then
 * adds each arena's spawn points, pads the result by the configured margins, and parents the walls
 * to the first arena so they move with it. CheckLocal tests the player's position, in that arena's
 * local space, against the same stored box. Ensure rebuilds only when the set of arena objects
 * changes.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using CG.Game.Player;
using CG.Client.Audio;
using System;
using Object = UnityEngine.Object;
using System.Linq;

namespace VoidGuns.Content;


internal static class PvpWalls
{
    /// <summary>
    /// Each slab sits entirely outside the box, so the whole inside of the box stays free to move
    /// in.
    /// </summary>
    const float Thickness = 6f;

    public static ConfigEntry<float> SideMargin;
    public static ConfigEntry<float> TopMargin;
    public static ConfigEntry<float> FloorMargin;
    public static ConfigEntry<float> TeamArenaDistance;

    /// <summary>
    /// The arena the walls hang from; CheckLocal acts only when it is given this one.
    /// </summary>
    static Transform walled;
    /// <summary>
    /// The arenas' instance IDs joined in order; an equal key means the current walls still fit.
    /// </summary>
    static string walledKey;
    static GameObject holder;
    /// <summary>
    /// The padded box, in the first arena's local space.
    /// </summary>
    static Bounds box;

    const float OutsideGrace = 3f;   // seconds outside the arena before forced back to a spawn
    static float outsideSince = -1f; // Time.time since the player stepped outside; -1 = inside
    static float nextReturn;         // cooldown after a forced return, so the walls do not yank you back

    public static void Bind(ConfigFile config)
    {
        SideMargin = config.Bind("PvP", "WallMargin", 12f, "Room between the arena and its side walls (m).");
        TopMargin = config.Bind("PvP", "CeilingMargin", 20f, "Room between the arena's top and the ceiling (m).");
        FloorMargin = config.Bind("PvP", "FloorMargin", 2f, "Room under the arena's lowest part before the floor (m): stops people going under it.");
        TeamArenaDistance = config.Bind("PvP", "TeamArenaDistance", 150f, "Team Deathmatch: distance between the two arenas' centres (m).");
        ConfigUpgrade.Raise(TeamArenaDistance, 260f);
        ConfigUpgrade.Raise(TeamArenaDistance, 180f);
    }

    public static Bounds Box => box;

    /// Only the station itself, not whole-hull structures that belong around it (The Spark's Matryoshka),
    /// and never a runaway particle bound (Covenant Train's aurora). Backdrops stay outside the walls.
    public static IEnumerable<Renderer> Parts(Transform arena)
    {
        foreach (var renderer in arena.GetComponentsInChildren<Renderer>())
        {
            if (renderer is ParticleSystemRenderer || renderer is LineRenderer || renderer is TrailRenderer) continue;
            if (!renderer.enabled) continue;
            var bounds = renderer.bounds;
            if (bounds.size.sqrMagnitude < 0.0001f) continue;
            if ((bounds.center - arena.position).sqrMagnitude > 1500f * 1500f) continue;
            yield return renderer;
        }
    }

    /// Walls are built round the stations themselves.
    public static void Ensure(IReadOnlyList<Transform> arenas, float arenaAge)
    {
        // The key changes when any arena object is replaced, added or reordered.
        string key = string.Join(",", arenas.Select(a => a.GetInstanceID()));
        if (key == walledKey) return;
        // Returning before storing the key lets a later call build the walls once the arena is at
        // least 10 s old.
        if (arenaAge < 10f) return;
        walledKey = key;

        Transform play = arenas[0];
        walled = play;
        Bounds? enclosing = null;
        // The first point starts a zero-size box, so the origin is never pulled in the way a
        // default Bounds would pull it in.
        void Add(Vector3 frameLocal)
        {
            if (!enclosing.HasValue) { enclosing = new Bounds(frameLocal, Vector3.zero); return; }
            var b = enclosing.Value;
            b.Encapsulate(frameLocal);
            enclosing = b;
        }

        for (int i = 0; i < arenas.Count; i++)
        {
            var arena = arenas[i];
            // Only the real station's main body, from percentiles. Covenant Train has a huge
            // soft glow that would otherwise blow the walls out to kilometres.
            var main = MainExtent(arena);
            // The bits of c choose the corner: bit 0 picks x, bit 1 picks y, bit 2 picks z, so c =
            // 5 gives (max.x, min.y, max.z). Each corner is moved from its own arena's space into
            // the first arena's, so an arena placed beside the first one widens the same box.
            for (int c = 0; c < 8; c++)
            {
                var corner = new Vector3(
                    (c & 1) == 0 ? main.min.x : main.max.x,
                    (c & 2) == 0 ? main.min.y : main.max.y,
                    (c & 4) == 0 ? main.min.z : main.max.z);
                Add(play.InverseTransformPoint(arena.TransformPoint(corner)));
            }
            // Each spawn point adds a 6 m cube around itself, so spawns near an arena's edge still
            // land inside the walls.
            foreach (var point in PvpMaps.SpawnsOf(i))
            {
                var p = play.InverseTransformPoint(arena.TransformPoint(new Vector3(point[0], point[1], point[2])));
                Add(p - Vector3.one * 3f);
                Add(p + Vector3.one * 3f);
            }
        }
        var extent = enclosing ?? new Bounds(Vector3.zero, Vector3.one * 20f);
        float margin = SideMargin.Value;
        // The side margin pads x and z, the floor margin pads below and the ceiling margin pads
        // above; with the defaults, a 100×40×100 body becomes 124×62×124.
        extent.SetMinMax(extent.min - new Vector3(margin, FloorMargin.Value, margin), extent.max + new Vector3(margin, TopMargin.Value, margin));
        box = extent;

        // Any earlier holder is destroyed first, so only one set of walls exists.
        if (holder != null) Object.Destroy(holder);
        holder = new GameObject("VoidGuns_ArenaWalls");
        var staticLayer = LayerMask.NameToLayer("StaticPlatform");
        // Falls back to layer 10 when no StaticPlatform layer is defined.
        holder.layer = staticLayer >= 0 ? staticLayer : 10;
        holder.transform.SetParent(play, false); // follows the hull as it moves; walls ARE the boundary
        var center = extent.center;
        var ext = extent.extents;
        // The x walls extend one thickness past both ends in y and z, and the y walls do the same
        // in z, so edges and corners overlap with no gaps; the z walls fit between them.
        AddWall(holder, center + Vector3.right * (ext.x + Thickness / 2f), new Vector3(Thickness, extent.size.y + 2 * Thickness, extent.size.z + 2 * Thickness));
        AddWall(holder, center - Vector3.right * (ext.x + Thickness / 2f), new Vector3(Thickness, extent.size.y + 2 * Thickness, extent.size.z + 2 * Thickness));
        AddWall(holder, center + Vector3.up * (ext.y + Thickness / 2f), new Vector3(extent.size.x, Thickness, extent.size.z + 2 * Thickness));
        AddWall(holder, center - Vector3.up * (ext.y + Thickness / 2f), new Vector3(extent.size.x, Thickness, extent.size.z + 2 * Thickness));
        AddWall(holder, center + Vector3.forward * (ext.z + Thickness / 2f), new Vector3(extent.size.x, extent.size.y, Thickness));
        AddWall(holder, center - Vector3.forward * (ext.z + Thickness / 2f), new Vector3(extent.size.x, extent.size.y, Thickness));
        Plugin.Log.LogInfo($"PvP arena walls: a {extent.size} m box round {arenas.Count} arena(s)");
    }

    internal static Bounds MainExtent(Transform arena)
    {
        var mins = new List<Vector3>();
        var maxs = new List<Vector3>();
        foreach (var renderer in Parts(arena))
        {
            var bounds = renderer.bounds;
            var mn = bounds.min; var mx = bounds.max;
            var lo = Vector3.positiveInfinity; var hi = Vector3.negativeInfinity;
            for (int c = 0; c < 8; c++)
            {
                var corner = new Vector3((c & 1) == 0 ? mn.x : mx.x, (c & 2) == 0 ? mn.y : mx.y, (c & 4) == 0 ? mn.z : mx.z);
                // All 8 corners are taken into arena space because a rotated arena would otherwise
                // skew the world-aligned bounds.
                var p = arena.InverseTransformPoint(corner);
                lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
            }
            mins.Add(lo); maxs.Add(hi);
        }
        var result = new Bounds(Vector3.zero, Vector3.one * 20f);
        if (mins.Count > 0)
        {
            // The 3rd and 97th percentiles drop outliers on each axis: with 34 parts the low index
            // is round(0.03×33) = 1 and the high index is round(0.97×33) = 32, so the single most
            // extreme part at each end is ignored.
            var lowCorner = new Vector3(Percentile(mins, 0, 0.03f), Percentile(mins, 1, 0.03f), Percentile(mins, 2, 0.03f));
            var highCorner = new Vector3(Percentile(maxs, 0, 0.97f), Percentile(maxs, 1, 0.97f), Percentile(maxs, 2, 0.97f));
            // Low and high come from separate lists and can cross on an axis, so Min and Max keep
            // the bounds valid.
            result.SetMinMax(Vector3.Min(lowCorner, highCorner), Vector3.Max(lowCorner, highCorner));
        }
        return result;
    }

    static float Percentile(List<Vector3> values, int axis, float q)
    {
        var sorted = values.Select(v => v[axis]).OrderBy(v => v).ToList();
        // q picks a rounded index into the sorted values, clamped to the list's range.
        return sorted[Mathf.Clamp(Mathf.RoundToInt(q * (sorted.Count - 1)), 0, sorted.Count - 1)];
    }

    static void AddWall(GameObject holder, Vector3 center, Vector3 size)
    {
        // The colliders all sit on the one holder, whose local space matches the arena's, so the
        // box's centre and size can be used unchanged.
        var col = holder.AddComponent<BoxCollider>();
        col.center = center;
        col.size = size;
    }

    public static void CheckLocal(Transform arena)
    {
        var me = LocalPlayer.Instance;
        // Only the walled arena is checked, and a player who is dead or sitting out a bomb round
        // counts as inside.
        bool gameplay = walled == arena && me != null && !me.IsDead && !PvpBomb.SittingOut;
        bool outside = gameplay && !box.Contains(arena.InverseTransformPoint(me.transform.position));
        if (!outside) { outsideSince = -1f; return; }
        // The first outside check only starts the timer.
        if (outsideSince < 0f) { outsideSince = Time.time; return; }
        // A return happens after 3 s outside, and at most once every 5 s; getting back inside the
        // box resets the timer.
        if (Time.time - outsideSince < OutsideGrace || Time.time < nextReturn) return;
        nextReturn = Time.time + 5f;
        outsideSince = -1f;
        Plugin.Log.LogInfo("PvP: outside the arena; back to a spawn point");
        PvpMaps.Respawn();
    }
}
