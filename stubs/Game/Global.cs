/*
 * Holds an asset's 128-bit id type, a lazily created data-table singleton, and the static session
 * and supplies state. It also holds the hub's galaxy-map UI, whose cards pass the chosen quest to
 * HubQuestManager to start a run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CG.Game;
using UnityEngine;

// Stand-in for the game's global types: asset ids, data tables, the session manager and the
// jetpack ability (the game keeps these outside any namespace).

/// <summary>An asset's 128-bit id, written as 32 hex digits.</summary>
[Serializable]
public struct GUIDUnion : IEquatable<GUIDUnion>
{
    public int A, B, C, D;

    public GUIDUnion(string hex)
    {
        hex = (hex ?? "").Replace("-", "");
        if (hex.Length != 32) { A = B = C = D = 0; return; }
        A = Part(hex, 0); B = Part(hex, 8); C = Part(hex, 16); D = Part(hex, 24);
    }

    public GUIDUnion(int[] parts) { A = parts[0]; B = parts[1]; C = parts[2]; D = parts[3]; }

    private static int Part(string hex, int at) => unchecked((int)uint.Parse(hex.Substring(at, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture));

    public bool IsNull => A == 0 && B == 0 && C == 0 && D == 0;
    public int[] AsIntArray() => new[] { A, B, C, D };
    public static bool operator ==(GUIDUnion a, GUIDUnion b) => a.Equals(b);
    public static bool operator !=(GUIDUnion a, GUIDUnion b) => !a.Equals(b);
    public bool Equals(GUIDUnion o) => A == o.A && B == o.B && C == o.C && D == o.D;
    public override bool Equals(object obj) => obj is GUIDUnion g && Equals(g);
    public override int GetHashCode() => HashCode.Combine(A, B, C, D);
    public override string ToString() => AsHex();
    public string AsHex() => $"{(uint)A:x8}{(uint)B:x8}{(uint)C:x8}{(uint)D:x8}";
}

/// <summary>A singleton table of game data.</summary>
public class DataTable<T> where T : new()
{
    private static T instance;
    public static T Instance => instance ??= new T();
}

/// <summary>Damage events buffered for the hit effects.</summary>
public static class BufferedEvents
{
    public static class Impacts
    {
        public enum ImpactSize { Small, Medium, Large }
    }
}

/// <summary>The jetpack's flight ability.</summary>
public class FlyJetpack : Opsive.UltimateCharacterController.Character.Abilities.Ability
{
    public float ThrustForceMultiplier { get; set; } = 2f;

    /// <summary>A dash begins from the dash input.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void StartDashInput() { Dashes++; }

    public int Dashes { get; private set; }
}

/// <summary>The session: hub or run, its sectors, and ending it.</summary>
public class GameSessionManager
{
    public static GameSessionManager Instance { get; } = new GameSessionManager();
    public static bool InHub { get; set; } = true;
    public static GameSession ActiveSession { get; set; }
    public static GameSessionSector ActiveSector => ActiveSession?.CurrentSector;

    public object NextSession { get; private set; }

    public void SetNextGameSession(object loadData) { NextSession = loadData; }

    /// <summary>Ends the run: the end-session state takes over and leads back to the hub.</summary>
    public void EndSession() => CG.GameLoopStateMachine.GameStateMachine.Instance.ChangeState<CG.GameLoopStateMachine.GameStates.GSEndSession>();
}

/// <summary>One run of the game.</summary>
public class GameSession
{
    public bool GiveRewards { get; set; } = true;
    public Dictionary<int, GameSessionSector> AvailableSectors { get; } = new Dictionary<int, GameSessionSector>();
    public GameSessionSector CurrentSector { get; set; }
    public Gameplay.Quests.QuestAssetRef Quest { get; set; }
}

/// <summary>The run's supplies: alloys and biomass.</summary>
public class GameSessionSuppliesManager : Photon.Pun.MonoBehaviourPun
{
    public static GameSessionSuppliesManager Instance { get; internal set; }
    public int AlloyCount { get; private set; }
    public int BiomassAmount { get; private set; }

    private void Awake() { Instance = this; }

    public void ModifyAlloyCount(int amount, CG.Game.Player.ResourceChangeAlloy reason, GUIDUnion source) { AlloyCount = Mathf.Max(0, AlloyCount + amount); }
    public void SetBiomassAmountNoNotification(int amount, CG.Game.ResourceChangeBiomass reason) { BiomassAmount = amount; }
}

/// <summary>The ship's engine sound.</summary>
public class PlayerShipMovementAudio : MonoBehaviour
{
    public FMODUnity.StudioEventEmitter Emitter;
}

/// <summary>A station built of composed structures.</summary>
public class CompositeSpacePlatform : CG.AbstractCloneStarObject
{
    public int Seed;

    /// <summary>Builds the station's structure from its seed.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LoadStructure() { BuiltWithSeed = Seed; }

    public int BuiltWithSeed { get; private set; }

    private void Start() => LoadStructure();
}

/// <summary>The hub's galaxy map: a list of game-mode cards and the card of the one shown, with the button that starts it.</summary>
public class GalaxyMapUIController : UnityEngine.UIElements.UIDocument
{
    public UnityEngine.UIElements.VisualTreeAsset GamemodeEntryPrefab;

    private UnityEngine.UIElements.ScrollView _gamemodeScrollView;
    private UnityEngine.UIElements.VisualElement _shownGameModeEntry;
    private UnityEngine.UIElements.VisualElement _questSelectionPanel, _questProgressionPanelRoot, _mutatorsMenuRoot, _includedMutatorsList, _backgroundShadow, _shownIcon, _banner;
    private UnityEngine.UIElements.Label _shownTypeLabel, _shownHeaderLabel, _shownBodyLabel;
    private UnityEngine.UIElements.Button _activateButton;
    private Gameplay.Quests.QuestAssetRef shownQuest;

    public bool Open { get; private set; }

    private void Awake()
    {
        GamemodeEntryPrefab = new UnityEngine.UIElements.VisualTreeAsset(() =>
        {
            var entry = new UnityEngine.UIElements.TemplateContainer();
            var selector = new UI.Core.Audio.SelectableVE { name = "GameModeEntry" };
            selector.Add(new UnityEngine.UIElements.Label { name = "TypeLabel" });
            selector.Add(new UnityEngine.UIElements.Label { name = "HeaderLabel" });
            selector.Add(new UnityEngine.UIElements.VisualElement { name = "Icon" });
            selector.Add(new UnityEngine.UIElements.VisualElement { name = "LockIcon" });
            entry.Add(selector);
            return entry;
        });
        var root = rootVisualElement;
        root.Add(_gamemodeScrollView = new UnityEngine.UIElements.ScrollView { name = "gamemodes" });
        root.Add(_backgroundShadow = new UnityEngine.UIElements.VisualElement { name = "shadow" });
        root.Add(_questSelectionPanel = new UnityEngine.UIElements.VisualElement { name = "quest" });
        _questSelectionPanel.Add(_shownTypeLabel = new UnityEngine.UIElements.Label { name = "type" });
        _questSelectionPanel.Add(_shownHeaderLabel = new UnityEngine.UIElements.Label { name = "header" });
        _questSelectionPanel.Add(_shownBodyLabel = new UnityEngine.UIElements.Label { name = "body" });
        _questSelectionPanel.Add(_shownIcon = new UnityEngine.UIElements.VisualElement { name = "icon" });
        _questSelectionPanel.Add(_banner = new UnityEngine.UIElements.VisualElement { name = "banner" });
        _questSelectionPanel.Add(_questProgressionPanelRoot = new UnityEngine.UIElements.VisualElement { name = "progression" });
        _questSelectionPanel.Add(_mutatorsMenuRoot = new UnityEngine.UIElements.VisualElement { name = "mutators" });
        var mutatorsBox = new UnityEngine.UIElements.VisualElement { name = "mutatorsBox" };
        mutatorsBox.Add(_includedMutatorsList = new UnityEngine.UIElements.VisualElement { name = "includedMutators" });
        _questSelectionPanel.Add(mutatorsBox);
        _questSelectionPanel.Add(_activateButton = new UnityEngine.UIElements.Button { name = "activate", text = "START" });
        _activateButton.clicked += ActivateShownGamemode;
        root.style.display = UnityEngine.UIElements.DisplayStyle.None;
    }

    /// <summary>Opens the map on its list of game modes.</summary>
    public void OpenMap()
    {
        Open = true;
        rootVisualElement.style.display = UnityEngine.UIElements.DisplayStyle.Flex;
        UpdateAvailableGamemodes();
    }

    /// <summary>Lists a card for each quest that the host can start.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateAvailableGamemodes()
    {
        _shownGameModeEntry = null;
        _gamemodeScrollView.Clear();
        _questSelectionPanel.style.display = UnityEngine.UIElements.DisplayStyle.None;
        foreach (var def in Gameplay.Quests.QuestAssetContainer.Instance.AssetDescriptions)
        {
            var entry = GamemodeEntryPrefab.Instantiate();
            entry.Q<UnityEngine.UIElements.Label>("TypeLabel").text = def.Asset.QuestType.ToString().ToUpperInvariant();
            entry.Q<UnityEngine.UIElements.Label>("HeaderLabel").text = def.Asset.name.ToUpperInvariant();
            var quest = new Gameplay.Quests.QuestAssetRef(def.Ref);
            entry.Q<UI.Core.Audio.SelectableVE>("GameModeEntry").OnClick += () => Show(entry, quest);
            _gamemodeScrollView.Add(entry);
        }
    }

    private void Show(UnityEngine.UIElements.VisualElement entry, Gameplay.Quests.QuestAssetRef quest)
    {
        _shownGameModeEntry = entry;
        shownQuest = quest;
        _questSelectionPanel.style.display = UnityEngine.UIElements.DisplayStyle.Flex;
        _shownHeaderLabel.text = quest.Asset.name.ToUpperInvariant();
        _shownBodyLabel.text = "";
        _activateButton.text = "START";
        _activateButton.SetEnabled(Photon.Pun.PhotonNetwork.IsMasterClient || !Photon.Pun.PhotonNetwork.InRoom);
        UpdateStyles();
    }

    private void UpdateStyles() { }

    /// <summary>Starts the shown quest.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ActivateShownGamemode()
    {
        if (shownQuest == null || Gameplay.Hub.HubQuestManager.Instance == null) return;
        Gameplay.Hub.HubQuestManager.Instance.SelectedQuest = shownQuest;
        LeaveGalaxyMap(false);
        Gameplay.Hub.HubQuestManager.Instance.StartQuest(shownQuest, Gameplay.Hub.HubQuestManager.SessionStartType.CreateSession, UnityEngine.Random.Range(int.MinValue, int.MaxValue), -1);
    }

    private void LeaveGalaxyMap(bool playSound)
    {
        Open = false;
        rootVisualElement.style.display = UnityEngine.UIElements.DisplayStyle.None;
    }
}
