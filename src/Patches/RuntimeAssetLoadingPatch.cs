/*
 * The postfix swaps the Initialize coroutine for a wrapper. The wrapper runs the game's loading to
 * completion before registering the gun and the charger station. Registration sits in two try
 * blocks, so a gun failure is logged without stopping the charger.
 */
using CG.Client.Player.Interactions;
using CG.Game.Player;
using CG.Objects;
using CG.Ship.Hull;
using HarmonyLib;
using Opsive.UltimateCharacterController.Camera;
using Opsive.UltimateCharacterController.Character;
using RuntimeAssets;
using System.Collections;
using UnityEngine;
using Quaternion = UnityEngine.Quaternion;
using VoidGuns.Content;

namespace VoidGuns.Patches
{
    // Registers the mod's assets once the game's own runtime asset loading has finished.
    [HarmonyPatch(typeof(RuntimeAssetLoadingService), nameof(RuntimeAssetLoadingService.Initialize))]
    internal static class RuntimeAssetLoadingPatch
    {
        static void Postfix(ref IEnumerator __result) => __result = RunThenRegister(__result);

        /// <summary>
        /// Yielding each Current passes the original's waits through unchanged, so timing stays the
        /// same.
        /// </summary>
        static IEnumerator RunThenRegister(IEnumerator original)
        {
            while (original.MoveNext()) yield return original.Current;
            try { GunAssets.Register(); }
            catch (System.Exception e) { Plugin.Log.LogError($"Failed to register the {GunAssets.PointBlasterName}: {e}"); }
            // Charger registration and the loot mirror share one try block, so if Register throws,
            // MirrorEndlessRewards is skipped.
            try
            {
                GunCharger.Register();
                GunsLoot.MirrorEndlessRewards();
            }
            catch (System.Exception e) { Plugin.Log.LogError($"Failed to register the {GunCharger.StationName}: {e}"); }
        }
    }
}
