/*
 * Keeps one lazily created registry per asset kind, with descriptions kept in a list and in a
 * dictionary keyed by id. A description loads its asset on first use, from its own path or else
 * from the id's ResourcePaths entry, and caches it.
 */
using System.Collections.Generic;
using System.Linq;
using CG;
using CG.Objects;
using UnityEngine;

// Stand-in for the game's asset registry: each kind of asset has a container of descriptions
// (defs) keyed by their container id, filled when the game loads and open to runtime additions.
namespace ResourceAssets
{
    /// <summary>An asset's id, as descriptions refer to it.</summary>
    public class ResourceAssetRef
    {
        public GUIDUnion AssetGuid;
    }

    public class CarryableRef : ResourceAssetRef { }
    public class CloneStarObjectRef : ResourceAssetRef { }
    public class GameObjectRef : ResourceAssetRef { }
    public class UnlockItemRef : ResourceAssetRef { }
    public class CraftableItemRef : ResourceAssetRef { }

    /// <summary>A description of an asset: its id and its path.</summary>
    public class ResourceAssetDef
    {
        public ResourceAssetRef Ref = new ResourceAssetRef();
        public string Path = "";
        public GUIDUnion AssetGuid => Ref != null ? Ref.AssetGuid : default;
    }

    /// <summary>A description of an asset of a known type; the asset loads from the registered template or its path.</summary>
    public class ResourceAssetDef<TAsset> : ResourceAssetDef where TAsset : Object
    {
        private TAsset asset;

        public TAsset Asset
        {
            get
            {
                if (asset != null) return asset;
                string path = Path.Length > 0 ? Path : ResourcePaths.Instance.Paths.TryGetValue(AssetGuid, out string p) ? p : null;
                Object loaded = path != null ? Resources.Load(path, typeof(Object)) : null;
                asset = loaded as TAsset ?? (loaded as GameObject)?.GetComponent<TAsset>();
                return asset;
            }
            set => asset = value;
        }
    }

    /// <summary>The descriptions of one kind of asset.</summary>
    public class ResourceAssetContainer<TContainer, TAsset, TDef>
        where TContainer : ResourceAssetContainer<TContainer, TAsset, TDef>, new()
        where TDef : ResourceAssetDef
    {
        private static TContainer instance;
        private readonly Dictionary<GUIDUnion, TDef> byGuid = new Dictionary<GUIDUnion, TDef>();

        public static TContainer Instance => instance ??= new TContainer();

        public List<TDef> AssetDescriptions { get; } = new List<TDef>();

        public bool TryGetByGuid(GUIDUnion guid, out TDef def) => byGuid.TryGetValue(guid, out def);

        public TDef GetAssetDefById(GUIDUnion guid, bool logError = true) => byGuid.TryGetValue(guid, out TDef def) ? def : null;

        /// <summary>Adds a description, or replaces the one under the same id.</summary>
        public void RegisterRuntimeAsset(GUIDUnion guid, TDef def)
        {
            if (byGuid.TryGetValue(guid, out TDef old)) AssetDescriptions.Remove(old);
            byGuid[guid] = def;
            AssetDescriptions.Add(def);
        }
    }

    public enum PurchasableItemSubCategory { None, Ranged, Melee, Utility, Consumable }

    public class CarryableDef : ResourceAssetDef<CarryableObject>
    {
        public PurchasableItemSubCategory Category { get; private set; }
        public void SetPurchaseCategory(PurchasableItemSubCategory category) => Category = category;
    }

    public class CarryableContainer : ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef> { }

    public class CloneStarObjectDef : ResourceAssetDef<AbstractCloneStarObject>
    {
        public Client.Player.Interactions.ContextInfo ContextInfo;
    }

    public class CloneStarObjectContainer : ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef> { }

    public class GameObjectDef : ResourceAssetDef<GameObject> { }
    public class GameObjectContainer : ResourceAssetContainer<GameObjectContainer, GameObject, GameObjectDef> { }

    public enum UnlockCriteriaType { Always, Tier, Learned }

    public class UnlockOptions
    {
        public UnlockCriteriaType UnlockCriteria;
    }

    public class UnlockItemDef : ResourceAssetDef
    {
        public UnlockOptions UnlockOptions = new UnlockOptions();
        public int rarity;
    }

    public class UnlockContainer : ResourceAssetContainer<UnlockContainer, Object, UnlockItemDef> { }

    public enum CraftMethod { Fabricator, BasicCraft }

    /// <summary>An amount of one resource.</summary>
    public struct ResourceCurrency
    {
        public CG.Ship.Object.ResourceType Type;
        public int Amount;
        public ResourceCurrency(CG.Ship.Object.ResourceType type, int amount) { Type = type; Amount = amount; }
        public override string ToString() => Amount + " " + Type;
    }

    public class CraftingRules
    {
        public ResourceCurrency Creation;
        public CraftMethod CraftingMethod;
        public bool CanBeRecycled;
        public ResourceCurrency Recycle;
    }

    public class CraftableItemDef : ResourceAssetDef
    {
        public CraftingRules CraftingRules { get; private set; }
        public void SetCraftingRules(CraftingRules rules) => CraftingRules = rules;
    }

    public class CraftingDataContainer : ResourceAssetContainer<CraftingDataContainer, Object, CraftableItemDef> { }

    public class CompositeWeaponDataDef : ResourceAssetDef<Gameplay.CompositeWeapons.CompositeWeaponData> { }
    public class CompositeWeaponDataContainer : ResourceAssetContainer<CompositeWeaponDataContainer, Gameplay.CompositeWeapons.CompositeWeaponData, CompositeWeaponDataDef> { }

    public interface ISelfReferencingResourceAsset
    {
        Transform Transform { get; }
        GameObject GameObject { get; }
        GUIDUnion ContainerGuid { get; set; }
    }

    /// <summary>Where each asset's resource path is.</summary>
    public class ResourcePaths
    {
        public static ResourcePaths Instance { get; } = new ResourcePaths();
        public readonly Dictionary<GUIDUnion, string> Paths = new Dictionary<GUIDUnion, string>();
        public void SetPath(GUIDUnion guid, string path) => Paths[guid] = path;
    }
}

namespace VFX
{
    /// <summary>The burst an object leaves when it is destroyed.</summary>
    public class OrbitObjectDeathEffect : MonoBehaviour
    {
        public System.Collections.Generic.List<DeathVfx> DeathVfxPrefabs = new System.Collections.Generic.List<DeathVfx>();
    }

    [System.Serializable]
    public class DeathVfx
    {
        public GameObject Prefab;
    }
}
