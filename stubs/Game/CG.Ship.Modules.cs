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

        [PunRPC]
        private void ItemAddedToSharedUnlockPool(int[] guid, ItemUnlockType type)
        {
            var g = new GUIDUnion(guid);
            if (!SessionBasedUnlockPool.Contains(g)) SessionBasedUnlockPool.Add(g);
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
