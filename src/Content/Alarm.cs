/*
 * Plays the encounter alarm through FMOD. On first use, Find scans every event on the loaded banks
 * and keeps those that match the configured path, or that contain "alarm" when no path is set. It
 * ranks them and caches the winner's GUID and one-shot flag. Play then starts an instance at alarm
 * volume times master volume. If Find reports nothing, it plays the bundled warning click instead.
 */
using System;
using System.Collections.Generic;
using FMOD.Studio;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using RuntimeAssets;
using Object = UnityEngine.Object;

namespace VoidGuns.Content
{
    /// <summary>Encounter alarm: the game's own alarm event, found on the loaded FMOD banks; a
    /// configured event path overrides the search. If none is found, the mod's own warning
    /// click is played instead.</summary>
    internal static class Alarm
    {
        /// <summary>
        /// Set at the start of the first Find, so the bank scan runs once and every later call
        /// returns the cached result.
        /// </summary>
        private static bool searched;
        /// <summary>
        /// Stays a null reference (IsNull) until the scan picks an event, and Find's return value
        /// rests on that.
        /// </summary>
        private static FMODUnity.EventReference alarm;
        private static bool oneShot;

        /// <summary>Play the alarm once, right away.</summary>
        public static void Play()
        {
            if (Find())
            {
                var instance = FMODUnity.RuntimeManager.CreateInstance(alarm);
                if (!instance.isValid()) return;
                instance.setVolume(Plugin.AlarmVolume.Value * Plugin.Volume.Value);
                instance.start();
                // A one-shot is released at once and plays to its end. Any other event is given to
                // a FadeOut helper with a 2-second duration, whose callback stops it (allowing
                // fade-out) and releases it once progress reaches 1.
                if (oneShot) instance.release();
                else { var stopper = new GameObject("VoidGuns_AlarmStop"); var fade = stopper.AddComponent<FadeOut>(); fade.Init(2f, t => { if (t >= 1f) { instance.stop(STOP_MODE.ALLOWFADEOUT); instance.release(); } }); }
            }
            else ShotEffects.PlayLocal("low-power-warning-click", 0.9f);
        }

        private static bool Find()
        {
            if (searched) return !alarm.IsNull;
            searched = true;
            // Configured override wins; otherwise the most alarm-like event on the loaded banks.
            string pick = Plugin.AlarmEvent.Value?.Trim();
            var all = new List<string>();
            string best = null; int bestScore = -1;
            if (FMODUnity.RuntimeManager.StudioSystem.getBankList(out var banks) == FMOD.RESULT.OK)
                foreach (var bank in banks)
                    if (bank.getEventList(out var events) == FMOD.RESULT.OK)
                        foreach (var ev in events)
                        {
                            if (ev.getPath(out var path) != FMOD.RESULT.OK || string.IsNullOrEmpty(path) || !path.StartsWith("event:/")) continue;
                            string p = path.ToLowerInvariant();
                            // An override needs an exact, case-sensitive match on the full path.
                            // Without one, any path containing "alarm" in any case qualifies.
                            if (!string.IsNullOrEmpty(pick) ? path != pick : !p.Contains("alarm")) continue;
                            bool shot = ev.isOneshot(out bool one) == FMOD.RESULT.OK && one;
                            all.Add(path + (shot ? " (one-shot)" : ""));
                            // Ranking: hostile-sounding names count most, then one-shots, then
                            // warning or alert names.
                            int score = (shot ? 2 : 0) + (p.Contains("intruder") || p.Contains("boarding") || p.Contains("enemy") || p.Contains("hostile") ? 4 : 0)
                                + (p.Contains("warning") || p.Contains("alert") ? 1 : 0);
                            // Example: a one-shot "event:/x/intruder_alarm" scores 2 + 4 = 6, and
                            // a looping "event:/x/warning_alarm" scores 1. The comparison is
                            // strict, so on a tie the first event seen stays. An event whose GUID
                            // can't be read is listed but never chosen.
                            if (score > bestScore && ev.getID(out var id) == FMOD.RESULT.OK)
                            { bestScore = score; best = path; alarm = new FMODUnity.EventReference { Guid = id }; oneShot = shot; }
                        }
            Plugin.Log.LogInfo("Encounter alarm candidates (" + all.Count + "): " + string.Join(", ", all));
            Plugin.Log.LogInfo(best != null ? "Encounter alarm: " + best : "Encounter alarm: none found; using the bundled warning click");
            return !alarm.IsNull;
        }
    }
}
