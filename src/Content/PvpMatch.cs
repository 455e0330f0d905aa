/*
 * Runs a PvP match whose state is one string, "map keys|mode", for example "a,b|TEAM DEATHMATCH",
 * kept locally and, while in a room, mirrored by the host into the room properties under MatchKey.
 * Start and its team and bomb variants make sure a ship is selected, choose a quest, store the
 * match, reset teams and loadout, and launch the quest. Update is the driver: in the hub it
 * periodically wipes leftover match, pin, phase, team and bomb state on the host. Outside the hub
 * it runs SetUp once per ClientGame, which waits for players, leaves the void and builds the maps
 * ahead of the ship.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CG.Client.Player.Input;
using CG.Game;
using Gameplay.Hub;
using Gameplay.Quests;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace VoidGuns.Content;

// A PvP match the host starts from the hub: the match is stored in the room, a quest is started,
// and once the run is out of the void the maps are built ahead of the ship.
internal static class PvpMatch
{
    public const string MatchKey = "VoidGuns.PvpMatch";
    public const string FreeForAllName = "FREE FOR ALL";
    public const string TeamName = "TEAM DEATHMATCH";
    public const string BombName = "SEARCH & DESTROY";
    private const float ShipDistance = 6000f;

    // The match as this client set it: used when the room holds none, and by the host while it owns it.
    private static string offlineMatch;

    /// <summary>
    /// The mode is the text after the first '|', so "a,b|TEAM DEATHMATCH" gives "TEAM DEATHMATCH".
    /// A match string with no '|' counts as free-for-all, and no match gives null.
    /// </summary>
    public static string Mode
    {
        get
        {
            string match = Match;
            if (match == null)
            {
                return null;
            }
            int at = match.IndexOf('|');
            return at < 0 ? FreeForAllName : match.Substring(at + 1);
        }
    }

    /// <summary>
    /// Set by Start and cleared by Update once the client is out of the hub, so the hub clearing
    /// doesn't wipe a match that was just started before the quest leaves the hub.
    /// </summary>
    private static bool starting;

    public static string MapTitle
    {
        get
        {
            string match = Match;
            if (match == null)
            {
                return "";
            }
            // Takes the part before '|', splits it on commas and joins the display names of the
            // keys, so "a,b|…" reads "<name of a> & <name of b>". A string with no '|' is used
            // whole.
            return string.Join(" & ", match.Split('|')[0].Split(',').Select(PvpMaps.DisplayName));
        }
    }

    // The room's own setting, whether or not offlineMatch has it by then.
    private static bool MatchInRoom
    {
        get
        {
            // Unlike Match, this ignores offlineMatch, so Update can still find a room value while
            // the host reads its own null copy.
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(MatchKey, out object value) && value is string;
        }
    }

    public static string Match
    {
        get
        {
            if (!PhotonNetwork.InRoom)
            {
                return offlineMatch;
            }
            // Room property updates reach clients asynchronously, so a host that set the match
            // itself reads its local copy rather than a room value that may still be the old one.
            if (PhotonNetwork.IsMasterClient && matchOwned)
            {
                // the host's own start decides; the room setting follows it and arrives later
                return offlineMatch;
            }
            if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(MatchKey, out object value) && value is string key)
            {
                return key;
            }
            return offlineMatch;
        }
    }

    /// <summary>
    /// The ClientGame that SetUp was started for, compared by reference, so the setup runs once per
    /// game instance.
    /// </summary>
    private static object setUpFor;

    private static bool matchOwned;

    private static void SetMatch(string value)
    {
        offlineMatch = value;
        // Records that this client decided the value, which makes Match prefer offlineMatch over
        // the room property.
        matchOwned = PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [MatchKey] = value });
        }
    }

    public static string StartTeam()
    {
        // Picks two different maps when at least two are available, for example keys [a, b, c]
        // with first b and second drawn from [a, c]. With a single key, that map is used for both
        // sides.
        List<string> keys = PvpMaps.TeamKeys();
        if (keys.Count == 0)
        {
            return "no map has spawn points yet";
        }
        string first = keys[UnityEngine.Random.Range(0, keys.Count)];
        List<string> rest = keys.Where(k => k != first).ToList();
        string second = rest.Count > 0 ? rest[UnityEngine.Random.Range(0, rest.Count)] : first;
        return Start(first + "," + second, TeamName);
    }

    public static string StartBomb()
    {
        List<string> keys = PvpMaps.TeamKeys();
        if (keys.Count == 0)
        {
            return "no map has spawn points yet";
        }
        // Shuffles by random sort keys, then takes four entries cycling through the list, so with
        // only [x, y] the match becomes "x,y,x,y".
        List<string> shuffled = keys.OrderBy(_ => UnityEngine.Random.value).ToList();
        List<string> four = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            four.Add(shuffled[i % shuffled.Count]);
        }
        return Start(string.Join(",", four), BombName);
    }

    public static string Start(string mapKey, string mode = FreeForAllName)
    {
        // The checks run in this order, so a non-host gets the host message even when outside the
        // hub.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            return "only the host can start a PvP match";
        }
        if (!GameSessionManager.InHub || HubQuestManager.Instance == null || HubShipManager.Instance == null)
        {
            return "PvP matches start from the hub";
        }
        var ships = ResourceAssetContainer<ShipLoadoutDataContainer, ShipLoadoutData, ShipLoadoutDataDef>.Instance;
        // With no ship selected, the first non-null ship loadout is selected so the quest has a
        // ship to start with.
        if (HubShipManager.Instance.SelectedShipGuid.IsNull)
        {
            ShipLoadoutDataDef ship = ships.AssetDescriptions.FirstOrDefault(d => d != null);
            if (ship == null)
            {
                return "no ship to start with";
            }
            HubShipManager.Instance.SelectShip(ship.AssetGuid.AsIntArray());
        }

        QuestAssetRef chosen = HubQuestManager.Instance.SelectedQuest;
        QuestAssetRef quest = chosen != null && chosen.Asset != null && !chosen.Asset.StartsInVoid ? chosen : PickQuest();
        // A selected quest that starts in the void is passed over for one that starts in a real sector.
        if (quest == null)
        {
            return "no quest to start the match with";
        }

        // The match is stored, and starting is set, before StartQuest, so the match string is in
        // place when the run leaves the hub.
        SetMatch(mapKey + "|" + mode);
        PvpTeams.Clear();
        PvpLoadout.Now();
        starting = true;
        Plugin.Log.LogInfo($"PvP: starting {mode} on {mapKey} (quest {quest.Asset.name}, ship {HubShipManager.Instance.SelectedShipGuid})");
        HubQuestManager.Instance.StartQuest(quest, HubQuestManager.SessionStartType.CreateSession, UnityEngine.Random.Range(int.MinValue, int.MaxValue), -1);
        return "starting " + mode + " on " + string.Join(" & ", mapKey.Split(',').Select(PvpMaps.DisplayName));
    }

    private static QuestAssetRef PickQuest()
    {
        List<QuestAssetDef> all = ResourceAssetContainer<QuestAssetContainer, QuestAsset, QuestAssetDef>.Instance.AssetDescriptions.Where(d => d?.Asset != null).ToList();
        Plugin.Log.LogInfo("PvP quests: " + string.Join(", ", all.Select(d => $"{d.Asset.name} ({d.Asset.QuestType}{(d.Asset.StartsInVoid ? ", starts in void" : "")})")));
        var table = DataTable<QuestTable>.Instance;
        // QuestTable's endless, survival and loadout challenge quests are tried in that order, and
        // the first that exists and doesn't start in the void wins.
        foreach (QuestAssetRef candidate in new QuestAssetRef[] { table?.EndlessQuest, table?.SurvivalQuest, table?.LoadoutChallengeQuest })
        {
            if (candidate?.Asset != null && !candidate.Asset.StartsInVoid)
            {
                return candidate;
            }
        }
        // Otherwise a quest among the rest that needs no session override, doesn't start in the void
        // and isn't a "debug" one.
        List<QuestAssetDef> playable = all.Where(d => d?.Asset != null && !d.Asset.StartsInVoid && d.Asset.OverrideGameSessionData == null && d.Asset.name.IndexOf("debug", StringComparison.OrdinalIgnoreCase) < 0).ToList();
        // Among the remaining playable quests, a loadout challenge is preferred, then an incident,
        // then any non-tutorial quest. Null here makes Start report that no quest was found.
        QuestAssetDef quest = playable.FirstOrDefault(d => d.Asset.QuestType == QuestType.LoadoutChallenge)
            ?? playable.FirstOrDefault(d => d.Asset.QuestType == QuestType.Incident)
            ?? playable.FirstOrDefault(d => d.Asset.QuestType != QuestType.Tutorial);
        return quest == null ? null : new QuestAssetRef(quest.Ref);
    }

    public static void Update()
    {
        ClientGame client = ClientGame.Current;
        if (GameSessionManager.InHub)
        {
            if (!starting && (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom))
            {
                // Throttled to once every two seconds of unscaled time, so the clearing keeps
                // running whatever the time scale is.
                if (UnityEngine.Time.unscaledTime >= nextHubClear)
                {
                    nextHubClear = UnityEngine.Time.unscaledTime + 2f;
                    // Both are checked because the host's Match may return its own offlineMatch
                    // while a room value still remains.
                    if (Match != null || MatchInRoom)
                    {
                        SetMatch(null);
                    }
                    if (PvpMaps.PinInRoom)
                    {
                        PvpMaps.ClearPin();
                        Plugin.Log.LogInfo("PvP: arena setting cleared in the hub");
                    }
                    PvpPhase.HostClearRoom();
                    // Round state and the team setting are cleared when the host is back at the hub,
                    // so a second PvP match doesn't inherit this one's.
                    PvpTeams.HostClearRoom();
                    PvpBomb.HostClearRoom();
                }
            }
            return;
        }
        // Cleared here so that returning to the hub later lets the clearing branch run again.
        starting = false;
        KeepBiomass();
        string match = Match;
        // Setup needs a match, a game, a player ship, a game not already set up, and this client
        // being the host or offline. The coroutine gets only the map part of the string and the
        // mode.
        if (match == null || client == null || client == setUpFor || ClientGame.Current.PlayerShip == null || (!PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom))
        {
            return;
        }
        setUpFor = client;
        Plugin.Instance.StartCoroutine(SetUp(match.Split('|')[0], Mode));
    }

    private static float nextHubClear;

    // Tops the ship's biomass back up while a PvP map is in play, host-only and every few seconds
    // rather than per frame.
    private static float nextBiomass;

    /// <summary>
    /// Checks at most every five seconds. Below 500 biomass, the amount is set back to 1000.
    /// </summary>
    private static void KeepBiomass()
    {
        if (!PvpMaps.Active || UnityEngine.Time.unscaledTime < nextBiomass)
        {
            return;
        }
        if (!PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)
        {
            return;
        }
        nextBiomass = UnityEngine.Time.unscaledTime + 5f;
        GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
        if (supplies != null && supplies.BiomassAmount < 500)
        {
            supplies.SetBiomassAmountNoNotification(1000, ResourceChangeBiomass.InitialCollection);
            Plugin.Log.LogInfo("PvP: spawn ship biomass topped up");
        }
    }

    private static IEnumerator SetUp(string mapKey, string mode)
    {
        // The expected count is read once, from the room's player count at the start. The loop
        // checks once a second for up to 25 tries whether the local player exists and
        // Enemies.Players holds that many non-null players, then proceeds anyway.
        int expected = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.PlayerCount : 1;
        for (float waited = 0f; waited < 25f; waited += 1f)
        {
            if (CG.Game.Player.LocalPlayer.Instance != null && Enemies.Players.Count(p => p != null) >= expected)
            {
                break;
            }
            yield return new WaitForSeconds(1f);
        }
        yield return new WaitForSeconds(2f);
        // Up to 40 steps, 1.5 seconds apart (about 60 seconds). Each step sets the first available
        // sector with a non-negative id as the destination when none is set, then advances the
        // void jump. A failing step is logged and the next step tries again.
        for (int step = 0; GameSessionManager.ActiveSector == null && step < 40; step++)
        {
            if (step == 0)
            {
                Plugin.Log.LogInfo("PvP: the run started in the void; jumping out into a sector");
            }
            GameSessionSectorManager sectors = GameSessionSectorManager.Instance;
            if (sectors != null && sectors.DestinationSector == null && GameSessionManager.ActiveSession?.AvailableSectors != null)
            {
                var sector = GameSessionManager.ActiveSession.AvailableSectors.Values.FirstOrDefault(s => s != null && s.Id >= 0);
                if (sector != null)
                {
                    sectors.SetDestinationSector(sector.Id);
                }
            }
            try
            {
                DebugInput.VoidJumpTransitionToNextStep();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("PvP: void jump step failed: " + e.Message);
            }
            yield return new WaitForSeconds(1.5f);
        }
        if (GameSessionManager.ActiveSector == null)
        {
            Plugin.Log.LogWarning("PvP: couldn't leave the void; the match isn't set up");
            yield break;
        }
        yield return new WaitForSeconds(4f);

        Transform ship = ClientGame.Current.PlayerShip.transform;
        // The arena point lies 6000 m along the ship's forward direction from its current
        // position.
        Vector3 at = ship.position + ship.forward * ShipDistance;
        Plugin.Log.LogInfo($"PvP: setting up {mode} on {mapKey} {ShipDistance:0} m from the ship");
        string[] keys = mapKey.Split(',');
        // Each mode needs enough keys: four for bomb, two for team. With fewer, the match falls
        // back to a free-for-all on the first key.
        if (mode == BombName && keys.Length >= 4)
        {
            yield return PvpMaps.StartBombMatch(keys, at, ship.forward);
        }
        else if (mode == TeamName && keys.Length >= 2)
        {
            yield return PvpMaps.StartTeamMatch(keys[0], keys[1], at, ship.forward);
        }
        else
        {
            yield return PvpMaps.StartMatch(keys[0], at);
        }
    }

}
