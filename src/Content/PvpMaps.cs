using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using CG.Game;
using CG.Game.Player;
using ResourceAssets;
using UnityEngine;

namespace VoidGuns.Content;

/// <summary>
/// Places a space object from the game's data next to the ship as a PvP arena and keeps each
/// map's spawn points (/guns pvp spawn) in BepInEx/config/VoidGuns.pvp.json. The host pins the
/// placed maps in a room property; while a map is pinned outside the hub, the local player has
/// unlimited oxygen and a jetpack, and the arenas' doors are opened and their power switched on.
/// </summary>
internal static class PvpMaps
{
    /// <summary>The host's pinned map, a room custom property as a "guid|seed" ';'-joined list.</summary>
    public const string RoomKey = "VoidGuns.PvpArena";

    static readonly string[] Keywords = ["station", "wreck", "derelict", "outpost", "asteroid", "relay", "platform", "debris", "base", "depot", "mine"];
    static readonly string[] Excluded = ["projectile", "weapon", "module", "carryable", "item", "playership", "ship_", "effect", "vfx", "turret", "buildbox", "crate", "drone"];

    static readonly Dictionary<string, string> BuiltInNames = new()
    {
        ["SpacePlatform_NEUTRAL_RaidStructure_02"] = "Raid Base",
        ["SpacePlatform_NEUTRAL_Download_01"] = "Outpost",
    };

    /// <summary>The placed arenas, slot by slot as in the pin (found by their containers' GUIDs, the newest
    /// photon views, oldest first), and arenaKeys, each slot's map.</summary>
    static readonly System.Collections.Generic.List<Transform> arenas = new();
    static readonly System.Collections.Generic.List<string> arenaKeys = new();
    /// <summary>
    /// Slot 0, or null before any arena has been found.
    /// </summary>
    public static UnityEngine.Transform ArenaTransform
        => arenas.Count > 0 ? arenas[0] : null;

    static string current;

    static string FilePath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "VoidGuns.pvp.json");

    static MapFile file;
    static MapFile File
    {
        get
        {
            if (file == null)
            {
                try
                {
                    // The file is loaded lazily, once. If it is missing or unreadable, it falls
                    // back to an empty file, so File is never null afterwards.
                    file = System.IO.File.Exists(FilePath)
                        ? Newtonsoft.Json.JsonConvert.DeserializeObject<MapFile>(System.IO.File.ReadAllText(FilePath))
                        : null;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"PvP: couldn't read {FilePath}: {e.Message}");
                    // A file that can't be parsed is kept beside it, since the next Save writes over it.
                    if (e is Newtonsoft.Json.JsonException) System.IO.File.Copy(FilePath, FilePath + ".bak", true);
                }
                file ??= new MapFile();
                // Bundled maps are merged only into memory, but the next Save writes them into the
                // player's config too.
                MergeBundled(file);
            }
            return file;
        }
    }

    /// <summary>
    /// Adds the maps shipped next to the mod that have spawn points. The player's own copy of a
    /// map wins, unless theirs has no spawns yet.
    /// </summary>
    static void MergeBundled(MapFile into)
    {
        string bundled = System.IO.Path.Combine(Plugin.PluginDir, "VoidGuns.pvp.json");
        if (!System.IO.File.Exists(bundled))
        {
            Plugin.Log.LogInfo($"PvP: no bundled maps ({bundled}); {into.Maps.Count(m => m.Value.Spawns.Count > 0)} playable map(s) from the config");
            return;
        }
        try
        {
            var fromPlugin = Newtonsoft.Json.JsonConvert.DeserializeObject<MapFile>(System.IO.File.ReadAllText(bundled));
            int added = 0;
            foreach (var pair in fromPlugin?.Maps ?? new Dictionary<string, MapData>())
            {
                // Bundled maps without spawn points are skipped. A player's map is replaced only
                // when it has no spawns of its own.
                if (pair.Value?.Spawns == null || pair.Value.Spawns.Count == 0)
                    continue;
                if (!into.Maps.TryGetValue(pair.Key, out var own) || own.Spawns.Count == 0)
                {
                    into.Maps[pair.Key] = pair.Value;
                    added++;
                }
            }
            Plugin.Log.LogInfo($"PvP: {added} bundled map(s) added; {into.Maps.Count(m => m.Value.Spawns.Count > 0)} playable: "
                + string.Join(", ", into.Maps.Where(m => m.Value.Spawns.Count > 0).Select(m => m.Key)));
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"PvP: couldn't read the bundled maps {bundled}: {e.Message}");
        }
    }

    /// <summary>
    /// Save writes the whole file, including merged bundled maps, every time a map or spawn
    /// changes.
    /// </summary>
    static void Save() => System.IO.File.WriteAllText(FilePath, Newtonsoft.Json.JsonConvert.SerializeObject(File, Newtonsoft.Json.Formatting.Indented));

    internal sealed class MapFile
    {
        public Dictionary<string, MapData> Maps = new();
    }

    internal sealed class MapData
    {
        public string Guid;
        public string Asset;
        public string Name;
        public string Description;
        public int Seed;
        /// <summary>Each spawn point: position then rotation as quaternion xyzw, relative to the arena.</summary>
        public List<float[]> Spawns = new();
    }

    public static string Command(string[] parts)
    {
        string sub = parts.Length > 1 ? parts[1] : "";
        string arg = parts.Length > 2 ? string.Join(" ", parts.Skip(2)) : "";
        switch (sub)
        {
            case "maps":
                return ListMaps();
            case "arena":
                return PlaceArena(arg);
            case "spawn":
                return AddSpawn();
            case "spawns":
                return ListSpawns();
            case "tp":
                return TeleportToSpawn(arg);
            case "unspawn":
                return RemoveSpawn(arg);
            case "dump":
                {
                    // Shows the placed arena of the current map together with its key.
                    var t = Arena(out var key);
                    return t == null ? "no arena placed" : $"{key}: {PvpArenaCleanup.Dump(t)}";
                }
            case "test":
                return Test(arg);
            case "respawn":
                return TeleportToSpawn("");
            case "off":
                ClearPin();
                return "PvP off for this session (co-op enemies come back)";
            case "shot":
                {
                    // Slot 0 of the pin comes first, then the last map placed or tested.
                    string key = KeyOf(0) ?? current;
                    if (key == null)
                        return "no arena placed (/guns pvp arena <map> or a test match first)";
                    Plugin.Instance.StartCoroutine(PvpMapInfo.Capture(key));
                    return "taking the picture for " + DisplayName(key) + "...";
                }
            case "doors":
                {
                    var t = Arena(out var key);
                    return t == null ? "no arena placed" : $"{key}: {OpenDoors(t)}";
                }
            default:
                return "maps | arena <number|name> | spawn | spawns | tp [n] | unspawn [n] | doors | dump | test [n|name] | respawn | shot | off";
        }
    }

    static List<CloneStarObjectDef> candidates;
    static List<CloneStarObjectDef> Candidates()
    {
        // Built once per session and cached, because the asset list is sorted by path. The numbers
        // shown by /guns pvp maps and accepted by Find depend on this order staying the same.
        candidates ??= CloneStarObjectContainer.Instance.AssetDescriptions
            .Where(d => d != null && !string.IsNullOrEmpty(d.Path))
            .Where(d =>
            {
                string path = d.Path.ToLowerInvariant();
                // A path must contain one of the keywords and none of the excluded words. Names
                // starting with "Mine" are also dropped, since "mine" is a keyword.
                return Keywords.Any(path.Contains) && !Excluded.Any(path.Contains)
                    && !NameOf(d).StartsWith("Mine", System.StringComparison.OrdinalIgnoreCase);
            })
            .OrderBy(d => d.Path).ToList();
        return candidates;
    }

    static string NameOf(CloneStarObjectDef def)
        => System.IO.Path.GetFileNameWithoutExtension(def.Path);

    static string ListMaps()
    {
        var all = Candidates();
        var lines = new List<string>();
        for (int i = 0; i < all.Count; i++)
            lines.Add($"  {i + 1}. {NameOf(all[i])} ({all[i].AssetGuid}) {all[i].Path}");
        Plugin.Log.LogInfo($"PvP map candidates ({all.Count}):\n" + string.Join("\n", lines));
        return $"{all.Count} candidates of {CloneStarObjectContainer.Instance.AssetDescriptions.Count} space objects (all in the log): {string.Join(", ", all.Take(12).Select((d, i) => $"{i + 1} {NameOf(d)}"))}{(all.Count > 12 ? ", ..." : "")}";
    }

    static CloneStarObjectDef Find(string query)
    {
        var all = Candidates();
        // A number in range picks that candidate. Anything else is matched by name: an exact match
        // first, then the first name that contains the query.
        if (int.TryParse(query, out int n) && n >= 1 && n <= all.Count)
            return all[n - 1];
        query = query.Trim().ToLowerInvariant();
        return all.FirstOrDefault(d => NameOf(d).ToLowerInvariant() == query)
            ?? all.FirstOrDefault(d => NameOf(d).ToLowerInvariant().Contains(query));
    }

    static string PlaceArena(string query)
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            return "host only";
        if (string.IsNullOrWhiteSpace(query))
            return "which one? /guns pvp arena <number or name from /guns pvp maps>";
        var def = Find(query);
        if (def == null)
            return $"no map candidate matches \"{query}\" (see /guns pvp maps)";
        var player = LocalPlayer.Instance;
        if (player == null || GameSessionManager.ActiveSector == null)
            return "not in a run";

        string key = NameOf(def);
        if (!File.Maps.TryGetValue(key, out var map))
        {
            // A new map entry gets the asset's GUID, path and a seed derived from its key, and is
            // saved at once. This keeps the seed the same on every machine and run.
            map = new MapData { Guid = def.AssetGuid.AsHex(), Asset = def.Path, Seed = StableSeed(key) };
            File.Maps[key] = map;
            Save();
        }
        current = key;
        Transform view = player.CamControl != null ? player.CamControl.transform : player.transform;
        // The structure is placed 250 m along the camera's view and turned to face the player.
        Vector3 at = view.position + view.forward * 250f;
        Plugin.Instance.StartCoroutine(Place(def, map, at, Quaternion.LookRotation(-view.forward)));
        return $"placing {key} (seed {map.Seed}) 250 m ahead; it builds over a few seconds";
    }

    static int StableSeed(string text)
    {
        // Stable across restarts (string.GetHashCode isn't).
        unchecked
        {
            // A fixed multiply-by-31 hash. For example, "ab" gives 23·31+97 = 810, then 810·31+98
            // = 25208. Overflow wraps inside unchecked, and & int.MaxValue clears the sign bit, so
            // the seed is never negative.
            int h = 23;
            foreach (char c in text)
                h = h * 31 + c;
            return h & int.MaxValue;
        }
    }

    /// <summary>Spawns the map's structure at the given place; with pin, it becomes the only pinned map first.
    /// Logs its size once it has had a few seconds to build.</summary>
    static IEnumerator Place(CloneStarObjectDef def, MapData map, Vector3 at, Quaternion rotation, bool pin = true)
    {
        if (pin)
        {
            // The pin is set before the structure is spawned. In a room the spawn then waits a
            // second, apparently so clients see the pin before the new object.
            SetPin($"{map.Guid}|{map.Seed}");
            if (PhotonNetwork.InRoom)
                yield return new WaitForSeconds(1f);
        }
        var placed = CG.Network.ObjectFactory.InstantiateSpaceObjectByGUID(def.AssetGuid, at, rotation, null);
        if (pin)
        {
            // Clearing after the spawn call drops any arena found during the wait, so the next
            // RefreshArenas picks up the new structure.
            arenas.Clear();
            arenaKeys.Clear();
        }
        if (placed is CG.Game.SpaceObjects.IOrbitObject orbit)
            orbit.Sector = GameSessionManager.ActiveSector;
        if (placed == null)
        {
            Plugin.Log.LogWarning($"PvP: {NameOf(def)} couldn't be placed");
            yield break;
        }
        Plugin.Log.LogInfo($"PvP: placed {NameOf(def)} ({placed.GetType().Name}, view {(placed.photonView != null ? placed.photonView.ViewID : 0)}) at {at}");
        // Six seconds lets the structure build before its bounds and colliders are measured. The
        // measurement is only logged.
        yield return new WaitForSeconds(6f);
        if (placed != null)
        {
            var bounds = new Bounds(placed.transform.position, Vector3.zero);
            int renderers = 0;
            foreach (var renderer in PvpWalls.Parts(placed.transform))
            {
                bounds.Encapsulate(renderer.bounds);
                renderers++;
            }
            Plugin.Log.LogInfo($"PvP: {NameOf(def)} built: {renderers} renderers, size {bounds.size} m, "
                + $"{placed.GetComponentsInChildren<Collider>().Length} colliders");
        }
    }

    /// <summary>Pins the given maps (for the room too, on the host) and forgets the arenas found so far.</summary>
    static void SetPin(string value)
    {
        offlinePin = value;
        // Marks whether this client's own value is authoritative. Pin reads offlinePin only when
        // the master client owns the pin.
        pinOwned = PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [RoomKey] = value });
        arenas.Clear();
        arenaKeys.Clear();
    }

    /// <summary>The pin can hold more than one map: each entry is "guid|seed", ';'-joined.</summary>
    public static List<(string, int)> PinEntries()
    {
        var result = new List<(string, int)>();
        string pin = Pin;
        if (string.IsNullOrEmpty(pin))
            return result;
        foreach (string part in pin.Split(';'))
        {
            var bits = part.Split('|');
            // An entry with an empty GUID is skipped. A missing or unparsable seed reads as 0.
            if (bits.Length >= 1 && bits[0].Length > 0)
                result.Add((bits[0], bits.Length > 1 && int.TryParse(bits[1], out var s) ? s : 0));
        }
        return result;
    }
    /// <summary>Every arena's transform, slot by slot the same as the pin's maps.</summary>
    public static IReadOnlyList<Transform> Arenas => arenas;

    static float arenaFoundAt;

    static void RefreshArenas()
    {
        var wanted = PinEntries();
        arenas.RemoveAll(t => t == null);
        // Once every pinned slot has a live transform, the scene search is skipped. Destroyed
        // arenas are pruned first, which forces a new search.
        if (arenas.Count == wanted.Count && arenas.Count > 0)
            return;
        arenas.Clear();
        arenaKeys.Clear();

        var all = UnityEngine.Object.FindObjectsOfType<CG.AbstractCloneStarObject>();
        var picked = new Dictionary<string, Queue<Transform>>();
        foreach (var group in wanted.GroupBy(e => e.Item1.ToLowerInvariant()))
        {
            var guid = new GUIDUnion(group.Key);
            // Only the newest group.Count() structures with this GUID are taken, ranked by view
            // ID, and then put back oldest first. With an asset pinned twice, the slot order then
            // follows placement order. Older leftovers with the same GUID are left out.
            var matches = all.Where(o => o.ContainerGuid == guid)
                             .OrderByDescending(o => o.photonView != null ? o.photonView.ViewID : 0)
                             .Take(group.Count())
                             .OrderBy(o => o.photonView != null ? o.photonView.ViewID : 0)
                             .Select(o => o.transform)
                             .ToList();
            // If any pinned map has too few structures so far, the lists stay empty and the next
            // call tries again. A partial set would misalign the slots.
            if (matches.Count < group.Count())
                return;
            picked[group.Key] = new Queue<Transform>(matches);
        }
        foreach (var (guid, _) in wanted)
        {
            // Each slot dequeues its own structure, so two slots with the same GUID get two
            // different arenas.
            arenas.Add(picked[guid.ToLowerInvariant()].Dequeue());
            // The same structure may appear under two slots (the same arena asset pinned twice).
            arenaKeys.Add(File.Maps.FirstOrDefault(m => string.Equals(m.Value.Guid, guid, System.StringComparison.OrdinalIgnoreCase)).Key);
        }
        // PvpWalls.Ensure gets the time since this moment, so finding the arenas again restarts
        // its clock.
        arenaFoundAt = UnityEngine.Time.unscaledTime;
    }

    /// <summary>The spawn points registered for the map at this pin slot ([] for an unknown slot).</summary>
    public static List<float[]> SpawnsOf(int slot)
        => slot >= 0 && slot < arenaKeys.Count && arenaKeys[slot] != null && File.Maps.TryGetValue(arenaKeys[slot], out var m)
            ? m.Spawns : new List<float[]>();

    /// <summary>The map key behind a pin slot.</summary>
    public static string KeyOf(int slot)
        => slot >= 0 && slot < arenaKeys.Count ? arenaKeys[slot] : null;

    static object pvpGame;

    /// <summary>True while a map is pinned, outside the hub.</summary>
    public static bool Active => !string.IsNullOrEmpty(Pin) && !GameSessionManager.InHub;

    /// <summary>No co-op enemies in this game: a map is pinned or a match runs, this is still the game
    /// the PvP ran in, or the client is leaving or disconnecting. Never in the hub.</summary>
    public static bool NoCoop
    {
        get
        {
            // The game object is read before the hub check, so a game in which a match ran stays
            // marked even after the pin is cleared.
            object game = ClientGame.Current;
            if (GameSessionManager.InHub)
            {
                pvpGame = null;
                return false;
            }
            if (Active || PvpMatch.Match != null)
            {
                pvpGame = game;
                return true;
            }
            var state = Photon.Pun.PhotonNetwork.NetworkClientState;
            // While this is still the game the PvP ran in, co-op enemies stay off, even after the
            // pin is gone.
            if (game is { } && game == pvpGame)
                return true;
            // While leaving or disconnecting, co-op stays off, so enemies don't return during
            // teardown.
            return state == Photon.Realtime.ClientState.Leaving
                || state == Photon.Realtime.ClientState.Disconnecting;
        }
    }

    /// <summary>Unpins every map (for the room too, on the host) and forgets the arenas.</summary>
    public static void ClearPin()
    {
        offlinePin = null;
        pinOwned = PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [RoomKey] = null });
        arenas.Clear();
        arenaKeys.Clear();
    }

    public static string DisplayName(string key)
    {
        if (key != null && File.Maps.TryGetValue(key, out var data) && !string.IsNullOrWhiteSpace(data.Name))
            return data.Name;
        if (key != null && BuiltInNames.TryGetValue(key, out var builtIn))
            return builtIn;
        // Otherwise the structure's name after "_NEUTRAL_", without its number.
        string s = key ?? "";
        int cut = s.IndexOf("_NEUTRAL_", System.StringComparison.OrdinalIgnoreCase);
        if (cut >= 0) s = s.Substring(cut + "_NEUTRAL_".Length);
        s = System.Text.RegularExpressions.Regex.Replace(s, @"_\d+$", ""); // "Harvester_01" -> "Harvester"
        return s.Replace('_', ' ');
    }

    public static string DescriptionOf(string key)
        => key != null && File.Maps.TryGetValue(key, out var data) ? data.Description : null;

    /// <summary>Maps with spawn points, ordered by key.</summary>
    public static List<string> PlayableKeys()
        => Playable().Select(m => m.Key).ToList();

    /// <summary>The maps a team match can draw: at least four spawn points and no interactable objects;
    /// all playable maps when none qualify.</summary>
    public static List<string> TeamKeys()
    {
        var keys = Playable().Where(m => m.Value.Spawns.Count >= 4
            && m.Key.IndexOf("Interactable", System.StringComparison.OrdinalIgnoreCase) < 0).Select(m => m.Key).ToList();
        return keys.Count > 0 ? keys : PlayableKeys();
    }

    public static IEnumerator StartMatch(string key, Vector3 at)
    {
        if (!File.Maps.TryGetValue(key, out var map) || map.Spawns.Count == 0)
        {
            Plugin.Log.LogWarning($"PvP: no map {key} with spawn points");
            yield break;
        }
        current = key;
        Enemies.HostClear();
        yield return RunTest(key, map, at);
    }

    /// <summary>Sends every player to a random spawn point of this map; a match passes startClock: false
    /// and sends them after the pick phase.</summary>
    static void SendEveryoneToSpawns(string key, MapData map, bool startClock)
    {
        // Spawn indices are shuffled once, and players take them in turn. With more players than
        // spawns, the list wraps: 5 players on 3 spawns use shuffled spawns 1, 2, 3, 1, 2.
        var order = Enumerable.Range(0, map.Spawns.Count).OrderBy(_ => UnityEngine.Random.value).ToList();
        var players = PhotonNetwork.InRoom ? PhotonNetwork.PlayerList : new Photon.Realtime.Player[0];
        // With no room (playing alone), only the local player is teleported, to the first shuffled
        // spawn.
        if (players.Length == 0)
            TeleportToSpawn((order[0] + 1).ToString());
        for (int i = 0; i < players.Length; i++)
        {
            int spawn = order[i % order.Count];
            if (players[i].IsLocal)
                TeleportToSpawn((spawn + 1).ToString());
            else
                PvpMessage.SendSpawn(players[i], key, spawn, -1);
        }
        Plugin.Log.LogInfo($"PvP test on {key}: {Mathf.Max(1, players.Length)} player(s) sent to spawn points");
        if (startClock)
            PvpScore.HostStartMatch();
    }

    /// <summary>Team match: pins both maps and places them side by side across the forward direction,
    /// then assigns the teams and, after the pick phase, sends each team to its own arena.</summary>
    public static IEnumerator StartTeamMatch(string keyA, string keyB, Vector3 at, Vector3 forward)
    {
        if (!File.Maps.TryGetValue(keyA, out var mapA) || !File.Maps.TryGetValue(keyB, out var mapB))
        {
            Plugin.Log.LogWarning($"PvP: team maps {keyA} / {keyB} not found");
            yield break;
        }
        var container = CloneStarObjectContainer.Instance;
        if (!container.TryGetByGuid(new GUIDUnion(mapA.Guid), out var defA) || !container.TryGetByGuid(new GUIDUnion(mapB.Guid), out var defB))
        {
            Plugin.Log.LogWarning("PvP: a team map's structure isn't in the game data");
            yield break;
        }
        Enemies.HostClear();
        current = keyA;
        SetPin($"{mapA.Guid}|{mapA.Seed};{mapB.Guid}|{mapB.Seed}");
        // A one-second pause after pinning, apparently so the room property has time to reach
        // clients before the structures spawn.
        yield return new WaitForSeconds(1f);
        Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
        // When forward is (nearly) vertical, its cross product with up vanishes, so a fixed side
        // direction is used instead.
        if (side.sqrMagnitude < 0.01f) side = Vector3.right;
        float distance = PvpWalls.TeamArenaDistance.Value * 0.5f;
        // The two arenas sit half the configured distance either side of the point, so
        // TeamArenaDistance is the gap between their centres.
        Vector3 atA = at - side * distance, atB = at + side * distance;
        // pin: false, because the pin for both maps was already set above. With pin: true, each
        // Place would replace it with a single map and clear the other arena.
        yield return Place(defA, mapA, atA, Quaternion.LookRotation(atB - atA), pin: false);
        yield return Place(defB, mapB, atB, Quaternion.LookRotation(atA - atB), pin: false);
        // Up to 20 tries, 0.5 s apart (about 10 s), to find the structures that were just spawned.
        // They can take time to appear as scene objects.
        for (int tries = 0; tries < 20 && arenas.Count < 2; tries++)
        {
            RefreshArenas();
            yield return new WaitForSeconds(0.5f);
        }
        if (arenas.Count < 2)
        {
            Plugin.Log.LogWarning("PvP: the team arenas weren't found after placing them");
            yield break;
        }
        yield return new WaitForSeconds(1f);
        PvpTeams.HostAssign();
        PvpPhase.HostBeginPick(() => SendTeamsToSpawns(keyA, keyB));
    }

    /// <summary>Search & Destroy: two base arenas and two objective arenas, placed at quarter turns around
    /// the given point. The bases face each other across it; the objectives take the other two places.</summary>
    public static IEnumerator StartBombMatch(string[] keys, Vector3 at, Vector3 forward)
    {
        var maps = new List<MapData>();
        var defs = new List<CloneStarObjectDef>();
        var container = CloneStarObjectContainer.Instance;
        for (int i = 0; i < 4; i++)
        {
            if (!File.Maps.TryGetValue(keys[i], out var map) || !container.TryGetByGuid(new GUIDUnion(map.Guid), out var def))
            {
                Plugin.Log.LogWarning($"PvP: Search & Destroy map {keys[i]} not found");
                yield break;
            }
            maps.Add(map);
            defs.Add(def);
        }
        Enemies.HostClear();
        current = keys[0];
        SetPin(string.Join(";", maps.Select(m => $"{m.Guid}|{m.Seed}")));
        yield return new WaitForSeconds(1f);
        Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
        if (side.sqrMagnitude < 0.01f) side = Vector3.right;
        // ahead is forward flattened onto the horizontal plane, built from side so the two stay at
        // right angles.
        Vector3 ahead = Vector3.Cross(side, Vector3.up).normalized;
        float radius = PvpBomb.ArenaRadius.Value;
        int first = UnityEngine.Random.Range(0, 4);
        bool swapped = UnityEngine.Random.value < 0.5f;
        // The first two entries are opposite quarter turns (first and first + 2), so the two bases
        // face each other across the centre. The objectives take the other two, in random order.
        // For example, first = 1 and not swapped gives {1, 3, 0, 2} after % 4.
        var places = new List<int> { first, first + 2, first + (swapped ? 1 : 3), first + (swapped ? 3 : 1) }.Select(p => p % 4).ToList();
        for (int i = 0; i < 4; i++)
        {
            // Quarter turn p sits at angle p·90°: 0 is straight ahead and 1 is to the side.
            float angle = places[i] * Mathf.PI * 0.5f;
            Vector3 direction = ahead * Mathf.Cos(angle) + side * Mathf.Sin(angle);
            Vector3 at_i = at + direction * radius;
            yield return Place(defs[i], maps[i], at_i, Quaternion.LookRotation(at - at_i), pin: false);
        }
        for (int tries = 0; tries < 20 && arenas.Count < 4; tries++)
        {
            RefreshArenas();
            yield return new WaitForSeconds(0.5f);
        }
        if (arenas.Count < 4)
        {
            Plugin.Log.LogWarning("PvP: the Search & Destroy arenas weren't found after placing them");
            yield break;
        }
        Plugin.Log.LogInfo($"PvP: Search & Destroy on {string.Join(", ", keys)} (BLUE base, RED base, A, B)");
        yield return new WaitForSeconds(1f);
        PvpTeams.HostAssign();
        PvpPhase.HostBeginPick(() => SendTeamsToSpawns(keys[0], keys[1]));
    }

    /// <summary>Sends everyone to their team's spawn points again.</summary>
    public static void SendTeamsHome() => SendTeamsToSpawns(KeyOf(0), KeyOf(1));

    /// <summary>Each team's spawn points are shuffled and dealt out in turn to its players; the local
    /// player spawns directly, the others are messaged (host).</summary>
    static void SendTeamsToSpawns(string keyA, string keyB)
    {
        RefreshArenas();
        var players = PhotonNetwork.InRoom ? PhotonNetwork.PlayerList : new Photon.Realtime.Player[0];
        var order = new List<int>[]
        {
            Enumerable.Range(0, SpawnsOf(0).Count).OrderBy(_ => UnityEngine.Random.value).ToList(),
            Enumerable.Range(0, SpawnsOf(1).Count).OrderBy(_ => UnityEngine.Random.value).ToList(),
        };
        var dealt = new int[2];
        if (players.Length == 0)
            SpawnAt(0, order[0].Count > 0 ? order[0][0] : 0);
        foreach (var player in players)
        {
            // A team outside 0-1 is clamped, so an unassigned player goes with team 0.
            int team = Mathf.Clamp(PvpTeams.TeamOf(player.ActorNumber), 0, 1);
            // Each team deals its shuffled spawns round-robin with its own counter. An arena
            // without spawns gives index 0, which SpawnAt then rejects with a warning.
            int spawn = order[team].Count > 0 ? order[team][dealt[team]++ % order[team].Count] : 0;
            if (player.IsLocal)
                SpawnAt(team, spawn);
            else
                PvpMessage.SendSpawn(player, KeyOf(team), spawn, team);
        }
        Plugin.Log.LogInfo($"PvP: team match on {keyA} and {keyB}: {Mathf.Max(1, players.Length)} player(s) sent to their team's arena");
    }

    /// <summary>Respawns the local player at the spawn point farthest from the enemies; with no arenas
    /// found, at a random spawn point of the current map.</summary>
    public static void Respawn()
    {
        RefreshArenas();
        if (arenas.Count == 0)
        {
            Messaging("PvP: " + TeleportToSpawn(""));
            return;
        }
        var (slot, index) = PickSpawn(out var why);
        if (slot < 0)
        {
            Messaging("PvP: " + TeleportToSpawn(""));
            return;
        }
        Plugin.Log.LogInfo($"PvP: respawn at {KeyOf(slot)} spawn {index + 1} ({why})");
        SpawnAt(slot, index);
    }

    /// <summary>The living enemies' positions (teammates aside), inside the first arena's box if there is one.</summary>
    static List<Vector3> EnemyPositions()
    {
        var result = new List<Vector3>();
        var self = LocalPlayer.Instance;
        var arena = ArenaTransform;
        int team = PvpTeams.TeamOf(PvpScore.LocalActor);
        foreach (var player in Enemies.Players)
        {
            if (player == null || player == self || player.IsDead)
                continue;
            if (!PvpTeams.IsTeamMode || PvpTeams.TeamOf(PvpScore.ActorOf(player)) != team)
            {
                // Enemies outside the first arena's box, in its local space, are ignored, so
                // far-off players don't steer the choice.
                if (arena != null && !PvpWalls.Box.Contains(arena.InverseTransformPoint(player.transform.position)))
                    continue;
                result.Add(player.transform.position);
            }
        }
        return result;
    }

    static (int slot, int index) PickSpawn(out string why)
    {
        var enemies = EnemyPositions();
        var points = new List<(int slot, int index, Vector3 world)>();
        // In Search & Destroy only the player's own base slot (0 or 1) counts. In other modes
        // every arena's spawns do.
        int own = PvpBomb.IsMode ? Mathf.Clamp(PvpTeams.LocalTeam, 0, 1) : -1;
        for (int slot = 0; slot < arenas.Count; slot++)
            if (own < 0 || slot == own)
                for (int i = 0; i < SpawnsOf(slot).Count; i++)
                    points.Add((slot, i, arenas[slot].TransformPoint(new Vector3(SpawnsOf(slot)[i][0], SpawnsOf(slot)[i][1], SpawnsOf(slot)[i][2]))));
        if (points.Count == 0)
        {
            why = "no spawn points";
            return (-1, -1);
        }
        if (enemies.Count == 0)
        {
            // No enemies about: a random spawn point, in the own team's arena where there is one.
            int team = PvpTeams.IsTeamMode ? PvpTeams.TeamOf(PvpScore.LocalActor) : -1;
            // With no enemies in range, a spawn in the player's team slot is preferred, clamped to
            // the arenas that exist. Solo play draws from all spawns.
            var teamPoints = points.Where(p => team >= 0 && p.slot == Mathf.Clamp(team, 0, arenas.Count - 1)).ToList();
            var pick = (teamPoints.Count > 0 ? teamPoints : points)[UnityEngine.Random.Range(0, (teamPoints.Count > 0 ? teamPoints : points).Count)];
            why = "no enemies about";
            return (pick.slot, pick.index);
        }
        float best = -1f; (int slot, int index) result = (-1, -1);
        foreach (var p in points)
        {
            // Each point is scored by its distance to the nearest enemy, shrunk by a random 0-8 %.
            // This varies the pick among points at similar distances. The farthest score wins.
            float distance = enemies.Min(e => Vector3.Distance(e, p.world)) * UnityEngine.Random.Range(0.92f, 1f);
            if (distance > best)
                (best, result) = (distance, (p.slot, p.index));
        }
        why = $"{enemies.Count} enem{(enemies.Count == 1 ? "y" : "ies")}, nearest about {best:0} m away";
        return result;
    }

    /// <summary>Puts the local player at a spawn point of the arena in this pin slot.</summary>
    public static void SpawnAt(int slot, int index)
    {
        var player = LocalPlayer.Instance;
        var spawns = SpawnsOf(slot);
        // Checks the slot, the arena and the 1-based index. A bad value is logged and ignored
        // rather than thrown.
        if (player == null || slot < 0 || slot >= arenas.Count || arenas[slot] == null || index < 0 || index >= spawns.Count)
        {
            Plugin.Log.LogWarning($"PvP: no spawn point {index + 1} in arena {slot + 1}");
            return;
        }
        var s = spawns[index];
        var arena = arenas[slot];
        Plugin.Instance.StartCoroutine(TeleportOutOfTube(player, arena.TransformPoint(new Vector3(s[0], s[1], s[2])), arena.rotation * new Quaternion(s[3], s[4], s[5], s[6])));
    }

    static List<KeyValuePair<string, MapData>> Playable() => File.Maps.Where(m => m.Value.Spawns.Count > 0).OrderBy(m => m.Key).ToList();

    static string Test(string arg)
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            return "host only";
        var maps = Playable();
        if (maps.Count == 0)
            return "no map has spawn points yet (/guns pvp arena, then /guns pvp spawn)";
        KeyValuePair<string, MapData> map;
        if (int.TryParse(arg, out int n) && n >= 1 && n <= maps.Count)
            map = maps[n - 1];
        else if (!string.IsNullOrWhiteSpace(arg) && maps.Any(m => m.Key.ToLowerInvariant().Contains(arg.Trim().ToLowerInvariant())))
            map = maps.First(m => m.Key.ToLowerInvariant().Contains(arg.Trim().ToLowerInvariant()));
        else
            return "test which map? " + string.Join(", ", maps.Select((m, i) => $"{i + 1} {m.Key} ({m.Value.Spawns.Count} spawns)"));
        if (GameSessionManager.ActiveSector == null || LocalPlayer.Instance == null)
            return "not in a run";
        current = map.Key;
        Enemies.HostClear();
        Plugin.Instance.StartCoroutine(RunTest(map.Key, map.Value, null));
        return $"test match on {map.Key}: {map.Value.Spawns.Count} spawn points";
    }

    static IEnumerator RunTest(string key, MapData map, Vector3? where)
    {
        // FindPlaced takes the newest structure with this GUID, so a structure left from an
        // earlier test is reused rather than built again.
        var placed = FindPlaced(map.Guid);
        if (placed == null)
        {
            // Not placed yet: build it, 800 m ahead of the ship (or of the player).
            if (!CloneStarObjectContainer.Instance.TryGetByGuid(new GUIDUnion(map.Guid), out var def))
            {
                Plugin.Log.LogWarning($"PvP test: {key}'s structure ({map.Guid}) isn't in the game data");
                yield break;
            }
            var ahead = Anchors.Ship != null ? Anchors.Ship : LocalPlayer.Instance.transform;
            // An explicit position from StartMatch wins. Otherwise the structure goes 800 m ahead
            // of the ship, or of the player with no ship anchor.
            yield return Place(def, map, where ?? ahead.position + ahead.forward * 800f, Quaternion.LookRotation(-ahead.forward));
            placed = FindPlaced(map.Guid);
        }
        else if (Pin != $"{map.Guid}|{map.Seed}")
            SetPin($"{map.Guid}|{map.Seed}"); // the structure's still there: pin it again
        if (placed == null)
        {
            Plugin.Log.LogWarning($"PvP test: {key} wasn't found after placing it");
            yield break;
        }
        yield return new WaitForSeconds(1f);
        // During a match the clock isn't started here. Players are sent out only when the pick
        // phase ends.
        if (PvpMatch.Match != null)
        {
            PvpPhase.HostBeginPick(() => SendEveryoneToSpawns(key, map, startClock: false));
            yield break;
        }
        SendEveryoneToSpawns(key, map, startClock: true);
    }

    /// <summary>A spawn point sent by the host: teleports there once the arena is found
    /// (a negative slot names the map by key).</summary>
    public static void ReceiveSpawn(string key, int index, int slot)
    {
        if (slot < 0)
            current = key;
        Plugin.Instance.StartCoroutine(TeleportWhenArenaArrives(index, slot));
    }

    static IEnumerator TeleportWhenArenaArrives(int index, int slot)
    {
        // Up to 30 tries, 0.5 s apart (about 15 s), for this client to see the host's pin and find
        // the arena.
        for (int tries = 0; tries < 30; tries++)
        {
            RefreshArenas();
            // A key-named spawn (slot < 0) needs the structure of the current map. A slot spawn
            // needs that many arenas found.
            if (slot < 0 ? Arena(out _) != null : arenas.Count > slot)
                break;
            yield return new WaitForSeconds(0.5f);
        }
        // After the tries run out, it teleports anyway. Either call reports or logs a missing
        // arena rather than failing.
        if (slot < 0)
            Messaging("PvP: " + TeleportToSpawn((index + 1).ToString()));
        else
            SpawnAt(slot, index);
    }

    static void Messaging(string text) => VoidManager.Utilities.Messaging.Echo(text, true);

    /// <summary>While a map is pinned, the local player's oxygen is unlimited and a missing jetpack is
    /// put on (every 3 s at most); unpinned, the oxygen is given back.</summary>
    static float nextEvaCheck, nextJetpackTry;
    static bool oxygenIgnored;
    static Opsive.UltimateCharacterController.Items.CharacterItem directJetpack;

    static void KeepEvaReady()
    {
        var player = LocalPlayer.Instance;
        if (player == null)
            return;
        var oxygen = player.GetComponent<CharacterOxygen>();
        if (!Active)
        {
            // The oxygen is given back only if this code switched it off, so a setting made
            // elsewhere is left alone.
            if (oxygenIgnored && oxygen != null)
                oxygen.IgnoreOxygen = false;
            oxygenIgnored = false;
            return;
        }
        if (oxygen != null && !oxygen.IgnoreOxygen)
        {
            oxygen.IgnoreOxygen = true;
            oxygenIgnored = true;
            Plugin.Log.LogInfo("PvP: oxygen is unlimited");
        }
        // Jetpack attempts are at least 3 s apart. They are skipped while the player is dead or
        // after the match has ended.
        if (!player.IsDead && !player.HasJetpack && !PvpScore.Ended && Time.unscaledTime >= nextJetpackTry)
        {
            nextJetpackTry = Time.unscaledTime + 3f;
            EquipJetpack();
        }
    }

    /// <summary>Puts a jetpack on the local player: through the ship's jetpack equipper if there is one,
    /// otherwise by instantiating the loadout's jetpack and equipping it directly.</summary>
    static void EquipJetpack()
    {
        var ship = ClientGame.Current?.PlayerShip;
        // Without a ship, any equipper in the scene is used.
        var equipper = ship != null ? ship.GameObject.GetComponentInChildren<JetpackEquipper>() : UnityEngine.Object.FindObjectOfType<JetpackEquipper>();
        if (equipper != null)
        {
            // This toggles the equipper. It is called only when HasJetpack was false, so it puts
            // the jetpack on.
            equipper.ToggleEquippedItem();
            Plugin.Log.LogInfo("PvP: jetpack equipped (from the ship's rack)");
            return;
        }
        // No equipper at hand: put the loadout's jetpack in its slot and equip it.
        try
        {
            var container = PlayerJetpackContainer.Instance;
            var guid = CG.Profile.PlayerProfile.Instance.PlayerLoadout.GetLoadoutItemForContainer(container).AssetGuid;
            // The fallback instantiates the jetpack from the player's loadout under the player,
            // then picks it up into its own slot and equips it. Any failure here is logged, not
            // thrown.
            var jetpack = UnityEngine.Object.Instantiate(container.GetAssetDefById(guid, true).Asset, LocalPlayer.I.Transform);
            var item = jetpack.GetComponent<Opsive.UltimateCharacterController.Items.CharacterItem>();
            var inventory = LocalPlayer.I.GetComponent<Opsive.UltimateCharacterController.Inventory.Inventory>();
            int slot = item.SlotID;
            inventory.PickupItem(item.ItemIdentifier, slot, 1, true, true, true, true);
            inventory.EquipItem(item.ItemIdentifier, slot, true);
            directJetpack = item;
            Plugin.Log.LogInfo($"PvP: jetpack equipped (directly, slot {slot})");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"PvP: couldn't equip a jetpack: {e.Message}");
        }
    }

    /// <summary>Takes the jetpack off: unequips it and removes it from the inventory.</summary>
    public static void RemoveJetpack()
    {
        var player = LocalPlayer.Instance;
        if (player == null || !player.HasJetpack)
            return;
        try
        {
            var inventory = player.GetComponent<Opsive.UltimateCharacterController.Inventory.Inventory>();
            bool removed = false;
            // Every slot is checked, so a jetpack is removed wherever it is held.
            for (int slot = 0; inventory != null && slot < inventory.SlotCount; slot++)
            {
                var held = inventory.GetActiveCharacterItem(slot);
                if (held != null && held.GetComponent<JetpackItem>() != null)
                {
                    inventory.UnequipItem(slot);
                    inventory.RemoveCharacterItem(held, true);
                    removed = true;
                }
            }
            directJetpack = null;
            Plugin.Log.LogInfo(removed ? "PvP: jetpack taken off" : "PvP: jetpack not found in the inventory");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"PvP: couldn't take the jetpack off: {e.Message}");
        }
    }

    /// <summary>Forgets the pin without synchronising (leaving a room).</summary>
    public static void ClearLocal()
    {
        offlinePin = null;
        // A client that is leaving keeps ownership only if it is the master, so a later Pin read
        // falls back to the room property.
        pinOwned = PhotonNetwork.IsMasterClient;
        arenas.Clear();
        arenaKeys.Clear();
    }

    /// <summary>Two physics steps after a teleport, a PvP player without a jetpack gets one.</summary>
    static IEnumerator EquipAfterTeleport()
    {
        // Waiting two physics steps lets the teleport settle before HasJetpack is checked. It also
        // pushes the next periodic try 3 s back.
        yield return new WaitForFixedUpdate();
        yield return new WaitForFixedUpdate();
        var player = LocalPlayer.Instance;
        if (Active && player != null && !player.IsDead && !player.HasJetpack)
        {
            nextJetpackTry = Time.unscaledTime + 3f;
            EquipJetpack();
        }
    }

    /// <summary>Opens the arena's doors: powered doors this client owns (all of them offline), and on the
    /// host every other door, unlocked.</summary>
    public static string OpenDoors(UnityEngine.Transform arena)
    {
        int powered = 0, opened = 0, others = 0;
        foreach (var door in arena.GetComponentsInChildren<Gameplay.SpacePlatforms.SpacePlatformPoweredDoor>(true))
        {
            ++powered;
            door.AutoClose = false;
            var view = door.GetComponent<Photon.Pun.PhotonView>();
            // A powered door is forced open only when this client owns its view, or when there is
            // no view or no room. Auto-close is switched off on every powered door.
            if (view == null || view.AmOwner || !Photon.Pun.PhotonNetwork.InRoom)
                if (!door.IsOpen.Value) { door.IsOpen.ForceChange(true); ++opened; }
        }
        // Other doors are unlocked and opened only by the host or offline.
        if (Photon.Pun.PhotonNetwork.IsMasterClient || !Photon.Pun.PhotonNetwork.InRoom)
            foreach (var door in arena.GetComponentsInChildren<CG.Ship.Hull.AbstractDoor>(true))
            {
                ++others;
                door.IsLocked = false;
                if (!door.IsOpen)
                { door.SetOpen(true); ++opened; }
            }
        return $"{powered} powered door(s), {others} other door(s), {opened} opened now";
    }

    /// <summary>Switches on the arena's active lights that aren't powered yet.</summary>
    static void LightsOn(UnityEngine.Transform arena)
    {
        int n = 0;
        foreach (var light in arena.GetComponentsInChildren<Gameplay.SpacePlatforms.SpacePlatformPoweredLight>(true))
            if (light != null && light.isActiveAndEnabled && !HarmonyLib.Traverse.Create(light).Field<bool>("powered").Value)
            {
                try
                {
                    light.PowerOn();
                    ++n;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"PvP arena light {light.name}: {e.Message}");
                }
            }
        if (n > 0)
            Plugin.Log.LogInfo($"PvP arena lights ({arena.name}): {n} switched on");
    }

    /// <summary>When each arena was first seen; moved far back after its second power-up.</summary>
    static readonly System.Collections.Generic.Dictionary<UnityEngine.Transform, float> poweredSince = new();

    /// <summary>On the host (or offline), 6-9 s and again 16-19 s after an arena is first seen: its levers
    /// (extruder levers aside) are pulled and its power systems with enough power switched on.</summary>
    static void PowerUp(UnityEngine.Transform arena)
    {
        if (!PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)
            return;
        if (!poweredSince.TryGetValue(arena, out float since))
        {
            poweredSince[arena] = Time.unscaledTime;
            return;
        }
        float age = Time.unscaledTime - since;
        // Update calls this every 3 s, so each 3 s window is normally hit once. The first call
        // only records the time.
        if (!(age >= 6f && age < 9f) && !(age >= 16f && age < 19f))
            return;
        var pulled = new List<string>();
        foreach (var lever in arena.GetComponentsInChildren<CG.Client.Ship.Interactions.Lever>(true))
        {
            // Levers already at 0.99 or more count as pulled. Extruder levers are never touched.
            if (lever is CG.Client.Ship.Interactions.ExtruderLever || lever.LeverPosition >= 0.99f)
                continue;
            lever.SetPullLocked(true);
            pulled.Add(lever.transform.parent != null ? lever.transform.parent.name + "/" + lever.name : lever.name);
        }
        int switched = 0, systems = 0;
        foreach (var power in arena.GetComponentsInChildren<Gameplay.Power.PowerSystem>(true))
        {
            systems++;
            // A system is switched on only when its available power covers its use.
            if (!power.IsOn.Value && power.AvailablePower() >= power.PowerUsed())
            {
                power.PowerOn();
                switched++;
            }
        }
        // Before the 10 s mark the start time is kept, so the 16-19 s window still comes. After
        // the second power-up it is moved 100 s back: for example, at age 17 the age becomes 117,
        // and no window matches again.
        poweredSince[arena] = since - (age < 10f ? 0f : 100f);
        Plugin.Log.LogInfo($"PvP arena power ({arena.name}): {pulled.Count} lever(s) pulled{(pulled.Count > 0 ? " (" + string.Join(", ", pulled) + ")" : "")}, "
            + $"{switched} of {systems} power system(s) switched on");
    }

    public static void Update()
    {
        if (GameSessionManager.InHub)
        {
            if (!hubChecked)
            {
                hubChecked = true;
                hubSince = Time.unscaledTime;
            }
            // A jetpack from a PvP run comes off during the first 15 s in the hub.
            var self = LocalPlayer.Instance;
            // A jetpack from a PvP run is removed during the first 15 s in the hub, at most once a
            // second. After that, pvpRunSeen is reset so later jetpacks are left alone.
            if (pvpRunSeen && Time.unscaledTime - hubSince < 15f && self != null && self.HasJetpack && Time.unscaledTime >= nextJetpackTry)
            {
                nextJetpackTry = Time.unscaledTime + 1f;
                RemoveJetpack();
            }
            if (Time.unscaledTime - hubSince >= 15f)
                pvpRunSeen = false;
        }
        else
        {
            hubChecked = false;
            if (Active)
                pvpRunSeen = true;
        }
        if (Time.unscaledTime >= nextEvaCheck)
        {
            nextEvaCheck = Time.unscaledTime + 1f;
            KeepEvaReady();
            // Walls are only kept up while the clock runs or a match phase is active, not merely
            // while a map is pinned.
            bool within = PvpScore.EndsAt > 0 || PvpPhase.Current != PvpPhase.Phase.None;
            if (Active && within
                && arenas.Count > 0 && arenas.TrueForAll(a => a != null))
            {
                PvpWalls.Ensure(arenas, Time.unscaledTime - arenaFoundAt);
                PvpWalls.CheckLocal(arenas[0]);
            }
        }
        // A new game after another one drops the pin (host or offline).
        object game = ClientGame.Current;
        if (game != lastGame)
        {
            // The first game seen sets lastGame without clearing anything. Only a change from one
            // game to another drops the pin.
            bool hadGame = lastGame != null;
            lastGame = game;
            if (hadGame && Active && (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom))
            {
                ClearPin();
                Plugin.Log.LogInfo("PvP: new game, arena pin cleared");
            }
        }
        if (Time.unscaledTime < nextDoorCheck || string.IsNullOrEmpty(Pin))
            return;
        nextDoorCheck = Time.unscaledTime + 3f;
        RefreshArenas();
        if (arenas.Count == 0)
        {
            doorChecks = 0;
            return;
        }
        PvpTeams.HostKeepAssigned();
        foreach (var arena in arenas)
        {
            if (arena == null)
                continue;
            string doors = OpenDoors(arena);
            PowerUp(arena);
            LightsOn(arena);
            PvpArenaCleanup.Tick(arena);
            // Each arena's door report is logged for the first three rounds. After that it is
            // logged only when a door was opened.
            if (doorChecks < 3 * arenas.Count || !doors.EndsWith(" 0 opened now"))
                Plugin.Log.LogInfo($"PvP arena doors ({arena.name}): {doors}");
            doorChecks++;
        }
    }

    static object lastGame;

    /// <summary>Every 3 s while a map is pinned: teams, doors, power, lights and cleanup of each arena.</summary>
    static float nextDoorCheck;
    static int doorChecks;
    static bool hubChecked, pvpRunSeen;
    static float hubSince;

    /// <summary>True when the room holds a pin.</summary>
    public static bool PinInRoom => PhotonNetwork.InRoom
        && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var v) && v is string;

    /// <summary>The pinned map(s): on the host that pinned them its own value, otherwise the room
    /// property, falling back to the local one.</summary>
    public static string Pin => !PhotonNetwork.InRoom ? offlinePin
        : PhotonNetwork.IsMasterClient && pinOwned
            ? offlinePin
            : PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var value) && value is string text
                ? text
                : offlinePin;

    static string offlinePin;
    static bool pinOwned;

    static UnityEngine.Transform Arena(out string key)
    {
        // Without a current key, the first pinned GUID is looked up among the saved maps. That
        // GUID must appear in the file exactly as written in the pin, because the comparison is
        // case-sensitive.
        if (current == null && !string.IsNullOrEmpty(Pin))
        {
            string guid = Pin.Split('|')[0];
            current = File.Maps.FirstOrDefault(m => m.Value.Guid == guid).Key;
        }
        key = current;
        if (key != null && File.Maps.TryGetValue(key, out var map))
            return FindPlaced(map.Guid);
        // No known map: any map placed here (another machine's, or before the first /guns pvp test).
        foreach (var pair in File.Maps)
        {
            var placed = FindPlaced(pair.Value.Guid);
            if (placed != null)
            {
                key = pair.Key;
                current = key;
                return placed;
            }
        }
        return null;
    }

    /// <summary>The placed structure with this GUID (the newest photon view).</summary>
    static UnityEngine.Transform FindPlaced(string guidHex)
    {
        var guid = new GUIDUnion(guidHex);
        CG.AbstractCloneStarObject best = null;
        foreach (var o in UnityEngine.Object.FindObjectsOfType<CG.AbstractCloneStarObject>())
            if (o.ContainerGuid == guid && (best == null || (o.photonView != null && best.photonView != null && o.photonView.ViewID > best.photonView.ViewID)))
                best = o;
        return best != null ? best.transform : null;
    }

    static string AddSpawn()
    {
        var arena = Arena(out var key);
        var player = LocalPlayer.Instance;
        if (arena == null || player == null)
            return "no arena placed (/guns pvp arena <map>)";
        // Relative to the arena, so the point moves with it.
        Vector3 local = arena.InverseTransformPoint(player.transform.position + player.transform.up * 0.1f);
        // Inverse(arena.rotation) * world rotation gives the rotation in the arena's frame.
        // Applying arena.rotation * stored rotation on teleport restores it, however the arena was
        // turned when it was placed.
        Quaternion rot = Quaternion.Inverse(arena.rotation) * player.transform.rotation;
        var map = File.Maps[key];
        // Stored as seven floats: local position xyz, then the rotation relative to the arena as
        // quaternion xyzw. SpawnAt and TeleportToSpawn read them back in that order, so the layout
        // must not change.
        map.Spawns.Add(new[] { local.x, local.y, local.z, rot.x, rot.y, rot.z, rot.w });
        Save();
        return $"{key}: spawn point {map.Spawns.Count} saved ({Fmt(local)} from the arena's centre, {(player.IsInSpace ? "in space" : "in gravity")})";
    }

    static string ListSpawns()
    {
        var arena = Arena(out var key);
        if (key == null)
            return "no map yet (/guns pvp arena <map>)";
        var map = File.Maps[key];
        string detail = string.Join(" | ", map.Spawns.Select((s, i) => $"{i + 1}: {Fmt(new Vector3(s[0], s[1], s[2]))}"));
        return $"{key}: {map.Spawns.Count} spawn point(s){(arena == null ? " (arena not placed)" : "")}{(map.Spawns.Count > 0 ? ": " + detail : "")}";
    }

    static string RemoveSpawn(string arg)
    {
        Arena(out var key);
        if (key == null || File.Maps[key].Spawns.Count == 0)
            return "no spawn points";
        var spawns = File.Maps[key].Spawns;
        // With no number given, the last spawn point is removed. The number is 1-based.
        int i = int.TryParse(arg, out int n) ? n - 1 : spawns.Count - 1;
        if (i < 0 || i >= spawns.Count)
            return $"no spawn point {arg} (1-{spawns.Count})";
        spawns.RemoveAt(i);
        Save();
        return $"{key}: spawn point {i + 1} removed ({spawns.Count} left)";
    }

    static string TeleportToSpawn(string arg)
    {
        var arena = Arena(out var key);
        var player = LocalPlayer.Instance;
        if (arena == null || player == null)
            return "no arena placed (/guns pvp arena <map>)";
        var spawns = File.Maps[key].Spawns;
        if (spawns.Count == 0)
        {
            // No registered spawn point yet: 60 m from the arena's centre on the player's side, facing it.
            Vector3 outAt = arena.position + (player.transform.position - arena.position).normalized * 60f;
            Plugin.Instance.StartCoroutine(TeleportOutOfTube(player, outAt, Quaternion.LookRotation(arena.position - outAt)));
            return $"{key} has no spawn points yet: moved 60 m from its centre";
        }
        // With no number given, a random spawn point is picked. The number is 1-based.
        int index = int.TryParse(arg, out int n) ? n - 1 : UnityEngine.Random.Range(0, spawns.Count);
        if (index < 0 || index >= spawns.Count)
            return $"no spawn point {arg} (1-{spawns.Count})";
        var s = spawns[index];
        Plugin.Instance.StartCoroutine(TeleportOutOfTube(player, arena.TransformPoint(new Vector3(s[0], s[1], s[2])), arena.rotation * new Quaternion(s[3], s[4], s[5], s[6])));
        return $"{key}: at spawn point {index + 1}";
    }

    /// <summary>Teleports the player, waiting first for a respawn (up to 20 s). From a clone tube it waits
    /// for the health to fill and for the pick phase to end (up to 30 s each), then opens the tube and
    /// leaves it (forced after 6 s).</summary>
    static IEnumerator TeleportOutOfTube(LocalPlayer player, Vector3 position, Quaternion rotation)
    {
        float waited = 0;
        // Waits up to 20 s, 0.25 s at a time, for a dead player to respawn. After that it goes
        // ahead anyway.
        while (player != null && (player.IsDead && waited < 20f))
        {
            yield return new WaitForSeconds(0.25f);
            waited += 0.25f;
        }
        if (player == null)
            yield break;
        var tube = player.Locomotion != null ? player.Locomotion.GetAbility<InClonetube>() : null;
        bool fromTube = tube != null && tube.IsActive;
        if (fromTube)
        {
            var health = player.GetComponent<CustomCharacterHealth>();
            // In Search & Destroy the player is healed at once, so the health wait below ends
            // straight away.
            if (PvpBomb.IsMode)
                player.Heal(player.MaxHitPoints.Value, null);
            waited = 0;
            // Waits, up to 30 s, until health reaches 99.5 % of its maximum, then up to 30 s more
            // while the pick phase lasts.
            while (health != null && waited < 30f && health.HitPoints() < health.MaxHitPointsValue * 0.995f)
            {
                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;
            }
            waited = 0;
            while (Active && PvpPhase.Current == PvpPhase.Phase.Pick && waited < 30f)
            {
                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;
            }
            Plugin.Log.LogInfo("PvP: leaving the clone tube first");
            if (tube.ActiveClonetube != null)
                tube.ActiveClonetube.RequestOpenDoorFromInside();
            waited = 0;
            // The door is given 6 s to let the player out, then the ability is stopped by force.
            // Two physics steps follow before the teleport.
            while (waited < 6f && tube.IsActive)
            {
                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;
            }
            if (tube.IsActive)
            {
                tube.StopAbility(force: true);
                Plugin.Log.LogInfo("PvP: clone tube exit forced");
            }
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
        }
        if (player != null)
        {
            Teleport(player, position, rotation);
            yield return new WaitForSeconds(0.5f);
            // Half a second after the teleport, the class setup is told whether this spawn came
            // from a tube.
            PvpClasses.OnSpawned(fromTube);
        }
    }

    /// <summary>Takes the player off the moving platforms they're zoned on and standing on, then sets
    /// position and rotation and holds them there for the phase and bomb modes; a missing jetpack is
    /// put on a moment later.</summary>
    public static void Teleport(LocalPlayer player, Vector3 position, Quaternion rotation)
    {
        var locomotion = player.Locomotion;
        // The player is removed from both moving platforms, the one they are zoned on and the one
        // they stand on, before moving. Otherwise the platform would carry them back or keep
        // moving them.
        if (player.ZonedPlatform is Gameplay.SpacePlatforms.MovingSpacePlatform zoned)
            zoned.TryUnregisterCharacter(player);
        // The same platform is not unregistered twice when zoned and standing platforms match.
        if (player.Platform is Gameplay.SpacePlatforms.MovingSpacePlatform carried && carried != player.ZonedPlatform)
            carried.TryUnregisterCharacter(player);
        locomotion.SetZonedSpacePlatform(null);
        locomotion.SetMovingPlatform(null, true);
        locomotion.SetPositionAndRotation(position, rotation, true, false, true);
        // Both holds are given the new position, so phase and bomb modes keep the player at the
        // spawn.
        PvpPhase.HoldAt(position);
        PvpBomb.HoldAt(position);
        Plugin.Log.LogInfo($"PvP: teleported to {position}");
        Plugin.Instance.StartCoroutine(EquipAfterTeleport());
    }

    static string Fmt(Vector3 v)
        => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0} {1:0.0} {2:0.0}", v.x, v.y, v.z);
}
