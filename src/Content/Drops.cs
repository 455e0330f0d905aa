/*
 * Host-side loot for kills: alloy pickups, shield cells and guns, along with the visuals the
 * pickups show. All pickups spawned here take ids from one counter, and shield cells travel
 * through the same pickup call as alloys, encoded as a negative amount. The visual builders load
 * the game's alloy model or make their materials once, on first use, and reuse them for every
 * later pickup. ConfigUpgrade is a separate helper that moves settings still holding an old
 * shipped value over to the current default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace VoidGuns.Content
{
    // Moves a setting that an earlier build left behind at its shipped value. BepInEx only
    // writes a default into the file when the setting doesn't exist yet, so a field that once
    // shipped with that value never gets corrected afterwards.
    internal static class ConfigUpgrade
    {
        public static void Raise<T>(this ConfigEntry<T> entry, T earlierDefault)
        {
            // Only a value still equal to the earlier default is moved, so a user's own choice
            // stays. With an earlier default of 0.1 and a new one of 0.2, a stored 0.1 becomes 0.2
            // and a stored 0.15 is kept.
            if (EqualityComparer<T>.Default.Equals(entry.Value, earlierDefault) &&
                !EqualityComparer<T>.Default.Equals(entry.Value, (T)entry.DefaultValue))
                entry.Value = (T)entry.DefaultValue;
        }
    }

    internal static class Drops
    {
        /// <summary>
        /// Incremented by every spawn below, so pickups from this session get increasing ids
        /// starting at 1.
        /// </summary>
        static int nextId = 1;

        public static void HostSpawnAlloys(Vector3 at, int amount)
        {
            if (amount <= 0) return;
            AlloyPickup.HostSpawn(nextId++, -1, Anchors.ToLocal(-1, at), amount);
        }

        // Negative amounts mean shield cells, by tier.
        public static void HostSpawnShieldCell(Vector3 at, int tier)
        {
            // The tier is clamped, so the encoded amount is always -1 or -2; tier 0 gives a tier 1
            // cell and tier 5 gives tier 2.
            AlloyPickup.HostSpawn(nextId++, -1, Anchors.ToLocal(-1, at), -Mathf.Clamp(tier, 1, 2));
        }

        // Spawns the gun of the given kind; any other kind gives the Point.
        public static bool HostSpawnGun(string kind, Vector3 at)
        {
            var def = kind == "rifle" ? GunDefs.Rifle : kind == "rifle-kinetic" ? GunDefs.RifleKinetic :
                      kind == "sniper" ? GunDefs.Sniper : kind == "sniper-kinetic" ? GunDefs.SniperKinetic :
                      kind == "revolver" ? GunDefs.Revolver : GunDefs.Point;
            // An unknown kind falls back to the Point, but if that gun's template isn't loaded
            // nothing is spawned and false is returned.
            if (def?.Template == null) return false;
            CG.Network.ObjectFactory.InstantiateSpaceObjectByGUID(def.Guid, at, UnityEngine.Random.rotation, null);
            return true;
        }

        public static void HostOnKilled(Enemy enemy)
        {
            // Turrets and enemies with an unset kind drop nothing.
            if (enemy == null || enemy.Kind == default(EnemyKind) || enemy.Kind == EnemyKind.Turret) return;

            var anchor = Anchors.Resolve(enemy.AnchorId);
            // Drops settle along the anchor's up axis, or world up when the anchor can't be
            // resolved.
            Vector3 up = anchor != null ? anchor.up : Vector3.up;
            Vector3 at = enemy.WorldPosition;
            // Settle the drop just above the floor under the body.
            if (Physics.Raycast(at, -up, out var ground, 4f, Enemies.SightMask, QueryTriggerInteraction.Ignore))
                at = ground.point + up * 0.35f;

            int min = Mathf.Max(0, Plugin.AlloyMin.Value);
            // Random.Range with ints excludes its maximum, so the +1 makes AlloyMax inclusive, and
            // Max keeps the range valid when AlloyMax is below AlloyMin: with min 2 and max 5 the
            // amount is 2 to 5; with max 1 it is always 2.
            int amount = UnityEngine.Random.Range(min, Mathf.Max(min, Plugin.AlloyMax.Value) + 1);
            if (amount > 0)
                AlloyPickup.HostSpawn(nextId++, enemy.AnchorId, Anchors.ToLocal(enemy.AnchorId, at), amount);

            // Titans and wardens drop shield cells twice as often.
            float factor = enemy.Kind == EnemyKind.Titan || enemy.Kind == EnemyKind.Warden ? 2f : 1f;
            float roll = UnityEngine.Random.value;
            // One roll against cumulative thresholds. With HeavyDrop 0.05, MediumDrop 0.15 and a
            // titan's factor of 2: roll below 0.1 gives tier 2, below 0.4 gives tier 1, otherwise
            // no cell.
            int tier = roll < PersonalShield.HeavyDrop.Value * factor ? 2
                : roll < (PersonalShield.HeavyDrop.Value + PersonalShield.MediumDrop.Value) * factor ? 1 : 0;
            if (tier > 0)
            {
                // The cell is placed 0.6 units sideways in the floor plane so it doesn't overlap
                // the alloys.
                Vector3 beside = at + Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, up).normalized * 0.6f;
                AlloyPickup.HostSpawn(nextId++, enemy.AnchorId, Anchors.ToLocal(enemy.AnchorId, beside), -tier);
                Plugin.Log.LogInfo(Enemies.NameOf(enemy.Kind) + " " + enemy.Id + " dropped a " + PersonalShield.NameOf(tier) + " cell");
            }

            bool big = enemy.Kind == EnemyKind.Trooper || enemy.Kind == EnemyKind.Titan;
            // Troopers and titans use the big-weapon chance and may drop a sniper or rifle; every
            // other enemy can only start from the Point.
            if (UnityEngine.Random.value < (big ? Plugin.BigWeaponDropChance.Value : Plugin.WeaponDropChance.Value))
            {
                float pick = UnityEngine.Random.value;
                GunDef gun = GunDefs.Point;
                if (big)
                {
                    // Shares are cumulative and a missing template falls through: with sniper
                    // share 0.3 and rifle share 0.4, pick 0.2 gives the sniper, or the rifle if
                    // the sniper isn't loaded; pick 0.8 gives the Point.
                    if (pick < Plugin.SniperDropShare.Value && GunDefs.Sniper?.Template != null) gun = GunDefs.Sniper;
                    else if (pick < Plugin.SniperDropShare.Value + Plugin.RifleDropShare.Value && GunDefs.Rifle?.Template != null) gun = GunDefs.Rifle;
                }

                // Half the time the kinetic variant instead, when it is there.
                if (UnityEngine.Random.value < 0.5f)
                {
                    // The Point's kinetic counterpart is the Revolver.
                    var kinetic = gun == GunDefs.Sniper ? GunDefs.SniperKinetic : gun == GunDefs.Rifle ? GunDefs.RifleKinetic : GunDefs.Revolver;
                    if (kinetic?.Template != null) gun = kinetic;
                }

                if (gun?.Template != null)
                {
                    CG.Network.ObjectFactory.InstantiateSpaceObjectByGUID(gun.Guid, at + up * 0.25f, UnityEngine.Random.rotation, null);
                    Plugin.Log.LogInfo(Enemies.NameOf(enemy.Kind) + " " + enemy.Id + " dropped a " + gun.Name);
                }
            }
        }
    }

    // The alloy pickup's looks: the game's own alloy model with a glow, or a crystal when the
    // model can't be found.
    internal static class AlloyVisual
    {
        /// <summary>
        /// Find runs once per session; after a failed search every alloy uses the crystal.
        /// </summary>
        static bool searched;
        static Material fallback;
        /// <summary>
        /// Each mesh with its glowing material copies and its pose relative to the model root.
        /// </summary>
        static readonly List<(Mesh mesh, Material[] materials, Matrix4x4 local)> parts = new List<(Mesh mesh, Material[] materials, Matrix4x4 local)>();

        public static Transform Create(Transform parent, int amount)
        {
            Find();
            var root = new GameObject("Alloy").transform;
            root.SetParent(parent, false);
            // Ten percent larger per alloy beyond the first, capped at three extra: amount 1 gives
            // 1.0 times AlloyScale, 3 gives 1.2, 10 gives 1.3.
            float scale = Plugin.AlloyScale.Value * (1f + 0.1f * Mathf.Min(amount - 1, 3));

            if (parts.Count > 0)
            {
                foreach (var (mesh, materials, local) in parts)
                {
                    var piece = new GameObject("Piece");
                    piece.transform.SetParent(root, false);
                    // Column 3 of the matrix holds the translation; rotation and scale are read
                    // from the same matrix.
                    piece.transform.localPosition = local.GetColumn(3);
                    piece.transform.localRotation = local.rotation;
                    piece.transform.localScale = local.lossyScale;
                    piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = piece.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = materials;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                // The size is applied at the root so every piece keeps its arrangement from the
                // model.
                root.localScale = Vector3.one * scale;
                return root;
            }

            // One material is shared by all crystals and created on first use.
            if (fallback == null)
            {
                var glow = new Color(1f, 0.72f, 0.25f);
                fallback = new Material(Shader.Find("HDRP/Unlit"));
                fallback.name = "VoidGuns_Alloy"; fallback.hideFlags = HideFlags.DontUnloadUnusedAsset;
                fallback.SetColor("_UnlitColor", glow);
                fallback.SetColor("_EmissiveColor", glow * 5f);
            }

            var crystal = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(crystal.GetComponent<Collider>());
            crystal.GetComponent<MeshRenderer>().sharedMaterial = fallback;
            crystal.transform.SetParent(root, false);
            // Grows with the amount up to 4: amount 1 gives 0.14, 4 or more gives 0.23, stretched
            // 1.6 times in height.
            float size = 0.11f + 0.03f * Mathf.Min(amount, 4);
            crystal.transform.localScale = new Vector3(size, size * 1.6f, size);
            crystal.transform.localRotation = Quaternion.Euler(45f, 0f, 45f);
            return root;
        }

        static void Find()
        {
            if (searched) return;
            searched = true;

            var carryables = ResourceAssets.CarryableContainer.Instance;
            // An exact name match is preferred; any asset whose name starts with Item_Alloy is the
            // fallback.
            var def = carryables.AssetDescriptions.FirstOrDefault(d => d?.Asset != null && d.Asset.name == "Item_Alloy_01")
                   ?? carryables.AssetDescriptions.FirstOrDefault(d => d?.Asset != null && d.Asset.name.StartsWith("Item_Alloy"));
            if (def == null)
            {
                Plugin.Log.LogWarning("Alloy pickup: the game's alloy model wasn't found; using a crystal");
                return;
            }

            var model = def.Asset.transform;
            // Multiplying by the model's inverse root matrix gives each renderer's pose relative
            // to the model, independent of where the asset itself sits.
            var toModel = model.worldToLocalMatrix;
            // The glow is fixed when the copies are made, so later changes to AlloyGlow don't
            // reach them.
            var glow = new Color(1f, 0.6f, 0.2f) * Plugin.AlloyGlow.Value;
            foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null || !renderer.enabled) continue;

                // Null slots stay null so the material array still lines up with the mesh's
                // submeshes.
                var materials = renderer.sharedMaterials.Select(m =>
                {
                    if (m == null) return null;
                    var copy = new Material(m);
                    copy.name = m.name + "_VoidGunsGlow";
                    copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    copy.SetColor("_EmissiveColor", glow);
                    copy.SetFloat("_EmissiveExposureWeight", 1f);
                    return copy;
                }).ToArray();
                parts.Add((filter.sharedMesh, materials, toModel * renderer.transform.localToWorldMatrix));
            }
            Plugin.Log.LogInfo("Alloy pickup model: " + def.Asset.name + " (" + parts.Count + " parts)");
        }
    }

    // The shield cell's looks: a glowing core in a dark ring, larger for tier 2.
    internal static class ShieldCellVisual
    {
        static Material core, ring;

        public static Transform Create(Transform parent, int tier)
        {
            // Both materials are made together, so testing the core alone is enough.
            if (core == null)
            {
                var glow = new Color(0.35f, 0.75f, 1f);
                core = new Material(Shader.Find("HDRP/Unlit"));
                core.name = "VoidGuns_ShieldCell"; core.hideFlags = HideFlags.DontUnloadUnusedAsset;
                core.SetColor("_UnlitColor", glow);
                core.SetColor("_EmissiveColor", glow * 8f);

                ring = new Material(Shader.Find("HDRP/Lit"));
                ring.name = "VoidGuns_ShieldCellRing"; ring.hideFlags = HideFlags.DontUnloadUnusedAsset;
                ring.SetColor("_BaseColor", new Color(0.12f, 0.13f, 0.16f));
                ring.SetFloat("_Metallic", 0.9f);
                ring.SetFloat("_Smoothness", 0.6f);
            }

            var root = new GameObject("ShieldCell").transform;
            root.SetParent(parent, false);
            // Tier 2 and above is about 40% larger: 0.34 against 0.24.
            float size = tier >= 2 ? 0.34f : 0.24f;

            Part(PrimitiveType.Sphere, root, Vector3.zero, Vector3.one * size, core);
            // A ring around the core; tier 2 gets a second one across it.
            Part(PrimitiveType.Cylinder, root, Vector3.zero, new Vector3(size * 1.5f, size * 0.12f, size * 1.5f), ring);
            // The second ring is turned 90 degrees about X so it stands across the first.
            if (tier >= 2)
                Part(PrimitiveType.Cylinder, root, Vector3.zero, new Vector3(size * 1.5f, size * 0.12f, size * 1.5f), ring)
                    .localRotation = Quaternion.Euler(90f, 0f, 0f);

            return root;
        }

        /// <summary>
        /// Builds one primitive without a collider or shadow, so the pickup's visuals don't take
        /// part in physics.
        /// </summary>
        static Transform Part(PrimitiveType type, Transform parent, Vector3 at, Vector3 scale, Material material)
        {
            var part = GameObject.CreatePrimitive(type);
            UnityEngine.Object.Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(parent, false);
            part.transform.localPosition = at;
            part.transform.localScale = scale;
            var renderer = part.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return part.transform;
        }
    }
}
