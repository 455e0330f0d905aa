using UnityEngine;
using Gameplay.Utilities;

namespace VoidGuns.Content
{
    /// <summary>
    /// What an enemy that has left the ground does about it: it falls with a steady pull of
    /// 9.81 m/s² toward whatever counts as down at its position.
    /// </summary>
    internal static class EnemyFall
    {
        /// <summary>How far out to look for a surface, in metres.</summary>
        private const float Range = 80f;

        /// <summary>The fastest an enemy falls, in metres a second.</summary>
        public const float MaxSpeed = 25f;

        /// <summary>
        /// Which way is down at a point, and the way back up when it lands: the given gravity if
        /// there is one, otherwise toward the nearest surface in range.
        /// </summary>
        /// <param name="direction">Falling direction.</param>
        /// <param name="landingUp">The surface's normal, when there was one.</param>
        /// <returns>Whether a direction was found.</returns>
        public static bool Pull(Vector3 position, Vector3? gravityUp, out Vector3 direction, out Vector3 landingUp)
        {
            // A known gravity direction wins over searching for a surface.
            if (gravityUp.HasValue)
            {
                direction = -gravityUp.Value;
                landingUp = gravityUp.Value;
                return true;
            }

            // Falls straight toward the nearest surface within 80 m, and lands with that surface's
            // normal as up.
            if (QuadShellEnemy.NearestSurface(position, Range, out RaycastHit hit, false))
            {
                direction = (hit.point - position).normalized;
                landingUp = hit.normal;
                return true;
            }

            // Both vectors are zero when nothing was found, so callers must check the result.
            direction = Vector3.zero;
            landingUp = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Falls a local velocity a step and stops it where it first meets a surface. Returns
        /// whether it has landed.
        /// </summary>
        public static bool Step(Enemy enemy, ref Vector3 velocityLocal, Vector3 pull, float dt, bool aboard,
                                out RaycastHit hit)
        {
            var at = enemy.ToWorld(enemy.LocalPosition);

            // Velocity is kept anchor-local so it is carried along with the anchor. At 60 frames a
            // second this adds about 0.16 m/s a frame.
            velocityLocal += Anchors.DirectionToLocal(enemy.AnchorId, pull * 9.81f * dt);
            velocityLocal = Vector3.ClampMagnitude(velocityLocal, MaxSpeed);

            // The anchor's rotation turns the local velocity back into a world movement.
            var move = enemy.ToWorld(Quaternion.identity) * velocityLocal * dt;
            float distance = move.magnitude;
            // Below this the step is not cast at all, so a near-still enemy never reports landing.
            if (distance > 1e-5f)
            {
                var step = move / distance;
                // The cast starts a touch back along the way: an enemy that is already
                // against something still has to report it, rather than disappear through it.
                if (QuadShellEnemy.Cast(at - step * 0.3f, step, distance + 0.35f, out hit, aboard))
                {
                    // Snaps onto the hit point and stops dead.
                    enemy.LocalPosition = enemy.ToLocal(hit.point);
                    velocityLocal = Vector3.zero;
                    return true;
                }
            }
            hit = default;
            enemy.LocalPosition = enemy.ToLocal(at + move);
            return false;
        }
    }
}
