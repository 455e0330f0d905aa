using System.Collections.Generic;
using System.Linq;
using CG.Game.Player;
using FMOD.Studio;
using Gameplay.CompositeWeapons;
using Gameplay.CompositeWeapons.Effects;
using HarmonyLib;
using ResourceAssets;
using UnityEngine;

namespace VoidGuns.Content;

// Plays the game's own weapon sounds as gun shots, each as a
// separate voice at the shot's position.
internal static class GatlingShot
{
    // How long one pass of the spin-up loop lasts.
    private const float LoopShotLength = 0.09f;

    // The sound found under each sound name, or none.
    private static readonly Dictionary<string, Sound?> found = new();

    // Plays a gun's shot sound, louder while the local player wears a jetpack.
    public static bool Play(Vector3 position, GunDef gun)
    {
        // The shot sound name falls back to "gatling", which Find treats as the Gatling lookup
        // like any other unknown name.
        if (Find(gun.ShotSound ?? "gatling") is not { } sound) return false;
        var player = LocalPlayer.Instance;
        var boost = player != null && player.HasJetpack ? Plugin.JetpackVolumeBoost.Value : 1f;
        // A loop gets at least 0.03 seconds so it is heard at all; a one-shot passes 0, which
        // means never stop it early.
        return PlayEvent(sound.Event, position, gun.ShotPitch.Value, gun.ShotVolume.Value * Plugin.Volume.Value * boost, sound.IsLoop ? Mathf.Max(0.03f, gun.LoopShotLength) : 0f);
    }

    // Plays a game sound matching a keyword, or false when nothing matches.
    public static bool PlayKeywords(string key, Vector3 position, float pitch, float volume, float loopLength) =>
        Find(key) is { } sound
        && PlayEvent(sound.Event, position, pitch, volume * Plugin.Volume.Value, sound.IsLoop ? Mathf.Max(0.05f, loopLength) : 0f);

    // Plays a game sound. One-shots play once; loops play a short stretch.
    public static bool PlayEvent(FMODUnity.EventReference reference, Vector3 position, float pitch, float volume, float stopAfter)
    {
        var voice = FMODUnity.RuntimeManager.CreateInstance(reference);
        // An event that can't be created, such as one whose bank isn't loaded, reports false so
        // the caller can use its bundled sound.
        if (!voice.isValid()) return false;
        voice.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(position));
        voice.setPitch(pitch);
        voice.setVolume(volume);
        voice.start();

        // The voice outlives this call; the host object stops and releases it, then destroys
        // itself.
        var host = new GameObject("VoidGuns_ShotVoice");
        host.AddComponent<ShotVoice>().Init(voice, pitch, stopAfter);
        return true;
    }

    // Finds a sound by name: "beamcaster", weapon: (';' between recipe
    // names), event: (';' between sets of '|'-separated keywords), or
    // else the Gatling. The result is remembered, found or not.
    private static Sound? Find(string key)
    {
        // Misses are cached as null too, so a name that finds nothing is searched and logged only
        // once.
        if (found.TryGetValue(key, out var sound)) return sound;

        if (key == "beamcaster") sound = FindBeamcaster();
        else if (key.StartsWith("weapon:")) sound = key.Substring(7).Split(';')
            .Select(name => FindWeapon(name.Trim())).FirstOrDefault(found => found != null);
        else if (key.StartsWith("event:")) sound = key.Substring(6).Split(';')
            .Select(terms => FindByKeywords(terms.Split('|'))).FirstOrDefault(found => found != null);
        else sound = FindGatling();
        // The key is stored exactly as given, so names differing only in case or spaces are
        // searched separately.
        found[key] = sound;
        return sound;
    }

    // The Recuser Gatling shot: the fire sound on either of the energy
    // gatling weapon recipes' barrels (regular first).
    private static Sound? FindGatling()
    {
        // Any recipe with "Gatling" in its name is logged, so the names can be read when the
        // energy one isn't picked.
        var candidates = ResourceAssetContainer<CompositeWeaponDataContainer, CompositeWeaponData, CompositeWeaponDataDef>.Instance.AssetDescriptions
            .Where(def => def?.Asset != null && def.Asset.name.IndexOf("Gatling", System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        Plugin.Log.LogInfo("Gatling recipes: " + string.Join(", ", candidates.Select(def => def.Asset.name)));
        // Order: ship turret recipes first, then non-Heavy, then by name; e.g. a regular turret
        // recipe beats its Heavy one.
        var weapon = candidates
            .Where(def => def.Asset.name.IndexOf("Energy", System.StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(def => def.Asset.name.StartsWith("Turret_Energy_Gatling_", System.StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(def => def.Asset.name.IndexOf("Heavy", System.StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
            .ThenBy(def => def.Asset.name)
            .FirstOrDefault();
        if (weapon is null)
        {
            Plugin.Log.LogWarning("Energy gatling shot sound not found (no energy gatling recipe); using the bundled sound");
            return null;
        }
        return BarrelSound(weapon, "Gatling");
    }

    // A ship weapon by recipe name: the regular version before the Heavy one,
    // and ship weapons before the WDS recipes that are named the same.
    private static Sound? FindWeapon(string name)
    {
        // The name matches anywhere in the recipe name, ignoring case; "Turret_" recipes sort
        // ahead of same-named ones.
        var weapon = ResourceAssetContainer<CompositeWeaponDataContainer, CompositeWeaponData, CompositeWeaponDataDef>.Instance.AssetDescriptions
            .Where(def => def?.Asset != null && def.Asset.name.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(def => def.Asset.name.StartsWith("Turret_", System.StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(def => def.Asset.name.IndexOf("Heavy", System.StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
            .ThenBy(def => def.Asset.name)
            .FirstOrDefault();
        if (weapon is null)
        {
            Plugin.Log.LogWarning($"No ship weapon recipe named like \"{name}\"");
            return null;
        }
        return BarrelSound(weapon, name);
    }

    // The fire sound on a ship weapon's barrel, and whether it loops.
    private static Sound? BarrelSound(CompositeWeaponDataDef weapon, string label)
    {
        // Any missing link from recipe to barrel yields null here instead of throwing.
        var barrel = weapon.Asset.Data?.BarrelElements?.GetBarrel(WeaponBarrelPresentationType.Standard)?.Asset;
        var effects = barrel != null ? barrel.GetComponentInChildren<ProjectileBarrelAudioEffects>(true) : null;
        if (effects == null)
        {
            Plugin.Log.LogWarning($"{label} shot sound not found ({weapon.Asset.name}: no barrel audio)");
            return null;
        }

        // The single fire sound first, then the fire loops.
        foreach (var field in new[] { "onFire", "fireLoopStudioEventEmitter", "fireLoop" })
        {
            // The fields are private, so they are read by name; a renamed field reads as null and
            // is skipped.
            var emitter = Traverse.Create(effects).Field<FMODUnity.StudioEventEmitter>(field).Value;
            if (emitter == null || emitter.EventReference.IsNull) continue;
            var eventDescription = FMODUnity.RuntimeManager.GetEventDescription(emitter.EventReference);
            eventDescription.getPath(out var path);
            Plugin.Log.LogInfo($"{label} shot sound: {weapon.Asset.name} {field} {path}");
            // Only the "onFire" sound counts as a one-shot; both loop fields are cut short when
            // played.
            return new Sound { Event = emitter.EventReference, IsLoop = field != "onFire" };
        }
        Plugin.Log.LogWarning($"{label} ({weapon.Asset.name}): no fire sound on its barrel");
        return null;
    }

    // A game sound matched by keywords (any event with every keyword in its
    // path). One-shots come first, then fire or shot cues, then the
    // third-person versions.
    private static Sound? FindByKeywords(string[] keywords)
    {
        var paths = new List<string>();
        string best = null;
        var score = -1;
        if (FMODUnity.RuntimeManager.StudioSystem.getBankList(out var banks) == FMOD.RESULT.OK)
            foreach (var bank in banks)
            {
                if (bank.getEventList(out var events) != FMOD.RESULT.OK) continue;
                foreach (var eventDescription in events)
                {
                    if (eventDescription.getPath(out var path) != FMOD.RESULT.OK || string.IsNullOrEmpty(path)) continue;
                    var lower = path.ToLowerInvariant();
                    // Every keyword must appear in the whole path, so folder names match too.
                    if (!keywords.All(keyword => lower.Contains(keyword.Trim().ToLowerInvariant()))) continue;
                    paths.Add(path);
                    // Charge, reload, dry-fire and spin cues are listed but never picked.
                    var leaf = lower.Substring(lower.LastIndexOf('/') + 1);
                    if (leaf.Contains("charge") || leaf.Contains("reload") || leaf.Contains("dry") || leaf.Contains("spin")) continue;
                    eventDescription.isOneshot(out var oneShot);
                    // A one-shot (20) outweighs a fire or shot name (10), which outweighs the
                    // ending (3, 2, 1); e.g. a one-shot "fire_3p" scores 33.
                    var weight = (oneShot ? 20 : 0) + (leaf.Contains("fire") || leaf.Contains("shot") ? 10 : 0)
                        + (lower.EndsWith("_3p") ? 3 : lower.EndsWith("3pcomb") ? 2 : lower.EndsWith("_1p") ? 1 : 0);
                    // Ties keep the first path found, so the bank order decides between equal
                    // scores.
                    if (weight > score) { best = path; score = weight; }
                }
            }
        var match = string.Join("|", keywords);
        Plugin.Log.LogInfo($"Shot sound \"{match}\" candidates: {string.Join(", ", paths)}");
        if (best == null)
        {
            Plugin.Log.LogWarning($"No game sound matches \"{match}\"; using the bundled sound");
            return null;
        }
        var reference = FMODUnity.RuntimeManager.PathToEventReference(best);
        var description = FMODUnity.RuntimeManager.GetEventDescription(reference);
        // Whether it loops is read again from the chosen event itself.
        description.isOneshot(out var isOneShot);
        Plugin.Log.LogInfo($"Shot sound \"{match}\": {best}" + (isOneShot ? "" : " (a loop, cut to one shot)"));
        return new Sound { Event = reference, IsLoop = !isOneShot };
    }

    // The Recuser Beamcaster's shot: a powered shot, else a charged fire,
    // the third-person version before the first-person one.
    private static Sound? FindBeamcaster()
    {
        var paths = new List<string>();
        string best = null;
        var score = -1;
        if (FMODUnity.RuntimeManager.StudioSystem.getBankList(out var banks) == FMOD.RESULT.OK)
            foreach (var bank in banks)
            {
                if (bank.getEventList(out var events) != FMOD.RESULT.OK) continue;
                foreach (var eventDescription in events)
                {
                    if (eventDescription.getPath(out var path) != FMOD.RESULT.OK || string.IsNullOrEmpty(path)) continue;
                    var lower = path.ToLowerInvariant();
                    if (!lower.Contains("beamcaster")) continue;
                    paths.Add(path);
                    // A powered shot (20) beats a charged fire (10); the ending adds 3 or 2, so a
                    // "poweredshot_1p" (22) beats a "chargefire_3p" (13).
                    var weight = (lower.Contains("poweredshot") ? 20 : lower.Contains("chargefire") ? 10 : 0)
                        + (lower.EndsWith("_3p") ? 3 : lower.EndsWith("_1p") ? 2 : 0);
                    if (weight > score) { best = path; score = weight; }
                }
            }
        Plugin.Log.LogInfo($"Beamcaster events: {string.Join(", ", paths)}");
        if (best == null)
        {
            Plugin.Log.LogWarning("Recuser Beamcaster shot sound not found; using the bundled sound");
            return null;
        }
        Plugin.Log.LogInfo($"Beamcaster shot sound: {best}");
        // The Beamcaster shot is always played as a one-shot, even if its event loops.
        return new Sound { Event = FMODUnity.RuntimeManager.PathToEventReference(best), IsLoop = false };
    }

    private struct Sound
    {
        public FMODUnity.EventReference Event;
        public bool IsLoop;
    }

    // Sets the pitch on the voice's channel group, stops a loop after its
    // length, then releases the voice.
    private sealed class ShotVoice : MonoBehaviour
    {
        private EventInstance instance;
        private float pitch;
        private float stopAfter;
        private float age;
        private bool pitched;

        public void Init(EventInstance eventInstance, float shotPitch, float loopLength)
        {
            instance = eventInstance;
            pitch = shotPitch;
            stopAfter = loopLength;
        }

        private void Update()
        {
            // Unscaled time keeps loops cut to their length while the game is paused or slowed.
            age += Time.unscaledDeltaTime;

            // The channel group is there once the voice plays; its pitch is set once.
            if (!pitched && instance.getChannelGroup(out var group) == FMOD.RESULT.OK && group.hasHandle())
            {
                // This pitch is applied on top of the pitch already set on the event.
                group.setPitch(pitch);
                pitched = true;
                if (Plugin.DebugShots.Value && instance.getPitch(out var eventPitch, out var finalPitch) == FMOD.RESULT.OK)
                    Plugin.Log.LogInfo($"Shot pitch: event {eventPitch:0.##} (final {finalPitch:0.##}), channel group {pitch:0.##}");
            }

            if (stopAfter > 0f && age >= stopAfter)
            {
                instance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                // Zero marks the loop as stopped, so stop is sent only once.
                stopAfter = 0f;
            }

            // After 0.3 seconds the voice is released even if no channel group showed up, so hosts
            // never pile up.
            if (pitched || age > 0.3f)
            {
                // One-shots just finish; only the loops still need stopping.
                if (stopAfter > 0f) return;
                // Releasing a playing voice lets it finish its sound first; only the handle is let
                // go.
                instance.release();
                Destroy(gameObject);
            }
        }
    }
}
