using System;
using System.Collections.Generic;
using System.Linq;
using CG.Game.Player;
using Gameplay.Damage;
using Photon.Pun;
using UnityEngine;
using Utility;
using VoidManager.ModMessages;
using Random = UnityEngine.Random;

namespace VoidGuns.Content
{
    /// <summary>
    /// The enemies. The host owns every one of them: it simulates them, applies all damage
    /// to them, and tells the other players what happens.
    ///
    /// Each enemy lives relative to a scene anchor, so it is carried along when the anchor moves.
    /// </summary>
    internal static class Enemies
    {
        /// <summary>
        /// Uses the configured enemy glow colour when HollowColors is on, and otherwise a fixed
        /// colour.
        /// </summary>
        public static Color DeathColor => Plugin.HollowColors.Value ? Plugin.EnemyGlowColor.Value : new Color(1f, 0.55f, 0.1f);

        /// <summary>
        /// Any kind without its own case falls to "test target". That includes Sentry.
        /// </summary>
        public static string NameOf(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.Warden: return "HOLLOW Warden";
                case EnemyKind.Turret: return "HOLLOW Turret";
                case EnemyKind.Trooper: return "HOLLOW Trooper";
                case EnemyKind.Titan: return "HOLLOW Titan";
                case EnemyKind.QuadShell: return "HOLLOW Leaper";
                case EnemyKind.EyeDrone: return "HOLLOW Sentry";
                default: return "test target";
            }
        }

        /// <summary>
        /// Each configured value is floored at 1, so a zero or negative setting never spawns an
        /// enemy that starts at or below zero health.
        /// </summary>
        public static float DefaultHealth(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.Warden: return Mathf.Max(1f, WardenSettings.Health.Value);
                case EnemyKind.Turret: return Mathf.Max(1f, TurretSettings.Health.Value);
                case EnemyKind.Trooper: return Mathf.Max(1f, TrooperSettings.Health.Value);
                case EnemyKind.Titan: return Mathf.Max(1f, TitanSettings.Health.Value);
                case EnemyKind.QuadShell: return Mathf.Max(1f, QuadShellSettings.Health.Value);
                case EnemyKind.EyeDrone: return Mathf.Max(1f, Plugin.DroneHealth.Value);
                default: return Mathf.Max(1f, Plugin.EnemyHealth.Value);
            }
        }

        /// <summary>
        /// The damage type enemy hits on players are applied with, looked up once.
        /// </summary>
        private static DamageType damageType;

        /// <summary>
        /// Looked up on first use. HostDamagePlayer fills the same field, so whichever runs first
        /// sets it for both.
        /// </summary>
        public static DamageType DefaultDamageType
            => damageType ?? (damageType = DataTable<DamageTypesTable>.Instance.defaultDamageType);

        /// <summary>Spawns enemies a few metres ahead of the local player, or asks the host to.</summary>
        public static string SpawnInFront(EnemyKind kind, int count = 1)
        {
            var player = LocalPlayer.Instance;
            if (player == null)
                return "no player";

            Transform head = player.CamControl != null ? player.CamControl.transform : player.transform;
            Vector3 up = player.transform.up;
            // Flattened onto the player's own horizontal plane so enemies spawn level with them
            // rather than above or below.
            Vector3 forward = Vector3.ProjectOnPlane(head.forward, up);
            // When looking almost straight up or down, the flattened vector is shorter than 0.1,
            // so the raw view direction is used instead.
            if (forward.sqrMagnitude < 0.01f)
                forward = head.forward;
            forward.Normalize();
            // At right angles to both up and forward, used to spread several enemies in a row.
            Vector3 side = Vector3.Cross(up, forward);

            // At least one and at most ten per call.
            count = Mathf.Clamp(count, 1, 10);
            int anchorId = Encounters.AnchorNear(player);
            for (int i = 0; i < count; i++)
            {
                // With count 3, i gives offsets of -1, 0 and 1, so enemies stand at -1.5, 0 and
                // 1.5 m sideways. Titans stand 4 m further out and 4 m apart, and Sentry drones
                // 0.4 m lower.
                Vector3 at = head.position + forward * (Plugin.EnemySpawnDistance.Value
                    + (kind == EnemyKind.Titan ? 4f : 0f))
                    + side * ((i - (count - 1) / 2f) * (kind == EnemyKind.Titan ? 4f : 1.5f))
                    + (kind == EnemyKind.EyeDrone ? up * -0.4f : Vector3.zero);
                // Converted to anchor-local here, because both HostSpawn and the request message
                // take anchor-local positions.
                Vector3 here = Anchors.ToLocal(anchorId, at);
                Quaternion facing = Anchors.ToLocal(anchorId, Quaternion.LookRotation(-forward, up));
                // Offline, the local game acts as the host.
                if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
                    HostSpawn(kind, anchorId, here, facing);
                else
                    EnemyMessage.ToHost(EnemyMessage.Op.SpawnRequest, 0, kind, here, facing, 0, anchorId);
            }
            // A client's message only says the request went out, not that the host acted on it.
            return !PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom ? $"asked the host to spawn {count} {NameOf(kind)}" : $"{count} {NameOf(kind)} spawned";
        }

        /// <summary>Removes every enemy, or asks the host to.</summary>
        public static string ClearAll()
        {
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                // The count is read before the enemies are destroyed.
                int count = Enemy.All.Count;
                HostClear();
                return $"{count} enemies removed";
            }
            else
            {
                EnemyMessage.ToHost(EnemyMessage.Op.ClearRequest, 0);
                return "asked the host to remove the enemies";
            }
        }

        /// <summary>
        /// Only ever increases, so an id is not reused while the host keeps running.
        /// </summary>
        private static int nextId = 1;

        /// <summary>Makes an enemy, and says so to everyone. The host only.</summary>
        public static Enemy HostSpawn(EnemyKind kind, int anchorId, Vector3 local, Quaternion rotation,
                                      int encounterId = 0, bool eva = false)
        {
            float health = DefaultHealth(kind);
            // Spawns at full health: current and maximum are the same value.
            var enemy = Enemy.Create(nextId++, kind, anchorId, local, rotation, health, health);
            enemy.EncounterId = encounterId;
            enemy.Eva = eva;
            enemy.LastNearPlayer = Time.time;
            // Sent reliably, because a State for an unknown id is what creates the enemy on the
            // other players' side.
            EnemyMessage.State(enemy, true);
            Plugin.Log.LogInfo($"{NameOf(kind)} {enemy.Id} spawned ({health:0} HP"
                               + (encounterId != 0 ? $", encounter {encounterId}" : "") + ")");
            return enemy;
        }

        /// <summary>Applies a damaging hit, from wherever it came. Host only.</summary>
        public static void HostDamage(int id, float damage)
        {
            // Unknown ids, destroyed enemies, and zero or negative damage do nothing.
            if (!Enemy.All.TryGetValue(id, out Enemy enemy) || enemy == null || damage <= 0)
                return;

            // Health is passed on unclamped, so it may go below zero.
            enemy.SetHealth(enemy.Health - damage, enemy.MaxHealth);
            if (enemy.Health <= 0)
            {
                Plugin.Log.LogInfo($"{NameOf(enemy.Kind)} {id} destroyed");
                // Everyone else learns of the death first. Drops and rewards are handled before
                // Die, while the enemy is still as it was.
                EnemyMessage.Send(EnemyMessage.Op.Death, id);
                Drops.HostOnKilled(enemy);
                KillRewards.OnDeath(enemy);
                enemy.Die();
            }
            else
            {
                enemy.HostOnDamaged();
                // A hit that leaves it alive is sent reliably, unlike the periodic updates.
                EnemyMessage.State(enemy, true);
            }
        }

        /// <summary>Removes them, everywhere. Host only.</summary>
        public static void HostClear()
        {
            // Copied first, so destroying enemies cannot change the collection while it is walked.
            foreach (Enemy enemy in Enemy.All.Values.ToList())
            {
                EnemyMessage.Send(EnemyMessage.Op.Remove, enemy.Id);
                UnityEngine.Object.Destroy(enemy.gameObject);
            }
        }

        /// <summary>Fires on everyone's screen.</summary>
        public static void HostFire(Enemy enemy, Vector3 aim)
        {
            enemy.OnFire(aim);
            // The kind is not read for Fire on receipt. The aim goes out anchor-local and is sent
            // unreliably, so a lost shot just isn't drawn.
            EnemyMessage.Send(EnemyMessage.Op.Fire, enemy.Id, EnemyKind.Sentry, enemy.ToLocal(aim),
                              Quaternion.identity, false, 0, 0, 0, enemy.AnchorId);
        }

        /// <summary>Plays one of an enemy's named effects here and on everyone else's screen.</summary>
        public static void HostSpecial(Enemy enemy, int code, Vector3 at, bool reliable = true)
        {
            // Converted once, so the host and every client play the effect at the same
            // anchor-local point.
            var local = enemy.ToLocal(at);
            enemy.OnSpecial(code, local);
            EnemyMessage.Send(EnemyMessage.Op.Special, enemy.Id, enemy.Kind, local,
                              Quaternion.identity, reliable, code, 0, 0, enemy.AnchorId);
        }

        /// <summary>The Titan's beam, between the two points the host computed.</summary>
        public static void HostBeam(Enemy enemy, Vector3 from, Vector3 to)
        {
            var f = enemy.ToLocal(from);
            var t = enemy.ToLocal(to);
            enemy.OnBeam(f, t);
            // The end point rides in the three spare float slots, since a message has only one
            // position.
            EnemyMessage.Send(EnemyMessage.Op.Beam, enemy.Id, enemy.Kind, f, Quaternion.identity, true,
                              t.x, t.y, t.z, enemy.AnchorId);
        }

        /// <summary>
        /// Reused by Players, which refills it in place.
        /// </summary>
        private static readonly List<Player> players = new List<Player>();

        /// <summary>What blocks an enemy's line of sight: four fixed layers and the moving platforms.</summary>
        public static readonly int SightMask = (1 << 0) | (1 << 10) | (1 << 12) | (1 << 13)
                                               | LayerMask.GetMask("MovingPlatform");

        private static float nextHeartbeat;
        private static float nextState;

        /// <summary>Damages one player by a share of their full health.</summary>
        public static void HostDamagePlayer(Player player, float share, Vector3 point, Vector3 direction)
        {
            if (player == null || player.IsDead)
                return;
            // Shares its cache with DefaultDamageType.
            if (damageType == null)
                damageType = DataTable<DamageTypesTable>.Instance.defaultDamageType;

            // A share of maximum, not current, health: 0.1 of a 100 HP player is 10 damage however
            // hurt they already are.
            float damage = player.MaxHitPoints.Value * share;
            player.ApplyHitDamage(damage, null, damageType, point, Quaternion.LookRotation(-direction), false);
            if (Plugin.DebugShots.Value)
                Plugin.Log.LogInfo($"Enemy bolt hit {player.name}: {damage:0.###} of "
                                    + $"{player.MaxHitPoints.Value:0.###} HP");
        }

        /// <summary>Sends every enemy's state out once every two seconds, and that of all but the
        /// Sentries ten times a second.</summary>
        public static void HostUpdate()
        {
            // Only the host sends state. With no enemies there is nothing to send.
            if (!PhotonNetwork.IsMasterClient || Enemy.All.Count == 0)
                return;

            // Unscaled time, so a changed time scale does not slow or stop the updates.
            bool full = Time.unscaledTime >= nextHeartbeat;
            bool quick = Time.unscaledTime >= nextState;
            if (!full && !quick)
                return;
            if (full)
                nextHeartbeat = Time.unscaledTime + 2f;
            // Reset whenever either timer fires, so a heartbeat also counts as a quick update.
            nextState = Time.unscaledTime + 0.1f;

            // Sentries go out only on heartbeats, every 2 s; everything else every 0.1 s. All are
            // sent unreliably.
            foreach (Enemy enemy in Enemy.All.Values)
                if (enemy != null && (full || enemy.Kind != EnemyKind.Sentry))
                    EnemyMessage.State(enemy, false);
        }

        /// <summary>When the scene is next searched for players.</summary>
        private static float nextPlayerSearch;

        /// <summary>
        /// Every player in the scene.
        ///
        /// The scene is searched at most once a second; destroyed players are dropped from the
        /// list each time it is read.
        /// </summary>
        public static List<Player> Players
        {
            get
            {
                // The scene search runs at most once a second. A player who has just appeared can
                // go unseen for up to a second.
                if (Time.unscaledTime >= nextPlayerSearch)
                {
                    nextPlayerSearch = Time.unscaledTime + 1f;
                    players.Clear();
                    players.AddRange(UnityEngine.Object.FindObjectsOfType<Player>());
                }
                // Unity's null check also catches players destroyed since the last search.
                players.RemoveAll(p => p == null);
                return players;
            }
        }

        /// <summary>Roughly the middle of a player's astronaut, for aiming at.</summary>
        public static Vector3 Chest(this Player player) => player.transform.position + player.transform.up * 1.2f;

        /// <summary>
        /// Which way is up near a point, taken from a living player within 60 metres of it who is
        /// not in space; null when there is none.
        /// </summary>
        public static Vector3? GravityUpNear(Vector3 at)
        {
            // Returns the first match in list order, not the nearest.
            foreach (Player player in Players)
            {
                if (player.IsDead || player.IsInSpace)
                    continue;
                // Compares squared distances: 3600 is 60 squared.
                if ((player.transform.position - at).sqrMagnitude < 60f * 60f)
                    return player.transform.up;
            }
            return null;
        }

        /// <summary>
        /// Who to shoot at, deciding it only every half a second, and only switching away from the
        /// current target for someone clearly nearer.
        /// </summary>
        public static Player Retarget(Enemy self, Vector3 eye, float range, Player current)
        {
            // A living target is kept until RetargetAt passes.
            if (current != null && !current.IsDead && Time.time < self.RetargetAt)
                return current;
            self.RetargetAt = Time.time + 0.5f;

            Player nearest = NearestPlayer(eye, range, true, self);
            // No visible player in range: keeps whatever it had, which may be null.
            if (nearest == null)
                return current;
            if (current == null || current.IsDead || nearest == current)
                return nearest;
            // More than 20 per cent nearer.
            float keptDistance = (Chest(current) - eye).sqrMagnitude;
            // The distances are squared, so 0.64 is 0.8 squared. With a target 10 m away,
            // switching needs someone under 8 m.
            return (Chest(nearest) - eye).sqrMagnitude < keptDistance * 0.64f
                ? nearest : current;
        }

        public static Player NearestPlayer(Vector3 position, float range, bool needSight = false, Enemy from = null)
        {
            Player best = null;
            // Starts at the range, and the test is strictly less than, so a player exactly at
            // range is out. The sight raycast runs only for players nearer than the best so far.
            float bestDistance = range * range;
            foreach (Player player in Players)
            {
                if (player.IsDead)
                    continue;
                float distance = (Chest(player) - position).sqrMagnitude;
                if (distance >= bestDistance || (needSight && !InSight(position, player, from)))
                    continue;
                bestDistance = distance;
                best = player;
            }
            return best;
        }

        /// <summary>
        /// Whether the line from a shooter to a player's chest reaches the player, ignoring the
        /// shooter itself and any other enemy on the way.
        /// </summary>
        public static bool InSight(Vector3 from, Player player, Enemy self)
        {
            Vector3 target = Chest(player);
            Vector3 between = target - from;
            float distance = between.magnitude;
            // RaycastAll returns hits in no set order, so they are sorted to find the first real
            // obstacle.
            foreach (var hit in Physics.RaycastAll(from, between / distance, distance, SightMask,
                                                   QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (self != null && hit.collider.transform.IsChildOf(self.transform))
                    continue;
                if (hit.collider.GetComponentInParent<Enemy>() != null)
                    continue;
                // The first hit that is neither the shooter nor another enemy decides: it must be
                // part of the player.
                return hit.collider.transform.IsChildOf(player.transform);
            }
            // Nothing between them at all: the player is in the open, and so is what is shooting
            // at them.
            return true;
        }
    }

    /// <summary>
    /// Everything the host and a client have to agree on about the enemies: where they are,
    /// what is happening to them, and that one has left.
    ///
    /// Positions are local to each enemy's anchor.
    /// </summary>
    public class EnemyMessage : ModMessage
    {
        /// <summary>
        /// Sent as ints, so both ends must list these in the same order; new ones belong at the
        /// end.
        /// </summary>
        internal enum Op
        {
            /// <summary>Where it is, and how much health it has.</summary>
            State,
            /// <summary>It has died, for everyone at once.</summary>
            Death,
            /// <summary>Remove it.</summary>
            Remove,
            /// <summary>One of its weapons was fired, and where it aimed.</summary>
            Fire,
            /// <summary>How much damage a hit on this one did, for the host to apply.</summary>
            Damage,
            /// <summary>Asks the host to put one of these enemies at a given place.</summary>
            SpawnRequest,
            /// <summary>Asks the host to remove them all.</summary>
            ClearRequest,
            /// <summary>The Titan's beam, from one point to another.</summary>
            Beam,
            /// <summary>A named event of one enemy, by its code.</summary>
            Special
        }

        internal static void State(Enemy enemy, bool reliable)
            => Send(Op.State, enemy.Id, enemy.Kind, enemy.LocalPosition, enemy.LocalRotation, reliable,
                    enemy.Health, enemy.MaxHealth, enemy.AnimIndex, enemy.AnchorId);

        /// <summary>
        /// Goes to the others only. Callers apply the event locally themselves. Unused fields keep
        /// their defaults.
        /// </summary>
        internal static void Send(Op op, int id, EnemyKind kind = EnemyKind.Sentry,
                                  Vector3 position = default, Quaternion rotation = default,
                                  bool reliable = true, float a = 0, float b = 0, float c = 0, int anchor = 0)
        {
            if (!PhotonNetwork.InRoom)
                return; // alone, there is nobody to tell

            // Payload layout is fixed by Pack and read back by Handle.
            Send("VoidGuns", GetIdentifier(typeof(EnemyMessage)), Photon.Realtime.ReceiverGroup.Others, Pack(op, id, kind,
                                position, rotation, a, b, c, anchor), reliable);
        }

        /// <summary>
        /// Requests to the host are always reliable; the single value goes into the first float
        /// slot.
        /// </summary>
        internal static void ToHost(Op op, int id, EnemyKind kind = EnemyKind.Sentry,
                                    Vector3 position = default, Quaternion rotation = default,
                                    float value = 0, int anchor = 0)
        {
            if (!PhotonNetwork.InRoom)
                return;

            Send("VoidGuns", GetIdentifier(typeof(EnemyMessage)), PhotonNetwork.MasterClient,
                 Pack(op, id, kind, position, rotation, value, 0, 0, anchor), true);
        }

        /// <summary>
        /// Fourteen entries: op, id, kind, position (3), rotation (4), three floats a, b, c, and
        /// the anchor.
        /// </summary>
        private static object[] Pack(Op op, int id, EnemyKind kind, Vector3 p, Quaternion q,
                                     float a, float b, float c, int anchor)
            => new object[] { (int)op, id, (int)kind, p.x, p.y, p.z, q.x, q.y, q.z, q.w, a, b, c, anchor };

        public override void Handle(object[] arguments, Photon.Realtime.Player sender)
        {
            // A malformed message is dropped silently.
            if (arguments == null || arguments.Length < 14 || !(arguments[0] is int op)
                || !(arguments[1] is int id) || !(arguments[2] is int kind)
                || !(arguments[13] is int anchor))
                return;

            // f[0..2] hold the position, f[3..6] the rotation, and f[7..9] the floats a, b and c.
            var f = new float[10];
            for (int i = 0; i < 10; i++)
            {
                if (!(arguments[3 + i] is float value))
                    return;
                f[i] = value;
            }

            var what = (Op)op;
            var kindOf = (EnemyKind)kind;
            var position = new Vector3(f[0], f[1], f[2]);
            var rotation = new Quaternion(f[3], f[4], f[5], f[6]);
            // Only the host's word counts for what happens to enemies.
            bool fromHost = sender != null && sender.IsMasterClient;
            Enemy.All.TryGetValue(id, out Enemy existing);

            switch (what)
            {
                case Op.State:
                    // Only the host's say anything.
                    if (!fromHost)
                        break;
                    // A State for an unknown id is how a client learns of a new enemy.
                    if (existing == null)
                        existing = Enemy.Create(id, kindOf, anchor, position, rotation, f[7], f[8]);
                    existing.LocalPosition = position;
                    existing.LocalRotation = rotation;
                    existing.AddSnapshot(position, rotation);
                    existing.SetHealth(f[7], f[8]);
                    existing.ApplyAnim(Mathf.RoundToInt(f[9]));
                    break;

                case Op.Death:
                    if (!fromHost)
                        break;
                    KillRewards.OnDeath(existing);
                    existing?.Die();
                    break;

                case Op.Remove:
                    if (fromHost && existing != null)
                        UnityEngine.Object.Destroy(existing.gameObject);
                    break;

                case Op.Beam:
                    if (fromHost)
                        existing?.OnBeam(position, new Vector3(f[7], f[8], f[9]));
                    break;

                case Op.Special:
                    if (fromHost)
                        existing?.OnSpecial(Mathf.RoundToInt(f[7]), position);
                    break;

                case Op.Fire:
                    if (fromHost)
                        existing?.OnFire(existing.ToWorld(position));
                    break;

                // These three are acted on only by the host.
                case Op.Damage:
                    if (PhotonNetwork.IsMasterClient)
                        Enemies.HostDamage(id, Mathf.Min(f[7], 10000f));
                    break;

                case Op.SpawnRequest:
                    if (PhotonNetwork.IsMasterClient)
                        Enemies.HostSpawn(kindOf, anchor, position, rotation);
                    break;

                case Op.ClearRequest:
                    if (PhotonNetwork.IsMasterClient)
                        Enemies.HostClear();
                    break;
            }
        }
    }
}
