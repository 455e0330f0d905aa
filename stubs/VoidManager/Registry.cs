using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VoidManager.Chat.Router;
using VoidManager.CustomGUI;
using VoidManager.ModMessages;
using PhotonPlayer = Photon.Realtime.Player;

// Stand-in for VoidManager's loader: what it registers from a plug-in assembly (the VoidPlugin,
// chat commands, mod messages and settings menus), the chat router and message delivery.
namespace VoidManager
{
    /// <summary>VoidManager's registry of mods and their parts.</summary>
    public static class Registry
    {
        public static readonly List<VoidPlugin> Plugins = new List<VoidPlugin>();
        public static readonly Dictionary<string, ChatCommand> Commands = new Dictionary<string, ChatCommand>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, ModMessage> Messages = new Dictionary<string, ModMessage>();
        public static readonly List<ModSettingsMenu> SettingsMenus = new List<ModSettingsMenu>();

        /// <summary>Messages sent to players who are not this client: (receiver, identifier, arguments).</summary>
        public static readonly List<(PhotonPlayer To, string Id, object[] Args)> Outbox = new List<(PhotonPlayer, string, object[])>();

        /// <summary>Lines shown in the chat (echoes and notifications).</summary>
        public static event Action<string> ChatShown;

        /// <summary>Registers every part that VoidManager looks for in a plug-in assembly.</summary>
        public static void Register(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null) != null))
            {
                if (typeof(VoidPlugin).IsAssignableFrom(type)) Plugins.Add((VoidPlugin)Create(type));
                else if (typeof(ChatCommand).IsAssignableFrom(type))
                {
                    var command = (ChatCommand)Create(type);
                    foreach (string alias in command.CommandAliases()) Commands[alias] = command;
                }
                else if (typeof(ModMessage).IsAssignableFrom(type)) Messages[ModMessage.GetIdentifier(type)] = (ModMessage)Create(type);
                else if (typeof(ModSettingsMenu).IsAssignableFrom(type))
                {
                    SettingsMenus.Add((ModSettingsMenu)Create(type));
                    SettingsWindow.Ensure();
                }
            }
        }

        private static object Create(Type type) => Activator.CreateInstance(type, true);

        /// <summary>A line said in chat: one beginning with "/" runs the command of its alias.</summary>
        public static bool Chat(string line)
        {
            if (line == null || !line.StartsWith("/")) { Show(line); return false; }
            string text = line.Substring(1);
            int space = text.IndexOf(' ');
            string alias = space < 0 ? text : text.Substring(0, space);
            if (!Commands.TryGetValue(alias, out ChatCommand command)) { Show("Unknown command: /" + alias); return false; }
            command.Execute(space < 0 ? string.Empty : text.Substring(space + 1));
            return true;
        }

        internal static void Show(string line)
        {
            Console.WriteLine("[chat] " + line);
            ChatShown?.Invoke(line);
        }

        /// <summary>Hands a message to its handler on this client, and records what leaves it for others.</summary>
        internal static void Deliver(string modGUID, string identifier, IEnumerable<PhotonPlayer> receivers, object[] arguments)
        {
            PhotonPlayer local = Photon.Pun.PhotonNetwork.LocalPlayer;
            foreach (PhotonPlayer to in receivers)
            {
                if (to == null) continue;
                if (to != local) { Outbox.Add((to, identifier, arguments)); continue; }
                if (Messages.TryGetValue(identifier, out ModMessage handler)) handler.Handle(arguments, local);
            }
        }

        /// <summary>A message from another player reaching this client, as Photon would hand it in.</summary>
        public static void Receive(string identifier, object[] arguments, PhotonPlayer sender)
        {
            if (Messages.TryGetValue(identifier, out ModMessage handler)) handler.Handle(arguments, sender);
        }
    }
}

namespace VoidManager.Utilities
{
    /// <summary>Text shown to the player: chat echoes and notifications.</summary>
    public static class Messaging
    {
        public static void Echo(string message, bool local = true) => Registry.Show(message);

        public static void Notification(string message, long duration = 2000, bool local = true) => Registry.Show("(notification) " + message);
    }
}
