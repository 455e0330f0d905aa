using CG.Game.Player;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>
    /// A player who has just spawned can't be hurt until the time runs out or they fire,
    /// which ends it.
    /// </summary>
    internal static class PvpProtection
    {
        /// <summary>
        /// -1 keeps Active false until the first Start.
        /// </summary>
        static float until = -1f;
        static GUIStyle style;

        public static bool Active => PvpMaps.Active && Time.time < until;

        /// <summary>Protection for <paramref name="seconds"/>; <see cref="OnLocalShot"/> ends it early.</summary>
        public static void Start(float seconds)
        {
            // Negative seconds are treated as zero, which ends protection at once.
            until = Time.time + Mathf.Max(0f, seconds);
            Plugin.Log.LogInfo($"PvP: spawn protection for {seconds:0.#} s");
            Share(seconds);
        }

        /// <summary>The pilot firing gives the protection up, here and over the network.</summary>
        public static void OnLocalShot()
        {
            if (!Active) return;
            until = -1f;
            Share(0f);
        }

        static void Share(float seconds)
        {
            // The host, or an offline player, records its own state directly; others learn it from
            // the message.
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
                PvpScore.HostProtected(PvpScore.LocalActor, seconds);
            PvpScoreMessage.Protected(seconds);
        }

        public static void Draw()
        {
            // Hidden while the countdown shows, so the two overlays don't stack.
            if (!Active || PvpCountdown.Active || Event.current.type != EventType.Repaint) return;
            float scale = Screen.height / 1080f;
            if (style == null)
                style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            style.fontSize = Mathf.RoundToInt(17 * scale);
            var previous = GUI.color;
            var glow = Plugin.EnemyGlowColor.Value;
            var rect = new Rect(0, Screen.height * 0.5f + 95 * scale, Screen.width, 26 * scale);
            GUI.color = new Color(0, 0, 0, 0.7f);
            // The timer rounds up: 2.1 seconds left shows 3.
            GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), $"SPAWN PROTECTION  {Mathf.CeilToInt(until - Time.time)}", style);
            GUI.color = new Color(Mathf.Lerp(glow.r, 1, 0.4f), Mathf.Lerp(glow.g, 1, 0.4f), Mathf.Lerp(glow.b, 1, 0.4f), 0.95f);
            GUI.Label(rect, $"SPAWN PROTECTION  {Mathf.CeilToInt(until - Time.time)}", style);
            GUI.color = previous;
        }
    }

    /// <summary>The local pilot takes no hits while protected or once the match has ended.</summary>
    [HarmonyPatch(typeof(Player), "ApplyHitDamageInternal")]
    internal static class SpawnProtectionPatch
    {
        /// <summary>
        /// Returning false skips the hit; only the local player is shielded, while protected or
        /// after the match ends.
        /// </summary>
        static bool Prefix(Player __instance) =>
            (!PvpProtection.Active && !PvpScore.Ended) || !ReferenceEquals(__instance, LocalPlayer.Instance);
    }
}
