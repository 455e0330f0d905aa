using System.Collections.Generic;
using System.Linq;
using CG.Space;
using UnityEngine;

// Stand-in for the game's run: the current game with its ship and players, the sectors of a run
// and the void-jump steps between them.
namespace CG.Game
{
    /// <summary>The run this client is in.</summary>
    public class ClientGame
    {
        public static ClientGame Current { get; set; }

        public PlayerControlledShip PlayerShip { get; set; }
        public readonly List<CG.Game.Player.Player> Players = new List<CG.Game.Player.Player>();

        /// <summary>The player body of a room member, by actor number.</summary>
        public CG.Game.Player.Player GetPlayer(int actorNumber)
            => Players.FirstOrDefault(p => p != null && p.photonView != null && p.photonView.OwnerActorNr == actorNumber);
    }

    public enum ResourceChangeBiomass { InitialCollection, Harvest }

    /// <summary>A ship the crew can take on a run.</summary>
    public class ShipLoadoutData : Object { }
    public class ShipLoadoutDataDef : ResourceAssets.ResourceAssetDef<ShipLoadoutData> { }
    public class ShipLoadoutDataContainer : ResourceAssets.ResourceAssetContainer<ShipLoadoutDataContainer, ShipLoadoutData, ShipLoadoutDataDef> { }

    /// <summary>A sector of the run's map.</summary>
    public class GameSessionSector
    {
        public int Id;
        public string Name = "";
    }

    /// <summary>Where the run's next void jump leads.</summary>
    public class GameSessionSectorManager
    {
        public static GameSessionSectorManager Instance { get; set; }
        public GameSessionSector DestinationSector { get; private set; }

        public void SetDestinationSector(int id)
            => DestinationSector = GameSessionManager.ActiveSession?.AvailableSectors.TryGetValue(id, out var s) == true ? s : null;

        /// <summary>Arrives at the destination.</summary>
        internal void Arrive()
        {
            if (DestinationSector == null || GameSessionManager.ActiveSession == null) return;
            GameSessionManager.ActiveSession.CurrentSector = DestinationSector;
            DestinationSector = null;
        }
    }
}

namespace ToolClasses
{
    /// <summary>The game's own values.</summary>
    public static class CloneStarConstants
    {
        public const int LoadingScreenSceneIndex = 2;
    }
}

namespace CG.Game.SpaceObjects
{
    public interface IOrbitObject
    {
        GameSessionSector Sector { get; set; }
    }
}

namespace CG.Game.Inventory
{
    /// <summary>A player's loadout of starting items.</summary>
    public class Loadout
    {
        public readonly Dictionary<System.Type, ResourceAssets.ResourceAssetRef> Items = new Dictionary<System.Type, ResourceAssets.ResourceAssetRef>();

        public ResourceAssets.ResourceAssetRef GetLoadoutItemForContainer(object container)
            => Items.TryGetValue(container.GetType(), out var r) ? r : new ResourceAssets.ResourceAssetRef();
    }
}

namespace CG.Game.Map
{
    /// <summary>The galaxy map's sector data.</summary>
    public class SectorMapData { }
}

namespace CG.Client.Player.Input
{
    /// <summary>The game's debug inputs: the void jump step.</summary>
    public static class DebugInput
    {
        /// <summary>Moves the void jump on by one step: out of the void into the chosen sector.</summary>
        public static void VoidJumpTransitionToNextStep()
        {
            var sectors = CG.Game.GameSessionSectorManager.Instance;
            if (sectors == null) throw new System.InvalidOperationException("no void jump in progress");
            sectors.Arrive();
        }
    }
}
