/*
 * Declares the tuning settings for the HOLLOW Leaper enemy, all under one config section. Bind
 * must run before any entry is read, since each field stays null until then. The damage and
 * encounter entries are shares from 0 to 1, and every ranged entry is clamped by BepInEx to its
 * AcceptableValueRange.
 */
using BepInEx.Configuration;

namespace VoidGuns.Content
{
    /// <summary>Config for the HOLLOW Leaper.</summary>
    static class QuadShellSettings
    {
        /// <summary>
        /// The fields are only declared here; Bind creates each of them.
        /// </summary>
        public static ConfigEntry<float> Health, Scale, Speed, AggroRange, LeapRange, LeapSpeed, LeapDamage, MeleeDamage, Share,
            StepVolume, StepPitch, LeapVolume, LeapPitch;
        public static ConfigEntry<string> StepEvent, LeapEvent;

        public static void Bind(ConfigFile config)
        {
            Health     = config.Bind("HOLLOW Leaper", "Health", 150f,
                "Hit points of a HOLLOW Leaper (two sniper shots, eight Point Blaster hits).");
            // The default of 0.7 makes the model about 1.05 m tall and 1.4 m across.
            Scale      = config.Bind("HOLLOW Leaper", "Scale", 0.7f,
                "Size (1 = the model's 1.5 m tall, 2 m across). Applies to newly spawned ones.");
            // With the default 3.5 m/s, walking is 3.5 × 0.35, about 1.2 m/s.
            Speed      = config.Bind("HOLLOW Leaper", "Speed", 3.5f,
                "Running speed when chasing, m/s (walking is 35% of it).");
            AggroRange = config.Bind("HOLLOW Leaper", "AggroRange", 35f,
                "How far away (m) it notices a player it can see.");
            LeapRange  = config.Bind("HOLLOW Leaper", "LeapRange", 9f,
                "It crouches and leaps at a player in sight within this range (m).");
            LeapSpeed  = config.Bind("HOLLOW Leaper", "LeapSpeed", 14f,
                "Leap speed, m/s.");
            // A share of maximum health rather than a fixed amount: 0.15 against 100 maximum
            // health is 15 damage.
            LeapDamage = config.Bind("HOLLOW Leaper", "LeapDamage", 0.15f,
                new ConfigDescription("Damage when a leap hits, as a share of the player's maximum health.",
                    new AcceptableValueRange<float>(0f, 1f)));
            MeleeDamage = config.Bind("HOLLOW Leaper", "MeleeDamage", 0.10f,
                new ConfigDescription("Damage of a claw strike up close, as a share of the player's maximum health.",
                    new AcceptableValueRange<float>(0f, 1f)));
            StepVolume = config.Bind("HOLLOW Leaper", "StepVolume", 0.45f,
                new ConfigDescription("Volume of each foot's metal tink (heard within 18 m).",
                    new AcceptableValueRange<float>(0f, 2f)));
            StepPitch = config.Bind("HOLLOW Leaper", "StepPitch", 0.8f,
                new ConfigDescription("Pitch of the step tink.", new AcceptableValueRange<float>(0.25f, 4f)));
            // The empty default keeps the bundled tink; setting any event path replaces it.
            StepEvent = config.Bind("HOLLOW Leaper", "StepEvent", "",
                "A game FMOD event path to use for steps instead of the bundled tink (e.g. "
                + "event:/SFX/Player/3rdPerson/StepsMetal3rdPerson). Empty: the tink.");
            LeapVolume = config.Bind("HOLLOW Leaper", "LeapVolume", 1.2f,
                new ConfigDescription("Volume of the robotic snarl as it crouches and leaps (heard within 45 m).",
                    new AcceptableValueRange<float>(0f, 3f)));
            LeapPitch = config.Bind("HOLLOW Leaper", "LeapPitch", 1f,
                new ConfigDescription("Pitch of the leap snarl.", new AcceptableValueRange<float>(0.25f, 4f)));
            // As with StepEvent, leaving this empty keeps the bundled snarl.
            LeapEvent = config.Bind("HOLLOW Leaper", "LeapEvent", "",
                "A game FMOD event path to use for the leap instead of the bundled snarl (e.g. "
                + "event:/SFX/Misc/TK/SentryTurret/SentryTurret_MoveLoop). Empty: the snarl.");
            // The config key is EncounterShare while the field is named Share, so the file shows a
            // different name from the code.
            Share      = config.Bind("HOLLOW Leaper", "EncounterShare", 0.35f,
                new ConfigDescription("Share of station encounter enemies that are HOLLOW Leapers "
                    + "(where there's a surface for them).", new AcceptableValueRange<float>(0f, 1f)));
        }
    }
}
