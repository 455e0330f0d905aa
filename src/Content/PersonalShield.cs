/*
 * Tracks one shield pool for the local player. Capacity is its size and Current what remains, both
 * in hit points. Equip sizes the pool from the tier's share of maximum health and fills it;
 * Refill, Fill, Remove and Command adjust it; Update clears it when the player is dead or absent;
 * Draw renders its bar. ShieldAbsorbPatch runs before the game applies hit damage to the local
 * player, spends Current through Absorb and reduces the damage passed on. HostGive equips the
 * local player directly and sends other players a ShieldMessage, which its handler accepts only
 * from the master client.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using CG.Game.Player;
using CG.Space;
using Gameplay.Damage;
using Gameplay.Utilities;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using VoidManager.ModMessages;

namespace VoidGuns.Content;

/// <summary>
/// Temporary personal shield: an amount of extra health (a share of the holder's
/// maximum health), removed before your own hit points. One at a time; a pickup
/// fills it and may raise its size. Only the holder's own client tracks it.
/// </summary>
internal static class PersonalShield
{
    /// <summary>
    /// These are null until Bind runs, so ShareOf, Refill and Command would throw before it.
    /// </summary>
    internal static ConfigEntry<float> MediumShare;
    internal static ConfigEntry<float> HeavyShare;
    internal static ConfigEntry<float> MediumDrop;
    internal static ConfigEntry<float> HeavyDrop;
    internal static ConfigEntry<float> RefillMultiplier;

    public static void Bind(ConfigFile config)
    {
        MediumShare = config.Bind<float>("Shield", "MediumShare", 0.25f, new ConfigDescription("A medium shield's size, as a share of your maximum health.", new AcceptableValueRange<float>(0.0f, 2f)));
        HeavyShare = config.Bind<float>("Shield", "HeavyShare", 0.5f, new ConfigDescription("A heavy shield's size, as a share of your maximum health.", new AcceptableValueRange<float>(0.0f, 2f)));
        MediumDrop = config.Bind<float>("Shield", "MediumDropChance", 0.1f, new ConfigDescription("Chance a killed enemy drops a medium shield cell (Titans and the Warden: double).", new AcceptableValueRange<float>(0.0f, 1f)));
        HeavyDrop = config.Bind<float>("Shield", "HeavyDropChance", 0.03f, new ConfigDescription("Chance a killed enemy drops a heavy shield cell instead (Titans and the Warden: double).", new AcceptableValueRange<float>(0.0f, 1f)));
        RefillMultiplier = config.Bind<float>("Shield", "RefillMultiplier", 2f, "A kill refills your shield by this many times the percent it heals you (user: double).");
    }

    public static float Capacity { get; private set; }

    public static float Current { get; private set; }
    /// <summary>
    /// The result is floored at 0.01 so percentage divisions never divide by zero; with no local
    /// player it is 1.
    /// </summary>
    private static float MaxHealth
    {
        get
        {
            LocalPlayer instance = LocalPlayer.Instance;
            float maxHealth;
            if (instance == null)
            {
                maxHealth = 1f;
            }
            else
            {
                maxHealth = Mathf.Max(0.01f, instance.MaxHitPoints.Value);
            }
            return maxHealth;
        }
    }

    /// <summary>
    /// Tiers below 2, negatives included, count as medium; 2 and above count as heavy.
    /// </summary>
    public static float ShareOf(int tier) => tier < 2 ? MediumShare.Value : HeavyShare.Value;

    public static string NameOf(int tier) => tier < 2 ? "medium shield" : "heavy shield";

    public static void Equip(int tier)
    {
        // A pickup never shrinks the shield. Example: with 100 max health, a heavy shield (0.5)
        // gives 50; a medium (0.25) picked up later keeps 50 and refills it.
        Capacity = Mathf.Max(Capacity, ShareOf(tier) * MaxHealth);
        Current = Capacity;
        LocalPlayer instance = LocalPlayer.Instance;
        if (instance != null)
            ShotEffects.PlayAt("rifle-power-cell-insert", instance.transform.position, 0.8f, 20f, 1.25f);
        Plugin.Log.LogInfo(string.Format("Shield: {0} picked up, {1:0}% of max health", NameOf(tier), Current / MaxHealth * 100f));
    }

    /// <summary>A kill refills the shield by this share of its capacity, times the refill multiplier.</summary>
    public static void Refill(float share)
    {
        // Without a shield, a kill refills nothing.
        if (Capacity <= 0f)
            return;
        share *= RefillMultiplier.Value;
        // Example: capacity 50, current 10, share 0.1 and multiplier 2 add 10, giving 20; the
        // result is capped at capacity.
        Current = Mathf.Min(Capacity, Current + Capacity * share);
    }

    /// <summary>Restores the shield to full (capacity unchanged).</summary>
    public static void Fill()
    {
        Current = Capacity;
    }

    public static void Remove() => Capacity = Current = 0.0f;

    public static string Command(string arg)
    {
        switch (arg)
        {
            case "medium":
                Equip(1);
                return string.Format("medium shield on ({0:0}% of your max health)", Current / MaxHealth * 100f);
            case "heavy":
                Equip(2);
                return string.Format("heavy shield on ({0:0}% of your max health)", Current / MaxHealth * 100f);
            case "fill":
                if (Capacity <= 0f)
                    return "no shield to fill";
                Fill();
                return "shield filled";
            case "off":
                Remove();
                return "shield off";
            // This branch handles null and unknown arguments, reporting the status in percent of
            // maximum health.
            default:
                if (Capacity <= 0f)
                    return "no shield (use medium, heavy, fill or off)";
                return string.Format("shield {0:0}/{1:0}% (use medium, heavy, fill or off)", Current / MaxHealth * 100f, Capacity / MaxHealth * 100f);
        }
    }

    public static void Update()
    {
        LocalPlayer instance = LocalPlayer.Instance;
        // The shield is kept while a live local player exists; with no player or a dead one, it is
        // cleared unless already empty.
        if (instance != null && !instance.IsDead || Capacity <= 0f) return;
        Remove();
    }

    public static float Absorb(float raw)
    {
        if (Current <= 0f || raw <= 0f)
            return raw;
        // Example: raw 30 against current 20 absorbs 20, leaves the shield at 0 and returns 10.
        // The bar then flashes white for 0.15 s.
        float absorbed = Mathf.Min(Current, raw);
        Current -= absorbed;
        flashUntil = Time.time + 0.15f;
        return raw - absorbed;
    }

    private static float flashUntil;
    private static GUIStyle style;

    public static void Draw()
    {
        LocalPlayer instance = LocalPlayer.Instance;
        if (Capacity <= 0f || instance == null || instance.IsDead) return;
        {
            // Positions are authored for a 1080-pixel-high screen; both axes scale by height
            // alone.
            float scale = Screen.height / 1080.0f;
            Rect pos = new Rect(252f * scale, 1003f * scale, 197f * scale, 7f * scale);
            Color color = Time.time < flashUntil ? Color.white : new Color(0.35f, 0.75f, 1f, 0.95f);
            GUI.color = new Color(0.0f, 0.0f, 0.0f, 0.6f);
            GUI.DrawTexture(new Rect(pos.x - 1f, pos.y - 1f, pos.width + 2f, pos.height + 2f), Texture2D.whiteTexture);
            GUI.color = color;
            // The bar's fill is Current over Capacity, while the label shows Current as a percent
            // of maximum health.
            GUI.DrawTexture(new Rect(pos.x, pos.y, pos.width * Mathf.Clamp01(Current / Capacity), pos.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            if (style == null)
                style = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
            style.fontSize = Mathf.RoundToInt(13f * scale);
            style.normal.textColor = new Color(0.35f, 0.75f, 1f, 0.95f);
            GUI.Label(new Rect(pos.xMax + 8f * scale, pos.y - 6f * scale, 120f * scale, 20f * scale), string.Format("{0:0}%", Current / MaxHealth * 100f), style);
        }
    }

    public static void HostGive(Player player, int tier)
    {
        if (player == null)
            return;
        // Pickups for the local player are applied directly; anyone else is reached by network
        // message.
        if (player == LocalPlayer.Instance)
            Equip(tier);
        else
            ShieldMessage.Give(player, tier);
    }
}

/// <summary>Lets the shield soak up the local player's damage before their hit points.</summary>
[HarmonyPatch(typeof(CustomCharacterHealth), "ApplyHitDamage")]
internal static class ShieldAbsorbPatch
{
    /// <summary>
    /// Damage is changed by ref before the original runs. Only characters that are the local
    /// player's own object or sit under it are affected.
    /// </summary>
    private static void Prefix(CustomCharacterHealth __instance, ref float damage, OrbitObject attacker, DamageType damageType, Vector3 point, Quaternion rotation, bool friendlyFire)
    {
        if (PersonalShield.Current <= 0f || damage <= 0f)
            return;
        LocalPlayer instance = LocalPlayer.Instance;
        if (instance == null || !__instance.transform.IsChildOf(instance.transform) && __instance.gameObject != instance.gameObject)
            return;
        float raw = __instance.CalculateRawDamage(damage, attacker, damageType, point, rotation, friendlyFire);
        if (raw <= 0f)
            return;
        float passed = PersonalShield.Absorb(raw);
        // The shield is charged in the game's raw damage terms, and the damage argument is scaled
        // by the share that got through. Example: raw 20 against a shield of 15 passes 5, so
        // damage is multiplied by 0.25.
        damage *= passed / raw;
    }
}

/// <summary>Delivers a shield pickup to its holder (host to client only, via actor number).</summary>
public class ShieldMessage : ModMessage
{
    internal static void Give(Player player, int tier)
    {
        int actor = PvpScore.ActorOf(player);
        // If the actor is not in the current room, nothing is sent.
        global::Photon.Realtime.Player receiver = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
        if (receiver == null)
            return;
        ModMessage.Send("VoidGuns", ModMessage.GetIdentifier(typeof(ShieldMessage)), receiver, new object[2] { actor, tier }, true);
    }

    public override void Handle(object[] arguments, Photon.Realtime.Player sender)
    {
        // Only the master client may grant shields, and only tier (index 1) is read; a malformed
        // message is ignored.
        if (sender == null || !sender.IsMasterClient || arguments == null || arguments.Length < 2 || !(arguments[1] is int tier))
            return;
        PersonalShield.Equip(tier);
    }
}
