/*
 * Builds the mod's seven weapon definitions and keeps them in static fields and in the All list.
 * Almost every tuning number is bound to a BepInEx config entry, so players can edit it in the
 * config file. Create must run before anything reads these fields: until then every static here is
 * null, All is empty, and ById's fallback to Point yields null. The three energy guns are written
 * out in full. The three kinetic guns go through Kinetic, which fills the shared fields from its
 * arguments and fixes the heat values, and the grenade comes from CreateGrenade. Create then
 * passes a few entries to ConfigUpgrade.Raise, sets some extra fields and fills All in a fixed
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace VoidGuns.Content;

/// <summary>
/// The public GunDef fields are assigned only inside Create. IsPistol and IsSniper compare against
/// these exact fields, while ById and ByGuid search All by Id and by Guid.
/// </summary>
internal static class GunDefs
{
    /// <summary>Every definition, in wrist order.</summary>
    public static readonly List<GunDef> All = [];

    /// <summary>
    /// The Point Blaster — a compact, semi-auto energy pistol.
    /// </summary>
    public static GunDef Point;

    /// <summary>
    /// The Shuriken PDR — a full-auto energy carbine.
    /// </summary>
    public static GunDef Rifle;

    // -------------------------------------------------------------- Sniper ---

    /// <summary>
    /// Recuser Longbow — an energy sniper rifle. Its bolts keep full power
    /// out to 300 m and fade out by 900 m, and a HOLLOW Sentry dies to one.
    /// Hold right click to scope in.
    /// </summary>
    public static GunDef Sniper;

    /// <summary>
    /// Kinetic Revolver — heavy rounds, six rounds then a reload (R).
    /// </summary>
    public static GunDef Revolver;

    /// <summary>
    /// Litany AR6 — a kinetic battle rifle with a red-dot sight; rounds lose
    /// power past 45 m and fade out by 130 m.
    /// </summary>
    public static GunDef RifleKinetic;

    /// <summary>
    /// Benediction Rifle — a kinetic sniper rifle. Five-round magazines,
    /// full power to 350 m, fades out by 1 km.
    /// </summary>
    public static GunDef SniperKinetic;

    /// <summary>
    /// The Pulse Grenade — a rechargeable energy grenade. Thrown: click to
    /// throw (right click shows the arc), it bounces, then bursts after the
    /// fuse or at once on hitting a hostile, hurting everything near it that
    /// isn't behind a wall. After a throw it goes back in the holster for
    /// 15 s before it can be drawn again.
    /// </summary>
    public static GunDef Grenade;

    // -------------------------------------------------------------- helpers ---

    public static bool IsPistol(GunDef gun) => gun == Point || gun == Revolver;

    /// <summary>
    /// Groups the energy Sniper and the kinetic SniperKinetic. These are also the only two
    /// definitions that get a ScopeZoom entry in Create.
    /// </summary>
    public static bool IsSniper(GunDef gun) => gun == Sniper || gun == SniperKinetic;

    /// <summary>
    /// A kinetic gun's numbers, bound as config entries under its section
    /// (the hold under "section Hold"). Kinetic guns effectively never
    /// overheat; magazines do the limiting.
    /// </summary>
    private static GunDef Kinetic(ConfigFile config, string section, GunDef d,
        float damage, float fireRate, bool semiAuto,
        float baseSpread, float spreadPerShot, float maxSpread, float recovery,
        (float start, float end) falloff,
        (float distance, float height, float spread) ads,
        (float pitch, float volume) shot,
        int alloys, float ammo, int magazine, float reload, float recoil,
        float pvp, float range,
        (Vector3 hold, Vector3 right, Vector3 left, Vector3 leftRot,
            Vector3 sprint, Vector3 sprintRot) hold)
    {
        // Hand, hold and sprint entries go in a separate section named after the gun, so
        // "Revolver" gets "Revolver Hold" and "Litany AR6" gets "Litany AR6 Hold". This keeps
        // stats and hand offsets apart in the config file.
        var holdSection = section + " Hold";
        // Kinetic is set here rather than by callers, so every definition built through this
        // method is marked kinetic. The three energy guns never pass through it.
        d.Kinetic = true;
        // Each Bind returns the entry for that section and key. If the config file already holds a
        // value for that key, BepInEx keeps the saved value and the argument only serves as the
        // default, so editing a default here does not change an existing player's setting.
        d.Damage = config.Bind(section, "Damage", damage,
            "Damage per round.");
        // The AcceptableValueRange makes BepInEx clamp the value, so a file value of 50 reads as
        // 20. The kinetic defaults of 0.7, 2.2 and 7 all sit inside 0.2..20.
        d.FireRate = config.Bind(section, "FireRate", fireRate,
            new ConfigDescription("Rounds per second at most.",
                new AcceptableValueRange<float>(0.2f, 20f)));
        d.Range = config.Bind(section, "Range", range,
            "Range in metres.");
        // The Revolver and the Benediction pass true here. The Litany AR6 passes false, which per
        // its Description makes it full auto.
        d.SemiAuto = config.Bind(section, "SemiAuto", semiAuto,
            "One round per click (off: full auto).");
        d.BaseSpread = config.Bind(section, "BaseSpread", baseSpread,
            "Spread when steady (degrees).");
        // Base spread, spread per shot, the cap and recovery arrive as four separate float
        // arguments. The Revolver, for example, starts at 0.6 degrees, adds 1.4 per recent shot
        // and stops at 5.
        d.SpreadPerShot = config.Bind(section, "SpreadPerShot", spreadPerShot,
            "Extra spread per recent shot.");
        d.MaxSpread = config.Bind(section, "MaxSpread", maxSpread,
            "The most spread sustained fire builds up (degrees).");
        d.SpreadRecovery = config.Bind(section, "SpreadRecovery", recovery,
            "How fast accuracy comes back (per second).");
        // Falloff comes in as a (start, end) tuple. For the Revolver, (15, 60) means full damage
        // out to 15 m and none by 60 m, the same distances its Description gives the player.
        d.FalloffStart = config.Bind(section, "FalloffStart", falloff.start,
            "Full damage up to this distance (m)...");
        d.FalloffEnd = config.Bind(section, "FalloffEnd", falloff.end,
            "...falling off to no damage at this distance (m).");
        // Heat is not a parameter: every kinetic gun gets 9999 shots before overheating, so
        // sustained fire is limited by MagazineSize and ReloadTime instead. The cooling and vent
        // entries below are likewise fixed defaults that callers cannot pass.
        d.OverheatShots = config.Bind(section, "OverheatShots", 9999f,
            "Shots in quick succession that overheat it (kinetic: effectively never).");
        d.CoolRate = config.Bind(section, "CoolRate", 1f,
            "Heat lost per second while not firing.");
        d.CoolDelay = config.Bind(section, "CoolDelay", 0.1f,
            "Seconds after a shot before it starts cooling.");
        d.OverheatVentTime = config.Bind(section, "OverheatVentTime", 1f,
            "Seconds an overheated gun takes to vent.");
        // The ads tuple fills three entries in order: distance, sight height, spread. For the
        // Litany AR6 that is (0.12, 0.1485, 0.45), and the height has to stay equal to the red
        // dot's height that Create binds later.
        d.AdsDistance = config.Bind(section, "AdsDistance", ads.distance,
            "How far in front of the eye the gun sits when aiming (m).");
        d.AdsSightHeight = config.Bind(section, "AdsSightHeight", ads.height,
            "Height of the sight line above the grip (m).");
        // Per its description this is a share of hip-fire spread. With the Benediction's 0.02, its
        // 3.5-degree base spread shrinks to 0.07 degrees while aiming.
        d.AdsSpread = config.Bind(section, "AdsSpread", ads.spread,
            "Spread while aiming, as a share of the hip-fire spread.");
        // Pitch is clamped to 0.25..4 and volume, on the next entry, to 0..2. The Benediction's
        // volume of 1.6 falls inside that range.
        d.ShotPitch = config.Bind(section, "ShotPitch", shot.pitch,
            new ConfigDescription("Pitch of the shot sound.",
                new AcceptableValueRange<float>(0.25f, 4f)));
        d.ShotVolume = config.Bind(section, "ShotVolume", shot.volume,
            new ConfigDescription("Volume of the shot sound.",
                new AcceptableValueRange<float>(0f, 2f)));
        // AlloyCost is an int entry, unlike the float stats around it. Its own description says a
        // change applies only on the next game start.
        d.AlloyCost = config.Bind(section, "AlloyCost", alloys,
            "Alloys to fabricate one. Applies on the next game start.");
        // BatteryShots counts every round, loaded magazines included. The Revolver's 36 with a
        // 6-round magazine is six full loads, the Litany AR6's 240 with 30 is eight, and the
        // Benediction's 25 with 5 is five.
        d.BatteryShots = config.Bind(section, "BatteryShots", ammo,
            "Total rounds (magazines included); refilled at a Gun Charging Station.");
        // MagazineSize is an int entry with no range attached, unlike FireRate and the sound
        // entries.
        d.MagazineSize = config.Bind(section, "MagazineSize", magazine,
            "Rounds per magazine.");
        d.ReloadTime = config.Bind(section, "ReloadTime", reload,
            "Seconds a reload takes.");
        // Per its description, recoil is measured against the energy guns' kick of 1. The defaults
        // are 1.6 for the Litany AR6, 2.4 for the Revolver and 4 for the Benediction.
        d.Recoil = config.Bind(section, "Recoil", recoil,
            "Kick per shot (the energy guns' is 1).");
        // Clamped to 0..1 as a share of a player's health. The Benediction passes 1, the top of
        // that range, while the Revolver passes 0.34 and the Litany AR6 0.13.
        d.PvpDamage = config.Bind(section, "PvpDamage", pvp,
            new ConfigDescription(
                "A hit on a player in PvP, as a share of their health.",
                new AcceptableValueRange<float>(0f, 1f)));
        // The hold tuple fills six entries in order: carry offset, right wrist, left wrist,
        // left-hand rotation, sprint offset and sprint rotation. All of them go in the Hold
        // section, not the stats section.
        d.HoldOffsetAdjust = config.Bind(holdSection, "HoldOffsetAdjust", hold.hold,
            "Added to the carry point (right, up, forward, m).");
        // HoldAngle and RightHandRotation have no parameter, so every kinetic gun starts with both
        // at zero. Players can still change them in the file under the gun's Hold section.
        d.HoldAngle = config.Bind(holdSection, "HoldAngle", Vector3.zero,
            "Rotation of the held gun (degrees).");
        // Per the descriptions, the wrist positions are measured in the gun's own space; the right
        // one is measured from the top of the grip.
        d.RightHandPosition = config.Bind(holdSection, "RightHandPosition", hold.right,
            "Right wrist, in the gun's space (m, from the top of the grip).");
        d.RightHandRotation = config.Bind(holdSection, "RightHandRotation", Vector3.zero,
            "Extra rotation of the right hand (degrees).");
        d.LeftHandPosition = config.Bind(holdSection, "LeftHandPosition", hold.left,
            "Left wrist, in the gun's space (m).");
        d.LeftHandRotation = config.Bind(holdSection, "LeftHandRotation", hold.leftRot,
            "Extra rotation of the left hand (degrees).");
        // The Revolver and the Litany AR6 pass the same sprint pair, (-0.06, -0.0132, -0.0792) and
        // (-23.58, -21.01, -15.85). These are also the Shuriken PDR's and the grenade's sprint
        // defaults.
        d.SprintOffset = config.Bind(holdSection, "SprintOffset", hold.sprint,
            "While sprinting the gun moves by this (m).");
        d.SprintAngle = config.Bind(holdSection, "SprintAngle", hold.sprintRot,
            "While sprinting the gun turns by this (degrees).");
        // Returns the same instance it was given. Callers can therefore build the GunDef inline
        // with its Id, Guid and text and assign the result straight to a static field.
        return d;
    }

    /// <summary>The definition an id names (else the Point Blaster).</summary>
    public static GunDef ById(string id) =>
        All.FirstOrDefault(d => d.Id == id) ?? Point;

    /// <summary>The definition a TypeGuid names, if it is one of ours.</summary>
    public static GunDef ByGuid(GUIDUnion guid) =>
        All.FirstOrDefault(d => d.Guid == guid);

    /// <summary>
    /// Build every gun, binding its config entries, and fill All.
    /// </summary>
    public static void Create(ConfigFile config)
    {
        // The Point Blaster binds only BatteryShots itself, under the section "Blaster". Every
        // other stat reuses a member of Plugin that is read at this point, so those members need
        // to be set before Create is called.
        Point = new GunDef
        {
            Id = "point",
            Name = "Point Blaster",
            Guid = new GUIDUnion("c4a1e7f0d2b94a6e8f3150b7a9d2e601"),
            Description =
                "A compact, semi-automatic energy pistol for fighting hostiles on foot. " +
                "Click to fire, hold right click to aim down the sights (steadier and more " +
                "accurate), H to holster, Q to drop. Rapid fire spreads the shots and heats it " +
                "up: about eight quick shots overheat it, and it must vent before firing again. " +
                "Bolts lose power past 10 m and fade out by 50 m, and can't harm ships or crew.",
            Damage = Plugin.Damage,
            FireRate = Plugin.FireRate,
            Range = Plugin.Range,
            SemiAuto = Plugin.SemiAuto,
            BaseSpread = Plugin.BaseSpread,
            SpreadPerShot = Plugin.SpreadPerShot,
            MaxSpread = Plugin.MaxSpread,
            SpreadRecovery = Plugin.SpreadRecovery,
            FalloffStart = Plugin.FalloffStart,
            FalloffEnd = Plugin.FalloffEnd,
            OverheatShots = Plugin.OverheatShots,
            CoolRate = Plugin.CoolRate,
            CoolDelay = Plugin.CoolDelay,
            OverheatVentTime = Plugin.OverheatVentTime,
            AdsDistance = Plugin.AdsDistance,
            AdsSightHeight = Plugin.AdsSightHeight,
            AdsSpread = Plugin.AdsSpread,
            ShotPitch = Plugin.ShotPitch,
            ShotVolume = Plugin.ShotVolume,
            AlloyCost = Plugin.AlloyCost,
            // The battery's full charge, in shots; recharged at a Gun
            // Charging Station.
            BatteryShots = config.Bind("Blaster", "BatteryShots", 80f,
                "Shots on a full charge (recharged at a Gun Charging Station)."),
            HoldOffsetAdjust = Plugin.HoldOffsetAdjust,
            HoldAngle = Plugin.HoldAngle,
            RightHandPosition = Plugin.RightHandPosition,
            RightHandRotation = Plugin.RightHandRotation,
            LeftHandPosition = Plugin.LeftHandPosition,
            LeftHandRotation = Plugin.LeftHandRotation,
            SprintOffset = Plugin.SprintOffset,
            SprintAngle = Plugin.SprintAngle,
        };

        // The Shuriken PDR: the Point Blaster's mechanics, full auto, with a
        // longer reach.
        Rifle = new GunDef
        {
            Id = "challenger",
            Name = "Shuriken PDR",
            Guid = new GUIDUnion("c4a1e7f0d2b94a6e8f3150b7a9d2e602"),
            Long = true,
            Description =
                "A full-auto energy carbine. Hold to fire a steady stream of lighter bolts with " +
                "a longer reach than the pistol; hold right click to aim, H to holster, Q to drop. " +
                "About three seconds of continuous fire overheats it. Bolts lose power past 40 m " +
                "and fade out by 120 m, and can't harm ships or crew.",
            Damage = config.Bind("Rifle", "Damage", 12f,
                "Damage per bolt."),
            FireRate = config.Bind("Rifle", "FireRate", 9f,
                new ConfigDescription("Shots per second while the trigger is held.",
                    new AcceptableValueRange<float>(0.5f, 20f))),
            Range = config.Bind("Rifle", "Range", 800f,
                "Range in metres."),
            SemiAuto = config.Bind("Rifle", "SemiAuto", false,
                "One shot per click (off: full auto)."),
            BaseSpread = config.Bind("Rifle", "BaseSpread", 0.25f,
                "Shot spread when the gun is cool (degrees)."),
            SpreadPerShot = config.Bind("Rifle", "SpreadPerShot", 0.22f,
                "Extra spread per unit of heat (each shot adds 1)."),
            MaxSpread = config.Bind("Rifle", "MaxSpread", 3f,
                "The most spread sustained fire builds up (degrees)."),
            SpreadRecovery = config.Bind("Rifle", "SpreadRecovery", 6f,
                "Heat lost per second (how fast accuracy comes back)."),
            FalloffStart = config.Bind("Rifle", "FalloffStart", 40f,
                "Full damage up to this distance (m)..."),
            FalloffEnd = config.Bind("Rifle", "FalloffEnd", 120f,
                "...falling off to no damage at this distance (m)."),
            OverheatShots = config.Bind("Rifle", "OverheatShots", 28f,
                "Shots in quick succession that overheat the gun."),
            CoolRate = config.Bind("Rifle", "CoolRate", 0.45f,
                "Heat lost per second (of the full bar) while not firing."),
            CoolDelay = config.Bind("Rifle", "CoolDelay", 0.4f,
                "Seconds after a shot before the gun starts cooling."),
            OverheatVentTime = config.Bind("Rifle", "OverheatVentTime", 2.8f,
                "Seconds an overheated gun takes to vent."),
            AdsDistance = config.Bind("Rifle", "AdsDistance", 0.26f,
                "How far in front of the eye the gun sits when aiming (m)."),
            AdsSightHeight = config.Bind("Rifle", "AdsSightHeight", 0.109f,
                "Height of the gun's sight line above its grip (m)."),
            AdsSpread = config.Bind("Rifle", "AdsSpread", 0.35f,
                "Spread while aiming, as a share of the hip-fire spread."),
            ShotPitch = config.Bind("Rifle", "ShotPitch", 2.88f,
                new ConfigDescription("Pitch of the gatling shot sound.",
                    new AcceptableValueRange<float>(0.25f, 4f))),
            ShotVolume = config.Bind("Rifle", "ShotVolume", 0.55f,
                new ConfigDescription("Volume of the gatling shot sound.",
                    new AcceptableValueRange<float>(0f, 2f))),
            AlloyCost = config.Bind("Rifle", "AlloyCost", 40,
                "Alloys to fabricate one. Applies on the next game start."),
            BatteryShots = config.Bind("Rifle", "BatteryShots", 240f,
                "Shots on a full charge (recharged at a Gun Charging Station)."),
            HoldOffsetAdjust = config.Bind("Rifle Hold", "HoldOffsetAdjust", new Vector3(0.116f, 0.0948f, -0.1868f),
                "Added to the carry point (right, up, forward, m)."),
            HoldAngle = config.Bind("Rifle Hold", "HoldAngle", Vector3.zero,
                "Rotation of the held rifle (degrees)."),
            RightHandPosition = config.Bind("Rifle Hold", "RightHandPosition", new Vector3(0.116f, -0.0318f, -0.0149f),
                "Right wrist, in the gun's space (m, from the top of the grip)."),
            RightHandRotation = config.Bind("Rifle Hold", "RightHandRotation", Vector3.zero,
                "Extra rotation of the right hand (degrees)."),
            LeftHandPosition = config.Bind("Rifle Hold", "LeftHandPosition", new Vector3(-0.0695f, 0.0417f, 0.0891f),
                "Left wrist on the handguard, in the gun's space (m)."),
            LeftHandRotation = config.Bind("Rifle Hold", "LeftHandRotation", new Vector3(19.93f, -39.98f, 50.94f),
                "Extra rotation of the left hand (degrees)."),
            SprintOffset = config.Bind("Rifle Hold", "SprintOffset", new Vector3(-0.06f, -0.0132f, -0.0792f),
                "While sprinting the rifle moves by this (m)."),
            SprintAngle = config.Bind("Rifle Hold", "SprintAngle", new Vector3(-23.58f, -21.01f, -15.85f),
                "While sprinting the rifle turns by this (degrees)."),
        };

        // The Recuser Longbow: a scoped energy rifle, the Point Blaster's
        // mechanics with sniper numbers.
        Sniper = new GunDef
        {
            Id = "sniper",
            Name = "Recuser Longbow",
            Guid = new GUIDUnion("c4a1e7f0d2b94a6e8f3150b7a9d2e603"),
            Long = true,
            ShotSound = "beamcaster",
            Description =
                "A long-range energy rifle with a scope. Each heavy bolt takes down a " +
                "HOLLOW Sentry outright; it fires about once a second and is wild from " +
                "the hip. Hold right click to look through the scope (steady and precise), " +
                "H to holster, Q to drop. Five quick shots overheat it. Bolts keep full power " +
                "out to 300 m, and can't harm ships or crew.",
            Damage = config.Bind("Sniper", "Damage", 100f,
                "Damage per bolt."),
            FireRate = config.Bind("Sniper", "FireRate", 1f,
                new ConfigDescription("Shots per second at most.",
                    new AcceptableValueRange<float>(0.2f, 6f))),
            Range = config.Bind("Sniper", "Range", 1500f,
                "Range in metres."),
            SemiAuto = config.Bind("Sniper", "SemiAuto", true,
                "One shot per click (off: full auto)."),
            BaseSpread = config.Bind("Sniper", "BaseSpread", 2.5f,
                "Hip-fire spread when the gun is cool (degrees)."),
            SpreadPerShot = config.Bind("Sniper", "SpreadPerShot", 1f,
                "Extra spread per unit of heat (each shot adds 1)."),
            MaxSpread = config.Bind("Sniper", "MaxSpread", 6f,
                "The most spread sustained fire builds up (degrees)."),
            SpreadRecovery = config.Bind("Sniper", "SpreadRecovery", 2f,
                "Heat lost per second (how fast accuracy comes back)."),
            FalloffStart = config.Bind("Sniper", "FalloffStart", 300f,
                "Full damage up to this distance (m)..."),
            FalloffEnd = config.Bind("Sniper", "FalloffEnd", 900f,
                "...falling off to no damage at this distance (m)."),
            OverheatShots = config.Bind("Sniper", "OverheatShots", 5f,
                "Shots in quick succession that overheat the gun."),
            CoolRate = config.Bind("Sniper", "CoolRate", 0.3f,
                "Heat lost per second (of the full bar) while not firing."),
            CoolDelay = config.Bind("Sniper", "CoolDelay", 0.8f,
                "Seconds after a shot before the gun starts cooling."),
            OverheatVentTime = config.Bind("Sniper", "OverheatVentTime", 3.5f,
                "Seconds an overheated gun takes to vent."),
            AdsDistance = config.Bind("Sniper", "AdsDistance", 0.12f,
                "How far in front of the eye the gun sits when aiming (m)."),
            AdsSightHeight = config.Bind("Sniper", "AdsSightHeight", 0.11f,
                "Height of the scope's centre line above the grip (m)."),
            AdsSpread = config.Bind("Sniper", "AdsSpread", 0.01f,
                "Spread while scoped, as a share of the hip-fire spread."),
            ScopeZoom = config.Bind("Sniper", "ScopeZoom", 4f,
                new ConfigDescription(
                    "Scope magnification (the view narrows this many times).",
                    new AcceptableValueRange<float>(1f, 12f))),
            ShotPitch = config.Bind("Sniper", "ShotPitch", 1f,
                new ConfigDescription("Pitch of the Recuser Beamcaster shot sound.",
                    new AcceptableValueRange<float>(0.25f, 4f))),
            ShotVolume = config.Bind("Sniper", "ShotVolume", 0.7f,
                new ConfigDescription("Volume of the Recuser Beamcaster shot sound.",
                    new AcceptableValueRange<float>(0f, 2f))),
            AlloyCost = config.Bind("Sniper", "AlloyCost", 60,
                "Alloys to fabricate one. Applies on the next game start."),
            BatteryShots = config.Bind("Sniper", "BatteryShots", 25f,
                "Shots on a full charge (recharged at a Gun Charging Station)."),
            HoldOffsetAdjust = config.Bind("Sniper Hold", "HoldOffsetAdjust", new Vector3(0.1712f, 0.0764f, -0.1811f),
                "Added to the carry point (right, up, forward, m)."),
            HoldAngle = config.Bind("Sniper Hold", "HoldAngle", Vector3.zero,
                "Rotation of the held sniper (degrees)."),
            RightHandPosition = config.Bind("Sniper Hold", "RightHandPosition", new Vector3(0.1047f, -0.0311f, -0.0644f),
                "Right wrist, in the gun's space (m, from the top of the grip)."),
            RightHandRotation = config.Bind("Sniper Hold", "RightHandRotation", Vector3.zero,
                "Extra rotation of the right hand (degrees)."),
            LeftHandPosition = config.Bind("Sniper Hold", "LeftHandPosition", new Vector3(-0.0233f, 0.0755f, 0.3216f),
                "Left wrist on the handguard, in the gun's space (m)."),
            LeftHandRotation = config.Bind("Sniper Hold", "LeftHandRotation", new Vector3(16.11f, -16.13f, 58.16f),
                "Extra rotation of the left hand (degrees)."),
            SprintOffset = config.Bind("Sniper Hold", "SprintOffset", new Vector3(-0.0392f, 0.0047f, 0.0482f),
                "While sprinting the sniper moves by this (m)."),
            SprintAngle = config.Bind("Sniper Hold", "SprintAngle", new Vector3(17.39f, -21.01f, -15.85f),
                "While sprinting the sniper turns by this (degrees)."),
        };

        // Kinetic fills the stats and hold entries on this inline GunDef and hands it back. The
        // named arguments map one to one onto its parameters, with tuples grouping falloff,
        // aiming, sound and hold values. Unlike the three rifles, the Revolver leaves Long unset.
        Revolver = Kinetic(config, "Revolver", new GunDef
        {
            Id = "revolver",
            Name = "Kinetic Revolver",
            Guid = new GUIDUnion("c4a1e7f0d2b94a6e8f3150b7a9d2e604"),
            ShotSound = "event:shotgun_fire",
            Description =
                "A kinetic revolver: six heavy rounds, then a reload (R). Hits about twice " +
                "as hard as the Point Blaster but fires slower, kicks harder and spreads more. " +
                "Rounds lose power past 15 m and fade out by 60 m. Ammo refills at a Gun Charging " +
                "Station; can't harm ships or crew.",
        }, damage: 45f, fireRate: 2.2f, semiAuto: true,
        baseSpread: 0.6f, spreadPerShot: 1.4f, maxSpread: 5f, recovery: 3f,
        falloff: (15f, 60f), ads: (0.30f, 0.072f, 0.5f),
        shot: (1.15f, 0.7f), alloys: 25, ammo: 36f, magazine: 6,
        reload: 2.4f, recoil: 2.4f, pvp: 0.34f, range: 400f,
        hold: (new(0.116f, 0, 0), new(0.0907f, -0.0063f, -0.0616f),
               new(-0.0566f, 0.0297f, -0.1574f), new(-51.37f, -9.34f, 0),
               new(-0.06f, -0.0132f, -0.0792f), new(-23.58f, -21.01f, -15.85f)));

        // ShotSound here is one string holding several names, with an "event:" prefix and ';' and
        // '|' separators, as the other kinetic guns' ShotSound strings also use. Keep the same
        // separators when editing it. The section name contains a space, so the hold section
        // becomes "Litany AR6 Hold".
        RifleKinetic = Kinetic(config, "Litany AR6", new GunDef
        {
            Id = "rifle_kinetic",
            Name = "Litany AR6",
            Guid = new GUIDUnion("c4a1e7f0d2b94a6e8f3150b7a9d2e605"),
            Long = true,
            ShotSound = "event:orison|shoot;orison|fire;orison;heavyautocannon;autocannon;litanyminigun|shooting",
            Description =
                "A kinetic battle rifle with a red-dot sight: thirty-round magazines " +
                "(R to reload), full auto. Harder-hitting than the Shuriken PDR but " +
                "slower, with more kick and spread. Rounds lose power past 45 m and fade " +
                "out by 130 m. Ammo refills at a Gun Charging Station; can't harm ships or crew.",
        }, damage: 18f, fireRate: 7f, semiAuto: false,
        baseSpread: 0.5f, spreadPerShot: 0.4f, maxSpread: 4.5f, recovery: 4f,
        falloff: (45f, 130f), ads: (0.12f, 0.1485f, 0.45f),
        shot: (1.35f, 0.55f), alloys: 45, ammo: 240f, magazine: 30,
        reload: 2.6f, recoil: 1.6f, pvp: 0.13f, range: 800f,
        hold: (new(0.1202f, 0.0467f, -0.1882f), new(0.116f, -0.0318f, -0.0149f),
               new(-0.0827f, 0.0651f, 0.1113f), new(20.78f, -35.31f, 49.67f),
               new(-0.06f, -0.0132f, -0.0792f), new(-23.58f, -21.01f, -15.85f)));

        // These Raise calls take entries that exist only after Rifle and RifleKinetic are built,
        // so they must stay below both. Each pairs an entry with a value other than its bound
        // default. RifleKinetic.ShotPitch defaults to 1.35 and is given 1. Rifle.HoldOffsetAdjust
        // defaults to (0.116, 0.0948, -0.1868) and is given (0.116, 0, -0.0934).
        ConfigUpgrade.Raise(RifleKinetic.ShotPitch, 1f);
        ConfigUpgrade.Raise(Rifle.HoldOffsetAdjust, new Vector3(0.116f, 0f, -0.0934f));
        // For the Shuriken PDR, the left hand's default (-0.0695, 0.0417, 0.0891) is paired with
        // (-0.0525, 0.004, 0.2532), and the next line pairs its rotation with (20.78, -10.26,
        // 49.67).
        ConfigUpgrade.Raise(Rifle.LeftHandPosition, new Vector3(-0.0525f, 0.004f, 0.2532f));
        ConfigUpgrade.Raise(Rifle.LeftHandRotation, new Vector3(20.78f, -10.26f, 49.67f));
        // The Litany AR6 gets the same carry offset and left-hand rotation values as the Shuriken
        // PDR above, but its own left-hand position of (-0.0525, 0, 0.3).
        ConfigUpgrade.Raise(RifleKinetic.HoldOffsetAdjust, new Vector3(0.116f, 0f, -0.0934f));
        ConfigUpgrade.Raise(RifleKinetic.LeftHandPosition, new Vector3(-0.0525f, 0f, 0.3f));
        ConfigUpgrade.Raise(RifleKinetic.LeftHandRotation, new Vector3(20.78f, -10.26f, 49.67f));

        // The hold values passed here equal the energy Sniper's "Sniper Hold" defaults exactly.
        // They are bound under "Benediction Rifle Hold", though, so each rifle's entries can be
        // adjusted on their own.
        SniperKinetic = Kinetic(config, "Benediction Rifle", new GunDef
        {
            Id = "sniper_kinetic",
            Name = "Benediction Rifle",
            Guid = new GUIDUnion("c4a1e7f0d2b94a6e8f3150b7a9d2e606"),
            Long = true,
            ShotSound = "event:sniper_shot;benedictioncannon;railgun",
            Description =
                "A kinetic sniper rifle with a scope: five-round magazines (R to " +
                "reload). One round downs most hostiles; it fires slowly, kicks hard and " +
                "is wild from the hip. Rounds keep full power out to 350 m. Ammo refills " +
                "at a Gun Charging Station; can't harm ships or crew.",
        }, damage: 150f, fireRate: 0.7f, semiAuto: true,
        baseSpread: 3.5f, spreadPerShot: 1.5f, maxSpread: 7f, recovery: 1.5f,
        falloff: (350f, 1000f), ads: (0.12f, 0.11f, 0.02f),
        shot: (1f, 1.6f), alloys: 70, ammo: 25f, magazine: 5,
        reload: 3.2f, recoil: 4f, pvp: 1f, range: 1500f,
        hold: (new(0.1712f, 0.0764f, -0.1811f), new(0.1047f, -0.0311f, -0.0644f),
               new(-0.0233f, 0.0755f, 0.3216f), new(16.11f, -16.13f, 58.16f),
               new(-0.0392f, 0.0047f, 0.0482f), new(17.39f, -21.01f, -15.85f)));

        // RedDot, RedDotSize and ScopeZoom are not parameters of Kinetic, so they are bound here,
        // after the guns are built, in each gun's own stats section. The dot's height of 0.1485
        // matches the ads height passed for the Litany AR6 above, and the entry's description asks
        // for the two to stay equal.
        RifleKinetic.RedDot = config.Bind("Litany AR6", "RedDotPosition",
            new Vector3(0f, 0.1485f, 0.2f),
            "The sight's red dot, in the gun's space (right, up, forward, m). Keep its height " +
            "equal to AdsSightHeight: the view then looks straight through the dot, so shots land on it.");
        // At the default of 0.0016 m, the dot is 1.6 mm across.
        RifleKinetic.RedDotSize = config.Bind("Litany AR6", "RedDotSize", 0.0016f,
            "Diameter of the red dot (m).");
        // Defaults to 5, against the energy Sniper's 4, and both are clamped to 1..12. The key
        // name is the same, but it sits under a different section, so the two are separate
        // entries.
        SniperKinetic.ScopeZoom = config.Bind("Benediction Rifle", "ScopeZoom", 5f,
            new ConfigDescription("Scope magnification.",
                new AcceptableValueRange<float>(1f, 12f)));

        RifleKinetic.RoundScale = 0.8f;  // the visible rounds are smaller
        // LoopShotLength and the two ShotSpeed values below are plain assignments rather than
        // bound entries. They do not appear in the config file and can only be changed here, and
        // only these three definitions get them in Create.
        RifleKinetic.LoopShotLength = 0.017f;
        SniperKinetic.ShotSpeed = 4f;
        // The energy Sniper's 3 sits below the kinetic Benediction's 4.
        Sniper.ShotSpeed = 3f;

        // The Pulse Grenade — a throwable, not a gun.
        Grenade = CreateGrenade(config);

        // Clearing first keeps a second Create call from adding every definition twice. That call
        // builds new instances, so without the clear the earlier ones would remain in All next to
        // them.
        All.Clear();
        // The order here is the wrist order named in All's summary. ById and ByGuid use
        // FirstOrDefault, so an earlier entry wins on a shared Id or Guid; the seven Ids and seven
        // Guids here are all distinct.
        All.Add(Point);
        All.Add(Rifle);
        All.Add(Sniper);
        All.Add(Revolver);
        All.Add(RifleKinetic);
        All.Add(SniperKinetic);
        // The grenade goes into All as well, so ById("grenade") and ByGuid find it like any gun.
        // In Create it is the only definition with Thrown set.
        All.Add(Grenade);
    }

    /// <summary>The Pulse Grenade's definition.</summary>
    private static GunDef CreateGrenade(ConfigFile config)
    {
        // Binds entries under "Pulse Grenade" and "Pulse Grenade Hold", filling every stat field
        // the guns use, including those whose descriptions call them unused. Two keys differ from
        // their field names: FireRate is stored as "ThrowRate" and BatteryShots as "Charges". Its
        // ranges also differ from the guns': ThrowRate clamps to 0.2..4, ShotVolume to 0..3 and
        // PvpDamage to 0..2. BlastRadius, FuseTime, ThrowSpeed and Cooldown are set only on this
        // definition in this class.
        return new GunDef
        {
            Id = "grenade",
            Name = "Pulse Grenade",
            Guid = new GUIDUnion("c4a1e7f0d2b94a6e8f3150b7a9d2e607"),
            Thrown = true,
            Description =
                "A rechargeable energy grenade. Click to throw (hold right click to see where it " +
                "will go); it bounces, then bursts after a moment, or at once on hitting a hostile, " +
                "hurting every hostile near it that isn't behind a wall. After a throw it goes back " +
                "in your holster for 15 s before you can draw it again. Ten throws per charge, " +
                "refilled at a Gun Charging Station. Can't harm ships or crew.",
            Damage = config.Bind("Pulse Grenade", "Damage", 140f,
                "Damage at the centre of the blast (down to a quarter at its edge)."),
            BlastRadius = config.Bind("Pulse Grenade", "BlastRadius", 6f,
                "Radius of the blast (m)."),
            FuseTime = config.Bind("Pulse Grenade", "FuseTime", 2.2f,
                "Seconds from the throw to the blast (sooner on hitting a hostile)."),
            ThrowSpeed = config.Bind("Pulse Grenade", "ThrowSpeed", 15f,
                "Speed it leaves your hand at (m/s)."),
            Cooldown = config.Bind("Pulse Grenade", "Cooldown", 15f,
                "Seconds after a throw before the next grenade can be drawn " +
                "(it goes into the holster when thrown)."),
            FireRate = config.Bind("Pulse Grenade", "ThrowRate", 1f,
                new ConfigDescription("Throws per second at most.",
                    new AcceptableValueRange<float>(0.2f, 4f))),
            Range = config.Bind("Pulse Grenade", "Range", 60f, "(Unused: grenades fly where they're thrown.)"),
            SemiAuto = config.Bind("Pulse Grenade", "SemiAuto", true,
                "One throw per click."),
            BaseSpread = config.Bind("Pulse Grenade", "BaseSpread", 0f, "(Unused for grenades.)"),
            SpreadPerShot = config.Bind("Pulse Grenade", "SpreadPerShot", 0f, "(Unused for grenades.)"),
            MaxSpread = config.Bind("Pulse Grenade", "MaxSpread", 0f, "(Unused for grenades.)"),
            SpreadRecovery = config.Bind("Pulse Grenade", "SpreadRecovery", 1f, "(Unused for grenades.)"),
            FalloffStart = config.Bind("Pulse Grenade", "FalloffStart", 0f, "(Unused for grenades.)"),
            FalloffEnd = config.Bind("Pulse Grenade", "FalloffEnd", 60f, "(Unused for grenades.)"),
            OverheatShots = config.Bind("Pulse Grenade", "OverheatShots", 9999f, "(Grenades don't overheat.)"),
            CoolRate = config.Bind("Pulse Grenade", "CoolRate", 1f, "(Unused for grenades.)"),
            CoolDelay = config.Bind("Pulse Grenade", "CoolDelay", 0.1f, "(Unused for grenades.)"),
            OverheatVentTime = config.Bind("Pulse Grenade", "OverheatVentTime", 1f, "(Unused for grenades.)"),
            AdsDistance = config.Bind("Pulse Grenade", "AdsDistance", 0.3f, "(Unused: right click shows the throw's arc.)"),
            AdsSightHeight = config.Bind("Pulse Grenade", "AdsSightHeight", 0.05f, "(Unused for grenades.)"),
            AdsSpread = config.Bind("Pulse Grenade", "AdsSpread", 1f, "(Unused for grenades.)"),
            ShotPitch = config.Bind("Pulse Grenade", "ShotPitch", 1.1f,
                new ConfigDescription("Pitch of the blast.",
                    new AcceptableValueRange<float>(0.25f, 4f))),
            ShotVolume = config.Bind("Pulse Grenade", "ShotVolume", 1.4f,
                new ConfigDescription("Volume of the blast.",
                    new AcceptableValueRange<float>(0f, 3f))),
            AlloyCost = config.Bind("Pulse Grenade", "AlloyCost", 30,
                "Alloys to fabricate one. Applies on the next game start."),
            BatteryShots = config.Bind("Pulse Grenade", "Charges", 10f,
                "Grenades on a full charge (recharged at a Gun Charging Station; unlimited in PvP)."),
            PvpDamage = config.Bind("Pulse Grenade", "PvpDamage", 0.9f,
                new ConfigDescription("A player at the centre of the blast in PvP, as a share of their health.",
                    new AcceptableValueRange<float>(0f, 2f))),
            HoldOffsetAdjust = config.Bind("Pulse Grenade Hold", "HoldOffsetAdjust", new Vector3(0.15f, 0.02f, 0.05f),
                "Added to the carry point (right, up, forward, m)."),
            HoldAngle = config.Bind("Pulse Grenade Hold", "HoldAngle", Vector3.zero,
                "Rotation of the held grenade (degrees)."),
            RightHandPosition = config.Bind("Pulse Grenade Hold", "RightHandPosition", new Vector3(0.06f, -0.05f, -0.05f),
                "Right wrist, in the grenade's space (m, from its middle)."),
            RightHandRotation = config.Bind("Pulse Grenade Hold", "RightHandRotation", Vector3.zero,
                "Extra rotation of the right hand (degrees)."),
            LeftHandPosition = config.Bind("Pulse Grenade Hold", "LeftHandPosition", new Vector3(-0.06f, -0.07f, -0.06f),
                "Left wrist, cupped under it (m)."),
            LeftHandRotation = config.Bind("Pulse Grenade Hold", "LeftHandRotation", new Vector3(-61.98f, -22.92f, 22.5f),
                "Extra rotation of the left hand (degrees)."),
            SprintOffset = config.Bind("Pulse Grenade Hold", "SprintOffset", new Vector3(-0.06f, -0.0132f, -0.0792f),
                "While sprinting it moves by this (m)."),
            SprintAngle = config.Bind("Pulse Grenade Hold", "SprintAngle", new Vector3(-23.58f, -21.01f, -15.85f),
                "While sprinting it turns by this (degrees)."),
        };
    }
}
