using CG.Client.Audio;
using UnityEngine;

namespace VoidGuns.Content
{
    // The match's end screen: tally music and a camera turning around the
    // arena, until the session ends.
    internal static class PvpEnd
    {
        private static bool active;
        private static float startedAt;
        private static Music music;
        private static GUIStyle titleStyle;
        private static GUIStyle cell;
        private static GUIStyle cellBold;
        private static GUIStyle footer;

        public static bool Active => active;

        public static void Begin()
        {
            if (active) return;
            active = true;
            startedAt = Time.unscaledTime;
            // Nothing to do after the match, and it must not leak into the next
            // session's arena.
            PvpMaps.RemoveJetpack();
            // Nobody is fighting now.
            Holster.DiscardHeld("match over");
            try
            {
                music = MusicController.Instance != null
                    ? MusicController.Instance.TallyScreenPositive : null;
                music?.Play();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("PvP: end music: " + e.Message);
            }
            Plugin.Log.LogInfo("PvP: end screen");
        }

        public static void Stop()
        {
            if (!active) return;
            active = false;
            try { music?.Stop(); } catch { }
            music = null;
        }

        // The camera turns slowly around the room. It keeps moving for as long
        // as the screen is up.
        private static readonly Vector3[] Angles =
        {
            new Vector3(1f, 0.35f, 0.6f), new Vector3(-0.8f, 0.5f, 0.9f),
            new Vector3(-1f, -0.2f, -0.5f), new Vector3(0.6f, 0.8f, -1f),
            new Vector3(0.2f, -0.45f, 1f), new Vector3(-0.3f, 0.25f, -1f),
        };

        public static void ApplyCamera()
        {
            if (!active) return;
            var cam = Camera.main;
            var t = PvpMaps.ArenaTransform;
            if (cam == null || t == null) return;
            var box = PvpWalls.Box;
            // The middle of the walls' box, or the arena's origin without one.
            var target = t.TransformPoint(box.size.sqrMagnitude > 1f ? box.center : Vector3.zero);
            float dist = Mathf.Max(80f, box.extents.magnitude * 0.75f);
            float p = Time.unscaledTime - startedAt;
            int seg = (int)(p / 5f);
            float u = (p % 5f) / 5f;
            Vector3 dir = Angles[seg % Angles.Length].normalized;
            dir = Quaternion.AngleAxis(Mathf.Lerp(-6f, 6f, u), t.up) * (t.rotation * dir);
            Vector3 pos = target + dir * dist * Mathf.Lerp(1.05f, 0.95f, u);
            cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(target - pos, t.up));
        }
    }
}
