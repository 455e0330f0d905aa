/*
 * Imitates the parts of Opsive's Ultimate Character Controller that the host drives. PlayerInput
 * buffers look movement, and the camera drains it in LateUpdate to turn the character and keep its
 * pitch within ±85 degrees. The locomotion holds abilities started through TryStartAbility,
 * alongside slot-based inventory and attribute lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Stand-in for Opsive's Ultimate Character Controller as the game uses it: a locomotion with
// abilities, the look source and input, the character camera, IK, inventory and attributes. The
// host moves and turns the character through these.
namespace Opsive.Shared.Input
{
    /// <summary>The character's input; the host feeds it look movement.</summary>
    public class PlayerInput : MonoBehaviour
    {
        private Vector2 look;

        /// <summary>Adds look movement (degrees of yaw and pitch) for the next frame.</summary>
        public void AddLook(Vector2 degrees) => look += degrees;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Vector2 GetLookVector(bool smoothed)
        {
            Vector2 v = look;
            look = Vector2.zero;
            return v;
        }
    }
}

namespace Opsive.UltimateCharacterController.Character
{
    using Opsive.UltimateCharacterController.Character.Abilities;

    /// <summary>Where the character looks from.</summary>
    public interface ILookSource
    {
        float Pitch { get; }
        Vector3 LookPosition(bool characterLookPosition);
        Vector3 LookDirection(bool characterLookDirection);
    }

    /// <summary>The character's movement, with its abilities.</summary>
    public class UltimateCharacterLocomotion : MonoBehaviour
    {
        private readonly List<Ability> abilities = new List<Ability>();
        private readonly HashSet<Collider> ignored = new HashSet<Collider>();

        public ILookSource LookSource { get; set; }
        public bool Grounded { get; set; } = true;
        public bool Moving => Velocity.sqrMagnitude > 0.01f;
        public Vector3 Velocity { get; set; }
        public Vector3 MotorAcceleration { get; set; } = new Vector3(0.18f, 0f, 0.18f);
        public Transform MovingPlatform { get; private set; }

        public Ability[] ActiveAbilities => abilities.Where(a => a.IsActive).ToArray();

        public T AddAbility<T>() where T : Ability, new()
        {
            var a = new T();
            a.Attach(this);
            abilities.Add(a);
            return a;
        }

        public T GetAbility<T>() where T : Ability => abilities.OfType<T>().FirstOrDefault();
        public T GetAbility<T>(int index) where T : Ability => abilities.OfType<T>().Skip(Mathf.Max(0, index)).FirstOrDefault();

        public bool TryStartAbility(Ability ability)
        {
            if (ability.IsActive || !ability.Enabled || !ability.CanStartAbility()) return false;
            ability.Start();
            return true;
        }

        public void AddIgnoredColliders(Collider[] colliders) { foreach (Collider c in colliders) ignored.Add(c); }
        public void RemoveIgnoredColliders(Collider[] colliders) { foreach (Collider c in colliders) ignored.Remove(c); }

        public void SetPosition(Vector3 position, bool snapAnimator = true) => transform.position = position;
        public void SetRotation(Quaternion rotation, bool snapAnimator) => transform.rotation = rotation;

        /// <summary>
        /// Only moves the transform and zeroes Velocity; snapAnimator, stopAllAbilities and
        /// updateMovingPlatform are ignored here, whereas in Opsive stopAllAbilities stops the
        /// active abilities.
        /// </summary>
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool snapAnimator, bool stopAllAbilities, bool updateMovingPlatform)
        {
            transform.SetPositionAndRotation(position, rotation);
            Velocity = Vector3.zero;
        }

        public void SetMovingPlatform(Transform platform, bool immediateTransition) => MovingPlatform = platform;
    }

    /// <summary>Places the character's hands and head.</summary>
    public class CharacterIK : MonoBehaviour
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LateUpdate() { }
    }
}

namespace Opsive.UltimateCharacterController.Character.Abilities
{
    /// <summary>One thing the character can do; started and stopped by the locomotion.</summary>
    public class Ability
    {
        protected Opsive.UltimateCharacterController.Character.UltimateCharacterLocomotion m_CharacterLocomotion;
        protected Transform m_Transform;

        public bool IsActive { get; private set; }
        public bool Enabled { get; set; } = true;

        internal void Attach(Opsive.UltimateCharacterController.Character.UltimateCharacterLocomotion locomotion)
        {
            m_CharacterLocomotion = locomotion;
            m_Transform = locomotion.transform;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual bool CanStartAbility() => Enabled;

        internal void Start()
        {
            IsActive = true;
            AbilityStarted();
        }

        public void StopAbility(bool force = false)
        {
            if (!IsActive) return;
            IsActive = false;
            AbilityStopped(force);
        }

        protected virtual void AbilityStarted() { }
        protected virtual void AbilityStopped(bool fromInterrupt) { }
    }

    /// <summary>The sprint toggle: it changes the speed while active.</summary>
    public class SpeedChangeToggle : Ability
    {
        public float SpeedChangeMultiplier { get; set; } = 1.6f;
        public float MaxSpeedChangeValue { get; set; } = 2f;
    }
}

namespace Opsive.UltimateCharacterController.Character.Abilities.Items
{
    /// <summary>Using the equipped item.</summary>
    public class Use : Opsive.UltimateCharacterController.Character.Abilities.Ability { }
}

namespace Opsive.UltimateCharacterController.Camera
{
    /// <summary>The character camera: turns with the look input after everything has moved.</summary>
    public class CameraController : MonoBehaviour
    {
        public GameObject Character;
        public float Pitch { get; private set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            var input = Character != null ? Character.GetComponent<Opsive.Shared.Input.PlayerInput>() : null;
            if (input == null) return;
            Vector2 look = input.GetLookVector(true);
            Pitch = Mathf.Clamp(Pitch - look.y, -85f, 85f);
            Character.transform.rotation *= Quaternion.Euler(0f, look.x, 0f);
            transform.localRotation = Quaternion.Euler(Pitch, 0f, 0f);
        }

        /// <summary>Points the camera at a point, turning the character to face it.</summary>
        public void LookAt(Vector3 point)
        {
            Vector3 d = point - transform.position;
            if (d.sqrMagnitude < 1E-06f || Character == null) return;
            Transform body = Character.transform;
            Vector3 flat = Vector3.ProjectOnPlane(d, body.up);
            if (flat.sqrMagnitude > 1E-06f) body.rotation = Quaternion.LookRotation(flat, body.up);
            Pitch = -Mathf.Asin(Mathf.Clamp(Vector3.Dot(d.normalized, body.up), -1f, 1f)) * Mathf.Rad2Deg;
            transform.localRotation = Quaternion.Euler(Pitch, 0f, 0f);
        }
    }
}

namespace Opsive.UltimateCharacterController.Items
{
    /// <summary>An item the character holds in an inventory slot.</summary>
    public class CharacterItem : MonoBehaviour
    {
        public int SlotID;
        public string ItemIdentifier => name;
    }
}

namespace Opsive.UltimateCharacterController.Items.Actions.Impact
{
    /// <summary>What an item's hit does.</summary>
    public class ImpactAction { }
}

namespace Opsive.UltimateCharacterController.Inventory
{
    using Opsive.UltimateCharacterController.Items;

    /// <summary>The character's inventory: one active item per slot.</summary>
    public class Inventory : MonoBehaviour
    {
        private readonly CharacterItem[] active = new CharacterItem[4];

        public int SlotCount => active.Length;
        public CharacterItem GetActiveCharacterItem(int slot) => slot >= 0 && slot < active.Length ? active[slot] : null;

        /// <summary>
        /// Finds a child item by name and reparents it, ignoring amount and never equipping it even
        /// with forceEquip, unlike Opsive's inventory, which adds the amount and can equip the
        /// item.
        /// </summary>
        public bool PickupItem(string itemIdentifier, int slotID, int amount, bool immediatePickup, bool forceEquip, bool notifyOnPickup, bool pickupItemCollection)
        {
            CharacterItem item = GetComponentsInChildren<CharacterItem>(true).FirstOrDefault(i => i.ItemIdentifier == itemIdentifier);
            if (item == null || slotID < 0 || slotID >= active.Length) return false;
            item.transform.SetParent(transform, false);
            return true;
        }

        public void EquipItem(string itemIdentifier, int slotID, bool immediateEquip)
            => active[slotID] = GetComponentsInChildren<CharacterItem>(true).FirstOrDefault(i => i.ItemIdentifier == itemIdentifier);

        public void UnequipItem(int slotID) => active[slotID] = null;

        public void RemoveCharacterItem(CharacterItem item, bool destroy) { if (destroy && item != null) Destroy(item.gameObject); }
    }
}

namespace Opsive.UltimateCharacterController.Traits
{
    /// <summary>A named value with a maximum.</summary>
    public class Attribute
    {
        public string Name;
        public float Value;
        public float MaxValue;
    }

    /// <summary>The character's attributes.</summary>
    public class AttributeManager : MonoBehaviour
    {
        public List<Attribute> Attributes = new List<Attribute>();
        public Attribute GetAttribute(string name) => Attributes.FirstOrDefault(a => a.Name == name);
    }
}

namespace Opsive.UltimateCharacterController.Traits.Damage
{
    /// <summary>Where damage comes from.</summary>
    public interface IDamageSource { }
}

namespace Opsive.UltimateCharacterController.Networking.Character
{
    /// <summary>The character's network link.</summary>
    public interface INetworkCharacter { }
}

namespace Opsive.UltimateCharacterController.Objects.ItemAssist
{
    /// <summary>An item's projectile.</summary>
    public class Projectile : MonoBehaviour { }
}

namespace Opsive.UltimateCharacterController.Objects.CharacterAssist
{
    public enum IKGoal { LeftHand, RightHand, LeftElbow, RightElbow, LeftFoot, RightFoot }

    /// <summary>Where an ability wants a hand (or another limb) placed.</summary>
    public class AbilityIKTarget : MonoBehaviour
    {
        public IKGoal Goal;
    }
}
