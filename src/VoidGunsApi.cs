using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using VoidGuns.Content;

namespace VoidGuns
{
    /// <summary>
    /// Outside control hook that lets another mod spawn, read, and remove this mod's enemies
    /// from the host, with the mod's own networking, bundles, and defaults.
    /// </summary>
    public static class VoidGunsApi
    {
        //////////// api version — bump on breaking changes

        public const int Version = 7;

        //////////// pvp-area containment — lets an outside map veto leaving its arena

        /// <summary>Register a check consulted when the player steps off the ship: true = let them
        /// out (the arena is open), false = hold them inside, null = not mine to say.</summary>
        public static void AddContainment(System.Func<UnityEngine.Vector3, bool?> check)
            => VoidGuns.Content.Containment.Add(check);

        /// <summary>Remove a check added with <see cref="AddContainment"/>.</summary>
        public static void RemoveContainment(System.Func<UnityEngine.Vector3, bool?> check)
            => VoidGuns.Content.Containment.Remove(check);

        //////////// rewards — host-side, replicated like the mod's own drops

        /// <summary>Spawn a loose stack of alloys where an enemy would fall (host only).</summary>
        public static void SpawnAlloys(UnityEngine.Vector3 position, int amount)
        {
            // Non-host calls do nothing; drops only originate on the host so every peer sees the
            // same stack.
            if (IsHost) VoidGuns.Content.Drops.HostSpawnAlloys(position, amount);
        }

        /// <summary>Spawn a loose gun of this mod (kind name, e.g. "CrystalPhaser") where an enemy
        /// would fall (host only).</summary>
        public static bool SpawnGun(string kind, UnityEngine.Vector3 position)
            => IsHost && VoidGuns.Content.Drops.HostSpawnGun(kind, position);

        /// <summary>Spawn a loose Warden crystal cell where an enemy would fall (host only).</summary>
        public static void SpawnShieldCell(UnityEngine.Vector3 position, int tier)
        {
            // Non-host calls are ignored for the same reason as alloys.
            if (IsHost) VoidGuns.Content.Drops.HostSpawnShieldCell(position, tier);
        }

        /// <summary>Refill every gun to full.</summary>
        public static void RefillPlayer() => VoidGuns.Content.KillRewards.RefillAll();

        //////////// queries — any peer may ask; ids are this mod's enemy ids

        /// <summary>Id of the first living enemy of this mod matching the kind name (sentry,
        /// leaper, trooper, titan, turret, warden), or -1.</summary>
        public static int Find(string kind)
        {
            // An unknown kind name gives null, so the loop below can never match and the result is
            // -1.
            var want = KindOf(kind);
            // Returns the first match in dictionary order, which is not guaranteed to be the
            // oldest or nearest enemy.
            foreach (var e in Enemy.All.Values)
                if (want != null && e != null && e.Kind == want.Value && e.Health > 0f) return e.Id;
            return -1;
        }

        /// <summary>Where an enemy is; false if it is not here.</summary>
        public static bool Position(int id, out Vector3 position)
        {
            position = Vector3.zero;
            // An entry can map to a destroyed Unity object, so a null check is needed as well as
            // the lookup.
            if (!Enemy.All.TryGetValue(id, out var e) || e == null) return false;
            position = e.WorldPosition;
            return true;
        }

        /// <summary>Health of an enemy; false if it is not here.</summary>
        public static bool Health(int id, out float health, out float max)
        {
            // Both outputs are zeroed first so callers see 0/0 when the enemy is not found.
            health = max = 0f;
            if (!Enemy.All.TryGetValue(id, out var e) || e == null) return false;
            health = e.Health;
            max = e.MaxHealth;
            return true;
        }

        //////////// commands — host-authoritative, replicated like the mod's own enemies

        /// <summary>Set an enemy's health (host only; it replicates out to the group).</summary>
        public static void SetHealth(int id, float health, float max)
        {
            if (!IsHost) return;
            if (Enemy.All.TryGetValue(id, out var e) && e != null && max > 0f)
            {
                // Health is clamped to at least 1, so this call can never kill an enemy; a max of
                // zero or below is ignored entirely.
                e.SetHealth(Mathf.Clamp(health, 1f, max), max);
                // Pushes the new state to the other peers right away.
                EnemyMessage.State(e, true);
            }
        }

        /// <summary>Point the Warden at a model folder; true if that folder holds a warden.json.</summary>
        public static bool SetWardenModel(string dir)
        {
            // The folder is stored even when it holds no warden.json; the return value only
            // reports whether it does.
            WardenModel.Dir = dir;
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "warden.json"));
        }

        /// <summary>
        /// Case-insensitive, and a null name is treated as empty, so it maps to no kind. The
        /// outside names differ from the enum names, for example "sentry" is EyeDrone.
        /// </summary>
        static EnemyKind? KindOf(string kind)
        {
            switch ((kind ?? "").ToLowerInvariant())
            {
                case "sentry": return EnemyKind.EyeDrone;
                case "leaper": return EnemyKind.QuadShell;
                case "trooper": return EnemyKind.Trooper;
                case "titan": return EnemyKind.Titan;
                case "turret": return EnemyKind.Turret;
                case "warden": return EnemyKind.Warden;
                default: return null;
            }
        }

        /// <summary>True on the master client, or when not in a room.</summary>
        public static bool IsHost => PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;

        /// <summary>Host-side spawn of the named enemy kind (sentry, leaper, trooper, titan,
        /// turret, warden). Returns the new enemy's id, or -1 when not host or the kind is unknown.</summary>
        public static int Spawn(string kind, Vector3 position, Quaternion rotation)
        {
            var k = KindOf(kind);
            // The host check comes first so non-hosts never resolve a kind or spawn anything.
            if (!IsHost || k == null) return -1;
            return Enemies.HostSpawn(k.Value, -1, position, rotation, 0, false).Id;
        }

        /// <summary>Whether an enemy with this id is alive here.</summary>
        public static bool IsAlive(int id)
            => Enemy.All.TryGetValue(id, out var e) && e != null && e.Health > 0f;

        /// <summary>Remove an enemy from the arena (host only), replicated.</summary>
        public static void Remove(int id)
        {
            if (IsHost && Enemy.All.TryGetValue(id, out var e) && e != null)
            {
                // Only the op and id matter for a removal; the kind and the other fields are
                // placeholders.
                EnemyMessage.Send(EnemyMessage.Op.Remove, id, EnemyKind.Sentry, default(Vector3), default(Quaternion),
                    true, 0f, 0f, 0f, 0);
                // The removal message goes out before the local destroy, so peers are told while
                // the enemy still exists here.
                UnityEngine.Object.Destroy(e.gameObject);
            }
        }

        /// <summary>Positions of every living enemy in the arena (use <see cref="Find"/> to get an id).</summary>
        public static void Positions(List<Vector3> into)
        {
            // The list is cleared first, so callers can reuse one buffer every frame.
            into.Clear();
            foreach (var e in Enemy.All.Values)
                if (e != null && e.Health > 0f) into.Add(e.WorldPosition);
        }
    }
}
