/*
 * Declares the HOLLOW Titan's options as BepInEx config entries in a single section. Bind must run
 * before any entry is read, since the fields stay null until then.
 */
using BepInEx.Configuration;

namespace VoidGuns.Content;

/// <summary>
/// Settings of the HOLLOW Titan (see <see cref="StationEnemy"/> and <see cref="TitanEnemy"/>)
/// </summary>
internal static class TitanSettings
{
    /// <summary>
    /// Units and meanings are given in each entry's description in Bind.
    /// </summary>
    public static ConfigEntry<float> Health, Scale, Speed, AggroRange, LaserRange, LaserDuration,
        LaserSweep, LaserDamage, LaserWindup, LaserCooldown, MeleeRange, MeleeDamage, Share,
        LaserVolume, StepVolume;
    public static ConfigEntry<string> LaserEvent;

    /// <summary>
    /// BepInEx clamps entries that carry an AcceptableValueRange into that range; the plain float
    /// entries accept any value, including zero or negative.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        // Keys match the field names except Share, stored as EncounterShare; renaming a key makes
        // BepInEx treat it as a new setting holding its default.
        Health = config.Bind("HOLLOW Titan", "Health", 600f, "Hit points (six Recuser Longbow shots, thirty Point Blaster hits).");
        Scale = config.Bind("HOLLOW Titan", "Scale", 1.3f, "Size (1 = the model's 2.5 m tall). Applies to newly spawned ones.");
        Speed = config.Bind("HOLLOW Titan", "Speed", 2.6f, "Chasing speed, m/s (walking is half of it).");
        AggroRange = config.Bind("HOLLOW Titan", "AggroRange", 40f, "How far away (m) it notices a player it can see.");
        LaserRange = config.Bind("HOLLOW Titan", "LaserRange", 35f, "It fires its laser at a player in sight within this range (m).");
        LaserWindup = config.Bind("HOLLOW Titan", "LaserWindup", 0.9f, "Seconds of the aiming line before the beam fires (the warning).");
        LaserDuration = config.Bind("HOLLOW Titan", "LaserDuration", 3f, "Seconds the beam fires.");
        LaserSweep = config.Bind("HOLLOW Titan", "LaserSweep", 50f, "Degrees the beam sweeps across, centred on the player.");
        // A value of 0.25 means a player standing in the beam for its whole 3 s default duration
        // loses 75% of maximum health.
        LaserDamage = config.Bind("HOLLOW Titan", "LaserDamage", 0.25f, new ConfigDescription(
            "Damage per second inside the beam, as a share of the player's maximum health.",
            new AcceptableValueRange<float>(0f, 2f)));
        LaserCooldown = config.Bind("HOLLOW Titan", "LaserCooldown", 7.5f, "Seconds between beams (give or take 1.5).");
        MeleeRange = config.Bind("HOLLOW Titan", "MeleeRange", 3.5f, "A player this close (m) gets struck instead of lasered.");
        MeleeDamage = config.Bind("HOLLOW Titan", "MeleeDamage", 0.3f, new ConfigDescription(
            "Damage of a strike, as a share of the player's maximum health.",
            new AcceptableValueRange<float>(0f, 1f)));
        // A share between 0 and 1, clamped by its range.
        Share = config.Bind("HOLLOW Titan", "EncounterShare", 0.12f, new ConfigDescription(
            "Chance each station encounter enemy is a Titan (aboard only, where there's a floor and room; one per encounter at most).",
            new AcceptableValueRange<float>(0f, 1f)));
        LaserVolume = config.Bind("HOLLOW Titan", "LaserVolume", 1.2f, new ConfigDescription(
            "Volume of the beam.", new AcceptableValueRange<float>(0f, 3f)));
        StepVolume = config.Bind("HOLLOW Titan", "StepVolume", 0.8f, new ConfigDescription(
            "Volume of its footfalls.", new AcceptableValueRange<float>(0f, 3f)));
        // Stored as a single string holding the ';'-separated alternatives.
        LaserEvent = config.Bind("HOLLOW Titan", "LaserEvent", "event:energymorph_beamloop;beam_loop;beamcaster", "The game sound for the beam (keywords, alternatives separated by ';').");
    }
}
