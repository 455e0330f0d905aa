/*
 * Draws the PvP match HUD with Unity's immediate-mode GUI: a clock plate, a hold-to-show
 * scoreboard, a pre-match countdown and a list of key hints, plus two Harmony patches that gate
 * player input. Each draw method reads match state from the PvpScore, PvpTeams, PvpBomb and
 * PvpMatch classes, and computes every size from the ratio of screen height to 1080. At 1440p, for
 * example, 26 becomes 35. GUIStyles are built lazily on the first draw, and their font sizes are
 * reset on every call so they follow resolution changes. The Bind methods must run before any draw
 * or ScoreboardHeld read, because those dereference the config entries. ControlsHud hides itself
 * through PvpHud.ScoreboardHeld.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VoidGuns.Content;

/// <summary>
/// Match timer and hold-to-show scoreboard over PvpScore.
/// </summary>
internal static class PvpHud
{
    /// <summary>
    /// Read by ScoreboardHeld and by ControlsHud's hint row; it stays null until Bind runs.
    /// </summary>
    public static ConfigEntry<Key> ScoreboardKey;

    /// <summary>
    /// Registers the key under the "PvP" section with Tab as its default.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        ScoreboardKey = config.Bind("PvP", "ScoreboardKey", Key.Tab,
            "Hold to show the scoreboard during a match.");
    }
    /// <summary>
    /// Built on the first draw, because GUI.skin is only usable inside OnGUI.
    /// </summary>
    private static GUIStyle timer;
    private static GUIStyle sub, head, cell, cellBold, title;

    /// <summary>
    /// True only while a match is running (EndsAt set and not ended), a keyboard exists, the key is
    /// not None and the key is held down. Setting the key to None therefore disables the
    /// scoreboard.
    /// </summary>
    public static bool ScoreboardHeld =>
        PvpMaps.Active && PvpScore.EndsAt > 0
        && !PvpScore.Ended
        && Keyboard.current != null
        && ScoreboardKey.Value != Key.None
        && Keyboard.current[ScoreboardKey.Value].isPressed;

    /// <summary>
    /// Creates the six label styles once, then rescales their font sizes on every call. For
    /// example, the cell size is 19 at 1080p and 25 at 1440p.
    /// </summary>
    private static void Styles(float scale)
    {
        if (timer == null)
        {
            timer = new(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            sub = new(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            head = new(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            cell = new(GUI.skin.label) { alignment = TextAnchor.MiddleLeft };
            cellBold = new(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            title = new(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
        }
        timer.fontSize = Mathf.RoundToInt(26 * scale);
        sub.fontSize = Mathf.RoundToInt(12 * scale);
        head.fontSize = Mathf.RoundToInt(14 * scale);
        cell.fontSize = cellBold.fontSize = Mathf.RoundToInt(19 * scale);
        title.fontSize = Mathf.RoundToInt(24 * scale);
    }

    /// <summary>
    /// Draws a dark plate centred near the top of the screen. It has an accent underline, the clock
    /// and the kill limit, and in team mode a score box on each side. The caller supplies the
    /// seconds left.
    /// </summary>
    public static void DrawTimer(int secondsLeft)
    {
        var scale = Screen.height / 1080f;
        Styles(scale);
        // GUI.color is global state, so it is saved here and restored at the end so that later GUI
        // calls are not tinted.
        var prev = GUI.color;
        var accent = Plugin.EnemyGlowColor.Value;
        // A fixed-size plate centred near the top of the screen.
        var plate = new Rect(Screen.width / 2f - 150 * scale / 2f, 118 * scale, 150 * scale, 56 * scale);
        GUI.color = new Color(0f, 0f, 0f, 0.55f);
        GUI.DrawTexture(plate, Texture2D.whiteTexture);
        GUI.color = new Color(accent.r, accent.g, accent.b, 0.9f);
        GUI.DrawTexture(new Rect(plate.x, plate.yMax - 2 * scale, plate.width, 2 * scale), Texture2D.whiteTexture);
        // The clock turns orange-red from 30 seconds down.
        GUI.color = secondsLeft <= 30 ? new Color(1f, 0.45f, 0.3f) : Color.white;
        // Formats minutes and zero-padded seconds, so 125 becomes "2:05".
        GUI.Label(new Rect(plate.x, plate.y + 2 * scale, plate.width, 34 * scale),
            $"{secondsLeft / 60}:{secondsLeft % 60:00}", timer);
        GUI.color = new Color(1f, 1f, 1f, 0.65f);
        // The headline limit is the team kill limit in team mode and the per-player limit
        // otherwise.
        var teams = PvpTeams.IsTeamMode;
        GUI.Label(new Rect(plate.x, plate.y + 34 * scale, plate.width, 18 * scale),
            $"FIRST TO {(teams ? PvpTeams.TeamKillLimit.Value : PvpScore.KillLimit.Value)}", sub);

        // Team mode flanks the clock with each team's score.
        if (teams)
        {
            for (int team = 0; team < 2; team++)
            {
                // Team 0 sits 74 units left of the plate and team 1 sits 4 units right of it. Each
                // box is 70 wide, leaving a 4-unit gap.
                var box = new Rect(team == 0 ? plate.x - 74 * scale : plate.xMax + 4 * scale,
                    plate.y, 70 * scale, plate.height);
                var tc = PvpTeams.Colors[team];
                GUI.color = new Color(tc.r * 0.45f, tc.g * 0.45f, tc.b * 0.45f, 0.75f);
                GUI.DrawTexture(box, Texture2D.whiteTexture);
                // Only the local player's team gets the full-colour underline.
                if (PvpTeams.LocalTeam == team)
                {
                    GUI.color = tc;
                    GUI.DrawTexture(new Rect(box.x, box.yMax - 3 * scale, box.width, 3 * scale), Texture2D.whiteTexture);
                }
                GUI.color = Color.white;
                GUI.Label(new Rect(box.x, box.y + 2 * scale, box.width, 34 * scale),
                    PvpTeams.Kills(team).ToString(), timer);
                GUI.color = new Color(1f, 1f, 1f, 0.75f);
                GUI.Label(new Rect(box.x, box.y + 34 * scale, box.width, 18 * scale), PvpTeams.Names[team], sub);
            }
        }
        GUI.color = prev;
    }

    /// <summary>
    /// Draws the scoreboard panel only while ScoreboardHeld is true and only on Repaint events, so
    /// the sorting and layout are skipped for the Layout and input events that OnGUI also receives.
    /// </summary>
    public static void DrawScoreboard()
    {
        if (!ScoreboardHeld || Event.current.type != EventType.Repaint) return;

        var scale = Screen.height / 1080f;
        Styles(scale);
        var teams = PvpTeams.IsTeamMode;

        // In team mode the rows are grouped team by team; in FFA every row
        // shares the same first key.
        var rows = PvpScore.Scores
            .OrderBy(s => teams ? PvpTeams.TeamOf(s.Key) : 0)
            .ThenByDescending(s => s.Value.Kills)
            .ThenBy(s => s.Value.Deaths)
            .ThenByDescending(s => s.Value.Damage)
            .ToList();

        var prev = GUI.color;
        var accent = Plugin.EnemyGlowColor.Value;
        float w = 820 * scale;
        float rowH = 36 * scale;
        float headerH = 64 * scale;
        float colsH = 28 * scale;
        // Team mode adds a band line for each of the two teams.
        float height = headerH + colsH + Mathf.Max(1, rows.Count) * (rowH + 2 * scale) + (teams ? 2 * (colsH + 2 * scale) : 0) + 12 * scale;
        // The panel is centred horizontally and starts 22% of the way down the screen.
        var panel = new Rect((Screen.width - w) / 2f, Screen.height * 0.22f, w, height);

        // Title bar: mode, map, clock
        GUI.color = new Color(accent.r * 0.35f, accent.g * 0.35f, accent.b * 0.35f, 0.85f);
        GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, headerH), Texture2D.whiteTexture);
        GUI.color = new Color(accent.r, accent.g, accent.b, 1f);
        GUI.DrawTexture(new Rect(panel.x, panel.y + headerH - 3 * scale, panel.width, 3 * scale), Texture2D.whiteTexture);
        var mapName = PvpMatch.MapTitle.ToUpperInvariant();
        GUI.color = Color.white;
        GUI.Label(new Rect(panel.x + 20 * scale, panel.y, panel.width * 0.6f, headerH),
            $"{PvpMatch.Mode ?? PvpMatch.FreeForAllName}   <size={Mathf.RoundToInt(16 * scale)}>{mapName}</size>", title);
        // Time left is measured on the same clock as EndsAt: Photon's shared time in a room, local
        // time otherwise. It is clamped at 0 so the clock never goes negative.
        int timeLeft = Mathf.Max(0, (int)(PvpScore.EndsAt - (PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble)));
        // This right-aligned copy of the title style is allocated on every draw.
        var right = new GUIStyle(title) { alignment = TextAnchor.MiddleRight };
        // In bomb mode the header shows the round and the round wins;
        // elsewhere it is the match clock.
        var header = PvpBomb.Current is { } round
            ? $"ROUND {round.Round}   <size={Mathf.RoundToInt(14 * scale)}>BLUE {round.Wins[0]} - {round.Wins[1]} RED</size>"
            : $"{timeLeft / 60}:{timeLeft % 60:00}   <size={Mathf.RoundToInt(14 * scale)}>FIRST TO {(teams ? PvpTeams.TeamKillLimit.Value : PvpScore.KillLimit.Value)}</size>";
        // Right-aligned with a 20-unit margin so it mirrors the left title.
        GUI.Label(new Rect(panel.x, panel.y, panel.width - 20 * scale, headerH), header, right);

        // Columns
        float[] col = { 0.03f, 0.10f, 0.52f, 0.63f, 0.74f, 0.85f };
        // Each header lines up with the column fraction at the same index in col, and the row
        // cells use the same order.
        string[] headers = { "#", "PLAYER", "KILLS", "DEATHS", "K/D", "DAMAGE" };
        float y = panel.y + headerH;
        GUI.color = new Color(0f, 0f, 0f, 0.7f);
        GUI.DrawTexture(new Rect(panel.x, y, panel.width, colsH), Texture2D.whiteTexture);
        GUI.color = new Color(1f, 1f, 1f, 0.6f);
        for (int i = 0; i < headers.Length; i++)
            GUI.Label(new Rect(panel.x + panel.width * col[i], y, 160 * scale, colsH), headers[i], head);
        // Every band and row advances y by its height plus a 2-unit gap.
        y += colsH + 2 * scale;

        // Starts at -2, which no team index equals, so the first row in team mode always opens a
        // band, even for a player with no team (-1).
        int currentTeam = -2;
        // Resets at each team band, so ranks count within a team. In FFA it never resets and runs
        // 1..N over all rows.
        int teamRank = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var kv = rows[i];
            // FFA rows use -1, so they take the accent colour instead of a team colour.
            int team = teams ? PvpTeams.TeamOf(kv.Key) : -1;
            // Rows are sorted by team first, so each team's band is drawn exactly once, before its
            // first player.
            if (teams && team != currentTeam)
            {
                currentTeam = team;
                teamRank = 0;
                var tc = team >= 0 ? PvpTeams.Colors[team] : Color.gray;
                GUI.color = new Color(tc.r * 0.5f, tc.g * 0.5f, tc.b * 0.5f, 0.85f);
                GUI.DrawTexture(new Rect(panel.x, y, panel.width, colsH), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(new Rect(panel.x + 20 * scale, y, panel.width, colsH),
                    team >= 0 ? $"{PvpTeams.Names[team]}   {PvpTeams.Kills(team)} KILLS" : "NO TEAM", head);
                y += colsH + 2 * scale;
            }

            // The local player's row is tinted with their team colour or the accent colour. Other
            // rows alternate between two dark shades.
            bool self = kv.Key == PvpScore.LocalActor;
            var row = new Rect(panel.x, y, panel.width, rowH);
            var tint = team >= 0 ? PvpTeams.Colors[team] : accent;
            GUI.color = self ? new Color(tint.r, tint.g, tint.b, 0.45f)
                : new Color(0f, 0f, 0f, i % 2 == 0 ? 0.55f : 0.42f);
            GUI.DrawTexture(row, Texture2D.whiteTexture);

            var s = kv.Value;
            // With no deaths the kill count stands in as the ratio. 5 kills and 2 deaths gives
            // "2.50"; 3 kills and 0 deaths gives "3.00".
            string ratio = s.Deaths > 0 ? ((float)s.Kills / s.Deaths).ToString("0.00") : s.Kills.ToString("0.00");
            teamRank++;
            string[] cells = { teamRank.ToString(), PvpScore.NameOf(kv.Key), s.Kills.ToString(), s.Deaths.ToString(), ratio, s.Damage.ToString() };
            // The top row of each group, or the overall leader in FFA, is drawn in gold.
            GUI.color = teamRank == 1 ? new Color(1f, 0.85f, 0.4f) : Color.white;
            // The name column is 40% of the panel wide and the others are 140 units. Name and
            // kills use the bold style.
            for (int c = 0; c < cells.Length; c++)
                GUI.Label(new Rect(panel.x + panel.width * col[c], y, c == 1 ? panel.width * 0.4f : 140 * scale, rowH),
                    cells[c], c == 1 || c == 2 ? cellBold : cell);
            y += rowH + 2 * scale;
        }

        // The panel height already reserves one row when there are no scores, so this message
        // fits.
        if (rows.Count == 0)
        {
            GUI.color = new Color(1f, 1f, 1f, 0.6f);
            GUI.Label(new Rect(panel.x + 20 * scale, y, panel.width, rowH), "No scores yet", cell);
        }
        GUI.color = prev;
    }
}

/// <summary>
/// Pre-match countdown: announces the mode and map, plays the start song and
/// draws the ticking count.
/// </summary>
internal static class PvpCountdown
{
    /// <summary>
    /// Created on the first Draw for the same reason as the PvpHud styles; their font sizes are set
    /// on every frame.
    /// </summary>
    private static GUIStyle big, small;

    public static ConfigEntry<float> StartSongVolume;

    /// <summary>
    /// Allows volumes from 0 to 3, where 0 mutes the song.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        StartSongVolume = config.Bind("PvP", "StartSongVolume", 0.72f,
            new ConfigDescription("Volume of the song at a match's start countdown (0 = off).",
                new AcceptableValueRange<float>(0f, 3f)));
        StartSongVolume.Raise(1f);
        StartSongVolume.Raise(0.85f);
    }

    /// <summary>True while the countdown banner is up.</summary>
    public static bool Active =>
        PvpPhase.Current == PvpPhase.Phase.Countdown
        || PvpBomb.Prepping;

    /// <summary>Seconds of prep left, whichever prep is running.</summary>
    public static float Remaining =>
        PvpPhase.Current == PvpPhase.Phase.Countdown
            ? PvpPhase.SecondsLeft
            : PvpBomb.PrepLeft;

    /// <summary>
    /// Shows the banner with the mode and map, plus the team name when the local player has one,
    /// then plays and logs the start song.
    /// </summary>
    public static void Begin()
    {
        // Without a running match, the map name comes from the first map key, with an empty key as
        // the fallback.
        var map = PvpMatch.Match != null
            ? PvpMatch.MapTitle
            : PvpMaps.DisplayName(PvpMaps.KeyOf(0) ?? "");
        int team = PvpTeams.LocalTeam;
        PvpBanner.Show(PvpMatch.Mode ?? PvpMatch.FreeForAllName,
            team >= 0 ? $"{PvpTeams.Names[team]} TEAM  ·  {map}" : map ?? "");
        Plugin.Log.LogInfo($"PvP: countdown ({PlayStartSong(team)})");
    }

    /// <summary>Plays the start song: the red team gets the red variant, the
    /// blue team the blue one, anyone else a random pick. Returns the song.</summary>
    public static string PlayStartSong(int team)
    {
        // Team 1 always gets red and team 0 always gets blue. Any other value, such as -1, picks
        // either song with even odds through Random.value.
        string song = (team == 1 || (team != 0 && UnityEngine.Random.value >= 0.5f))
            ? "pvpstartred"
            : "pvpstartblue";
        // A volume of 0 skips playback, but the song name is still returned for the log.
        if (StartSongVolume.Value > 0f) ShotEffects.PlayLocal(song, StartSongVolume.Value);
        return song;
    }

    /// <summary>
    /// Draws the whole seconds left as a large shadowed number, with "GET READY" below it, across
    /// the middle of the screen.
    /// </summary>
    public static void Draw()
    {
        if (!Active || Event.current.type != EventType.Repaint) return;
        var scale = Screen.height / 1080f;
        if (big == null)
        {
            big = new(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            small = new(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        }

        float left = Remaining;
        // Rounds up and never shows 0, so 2.3 seconds left shows "3" and the last fraction of a
        // second shows "1".
        int shown = Mathf.Max(1, Mathf.CeilToInt(left));
        // Pop each tick: large at first, shrinking and fading as the second runs out.
        float t = 1f - (left - Mathf.Floor(left));
        // The fractional part drives the pop. At 2.3 seconds left, t is 0.7 and the font is
        // 130-34×0.7≈106 at 1080p.
        big.fontSize = Mathf.RoundToInt(Mathf.Lerp(130, 96, t) * scale);
        small.fontSize = Mathf.RoundToInt(20 * scale);
        var prev = GUI.color;
        var panel = new Rect(0, Screen.height * 0.42f, Screen.width, 160 * scale);
        // The shadow fades from alpha 0.6 to 0.3 as t goes from 0 to 1.
        GUI.color = new Color(0f, 0f, 0f, 0.6f * (1f - t * 0.5f));
        // The shadow is the same text offset by 4 pixels.
        GUI.Label(new Rect(panel.x + 4, panel.y + 4, panel.width, panel.height), shown.ToString(), big);
        var accent = Plugin.EnemyGlowColor.Value;
        // The number uses the accent colour blended halfway to white, fading to half alpha over
        // each second.
        GUI.color = new Color(Mathf.Lerp(accent.r, 1f, 0.5f), Mathf.Lerp(accent.g, 1f, 0.5f),
            Mathf.Lerp(accent.b, 1f, 0.5f), 1f - t * 0.5f);
        GUI.Label(panel, shown.ToString(), big);
        GUI.color = new Color(1f, 1f, 1f, 0.8f);
        GUI.Label(new Rect(0, panel.yMax, Screen.width, 30 * scale), "GET READY", small);
        GUI.color = prev;
    }
}

/// <summary>
/// Bottom-right list of the gun keys (and the PvP keys during a match), one
/// glyph-drawn row per control so it reads like on-screen key hints.
/// </summary>
internal static class ControlsHud
{
    /// <summary>
    /// When false, Draw returns at once.
    /// </summary>
    public static ConfigEntry<bool> Show;

    public static void Bind(ConfigFile config)
    {
        Show = config.Bind("HUD", "ShowControls", true, "Show the gun (and PvP) controls above the ammo panel.");
    }

    private static GUIStyle key, label;

    /// <summary>
    /// Draws a column of key badges with labels in the bottom-right corner. The column shows gun
    /// controls while a gun is held and PvP keys while a match runs.
    /// </summary>
    public static void Draw()
    {
        if (!Show.Value || Event.current.type != EventType.Repaint) return;
        // Hidden behind the end screen and while the scoreboard is held, so they do not overlap.
        if (PvpEnd.Active || PvpHud.ScoreboardHeld) return;
        var gun = Blaster.HeldLocal;
        bool pvpRunning = PvpMaps.Active && PvpScore.EndsAt > 0;
        // With no gun and no match there is nothing to list.
        if (gun == null && !pvpRunning) return;

        var rows = new System.Collections.Generic.List<(string key, string label)>();
        if (gun != null)
        {
            rows.Add(("LMB", "Fire"));
            rows.Add(("RMB", gun.Def.ScopeZoom != null ? "Scope" : "Aim"));
            if (gun.Def.Kinetic) rows.Add((Plugin.ReloadKey.Value.ToString().ToUpperInvariant(), "Reload"));
            rows.Add(("H", "Holster"));
            // Dropping is only listed outside a running match.
            if (!pvpRunning) rows.Add(("Q", "Drop"));
        }
        if (pvpRunning)
        {
            // Bomb mode adds its plant/defuse key
            if (PvpBomb.IsMode)
                rows.Add((PvpBomb.BombKey.Value.ToString().ToUpperInvariant(), "Plant/defuse"));
            rows.Add((PvpClasses.ClassKey.Value.ToString().ToUpperInvariant(), "Class"));
            rows.Add((PvpHud.ScoreboardKey.Value.ToString().ToUpperInvariant(), "Scores"));
        }

        var scale = Screen.height / 1080f;
        if (key == null)
        {
            key = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft };
        }
        key.fontSize = Mathf.RoundToInt(12 * scale);
        label.fontSize = Mathf.RoundToInt(14 * scale);

        var prev = GUI.color;
        float right = Screen.width - 46 * scale;
        float rowH = 22 * scale;
        // The stack is placed so its bottom ends 150 units above the screen bottom. At 1080p with
        // 5 rows, it starts at 1080-150-5×26=800.
        float y = Screen.height - 150 * scale - rows.Count * (rowH + 4 * scale);
        foreach (var (k, l) in rows)
        {
            // The badge width grows with the key text and is at least 26. "LMB" gives 12+3×9=39,
            // while "H" gives 21 and is clamped to 26.
            float keyW = Mathf.Max(26, 12 + k.Length * 9) * scale;
            var keyRect = new Rect(right - 110 * scale, y, 110 * scale, rowH);
            // The badge sits 8 units left of the 110-wide label area.
            var badge = new Rect(keyRect.x - keyW - 8 * scale, y, keyW, rowH);
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(badge, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 1f, 1f, 0.5f);
            // The border is at least one pixel thick, even on screens shorter than 1080.
            var edge = Mathf.Max(1, scale);
            GUI.DrawTexture(new Rect(badge.x, badge.y, badge.width, edge), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(badge.x, badge.yMax - edge, badge.width, edge), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(badge.x, badge.y, edge, badge.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(badge.xMax - edge, badge.y, edge, badge.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(badge, k, key);
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            // A dark copy offset by one pixel acts as a drop shadow behind the label.
            GUI.Label(new Rect(keyRect.x + 1, keyRect.y + 1, keyRect.width, keyRect.height), l, label);
            GUI.color = new Color(1f, 1f, 1f, 0.85f);
            GUI.Label(keyRect, l, label);
            y += rowH + 4 * scale;
        }
        GUI.color = prev;
    }
}

/// <summary>
/// Skips the jetpack's dash input when its transform is missing.
/// </summary>
[HarmonyPatch(typeof(FlyJetpack), "StartDashInput")]
internal static class StaleJetpackDashPatch
{
    /// <summary>
    /// Returning false makes Harmony skip the original StartDashInput. That happens when the
    /// jetpack's private m_Transform field, read through Traverse, is null.
    /// </summary>
    private static bool Prefix(FlyJetpack __instance)
    {
        // Traverse reads the private field by name, so renaming it in FlyJetpack would break this
        // check.
        return Traverse.Create(__instance).Field<Transform>("m_Transform").Value != null;
    }
}

/// <summary>
/// Freezes look input while the class picker is up.
/// </summary>
[HarmonyPatch]
internal static class PickerLookPatch
{
    /// <summary>
    /// Harmony patches whichever method this returns: GetLookVector on the Opsive PlayerInput,
    /// looked up by name without a parameter list.
    /// </summary>
    private static MethodBase TargetMethod() =>
        AccessTools.Method(typeof(Opsive.Shared.Input.PlayerInput), "GetLookVector",
            parameters: null, generics: null);

    private static void Postfix(ref Vector2 __result)
    {
        // Replacing the returned look vector with zero stops camera look while the picker is open,
        // without touching other input.
        if (PvpClasses.PickerVisible) __result = Vector2.zero;
    }
}
