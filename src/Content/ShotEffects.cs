/*
 * Draws shot tracers, sparks and impact bursts as short-lived objects, and plays bundled sound
 * files through FMOD's core system. Play handles each shot: it draws a tracer, or lets
 * KineticRound do so for kinetic guns, adds a spark on a hit and picks a shot sound. Each visual
 * carries a FadeOut component, which shrinks or moves it every frame and destroys it at the end of
 * its life. Sounds are loaded once per name from the plugin's Audio folder and fade with distance
 * from the main camera to silence at their range. They play on the master channel group, which is
 * fetched on first use.
 */
using System.Collections.Generic;
using System.IO;
using FMOD;
using FMODUnity;
using UnityEngine;
using UnityEngine.Rendering;
using Channel = FMOD.Channel;

namespace VoidGuns.Content;

/// <summary>
/// Shot tracers (a streak from the muzzle to the impact), sparks, bursts and the bundled weapon sounds, played through FMOD
/// with their loudness falling off with the distance to the camera.
/// </summary>
internal static class ShotEffects
{
    /// <summary>
    /// An entry without a handle records a missing or failed file, so it is neither reloaded nor
    /// warned about again.
    /// </summary>
    private static readonly Dictionary<string, FMOD.Sound> Sounds = new();
    /// <summary>
    /// Kept apart from Sounds because these are created with looping mode.
    /// </summary>
    private static readonly Dictionary<string, FMOD.Sound> LoopSounds = new();
    private static Material boltMaterial;
    /// <summary>
    /// The tracer color last written into boltMaterial, compared to skip re-setting the colors.
    /// </summary>
    private static Color boltColor;
    private static ChannelGroup master;
    /// <summary>
    /// Last variant number per prefix; a prefix not yet seen reads as 0, which never matches a
    /// pick.
    /// </summary>
    private static readonly Dictionary<string, int> lastPicked = new();

    /// <summary>
    /// Divided by the gun's ShotSpeed: a speed of 2 gives 0.045 s, and speeds at or below 0.1 give
    /// 0.9 s.
    /// </summary>
    private const float BoltLife = 0.09f;
    private const float SparkLife = 0.15f;

    /// <summary>The default range a weapon sound carries.</summary>
    private const float HearingRange = 120f;

    public static void Play(Blaster blaster, Vector3 end, bool hit, bool local = false)
    {
        Vector3 start = blaster.Muzzle != null ? blaster.Muzzle.position : blaster.transform.position;
        Material mat = BoltMaterial();
        var frame = FrameOf(blaster.Holder);
        // For non-kinetic guns KineticRound is never called; for kinetic ones the bolt is drawn
        // only when KineticRound.Play returns false.
        if (!blaster.Def.Kinetic || !KineticRound.Play(start, end, frame, blaster.Def))          // Bolt
            Bolt(start, end, mat, frame, BoltLife / Mathf.Max(0.1f, blaster.Def.ShotSpeed));

        if (hit) Spark(end, mat, 0.1f, Vector3.zero, SparkLife, frame);

        // The gatling sound where it's enabled and plays, the bundled shot otherwise.
        string name = Plugin.GatlingSound.Value ? (GatlingShot.Play(start, blaster.Def) ? null : "blaster-rifle-shot-1") : "blaster-rifle-shot-1";
        // The local player's shots play at full source volume, others' at 0.85.
        if (name != null) PlaySound(name, start, local ? 1f : 0.85f);
    }

    /// <summary>
    /// An impact sound, with the impact volume and range from the settings.
    /// </summary>
    private static void PlayImpact(string name, Vector3 position, float volume)
    {
        // Impact range is at least 1, and impacts use squared falloff.
        PlaySound(name, position, volume * Plugin.ImpactVolume.Value, Mathf.Max(1f, Plugin.ImpactRange.Value), true);
    }

    private static Material BoltMaterial()
    {
        Color color = Plugin.TracerColor.Value;
        // The same material is returned until the tracer color setting changes.
        if (boltMaterial != null && boltColor == color) return boltMaterial;

        boltColor = color;
        if (boltMaterial == null)
        {
            boltMaterial = new Material(Shader.Find("HDRP/Unlit")) { name = "VoidGuns_Bolt", hideFlags = HideFlags.DontUnloadUnusedAsset };
        }
        boltMaterial.SetColor("_UnlitColor", color);
        boltMaterial.SetColor("_EmissiveColor", color * 8f);
        boltMaterial.SetFloat("_EmissiveExposureWeight", 0.6f);
        return boltMaterial;
    }

    private static Transform FrameOf(CG.Game.Player.Player shooter)
    {
        if (shooter == null) return null;
        // The player's Platform is preferred, with ZonedPlatform as the fallback.
        var platform = shooter.Platform != null ? shooter.Platform : shooter.ZonedPlatform;
        return platform != null ? platform.transform : null;
    }

    /// <summary>
    /// Effect following the spaceship - parent, then convert.
    /// </summary>
    private static void Bolt(Vector3 start, Vector3 end, Material material, Transform frame, float life)
    {
        var go = new GameObject("VoidGuns_Bolt");
        // The points become local to the platform, so the tracer moves with the ship after it is
        // drawn.
        if (frame != null) { go.transform.SetParent(frame, false); start = frame.InverseTransformPoint(start); end = frame.InverseTransformPoint(end); }
        var line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        // World-space positions only when there is no frame to follow.
        line.useWorldSpace = frame == null;
        line.positionCount = 2;
        line.SetPosition(0, start);
        line.SetPosition(1, end);
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        float width = Plugin.TracerWidth.Value;
        line.startWidth = width;
        line.endWidth = width * 0.6f;
        go.AddComponent<FadeOut>().Init(life, t =>
        {
            line.startWidth = width * (1f - t);
            line.endWidth = width * 0.6f * (1f - t);
            // At t = 0.5 the tail has reached the midpoint, so the streak shrinks toward the
            // impact.
            line.SetPosition(0, Vector3.Lerp(start, end, t)); // runs out as it fades: the bolt travels the whole way
        });
    }

    /// <summary>A weapon sound, with its source volume, where the weapon fired.</summary>
    public static void PlayAt(string name, Vector3 position, float volume)
    {
        PlaySound(name, position, volume, HearingRange);
    }

    /// <summary>A sound where the listener happens to be.</summary>
    public static void PlayLocal(string name, float volume)
    {
        Camera camera = Camera.main;
        // At the listener the distance is 0 and the gain is full; with no camera, PlaySound also
        // treats the distance as 0.
        PlaySound(name, camera != null ? camera.transform.position : Vector3.zero, volume, HearingRange);
    }

    public static void Impact(Vector3 point, Material material, bool onPlayer)
    {
        // Impacts are not parented to a ship frame, so they stay fixed in world space.
        Spark(point, material, onPlayer ? 0.45f : 0.3f, Vector3.zero, SparkLife);
        if (!onPlayer)
        {
            PlayImpact("ricochet-1", point, 0.8f);
        }
    }

    public static void Burst(Vector3 point, Color color)
    {
        // Each burst gets a material of its own in the given color.
        var material = new Material(Shader.Find("HDRP/Unlit")) { name = "VoidGuns_Burst" };
        material.SetColor("_UnlitColor", color);
        material.SetColor("_EmissiveColor", color * 8f);
        for (int i = 0; i < 10; i++)
        {
            var direction = Random.onUnitSphere;
            // Ten sparks start 0.2 units out along random directions and fly outward at 2 to 5
            // units per second.
            Spark(point + direction * 0.2f, material, 0.35f, direction * Random.Range(2f, 5f), 0.5f);
        }
        // A larger central flash that fades faster than the flying sparks.
        Spark(point, material, 1.2f, Vector3.zero, 0.25f);
        PlaySound("impact-hull-metal-1", point, 1f);
        PlaySound("ricochet-1", point, 0.7f);
    }

    private static void Spark(Vector3 point, Material material, float size, Vector3 velocity, float life, Transform frame = null)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = "VoidGuns_Spark";
        // Keeps the world position on parenting; the world position set below then holds relative
        // to the ship.
        if (frame != null) go.transform.SetParent(frame, true);                                  // follow the ship
        Object.Destroy(go.GetComponent<Collider>());
        var renderer = go.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        go.transform.position = point;
        go.transform.localScale = Vector3.one * size;
        go.AddComponent<FadeOut>().Init(life, t =>
        {
            go.transform.localScale = Vector3.one * size * (1f - t);
            // The velocity is in world units per second, applied frame by frame.
            go.transform.position += velocity * Time.deltaTime;
        });
    }

    public static void PlayAt(string name, Vector3 position, float volume, float range, float pitch)
    {
      // This overload always uses squared falloff.
      PlaySound(name, position, volume, range, true, pitch);
    }

    private static void PlaySound(string name, Vector3 position, float volume, float range = HearingRange, bool squared = false, float pitch = 1f)
    {
      PlaySound(name, position, volume, out var _, range, squared, pitch);
    }

    private static bool PlaySound(string name, Vector3 position, float volume, out Channel channel, float range = HearingRange, bool squared = false, float pitch = 1f)
    {
        channel = default;
        Camera camera = Camera.main;
        float distance = camera != null ? Vector3.Distance(camera.transform.position, position) : 0f;
        // With range 120 and distance 30, the gain is 0.75, or 0.5625 when squared; at or beyond
        // the range it is 0.
        float gain = Mathf.Clamp01(1f - distance / range);
        float v = Plugin.Volume.Value * volume * (squared ? gain * gain : gain);
        // Sounds too quiet to hear are skipped before their file is ever loaded.
        if (v <= 0.005f || !TryGetSound(name, out FMOD.Sound sound)) return false;
        if (!master.hasHandle()) RuntimeManager.CoreSystem.getMasterChannelGroup(out master);
        // Pitch is set only when it differs from 1.
        if (RuntimeManager.CoreSystem.playSound(sound, master, false, out channel) == RESULT.OK)
          { channel.setVolume(v); if (pitch != 1f) channel.setPitch(pitch); return true; }
        return false;
    }

    public static bool PlayAt(string name, Vector3 position, float volume, float range, float pitch, out Channel channel)
      => PlaySound(name, position, volume, out channel, range, squared: true, pitch);

    /// <summary>Whether the sound <paramref name="name"/> is on disk and loads - for callers falling back to another sound.</summary>
    public static bool HasSound(string name) => TryGetSound(name, out _);

    public static void StopSoon(Channel channel, float fade)
    {
        // The fade runs as a coroutine on the plugin instance.
        if (channel.hasHandle()) Plugin.Instance.StartCoroutine(FadeOut(channel, fade));
    }

    private static System.Collections.IEnumerator FadeOut(Channel channel, float fade)
    {
        // The fade starts from the channel's current volume.
        if (channel.getVolume(out float baseVolume) != RESULT.OK) yield break; // the channel stopped already
        // Unscaled time, so the fade still runs when Time.timeScale is 0.
        for (float t = 0; t < fade; t += Time.unscaledDeltaTime)
        {
            // A failed set means the channel has ended, so the fade stops there.
            if (channel.setVolume(baseVolume * (1f - t / fade)) != RESULT.OK) yield break;
            yield return null;
        }
        // Stopped after the fade so the channel is released, not left silent.
        channel.stop();
    }

    /// <summary>Starts <paramref name="name"/>.mp3 (or the .wav one) looping at zero volume for a source to drive over its lifetime.</summary>
    public static bool StartLoop(string name, out Channel channel)
    {
        channel = default;
        if (!LoopSounds.TryGetValue(name, out var sound))
        {
            string path = Path.Combine(Plugin.PluginDir, "Audio", name + ".mp3");
            // Loops prefer .mp3 and fall back to .wav, the reverse of TryGetSound.
            if (!File.Exists(path)) path = Path.ChangeExtension(path, ".wav");
            sound = default;
            // If neither file exists the sound stays default and is cached as missing.
            if (File.Exists(path) && RuntimeManager.CoreSystem.createSound(path, MODE.LOOP_NORMAL | MODE._2D | MODE.CREATESAMPLE, out sound) != RESULT.OK)
                sound = default;
            LoopSounds[name] = sound;
            if (!sound.hasHandle()) Plugin.Log.LogWarning($"Looping sound {name} not found or not loaded");
        }
        if (!sound.hasHandle()) return false;
        if (!master.hasHandle()) RuntimeManager.CoreSystem.getMasterChannelGroup(out master);
        // Started paused, so the volume and start position are set before anything is heard.
        if (RuntimeManager.CoreSystem.playSound(sound, master, true, out channel) != RESULT.OK) return false;
        channel.setVolume(0f);
        // Random phase, so copies of the same loop don't play in sync. Set before unpausing.
        channel.setPosition((uint)Random.Range(0, 400), TIMEUNIT.MS);
        channel.setPaused(false);
        return true;
    }

    /// <summary>
    /// A random member of a numbered variant set - e.g. PickVariant("leaperstep", 5) gives one of leaperstep1..5 - never the one
    /// picked last, so the same footstep doesn't land twice running.
    /// </summary>
    public static string PickVariant(string prefix, int count)
    {
        lastPicked.TryGetValue(prefix, out int last);
        int next = Random.Range(1, count + 1);
        // With count 5, repeating 5 becomes 5 % 5 + 1 = 1, and repeating 3 becomes 4; with count 1
        // the result is always 1.
        if (count > 1 && next == last) next = next % count + 1;
        lastPicked[prefix] = next;
        return prefix + next;
    }

    private static bool TryGetSound(string name, out FMOD.Sound sound)
    {
        if (!Sounds.TryGetValue(name, out sound))
        {
            string path = Path.Combine(Plugin.PluginDir, "Audio", name + ".wav");
            // One-shot sounds prefer .wav and fall back to .mp3.
            if (!File.Exists(path)) path = Path.ChangeExtension(path, ".mp3");
            sound = default;
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning($"Sound {path} not found");
            }
            else if (RuntimeManager.CoreSystem.createSound(path, MODE.CREATESAMPLE | MODE._2D, out sound) != RESULT.OK)
            {
                Plugin.Log.LogWarning($"Sound {name}.wav not loaded");
                sound = default;
            }
            // Cached even on failure, so a missing sound warns once.
            Sounds[name] = sound;
        }
        return sound.hasHandle();
    }
}

/// <summary>
/// Calls a step callback each frame with the normalized age from 0 to 1, then destroys its
/// GameObject once the age reaches 1.
/// </summary>
internal sealed class FadeOut : MonoBehaviour
{
    private float life, age;
    private System.Action<float> step;

    public void Init(float lifetime, System.Action<float> onStep)
    {
        life = lifetime;
        step = onStep;
    }

    private void Update()
    {
        age += Time.deltaTime;
        // Clamped, so the last call always sees exactly 1 even when a frame overshoots the
        // lifetime.
        float t = Mathf.Clamp01(age / life);
        step?.Invoke(t);
        // Destroyed only after the callback has run at t = 1, so the final state is applied first.
        if (t >= 1f) Object.Destroy(gameObject);
    }
}
