/*
 * Adds a PvP menu to the Galaxy Map's gamemode list after the game fills it, then swaps the list's
 * contents as the player goes deeper: one PVP card leads to the mode cards, and Free For All leads
 * to one card per playable map. Every card is built by AddCard, which clones the map's entry
 * prefab and records the card's selector in the shared cards list, so clicking one card unselects
 * the others. ClearList runs before each new set of cards so that the list, the info panel and the
 * shared list all start empty together. Start shows the match result and leaves the map only when
 * that result begins with "starting".
 */
using CG.Client.Audio;
using HarmonyLib;
using System;
using System.Collections.Generic;
using BepInEx;
using CG.DTO;
using CG.Game.Player;
using CG.Game.Inventory;
using UI.Core.Audio;
using UnityEngine;
using UnityEngine.UIElements;
using VoidManager.Utilities;


namespace VoidGuns.Content;


// Galaxy Map entry: opens on PVP (modes), then Free For All (maps), then Start.
[HarmonyPatch(typeof(GalaxyMapUIController), "UpdateAvailableGamemodes")]
static class GalaxyMapPvpPatch
{
    /// <summary>
    /// Selectors of the cards now on screen; used to keep a single card selected, and emptied
    /// whenever the list is rebuilt.
    /// </summary>
    static readonly List<SelectableVE> cards = new();

    /// <summary>
    /// Runs after the game has filled its own gamemode list, so the PVP card is appended below the
    /// stock entries; a failure is logged rather than thrown, so the stock list keeps working.
    /// </summary>
    static void Postfix(GalaxyMapUIController __instance)
    {
        PvpMapInfo.Clear();
        cards.Clear();
        try
        {
            AddCard(__instance, "", "PVP", () => ShowModes(__instance));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"PvP Galaxy Map entry failed: {e}");
        }
    }

    /// <summary>
    /// The controller's private gamemode scroll view, read by reflection on each call.
    /// </summary>
    static ScrollView List(GalaxyMapUIController map) =>
        Traverse.Create(map).Field("_gamemodeScrollView").GetValue<ScrollView>();
    static void AddCard(GalaxyMapUIController map, string type, string header, Action onClick)
    {
        var prefab = map.GamemodeEntryPrefab;
        var scrollView = List(map);
        // Without the prefab or the list there is nowhere to put a card, so the card and its click
        // action are both dropped.
        if (prefab == null || scrollView == null) return;

        var entry = prefab.Instantiate();
        entry.focusable = true;
        var selector = entry.Q<SelectableVE>("GameModeEntry");
        var typeLabel = entry.Q<Label>("TypeLabel");
        typeLabel.text = type;
        typeLabel.style.display = string.IsNullOrEmpty(type) ? DisplayStyle.None : DisplayStyle.Flex;
        entry.Q<Label>("HeaderLabel").text = header;
        var lockIcon = entry.Q("LockIcon");
        if (lockIcon != null) lockIcon.style.display = DisplayStyle.None;
        // Every card gets the same icon, taken from the Point gun's model when that model is
        // loaded.
        var icon = GunDefs.Point?.Model?.Icon;
        var iconElement = entry.Q("Icon");
        if (icon != null && iconElement != null)
            iconElement.style.backgroundImage = new StyleBackground(icon);

        if (selector != null)
        {
            cards.Add(selector);
            // Radio-button behaviour: a click unselects every other recorded card before selecting
            // this one.
            selector.OnClick += () =>
            {
                foreach (var other in cards)
                    if (other != selector) other.Unselect();
                selector.Select();
            };
            // Subscribed after the selection handler, so the card is highlighted before its action
            // replaces the list or fills the panel.
            selector.OnClick += onClick; // show what this one does, then act
            // A failure while adding sounds is ignored, so the card still works without audio.
            try { UIAudioProvider.AddSounds(selector, "list"); } catch { }
        }
        scrollView.Add(entry);
    }

    static void ClearList(GalaxyMapUIController map)
    {
        // Forgets the stock entry the map was showing and restyles, so no stock mode stays
        // highlighted once the list is replaced.
        Traverse.Create(map).Field("_shownGameModeEntry").SetValue(null);
        Traverse.Create(map).Method("UpdateStyles").GetValue();
        PvpMapInfo.Clear();
        cards.Clear();
        List(map).Clear();
    }

    static void ShowModes(GalaxyMapUIController map)
    {
        ClearList(map);
        AddCard(map, "PVP", "FREE FOR ALL", () => ShowMaps(map));
        // The team modes fill the info panel at once, listing every team arena by display name;
        // the picture comes from the first team arena that has one.
        AddCard(map, "PVP", "TEAM DEATHMATCH", () =>
        {
            var names = string.Join(", ", PvpMaps.TeamKeys().ConvertAll(PvpMaps.DisplayName));
            PvpMapInfo.Show(map, "PVP", "TEAM DEATHMATCH",
                "BLUE against RED across two stations, side by side in open space: each team starts in its own. No friendly fire; teammates' names show over their heads. First team to 30 kills, or the most when 10 minutes run out, wins." +
                "\n\nArenas are drawn from: " + names + ".",
                PvpMapInfo.Picture(PvpMaps.TeamKeys().Find(k => PvpMapInfo.Picture(k) != null)), () => Start(map, PvpMatch.StartTeam()), "START MATCH");
        });
        AddCard(map, "PVP", "SEARCH & DESTROY", () =>
        {
            var names = string.Join(", ", PvpMaps.TeamKeys().ConvertAll(PvpMaps.DisplayName));
            PvpMapInfo.Show(map, "PVP", "SEARCH & DESTROY",
                "BLUE against RED over four stations in a circle: each team's base, and bomb sites A and B. Rounds: the attackers plant the bomb at A or B (hold G) and it goes off 35 s later; the defenders stop the plant, wipe out the attackers or defuse it (hold G). One life per round: the fallen spectate their team. Sides swap each round. Best of 5, overtime to 7." +
                "\n\nArenas are drawn from: " + names + ".",
                PvpMapInfo.Picture(PvpMaps.TeamKeys().Find(k => PvpMapInfo.Picture(k) != null)), () => Start(map, PvpMatch.StartBomb()), "START MATCH");
        });
        // BACK reruns the patched method, so this Postfix runs again and re-adds the PVP card.
        AddCard(map, "", "BACK", () =>
            Traverse.Create(map).Method("UpdateAvailableGamemodes").GetValue());
    }

    static void ShowMaps(GalaxyMapUIController map)
    {
        ClearList(map);
        // One card per playable map; clicking it fills the panel with that map's text and picture,
        // and the panel's START MATCH button starts a match on that map key.
        foreach (var key in PvpMaps.PlayableKeys())
            AddCard(map, "FREE FOR ALL", PvpMaps.DisplayName(key).ToUpperInvariant(), () =>
                PvpMapInfo.Show(map, "FREE FOR ALL", PvpMaps.DisplayName(key).ToUpperInvariant(),
                    PvpMapInfo.MapText(key) + "\n\nEvery crew member for themselves. Pick a class, spawn in and hunt. Spawns shift to keep you away from enemies. First to 20 kills, or the most kills when 10 minutes run out, wins.",
                    PvpMapInfo.Picture(key), () => Pick(map, key), "START MATCH"));
        AddCard(map, "", "BACK", () => ShowModes(map));
        // Before a map is chosen, the panel describes the mode and passes no picture and no start
        // action.
        PvpMapInfo.Show(map, "PVP", "FREE FOR ALL",
            "Every crew member for themselves. Pick a class, spawn in and hunt. Spawns shift to keep you away from enemies. First to 20 kills, or the most kills when 10 minutes run out, wins.",
            null, null, "PICK A MAP");
    }

    static void Pick(GalaxyMapUIController map, string mapKey) =>
        Start(map, PvpMatch.Start(mapKey, PvpMatch.FreeForAllName));

    /// <summary>
    /// result is the text returned by a PvpMatch start call; it is always shown as a notification,
    /// and the map is closed only when that text starts with "starting", so any other message
    /// leaves the player on the map.
    /// </summary>
    static void Start(GalaxyMapUIController map, string result)
    {
        Messaging.Notification("Void Guns PvP: " + result, 4000, true);
        if (result.StartsWith("starting"))
            Traverse.Create(map).Method("LeaveGalaxyMap", new Type[] { typeof(bool) }).GetValue(new object[] { false });
    }
}
