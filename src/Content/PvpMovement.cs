using CG.Client.Audio;
using CG.DTO;
using CG.Game.Map;
using CG.Game.Player;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using BepInEx;
using CG.Game.Inventory;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Character.Abilities;
using Opsive.UltimateCharacterController.Character.Abilities.Items;
using Opsive.UltimateCharacterController.Items.Actions.Impact;
using Opsive.UltimateCharacterController.Networking.Character;
using Opsive.UltimateCharacterController.Objects.ItemAssist;
using Opsive.UltimateCharacterController.Traits;
using Opsive.UltimateCharacterController.Traits.Damage;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;
using PhotonPlayer = Photon.Realtime.Player;
using PhotonRaiseEventOptions = Photon.Realtime.RaiseEventOptions;
using PhotonReceiverGroup = Photon.Realtime.ReceiverGroup;
using PhotonSendOptions = ExitGames.Client.Photon.SendOptions;
using Random = UnityEngine.Random;

namespace VoidGuns.Content;


// Jetpacking should not drain the crew's recharging-oxygen reserve: that lets them stay airborne for ages and attack from above.
// The oxygen may be spent on a leap, but the reserve is put back every frame. The suit's normal breath-held charge is untouched.



// Jetpack flight is sped up a little in a match (FlightSpeed, 1.1x by default).

internal static class PvpMovement
{
    public static ConfigEntry<float> FlightSpeed;

    public static void Bind(ConfigFile config)
    {
        FlightSpeed = config.Bind("PvP", "FlightSpeed", 1.1f,
            new ConfigDescription("Jetpack flying speed in PvP matches (1.1 = 10% faster than normal).", new AcceptableValueRange<float>(0.5f, 3f)));
    }

    static FlyJetpack boosted;
    static float baseThrust;
    static float writtenThrust;

    static void BoostFlight(LocalPlayer player, bool on)
    {
        var wanted = on && player != null && player.Locomotion != null ? player.Locomotion.GetAbility<FlyJetpack>() : null;
        // Switching to another jetpack, or turning the boost off, restores the old one first.
        if (boosted != null && boosted != wanted)
        {
            // Only undo it while it is still exactly what we last set: if anything else retuned the jetpack, leave that alone.
            if (Mathf.Approximately(boosted.ThrustForceMultiplier, writtenThrust))
                boosted.ThrustForceMultiplier = baseThrust;
            boosted = null;
        }
        if (wanted == null) return;
        // A changed multiplier means the game retuned it. That value becomes the new base and is
        // scaled again, so the boost never compounds.
        if (boosted != wanted || !Mathf.Approximately(wanted.ThrustForceMultiplier, writtenThrust))
        {
            boosted = wanted;
            baseThrust = wanted.ThrustForceMultiplier;
            // Base 2 with FlightSpeed 1.1 gives 2.2.
            writtenThrust = baseThrust * FlightSpeed.Value;
            wanted.ThrustForceMultiplier = writtenThrust;
            Plugin.Log.LogInfo($"PvP: jetpack thrust x{baseThrust:0.##} -> x{writtenThrust:0.##}");
        }
    }

    // The Engineer Ultimate (Strike Team) switches the crew's motor into a faster sprint state for a while.
    // It works by raising the motor acceleration and the sprint speed change and cap. Keep
    // its choice but halve how far each goes above the stock tuning.
    static Vector3 baseAcceleration;
    static float baseSprintMultiplier;
    static float baseSprintMax;
    static bool haveBase;
    static Vector3 writtenAcceleration;
    static float writtenSprintMultiplier;
    static float writtenSprintMax;
    static bool logged;

    static void HalveUltimateSpeed(LocalPlayer player)
    {
        var locomotion = player.Locomotion;
        var repair = locomotion != null ? locomotion.GetAbility<ChannelRepairInstinct>(-1) : null;
        var sprint = locomotion != null ? locomotion.GetAbility<SpeedChangeToggle>(-1) : null;
        if (repair == null || sprint == null) return;

        // While the ultimate is off, the live values are taken as the stock tuning every frame.
        if (!repair.IsActive)
        {
            // Ultimate not in use: remember the stock tuning, which is the half we keep.
            baseAcceleration = locomotion.MotorAcceleration;
            baseSprintMultiplier = sprint.SpeedChangeMultiplier;
            baseSprintMax = sprint.MaxSpeedChangeValue;
            writtenAcceleration = baseAcceleration;
            writtenSprintMultiplier = baseSprintMultiplier;
            writtenSprintMax = baseSprintMax;
            haveBase = true;
            return;
        }
        if (!haveBase) return; // ultimate already running when the match started: nothing safe to divide by

        if (locomotion.MotorAcceleration != writtenAcceleration)
        {
            var raised = locomotion.MotorAcceleration;
            // Keep its timing decisions; halve its effect above the baseline.
            writtenAcceleration = baseAcceleration + (raised - baseAcceleration) * 0.5f;
            locomotion.MotorAcceleration = writtenAcceleration;
            Log($"acceleration {baseAcceleration} -> {raised}, now {writtenAcceleration}");
        }
        if (!Mathf.Approximately(sprint.SpeedChangeMultiplier, writtenSprintMultiplier))
        {
            var raised = sprint.SpeedChangeMultiplier;
            writtenSprintMultiplier = baseSprintMultiplier + (raised - baseSprintMultiplier) * 0.5f;
            sprint.SpeedChangeMultiplier = writtenSprintMultiplier;
            Log($"sprint x{baseSprintMultiplier} -> x{raised}, now x{writtenSprintMultiplier}");
        }
        if (!Mathf.Approximately(sprint.MaxSpeedChangeValue, writtenSprintMax))
        {
            var raised = sprint.MaxSpeedChangeValue;
            writtenSprintMax = baseSprintMax + (raised - baseSprintMax) * 0.5f;
            sprint.MaxSpeedChangeValue = writtenSprintMax;
            Log($"sprint cap {baseSprintMax} -> {raised}, now {writtenSprintMax}");
        }
    }

    static void Log(string what)
    {
        // Logs only the first halving for the session.
        if (logged) return;
        logged = true;
        Plugin.Log.LogInfo($"PvP: engineer ultimate speed halved ({what})");
    }

    public static void Update()
    {
        var me = LocalPlayer.Instance;
        // Runs before the early return, so the boost is undone when the match ends or the player
        // dies.
        BoostFlight(me, PvpMaps.Active && me != null && !me.IsDead);
        if (!PvpMaps.Active || me == null || me.IsDead) return;

        // It was racing to zero and showing the jetpack as out of fuel after a short hop.
        // The attribute is looked up again only when the local player object changes.
        if (depositOf != me)
        {
            depositOf = me;
            var attributes = me.GetComponent<AttributeManager>();
            deposit = attributes != null ? attributes.GetAttribute("OxygenDeposit") : null;
        }
        // Topped up every frame during a match, so jetpack use never drains the reserve.
        if (deposit != null && deposit.Value < deposit.MaxValue) deposit.Value = deposit.MaxValue;
        HalveUltimateSpeed(me);

        // If the sprint toggle was switched off, switch it back on once the player is on the ground.
        var sprint = me.Locomotion != null ? me.Locomotion.GetAbility<SpeedChangeToggle>(-1) : null;
        // Re-enabled only when grounded, so it does not switch back on mid-air.
        if (sprint != null && !sprint.Enabled && me.Locomotion.Grounded)
        {
            sprint.Enabled = true;
            SprintPatch.Note("the ability was switched off (enabled again)");
        }
    }

    static Opsive.UltimateCharacterController.Traits.Attribute deposit;
    static LocalPlayer depositOf;
}
