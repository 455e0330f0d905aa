/*
 * Binds every Warden tunable as a BepInEx entry under the "HOLLOW Warden" section. The boss code
 * reads them through these static fields, so Bind must run first. BepInEx keeps each entry that
 * has an AcceptableValueRange within that range; the other entries take any value. Some entries
 * are passed to ConfigUpgrade.Raise right after their Bind.
 */
using BepInEx.Configuration;

namespace VoidGuns.Content
{
    // The Warden's tunables — Void Breach's boss.
    internal static class WardenSettings
    {
        internal static ConfigEntry<float> Health;
        internal static ConfigEntry<float> Speed;
        internal static ConfigEntry<float> ArenaRadius;
        internal static ConfigEntry<float> AggroRange;
        internal static ConfigEntry<float> KeepDistance;
        internal static ConfigEntry<float> StepVolume;
        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<float> EngageRange;
        internal static ConfigEntry<float> LaserRange;
        internal static ConfigEntry<float> LaserWindup;
        internal static ConfigEntry<float> LaserDuration;
        internal static ConfigEntry<float> LaserSweep;
        internal static ConfigEntry<float> LaserDamage;
        internal static ConfigEntry<float> LaserCooldown;
        internal static ConfigEntry<float> LaserVolume;
        internal static ConfigEntry<float> LaserTrackSpeed;
        internal static ConfigEntry<float> StompRange;
        internal static ConfigEntry<float> StompCooldown;
        internal static ConfigEntry<float> StompDamage;
        internal static ConfigEntry<float> WaveSpeed;
        internal static ConfigEntry<float> WaveRadius;
        internal static ConfigEntry<float> WaveClear;
        internal static ConfigEntry<float> Phase2At;
        internal static ConfigEntry<float> WeakMultiplier;
        internal static ConfigEntry<float> ArmouredMultiplier;
        internal static ConfigEntry<float> AddsInterval;
        internal static ConfigEntry<float> LaterPhasePause;
        internal static ConfigEntry<int> AddsBase;
        internal static ConfigEntry<int> AddsPerExtraPlayer;
        internal static ConfigEntry<float> Phase3At;
        internal static ConfigEntry<float> WallTime;
        internal static ConfigEntry<float> FloorTime;
        internal static ConfigEntry<float> ClimbHeight;
        internal static ConfigEntry<float> CannonCooldown;
        internal static ConfigEntry<float> CannonDamage;
        internal static ConfigEntry<float> CannonRadius;
        internal static ConfigEntry<float> CannonFlight;

        public static void Bind(ConfigFile config)
        {
            Health = config.Bind("HOLLOW Warden", "Health", 4500f, "Hit points of the Warden, Void Breach's boss (before its player scaling).");
            ConfigUpgrade.Raise(Health, 6000f);
            Speed = config.Bind("HOLLOW Warden", "Speed", 1.8f, "Walking speed (m/s).");
            // By these descriptions, ArenaRadius (9 m) is smaller than EngageRange (12.5 m), so it
            // fights players it cannot walk right up to.
            ArenaRadius = config.Bind("HOLLOW Warden", "ArenaRadius", 9f, "How far (m) it walks from where it was spawned (the core's centre).");
            AggroRange = config.Bind("HOLLOW Warden", "AggroRange", 40f, "How far (m) it notices players.");
            KeepDistance = config.Bind("HOLLOW Warden", "KeepDistance", 7f, "How close (m) it likes to be to its target.");
            EngageRange = config.Bind("HOLLOW Warden", "EngageRange", 12.5f, "It only fights players within this distance (m) of where it was spawned (the core's middle: its round room reaches about 12 m each way, the door at 12 m), and idles otherwise.");
            ConfigUpgrade.Raise(EngageRange, 11f);
            // A 0.93 scale makes the 10 m by 5.4 m model about 9.3 m across and 5.0 m tall.
            Scale = config.Bind("HOLLOW Warden", "Scale", 0.93f, new ConfigDescription(
                "Its size, times the converted model (10 m across, 5.4 m tall). 0.93 since 2026-10-30 (user: 7% smaller).",
                new AcceptableValueRange<float>(0.5f, 1.5f)));
            LaserRange = config.Bind("HOLLOW Warden", "LaserRange", 40f, "It fires its laser at a player in sight within this range (m).");
            // With the defaults, one beam lasts 1.2 s of warning plus 2.8 s of fire, 4 s in all.
            LaserWindup = config.Bind("HOLLOW Warden", "LaserWindup", 1.2f, "Seconds of the aiming line before the beam fires (the warning).");
            LaserDuration = config.Bind("HOLLOW Warden", "LaserDuration", 2.8f, "Seconds the beam fires.");
            // Centred on the player, 80° means 40° to each side.
            LaserSweep = config.Bind("HOLLOW Warden", "LaserSweep", 80f, "Degrees the beam sweeps across, centred on the player.");
            // This is per second: at 0.3, a full 2.8 s beam would deal 0.84 of a player's maximum
            // health.
            LaserDamage = config.Bind("HOLLOW Warden", "LaserDamage", 0.3f, new ConfigDescription("Damage per second inside the beam, as a share of the player's maximum health.",
                new AcceptableValueRange<float>(0f, 2f)));
            LaserTrackSpeed = config.Bind("HOLLOW Warden", "LaserTrackSpeed", 5f,
                "How fast (m/s) the beam's sweep follows its target: faster than a walk, slower than a sprint or a grapple (user, 2026-10-30).");
            // 9 s give or take 2 means 7 to 11 s; from phase 2, LaterPhasePause scales it, so 9 ×
            // 0.6 = 5.4 s.
            LaserCooldown = config.Bind("HOLLOW Warden", "LaserCooldown", 9f, "Seconds between beams (give or take 2).");
            LaserVolume = config.Bind("HOLLOW Warden", "LaserVolume", 1.3f, new ConfigDescription("Volume of the beam.",
                new AcceptableValueRange<float>(0f, 3f)));
            StompRange = config.Bind("HOLLOW Warden", "StompRange", 14f, "It stomps when a player is within this range (m).");
            // With the defaults, 5.5 to 8.5 s between stomps.
            StompCooldown = config.Bind("HOLLOW Warden", "StompCooldown", 7f, "Seconds between stomps (give or take 1.5).");
            StompDamage = config.Bind("HOLLOW Warden", "StompDamage", 0.25f, new ConfigDescription("Damage of the shockwave, as a share of the player's maximum health.",
                new AcceptableValueRange<float>(0f, 1f)));
            WaveSpeed = config.Bind("HOLLOW Warden", "WaveSpeed", 10f, "How fast the shockwave ring spreads (m/s).");
            // At 10 m/s the ring takes 1.6 s to reach its 16 m edge.
            WaveRadius = config.Bind("HOLLOW Warden", "WaveRadius", 16f, "How far the shockwave spreads (m).");
            WaveClear = config.Bind("HOLLOW Warden", "WaveClear", 0.35f, "A player this high (m) over where it stomped as the ring passes clears it; so does anyone off the floor (a jump).");
            ConfigUpgrade.Raise(WaveClear, 0.55f);
            // A share of its health: with the 4500 default, phase 2 starts below 2700 and phase 3
            // (Phase3At 0.25) below 1125.
            Phase2At = config.Bind("HOLLOW Warden", "Phase2At", 0.6f, new ConfigDescription("Phase 2 below this share of its health: its armour comes off and it calls Sentries over itself.",
                new AcceptableValueRange<float>(0f, 1f)));
            LaterPhasePause = config.Bind("HOLLOW Warden", "LaterPhasePause", 0.6f, new ConfigDescription("From phase 2: the pauses between its laser and stomps times this (0.6 = 40% shorter).",
                new AcceptableValueRange<float>(0.1f, 1f)));
            // From phase 2, a weak point takes 2× damage and anywhere else 0.5×, a fourfold
            // difference.
            WeakMultiplier = config.Bind("HOLLOW Warden", "WeakMultiplier", 2f, "From phase 2: damage times this on its exposed weak points (where the armour plates were).");
            ArmouredMultiplier = config.Bind("HOLLOW Warden", "ArmouredMultiplier", 0.5f, "From phase 2: damage times this anywhere else.");
            // By the descriptions, a wave is AddsBase plus AddsPerExtraPlayer for each player
            // after the first: the defaults 1 and 1 give 3 Sentries for three players.
            AddsBase = config.Bind("HOLLOW Warden", "AddsBase", 1, new ConfigDescription("Sentries in each wave it calls over itself (solo).",
                new AcceptableValueRange<int>(0, 12)));
            ConfigUpgrade.Raise(AddsBase, 3);
            ConfigUpgrade.Raise(AddsBase, 2);
            AddsPerExtraPlayer = config.Bind("HOLLOW Warden", "AddsPerExtraPlayer", 1, new ConfigDescription("More Sentries a wave for each player after the first.",
                new AcceptableValueRange<int>(0, 6)));
            AddsInterval = config.Bind("HOLLOW Warden", "AddsInterval", 30f, "Seconds between waves (a wave only tops up to its size).");
            ConfigUpgrade.Raise(AddsInterval, 22f);
            Phase3At = config.Bind("HOLLOW Warden", "Phase3At", 0.25f, new ConfigDescription("Phase 3 below this share of its health: it climbs the arena's wall and fires down.",
                new AcceptableValueRange<float>(0f, 1f)));
            // One climb cycle with the defaults is 12 s on the wall and 8 s on the floor, 20 s in
            // all.
            WallTime = config.Bind("HOLLOW Warden", "WallTime", 12f, "Seconds it stays on the wall each climb.");
            FloorTime = config.Bind("HOLLOW Warden", "FloorTime", 8f, "Seconds back on the floor (it lands with a stomp) before it climbs again.");
            ClimbHeight = config.Bind("HOLLOW Warden", "ClimbHeight", 3.8f, "How high up the wall (m) its middle clings.");
            // At 2.4 s apart, a 12 s stay on the wall allows about 5 shells.
            CannonCooldown = config.Bind("HOLLOW Warden", "CannonCooldown", 2.4f, "Seconds between its cannon shells from the wall.");
            CannonDamage = config.Bind("HOLLOW Warden", "CannonDamage", 0.3f, new ConfigDescription("A shell's damage at the middle of its blast, as a share of the player's maximum health (less towards the edge).",
                new AcceptableValueRange<float>(0f, 1f)));
            CannonRadius = config.Bind("HOLLOW Warden", "CannonRadius", 4.5f, "The shell's blast radius (m).");
            // This multiplies the usual 1.3 to 2.8 s, so a value of 2 gives 2.6 to 5.6 s.
            CannonFlight = config.Bind("HOLLOW Warden", "CannonFlight", 1.0f, new ConfigDescription("Shell flight time, times the usual (about 1.3 to 2.8 s by distance). Higher: slower, higher arcs.",
                new AcceptableValueRange<float>(0.3f, 3f)));
            StepVolume = config.Bind("HOLLOW Warden", "StepVolume", 1f, new ConfigDescription("Volume of its footfalls.",
                new AcceptableValueRange<float>(0f, 3f)));
        }
    }
}
