/*
 * Keeps a PvP arena clear for play. Each Tick switches off the arena's ping markers and shows its
 * occluded sections. On the master client, or when offline, it also deletes chests, loose items
 * and stray orbit objects near the arena during a 60-second window that is timed per arena. Two
 * pieces of static state last across calls: the occlusion controllers already handled and the time
 * each arena was first seen. InArena decides arena membership by walking clone-star containers
 * against pinned arena GUIDs, and a Harmony prefix uses it to stop loot areas spawning inside
 * arenas.
 */
using System.Collections.Generic;
using System.Linq;
using CG;
using CG.Graphics;
using CG.Network;
using CG.Objects;
using CG.Server.Game.Loot;
using CG.Space;
using Gameplay.Loot;
using HarmonyLib;
using Photon.Pun;
using UI.Ping;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VoidGuns.Content
{
    internal static class PvpArenaCleanup
    {
        /// <summary>
        /// Lowercase substrings tested against each lowercased component type name in Dump, so a
        /// type matches when any of them appears anywhere in its name.
        /// </summary>
        private static readonly string[] Suspects = { "objective", "mission", "quest", "marker", "terminal", "ping", "download", "interact", "lever", "switch", "loot", "chest", "spawner", "scenario", "flow", "hack", "data" };
        /// <summary>
        /// Rebuilt at the start of every cleanup pass in Tick, so a value from an earlier arena
        /// never carries over.
        /// </summary>
        private static Bounds bounds;

        /// <summary>
        /// Controllers ShowOccluded has already handled, so each is toggled only once; destroyed
        /// entries are pruned after every pass.
        /// </summary>
        private static readonly HashSet<SpaceObjectOcclusionController> shown = new HashSet<SpaceObjectOcclusionController>();
        /// <summary>
        /// Keyed by arena transform and never cleared here, so the 60-second window counts from the
        /// first master-side Tick for that arena and does not restart.
        /// </summary>
        private static readonly Dictionary<Transform, float> firstSeen = new();

        // Every peer switches off the arena's pings and occlusion overlays. Only the master client (or an offline game) removes loot:
        // world chests, loose items and other objects inside a bound around the arena, during the first 60 seconds after the arena is first seen.
        public static void Tick(Transform arena)
        {
            var pings = 0;
            foreach (var ping in arena.GetComponentsInChildren<PingableItem>(true))
            {
                if (ping.enabled)
                {
                    ping.enabled = false;
                    pings++;
                }
            }
            if (pings > 0) Plugin.Log.LogInfo($"PvP arena: {pings} ping marker(s) switched off");

            ShowOccluded(arena);

            // A non-master client inside a room stops here. Offline, InRoom is false, so the
            // cleanup still runs.
            if (PhotonNetwork.IsMasterClient == false && PhotonNetwork.InRoom) return;

            // On first sight the out variable is set to now as well, so the first call measures 0
            // elapsed seconds.
            if (firstSeen.TryGetValue(arena, out var since) == false) firstSeen[arena] = since = Time.time;
            if (Time.time - since > 60f) return;

            // For example, with no wall meshes the 20-unit cube grows by 30 to a 50-unit cube,
            // which reaches 25 units from the centre on each axis, because Expand adds its amount
            // to the size.
            bounds = new Bounds(arena.position, Vector3.one * 20f);

            foreach (var mesh in PvpWalls.Parts(arena)) bounds.Encapsulate(mesh.bounds);
            bounds.Expand(30f);

            // Nothing within 100 units of our Ship is removed.
            var ship = Anchors.Ship;
            // Compares squared distances (10000) to avoid a square root. With no Ship, every
            // position counts as clear.
            bool ClearOfShip(Vector3 p) => ship == null || (p - ship.position).sqrMagnitude > 100f * 100f;

            var chests = 0;
            foreach (var chest in Object.FindObjectsOfType<TreasureChest>())
            {
                if (bounds.Contains(chest.transform.position) && ClearOfShip(chest.transform.position))
                {
                    ObjectFactory.DestroyCloneStarObject(chest);
                    chests++;
                }
            }

            // Loose items: uncarried ones clear of the Ship, or ones held by a carrier inside an arena. Blasters are left alone.
            var items = 0;
            foreach (var item in Object.FindObjectsOfType<CarryableObject>())
            {
                if (item.GetComponent<Blaster>() != null) continue;
                // Carried items are removed only when the carrier is a Component inside an arena;
                // the Ship distance check applies only to uncarried items.
                if (bounds.Contains(item.transform.position) && (item.Carrier == null ? ClearOfShip(item.transform.position) : item.Carrier is Component carrierComponent && InArena(carrierComponent)))
                {
                    ObjectFactory.DestroyCloneStarObject(item);
                    items++;
                }
            }

            // Other objects: anything not part of this arena, the Ship, another arena or a player.
            var looted = new List<string>();
            foreach (var item in Object.FindObjectsOfType<OrbitObject>())
            {
                var itemTransform = item.transform;

                // Ancestors of the arena are skipped too, since destroying one would take the
                // arena with it.
                if (itemTransform == arena || itemTransform.IsChildOf(arena) || arena.IsChildOf(itemTransform)) continue;
                if (ship != null && (itemTransform == ship || itemTransform.IsChildOf(ship))) continue;
                if (PvpMaps.Arenas.Any(a => a != null && (itemTransform == a || itemTransform.IsChildOf(a) || a.IsChildOf(itemTransform)))) continue;
                // Chests and carryables are skipped because the earlier loops already handled them
                // under their own rules.
                if (InArena(item) || item is CarryableObject or TreasureChest || item.GetComponentInParent<CG.Game.Player.Player>() != null) continue;
                if (bounds.Contains(itemTransform.position) == false || ClearOfShip(itemTransform.position) == false) continue;
                looted.Add(item.name);
                ObjectFactory.DestroyCloneStarObject(item);
            }

            if (chests + items + looted.Count > 0) Plugin.Log.LogInfo($"PvP arena cleared: {chests} chest(s), {items} loose item(s), {looted.Count} other object(s)" + (looted.Count > 0 ? " (" + string.Join(", ", looted) + ")" : ""));
        }

        // Switches the arena's occlusion controllers to their shown state once, turns off their trigger volumes and disables them.
        private static void ShowOccluded(Transform arena)
        {
            var shownNow = 0;
            foreach (var occlusion in arena.GetComponentsInChildren<SpaceObjectOcclusionController>(true))
            {
                // The null test also catches controllers Unity has already destroyed.
                if (occlusion == null || shown.Contains(occlusion)) continue;
                var traverse = Traverse.Create(occlusion);
                // When the private renderer array is unset, it is filled from the MeshRenderers
                // under the "renderers" object before Toggle runs.
                if (traverse.Field<MeshRenderer[]>("_renderersToDisable").Value == null)
                {
                    var geometry = traverse.Field<GameObject>("renderers").Value;
                    if (geometry != null) traverse.Field<MeshRenderer[]>("_renderersToDisable").Value = geometry.GetComponentsInChildren<MeshRenderer>(true);
                }
                // Traverse reaches private members by name; this calls the one-bool Toggle
                // overload with true.
                traverse.Method("Toggle", new System.Type[] { typeof(bool) }).GetValue(true);

                // The trigger volumes would flip the overlay back as players pass.
                foreach (var field in new[] { "enterTriggers", "exitTriggers" })
                {
                    // A missing trigger list is treated as empty.
                    foreach (var trigger in traverse.Field<List<BoxCollider>>(field).Value ?? new List<BoxCollider>())
                    {
                        if (trigger != null) trigger.enabled = false;
                    }
                }
                occlusion.enabled = false;
                shown.Add(occlusion);
                shownNow++;
            }
            // Destroyed controllers compare equal to null through Unity's overloaded equality, so
            // they drop out here.
            shown.RemoveWhere(c => c == null);
            if (shownNow > 0) Plugin.Log.LogInfo($"PvP arena: {shownNow} hidden section(s) shown for good");
        }

        /// <summary>
        /// Returns true when the component's nearest clone-star object, or any clone-star ancestor,
        /// has a ContainerGuid matching a pinned arena entry. The GUID list is rebuilt on every
        /// call, and an empty list means false.
        /// </summary>
        public static bool InArena(Component component)
        {
            var arenas = PvpMaps.PinEntries().Select(entry => new GUIDUnion(entry.Item1)).ToList();
            if (arenas.Count == 0 || component == null) return false;

            var node = component.GetComponentInParent<AbstractCloneStarObject>();
            while (node != null)
            {
                if (arenas.Contains(node.ContainerGuid)) return true;
                // The search starts from the parent transform because GetComponentInParent
                // includes the node itself and would find it again.
                node = node.transform.parent == null ? null : node.transform.parent.GetComponentInParent<AbstractCloneStarObject>();
            }
            return false;
        }

        // Logging-only diagnostics: objective-like components under the arena, and anything damageable in it.
        public static string Dump(Transform arena)
        {
            var counts = new Dictionary<string, (int Count, string Example)>();
            foreach (var component in arena.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;
                var typeName = component.GetType().Name;
                var key = typeName.ToLowerInvariant();
                if (Suspects.Any(s => key.Contains(s)) == false) continue;
                // Counts matches per exact type name and keeps the GameObject name of the first
                // match as the example.
                counts[typeName] = counts.TryGetValue(typeName, out var seen) ? (seen.Count + 1, seen.Example) : (1, component.gameObject.name);
            }

            Plugin.Log.LogInfo($"PvP arena parts (objective-like):\n" + string.Join("\n", counts.OrderByDescending(c => c.Value.Count).Select(c => $"  {c.Key} x{c.Value.Count} (e.g. {c.Value.Example})")));

            // Damageables on the arena's root transform are excluded.
            var damageables = arena.GetComponentsInChildren<CG.Space.IDamageable>(true).OfType<Component>().Where(c => c.transform != arena).Select(c => c.GetType().Name + " on " + c.gameObject.name).ToList();
            Plugin.Log.LogInfo($"PvP arena damageable parts ({damageables.Count}):\n  " + string.Join("\n  ", damageables));

            // The summary names at most six type names, ordered by count.
            return $"{counts.Count} objective-like part types logged (top: {string.Join(", ", counts.OrderByDescending(c => c.Value.Count).Take(6).Select(c => c.Key))})";
        }
    }

    // Loot areas inside an arena spawn nothing.
    [HarmonyPatch(typeof(LootArea), "SpawnLoot")]
    internal static class LootAreaSpawnPatch
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original SpawnLoot; returning true lets it
        /// run.
        /// </summary>
        private static bool Prefix(LootArea __instance)
        {
            if (PvpArenaCleanup.InArena(__instance) == false) return true;
            Plugin.Log.LogInfo($"PvP arena: no loot in {__instance.name}");
            return false;
        }
    }
}
