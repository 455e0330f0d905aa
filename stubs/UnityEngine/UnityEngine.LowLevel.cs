/*
 * One player loop tree is held here and copied deeply on each get and set, so callers' arrays
 * never alias the stored one; the default tree has seven phases with only a few named steps, far
 * fewer than Unity's.
 */
using System;

// Stand-in for the Unity engine's player loop API: a tree of systems that the frame loop
// (EngineLoop) walks each frame, running the engine's own steps and any inserted updateDelegate.
namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;

        public delegate void UpdateFunction();
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem current = DefaultLoop();

        public static PlayerLoopSystem GetDefaultPlayerLoop() => DefaultLoop();
        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(current);
        public static void SetPlayerLoop(PlayerLoopSystem loop) { current = Copy(loop); }

        internal static PlayerLoopSystem Current => current;

        private static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            if (s.subSystemList != null)
            {
                var subs = new PlayerLoopSystem[s.subSystemList.Length];
                for (int i = 0; i < subs.Length; i++) subs[i] = Copy(s.subSystemList[i]);
                s.subSystemList = subs;
            }
            return s;
        }

        private static PlayerLoopSystem Sys(Type type, params Type[] subs)
        {
            var s = new PlayerLoopSystem { type = type, subSystemList = new PlayerLoopSystem[subs.Length] };
            for (int i = 0; i < subs.Length; i++) s.subSystemList[i] = new PlayerLoopSystem { type = subs[i] };
            return s;
        }

        private static PlayerLoopSystem DefaultLoop() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Sys(typeof(global::UnityEngine.PlayerLoop.Initialization)),
                Sys(typeof(global::UnityEngine.PlayerLoop.EarlyUpdate)),
                Sys(typeof(global::UnityEngine.PlayerLoop.FixedUpdate), typeof(global::UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate)),
                Sys(typeof(global::UnityEngine.PlayerLoop.PreUpdate)),
                Sys(typeof(global::UnityEngine.PlayerLoop.Update), typeof(global::UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), typeof(global::UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)),
                Sys(typeof(global::UnityEngine.PlayerLoop.PreLateUpdate), typeof(global::UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                Sys(typeof(global::UnityEngine.PlayerLoop.PostLateUpdate), typeof(global::UnityEngine.PlayerLoop.PostLateUpdate.PlayerUpdateCanvases), typeof(global::UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering)),
            },
        };
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { }
    public struct EarlyUpdate { }
    public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } }
    public struct PreUpdate { }
    public struct Update { public struct ScriptRunBehaviourUpdate { } public struct ScriptRunDelayedDynamicFrameRate { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate { public struct PlayerUpdateCanvases { } public struct FinishFrameRendering { } }
}
