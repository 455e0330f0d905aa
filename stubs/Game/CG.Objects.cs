using System;
using System.Collections.Generic;
using System.Linq;
using CG.Space;
using UnityEngine;

// Stand-in for the game's carryables: an item that a player or a socket carries, its grip, the
// shelves and sockets that hold items, and the small promise the carry calls answer with.
namespace CG.Objects
{
    /// <summary>Whatever holds a carryable: a player's hands or a socket.</summary>
    public interface ICarrier
    {
        CarryableObject Payload { get; }
    }

    /// <summary>The answer to a request that finishes now or fails.</summary>
    public sealed class Promise
    {
        private readonly Exception error;
        private Promise(Exception error) { this.error = error; }
        public static Promise Resolved() => new Promise(null);
        public static Promise Rejected(Exception e) => new Promise(e);

        public Promise Then(Action onResolved)
        {
            if (error != null) return this;
            try { onResolved(); return this; }
            catch (Exception e) { return Rejected(e); }
        }

        public Promise Catch(Action<Exception> onRejected)
        {
            if (error != null) onRejected(error);
            return this;
        }
    }

    /// <summary>Something a player can point at and use.</summary>
    public class AbstractInteractable : MonoBehaviour
    {
        public bool IsInteractive { get; set; } = true;
    }

    /// <summary>An item that can be carried.</summary>
    public class CarryableObject : AbstractCloneStarObject
    {
        private Gameplay.Tags.CsTag[] csTags = new Gameplay.Tags.CsTag[0];

        [NonSerialized] public ICarrier Carrier;
        public bool HighlightEnabled { get; private set; }

        public Collider[] CollidersArray => GetComponentsInChildren<Collider>(true);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetHighlightEnabled(bool enabled) { HighlightEnabled = enabled; }

        /// <summary>Taken by a carrier: it follows the carrier's hold point.</summary>
        internal void AttachTo(ICarrier carrier, Transform holdPoint)
        {
            Carrier = carrier;
            transform.SetParent(holdPoint, false);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            foreach (Collider c in CollidersArray) c.enabled = false;
        }

        /// <summary>Let go: it stays where it is, in the world.</summary>
        internal void Detach()
        {
            Carrier = null;
            transform.SetParent(null, true);
            foreach (Collider c in CollidersArray) c.enabled = true;
        }
    }

    /// <summary>The grip of a carryable: where it sits in the hands.</summary>
    public class Grabbable : AbstractInteractable
    {
        public Vector3 CarryingOffset = new Vector3(0.1f, -0.1f, 0.3f);
        public bool UseOverrideHoldingAngle;
        public Vector3 OverrideHoldingAngle;
    }

    /// <summary>A slot that holds one carryable.</summary>
    public class CarryablesSocket : MonoBehaviour, ICarrier
    {
        /// <summary>The assets this socket takes.</summary>
        public List<GUIDUnion> Accepts = new List<GUIDUnion>();

        public CarryableObject Payload { get; private set; }

        /// <summary>Whether this socket takes the item: one of the assets it is made for.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DoesAccept(CarryableObject carryable) => carryable != null && Accepts.Contains(carryable.ContainerGuid);

        public bool CanInsert(CarryableObject carryable) => Payload == null && carryable != null && DoesAccept(carryable);

        public Promise TryInsertCarryable(CarryableObject carryable)
        {
            if (!CanInsert(carryable)) return Promise.Rejected(new InvalidOperationException("the socket won't take it"));
            Payload = carryable;
            carryable.AttachTo(this, transform);
            return Promise.Resolved();
        }

        public Promise TryReleaseCarryable()
        {
            if (Payload == null) return Promise.Rejected(new InvalidOperationException("the socket is empty"));
            Payload.Detach();
            Payload = null;
            return Promise.Resolved();
        }

        /// <summary>Clears a payload that is gone or was taken.</summary>
        private void Update()
        {
            if (Payload != null && Payload.Carrier != (ICarrier)this) Payload = null;
            else if ((object)Payload != null && !Payload) Payload = null;
        }
    }

    /// <summary>A shelf of sockets.</summary>
    public class CarryablesShelf : MonoBehaviour
    {
        public List<CarryablesSocket> CarryablesSockets => GetComponentsInChildren<CarryablesSocket>(true).ToList();
    }
}

namespace CG.Objects.Inventory
{
    /// <summary>An inventory slot of a carryable.</summary>
    public class InventorySlot { }
}
