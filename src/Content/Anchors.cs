using Photon.Pun;
using UnityEngine;

namespace VoidGuns.Content;

/// <summary>
/// Resolves a spawn/target anchor id to its Transform, and converts between anchor-local
/// coordinates (what gets sent over the wire) and world coordinates (what the local simulation works in).
/// World keeps everything in world space; any other value is a Photon PhotonView.viewID.
/// </summary>
static class Anchors
{
    /// <summary>
    /// This must differ from 0, which Resolve treats as the ship.
    /// </summary>
    public const int World = -1;

    // The player's ship is not a networked view (it's "NonNetwork"), so it is never registered in
    // PhotonView.viewIDs and Resolve() can't find it. Instead fall back to the local ClientGame's PlayerShip.
    public static Transform Ship =>
        CG.Game.ClientGame.Current?.PlayerShip == null ? null : CG.Game.ClientGame.Current.PlayerShip.transform;

    /// <summary>The anchor transform for a viewId: World = world (null), 0 = the ship.</summary>
    public static Transform Resolve(int viewId)
    {
        if (viewId == World) return null;
        // Zero is never looked up, because it is the ship alias. A non-zero id whose view no
        // longer exists also falls through to the ship rather than to world space.
        if (viewId != 0)
        {
            var view = PhotonView.Find(viewId);
            if (view != null) return view.transform;
        }
        // 0 = the Void Crew ship alias, or a Photon viewId that's gone (ship unloaded, etc.): ship.
        return Ship;
    }

    /// <summary>An anchor-local position converted to world space (pass-through if the anchor is gone).</summary>
    public static Vector3 ToWorld(int viewId, Vector3 local)
    {
        var anchor = Resolve(viewId);
        // A null anchor means World, or no ship at all. The value then passes through unchanged,
        // so it is read as a world position.
        return anchor != null ? anchor.TransformPoint(local) : local;
    }

    /// <summary>A world position converted into anchor-local space (pass-through if the anchor is gone).</summary>
    public static Vector3 ToLocal(int viewId, Vector3 world)
    {
        var anchor = Resolve(viewId);
        return anchor != null ? anchor.InverseTransformPoint(world) : world;
    }

    /// <summary>An anchor-local rotation converted to world space (pass-through if the anchor is gone).</summary>
    public static Quaternion ToWorld(int viewId, Quaternion local)
    {
        var anchor = Resolve(viewId);
        // Order matters: anchor first, then local. Reversing it would apply the local rotation
        // about world axes instead of the anchor's.
        return anchor != null ? anchor.rotation * local : local;
    }

    /// <summary>A world rotation converted into anchor-local space (pass-through if the anchor is gone).</summary>
    public static Quaternion ToLocal(int viewId, Quaternion world)
    {
        var anchor = Resolve(viewId);
        // This is the exact inverse of ToWorld, so ToWorld(id, ToLocal(id, q)) returns q while the
        // anchor stays put.
        return anchor != null ? Quaternion.Inverse(anchor.rotation) * world : world;
    }

    /// <summary>A world direction into anchor-local space, ignoring the anchor's position (pass-through if gone).</summary>
    public static Vector3 DirectionToLocal(int viewId, Vector3 world)
    {
        var anchor = Resolve(viewId);
        // Only the anchor's rotation applies; its position and scale are ignored, so a direction's
        // length is preserved.
        return anchor != null ? anchor.InverseTransformDirection(world) : world;
    }
}
