using System;
using Photon.Realtime;

// Stand-in for VoidManager's mod messages: a message class is registered by its identifier and
// receives the arguments that another client sent it, delivered through the Photon stand-in.
namespace VoidManager.ModMessages
{
    /// <summary>A message handler that mods subclass; Handle runs on the receivers.</summary>
    public abstract class ModMessage
    {
        public abstract void Handle(object[] arguments, Player sender);

        public static string GetIdentifier(Type type) => type.Namespace + "." + type.Name;

        public static void Send(string modGUID, string messageHandlerIdentifier, ReceiverGroup receiverGroup, object[] arguments, bool reliable = false)
            => Registry.Deliver(modGUID, messageHandlerIdentifier, Photon.Pun.PhotonNetwork.Receivers(receiverGroup), arguments);

        public static void Send(string modGUID, string messageHandlerIdentifier, Player player, object[] arguments, bool reliable = false)
            => Registry.Deliver(modGUID, messageHandlerIdentifier, new[] { player }, arguments);

        public static void Send(string modGUID, string messageHandlerIdentifier, Player[] players, object[] arguments, bool reliable = false)
            => Registry.Deliver(modGUID, messageHandlerIdentifier, players, arguments);
    }
}
