/*
 * Keeps one gun in a holster for the local player by despawning the networked gun object when it
 * is put away and asking the host to spawn a new one when it is drawn, carrying heat, overheat and
 * charge across in static fields. Update runs the per-frame work: it resets on a new game,
 * finishes pending draws, drops the holstered gun on death, rebroadcasts the holster state and
 * turns the holster key into a put, a swap or a draw. Put releases the carried gun and hands it to
 * Stow; Draw asks the host, whose HostHandle spawns the gun and answers through DrawReady, after
 * which TryFinishDraw picks it up and ConfirmDraw checks the result. The putting flag and the
 * pending-draw fields keep these steps from overlapping, and two Harmony prefixes send chair
 * sitting and a stopped carry through the holster.
 */
using System.Collections.Generic;
using CG;
using CG.Client.Ship.Interactions;
using CG.Game;
using CG.Game.Player;
using CG.Network;
using CG.Objects;
using CG.Space;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidManager.Utilities;

namespace VoidGuns.Content
{
    internal static class Holster
    {
        /// <summary>
        /// The stowed gun's definition, or null when the holster is empty; it is changed only
        /// through SetHolstered, which also updates visuals and broadcasts.
        /// </summary>
        private static GunDef holstered;
        private static float holsteredHeat;
        /// <summary>
        /// Negative means no stored charge: Recharge then does nothing, the death drop sends 0 so
        /// no charge is applied, and TryFinishDraw leaves the spawned gun's own charge.
        /// </summary>
        private static float holsteredCharge = -1f;
        private static bool holsteredOverheated;
        /// <summary>
        /// View id of a host-spawned gun waiting to be picked up, 0 when none; while nonzero, key
        /// input, HolsterThen and GiveFresh do nothing.
        /// </summary>
        private static int pendingDrawView;
        /// <summary>
        /// The draw fields hold the state Draw captured, because the host's answer carries only a
        /// view id; TryFinishDraw applies them to the spawned gun, and a second Draw overwrites
        /// them.
        /// </summary>
        private static float drawHeat;
        private static float drawCharge = -1f;
        private static bool drawOverheated;
        /// <summary>
        /// True for a plain draw, where the holster is emptied only once the gun is in hand; false
        /// for a swap or fresh gun, where the holster is left as it is.
        /// </summary>
        private static bool drawEmptiesHolster;
        /// <summary>
        /// Unscaled-time deadline set 3 seconds ahead by Draw and again by DrawReady; key presses
        /// are ignored until it passes, and TryFinishDraw gives up after it.
        /// </summary>
        private static float pendingDrawUntil;
        private static float nextBroadcast;
        private static bool wasDead;
        /// <summary>
        /// Uses scaled Time.time, unlike the other timers, so the grenade cooldown follows the
        /// game's time scale.
        /// </summary>
        private static float grenadeReadyAt;
        /// <summary>
        /// Compared by reference with ClientGame.Current each frame to notice a new run.
        /// </summary>
        private static object holsterGame;
        private static float nextHubSweep;
        /// <summary>
        /// True while a release is in flight; it blocks new puts, discards, seat holstering and key
        /// input until the coroutine or promise clears it.
        /// </summary>
        private static bool putting;

        /// <summary>
        /// Adds a share of battery capacity to the stored charge and caps it at capacity, where
        /// capacity is BatteryShots or 80, at least 1. Example: capacity 80, charge 30, share 0.25
        /// gives 30 + 20 = 50; charge 70 gives min(80, 90) = 80.
        /// </summary>
        public static void Recharge(float share)
        {
            if (holstered == null || holsteredCharge < 0f)
            {
                return;
            }
            float max = Mathf.Max(1f, holstered.BatteryShots?.Value ?? 80f);
            holsteredCharge = Mathf.Min(max, holsteredCharge + max * share);
        }
        public static GunDef Holstered => holstered;
        public static bool GrenadeReady => Time.time >= grenadeReadyAt;
        public static float GrenadeCooldownLeft => Mathf.Max(0f, grenadeReadyAt - Time.time);

        /// <summary>
        /// Starts the grenade cooldown from the thrown gun's Cooldown (15 seconds when unset,
        /// negatives clamped to 0) before any check, so the cooldown runs even when the gun is not
        /// stowed. Only a gun still in hand is put away; nothing happens while another put is
        /// running.
        /// </summary>
        public static void StowThrown(LocalPlayer player, Blaster held)
        {
            grenadeReadyAt = Time.time + Mathf.Max(0f, held.Def.Cooldown?.Value ?? 15f);
            CarryableObject payload = player != null ? player.Payload : null;
            if (payload == null || payload.GetComponent<Blaster>() != held || putting)
            {
                return;
            }
            // The holstered values are copied into locals now because Stow, run inside Put,
            // overwrites the holstered fields with the thrown gun's state before the swap callback
            // draws the old gun.
            if (holstered != null && !holstered.Thrown)
            {
                GunDef drawn = holstered;
                float heat = holsteredHeat;
                bool overheated = holsteredOverheated;
                float charge = holsteredCharge;
                Plugin.Instance.StartCoroutine(Put(player, payload, held, () => Draw(player, drawn, heat, overheated, charge, false)));
                return;
            }
            Plugin.Instance.StartCoroutine(Put(player, payload, held, null));
        }

        /// <summary>
        /// Clears the in-flight flag, the grenade cooldown and any pending draw along with the gun,
        /// so input works at once in the new state; the stored heat and charge stay until the next
        /// Stow replaces them.
        /// </summary>
        public static void Empty(string why)
        {
            putting = false;
            grenadeReadyAt = 0f;
            if (holstered != null)
            {
                Plugin.Log.LogInfo($"Holster emptied ({why}): the {holstered.Name} is gone");
            }
            pendingDrawView = 0;
            pendingDrawUntil = 0f;
            SetHolstered(null);
        }

        /// <summary>
        /// Releases the carried gun and despawns it without storing it, so the holster is
        /// untouched; unlike Put it makes a single release attempt and logs a warning on failure.
        /// </summary>
        public static void DiscardHeld(string why)
        {
            LocalPlayer player = LocalPlayer.Instance;
            CarryableObject payload = player != null ? player.Payload : null;
            if (payload == null || payload.GetComponent<Blaster>() == null || putting)
            {
                return;
            }
            // View id and colliders are read while the gun is still carried and used after the
            // release answers.
            int viewId = payload.photonView != null ? payload.photonView.ViewID : 0;
            Collider[] colliders = payload.CollidersArray;
            putting = true;
            player.Carrier.TryReleaseCarryable().Then(() =>
            {
                putting = false;
                if (payload != null)
                {
                    // Renderers are hidden at once because DespawnLater waits half a second before
                    // its first removal request.
                    foreach (Renderer renderer in payload.GetComponentsInChildren<Renderer>())
                    {
                        renderer.enabled = false;
                    }
                }
                if (player != null && player.Locomotion != null && colliders != null)
                {
                    player.Locomotion.RemoveIgnoredColliders(colliders);
                }
                Plugin.Instance.StartCoroutine(DespawnLater(viewId));
                Plugin.Log.LogInfo($"Put away the gun in hand ({why})");
            }).Catch(e =>
            {
                putting = false;
                Plugin.Log.LogWarning($"Couldn't put away the gun in hand ({why}): {e.Message}");
            });
        }

        /// <summary>
        /// Runs only in the hub, at most once per unscaled second, and destroys every Blaster
        /// object that has a CarryableObject, releasing it first when the local player carries it.
        /// Destruction here is a plain local Object.Destroy, not a network removal.
        /// </summary>
        private static void SweepHub()
        {
            if (!GameSessionManager.InHub || Time.unscaledTime < nextHubSweep)
            {
                return;
            }
            nextHubSweep = Time.unscaledTime + 1f;
            LocalPlayer player = LocalPlayer.Instance;
            foreach (Blaster gun in Object.FindObjectsOfType<Blaster>())
            {
                CarryableObject carryable = gun != null ? gun.GetComponent<CarryableObject>() : null;
                if (carryable == null)
                {
                    continue;
                }
                if (player != null && player.Payload == carryable)
                {
                    if (player.Locomotion != null && carryable.CollidersArray != null)
                    {
                        player.Locomotion.RemoveIgnoredColliders(carryable.CollidersArray);
                    }
                    player.ReleaseCarryable();
                }
                Plugin.Log.LogInfo($"Hub: removed a leftover {gun.Def?.Name ?? "gun"} (view {(carryable.photonView != null ? carryable.photonView.ViewID : 0)})");
                Object.Destroy(carryable.gameObject);
            }
        }

        /// <summary>
        /// Order matters: a new game empties the holster before anything else, and TryFinishDraw
        /// runs before key handling so a gun that arrives this frame clears the pending state
        /// first.
        /// </summary>
        public static void Update()
        {
            SweepHub();
            object game = ClientGame.Current;
            if (game != holsterGame)
            {
                holsterGame = game;
                Empty("new run");
            }

            LocalPlayer player = LocalPlayer.Instance;
            if (player == null)
            {
                return;
            }
            TryFinishDraw(player);

            bool dead = player.IsDead;
            // Acts only on the alive-to-dead transition. Charge rides in the view id field as
            // round(charge × 100) + 1, with 0 meaning no charge: charge 42.5 sends 4251, which
            // HostHandle turns back into (4251 − 1) / 100 = 42.5; charge −1 sends 0.
            if (dead && !wasDead && holstered != null)
            {
                Vector3 at = player.transform.position + player.transform.up * 0.6f;
                Request(HolsterMessage.Op.DropRequest, holstered.Id, at, holsteredCharge >= 0f ? Mathf.RoundToInt(holsteredCharge * 100f) + 1 : 0);
                Plugin.Log.LogInfo($"Dropped the holstered {holstered.Name} on death");
                SetHolstered(null);
            }
            wasDead = dead;
            // The holster state is sent again every 5 unscaled seconds on top of the broadcast
            // that each SetHolstered makes.
            if (Time.unscaledTime >= nextBroadcast)
            {
                nextBroadcast = Time.unscaledTime + 5f;
                HolsterMessage.Broadcast(holstered);
            }

            // A key press counts only when alive, with the cursor locked, a keyboard present, a
            // key bound and that key pressed this frame.
            if (dead || Cursor.lockState != CursorLockMode.Locked || Keyboard.current == null || Plugin.HolsterKey.Value == Key.None || !Keyboard.current[Plugin.HolsterKey.Value].wasPressedThisFrame)
            {
                return;
            }
            // No action while a release is in flight, a spawned gun is waiting, or a draw request
            // is still inside its 3-second window.
            if (putting || pendingDrawView != 0 || Time.unscaledTime < pendingDrawUntil)
            {
                return;
            }
            if (Seated(player))
            {
                return;
            }

            CarryableObject hand = player.Payload;
            Blaster held = hand != null ? hand.GetComponent<Blaster>() : null;
            // A thrown gun in the holster on cooldown blocks every key action, including putting
            // away the gun in hand.
            if (holstered != null && holstered.Thrown && !GrenadeReady)
            {
                return;
            }
            // Gun in hand: put it away, then, if the holster held a gun, draw that one as a swap
            // whose emptiesHolster is false, since the holster now holds the gun just put away.
            // Empty hands with a holstered gun: a plain draw. Hands holding something else: only a
            // notice.
            if (held != null)
            {
                if (holstered != null)
                {
                    GunDef drawn = holstered;
                    float heat = holsteredHeat;
                    bool overheated = holsteredOverheated;
                    float charge = holsteredCharge;
                    Plugin.Instance.StartCoroutine(Put(player, hand, held, () => Draw(player, drawn, heat, overheated, charge, false)));
                }
                else
                {
                    Plugin.Instance.StartCoroutine(Put(player, hand, held, null));
                }
            }
            else if (holstered != null)
            {
                if (hand != null)
                {
                    Messaging.Notification("Hands full", 2000, true);
                }
                else
                {
                    Draw(player, holstered, holsteredHeat, holsteredOverheated, holsteredCharge, true);
                }
            }
        }

        /// <summary>
        /// True when any active ability is SittingInChair or ControllingTurret; false when there is
        /// no locomotion or ability list.
        /// </summary>
        public static bool Seated(LocalPlayer player)
        {
            CustomCharacterLocomotion locomotion = player != null ? player.Locomotion : null;
            if (locomotion == null || locomotion.ActiveAbilities == null)
            {
                return false;
            }
            foreach (Opsive.UltimateCharacterController.Character.Abilities.Ability active in locomotion.ActiveAbilities)
            {
                if (active is SittingInChair || active is ControllingTurret)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The gun's state and view id are read before the release because the holster gets the gun
        /// as it was in hand. Up to five release attempts run 0.3 seconds apart, each waiting up to
        /// one unscaled second for the promise; on failure the gun stays in hand and the callback
        /// never runs.
        /// </summary>
        private static System.Collections.IEnumerator Put(LocalPlayer player, CarryableObject payload, Blaster held, System.Action then)
        {
            putting = true;
            GunDef gun = held.Def;
            float heat = held.Overheat;
            bool overheated = held.Overheated;
            float charge = held.Charge;
            int viewId = payload.photonView != null ? payload.photonView.ViewID : 0;
            Collider[] colliders = payload.CollidersArray;
            bool released = false;
            string error = null;
            // Worst case: four 0.3-second pauses plus five one-second waits, about 6.2 seconds
            // before giving up.
            for (int attempt = 0; attempt < 5 && !released; attempt++)
            {
                if (attempt > 0)
                {
                    yield return new WaitForSeconds(0.3f);
                }
                // Stops trying once the player no longer carries this payload; released stays
                // false, so the warning shows the last error or no answer.
                if (player == null || player.Payload != payload)
                {
                    break;
                }
                bool done = false;
                player.Carrier.TryReleaseCarryable().Then(() =>
                {
                    released = true;
                    done = true;
                }).Catch(e =>
                {
                    error = e.Message;
                    done = true;
                });
                for (float waited = 0f; !done && waited < 1f; waited += Time.unscaledDeltaTime)
                {
                    yield return null;
                }
            }
            // Cleared before Stow and the callback so a Draw or re-sit started from the callback
            // isn't blocked.
            putting = false;
            if (!released)
            {
                Plugin.Log.LogWarning($"Holster: couldn't release the {gun.Name} ({error ?? "no answer"}); it stays in your hands");
                Messaging.Notification("Couldn't holster, try again", 2000, true);
                yield break;
            }
            Stow(player, payload, colliders, viewId, gun, heat, overheated, charge);
            Plugin.Log.LogInfo($"Holstered the {gun.Name}");
            then?.Invoke();
        }

        /// <summary>
        /// Shared end of Put and AutoStow: hides the gun, removes the player's ignored colliders,
        /// schedules the despawn, then stores the state and sets the holster, which also broadcasts
        /// it.
        /// </summary>
        private static void Stow(LocalPlayer player, CarryableObject payload, Collider[] colliders, int viewId, GunDef gun, float heat, bool overheated, float charge)
        {
            foreach (Renderer renderer in payload.GetComponentsInChildren<Renderer>())
            {
                renderer.enabled = false;
            }
            if (player != null && player.Locomotion != null && colliders != null)
            {
                player.Locomotion.RemoveIgnoredColliders(colliders);
            }
            Plugin.Instance.StartCoroutine(DespawnLater(viewId));
            holsteredHeat = heat;
            holsteredOverheated = overheated;
            holsteredCharge = charge;
            SetHolstered(gun);
            ShotEffects.PlayLocal("rifle-power-cell-insert", 0.35f);
        }

        /// <summary>
        /// Starts a put only when a gun is in hand, the holster is empty, nothing is in flight and
        /// the player is alive; the return value tells the seat patch whether it should skip the
        /// original sit.
        /// </summary>
        public static bool HolsterThen(System.Action then)
        {
            LocalPlayer player = LocalPlayer.Instance;
            CarryableObject payload = player != null ? player.Payload : null;
            Blaster held = payload != null ? payload.GetComponent<Blaster>() : null;
            if (held == null || holstered != null || putting || pendingDrawView != 0 || player.IsDead)
            {
                return false;
            }
            Plugin.Log.LogInfo($"Holstering the {held.Def.Name} to take a seat");
            Plugin.Instance.StartCoroutine(Put(player, payload, held, then));
            return true;
        }

        /// <summary>
        /// Called when the carry ability stops: with a gun in hand and an empty holster, it
        /// captures the gun's state now, before the game lets go of it, and hands over to AutoStow.
        /// </summary>
        public static void OnCarryStopping(LocalPlayer player)
        {
            CarryableObject payload = player != null ? player.Payload : null;
            Blaster held = payload != null ? payload.GetComponent<Blaster>() : null;
            if (held == null || putting || holstered != null || player.IsDead)
            {
                return;
            }
            putting = true;
            Plugin.Instance.StartCoroutine(AutoStow(player, payload, held.Def, held.Overheat, held.Overheated, held.Charge, payload.photonView != null ? payload.photonView.ViewID : 0, payload.CollidersArray));
        }

        /// <summary>
        /// Waits up to 1.5 seconds for the gun to leave the player's hands, then 0.25 seconds more.
        /// It stows only if the player is alive, no longer holds it, nobody else carries it and the
        /// holster is still empty; otherwise the gun stays where the game left it.
        /// </summary>
        private static System.Collections.IEnumerator AutoStow(LocalPlayer player, CarryableObject payload, GunDef gun, float heat, bool overheated, float charge, int viewId, Collider[] colliders)
        {
            for (float waited = 0f; waited < 1.5f && player != null && payload != null && player.Payload == payload; waited += Time.unscaledDeltaTime)
            {
                yield return null;
            }
            yield return new WaitForSeconds(0.25f);
            putting = false;
            if (player == null || payload == null || player.IsDead || player.Payload == payload || holstered != null || payload.Carrier != null)
            {
                yield break;
            }
            Stow(player, payload, colliders, viewId, gun, heat, overheated, charge);
            Plugin.Log.LogInfo($"Auto-holstered the {gun.Name} (the game let go of it)");
        }

        /// <summary>
        /// After half a second, makes up to three removal requests 1.5 seconds apart and stops as
        /// soon as the view can no longer be found. A view id of 0 ends at the first check. After
        /// three failed requests the gun stays hidden and only a warning is logged.
        /// </summary>
        private static System.Collections.IEnumerator DespawnLater(int viewId)
        {
            yield return new WaitForSeconds(0.5f);
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                RemoveGun(viewId, "put away");
                yield return new WaitForSeconds(1.5f);
                PhotonView gun = viewId != 0 ? PhotonView.Find(viewId) : null;
                if (gun == null)
                {
                    if (attempt > 1)
                    {
                        Plugin.Log.LogInfo($"Holster: gun {viewId} removed after {attempt} requests");
                    }
                    yield break;
                }
                foreach (Renderer renderer in gun.GetComponentsInChildren<Renderer>())
                {
                    renderer.enabled = false;
                }
                Plugin.Log.LogWarning($"Holster: gun {viewId} still there after request {attempt} (owner {gun.OwnerActorNr}, carrier {gun.GetComponent<CarryableObject>()?.Carrier?.ToString() ?? "none"})");
            }
        }

        /// <summary>
        /// Owner or offline: destroys the object locally if it is a Blaster not already marked for
        /// destruction. Otherwise the host is asked through a DestroyRequest carrying the view id.
        /// </summary>
        public static void RemoveGun(int viewId, string why)
        {
            PhotonView view = viewId != 0 ? PhotonView.Find(viewId) : null;
            if (view == null)
            {
                return;
            }
            if (view.IsMine || !PhotonNetwork.InRoom)
            {
                AbstractCloneStarObject here = view.GetComponent<AbstractCloneStarObject>();
                if (here != null && here.GetComponent<Blaster>() != null && !here.DestroyRequested)
                {
                    ObjectFactory.DestroyCloneStarObject(here);
                    Plugin.Log.LogInfo($"Holster: removed gun {viewId} ({why})");
                }
                return;
            }
            Request(HolsterMessage.Op.DestroyRequest, null, Vector3.zero, viewId);
        }

        /// <summary>
        /// Spawn point is half a metre in front of the camera and a quarter metre below it, falling
        /// back to the player transform. The 3-second window starts before the host answers, which
        /// blocks key input while pendingDrawView is still 0; if no answer comes, the window simply
        /// runs out.
        /// </summary>
        private static void Draw(LocalPlayer player, GunDef gun, float heat, bool overheated, float charge, bool emptiesHolster)
        {
            Transform cam = player.CamControl != null ? player.CamControl.transform : player.transform;
            Vector3 at = cam.position + cam.forward * 0.5f - cam.up * 0.25f;
            drawHeat = heat;
            drawOverheated = overheated;
            drawCharge = charge;
            drawEmptiesHolster = emptiesHolster;
            Request(HolsterMessage.Op.DrawRequest, gun.Id, at, 0);
            pendingDrawUntil = Time.unscaledTime + 3f;
            Plugin.Log.LogInfo(emptiesHolster ? $"Drawing the {gun.Name}" : $"Swapping to the {gun.Name}");
        }

        /// <summary>
        /// A fresh gun gets zero heat, no overheat and charge −1, which keeps the spawned gun's own
        /// charge; emptiesHolster is false, so the holster is not touched.
        /// </summary>
        public static void GiveFresh(GunDef gun)
        {
            LocalPlayer player = LocalPlayer.Instance;
            if (player == null || player.Payload != null || gun == null || pendingDrawView != 0)
            {
                return;
            }
            Draw(player, gun, 0f, false, -1f, false);
        }

        /// <summary>
        /// Host side. The view id is 0 when the spawn fails or yields no CarryableObject. A null
        /// requester means the host's own request, since Request passes no sender, so DrawReady
        /// runs directly.
        /// </summary>
        public static void HostSpawnDrawn(GunDef gun, Vector3 at, Photon.Realtime.Player requester)
        {
            CarryableObject spawned = ObjectFactory.InstantiateSpaceObjectByGUID(gun.Guid, at, Quaternion.identity) as CarryableObject;
            int viewId = spawned != null && spawned.photonView != null ? spawned.photonView.ViewID : 0;
            if (viewId == 0)
            {
                Plugin.Log.LogWarning($"Holster: the {gun.Name} couldn't be spawned");
                return;
            }
            if (requester == null || requester.IsLocal)
            {
                DrawReady(viewId);
            }
            else
            {
                HolsterMessage.ToPlayer(requester, HolsterMessage.Op.DrawReady, viewId);
            }
        }

        /// <summary>
        /// Restarts the 3-second window from the moment the spawned gun's id arrives.
        /// </summary>
        public static void DrawReady(int viewId)
        {
            pendingDrawView = viewId;
            pendingDrawUntil = Time.unscaledTime + 3f;
        }

        /// <summary>
        /// Polled every frame. After the deadline it drops the pending id: a swapped-in gun stays
        /// in the world and a plain draw keeps the holster. Until then it waits for the view, an
        /// interactive Grabbable, empty hands and the carry ability.
        /// </summary>
        private static void TryFinishDraw(LocalPlayer player)
        {
            if (pendingDrawView == 0)
            {
                return;
            }
            if (Time.unscaledTime > pendingDrawUntil)
            {
                pendingDrawView = 0;
                pendingDrawUntil = 0f;
                if (!drawEmptiesHolster)
                {
                    Plugin.Log.LogWarning("Holster: the swapped-in gun didn't reach your hands; it's on the floor in front of you");
                }
                else
                {
                    Plugin.Log.LogWarning("Holster: the drawn gun didn't arrive; it stays holstered");
                }
                return;
            }
            PhotonView view = PhotonView.Find(pendingDrawView);
            Grabbable grabbable = view != null ? view.GetComponent<Grabbable>() : null;
            CarryableInteract carrier = player.Locomotion != null ? player.Locomotion.GetAbility<CarryableInteract>() : null;
            if (grabbable == null || carrier == null || player.Payload != null || !grabbable.IsInteractive)
            {
                return;
            }
            pendingDrawView = 0;
            pendingDrawUntil = 0f;
            Blaster blaster = grabbable.GetComponent<Blaster>();
            // Heat and charge are restored before the pickup; charge is capped at the gun's
            // capacity, so 90 on a 60-shot gun becomes 60.
            blaster?.RestoreHeat(drawHeat, drawOverheated);
            if (blaster != null && drawCharge >= 0f)
            {
                blaster.Charge = Mathf.Min(drawCharge, blaster.Capacity);
            }
            // PickupGrabable is reached by reflection, and ConfirmDraw then checks that it
            // actually put the gun in hand.
            AccessTools.Method(typeof(CarryableInteract), "PickupGrabable").Invoke(carrier, new object[] { grabbable });
            Plugin.Instance.StartCoroutine(ConfirmDraw(player, grabbable.GetComponent<CarryableObject>(), drawEmptiesHolster));
        }

        /// <summary>
        /// Checks each frame for up to 2 unscaled seconds whether the spawned gun reached the hand;
        /// only then does a plain draw empty the holster. If it never arrives, a plain draw hides
        /// and removes the spawned gun so the holster keeps its copy, while a swap leaves it on the
        /// floor.
        /// </summary>
        private static System.Collections.IEnumerator ConfirmDraw(LocalPlayer player, CarryableObject drawn, bool emptiesHolster)
        {
            float waited = 0f;
            while (waited < 2f)
            {
                if (player == null || drawn == null)
                {
                    yield break;
                }
                if (player.Payload == drawn)
                {
                    if (emptiesHolster)
                    {
                        SetHolstered(null);
                    }
                    yield break;
                }
                yield return null;
                waited += Time.unscaledDeltaTime;
            }
            if (drawn != null && emptiesHolster)
            {
                Plugin.Log.LogWarning($"Holster: the drawn {drawn.GetComponent<Blaster>()?.Def?.Name ?? "gun"} didn't reach your hands; it stays holstered");
                foreach (Renderer renderer in drawn.GetComponentsInChildren<Renderer>())
                {
                    renderer.enabled = false;
                }
                RemoveGun(drawn.photonView != null ? drawn.photonView.ViewID : 0, "draw didn't finish");
            }
            else if (drawn != null)
            {
                Plugin.Log.LogWarning($"Holster: the swapped-in {drawn.GetComponent<Blaster>()?.Def?.Name ?? "gun"} didn't reach your hands; it's on the floor in front of you");
            }
        }

        /// <summary>
        /// The only place the holster changes; visuals are keyed by the local actor number, or 0
        /// when not connected.
        /// </summary>
        private static void SetHolstered(GunDef gun)
        {
            holstered = gun;
            HolsterVisuals.Set(PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0, gun);
            HolsterMessage.Broadcast(gun);
        }

        /// <summary>
        /// Host and offline play handle the request at once with a null sender; other clients send
        /// it to the host.
        /// </summary>
        private static void Request(HolsterMessage.Op op, string gunId, Vector3 at, int viewId)
        {
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                HostHandle(op, gunId, at, viewId, null);
            }
            else
            {
                HolsterMessage.ToHost(op, gunId, at, viewId);
            }
        }

        /// <summary>
        /// Host-side dispatcher. DestroyRequest sends the removal on to the gun's owner when that
        /// owner is another player still in the room; otherwise it releases any holder on the host
        /// and destroys the Blaster unless it is already marked. DrawReady needs no work on the
        /// host.
        /// </summary>
        public static void HostHandle(HolsterMessage.Op op, string gunId, Vector3 at, int viewId, Photon.Realtime.Player sender)
        {
            switch (op)
            {
                case HolsterMessage.Op.DestroyRequest:
                {
                    PhotonView gun = PhotonView.Find(viewId);
                    AbstractCloneStarObject here = gun != null ? gun.GetComponent<AbstractCloneStarObject>() : null;
                    Photon.Realtime.Player owner = gun != null ? gun.Owner : null;
                    if (here != null && owner != null && !owner.IsLocal && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.ContainsKey(owner.ActorNumber))
                    {
                        HolsterMessage.ToPlayer(owner, HolsterMessage.Op.DestroyOwned, viewId);
                        Plugin.Log.LogInfo($"Holster: gun {viewId} belongs to {owner.NickName}; asked them to remove it");
                        break;
                    }
                    if (here != null && here.GetComponent<Blaster>() != null)
                    {
                        if (here is CarryableObject still && still.Carrier is CG.Game.Player.Player holder && holder != null)
                        {
                            Plugin.Log.LogInfo($"Holster: gun {viewId} still held by {holder.name} on the host; released before removing");
                            holder.ReleaseCarryable();
                        }
                        if (!here.DestroyRequested)
                        {
                            ObjectFactory.DestroyCloneStarObject(here);
                        }
                        Plugin.Log.LogInfo($"Holster: removed gun {viewId} for {sender?.NickName ?? "the host"}");
                    }
                    else
                    {
                        Plugin.Log.LogInfo($"Holster: gun {viewId} to remove for {sender?.NickName ?? "the host"} isn't here ({(gun == null ? "no such view" : "not a gun")})");
                    }
                    break;
                }
                case HolsterMessage.Op.DrawRequest:
                    HostSpawnDrawn(GunDefs.ById(gunId), at, sender);
                    break;
                case HolsterMessage.Op.DropRequest:
                {
                    GunDef dropping = GunDefs.ById(gunId);
                    // Dropped guns spawn with a random rotation; a view id of 0 means no charge to
                    // restore.
                    AbstractCloneStarObject dropped = ObjectFactory.InstantiateSpaceObjectByGUID(dropping.Guid, at, UnityEngine.Random.rotation);
                    if (viewId > 0)
                    {
                        // Decodes the charge packed by Update: 4251 becomes (4251 − 1) / 100 =
                        // 42.5.
                        Plugin.Instance.StartCoroutine(GunCharger.SetChargeWhenSpawned(dropped, (viewId - 1) / 100f));
                    }
                    break;
                }
                case HolsterMessage.Op.DrawReady:
                    break;
            }
        }
    }

    /// <summary>
    /// A false return skips the original sit while a put runs. The callback calls TrySitInChair
    /// again after stowing; by then the holster is full, so HolsterThen returns false and the sit
    /// goes ahead. If the put fails, the player isn't seated.
    /// </summary>
    [HarmonyPatch(typeof(TakeoverChair), "TrySitInChair")]
    internal static class SeatHolsterPatch
    {
        private static bool Prefix(TakeoverChair __instance)
        {
            return !Holster.HolsterThen(() =>
            {
                if (__instance != null)
                {
                    __instance.TrySitInChair();
                }
            });
        }
    }

    /// <summary>
    /// Runs before AbilityStopped, while the gun is still the payload. It reads the private player
    /// and lockInteraction fields by reflection and reacts only to the local player's ability when
    /// interaction isn't locked.
    /// </summary>
    [HarmonyPatch(typeof(CarryableInteract), "AbilityStopped")]
    internal static class AutoHolsterPatch
    {
        private static void Prefix(CarryableInteract __instance)
        {
            LocalPlayer player = LocalPlayer.Instance;
            Traverse self = Traverse.Create(__instance);
            if (player == null || self.Field("player").GetValue<LocalPlayer>() != player || self.Field("lockInteraction").GetValue<bool>())
            {
                return;
            }
            Holster.OnCarryStopping(player);
        }
    }
}
