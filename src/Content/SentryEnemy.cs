/*
 * This is the enemy that Enemy.Create picks for any kind without its own class. Build gives it a
 * capsule collider, a metallic body made of primitives and a glowing unlit eye. All sentries share
 * one hull material, but each keeps its own eye material so a flash on one leaves the others
 * alone. On the host, HostThink only turns it to face the nearest player's chest and never moves
 * its position. LateUpdate lets the base place the root first, then bobs the body child.
 */
using CG.Game.Player;
using Photon.Pun;
using UnityEngine;

namespace VoidGuns.Content
{
    // The default enemy: a body with an eye that bobs in place and turns to face the nearest player.
    // It takes damage and dies.
    internal sealed class SentryEnemy : Enemy
    {
        private static readonly Color EyeColor = new Color(1f, 0.15f, 0.1f);
        private static Material hull;

        private Transform body, eye;
        private Material eyeMaterial;
        private float bobPhase;

        protected override void Build()
        {
            CapsuleCollider capsule = gameObject.AddComponent<CapsuleCollider>();
            capsule.height = 1.8f;
            capsule.radius = 0.45f;
            if (hull == null)
            {
                hull = new Material(Shader.Find("HDRP/Lit")) { name = "VoidGuns_TestEnemyHull", hideFlags = HideFlags.DontUnloadUnusedAsset };
                hull.SetColor("_BaseColor", new Color(0.16f, 0.17f, 0.19f));
                hull.SetFloat("_Metallic", 0.85f);
                hull.SetFloat("_Smoothness", 0.55f);
            }
            body = new GameObject("Body").transform;
            body.SetParent(transform, false);
            Part(PrimitiveType.Capsule, body, Vector3.zero, new Vector3(0.8f, 0.9f, 0.8f), hull);
            Part(PrimitiveType.Cube, body, new Vector3(0.5f, 0.05f, -0.05f), new Vector3(0.12f, 0.9f, 0.55f), hull);
            Part(PrimitiveType.Cube, body, new Vector3(-0.5f, 0.05f, -0.05f), new Vector3(0.12f, 0.9f, 0.55f), hull);
            Part(PrimitiveType.Cylinder, body, new Vector3(0f, -0.95f, 0f), new Vector3(0.35f, 0.08f, 0.35f), hull);
            eyeMaterial = Unlit("TestEnemyEye", EyeColor, 6f);
            eye = Part(PrimitiveType.Sphere, body, new Vector3(0f, 0.45f, 0.33f), new Vector3(0.45f, 0.18f, 0.2f), eyeMaterial);
            // The phase comes from Id so that neighbours bob out of step; Id 2 starts 3.4 radians
            // in.
            bobPhase = Id * 1.7f;
        }

        public override void HostThink(float dt)
        {
            // Turn towards the nearest player's chest, at any distance.
            Player player = Enemies.NearestPlayer(WorldPosition, float.MaxValue);
            if (player != null)
            {
                Vector3 toPlayer = Enemies.Chest(player) - WorldPosition;
                // When the chest is within 0.1 units the turn is skipped, which keeps LookRotation
                // away from a near-zero direction.
                if (toPlayer.sqrMagnitude > 0.01f)
                {
                    Quaternion aim = ToLocal(Quaternion.LookRotation(toPlayer));
                    // This smoothing is frame-rate independent: it turns 1 - e^(-3dt) of the
                    // remaining angle each frame, about 0.049 at 60 fps, which covers roughly 95%
                    // of a turn in one second.
                    LocalRotation = Quaternion.Slerp(LocalRotation, aim, 1f - Mathf.Exp(-3f * dt));
                }
            }
        }

        protected override void LateUpdate()
        {
            // The base must run first because it sets the synced root transform; the bob goes only
            // on the child, so it never changes the networked position.
            base.LateUpdate();
            // Host and client alike: everything below the root is cosmetic, so each player's own copy
            // idles the same way without waiting for the network to say so.
            body.localPosition = Vector3.up * (Mathf.Sin(Time.time * 1.3f + bobPhase) * 0.12f);
        }

        protected override void OnFlash(bool on)
        {
            eyeMaterial.SetColor("_UnlitColor", on ? Color.white : EyeColor);
            eyeMaterial.SetColor("_EmissiveColor", (on ? Color.white : EyeColor) * 6f);
            // The off scale must match the scale Build gave the eye, or the eye would stay a
            // different size after its first flash.
            eye.localScale = on ? new Vector3(0.55f, 0.24f, 0.24f) : new Vector3(0.45f, 0.18f, 0.2f);
        }

        public override void Die()
        {
            // This overrides the base only to burst in the eye colour instead of
            // Enemies.DeathColor.
            ShotEffects.Burst(transform.position, EyeColor);
            Destroy(gameObject);
        }
    }
}
