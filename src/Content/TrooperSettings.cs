/*
 * Declares the Trooper enemy's tunable values as BepInEx config entries and binds them all in one
 * call. Bind must run once with the plugin's ConfigFile before any field is read, because every
 * field stays null until then. Other code then reads each entry's Value. After binding, some
 * entries are passed to ConfigUpgrade.Raise along with a float or int floor, so those calls only
 * ever see entries that already hold their saved values.
 */
using BepInEx.Configuration;

namespace VoidGuns.Content
{
    internal static class TrooperSettings
    {
        /// <summary>
        /// Gameplay code reads these through each entry's Value. Each one stays null until Bind has
        /// run.
        /// </summary>
        public static ConfigEntry<float> Health;
        public static ConfigEntry<float> Scale;
        public static ConfigEntry<float> Speed;
        public static ConfigEntry<float> AggroRange;
        public static ConfigEntry<float> FireRange;
        public static ConfigEntry<float> Damage;
        public static ConfigEntry<float> BoltSpeed;
        public static ConfigEntry<float> Spread;
        public static ConfigEntry<float> MeleeDamage;
        public static ConfigEntry<float> DashChance;
        /// <summary>
        /// This field is bound under the key EncounterShare, not its own name. The section and key
        /// are what match a saved value in the file, so renaming the key leaves the old value
        /// unused.
        /// </summary>
        public static ConfigEntry<float> Share;
        public static ConfigEntry<float> StepVolume;
        public static ConfigEntry<float> ShotVolume;
        public static ConfigEntry<float> BoostVolume;
        public static ConfigEntry<float> VoiceVolume;
        public static ConfigEntry<float> NoiseInterval;
        public static ConfigEntry<float> FlySpeed;
        public static ConfigEntry<float> FlyDistance;
        public static ConfigEntry<float> AdvanceDistance;
        /// <summary>
        /// These two are integer entries. With the defaults, the magazine holds four full bursts
        /// (16 / 4).
        /// </summary>
        public static ConfigEntry<int> Burst;
        public static ConfigEntry<int> Magazine;

        /// <summary>
        /// Every entry is filed under this one section, so changing the string moves all keys to a
        /// fresh section.
        /// </summary>
        private const string Section = "HOLLOW Trooper";

        public static void Bind(ConfigFile config)
        {
            // config.Bind returns an entry holding the saved value when this section and key
            // already exist in the file. Otherwise the entry takes the default given here.
            Health = config.Bind(Section, "Health", 320f, "Hit points (sixteen Point Blaster hits, four Recuser Longbow shots).");
            Scale = config.Bind(Section, "Scale", 1f, "Size (1 = 2.2 m tall). Applies to newly spawned ones.");
            Speed = config.Bind(Section, "Speed", 2.8f, "Walking speed when chasing, m/s (roaming is 55% of it). From far away it boosts forward.");
            AggroRange = config.Bind(Section, "AggroRange", 45f, "How far away (m) it notices a player it can see.");
            FireRange = config.Bind(Section, "FireRange", 28f, "It stops and shoots at a player in sight within this range (m).");
            // Damage is a fraction of the player's maximum health. For example, 0.09 against 100
            // health is 9 per bolt, or 36 when all four shots of a default burst land. The range
            // limits it to between 0 and 1.
            Damage = config.Bind(Section, "Damage", 0.09f, new ConfigDescription("Damage per bolt, as a share of the player's maximum health.", new AcceptableValueRange<float>(0f, 1f)));
            BoltSpeed = config.Bind(Section, "BoltSpeed", 34f, "Bolt speed, m/s.");
            Spread = config.Bind(Section, "Spread", 1.8f, "Aim error, degrees (each shot is off by up to this).");
            Burst = config.Bind(Section, "Burst", 4, new ConfigDescription("Shots per burst.", new AcceptableValueRange<int>(1, 10)));
            Magazine = config.Bind(Section, "Magazine", 16, new ConfigDescription("Shots before it crouches to vent its gun (a chance to push it).", new AcceptableValueRange<int>(1, 60)));
            MeleeDamage = config.Bind(Section, "MeleeDamage", 0.2f, new ConfigDescription("Damage of its thruster bash up close, as a share of the player's maximum health.", new AcceptableValueRange<float>(0f, 1f)));
            DashChance = config.Bind(Section, "DashChance", 0.45f, new ConfigDescription("Chance it boosts aside when shot (at most every 4 s).", new AcceptableValueRange<float>(0f, 1f)));
            Share = config.Bind(Section, "EncounterShare", 0.3f, new ConfigDescription("Share of station encounter enemies that are Troopers (on a floor aboard; anywhere in zero-g).", new AcceptableValueRange<float>(0f, 1f)));
            StepVolume = config.Bind(Section, "StepVolume", 0.7f, new ConfigDescription("Volume of its footfalls.", new AcceptableValueRange<float>(0f, 3f)));
            ShotVolume = config.Bind(Section, "ShotVolume", 0.8f, new ConfigDescription("Volume of its shots.", new AcceptableValueRange<float>(0f, 3f)));
            BoostVolume = config.Bind(Section, "BoostVolume", 0.9f, new ConfigDescription("Volume of its thrusters and vents.", new AcceptableValueRange<float>(0f, 3f)));
            VoiceVolume = config.Bind(Section, "VoiceVolume", 1f, new ConfigDescription("Volume of its voice: appearing, spotting you, its noises and its death.", new AcceptableValueRange<float>(0f, 3f)));
            NoiseInterval = config.Bind(Section, "NoiseInterval", 10f, "Average seconds between its idle noises (0 = none).");
            FlySpeed = config.Bind(Section, "FlySpeed", 7f, "Flying speed on its thrusters, m/s.");
            FlyDistance = config.Bind(Section, "FlyDistance", 10f, "It takes off after a player out in space farther than this (m), or one it can't walk to.");
            AdvanceDistance = config.Bind(Section, "AdvanceDistance", 8f, "Between bursts it presses forward on a target further than this (m), then fires again (user, 2026-10-31: more aggressive).");

            // Older saved values below these are lifted to the current, tougher defaults.
            ConfigUpgrade.Raise(Health, 160f);
            // Each call needs its entry bound above. Placed before the Bind calls, it would
            // receive a null field.
            ConfigUpgrade.Raise(Speed, 2.4f);
            ConfigUpgrade.Raise(AggroRange, 35f);
            ConfigUpgrade.Raise(FireRange, 22f);
            ConfigUpgrade.Raise(Damage, 0.07f);
            ConfigUpgrade.Raise(BoltSpeed, 30f);
            ConfigUpgrade.Raise(Spread, 2.5f);
            ConfigUpgrade.Raise(Burst, 3);
            ConfigUpgrade.Raise(Magazine, 12);
            ConfigUpgrade.Raise(MeleeDamage, 0.15f);
            // Only these eleven entries get a floor. Scale, the volumes, the flight and advance
            // settings, NoiseInterval and EncounterShare keep whatever value is saved.
            ConfigUpgrade.Raise(DashChance, 0.35f);
        }
    }
}
