using System;
using System.Collections.Generic;
using System.Linq;
using CG.Game.Player;
using CG.Space;
using UnityEngine;
using Object = UnityEngine.Object;

// Stand-in for the game's Gameplay namespaces: damage types, modifiable values, tags, weapons
// and their projectiles, loot areas, quests and the hub, rooms, power and the station parts.
namespace Gameplay.Damage
{
    public class DamageType : Object
    {
        public int Index;
    }

    public class DefenseType : Object
    {
        public int Index;
    }

    public class DamageTypesTable
    {
        public DamageType defaultDamageType = new DamageType { name = "Default", Index = 0 };
    }

    public class DefenseTypesTable
    {
        public DefenseType defaultDefenseType = new DefenseType { name = "Default", Index = 0 };
    }
}

namespace Gameplay.Utilities
{
    public class FloatModifier
    {
        public float Value;
    }

    /// <summary>A base value that modifiers change.</summary>
    public class ModifiablePrimitive<T, TModifier>
    {
        private T value;
        public ModifiablePrimitive(T value) { this.value = value; }
        public T Value { get => value; set => this.value = value; }
    }
}

namespace Gameplay.Tags
{
    public class CsTag : Object { }

    public interface ITaggable
    {
        CsTag[] CsTags { get; }
    }

    public interface IStatCollectionHolder
    {
        StatTagCollection Stats { get; }
    }

    public class StatTagCollection
    {
        public IStatCollectionHolder Holder { get; }
        public StatTagCollection(IStatCollectionHolder holder) { Holder = holder; }
    }
}

namespace CG.Client.Combat
{
    public interface IHitReceiver { }
}

namespace Gameplay.CompositeWeapons
{
    public enum WeaponBarrelPresentationType { Standard, Heavy }

    /// <summary>A ship weapon's parts, as data.</summary>
    public class CompositeWeaponData : Object
    {
        public WeaponDataSet Data;
    }

    public class WeaponDataSet
    {
        public ResourceAssets.ResourceAssetDef<Object> ProjectileElement;
        public BarrelElements BarrelElements;
    }

    public class BarrelElements
    {
        public readonly Dictionary<WeaponBarrelPresentationType, ResourceAssets.ResourceAssetDef<GameObject>> Barrels = new Dictionary<WeaponBarrelPresentationType, ResourceAssets.ResourceAssetDef<GameObject>>();
        public ResourceAssets.ResourceAssetDef<GameObject> GetBarrel(WeaponBarrelPresentationType type) => Barrels.TryGetValue(type, out var b) ? b : null;
    }

    /// <summary>A ship weapon's round: it hits what it meets.</summary>
    public class WeaponProjectile : MonoBehaviour
    {
        public float Damage = 50f;

        /// <summary>
        /// Flies from a point towards another: the first thing in the way that takes damage is
        /// hit; an area round bursts there (or at the end of its flight) and damages the area.
        /// </summary>
        public static void Launch<T>(Vector3 from, Vector3 to, float damage) where T : WeaponProjectile
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.SetPositionAndRotation(from, Quaternion.LookRotation(to - from));
            T round = go.AddComponent<T>();
            round.Damage = damage;
            Vector3 at = to;
            var hits = Physics.RaycastAll(from, to - from, Vector3.Distance(from, to), ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance);
            foreach (RaycastHit hit in hits)
            {
                var receiver = hit.collider.GetComponents<MonoBehaviour>().OfType<IDamageReceiver>().FirstOrDefault();
                if (receiver == null) continue;
                at = hit.point;
                if (!(round is AreaWeaponProjectile)) round.ImpactDamageReceiver(receiver, hit.point, hit.normal, 1f);
                break;
            }
            if (round is AreaWeaponProjectile area) area.DamageTargetsInArea(at);
            Object.Destroy(go);
        }

        /// <summary>One hit on a receiver, scaled by the damage factor.</summary>
        protected void ImpactDamageReceiver(IDamageReceiver receiver, Vector3 point, Vector3 normal, float damageFactor)
        {
            receiver.ApplyHitDamage(Damage * damageFactor, null, DataTable<Gameplay.Damage.DamageTypesTable>.Instance.defaultDamageType, point, Quaternion.LookRotation(-normal), false);
        }
    }

    /// <summary>A ship weapon's explosive round: damage in a sphere, falling off to the outer radius.</summary>
    public class AreaWeaponProjectile : WeaponProjectile
    {
        public float _innerExplosionRadius = 4f;
        public float _outerExplosionRadius = 10f;
        public AnimationCurve _damageDropOffCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);

        /// <summary>Damages the ship-side receivers (hulls) in the blast.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DamageTargetsInArea(Vector3 areaCenter)
        {
            foreach (Collider c in Physics.OverlapSphere(areaCenter, _outerExplosionRadius, ~0, QueryTriggerInteraction.Ignore))
            {
                var receiver = c.GetComponentInParent<PlayerControlledShip>();
                if (receiver == null) continue;
                float d = Vector3.Distance(c.ClosestPoint(areaCenter), areaCenter);
                float f = d <= _innerExplosionRadius ? 1f : _damageDropOffCurve.Evaluate((d - _innerExplosionRadius) / (_outerExplosionRadius - _innerExplosionRadius));
                ImpactDamageReceiver(receiver, c.ClosestPoint(areaCenter), Vector3.up, f);
            }
        }
    }
}

namespace Gameplay.CompositeWeapons.Effects
{
    /// <summary>A barrel's firing sounds.</summary>
    public class ProjectileBarrelAudioEffects : MonoBehaviour
    {
        private FMODUnity.StudioEventEmitter onFire;
    }
}

namespace Gameplay.Loot
{
    /// <summary>A place that spawns items from its list when the sector loads.</summary>
    public class LootArea : MonoBehaviour
    {
        public List<GUIDUnion> Items = new List<GUIDUnion>();
        public List<GUIDUnion> Spawned = new List<GUIDUnion>();

        /// <summary>Rolls one item from the list and spawns it here.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SpawnLoot()
        {
            if (Items.Count == 0) return;
            GUIDUnion pick = LootTable.Roll(Items);
            Spawned.Add(pick);
            CG.Network.ObjectFactory.InstantiateSpaceObjectByGUID(pick, transform.position, transform.rotation);
        }
    }

    /// <summary>How the game picks loot: each candidate by its weight.</summary>
    public static class LootTable
    {
        public static readonly Dictionary<GUIDUnion, float> Weights = new Dictionary<GUIDUnion, float>();

        public static GUIDUnion Roll(List<GUIDUnion> candidates)
        {
            float total = candidates.Sum(g => WeightOf(g));
            float r = UnityEngine.Random.value * total;
            foreach (GUIDUnion g in candidates)
            {
                r -= WeightOf(g);
                if (r <= 0f) return g;
            }
            return candidates[candidates.Count - 1];
        }

        /// <summary>An item's weight in a roll; 1 unless the tables say otherwise.</summary>
        public static float WeightOf(GUIDUnion g) => Weights.TryGetValue(g, out float w) ? w : 1f;
    }
}

namespace CG.Server.Game.Loot
{
    /// <summary>A loot chest.</summary>
    public class TreasureChest : CG.Space.OrbitObject { }
}

namespace Gameplay.Quests
{
    public enum QuestType { Tutorial, Incident, LoadoutChallenge, Endless, Survival }

    /// <summary>A quest: what a run is.</summary>
    public class QuestAsset : Object
    {
        public QuestType QuestType;
        public bool StartsInVoid;
        public object OverrideGameSessionData;
    }

    public class QuestAssetRef : ResourceAssets.ResourceAssetRef
    {
        public QuestAssetRef() { }
        public QuestAssetRef(ResourceAssets.ResourceAssetRef other) { AssetGuid = other.AssetGuid; }
        public QuestAsset Asset => QuestAssetContainer.Instance.TryGetByGuid(AssetGuid, out var d) ? d.Asset : null;
    }

    public class QuestAssetDef : ResourceAssets.ResourceAssetDef<QuestAsset> { }
    public class QuestAssetContainer : ResourceAssets.ResourceAssetContainer<QuestAssetContainer, QuestAsset, QuestAssetDef> { }

    public class QuestTable
    {
        public QuestAssetRef EndlessQuest, SurvivalQuest, LoadoutChallengeQuest;
        public Texture2D VoidMoodImage = new Texture2D(16, 9) { name = "void mood" };
    }
}

namespace Gameplay.Hub
{
    /// <summary>The hub's ship choice.</summary>
    public class HubShipManager
    {
        public static HubShipManager Instance { get; set; }
        public GUIDUnion SelectedShipGuid { get; private set; }
        public void SelectShip(int[] guid) => SelectedShipGuid = new GUIDUnion(guid);
    }

    /// <summary>The hub's quest choice, and starting a run from it.</summary>
    public class HubQuestManager
    {
        public enum SessionStartType { CreateSession, JoinSession }

        public static HubQuestManager Instance { get; set; }
        public Gameplay.Quests.QuestAssetRef SelectedQuest { get; set; }

        /// <summary>Raised when a run starts: the game loads it.</summary>
        public static event Action<Gameplay.Quests.QuestAssetRef, int> RunStarting;

        public void StartQuest(Gameplay.Quests.QuestAssetRef quest, SessionStartType type, int seed, int sector)
            => RunStarting?.Invoke(quest, seed);
    }
}

namespace Gameplay.Atmosphere
{
    /// <summary>A room of a station: its collider is its volume.</summary>
    public class Room : MonoBehaviour { }

    /// <summary>A probe that finds the room a point is in.</summary>
    public class RoomPoint : MonoBehaviour
    {
        public bool TryGetRoom(out Room room, Vector3 point)
        {
            room = UnityEngine.Object.FindObjectsOfType<Room>().FirstOrDefault(r => r.GetComponent<Collider>() != null && r.GetComponent<Collider>().bounds.Contains(point));
            return room != null;
        }
    }
}

namespace Gameplay.Power
{
    /// <summary>A consumer's draw on the power system.</summary>
    public class PowerDrain : MonoBehaviour { }

    /// <summary>A station's power: on when switched on with enough supply.</summary>
    public class PowerSystem : MonoBehaviour
    {
        public Gameplay.SpacePlatforms.ObservableBool IsOn = new Gameplay.SpacePlatforms.ObservableBool();
        public float Supply = 10f, Draw = 5f;
        public float AvailablePower() => Supply;
        public float PowerUsed() => Draw;
        public void PowerOn() => IsOn.ForceChange(true);
    }
}

namespace Gameplay.SpacePlatforms
{
    /// <summary>A networked flag.</summary>
    public class ObservableBool
    {
        public bool Value { get; private set; }
        public void ForceChange(bool value) => Value = value;
    }

    /// <summary>A walkable platform.</summary>
    public class SpacePlatform : MonoBehaviour { }

    /// <summary>A platform that moves, carrying the characters on it.</summary>
    public class MovingSpacePlatform : SpacePlatform
    {
        public readonly List<Player> Characters = new List<Player>();
        public bool TryUnregisterCharacter(Player player) => Characters.Remove(player);
    }

    /// <summary>A station door that needs power.</summary>
    public class SpacePlatformPoweredDoor : MonoBehaviour
    {
        public bool AutoClose = true;
        public ObservableBool IsOpen = new ObservableBool();
    }

    /// <summary>A station light that needs power.</summary>
    public class SpacePlatformPoweredLight : MonoBehaviour
    {
        private bool powered;
        public void PowerOn() => powered = true;
    }
}
