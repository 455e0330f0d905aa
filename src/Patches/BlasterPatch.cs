/*
 * Harmony prefixes on CarryableInteract where returning false skips the game's method.
 * HoldingBlaster checks whether the local player's payload carries a Blaster. While it does,
 * starting an interaction with a Grabbable is skipped, and so are both halves of the throw.
 */
using CG.Client.Player.Interactions;
using CG.Client.Ship.Interactions;
using CG.Game.Player;
using CG.Objects;
using CG.Ship.Hull;
using HarmonyLib;
using Opsive.UltimateCharacterController.Camera;
using Opsive.UltimateCharacterController.Character;
using RuntimeAssets;
using UnityEngine;
using Quaternion = UnityEngine.Quaternion;
using VoidGuns.Content;

namespace VoidGuns.Patches
{
    // While a blaster is held, grabbing another grabbable is blocked.
    [HarmonyPatch(typeof(CarryableInteract), nameof(CarryableInteract.StartInteraction))]
    internal static class BlasterInteractPatch
    {
        /// <summary>
        /// Other interactables still go through. Grabbables are blocked only while a blaster is
        /// held.
        /// </summary>
        static bool Prefix(AbstractInteractable interactable)
            => !HoldingBlaster() || !(interactable is Grabbable);

        internal static bool HoldingBlaster()
        {
            var p = LocalPlayer.Instance;
            // Null player or empty payload counts as not holding a blaster.
            return p != null && p.Payload != null && p.Payload.GetComponent<Blaster>() != null;
        }
    }

    /// <summary>The held blaster can't be thrown; block the game's carryable throw.</summary>
    [HarmonyPatch(typeof(CarryableInteract), nameof(CarryableInteract.StartThrow))]
    internal static class BlasterNoThrowStartPatch
    {
        static bool Prefix() => !BlasterInteractPatch.HoldingBlaster();
    }

    /// <summary>
    /// EndThrow is skipped under the same test as StartThrow.
    /// </summary>
    [HarmonyPatch(typeof(CarryableInteract), nameof(CarryableInteract.EndThrow))]
    internal static class BlasterNoThrowEndPatch
    {
        static bool Prefix() => !BlasterInteractPatch.HoldingBlaster();
    }

}
