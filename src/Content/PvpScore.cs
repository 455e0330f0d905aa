/*
 * Keeps PvP match scores, with the host as the only writer. ReportHit on each client scales a hit
 * and either applies it through HostHit (host) or sends it to the host. HostDied, reached from
 * Update's local death edge or a client's death message, credits the most recent shooter, adds a
 * feed line and checks the kill limit. Broadcast runs every 2 s, or sooner after a hit, and
 * clients copy the result through Receive. Update also ends the match at EndsAt and, 20 s later,
 * the session, while Draw shows the timer and feed during a live match.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using CG.Game;
using CG.Game.Player;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Player = CG.Game.Player.Player;

namespace VoidGuns.Content
{
    // Match scoring for PvP, played in the rooms PvpMaps builds. Every client
    // reports "player P was hit", the host applies the damage, decides whether
    // that shot killed, and sends the scores back to everyone.
    internal static class PvpScore
    {
        public static ConfigEntry<float> PistolDamage;
        public static ConfigEntry<float> RifleDamage;
        public static ConfigEntry<float> SniperDamage;
        public static ConfigEntry<int> KillLimit;
        public static ConfigEntry<float> TimeLimit;

        /// <summary>
        /// Bind must run before ShareFor, HostStartMatch or HostDied, because these read .Value
        /// from fields that stay null until then.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            PistolDamage = config.Bind("PvP", "PistolDamage", 0.17f,
                "Point Blaster hit on a player, as a share of their health (about 6 hits).");
            RifleDamage = config.Bind("PvP", "RifleDamage", 0.1f,
                "Shuriken PDR hit on a player, as a share of their health (about 10 hits).");
            SniperDamage = config.Bind("PvP", "SniperDamage", 0.8f,
                "Recuser Longbow hit on a player, as a share of their health.");
            KillLimit = config.Bind("PvP", "KillLimit", 20, "Kills that win a match.");
            TimeLimit = config.Bind("PvP", "TimeLimit", 600f, "Match length in seconds (most kills wins).");
        }

        /// <summary>
        /// Damage is counted in rounded HP, not in shares. Receive stores the received Score
        /// objects as they are.
        /// </summary>
        internal sealed class Score { public int Kills, Deaths, Damage; }
        /// <summary>
        /// Keyed by Photon actor number; outside a room the single local player is actor 0.
        /// </summary>
        public static readonly Dictionary<int, Score> Scores = new();

        // Host: who shot each actor last, with when, to credit the kill.
        private static readonly Dictionary<int, (int actor, float time)> lastHit = new();
        /// <summary>
        /// Zero means no match is armed, so Update skips death reports and timing, and Draw shows
        /// nothing.
        /// </summary>
        public static double EndsAt;
        public static bool Ended;
        public static double EndedAt;   // local: when the match ended, for the end screen
        /// <summary>
        /// Host only, compared with Time.time. Filled by HostProtected and cleared only by
        /// ResetLocal.
        /// </summary>
        private static readonly Dictionary<int, float> protectedUntil = new();
        private static readonly List<(string text, float since)> feed = new();
        private static bool wasDead;
        private static float nextBroadcast;
        private static bool sessionEnding;
        private static GUIStyle hud;
        private static GUIStyle feedStyle;

        /// <summary>
        /// Outside a room the local game counts as host.
        /// </summary>
        private static bool IsHost => PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;

        public static int ActorOf(Player player)
        {
            // Falls back to 0 when the player, its view or its owner is missing.
            return player != null && player.photonView != null && player.photonView.Owner != null
                ? player.photonView.Owner.ActorNumber : 0;
        }

        public static int LocalActor => PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 0;

        public static string NameOf(int actor)
        {
            if (!PhotonNetwork.InRoom) return "You";
            var p = PhotonNetwork.CurrentRoom.GetPlayer(actor);
            return p != null && !string.IsNullOrEmpty(p.NickName) ? p.NickName : "Player " + actor;
        }

        private static Score Of(int actor)
        {
            // Creates a zero row on first use, so any actor that is scored gets a row.
            if (!Scores.TryGetValue(actor, out var s)) Scores[actor] = s = new Score();
            return s;
        }

        // Host: arm when the arena goes in.
        public static void HostStartMatch()
        {
            Scores.Clear();
            lastHit.Clear();
            Ended = false;
            // With TimeLimit 600 the match ends 600 s from now. Bomb mode adds 21600 s instead, so
            // the clock practically never ends it.
            EndsAt = (PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble)
                     + (PvpBomb.IsMode ? 21600.0 : TimeLimit.Value);   // the bomb mode wins on points, not time
            // Seeds a row for every player, so the end table also lists players with no score.
            foreach (var actor in PhotonNetwork.InRoom
                ? PhotonNetwork.PlayerList.Select(p => p.ActorNumber) : new[] { 0 })
                Of(actor);
            Plugin.Log.LogInfo($"PvP: match on, {KillLimit.Value} kills or {TimeLimit.Value:0} s");
            Broadcast();
        }

        private static double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;

        // How much of a player's health one hit of this gun takes.
        public static float ShareFor(GunDef gun)
        {
            // A per-gun override wins. After that, Sniper and Rifle use their settings and any
            // other gun uses the pistol share.
            return gun.PvpDamage != null ? gun.PvpDamage.Value
                : gun == GunDefs.Sniper ? SniperDamage.Value
                : gun == GunDefs.Rifle ? RifleDamage.Value
                : PistolDamage.Value;
        }

        // Every client, on a shot that reaches another human: scale it by how
        // far it carried, play the hit sound, and tell the host whose hit it
        // was.
        public static void ReportHit(Player victim, GunDef gun, float falloff, Vector3 point)
        {
            if (!PvpMaps.Active || Ended || victim == null || victim.IsDead) return;
            if (PvpTeams.SameTeam(LocalActor, ActorOf(victim))) return;
            // Rifle 0.1 with falloff 0.5 gives 0.05. Falloff is clamped to 0..1, so a zero falloff
            // drops out at the next check.
            float share = ShareFor(gun) * Mathf.Clamp01(falloff);
            if (share <= 0f) return;
            // The grunt plays on the shooter's client before the host has judged the hit.
            PlayerGrunts.Play(victim, point);
            if (IsHost) HostHit(LocalActor, ActorOf(victim), share, point);
            else PvpScoreMessage.Hit(ActorOf(victim), share, point);
        }

        // Host: apply one reported hit and count it.
        public static void HostHit(int attacker, int victimActor, float share, Vector3 point)
        {
            // Checked again here because a report can come from any client.
            if (Ended || attacker == victimActor || PvpTeams.SameTeam(attacker, victimActor)) return;
            if (protectedUntil.TryGetValue(victimActor, out float until) && Time.time < until) return;
            var victim = PhotonNetwork.InRoom ? ClientGame.Current?.GetPlayer(victimActor) : null;
            if (victim == null || victim.IsDead) return;
            float max = victim.MaxHitPoints.Value;
            // With 100 max HP and share 0.17, the hit takes 17 HP. The clamp caps one report at
            // full health.
            float amount = max * Mathf.Clamp(share, 0f, 1f);
            victim.ApplyHitDamage(amount, null,
                DataTable<Gameplay.Damage.DamageTypesTable>.Instance.defaultDamageType,
                point, Quaternion.identity, false);
            // Credited in HP: the health the hit took.
            Of(attacker).Damage += Mathf.RoundToInt(amount);
            lastHit[victimActor] = (attacker, Time.time);
            // Moves the next broadcast to at most 0.5 s away. It never makes it later.
            nextBroadcast = Mathf.Min(nextBroadcast, Time.unscaledTime + 0.5f);
        }

        // Host: someone died; credit them and check the limit.
        public static void HostDied(int victimActor)
        {
            if (Ended) return;
            // The death counts even when no killer is credited.
            Of(victimActor).Deaths++;
            PvpBomb.HostOnDeath(victimActor);
            string line;
            // A death with no recent shot (the map killed them) counts nobody.
            if (lastHit.TryGetValue(victimActor, out var h)
                && Time.time - h.time < 15f && h.actor != victimActor)
            {
                var s = Of(h.actor);
                s.Kills++;
                line = NameOf(h.actor) + "  ›  " + NameOf(victimActor);
                int team = PvpTeams.TeamOf(h.actor);
                // Team mode compares the killer's team total with TeamKillLimit, and team < 0
                // never ends it. Free-for-all compares the killer's own kills with KillLimit. Bomb
                // mode never ends on kills.
                if (!PvpBomb.IsMode && (PvpTeams.IsTeamMode
                    ? team >= 0 && PvpTeams.Kills(team) >= PvpTeams.TeamKillLimit.Value
                    : s.Kills >= KillLimit.Value))
                    HostEnd();
            }
            else line = NameOf(victimActor) + " died";
            // Cleared so that a later death cannot be credited to this old shooter.
            lastHit.Remove(victimActor);
            AddFeed(line);
            // Added locally as well, because the message goes only to the others.
            PvpScoreMessage.Feed(line);
            Broadcast();
        }

        // Host: hand a freshly respawned player their post-spawn grace period.
        // Hits that land on them before it runs out do not count.
        public static void HostProtected(int actor, float seconds)
        {
            protectedUntil[actor] = Time.time + seconds;
        }

        internal static void HostEnd()
        {
            if (Ended) return;
            // Set before Broadcast, so the scores go out with ended true, which also makes that
            // send reliable.
            Ended = true;
            EndedAt = Now;
            Plugin.Log.LogInfo("PvP: match over");
            Broadcast();
            PvpScoreMessage.End();
            PvpEnd.Begin();
        }

        public static void AddFeed(string text)
        {
            // Stamped with unscaled time, which Draw uses to age each line.
            feed.Add((text, Time.unscaledTime));
            // Only the five newest lines are kept.
            if (feed.Count > 5) feed.RemoveAt(0);
        }

        // ---- replication ----

        public static void Broadcast()
        {
            // Host-side cadence: Update broadcasts again once this time passes.
            nextBroadcast = Time.unscaledTime + 2f;
            PvpScoreMessage.Scores(Scores, EndsAt, Ended);
        }

        public static void ResetLocal()
        {
            Scores.Clear();
            lastHit.Clear();
            protectedUntil.Clear();
            feed.Clear();
            Ended = false;
            EndsAt = 0;
            EndedAt = 0;
            sessionEnding = false;
            wasDead = false;
        }

        public static void Receive(Dictionary<int, Score> scores, double endsAt, bool ended)
        {
            // Scoreboards that arrive outside the Live or None phases are ignored.
            if (PvpPhase.Current != PvpPhase.Phase.Live && PvpPhase.Current != PvpPhase.Phase.None)
                return;
            Scores.Clear();
            foreach (var kv in scores) Scores[kv.Key] = kv.Value;
            EndsAt = endsAt;
            // EndedAt uses this client's own Now, and the end screen starts only once.
            if (ended && !Ended) { Ended = true; EndedAt = Now; PvpEnd.Begin(); }
        }

        // ---- per frame ----

        private static object game;   // ClientGame this state belongs to; resets when it changes

        public static void Update()
        {
            var current = ClientGame.Current;
            // A different ClientGame object means a new session. Unlike ResetLocal, this leaves
            // lastHit, protectedUntil and the feed alone.
            if (!ReferenceEquals(current, game))
            {
                game = current;
                PvpEnd.Stop();
                Scores.Clear();
                Ended = false;
                EndsAt = 0;
                sessionEnding = false;
                wasDead = false;
            }
            if (!PvpMaps.Active) return;
            var local = LocalPlayer.Instance;
            bool dead = local != null && local.IsDead;
            // Reacts only on the alive-to-dead edge, so each death is reported once, and only
            // while an armed match is still running.
            if (dead && !wasDead && EndsAt > 0 && !Ended)
            {
                if (IsHost) HostDied(LocalActor);
                else PvpScoreMessage.Died();
            }
            wasDead = dead;

            if (!IsHost || EndsAt <= 0) return;
            // Ending comes before the broadcast check. HostEnd broadcasts and resets the timer, so
            // no second send follows in the same frame.
            if (!Ended && Now >= EndsAt) HostEnd();
            if (Time.unscaledTime >= nextBroadcast) Broadcast();
            // The 20 s wait matches the countdown on the end screen. sessionEnding makes sure
            // EndSession is called only once.
            if (Ended && !sessionEnding && Now - EndedAt >= 20)
            {
                sessionEnding = true;
                Plugin.Log.LogInfo("PvP: back to the hub");
                PvpEnd.Stop();
                GameSessionManager.Instance.EndSession();
            }
        }

        public static void Draw()
        {
            if (!PvpMaps.Active || EndsAt <= 0 || Ended
                || Event.current.type != EventType.Repaint) return;
            float s = Screen.height / 1080f;
            if (hud == null)
            {
                hud = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                feedStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold };
            }
            hud.fontSize = Mathf.RoundToInt(22 * s);
            feedStyle.fontSize = Mathf.RoundToInt(16 * s);
            // Truncates, so 12.7 s left shows as 12.
            int left = Mathf.Max(0, (int)(EndsAt - Now));
            var prior = GUI.color;
            // Hidden while the scoreboard is held open.
            if (!PvpHud.ScoreboardHeld)
            {
                if (PvpBomb.IsMode) PvpBomb.DrawTop();
                else PvpHud.DrawTimer(left);
            }
            float y = 60 * s;
            foreach (var (text, since) in feed)
            {
                float age = Time.unscaledTime - since;
                // Lines older than 6 s are skipped but stay in the list until pushed out.
                if (age > 6) continue;
                // Opacity stays full for 5 s, then fades over the last second. At an age of 5.5 s
                // it is 0.5.
                GUI.color = new Color(1, 1, 1, Mathf.Clamp01((6 - age) / 1f));
                GUI.Label(new Rect(0, y, Screen.width - 40 * s, 24 * s), text, feedStyle);
                y += 24 * s;
            }
            GUI.color = prior;
        }
    }
}
