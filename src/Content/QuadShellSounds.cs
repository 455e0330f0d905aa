/*
 * Plays the Quad Shell's footstep and leap sounds, using either a game FMOD event named by a
 * setting or a bundled sound file played through ShotEffects. Step and Leap each resolve their
 * configured path through TryEvent. TryEvent trims the path, looks it up once and caches the
 * result in a shared dictionary, with a failure stored as null, so a missing event is looked up
 * and warned about only once. The event route multiplies the volume by the global volume setting
 * here, while the fallback route leaves that to ShotEffects.
 */
using FMODUnity;
using UnityEngine;

namespace VoidGuns.Content;

/// <summary>
/// The Quad Shell's movement sounds: game FMOD events whose paths come from its settings.
/// Each falls back to the bundled sound when the event can't be found.
/// </summary>
internal static class QuadShellSounds
{
    private const float StepRange = 18f;
    /// <summary>
    /// Keyed by trimmed path; a null value means the lookup failed and is never retried.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, EventReference?> events = new();

    /// <summary>The little boot heel - one of the bundled leaper footsteps.</summary>
    public static void TrooperStep(Vector3 position, float volume) =>
        ShotEffects.PlayAt(ShotEffects.PickVariant("leaperstep", 5), position, volume, 30f, 0.8f * Random.Range(0.96f, 1.04f));

    /// <summary>One footstep, scaled by its loudness.</summary>
    public static void Step(Vector3 position, float loudness)
    {
        // With StepPitch at 1, the pitch falls between 1.222 and 1.378.
        float pitch = QuadShellSettings.StepPitch.Value * 1.3f * Random.Range(0.94f, 1.06f);
        float volume = QuadShellSettings.StepVolume.Value * loudness;
        // The fallback fades over StepRange with squared falloff and picks a footstep variant
        // different from the last one.
        if (TryEvent(QuadShellSettings.StepEvent.Value, out EventReference reference))
            GatlingShot.PlayEvent(reference, position, pitch, volume * Plugin.Volume.Value, 0f);
        else ShotEffects.PlayAt(ShotEffects.PickVariant("leaperstep", 5), position, volume, StepRange, pitch);
    }

    /// <summary>
    /// Only the event route uses length; the bundled fallback ignores it.
    /// </summary>
    public static void Leap(Vector3 position, float length)
    {
        float volume = QuadShellSettings.LeapVolume.Value;
        if (TryEvent(QuadShellSettings.LeapEvent.Value, out EventReference reference))
            GatlingShot.PlayEvent(reference, position, QuadShellSettings.LeapPitch.Value, volume * Plugin.Volume.Value, length);
        else ShotEffects.PlayAt("quadshell-leap", position, volume, 45f, QuadShellSettings.LeapPitch.Value);
    }

    private static bool TryEvent(string path, out EventReference reference)
    {
        reference = default;
        // Null or whitespace-only paths return false here without touching the cache.
        path = path?.Trim();
        if (string.IsNullOrEmpty(path))
            return false;
        if (!events.TryGetValue(path, out EventReference? cached))
        {
            try
            {
                cached = RuntimeManager.PathToEventReference(path);
                Plugin.Log.LogInfo("QuadShell sound: using the game event " + path);
            }
            catch (System.Exception)
            {
                Plugin.Log.LogWarning("QuadShell sound: no game event " + path + "; using the bundled sound");
                cached = null;
            }
            events[path] = cached;
        }
        if (cached == null)
            return false;
        reference = cached.Value;
        return true;
    }
}
