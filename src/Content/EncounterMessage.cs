/*
 * Two payloads share one mod message identifier and are told apart by an int op code in the first
 * slot. Op 0 is a boarding report that a player sends to the master client. Op 1 is an alert text
 * and level sent to every other player. Handle checks the type of each slot and silently drops
 * short or malformed arrays. Alerts are shown only when the master client sent them, and boarding
 * reports are acted on only on the master client.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using VoidManager.ModMessages;

namespace VoidGuns.Content
{
    // Encounter messages between players: a boarding report sent up to the host, and an alert the
    // host puts on the other players' screens.
    public class EncounterMessage : ModMessage
    {
        // Tells the host that a station was boarded, in the station's local terms.
        internal static void ToHost(int stationId, Vector3 chestLocal, Vector3 upLocal, bool inSpace)
        {
            // Outside a room there is no master client to send to, so the report is dropped.
            if (!PhotonNetwork.InRoom)
            {
                return;
            }
            Send("VoidGuns", GetIdentifier(typeof(EncounterMessage)), PhotonNetwork.MasterClient, new object[]
            {
                0, stationId, chestLocal.x, chestLocal.y, chestLocal.z, upLocal.x, upLocal.y, upLocal.z, inSpace
            }, true);
        }

        internal static void ToAll(string text, AlertLevel level)
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }
            Send("VoidGuns", GetIdentifier(typeof(EncounterMessage)), ReceiverGroup.Others, new object[] { 1, text, (int)level }, true);
        }

        public override void Handle(object[] arguments, Player sender)
        {
            if (arguments == null || arguments.Length < 2 || !(arguments[0] is int op))
            {
                return;
            }
            if (op == 1 && sender != null && sender.IsMasterClient && arguments[1] is string text)
            {
                // A missing or non-int level falls back to the default AlertLevel.
                AlertBanner.Show(text, arguments.Length > 2 && arguments[2] is int lv ? (AlertLevel)lv : default(AlertLevel));
                return;
            }
            if (op != 0 || !PhotonNetwork.IsMasterClient || arguments.Length < 9
                || !(arguments[1] is int stationId) || !(arguments[2] is float cx) || !(arguments[3] is float cy) || !(arguments[4] is float cz)
                || !(arguments[5] is float ux) || !(arguments[6] is float uy) || !(arguments[7] is float uz) || !(arguments[8] is bool inSpace))
            {
                return;
            }
            // The up vector is a direction, so it is only rotated by the station's world rotation
            // and never offset by its position.
            Encounters.HostBoarded(stationId, Anchors.ToWorld(stationId, new Vector3(cx, cy, cz)),
                Anchors.ToWorld(stationId, Quaternion.identity) * new Vector3(ux, uy, uz), inSpace);
        }
    }
}
