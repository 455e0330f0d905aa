using CG.Game;
using Gameplay.Damage;
using Gameplay.Utilities;
using Photon.Pun;
using UnityEngine;

// Stand-in for the game's space objects: anything with hit points in a sector, the player's ship
// and the damage interfaces the ship's weapons hit.
namespace CG.Space
{
    public interface IDamageable { }

    /// <summary>Something a weapon's hit lands on.</summary>
    public interface IDamageReceiver
    {
        void ApplyHitDamage(float damage, OrbitObject source, DamageType damageType, Vector3 point, Quaternion rotation, bool friendlyFire = false);
        void InformOfHit(IDamageReceiver target, float damage, OrbitObject source, BufferedEvents.Impacts.ImpactSize impactSize, DamageType damageType, Vector3 point, Quaternion rotation, bool IsMine = false);
    }

    /// <summary>An object in a sector with hit points.</summary>
    public class OrbitObject : MonoBehaviourPun, CG.Game.SpaceObjects.IOrbitObject
    {
        public ModifiablePrimitive<float, FloatModifier> MaxHitPoints = new ModifiablePrimitive<float, FloatModifier>(100f);
        public float HitPoints = 100f;

        public GameSessionSector Sector { get; set; }

        public virtual void Heal(float healAmount, OrbitObject source = null) => HitPoints = Mathf.Min(MaxHitPoints.Value, HitPoints + healAmount);
    }

    /// <summary>The crew's ship: its hull takes hits and its modules hang below it.</summary>
    public class PlayerControlledShip : SpaceCraft, IDamageReceiver
    {
        public Transform Transform => transform;
        public GameObject GameObject => gameObject;
        public Gameplay.SpacePlatforms.SpacePlatform Platform;
        public int HullHits { get; private set; }

        public T GetModule<T>() where T : Component => GetComponentInChildren<T>(true);

        public void ApplyHitDamage(float damage, OrbitObject source, DamageType damageType, Vector3 point, Quaternion rotation, bool friendlyFire = false)
        {
            HitPoints = Mathf.Max(0f, HitPoints - damage);
            HullHits++;
        }

        public void InformOfHit(IDamageReceiver target, float damage, OrbitObject source, BufferedEvents.Impacts.ImpactSize impactSize, DamageType damageType, Vector3 point, Quaternion rotation, bool IsMine = false) { }

        /// <summary>Tells everyone that the hull was hit.</summary>
        public void NotifyPlayerShipHit(int viewId, float damage, int damageTypeIndex, Vector3 point, Quaternion rotation)
            => photonView.RPC("ShipHit", RpcTarget.Others, viewId, damage, damageTypeIndex, point, rotation);
    }

    /// <summary>A ship in space.</summary>
    public class SpaceCraft : AbstractCloneStarObject { }
}
