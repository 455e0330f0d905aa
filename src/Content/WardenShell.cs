/*
 * Spawns three kinds of short-lived objects, each of which moves itself in its own Update.
 * WardenShell.Launch works out a launch velocity so the shell reaches the aim point after a chosen
 * flight time. Each frame the shell checks its movement for hits, then bursts, optionally damaging
 * nearby players. WardenDeath must be given Begin first; it plays faster and faster small bursts
 * while sinking, then one large explosion and a fading flash. FlyingPlate falls, tumbles and
 * bounces off a given floor plane until it is slow enough to rest.
 */
using HarmonyLib;
using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>The Warden's cannon round: slow, arcing, explosive.</summary>
    internal sealed class WardenShell : MonoBehaviour
    {
        private Vector3 velocity;
        private Vector3 gravity;
        /// <summary>
        /// Position at the end of the previous frame; the hit cast runs from here to the next
        /// position.
        /// </summary>
        private Vector3 last;
        private float age;
        /// <summary>
        /// Planned travel time in seconds; it also sets the self-destruct timeout.
        /// </summary>
        private float flight;
        private bool damages;
        private Light glowLight;
        /// <summary>
        /// Shared by every shell, so each Build recolours shells already in flight too.
        /// </summary>
        private static Material material;

        public static void Launch(Vector3 from, Vector3 aim, Vector3 down, bool damages)
        {
            // The time scales with distance, 1 s per 11 units, and is clamped: 22 units gives 2 s,
            // while 5 units gives 0.45 s, raised to 1.3 s, before the setting multiplies it.
            var flight = Mathf.Clamp(Vector3.Distance(from, aim) / 11f, 1.3f, 2.8f) * WardenSettings.CannonFlight.Value;
            var gravity = down.normalized * 9.8f;
            var go = new GameObject("VoidGuns_WardenShell") { transform = { position = from } };
            var shell = go.AddComponent<WardenShell>();
            shell.flight = flight;
            shell.gravity = gravity;
            // Solves aim = from + v·t + ½·g·t² for v, so without a hit the shell arrives at aim
            // exactly when flight ends.
            shell.velocity = (aim - from) / flight - 0.5f * gravity * flight;
            shell.last = from;
            shell.damages = damages;
            shell.Build();
        }

        private void Build()
        {
            var color = Plugin.HollowColors.Value ? Plugin.EnemyGlowColor.Value : new Color(0.62f, 0.16f, 1f);
            // Created once and kept through unused-asset unloads, then reused by later shells.
            if (material == null)
            {
                var m = new Material(Shader.Find("HDRP/Unlit")) { name = "VoidGuns_WardenShell" };
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                material = m;
            }
            material.SetColor("_UnlitColor", Color.Lerp(color, Color.white, 0.3f));
            material.SetColor("_EmissiveColor", color * 14f);

            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The sphere is only visual, so its primitive collider is removed.
            Destroy(ball.GetComponent<Collider>());
            ball.transform.SetParent(transform, false);
            ball.transform.localScale = Vector3.one * 0.9f;
            var mr = ball.GetComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            glowLight = GlowLight.Add(gameObject, color, 10f, 6000f);

            var trail = gameObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = material;
            trail.time = 0.35f;
            trail.startWidth = 0.6f;
            trail.endWidth = 0f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void Update()
        {
            var dt = Time.deltaTime;
            age += dt;
            velocity += gravity * dt;
            var next = transform.position + velocity * dt;
            // The shell moves from last to next this frame; this is the segment checked for hits.
            var step = next - last;
            // No hit test in the first 0.15 s. A near-zero step is skipped rather than normalized.
            if (age > 0.15f && step.sqrMagnitude > 1e-6f &&
                QuadShellEnemy.Cast(last, step.normalized, step.magnitude, out var hit, true))
            {
                // Lifts the burst 0.3 units off the struck surface along its normal.
                Burst(hit.point + hit.normal * 0.3f);
                return;
            }
            transform.position = next;
            last = next;
            if (age > flight * 1.6f) Burst(next); // fell out of the sky without hitting anything
        }

        private void Burst(Vector3 at)
        {
            var color = Plugin.HollowColors.Value ? Plugin.EnemyGlowColor.Value : new Color(0.62f, 0.16f, 1f);
            ShotEffects.Burst(at, color);
            ShotEffects.Burst(at + Random.onUnitSphere * 1.2f, color);
            ShotEffects.Burst(at + Random.onUnitSphere * 1.2f, color);
            // Tries the keyword sound list first and falls back to a fixed impact sound if none
            // plays.
            if (!GatlingShot.PlayKeywords("event:enemyexplosion_large_generic;defect_explosionnormal;explosion", at, 1.1f, 1.4f, 0f))
                ShotEffects.PlayAt("impact-hull-metal-1", at, 2f, 80f, 0.5f);

            if (damages)
            {
                var radius = WardenSettings.CannonRadius.Value;
                foreach (var player in Enemies.Players)
                {
                    if (player == null || player.IsDead) continue;
                    var to = Enemies.Chest(player);
                    // The nearer of chest and feet counts, so a player standing over the blast is
                    // still in range.
                    var d = Mathf.Min(Vector3.Distance(to, at), Vector3.Distance(player.transform.position, at));
                    if (d > radius) continue;
                    // Falloff runs linearly from full damage at the centre to 30% at the edge:
                    // with a radius of 8, a distance of 4 deals 65%.
                    var dmg = WardenSettings.CannonDamage.Value * Mathf.Lerp(1f, 0.3f, d / radius);
                    Enemies.HostDamagePlayer(player, dmg, to, (to - at).normalized);
                }
            }
            // The shell is removed whether it hit something or timed out.
            Destroy(gameObject);
        }
    }

    /// <summary>A brief fireworks show where a Warden's body comes apart.</summary>
    internal sealed class WardenDeath : MonoBehaviour
    {
        /// <summary>
        /// Seconds of small bursts before the final explosion.
        /// </summary>
        private const float Length = 1.6f;

        private Vector3 up;
        private float scale;
        private float start;
        private float nextBurst;
        private Light flash;

        /// <summary>
        /// Must be called after the component is added; start is the reference time for every phase
        /// in Update.
        /// </summary>
        public void Begin(Vector3 wreckUp, float size)
        {
            up = wreckUp;
            scale = size;
            start = Time.time;
            ShotEffects.PlayAt("impact-hull-metal-1", transform.position + up * 3f * scale, 2.5f, 80f, 0.5f);
        }

        private void Update()
        {
            var age = Time.time - start;
            var color = Enemies.DeathColor;
            if (age < Length)
            {
                if (Time.time >= nextBurst)
                {
                    // The gap between bursts shrinks from 0.3 s to 0.08 s over Length, so the
                    // bursts speed up.
                    nextBurst = Time.time + Mathf.Lerp(0.3f, 0.08f, age / Length);
                    // Each burst point sits 1.5–4.5 scaled units up the wreck axis and up to 3.5
                    // units sideways within the plane normal to it.
                    var at = transform.position + up * Random.Range(1.5f, 4.5f) * scale +
                             Vector3.ProjectOnPlane(Random.insideUnitSphere, up) * 3.5f * scale;
                    ShotEffects.Burst(at, color);
                    ShotEffects.PlayAt("impact-hull-metal-1", at, 1.2f, 60f, Random.Range(0.6f, 0.9f));
                }
                // The wreck sinks at 0.4 units per second during the burst phase.
                transform.position -= up * 0.4f * Time.deltaTime;
                return;
            }
            // flash stays null until this block runs, so the big explosion happens just once.
            if (flash == null)
            {
                var at = transform.position + up * 2.8f * scale;
                // If no ship explosion can be spawned, a ring of manual bursts stands in for it.
                if (!ShipExplosion.Spawn(at, transform.rotation, 5f * scale))
                {
                    ShotEffects.Burst(at, color);
                    ShotEffects.Burst(at + up * 1.5f * scale, color);
                    for (var i = 0; i < 6; i++)
                        ShotEffects.Burst(at + Random.onUnitSphere * 3.5f * scale, color);
                }
                if (!GatlingShot.PlayKeywords("event:enemyexplosion_large_generic;payload_projectile_nuke_explosion;defect_explosionnormal;explosion",
                        at, 0.85f, 2.5f, 0f))
                    ShotEffects.PlayAt("impact-hull-metal-1", at, 3f, 200f, 0.4f);
                var light = new GameObject("Flash");
                light.transform.SetParent(transform, false);
                light.transform.position = at;
                flash = GlowLight.Add(light, color, 30f, 60000f);
                // Hides the wreck's own meshes once it has blown apart.
                foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
            }
            // The light fades to zero over 0.8 s after Length, so the object lives about 2.4 s in
            // all.
            var fade = 1f - Mathf.Clamp01((age - Length) / 0.8f);
            GlowLight.Set(flash, 60000f * fade);
            if (fade <= 0f) Destroy(gameObject);
        }
    }

    /// <summary>A rotating shell plate thrown through the air, landing where it lands.</summary>
    internal sealed class FlyingPlate : MonoBehaviour
    {
        private Vector3 velocity;
        private Vector3 spin;
        private Vector3 gravity;
        private Vector3 floorPoint;
        private Vector3 floorUp;
        private bool landed;

        public void Launch(Vector3 startVelocity, Vector3 angularDegrees, Vector3 down,
                           Vector3 floor, Vector3 up)
        {
            velocity = startVelocity;
            spin = angularDegrees;
            // Unlike WardenShell, down is not normalized here, so its length scales the gravity.
            gravity = down * 9.8f;
            floorPoint = floor;
            floorUp = up;
        }

        private void Update()
        {
            // A landed plate stays frozen for good.
            if (landed) return;
            var dt = Time.deltaTime;
            velocity += gravity * dt;
            transform.position += velocity * dt;
            transform.Rotate(spin * dt, Space.World);

            var r = GetComponentInChildren<Renderer>();
            // Height above the floor plane, taken from the lowest point of the rendered bounds, or
            // from the pivot if there is no renderer.
            var rise = r != null ? Vector3.Dot(r.bounds.min - floorPoint, floorUp)
                                 : Vector3.Dot(transform.position - floorPoint, floorUp);
            // Reacts only when the plate is below the floor and still moving down, so a plate
            // already rising isn't bounced twice.
            if (rise < 0f && Vector3.Dot(velocity, floorUp) < 0f)
            {
                // Pushes the plate back up onto the floor plane.
                transform.position -= floorUp * rise;
                if (velocity.magnitude < 3f) { landed = true; return; }
                // Each bounce keeps 30% of the speed, so a 10 m/s impact rebounds at 3 m/s; a
                // plate hitting slower than 3 m/s settles.
                velocity = Vector3.Reflect(velocity, floorUp) * 0.3f;
                spin *= 0.4f;
            }
        }
    }
}
