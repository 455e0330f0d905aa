/*
 * Postfix that adjusts the game's answer on whether a socket accepts a carryable. Sockets under a
 * GunChargerModule take only blasters. Sockets under a CarryablesShelf also take blasters.
 */
using CG.Client.Player.Interactions;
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
    // A charger socket takes only guns; any shelf socket also takes guns.
    [HarmonyPatch(typeof(CarryablesSocket), nameof(CarryablesSocket.DoesAccept))]
    internal static class ShelfAcceptsGunsPatch
    {
        /// <summary>
        /// The charger rule replaces the result either way, rejecting non-guns even when the game
        /// accepted them.
        /// </summary>
        static void Postfix(CarryablesSocket __instance, CarryableObject carryable, ref bool __result)
        {
            // The charger's shelf accepts guns only.
            if (__instance.GetComponentInParent<GunChargerModule>() != null)
            { __result = carryable != null && carryable.GetComponent<Blaster>() != null; return; }
            // For ordinary shelves the result is only widened, never narrowed.
            if (!__result && carryable != null
                && carryable.GetComponent<Blaster>() != null
                && __instance.GetComponentInParent<CarryablesShelf>() != null)
            {
                __result = true;
            }
        }
    }
}
