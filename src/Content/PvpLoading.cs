using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidGuns.Content;

/// <summary>
/// After a match starts, an overlay takes over the screen: the map picture (a sequence when the match has
/// several maps) under the mode and map with what the mode is about, loading-screen style, until the match
/// is live or 90 seconds have passed.
/// </summary>
internal static class PvpLoading {
    /// <summary>
    /// The overlay counts as up only while a match is in its playing phase, not in the hub, and
    /// with no end scheduled or reached. It also has to be within 90 s of its first frame. A
    /// shownSince of -1 means it hasn't been shown yet, so the time cap doesn't apply.
    /// </summary>
    public static bool Active =>
        PvpMatch.Match != null && !GameSessionManager.InHub && PvpPhase.Current == PvpPhase.Phase.None &&
        !PvpScore.Ended && PvpScore.EndsAt <= 0 &&
        (shownSince < 0 || Time.unscaledTime - shownSince < 90f);
    private static float shownSince = -1f;

    /// <summary>The pictures of the match's maps, each once, in order.</summary>
    private static List<Texture2D> Pictures() =>
        (PvpMatch.Match ?? "").Split('|')[0].Split(',')
        .Distinct()
        .Select(PvpMapInfo.Picture)
        .Where(p => p != null)
        .ToList();

    /// <summary>The mode's sales line, under the mode name.</summary>
    private static string About(string mode) => mode switch {
        PvpMatch.BombName => "Plant the bomb at A or B, or stop the other team. One life per round.",
        PvpMatch.TeamName => "BLUE against RED. First team to the kill limit wins.",
        _ => "Every crew member for themselves. First to the kill limit wins."
    };

    private static GUIStyle big, mid, small;

    public static void Draw() {
        // The start time resets only when the match goes away, the hub is entered or the phase
        // changes. An overlay that ran out its 90 s, or a match that ended, therefore stays hidden
        // instead of starting over.
        if (!Active) {
            if (PvpMatch.Match == null || GameSessionManager.InHub || PvpPhase.Current != PvpPhase.Phase.None)
                shownSince = -1f;
            return;
        }
        // Only the Repaint event draws. This also means shownSince is stamped on the first frame
        // actually painted.
        if (Event.current.type != EventType.Repaint) return;
        if (shownSince < 0) shownSince = Time.unscaledTime;
        // Every size is authored for a 1080-pixel-high screen. At 720 lines s is 0.667, so the 64
        // px title becomes 43 px.
        float s = Screen.height / 1080f;
        big ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerLeft, fontStyle = FontStyle.Bold };
        mid ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerLeft, fontStyle = FontStyle.Bold };
        small ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerLeft };
        // Font sizes are set on every frame, not only when a style is created, so they follow a
        // resolution change.
        big.fontSize = Mathf.RoundToInt(64 * s); mid.fontSize = Mathf.RoundToInt(28 * s); small.fontSize = Mathf.RoundToInt(19 * s);
        Color saved = GUI.color;
        Rect full = new(0, 0, Screen.width, Screen.height);
        // Black first, then the map pictures cross-fading on top of it.
        GUI.color = Color.black;
        GUI.DrawTexture(full, Texture2D.whiteTexture);
        var cards = Pictures();
        if (cards.Count > 0) {
            const float show = 5f, fade = 0.15f;          // 5 s a picture, fading into the next over the last 15 %
            // t counts pictures shown so far. At 14.5 s t is 2.9, the third picture (index 2
            // modulo the count) is up, and fadeT is (0.9 - 0.85) / 0.15 = 0.33.
            float t = (Time.unscaledTime - shownSince) / show;
            // The index wraps, so the sequence loops for as long as the overlay lasts.
            int i = (int)t % cards.Count;
            float fadeT = Mathf.Clamp01((t - Mathf.Floor(t) - (1 - fade)) / fade);
            // The picture stays visible: it's the loading card, the whole point; the title, the about text, the
            // map name and the loading sign drawn over it (outlined) are the overlay's part.
            GUI.color = new Color(1, 1, 1, 0.75f);
            GUI.DrawTexture(full, cards[i], ScaleMode.ScaleAndCrop);
            // A single picture never fades, because there is no next one to fade into.
            if (cards.Count > 1 && fadeT > 0) {
                GUI.color = new Color(1, 1, 1, 0.75f * fadeT);
                GUI.DrawTexture(full, cards[(i + 1) % cards.Count], ScaleMode.ScaleAndCrop);
            }
        }
        // The bottom gets a shade so the text reads over a bright picture.
        for (int i = 0; i < 12; i++) {
            // There are 12 bands from 40% of the height down past the bottom edge. Their alpha
            // rises from 0 to 0.77.
            GUI.color = new Color(0, 0, 0, 0.07f * i);
            // The extra pixel on each band's height overlaps the next band, so no gap shows
            // between them.
            GUI.DrawTexture(new Rect(0, Screen.height * (0.4f + i * 0.05f), Screen.width, Screen.height * 0.05f + 1), Texture2D.whiteTexture);
        }
        string mode = PvpMatch.Mode ?? PvpMatch.FreeForAllName;
        float x = 80 * s;
        float bottom = Screen.height - 90 * s;
        Color glow = Plugin.EnemyGlowColor.Value;
        // The mode's name goes right over the picture, above the map's name and what the mode is about; all outlined.
        Shadowed(new Rect(x, bottom - 210 * s, Screen.width, 80 * s), mode, big, Color.white, s);
        // The map name uses the enemy glow colour pulled 40% toward white, so it stays light even
        // when the glow is dark.
        Shadowed(new Rect(x, bottom - 140 * s, Screen.width, 40 * s), PvpMatch.MapTitle.ToUpperInvariant(),
            mid, new Color(Mathf.Lerp(glow.r, 1, .4f), Mathf.Lerp(glow.g, 1, .4f), Mathf.Lerp(glow.b, 1, .4f)), s);
        Shadowed(new Rect(x, bottom - 96 * s, Screen.width, 30 * s), About(mode), small, new Color(1, 1, 1, .85f), s);
        // Cycles 0 to 3 dots, two steps a second.
        int dots = (int)(Time.unscaledTime * 2) % 4;
        Shadowed(new Rect(x, bottom - 30 * s, Screen.width, 32 * s), "LOADING" + new string('.', dots), mid, Color.white, s);
        // A scan light over a still track: the accent sweeping left to right, on repeat.
        float sweep = Time.unscaledTime * 0.6f % 1f;
        GUI.color = new Color(glow.r, glow.g, glow.b, 0.9f);
        GUI.DrawTexture(new Rect(x + sweep * 300 * s, bottom + 6 * s, 60 * s, 3 * s), Texture2D.whiteTexture);
        GUI.color = new Color(1, 1, 1, 0.15f);
        GUI.DrawTexture(new Rect(x, bottom + 6 * s, 360 * s, 3 * s), Texture2D.whiteTexture);
        GUI.color = saved;
    }

    /// <summary>Any UI label of ours is drawn over the pictures with this treatment: a black copy behind it.</summary>
    private static void Shadowed(Rect rect, string text, GUIStyle style, Color color, float scale) {
        // The shadow offset never drops below 2 px, so it stays visible on small screens.
        float d = Mathf.Max(2f, 3 * scale);
        GUI.color = new Color(0, 0, 0, 0.75f);
        GUI.Label(new Rect(rect.x + d, rect.y + d, rect.width, rect.height), text, style);
        GUI.color = color;
        GUI.Label(rect, text, style);
    }
}

/// <summary>Each map's source line for the galaxy map: picture, description, and capture.</summary>
internal static class PvpMapInfo {
    public const string FreeForAllText = "Every crew member for themselves. Pick a class, spawn in and hunt. Spawns shift to keep you away from enemies. First to 20 kills, or the most kills when 10 minutes run out, wins.";
    public const string TeamText = "BLUE against RED across two stations, side by side in open space: each team starts in its own. No friendly fire; teammates' names show over their heads. First team to 30 kills, or the most when 10 minutes run out, wins.";
    public const string BombText = "BLUE against RED over four stations in a circle: each team's base, and bomb sites A and B. Rounds: the attackers plant the bomb at A or B (hold G) and it goes off 35 s later; the defenders stop the plant, wipe out the attackers or defuse it (hold G). One life per round: the fallen spectate their team. Sides swap each round. Best of 5, overtime to 7.";

    /// <summary>Where the card pictures live: the <c>Maps</c> folder in the plugin folder.</summary>
    public static string PicturesDir => System.IO.Path.Combine(Plugin.PluginDir, "Maps");

    private static readonly Dictionary<string, string> MapTexts = new() {
        ["SpacePlatform_NEUTRAL_Download_03"] = "A data relay station: tight corridors and server rooms around an open central hall. Close quarters, quick fights.",
        ["SpacePlatform_NEUTRAL_Armory_01"] = "A fortified armory with long sightlines across its open decks, and storage bays to fall back into. Snipers welcome.",
        ["SpacePlatform_NEUTRAL_RaidStructure_02"] = "A raider outpost of stacked platforms and walkways. Fights go up and down as much as across: keep your jetpack handy.",
        ["SpacePlatform_NEUTRAL_Download_01"] = "A sprawling relay outpost stacked high over its lower decks. Spawns spread from the low halls to the upper towers: control the heights.",
    };
    /// <summary>A map's description: the pack's text, else the shipped line, else a generic one.</summary>
    public static string MapText(string key) {
        string custom = PvpMaps.DescriptionOf(key);
        // A description from the pack wins over the built-in text, and the generic line comes
        // last. A null key is looked up as an empty string.
        return string.IsNullOrWhiteSpace(custom) ? (MapTexts.TryGetValue(key ?? "", out string t) ? t : "A station in open space.") : custom;
    }

    private static readonly Dictionary<string, Texture2D> pictures = new();

    /// <summary>The map's picture: a PNG at <c>Maps/&lt;key&gt;.png</c> in the plugin folder.</summary>
    public static Texture2D Picture(string key) {
        if (key == null) return null;
        // A null entry doesn't count as cached. A picture that is missing or failed to load is
        // looked up on disk again on every call.
        if (pictures.TryGetValue(key, out var cached) && cached != null) return cached;
        string path = System.IO.Path.Combine(PicturesDir, key + ".png");
        Texture2D texture = null;
        if (System.IO.File.Exists(path)) {
            // The 2x2 size is only a starting point; LoadImage replaces it with the image's real
            // size.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "VoidGuns_Map_" + key };
            if (!ImageConversion.LoadImage(texture, System.IO.File.ReadAllBytes(path))) texture = null;
        }
        // A failed load is stored as null, so it is retried next time.
        pictures[key] = texture;
        return texture;
    }

    /// <summary>
    /// Dropping the entry makes the next Picture call read the file again.
    /// </summary>
    public static void Forget(string key) => pictures.Remove(key);

    /// <summary>Swaps the galaxy map over to a standalone card: type, header, body, a banner, and a button under the card that runs the action.</summary>
    public static void Show(GalaxyMapUIController map, string type, string header, string body, Texture2D picture, System.Action start, string buttonText = "START MATCH") {
        var view = Traverse.Create(map);
        // The start action is kept even if the panel isn't found below. The activate patch then
        // acts on it all the same.
        pendingStart = start;

        var card = view.Field<VisualElement>("_questSelectionPanel").Value;
        if (card == null) return;
        card.style.display = DisplayStyle.Flex;
        // The vanilla pieces that don't belong on this card: the quest progression and the mutators.
        SetDisplay(view.Field<VisualElement>("_questProgressionPanelRoot").Value, false);
        SetDisplay(view.Field<VisualElement>("_mutatorsMenuRoot").Value, false);
        SetDisplay(view.Field<VisualElement>("_includedMutatorsList").Value?.parent, false);
        // The shadow behind the card is dimmed to half.
        var shadow = view.Field<VisualElement>("_backgroundShadow").Value;
        if (shadow != null) shadow.style.opacity = 0.5f;
        SetText(view.Field<Label>("_shownTypeLabel").Value, type);
        SetText(view.Field<Label>("_shownHeaderLabel").Value, header);
        var bodyLabel = view.Field<Label>("_shownBodyLabel").Value;
        SetText(bodyLabel, body);
        SetDisplay(bodyLabel, true);

        var icon = GunDefs.Point?.Model?.Icon;
        var shownIcon = view.Field<VisualElement>("_shownIcon").Value;
        if (shownIcon != null && icon != null) shownIcon.style.backgroundImage = new StyleBackground(icon);

        // The picture crops to the banner's shape like any quest picture; without one, plain void art.
        var banner = view.Field<VisualElement>("_banner").Value;
        if (banner != null) {
            if (picture != null) {
                banner.style.backgroundImage = new StyleBackground(picture);
                banner.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
            } else {
                banner.style.backgroundImage = new StyleBackground(DataTable<Gameplay.Quests.QuestTable>.Instance.VoidMoodImage);
            }
        }

        var button = view.Field<Button>("_activateButton").Value;
        if (button != null) {
            // Outside a room, the local player counts as the host.
            bool host = Photon.Pun.PhotonNetwork.IsMasterClient || !Photon.Pun.PhotonNetwork.InRoom;
            // With no action, the caller's text is shown. With one, only the host can press the
            // button; everyone else is told the host starts.
            button.text = start == null ? buttonText : host ? "START MATCH" : "HOST STARTS THE MATCH";
            button.SetEnabled(start != null && host);
        }
    }

    private static System.Action pendingStart;

    public static void Clear() => pendingStart = null;

    private static void SetDisplay(VisualElement element, bool shown) {
        if (element != null) element.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private static void SetText(Label label, string text) {
        if (label != null) label.text = text ?? "";
    }

    /// <summary>Captures the screen without our overlay and with every UI document hidden.
    /// The picture is saved as <c>Maps/&lt;key&gt;.png</c>.</summary>
    public static System.Collections.IEnumerator Capture(string key) {
        Plugin.HideOverlay = true;
        // Each root's own inline display style is remembered, so roots that were already hidden
        // (inline or by their stylesheet) stay hidden after the capture.
        var hidden = new List<(VisualElement root, StyleEnum<DisplayStyle> shown)>();
        foreach (var doc in UnityEngine.Object.FindObjectsOfType<UIDocument>()) {
            var root = doc != null ? doc.rootVisualElement : null;
            if (root == null) continue;
            hidden.Add((root, root.style.display));
            root.style.display = DisplayStyle.None;
        }
        // One frame has to pass for the hidden layout to take effect.
        yield return null;                  // the layout pass has to run before the capture
        // CaptureScreenshotAsTexture needs to run at the end of the frame, after everything is
        // rendered.
        yield return new WaitForEndOfFrame();
        var texture = ScreenCapture.CaptureScreenshotAsTexture();
        // The UI and overlay come back before the file write, so a failed save doesn't leave them
        // hidden.
        foreach (var (root, shown) in hidden) root.style.display = shown;
        Plugin.HideOverlay = false;
        try {
            System.IO.Directory.CreateDirectory(PicturesDir);
            string path = System.IO.Path.Combine(PicturesDir, key + ".png");
            System.IO.File.WriteAllBytes(path, texture.EncodeToPNG());
            Forget(key);                    // next card load re-reads the new picture
            Plugin.Log.LogInfo($"PvP: map picture saved to {path} ({texture.width}x{texture.height})");
            VoidManager.Utilities.Messaging.Echo($"PvP: picture for {PvpMaps.DisplayName(key)} saved", true);
        } catch (Exception e) { Plugin.Log.LogWarning($"PvP: couldn't save the map picture: {e.Message}"); }
        // The captured texture is destroyed whether or not saving succeeded.
        UnityEngine.Object.Destroy(texture);
    }

    // --- Patches: the vanilla quest-map action becomes "start the match" ---

    /// <summary>The vanilla activation becomes "start the match", while our card is up.</summary>
    [HarmonyPatch(typeof(GalaxyMapUIController), "ActivateShownGamemode")]
    private static class ActivatePatch {
        private static bool Prefix() {
            // Without a card action, the vanilla activation runs as usual.
            if (pendingStart == null) return true;
            pendingStart();
            // Returning false skips the vanilla ActivateShownGamemode.
            return false;
        }
    }
}
