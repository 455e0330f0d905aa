/*
 * Serves as the BepInEx entry point: Awake finds the folder holding the gun files, binds every
 * setting into static fields that the rest of the mod reads, lets the content classes bind their
 * own sections, and then applies each Harmony patch class on its own. After that, Unity's Update,
 * LateUpdate and OnGUI forward every frame to static content classes in a fixed order. The static
 * fields are null until Awake runs, so any code reading them must run after it. The order inside
 * Awake matters: the logger comes first because the folder search logs, and the gun definitions
 * exist before the settings-changed handler reads them.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidGuns.Content;

namespace VoidGuns;

/// <summary>
/// BepInEx loads the named dependency before this plugin and refuses to load this plugin if that
/// dependency is absent.
/// </summary>
[BepInPlugin(MyPluginInfo.GUID, MyPluginInfo.Name, MyPluginInfo.Version)]
[BepInDependency("VoidCrewModdingTeam.VoidManager")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set as the first step of Awake, because FindAssetDir and every later step log through it; it
    /// stays null before Awake.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log;
    /// <summary>
    /// Assigned in Awake, so it points at the live plugin component once BepInEx has created it.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Comes from FindAssetDir, so it is the folder that holds "Guns" rather than always the DLL's
    /// own folder. It falls back to the DLL's folder when no Guns folder is found.
    /// </summary>
    internal static string PluginDir;
    /// <summary>
    /// Hides the mod's own on-screen elements while a HUD screen is open.
    /// </summary>
    internal static bool HideOverlay;

    /// <summary>
    /// Every ConfigEntry below stays null until Awake binds it. Readers fetch .Value from the
    /// shared entry, so they all see the same current setting.
    /// </summary>
    internal static ConfigEntry<float> Damage;
    internal static ConfigEntry<bool> SemiAuto;
    internal static ConfigEntry<float> FireRate;
    internal static ConfigEntry<float> Range;
    internal static ConfigEntry<int> AlloyCost;
    internal static ConfigEntry<string> BaseCarryable;
    internal static ConfigEntry<UnityEngine.Vector3> HoldOffsetAdjust;
    internal static ConfigEntry<UnityEngine.Vector3> HoldAngle;
    internal static ConfigEntry<bool> HandIK;
    internal static ConfigEntry<UnityEngine.Vector3> RightHandPosition;
    internal static ConfigEntry<UnityEngine.Vector3> RightHandRotation;
    internal static ConfigEntry<UnityEngine.Vector3> LeftHandPosition;
    internal static ConfigEntry<UnityEngine.Vector3> LeftHandRotation;
    internal static ConfigEntry<bool> FollowViewPitch;
    internal static ConfigEntry<float> FalloffStart;
    internal static ConfigEntry<float> FalloffEnd;
    internal static ConfigEntry<float> OverheatShots;
    internal static ConfigEntry<float> CoolRate, CoolDelay, OverheatVentTime;
    internal static ConfigEntry<bool> HeatBarShown;
    internal static ConfigEntry<bool> HideCarryPanel;
    internal static ConfigEntry<float> AdsTime, AdsDistance, AdsSightHeight, AdsSpread;
    internal static ConfigEntry<Key> DropKey;
    internal static ConfigEntry<Key> HolsterKey;
    internal static ConfigEntry<Key> ReloadKey;
    internal static ConfigEntry<float> BaseSpread, SpreadPerShot, MaxSpread, SpreadRecovery;
    internal static ConfigEntry<float> IdleSway, HeatSway;
    internal static ConfigEntry<float> FingerCurl, SupportFingerCurl;
    internal static ConfigEntry<float> DroneGravityHeight, DroneGravityRange;
    internal static ConfigEntry<bool> ArmIK;
    internal static ConfigEntry<float> SteadyShoulders, SteadyElbows, TurnSway;
    internal static ConfigEntry<bool> GatlingSound;
    internal static ConfigEntry<float> JetpackVolumeBoost;
    internal static ConfigEntry<float> DroneHumSuitBoost;
    internal static ConfigEntry<float> KineticRoundScale, KineticRoundSpeed, KineticRoundStretch;
    internal static ConfigEntry<float> ShotPitch, ShotVolume, ImpactVolume, ImpactRange;
    internal static ConfigEntry<string> DroneHumEvent;
    internal static ConfigEntry<Vector3> SprintOffset, SprintAngle;
    internal static ConfigEntry<float> SprintBob, SprintToFire;
    internal static ConfigEntry<Color> TracerColor;
    internal static ConfigEntry<float> TracerWidth;
    internal static ConfigEntry<float> Volume;
    internal static ConfigEntry<bool> DebugShots;
    internal static ConfigEntry<float> EnemyHealth;
    internal static ConfigEntry<float> EnemySpawnDistance;
    internal static ConfigEntry<bool> EncountersEnabled;
    internal static ConfigEntry<float> EncounterChance, EncounterDefenders, EncounterTotal, EncounterPerExtraPlayer, EncounterWaveInterval;
    internal static ConfigEntry<float> EncounterAbandonRange, EncounterAbandonTime;
    internal static ConfigEntry<float> AlarmVolume;
    internal static ConfigEntry<string> AlarmEvent;
    internal static ConfigEntry<int> AlloyMin, AlloyMax;
    internal static ConfigEntry<float> BigWeaponDropChance;
    internal static ConfigEntry<float> WeaponDropChance;
    internal static ConfigEntry<float> PickupLifetime, AlloyScale;
    internal static ConfigEntry<float> RifleDropShare, SniperDropShare;
    internal static ConfigEntry<bool> UnlockAll;
    internal static ConfigEntry<int> StationFromTier;
    internal static ConfigEntry<float> StationDropChance;

    // Enemies: HOLLOW look and ship-weapon vulnerability.
    internal static ConfigEntry<bool> HollowColors;
    internal static ConfigEntry<float> ShipWeaponDamage;
    internal static ConfigEntry<Color> EnemyGlowColor, EnemyHullTint;
    internal static ConfigEntry<float> AlloyGlow;
    internal static ConfigEntry<float> MagnetRange, CollectRange;
    internal static ConfigEntry<float> DroneHealth, DroneScale, DroneSpeed;
    internal static ConfigEntry<float> DroneAggroRange, DroneAttackRange, DronePreferredRange;
    internal static ConfigEntry<float> DroneWanderRadius, DroneChargeTime, DroneFireCooldown, DroneBoltSpeed, DroneDamage;
    internal static ConfigEntry<float> DroneShotVolume;
    internal static ConfigEntry<float> DroneHumVolume, DroneHumPitch, DroneHumRange;

    /// <summary>
    /// Holds an unscaled-time deadline for the next AfterLateUpdate.Ensure call. It starts at 0, so
    /// the first Update makes that call at once.
    /// </summary>
    private float nextLoopCheck;

    /// <summary>
    /// Finds the directory that actually holds Guns\point\gun.json. Usually that's the plugin's own folder;
    /// the fallbacks cover the DLL moved on its own.
    /// </summary>
    private static string FindAssetDir(string dllDir)
    {
        // This is the fast path, and it needs the exact layout dllDir/Guns/point/gun.json. A lone
        // gun.json in dllDir does not count.
        if (File.Exists(Path.Combine(dllDir, "Guns", "point", "gun.json"))) return dllDir;
        // The roots are searched in order: first the plugins folder, then the game folder, which
        // is the parent of the BepInEx root. The game folder contains the plugins folder, so a
        // copy under plugins is always found in the first pass.
        List<string> roots = new List<string> { Paths.PluginPath };
        // GetParent returns null at a drive root, and the null-conditional keeps that case from
        // throwing. The game folder is then simply left out of the search.
        string gameDir = Directory.GetParent(Paths.BepInExRootPath)?.FullName;
        if (gameDir != null) roots.Add(gameDir);
        // The first root that yields a matching file wins. The later root is searched only when
        // the earlier one had no match or threw.
        foreach (string root in roots)
        {
            // The try is placed around each root separately. An unreadable folder inside one root
            // (GetFiles throws for the whole call) drops only that root, and the loop moves on to
            // the next.
            try
            {
                // The search is recursive over the whole tree, so it can be slow on a large
                // install. That is why it runs only when the fast path above fails.
                foreach (string json in Directory.GetFiles(root, "gun.json", SearchOption.AllDirectories))
                {
                    // This is the folder holding the found gun.json, which must be named "point"
                    // to be accepted.
                    DirectoryInfo point = Directory.GetParent(json);
                    // The match must be Guns/point/gun.json with a folder above Guns. For example,
                    // .../plugins/Pack/Guns/point/gun.json is accepted and returns
                    // .../plugins/Pack, while .../Guns/other/gun.json is skipped.
                    if (point?.Name == "point" && point.Parent?.Name == "Guns" && point.Parent.Parent != null)
                    {
                        // The warning names both folders, so the log shows that the mod is running
                        // from a relocated asset folder.
                        Log.LogWarning($"Void Guns: the gun files aren't next to the DLL ({dllDir}); using {point.Parent.Parent.FullName}");
                        // This returns the folder that contains "Guns", which is the same kind of
                        // path the fast path returns for dllDir.
                        return point.Parent.Parent.FullName;
                    }
                }
            }
            catch (System.Exception e) { Log.LogWarning($"Void Guns: searching {root} for the gun files failed: {e.Message}"); }
        }
        // When nothing is found, this logs an error but still returns dllDir, so PluginDir is set
        // even though the gun files will be missing.
        Log.LogError($"Void Guns: no Guns folder found (looked next to {dllDir}, in {Paths.PluginPath} and the whole profile); guns won't load");
        return dllDir;
    }

    /// <summary>
    /// Runs the per-frame logic of every content class, one after another in this fixed order. If
    /// an earlier call throws, the calls after it are skipped for that frame.
    /// </summary>
    private void Update()
    {
        // The enemy host update runs first, ahead of the shield, encounter and PvP updates in the
        // same frame.
        Content.Enemies.HostUpdate();
        Content.PersonalShield.Update();
        Content.Encounters.Update();
        Content.EvaAmbush.Update();
        Content.StarterGuns.Update();
        Content.GunsUnlocks.Update();
        Content.GunCharger.Update();
        Content.PvpMaps.Update();
        Content.PvpMatch.Update();
        Content.PvpClasses.Update();
        Content.PvpSession.Update();
        Content.PvpMovement.Update();
        Content.PvpPlayerMarks.Update();
        Content.PvpScore.Update();
        Content.PvpPhase.Update();
        Content.PvpBomb.Update();
        Content.PvpNoGlow.Update();
        Content.Holster.Update();
        // Every 5 seconds of unscaled time, this calls AfterLateUpdate.Ensure. Unscaled time keeps
        // advancing when Time.timeScale is 0, so the check still runs while the game is paused.
        // For example, a call at 12.0 s sets the next check for 17.0 s.
        if (Time.unscaledTime >= nextLoopCheck) { nextLoopCheck = Time.unscaledTime + 5f; Content.AfterLateUpdate.Ensure(); }
    }

    /// <summary>
    /// Runs after every Update of the frame, so the HUD and holster visuals can adjust state that
    /// the Update calls of this frame have already set.
    /// </summary>
    private void LateUpdate()
    {
        Content.HudTweaks.LateUpdate();

        Content.HolsterVisuals.LateUpdate();
    }

    /// <summary>
    /// On-screen overlay: the end-of-match panel alone, the loading prompt alone, or the gun and
    /// match HUD elements with the heat bar and alert banner drawn last.
    /// </summary>
    private void OnGUI()
    {
        // This is checked before everything else, so while it is set not even the end-of-match
        // panel is drawn.
        if (HideOverlay) return;

        // While the end panel is active, it is drawn on its own and all other elements are
        // suppressed.
        if (Content.PvpEnd.Active)
        {
            Content.PvpEnd.Draw();
            return;
        }

        // The loading prompt is drawn before Active is tested. When loading is active, the prompt
        // is therefore the only thing shown this pass.
        Content.PvpLoading.Draw();
        if (Content.PvpLoading.Active) return;

        // IMGUI draws in call order, with later calls on top. The gun HUD goes first, the match
        // elements come next, and the heat bar and alert banner end up above all of them.
        Content.ScopeView.Draw();
        Content.AmmoHud.Draw();
        Content.AmmoHud.DrawGrenade();
        Content.PersonalShield.Draw();

        Content.PvpBanner.Draw();
        Content.PvpClasses.Draw();
        Content.PvpTeams.DrawTags();
        Content.PvpProtection.Draw();
        Content.PvpScore.Draw();
        Content.PvpCountdown.Draw();
        Content.PvpBomb.Draw();
        Content.ControlsHud.Draw();
        Content.PvpHud.DrawScoreboard();
        Content.PvpEnd.Draw();

        // These are drawn last so that they stay visible over the scoreboard and the other PvP
        // panels.
        Content.HeatBar.Draw();
        Content.AlertBanner.Draw();
    }

    /// <summary>
    /// The order of steps is fixed: the logger first, then the asset folder, the settings, the
    /// per-content binding, the settings-changed hook, and finally the Harmony patches. Doing it
    /// this way means patched code runs only once every setting exists.
    /// </summary>
    private void Awake()
    {
        // This must precede FindAssetDir, because that method logs warnings and errors through
        // Log.
        Log = base.Logger;
        Instance = this;
        // Info.Location is the path of this plugin's DLL, and its folder is where the search for
        // the asset folder starts.
        PluginDir = FindAssetDir(Path.GetDirectoryName(Info.Location));

        // Config.Bind registers a section, key, default and description. If the config file
        // already holds a value for that key, the file's value is used in place of the default.
        Damage = Config.Bind("Blaster", "Damage", 20f, "Damage per shot, before the target's defence type is applied.");
        SemiAuto = Config.Bind("Blaster", "SemiAuto", true, "One shot per click. Off: fires continuously while the trigger is held.");
        // AcceptableValueRange makes BepInEx clamp the value into the range. For example, a
        // FireRate of 30 in the file is read as 20.
        FireRate = Config.Bind("Blaster", "FireRate", 6f, new ConfigDescription("Most shots per second (semi-auto: the fastest you can click; otherwise the rate while held).", new AcceptableValueRange<float>(0.5f, 20f)));
        Range = Config.Bind("Blaster", "Range", 400f, "Range in metres.");
        FalloffStart = Config.Bind("Blaster", "FalloffStart", 10f, "Full damage up to this distance (m)...");
        FalloffEnd = Config.Bind("Blaster", "FalloffEnd", 50f, "...falling off to no damage at this distance (m).");
        OverheatShots = Config.Bind("Blaster", "OverheatShots", 8f, "Shots in quick succession that overheat the gun.");
        CoolRate = Config.Bind("Blaster", "CoolRate", 0.5f, "Heat lost per second (of the full bar) while not firing.");
        CoolDelay = Config.Bind("Blaster", "CoolDelay", 0.35f, "Seconds after a shot before the gun starts cooling.");
        OverheatVentTime = Config.Bind("Blaster", "OverheatVentTime", 2f, "Seconds an overheated gun takes to vent before it fires again.");
        HideCarryPanel = Config.Bind("Blaster", "HideCarryPanel", true, "Hide the game's carried-item panel (bottom right: item card and Drop/Throw keys) while holding a blaster.");
        HeatBarShown = Config.Bind("Blaster", "HeatBar", true, "Show the heat bar under the crosshair while holding a blaster.");
        AdsTime = Config.Bind("Aim", "AdsTime", 0.15f, "Seconds to bring the gun up to the sights (right click).");
        AdsDistance = Config.Bind("Aim", "AdsDistance", 0.3f, "How far in front of the eye the gun sits when aiming (m).");
        AdsSightHeight = Config.Bind("Aim", "AdsSightHeight", 0.115f, "Height of the gun's sight line above its grip (m): it's lined up with the eye.");
        AdsSpread = Config.Bind("Aim", "AdsSpread", 0.4f, "Spread while aiming, as a share of the hip-fire spread.");
        // The keys are Input System Key values, not the legacy KeyCode.
        DropKey = Config.Bind("Controls", "DropKey", Key.Q, "Key that drops a held weapon (right click aims instead of throwing).");
        BaseSpread = Config.Bind("Blaster", "BaseSpread", 0.15f, "Shot spread when the gun is cool (degrees, cone half-angle).");
        SpreadPerShot = Config.Bind("Blaster", "SpreadPerShot", 0.5f, "Extra spread per unit of heat (each shot adds 1 heat).");
        MaxSpread = Config.Bind("Blaster", "MaxSpread", 3.5f, "The most spread rapid fire can build up (degrees).");
        SpreadRecovery = Config.Bind("Blaster", "SpreadRecovery", 5f, "Heat lost per second (how fast accuracy comes back).");
        IdleSway = Config.Bind("Hold", "IdleSway", 1f, new ConfigDescription("Slight breathing sway of the held gun (0 = none).", new AcceptableValueRange<float>(0f, 4f)));
        HeatSway = Config.Bind("Hold", "HeatSway", 0.6f, new ConfigDescription("How much each unit of heat (rapid fire) adds to the sway.", new AcceptableValueRange<float>(0f, 3f)));
        FingerCurl = Config.Bind("Hold", "FingerCurl", 0.6f, new ConfigDescription("How far the right hand's fingers close around the grip.", new AcceptableValueRange<float>(0f, 1.5f)));
        SupportFingerCurl = Config.Bind("Hold", "SupportFingerCurl", 0.45f, new ConfigDescription("How far the left hand's fingers close.", new AcceptableValueRange<float>(0f, 1.5f)));
        DroneGravityHeight = Config.Bind("HOLLOW Sentry", "GravityHeight", -0.3f, "In gravity (aboard), the height it holds relative to its target's chest (m). In zero-g it keeps 0.8 m above.");
        DroneGravityRange = Config.Bind("HOLLOW Sentry", "GravityRange", 12f, "In gravity (aboard), the distance (m) it keeps from its target.");

        AlloyCost = Config.Bind("Blaster", "AlloyCost", 15, "Alloys to fabricate one. Applies on the next game start.");
        BaseCarryable = Config.Bind("Blaster", "BaseCarryable", "", "Name (or part of it) of the vanilla carryable the blaster is built on: it gives the carry behaviour, collider and network setup. Empty: picked automatically (the candidates are listed in the log). Applies on the next game start.");
        // A Vector3 default is stored in the config file as its three components, and the
        // description points to a chat command for changing it at runtime.
        HoldOffsetAdjust = Config.Bind("Hold", "HoldOffsetAdjust", new Vector3(0.15f, 0.0594f, 0.017f), "Added to the base carryable's carrying offset (right, up, forward in metres, relative to the carry point). Live: \"/guns hold x y z\".");
        HoldAngle = Config.Bind("Hold", "HoldAngle", Vector3.zero, "Rotation of the held blaster (degrees). Live: \"/guns angle x y z\".");
        HandIK = Config.Bind("Hold", "HandIK", true, "Put the hands on the blaster's grip (moves the base carryable's hand targets). Applies on the next game start.");
        RightHandPosition = Config.Bind("Hold", "RightHandPosition", new Vector3(0.0829f, -0.0162f, -0.063f), "Right wrist, in the gun's space (metres: x right, y up, z forward, from the top of the grip). Live: \"/guns rhand x y z [rx ry rz]\".");
        RightHandRotation = Config.Bind("Hold", "RightHandRotation", Vector3.zero, "Extra rotation of the right hand (degrees), on top of the base item's carrying hand.");
        LeftHandPosition = Config.Bind("Hold", "LeftHandPosition", new Vector3(-0.0594f, -0.0241f, -0.1864f), "Left (support) wrist, in the gun's space. Live: \"/guns lhand x y z [rx ry rz]\".");
        LeftHandRotation = Config.Bind("Hold", "LeftHandRotation", new Vector3(-61.98f, -22.92f, 22.5f), "Extra rotation of the left hand (degrees).");
        FollowViewPitch = Config.Bind("Hold", "FollowViewPitch", true, "The gun tilts with the view when looking up or down (else it stays level with the body).");
        ArmIK = Config.Bind("Hold", "ArmIK", true, "The arms follow the gun: after a moment standing still the grip is learned, then both hands are held on it.");
        SteadyShoulders = Config.Bind("Hold", "SteadyShoulders", 1f, new ConfigDescription("How much the shoulders are held where they sit when standing with the gun (1 = still, 0 = the walk/run animation's swing).", new AcceptableValueRange<float>(0f, 1f)));
        SteadyElbows = Config.Bind("Hold", "SteadyElbows", 1f, new ConfigDescription("How much the elbows keep the bend learned with the grip (1 = they move only with the gun, 0 = they swing with the walk/look animations).", new AcceptableValueRange<float>(0f, 1f)));
        TurnSway = Config.Bind("Hold", "TurnSway", 1f, new ConfigDescription("How much the gun lags behind quick turns (0 = none).", new AcceptableValueRange<float>(0f, 3f)));
        SprintOffset = Config.Bind("Sprint", "SprintOffset", new Vector3(-0.06f, -0.0132f, -0.0792f), "While sprinting the gun moves by this (metres: right, up, forward from the carry point): down, and pushed out from the body so the left arm stays natural.");
        SprintAngle = Config.Bind("Sprint", "SprintAngle", new Vector3(-23.58f, -21.01f, -15.85f), "While sprinting the gun turns by this (degrees: pitch down, yaw in, roll), like a sprinting pose in Call of Duty.");
        SprintBob = Config.Bind("Sprint", "SprintBob", 1f, new ConfigDescription("How much the gun sways with each step: full while sprinting, about a third while walking (0 = still).", new AcceptableValueRange<float>(0f, 3f)));
        SprintToFire = Config.Bind("Sprint", "SprintToFireTime", 0.25f, new ConfigDescription("Seconds after a sprint ends before the gun can fire (it swings back up).", new AcceptableValueRange<float>(0f, 1f)));


        TracerColor = Config.Bind("Effects", "TracerColor", new Color(0.35f, 0.85f, 1f, 1f), "Colour of the bolt.");
        TracerWidth = Config.Bind("Effects", "TracerWidth", 0.035f, "Width of the bolt at the muzzle, in metres.");
        KineticRoundScale = Config.Bind("Effects", "KineticRoundScale", 0.3f, "Size of the kinetic guns' rounds, as a share of a Litany Minigun round. Applies on the next game start.");
        KineticRoundStretch = Config.Bind("Effects", "KineticRoundStretch", 3f, "How much longer than wide the kinetic rounds are drawn (a tracer streak).");
        KineticRoundSpeed = Config.Bind("Effects", "KineticRoundSpeed", 600f, "How fast the kinetic guns' rounds fly (m/s; only the look, hits are instant).");
        JetpackVolumeBoost = Config.Bind("Audio", "JetpackBoost", 1.4f, new ConfigDescription("Gunshots are this much louder while you wear a jetpack (EVA muffles them).", new AcceptableValueRange<float>(1f, 3f)));
        GatlingSound = Config.Bind("Audio", "GatlingSound", true, "The Point Blaster fires with the energy gatling turret's shot sound (else the bundled blaster .wav).");
        ShotPitch = Config.Bind("Audio", "ShotPitch", 2f, new ConfigDescription("Pitch of the gatling shot sound (2 = twice as high).", new AcceptableValueRange<float>(0.25f, 4f)));
        ShotVolume = Config.Bind("Audio", "ShotVolume", 0.75f, new ConfigDescription("Volume of the gatling shot sound (0.75 = 25% quieter than the turret).", new AcceptableValueRange<float>(0f, 2f)));
        ImpactVolume = Config.Bind("Audio", "ImpactVolume", 0.2f, new ConfigDescription("Volume of bullet hit sounds.", new AcceptableValueRange<float>(0f, 2f)));
        ImpactRange = Config.Bind("Audio", "ImpactRange", 35f, "Bullet hits fade out with distance and are silent from this far away (m).");
        Volume = Config.Bind("Audio", "Volume", 0.8f, new ConfigDescription("Blaster sound volume.", new AcceptableValueRange<float>(0f, 2f)));
        DebugShots = Config.Bind("Debug", "LogShots", false, "Log what every shot hits (collider, layer, damage). Toggle with \"/guns debug\".");
        EnemyHealth = Config.Bind("Test Target", "Health", 100f, "Hit points of a test target (\"/guns enemy target\"), set when it spawns.");
        EncountersEnabled = Config.Bind("Encounters", "Enabled", true, "Stations and derelicts are defended: boarding one starts an encounter.");
        EncounterChance = Config.Bind("Encounters", "Chance", 1f, new ConfigDescription("Chance that a station is defended at all.", new AcceptableValueRange<float>(0f, 1f)));
        EncounterDefenders = Config.Bind("Encounters", "Defenders", 3f, "Enemies already there when you board (solo).");
        EncounterTotal = Config.Bind("Encounters", "Total", 6f, "Enemies in the whole encounter, defenders plus reinforcement waves (solo).");
        EncounterPerExtraPlayer = Config.Bind("Encounters", "PerExtraPlayer", 0.5f, "Extra share of enemies for each player after the first (0.5 = +50%).");
        EncounterWaveInterval = Config.Bind("Encounters", "WaveInterval", 25f, "Seconds before the next wave comes anyway (it comes sooner once at most one enemy is left).");
        EncounterAbandonRange = Config.Bind("Encounters", "AbandonRange", 300f, "An encounter with nobody within this range (m) ...");
        EncounterAbandonTime = Config.Bind("Encounters", "AbandonTime", 60f, "... for this long (s) is called off; the station can be defended again.");
        AlarmVolume = Config.Bind("Encounters", "AlarmVolume", 0.8f, new ConfigDescription("Volume of the encounter alarm.", new AcceptableValueRange<float>(0f, 2f)));
        AlarmEvent = Config.Bind("Encounters", "AlarmEvent", "", "FMOD event path for the encounter alarm (the log lists candidates). Empty: picked automatically.");
        AlloyMin = Config.Bind("Drops", "AlloyMin", 1, "Fewest alloys a small enemy drops.");
        AlloyMax = Config.Bind("Drops", "AlloyMax", 2, "Most alloys a small enemy drops.");
        WeaponDropChance = Config.Bind("Drops", "WeaponChance", 0.1f, new ConfigDescription("Chance a small enemy drops a Point Blaster.", new AcceptableValueRange<float>(0f, 1f)));
        BigWeaponDropChance = Config.Bind("Drops", "BigWeaponChance", 0.35f, new ConfigDescription("Chance a Trooper or Titan drops a gun.", new AcceptableValueRange<float>(0f, 1f)));
        RifleDropShare = Config.Bind("Drops", "RifleShare", 0.25f, new ConfigDescription("Of the weapon drops, the share that are rifles (the rest are snipers or pistols).", new AcceptableValueRange<float>(0f, 1f)));
        SniperDropShare = Config.Bind("Drops", "SniperShare", 0.1f, new ConfigDescription("Of the weapon drops, the share that are snipers.", new AcceptableValueRange<float>(0f, 1f)));
        AlloyScale = Config.Bind("Drops", "AlloyScale", 0.5f, "Size of an alloy pickup, as a share of the game's alloy item.");
        AlloyGlow = Config.Bind("Drops", "AlloyGlow", 2.5f, "How brightly alloy pickups glow.");
        PickupLifetime = Config.Bind("Drops", "PickupLifetime", 90f, "Seconds an alloy shard stays before vanishing.");
        MagnetRange = Config.Bind("Drops", "MagnetRange", 5f, "Alloy shards drift to a player within this range (m).");
        CollectRange = Config.Bind("Drops", "CollectRange", 1.4f, "Alloy shards are collected within this range (m).");
        DroneHealth = Config.Bind("HOLLOW Sentry", "Health", 100f, "Hit points of a HOLLOW Sentry (5 Point Blaster hits).");
        DroneScale = Config.Bind("HOLLOW Sentry", "Scale", 1f, "Size (1 = the model's 1 m). Applies to newly spawned ones.");
        DroneSpeed = Config.Bind("HOLLOW Sentry", "Speed", 4f, "Flying speed when chasing, m/s (wandering is 40% of it).");
        DroneAggroRange = Config.Bind("HOLLOW Sentry", "AggroRange", 30f, "How far away (m) it notices a player it can see.");
        DroneAttackRange = Config.Bind("HOLLOW Sentry", "AttackRange", 18f, "It fires at players within this range (m).");
        DronePreferredRange = Config.Bind("HOLLOW Sentry", "PreferredRange", 9f, "The distance (m) it keeps from its target.");
        DroneWanderRadius = Config.Bind("HOLLOW Sentry", "WanderRadius", 4f, "How far (m) it drifts from where it spawned while idle.");
        DroneChargeTime = Config.Bind("HOLLOW Sentry", "ChargeTime", 0.6f, "Seconds it charges (stopped, glowing) before each shot: the warning to dodge.");
        DroneFireCooldown = Config.Bind("HOLLOW Sentry", "FireCooldown", 2.2f, "Seconds between shots (±15%).");
        DroneBoltSpeed = Config.Bind("HOLLOW Sentry", "BoltSpeed", 22f, "Bolt speed, m/s (slow enough to dodge at range).");
        DroneHumVolume = Config.Bind("HOLLOW Sentry", "HumVolume", 0.9f, new ConfigDescription("Volume of a drone's hover hum.", new AcceptableValueRange<float>(0f, 2f)));
        DroneHumPitch = Config.Bind("HOLLOW Sentry", "HumPitch", 2.5f, new ConfigDescription("Pitch of the hum (a ship engine sound; it rises up to 30% more with the drone's speed).", new AcceptableValueRange<float>(0.25f, 4f)));
        DroneHumRange = Config.Bind("HOLLOW Sentry", "HumRange", 25f, "How far (m) a drone's hum carries.");
        DroneHumSuitBoost = Config.Bind("HOLLOW Sentry", "SuitBoost", 2.5f, new ConfigDescription("The hum is this much louder (and carries 50% further) while you're in a suit (EVA muffles ship-type sounds).", new AcceptableValueRange<float>(1f, 6f)));
        DroneHumEvent = Config.Bind("HOLLOW Sentry", "HumEvent", "", "FMOD event path for the hum (the log lists drone sound candidates). Empty: picked automatically. Applies on the next game start.");
        DroneDamage = Config.Bind("HOLLOW Sentry", "Damage", 0.08f, new ConfigDescription("Damage per bolt, as a share of the player's maximum health.", new AcceptableValueRange<float>(0f, 1f)));
        DroneShotVolume = Config.Bind("HOLLOW Sentry", "ShotVolume", 0.8f, new ConfigDescription("Volume of its shots.", new AcceptableValueRange<float>(0f, 3f)));
        EnemySpawnDistance = Config.Bind("Test Target", "SpawnDistance", 4f, "How far in front of you a test enemy appears, in metres.");
        ReloadKey = Config.Bind("Controls", "ReloadKey", Key.R, "Key that reloads a kinetic gun (an empty one also reloads when you pull the trigger).");
        HolsterKey = Config.Bind("Controls", "HolsterKey", Key.H, "Key that holsters the held gun (hands free) or draws the holstered one.");

        // GunDefs.Create binds each gun's own entries and fills GunDefs.All. It must come before
        // the SettingChanged handler below, which walks that list.
        VoidGuns.Content.GunDefs.Create(Config);

        // Enemy appearance and vulnerability settings are bound after the gun definitions. Only
        // their place in the file's sections depends on this order.
        HollowColors = Config.Bind("Enemies", "HollowColors", true, "Enemies in the HOLLOW colours: black bodies, glowing purple (else the kit's own colours). Applies on the next game start.");
        EnemyGlowColor = Config.Bind("Enemies", "GlowColor", new Color(0.62f, 0.16f, 1f, 1f), "The enemies' glow (eyes, lights, bolts, death bursts). Applies on the next game start.");
        ShipWeaponDamage = Config.Bind("Enemies", "ShipWeaponDamage", 1f, "Ship weapons hit HOLLOW Sentries and Leapers: their damage times this (0 = they pass through harmlessly).");
        EnemyHullTint = Config.Bind("Enemies", "HullTint", new Color(0.1f, 0.09f, 0.12f, 1f), "Multiplies the enemies' body colours (dark: black). Applies on the next game start.");

        // Each of these classes binds its own section into the same ConfigFile. Their entries are
        // in place before the Harmony patches are applied at the end of Awake.
        QuadShellSettings.Bind(Config);
        TitanSettings.Bind(Config);
        TrooperSettings.Bind(Config);
        TurretSettings.Bind(Config);
        WardenSettings.Bind(Config);
        KillRewards.Bind(Config);
        PersonalShield.Bind(Config);
        PlayerGrunts.Bind(Config);
        EvaAmbush.Bind(Config);
        GunCharger.Bind(Config);
        PvpClasses.Bind(Config);
        PvpScore.Bind(Config);
        PvpHud.Bind(Config);
        PvpTeams.Bind(Config);
        PvpPhase.Bind(Config);
        PvpBomb.Bind(Config);
        PvpCountdown.Bind(Config);
        PvpMovement.Bind(Config);
        PvpWalls.Bind(Config);
        ControlsHud.Bind(Config);

        // The host's value is described as applying to the whole session. On this side, it is just
        // another bound entry.
        UnlockAll = Config.Bind("Unlocks", "UnlockAll", false, "Every Void Guns item (the Gun Charging Station) can be made at the Fabricator from the start of a run. The host's setting applies to everyone in the session. Off, it works like vanilla's locked items: recycle one found as loot to learn it, or wait for its Fabricator tier. Also \"/guns unlock\" in chat.");
        // The range from -1 to 2 clamps the value. For example, a 3 in the file is read as 2.
        StationFromTier = Config.Bind("Unlocks", "StationFromTier", 1, new ConfigDescription("Fabricator tier that offers the Gun Charging Station (0: from the start, 1: after the first upgrade, 2: after the second, -1: only by learning it from loot). Applies on the next game start.", new AcceptableValueRange<int>(-1, 2)));
        StationDropChance = Config.Bind("Unlocks", "StationDropChance", 1.5f, "How often the Gun Charging Station drops as loot compared with the battery charge station (1.5 = 50% more often).");

        // SettingChanged fires for any entry of this ConfigFile. Only entries listed in a gun's
        // GripSettings trigger a relearn; all other entries are ignored here.
        Config.SettingChanged += (_, args) =>
        {
            // Each gun is checked. If several guns list the same entry, each of them is asked to
            // relearn its grip.
            foreach (GunDef def in GunDefs.All)
                if (System.Linq.Enumerable.Contains(def.GripSettings, args.ChangedSetting)) GunArms.Relearn(def.Id);
        };
        // The Harmony instance takes the plugin GUID as its id, so these patches are grouped under
        // this plugin.
        Harmony harmony = new Harmony(MyPluginInfo.GUID);
        int patches = 0, failedPatches = 0;
        // Patch classes are applied one at a time instead of all at once. A class that fails to
        // patch is logged and counted, and the remaining classes still get patched.
        foreach (System.Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
            {
                // CreateClassProcessor(...).Patch() applies every patch method in that class. The
                // count goes up only if no exception was thrown.
                try { harmony.CreateClassProcessor(type).Patch(); patches++; }
                catch (System.Exception e) { failedPatches++; Log.LogError($"Void Guns: patch {type.FullName} failed and was skipped: {e.GetBaseException().Message}"); }
            }
        // The failure count appears only when it is above zero. For example, the line ends "(40
        // patches)" with no failures, or "(38 patches, 2 FAILED)" when two classes failed.
        Log.LogInfo($"{MyPluginInfo.Name} {MyPluginInfo.Version} loaded ({patches} patches{(failedPatches > 0 ? $", {failedPatches} FAILED" : "")})");
    }
}
