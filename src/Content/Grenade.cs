using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using VoidManager.ModMessages;
using Light = UnityEngine.Light;

namespace VoidGuns.Content
{
    /// <summary>
    /// A thrown grenade. It flies on the local gravity and lives in the anchor's frame.
    /// The body blinks red with a beeping tone until it goes off;
    /// when the fuse runs out the grenade bursts and hurts everything near it.
    /// It is mine if I threw it, and <see cref="Explode"/> is what the network says about it.
    /// </summary>
    internal sealed class Grenade : MonoBehaviour
    {
        /// <summary>The red colour of the armed warning.</summary>
        public static readonly Color ArmedColor = new Color(1f, 0.12f, 0.08f);

        /// <summary>The blue glow of the blast and the trajectory arc.</summary>
        public static Color GlowColor => new Color(0.25f, 0.6f, 1f);

        // --- every grenade in the game, by id, so a remote "it blew" can find it ---------

        private static readonly Dictionary<int, Grenade> Live = new Dictionary<int, Grenade>();

        // --- the throw ---------------------------------------------------------------------

        /// <summary>Throws a grenade from the local shooter and tells everyone about it.</summary>
        public static void Throw(CG.Game.Player.LocalPlayer player, Blaster from)
        {
            // Aim from the camera when there is one, so the throw follows the view; otherwise from
            // the body.
            Transform cam = player.CamControl != null ? player.CamControl.transform : player.transform;
            GunDef def = from.Def;

            // Start a little ahead, right and below the eye, so the grenade does not spawn inside
            // the camera. ShowArc uses the same offsets, and the two must stay equal for the
            // preview to match the throw.
            Vector3 startWorld = cam.position + cam.forward * 0.55f + cam.right * 0.12f - cam.up * 0.08f;
            // The throw aims 0.12 of a unit up per unit forward, about seven degrees above the
            // view, and adds the thrower's own velocity so a running throw carries on.
            Vector3 velWorld = (cam.forward + cam.up * 0.12f).normalized * def.ThrowSpeed.Value
                               + player.Velocity;
            // In space there is no fall; otherwise gravity is 9.81 along the player's own down,
            // not the world's.
            Vector3 gravWorld = player.IsInSpace ? Vector3.zero : -player.transform.up * 9.81f;

            int anchor = Encounters.AnchorNear(player);
            // The id is random in 1..int.MaxValue-1 with no check against Live; on a clash Spawn
            // returns early and no grenade is made for that id.
            int id = UnityEngine.Random.Range(1, int.MaxValue);
            // Position, velocity and gravity all go into the anchor's frame, so the flight stays
            // put relative to a moving anchor and every client can rebuild it from the same
            // numbers.
            Vector3 localPos = Anchors.ToLocal(anchor, startWorld);
            Vector3 localVel = Anchors.DirectionToLocal(anchor, velWorld);
            Vector3 localGrav = Anchors.DirectionToLocal(anchor, gravWorld);

            // The thrower's own copy is spawned before the message goes out, so it exists even
            // when not in a room.
            Spawn(id, def, anchor, localPos, localVel, localGrav, mine: true,
                  thrower: PvpScore.LocalActor);
            GrenadeMessage.Thrown(id, def.Id, anchor, localPos, localVel, localGrav);
        }

        /// <summary>Creates one grenade, mine or someone else's.</summary>
        public static void Spawn(int id, GunDef def, int anchor, Vector3 localPosition,
                                 Vector3 localVelocity, Vector3 localGravity, bool mine, int thrower)
        {
            // A repeated id, such as a message for a grenade already here, is ignored rather than
            // spawning a second copy.
            if (Live.ContainsKey(id))
            {
                return;
            }

            GameObject go = new GameObject("VoidGuns_Grenade");
            Grenade grenade = go.AddComponent<Grenade>();
            grenade.id = id;
            grenade.def = def;
            grenade.anchor = anchor;
            grenade.mine = mine;
            grenade.throwerActor = thrower;
            grenade.localPosition = localPosition;
            grenade.localVelocity = localVelocity;
            grenade.localGravity = localGravity;
            go.transform.position = Anchors.ToWorld(anchor, localPosition);

            // The body: the projectile's own model, tumbling as it goes.
            if (def.Model != null)
            {
                GameObject visual = new GameObject("Model");
                visual.transform.SetParent(go.transform, false);
                visual.AddComponent<MeshFilter>().sharedMesh = def.Model.Mesh;
                // The array is cloned so that swapping entries never changes the model's own
                // material list.
                Material[] mats = (Material[])def.Model.Materials.Clone();
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null)
                    {
                        // Emissive parts blink with the warning; copies, so the shared mod
                        // materials are never touched.
                        if (mats[i].GetColor("_EmissiveColor").maxColorComponent > 0.01f)
                        {
                            // The copy made here is owned by this grenade and destroyed in
                            // OnDestroy.
                            mats[i] = new Material(mats[i]);
                            grenade.blinking.Add(mats[i]);
                        }
                    }
                }
                visual.AddComponent<MeshRenderer>().sharedMaterials = mats;
                // A random start orientation, so grenades do not all tumble alike.
                visual.transform.localRotation = UnityEngine.Random.rotation;
                grenade.visual = visual.transform;
            }

            grenade.glow = GlowLight.Add(go, ArmedColor, 3.5f, 1200f);
            // Registered last, once the object is fully built, so Explode never finds a half-made
            // grenade.
            Live[id] = grenade;
        }

        // --- flight & fuse -----------------------------------------------------------------

        private int id;
        private int anchor;
        private bool mine;
        private GunDef def;
        private Vector3 localPosition;
        private Vector3 localVelocity;
        private Vector3 localGravity;
        private float age;
        private bool resting;
        private bool done;

        private Transform visual;
        private Light glow;
        private readonly List<Material> blinking = new List<Material>();
        private float nextBeep;
        private int throwerActor = -1;

        private void Update()
        {
            float dt = Time.deltaTime;
            // A paused frame (zero delta) neither ages the fuse nor moves the grenade.
            if (done || dt <= 0f)
            {
                return;
            }

            age += dt;
            // The fuse is at least 0.2 s, so a zero or negative setting cannot divide by zero or
            // go off the moment it is thrown.
            float fuse = Mathf.Max(0.2f, def.FuseTime.Value);
            // The share of the fuse still left, from 1 at the throw to 0 at the end; with a 3 s
            // fuse, at 1.5 s it is 0.5.
            float left = Mathf.Clamp01(1f - age / fuse);

            // The more time left, the slower the warning.
            float beepRate = Mathf.Lerp(9f, 2.5f, left);
            // Red for the first half of each blink cycle, dim for the second.
            bool red = Mathf.Repeat(age * beepRate, 1f) < 0.5f;
            GlowLight.Set(glow, red ? 1800f : 150f);
            Color emissive = ArmedColor * (red ? 14f : 0.4f);
            foreach (Material m in blinking)
            {
                m.SetColor("_EmissiveColor", emissive);
            }
            if (age >= nextBeep)
            {
                // One click per blink cycle, timed on age so the beeping keeps pace with the
                // rising rate.
                nextBeep = age + 1f / beepRate;
                ShotEffects.PlayAt("low-power-warning-click", transform.position, 0.5f, 25f, 1.8f);
            }

            if (!resting)
            {
                Fly(dt);
            }
            // Even at rest, the world position is rebuilt each frame because the anchor itself may
            // move.
            transform.position = Anchors.ToWorld(anchor, localPosition);
            if (visual != null && !resting)
            {
                visual.Rotate(new Vector3(410f, 260f, 90f) * dt, Space.Self);
            }

            // Only the thrower's client detonates and applies damage, so the damage is dealt once
            // in the whole game.
            if (mine && age >= fuse)
            {
                Detonate();
            }
            // A watchdog: a grenade a remote client never hears go off still ends after a while.
            else if (!mine && age >= fuse + GrenadeWatchdog)
            {
                // Explode, not Detonate: a remote copy only shows the burst and deals no damage.
                Explode(id, transform.position);
            }
        }

        /// <summary>Integrates one step forward through the anchor's frame, bouncing off things.</summary>
        private void Fly(float dt)
        {
            Vector3 from = Anchors.ToWorld(anchor, localPosition);

            // Gravity is added before the step (semi-implicit Euler).
            localVelocity += localGravity * dt;
            Quaternion q = Anchors.ToWorld(anchor, Quaternion.identity);
            Vector3 worldVel = q * localVelocity;

            Vector3 step = worldVel * dt;
            float len = step.magnitude;
            // A near-zero step is skipped; it cannot be normalised into a direction.
            if (len < 0.00001f)
            {
                return;
            }
            Vector3 direction = step / len;

            // The ray reaches 0.06 past the step, matching the 0.06 push off the surface below, so
            // the grenade does not sink into what it hits.
            if (Hit(from, direction, len + 0.06f, out RaycastHit hit))
            {
                // Each bounce keeps 45% of the speed: 10 m/s comes back as 4.5.
                Vector3 reflected = Vector3.Reflect(worldVel, hit.normal) * GrenadeBounce;

                // An enemy triggers a contact detonation for the thrower's own grenades,
                // so a remote-thrown one only goes off on its own timer.
                if (mine && hit.collider.GetComponentInParent<Enemy>() != null)
                {
                    // Pulled back 0.05 along the flight so the burst happens just short of the
                    // surface, not inside the enemy.
                    localPosition = Anchors.ToLocal(anchor, hit.point - direction * 0.05f);
                    Detonate();
                    return;
                }

                // Lifted 0.06 off the surface along the normal, so the next ray does not start
                // inside it.
                localPosition = Anchors.ToLocal(anchor, hit.point + hit.normal * 0.06f);
                localVelocity = Anchors.DirectionToLocal(anchor, reflected);
                // Once at rest the grenade no longer flies, bounces or tumbles; it only waits out
                // the fuse.
                if (reflected.magnitude < GrenadeRestSpeed)
                {
                    resting = true;
                }
                ShotEffects.PlayAt("ricochet-1", hit.point, 0.25f, 20f, 1.6f);
                return;
            }

            localPosition = Anchors.ToLocal(anchor, from + step);
        }

        /// <summary>The nearest thing in the way; in PvP everything on the Character layer counts too.</summary>
        private bool Hit(Vector3 from, Vector3 direction, float distance, out RaycastHit best)
        {
            best = default;
            float nearest = float.MaxValue;
            // Character colliders are hit only in PvP; elsewhere grenades fly through players.
            int mask = Enemies.SightMask | (PvpMaps.Active ? LayerMask.GetMask("Character") : 0);
            foreach (RaycastHit h in Physics.RaycastAll(from, direction, distance, mask, QueryTriggerInteraction.Ignore))
            {
                // RaycastAll does not sort its hits, so the nearest one is found by hand.
                if (h.distance >= nearest) continue;

                // The mod's invisible arena walls are not surfaces.
                // Anything else around the arena still counts.
                if (h.collider.gameObject.name == "VoidGuns_ArenaWalls") continue;

                CG.Game.Player.Player other = h.collider.GetComponentInParent<CG.Game.Player.Player>();
                // A player is skipped outside PvP, and in PvP only when it is the thrower within
                // the first 0.4 s, so a grenade does not hit the hand that threw it.
                if (other != null && (age < ThrowerSafeTime && PvpScore.ActorOf(other) == throwerActor || !PvpMaps.Active)) continue;
                nearest = h.distance;
                best = h;
            }
            return nearest < float.MaxValue;
        }

        /// <summary>Goes off here and now: damage, then the burst.</summary>
        private void Detonate()
        {
            if (done)
            {
                return;
            }
            Vector3 at = Anchors.ToWorld(anchor, localPosition);
            ApplyDamage(at);
            GrenadeMessage.Exploded(id, anchor, localPosition);
            Explode(id, at);
        }

        /// <summary>The burst's damage, falling off to a quarter at the edge of the blast.</summary>
        private void ApplyDamage(Vector3 at)
        {
            // The radius is at least 0.5, so the falloff below never divides by zero.
            float radius = Mathf.Max(0.5f, def.BlastRadius.Value);

            HashSet<Enemy> hurt = new HashSet<Enemy>();
            // A copy of the enemy list, since hitting an enemy may remove it from Enemy.All
            // mid-loop.
            foreach (Enemy e in new List<Enemy>(Enemy.All.Values))
            {
                if (e == null || hurt.Contains(e))
                {
                    continue;
                }
                Collider c = e.GetComponent<Collider>();
                // Distance to the nearest point of the enemy's collider, so large enemies are hurt
                // by a blast near their edge, not only near their centre.
                Vector3 spot = c != null ? c.ClosestPoint(at) : e.transform.position;
                float dist = Vector3.Distance(at, spot);
                if (dist > radius || Blocked(at, spot, e.transform))
                {
                    continue;
                }
                hurt.Add(e);
                // Linear falloff to a quarter: at half the radius an enemy takes 62.5% of the
                // damage.
                float mul = Mathf.Lerp(1f, BlastFalloffMinimum, dist / radius);
                e.Hit(def.Damage.Value * mul);
            }

            // And people, in PvP: the splash hurts a player who is close, through the
            // PvP hit report.
            if (PvpMaps.Active)
            {
                CG.Game.Player.LocalPlayer me = CG.Game.Player.LocalPlayer.Instance;
                foreach (CG.Game.Player.Player other in Enemies.Players)
                {
                    // The thrower is never hurt by their own grenade through this path.
                    if (other == null || other.IsDead || other == (object)me)
                    {
                        continue;
                    }
                    Vector3 spot = Enemies.Chest(other);
                    float dist = Vector3.Distance(at, spot);
                    if (dist > radius || Blocked(at, spot, other.transform))
                    {
                        continue;
                    }
                    // Players are not hurt here; the hit goes through PvpScore with the same
                    // falloff share.
                    PvpScore.ReportHit(other, def, Mathf.Lerp(1f, BlastFalloffMinimum, dist / radius), spot);
                }
            }

            if (Plugin.DebugShots.Value)
            {
                Plugin.Log.LogInfo($"Grenade {id} went off: {hurt.Count} enem{(hurt.Count == 1 ? "y" : "ies")} in the blast");
            }
        }

        /// <summary>Something solid between a blast point and a target (and not the target itself).</summary>
        private static bool Blocked(Vector3 from, Vector3 to, Transform target)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            // A target this close to the blast point is never blocked.
            if (len < 0.05f)
            {
                return false;
            }
            foreach (RaycastHit h in Physics.RaycastAll(from, d / len, len, Enemies.SightMask, QueryTriggerInteraction.Ignore))
            {
                // The target itself, any enemy, any player and the arena walls do not shield a
                // target; only scenery does.
                if (h.collider.transform.IsChildOf(target) || h.collider.GetComponentInParent<Enemy>() != null
                    || h.collider.GetComponentInParent<CG.Game.Player.Player>() != null || h.collider.gameObject.name == "VoidGuns_ArenaWalls")
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        // For this long the grenade passes through its own thrower.
        private const float ThrowerSafeTime = 0.4f;
        // The watchdog for grenades never told about their own end.
        private const float GrenadeWatchdog = 3f;
        // The share of the damage left at the edge of the blast (it falls off linearly).
        private const float BlastFalloffMinimum = 0.25f;
        // The share of the speed kept on a bounce.
        private const float GrenadeBounce = 0.45f;
        // Below this speed after a bounce the grenade comes to rest.
        private const float GrenadeRestSpeed = 1.2f;
        // The burst's second puff: how far off, and how much paler.
        private const float GrenadeBurstOffset = 0.6f;
        private const float GrenadeBurstWhiteness = 0.4f;
        // The blast's flash of light.
        private const float GrenadeFlashRange = 14f;
        private const float GrenadeFlashIntensity = 40000f;

        // --- the blast ---------------------------------------------------------------------

        /// <summary>
        /// The grenade burst, local for everyone: removes the grenade if it is still here,
        /// then the bang and a flash of particles at the given place.
        /// </summary>
        public static void Explode(int id, Vector3 at)
        {
            // The grenade may already be gone, for example after the watchdog or a repeated
            // message; the burst still plays where it is told.
            bool known = Live.TryGetValue(id, out Grenade grenade) && grenade != null;
            if (known)
            {
                // Marked done before the Destroy, which only takes effect at the end of the frame,
                // so Update and Detonate do nothing more.
                grenade.done = true;
                Live.Remove(id);
                UnityEngine.Object.Destroy(grenade.gameObject);
            }

            Color c = GlowColor;
            ShotEffects.Burst(at, c);
            ShotEffects.Burst(at + UnityEngine.Random.onUnitSphere * GrenadeBurstOffset,
                              Color.Lerp(c, Color.white, GrenadeBurstWhiteness));

            // A flash of light that decays over a moment.
            GameObject flash = new GameObject("VoidGuns_GrenadeFlash");
            flash.transform.position = at;
            Light light = GlowLight.Add(flash, c, GrenadeFlashRange, GrenadeFlashIntensity);
            // Run on the plugin, not the grenade, since the grenade's object is destroyed just
            // above.
            Plugin.Instance.StartCoroutine(Fade(flash, light));

            // The sound: the game's explosion event, or a hull impact sample.
            GunDef def = GunDefs.Grenade;
            // If the game's explosion event cannot be played, a hull impact sample is played
            // instead.
            bool bang = GatlingShot.PlayKeywords("event:enemyexplosion_large_generic;enemyexplosion;explosion",
                                                 at, def != null ? def.ShotPitch.Value : 1.1f,
                                                 def != null ? def.ShotVolume.Value : 1.4f, 0f);
            if (!bang)
            {
                ShotEffects.PlayAt("impact-hull-metal-1", at, 2f, 120f, 0.6f);
            }
        }

        private static IEnumerator Fade(GameObject flash, Light light)
        {
            float t = 0f;
            const float life = 0.6f;
            while (t < life && flash != null)
            {
                // The light falls off with the square of the time left: at 0.3 s of 0.6 it is a
                // quarter of full.
                GlowLight.Set(light, GrenadeFlashIntensity * Mathf.Pow(1f - t / life, 2f));
                yield return null;
                // Time advances after the yield, so the first frame always shows full intensity.
                t += Time.deltaTime;
            }
            if (flash != null)
            {
                UnityEngine.Object.Destroy(flash);
            }
        }

        private void OnDestroy()
        {
            // Only removes the entry if it is still this grenade, so a newer grenade under the
            // same id is never unregistered.
            if (Live.TryGetValue(id, out Grenade g) && g == this)
            {
                Live.Remove(id);
            }
            foreach (Material m in blinking)
            {
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                }
            }
        }

        // --- the launcher's trajectory arc --------------------------------------------------

        private static LineRenderer arc;
        private static Material glowMaterial;

        /// <summary>The rough flight a grenade thrown right now would take, from the local gravity.</summary>
        public static void ShowArc(CG.Game.Player.LocalPlayer player, GunDef def, bool show)
        {
            if (!show || player == null)
            {
                if (arc != null)
                {
                    arc.enabled = false;
                }
                return;
            }

            if (arc == null)
            {
                GameObject o = new GameObject("VoidGuns_GrenadeArc");
                // One arc is kept across scene loads and reused; hiding only disables it.
                UnityEngine.Object.DontDestroyOnLoad(o);
                arc = o.AddComponent<LineRenderer>();
                arc.useWorldSpace = true;
                arc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                arc.receiveShadows = false;
                arc.startWidth = 0.025f;
                arc.endWidth = 0.01f;
                if (glowMaterial == null)
                {
                    glowMaterial = new Material(Shader.Find("HDRP/Unlit"))
                    {
                        name = "VoidGuns_GrenadeArc",
                        hideFlags = HideFlags.DontUnloadUnusedAsset
                    };
                }
                Color blue = GlowColor;
                glowMaterial.SetColor("_UnlitColor", blue);
                glowMaterial.SetColor("_EmissiveColor", blue * 4f);
                arc.sharedMaterial = glowMaterial;
            }

            Transform cam = player.CamControl != null ? player.CamControl.transform : player.transform;
            Vector3 pos = cam.position + cam.forward * 0.55f + cam.right * 0.12f - cam.up * 0.08f;
            Vector3 vel = (cam.forward + cam.up * 0.12f).normalized * def.ThrowSpeed.Value
                          + player.Velocity;
            Vector3 gravity = player.IsInSpace ? Vector3.zero : -player.transform.up * 9.81f;

            List<Vector3> points = new List<Vector3> { pos };
            const float step = 0.04f;
            const int maxPoints = 70;
            float time = 0f;
            // At most 2.5 s of flight is drawn, whatever the fuse.
            float span = Mathf.Min(def.FuseTime.Value, 2.5f);
            // 70 points at 0.04 s each covers 2.8 s, so the time cap ends the loop first.
            while (time < span && points.Count < maxPoints)
            {
                // The position steps before the velocity changes, unlike Fly, so the arc is an
                // approximation of the real flight.
                Vector3 next = pos + vel * step;
                vel += gravity * step;
                Vector3 seg = next - pos;
                // Only the sight mask is tested here: the preview stops at scenery and enemies and
                // ignores players.
                if (Physics.Raycast(pos, seg.normalized, out RaycastHit hit, seg.magnitude, Enemies.SightMask, QueryTriggerInteraction.Ignore))
                {
                    points.Add(hit.point);
                    break;
                }
                points.Add(next);
                pos = next;
                time += step;
            }

            arc.enabled = true;
            arc.positionCount = points.Count;
            arc.SetPositions(points.ToArray());
        }
    }

    /// <summary>
    /// "Someone threw / it blew" for the other clients.
    /// </summary>
    public class GrenadeMessage : ModMessage
    {
        internal static void Thrown(int id, string gunId, int anchor, Vector3 p, Vector3 v, Vector3 g)
        {
            // Kind 0 sends 13 values; the receiver needs at least that many, in this order.
            ToOthers(new object[] { 0, id, gunId, anchor, p.x, p.y, p.z, v.x, v.y, v.z, g.x, g.y, g.z });
        }

        internal static void Exploded(int id, int anchor, Vector3 p)
        {
            // Kind 1 sends the position in the anchor's frame, so each client turns it to world
            // space with its own anchor.
            ToOthers(new object[] { 1, id, anchor, p.x, p.y, p.z });
        }

        private static void ToOthers(object[] args)
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }
            Send("VoidGuns", GetIdentifier(typeof(GrenadeMessage)), Photon.Realtime.ReceiverGroup.Others, args, true);
        }

        public override void Handle(object[] a, Photon.Realtime.Player sender)
        {
            // The checks must pass before any index past 5 is read; anything malformed is dropped
            // quietly.
            if (a == null || a.Length < 6 || !(a[0] is int kind) || !(a[1] is int id) || sender == null)
            {
                return;
            }

            if (kind == 0 && a.Length >= 13 && a[2] is string gunId && a[3] is int anchor)
            {
                Grenade.Spawn(id, GunDefs.ById(gunId), anchor,
                    new Vector3(F(a[4]), F(a[5]), F(a[6])), new Vector3(F(a[7]), F(a[8]), F(a[9])),
                    new Vector3(F(a[10]), F(a[11]), F(a[12])), mine: false, thrower: sender.ActorNumber);
            }
            else if (kind == 1 && a[2] is int blastAnchor)
            {
                Grenade.Explode(id, Anchors.ToWorld(blastAnchor, new Vector3(F(a[3]), F(a[4]), F(a[5]))));
            }
        }

        /// <summary>
        /// Any value that is not a float reads as 0.
        /// </summary>
        private static float F(object o) => o is float f ? f : 0f;
    }
}
