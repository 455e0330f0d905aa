/*
 * Each frame, Update resets the per-game state whenever ClientGame.Current changes. On the host,
 * or when offline, HostCheck waits until the local player has been aboard for three seconds and
 * then decides once whether to start the Give coroutine. Give picks a shelf and spawns guns over
 * its sockets, waits a second, then inserts them. UpdateMarkers runs on every client, rescanning
 * for socketed Blasters at most every half second and animating one cube per Blaster each frame
 * until the marker window ends. The static fields are shared by all of these and persist until the
 * next game change.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using CG.Game;
using CG.Game.Player;
using CG.Objects;
using CG.Ship;
using CG.Ship.Hull;

namespace VoidGuns.Content;

/// <summary>
/// At the start of a game, the host puts one Point Blaster per player on the ship's starboard-most
/// empty shelf, unless there are already guns aboard. For the first minutes, guns sitting in
/// sockets get a spinning marker above them.
/// </summary>
internal static class StarterGuns
{
    /// <summary>
    /// Compared by reference with ClientGame.Current; any different value, including null, triggers
    /// the reset of the fields below.
    /// </summary>
    private static object lastGame;
    /// <summary>
    /// Latched true once the decision is made, or on PvP maps, so HostCheck runs at most once per
    /// game.
    /// </summary>
    private static bool given;
    /// <summary>
    /// Time.time when the local player was first seen aboard; -1 means not aboard, and leaving the
    /// ship restarts the three-second wait.
    /// </summary>
    private static float aboardSince = -1;
    /// <summary>
    /// Start of the marker window; markers show while Time.time - sessionStart is at most
    /// MarkerTime.
    /// </summary>
    private static float sessionStart;

    private static Material markerMaterial;
    /// <summary>
    /// Keys can become destroyed Unity objects, which UpdateMarkers prunes.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Blaster, GameObject> markers
        = new System.Collections.Generic.Dictionary<Blaster, GameObject>();
    /// <summary>
    /// In unscaled time, so pausing or slow motion doesn't change the scan rate.
    /// </summary>
    private static float nextScan;
    private const float MarkerTime = 180f;

    /// <summary>Call every frame while aboard a ship (only does anything when there's a new game)</summary>
    public static void Update()
    {
        var game = ClientGame.Current;
        if (game != lastGame)
        {
            lastGame = game;
            given = false;
            aboardSince = -1;
            sessionStart = Time.time;
            ClearMarkers();
        }
        // Placed after the reset so a null game still clears markers; UpdateMarkers relies on
        // PlayerShip being non-null here.
        if (game == null || ClientGame.Current.PlayerShip == null) return;

        // PvP maps are fights, not a crew setting out: nothing is given there
        if (PvpMaps.NoCoop) given = true;

        // Without a Photon room the local client acts as host.
        if (!given && (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom))
            HostCheck();

        UpdateMarkers();
    }

    private static void HostCheck()
    {
        var player = LocalPlayer.Instance;
        var ship = ClientGame.Current.PlayerShip.transform;
        var platform = player != null ? player.Platform : null;
        var shipPlatform = ClientGame.Current.PlayerShip.Platform;
        // && binds tighter than ||, so aboard means a platform exists and either is the ship's own
        // platform or sits under the ship's transform.
        bool aboard = platform != null
            && (shipPlatform != null && platform == shipPlatform || platform.transform.IsChildOf(ship));
        if (!aboard)
        {
            aboardSince = -1;
            return;
        }
        if (aboardSince < 0)
            aboardSince = Time.time;
        // Boarding at 10.0 s allows the decision from 13.0 s; stepping off at 12 s resets the
        // timer.
        if (Time.time - aboardSince < 3) return;
        // Set before the gun check so a ship that already has guns isn't rechecked every frame.
        given = true;

        // Squared distances avoid a square root: any Blaster within 120 m of the ship's origin
        // counts as aboard.
        if (UnityEngine.Object.FindObjectsOfType<Blaster>().Any(b => b != null && (b.transform.position - ship.position).sqrMagnitude < 120f * 120f))
        {
            Plugin.Log.LogInfo("Starter guns: the ship already has guns aboard; none added");
            return;
        }
        Plugin.Instance.StartCoroutine(Give(ship));
    }

    private static IEnumerator Give(Transform ship)
    {
        int players = PhotonNetwork.InRoom ? Mathf.Max(1, PhotonNetwork.CurrentRoom.PlayerCount) : 1;
        // false leaves out inactive shelves.
        var shelves = ship.GetComponentsInChildren<CarryablesShelf>(false).ToList();

        // Each shelf is described in the log; the starboard-most one with all sockets empty is used
        var notes = new System.Collections.Generic.List<string>();
        CarryablesShelf best = null;
        float bestSide = float.MinValue;
        foreach (var shelf in shelves)
        {
            var sockets = shelf.CarryablesSockets.Where(socket => socket != null).ToList();
            int empty = sockets.Count(socket => socket.Payload == null);
            // The shelf's x in ship-local space; the largest x is taken as starboard-most.
            float side = ship.InverseTransformPoint(shelf.transform.position).x;
            notes.Add($"{shelf.name} at x {side:0.0} ({empty}/{sockets.Count} empty)");
            // Needs at least one socket, all empty; the strict comparison keeps the earlier shelf
            // on a tie.
            if (sockets.Count > 0 && empty == sockets.Count && side > bestSide)
            {
                best = shelf;
                bestSide = side;
            }
        }
        Plugin.Log.LogInfo("Starter guns: shelves " + String.Join("; ", notes));
        if (best == null || GunDefs.Point?.Template == null)
        {
            Plugin.Log.LogWarning("Starter guns: no empty shelf (or no Point Blaster registered); none added");
            yield break;
        }

        // At most one gun per player: 4 players on a 3-socket shelf get 3 guns.
        var free = best.CarryablesSockets.Where(socket => socket != null && socket.Payload == null).Take(players).ToList();
        var guns = new System.Collections.Generic.List<CarryableObject>();
        foreach (var socket in free)
        {
            // Spawned 0.2 m above each socket along its up axis, in the socket's rotation; guns[i]
            // belongs to free[i].
            var gun = CG.Network.ObjectFactory.InstantiateSpaceObjectByGUID<CarryableObject>(GunDefs.Point.Guid,
                socket.transform.position + socket.transform.up * 0.2f, socket.transform.rotation);
            guns.Add(gun);
        }

        // Gives the spawned objects a second before insertion is attempted.
        yield return new WaitForSeconds(1);
        int placed = 0;
        for (int i = 0; i < free.Count; i++)
        {
            if (guns[i] == null) continue;
            if (free[i].CanInsert(guns[i]))
            {
                string socketName = free[i].name;
                // Insertion completes asynchronously; a failure is only logged, so placed counts
                // attempts, not confirmed inserts. socketName is copied so the log doesn't read
                // the socket later.
                free[i].TryInsertCarryable(guns[i]).Catch(e =>
                {
                    Plugin.Log.LogWarning($"Starter guns: inserting into {socketName} failed: {e.Message}");
                });
                placed++;
            }
            else
            {
                Plugin.Log.LogWarning($"Starter guns: socket {free[i].name} won't take a Point Blaster; left it lying by the shelf");
            }
        }
        Plugin.Log.LogInfo($"Starter guns: {guns.Count} Point Blaster(s) for {players} player(s) on {best.name} (x {bestSide:0.0}), {placed} in sockets");
        yield return new WaitForSeconds(0.5f);
        Encounters.Notify("Point Blasters are on the starboard shelf", AlertLevel.Good);
    }

    private static void UpdateMarkers()
    {
        // sessionStart only resets on a new game, so once the window passes no markers return for
        // the rest of that game.
        if (Time.time - sessionStart > MarkerTime)
        {
            if (markers.Count > 0) ClearMarkers();
            return;
        }
        if (Time.unscaledTime >= nextScan)
        {
            nextScan = Time.unscaledTime + 0.5f;
            foreach (var blaster in UnityEngine.Object.FindObjectsOfType<Blaster>())
            {
                if (blaster.GetComponent<CarryableObject>()?.Carrier is CarryablesSocket
                    && !markers.ContainsKey(blaster))
                    markers[blaster] = MakeMarker();
            }
        }
        var ship = ClientGame.Current.PlayerShip.transform;
        float t = Time.time;
        // Keys are copied because entries are removed inside the loop.
        foreach (var blaster in markers.Keys.ToList())
        {
            var marker = markers[blaster];
            // Drops entries whose Blaster is gone, has left its socket, or whose cube was
            // destroyed; a Blaster put back later gets a new marker on the next scan.
            if (blaster == null || blaster.GetComponent<CarryableObject>()?.Carrier is not CarryablesSocket || marker == null)
            {
                if (marker != null) UnityEngine.Object.Destroy(marker);
                markers.Remove(blaster);
                continue;
            }
            // Bobs 0.40–0.50 m above the gun along the ship's up axis, one cycle about every 2.5
            // s.
            marker.transform.position = blaster.transform.position
                + ship.up * (0.45f + Mathf.Sin(t * 2.5f) * 0.05f);
            // Spins 90° per second about the ship's up axis, tilted 45° on x and z so the cube
            // stands on a corner.
            marker.transform.rotation = ship.rotation * Quaternion.Euler(0, t * 90f, 0) * Quaternion.Euler(45, 0, 45);
            // Pulses between 0.11 and 0.135 in size.
            marker.transform.localScale = Vector3.one * (0.11f + Mathf.Abs(Mathf.Sin(t * 3f)) * 0.025f);
        }
    }

    private static GameObject MakeMarker()
    {
        // Created once and shared by all markers; DontUnloadUnusedAsset keeps it through
        // unused-asset unloading while no markers exist.
        if (markerMaterial == null)
        {
            var mint = new Color(0.35f, 1f, 0.5f);
            markerMaterial = new Material(Shader.Find("HDRP/Unlit")) { name = "VoidGuns_StarterMarker", hideFlags = HideFlags.DontUnloadUnusedAsset };
            markerMaterial.SetColor("_UnlitColor", mint);
            markerMaterial.SetColor("_EmissiveColor", mint * 6f);
        }
        var marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
        marker.name = "VoidGuns_StarterMarker";
        // No collider, so the cube doesn't collide with players or objects.
        UnityEngine.Object.Destroy(marker.GetComponent<Collider>());
        var renderer = marker.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = markerMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return marker;
    }

    private static void ClearMarkers()
    {
        foreach (var marker in markers.Values.Where(m => m != null)) UnityEngine.Object.Destroy(marker);
        markers.Clear();
    }
}
