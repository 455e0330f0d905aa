using System;
using BepInEx.Configuration;
using CG.Profile;
using UI.MainHUD;
using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>
    /// A PvP match uses the first Engineer loadout there is, and puts the pilot's own back when
    /// it ends.
    /// </summary>
    internal static class PvpLoadout
    {
        /// <summary>True once the loadout was checked for the current <see cref="PvpMatch.Match"/>.</summary>
        static bool tried;
        /// <summary>
        /// Unscaled time, so checks keep their pace when the game's time scale changes.
        /// </summary>
        static float nextCheck;

        public static ConfigEntry<bool> Engineer;

        /// <summary>The loadout to put back once the match ends, -1 when none was switched.</summary>
        public static ConfigEntry<int> Restore;

        public static void Bind(ConfigFile config)
        {
            Engineer = config.Bind("PvP", "EngineerLoadout", true,
                "During a PvP match, use your first Engineer perk loadout (put back after).");
            // Kept in config so a switched loadout can still be put back after a restart
            // mid-match.
            Restore = config.Bind("PvP", "RestoreLoadout", -1,
                "Internal: the perk loadout to put back after a PvP match (-1: none).");
        }

        /// <summary>Checks at once instead of waiting for the next second.</summary>
        public static void Now() { nextCheck = 0f; Tick(); }

        /// <summary>Run each frame; checks once a second whether a match wants an Engineer.</summary>
        public static void Tick()
        {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            var perks = PlayerProfile.Instance?.Perks;
            if (perks == null || perks.Loadouts == null) return;

            if (PvpMatch.Match == null)
            {
                // Cleared so the next match checks again.
                tried = false;
                // Out of a match: put a switched loadout back.
                if (Restore.Value >= 0)
                {
                    // Clamped in case the loadout list shrank since it was stored.
                    int back = Mathf.Clamp(Restore.Value, 0, perks.Loadouts.Count - 1);
                    // Cleared before switching, so a failing switch is not retried each second.
                    Restore.Value = -1;
                    perks.SetActiveLoadoutIndex(back);
                    Plugin.Log.LogInfo($"PvP: perk loadout {back + 1} put back");
                }
                return;
            }
            if (tried || !Engineer.Value) return;
            // One attempt per match, whether or not it finds an Engineer loadout.
            tried = true;

            int current = perks.ActiveLoudoutIndex;
            if (Role(perks.Loadouts[current]) == EPlayerRole.Engineer)
            {
                Plugin.Log.LogInfo($"PvP: perk loadout {current + 1} is already Engineer");
                return;
            }
            for (int i = 0; i < perks.Loadouts.Count; i++)
            {
                if (Role(perks.Loadouts[i]) != EPlayerRole.Engineer) continue;
                // Keeps the first stored loadout, so a second switch does not overwrite the one to
                // put back.
                if (Restore.Value < 0) Restore.Value = current;
                perks.SetActiveLoadoutIndex(i);
                Plugin.Log.LogInfo($"PvP: perk loadout {i + 1} (Engineer) for the match, was {current + 1}");
                return;
            }
            Plugin.Log.LogWarning("PvP: no Engineer perk loadout to switch to");
            VoidManager.Utilities.Messaging.Notification(
                "Void Guns PvP: no Engineer skill tree loadout to switch to (set one up at the token terminal)", 6000);
        }

        static EPlayerRole Role(PerkLoadout loadout)
        {
            // A loadout whose role can't be read counts as None, so it is never picked as
            // Engineer.
            try { return PlayerDataHelper.GetPlayerRole(loadout.GetData()); }
            catch (Exception e) { Plugin.Log.LogWarning("PvP: perk loadout role: " + e.Message); return EPlayerRole.None; }
        }
    }
}
