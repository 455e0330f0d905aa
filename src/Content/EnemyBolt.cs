/*
 * Simulates a hostile bolt that flies in a straight line in the local space of an anchor, so it
 * moves along with the ship or station it was fired from. Spawn builds one shared glowing material
 * the first time it runs, sets up a two-point trail, and turns the start point and velocity into
 * anchor-local values. Each frame, Update advances the bolt and turns both ends of that step back
 * into world space. It tests the resulting segment first against each living player's body, then
 * against world colliders. A player hit, a hull hit, any other collider, or running out of life
 * destroys the bolt.
 */
using System.Linq;
using CG.Game.Player;
using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>A slow hostile cannon bolt: anchored to whatever it was fired from, straight line, glowing trail (HOST-only simulation).</summary>
    internal sealed class EnemyBolt : MonoBehaviour
    {
        /// <summary>
        /// The owner's AnchorId, or 0 when fired with no owner; localPosition and localVelocity are
        /// only meaningful relative to this anchor.
        /// </summary>
        int anchor;
        Vector3 localPosition, localVelocity;
        /// <summary>
        /// Seconds left before the bolt expires on its own.
        /// </summary>
        float life;
        Enemy owner;
        LineRenderer line;
        float damage;
        float hullDamage;   // >0: a player ship takes this from a hit

        /// <summary>
        /// Shared by every bolt and created once, so its colour is fixed by the config values at
        /// the first Spawn; End also hands it to the impact effect.
        /// </summary>
        static Material material;

        /// <summary>
        /// A negative damage or speed means "use the configured drone default".
        /// </summary>
        public static void Spawn(Vector3 from, Vector3 aim, Enemy owner, float damage = -1f, float speed = -1f, float hullDamage = 0f, float range = 60f)
        {
            if (material == null)
            {
                var color = Plugin.HollowColors.Value ? Plugin.EnemyGlowColor.Value : new Color(1f, 0.45f, 0.08f);
                // DontUnloadUnusedAsset keeps the shared material alive between bolts even while
                // no renderer uses it.
                material = new Material(Shader.Find("HDRP/Unlit")) { name = "VoidGuns_EnemyBolt", hideFlags = HideFlags.DontUnloadUnusedAsset };
                material.SetColor("_UnlitColor", color);
                material.SetColor("_EmissiveColor", color * 27f);
                material.SetFloat("_EmissiveExposureWeight", 0.15f);
            }

            var go = new GameObject("VoidGuns_EnemyBolt");
            var bolt = go.AddComponent<EnemyBolt>();
            var dir = (aim - from).normalized;
            // Clamped to at least 1 so the range / speed division below stays finite.
            speed = Mathf.Max(1f, speed >= 0f ? speed : Plugin.DroneBoltSpeed.Value);
            bolt.damage = damage >= 0f ? damage : Plugin.DroneDamage.Value;
            bolt.anchor = owner != null ? owner.AnchorId : 0;
            // The world-space start point is stored relative to the anchor's current transform.
            bolt.localPosition = Anchors.ToLocal(bolt.anchor, from);
            bolt.localVelocity = Anchors.DirectionToLocal(bolt.anchor, dir * speed);
            // One extra second beyond the flight time for the full range. Example: the default
            // range 60 at speed 20 gives 60 / 20 + 1 = 4 s.
            bolt.life = range / speed + 1f;
            bolt.owner = owner;
            bolt.hullDamage = hullDamage;
            bolt.line = go.AddComponent<LineRenderer>();
            bolt.line.sharedMaterial = material;
            bolt.line.positionCount = 2;
            bolt.line.startWidth = 0.09f;
            bolt.line.endWidth = 0.03f;
            bolt.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Both trail ends start at the muzzle so nothing is drawn until the first Update
            // stretches the trail.
            bolt.line.SetPosition(0, from);
            bolt.line.SetPosition(1, from);
            go.transform.position = from;
            GlowLight.Add(go, Plugin.HollowColors.Value ? Plugin.EnemyGlowColor.Value : new Color(1f, 0.45f, 0.08f), 4.5f, 1620f);
        }

        void Update()
        {
            life -= Time.deltaTime;
            // Both ends use the anchor's transform as it is this frame, so the swept segment
            // covers only the bolt's own motion and not the anchor's.
            var before = Anchors.ToWorld(anchor, localPosition);
            localPosition += localVelocity * Time.deltaTime;     // straight line in local space = along the anchor's course in space
            var pos = Anchors.ToWorld(anchor, localPosition);
            var delta = pos - before;
            var distance = delta.magnitude;
            // This fallback only applies when the bolt didn't move, for example when deltaTime is
            // 0.
            var dir = distance > 0.00001f ? delta / distance : Vector3.forward;

            // Players are tested before colliders, so a player hit in this step takes priority
            // over any collider hit.
            foreach (var player in Enemies.Players)
            {
                if (player.IsDead) continue;
                // The player's body is treated as a spine 0.3 m to 1.7 m above their position
                // along their up axis; the bolt hits if its segment passes within 0.5 m of it.
                var a = player.transform.position + player.transform.up * 0.3f;
                var b = player.transform.position + player.transform.up * 1.7f;
                if (SegmentDistance(before, pos, a, b, out var close) < 0.5f)
                {
                    // Only the master client, or a game outside a room, applies damage; every
                    // client still ends its own copy of the bolt.
                    if (Photon.Pun.PhotonNetwork.IsMasterClient || !Photon.Pun.PhotonNetwork.InRoom) Enemies.HostDamagePlayer(player, damage, close, dir);
                    End(close, player);
                    return;
                }
            }
            // Hits come back from RaycastAll in no set order, so they are sorted: the nearest one
            // that isn't skipped ends the bolt.
            foreach (var hit in Physics.RaycastAll(before, dir, distance, Enemies.SightMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                // Enemy and player colliders never stop the bolt here; players were already
                // handled by the segment test above.
                if (hit.collider.GetComponentInParent<Enemy>() != null) continue;
                if (hit.collider.GetComponentInParent<Player>() != null) continue;
                if (hullDamage > 0f && HullHit(hit, dir)) { Destroy(gameObject); return; }     // a player hull took the hit
                End(hit.point, null);
                return;
            }
            // The trail is drawn 0.7 m long, running back from the head against its direction of
            // travel.
            line.SetPosition(0, pos - dir * 0.7f);
            line.SetPosition(1, pos);
            transform.position = pos;
            // Expiry is checked after the collision tests, so the last step can still hit
            // something.
            if (life <= 0f) Destroy(gameObject);
        }

        /// <summary>hostile bolts hit the player hulls the way player shots do</summary>
        bool HullHit(RaycastHit hit, Vector3 direction)
        {
            var receiver = hit.collider.GetComponentInParent<CG.Space.IDamageReceiver>();
            // Returning false sends the hit through End as a plain surface impact.
            if (receiver == null || receiver is EnemyShipHits || receiver is CustomCharacterHealth) return false;

            var playership = hit.collider.GetComponentInParent<CG.Space.PlayerControlledShip>();
            // The ship-level receiver is preferred over whichever part was struck.
            if (playership != null) receiver = playership;

            var type = Enemies.DefaultDamageType;
            try
            {
                // Runs on every client; only the damage below is limited to the host.
                receiver.InformOfHit(receiver, hullDamage, null, BufferedEvents.Impacts.ImpactSize.Medium,
                                     type, hit.point, Quaternion.LookRotation(-direction), false);
                // the host applies the damage and tells the ship it was hit
                if (Photon.Pun.PhotonNetwork.IsMasterClient || !Photon.Pun.PhotonNetwork.InRoom)
                {
                    receiver.ApplyHitDamage(hullDamage, null, type, hit.point, Quaternion.LookRotation(-direction), false);
                    var ship = hit.collider.GetComponentInParent<CG.Space.PlayerControlledShip>();
                    if (ship != null && ship.photonView != null)
                        ship.NotifyPlayerShipHit(ship.photonView.ViewID, hullDamage, type.Index, hit.point, Quaternion.LookRotation(-direction));
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Turret bolt: " + hit.collider.name + " wouldn't take the hit (" + e.Message + ")"); }
            // Also true after a logged exception, so the bolt is then destroyed without an impact
            // effect.
            return true;
        }

        void End(Vector3 point, Player hitPlayer)
        {
            // The flag tells the impact effect whether a player was hit.
            ShotEffects.Impact(point, material, hitPlayer != null);
            // the local player's own character gets no grunt, anyone else's does
            if (hitPlayer != null && hitPlayer != LocalPlayer.Instance) PlayerGrunts.Play(hitPlayer, point);
            Destroy(gameObject);
        }

        /// <summary>
        /// Finds the closest points between segment p1-p2 (the bolt's step) and q1-q2 (a player's
        /// spine); s and t are the fractions along each. Returns their distance, and outputs the
        /// point on the bolt's step.
        /// </summary>
        static float SegmentDistance(Vector3 p1, Vector3 p2, Vector3 q1, Vector3 q2, out Vector3 closest)
        {
            var d1 = p2 - p1;
            var d2 = q2 - q1;
            var r = p1 - q1;
            var a = Vector3.Dot(d1, d1);
            var e = Vector3.Dot(d2, d2);
            var b = Vector3.Dot(d2, r);
            float s, t;
            // The bolt didn't move, so its step is treated as the single point p1.
            if (a <= 1e-8f)
            {
                s = 0f;
                t = Mathf.Clamp01(b / e);
            }
            else
            {
                var c = Vector3.Dot(d1, r);
                var f = Vector3.Dot(d1, d2);
                var denom = a * e - f * f;
                // For (near-)parallel segments, s defaults to 0 instead of dividing by about zero.
                s = denom > 1e-8f ? Mathf.Clamp01((f * b - c * e) / denom) : 0f;
                t = (f * s + b) / e;
                // When t falls outside the spine, it is clamped and s is recomputed for that
                // endpoint.
                if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else if (t > 1f) { t = 1f; s = Mathf.Clamp01((f - c) / a); }
            }
            closest = p1 + d1 * s;
            return Vector3.Distance(closest, q1 + d2 * t);
        }
    }
}
