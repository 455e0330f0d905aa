using System.Collections.Generic;
using System.Linq;
using CG.Game.Player;
using Gameplay.Atmosphere;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using UnityEngine;

namespace VoidGuns.Content
{
    // Dynamic defence events: boarding a sentry's station triggers a small invasion to beat off.
    // The host owns an encounter, spawns the enemies and paces the waves. Boarding is detected
    // from the floor the player is standing on, and the centre of the encounter is the player's
    // chest, so the defenders start around the person who triggered it rather than at the
    // station hub.
    internal static class Encounters
    {
        private sealed class Encounter
        {
            public int Id;
            public int StationId;
            public Vector3 CenterLocal;
            public Vector3 UpLocal;
            public bool Gravity;
            public List<int> Waves = new List<int>();
            public float LastWave;
            public float LastNear;
        }

        private static readonly Dictionary<int, Encounter> active = new Dictionary<int, Encounter>();
        private static readonly HashSet<int> done = new HashSet<int>(); // stations already worked
        private static int nextId = 1;
        private static int reportedStation;
        private static float nextLocalCheck;
        private static float nextHostCheck;
        private static object lastGame;
        private static object lastPlatform;

        // Chance that a spawn first tries a point inside the station's rooms: troopers and quad
        // shells, then eye drones.
        private const float LeaperTrooperInside = 0.85f;
        private const float SentryInside = 0.30f;

        // No defender spawns closer than this to a player.
        private const float PlayerClearance = 10f;

        public static void Update()
        {
            // Off when disabled and on maps without co-op. A new game forgets every encounter.
            if (!Plugin.EncountersEnabled.Value || PvpMaps.NoCoop) return;

            object game = CG.Game.ClientGame.Current;
            // This compares references, so any new ClientGame instance, even in the same scene,
            // drops all encounter and done records.
            if (game != lastGame) { lastGame = game; active.Clear(); done.Clear(); reportedStation = 0; }

            if (Time.unscaledTime >= nextLocalCheck)
            {
                nextLocalCheck = Time.unscaledTime + 0.5f;
                LocalCheck();
            }

            // With no room at all this client plays host and runs encounters itself.
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                if (Time.unscaledTime >= nextHostCheck)
                {
                    nextHostCheck = Time.unscaledTime + 0.5f;
                    HostCheck();
                }
            }
        }

        // Where did the local player land? Stepping onto a new station reports it once, to the
        // host or, as host, to ourselves. The platform comes from the zone when nothing is underfoot.
        private static void LocalCheck()
        {
            LocalPlayer player = LocalPlayer.Instance;
            CompositeSpacePlatform platform = player != null ? StationOf(player) : null;
            int viewId = platform != null && platform.photonView != null ? platform.photonView.ViewID : 0;

            SpacePlatform raw = player != null
                ? (player.Platform != null ? player.Platform : player.ZonedPlatform)
                : null;
            if (raw != lastPlatform)
            {
                lastPlatform = raw;
                Plugin.Log.LogInfo("Standing on " + (raw != null ? raw.name : "nothing")
                    + (platform != null ? string.Format(" (station {0}, view {1})", platform.name, viewId) : " (not a station)"));
            }

            // Only a change of station is reported. Stepping off sets reportedStation to 0, so
            // boarding the same station again reports it again, and the host's active and done
            // sets decide whether anything happens.
            if (viewId == reportedStation) return;
            reportedStation = viewId;
            // A view ID of 0 means no station. It is still stored, so the next real station counts
            // as a change.
            if (viewId == 0) return;

            Vector3 chest = Enemies.Chest(player);
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
                HostBoarded(viewId, chest, player.transform.up, player.IsInSpace);
            else
                EncounterMessage.ToHost(viewId, Anchors.ToLocal(viewId, chest), Anchors.DirectionToLocal(viewId, player.transform.up), player.IsInSpace);
        }

        // The station a player belongs to: by the surface underfoot first, otherwise, when not
        // aboard the ship, the nearest station within 600 m.
        public static int AnchorNear(Player player)
        {
            CompositeSpacePlatform station = player != null ? StationOf(player) : null;

            if (station == null && player != null)
            {
                SpacePlatform platform = player.Platform != null ? player.Platform : player.ZonedPlatform;
                Transform ship = Anchors.Ship;
                // This skips the search while standing on the ship, so being near a station is not
                // enough there.
                if (!(platform != null && ship != null && platform.transform.IsChildOf(ship)))
                {
                    // 360000 is 600 squared, compared against squared distances, so only stations
                    // closer than 600 m qualify.
                    float best = 360000f;
                    foreach (CompositeSpacePlatform candidate in Object.FindObjectsOfType<CompositeSpacePlatform>())
                    {
                        float d = (candidate.transform.position - player.transform.position).sqrMagnitude;
                        // Stations without a PhotonView are passed over because the result is a
                        // view ID and 0 would mean none.
                        if (d < best && candidate.photonView != null) { best = d; station = candidate; }
                    }
                }
            }

            return station != null && station.photonView != null ? station.photonView.ViewID : 0;
        }

        private static CompositeSpacePlatform StationOf(Player player)
        {
            SpacePlatform platform = player.Platform != null ? player.Platform : player.ZonedPlatform;
            return platform != null ? platform.GetComponentInParent<CompositeSpacePlatform>() : null;
        }

        public static void HostBoarded(int stationId, Vector3 chest, Vector3 up, bool inSpace)
        {
            if (stationId == 0 || active.ContainsKey(stationId) || done.Contains(stationId)) return;
            // A failed roll also marks the station done, so walking off and back on cannot reroll
            // the chance.
            if (Random.value > Plugin.EncounterChance.Value) { done.Add(stationId); Plugin.Log.LogInfo($"Station {stationId}: no encounter (chance)"); return; }

            // For example, with 4 defenders, a total of 10, 0.5 per extra player and 3 players,
            // the scale is 2, giving 8 defenders and a total of 20. The total never falls below
            // the defenders, so waves are never negative.
            int players = PhotonNetwork.InRoom ? Mathf.Max(1, PhotonNetwork.CurrentRoom.PlayerCount) : 1;
            float scale = 1f + Plugin.EncounterPerExtraPlayer.Value * (players - 1);
            int defenders = Mathf.Max(1, Mathf.RoundToInt(Plugin.EncounterDefenders.Value * scale));
            int total = Mathf.Max(defenders, Mathf.RoundToInt(Plugin.EncounterTotal.Value * scale));

            // LastNear starts now, so the abandon timer counts from the spawn even if the first
            // range check finds nobody.
            Encounter e = new Encounter
            {
                Id = nextId++,
                StationId = stationId,
                CenterLocal = Anchors.ToLocal(stationId, chest),
                UpLocal = Anchors.DirectionToLocal(stationId, up),
                Gravity = !inSpace,
                LastWave = Time.time,
                LastNear = Time.time
            };

            // Up to two waves after the initial defenders share what is left of the total.
            int remaining = total - defenders;
            // The waves split what is left, with the larger half first. For example, 5 left gives
            // waves of 3 and 2, 2 left gives one wave of 2, and 0 left gives no waves.
            if (remaining >= 3) { e.Waves.Add((remaining + 1) / 2); e.Waves.Add(remaining / 2); }
            else if (remaining > 0) e.Waves.Add(remaining);

            active[stationId] = e;
            // The first defenders may be seen. Later waves pass hidden: true and prefer spots out
            // of players' sight.
            Spawn(e, defenders, 8f, 45f, hidden: false);
            Plugin.Log.LogInfo($"Encounter {e.Id} at station {stationId}: {defenders} defenders, waves {string.Join("+", e.Waves)} " +
                $"({players} player(s), {(e.Gravity ? "gravity" : "zero-g")})");
            Notify("Hostiles detected on this station!", AlertLevel.Danger);
        }

        private static void HostCheck()
        {
            // This takes a copy because encounters are removed from active inside the loop.
            foreach (Encounter e in active.Values.ToList())
            {
                Vector3 center = Anchors.ToWorld(e.StationId, e.CenterLocal);
                float range = Plugin.EncounterAbandonRange.Value;
                bool anyoneNear = Enemies.Players.Any(p => p != null && !p.IsDead && (p.transform.position - center).sqrMagnitude < range * range);
                if (anyoneNear) e.LastNear = Time.time;

                // Defenders are counted before the abandon check, so the count is only used for
                // waves and completion.
                int alive = Enemy.All.Values.Count(x => x != null && x.EncounterId == e.Id);

                // Once nobody living has been within range for longer than the abandon time, every
                // defender is removed on all clients and locally. The station is not added to
                // done, so boarding it again can start a new roll.
                if (Time.time - e.LastNear > Plugin.EncounterAbandonTime.Value)
                {
                    foreach (Enemy doomed in Enemy.All.Values.Where(x => x != null && x.EncounterId == e.Id).ToList())
                    {
                        EnemyMessage.Send(EnemyMessage.Op.Remove, doomed.Id, EnemyKind.Sentry, default, default, true, 0f, 0f, 0f, 0);
                        Object.Destroy(doomed.gameObject);
                    }
                    active.Remove(e.StationId);
                    Plugin.Log.LogInfo($"Encounter {e.Id} called off (nobody nearby)");
                    continue;
                }

                // Next wave once at most one defender is left, or on the timer.
                if (e.Waves.Count > 0 && ((alive <= 1 && Time.time - e.LastWave > 4f) || Time.time - e.LastWave > Plugin.EncounterWaveInterval.Value))
                {
                    int n = e.Waves[0];
                    e.Waves.RemoveAt(0);
                    e.LastWave = Time.time;
                    Spawn(e, n, 15f, 60f, hidden: true); // drop in out of view
                    Plugin.Log.LogInfo($"Encounter {e.Id}: wave of {n}");
                    Notify("Reinforcements incoming!", AlertLevel.Warning);
                }
                else if (e.Waves.Count == 0 && alive == 0)
                {
                    active.Remove(e.StationId);
                    done.Add(e.StationId); // not raised again at this station
                    Plugin.Log.LogInfo($"Encounter {e.Id}: station secured");
                    Notify("Station secured", AlertLevel.Good);
                }
            }
        }

        private static void Spawn(Encounter e, int count, float minDistance, float maxDistance, bool hidden)
        {
            for (int i = 0; i < count; i++)
            {
                // Centre and up are kept in station space, so they follow the station.
                Vector3 chest = Anchors.ToWorld(e.StationId, e.CenterLocal);
                // The stored local up is turned by the station's current rotation, so a station
                // that has rotated still has the right up.
                Vector3 up = (Anchors.ToWorld(e.StationId, Quaternion.identity) * e.UpLocal).normalized;
                // Defenders are a mix: at most one Titan per encounter and only with gravity,
                // then troopers and quad shells by their shares, eye drones otherwise.
                EnemyKind kind = EnemyKind.EyeDrone;
                // Only encounters with gravity get a Titan, and only while none of this
                // encounter's Titans is alive. The share rolls are chained, so a trooper's real
                // chance is (1 − Titan share) × trooper share.
                if (e.Gravity && Random.value < TitanSettings.Share.Value
                    && !Enemy.All.Values.Any(t => t != null && t.Kind == EnemyKind.Titan && t.EncounterId == e.Id))
                    kind = EnemyKind.Titan;
                else if (Random.value < TrooperSettings.Share.Value)
                    kind = EnemyKind.Trooper;
                else if (Random.value < QuadShellSettings.Share.Value)
                    kind = EnemyKind.QuadShell;

                if (kind == EnemyKind.Titan && TrySpawnTitan(e, minDistance, maxDistance, hidden, chest))
                    continue;
                // A Titan that found no floor becomes a trooper rather than being dropped.
                if (kind == EnemyKind.Titan) kind = EnemyKind.Trooper;

                // A share of the spawns tries a point inside the station's rooms first; the rest,
                // and any that find none, take a point from the outside scan.
                float insideChance = kind == EnemyKind.EyeDrone ? SentryInside : LeaperTrooperInside;
                (Vector3 at, Vector3 direction)? spot = Random.value < insideChance ? InteriorPoint(e, minDistance, maxDistance, hidden) : null;
                bool inside = spot.HasValue;
                if (!spot.HasValue)
                {
                    Vector3? point = SpawnPoint(e, minDistance, maxDistance, hidden);
                    // Points from the outside scan carry no surface normal, so the encounter's up
                    // stands in for it.
                    spot = point.HasValue ? (point.Value, up) : ((Vector3, Vector3)?)null;
                }

                if (spot == null)
                {
                    Plugin.Log.LogInfo($"Encounter {e.Id}: no spot clear of players for a {Enemies.NameOf(kind)}; skipped");
                    continue;
                }

                Vector3 at = spot.Value.Item1;
                Vector3 normal = spot.Value.Item2;

                if (kind == EnemyKind.Trooper)
                {
                    // With gravity a trooper needs a floor under the spot with room to stand;
                    // without one a quad shell takes his place.
                    if (e.Gravity && QuadShellEnemy.Cast(at + normal * 0.5f, -normal, 8f, out RaycastHit underneath, true)
                        && Vector3.Dot(underneath.normal, normal) > 0.85f
                        && TrooperRoom(underneath.point, underneath.normal))
                    { at = underneath.point; normal = underneath.normal; }
                    else if (e.Gravity)
                        kind = EnemyKind.QuadShell;
                }
                // A trooper demoted above falls through to here, so it may go on to become a
                // drone.
                if (kind == EnemyKind.QuadShell)
                {
                    // With gravity the floor under the spot, in space the nearest surface.
                    RaycastHit surface;
                    bool found = e.Gravity
                        ? QuadShellEnemy.Cast(at + normal * 0.5f, -normal, 8f, out surface, true)
                        : QuadShellEnemy.NearestSurface(at, 15f, out surface);
                    if (found) { at = surface.point; normal = surface.normal; }
                    else kind = EnemyKind.EyeDrone; // nothing to walk on out here
                }

                // An indoor drone hovers clear of the floor.
                if (kind == EnemyKind.EyeDrone && inside) at += normal * 1.2f;

                Vector3 toChest = Vector3.ProjectOnPlane(chest - at, normal);
                // When the chest is almost straight along the normal the projection is near zero,
                // and LookRotation would have no heading. A random direction in the plane is used
                // instead.
                Quaternion rotation = Quaternion.LookRotation(toChest.sqrMagnitude > 0.01f ? toChest : Vector3.ProjectOnPlane(Random.onUnitSphere, normal), normal);

                // Position and rotation are sent in station space, matching how the encounter
                // stores its centre.
                Enemies.HostSpawn(kind, e.StationId, Anchors.ToLocal(e.StationId, at), Anchors.ToLocal(e.StationId, rotation), e.Id, false);
                Plugin.Log.LogInfo($"Encounter {e.Id}: {Enemies.NameOf(kind)} {(inside ? "inside" : "outside")} {(at - chest).magnitude:0} m from where it began");
            }
        }

        // Up to three tries at a floor with room for a Titan; false when none is found.
        private static bool TrySpawnTitan(Encounter e, float minDistance, float maxDistance, bool hidden, Vector3 center)
        {
            Vector3 up = (Anchors.ToWorld(e.StationId, Quaternion.identity) * e.UpLocal).normalized;
            for (int tries = 0; tries < 3; tries++)
            {
                Vector3? point = SpawnPoint(e, minDistance, maxDistance, hidden);
                // A null point means the scan found nothing at all, and further tries would fail
                // the same way.
                if (point == null) return false;
                // The cast starts at the point itself, which the outside scan lifted 1.3 m above a
                // floor when there is gravity.
                if (QuadShellEnemy.Cast(point.Value, -up, 8f, out RaycastHit floor, true)
                    && Vector3.Dot(floor.normal, up) > 0.85f
                    && TitanRoom(floor.point, floor.normal))
                {
                    Vector3 toChest = Vector3.ProjectOnPlane(center - floor.point, floor.normal);
                    Quaternion rotation = Quaternion.LookRotation(toChest.sqrMagnitude > 0.01f ? toChest : Vector3.ProjectOnPlane(Random.onUnitSphere, floor.normal), floor.normal);
                    Enemies.HostSpawn(EnemyKind.Titan, e.StationId, Anchors.ToLocal(e.StationId, floor.point), Anchors.ToLocal(e.StationId, rotation), e.Id, false);
                    return true;
                }
            }
            return false;
        }

        // Position-only room check for inside a station. The probe is made once and lives for
        // the process, so asking per placement stays cheap.
        private static RoomPoint roomProbe;

        // Whether a point answers to a room volume of the target station.
        private static bool InStationRoom(Vector3 point, Transform station)
        {
            if (roomProbe == null)
            {
                // HideAndDontSave and DontDestroyOnLoad keep the probe out of the hierarchy and
                // alive across scene loads, so it is made only once.
                GameObject probe = new GameObject("VoidGuns_RoomProbe");
                probe.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(probe);
                roomProbe = probe.AddComponent<RoomPoint>();
            }
            // Both null and a room belonging to another station count as not in this station's
            // rooms.
            return roomProbe.TryGetRoom(out Room room, point) && room != null && room.transform.IsChildOf(station);
        }

        // Anything solid that is neither decoration nor a room volume within a sphere.
        private static bool Blocked(Vector3 point, float radius)
        {
            // Trigger colliders and room volumes are ignored, so only solid geometry blocks.
            foreach (Collider hit in Physics.OverlapSphere(point, radius, ~0, QueryTriggerInteraction.Ignore))
                if (hit != null && !hit.isTrigger && hit.GetComponent<Room>() == null && QuadShellEnemy.Solid(hit))
                    return true;
            return false;
        }

        // True when at least three of six rays along the frame's axes first meet a back face,
        // i.e. the point lies inside closed geometry.
        private static bool InsideSolid(Vector3 point, Transform frame)
        {
            // Back faces have to be hittable so that a ray leaving closed geometry registers. The
            // old setting is restored in finally because it is global physics state.
            bool old = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                // A null frame, such as a station that cannot be found, falls back to the world
                // axes.
                Vector3[] axes = frame != null
                    ? new[] { frame.up, -frame.up, frame.right, -frame.right, frame.forward, -frame.forward }
                    : new[] { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
                int enclosed = 0;
                foreach (Vector3 axis in axes)
                    if (Hits(point, axis, 40f, out RaycastHit hit) && Vector3.Dot(hit.normal, axis) > 0.05f)
                        enclosed++;
                return enclosed >= 3;
            }
            finally { Physics.queriesHitBackfaces = old; }
        }

        // Anything solid that is neither decoration nor a room volume in a ray.
        private static bool Hits(Vector3 from, Vector3 direction, float distance, out RaycastHit nearest)
        {
            nearest = default;
            float closest = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(from, direction, distance, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider c = hit.collider;
                if (hit.distance < closest && c != null && c.GetComponent<Room>() == null && QuadShellEnemy.Solid(c))
                { nearest = hit; closest = hit.distance; }
            }
            // This is false only when no qualifying hit was seen. nearest stays default in that
            // case.
            return closest < float.MaxValue;
        }

        // Room to stand at a point: body and head clear, and at least two of eight directions
        // open at body height.
        private static bool Open(Vector3 point, Vector3 up)
        {
            Vector3 body = point + up * 1.1f;
            // The body sphere sits 1.1 m up with a 0.45 m radius. The lower sphere sits at 0.5 m.
            // The head ray reaches to 2.2 m.
            if (Blocked(body, 0.45f)
                || Blocked(point + up * 0.5f, 0.35f)
                || Hits(body, up, 1.1f, out RaycastHit _))
                return false;
            // The reference axis is forward unless up is within about 25° of it, in which case
            // right is used, so the cross product never collapses to zero.
            Vector3 side = Vector3.Cross(up, Mathf.Abs(Vector3.Dot(up, Vector3.forward)) < 0.9f ? Vector3.forward : Vector3.right).normalized;
            int clear = 0;
            for (int i = 0; i < 8; i++)
            {
                Vector3 direction = Quaternion.AngleAxis(i * 45f, up) * side;
                if (!Hits(body, direction, 2.5f, out RaycastHit _)) clear++;
            }
            // Two open directions out of eight, each 2.5 m, are enough. A spot in a narrow
            // corridor passes this check.
            return clear >= 2;
        }

        // A spot inside one of the station's rooms, clear of the players, spread from the other
        // defenders and, on waves, out of sight. Null when the station has no rooms or none fits.
        private static (Vector3 at, Vector3 direction)? InteriorPoint(Encounter e, float minDistance, float maxDistance, bool hidden)
        {
            Transform station = Photon.Pun.PhotonView.Find(e.StationId)?.transform;
            if (station == null) return null;
            // The room volumes of the station; a point is inside exactly when one of them holds it.
            List<Collider> pieces = station.GetComponentsInChildren<Room>().Select(r => r.GetComponent<Collider>())
                .Where(c => c != null && c.bounds.size.sqrMagnitude > 1f).ToList();
            if (pieces.Count == 0) return null;
            // Rooms are weighted by the square root of their bounding volume. For example, a 1000
            // m³ room weighs about 31.6 and an 8000 m³ room about 89, so large rooms are favoured
            // less than their size alone would give.
            float total = pieces.Sum(c => Mathf.Pow(c.bounds.size.x * c.bounds.size.y * c.bounds.size.z, 0.5f));
            Vector3 center = Anchors.ToWorld(e.StationId, e.CenterLocal);
            Vector3 up = (Anchors.ToWorld(e.StationId, Quaternion.identity) * e.UpLocal).normalized;

            // The reach is at least 60 m but never more than three quarters of the abandon range.
            // For example, a range of 100 gives 75 m.
            maxDistance = Mathf.Min(Mathf.Max(maxDistance, 60f), Plugin.EncounterAbandonRange.Value * 0.75f);
            // The player gap here is minDistance held between 10 m and 20 m. Waves with 15 m keep
            // 15 m, and the first defenders with 8 m keep 10 m.
            float distance = Mathf.Max(PlayerClearance, Mathf.Min(minDistance, 20f));

            List<Vector3> others = Enemy.All.Values.Where(x => x != null && x.EncounterId == e.Id).Select(x => x.transform.position).ToList();
            (Vector3, Vector3)? best = null;
            float bestScore = float.MinValue;

            for (int attempt = 0; attempt < 220; attempt++)
            {
                // Pieces drawn by size, uniform within each.
                float pick = Random.value * total;
                // The last piece is the fallback, so float rounding that leaves pick just above
                // zero still chooses a piece.
                Collider zone = pieces[pieces.Count - 1];
                foreach (Collider piece in pieces)
                {
                    pick -= Mathf.Pow(piece.bounds.size.x * piece.bounds.size.y * piece.bounds.size.z, 0.5f);
                    if (pick <= 0) { zone = piece; break; }
                }
                Bounds b = zone.bounds;
                Vector3 point = new Vector3(Random.Range(b.min.x, b.max.x), Random.Range(b.min.y, b.max.y), Random.Range(b.min.z, b.max.z));
                // The cheap distance test comes before the physics queries.
                if ((point - center).sqrMagnitude > maxDistance * maxDistance) continue;
                // The bounds are boxes, so the point must really lie in a room and not in a wall.
                if (!InStationRoom(point, station) || Blocked(point, 0.6f)) continue;

                Vector3 outward = up;
                if (e.Gravity)
                {
                    // Drop to a floor facing up that is still inside the room, with room to stand
                    // on it and not inside closed geometry.
                    if (!Hits(point, -up, 4f, out RaycastHit floor) || Vector3.Dot(floor.normal, up) < 0.7f
                        || !InStationRoom(floor.point + up * 0.6f, station))
                        continue;
                    // The point is raised 5 cm so the checks that follow do not start inside the
                    // floor.
                    point = floor.point + up * 0.05f;
                    if (!Open(point, up) || InsideSolid(point + up * 1f, station)) continue;
                }
                else
                {
                    // In space the nearest surface must have room to stand on it.
                    if (!QuadShellEnemy.NearestSurface(point, 6f, out RaycastHit peek)
                        || !Open(peek.point + peek.normal * 0.05f, peek.normal) || InsideSolid(point, station))
                        continue;
                    // In space the surface normal becomes the defender's up, not the encounter's
                    // up.
                    outward = peek.normal;
                }

                bool tooClose = false, seen = false;
                foreach (CG.Game.Player.Player p in Enemies.Players)
                {
                    if (p == null || p.IsDead) continue;
                    Vector3 chest = Enemies.Chest(p);
                    tooClose |= (chest - point).sqrMagnitude < distance * distance;
                    // The sight line aims one metre off the surface, roughly where the body is.
                    seen |= !Physics.Linecast(chest, point + outward * 1f, Enemies.SightMask, QueryTriggerInteraction.Ignore);
                }
                if (tooClose) continue;

                float nearestOther = others.Count > 0 ? others.Min(o => (o - point).magnitude) : 30f;
                // When hiding is wanted, the 100 bonus for being unseen outweighs the spacing
                // terms, which together are at most 70, and Random.value only breaks ties.
                float score = Mathf.Min(nearestOther, 30f) + (nearestOther >= 8f ? 40f : 0f) + (hidden && !seen ? 100f : 0f) + Random.value;
                if (score > bestScore) { bestScore = score; best = (point, outward); }
            }
            return best;
        }

        // A gravity floor that will take a Titan: nothing in the capsule his body fills.
        private static bool TitanRoom(Vector3 floor, Vector3 up)
        {
            float scale = TitanSettings.Scale.Value / 1.3f;
            // The lower sphere's centre sits 0.3 plus one radius above the floor, so the capsule
            // clears the floor by 0.3 m and the floor itself does not count.
            return !Physics.CheckCapsule(floor + up * (0.3f + 1.4f * scale), floor + up * 3.4f * scale,
                1.4f * scale, Enemies.SightMask, QueryTriggerInteraction.Ignore);
        }

        // A gravity floor that will take a trooper: headroom for the body.
        private static bool TrooperRoom(Vector3 floor, Vector3 up)
        {
            float scale = TrooperSettings.Scale.Value;
            return !Physics.CheckCapsule(floor + up * (0.3f + 0.5f * scale), floor + up * 1.8f * scale,
                0.5f * scale, Enemies.SightMask, QueryTriggerInteraction.Ignore);
        }

        // Candidate points are drawn mostly within the station's extent, otherwise from the
        // distance band around the centre; the best scored one wins.
        private static Vector3? SpawnPoint(Encounter e, float minDistance, float maxDistance, bool hidden)
        {
            Vector3 center = Anchors.ToWorld(e.StationId, e.CenterLocal);
            Vector3 up = (Anchors.ToWorld(e.StationId, Quaternion.identity) * e.UpLocal).normalized;
            maxDistance = Mathf.Min(maxDistance, Plugin.EncounterAbandonRange.Value * 0.75f);
            minDistance = Mathf.Max(minDistance, PlayerClearance);

            Transform station = Photon.Pun.PhotonView.Find(e.StationId)?.transform;
            // The fallback box is only a placeholder. With no station, every attempt uses the
            // distance band instead.
            Bounds hull = station != null ? PvpWalls.MainExtent(station) : new Bounds(Vector3.zero, Vector3.one * maxDistance * 2f);
            hull.Expand(20f);

            List<Vector3> others = Enemy.All.Values.Where(x => x != null && x.EncounterId == e.Id).Select(x => x.transform.position).ToList();
            List<Vector3> blockers = new List<Vector3>(others) { center };

            Vector3? best = null;
            float bestScore = float.MinValue;
            const float Spacing = 12f;

            for (int attempt = 0; attempt < 200; attempt++)
            {
                // The first 160 attempts sample the station's extent in its own space, widened by
                // 20 m. The last 40 attempts sample the band around the centre, which is flat with
                // gravity and with a little height.
                Vector3 point = station != null && attempt < 160
                    ? station.TransformPoint(new Vector3(Random.Range(hull.min.x, hull.max.x), Random.Range(hull.min.y, hull.max.y), Random.Range(hull.min.z, hull.max.z)))
                    : center + (e.Gravity ? Vector3.ProjectOnPlane(Random.onUnitSphere, up).normalized : Random.onUnitSphere) * Random.Range(minDistance, maxDistance)
                        + (e.Gravity ? up * Random.Range(-0.3f, 1f) : Vector3.zero);

                float distance = (point - center).magnitude;
                if (distance < minDistance || distance > maxDistance) continue;
                if (Blocked(point, 0.8f) || InsideSolid(point, station)) continue;

                if (e.Gravity)
                {
                    // With gravity the spot needs a floor facing up under it.
                    if (!QuadShellEnemy.Cast(point, -up, 6f, out RaycastHit floor, true) || Vector3.Dot(floor.normal, up) < 0.7f) continue;
                    // The point is put 1.3 m above the floor, so later casts from it start above
                    // the floor.
                    point = floor.point + up * 1.3f;
                }
                // In space, no surface within reach means out in the void.
                bool inVoid = !e.Gravity && !QuadShellEnemy.NearestSurface(point, Spacing, out RaycastHit _);

                // A point seen neither from the centre nor from any defender is likely sealed
                // off: skipped with gravity, penalised like the void in space.
                if (!blockers.Any(o => !Physics.Linecast(o, point, Enemies.SightMask, QueryTriggerInteraction.Ignore)))
                {
                    if (e.Gravity) continue;
                    inVoid = true;
                }
                bool tooClose = false, seen = false;

                foreach (CG.Game.Player.Player p in Enemies.Players)
                {
                    if (p == null || p.IsDead) continue;
                    Vector3 chest = Enemies.Chest(p);
                    tooClose |= (chest - point).sqrMagnitude < minDistance * minDistance;
                    seen |= !Physics.Linecast(chest, point, Enemies.SightMask, QueryTriggerInteraction.Ignore);
                }
                if (tooClose) continue;

                float nearestOther = others.Count > 0 ? others.Min(o => (o - point).magnitude) : 40f;
                // The 200 void penalty exceeds every bonus together, which is 40 + 50 + 100 + 1,
                // so a void point wins only when no other point passed.
                float score = Mathf.Min(nearestOther, 40f) + (nearestOther >= Spacing ? 50f : 0f) + (hidden && !seen ? 100f : 0f) + Random.value - (inVoid ? 200f : 0f);
                if (score > bestScore) { bestScore = score; best = point; }
            }

            return best;
        }

        // True when a point is within range of an active encounter's centre.
        public static bool NearActive(Vector3 point)
        {
            float range = Plugin.EncounterAbandonRange.Value;
            // This uses the same range as abandonment, measured from each encounter's stored
            // centre as the station is now placed.
            return active.Values.Any(e => (Anchors.ToWorld(e.StationId, e.CenterLocal) - point).sqrMagnitude < range * range);
        }

        // Shows an alert locally and sends it to everyone else in the room.
        internal static void Notify(string text, AlertLevel level)
        {
            AlertBanner.Show(text, level);
            EncounterMessage.ToAll(text, level);
        }

        public static string Reset()
        {
            // The count covers both running encounters and finished or rolled-out stations.
            int count = active.Count + done.Count;
            foreach (Encounter e in active.Values.ToList())
                foreach (Enemy enemy in Enemy.All.Values.Where(x => x != null && x.EncounterId == e.Id).ToList())
                {
                    // Each removal is sent before the local destroy so other clients drop the same
                    // enemy.
                    EnemyMessage.Send(EnemyMessage.Op.Remove, enemy.Id, EnemyKind.Sentry, default, default, true, 0f, 0f, 0f, 0);
                    Object.Destroy(enemy.gameObject);
                }
            active.Clear();
            done.Clear();
            reportedStation = 0;
            return $"{count} station encounter record(s) cleared; boarding a station starts a new one";
        }
    }
}
