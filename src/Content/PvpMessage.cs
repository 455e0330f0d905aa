using Photon.Pun;
using Photon.Realtime;
using VoidManager.ModMessages;

namespace VoidGuns.Content;

// The host's messages to the other players about the running match.
public class PvpMessage : ModMessage
{
    // type 0: the host says which spawn point a player uses on a map
    // type 1: the host shows the match banner on the other players' screens
    internal static void SendSpawn(Player player, string key, int index, int slot = -1)
    {
        // A null key becomes an empty string so the payload never carries null. A slot of -1 means
        // no slot was given, the same default Handle uses when the fourth entry is missing.
        Send("VoidGuns", GetIdentifier(typeof(PvpMessage)), player, new object[] { 0, key ?? "", index, slot }, true);
    }

    internal static void SendBanner(string mode, string map)
    {
        // Outside a room there is nobody to tell, so nothing is sent.
        if (!PhotonNetwork.InRoom)
        {
            return;
        }
        Send("VoidGuns", GetIdentifier(typeof(PvpMessage)), ReceiverGroup.Others, new object[] { 1, mode, map }, true);
    }

    public override void Handle(object[] arguments, Player sender)
    {
        // Only the room's master client is obeyed, and malformed payloads are dropped rather than
        // thrown on, so another player cannot send spawn points or banners.
        if (arguments == null || arguments.Length < 3 || !(arguments[0] is int type) || sender == null || !sender.IsMasterClient)
        {
            return;
        }
        if (type == 0 && arguments[1] is string map && arguments[2] is int index)
        {
            // Older three-entry spawn messages still work; the slot falls back to -1.
            PvpMaps.ReceiveSpawn(map, index, arguments.Length > 3 && arguments[3] is int slot ? slot : -1);
        }
        else if (type == 1 && arguments[1] is string mode && arguments[2] is string banner)
        {
            PvpBanner.Show(mode, banner);
        }
    }
}
