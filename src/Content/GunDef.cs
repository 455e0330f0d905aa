/*
 * Holds one gun's or throwable's name, GUID, fixed tuning values and config entries in public
 * fields, with no logic beyond grouping the grip entries for enumeration.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace VoidGuns.Content;

/// <summary>
/// One hand-held gun or throwable: its name and asset GUID, its config knobs (stats, feel, spread,
/// audio, grip) and the model and template it's built from.
/// </summary>
internal sealed class GunDef
{
    public string Id;
    public string Name;
    public string Description;
    public GUIDUnion Guid;

    public bool Long;
    public string ShotSound;
    public ConfigEntry<float> ScopeZoom;
    /// <summary>
    /// These are plain floats with built-in defaults of 1, 1 and 0.09. Every ConfigEntry field, by
    /// contrast, stays null until an entry is assigned to it.
    /// </summary>
    public float RoundScale = 1f;
    public float ShotSpeed = 1f;
    public float LoopShotLength = 0.09f;
    public bool Kinetic;
    public ConfigEntry<int> MagazineSize;
    public ConfigEntry<float> ReloadTime;
    public ConfigEntry<float> Recoil;
    public ConfigEntry<float> PvpDamage;
    public ConfigEntry<Vector3> RedDot;
    public ConfigEntry<float> RedDotSize;
    // Throwables
    public bool Thrown;
    public ConfigEntry<float> BlastRadius;
    public ConfigEntry<float> FuseTime;
    public ConfigEntry<float> ThrowSpeed;
    public ConfigEntry<float> Cooldown;
    public ConfigEntry<float> Damage;
    public ConfigEntry<float> FireRate;
    public ConfigEntry<float> Range;
    public ConfigEntry<float> BaseSpread;
    public ConfigEntry<float> SpreadPerShot;
    public ConfigEntry<float> MaxSpread;
    public ConfigEntry<float> SpreadRecovery;
    public ConfigEntry<float> FalloffStart;
    public ConfigEntry<float> FalloffEnd;
    public ConfigEntry<bool> SemiAuto;
    public ConfigEntry<float> OverheatShots;
    public ConfigEntry<float> CoolRate;
    public ConfigEntry<float> CoolDelay;
    public ConfigEntry<float> OverheatVentTime;
    public ConfigEntry<float> AdsDistance;
    public ConfigEntry<float> AdsSightHeight;
    public ConfigEntry<float> AdsSpread;
    public ConfigEntry<float> ShotPitch;
    public ConfigEntry<float> ShotVolume;
    public ConfigEntry<int> AlloyCost;
    public ConfigEntry<float> BatteryShots;
    /// <summary>
    /// Builds a new six-entry array on every read, in the order listed. An unassigned grip entry
    /// appears in it as null, so code enumerating this property must allow for that.
    /// </summary>
    public IEnumerable<ConfigEntryBase> GripSettings => new ConfigEntryBase[]
        { HoldOffsetAdjust, HoldAngle, RightHandPosition, RightHandRotation, LeftHandPosition, LeftHandRotation };
    public ConfigEntry<Vector3> HoldOffsetAdjust;
    public ConfigEntry<Vector3> HoldAngle;
    public ConfigEntry<Vector3> RightHandPosition;
    public ConfigEntry<Vector3> RightHandRotation;
    public ConfigEntry<Vector3> LeftHandPosition;
    public ConfigEntry<Vector3> LeftHandRotation;
    /// <summary>
    /// These two entries are not part of GripSettings, so any code that walks that property skips
    /// them.
    /// </summary>
    public ConfigEntry<Vector3> SprintOffset;
    public ConfigEntry<Vector3> SprintAngle;
    public GunModel Model;
    public GameObject Template;
}
