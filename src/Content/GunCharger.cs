using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Client.Player.Interactions;
using CG;
using CG.Ship.Modules;
using CG.Ship.Object;
using Gameplay.Power;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using UnityEngine;
using VoidManager.ModMessages;

namespace VoidGuns.Content;

/// <summary>
/// A battery charging module and its build box, cloned from the game's battery charge station. A gun
/// slotted into one of its sockets refills its battery while the module has power. The client that
/// simulates a gun's charge broadcasts it, so every client shows the same value.
/// </summary>
internal static class GunCharger
{
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<float> ChargeTime;
    public static ConfigEntry<int> StationAlloyCost;
    public static readonly GUIDUnion StationGuid = new GUIDUnion("c4a1e7f0d2b94a6e8f3150b7a9d2e610");

    public const string StationName = "Gun Charging Station";
    private const string StationDescription = "A battery charge station rewired for hand-held energy "
                                              + "weapons. Slot a gun in to recharge its battery (empty to "
                                              + "full in about 30 seconds) while the module has power.";

    public static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Charging", "Enabled", true,
            "Guns have batteries that drain with each shot and recharge at a Gun Charging Station.");
        ChargeTime = config.Bind("Charging", "ChargeTime", 30f,
            "Seconds a Gun Charging Station takes to charge a gun from empty to full.");
        StationAlloyCost = config.Bind("Charging", "StationAlloyCost", 0,
            "Alloys to fabricate the station (0: the same as the game's battery charge station). Applies "
            + "on the next game start.");
    }

    /// <summary>The client simulating this gun's charge; everyone else adopts the synced value. A
    /// locally held gun is ours; a gun nobody holds belongs to the master client, or to us when we're
    /// not in a room.</summary>
    public static bool IsAuthority(Blaster blaster)
    {
        if (Blaster.HeldLocal == blaster) return true;
        return blaster.Holder == null
               && (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom);
    }

    private static float nextSend;
    private static float nextHeartbeat;
    private static readonly Dictionary<Blaster, float> lastSent = new();
    private static bool registered;

    /// <summary>Broadcasts our simulated guns' charge: on change (when it moved by at least 0.5 since
    /// the last send) and as a heartbeat every 4 seconds.</summary>
    public static void Update()
    {
        // Sends are throttled to at most one pass every 0.2 seconds of unscaled time, so pausing
        // or slowing the game doesn't stop the sync.
        if (!PhotonNetwork.InRoom || Time.unscaledTime < nextSend) return;
        nextSend = Time.unscaledTime + 0.2f;
        bool heartbeat = Time.unscaledTime >= nextHeartbeat;
        if (heartbeat) nextHeartbeat = Time.unscaledTime + 4f;
        foreach (var blaster in Blaster.All)
        {
            // A negative charge marks a gun without a battery; those are never sent.
            if (blaster == null || blaster.Charge < 0f || !IsAuthority(blaster)) continue;
            // The non-short-circuit | is deliberate: on a heartbeat every simulated gun is resent
            // even if its charge hasn't moved, so late joiners and dropped messages catch up
            // within 4 seconds.
            if ((!lastSent.TryGetValue(blaster, out float last)
                 || Mathf.Abs(last - blaster.Charge) >= 0.5f) | heartbeat)
            {
                lastSent[blaster] = blaster.Charge;
                GunChargeMessage.Send(blaster);
            }
        }
        // Destroyed guns compare equal to null in Unity; pruning them keeps the dictionary from
        // growing across spawns and despawns.
        foreach (var dead in lastSent.Keys.Where(b => b == null).ToList()) lastSent.Remove(dead);
    }

    /// <summary>Sets a spawned gun's charge half a second after it spawns, clamped to its
    /// capacity.</summary>
    public static IEnumerator SetChargeWhenSpawned(AbstractCloneStarObject spawned, float charge)
    {
        // The wait gives the spawned object time to set up its Blaster before the saved charge is
        // applied.
        yield return new WaitForSeconds(0.5f);
        var blaster = spawned != null ? spawned.GetComponent<Blaster>() : null;
        // The clamp keeps a stored value inside 0 to Capacity; if the gun never appears, the
        // charge is dropped without error.
        if (blaster != null) blaster.Charge = Mathf.Clamp(charge, 0f, blaster.Capacity);
    }

    /// <summary>Registers the station as a module (a clone of the game's battery charge station with
    /// its category) and its build box, wires the charger behaviour into the clone's sockets, and
    /// unlocks it like the source module.</summary>
    public static void Register()
    {
        // Registering twice would clone the prefab again and reuse the same GUIDs, so later calls
        // return early.
        if (registered) return;
        registered = true;
        var container = ModuleContainer.Instance;
        // Find it by asset type, not name.
        var modules = container.AssetDescriptions.Where(d =>
            d?.Asset != null && d.Asset is ChargeStationModule).ToList();
        Plugin.Log.LogInfo("Charge station modules: "
                           + string.Join(", ", modules.Select(d => $"{d.Asset.name} ({d.AssetGuid})")));
        // Several assets can match; the shortest name is taken as the base module, on the
        // assumption that variants add suffixes.
        var source = modules.OrderBy(d => d.Asset.name.Length).FirstOrDefault();
        if (source == null)
        {
            Plugin.Log.LogError("No battery charge station module found; the Gun Charging Station isn't registered");
            return;
        }

        var assetGo = PrefabCloner.Clone(source.Asset.gameObject,
            "Module_VoidGuns_GunChargingStation", StationGuid);
        // The charger behaviour goes on the cloned template, so every module spawned from it
        // carries it.
        assetGo.AddComponent<GunChargerModule>();
        Tint(assetGo);
        RenameSockets(assetGo);
        VirtualResources.Add(StationGuid, assetGo);
        RuntimeAssetsRegister.Instance.RegisterAsset(StationGuid, assetGo, SessionModificationEffect.DoNothing,
            new RuntimeAssetInfo {Name = assetGo.name, DisplayName = StationName});

        var cloneStarContainer = CloneStarObjectContainer.Instance;
        var icon = cloneStarContainer.TryGetByGuid(source.AssetGuid, out var sourceObject)
                   && sourceObject.ContextInfo != null ? sourceObject.ContextInfo.Icon : null;
        cloneStarContainer.RegisterRuntimeAsset(StationGuid, new CloneStarObjectDef
        {
            Ref = new CloneStarObjectRef {AssetGuid = StationGuid},
            ContextInfo = ContextInfo.Create(icon, StationName, StationDescription),
        });
        var moduleDefinition = new ModuleDef {Ref = new ModuleRef {AssetGuid = StationGuid}, Category = source.Category};
        container.RegisterRuntimeAsset(StationGuid, moduleDefinition);
        // The station unlocks whenever the source charge station does.
        GunAssets.RegisterAlwaysUnlocked(StationGuid, source.AssetGuid);
        GunAssets.RegisterForSaves(StationGuid);

        var craftingInfo = RegisterBuildBox(source, assetGo, icon);
        Plugin.Log.LogInfo($"Registered the {StationName} {StationGuid} from {source.Asset.name}: "
                           + $"{assetGo.GetComponentsInChildren<BatteryChargerSocket>(true).Length} socket(s); " + craftingInfo);
    }

    /// <summary>The GUID of the station's build box.</summary>
    public static readonly GUIDUnion BoxGuid = new GUIDUnion("c4a1e7f0d2b94a6e8f3150b7a9d2e611");

    /// <summary>
    /// Replaces the hover text of the socket panels copied from the battery charger. Only providers
    /// that already override their context info are changed, so unrelated panels keep the game's
    /// text.
    /// </summary>
    private static void RenameSockets(GameObject template)
    {
        int renamed = 0;
        foreach (var provider in template.GetComponentsInChildren<ContextInfoProvider>(true))
        {
            // The override fields are private, so they are read and written through reflection;
            // the field names have to match the game's spelling exactly.
            var traverse = Traverse.Create(provider);
            var current = traverse.Field<ContextInfo>("overridenContextInfo").Value;
            // A socket's panel sits on, above or below a BatteryChargerSocket; otherwise its header
            // text names a socket.
            bool isSocket = provider.GetComponentInParent<BatteryChargerSocket>() != null
                            || provider.GetComponentInChildren<BatteryChargerSocket>(true) != null
                            || (current != null && (current.HeaderText ?? "").IndexOf(
                                    "socket", StringComparison.OrdinalIgnoreCase) >= 0);
            bool hadOverride = traverse.Field<bool>("overrideContextInfo").Value;
            if (hadOverride && current != null && isSocket)
            {
                traverse.Field("overridenContextInfo").SetValue(
                    ContextInfo.Create(current.Icon, "Gun Recharge Socket",
                        "Fits and Recharges a Gun."));
                renamed++;
            }
        }
        Plugin.Log.LogInfo($"Gun Charging Station: {renamed} socket hover panel(s) renamed");
    }

    /// <summary>Registers the station's build box: a clone of the source module's box pointed at our
    /// module, with a recipe copied from the source box or made of alloys, unlocked, offered at the
    /// fabricator and added to the loot. Returns a log fragment.</summary>
    private static string RegisterBuildBox(ModuleDef sourceModule, GameObject moduleAsset, Sprite iconOverride)
    {
        var source = sourceModule.Asset;
        // default is used when the source has no build box, so the lookup below fails and the
        // error path runs.
        var boxGuid = source.BuildBoxRef?.AssetGuid ?? default;
        var carryContainer = CarryableContainer.Instance;
        if (!carryContainer.TryGetByGuid(boxGuid, out var boxDef) || boxDef.Asset is not BuildBox sourceBox)
        {
            Plugin.Log.LogError($"The charge station's build box ({boxGuid}) wasn't found; the {StationName} can't be built");
            return "no build box";
        }

        var boxGo = PrefabCloner.Clone(sourceBox.gameObject, "BuildBox_VoidGuns_GunChargingStation", BoxGuid);
        var box = boxGo.GetComponent<BuildBox>();
        box.moduleRef = new CloneStarObjectRef {AssetGuid = StationGuid};
        // The module has to point back at its new box, or deconstructing it would give back the
        // source module's box.
        moduleAsset.GetComponent<CellModule>().BuildBoxRef = new CloneStarObjectRef {AssetGuid = BoxGuid};
        VirtualResources.Add(BoxGuid, boxGo);
        RuntimeAssetsRegister.Instance.RegisterAsset(BoxGuid, boxGo, SessionModificationEffect.DoNothing,
            new RuntimeAssetInfo {Name = boxGo.name, DisplayName = StationName});

        var cloneStarContainer = CloneStarObjectContainer.Instance;
        cloneStarContainer.RegisterRuntimeAsset(BoxGuid, new CloneStarObjectDef
        {
            Ref = new CloneStarObjectRef {AssetGuid = BoxGuid},
            ContextInfo = ContextInfo.Create(iconOverride, StationName,
                StationDescription),
        });
        var carryableDef = new CarryableDef();
        carryableDef.Ref = new CarryableRef {AssetGuid = BoxGuid};
        carryableDef.SetPurchaseCategory(PurchasableItemSubCategory.Utility);
        carryContainer.RegisterRuntimeAsset(BoxGuid, carryableDef);
        GunAssets.RegisterForSaves(BoxGuid);

        var craftingContainer = CraftingDataContainer.Instance;
        var craftable = new CraftableItemDef {Ref = new CraftableItemRef {AssetGuid = BoxGuid}};
        int cost = StationAlloyCost.Value;
        // A cost of 0 or less means copying the source box's recipe. If that recipe is missing,
        // the station falls back to a recipe made of alloys.
        bool copied = cost <= 0
                      && craftingContainer.TryGetByGuid(boxGuid, out _);
        if (copied)
        {
            craftingContainer.TryGetByGuid(boxGuid, out var sourceCrafting);
            craftable.SetCraftingRules(sourceCrafting.CraftingRules);
        }
        else
        {
            // The fallback cost is 120 alloys when none is configured; recycling returns half,
            // rounded down by integer division (for example 120 to 60, 75 to 37).
            cost = cost > 0 ? cost : 120;
            craftable.SetCraftingRules(new CraftingRules
            {
                CanBeRecycled = true,
                CraftingMethod = CraftMethod.BasicCraft,
                Creation = new ResourceCurrency(ResourceType.Alloys, cost),
                Recycle = new ResourceCurrency(ResourceType.Alloys, cost / 2),
            });
        }
        craftingContainer.RegisterRuntimeAsset(BoxGuid, craftable);
        GunAssets.RegisterAlwaysUnlocked(BoxGuid, boxGuid);
        GunsUnlocks.Offer(GunsUnlocks.FabricatorLists(), BoxGuid, StationName, Plugin.StationFromTier.Value);
        GunsLoot.AddMirror(boxGuid, BoxGuid, StationName);
        // The weight is read through a delegate, so changes to the drop-chance setting apply at
        // roll time.
        GunsLoot.SetWeight(BoxGuid, () => Plugin.StationDropChance.Value);
        var stationCategory = sourceModule.Category;
        GunsLoot.AddRule(BoxGuid, $"any {stationCategory} module build box", g => GunsLoot.IsModuleBox(g, stationCategory));

        return $"build box {BoxGuid} from {sourceBox.name} (Utility tab, crafting "
               + $"{(copied ? "copied from it" : $"{cost} alloys")}, "
               + $"Fabricator tier {Plugin.StationFromTier.Value}, loot like {sourceBox.name} or any {stationCategory} module box)";
    }

    /// <summary>Recolours the station's glowing materials in the guns' tracer color, keeping each
    /// material's brightness.</summary>
    private static void Tint(GameObject gameObject)
    {
        var tint = Plugin.TracerColor.Value;
        int tinted = 0;
        foreach (var renderer in gameObject.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            bool any = false;
            for (int i = 0; i < materials.Length; i++)
            {
                var shared = materials[i];
                if (shared == null || !shared.HasProperty("_EmissiveColor")) continue;
                var source = shared.GetColor("_EmissiveColor");
                // Materials with almost no glow (brightest channel under 0.05) are left alone, so
                // unlit parts aren't turned into lights.
                if (source.maxColorComponent < 0.05f) continue;
                // The scene's materials are shared assets: never tint in place.
                var material = new Material(shared) {name = shared.name + "_VoidGuns"};
                // Scaling the tint by the old brightest channel keeps intensity; a source peak of
                // 4 gives tint × 4.
                material.SetColor("_EmissiveColor", tint * source.maxColorComponent);
                materials[i] = material;
                any = true;
                tinted++;
            }
            // The array returned by sharedMaterials is a copy, so the edited copy has to be
            // assigned back.
            if (any) renderer.sharedMaterials = materials;
        }
        Plugin.Log.LogInfo($"Gun Charging Station: {tinted} glowing material(s) tinted");
    }
}

/// <summary>Charges batteries of guns seated in this module's sockets (master client only; other
/// clients get the charge through GunChargeMessage). Refill = Blaster.Capacity over ChargeTime,
/// paused when a powered socket has no power.</summary>
internal sealed class GunChargerModule : MonoBehaviour
{
    private BatteryChargerSocket[] sockets;

    private void Start()
    {
        // Sockets are cached once, including inactive ones; sockets added later aren't charged.
        sockets = GetComponentsInChildren<BatteryChargerSocket>(true);
    }

    /// <summary>Adds this frame's share of charge to every battery gun in a socket.</summary>
    private void Update()
    {
        if (!GunCharger.Enabled.Value || sockets == null
            || (!PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)) return;
        float dt = Time.deltaTime;
        foreach (var socket in sockets)
        {
            var gun = socket != null && socket.Payload != null
                ? socket.Payload.GetComponent<Blaster>() : null;
            if (gun == null || gun.Charge < 0f) continue; // not one of our battery guns
            // A socket with no PowerDrain is treated as always powered.
            if (!socket.IsPowered && socket.PowerDrain != null) continue; // no power, no charge
            // Charge time is floored at 1 second, so a zero or negative setting can't divide by
            // zero. With capacity 100 and 30 seconds, the rate is about 3.33 per second.
            float rate = gun.Capacity / Mathf.Max(1f, GunCharger.ChargeTime.Value);
            gun.Charge = Mathf.Min(gun.Capacity, gun.Charge + rate * dt);
        }
    }
}

/// <summary>Sends a gun's battery level to the other players in the room, by the gun's view id;
/// receivers that don't simulate the gun adopt it.</summary>
public class GunChargeMessage : ModMessage
{
    internal static void Send(Blaster blaster)
    {
        var view = blaster.GetComponent<PhotonView>();
        if (view == null || !PhotonNetwork.InRoom) return;
        // The final false argument is passed to VoidManager's Send; the receivers are every other
        // client in the room.
        Send("VoidGuns", GetIdentifier(typeof(GunChargeMessage)),
            ReceiverGroup.Others, new object[] {view.ViewID, blaster.Charge}, false);
    }

    public override void Handle(object[] arguments, Player sender)
    {
        // Malformed or wrongly typed payloads are ignored, not thrown on.
        if (arguments is not {Length: >= 2} || arguments[0] is not int viewId
            || arguments[1] is not float charge) return;
        var view = PhotonView.Find(viewId);
        var blaster = view != null ? view.GetComponent<Blaster>() : null;
        // A receiver that simulates the gun itself ignores incoming values, so a stale broadcast
        // can't overwrite the local charge.
        if (blaster != null && !GunCharger.IsAuthority(blaster))
            blaster.Charge = Mathf.Clamp(charge, 0f, blaster.Capacity);
    }
}
