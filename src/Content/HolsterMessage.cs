/*
 * Carries holster traffic over VoidManager mod messages, and every payload is packed into the same
 * seven slots. Clients send draw, drop and destroy requests to the master client. The master
 * answers a single player with DrawReady or DestroyOwned. A player's holstered gun is announced to
 * everyone else. Handle drops any payload whose slots have the wrong types, acts on requests only
 * when this client is master, and accepts replies only from the master and announcements only from
 * the actor they name.
 */
using CG.Game.Player;
using UnityEngine;
using VoidManager;
using VoidManager.ModMessages;

namespace VoidGuns.Content
{
    /// <summary>
    /// Per-player holsters: who's wearing what is for the host to resolve, and everyone else to see.
    /// </summary>
    public class HolsterMessage : ModMessage
    {
        internal enum Op { DestroyRequest, DrawRequest, DrawReady, DropRequest, Shown, DestroyOwned }

        /// <summary>
        /// Slot order is op as an int, gun id, x, y, z, view id, actor. Handle reads these slots by
        /// index, so both must change together. A null gun id is sent as an empty string so that
        /// slot 1 still passes Handle's string check.
        /// </summary>
        private static object[] Pack(Op op, string gunId, Vector3 at, int viewId, int actor)
            => new object[] { (int)op, gunId ?? "", at.x, at.y, at.z, viewId, actor };

        internal static void ToHost(Op op, string gunId, Vector3 at, int viewId)
            => ModMessage.Send("VoidGuns", ModMessage.GetIdentifier(typeof(HolsterMessage)),
                               Photon.Pun.PhotonNetwork.MasterClient, Pack(op, gunId, at, viewId, 0), true);

        internal static void ToPlayer(Photon.Realtime.Player player, Op op, int viewId)
            => ModMessage.Send("VoidGuns", ModMessage.GetIdentifier(typeof(HolsterMessage)),
                               player, Pack(op, null, Vector3.zero, viewId, 0), true);

        internal static void Broadcast(GunDef gun)
        {
            if (!Photon.Pun.PhotonNetwork.InRoom) return;
            ModMessage.Send("VoidGuns", ModMessage.GetIdentifier(typeof(HolsterMessage)),
                            Photon.Realtime.ReceiverGroup.Others,
                            Pack(Op.Shown, gun?.Id, Vector3.zero, 0, Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber), true);
        }

        public override void Handle(object[] arguments, Photon.Realtime.Player sender)
        {
            if (arguments == null || arguments.Length < 7) return;
            if (!(arguments[0] is int op)) return;
            if (!(arguments[1] is string gunId)) return;
            if (!(arguments[2] is float x) || !(arguments[3] is float y) || !(arguments[4] is float z)) return;
            if (!(arguments[5] is int viewId) || !(arguments[6] is int actor)) return;

            switch ((Op)op)
            {
                case Op.DestroyRequest:
                case Op.DrawRequest:
                case Op.DropRequest:
                    if (Photon.Pun.PhotonNetwork.IsMasterClient) Holster.HostHandle((Op)op, gunId, new Vector3(x, y, z), viewId, sender);
                    break;
                case Op.DestroyOwned:
                    if (sender != null && sender.IsMasterClient) Holster.RemoveGun(viewId, "asked by the host");
                    break;
                case Op.DrawReady:
                    if (sender != null && sender.IsMasterClient) Holster.DrawReady(viewId);
                    break;
                case Op.Shown:
                    // The actor slot must match the sender, so a player can set only their own
                    // holstered gun. An empty gun id clears it instead of looking up a gun.
                    if (sender != null && sender.ActorNumber == actor)
                        HolsterVisuals.Set(actor, string.IsNullOrEmpty(gunId) ? null : GunDefs.ById(gunId));
                    break;
            }
        }
    }
}
