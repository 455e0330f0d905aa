using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>
    /// A gun on your back or at your hip — the real mesh, placed on the player's model every frame.
    /// </summary>
    internal static class HolsterVisuals
    {
        /// <summary>
        /// One entry per actor number; the object is destroyed before an entry is replaced, so an
        /// actor never has two holstered meshes.
        /// </summary>
        private static readonly Dictionary<int, (GunDef gun, GameObject obj)> shown = new();

        public static void Set(int actor, GunDef gun)
        {
            if (shown.TryGetValue(actor, out var current))
            {
                // The same gun already shown is left alone; a destroyed object falls through and
                // is rebuilt.
                if (ReferenceEquals(current.gun, gun) && current.obj != null) return;
                if (current.obj != null) UnityEngine.Object.Destroy(current.obj);
                shown.Remove(actor);
            }
            // A null gun, or one with no model, only clears what was shown.
            if (gun?.Model == null) return;

            var obj = new GameObject($"VoidGuns_Holstered_{gun.Id}_{actor}");
            // Kept across scene loads; LateUpdate drops entries whose object was destroyed anyway.
            UnityEngine.Object.DontDestroyOnLoad(obj);
            var mf = obj.AddComponent<MeshFilter>();   mf.sharedMesh = gun.Model.Mesh;
            var mr = obj.AddComponent<MeshRenderer>(); mr.sharedMaterials = gun.Model.Materials;
            shown[actor] = (gun, obj);
        }

        public static void LateUpdate()
        {
            if (shown.Count == 0) return;
            // Removal waits until after the loop, since the dictionary cannot change while it is
            // enumerated.
            var gone = new List<int>();
            foreach (var entry in shown)
            {
                var obj = entry.Value.obj;
                if (obj == null) { gone.Add(entry.Key); continue; }

                var player = PlayerOf(entry.Key);
                // Outside a room another actor's entry is left from the room: dropped with its mesh.
                if (player == null && !Photon.Pun.PhotonNetwork.InRoom) { UnityEngine.Object.Destroy(obj); gone.Add(entry.Key); continue; }
                var animator = player != null ? HumanAnimator(player) : null;
                // Hidden rather than removed while the body is missing or dead, so it returns
                // without a new message.
                if (animator == null || player.IsDead) { obj.SetActive(false); continue; }
                obj.SetActive(true);

                // placed from the body's bones, with a fixed offset where a bone is missing
                var root = player.transform;
                if (entry.Value.gun.Long)
                {
                    var chest = animator.GetBoneTransform(HumanBodyBones.UpperChest) ??
                                animator.GetBoneTransform(HumanBodyBones.Chest);
                    // With no chest bone the fallback is 1.35 m up the root, then 0.2 m behind the
                    // back.
                    var at    = (chest != null ? chest.position : root.position + root.up * 1.35f) - root.forward * 0.2f;
                    // The long gun lies across the back, tilted 35 degrees about the forward axis.
                    var along = Quaternion.AngleAxis(-35f, root.forward) * root.up;
                    obj.transform.SetPositionAndRotation(at, Quaternion.LookRotation(along, -root.forward));
                }
                else
                {
                    var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
                    // Hip fallback is 0.95 m up; the gun sits 0.19 m to the right and 0.02 m
                    // lower.
                    var at   = (hips != null ? hips.position : root.position + root.up * 0.95f)
                             + root.right * 0.19f - root.up * 0.02f;
                    var rot  = entry.Value.gun.Thrown
                             ? Quaternion.LookRotation(root.right, root.up)
                             : Quaternion.LookRotation(-root.up, -root.forward);           // at your hip
                    obj.transform.SetPositionAndRotation(at, rot);
                }
            }
            foreach (var id in gone) shown.Remove(id);
        }

        private static CG.Game.Player.Player PlayerOf(int actor)
        {
            // Actor 0, or outside a room the local actor, is the local player; no other actor has
            // a body outside a room.
            if (actor == 0 || !Photon.Pun.PhotonNetwork.InRoom && actor == Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber) return CG.Game.Player.LocalPlayer.Instance; // yourself
            if (!Photon.Pun.PhotonNetwork.InRoom || CG.Game.ClientGame.Current == null) return null;
            return CG.Game.ClientGame.Current.GetPlayer(actor);
        }

        /// <summary>The model that is actually being drawn — not every skin has the same rig.</summary>
        private static Animator HumanAnimator(CG.Game.Player.Player player)
        {
            var animators = player.GetComponentsInChildren<Animator>();
            foreach (var animator in animators)
                if (animator.isHuman && animator.avatar != null && animator.isActiveAndEnabled) return animator;
            return null;
        }
    }
}
