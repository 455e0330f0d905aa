/*
 * Plays one of four grunt variants when the local player takes default-type hit damage, triggered
 * by a Harmony postfix on Player.ApplyHitDamageInternal. Play rate-limits each player to one grunt
 * per 0.4 s. It plays the sound locally for the local player and positionally at the hit point for
 * anyone else.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using CG.Game.Player;
using Gameplay.Damage;
using HarmonyLib;
using UnityEngine;

namespace VoidGuns.Content;

/// <summary>
/// A grunt when a player takes damage, following their body so it reads as theirs.
/// Only the local player's own plain-damage hits trigger it.
/// </summary>
internal static class PlayerGrunts
{
    public static ConfigEntry<float> Volume;

    public static void Bind(ConfigFile config) => Volume = config.Bind<float>("Audio", "GruntVolume", 1f, new ConfigDescription("Volume of the grunt when a player is shot.", new AcceptableValueRange<float>(0.0f, 3f)));
    private static readonly Dictionary<Player, float> nextGrunt = new Dictionary<Player, float>();

    public static void Play(Player player, Vector3 at)
    {
        if (player == null || Volume.Value <= 0f)
            return;
        // Example: a hit at 10.0 s sets the next allowed grunt to 10.4 s, so a hit at 10.2 s stays
        // silent.
        if (nextGrunt.TryGetValue(player, out float next) && Time.time < next)
            return;
        nextGrunt[player] = Time.time + 0.4f;
        string name = ShotEffects.PickVariant("grunt", 4);
        if (player == LocalPlayer.Instance)
            ShotEffects.PlayLocal(name, Volume.Value);
        else
            ShotEffects.PlayAt(name, at, Volume.Value, 30f, 1f);
    }

    [HarmonyPatch(typeof(Player), "ApplyHitDamageInternal")]
    private static class HitPatch
    {
        private static void Postfix(Player __instance, float damage, int damageTypeIndex, bool __runOriginal)
        {
            // __runOriginal is false when another prefix skipped the original method; no damage
            // was applied then, so no grunt plays.
            if (!__runOriginal || damage <= 0f || __instance != LocalPlayer.Instance)
                return;
            DamageType defaultDamageType = DataTable<DamageTypesTable>.Instance.defaultDamageType;
            // Only the default damage type triggers a grunt; any other type, or a missing default,
            // stays silent.
            if (defaultDamageType == null || damageTypeIndex != defaultDamageType.Index)
                return;
            PlayerGrunts.Play(__instance, __instance.transform.position);
        }
    }
}
