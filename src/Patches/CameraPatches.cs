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
    // Runs the gun arms' pass once the camera has updated.
    [HarmonyPatch(typeof(CameraController), "LateUpdate")]
    internal static class CameraLateUpdatePatch
    {
        /// <summary>
        /// Runs after the camera has placed itself, so the arms can follow the final view.
        /// </summary>
        static void Postfix() => GunArms.AfterCamera();
    }

    // Runs the gun arms' pass once the character IK has updated.
    [HarmonyPatch(typeof(Opsive.UltimateCharacterController.Character.CharacterIK), "LateUpdate")]
    internal static class CharacterIKLateUpdatePatch
    {
        /// <summary>
        /// Runs after IK has posed the character, so the arms pass works on the solved pose.
        /// </summary>
        static void Postfix(CharacterIK __instance) => GunArms.AfterCharacterIK(__instance);
    }
}
