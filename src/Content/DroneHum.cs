/*
 * Chooses and plays a positional hum for each drone and shapes it by the drone's speed and the
 * listener's distance. Start first tries the sentry-hover loop through ShotEffects; only when that
 * fails does it call Find, which resolves one event reference and caches it in static fields
 * shared by every drone. Update measures speed from position changes each frame and maps it to
 * pitch, volume and, for the engine event, two FMOD parameters. OnDestroy stops whichever sound
 * was started and frees the event instance.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using HarmonyLib;
using UnityEngine;

namespace VoidGuns.Content
{
    // The drone's hum. The sentry-hover loop is used when it can be started; otherwise an
    // engine event is looked for, in this order:
    //   1. the event named in the HumEvent setting
    //   2. the ship's engine emitter
    //   3. any emitter on the ship whose event path mentions an engine
    //   4. the engine events in the game's FMOD banks, ranked by name, one-shots refused
    internal sealed class DroneHum : MonoBehaviour
    {
        /// <summary>
        /// Set after the first search; with hum and searchedFor it forms a cache shared by all
        /// drones.
        /// </summary>
        static bool searched;
        static EventReference hum;
        /// <summary>
        /// The ship the last search ran against, so a failed search is retried once the player ship
        /// changes.
        /// </summary>
        static UnityEngine.Object searchedFor;

        /// <summary>
        /// Stays default and invalid when the hover loop is used, which is how Update tells the two
        /// modes apart.
        /// </summary>
        FMOD.Studio.EventInstance instance;
        FMOD.Channel hover;
        bool usingHover;
        Vector3 lastPosition;
        float speed;
        // Tracked here rather than read back from FMOD.
        float pitch;
        static bool Find()
        {
            var ship = CG.Game.ClientGame.Current?.PlayerShip;
            // Returns the cached answer when a hum was already found, or when the last search
            // failed for this same ship. Casting to object compares references, so Unity's
            // overloaded equality plays no part.
            if (searched && (!hum.IsNull || (object)searchedFor == (object)ship)) return !hum.IsNull;
            searched = true; searchedFor = ship;
            // Cleared so a retry doesn't keep a reference from an earlier attempt.
            hum = default;
            string path = null;

            // 1. The event named in the settings.
            string configured = Plugin.DroneHumEvent.Value?.Trim();
            if (!string.IsNullOrEmpty(configured) && TryEvent(configured, out hum)) path = "HumEvent setting";

            if (hum.IsNull && ship != null)
            {
                // 2. The ship's engine emitter, then 3. any engine emitter on the ship.
                var movement = ship.Transform.GetComponentInChildren<PlayerShipMovementAudio>(true);
                // Traverse reads the private engineMoveAudio field of the game's ship-audio
                // component.
                var engine = movement != null ? Traverse.Create(movement).Field("engineMoveAudio").GetValue<StudioEventEmitter>() : null;

                if (engine != null && !engine.EventReference.IsNull) { hum = engine.EventReference; path = "ship engine"; }
                else foreach (var e in ship.Transform.GetComponentsInChildren<StudioEventEmitter>(true))
                    if (e != null && !e.EventReference.IsNull && PathOf(e.EventReference).ToLowerInvariant().Contains("engine"))
                    { hum = e.EventReference; path = "ship engine emitter"; break; }
            }

            // 4. Nothing on the ship: rank the engine events in the game's own FMOD banks.
            if (hum.IsNull)
            {
                // Every engine event seen, one-shots and filtered names included, collected only
                // for the log line below.
                var tried = new List<string>();
                string pick = null;
                int best = 0;
                if (FMODUnity.RuntimeManager.StudioSystem.getBankList(out var banks) == FMOD.RESULT.OK)
                    foreach (var bank in banks)
                        if (bank.getEventList(out var events) == FMOD.RESULT.OK)
                            foreach (var ev in events)
                                if (ev.getPath(out var evPath) == FMOD.RESULT.OK && !string.IsNullOrEmpty(evPath) &&
                                    evPath.StartsWith("event:/", StringComparison.Ordinal))
                        {
                            string lower = evPath.ToLowerInvariant();
                            if (!lower.Contains("engine")) continue;

                            // If isOneshot itself fails, the event is treated as looping.
                            bool oneShot = ev.isOneshot(out bool os) == FMOD.RESULT.OK && os;
                            tried.Add(oneShot ? evPath + " (one-shot)" : evPath);
                            if (oneShot) continue;
                            if (lower.Contains("/ui") || lower.Contains("voice") || lower.Contains("explo") ||
                                lower.Contains("damage") || lower.Contains("break") || lower.Contains("start") ||
                                lower.Contains("stop") || lower.Contains("sync") || lower.Contains("ability") ||
                                lower.Contains("ambience") || lower.Contains("spin")) continue;

                            // Names are ranked by keyword. For "event:/ship/enginemoving_loop": 1
                            // + 10 (enginemoving) + 4 (ship) + 2 (mov, loop) = 17. Since best
                            // starts at 0 and the test is strict, every surviving event can win
                            // and ties keep the first one found.
                            int score = 1 +
                                (lower.Contains("enginemoving") ? 10 : 0) +
                                (lower.Contains("ship") ? 4 : 0) +
                                ((lower.Contains("mov") || lower.Contains("loop") || lower.Contains("hum")) ? 2 : 0) +
                                (lower.Contains("idle") ? 1 : 0);
                            if (score > best) { best = score; pick = evPath; }
                        }

                Plugin.Log.LogInfo("Eye Drone hum candidates (" + tried.Count + "): " + string.Join(", ", tried));
                if (pick != null && TryEvent(pick, out hum)) path = "game engine sound";
            }

            if (hum.IsNull)
            {
                Plugin.Log.LogWarning("Eye Drone hum: no sound found; drones are silent (set [Eye Drone] HumEvent to an FMOD event path)");
                return false;
            }
            Plugin.Log.LogInfo("Eye Drone hum (" + path + "): " + PathOf(hum));
            return true;
        }

        /// <summary>
        /// Turns an event path into a GUID-only reference; a lookup that throws is logged and
        /// reported as false.
        /// </summary>
        static bool TryEvent(string path, out EventReference reference)
        {
            reference = default;
            try
            {
                var description = FMODUnity.RuntimeManager.GetEventDescription(path);
                if (description.isValid() && description.getID(out var guid) == FMOD.RESULT.OK)
                {
                    reference = new EventReference { Guid = guid };
                    return true;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Eye Drone hum: event " + path + " not found (" + ex.Message + ")"); }
            return false;
        }

        static string PathOf(EventReference reference)
        {
            // Used for logging; falls back to the GUID text when the path can't be read.
            try { return FMODUnity.RuntimeManager.GetEventDescription(reference).getPath(out string p) == FMOD.RESULT.OK ? p : reference.Guid.ToString(); }
            catch { return reference.Guid.ToString(); }
        }

        void Start()
        {
            lastPosition = transform.position;

            // Prefer the sentry-hover loop; the engine event is the fallback.
            if (ShotEffects.StartLoop("sentryhover", out hover)) { usingHover = true; return; }

            if (!Find()) return;
            // Volume starts at 0 so nothing is heard before Update has set a distance-based level.
            instance = FMODUnity.RuntimeManager.CreateInstance(hum);
            FMODUnity.RuntimeManager.AttachInstanceToGameObject(instance, transform, false);
            pitch = Plugin.DroneHumPitch.Value;
            instance.setPitch(pitch);
            instance.setVolume(0f);
            instance.start();
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // A zero frame time, for example while paused, would divide by zero in the speed
            // estimate.
            if ((!usingHover && !instance.isValid()) || dt <= 0f) return;

            float rate = (transform.position - lastPosition).magnitude / dt;
            lastPosition = transform.position;
            // Frame-rate independent smoothing with a 0.25 s time constant: at 60 fps (dt about
            // 0.0167) each frame moves speed about 6.4% of the way toward the measured rate.
            speed = Mathf.Lerp(speed, rate, 1f - Mathf.Exp(-4f * dt));
            // Speed as a fraction of the configured drone speed, floored at 0.5 to avoid dividing
            // by tiny values: with DroneSpeed 4 and speed 2, run is 0.5.
            float run = Mathf.Clamp01(speed / Mathf.Max(0.5f, Plugin.DroneSpeed.Value));

            // On the hover loop only pitch and volume follow the drone.
            if (usingHover)
            {
                // In hover mode pitch is never set in Start, so it starts at 0 and is treated as
                // 1; it then glides toward 1.0 to 1.3 by at most 0.8 per second.
                pitch = Mathf.MoveTowards(pitch <= 0f ? 1f : pitch, 1f + 0.3f * run, dt * 0.8f);
                hover.setPitch(pitch);
                hover.setVolume(Plugin.Volume.Value * Plugin.DroneHumVolume.Value * HearingLevel());
                return;
            }

            // Speed drives the same parameters the ship's own movement uses, so the sound ramps
            // with the drone instead of switching between two flat levels.
            float intended = Plugin.DroneHumPitch.Value * (1f + 0.3f * run);
            // Pitch changes by at most 1.5 per second, so a sudden stop doesn't snap the sound.
            pitch = Mathf.MoveTowards(pitch, intended, dt * 1.5f);
            instance.setPitch(pitch);
            // At run 0.5 this gives HelmHorizontalSpeed 90 and HelmHorizontalIncrease 0.45.
            instance.setParameterByName("HelmHorizontalSpeed", Mathf.Lerp(40f, 140f, run));
            instance.setParameterByName("HelmHorizontalIncrease", 0.2f + 0.5f * run);
            instance.setVolume(Plugin.DroneHumVolume.Value * HearingLevel());
        }

        // Fades with the camera's distance; a player carrying the jetpack hears it farther off
        // and louder.
        float HearingLevel()
        {
            var local = CG.Game.Player.LocalPlayer.Instance;
            bool suitLit = local != null && local.HasJetpack;
            float distance = Camera.main != null ? Vector3.Distance(Camera.main.transform.position, transform.position) : 0f;

            // Full level within 3 units of the camera, silent at range. With range 20 and distance
            // 11.5, near is 0.5 and the level is 0.25; with the jetpack the range becomes 30, near
            // is about 0.69 and the level about 0.57 times the suit boost. With no main camera the
            // distance counts as 0, so the level is full.
            float range = Mathf.Max(4f, Plugin.DroneHumRange.Value) * (suitLit ? 1.5f : 1f);
            float near = 1f - Mathf.Clamp01((distance - 3f) / (range - 3f));
            return suitLit ? Plugin.DroneHumSuitBoost.Value * near * Mathf.Sqrt(near) : near * near;
        }

        void OnDestroy()
        {
            // Only the hover channel is stopped here; the engine instance is also released and its
            // handle cleared so it isn't reused.
            if (usingHover) hover.stop();
            if (instance.isValid())
            {
                instance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                instance.release();
                instance.clearHandle();
            }
        }
    }
}
