using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace VoidGuns.Content
{
    internal static partial class AfterLateUpdate
    {
        /// <summary>True while the gun pass has run within the last couple of frames.</summary>
        public static bool Running => LastRunFrame >= Time.frameCount - 2;

        // Inserts the gun pass into the player loop once.
        public static void Ensure()
        {
            // Unity's player loop is a struct tree: edits are made to a copy, which must be
            // written back with SetPlayerLoop.
            var loop = PlayerLoop.GetCurrentPlayerLoop();
            if (loop.subSystemList == null) return;
            for (int i = 0; i < loop.subSystemList.Length; i++)
            {
                if (loop.subSystemList[i].type != typeof(PreLateUpdate)) continue;
                var subs = new List<PlayerLoopSystem>(loop.subSystemList[i].subSystemList ?? new PlayerLoopSystem[0]);
                // The Marker type tags the inserted system, so calling this again does nothing.
                if (subs.Exists(s => s.type == typeof(Marker))) return;

                // After every LateUpdate has run, but still inside PreLateUpdate and so before rendering.
                int lateUpdate = subs.FindIndex(s => s.type == typeof(PreLateUpdate.ScriptRunBehaviourLateUpdate));
                // If the game's LateUpdate step is missing, the pass goes at the end of
                // PreLateUpdate instead.
                subs.Insert(lateUpdate >= 0 ? lateUpdate + 1 : subs.Count,
                    new PlayerLoopSystem { type = typeof(Marker), updateDelegate = Run });
                loop.subSystemList[i].subSystemList = subs.ToArray();
                PlayerLoop.SetPlayerLoop(loop);
                Plugin.Log.LogInfo("Added the gun pass to the frame loop (" + (lateUpdate >= 0 ? "after LateUpdate" : "at the end of PreLateUpdate") + ")");
                return;
            }
        }

        /// <summary>
        /// Each step is guarded on its own, so one failing camera edit does not skip the later
        /// ones.
        /// </summary>
        private static void Run()
        {
            // Recorded before the pass, so Running stays true even when the pass throws.
            LastRunFrame = Time.frameCount;
            try { GunArms.FinalPass(); }
            catch (Exception e) { Plugin.Log.LogError($"Gun pass failed: {e}"); }
            try { PvpEnd.ApplyCamera(); } catch (Exception e) { Plugin.Log.LogError($"PvP end camera failed: {e}"); }
            try { PvpBomb.ApplySpectate(); } catch (Exception e) { Plugin.Log.LogError($"PvP spectate camera failed: {e}"); }
            // Last of the camera edits, so the scope's framing is final.
            try { ScopeView.Apply(); } catch (Exception e) { Plugin.Log.LogError($"Scope view failed: {e}"); }
        }

        /// <summary>
        /// Starts at -10 so Running is false until the first run; frameCount minus 2 cannot reach
        /// it.
        /// </summary>
        public static int LastRunFrame = -10;

        /// <summary>The type of the inserted player-loop system.</summary>
        private struct Marker { }
    }
}
