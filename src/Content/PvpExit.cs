using CG.Game;
using CG.Game.Player;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ToolClasses;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace VoidGuns.Content
{
    internal static class PvpExit
    {
        public static bool Leaving;

        /// <summary>However the match ends (death, stairs, slipping away), mark it as a departure:
        /// no rewards, just home. The hub load threads through the level-transition screen itself.</summary>
        [HarmonyPatch(typeof(GSEndSession), nameof(GSEndSession.OnEnter))]
        private static class EndSessionPatch
        {
            private static void Prefix()
            {
                // Set only while a PvP match and a session both exist; the later scene patch reads
                // it and clears it.
                Leaving = PvpMatch.Match != null && GameSessionManager.ActiveSession != null;
                if (Leaving)
                {
                    GameSessionManager.ActiveSession.GiveRewards = false;
                    Plugin.Log.LogInfo("PvP: leaving the match: no rewards, straight to the hub");
                }
            }
        }

        /// <summary>The end-session scene loads the results-screen scene; for a departure, jump
        /// straight to the level-transition screen instead so the hub lobby bar carries the
        /// leaving player over. Only the host who ended the match loads the hub; everyone else
        /// rides along in the transition and arrives when the host does.</summary>
        [HarmonyPatch(typeof(GSEndSession), "OnSceneLoaded")]
        private static class LoadingScreenPatch
        {
            private static bool Prefix(GSEndSession __instance, Scene scene)
            {
                // Only a departure reaching the loading-screen scene is handled here; any other
                // scene runs the normal end-session code.
                if (!Leaving || scene.buildIndex != CloneStarConstants.LoadingScreenSceneIndex)
                    return true;
                Leaving = false;
                // Unsubscribes the original handler so it does not run again on later scene loads.
                SceneManager.sceneLoaded -= AccessTools.MethodDelegate<UnityAction<Scene, LoadSceneMode>>(
                    AccessTools.Method(typeof(GSEndSession), "OnSceneLoaded"), __instance, true);
                // With no room, this client counts as the host and loads the hub itself.
                var host = PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
                // A non-host that has already moved on to another state leaves things alone.
                if (!host && GameStateMachine.Instance.CurrentState is not GSEndSession)
                    return false;
                GameSessionLoadPromise.UnloadGameSessionScene();
                if (LocalPlayer.Instance != null) Object.Destroy(LocalPlayer.Instance.gameObject);
                if (!host)
                {
                    Plugin.Log.LogInfo("PvP: waiting for the host's hub (no tally screen)");
                    return false;
                }
                GameSessionManager.Instance.SetNextGameSession(GameSessionLoadPromise.LoadLobbyData());
                // The loading-screen scene is unloaded before the state change so that the loading
                // state can show it again fresh.
                SceneManager.UnloadSceneAsync(CloneStarConstants.LoadingScreenSceneIndex);
                GameStateMachine.Instance.ChangeState<GSLoadingGame>(); // shows the screen, then the hub
                Plugin.Log.LogInfo("PvP: back to the hub (no tally screen)");
                return false;
            }
        }

        /// <summary>No rewards from a duel, dead or alive.</summary>
        [HarmonyPatch(typeof(CG.Profile.PlayerRewardsCollection), nameof(CG.Profile.PlayerRewardsCollection.AddItem))]
        private static class NoRewardsPatch
        {
            private static bool Prefix(CG.Rewards.RewardModel reward)
            {
                // Also blocks while Leaving is set, which covers rewards given after the match
                // reference is gone.
                if (PvpMatch.Match == null && !Leaving) return true;
                Plugin.Log.LogInfo($"PvP: reward skipped ({reward?.Quantity} of {reward?.Guid})");
                return false;
            }
        }
    }
}
