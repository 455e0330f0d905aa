/*
 * Imitates the game's smaller systems: a profile with perk loadouts, a reward list, a lockable
 * door and lever, audio records, and a cursor that stays unlocked and visible while any registered
 * source asks for it. The carry ability routes what the player points at: a grabbable is picked
 * up, a chair is sat in after carrying ends, and a socket receives the held item once it is let
 * go; a throw pushes the payload along the player's forward at 6. State changes go through the
 * shared state machine, which exits the old state before entering the new one. Ending a run loads
 * the loading-screen scene additively, and when it arrives the run passes to the tally, which adds
 * a reward unless the active session turns rewards off, raises Shown, then moves on to loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CG.Objects;
using UnityEngine;
using UnityEngine.SceneManagement;

// Stand-in for the smaller parts of the game's CG namespaces: profile and perks, rewards, the
// cursor, audio controllers, station doors and levers, resource types, the chair, the carry
// ability, and the session's state machine with its end-of-run flow.
namespace CG.Profile
{
    public enum EPlayerRole { None, Engineer, Gunner, Scavenger, Pilot }

    /// <summary>A skill-tree loadout.</summary>
    public class PerkLoadout
    {
        public EPlayerRole Role;
        public PerkLoadout GetData() => this;
    }

    public class PerkLoadouts
    {
        public List<PerkLoadout> Loadouts = new List<PerkLoadout>();
        public int ActiveLoudoutIndex { get; private set; }
        public void SetActiveLoadoutIndex(int index) => ActiveLoudoutIndex = index;
    }

    public static class PlayerDataHelper
    {
        public static EPlayerRole GetPlayerRole(PerkLoadout data) => data.Role;
    }

    /// <summary>The local player's profile.</summary>
    public class PlayerProfile
    {
        public static PlayerProfile Instance { get; set; } = new PlayerProfile();
        public PerkLoadouts Perks = new PerkLoadouts();
        public CG.Game.Inventory.Loadout PlayerLoadout = new CG.Game.Inventory.Loadout();
    }

    /// <summary>The rewards a run pays out at its end.</summary>
    public class PlayerRewardsCollection
    {
        public static PlayerRewardsCollection Instance { get; } = new PlayerRewardsCollection();
        public readonly List<CG.Rewards.RewardModel> Items = new List<CG.Rewards.RewardModel>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddItem(CG.Rewards.RewardModel reward) => Items.Add(reward);
    }
}

namespace CG.Rewards
{
    public class RewardModel
    {
        public GUIDUnion Guid;
        public int Quantity;
    }
}

namespace CG.Input
{
    /// <summary>Something that wants the cursor shown.</summary>
    public interface IShowCursorSource { }

    public static class CursorUtility
    {
        private static readonly HashSet<IShowCursorSource> sources = new HashSet<IShowCursorSource>();

        public static void ShowCursor(IShowCursorSource source, bool show)
        {
            if (show) sources.Add(source); else sources.Remove(source);
            Cursor.lockState = sources.Count > 0 ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = sources.Count > 0;
        }
    }
}

namespace CG.Graphics
{
    /// <summary>Hides distant space objects.</summary>
    public class SpaceObjectOcclusionController : MonoBehaviour { }
}

namespace CG.Client.Audio
{
    /// <summary>A piece of music.</summary>
    public class Music
    {
        public string Name;
        public bool Playing { get; private set; }
        public void Play() => Playing = true;
        public void Stop() => Playing = false;
    }

    public class MusicController : MonoBehaviour
    {
        public static MusicController Instance { get; private set; }
        public Music TallyScreenPositive = new Music { Name = "Tally (positive)" };
        private void Awake() { Instance = this; }
    }

    /// <summary>The ship's voice messages.</summary>
    public class VoiceController : MonoBehaviour
    {
        public readonly List<string> Played = new List<string>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void PlayMessage(string message) => Played.Add(message);
    }
}

namespace CG.Ship.Hull
{
    /// <summary>A ship or station door.</summary>
    public class AbstractDoor : MonoBehaviour
    {
        public bool IsLocked;
        public bool IsOpen { get; private set; }
        public void SetOpen(bool open) { if (!IsLocked) IsOpen = open; }
    }
}

namespace CG.Ship.Object
{
    public enum ResourceType { Alloys, Biomass, Data }
}

namespace CG.Client.Ship.Interactions
{
    /// <summary>A lever a player pulls.</summary>
    public class Lever : MonoBehaviour
    {
        public float LeverPosition;
        public bool PullLocked { get; private set; }
        public void SetPullLocked(bool locked) { PullLocked = locked; if (locked) LeverPosition = 1f; }
    }

    public class ExtruderLever : Lever { }

    /// <summary>A socket as something the player points at.</summary>
    public class SocketInteractable : AbstractInteractable
    {
        public SocketActor SocketActor;
    }

    public class SocketActor
    {
        public CarryablesSocket Socket;
    }

    /// <summary>A chair the player sits in.</summary>
    public class TakeoverChair : AbstractInteractable
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void TrySitInChair()
        {
            var player = CG.Game.Player.LocalPlayer.Instance;
            var sit = player != null && player.Locomotion != null ? player.Locomotion.GetAbility<CG.Game.Player.SittingInChair>() : null;
            if (sit == null) return;
            // Taking a seat ends carrying: what is in the hands is let go.
            var carry = player.Locomotion.GetAbility<CarryableInteract>();
            if (player.Payload != null && carry != null) carry.StopAbility();
            if (player.Payload != null) return;
            if (player.Locomotion.TryStartAbility(sit)) player.transform.position = transform.position;
        }
    }

    /// <summary>The ability that picks up, carries and throws items.</summary>
    public class CarryableInteract : Opsive.UltimateCharacterController.Character.Abilities.Ability
    {
        private UnityEngine.InputSystem.InputActionReference fire1Action = UnityEngine.InputSystem.InputActionReference.Create(new UnityEngine.InputSystem.InputAction("Fire1", "leftButton"));
        private UnityEngine.InputSystem.InputActionReference fire2Action = UnityEngine.InputSystem.InputActionReference.Create(new UnityEngine.InputSystem.InputAction("Fire2", "rightButton"));
        private CG.Game.Player.LocalPlayer player;
        private bool lockInteraction;

        public int Throws { get; private set; }

        protected override void AbilityStarted() => player = m_CharacterLocomotion.GetComponent<CG.Game.Player.LocalPlayer>();

        /// <summary>Interacts with what the player points at: a grabbable is picked up.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StartInteraction(AbstractInteractable interactable)
        {
            if (interactable is Grabbable g) PickupGrabable(g);
            else if (interactable is TakeoverChair chair) chair.TrySitInChair();
            else if (interactable is SocketInteractable socket && Payload != null && socket.SocketActor.Socket.CanInsert(Payload))
            {
                CarryableObject item = Payload;
                Owner.Carrier.TryReleaseCarryable();
                socket.SocketActor.Socket.TryInsertCarryable(item);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StartThrow() { if (Payload != null) throwing = true; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void EndThrow()
        {
            if (!throwing) return;
            throwing = false;
            var p = Owner;
            if (p != null && p.Payload != null) { p.Carrier.TryEjectCarryable(p.transform.forward * 6f); Throws++; StopAbility(); }
        }

        private bool throwing;

        private CG.Game.Player.Player Owner => m_CharacterLocomotion != null ? m_CharacterLocomotion.GetComponent<CG.Game.Player.Player>() : null;
        private CarryableObject Payload => Owner?.Payload;

        private void PickupGrabable(Grabbable grabbable)
        {
            var p = Owner;
            var item = grabbable.GetComponent<CarryableObject>();
            if (p == null || item == null || !grabbable.IsInteractive) return;
            if (!IsActive) m_CharacterLocomotion.TryStartAbility(this);
            p.Carrier.Take(item);
        }

        /// <summary>Carrying ends: the item is let go.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void AbilityStopped(bool fromInterrupt)
        {
            var p = Owner;
            if (p != null && p.Payload != null) p.Carrier.TryReleaseCarryable();
        }
    }
}

namespace CG.GameLoopStateMachine
{
    /// <summary>A state of the game's loop.</summary>
    public abstract class GameState
    {
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
    }

    /// <summary>The game's loop: hub, loading, the run, its end.</summary>
    public class GameStateMachine
    {
        public static GameStateMachine Instance { get; } = new GameStateMachine();
        public GameState CurrentState { get; private set; }

        public void ChangeState<T>() where T : GameState, new()
        {
            CurrentState?.OnExit();
            CurrentState = new T();
            CurrentState.OnEnter();
        }
    }

    /// <summary>Loading and unloading the run's scene.</summary>
    public static class GameSessionLoadPromise
    {
        public static void UnloadGameSessionScene() => SceneManager.UnloadSceneAsync(SceneManager.GetActiveScene());
        public static object LoadLobbyData() => "hub";
    }
}

namespace CG.GameLoopStateMachine.GameStates
{
    /// <summary>The run ends: the loading screen comes up, then the results (tally), then the hub.</summary>
    public class GSEndSession : GameState
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.LoadScene(ToolClasses.CloneStarConstants.LoadingScreenSceneIndex, LoadSceneMode.Additive);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.buildIndex != ToolClasses.CloneStarConstants.LoadingScreenSceneIndex) return;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            GameStateMachine.Instance.ChangeState<GSTally>();
        }
    }

    /// <summary>The results screen: the run's rewards are paid, then the hub loads.</summary>
    public class GSTally : GameState
    {
        public static event Action Shown;

        public override void OnEnter()
        {
            if (GameSessionManager.ActiveSession?.GiveRewards != false)
                CG.Profile.PlayerRewardsCollection.Instance.AddItem(new CG.Rewards.RewardModel { Quantity = 1 });
            Shown?.Invoke();
            GameStateMachine.Instance.ChangeState<GSLoadingGame>();
        }
    }

    /// <summary>The loading screen, then the next session (the hub).</summary>
    public class GSLoadingGame : GameState
    {
        public static event Action Loading;
        public override void OnEnter() => Loading?.Invoke();
    }
}
