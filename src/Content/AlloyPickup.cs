/*
 * Networked loot pickups that either add alloys to the session supplies or give a shield cell. The
 * master client simulates them, and so does a player who is not in a room; every other client only
 * mirrors what the master sends. HostSpawn creates a pickup and broadcasts Spawn. Each frame the
 * host then expires the pickup, pulls it toward the nearest living player, or collects it, and
 * sends Remove, Move or Collect. PickupMessage.Handle applies those ops by id through the shared
 * All registry. Positions are stored relative to an anchor and turned into world space every
 * frame.
 */
using System.Collections.Generic;
using CG.Game.Player;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using VoidManager.ModMessages;
using Player = CG.Game.Player.Player;

namespace VoidGuns.Content
{
    internal sealed class AlloyPickup : MonoBehaviour
    {
        /// <summary>
        /// Registry keyed by Id that message handling uses to find pickups. Create overwrites any
        /// entry with the same id, and OnDestroy removes an entry only if it still points at this
        /// instance.
        /// </summary>
        public static readonly Dictionary<int, AlloyPickup> All = new Dictionary<int, AlloyPickup>();

        public int Id;
        public int AnchorId;
        public int Amount;     // negative = a shield cell of that level, otherwise an alloy reward
        public Vector3 LocalPosition;

        private float spawnTime;
        /// <summary>
        /// Unscaled-time deadline that throttles Move messages to one per 0.1 seconds.
        /// </summary>
        private float nextSend;
        private Transform shard;

        public static AlloyPickup Create(int id, int anchorId, Vector3 local, int amount)
        {
            var go = new GameObject("VoidGuns_Alloy_" + id);
            var pickup = go.AddComponent<AlloyPickup>();
            pickup.Id = id;
            pickup.AnchorId = anchorId;
            pickup.Amount = amount;
            pickup.LocalPosition = local;
            pickup.spawnTime = Time.time;
            go.transform.position = Anchors.ToWorld(anchorId, local);

            // The sign of amount picks the visual: -2 gives a level 2 shield cell, and 5 gives an
            // alloy shard showing 5.
            pickup.shard = amount < 0 ? ShieldCellVisual.Create(go.transform, -amount) : AlloyVisual.Create(go.transform, amount);
            All[id] = pickup;
            return pickup;
        }

        /// <summary>Host-authoritative: create locally, then tell every client to.</summary>
        public static void HostSpawn(int id, int anchorId, Vector3 local, int amount)
        {
            Create(id, anchorId, local, amount);
            PickupMessage.Send(PickupMessage.Op.Spawn, id, anchorId, local, amount, true);
        }

        private void Update()
        {
            float dt = Time.deltaTime;

            // Outside a room the local game counts as host, so pickups still expire, move and get
            // collected offline.
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                HostThink(dt);
                if (this == null)
                {
                    return;
                }

                transform.position = Anchors.ToWorld(AnchorId, LocalPosition);
            }
            else
            {
                // Clients ease toward the anchored position instead of snapping to it. At 60 fps,
                // 1 - exp(-15/60) ≈ 0.22 of the gap closes each frame, and the exponential form
                // keeps that rate independent of frame rate.
                transform.position = Vector3.Lerp(
                    transform.position,
                    Anchors.ToWorld(AnchorId, LocalPosition),
                    1f - Mathf.Exp(-15f * dt));
            }

            // The shard bobs ±0.05 units, and Id offsets the phase so neighbouring pickups don't
            // move in step. It also spins at 120 degrees per second.
            shard.localPosition = Vector3.up * (Mathf.Sin((Time.time + Id) * 2.5f) * 0.05f);
            shard.Rotate(Vector3.up, 120f * dt, Space.World);
        }

        /// <summary>Host only: drift toward the nearest living player and collect on contact.</summary>
        private void HostThink(float dt)
        {
            // Remove is sent reliably before the local destroy so clients drop their copies too.
            if (Time.time - spawnTime > Plugin.PickupLifetime.Value)
            {
                PickupMessage.Send(PickupMessage.Op.Remove, Id, AnchorId, LocalPosition, 0, true);
                Destroy(gameObject);
                return;
            }

            Player nearest = null;
            float nearestDistance = float.MaxValue;
            Vector3 here = transform.position;
            foreach (Player player in Enemies.Players)
            {
                if (player == null || player.IsDead)
                {
                    continue;
                }

                // Distance is measured to a point 0.9 units along the player's up axis rather than
                // to the feet, so it follows the player's orientation.
                float d = Vector3.Distance(player.transform.position + player.transform.up * 0.9f, here);
                if (d < nearestDistance)
                {
                    nearestDistance = d;
                    nearest = player;
                }
            }

            if (nearest == null)
            {
                return;
            }

            // The collect range is checked before the magnet range and has no spawn delay, so a
            // player standing on the spawn point collects at once.
            if (nearestDistance <= Plugin.CollectRange.Value)
            {
                Collect(nearest);
                return;
            }

            // The magnet waits 0.6 seconds after spawn and then moves the pickup at 7 units per
            // second. Only LocalPosition changes here; Update places the transform from it
            // afterwards.
            if (nearestDistance <= Plugin.MagnetRange.Value && Time.time - spawnTime > 0.6f)
            {
                Vector3 target = nearest.transform.position + nearest.transform.up * 0.9f;
                Vector3 next = Vector3.MoveTowards(here, target, dt * 7f);
                LocalPosition = Anchors.ToLocal(AnchorId, next);
                // Moves are sent unreliably and at most ten times a second, and clients smooth the
                // gaps with the lerp in Update.
                if (Time.unscaledTime >= nextSend)
                {
                    nextSend = Time.unscaledTime + 0.1f;
                    PickupMessage.Send(PickupMessage.Op.Move, Id, AnchorId, LocalPosition, 0, false);
                }
            }
        }

        private void Collect(Player player)
        {
            // A negative Amount is a shield cell of level -Amount.
            if (Amount < 0)
            {
                PersonalShield.HostGive(player, -Amount);
                Plugin.Log.LogInfo(player.name + " picked up a " + PersonalShield.NameOf(-Amount));
            }
            else
            {
                GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
                if (supplies != null)
                {
                    // ModifyAlloyCount is owner-only
                    if (supplies.photonView.IsMine)
                    {
                        // When the supplies view isn't owned here, only a warning is logged. The
                        // pickup is still consumed, and the Collect message and log line still go
                        // out.
                        supplies.ModifyAlloyCount(Amount, ResourceChangeAlloy.RewardForLevelCompletion, GunAssets.PointBlasterGuid);
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Alloy pickup: the supplies aren't the host's to change; alloys not added");
                    }
                }

                Plugin.Log.LogInfo(player.name + " collected " + Amount + " alloys");
            }

            // Collect is sent reliably so every client plays the effect and removes its copy.
            PickupMessage.Send(PickupMessage.Op.Collect, Id, AnchorId, LocalPosition, Amount, true);
            OnCollected();
        }

        /// <summary>
        /// Shared by the host's Collect and by clients receiving a Collect op; it plays the insert
        /// sound at the pickup before destroying it.
        /// </summary>
        public void OnCollected()
        {
            ShotEffects.PlayAt("rifle-power-cell-insert", transform.position, 0.6f);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The identity check stops a destroyed pickup from unregistering a newer one that was
            // created with the same id.
            if (All.TryGetValue(Id, out AlloyPickup current) && current == this)
            {
                All.Remove(Id);
            }
        }
    }

    public class PickupMessage : ModMessage
    {
        internal enum Op { Spawn, Move, Collect, Remove }

        internal static void Send(Op op, int id, int anchor, Vector3 local, int amount, bool reliable)
        {
            // Outside a room there is no one to tell, so the call does nothing.
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            // The payload has seven items in a fixed order: op, id, anchor, x, y, z, amount.
            // Handle expects exactly this layout.
            Send("VoidGuns", GetIdentifier(typeof(PickupMessage)), ReceiverGroup.Others,
                new object[] { (int)op, id, anchor, local.x, local.y, local.z, amount }, reliable);
        }

        public override void Handle(object[] arguments, Photon.Realtime.Player sender)
        {
            // Only messages from the master client are accepted, and each element's type is
            // checked first so the casts below cannot throw.
            if (sender == null || !sender.IsMasterClient || arguments == null || arguments.Length < 7
                || !(arguments[0] is int) || !(arguments[1] is int) || !(arguments[2] is int)
                || !(arguments[3] is float) || !(arguments[4] is float) || !(arguments[5] is float)
                || !(arguments[6] is int))
            {
                return;
            }

            var op = (Op)(int)arguments[0];
            int id = (int)arguments[1];
            int anchor = (int)arguments[2];
            var local = new Vector3((float)arguments[3], (float)arguments[4], (float)arguments[5]);
            int amount = (int)arguments[6];

            // pickup stays null for an unknown id, so Move, Collect and Remove for it do nothing.
            AlloyPickup.All.TryGetValue(id, out AlloyPickup pickup);

            switch (op)
            {
                case Op.Spawn:
                    // A duplicate Spawn for an id that already exists is ignored instead of
                    // creating a second object.
                    if (pickup == null)
                    {
                        AlloyPickup.Create(id, anchor, local, amount);
                    }

                    break;

                case Op.Move:
                    if (pickup != null)
                    {
                        pickup.LocalPosition = local;
                    }

                    break;

                case Op.Collect:
                    if (pickup != null)
                    {
                        pickup.OnCollected();
                    }

                    break;

                case Op.Remove:
                    if (pickup != null)
                    {
                        // A Remove destroys the pickup without the effect, matching host expiry,
                        // while Collect plays the sound.
                        UnityEngine.Object.Destroy(pickup.gameObject);
                    }

                    break;
            }
        }
    }
}
