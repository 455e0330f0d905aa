/*
 * Gives an enemy a trigger hitbox on the SpaceObjects layer that the game's ship weapons can treat
 * as a damage receiver, and routes their damage into the enemy. Add copies the enemy's root
 * collider onto a child trigger and attaches the receiver, which keeps a reference to the enemy.
 * Direct hits reach ApplyHitDamage, which scales the damage and calls Enemy.Hit. The splash patch
 * runs after an area projectile damages its targets. It finds the hitboxes inside the outer blast
 * radius and invokes the projectile's ImpactDamageReceiver on each enemy once, with a drop-off
 * factor.
 */
using System.Collections.Generic;
using CG.Client.Combat;
using CG.Space;
using Gameplay.CompositeWeapons;
using Gameplay.Damage;
using Gameplay.Tags;
using Gameplay.Utilities;
using HarmonyLib;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;

namespace VoidGuns.Content
{
    // Where ship-mounted weapons find an enemy in space: a trigger copy of the enemy's collider on
    // the SpaceObjects layer that passes hits on to the enemy.
    internal sealed class EnemyShipHits : MonoBehaviour, IDamageReceiver, IHitReceiver, ISelfReferencingResourceAsset, IStatCollectionHolder, ITaggable
    {
        internal Enemy Enemy => enemy;

        // Copies the enemy's sphere, box or capsule collider, scaled by its ship hitbox scale, onto a
        // child trigger. Any other collider gets no hitbox.
        public static void Add(Enemy enemy)
        {
            // The physics trigger-query setting is logged only on the first Add call.
            if (!logged)
            {
                logged = true;
                Plugin.Log.LogInfo($"Enemy ship hitboxes: physics queries hit triggers = {Physics.queriesHitTriggers}");
            }
            var root = enemy.GetComponent<Collider>();
            // Only a collider on the enemy's own GameObject is copied; an enemy without one gets
            // no hitbox at all.
            if (root == null) return;
            var hitbox = new GameObject("ShipHitbox") { layer = SpaceObjectsLayer };
            // Parenting with false keeps the child at the enemy's origin, so the copied centre and
            // the enemy's own transform scale carry over.
            hitbox.transform.SetParent(enemy.transform, false);
            // Scale is at least 0.1 and applies to size but not to the centre, so a box at scale 2
            // doubles its size around the same centre.
            var scale = Mathf.Max(0.1f, enemy.ShipHitboxScale);
            Collider collider = null;
            switch (root)
            {
                case SphereCollider sphere:
                    var sphereCopy = hitbox.AddComponent<SphereCollider>();
                    sphereCopy.center = sphere.center;
                    sphereCopy.radius = sphere.radius * scale;
                    collider = sphereCopy;
                    break;
                case BoxCollider box:
                    var boxCopy = hitbox.AddComponent<BoxCollider>();
                    boxCopy.center = box.center;
                    boxCopy.size = box.size * scale;
                    collider = boxCopy;
                    break;
                case CapsuleCollider capsule:
                    var capsuleCopy = hitbox.AddComponent<CapsuleCollider>();
                    capsuleCopy.center = capsule.center;
                    capsuleCopy.radius = capsule.radius * scale;
                    capsuleCopy.height = capsule.height * scale;
                    capsuleCopy.direction = capsule.direction;
                    collider = capsuleCopy;
                    break;
            }
            if (collider == null)
            {
                Object.Destroy(hitbox);
                return;
            }
            // A trigger does not push physically against ships, so physics queries must include
            // triggers to find it.
            collider.isTrigger = true;
            hitbox.AddComponent<EnemyShipHits>().enemy = enemy;
        }

        public void ApplyHitDamage(float damage, OrbitObject source, DamageType damageType, Vector3 point, Quaternion rotation, bool friendlyFire = false)
        {
            if (enemy == null || damage <= 0f) return;
            // The damage is scaled by the setting, clamped to at least 0, and by the enemy's
            // per-point scale: 100 damage at setting 0.5 and scale 2 hits for 100.
            var state = enemy.Hit(damage * Mathf.Max(0f, Plugin.ShipWeaponDamage.Value) * enemy.DamageScale(point));
            if (Plugin.DebugShots.Value)
                Plugin.Log.LogInfo($"Ship weapon {(source != null ? source.name : "?")} hit: {state}");
        }

        // ISelfReferencingResourceAsset and ITaggable.
        public Transform Transform => transform;
        public GameObject GameObject => gameObject;
        public GUIDUnion ContainerGuid { get; set; }
        public CsTag[] CsTags => NoTags;
        public Transform HolderTransform => transform;

        // IStatCollectionHolder and IDamageReceiver.
        public StatTagCollection Stats => stats ?? (stats = new StatTagCollection(this));
        /// <summary>
        /// Damage goes straight to the enemy through ApplyHitDamage rather than through a
        /// damageable element.
        /// </summary>
        public IDamageable DamageableElement => null;
        public DefenseType DefenseType => DataTable<DefenseTypesTable>.Instance.defaultDefenseType;
        public bool IsInvulnerable => false;

        // Answers as the owner on the master client or outside a room.
        public bool AmOwner => PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
        public Vector3 CentralPosition => transform.position;

        /// <summary>
        /// Returns the incoming damage unchanged; scaling happens in ApplyHitDamage.
        /// </summary>
        public float CalculateRawDamage(float damage, OrbitObject source, DamageType damageType, Vector3 point, Quaternion rotation, bool friendlyFire = false) => damage;

        /// <summary>
        /// Hit reports and healing are accepted and ignored.
        /// </summary>
        public void InformOfHit(IDamageReceiver target, float damage, OrbitObject source, BufferedEvents.Impacts.ImpactSize impactSize, DamageType damageType, Vector3 point, Quaternion rotation, bool IsMine = false) { }
        public void Heal(float healAmount, OrbitObject source = null) { }

        private Enemy enemy;
        private StatTagCollection stats;

        private static readonly CsTag[] NoTags = new CsTag[0];

        // Falls back to layer 12 when no layer is named SpaceObjects.
        internal static readonly int SpaceObjectsLayer = LayerMask.NameToLayer("SpaceObjects") >= 0 ? LayerMask.NameToLayer("SpaceObjects") : 12;
        private static bool logged;
    }

    // Adds an area weapon's splash to enemy hitboxes inside the blast: full damage to the inner
    // radius and the projectile's drop-off curve out to the outer one.
    [HarmonyPatch(typeof(AreaWeaponProjectile), "DamageTargetsInArea")]
    internal static class EnemySplashPatch
    {
        private static void Postfix(AreaWeaponProjectile __instance, Vector3 areaCenter)
        {
            // Skips the search when there are no enemies or ship-weapon damage is off.
            if (Enemy.All.Count == 0 || Plugin.ShipWeaponDamage.Value <= 0f) return;
            var inner = Inner(__instance);
            // The outer radius is raised to the inner radius if it is smaller, so the search
            // always covers the full-damage zone.
            var outer = Mathf.Max(inner, Outer(__instance));
            // The fixed buffer holds at most 64 colliders per blast, and the Collide option is
            // needed because the hitboxes are triggers.
            var count = Physics.OverlapSphereNonAlloc(areaCenter, outer, found, 1 << EnemyShipHits.SpaceObjectsLayer, QueryTriggerInteraction.Collide);
            done.Clear();
            for (var i = 0; i < count; i++)
            {
                var hit = found[i].GetComponent<EnemyShipHits>();
                // The set is cleared on each call and stops an enemy with several hitbox colliders
                // from taking the splash more than once.
                if (hit == null || hit.Enemy == null || !done.Add(hit.Enemy)) continue;
                // Distance is measured to the collider's nearest point, so a large hull counts by
                // its surface closest to the blast.
                var point = found[i].ClosestPoint(areaCenter);
                var dist = Vector3.Distance(point, areaCenter);
                var factor = 1f;
                if (dist > inner && __instance._damageDropOffCurve != null && outer > inner)
                    factor = __instance._damageDropOffCurve.Evaluate((dist - inner) / (outer - inner));
                if (factor <= 0f) continue;
                var normal = point - areaCenter;
                // When the blast centre lies on or inside the collider, the nearest point is the
                // centre itself, so the projectile's reverse facing serves as the normal.
                normal = normal.sqrMagnitude > 0.0001f ? normal.normalized : -__instance.transform.forward;
                if (normal.sqrMagnitude < 0.0001f) normal = Vector3.up;
                // The projectile's own impact routine is called through reflection with the
                // hitbox, point, normal and drop-off factor.
                Impact.Invoke(__instance, new object[] { hit, point, normal, factor });
            }
        }

        /// <summary>
        /// These reflected accessors read the projectile's inner and outer explosion radii.
        /// </summary>
        private static readonly AccessTools.FieldRef<AreaWeaponProjectile, float> Inner =
            AccessTools.FieldRefAccess<AreaWeaponProjectile, float>("_innerExplosionRadius");
        private static readonly AccessTools.FieldRef<AreaWeaponProjectile, float> Outer =
            AccessTools.FieldRefAccess<AreaWeaponProjectile, float>("_outerExplosionRadius");
        private static readonly System.Reflection.MethodInfo Impact =
            AccessTools.Method(typeof(WeaponProjectile), "ImpactDamageReceiver");
        /// <summary>
        /// The buffers are static and reused, so each call clears the set first and overwrites the
        /// buffer.
        /// </summary>
        private static readonly Collider[] found = new Collider[64];
        private static readonly HashSet<Enemy> done = new HashSet<Enemy>();
    }
}
