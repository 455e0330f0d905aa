using System.Collections.Generic;
using CG.Objects;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;

// Stand-in for the game's ship modules: modules built from build boxes, the battery charge
// station and its sockets, and the fabricator with the run's shared unlock pool.
namespace CG.Ship.Modules
{
    /// <summary>A ship module occupying a cell; it knows the build box it came from.</summary>
    public class CellModule : AbstractCloneStarObject
    {
        public CloneStarObjectRef BuildBoxRef;
    }

    /// <summary>The battery charge station.</summary>
    public class ChargeStationModule : CellModule { }

    /// <summary>A charger socket: powered while its module has power.</summary>
    public class BatteryChargerSocket : CarryablesSocket
    {
        public bool IsPowered = true;
        public Gameplay.Power.PowerDrain PowerDrain;
    }

    /// <summary>A crate that becomes a module when built.</summary>
    public class BuildBox : CarryableObject
    {
        public CloneStarObjectRef moduleRef;
    }

    /// <summary>Fabricator data of one terminal: the entries it lists.</summary>
    public class FabricatorData
    {
        public readonly List<GUIDUnion> Entries = new List<GUIDUnion>();

        public bool TryAddEntry(GUIDUnion guid)
        {
            if (Entries.Contains(guid)) return false;
            Entries.Add(guid);
            return true;
        }
    }

    /// <summary>The ship's fabricator: the run's shared pool of unlocked items.</summary>
    public class FabricatorModule : CellModule
    {
        public enum ItemUnlockType { Registered, Learned }

        public List<GUIDUnion> SessionBasedUnlockPool = new List<GUIDUnion>();

        /// <summary>The fabricator's upgrade tier on its ship's track.</summary>
        public int Tier;

        /// <summary>What it can make now: the items on its tiers' lists up to its own, and the run's unlock pool.</summary>
        public List<GUIDUnion> Offered()
        {
            var offered = new List<GUIDUnion>();
            var track = DataTable<UI.Core.RuntimeAssetTable>.Instance.SurvivorFabricatorData;
            for (int i = 0; i <= Tier && i < track.FabricatorTiers.Count; i++)
                foreach (var item in track.FabricatorTiers[i].CraftableDataList.Craftables)
                    if (!offered.Contains(item.AssetGuid)) offered.Add(item.AssetGuid);
            foreach (GUIDUnion g in SessionBasedUnlockPool) if (!offered.Contains(g)) offered.Add(g);
            return offered;
        }

        /// <summary>Makes an offered item for its alloy cost, beside the fabricator.</summary>
        public CarryableObject Fabricate(GUIDUnion guid)
        {
            if (!Offered().Contains(guid) || !CraftingDataContainer.Instance.TryGetByGuid(guid, out var recipe)) return null;
            var supplies = GameSessionSuppliesManager.Instance;
            int cost = recipe.CraftingRules?.Creation.Amount ?? 0;
            if (supplies == null || supplies.AlloyCount < cost) return null;
            supplies.ModifyAlloyCount(-cost, CG.Game.Player.ResourceChangeAlloy.Crafting, guid);
            return CG.Network.ObjectFactory.InstantiateSpaceObjectByGUID(guid, transform.position + transform.forward * 1.2f + transform.up, transform.rotation) as CarryableObject;
        }

        [PunRPC]
        private void ItemAddedToSharedUnlockPool(int[] guid, ItemUnlockType type)
        {
            var g = new GUIDUnion(guid);
            if (!SessionBasedUnlockPool.Contains(g)) SessionBasedUnlockPool.Add(g);
        }
    }

    /// <summary>A cell of the ship where a build box becomes its module.</summary>
    public class ModuleSlot : MonoBehaviour
    {
        public CellModule Module;

        public CellModule Build(BuildBox box)
        {
            if (Module != null || box == null || box.moduleRef == null) return null;
            Module = CG.Network.ObjectFactory.InstantiateSpaceObjectByGUID(box.moduleRef.AssetGuid, transform.position, transform.rotation) as CellModule;
            if (Module == null) return null;
            Module.transform.SetParent(transform, true);
            CG.Network.ObjectFactory.DestroyCloneStarObject(box);
            return Module;
        }
    }

    /// <summary>A module's asset.</summary>
    public class ModuleDef : ResourceAssetDef<CellModule>
    {
        public enum ModuleCategory { Power, Utility, Weapon, Defense }
        public ModuleCategory Category;
    }

    public class ModuleRef : ResourceAssetRef { }

    public class ModuleContainer : ResourceAssetContainer<ModuleContainer, CellModule, ModuleDef> { }
}
