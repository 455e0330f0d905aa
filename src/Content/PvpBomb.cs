/*
 * Runs a round-based plant-and-defuse mode for two teams, where the host owns the round state and
 * everyone else only reads it. The host keeps a State object, writes it as one pipe-separated
 * string, and publishes it to the Photon room properties (or keeps it locally when offline). Every
 * client parses that string on demand through Current. Update runs each frame: it reacts to state
 * changes with banners and sounds, draws the sites and bomb, and reads the hold-to-plant/defuse
 * key. On the host it then advances the clock in HostTick; clients send plant and defuse requests
 * through PvpBombMessage. DrawTop and Draw paint the HUD from the same parsed state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using CG.Game;
using CG.Game.Player;
using CG.Space;
using Gameplay.Damage;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using LocalPlayer = CG.Game.Player.LocalPlayer;

namespace VoidGuns.Content
{
    // Search & Destroy: two bomb sites, A and B. Each round one team attacks and plants the bomb at a
    // site; the other defends and can defuse it.
    internal static partial class PvpBomb
    {
        /// <summary>
        /// Read live rather than copied, so changing a value in the config takes effect on the next
        /// read. RoundsToWin and OvertimeWins feed Target, and the second values feed the round and
        /// fuse clocks.
        /// </summary>
        public static ConfigEntry<int> RoundsToWin;
        public static ConfigEntry<int> OvertimeWins;
        public static ConfigEntry<float> BombTimer;
        public static ConfigEntry<float> RoundTime;
        public static ConfigEntry<float> PrepSeconds;
        public static ConfigEntry<float> PostSeconds;
        public static ConfigEntry<float> PlantSeconds;
        public static ConfigEntry<float> DefuseSeconds;
        public static ConfigEntry<float> SiteRadius;
        public static ConfigEntry<float> ArenaRadius;
        public static ConfigEntry<float> BlastRadius;
        public static ConfigEntry<Key> BombKey;
        /// <summary>
        /// Room custom-property key that carries the serialized State string between host and
        /// clients.
        /// </summary>
        public const string StateKey = "VoidGuns.PvpBomb";

        public static void Bind(ConfigFile config)
        {
            RoundsToWin = config.Bind("PvP", "BombRoundsToWin", 3, "Search & Destroy: round wins that take the match (3 = best of 5).");
            OvertimeWins = config.Bind("PvP", "BombOvertimeWins", 4, "Search & Destroy: at one round short each (2-2), the round wins needed instead (4 = overtime to best of 7).");
            BombTimer = config.Bind("PvP", "BombTimer", 35f, "Search & Destroy: seconds from the plant to the blast.");
            RoundTime = config.Bind("PvP", "BombRoundTime", 195f, "Search & Destroy: seconds the attackers have to plant.");
            ConfigUpgrade.Raise(RoundTime, 150f);
            PrepSeconds = config.Bind("PvP", "BombPrepSeconds", 6f, "Search & Destroy: seconds everyone is held at their base before a round.");
            PostSeconds = config.Bind("PvP", "BombPostSeconds", 6f, "Search & Destroy: seconds the round's result shows before the next.");
            PlantSeconds = config.Bind("PvP", "BombPlantSeconds", 4f, "Search & Destroy: seconds holding the bomb key to plant.");
            DefuseSeconds = config.Bind("PvP", "BombDefuseSeconds", 7f, "Search & Destroy: seconds holding the bomb key to defuse.");
            SiteRadius = config.Bind("PvP", "BombSiteRadius", 4f, "Search & Destroy: size of a bomb site's ring (m).");
            ArenaRadius = config.Bind("PvP", "BombArenaRadius", 145f, "Search & Destroy: radius of the circle the four arenas stand on (m; neighbours are 1.41 times this apart).");
            BlastRadius = config.Bind("PvP", "BombBlastRadius", 14f, "Search & Destroy: players this close to the bomb die when it goes off (m).");
            BombKey = config.Bind("PvP", "BombKey", Key.G, "Search & Destroy: hold to plant or defuse the bomb. (Not F: the game's own hold key.)");
            ConfigUpgrade.Raise(ArenaRadius, 220f);
            ConfigUpgrade.Raise(ArenaRadius, 165f);
            ConfigUpgrade.Raise(BombKey, Key.F);
        }

        /// <summary>
        /// The whole mode is inert unless the match mode is the bomb mode; Current returns null
        /// otherwise.
        /// </summary>
        public static bool IsMode => PvpMatch.Mode == PvpMatch.BombName;

        // The host publishes the state as a room property; in singleplayer the host is this player,
        // so it keeps the value locally.
        private static string offline;
        /// <summary>
        /// True when this machine published the last state as master, so Raw reads its own copy
        /// instead of waiting for the room property to come back from the server.
        /// </summary>
        private static bool owned;
        /// <summary>
        /// Reads the room property when in a room, unless this master published the value itself.
        /// Offline, or as the owning master, it reads the local copy. A missing or non-string
        /// property falls back to the local copy.
        /// </summary>
        private static string Raw => PhotonNetwork.InRoom && !(PhotonNetwork.IsMasterClient && owned)
            ? PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(StateKey, out var v) && v is string s ? s : offline : offline;

        /// <summary>
        /// Holds the raw string that produced current. The "\0" sentinel differs from any string or
        /// null, so resetting to it forces the next Current to reparse.
        /// </summary>
        private static string parsedFrom = "\0";
        private static State current;
        /// <summary>
        /// Reparses only when the raw string has changed. The tuple assignment stores both the raw
        /// text and the parsed State, then yields the State. It returns null when the mode is off
        /// or no maps are active.
        /// </summary>
        public static State Current => IsMode && PvpMaps.Active
            ? (Raw is var raw && raw != parsedFrom ? (parsedFrom = raw, current = State.Read(raw)).Item2 : current)
            : null;

        // Players dead in the current round. They sit out until the next one.
        private static readonly HashSet<int> roundDead = new HashSet<int>();
        /// <summary>
        /// Round number in which the local player died, or -1; SittingOut compares it with the
        /// current round.
        /// </summary>
        private static int diedInRound = -1;

        /// <summary>
        /// Offline play counts as hosting, so singleplayer runs HostTick and calls HostPlant and
        /// HostDefuse directly.
        /// </summary>
        private static bool IsHost => PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
        private static double Now => PvpPhase.Now;

        /// <summary>
        /// Every host-side change goes through here: the new state is serialized, kept locally, and
        /// pushed to the room only when in a room as master. The cache is then invalidated so
        /// Current rereads it. A null state publishes null, which Current parses to null.
        /// </summary>
        private static void Publish(State state)
        {
            var raw = state?.Write();
            offline = raw;
            owned = IsHost;
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [StateKey] = raw });
            parsedFrom = "\0";
        }

        /// <summary>
        /// Removes the room property only if it exists and is non-null, then resets all local state
        /// and visuals.
        /// </summary>
        public static void HostClearRoom()
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient &&
                PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(StateKey, out var v) && v != null)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [StateKey] = null });
            Clear();
        }

        /// <summary>
        /// Resets every cache, the per-round death records, the hold spot and the visuals. owned
        /// follows master status, so a master reads its local copy until it publishes again.
        /// </summary>
        public static void Clear()
        {
            offline = null;
            owned = PhotonNetwork.IsMasterClient;
            parsedFrom = "\0";
            current = null;
            seen = null;
            roundDead.Clear();
            diedInRound = -1;
            holdAt = null;
            DestroyVisuals();
        }

        // Starting the match: round 1, a random attacking team, the sites in arenas 2 and 3.
        public static void HostBegin()
        {
            // Round 1 opens directly in the live phase, with no prep hold. Random.Range with
            // integers excludes the upper bound, so Attackers is 0 or 1.
            var state = new State
            {
                Round = 1,
                Attackers = UnityEngine.Random.Range(0, 2),
                Phase = "live",
                Until = Now + RoundTime.Value,
                Sites = { [0] = SitePoint(2), [1] = SitePoint(3) },
            };
            // roundDead is host-side bookkeeping; clearing it here and at each new round keeps
            // deaths from one round out of the next.
            roundDead.Clear();
            Publish(state);
            Plugin.Log.LogInfo($"Search & Destroy: round 1, {PvpTeams.Names[state.Attackers]} attacking; sites at {state.Sites[0]} (A) and {state.Sites[1]} (B)");
        }

        // A site sits at the arena's spawn pad closest to its middle, or at the middle when it has none.
        private static Vector3 SitePoint(int slot)
        {
            // Returns Vector3.zero when the arena slot does not exist. Sites are later read
            // through SiteWorld as a point in the same arena's frame.
            var arenas = PvpMaps.Arenas;
            if (slot >= arenas.Count || arenas[slot] == null) return Vector3.zero;
            var middle = PvpWalls.MainExtent(arenas[slot]).center;
            // Picks the spawn pad nearest the arena's main extent centre by squared distance; the
            // centre itself is used when the arena has no pads.
            var pads = PvpMaps.SpawnsOf(slot);
            return pads.Count == 0
                ? middle
                : pads.Select(s => new Vector3(s[0], s[1], s[2])).OrderBy(p => (p - middle).sqrMagnitude).First();
        }

        // A player died: removed from that round.
        public static void HostOnDeath(int actor)
        {
            // Deaths in the post or over phase are not recorded, so they cannot affect a result
            // already decided.
            var state = Current;
            if (state == null) return;
            if (state.Phase == "live" || state.Phase == "prep") roundDead.Add(actor);
        }

        // Rounds to win the match: once both teams are one round short of it, overtime raises the target.
        private static int Target(State state) => state.Wins[0] < RoundsToWin.Value - 1 || state.Wins[1] < RoundsToWin.Value - 1
            ? RoundsToWin.Value
            : Mathf.Max(RoundsToWin.Value, OvertimeWins.Value);

        // Players on a team, and how many are still standing this round.
        private static (int total, int alive) Count(int team)
        {
            // A player counts as alive only if not dead now and not recorded in roundDead, so a
            // respawned player still sits out. Only the host fills roundDead.
            var total = 0;
            var alive = 0;
            foreach (var player in Enemies.Players)
            {
                var actor = PvpScore.ActorOf(player);
                if (PvpTeams.TeamOf(actor) != team) continue;
                total++;
                if (!player.IsDead && !roundDead.Contains(actor)) alive++;
            }
            return (total, alive);
        }

        private static void EndRound(State state, int winner, string reason, string bomb)
        {
            // Works on a copy so the cached current state is not changed before Publish. The
            // winner index must be 0 or 1 because it indexes Wins. A null bomb keeps the existing
            // bomb value.
            var next = state.Copy();
            next.Phase = "post";
            next.Until = Now + PostSeconds.Value;
            next.Winner = winner;
            next.Reason = reason;
            next.Wins[winner]++;
            if (bomb != null) next.Bomb = bomb;
            Publish(next);
            Plugin.Log.LogInfo($"Search & Destroy: round {state.Round} to {PvpTeams.Names[winner]} ({reason}); {next.Wins[0]}-{next.Wins[1]}");
        }

        // The bomb goes off: every living player within the blast radius is killed.
        private static void HostExplode(State state)
        {
            // The blast centre is the bomb's world position. The radius check compares squared
            // distances; with BlastRadius 14, anyone closer than 196 squared metres, i.e. 14 m, is
            // hit.
            var at = BombWorld(state);
            var damage = DataTable<DamageTypesTable>.Instance.defaultDamageType;
            foreach (var player in Enemies.Players)
            {
                if (player.IsDead) continue;
                // Twice the player's maximum hit points as damage, so a hit in range is lethal
                // regardless of current health.
                if ((player.transform.position - at).sqrMagnitude < BlastRadius.Value * BlastRadius.Value)
                    player.ApplyHitDamage(player.MaxHitPoints.Value * 2f, null, damage, at);
            }
        }

        public static void HostPlant(int actor, int site, Vector3 local)
        {
            var state = Current;
            // Accepted only in the live phase, with no bomb out yet, from a player on the
            // attacking team; anything else is ignored.
            if (state == null || state.Phase != "live" || state.Bomb != BombNone || PvpTeams.TeamOf(actor) != state.Attackers) return;
            if (site < 0 || site > 1) return;
            var next = state.Copy();
            next.Bomb = "planted";
            next.Site = site;
            next.PlantedAt = Now;
            // The bomb position is stored in the site arena's local frame, as computed by
            // PlantInput, and BombWorld maps it back to world space.
            next.BombLocal = local;
            Publish(next);
            Plugin.Log.LogInfo($"Search & Destroy: {PvpScore.NameOf(actor)} planted the bomb at {(site == 0 ? "A" : "B")}");
        }

        public static void HostDefuse(int actor)
        {
            var state = Current;
            // Requires a planted bomb during live and a player on the defending team (1 -
            // Attackers). Distance to the bomb is checked on the requesting side in PlantInput.
            if (state == null || state.Phase != "live" || state.Bomb != "planted" || PvpTeams.TeamOf(actor) != 1 - state.Attackers) return;
            Plugin.Log.LogInfo($"Search & Destroy: {PvpScore.NameOf(actor)} defused the bomb");
            EndRound(state, 1 - state.Attackers, $"{PvpScore.NameOf(actor)} defused the bomb", "defused");
        }

        // ---------------------------------------------------------------------- local side

        public static bool SittingOut => Current is State state && diedInRound == state.Round && state.Phase != "prep";
        public static bool Prepping => Current?.Phase == "prep";
        /// <summary>
        /// Seconds until prep ends, floored at zero; 0 outside prep.
        /// </summary>
        public static float PrepLeft => Prepping ? Mathf.Max(0f, (float)(Current.Until - Now)) : 0f;

        /// <summary>
        /// The state seen on the previous frame; OnChanges compares against it to fire banners and
        /// effects only once per transition.
        /// </summary>
        private static State seen;

        public static int LocalTeam => PvpTeams.LocalTeam;
        public static bool LocalAttacking => Current is State state && LocalTeam == state.Attackers;

        /// <summary>
        /// One world-space ring per site, created lazily in Visuals and destroyed in
        /// DestroyVisuals.
        /// </summary>
        private static readonly LineRenderer[] rings = new LineRenderer[2];

        private static Transform SiteArena(int site)
        {
            var arenas = PvpMaps.Arenas;
            // Site index 0 maps to arena slot 2 and index 1 to slot 3, matching the SitePoint
            // calls in HostBegin.
            var slot = 2 + site;  // A in arena 2, B in arena 3
            return slot < arenas.Count ? arenas[slot] : null;
        }

        public static Vector3 SiteWorld(State state, int site)
            => SiteArena(site) is Transform at && at != null ? at.TransformPoint(state.Sites[site]) : state.Sites[site];

        private static Vector3 BombWorld(State state)
            => SiteArena(Mathf.Clamp(state.Site, 0, 1)) is Transform at && at != null ? at.TransformPoint(state.BombLocal) : state.BombLocal;

        // A spot the local player is held at during the start of the prep phase.
        private static Vector3? holdAt;

        /// <summary>
        /// Records the spot and the time; Update keeps re-applying it during prep for 20 seconds
        /// after this call.
        /// </summary>
        public static void HoldAt(Vector3 position)
        {
            if (!IsMode) return;
            holdAt = position;
            holdSince = Time.time;
        }

        private static void Hold(LocalPlayer player)
        {
            if (holdAt is not Vector3 at || player == null || player.IsDead || player.Locomotion == null) return;
            // Snaps back only when more than 0.02 m away (0.0004 is 0.02 squared), so small drift
            // does not trigger constant teleports.
            if ((player.transform.position - at).sqrMagnitude > 0.0004f)
                player.Locomotion.SetPosition(at);
        }

        public static void DrawTop()
        {
            var state = Current;
            if (state == null) return;
            // HUD sizes are authored for a 1080-pixel-tall screen and scaled by the actual height.
            var scale = Screen.height / 1080f;
            Styles(scale);
            var oldColor = GUI.color;

            var planted = state.Bomb == "planted";
            // The timer shows the fuse when a bomb is planted, the round clock when live without a
            // bomb, and nothing otherwise.
            var left = planted
                ? (float)(state.PlantedAt + BombTimer.Value - Now)
                : state.Phase == "live" ? (float)(state.Until - Now) : 0f;
            // Rounds up and floors at zero, so 125.2 s left shows as 126 s, which the label below
            // formats as "2:06".
            var seconds = Mathf.Max(0, Mathf.CeilToInt(left));

            // Timer in the middle, each team's score either side of it.
            var box = new Rect((Screen.width - 170f * scale) * 0.5f, 118f * scale, 170f * scale, 56f * scale);
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            // A planted bomb alternates between two reds every quarter second; otherwise the clock
            // turns orange in the last 20 seconds of a live round.
            GUI.color = planted
                ? (Time.time % 0.5f < 0.25f ? new Color(1f, 0.25f, 0.15f) : new Color(1f, 0.6f, 0.4f))
                : seconds <= 20 && state.Phase == "live" ? new Color(1f, 0.45f, 0.3f) : Color.white;
            GUI.Label(new Rect(box.x, box.y + 2f * scale, box.width, 34f * scale),
                state.Phase == "live" || planted ? $"{seconds / 60}:{seconds % 60:00}" : "-:--", big);
            GUI.color = new Color(1f, 1f, 1f, 0.7f);
            GUI.Label(new Rect(box.x, box.y + 34f * scale, box.width, 18f * scale),
                planted ? "BOMB PLANTED" : $"ROUND {state.Round}  ·  FIRST TO {Target(state)}", small);

            for (var team = 0; team < 2; team++)
            {
                // Team 0's score chip sits left of the timer box and team 1's sits right, each 70
                // px wide at 1080p with a 4 px gap.
                var chip = new Rect(team == 0 ? box.x - 74f * scale : box.xMax + 4f * scale, box.y, 70f * scale, box.height);
                var color = PvpTeams.Colors[team];
                GUI.color = new Color(color.r * 0.45f, color.g * 0.45f, color.b * 0.45f, 0.75f);
                GUI.DrawTexture(chip, Texture2D.whiteTexture);
                // A coloured strip along the bottom marks the local player's own team.
                if (LocalTeam == team)
                {
                    GUI.color = color;
                    GUI.DrawTexture(new Rect(chip.x, chip.yMax - 3f * scale, chip.width, 3f * scale), Texture2D.whiteTexture);
                }
                GUI.color = Color.white;
                GUI.Label(new Rect(chip.x, chip.y + 2f * scale, chip.width, 34f * scale), state.Wins[team].ToString(), big);
                GUI.color = new Color(1f, 1f, 1f, 0.75f);
                GUI.Label(new Rect(chip.x, chip.y + 34f * scale, chip.width, 18f * scale),
                    PvpTeams.Names[team] + (state.Attackers == team ? " ATK" : ""), small);
            }

            // A negative LocalTeam means the player has no team, so no role line is shown.
            if (LocalTeam >= 0)
            {
                GUI.color = LocalAttacking ? new Color(1f, 0.7f, 0.35f) : new Color(0.55f, 0.85f, 1f);
                GUI.Label(new Rect(0f, box.yMax + 4f * scale, Screen.width, 24f * scale),
                    LocalAttacking ? "ATTACKING" : "DEFENDING", label);
            }
            GUI.color = oldColor;
        }

        /// <summary>
        /// Order matters: death is detected before OnChanges, and host logic runs last. A state
        /// published by HostTick is therefore seen by the local side on the next frame.
        /// </summary>
        public static void Update()
        {
            var state = Current;
            if (state == null)
            {
                // When the mode ends, the visuals are torn down once and seen is cleared so the
                // next state fires its banners afresh.
                if (seen != null) { seen = null; DestroyVisuals(); }
                return;
            }
            var player = LocalPlayer.Instance;

            var dead = player != null && player.IsDead;
            // Edge-triggered on the transition to dead, so a death is recorded once and only
            // during live or prep.
            if (dead && !wasDead && (state.Phase == "live" || state.Phase == "prep"))
                diedInRound = state.Round;
            wasDead = dead;

            OnChanges(state);

            // During prep, keep the player at the held spot for up to 20 seconds after it was set.
            if (state.Phase == "prep" && Time.time - holdSince < 20f) Hold(player);

            Visuals(state);
            PlantInput(state, player);

            if (IsHost) HostTick();
        }

        /// <summary>
        /// Previous frame's death flag, used for that edge detection.
        /// </summary>
        private static bool wasDead;
        private static float holdSince;

        /// <summary>
        /// Returns early unless the phase, round or bomb status changed since the last frame, so
        /// each banner and sound fires once per transition.
        /// </summary>
        private static void OnChanges(State state)
        {
            var old = seen;
            seen = state;
            if (old != null && old.Phase == state.Phase && old.Round == state.Round && old.Bomb == state.Bomb) return;

            var role = LocalAttacking ? "ATTACK  ·  plant the bomb at A or B" : "DEFEND  ·  stop the plant, or defuse";
            // The round banner fires on entering prep, or on a live state for a new round. That
            // second case covers round 1, which starts live, and a client joining mid-round.
            if (state.Phase == "prep" || (state.Phase == "live" && (old == null || old.Round != state.Round)))
            {
                // Uses the same condition as Target: overtime is shown once both teams are at
                // least one round short of RoundsToWin.
                PvpBanner.Show(state.Wins[0] >= RoundsToWin.Value - 1 && state.Wins[1] >= RoundsToWin.Value - 1
                    ? $"ROUND {state.Round}  ·  OVERTIME" : $"ROUND {state.Round}", role);
                if (state.Phase == "prep")
                {
                    HealLocal();
                    PvpCountdown.PlayStartSong(LocalTeam);
                }
            }
            if (state.Bomb == "planted" && (old == null || old.Bomb != "planted"))
            {
                PvpBanner.Show("BOMB PLANTED", "SITE " + (state.Site == 0 ? "A" : "B") + "  ·  " + (LocalAttacking ? "defend it" : "defuse it"));
                // The game's own power cell insert sound, for the plant clanking into place.
                ShotEffects.PlayLocal("rifle-power-cell-insert", 1f);
                // Zero makes the first warning click play on the first Visuals call after the
                // plant.
                nextBeep = 0f;
            }
            // Every client plays the blast effect when it first sees the exploded status; the
            // damage itself is applied only by the host in HostExplode.
            if (state.Bomb == BombBoom && (old == null || old.Bomb != BombBoom))
                Explode(BombWorld(state));
            if (state.Phase == "post" && (old == null || old.Phase != "post"))
            {
                var won = state.Winner == LocalTeam;
                PvpBanner.Show(state.Winner >= 0 ? PvpTeams.Names[state.Winner] + " WINS THE ROUND" : "ROUND OVER",
                    $"{state.Reason}  ·  BLUE {state.Wins[0]} - {state.Wins[1]} RED");
                // The local player hears one sound for a round their team won and another for any
                // other result.
                ShotEffects.PlayLocal(won ? "rifle-power-cell-insert" : "weapon-jam", 0.8f);
            }
        }

        // The game's explosion prefabs sit in memory outside any scene, as roots: find them by name
        // among everything loaded.
        private static GameObject explosionPrefab;
        /// <summary>
        /// Set after the first search. The scan reruns on each call while no prefab has been found,
        /// since the early return also requires a non-null result.
        /// </summary>
        private static bool explosionLooked;

        private static GameObject ExplosionPrefab()
        {
            if (explosionLooked && explosionPrefab != null) return explosionPrefab;
            explosionLooked = true;
            // Candidates are root objects that belong to no valid scene and whose name contains
            // the given substring, ignoring case.
            var candidates = Resources.FindObjectsOfTypeAll<GameObject>()
                .Where(go => go != null && !go.scene.IsValid() && go.transform.parent == null
                    && go.name.IndexOf("xplosion", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // Preferred names first, skipping the Hollow variants where another match exists.
            foreach (var name in new[] { "VFX_Ship_Explosion_L", "VFX_Explosion_L", "Explosion_L", "Mine_Explosion", "VFX_Ship_Explosion" })
            {
                // For each preferred name in order, a match without "Hollow" in its name wins; any
                // match is the fallback. The first name with a match ends the search.
                explosionPrefab = candidates.FirstOrDefault(go => go.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0
                    && go.name.IndexOf("Hollow", StringComparison.OrdinalIgnoreCase) < 0)
                    ?? candidates.FirstOrDefault(go => go.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                if (explosionPrefab != null) break;
            }
            // Logs the choice and up to 12 distinct candidate names.
            Plugin.Log.LogInfo("Search & Destroy blast effect: " + (explosionPrefab != null ? explosionPrefab.name : "none loaded")
                + " (explosion prefabs in memory: " + string.Join(", ", candidates.Select(c => c.name).Distinct().Take(12)) + ")");
            return explosionPrefab;
        }

        private static void Explode(Vector3 at)
        {
            // Prefab failures only log a warning, so the flash, bursts and sounds below still
            // play.
            try
            {
                var prefab = ExplosionPrefab();
                if (prefab != null)
                {
                    var boom = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                    boom.SetActive(true);
                    foreach (var particles in boom.GetComponentsInChildren<ParticleSystem>(true)) particles.Play(true);
                    // The instance is destroyed 12 seconds after spawning.
                    UnityEngine.Object.Destroy(boom, 12f);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Search & Destroy blast effect failed: {e.Message}"); }

            // A bright flash that fades out.
            var flash = new GameObject("VoidGuns_BombFlash");
            flash.transform.position = at;
            // GlowLight.Add returns the Light that FadeFlash dims; the coroutine runs on the
            // plugin's MonoBehaviour.
            var glow = GlowLight.Add(flash, new Color(1f, 0.6f, 0.25f), 45f, 400000f);
            Plugin.Instance.StartCoroutine(FadeFlash(flash, glow));

            var burst = new Color(1f, 0.55f, 0.15f);
            ShotEffects.Burst(at, burst);
            ShotEffects.Burst(at + Vector3.up * 2f, burst);
            ShotEffects.Burst(at + UnityEngine.Random.onUnitSphere * 3f, Plugin.EnemyGlowColor.Value);
            // The game's large explosion sounds by keyword; a hull impact if none of them plays.
            if (!GatlingShot.PlayKeywords("event:enemyexplosion_large_generic;payload_projectile_nuke_explosion;defect_explosionnormal;explosion", at, 0.9f, 2.5f, 0f))
                ShotEffects.PlayAt("impact-hull-metal-1", at, 3f, 400f, 0.5f);
        }

        private static System.Collections.IEnumerator FadeFlash(GameObject flash, Light light)
        {
            // Stops early if the flash object is destroyed elsewhere.
            for (var t = 0f; t < 1.6f && flash != null; t += Time.deltaTime)
            {
                // Quadratic falloff over 1.6 s: at t = 0.8 the intensity is 400000 × 0.5² =
                // 100000, and it reaches zero at the end.
                GlowLight.Set(light, 400000f * Mathf.Pow(1f - t / 1.6f, 2f));
                yield return null;
            }
            if (flash != null) UnityEngine.Object.Destroy(flash);
        }

        private static void HealLocal()
        {
            var player = LocalPlayer.Instance;
            // Runs on entering prep, so every living player starts the round at full health.
            if (player != null && !player.IsDead) player.Heal(player.MaxHitPoints.Value);
        }

        // ---------------------------------------------------------------------- plant / defuse

        private static void PlantInput(State state, LocalPlayer me)
        {
            // What's within reach: a site to plant at when attacking with no bomb out, or the
            // planted bomb to defuse when defending.
            string action = null;
            // Site stays -1 unless an attacker is inside a ring. Keyboard.current is checked here,
            // so the key read further down only happens when this block set an action.
            var site = -1;
            if (me != null && !me.IsDead && !SittingOut && state.Phase == "live" && Keyboard.current != null)
            {
                var position = me.transform.position;
                var reach = SiteRadius.Value;
                if (LocalAttacking && state.Bomb == BombNone)
                {
                    // Both sites are tested; if the player were inside both rings, B would win
                    // because it is checked last.
                    for (var s = 0; s < 2; s++)
                        if ((SiteWorld(state, s) - position).sqrMagnitude < reach * reach)
                        {
                            action = s == 0 ? "plant A" : "plant B";
                            site = s;
                        }
                }
                else if (!LocalAttacking && state.Bomb == "planted")
                {
                    // Defusing needs the player within 3 m of the bomb (9 is 3 squared),
                    // independent of SiteRadius.
                    if ((BombWorld(state) - position).sqrMagnitude < 9f) action = "defuse";
                }
            }

            // Changing or losing the action resets progress and allows a new request.
            if (action == null || action != PvpBomb.action) { progress = 0f; requested = false; }
            PvpBomb.action = action;
            // Releasing the key resets progress, but requested stays set while the action is
            // unchanged. After one request, holding again at the same spot sends nothing until the
            // action changes.
            if (action == null || BombKey.Value == Key.None || !Keyboard.current[BombKey.Value].isPressed)
            {
                progress = 0f;
                return;
            }
            // Progress builds up with frame time, so with PlantSeconds 4 the request is sent on
            // the first frame where 4 seconds of continuous holding have accrued.
            var needed = action == "defuse" ? DefuseSeconds.Value : PlantSeconds.Value;
            progress += Time.deltaTime;
            if (progress >= needed && !requested)
            {
                requested = true;
                if (action == "defuse")
                {
                    if (IsHost) HostDefuse(PvpScore.LocalActor);
                    else PvpBombMessage.Defuse();
                }
                else
                {
                    var arena = SiteArena(site);
                    // The bomb point is 0.1 m above the player's position along their up axis,
                    // converted into the site arena's frame to match what BombWorld expects.
                    var local = arena != null ? arena.InverseTransformPoint(me.transform.position + me.transform.up * 0.1f) : me.transform.position;
                    if (IsHost) HostPlant(PvpScore.LocalActor, site, local);
                    else PvpBombMessage.Plant(site, local);
                }
            }
        }

        // ------------------------------------------------------------ sites and bomb visuals

        private static Material Unlit(ref Material cache, string name, Color color, float glow)
        {
            // Creates one material per cache slot with the HDRP unlit shader and keeps it from
            // being unloaded. Colour and emission are rewritten on every call, so one slot shows
            // one colour at a time.
            if (cache == null)
            {
                cache = new Material(Shader.Find("HDRP/Unlit")) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            }
            cache.SetColor("_UnlitColor", color);
            cache.SetColor("_EmissiveColor", color * glow);
            return cache;
        }

        private static void Visuals(State state)
        {
            var radius = SiteRadius.Value;
            // Rings are created on demand, and skipped while the site's arena does not exist.
            for (var site = 0; site < 2; site++)
            {
                var arena = SiteArena(site);
                if (arena == null) continue;
                if (rings[site] == null)
                {
                    // Unparented, drawn in world space.
                    var go = new GameObject("VoidGuns_BombSite" + (site == 0 ? "A" : "B"));
                    var ring = go.AddComponent<LineRenderer>();
                    ring.loop = true;
                    ring.positionCount = 40;
                    ring.useWorldSpace = true;
                    ring.shadowCastingMode = ShadowCastingMode.Off;
                    ring.receiveShadows = false;
                    rings[site] = ring;
                }
                var line = rings[site];
                // Red once that site's bomb is out, so there's no doubt which one it is.
                var color = state.Bomb == "planted" && state.Site == site ? new Color(1f, 0.25f, 0.15f) : new Color(1f, 0.75f, 0.2f);
                line.sharedMaterial = Unlit(ref ringMaterials[site], "VoidGuns_BombRing", color, 6f);
                line.startWidth = line.endWidth = 0.08f;
                var center = SiteWorld(state, site);
                var up = arena.up;
                // Builds an orthonormal pair in the arena's floor plane: i is the arena's forward
                // with its up component removed, and j = up × i. The 40 ring points sweep a circle
                // of SiteRadius in that plane.
                var i = Vector3.ProjectOnPlane(arena.forward, up).normalized;
                var j = Vector3.Cross(up, i);
                for (var p = 0; p < 40; p++)
                {
                    var angle = p / 40f * Mathf.PI * 2f;
                    // Lifted 0.08 m off the floor along the arena's up axis.
                    line.SetPosition(p, center + up * 0.08f + (i * Mathf.Cos(angle) + j * Mathf.Sin(angle)) * radius);
                }
            }

            var planted = state.Bomb == "planted";
            // The bomb model is built once per plant and destroyed when the bomb is no longer
            // planted, including after a defuse or explosion.
            if (planted && bomb == null)
            {
                bomb = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                bomb.name = "VoidGuns_Bomb";
                // Colliders are removed so the model cannot block movement or shots.
                UnityEngine.Object.Destroy(bomb.GetComponent<Collider>());
                bomb.GetComponent<MeshRenderer>().sharedMaterial = Unlit(ref bombMaterial, "VoidGuns_BombBody", new Color(0.08f, 0.08f, 0.09f), 0.2f);
                bomb.transform.localScale = new Vector3(0.45f, 0.18f, 0.45f);
                var blinks = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(blinks.GetComponent<Collider>());
                blinks.transform.SetParent(bomb.transform, false);
                blinks.transform.localPosition = Vector3.up * 1.1f;
                blinks.transform.localScale = new Vector3(0.45f, 1.2f, 0.45f);
                bombLight = blinks.transform;
            }
            if (!planted && bomb != null) { UnityEngine.Object.Destroy(bomb); bomb = null; }
            if (bomb != null)
            {
                var arena = SiteArena(Mathf.Clamp(state.Site, 0, 1));
                // Raised 0.18 m, half the height of a Unity cylinder scaled to 0.18 on y, so it
                // rests on the surface.
                bomb.transform.position = BombWorld(state) + (arena != null ? arena.up : Vector3.up) * 0.18f;
                bomb.transform.rotation = arena != null ? arena.rotation : Quaternion.identity;
                var left = (float)(state.PlantedAt + BombTimer.Value - Now);
                // The beep interval shrinks with the fuse: a full fuse gives 1 s, half gone gives
                // 0.59 s, and the end gives 0.18 s.
                var interval = Mathf.Lerp(0.18f, 1f, Mathf.Clamp01(left / BombTimer.Value));
                // The light is lit for the first 40% of each interval after a click, since
                // nextBeep − 0.6 × interval equals click time + 0.4 × interval.
                var on = Time.time < nextBeep - interval * 0.6f;
                // The game's own low-power warning click, played at the bomb, faster as the fuse runs down.
                if (Time.time >= nextBeep)
                {
                    nextBeep = Time.time + interval;
                    ShotEffects.PlayAt("low-power-warning-click", bomb.transform.position, 1.2f, 60f, 1.6f);
                }
                bombLight.GetComponent<MeshRenderer>().sharedMaterial = Unlit(ref lightMaterial, "VoidGuns_BombLight", on ? new Color(1f, 0.15f, 0.1f) : new Color(0.25f, 0.03f, 0.02f), on ? 10f : 1f);
            }
        }

        /// <summary>
        /// Bomb status strings written into State: "none" before a plant, and "exploded" after the
        /// blast; "planted" and "defused" are used as literals elsewhere.
        /// </summary>
        private static readonly string BombNone = "none";
        private static readonly string BombBoom = "exploded";

        /// <summary>
        /// Materials are kept for reuse; only the ring and bomb GameObjects are destroyed.
        /// </summary>
        private static void DestroyVisuals()
        {
            for (var i = 0; i < 2; i++)
                if (rings[i] != null) { UnityEngine.Object.Destroy(rings[i].gameObject); rings[i] = null; }
            if (bomb != null) { UnityEngine.Object.Destroy(bomb); bomb = null; }
        }

        /// <summary>
        /// Seconds the key has been held for the current action.
        /// </summary>
        private static float progress;
        /// <summary>
        /// The current reachable action: null, "plant A", "plant B" or "defuse"; Draw reads it for
        /// the prompt.
        /// </summary>
        private static string action;
        /// <summary>
        /// Set once a plant or defuse request has been sent for the current action.
        /// </summary>
        private static bool requested;
        private static GameObject bomb;
        /// <summary>One per site, since Unlit rewrites a cached material's colour on every call.</summary>
        private static readonly Material[] ringMaterials = new Material[2];
        private static Material bombMaterial;
        private static Material lightMaterial;
        private static Transform bombLight;
        /// <summary>
        /// Time.time of the next warning click.
        /// </summary>
        private static float nextBeep;
        /// <summary>
        /// Grows by one per left click and wraps over the current candidate list.
        /// </summary>
        private static int spectateIndex;
        private static CG.Game.Player.Player spectated;
        /// <summary>
        /// Smoothed camera position; cameraPlaced is false until the first placement, which snaps
        /// instead of easing.
        /// </summary>
        private static Vector3 cameraPosition;
        private static bool cameraPlaced;

        /// <summary>
        /// Spectating also stops once the phase is over or the match score has ended.
        /// </summary>
        public static bool Spectating => SittingOut && Current?.Phase != "over" && !PvpScore.Ended;

        // Who there is to watch, in a fixed order so left click moves along the same list.
        private static List<CG.Game.Player.Player> LivingTeammates()
        {
            // Ordering by actor number keeps the list stable between frames, so the click index
            // walks through the same players.
            var team = LocalTeam;
            var me = LocalPlayer.Instance;
            return Enemies.Players
                .Where(p => p != null && p != me && !p.IsDead && PvpTeams.TeamOf(PvpScore.ActorOf(p)) == team && !KnownRoundDead(PvpScore.ActorOf(p)))
                .OrderBy(p => PvpScore.ActorOf(p))
                .ToList();
        }

        /// <summary>
        /// Only the host fills roundDead, so on clients this filter never removes anyone and only
        /// IsDead applies.
        /// </summary>
        private static bool KnownRoundDead(int actor) => IsHost && roundDead.Contains(actor);

        // Only teammates inside the player's own arena can be watched; left click moves to the next one.
        public static void ApplySpectate()
        {
            // Leaving spectate resets placement so the next time it starts with a snap rather than
            // easing from a stale spot.
            if (!Spectating) { cameraPlaced = false; spectated = null; return; }
            var camera = UnityEngine.Camera.main;
            if (camera == null) return;

            var candidates = LivingTeammates();
            var frame = PvpMaps.ArenaTransform;
            if (frame != null)
                candidates.RemoveAll(p => !PvpWalls.Box.Contains(frame.InverseTransformPoint(p.transform.position)));
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame && candidates.Count > 0) spectateIndex++;

            Vector3 from, to, up;
            if (candidates.Count > 0)
            {
                // Double modulo keeps the index non-negative: index 5 with 3 candidates gives 2.
                spectated = candidates[((spectateIndex % candidates.Count) + candidates.Count) % candidates.Count];
                var t = spectated.transform;
                up = t.up;
                var forward = Vector3.ProjectOnPlane(t.forward, up).normalized;
                to = t.position + up * 1.6f;
                // Third-person view: the look target is 1.6 m up the player's axis, and the camera
                // sits 3.6 m behind it and 1.1 m higher.
                from = to - forward * 3.6f + up * 1.1f;
            }
            else
            {
                spectated = null;
                // Nobody left to watch: circle high above the bomb, or between the two sites.
                var state = Current;
                var focus = state is { Bomb: "planted" } ? BombWorld(state) : state != null ? (SiteWorld(state, 0) + SiteWorld(state, 1)) * 0.5f : Vector3.zero;
                up = frame != null ? frame.up : Vector3.up;
                // Orbits at 6 degrees per second of unscaled time, 45 m out and 25 m up from the
                // focus.
                var look = Quaternion.AngleAxis(Time.unscaledTime * 6f, up) * (frame != null ? frame.forward : Vector3.forward);
                to = focus;
                from = focus + look * 45f + up * 25f;
            }

            // Exponential smoothing independent of frame rate: at 60 fps the camera covers about
            // 15% of the remaining gap each frame (1 − e^(−10/60)).
            cameraPosition = cameraPlaced ? Vector3.Lerp(cameraPosition, from, 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime)) : from;
            cameraPlaced = true;
            camera.transform.SetPositionAndRotation(cameraPosition, Quaternion.LookRotation(to - cameraPosition, up));
        }

        // -------------------------------------------------------------------- HUD

        private static GUIStyle big;
        private static GUIStyle small;
        private static GUIStyle label;
        private static GUIStyle prompt;

        /// <summary>
        /// Styles are built once from the current skin; font sizes are recomputed on every call. At
        /// a 1440-pixel-tall screen, big becomes round(26 × 1.333) = 35.
        /// </summary>
        private static void Styles(float scale)
        {
            if (big == null)
            {
                big = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                prompt = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            }
            big.fontSize = Mathf.RoundToInt(26f * scale);
            small.fontSize = Mathf.RoundToInt(12f * scale);
            label.fontSize = Mathf.RoundToInt(18f * scale);
            prompt.fontSize = Mathf.RoundToInt(20f * scale);
        }

        public static void Draw()
        {
            var state = Current;
            // Draws only on Repaint events, so layout passes do not paint twice.
            if (state == null || PvpScore.Ended || Event.current.type != EventType.Repaint) return;
            var scale = Screen.height / 1080f;
            Styles(scale);
            var oldColor = GUI.color;

            // Site markers: a floating letter over each site, flashing once its bomb is out.
            var camera = UnityEngine.Camera.main;
            if (camera != null && state.Phase != "over")
            {
                for (var site = 0; site < 2; site++)
                {
                    var worldPosition = SiteWorld(state, site) + (SiteArena(site) != null ? SiteArena(site).up : Vector3.up) * 2.5f;
                    var screen = camera.WorldToScreenPoint(worldPosition);
                    // A non-positive z means the point is behind the camera, so its marker is
                    // skipped.
                    if (screen.z <= 0f) continue;
                    var planted = state.Bomb == "planted" && state.Site == site;
                    var distance = Vector3.Distance(camera.transform.position, worldPosition);
                    // GUI y runs top-down while screen y runs bottom-up, hence the Screen.height
                    // flip.
                    var rect = new Rect(screen.x - 60f * scale, Screen.height - screen.y - 30f * scale, 120f * scale, 30f * scale);
                    GUI.color = new Color(0f, 0f, 0f, 0.6f);
                    // A black copy offset by 2 px acts as a drop shadow under the letter.
                    GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), site == 0 ? "A" : "B", big);
                    GUI.color = planted ? (Time.time % 0.5f < 0.25f ? new Color(1f, 0.25f, 0.15f) : Color.white) : new Color(1f, 0.8f, 0.3f);
                    GUI.Label(rect, site == 0 ? "A" : "B", big);
                    GUI.color = new Color(1f, 1f, 1f, 0.7f);
                    GUI.Label(new Rect(rect.x, rect.yMax - 4f * scale, rect.width, 18f * scale), $"{distance:0} m", small);
                }
            }

            // Plant / defuse prompt while in reach.
            if (action != null)
            {
                var needed = action == "defuse" ? DefuseSeconds.Value : PlantSeconds.Value;
                var text = progress > 0f ? (action == "defuse" ? "DEFUSING..." : "PLANTING...")
                    : "Hold " + BombKey.Value.ToString().ToUpperInvariant() + " to " + (action == "defuse" ? "defuse the bomb" : "plant the bomb at " + action.Substring(6));
                var rect = new Rect(0f, Screen.height * 0.62f, Screen.width, 30f * scale);
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, prompt);
                GUI.color = Color.white;
                GUI.Label(rect, text, prompt);
                if (progress > 0f)
                {
                    var bar = new Rect((Screen.width - 300f * scale) * 0.5f, rect.yMax + 6f * scale, 300f * scale, 10f * scale);
                    GUI.color = new Color(0f, 0f, 0f, 0.6f);
                    GUI.DrawTexture(bar, Texture2D.whiteTexture);
                    GUI.color = action == "defuse" ? new Color(0.55f, 0.85f, 1f) : new Color(1f, 0.7f, 0.35f);
                    // The fill fraction is clamped, so it stays at full width once progress passes
                    // the required time.
                    GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(progress / needed), bar.height), Texture2D.whiteTexture);
                }
            }

            if (Spectating)
            {
                var watching = spectated != null ? "SPECTATING  " + PvpScore.NameOf(PvpScore.ActorOf(spectated)).ToUpperInvariant() : "NO TEAMMATES LEFT";
                var rect = new Rect(0f, Screen.height - 150f * scale, Screen.width, 30f * scale);
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), watching, prompt);
                GUI.color = Color.white;
                GUI.Label(rect, watching, prompt);
                GUI.color = new Color(1f, 1f, 1f, 0.7f);
                // The hint line sits directly under the spectate label.
                GUI.Label(new Rect(0f, rect.yMax, Screen.width, 22f * scale), "You're out until the next round  ·  left click: next teammate", small);
            }
            GUI.color = oldColor;
        }

        // The host's round clock: prep gives way to live; live ends on a wiped-out team, the bomb or the
        // clock; after the result has shown, the match ends at the target or the next round starts with
        // the sides swapped and everyone sent home.
        private static void HostTick()
        {
            // HostTick assumes it runs only on the host and changes the state only through
            // Publish.
            var state = Current;
            if (state == null) return;
            var now = Now;
            if (state.Phase == "prep")
            {
                // Prep holds until its deadline, then live starts with a fresh round clock
                // measured from the moment of the switch.
                if (now < state.Until) return;
                var live = state.Copy();
                live.Phase = "live";
                live.Until = now + RoundTime.Value;
                Publish(live);
                Plugin.Log.LogInfo($"Search & Destroy: round {state.Round} live");
            }
            else if (state.Phase == "live")
            {
                var attackers = Count(state.Attackers);
                var defenders = Count(1 - state.Attackers);
                // The bomb is checked before the wipe rules, so a detonation decides the round
                // even if the defenders die on the same frame.
                if (state.Bomb == "planted" && now >= state.PlantedAt + BombTimer.Value)
                {
                    HostExplode(state);
                    EndRound(state, state.Attackers, "the bomb exploded", BombBoom);
                }
                else if (defenders.total > 0 && defenders.alive == 0)
                    EndRound(state, state.Attackers, "defenders wiped out", null);
                // Once planted, only the bomb or a defuse decides for the defenders.
                else if (state.Bomb == BombNone && attackers.total > 0 && attackers.alive == 0)
                    EndRound(state, 1 - state.Attackers, "attackers wiped out", null);
                else if (state.Bomb == BombNone && now >= state.Until)
                    EndRound(state, 1 - state.Attackers, "no plant in time", null);
            }
            else if (state.Phase == "post" && now >= state.Until)
            {
                var next = state.Copy();
                int target = Target(state);
                // Compared against the target computed from the final score, so at 2-2 with
                // overtime a 3-2 result plays on.
                if (state.Wins[0] >= target || state.Wins[1] >= target)
                {
                    next.Phase = "over";
                    Publish(next);
                    Plugin.Log.LogInfo($"Search & Destroy: {PvpTeams.Names[state.Wins[0] >= target ? 0 : 1]} wins the match {state.Wins[0]}-{state.Wins[1]}");
                    PvpScore.HostEnd();
                    return;
                }
                // Sites and Wins carry over through Copy. The sides swap, the bomb and result
                // fields reset, and prep holds everyone for PrepSeconds.
                next.Round++;
                next.Attackers = 1 - state.Attackers;
                next.Phase = "prep";
                next.Until = now + PrepSeconds.Value;
                next.Bomb = BombNone;
                next.Site = -1;
                next.Winner = -1;
                next.Reason = "";
                roundDead.Clear();
                Publish(next);
                // Sends both teams back to their own bases for the new round.
                PvpMaps.SendTeamsHome();
                Plugin.Log.LogInfo($"Search & Destroy: round {next.Round}, {PvpTeams.Names[next.Attackers]} attacking");
            }
        }

        // Shown in the final scoreboard.
        public static string Headline()
        {
            var state = Current;
            if (state == null) return null;
            // A tied score, such as a match ended early, reports a draw.
            var winner = state.Wins[0] == state.Wins[1] ? -1 : (state.Wins[0] > state.Wins[1] ? 0 : 1);
            return (winner < 0 ? "DRAW" : PvpTeams.Names[winner] + " TEAM WINS") + $"   {state.Wins[0]} - {state.Wins[1]}";
        }

        // ------------------------------------------------------------------ the shared round state

        internal sealed class State
        {
            /// <summary>
            /// Phase values used are "none", "prep", "live", "post" and "over". Until is the
            /// deadline of the current prep, live or post phase in PvpPhase.Now time. Site is -1
            /// until a plant, and Winner is -1 until a round ends.
            /// </summary>
            public int Round = 1;
            public int Attackers;
            public string Phase = "none";
            public double Until;
            public int[] Wins = new int[2];
            public string Bomb = BombNone;
            public int Site = -1;
            public double PlantedAt;
            public Vector3 BombLocal;
            public Vector3[] Sites = new Vector3[2];
            public int Winner = -1;
            public string Reason = "";

            public State Copy()
            {
                // MemberwiseClone would share the arrays, so Wins and Sites are cloned. Otherwise
                // editing a copy's score would also change the state Current has cached.
                var copy = (State)MemberwiseClone();
                copy.Wins = (int[])Wins.Clone();
                copy.Sites = (Vector3[])Sites.Clone();
                return copy;
            }

            public string Write()
            {
                // The "R" round-trip format with invariant culture keeps doubles parseable on
                // every machine whatever the locale.
                string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
                string V(Vector3 v) => F(v.x) + "|" + F(v.y) + "|" + F(v.z);
                // Fields appear in a fixed order of 20 pipe-separated items, with three for each
                // vector. Pipes in Reason become "/" so the split count stays at 20.
                return string.Join("|", new object[]
                {
                    Round, Attackers, Phase, F(Until), Wins[0], Wins[1], Bomb, Site, F(PlantedAt),
                    V(BombLocal), V(Sites[0]), V(Sites[1]), Winner, Reason.Replace("|", "/"),
                });
            }

            public static State Read(string raw)
            {
                // A null raw string splits into a single empty field, which fails the length check
                // below and yields null.
                var p = (raw ?? "").Split('|');
                // Unparseable numbers become 0 instead of throwing.
                double D(int i) => double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
                int I(int i) => int.TryParse(p[i], out var v) ? v : 0;
                Vector3 V(int i) => new Vector3((float)D(i), (float)D(i + 1), (float)D(i + 2));
                // Anything shorter than the 20 fields Write produces is treated as no state.
                if (p.Length < 20) return null;
                return new State
                {
                    Round = I(0), Attackers = I(1), Phase = p[2], Until = D(3),
                    Wins = new[] { I(4), I(5) }, Bomb = p[6], Site = I(7), PlantedAt = D(8),
                    BombLocal = V(9), Sites = new[] { V(12), V(15) }, Winner = I(18), Reason = p[19],
                };
            }
        }
    }
}
