using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using VoidManager.ModMessages;

namespace VoidGuns.Content
{
    // One shot, fanned out to everyone else in the room. It names the gun that fired, so each
    // viewer plays the shot from its own copy of that gun.
    public class BlasterShotMessage : ModMessage
    {
        // PhotonView ids are assigned per player, so the shooter is named by its view rather
        // than by actor number: any viewer can find the component on its own copy.
        internal static void Send(int gunViewId, Vector3 end, bool hit)
        {
            // Outside a room, or with no view id, nothing is sent.
            if (!PhotonNetwork.InRoom || gunViewId == 0) return;
            Send("VoidGuns", GetIdentifier(typeof(BlasterShotMessage)), ReceiverGroup.Others,
                new object[] { gunViewId, end.x, end.y, end.z, hit });
        }

        public override void Handle(object[] arguments, Player sender)
        {
            // A malformed or short payload is dropped without a word.
            if (arguments == null || arguments.Length < 5 ||
                !(arguments[0] is int gunViewId) ||
                !(arguments[1] is float ex) || !(arguments[2] is float ey) || !(arguments[3] is float ez) ||
                !(arguments[4] is bool hit)) return;

            // A view this client doesn't have, or one without a Blaster, plays nothing.
            var gun = PhotonView.Find(gunViewId)?.GetComponent<Blaster>();
            if (gun != null) ShotEffects.Play(gun, new Vector3(ex, ey, ez), hit);
        }
    }
}
