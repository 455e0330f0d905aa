using System.Linq;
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
            // Both HostEnd and a received end call this. A repeat must not restart the music or
            // reset the camera's clock.
            if (active) return;
            active = true;
            // Unscaled time keeps the camera turning whatever Time.timeScale is set to.
            startedAt = Time.unscaledTime;
            // Nothing to do after the match, and it must not leak into the next
            // session's arena.
            PvpMaps.RemoveJetpack();
            // Nobody is fighting now.
            Holster.DiscardHeld("match over");
            // A failure to find or play the music is only logged, and the end screen still goes
            // up.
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
            // Stopping is best effort. The screen is already marked inactive either way.
            try { music?.Stop(); } catch { }
            music = null;
        }

        /// <summary>
        /// The final table, drawn alone while the end screen is up: the result, every player's
        /// kills, deaths and damage, and when the session goes back to the hub.
        /// </summary>
        public static void Draw()
        {
            // Layout and input events draw nothing; the whole table is drawn on Repaint alone.
            if (!active || Event.current.type != EventType.Repaint) return;
            // Sizes are laid out for 1080 lines and scaled. At 720 lines s is 0.667, so the 40 px
            // title becomes 27 px.
            float s = Screen.height / 1080f;
            // GUI.skin can only be read from OnGUI code, so the styles are made on the first draw.
            // Font sizes are set again every frame so a resolution change takes effect.
            if (titleStyle == null)
            {
                titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                cell = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft };
                cellBold = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
                footer = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
            }
            titleStyle.fontSize = Mathf.RoundToInt(40 * s);
            cell.fontSize = cellBold.fontSize = Mathf.RoundToInt(20 * s);
            footer.fontSize = Mathf.RoundToInt(16 * s);
            var prev = GUI.color;
            float w = 760 * s, rowH = 34 * s;
            float x = (Screen.width - w) / 2f, y = Screen.height * 0.2f;
            GUI.color = Color.white;
            GUI.Label(new Rect(x, y, w, 60 * s), PvpBomb.Headline() ?? "MATCH OVER", titleStyle);
            y += 70 * s;
            // Column starts are fractions of the table width. At s = 1, KILLS starts 418 px in.
            float[] col = { 0.04f, 0.55f, 0.70f, 0.85f };
            string[] headers = { "PLAYER", "KILLS", "DEATHS", "DAMAGE" };
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.DrawTexture(new Rect(x, y, w, rowH), Texture2D.whiteTexture);
            GUI.color = new Color(1f, 1f, 1f, 0.6f);
            for (int i = 0; i < headers.Length; i++) GUI.Label(new Rect(x + w * col[i], y, 160 * s, rowH), headers[i], cellBold);
            y += rowH + 2 * s;
            int rank = 0;
            // Most kills first, then fewer deaths, then more damage. The first row is taken as the
            // winner.
            foreach (var kv in PvpScore.Scores.OrderByDescending(p => p.Value.Kills).ThenBy(p => p.Value.Deaths).ThenByDescending(p => p.Value.Damage))
            {
                GUI.color = new Color(0f, 0f, 0f, rank % 2 == 0 ? 0.55f : 0.42f);
                GUI.DrawTexture(new Rect(x, y, w, rowH), Texture2D.whiteTexture);
                // The winner's row is gold.
                GUI.color = rank++ == 0 ? new Color(1f, 0.85f, 0.4f) : Color.white;
                string[] cells = { PvpScore.NameOf(kv.Key), kv.Value.Kills.ToString(), kv.Value.Deaths.ToString(), kv.Value.Damage.ToString() };
                for (int c = 0; c < cells.Length; c++) GUI.Label(new Rect(x + w * col[c], y, c == 0 ? w * 0.5f : 140 * s, rowH), cells[c], c == 0 ? cellBold : cell);
                y += rowH + 2 * s;
            }
            // The host ends the session 20 s after the match ended.
            int left = Mathf.Max(0, Mathf.CeilToInt((float)(PvpScore.EndedAt + 20 - PvpPhase.Now)));
            GUI.color = new Color(1f, 1f, 1f, 0.8f);
            GUI.Label(new Rect(x, y + 20 * s, w, 30 * s), $"Back to the hub in {left} s", footer);
            GUI.color = prev;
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
            // The camera stays at least 80 units out. A box whose extents have length 200 gives
            // 150.
            float dist = Mathf.Max(80f, box.extents.magnitude * 0.75f);
            float p = Time.unscaledTime - startedAt;
            // Each view lasts 5 s, and the six views repeat every 30 s. u runs from 0 to 1 inside
            // one view.
            int seg = (int)(p / 5f);
            float u = (p % 5f) / 5f;
            Vector3 dir = Angles[seg % Angles.Length].normalized;
            // The views are in arena space. Within a view the camera swings 12 degrees about the
            // arena's up and closes from 1.05 to 0.95 of dist, then cuts to the next view.
            dir = Quaternion.AngleAxis(Mathf.Lerp(-6f, 6f, u), t.up) * (t.rotation * dir);
            Vector3 pos = target + dir * dist * Mathf.Lerp(1.05f, 0.95f, u);
            cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(target - pos, t.up));
        }
    }
}
