/*
 * Spawns ambushes for the host: EVA-flagged QuadShell enemies are placed on surfaces around
 * players who have been out in space long enough away from active encounters. Every five seconds,
 * Update clears out stale ambushers, tracks how long each player has been in space and when they
 * were last ambushed, and rolls a per-check chance. The number of live ambushers is capped. Spawn
 * casts random rays from the player's chest and anchors each enemy to the ship or to a networked
 * object.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using CG.Game.Player;
using CG.Objects;
using Photon.Pun;
using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>
    /// Space ambushes: a player out on EVA is sometimes jumped by HOLLOW Leapers put on hull surfaces 12-45 m away.
    /// They're <see cref="Enemy.Eva"/> ones, counted and cleaned up on their own.
    /// </summary>
    internal static class EvaAmbush
    {
        /// <summary>
        /// All six entries are null until Bind runs, and Update reads them, so Bind must come
        /// first.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> Delay;
        public static ConfigEntry<float> ChancePerMinute;
        public static ConfigEntry<float> Cooldown;
        public static ConfigEntry<int> Count;
        public static ConfigEntry<int> MaxAlive;

        /// <summary>
        /// Seconds between checks; also the exponent base when turning the per-minute chance into a
        /// per-check chance.
        /// </summary>
        const float CheckInterval = 5f;
        static float nextCheck;
        /// <summary>
        /// spaceSince holds when each player's current stretch in space began; an entry is dropped
        /// whenever the player stops qualifying, so the Delay restarts. lastAmbush holds the time
        /// of each player's latest ambush, for the Cooldown.
        /// </summary>
        static readonly Dictionary<Player, float> spaceSince = new Dictionary<Player, float>(), lastAmbush = new Dictionary<Player, float>();

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("EVA Ambush", "Enabled", true, "HOLLOW Leapers may ambush players out on EVA (outside station encounters).");
            Delay = config.Bind("EVA Ambush", "Delay", 20f, "Seconds a player must be out in space before an ambush can come.");
            ChancePerMinute = config.Bind("EVA Ambush", "ChancePerMinute", 0.5f, new ConfigDescription("Chance of an ambush per minute of EVA (once the delay has passed).", new AcceptableValueRange<float>(0f, 1f)));
            Cooldown = config.Bind("EVA Ambush", "Cooldown", 120f, "Seconds after an ambush before another can come near the same player.");
            Count = config.Bind("EVA Ambush", "Count", 2, "HOLLOW Leapers in an ambush (+50% per extra player out there, rounded).");
            MaxAlive = config.Bind("EVA Ambush", "MaxAlive", 6, "Most EVA ambushers at a time.");
        }

        /// <summary>HOST: checked every few seconds - who's out exposed long enough, and has one come for them</summary>
        public static void Update()
        {
            // Clients in a room stop here; offline play runs the check itself.
            if (PhotonNetwork.IsMasterClient == false && PhotonNetwork.InRoom) return;
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + CheckInterval;
            // Cleanup runs before the Enabled check, so ambushers left over after disabling still
            // get removed.
            Cleanup();
            if (Enabled.Value == false || PvpMaps.NoCoop) return;

            var out_in_space = new List<Player>();
            foreach (var player in Enemies.Players)
            {
                if (player == null || player.IsDead || player.IsInSpace == false || Encounters.NearActive(player.transform.position))
                {
                    spaceSince.Remove(player);
                    continue;
                }
                if (spaceSince.ContainsKey(player) == false) spaceSince[player] = Time.time;
                out_in_space.Add(player);
            }
            var alive = Enemy.All.Values.Count(e => e != null && e.Eva);
            // Compounds to ChancePerMinute over twelve checks. Example: 0.5 gives 1 - 0.5^(5/60) ≈
            // 0.056 per check.
            var perinterval = 1f - Mathf.Pow(1f - Mathf.Clamp01(ChancePerMinute.Value), CheckInterval / 60f);

            foreach (var player in out_in_space)
            {
                // Once the cap is reached, no later player in the list is considered this check.
                if (alive >= MaxAlive.Value) break;
                if (Time.time - spaceSince[player] < Delay.Value) continue;
                if (lastAmbush.TryGetValue(player, out var at) && Time.time - at < Cooldown.Value) continue;
                if (Random.value > perinterval) continue;

                // Every qualifying player within 60 m counts toward the size of the ambush, and
                // the pause falls on all of them.
                var around = out_in_space.Where(p => (p.transform.position - player.transform.position).sqrMagnitude < 60f * 60f).ToList();
                // Count grows by half for each extra player nearby, is at least 1, and is capped
                // by the room left under MaxAlive. Example: Count 3 with two players gives 4.5,
                // which RoundToInt rounds to 4 (to even).
                var spawned = Spawn(player, Mathf.Min(MaxAlive.Value - alive, Mathf.Max(1, Mathf.RoundToInt(Count.Value * (1f + 0.5f * (around.Count - 1))))));
                // With no usable surface, no cooldown is set, so the player can be rolled again at
                // the next check.
                if (spawned <= 0) continue;

                alive += spawned;
                foreach (var p in around) lastAmbush[p] = Time.time;
                Plugin.Log.LogInfo(string.Format("EVA ambush near {0}: {1} HOLLOW Leaper(s)", player.name, spawned));
                Encounters.Notify("Movement on the hull!", AlertLevel.Danger);
            }
        }

        /// <summary>debug command (with the host on): an ambush on you right now, wherever you stand</summary>
        public static string Force()
        {
            // Skips Enabled, Delay, Cooldown, the chance roll and MaxAlive.
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient == false) return "host only";
            var player = LocalPlayer.Instance;
            if (player == null) return "no player";
            var spawned = Spawn(player, Mathf.Max(1, Count.Value));
            if (spawned == 0) return "no surface 12-45 m away to put them on";
            Encounters.Notify("Movement on the hull!", AlertLevel.Danger);
            return string.Format("{0} HOLLOW Leaper(s) ambushing", spawned);
        }

        /// <summary>HOST: puts leapers on hull surfaces 12-45 m away - anchored to whatever's under them</summary>
        static int Spawn(Player player, int count)
        {
            var aim = player.Chest();
            var spawned = 0;
            // Up to 40 random rays, stopping early once enough enemies are placed.
            for (var attempt = 0; attempt < 40 && spawned < count; attempt++)
            {
                // Each ray must hit a surface between 12 m and 45 m away that can serve as an
                // anchor.
                if (QuadShellEnemy.Cast(aim, Random.onUnitSphere, 45f, out var hit, false) == false || hit.distance < 12f || AnchorOf(hit.collider, out var viewid) == false) continue;
                var normal = hit.normal;
                var face = Vector3.ProjectOnPlane(aim - hit.point, normal);
                // When the player lies along the surface normal, there is no facing direction left
                // on the surface plane, so a random one is used.
                if (face.sqrMagnitude < 0.01f) face = Vector3.ProjectOnPlane(Random.onUnitSphere, normal);
                // Position and rotation are converted into the anchor's local space before
                // spawning.
                Enemies.HostSpawn(EnemyKind.QuadShell, viewid, Anchors.ToLocal(viewid, hit.point), Anchors.ToLocal(viewid, Quaternion.LookRotation(face, normal)), 0, eva: true);
                spawned++;
            }
            return spawned;
        }

        static bool AnchorOf(Collider collider, out int anchor)
        {
            anchor = 0;
            var ship = Anchors.Ship;
            // A collider under Anchors.Ship keeps anchor 0; otherwise the nearest parent
            // PhotonView's ViewID is the anchor.
            if (ship != null && collider.transform.IsChildOf(ship)) return true;
            var pv = collider.GetComponentInParent<PhotonView>();
            if (pv == null) return false;
            anchor = pv.ViewID;
            return true;
        }

        /// <summary>removes ambushers no living player has been within 200 m of for 45 s, and forgets players that are gone</summary>
        static void Cleanup()
        {
            foreach (var enemy in Enemy.All.Values.Where(e => e != null && e.Eva).ToList())
            {
                // LastNearPlayer is refreshed only while a living player is within 200 m.
                var near = Enemies.Players.Any(p => p != null && p.IsDead == false && (p.transform.position - enemy.WorldPosition).sqrMagnitude < 200f * 200f);
                if (near) enemy.LastNearPlayer = Time.time;
                else if (Time.time - enemy.LastNearPlayer > 45f)
                {
                    // Clients are told to remove the enemy, then the host destroys its own copy.
                    EnemyMessage.Send(EnemyMessage.Op.Remove, enemy.Id, EnemyKind.Sentry);
                    Object.Destroy(enemy.gameObject);
                }
            }
            // Unity's null check also matches destroyed players; ToList copies the keys so the
            // dictionary isn't changed while being enumerated.
            foreach (var player in spaceSince.Keys.Where(p => p == null).ToList()) spaceSince.Remove(player);
            foreach (var player in lastAmbush.Keys.Where(p => p == null).ToList()) lastAmbush.Remove(player);
        }
    }
}
