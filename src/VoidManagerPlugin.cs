/*
 * Describes the mod to VoidManager.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VoidGuns.Content;
using VoidManager.Utilities;

namespace VoidGuns
{
    public class VoidManagerPlugin : VoidManager.VoidPlugin
    {
        /// <summary>
        /// Declares the mod to VoidManager's multiplayer checks as type All.
        /// </summary>
        public override VoidManager.MPModChecks.MultiplayerType MPType => VoidManager.MPModChecks.MultiplayerType.All;
        public override string Author => "NorteTra";
        public override string Description => "Craftable hand-held blasters for on-foot combat.";
    }
}
