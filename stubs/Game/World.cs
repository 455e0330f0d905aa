using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CG.Client.Audio;
using CG.Client.Ship.Interactions;
using CG.Game.Player;
using CG.Objects;
using CG.Ship.Modules;
using CG.Space;
using Gameplay.Atmosphere;
using Gameplay.Quests;
using Gameplay.SpacePlatforms;
using Opsive.UltimateCharacterController.Camera;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Character.Abilities;
using Opsive.UltimateCharacterController.Objects.CharacterAssist;
using Photon.Pun;
using ResourceAssets;
using UI.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using PhotonPlayer = Photon.Realtime.Player;

// Stand-in for the game itself (a plain stand-in, not a rebuild): its content (the vanilla items,
// modules, quests, ships and sounds the plug-in looks for), its scenes (the hub with the galaxy
// map, and a run with the crew's ship, a station ahead and open space), the player bodies and
// the session's flow between them. The host drives it.
namespace CG.Game
{
    /// <summary>The game's content and scenes.</summary>
    public static class StandInGame
    {
        public const int CharacterLayer = 9, InteriorLayer = 10, SpaceObjectsLayer = 12, MovingPlatformLayer = 14;

        public static readonly GUIDUnion PowerCell = new GUIDUnion("0a000000000000000000000000000001");
        public static readonly GUIDUnion Wrench = new GUIDUnion("0a000000000000000000000000000002");
        public static readonly GUIDUnion Battery = new GUIDUnion("0a000000000000000000000000000003");
        public static readonly GUIDUnion ChargeStation = new GUIDUnion("0a000000000000000000000000000004");
        public static readonly GUIDUnion ChargeStationBox = new GUIDUnion("0a000000000000000000000000000005");
        public static readonly GUIDUnion Jetpack = new GUIDUnion("0a000000000000000000000000000006");
        public static readonly GUIDUnion Alloys = new GUIDUnion("0a000000000000000000000000000007");

        private static bool booted;
        private static GameObject templates;

        /// <summary>The station of the current run.</summary>
        public static CompositeSpacePlatform Station { get; private set; }

        /// <summary>The game's start: its layers, the room and the local player's profile.</summary>
        public static void Boot(string localName)
        {
            if (booted) return;
            booted = true;
            LayerMask.SetLayerName(CharacterLayer, "Character");
            LayerMask.SetLayerName(InteriorLayer, "Interior");
            LayerMask.SetLayerName(SpaceObjectsLayer, "SpaceObjects");
            LayerMask.SetLayerName(13, "Props");
            LayerMask.SetLayerName(MovingPlatformLayer, "MovingPlatform");
            LayerMask.SetLayerName(15, "FirstPerson");
            PhotonNetwork.CreateRoom("Crew", localName);
            FMOD.Studio.System.LoadBank(new[]
            {
                "event:/Ship/Alarm_Hostile_Boarding (one-shot)", "event:/Ship/Alarm_Fire", "event:/Ship/Engine_Hum",
                "event:/Ship/Engine_Thrust", "event:/Weapons/Turret_Energy_Gatling/Fire (one-shot)", "event:/Weapons/Beamcaster/Fire (one-shot)",
                "event:/Creatures/Drone_Hover", "event:/Creatures/EnemyExplosion_Large_Generic (one-shot)", "event:/Music/Tally",
            });
            RuntimeAssets.RuntimeAssetLoadingService.Loading += FillContainers;
            CG.GameLoopStateMachine.GameStates.GSLoadingGame.Loading += () => EnterHub();
            Gameplay.Hub.HubQuestManager.RunStarting += (quest, seed) => StartRun(quest);
        }

        // ------------------------------------------------------------------ content

        /// <summary>Fills the asset containers with the game's content; the loading service does this as a session starts.</summary>
        private static void FillContainers()
        {
            if (templates != null) return;
            templates = new GameObject("Templates");
            Object.DontDestroyOnLoad(templates);
            templates.SetActive(false);

            var powerCell = Item("Carryable_PowerCell", PowerCell, new Vector3(0.2f, 0.3f, 0.2f), true);
            var wrench = Item("Carryable_Wrench", Wrench, new Vector3(0.08f, 0.08f, 0.45f), false);
            var battery = Item("Carryable_Battery", Battery, new Vector3(0.25f, 0.35f, 0.25f), true);
            Item("Item_Alloy_01", Alloys, new Vector3(0.3f, 0.2f, 0.3f), true);

            // The battery charge station: a module with two charger sockets, and its build box.
            var station = Template("Module_BatteryChargeStation", ChargeStation);
            var module = station.AddComponent<ChargeStationModule>();
            module.BuildBoxRef = new CloneStarObjectRef { AssetGuid = ChargeStationBox };
            Box(station, new Vector3(1.2f, 1.5f, 0.8f), new Vector3(0f, 0.75f, 0f));
            for (int i = 0; i < 2; i++)
            {
                var socketGo = new GameObject("BatterySocket" + i);
                socketGo.transform.SetParent(station.transform, false);
                socketGo.transform.localPosition = new Vector3(-0.3f + 0.6f * i, 1f, 0.3f);
                var socket = socketGo.AddComponent<BatteryChargerSocket>();
                socket.Accepts.Add(Battery);
                socketGo.AddComponent<SocketInteractable>().SocketActor = new SocketActor { Socket = socket };
                var panel = socketGo.AddComponent<global::Client.Player.Interactions.ContextInfoProvider>();
                SceneData.Set(panel, "overrideContextInfo", true);
                SceneData.Set(panel, "overridenContextInfo", global::Client.Player.Interactions.ContextInfo.Create(null, "Battery Socket", "Charges a battery."));
            }
            Register(station, ChargeStation, "Battery Charge Station", "Charges batteries.");
            ModuleContainer.Instance.RegisterRuntimeAsset(ChargeStation, new ModuleDef { Ref = new ModuleRef { AssetGuid = ChargeStation }, Category = ModuleDef.ModuleCategory.Utility, Asset = module });
            var box = Template("BuildBox_BatteryChargeStation", ChargeStationBox);
            box.AddComponent<BuildBox>().moduleRef = new CloneStarObjectRef { AssetGuid = ChargeStation };
            box.AddComponent<Grabbable>();
            Box(box, new Vector3(0.6f, 0.6f, 0.6f), Vector3.zero);
            Register(box, ChargeStationBox, "Battery Charge Station (box)", "Build it in a module slot.");
            CarryableContainer.Instance.RegisterRuntimeAsset(ChargeStationBox, new CarryableDef { Ref = new CarryableRef { AssetGuid = ChargeStationBox }, Asset = box.GetComponent<CarryableObject>() });
            CraftingDataContainer.Instance.RegisterRuntimeAsset(ChargeStationBox, Recipe(ChargeStationBox, 90));

            // The jetpack.
            var jetpack = Template("Jetpack_Standard", Jetpack);
            jetpack.AddComponent<JetpackItem>();
            jetpack.AddComponent<Opsive.UltimateCharacterController.Items.CharacterItem>().SlotID = 1;
            PlayerJetpackContainer.Instance.RegisterRuntimeAsset(Jetpack, new GameObjectDef { Ref = new GameObjectRef { AssetGuid = Jetpack }, Asset = jetpack });
            CG.Profile.PlayerProfile.Instance.PlayerLoadout.Items[typeof(PlayerJetpackContainer)] = new ResourceAssetRef { AssetGuid = Jetpack };
            CG.Profile.PlayerProfile.Instance.Perks.Loadouts.AddRange(new[]
            {
                new CG.Profile.PerkLoadout { Role = CG.Profile.EPlayerRole.Gunner },
                new CG.Profile.PerkLoadout { Role = CG.Profile.EPlayerRole.Engineer },
            });

            // The fabricator's tiers on both ship tracks, each offering some of the items.
            var table = DataTable<RuntimeAssetTable>.Instance;
            foreach (var track in new[] { table.SurvivorFabricatorData, table.EndlessFabricatorData })
                for (int tier = 0; tier < 3; tier++)
                {
                    var list = new CraftableDataList();
                    list.StaticCraftables.Add(new CraftableItem { CraftItemRef = new CraftableItemRef { AssetGuid = tier == 0 ? PowerCell : tier == 1 ? Battery : ChargeStationBox } });
                    track.FabricatorTiers.Add(new FabricatorTier { CraftableDataList = list });
                }
            table.EndlessRewards.AddRange(new[] { Battery, ChargeStationBox, Alloys });
            foreach (var item in new[] { powerCell, wrench, battery })
                CraftingDataContainer.Instance.RegisterRuntimeAsset(item.ContainerGuid, Recipe(item.ContainerGuid, 20));

            // Quests: the runs the hub can start.
            Quest("Endless Voyage", QuestType.Endless, false, q => DataTable<QuestTable>.Instance.EndlessQuest = q);
            Quest("Survival", QuestType.Survival, true, q => DataTable<QuestTable>.Instance.SurvivalQuest = q);
            Quest("Derelict Incident", QuestType.Incident, false, null);
            Quest("Tutorial", QuestType.Tutorial, false, null);
            var ship = new ShipLoadoutData { name = "Frigate" };
            ShipLoadoutDataContainer.Instance.RegisterRuntimeAsset(new GUIDUnion("0b000000000000000000000000000001"), new ShipLoadoutDataDef { Ref = new ResourceAssetRef { AssetGuid = new GUIDUnion("0b000000000000000000000000000001") }, Asset = ship });

            // Stations that can be placed in a sector.
            foreach (var (name, n) in new[] { ("SpacePlatforms/SpacePlatform_NEUTRAL_Download_01", 2), ("SpacePlatforms/SpacePlatform_NEUTRAL_RaidStructure_02", 3), ("SpacePlatforms/SpacePlatform_NEUTRAL_Armory_01", 4), ("Wrecks/Wreck_Frigate_01", 5) })
            {
                var guid = new GUIDUnion("0e00000000000000000000000000000" + n);
                var go = Template(name, guid);
                go.name = name.Substring(name.IndexOf('/') + 1);
                BuildStation(go);
                Register(go, guid, go.name, "A station.");
            }

            // The HOLLOW interceptor, and the burst it leaves when destroyed.
            var burst = new GameObject("VFX_ShipExplosion_HOLLOW");
            burst.transform.SetParent(templates.transform, false);
            burst.AddComponent<ParticleSystem>();
            var hollow = Template("Interceptor_HOLLOW", new GUIDUnion("0f000000000000000000000000000001"));
            hollow.AddComponent<SpaceCraft>();
            hollow.AddComponent<VFX.OrbitObjectDeathEffect>().DeathVfxPrefabs.Add(new VFX.DeathVfx { Prefab = burst });
            Register(hollow, new GUIDUnion("0f000000000000000000000000000001"), "HOLLOW Interceptor", "A HOLLOW ship.");

            // Ship weapons: the energy gatling's barrel carries its fire sound; the kinetic one's round is a small streak.
            var barrel = new GameObject("Barrel_Energy_Gatling");
            barrel.transform.SetParent(templates.transform, false);
            var fire = barrel.AddComponent<FMODUnity.StudioEventEmitter>();
            fire.EventReference = FMODUnity.RuntimeManager.PathToEventReference("event:/Weapons/Turret_Energy_Gatling/Fire");
            SceneData.Set(barrel.AddComponent<Gameplay.CompositeWeapons.Effects.ProjectileBarrelAudioEffects>(), "onFire", fire);
            var energy = new Gameplay.CompositeWeapons.CompositeWeaponData { name = "Turret_Energy_Gatling_01", Data = new Gameplay.CompositeWeapons.WeaponDataSet { BarrelElements = new Gameplay.CompositeWeapons.BarrelElements() } };
            energy.Data.BarrelElements.Barrels[Gameplay.CompositeWeapons.WeaponBarrelPresentationType.Standard] = new ResourceAssetDef<GameObject> { Asset = barrel };
            CompositeWeaponDataContainer.Instance.RegisterRuntimeAsset(new GUIDUnion("0c000000000000000000000000000001"), new CompositeWeaponDataDef { Ref = new ResourceAssetRef { AssetGuid = new GUIDUnion("0c000000000000000000000000000001") }, Asset = energy });
            var round = new GameObject("Projectile_Kinetic_Gatling");
            round.transform.SetParent(templates.transform, false);
            round.AddComponent<TrailRenderer>();
            var kinetic = new Gameplay.CompositeWeapons.CompositeWeaponData { name = "Turret_Kinetic_Gatling_01", Data = new Gameplay.CompositeWeapons.WeaponDataSet { ProjectileElement = new ResourceAssetDef<Object> { Asset = round } } };
            CompositeWeaponDataContainer.Instance.RegisterRuntimeAsset(new GUIDUnion("0c000000000000000000000000000002"), new CompositeWeaponDataDef { Ref = new ResourceAssetRef { AssetGuid = new GUIDUnion("0c000000000000000000000000000002") }, Asset = kinetic });
        }

        private static GameObject Template(string name, GUIDUnion guid)
        {
            var go = new GameObject(name);
            go.transform.SetParent(templates.transform, false);
            go.AddComponent<PhotonView>();
            string path = "Assets/" + name;
            Resources.Register(path, go);
            ResourcePaths.Instance.SetPath(guid, path);
            return go;
        }

        private static BoxCollider Box(GameObject go, Vector3 size, Vector3 center)
        {
            Shape(go, size, center);
            var c = go.AddComponent<BoxCollider>();
            c.size = size;
            c.center = center;
            return c;
        }

        /// <summary>A box that renders.</summary>
        private static void Shape(GameObject go, Vector3 size, Vector3 center)
        {
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = new Mesh { name = go.name, vertices = new[] { center - size * 0.5f, center + size * 0.5f } };
            filter.sharedMesh.RecalculateBounds();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = go.name };
        }

        /// <summary>A carryable item with a grip and hand targets; box colliders or a capsule.</summary>
        private static CarryableObject Item(string name, GUIDUnion guid, Vector3 size, bool boxes)
        {
            var go = Template(name, guid);
            var item = go.AddComponent<CarryableObject>();
            go.AddComponent<Grabbable>();
            go.AddComponent<global::Client.Player.Interactions.ContextInfoProvider>();
            BoxCollider box = Box(go, size, Vector3.zero);
            if (!boxes)
            {
                Object.DestroyImmediate(box);
                go.AddComponent<CapsuleCollider>().height = size.z;
            }
            foreach (var (goal, at) in new[] { (IKGoal.RightHand, new Vector3(0.05f, -0.05f, -0.05f)), (IKGoal.LeftHand, new Vector3(-0.05f, -0.03f, 0.05f)) })
            {
                var target = new GameObject(goal + "Target");
                target.transform.SetParent(go.transform, false);
                target.transform.localPosition = at;
                target.AddComponent<AbilityIKTarget>().Goal = goal;
            }
            Register(go, guid, name.Replace("Carryable_", ""), "A " + name.Replace("Carryable_", "").ToLowerInvariant() + ".");
            CarryableContainer.Instance.RegisterRuntimeAsset(guid, new CarryableDef { Ref = new CarryableRef { AssetGuid = guid }, Asset = item });
            UnlockContainer.Instance.RegisterRuntimeAsset(guid, new UnlockItemDef { Ref = new UnlockItemRef { AssetGuid = guid }, rarity = 1 });
            item.ContainerGuid = guid;
            return item;
        }

        private static void Register(GameObject go, GUIDUnion guid, string title, string body)
        {
            var obj = go.GetComponent<AbstractCloneStarObject>();
            if (obj != null) obj.ContainerGuid = guid;
            CloneStarObjectContainer.Instance.RegisterRuntimeAsset(guid, new CloneStarObjectDef
            {
                Ref = new CloneStarObjectRef { AssetGuid = guid },
                Path = ResourcePaths.Instance.Paths[guid],
                Asset = obj,
                ContextInfo = global::Client.Player.Interactions.ContextInfo.Create(Sprite.Create(new Texture2D(8, 8) { name = title + " icon" }, new Rect(0, 0, 8, 8), Vector2.zero), title, body),
            });
            GameObjectContainer.Instance.RegisterRuntimeAsset(guid, new GameObjectDef { Ref = new GameObjectRef { AssetGuid = guid }, Asset = go });
        }

        private static CraftableItemDef Recipe(GUIDUnion guid, int alloys)
        {
            var recipe = new CraftableItemDef { Ref = new CraftableItemRef { AssetGuid = guid } };
            recipe.SetCraftingRules(new CraftingRules { Creation = new ResourceCurrency(CG.Ship.Object.ResourceType.Alloys, alloys), CraftingMethod = CraftMethod.Fabricator, CanBeRecycled = true, Recycle = new ResourceCurrency(CG.Ship.Object.ResourceType.Alloys, alloys / 2) });
            return recipe;
        }

        private static void Quest(string name, QuestType type, bool inVoid, System.Action<QuestAssetRef> set)
        {
            var guid = new GUIDUnion("0d0000000000000000000000" + (QuestAssetContainer.Instance.AssetDescriptions.Count + 1).ToString("x8"));
            var asset = new QuestAsset { name = name, QuestType = type, StartsInVoid = inVoid };
            QuestAssetContainer.Instance.RegisterRuntimeAsset(guid, new QuestAssetDef { Ref = new ResourceAssetRef { AssetGuid = guid }, Asset = asset });
            set?.Invoke(new QuestAssetRef { AssetGuid = guid });
        }

        // ------------------------------------------------------------------ scenes

        /// <summary>Starts the asset loading that every session runs on entry.</summary>
        private static void LoadAssets()
        {
            var loader = new GameObject("RuntimeAssetLoader").AddComponent<AssetLoader>();
            loader.StartCoroutine(new RuntimeAssets.RuntimeAssetLoadingService().Initialize());
        }

        private sealed class AssetLoader : MonoBehaviour { }

        /// <summary>The hub: the local player by the galaxy map, with the hub's managers.</summary>
        public static void EnterHub()
        {
            SceneManager.LoadScene(1, LoadSceneMode.Single);
            GameSessionManager.InHub = true;
            GameSessionManager.ActiveSession = null;
            ClientGame.Current = null;
            GameSessionSectorManager.Instance = null;
            Gameplay.Hub.HubQuestManager.Instance = new Gameplay.Hub.HubQuestManager();
            Gameplay.Hub.HubShipManager.Instance = new Gameplay.Hub.HubShipManager();
            CG.GameLoopStateMachine.GameStateMachine.Instance.ChangeState<GSHub>();
            LoadAssets();
            Hud();
            new GameObject("GalaxyMap").AddComponent<GalaxyMapUIController>();
            var floor = Slab("HubFloor", null, new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f), InteriorLayer);
            floor.AddComponent<SpacePlatform>();
            Crew(new Vector3(0f, 0f, 0f), floor.GetComponent<SpacePlatform>());
        }

        /// <summary>A run: the crew's ship with its modules, a station 150 m ahead, the crew aboard.</summary>
        public static void StartRun(QuestAssetRef quest)
        {
            SceneManager.LoadScene(3, LoadSceneMode.Single);
            GameSessionManager.InHub = false;
            var session = new GameSession { Quest = quest };
            for (int i = 0; i < 3; i++) session.AvailableSectors[i] = new GameSessionSector { Id = i, Name = "Sector " + (i + 1) };
            bool inVoid = quest?.Asset != null && quest.Asset.StartsInVoid;
            session.CurrentSector = inVoid ? null : session.AvailableSectors[0];
            GameSessionManager.ActiveSession = session;
            GameSessionSectorManager.Instance = new GameSessionSectorManager();
            CG.GameLoopStateMachine.GameStateMachine.Instance.ChangeState<GSInRun>();
            var game = new ClientGame();
            ClientGame.Current = game;
            LoadAssets();
            Hud();
            var supplies = new GameObject("Supplies").AddComponent<GameSessionSuppliesManager>();
            supplies.gameObject.AddComponent<PhotonView>();
            supplies.ModifyAlloyCount(150, ResourceChangeAlloy.RewardForLevelCompletion, default);
            new GameObject("Music").AddComponent<MusicController>();
            new GameObject("Voice").AddComponent<VoiceController>();

            // The ship: a floor to walk on, a hull around it in space, the interior as a room.
            var shipGo = new GameObject("PlayerShip");
            shipGo.AddComponent<PhotonView>();
            var ship = shipGo.AddComponent<PlayerControlledShip>();
            ship.HitPoints = 1000f;
            ship.MaxHitPoints.Value = 1000f;
            game.PlayerShip = ship;
            var deck = Slab("Deck", shipGo.transform, new Vector3(0f, -0.5f, 0f), new Vector3(16f, 1f, 40f), MovingPlatformLayer);
            ship.Platform = deck.AddComponent<MovingSpacePlatform>();
            foreach (var (name, at, size) in new[]
            {
                ("HullTop", new Vector3(0f, 6f, 0f), new Vector3(16f, 1f, 40f)), ("HullPort", new Vector3(-8.5f, 2.75f, 0f), new Vector3(1f, 7.5f, 40f)),
                ("HullStarboard", new Vector3(8.5f, 2.75f, 0f), new Vector3(1f, 7.5f, 40f)), ("HullBow", new Vector3(0f, 2.75f, 20.5f), new Vector3(16f, 7.5f, 1f)),
                ("HullStern", new Vector3(0f, 2.75f, -20.5f), new Vector3(16f, 7.5f, 1f)), ("HullKeel", new Vector3(0f, -1.5f, 0f), new Vector3(16f, 1f, 40f)),
            }) Slab(name, shipGo.transform, at, size, SpaceObjectsLayer);
            Volume("ShipInterior", shipGo.transform, new Vector3(0f, 2.75f, 0f), new Vector3(16f, 6.5f, 40f));

            // Starboard shelf with four sockets for power cells, and a shelf to port.
            foreach (var (name, x) in new[] { ("Shelf_Starboard", 7f), ("Shelf_Port", -7f) })
            {
                var shelf = new GameObject(name);
                shelf.transform.SetParent(shipGo.transform, false);
                shelf.transform.localPosition = new Vector3(x, 1f, 4f);
                shelf.AddComponent<CarryablesShelf>();
                for (int i = 0; i < 4; i++)
                {
                    var socket = new GameObject(name + "_Socket" + i);
                    socket.transform.SetParent(shelf.transform, false);
                    socket.transform.localPosition = new Vector3(0f, 0f, -1.5f + i);
                    var s = socket.AddComponent<CarryablesSocket>();
                    s.Accepts.Add(PowerCell);
                    s.Accepts.Add(Battery);
                    socket.AddComponent<SocketInteractable>().SocketActor = new SocketActor { Socket = s };
                }
            }
            var fabricator = new GameObject("Fabricator");
            fabricator.transform.SetParent(shipGo.transform, false);
            fabricator.transform.localPosition = new Vector3(-6f, 0f, -8f);
            fabricator.AddComponent<PhotonView>();
            fabricator.AddComponent<FabricatorModule>();
            fabricator.AddComponent<UI.Fabricator.FabricatorTerminal>();
            var chair = new GameObject("PilotChair");
            chair.transform.SetParent(shipGo.transform, false);
            chair.transform.localPosition = new Vector3(0f, 0f, 15f);
            chair.AddComponent<TakeoverChair>();
            var rack = new GameObject("JetpackRack");
            rack.transform.SetParent(shipGo.transform, false);
            rack.transform.localPosition = new Vector3(-6f, 0f, 10f);
            rack.AddComponent<JetpackEquipper>();
            var tube = new GameObject("CloneTube");
            tube.transform.SetParent(shipGo.transform, false);
            tube.transform.localPosition = new Vector3(-6f, 0f, -15f);
            tube.AddComponent<Clonetube>();
            var slot = new GameObject("ModuleSlot");
            slot.transform.SetParent(shipGo.transform, false);
            slot.transform.localPosition = new Vector3(6f, 0f, -12f);
            slot.AddComponent<ModuleSlot>();
            var engine = new GameObject("Engine");
            engine.transform.SetParent(shipGo.transform, false);
            engine.AddComponent<PlayerShipMovementAudio>().Emitter = engine.AddComponent<FMODUnity.StudioEventEmitter>();
            engine.GetComponent<PlayerShipMovementAudio>().Emitter.EventReference = FMODUnity.RuntimeManager.PathToEventReference("event:/Ship/Engine_Hum");

            var stationGo = new GameObject("Station_Outpost");
            stationGo.transform.position = new Vector3(0f, 0f, 150f);
            stationGo.AddComponent<PhotonView>();
            Station = BuildStation(stationGo);
            Station.ContainerGuid = new GUIDUnion("0e000000000000000000000000000001");
            Crew(new Vector3(0f, 0f, 0f), ship.Platform);
            if (LocalPlayer.Instance != null) tube.GetComponent<Clonetube>().Respawn(LocalPlayer.Instance);
        }

        /// <summary>A station: a platform with two rooms joined by a corridor, walls, a door, a lever, power, lights and loot.</summary>
        private static CompositeSpacePlatform BuildStation(GameObject go)
        {
            var station = go.AddComponent<CompositeSpacePlatform>();
            var floor = Slab("StationFloor", go.transform, new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 60f), InteriorLayer);
            floor.AddComponent<SpacePlatform>();
            Slab("StationRoof", go.transform, new Vector3(0f, 6f, 0f), new Vector3(40f, 1f, 60f), SpaceObjectsLayer);
            foreach (var (name, pos, size) in new[]
            {
                ("WallWest", new Vector3(-20.5f, 2.75f, 0f), new Vector3(1f, 7.5f, 60f)), ("WallEast", new Vector3(20.5f, 2.75f, 0f), new Vector3(1f, 7.5f, 60f)),
                ("WallNorth", new Vector3(0f, 2.75f, 30.5f), new Vector3(40f, 7.5f, 1f)), ("WallSouth", new Vector3(0f, 2.75f, -30.5f), new Vector3(40f, 7.5f, 1f)),
                ("Divider", new Vector3(0f, 2.75f, 0f), new Vector3(32f, 7.5f, 1f)),
            }) Slab(name, go.transform, pos, size, InteriorLayer);
            foreach (var slab in go.GetComponentsInChildren<BoxCollider>(true)) Shape(slab.gameObject, slab.size, Vector3.zero);
            Volume("RoomSouth", go.transform, new Vector3(0f, 2.75f, -15f), new Vector3(40f, 6.5f, 29f)).AddComponent<Room>();
            Volume("RoomNorth", go.transform, new Vector3(0f, 2.75f, 15f), new Vector3(40f, 6.5f, 29f)).AddComponent<Room>();
            var door = new GameObject("Door");
            door.transform.SetParent(go.transform, false);
            door.transform.localPosition = new Vector3(18f, 0f, 0f);
            door.AddComponent<PhotonView>();
            door.AddComponent<SpacePlatformPoweredDoor>();
            door.AddComponent<CG.Ship.Hull.AbstractDoor>().IsLocked = true;
            var lever = new GameObject("PowerLever");
            lever.transform.SetParent(go.transform, false);
            lever.AddComponent<Lever>();
            go.AddComponent<Gameplay.Power.PowerSystem>();
            var light = new GameObject("Light");
            light.transform.SetParent(go.transform, false);
            light.AddComponent<Light>();
            light.AddComponent<SpacePlatformPoweredLight>();
            var loot = new GameObject("LootArea");
            loot.transform.SetParent(go.transform, false);
            loot.transform.localPosition = new Vector3(-10f, 0.5f, 20f);
            loot.AddComponent<Gameplay.Loot.LootArea>().Items.AddRange(new[] { PowerCell, Battery, ChargeStationBox });
            return station;
        }

        private static GameObject Slab(string name, Transform parent, Vector3 at, Vector3 size, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        private static GameObject Volume(string name, Transform parent, Vector3 at, Vector3 size)
        {
            var go = Slab(name, parent, at, size, 0);
            go.GetComponent<BoxCollider>().isTrigger = true;
            go.AddComponent<InteriorVolume>();
            return go;
        }

        private static void Hud()
        {
            new GameObject("ContextInfo").AddComponent<UI.MainHUD.ContextInfoDisplay>();
            new GameObject("Reticle").AddComponent<UI.MainHUD.ReticleDisplayHUD>();
            new GameObject("MissionList").AddComponent<UI.MainHUD.MissionListUIController>();
            new GameObject("ShipInfo").AddComponent<UI.MainHUD.ShipInfoHUD>();
            new GameObject("JetpackHud").AddComponent<UI.MainHUD.JetpackHUD>();
            new GameObject("Markers").AddComponent<UI.ObjectMarker.ObjectMarkerViewer>();
            new GameObject("NameTags").AddComponent<UI.MainHUD.PlayerMarkerProvider>();
            new GameObject("CrewPanel").AddComponent<UI.MainHUD.CoopBuddiesPanel>();
            new GameObject("EscapeMenu").AddComponent<UI.MainHUD.EscapeMenu>();
            UI.MainHUD.MenuScreenController.Instance = new UI.MainHUD.MenuScreenController();
        }

        // ------------------------------------------------------------------ players

        /// <summary>The room's players get bodies: the local one with the camera, the others beside it.</summary>
        private static void Crew(Vector3 at, SpacePlatform platform)
        {
            int i = 0;
            foreach (PhotonPlayer p in PhotonNetwork.PlayerList)
            {
                var body = SpawnBody(p, at + new Vector3(1.5f * i++, 0f, 0f), Quaternion.identity);
                body.Platform = platform;
            }
        }

        /// <summary>A room member joins: a body beside the local player (in a run or the hub).</summary>
        public static CG.Game.Player.Player Join(string nickName)
        {
            PhotonPlayer p = PhotonNetwork.AddPlayer(nickName);
            var local = LocalPlayer.Instance;
            Vector3 at = local != null ? local.transform.position + local.transform.right * 1.5f * (PhotonNetwork.PlayerList.Length - 1) : Vector3.zero;
            return SpawnBody(p, at, local != null ? local.transform.rotation : Quaternion.identity);
        }

        /// <summary>A player's body: collider, health, locomotion with the game's abilities, a humanoid rig, and for the local one the camera.</summary>
        public static CG.Game.Player.Player SpawnBody(PhotonPlayer owner, Vector3 at, Quaternion rotation)
        {
            bool local = owner == PhotonNetwork.LocalPlayer;
            var go = new GameObject(owner.NickName) { layer = CharacterLayer };
            go.SetActive(false);
            go.transform.SetPositionAndRotation(at, rotation);
            go.AddComponent<PhotonView>().OwnerActorNr = owner.ActorNumber;
            var player = local ? go.AddComponent<LocalPlayer>() : go.AddComponent<CG.Game.Player.Player>();
            player.HitPoints = player.MaxHitPoints.Value;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.height = 1.8f;
            capsule.radius = 0.35f;
            go.AddComponent<CustomCharacterHealth>();
            go.AddComponent<CharacterOxygen>();
            go.AddComponent<Opsive.UltimateCharacterController.Inventory.Inventory>();
            go.AddComponent<Opsive.UltimateCharacterController.Traits.AttributeManager>().Attributes.Add(new Opsive.UltimateCharacterController.Traits.Attribute { Name = "OxygenDeposit", Value = 100f, MaxValue = 100f });
            go.AddComponent<Opsive.Shared.Input.PlayerInput>();
            go.AddComponent<RemotePlayerOutline>();
            var locomotion = go.AddComponent<CustomCharacterLocomotion>();
            locomotion.AddAbility<CarryableInteract>();
            locomotion.AddAbility<SpeedChangeToggle>();
            locomotion.AddAbility<FlyJetpack>();
            locomotion.AddAbility<SittingInChair>();
            locomotion.AddAbility<ControllingTurret>();
            locomotion.AddAbility<InClonetube>();
            locomotion.AddAbility<ChannelRepairInstinct>();
            var sub = new GameObject("SubContainer");
            sub.transform.SetParent(go.transform, false);
            sub.transform.localPosition = new Vector3(0f, 1.35f, 0.25f);
            Rig(go.transform);
            go.AddComponent<CharacterIK>();
            go.AddComponent<PlayerBody>();
            if (local)
            {
                var camGo = new GameObject("MainCamera") { tag = "MainCamera" };
                camGo.transform.SetParent(go.transform, false);
                camGo.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                camGo.AddComponent<Camera>();
                var cam = camGo.AddComponent<CameraController>();
                cam.Character = go;
                ((LocalPlayer)player).CamControl = cam;
                locomotion.LookSource = new CameraLookSource(cam);
            }
            else locomotion.LookSource = new BodyLookSource(go.transform);
            go.SetActive(true);
            if (ClientGame.Current != null) ClientGame.Current.Players.Add(player);
            return player;
        }

        /// <summary>A humanoid skeleton of named bones under an animator with an avatar.</summary>
        private static void Rig(Transform body)
        {
            var root = new GameObject("Rig");
            root.transform.SetParent(body, false);
            root.AddComponent<Animator>().avatar = new Avatar { name = "Humanoid" };
            Transform Bone(string name, Transform parent, Vector3 at)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parent, false);
                t.localPosition = at;
                return t;
            }
            var hips = Bone("Hips", root.transform, new Vector3(0f, 1f, 0f));
            var spine = Bone("Spine", hips, new Vector3(0f, 0.15f, 0f));
            var chest = Bone("Chest", spine, new Vector3(0f, 0.15f, 0f));
            var upper = Bone("UpperChest", chest, new Vector3(0f, 0.12f, 0f));
            var neck = Bone("Neck", upper, new Vector3(0f, 0.12f, 0f));
            Bone("Head", neck, new Vector3(0f, 0.1f, 0f));
            foreach (var side in new[] { "Left", "Right" })
            {
                float s = side == "Left" ? -1f : 1f;
                var shoulder = Bone(side + "Shoulder", upper, new Vector3(0.08f * s, 0.05f, 0f));
                var arm = Bone(side + "UpperArm", shoulder, new Vector3(0.12f * s, 0f, 0f));
                var fore = Bone(side + "LowerArm", arm, new Vector3(0.28f * s, 0f, 0f));
                var hand = Bone(side + "Hand", fore, new Vector3(0.25f * s, 0f, 0f));
                foreach (var finger in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
                {
                    var p = Bone(side + finger + "Proximal", hand, new Vector3(0.04f * s, 0f, 0.01f));
                    var m = Bone(side + finger + "Intermediate", p, new Vector3(0.03f * s, 0f, 0f));
                    Bone(side + finger + "Distal", m, new Vector3(0.02f * s, 0f, 0f));
                }
                var leg = Bone(side + "UpperLeg", hips, new Vector3(0.1f * s, -0.05f, 0f));
                var knee = Bone(side + "LowerLeg", leg, new Vector3(0f, -0.45f, 0f));
                Bone(side + "Foot", knee, new Vector3(0f, -0.45f, 0f));
            }
        }

        private sealed class CameraLookSource : ILookSource
        {
            private readonly CameraController cam;
            public CameraLookSource(CameraController cam) { this.cam = cam; }
            public float Pitch => cam.Pitch;
            public Vector3 LookPosition(bool characterLookPosition) => cam.transform.position;
            public Vector3 LookDirection(bool characterLookDirection) => cam.transform.forward;
        }

        private sealed class BodyLookSource : ILookSource
        {
            private readonly Transform body;
            public BodyLookSource(Transform body) { this.body = body; }
            public float Pitch => 0f;
            public Vector3 LookPosition(bool characterLookPosition) => body.position + body.up * 1.6f;
            public Vector3 LookDirection(bool characterLookDirection) => body.forward;
        }

        private sealed class GSHub : CG.GameLoopStateMachine.GameState { }
        private sealed class GSInRun : CG.GameLoopStateMachine.GameState { }
    }

    /// <summary>A space that holds air and gravity: inside one a player is not in space.</summary>
    public class InteriorVolume : MonoBehaviour
    {
        public bool Contains(Vector3 point) => GetComponent<Collider>().bounds.Contains(point);
    }

    /// <summary>
    /// A player's body in the world: walks towards where the host sends it, finds the platform
    /// under it, and knows whether it is in space.
    /// </summary>
    public class PlayerBody : MonoBehaviour
    {
        public float WalkSpeed = 4f;
        public float RespawnTime = 4f;
        private Vector3? walkTo;
        private float deadSince = -1f;

        /// <summary>Walks to a world point.</summary>
        public void WalkTo(Vector3 point) => walkTo = point;

        private void Update()
        {
            var player = GetComponent<CG.Game.Player.Player>();
            var locomotion = player.Locomotion;
            // The dead wake again in the ship's clone tube after a while.
            if (player.IsDead)
            {
                if (deadSince < 0f) deadSince = Time.time;
                var tube = FindObjectOfType<Clonetube>();
                if (Time.time - deadSince >= RespawnTime && tube != null) tube.Respawn(player);
            }
            else deadSince = -1f;
            Vector3 before = transform.position;
            if (walkTo.HasValue && !player.IsDead)
            {
                transform.position = Vector3.MoveTowards(transform.position, walkTo.Value, WalkSpeed * Time.deltaTime);
                if ((transform.position - walkTo.Value).sqrMagnitude < 1E-06f) walkTo = null;
            }
            Vector3 velocity = Time.deltaTime > 0f ? (transform.position - before) / Time.deltaTime : Vector3.zero;
            player.Velocity = velocity;
            if (locomotion != null) locomotion.Velocity = velocity;

            Vector3 chest = transform.position + transform.up * 1.2f;
            var volumes = FindObjectsOfType<InteriorVolume>().Where(v => v.Contains(chest)).ToList();
            player.IsInSpace = volumes.Count == 0;
            player.ZonedPlatform = volumes.Select(v => v.GetComponentInParent<SpacePlatform>() ?? v.transform.root.GetComponentInChildren<SpacePlatform>()).FirstOrDefault(p => p != null);
            bool grounded = Physics.Raycast(transform.position + transform.up * 0.5f, -transform.up, out RaycastHit ground, 1.5f, ~(1 << StandInGame.CharacterLayer), QueryTriggerInteraction.Ignore);
            player.Platform = grounded ? ground.collider.GetComponentInParent<SpacePlatform>() : null;
            if (locomotion != null) locomotion.Grounded = grounded;
        }
    }

    /// <summary>Writes private fields of the game's components, as its scene data would.</summary>
    internal static class SceneData
    {
        public static void Set(object target, string field, object value)
            => target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).SetValue(target, value);
    }
}
