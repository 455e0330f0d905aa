using System;
using System.Collections.Generic;
using System.Linq;
using CG;
using CG.Client.Ship;
using CG.Client.Ship.Interactions;
using CG.Client.UserData;
using CG.Game;
using CG.Objects;
using HarmonyLib;
using Newtonsoft.Json;
using Opsive.UltimateCharacterController.Objects.CharacterAssist;
using ResourceAssets;
using UI.Core;
using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>
    /// Builds the guns at runtime: clone the base carryable, swap the model
    /// for ours, add the Blaster brain, and register everything that makes a
    /// carryable real - the ResourceAssets route, the save system, the
    /// fabricator entry, the purchase list, character IK and context info.
    /// </summary>
    internal static class GunAssets
    {
        /// <summary>Point's structures.</summary>
        public static GUIDUnion PointBlasterGuid => GunDefs.Point.Guid;
        public static string PointBlasterName => GunDefs.Point.Name;
        public static GameObject Template => GunDefs.Point.Template;

        static void Build(GameObject template, GunModel model, GunDef gun)
        {
            Transform root = template.transform;

            // The base model, and anything else visual the base carried. Hidden,
            // not destroyed.
            foreach (Renderer r in template.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;
            foreach (ParticleSystem ps in template.GetComponentsInChildren<ParticleSystem>(true))
                ps.gameObject.SetActive(false);
            foreach (Light l in template.GetComponentsInChildren<Light>(true))
                l.enabled = false;

            var pivot = new GameObject("VoidGuns_Model");
            pivot.transform.SetParent(root, false);
            pivot.layer = template.layer;
            pivot.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
            pivot.AddComponent<MeshRenderer>().sharedMaterials = model.Materials;

            var muzzle = new GameObject("VoidGuns_Muzzle").transform;
            muzzle.SetParent(pivot.transform, false);
            muzzle.localPosition = model.Muzzle;

            if (gun.RedDot != null)
                RedDot.Add(pivot.transform, gun);

            // Every box collider the base carried is refitted over the new mesh.
            // A non-box gets left alone rather than guessed at.
            Bounds box = model.Bounds;
            foreach (Collider c in template.GetComponentsInChildren<Collider>(true))
            {
                // Triggers are skipped because they are not the physical shape, and refitting them
                // would change what they detect rather than what the gun bumps into.
                if (c.isTrigger) continue;
                if (c is BoxCollider bc)
                {
                    // Maps a point from the pivot's space into the collider's own transform space,
                    // so the mesh bounds line up even when the collider sits on a child with its
                    // own offset, rotation or scale.
                    Matrix4x4 onBase = bc.transform.worldToLocalMatrix * pivot.transform.localToWorldMatrix;
                    Vector3 center = onBase.MultiplyPoint3x4(box.center);
                    Vector3 size = onBase.MultiplyVector(box.size);
                    bc.center = center;
                    // A rotation in the transform can turn axes negative in the mapped size, and a
                    // box size must be positive, so each axis takes its absolute value.
                    bc.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
                }
                else
                    Plugin.Log.LogInfo("Blaster: kept the base's " + c.GetType().Name + " on " + c.name);
            }

            // The base's tags are cleared.
            Traverse.Create(template.GetComponent<CarryableObject>())
                .Field<Gameplay.Tags.CsTag[]>("csTags").Value = new Gameplay.Tags.CsTag[0];

            Grabbable grabbable = template.GetComponent<Grabbable>();
            // Overwritten on every Build. Every gun clones the same base, so the value each time
            // is that base's grip, and ApplyHold below then changes the grabbable but not this
            // value.
            baseCarryingOffset = grabbable.CarryingOffset;
            baseHoldRotation = grabbable.UseOverrideHoldingAngle
                ? Quaternion.Euler(grabbable.OverrideHoldingAngle) : Quaternion.identity;
            Plugin.Log.LogInfo("Blaster base carry: offset " + grabbable.CarryingOffset + ", hold angle "
                + (grabbable.UseOverrideHoldingAngle ? grabbable.OverrideHoldingAngle.ToString() : "none"));

            // The base grip must be read before ApplyHold overwrites the grabbable.
            ApplyHold(grabbable, gun);
            // Taken only from the first gun built, so every gun measures from the base's own
            // targets and never from the targets another gun has already moved.
            if (ikRest.Count == 0)
                RecordIKTargets(template);
            if (Plugin.HandIK.Value)
                ApplyIK(template.transform, gun);

            Blaster brain = template.AddComponent<Blaster>();
            brain.Muzzle = muzzle;
            brain.DefId = gun.Id;
        }

        /// <summary>
        /// Read the base's AbilityIKTargets in object-local terms. Captured at
        /// Build, so it is the base's own and never where one gun left it.
        /// </summary>
        static void RecordIKTargets(GameObject template)
        {
            Transform root = template.transform;
            foreach (AbilityIKTarget ik in template.GetComponentsInChildren<AbilityIKTarget>(true))
            {
                string goal = ik.Goal.ToString();
                ikRest[ik.name] = new IKRest
                {
                    Hand = goal.Contains("Hand"), Right = goal.Contains("Right"),
                    Position = root.InverseTransformPoint(ik.transform.position),
                    Rotation = Quaternion.Inverse(root.rotation) * ik.transform.rotation,
                };
                Plugin.Log.LogInfo("Blaster IK target " + ik.name + " (" + goal + ") at " + ikRest[ik.name].Position);
            }
            if (ikRest.Count == 0) Plugin.Log.LogInfo("Blaster: the base carryable has no hand IK targets");
        }

        /// <summary>
        /// Move the handholds. The base targets are carried into the new gun's
        /// local space with the change in grip; hand targets take the positions
        /// and rotations set on the gun instead.
        /// </summary>
        public static void ApplyIK(Transform root, GunDef gun)
        {
            // When the base has no hand targets, nothing is moved.
            if (ikRest.Count == 0) return;
            // The change between the base grip and the gun's grip.
            Matrix4x4 oldGrip = Matrix4x4.TRS(baseCarryingOffset, baseHoldRotation, Vector3.one);
            Quaternion holdRot = Quaternion.Euler(gun.HoldAngle.Value);
            Matrix4x4 newGrip = Matrix4x4.TRS(baseCarryingOffset + gun.HoldOffsetAdjust.Value,
                                              holdRot, Vector3.one);
            // Takes a point held in the base grip's frame into the new grip's frame. Applied to an
            // untouched target, it keeps the hand at the same place relative to the character.
            // With a zero offset adjustment and the same angle, the result is the identity.
            Matrix4x4 carry = newGrip.inverse * oldGrip;
            // This is the rotation-only part of the same change, used on target rotations because
            // the matrix carries no rotation for them.
            Quaternion rotCarry = Quaternion.Inverse(holdRot) * baseHoldRotation;

            foreach (AbilityIKTarget ik in root.GetComponentsInChildren<AbilityIKTarget>(true))
            {
                // Targets added after the recording, or renamed since, have no rest entry and keep
                // their place.
                if (!ikRest.TryGetValue(ik.name, out IKRest rest)) continue;
                Vector3 pos = carry.MultiplyPoint3x4(rest.Position);
                Quaternion rot = rotCarry * rest.Rotation;

                if (rest.Hand)
                {
                    // Named on the gun instead - and per hand.
                    pos = rest.Right ? gun.RightHandPosition.Value : gun.LeftHandPosition.Value;
                    // The configured rotation is applied on top of the carried rotation, while the
                    // configured position replaces the carried position outright.
                    rot = Quaternion.Euler(rest.Right ? gun.RightHandRotation.Value : gun.LeftHandRotation.Value) * rot;
                }
                ik.transform.position = root.TransformPoint(pos);
                ik.transform.rotation = root.rotation * rot;
            }
        }

        /// <summary>The carrying offset for this gun: the base's plus the gun's adjustment.</summary>
        public static Vector3 CarryingOffset(GunDef gun) => baseCarryingOffset + gun.HoldOffsetAdjust.Value;

        /// <summary>The grip's offset and angle.</summary>
        public static void ApplyHold(Grabbable grabbable, GunDef gun)
        {
            grabbable.CarryingOffset = baseCarryingOffset + gun.HoldOffsetAdjust.Value;
            grabbable.UseOverrideHoldingAngle = true;
            grabbable.OverrideHoldingAngle = gun.HoldAngle.Value;
        }

        /// <summary>The base's own inventory icon, shared until the gun gets art of its own.</summary>
        static Sprite BaseIcon(CarryableDef baseDef) =>
            ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef>.Instance
                .TryGetByGuid(baseDef.AssetGuid, out CloneStarObjectDef obj) && obj.ContextInfo != null
                ? obj.ContextInfo.Icon : null;

        // -------------------------------------------------------------- the save

        /// <summary>
        /// Saved inventory slots resolve their prefab by Guid, so register ours
        /// as a GameObject asset if it isn't there yet.
        /// </summary>
        internal static void RegisterForSaves(GUIDUnion guid)
        {
            GameObjectContainer container = ResourceAssetContainer<GameObjectContainer, GameObject, GameObjectDef>.Instance;
            // Registers only when the guid is absent, so repeat loads leave an earlier entry in
            // place.
            if (container.TryGetByGuid(guid, out _)) return;
            container.RegisterRuntimeAsset(guid, new GameObjectDef { Ref = new GameObjectRef { AssetGuid = guid } });
        }

        /// <summary>An unlock of its own, complete from the start, copying the base weapon's rarity.</summary>
        internal static void RegisterAlwaysUnlocked(GUIDUnion guid, GUIDUnion copyRarityFrom)
        {
            UnlockContainer unlocks = ResourceAssetContainer<UnlockContainer, UnityEngine.Object, UnlockItemDef>.Instance;
            var def = new UnlockItemDef
            {
                Ref = new UnlockItemRef { AssetGuid = guid },
                UnlockOptions = new UnlockOptions { UnlockCriteria = UnlockCriteriaType.Always },
            };
            // When the base has no unlock entry, the new unlock keeps its default rarity.
            if (unlocks.TryGetByGuid(copyRarityFrom, out UnlockItemDef baseUnlock))
                def.rarity = baseUnlock.rarity;
            unlocks.RegisterRuntimeAsset(guid, def);
        }

        /// <summary>
        /// Offered from the first load: the fabricator's runtime list. Every
        /// tier, on both ships.
        /// </summary>
        internal static string OfferFromStart(GUIDUnion guid)
        {
            RuntimeAssetTable table = DataTable<RuntimeAssetTable>.Instance;
            var done = new List<string>();
            foreach ((string ship, FabricatorUpgradeData data) in new[]
                { ("Survivor", table.SurvivorFabricatorData), ("Endless", table.EndlessFabricatorData) })
            {
                if (data == null) continue;
                for (int i = 0; i < data.FabricatorTiers.Count; i++)
                {
                    CraftableDataList list = data.FabricatorTiers[i].CraftableDataList;
                    if (list == null) continue;
                    // The check makes a second call for the same guid add nothing.
                    if (list.Craftables.Any(item => item != null && item.AssetGuid == guid)) continue;

                    EnsureRuntimeListInitialized(list);
                    list.AddRuntimeCraftable(new CraftableItem { CraftItemRef = new CraftableItemRef { AssetGuid = guid } });
                    done.Add(ship + " " + i);
                }
            }
            return done.Count > 0 ? "tiers " + string.Join(", ", done) : "no tiers";
        }

        /// <summary>The offer, on the tiers that list the given gun - falling back to every tier when none does.</summary>
        internal static string OfferBeside(GUIDUnion guid, GUIDUnion beside)
        {
            RuntimeAssetTable table = DataTable<RuntimeAssetTable>.Instance;
            var done = new List<string>();
            bool listed = false;
            foreach ((string ship, FabricatorUpgradeData data) in new[]
                { ("Survivor", table.SurvivorFabricatorData), ("Endless", table.EndlessFabricatorData) })
            {
                if (data == null) continue;
                for (int i = 0; i < data.FabricatorTiers.Count; i++)
                {
                    CraftableDataList list = data.FabricatorTiers[i].CraftableDataList;
                    if (list == null) continue;
                    if (!list.Craftables.Any(item => item != null && item.AssetGuid == beside)) continue;
                    listed = true;
                    // Skipped when the gun is already listed, so repeat calls never add a
                    // duplicate.
                    if (list.Craftables.Any(item => item != null && item.AssetGuid == guid)) continue;

                    EnsureRuntimeListInitialized(list);
                    list.AddRuntimeCraftable(new CraftableItem { CraftItemRef = new CraftableItemRef { AssetGuid = guid } });
                    done.Add(ship + " " + i);
                }
            }
            return listed ? "beside it on tiers " + string.Join(", ", done)
                : "(it isn't listed) " + OfferFromStart(guid);
        }

        /// <summary>Seed the runtime list with the static entries if it has none yet, so adding to it keeps them.</summary>
        internal static void EnsureRuntimeListInitialized(CraftableDataList list)
        {
            List<CraftableItem> runtime = Traverse.Create(list).Field("runtimeCraftables").GetValue<List<CraftableItem>>();
            // Seeds only when the runtime list exists and is empty. A null list, or one that
            // already has entries, is left as it is, so a second gun added later keeps the first
            // gun's entry.
            if (runtime != null && runtime.Count == 0)
                list.ResetRuntimeData();
        }

        // --------------------------------------------------------- character IK

        /// <summary>The base's grip geometry, which every gun's grip is measured against.</summary>
        static Vector3 baseCarryingOffset;
        static Quaternion baseHoldRotation = Quaternion.identity;

        /// <summary>Recorded once, from the base's own hand targets, in
        /// object-local terms.</summary>
        sealed class IKRest
        {
            public bool Hand;
            public bool Right;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        static readonly Dictionary<string, IKRest> ikRest = new Dictionary<string, IKRest>();

        static bool registered;

        /// <summary>
        /// Build the guns. Needs ResourceAssetContainer<CarryableContainer, ...>
        /// with its assets loaded.
        /// </summary>
        public static void Register()
        {
            // Register runs at most once. After a successful pass, later calls return at once. If
            // no base is found, nothing is marked and the next call tries again.
            if (registered) return;

            CarryableDef baseDef = PickBase();
            if (baseDef == null)
            {
                Plugin.Log.LogError("No suitable vanilla carryable to build the guns on; they are not registered");
                return;
            }

            foreach (GunDef gun in GunDefs.All)
            {
                // One gun failing leaves the rest registered and the log saying which one.
                try { RegisterGun(gun, baseDef); }
                catch (Exception e) { Plugin.Log.LogError("Failed to register the " + gun.Name + ": " + e); }
            }
            // This is set even when some guns failed, so the failed ones are not retried.
            registered = true;
        }

        static void RegisterGun(GunDef gun, CarryableDef baseDef)
        {
            GunModel model = GunModel.Load(gun.Id);
            gun.Model = model;
            GUIDUnion guid = gun.Guid;

            GameObject template = PrefabCloner.Clone(baseDef.Asset.gameObject,
                "Carryable_VoidGuns_" + gun.Id, guid);
            Build(template, model, gun);

            // A thrown gun drops its left-hand IK targets.
            if (gun.Thrown)
            {
                foreach (AbilityIKTarget target in template.GetComponentsInChildren<AbilityIKTarget>(true))
                {
                    string goal = target.Goal.ToString();
                    // A goal with "Hand" but without "Right" is taken to be the left hand. Only
                    // these targets are destroyed, which happens after Build has already placed
                    // them.
                    if (goal.Contains("Hand") && !goal.Contains("Right"))
                        UnityEngine.Object.DestroyImmediate(target);
                }
            }

            gun.Template = template;

            VirtualResources.Add(guid, template);

            RuntimeAssetsRegister.Instance.RegisterAsset(guid, template,
                SessionModificationEffect.AllDrops, new RuntimeAssetInfo { Name = template.name, DisplayName = gun.Name });

            // The gun's context info: its icon (or the base's), name and description.
            var obj = new CloneStarObjectDef
            {
                Ref = new CloneStarObjectRef { AssetGuid = guid },
                ContextInfo = Client.Player.Interactions.ContextInfo.Create(
                    model.Icon != null ? model.Icon : BaseIcon(baseDef), gun.Name, gun.Description),
            };
            ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef>.Instance
                .RegisterRuntimeAsset(guid, obj);

            // The gun is a Ranged purchase.
            var carryable = new CarryableDef { Ref = new CarryableRef { AssetGuid = guid } };
            carryable.SetPurchaseCategory(PurchasableItemSubCategory.Ranged);
            ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>.Instance
                .RegisterRuntimeAsset(guid, carryable);

            RegisterForSaves(guid);

            // The fabricator recipe: the configured alloy cost, half of it back on recycling.
            CraftingDataContainer recipes = ResourceAssetContainer<CraftingDataContainer, UnityEngine.Object, CraftableItemDef>.Instance;
            var recipe = new CraftableItemDef { Ref = new CraftableItemRef { AssetGuid = guid } };
            // A negative config value is treated as zero. The recycle refund rounds down, so 25
            // alloys gives back 12, and 1 alloy gives back 0.
            int cost = Mathf.Max(0, gun.AlloyCost.Value);
            recipe.SetCraftingRules(new CraftingRules
            {
                Creation = new ResourceCurrency(CG.Ship.Object.ResourceType.Alloys, cost),
                CraftingMethod = CraftMethod.Fabricator,
                CanBeRecycled = true,
                Recycle = new ResourceCurrency(CG.Ship.Object.ResourceType.Alloys, cost / 2),
            });
            recipes.RegisterRuntimeAsset(guid, recipe);

            // The unlock: complete from the start.
            RegisterAlwaysUnlocked(guid, baseDef.AssetGuid);

            // Every tier, whatever ship the save is on.
            string offered = OfferFromStart(guid);
            Plugin.Log.LogInfo(string.Format("Registered {0} {1} on {2} ({3} alloys; fabricator {4})",
                gun.Name, guid, baseDef.Asset.name, cost, offered));
        }

        /// <summary>
        /// A small, plain carryable to clone. Prefer one whose colliders are
        /// all boxes, then the smallest.
        /// </summary>
        static CarryableDef PickBase()
        {
            CarryableContainer container = ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>.Instance;
            var candidates = new List<(CarryableDef def, float size, bool boxes)>();

            foreach (CarryableDef def in container.AssetDescriptions)
            {
                CarryableObject obj = def?.Asset;
                // Only an exact CarryableObject qualifies. Subclasses carry behaviour of their own
                // and are skipped.
                if (obj == null || obj.GetType() != typeof(CarryableObject)) continue;
                if (obj.GetComponent<Grabbable>() == null) continue;

                // The widest mesh's world volume: the model's footprint, as far
                // as "a small carryable" can say without rendering anything.
                float size = 0f;
                foreach (MeshFilter mf in obj.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    Vector3 s = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale);
                    // The widest single mesh's volume, not the total. A mesh of 0.1 × 0.2 × 0.3 at
                    // unit scale gives 0.006 m3.
                    size = Mathf.Max(size, s.x * s.y * s.z);
                }

                Collider[] cols = obj.GetComponentsInChildren<Collider>(true)
                    .Where(c => !c.isTrigger).ToArray();
                // A base with no solid colliders counts as not all boxes, so it sorts behind any
                // base whose colliders are all boxes.
                bool boxes = cols.Length > 0 && cols.All(c => c is BoxCollider);

                candidates.Add((def, size, boxes));
            }

            // Sorted by all-box colliders first, then by smallest size, so the base chosen
            // automatically is candidates[0].
            candidates = candidates.OrderBy(c => c.boxes ? 0 : 1).ThenBy(c => c.size).ToList();

            foreach (var c in candidates)
            {
                Plugin.Log.LogInfo("Base carryable candidate: " + c.def.Asset.name
                    + " (" + c.def.AssetGuid + ") category " + c.def.Category + ", size "
                    + c.size.ToString("0.###") + " m3, box colliders " + c.boxes);
            }

            // Config override: a substring of the prefab's name.
            string wanted = Plugin.BaseCarryable.Value?.Trim();
            if (!string.IsNullOrEmpty(wanted))
            {
                var hit = candidates.FirstOrDefault(c => c.def.Asset.name
                    .IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
                // The first match is in sorted order, so when a substring matches several prefabs,
                // the best-ranked one wins.
                if (hit.def != null) return hit.def;
                Plugin.Log.LogWarning("[Blaster] BaseCarryable \"" + wanted + "\" matches no candidate; picking automatically");
            }
            // Returns null when no carryable qualifies. Register treats that as a reason to build
            // no guns.
            return candidates.Count > 0 ? candidates[0].def : null;
        }
    }

    internal static class PrefabCloner
    {
        /// <summary>
        /// Inactive clone of a prefab, kept across scenes and given the new
        /// container Guid.
        /// </summary>
        public static GameObject Clone(GameObject source, string name, GUIDUnion guid)
        {
            bool wasActive = source.activeSelf;
            // The source is deactivated so the clone starts inactive and its components do not
            // wake up on Instantiate. The source's own active state is restored right after.
            if (wasActive) source.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(source);
            if (wasActive) source.SetActive(true);

            clone.name = name;
            UnityEngine.Object.DontDestroyOnLoad(clone);
            // The clone must carry the new guid. Otherwise it would resolve as the base item.
            clone.GetComponent<AbstractCloneStarObject>().ContainerGuid = guid;
            return clone;
        }
    }

    /// <summary>
    /// The gun's charge in its context description, tinted by how full it is.
    /// </summary>
    [Serializable]
    internal sealed class GunChargeContextModifier : Client.Player.Interactions.ContextInfoModifier
    {
        Blaster blaster;

        public override float ContinuousRefreshInterval => 0.5f;

        public override void Init(GameObject go)
        {
            // The Blaster is searched for upward first, then downward including inactive children,
            // because the context object may be the gun root or a part of it.
            blaster = go != null ? (go.GetComponentInParent<Blaster>() ?? go.GetComponentInChildren<Blaster>(true)) : null;
        }

        public override void Modify(Client.Player.Interactions.ContextInfoViewModel c)
        {
            // A negative charge means there is no charge to show, and nothing is appended.
            if (blaster == null || !GunCharger.Enabled.Value || blaster.Charge < 0f) return;
            float capacity = blaster.Capacity;
            // With a capacity of zero, this division gives Infinity or NaN instead of throwing an
            // error.
            float fraction = blaster.Charge / capacity;
            // The tint thresholds work like this: below 20% shows "negative", below 50% shows
            // "warning", and anything else shows "positive". For example, a charge of 30 out of
            // 100 shows "warning".
            string tag = fraction < 0.2f ? "negative" : fraction < 0.5f ? "warning" : "positive";
            c.Body += "\n\n" + ("<" + tag + "><sprite name=\"batterycharge\" tint=1></" + tag + "> "
                + Mathf.FloorToInt(blaster.Charge) + "/" + Mathf.RoundToInt(capacity)).ReplaceTagsInString();
        }
    }
}
