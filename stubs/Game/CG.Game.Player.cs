using System;
using System.Collections.Generic;
using System.Linq;
using CG.Objects;
using CG.Space;
using Gameplay.Damage;
using Gameplay.SpacePlatforms;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Character.Abilities;
using Photon.Pun;
using UnityEngine;

// Stand-in for the game's players: a character with hit points, hands that carry one item, a
// locomotion with abilities, oxygen and a jetpack slot; the local one has the camera. Damage goes
// through the health component and ApplyHitDamageInternal, as the game's does.
namespace CG.Game.Player
{
    public enum ResourceChangeAlloy { RewardForLevelCompletion, Pickup, Crafting }

    /// <summary>A crew member.</summary>
    public class Player : OrbitObject, ICarrier
    {
        public PlayerCarrier Carrier => carrier ??= new PlayerCarrier(this);
        [NonSerialized] private PlayerCarrier carrier;

        public CustomCharacterLocomotion Locomotion => GetComponent<CustomCharacterLocomotion>();
        public CarryableObject Payload => Carrier.Payload;
        public bool IsDead => HitPoints <= 0f;
        public Vector3 Velocity { get; set; }
        public SpacePlatform Platform { get; set; }
        public SpacePlatform ZonedPlatform { get; set; }
        public bool IsInSpace { get; set; }
        public bool HasJetpack => GetComponentsInChildren<JetpackItem>(true).Length > 0;
        public int DeathCount { get; private set; }

        /// <summary>Where carried items sit.</summary>
        public Transform HoldPoint => transform.Find("SubContainer") ?? transform;

        public void ApplyHitDamage(float damage, OrbitObject attacker, DamageType damageType, Vector3 point, Quaternion rotation = default, bool friendlyFire = false)
        {
            CustomCharacterHealth health = GetComponent<CustomCharacterHealth>();
            if (health != null) health.ApplyHitDamage(ref damage, attacker, damageType, point, rotation, friendlyFire);
            ApplyHitDamageInternal(damage, damageType != null ? damageType.Index : 0, point);
        }

        /// <summary>Takes the damage off the hit points; at none the player dies and drops what they carry.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected void ApplyHitDamageInternal(float damage, int damageTypeIndex, Vector3 point)
        {
            if (IsDead || damage <= 0f) return;
            HitPoints = Mathf.Max(0f, HitPoints - damage);
            if (IsDead)
            {
                DeathCount++;
                if (Payload != null) Carrier.TryReleaseCarryable();
            }
        }

        /// <summary>Brings a dead player back at full health.</summary>
        public void Respawn(Vector3 position, Quaternion rotation)
        {
            HitPoints = MaxHitPoints.Value;
            transform.SetPositionAndRotation(position, rotation);
        }

        public void ReleaseCarryable() => Carrier.TryReleaseCarryable();

        public override string ToString() => name;
    }

    /// <summary>A player's hands: the item carried and the carry point.</summary>
    public class PlayerCarrier
    {
        private readonly Player player;
        internal PlayerCarrier(Player player) { this.player = player; }

        public CarryableObject Payload { get; private set; }
        public Transform SubContainer => player.HoldPoint;

        internal Promise Take(CarryableObject item)
        {
            if (Payload != null || item == null || item.Carrier != null) return Promise.Rejected(new InvalidOperationException("hands full or item taken"));
            Payload = item;
            item.AttachTo(player, SubContainer);
            return Promise.Resolved();
        }

        public Promise TryReleaseCarryable()
        {
            if (Payload == null) return Promise.Rejected(new InvalidOperationException("nothing carried"));
            CarryableObject item = Payload;
            Payload = null;
            item.Detach();
            return Promise.Resolved();
        }

        /// <summary>Throws the carried item out with a velocity.</summary>
        public Promise TryEjectCarryable(Vector3 velocity)
        {
            CarryableObject item = Payload;
            Promise p = TryReleaseCarryable();
            if (item != null) item.transform.position += velocity.normalized * 1f;
            return p;
        }
    }

    /// <summary>The player on this machine, with the camera.</summary>
    public class LocalPlayer : Player
    {
        public static LocalPlayer Instance { get; private set; }
        public static LocalPlayer I => Instance;

        public Opsive.UltimateCharacterController.Camera.CameraController CamControl;
        public RaycastHandler RaycastHandler { get; } = new RaycastHandler();
        public Transform Transform => transform;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
    }

    /// <summary>What the local player is pointing at.</summary>
    public class RaycastHandler
    {
        public AbstractInteractable Current { get; set; }
    }

    /// <summary>The health component: works out the damage that lands.</summary>
    public class CustomCharacterHealth : MonoBehaviour
    {
        private Player Owner => GetComponent<Player>();

        public float HitPoints() => Owner != null ? Owner.HitPoints : 0f;
        public float MaxHitPointsValue => Owner != null ? Owner.MaxHitPoints.Value : 0f;

        /// <summary>The damage after the target's defence; the stand-in has no resistances.</summary>
        public float CalculateRawDamage(float damage, OrbitObject attacker, DamageType damageType, Vector3 point, Quaternion rotation, bool friendlyFire) => damage;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ApplyHitDamage(ref float damage, OrbitObject attacker, DamageType damageType, Vector3 point, Quaternion rotation, bool friendlyFire)
        {
            damage = CalculateRawDamage(damage, attacker, damageType, point, rotation, friendlyFire);
        }
    }

    /// <summary>The outline drawn around other players.</summary>
    public class RemotePlayerOutline : MonoBehaviour
    {
        public Behaviour[] outlineObjects = new Behaviour[0];

        /// <summary>Shows the outlines.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Update()
        {
            foreach (Behaviour outline in outlineObjects) if (outline != null) outline.enabled = true;
        }
    }

    /// <summary>The character's locomotion, with the game's own abilities and platforms.</summary>
    public class CustomCharacterLocomotion : UltimateCharacterLocomotion
    {
        public void SetZonedSpacePlatform(SpacePlatform platform)
        {
            Player p = GetComponent<Player>();
            if (p != null) p.ZonedPlatform = platform;
        }
    }

    /// <summary>The Engineer's ultimate: a faster sprint for a while.</summary>
    public class ChannelRepairInstinct : Ability { }

    /// <summary>Sitting in a chair.</summary>
    public class SittingInChair : Ability { }

    /// <summary>Controlling a turret.</summary>
    public class ControllingTurret : Ability { }

    /// <summary>Waking up in a clone tube.</summary>
    public class InClonetube : Ability
    {
        public Clonetube ActiveClonetube;
    }

    /// <summary>A clone tube the crew starts a run in and the dead wake in; its door opens when asked from inside.</summary>
    public class Clonetube : MonoBehaviour
    {
        public InClonetube Occupant;

        public void Respawn(Player player)
        {
            player.Respawn(transform.position, transform.rotation);
            var ability = player.Locomotion != null ? player.Locomotion.GetAbility<InClonetube>() : null;
            if (ability == null) return;
            ability.ActiveClonetube = this;
            Occupant = ability;
            player.Locomotion.TryStartAbility(ability);
        }

        public void RequestOpenDoorFromInside() { Occupant?.StopAbility(); Occupant = null; }
    }

    /// <summary>The character's oxygen.</summary>
    public class CharacterOxygen : MonoBehaviour
    {
        public bool IgnoreOxygen;
    }

    /// <summary>A jetpack item in the inventory.</summary>
    public class JetpackItem : MonoBehaviour { }

    /// <summary>The ship's jetpack rack.</summary>
    public class JetpackEquipper : MonoBehaviour
    {
        public void ToggleEquippedItem()
        {
            LocalPlayer p = LocalPlayer.Instance;
            if (p == null) return;
            JetpackItem worn = p.GetComponentInChildren<JetpackItem>(true);
            if (worn != null) Destroy(worn.gameObject);
            else new GameObject("Jetpack", typeof(JetpackItem)).transform.SetParent(p.transform, false);
        }
    }

    /// <summary>The jetpack assets.</summary>
    public class PlayerJetpackContainer : ResourceAssets.ResourceAssetContainer<PlayerJetpackContainer, GameObject, ResourceAssets.GameObjectDef> { }
}
