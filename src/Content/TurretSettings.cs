/*
 * Configures and runs a rooted hull turret enemy. TurretSettings.Bind creates the BepInEx entries
 * that TurretEnemy reads live, so it has to run before any turret is built or thinks. HostThink
 * calls Look every half second to pick the nearest player, moving ship or drone within Range. Each
 * frame it then smooths that target's velocity, leads it by the bolt's flight time, turns the gun
 * at a capped rate about the base's up axis, and hands the shot to Enemies.HostFire once lined up;
 * OnFire plays the sound and spawns the bolt. The hull material, the ship speed sample and the
 * drone list are static and shared by every turret.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace VoidGuns.Content
{
    // The HOLLOW Turret's tunables.
    internal static class TurretSettings
    {
        internal static ConfigEntry<float> Health;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<float> FireCooldown;
        internal static ConfigEntry<float> BoltSpeed;
        internal static ConfigEntry<float> PlayerDamage;
        internal static ConfigEntry<float> HullDamage;
        internal static ConfigEntry<string> ShotSound;
        internal static ConfigEntry<float> ShotVolume;
        internal static ConfigEntry<float> ShotPitch;
        internal static ConfigEntry<float> ShipHitbox;
        internal static ConfigEntry<float> ShipMinSpeed;

        /// <summary>
        /// Each ConfigUpgrade.Raise call comes after the Bind of the entry it is given, because it
        /// takes that bound entry; the two calls on ShotSound run in the order written.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Health = config.Bind("HOLLOW Turret", "Health", 180f, "Hit points of a hull turret (Void Breach's hives).");
            ConfigUpgrade.Raise(Health, 600f);
            Range = config.Bind("HOLLOW Turret", "Range", 350f, "How far (m) it sees and shoots.");
            // HostThink multiplies this by a random 0.85 to 1.15 for each shot, so the default 1.5
            // s gives gaps of 1.275 to 1.725 s.
            FireCooldown = config.Bind("HOLLOW Turret", "FireCooldown", 1.5f, "Seconds between shots (±15%).");
            // This also sets the lead: HostThink divides the muzzle-to-target distance by it,
            // floored at 1 m/s, and OnFire hands it to the bolt.
            BoltSpeed = config.Bind("HOLLOW Turret", "BoltSpeed", 110f, "Bolt speed (m/s).");
            // BepInEx keeps the value within 0 to 1; OnFire passes it unchanged to
            // EnemyBolt.Spawn.
            PlayerDamage = config.Bind("HOLLOW Turret", "PlayerDamage", 0.12f, new ConfigDescription("Damage to a player per bolt, as a share of their maximum health.",
                new AcceptableValueRange<float>(0f, 1f)));
            HullDamage = config.Bind("HOLLOW Turret", "HullDamage", 30f, "Damage to a ship or drone per bolt (the game's own hull damage).");
            // GatlingShot.PlayKeywords parses this; when that reports it played nothing, OnFire
            // falls back to a fixed benedictioncannon fire event.
            ShotSound = config.Bind("HOLLOW Turret", "ShotSound", "weapon:Turret_Energy_Cannon_Mk1",
                "The game sound it fires with: \"weapon:\" then part of a ship weapon recipe's name (its barrel's fire sound), or \"event:\" then keywords " +
                "of an FMOD event's path (| all of them); ; separates alternatives. Default: the Confessor Carronade (user, 2026-10-30).");
            ConfigUpgrade.Raise(ShotSound, "event:benedictioncannon|fire;benedictioncannon;carronade");
            ConfigUpgrade.Raise(ShotSound, "weapon:confessor;carronade"); // the cannon itself
            ShotVolume = config.Bind("HOLLOW Turret", "ShotVolume", 1f, new ConfigDescription("Volume of its shots.", new AcceptableValueRange<float>(0f, 2f)));
            ShotPitch = config.Bind("HOLLOW Turret", "ShotPitch", 1.2f,
                new ConfigDescription("Pitch of its shots (1.2 = 20% higher, user 2026-10-30).", new AcceptableValueRange<float>(0.5f, 2f)));
            // ShipMoving compares its smoothed speed with this and needs it to be strictly
            // greater.
            ShipMinSpeed = config.Bind("HOLLOW Turret", "ShipMinSpeed", 2f,
                "It only shoots the ship while it moves faster than this (m/s): a ship parked at the hive, its crew inside, is left alone.");
            // This is read on every ShipHitboxScale access, so a change applies to turrets already
            // placed.
            ShipHitbox = config.Bind("HOLLOW Turret", "ShipHitbox", 3f,
                new ConfigDescription("Size of the hitbox ship weapons aim at, times the turret's own (3: about 10 m across).", new AcceptableValueRange<float>(1f, 6f)));
        }
    }

    // A hull turret: rooted hive infrastructure that turns towards the nearest player, moving
    // ship or drone in sight, leads it by the bolt's flight time and fires once it is lined up.
    internal sealed class TurretEnemy : Enemy
    {
        /// <summary>
        /// 3 × 60 = 180 degrees a second; at 60 frames a second that is a 3° step each frame.
        /// </summary>
        private const float TurnRate = 3f; // times 60: degrees a second
        /// <summary>
        /// The angle in degrees between the current and wanted rotation below which it may fire.
        /// </summary>
        private const float AimTolerance = 6f;

        /// <summary>
        /// A child of the unit-size shell at local z 2.5; after the 1.6 scale it sits 4 m ahead of
        /// the centre, and both the sight rays and the bolts start there.
        /// </summary>
        private Transform muzzle;
        private UnityEngine.Material eyeMaterial;
        /// <summary>
        /// Absolute Time.time deadlines for the next rescan and the next shot.
        /// </summary>
        private float nextLook, nextShot;
        /// <summary>
        /// Returns the chosen thing's current world position, or zero once it is destroyed; null
        /// means there is nothing to aim at.
        /// </summary>
        private System.Func<Vector3> target;
        /// <summary>
        /// The velocity is a smoothed per-frame position difference used for leading; Look resets
        /// both fields when the target changes.
        /// </summary>
        private Vector3 lastTargetPosition, targetVelocity;
        /// <summary>
        /// The time of the last rescan that found something; the old target is kept for up to 2 s
        /// after it.
        /// </summary>
        private float lastSeenAt;
        /// <summary>
        /// The base's world up, taken once in Build: the up axis for aiming and the reference for
        /// the cutoff below the mount.
        /// </summary>
        private Vector3 mountUp;
        private const float Size = 1.6f;
        /// <summary>
        /// Made once and shared by all turrets; DontUnloadUnusedAsset keeps Unity's unused-asset
        /// sweep from freeing it between spawns.
        /// </summary>
        private static UnityEngine.Material hull;
        private static readonly Color EyeColor = new Color(0.62f, 0.16f, 1f);
        protected override float BarHeight { get { return 4.04f; } }
        protected override float BarScale { get { return 5f; } }

        public override float ShipHitboxScale { get { return TurretSettings.ShipHitbox.Value; } } // ships are far: a fatter boxing

        protected override void Build()
        {
            // The radius is 1.6 on the unscaled shell; the later 1.6 scale makes it 2.56 m in the
            // world.
            gameObject.AddComponent<SphereCollider>().radius = 1.6f;
            if (hull == null)
            {
                hull = new UnityEngine.Material(UnityEngine.Shader.Find("HDRP/Lit")) { name = "VoidGuns_TurretHull", hideFlags = HideFlags.DontUnloadUnusedAsset };
                hull.SetColor("_BaseColor", new Color(0.07f, 0.065f, 0.09f));
                hull.SetFloat("_Metallic", 0.85f);
                hull.SetFloat("_Smoothness", 0.5f);
            }
            // Uses the plugin's shared enemy glow when HollowColors is on, and this turret's own
            // purple otherwise; OnFlash repeats the same choice.
            Color glow = Plugin.HollowColors.Value ? Plugin.EnemyGlowColor.Value : EyeColor; // purple turret
            Part(PrimitiveType.Sphere, transform, Vector3.zero, Vector3.one * 2.2f, hull);          // the rooted base
            Part(PrimitiveType.Cube, transform, new Vector3(0f, 0f, -0.2f), new Vector3(2.5f, 0.6f, 1.4f), hull); // the gun block, aiming along +Z
            // The barrels sit at x = ±0.45; the 90° turn about X lays each cylinder's axis along
            // +Z.
            foreach (float s in new[] { -0.45f, 0.45f })
                Part(PrimitiveType.Cylinder, transform, new Vector3(s, 0f, 1.6f), new Vector3(0.28f, 0.75f, 0.28f), hull).localRotation = UnityEngine.Quaternion.Euler(90f, 0f, 0f); // two barrels
            eyeMaterial = Enemy.Unlit("TurretEye", glow, 8f);
            Part(PrimitiveType.Sphere, transform, new Vector3(0f, 0.45f, 0.95f), new Vector3(0.5f, 0.3f, 0.3f), eyeMaterial);
            Part(PrimitiveType.Cylinder, transform, Vector3.zero, new Vector3(2.35f, 0.06f, 2.35f), eyeMaterial); // a ring of light round its base
            GlowLight.Add(new GameObject("TurretGlow") { transform = { parent = transform, localPosition = Vector3.up * 0.4f } }, glow, 8f, 2500f);
            // Every local above was built at a unit size: scaling the whole shell (instead of each
            // part) keeps the parts' proportions, their collider and their glow with it.
            transform.localScale = Vector3.one * Size;
            muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(transform, false);
            muzzle.localPosition = new Vector3(0f, 0f, 2.5f); // out past the barrels' tips
            // Read after the scale is set and before any aiming has turned the turret, so it is
            // the base's own up.
            mountUp = ToWorld(LocalRotation) * Vector3.up; // a turret keeps the way its base stands
            // A random 1 to 3 s before the first shot, so turrets built at the same moment do not
            // share a first volley.
            nextShot = Time.time + UnityEngine.Random.Range(1f, 3f);
        }

        public override void HostThink(float dt)
        {
            // Rescans every 0.5 s; between rescans it aims at the cached target closure.
            if (Time.time >= nextLook)
            {
                nextLook = Time.time + 0.5f;
                Look();
            }
            if (target == null)
            {
                return;
            }
            Vector3 position = target();
            // Each new sample is weighted 0.1, and dt is floored at 1 ms so a zero-length frame
            // cannot divide by zero. A target moving 0.1 m in a 0.02 s frame samples 5 m/s, which
            // lifts a zero estimate to 0.5 m/s.
            targetVelocity = Vector3.Lerp(targetVelocity, (position - lastTargetPosition) / Mathf.Max(dt, 0.001f), 0.1f);
            lastTargetPosition = position;
            // The bolt's flight time to where the target is now: 110 m at the default 110 m/s is 1
            // s, so the aim point is one second along the estimated velocity.
            float flight = Vector3.Distance(muzzle.position, position) / Mathf.Max(1f, TurretSettings.BoltSpeed.Value);
            Vector3 lead = position + targetVelocity * flight;
            Vector3 to = lead - WorldPosition;
            // It neither turns nor fires when the aim point is within 0.1 m of its centre, or more
            // than about 8.6° below the plane of its base (a dot with mountUp under -0.15).
            if (to.sqrMagnitude < 0.01f || Vector3.Dot(to.normalized, mountUp) < -0.15f)
            {
                return;
            }
            // LookRotation around mountUp keeps the gun block upright relative to its base.
            Quaternion want = Quaternion.LookRotation(to, mountUp);
            // Turns at most TurnRate × 60 × dt degrees in world space, then converts the result
            // back to the local rotation it stores.
            Quaternion now = Quaternion.RotateTowards(ToWorld(LocalRotation), want, TurnRate * 60f * dt);
            LocalRotation = ToLocal(now);
            // Fires at the lead point, not at the target itself, once the cooldown is over and the
            // gun is within AimTolerance of it.
            if (Time.time >= nextShot && Quaternion.Angle(now, want) < AimTolerance)
            {
                nextShot = Time.time + TurretSettings.FireCooldown.Value * UnityEngine.Random.Range(0.85f, 1.15f);
                Enemies.HostFire(this, lead);
            }
        }

        /// <summary>
        /// Picks the nearest candidate. The player sets the bar; the ship and then each drone
        /// replace it only when strictly nearer and in clear sight, so a tie keeps the earlier one.
        /// </summary>
        private void Look()
        {
            float range = TurretSettings.Range.Value;
            Vector3 from = muzzle.position;
            // The bar starts at Range, so a ship or drone further away than that is never chosen.
            float best = range;
            Func<Vector3> next = null;
            CG.Game.Player.Player player = Enemies.NearestPlayer(WorldPosition, range, true, this);
            if (player != null)
            {
                best = Vector3.Distance(WorldPosition, Enemies.Chest(player));
                // Captures the player itself, so the aim follows that player between rescans.
                next = () => player != null ? Enemies.Chest(player) : Vector3.zero;
            }
            Transform ship = CG.Game.ClientGame.Current?.PlayerShip != null ? CG.Game.ClientGame.Current.PlayerShip.transform : null;
            // Every turret's rescan samples ShipMoving, but only while a ship exists.
            if (ship != null && !ShipMoving(ship))
            {
                ship = null; // a parked ship (its crew gathered at the hive) draws no fire
            }
            if (ship != null)
            {
                float distance = Vector3.Distance(WorldPosition, ship.position);
                if (distance < best && Clear(from, ship))
                {
                    best = distance;
                    next = () => ship != null ? ship.position : Vector3.zero;
                }
            }
            // Drones can be destroyed between list refreshes, which is why the null check is
            // needed.
            foreach (Transform drone in Drones())
            {
                if (drone == null)
                {
                    continue;
                }
                float distance = Vector3.Distance(WorldPosition, drone.position);
                if (distance < best && Clear(from, drone))
                {
                    best = distance;
                    next = () => drone != null ? drone.position : Vector3.zero;
                }
            }
            if (next != null)
            {
                // A fresh target, or a change to another one (somewhere else), resets the velocity
                // estimate; the same target keeps it.
                if (target == null || target() != next())
                {
                    lastTargetPosition = next();
                    targetVelocity = Vector3.zero;
                }
                target = next;
                lastSeenAt = Time.time;
            }
            else if (Time.time - lastSeenAt > 2f)
            {
                target = null;
            }
        }

        // The ship's speed, measured from its position every half second and smoothed; it counts
        // as moving while that is above ShipMinSpeed.
        private static float shipSeenTime = -10f;
        private static Vector3 shipSeenAt;
        private static float shipSpeed;
        /// <summary>
        /// All turrets share one sample, taken by whichever calls first once 0.5 s have passed. A
        /// gap of 3 s or more (the first call, or a ship missing for a while) only resets the
        /// baseline. Example: 3 m in 0.5 s measures 6 m/s; from 0 the 0.5 blend gives 3 m/s, above
        /// the default 2, so the ship counts as moving.
        /// </summary>
        private static bool ShipMoving(Transform ship)
        {
            float now = Time.time;
            if (now - shipSeenTime >= 0.5f)
            {
                if (now - shipSeenTime < 3f)
                {
                    float measured = Vector3.Distance(ship.position, shipSeenAt) / (now - shipSeenTime);
                    shipSpeed = Mathf.Lerp(shipSpeed, measured, 0.5f);
                }
                shipSeenAt = ship.position;
                shipSeenTime = now;
            }
            return shipSpeed > TurretSettings.ShipMinSpeed.Value;
        }

        // Nothing on the sight layers between the muzzle and the thing, bar the thing itself and
        // this turret.
        private bool Clear(Vector3 from, Transform thing)
        {
            Vector3 direction = thing.position - from;
            // RaycastAll returns every hit along the segment to the thing's pivot, not just the
            // first, so the thing's own colliders and this turret's shell can be skipped before
            // any other hit counts as a block.
            foreach (RaycastHit hit in Physics.RaycastAll(from, direction.normalized, direction.magnitude, Enemies.SightMask, QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider.transform.IsChildOf(thing) && hit.collider.GetComponentInParent<Enemy>() != this)
                {
                    return false; // terrain — or another enemy's shell in the way
                }
            }
            return true;
        }

        // Drones, by component type found once (VoidDrones is an optional neighbour).
        private static System.Type droneType;
        private static bool droneTypeLooked;
        private static readonly System.Collections.Generic.List<Transform> drones = new System.Collections.Generic.List<Transform>();
        private static float dronesAt = -10f;
        /// <summary>
        /// The type is looked up by name once; if it is absent, the list stays empty. Otherwise the
        /// list is rebuilt with FindObjectsOfType at most once a second, skipping inactive objects,
        /// and every caller gets the same list instance.
        /// </summary>
        private static System.Collections.Generic.List<Transform> Drones()
        {
            if (!droneTypeLooked)
            {
                droneTypeLooked = true;
                droneType = HarmonyLib.AccessTools.TypeByName("VoidDrones.Content.DroneController");
            }
            if (droneType != null && Time.time - dronesAt > 1f)
            {
                dronesAt = Time.time;
                drones.Clear();
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(droneType))
                {
                    UnityEngine.Component c = o as UnityEngine.Component;
                    if (c != null && c.gameObject.activeInHierarchy)
                    {
                        drones.Add(c.transform);
                    }
                }
            }
            return drones;
        }

        // Its configured shot sound, else the benedictioncannon's fire event.
        private const float Tail = 0.3f;

        /// <summary>
        /// Tries the configured sound, then the fixed event, then spawns a bolt at the muzzle
        /// towards aim; the bolt's range is Range + 20 m, which is 370 m by default.
        /// </summary>
        public override void OnFire(Vector3 aim)
        {
            if (!GatlingShot.PlayKeywords(TurretSettings.ShotSound.Value, muzzle.position, TurretSettings.ShotPitch.Value, TurretSettings.ShotVolume.Value, Tail))
            {
                GatlingShot.PlayKeywords("event:benedictioncannon|fire", muzzle.position, TurretSettings.ShotPitch.Value, TurretSettings.ShotVolume.Value, Tail);
            }
            EnemyBolt.Spawn(muzzle.position, aim, this, TurretSettings.PlayerDamage.Value, TurretSettings.BoltSpeed.Value, TurretSettings.HullDamage.Value, TurretSettings.Range.Value + 20f);
        }

        /// <summary>
        /// White while flashing and the glow colour otherwise; the emissive colour is that colour
        /// times 8, matching the 8 passed to Enemy.Unlit in Build.
        /// </summary>
        protected override void OnFlash(bool on)
        {
            Color glow = Plugin.HollowColors.Value ? Plugin.EnemyGlowColor.Value : EyeColor;
            eyeMaterial.SetColor("_UnlitColor", on ? Color.white : glow);
            eyeMaterial.SetColor("_EmissiveColor", (on ? Color.white : glow) * 8f);
        }

        /// <summary>
        /// Two bursts, one at the centre and one 1.5 m along its facing, then the whole object is
        /// destroyed along with its parts and muzzle.
        /// </summary>
        public override void Die()
        {
            ShotEffects.Burst(transform.position, Enemies.DeathColor);
            ShotEffects.Burst(transform.position + transform.forward * 1.5f, Enemies.DeathColor);
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
