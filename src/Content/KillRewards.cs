/*
 * Binds the kill-reward settings and turns them into health, battery and shield for the local
 * player. OnDeath rewards a kill with a random share drawn from the percent range for the enemy's
 * kind. OnBossPhase gives back a set share of battery as a boss fight moves into a new phase, and
 * RefillAll tops everything up. The same share goes to the held gun and the holstered guns.
 * OnDeath and OnBossPhase give nothing while PvpMaps is active, and all three give nothing while
 * the local player is dead.
 */
using BepInEx.Configuration;
using CG.Game.Player;
using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>
    /// Health, battery and shield back on a kill — small enemies, large ones, and any boss.
    /// </summary>
    internal static class KillRewards
    {
        internal static ConfigEntry<bool>  Enabled;
        /// <summary>
        /// These are percent bounds from 0 to 100, which Pick turns into a fraction. A min set
        /// above its max is tolerated.
        /// </summary>
        internal static ConfigEntry<int>   SmallMin, SmallMax, LargeMin, LargeMax;
        internal static ConfigEntry<int>   TrooperMin, TrooperMax;
        internal static ConfigEntry<float> Window;

        internal static ConfigEntry<float> PhaseRecharge;

        public static void Bind(ConfigFile config)
        {
            Enabled  = config.Bind("Kill Rewards", "Enabled", true, "Kills heal you and recharge your guns.");
            SmallMin = config.Bind("Kill Rewards", "SmallMin", 4, new ConfigDescription(
                "Least a small enemy gives (percent of max health and battery).",
                new AcceptableValueRange<int>(0, 100)));
            SmallMax = config.Bind("Kill Rewards", "SmallMax", 7, new ConfigDescription(
                "Most a small enemy gives (percent).", new AcceptableValueRange<int>(0, 100)));
            LargeMin = config.Bind("Kill Rewards", "LargeMin", 9, new ConfigDescription(
                "Least a large enemy (Titan) gives (percent).", new AcceptableValueRange<int>(0, 100)));
            LargeMax = config.Bind("Kill Rewards", "LargeMax", 15, new ConfigDescription(
                "Most a large enemy gives (percent).", new AcceptableValueRange<int>(0, 100)));
            ConfigUpgrade.Raise(SmallMin, 1);
            ConfigUpgrade.Raise(SmallMax, 3);
            ConfigUpgrade.Raise(LargeMin, 5);
            ConfigUpgrade.Raise(LargeMax, 10);
            TrooperMin = config.Bind("Kill Rewards", "TrooperMin", 10, new ConfigDescription(
                "Least a Trooper gives (percent): above a Titan (user, 2026-10-30).", new AcceptableValueRange<int>(0, 100)));
            TrooperMax = config.Bind("Kill Rewards", "TrooperMax", 13, new ConfigDescription(
                "Most a Trooper gives (percent).", new AcceptableValueRange<int>(0, 100)));
            PhaseRecharge = config.Bind("Kill Rewards", "PhaseRecharge", 0.5f, new ConfigDescription(
                "As the Warden moves into each new phase, the guns of whoever's fighting it get this share of a full battery back.",
                new AcceptableValueRange<float>(0f, 1f)));
            Window       = config.Bind("Kill Rewards", "Window", 8f,
                "How recently (s) you must have hit an enemy for its death to count as your kill.");
        }

        /// <summary>Each new phase gives the fight a lift — battery back for the guns.</summary>
        public static void OnBossPhase(Enemy boss)
        {
            var player = LocalPlayer.Instance;
            // Enabled is read before anything else, so Bind must have run before this handler or
            // OnDeath is called.
            if (!Enabled.Value || boss == null || player == null || player.IsDead || PvpMaps.Active) return;

            // never hit it and more than 40 m away: not in the fight
            if (boss.LocalHitAt < 0f && Vector3.Distance(player.transform.position, boss.transform.position) > 40f) return;

            // The share is held to 0..1 here as well. With the default 0.5, a gun at 30 of 100
            // goes to 80, and a gun at 70 stops at 100.
            float share = Mathf.Clamp01(PhaseRecharge.Value);
            var gun = Blaster.HeldLocal;
            if (gun != null && gun.Charge >= 0f)
                gun.Charge = Mathf.Min(gun.Capacity, gun.Charge + gun.Capacity * share);
            Holster.Recharge(share);
            Plugin.Log.LogInfo($"Boss phase: guns recharged {share * 100f:0}%");
        }

        /// <summary>Everything back to full: health, guns and shield.</summary>
        public static void RefillAll()
        {
            var player = LocalPlayer.Instance;
            if (player == null || player.IsDead) return;

            player.Heal(player.MaxHitPoints.Value, null);
            var gun = Blaster.HeldLocal;
            if (gun != null && gun.Charge >= 0f) gun.Charge = gun.Capacity;
            Holster.Recharge(1f);
            PersonalShield.Fill();
            Plugin.Log.LogInfo("Refilled: health, guns and shield");
        }

        /// <summary>
        /// Random.Range on ints leaves out its upper bound, hence the +1. The defaults 4 and 7 give
        /// Range(4, 8), so 4 to 7 percent, returned as 0.04 to 0.07. Swapped bounds are put in
        /// order first.
        /// </summary>
        private static float Pick(ConfigEntry<int> min, ConfigEntry<int> max)
            => Random.Range(Mathf.Min(min.Value, max.Value), Mathf.Max(min.Value, max.Value) + 1) / 100f;

        public static void OnDeath(Enemy enemy)
        {
            var player = LocalPlayer.Instance;
            if (!Enabled.Value || enemy == null || player == null || player.IsDead || PvpMaps.Active) return;
            // A negative LocalHitAt means the local player never hit this enemy.
            if (enemy.LocalHitAt < 0f) return;                               // nothing to do with us
            // A Warden kill counts however long ago the last hit was. Every other enemy must have
            // been hit within Window seconds, 8 by default.
            bool boss = enemy.Kind == EnemyKind.Warden;
            if (!boss && Time.time - enemy.LocalHitAt > Window.Value) return; // someone else's fight

            float share = boss ? 1f
                : enemy.Kind == EnemyKind.Trooper ? Pick(TrooperMin, TrooperMax)
                : enemy.Kind == EnemyKind.Titan ? Pick(LargeMin, LargeMax)
                : Pick(SmallMin, SmallMax);
            // A zero share, which comes from a range with both bounds at 0, gives nothing and logs
            // nothing.
            if (share <= 0f) return;

            // Healing scales with max health: with 200 max and a 0.05 share, the player gets 10
            // back.
            float full = player.MaxHitPoints.Value;
            player.Heal(full * share, null);

            var gun = Blaster.HeldLocal;
            if (gun != null && gun.Charge >= 0f)
                gun.Charge = Mathf.Min(gun.Capacity, gun.Charge + gun.Capacity * share);

            // the gun off your back or your hip too
            Holster.Recharge(share);

            // a boss fills the shield, anything else refills it by the same share
            if (boss) PersonalShield.Fill();
            else PersonalShield.Refill(share);

            Plugin.Log.LogInfo($"Kill reward for {Enemies.NameOf(enemy.Kind)} {enemy.Id}: {share * 100f:0}% health and battery");
        }
    }
}
