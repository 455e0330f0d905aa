/*
 * Carries bomb plant and defuse requests to the room's master client, which alone applies them.
 * Plant sends kind 0 with the site and the three position floats, Defuse sends kind 1 alone, and
 * nothing is sent outside a room.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using VoidManager.ModMessages;

namespace VoidGuns.Content
{
    /// <summary>
    /// Bomb plant and defuse reach the match's host through here.
    /// </summary>
    public class PvpBombMessage : ModMessage
    {
        static void ToHost(params object[] args)
        {
            if (!PhotonNetwork.InRoom) return;
            Send("VoidGuns", GetIdentifier(typeof(PvpBombMessage)), PhotonNetwork.MasterClient, args, true);
        }

        internal static void Plant(int site, Vector3 local) => ToHost(0, site, local.x, local.y, local.z);

        internal static void Defuse() => ToHost(1);

        public override void Handle(object[] a, Player sender)
        {
            // Malformed messages, and any that reach a client that is not the master, are dropped;
            // the sender's actor number is passed on to the bomb logic.
            if (a == null || a.Length < 1 || a[0] is not int kind || sender == null || !PhotonNetwork.IsMasterClient)
                return;
            if (kind == 0 && a.Length >= 5 && a[1] is int site && a[2] is float x && a[3] is float y && a[4] is float z)
                PvpBomb.HostPlant(sender.ActorNumber, site, new Vector3(x, y, z));
            else if (kind == 1)
                PvpBomb.HostDefuse(sender.ActorNumber);
        }
    }
}
