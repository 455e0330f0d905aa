/*
 * Keeps the two-team split for the team modes as a comma-separated "actor:team" string and answers
 * team questions from it. Raw picks which copy of that string to read, and Table turns it into a
 * cached dictionary, parsing again only when the string changes. The host methods build a new
 * table and store it through Set, which updates the local copy, the room property and the parse
 * cache together. TeamOf underlies SameTeam, Kills and DrawTags, so every team check gives -1 or
 * false outside a team mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Player = CG.Game.Player.Player;
using LocalPlayer = CG.Game.Player.LocalPlayer;

namespace VoidGuns.Content
{
    /// <summary>
    /// Team Deathmatch. Two teams, no team damage, first to TeamKillLimit kills wins.
    ///
    /// Teams are synced as a master-held table "actor:team,actor:team" in the room properties. The
    /// host writes it (assigning new joiners to the smaller side), every client reads it.
    /// </summary>
    static class PvpTeams
    {
        public const string TeamsKey = "VoidGuns.PvpTeams";

        public static ConfigEntry<int> TeamKillLimit;
        public static void Bind(ConfigFile config)
        {
            TeamKillLimit = config.Bind("PvP", "TeamKillLimit", 30,
                "Team kills that win a Team Deathmatch.");
        }

        public static readonly string[] Names = { "BLUE", "RED" };
        public static readonly Color[] Colors = { new Color(0.35f, 0.65f, 1f), new Color(1f, 0.38f, 0.3f) };

        public static bool IsTeamMode => PvpMatch.Mode == PvpMatch.TeamName
                                      || PvpMatch.Mode == PvpMatch.BombName;

        static string offlineTeams;   // single-player / master before the table arrives

        static string Raw
        {
            get
            {
                if (!PhotonNetwork.InRoom) return offlineTeams;
                // While the master holds a table of its own, it reads that copy rather than the
                // room property.
                if (PhotonNetwork.IsMasterClient && offlineTeams != null) return offlineTeams;
                // A missing or non-string room value falls back to the local copy, which may be
                // null.
                return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(TeamsKey, out object v)
                    && v is string s ? s : offlineTeams;
            }
        }

        static readonly Dictionary<int, int> teams = new Dictionary<int, int>();
        static string parsedFrom;

        static Dictionary<int, int> Table
        {
            get
            {
                string raw = Raw;
                // Strings compare by value, so parsing only happens when the text itself differs
                // from the last parse.
                if (raw != parsedFrom)
                {
                    parsedFrom = raw;
                    teams.Clear();
                    // Null parses as an empty string, giving an empty table. Malformed pairs are
                    // skipped, and a repeated actor keeps its last team; "3:0,5:1" gives 3→0 and
                    // 5→1.
                    foreach (string pair in (raw ?? "").Split(','))
                    {
                        string[] kv = pair.Split(':');
                        if (kv.Length == 2 && int.TryParse(kv[0], out int actor) && int.TryParse(kv[1], out int team))
                            teams[actor] = team;
                    }
                }
                return teams;
            }
        }

        public static int TeamOf(int actor) => IsTeamMode && Table.TryGetValue(actor, out int t) ? t : -1;
        public static int LocalTeam => TeamOf(PvpScore.LocalActor);
        /// <summary>
        /// The &gt;= 0 check stops two unassigned players, both -1, from counting as teammates.
        /// </summary>
        public static bool SameTeam(int a, int b) => IsTeamMode && TeamOf(a) >= 0 && TeamOf(a) == TeamOf(b);

        /// <summary>Host, when the round ends: forget the table.</summary>
        public static void HostClearRoom()
        {
            // The null is written only when the property holds a value, so an empty room gets no
            // update. The local state is cleared either way.
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(TeamsKey, out object v) && v != null)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [TeamsKey] = null });
            Clear();
        }

        static void Set(Dictionary<int, int> table)
        {
            string raw = string.Join(",", table.Select(e => $"{e.Key}:{e.Value}"));
            offlineTeams = raw;
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [TeamsKey] = raw });
            // Resetting parsedFrom makes the next Table read parse the new string.
            parsedFrom = null;
        }

        /// <summary>Host, at round start: split everyone into the two teams at random.</summary>
        public static void HostAssign()
        {
            // Offline, a single entry for actor 0 stands for the local player.
            List<int> actors = PhotonNetwork.InRoom
                ? PhotonNetwork.PlayerList.Select(p => p.ActorNumber).ToList()
                : new List<int> { 0 };
            var table = new Dictionary<int, int>();
            int n = UnityEngine.Random.Range(0, 2);
            // The order is shuffled and teams alternate from a random start, so team sizes differ
            // by at most one. With five actors and n = 1 the teams are 1,0,1,0,1, giving three RED
            // and two BLUE.
            foreach (int a in actors.OrderBy(_ => UnityEngine.Random.value)) table[a] = n++ % 2;
            Set(table);
            Plugin.Log.LogInfo("PvP teams: "
                + string.Join(", ", table.Select(e => $"{PvpScore.NameOf(e.Key)} {Names[e.Value]}")));
        }

        /// <summary>Host, mid-round: anyone who joined after the teams were dealt goes to the smaller
        /// side, or it could not be told who to damage.</summary>
        public static void HostKeepAssigned()
        {
            // Returns unless a team mode is on, this client is the master in a room, and a table
            // has already been dealt.
            if (!IsTeamMode || (!PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)
                || !PhotonNetwork.InRoom || Raw == null) return;
            // Works on a copy so the cached dictionary is never changed outside a parse.
            var table = new Dictionary<int, int>(Table);
            bool changed = false;
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
            {
                // Entries are never removed here, so the counts below include every actor already
                // in the table.
                if (table.ContainsKey(p.ActorNumber)) continue;
                // Counts are recomputed for each joiner, so several joiners in one pass alternate
                // sides. Team 0 is the first entry in Names; a tie goes to team 0.
                int blue = table.Values.Count(t => t == 0), red = table.Values.Count(t => t == 1);
                table[p.ActorNumber] = blue > red ? 1 : 0;
                changed = true;
                Plugin.Log.LogInfo($"PvP teams: {p.NickName} joins {Names[table[p.ActorNumber]]}");
            }
            // Writes only when someone was added, so a pass with no joiners sends no room update.
            if (changed) Set(table);
        }

        public static void Clear()
        {
            offlineTeams = null;
            parsedFrom = null;
            teams.Clear();
        }

        /// <summary>
        /// Called with -1, this sums the kills of players who have no team.
        /// </summary>
        public static int Kills(int team) =>
            PvpScore.Scores.Where(s => TeamOf(s.Key) == team).Sum(s => s.Value.Kills);

        static GUIStyle tag;

        public static void DrawTags()
        {
            // Draws only on Repaint events, while a PvP map is active and the end screen is not
            // showing.
            if (!IsTeamMode || !PvpMaps.Active || PvpEnd.Active || Event.current.type != EventType.Repaint) return;
            Camera cam = Camera.main;
            LocalPlayer lp = LocalPlayer.Instance;
            int mine = LocalTeam;
            if (cam == null || lp == null || mine < 0) return;
            // Sizes scale with a 1080-pixel-high screen; at 720 the scale is about 0.67 and the
            // font is 9.
            float scale = Screen.height / 1080f;
            if (tag == null)
                tag = new GUIStyle(GUI.skin.label)
                    { alignment = TextAnchor.LowerCenter, fontStyle = FontStyle.Bold };
            tag.fontSize = Mathf.RoundToInt(14 * scale);

            Color prev = GUI.color;
            foreach (Player p in Enemies.Players)
            {
                // Only living teammates other than the local player get a tag.
                if (p == null || p == lp || p.IsDead || TeamOf(PvpScore.ActorOf(p)) != mine) continue;
                Vector3 head = p.transform.position + p.transform.up * 2.1f;
                Vector3 sp = cam.WorldToScreenPoint(head);
                float dist = Vector3.Distance(cam.transform.position, head);
                // A z of zero or less means the point is behind the camera.
                if (sp.z <= 0 || dist > 250) continue;
                // GUI coordinates start at the top of the screen and screen points at the bottom,
                // hence Screen.height - sp.y.
                Rect r = new Rect(sp.x - 100 * scale, Screen.height - sp.y - 26 * scale, 200 * scale, 22 * scale);
                GUI.color = new Color(0, 0, 0, 0.7f);
                // A dark copy offset by one pixel serves as a shadow under the name.
                GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), PvpScore.NameOf(PvpScore.ActorOf(p)), tag);
                GUI.color = Colors[mine];
                GUI.Label(r, PvpScore.NameOf(PvpScore.ActorOf(p)), tag);
                float ds = 6 * scale;
                // A small square in the team colour marks the head point itself.
                GUI.DrawTexture(new Rect(sp.x - ds * 0.5f, Screen.height - sp.y - 2 * scale, ds, ds),
                    Texture2D.whiteTexture);
            }
            // Restores the caller's GUI colour, which the loop changed.
            GUI.color = prev;
        }
    }
}
