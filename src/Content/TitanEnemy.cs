/*
 * Drives one large walking enemy from a loaded skinned model. Build sets up the model, collider,
 * eye, gun bones and beam lines, and measures how fast each gait's feet travel. HostThink advances
 * the timers, grounds the Titan or lets it fall, picks a target, and runs a state machine: Wander,
 * Chase, then either a melee Strike or an Aim windup followed by a Beam sweep, before returning to
 * Chase or Wander. LateUpdate matches the gait animation to the body's speed, plays footsteps and
 * draws the beam. StartBeam, DrawBeam, BeamDirection and DamageInBeam all read the same beamStart
 * time and endpoints that OnBeam stores. Positions and directions are kept in anchor-local space
 * and converted with ToWorld and ToLocal on each use.
 */
using System.Collections;
using System.Collections.Generic;
using CG.Game.Player;
using UnityEngine;
using Random = UnityEngine.Random;

namespace VoidGuns.Content
{
    // Titan: a large walker. Wanders near home and chases players. Up close it
    // strikes; at range it sweeps a twin laser. When it loses the ground it
    // falls toward whatever pulls it until it lands.
    internal sealed class TitanEnemy : Enemy
    {
        /// <summary>
        /// Only Wander and Chase move and check for ground. Aim is the windup before the beam
        /// fires, Beam is the damaging sweep, and Strike is a melee swing that lasts 0.7 seconds.
        /// </summary>
        private enum State { Wander, Chase, Aim, Beam, Strike }

        private EnemyModel model;
        private EnemyAnimator animator;
        private Transform gunL, gunR, eye;
        /// <summary>
        /// Multiplies the model size, collider, eye height, bar height, speeds and melee reach.
        /// Build clamps it to at least 0.3.
        /// </summary>
        private float scale;

        /// <summary>
        /// The Titan's up direction in anchor-local space, so Up follows the anchor as it rotates.
        /// It is set from the spawn rotation, then from the ground normal on the first think, and
        /// it is slerped toward the landing surface while falling.
        /// </summary>
        private Vector3 upLocal = Vector3.up;
        private State state = State.Wander;
        private float stateTime;
        /// <summary>
        /// laserCooldown starts at 3, so no beam fires in the first 3 seconds of thinking.
        /// strikeCooldown starts at 0, so the first strike can come at once.
        /// </summary>
        private float laserCooldown = 3f, strikeCooldown;
        /// <summary>
        /// lostSight counts seconds without line of sight. flinch counts down, and while it is
        /// positive Play is suppressed. It keeps falling below zero, which is how HostOnDamaged
        /// spaces out flinches.
        /// </summary>
        private float lostSight, flinch;
        private bool started;
        private bool struck;
        private Player target;
        private Vector3 heading;
        /// <summary>
        /// Time of the next wander decision, which picks walking or idling, a heading and an idle
        /// clip.
        /// </summary>
        private float nextWander;
        private string idleClip = "Idle";
        private bool walking;
        /// <summary>
        /// curSpeed is the ground speed ramped by Move. nextDamageTick spaces beam damage 0.1
        /// seconds apart.
        /// </summary>
        private float curSpeed, nextDamageTick;

        private bool falling;
        /// <summary>
        /// Carried between EnemyFall.Step calls and zeroed whenever there is no pull.
        /// </summary>
        private Vector3 fallVelocity;
        // Directions kept in anchor-local space.
        private Vector3 pullLocal, landUpLocal;
        /// <summary>
        /// hasPull holds the result of the last EnemyFall.Pull. The three times below throttle the
        /// pull search, the ground check and the gravity lookup.
        /// </summary>
        private bool hasPull;
        private float nextPull, nextGroundCheck, nextGravity;
        /// <summary>
        /// Up direction of nearby gravity, refreshed once a second. A zero vector means no gravity,
        /// and InGravity tests for it.
        /// </summary>
        private Vector3 gravityLocal;

        // Two lasers fired together from the two guns.
        private bool beamOn;
        /// <summary>
        /// Time OnBeam ran. Both the windup and the sweep progress are measured from it.
        /// </summary>
        private float beamStart;
        /// <summary>
        /// Sweep endpoints stored as anchor-local points. The beam direction is derived again from
        /// the current gun centre each time it is needed.
        /// </summary>
        private Vector3 beamFromLocal, beamToLocal;
        private LineRenderer lineL, lineR;
        /// <summary>
        /// Impact sphere, created on first use and not parented to the Titan, so Die and OnDestroy
        /// destroy it explicitly.
        /// </summary>
        private GameObject impact;
        // Shared across every Titan: the firing and the aiming material.
        private static Material beamMaterial, aimMaterial;
        // Foot bones used for step sounds and stride matching.
        private static readonly string[] FootBones = { "Leg_IK.L", "Leg_IK.R" };
        private Transform[] feet;
        /// <summary>
        /// Whether each foot has risen above the lift height since its last step sound.
        /// </summary>
        private bool[] lifted;
        // Smoothed speed of the body in anchor-local space.
        private Vector3 lastLocal;
        /// <summary>
        /// Exponentially smoothed anchor-local speed in metres per second, used for stride
        /// matching.
        /// </summary>
        private float movedSpeed;
        private bool haveLast;
        // What each gait's planted feet travel at scale 1.
        private readonly Dictionary<string, float> clipFootSpeed = new Dictionary<string, float>();
        private Light gunLightL, gunLightR, impactLight;
        /// <summary>
        /// Channel of the charge-up sound. BeamSound stops it when the windup ends.
        /// </summary>
        private FMOD.Channel chargeChannel;

        /// <summary>
        /// Health bar height grows with the model scale.
        /// </summary>
        protected override float BarHeight => 2.75f * scale;
        protected override Vector3 BarUp => Up;

        /// <summary>
        /// Clips in this list loop. Any other clip, such as Attack or Hit, plays once. Both Play
        /// and ApplyAnim use it.
        /// </summary>
        private static bool Loops(string clip) =>
            clip == "Idle" || clip == "Look" || clip == "Walk" || clip == "Run" || clip == "AttackAuto";

        /// <summary>
        /// World up, rebuilt from upLocal through the anchor's rotation each time it is read.
        /// </summary>
        private Vector3 Up => (ToWorld(Quaternion.identity) * upLocal).normalized;
        private Vector3 Position => ToWorld(LocalPosition);

        protected override void Build()
        {
            // The 0.3 floor keeps the collider, speeds and ranges from collapsing toward zero.
            scale = Mathf.Max(0.3f, TitanSettings.Scale.Value);
            // The initial up comes from the spawn rotation, until the first think can read a
            // ground normal.
            upLocal = (LocalRotation * Vector3.up).normalized;
            model = EnemyModel.Load("trilobite");
            animator = model.Build(transform, 0);
            animator.transform.localScale = Vector3.one * scale;
            animator.Play("Idle", loop: true);

            var col = gameObject.AddComponent<BoxCollider>();
            // The box sits slightly behind the origin and grows with scale. At scale 2 it is 4.6 ×
            // 4.8 × 4.8 m, centred 2.6 m up.
            col.center = new Vector3(0f, 1.3f, -0.3f) * scale;
            col.size = new Vector3(2.3f, 2.4f, 2.4f) * scale;

            gunL = FindDeep(animator.transform, "Gun.L");
            gunR = FindDeep(animator.transform, "Gun.R");
            // The sight origin for retargeting and line-of-sight checks, 1.9 m up and 0.4 m
            // forward at scale 1.
            eye = new GameObject("Eye").transform;
            eye.SetParent(transform, false);
            eye.localPosition = new Vector3(0f, 1.9f, 0.4f) * scale;
            heading = transform.forward;

            feet = new Transform[FootBones.Length];
            lifted = new bool[FootBones.Length];
            // FindDeep may return null here. Steps skips any missing foot.
            for (int i = 0; i < FootBones.Length; i++)
                feet[i] = FindDeep(animator.transform, FootBones[i]);
            // Foot speed is measured once per gait in model units. LateUpdate multiplies it by
            // scale.
            foreach (var clip in new[] { "Walk", "Run" })
                clipFootSpeed[clip] = FootSpeed(clip);

            lineL = MakeLine("BeamL");
            lineR = MakeLine("BeamR");
        }

        /// <summary>
        /// Depth-first search that returns the first child named name in pre-order, or null if none
        /// matches.
        /// </summary>
        private static Transform FindDeep(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                var found = FindDeep(child, name);
                if (found != null) return found;
            }
            return null;
        }

        // Speed of a planted foot: average the horizontal travel between
        // consecutive frames where both are within 3 cm of the foot's lowest point.
        private float FootSpeed(string clipName)
        {
            // A missing clip or one with fewer than 3 frames yields 0, and LateUpdate then plays
            // that gait at normal speed.
            if (!model.Clips.TryGetValue(clipName, out var clip) || clip.Frames < 3) return 0f;
            int nBones = model.BoneNames.Length;
            // Index of the root bone. If it is missing, every foot is skipped and the result is 0.
            int rootBone = System.Array.IndexOf(model.BoneNames, "Root");
            float total = 0f;
            int samples = 0;
            foreach (var name in FootBones)
            {
                int bone = System.Array.IndexOf(model.BoneNames, name);
                if (bone < 0 || rootBone < 0) continue;
                // Foot position in the root's space, using the root's scale.
                var pos = new Vector3[clip.Frames];
                float minY = float.MaxValue;
                for (int f = 0; f < clip.Frames; f++)
                {
                    // Clip data is frame-major: the sample for bone b at frame f sits at f *
                    // nBones + b.
                    int i = f * nBones + rootBone, j = f * nBones + bone;
                    // The root's position plus the root's rotation applied to the foot's stored
                    // position, scaled per axis by the root's scale.
                    pos[f] = clip.Positions[i]
                           + clip.Rotations[i] * Vector3.Scale(clip.Scales[i], clip.Positions[j]);
                    minY = Mathf.Min(minY, pos[f].y);
                }
                for (int f = 0; f + 1 < clip.Frames; f++)
                {
                    // A frame pair counts only if both frames are below minY + 0.03. With minY at
                    // 0.01, both heights must be under 0.04.
                    if (pos[f].y >= minY + 0.03f || pos[f + 1].y >= minY + 0.03f) continue;
                    var d = pos[f + 1] - pos[f];
                    // Horizontal distance per frame times frames per second gives metres per
                    // second. For example, 0.02 m at 30 fps is 0.6 m/s.
                    total += new Vector2(d.x, d.z).magnitude * clip.Fps;
                    samples++;
                }
            }
            // The average is taken over the planted samples of both feet together.
            float speed = samples > 0 ? total / samples : 0f;
            Plugin.Log.LogInfo($"Titan {clipName}: planted feet move {speed:0.##} m/s (model scale)");
            return speed;
        }

        /// <summary>
        /// A two-point world-space line, hidden until DrawBeam enables it.
        /// </summary>
        private LineRenderer MakeLine(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.useWorldSpace = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            return line;
        }

        // One cached HDRP unlit material per name, retinted to the current glow
        // colour on every call.
        private static Material Glow(ref Material cache, string name, float intensity, float alpha)
        {
            // The glow colour is read on every call, so a changed setting shows on the next draw.
            var glow = Plugin.EnemyGlowColor.Value;
            if (cache == null)
            {
                cache = new Material(Shader.Find("HDRP/Unlit"));
                cache.name = name;
                // Keeps the cached material from being freed by unused-asset cleanup while the
                // static field still holds it.
                cache.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            cache.SetColor("_UnlitColor", new Color(glow.r, glow.g, glow.b, alpha));
            cache.SetColor("_EmissiveColor", glow * intensity);
            cache.SetFloat("_EmissiveExposureWeight", 0.15f);
            return cache;
        }

        /// <summary>
        /// The base class's LateUpdate runs first. Speed measurement, stride matching, footsteps
        /// and beam drawing follow it.
        /// </summary>
        protected override void LateUpdate()
        {
            base.LateUpdate();
            float dt = Time.deltaTime;
            // A paused frame is skipped, which also avoids dividing by zero below.
            if (dt <= 0f) return;
            // Measured in anchor-local space, so motion of the anchor itself does not count as
            // walking.
            var pos = ToLocal(transform.position);
            if (haveLast)
                movedSpeed = Mathf.Lerp(movedSpeed, (pos - lastLocal).magnitude / dt,
                                        1f - Mathf.Exp(-8f * dt));
            // The first frame only records a position, because there is nothing to compare it with
            // yet.
            haveLast = true;
            lastLocal = pos;
            // Stride-match the gaits to how fast the body moves; other clips
            // play at their own speed.
            string clip = animator.Current;
            // For example, planted feet at 1.0 m/s, scale 2 and a body speed of 3 m/s give a
            // playback speed of 3 / 2 = 1.5, kept between 0.3 and 2.2.
            if ((clip == "Walk" || clip == "Run") && clipFootSpeed.TryGetValue(clip, out float planted) && planted > 0.05f)
                animator.Speed = Mathf.Clamp(movedSpeed / (planted * scale), 0.3f, 2.2f);
            else
                animator.Speed = 1f;
            Steps(clip == "Walk" || clip == "Run");
            DrawBeam();
        }

        private void Steps(bool walking)
        {
            var cam = Camera.main;
            // Step sounds play only while walking and within 40 m of the main camera, compared as
            // squared distances.
            bool near = walking && cam != null && (cam.transform.position - transform.position).sqrMagnitude < 40f * 40f;
            for (int i = 0; i < feet.Length; i++)
            {
                if (feet[i] == null) continue;
                // Foot height in the animator's space, which already undoes the model scale.
                float h = animator.transform.InverseTransformPoint(feet[i].position).y;
                // Hysteresis: a foot must rise above 0.12 and then drop below 0.06 to count as a
                // step, so jitter between those heights never retriggers.
                if (h > 0.12f) lifted[i] = true;
                else if (h < 0.06f && lifted[i])
                {
                    lifted[i] = false;
                    // A foot is re-armed even when no sound plays, so no stale step fires when the
                    // camera comes near.
                    if (near)
                        ShotEffects.PlayAt(ShotEffects.PickVariant("titanstep", 5), feet[i].position,
                            TitanSettings.StepVolume.Value, 40f, Random.Range(0.96f, 1.04f));
                }
            }
        }

        // Laser origin: midway between the two guns.
        private Vector3 GunCenter => gunL != null && gunR != null
            ? (gunL.position + gunR.position) * 0.5f
            : transform.position + Up * 1.6f * scale;

        /// <summary>
        /// t stays 0 through the windup and then rises linearly to 1 over the duration. With a
        /// windup of 1, a duration of 2 and 2 s elapsed, t is 0.5. Both endpoints are measured from
        /// the current gun centre, so the beam moves with the body.
        /// </summary>
        private Vector3 BeamDirection(out float t)
        {
            // Floors on the settings keep the division, and the sweep timing, finite.
            float windup = Mathf.Max(0.05f, TitanSettings.LaserWindup.Value);
            float duration = Mathf.Max(0.1f, TitanSettings.LaserDuration.Value);
            float elapsed = Time.time - beamStart;
            t = Mathf.Clamp01((elapsed - windup) / duration);
            var center = GunCenter;
            Vector3 a = ToWorld(beamFromLocal) - center, b = ToWorld(beamToLocal) - center;
            return Vector3.Slerp(a.normalized, b.normalized, t);
        }

        private bool Firing => beamOn && Time.time - beamStart >= TitanSettings.LaserWindup.Value;

        /// <summary>
        /// Creates the gun and impact lights on first use, then sets their state and flicker every
        /// frame.
        /// </summary>
        private void BeamLights(bool firing, bool hit, Vector3 hitPoint)
        {
            // Hollow colours tint the lights with the enemy glow; otherwise orange.
            var color = Plugin.HollowColors.Value ? Plugin.EnemyGlowColor.Value : new Color(1f, 0.5f, 0.2f);
            // Base intensity; the flicker keeps it between 0.8 and 1.0 of it.
            const float unit = 2700f;
            Light Make(Transform parent, string name)
            {
                var go = new GameObject(name);
                go.transform.parent = parent;
                go.transform.localPosition = Vector3.zero;
                return GlowLight.Add(go, color, 6f * scale, unit);
            }
            // A light is created only for a gun bone that exists.
            if (gunLightL == null && gunL != null) gunLightL = Make(gunL, "BeamLightL");
            if (gunLightR == null && gunR != null) gunLightR = Make(gunR, "BeamLightR");
            if (impactLight == null)
            {
                var go = new GameObject("BeamImpactLight");
                go.transform.SetParent(transform, false);
                // The impact light has a larger range and three times the gun lights' intensity.
                impactLight = GlowLight.Add(go, color, 9f, unit * 3f);
            }
            // A sine at 37 rad/s keeps the flicker between 0.8 and 1.0.
            float level = 0.8f + 0.2f * Mathf.Sin(Time.time * 37f);
            foreach (var source in new[] { gunLightL, gunLightR })
                if (source != null)
                {
                    source.enabled = firing;
                    GlowLight.Set(source, unit * level);
                }
            if (impactLight != null)
            {
                // The impact light shows only while firing and hitting something, but it is moved
                // to the hit point every frame.
                impactLight.enabled = firing && hit;
                impactLight.transform.position = hitPoint;
                GlowLight.Set(impactLight, unit * 3f * level);
            }
        }

        // Drawn on every copy from the shared beam state: a thin aiming line
        // during the windup, then the firing beam sweeping across the target.
        private void DrawBeam()
        {
            // Total beam lifetime is the windup plus the sweep.
            float duration = TitanSettings.LaserWindup.Value + TitanSettings.LaserDuration.Value;
            if (!beamOn || Time.time - beamStart > duration)
            {
                // Clearing beamOn here is what ends the beam, which also makes Firing false from
                // now on.
                beamOn = false;
                lineL.enabled = lineR.enabled = false;
                BeamLights(false, false, transform.position);
                if (impact != null) impact.SetActive(false);
                return;
            }
            var direction = BeamDirection(out float t);
            bool firing = Firing;
            // The beam reaches 1.8 times the trigger range, so it extends past a target that was
            // at most LaserRange away when the beam started.
            float range = TitanSettings.LaserRange.Value * 1.8f;
            var end = GunCenter + direction * range;
            // A hit shortens the beam to the hit point. Otherwise it stops at full range.
            bool hit = QuadShellEnemy.Cast(GunCenter, direction, range, out var beamHit, false);
            if (hit) end = beamHit.point;
            var material = firing
                ? Glow(ref beamMaterial, "VoidGuns_TitanBeam", 29f, 1f)
                : Glow(ref aimMaterial, "VoidGuns_TitanAim", 7.2f, 0.6f);
            BeamLights(firing, hit, end);
            // The firing width pulses between 0.7 and 1.0 of 0.22 × scale, and the end is 30%
            // narrower. The aim line is a fixed 0.025.
            float width = firing ? 0.22f * scale * (0.85f + 0.15f * Mathf.Sin(Time.time * 40f)) : 0.025f;
            // Each gun draws its own line from its muzzle, and both lines meet at the shared end
            // point.
            foreach (var pair in new[] { (lineL, gunL), (lineR, gunR) })
            {
                var line = pair.Item1; var muzzle = pair.Item2;
                if (muzzle == null) { line.enabled = false; continue; }
                line.enabled = true;
                line.sharedMaterial = material;
                line.startWidth = width;
                line.endWidth = width * 0.7f;
                line.SetPosition(0, muzzle.position);
                line.SetPosition(1, end);
            }
            if (firing && hit)
            {
                if (impact == null)
                {
                    impact = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    impact.name = "VoidGuns_TitanBeamImpact";
                    // The collider is removed so the glow sphere does not block the beam's own
                    // casts or other physics.
                    Object.Destroy(impact.GetComponent<Collider>());
                    impact.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                impact.SetActive(true);
                impact.GetComponent<MeshRenderer>().sharedMaterial = Glow(ref beamMaterial, "VoidGuns_TitanBeam", 29f, 1f);
                impact.transform.position = end;
                // Size is re-randomised every frame to between 0.4 and 0.6 times scale, which
                // makes the impact flicker.
                impact.transform.localScale = Vector3.one * 0.5f * scale * (0.8f + 0.4f * Random.value);
                return;
            }
            if (impact != null) impact.SetActive(false);
        }

        /// <summary>
        /// Restarts the beam timing and stores the endpoints. StartBeam calls it before sending the
        /// same endpoints in a message.
        /// </summary>
        public override void OnBeam(Vector3 fromLocal, Vector3 toLocal)
        {
            beamOn = true;
            beamStart = Time.time;
            beamFromLocal = fromLocal;
            beamToLocal = toLocal;
            var center = GunCenter;
            // Without a charge-up sound, the Leap sound plays for the windup length instead.
            if (ShotEffects.HasSound("titanchargeup"))
                ShotEffects.PlayAt("titanchargeup", center, TitanSettings.LaserVolume.Value * 0.75f, 70f, 1f, out chargeChannel);
            else
                QuadShellSounds.Leap(center, TitanSettings.LaserWindup.Value);
            // The coroutine runs on the plugin's object, so it outlives this Titan, and BeamSound
            // checks for destruction after its first wait.
            Plugin.Instance.StartCoroutine(BeamSound());
        }

        // Charge-up until the windup ends, then the beam sound for the sweep.
        private IEnumerator BeamSound()
        {
            yield return new WaitForSeconds(TitanSettings.LaserWindup.Value);
            ShotEffects.StopSoon(chargeChannel, 0.15f);
            // The charge sound is stopped before this check, so it ends even if the Titan died
            // during the windup.
            if (this == null) yield break;
            // The beam sound begins fading 0.3 s before the sweep ends and takes 0.4 s to fade.
            if (ShotEffects.PlayAt("titanbeam", GunCenter, TitanSettings.LaserVolume.Value * 0.75f, 80f, 1f, out var beam))
            {
                yield return new WaitForSeconds(Mathf.Max(0.1f, TitanSettings.LaserDuration.Value - 0.3f));
                ShotEffects.StopSoon(beam, 0.4f);
            }
            else if (!GatlingShot.PlayKeywords(TitanSettings.LaserEvent.Value, GunCenter, 1f,
                         TitanSettings.LaserVolume.Value, TitanSettings.LaserDuration.Value))
            {
                ShotEffects.PlayAt("drone-weapon-fire", GunCenter, TitanSettings.LaserVolume.Value, 80f, 0.6f);
            }
        }

        /// <summary>
        /// IndexOf gives -1 for a clip missing from the manifest, and ApplyAnim ignores -1.
        /// </summary>
        public override int AnimIndex => model.Manifest.clips.IndexOf(animator.Current);

        public override void ApplyAnim(int index)
        {
            if (index < 0 || index >= model.Manifest.clips.Count) return;
            var clip = model.Manifest.clips[index];
            animator.Play(clip, loop: Loops(clip), blend: 0.15f);
        }

        /// <summary>
        /// While flinch is positive, state-driven clips are ignored so the Hit animation can
        /// finish.
        /// </summary>
        private void Play(string clip, float fade = 0.2f)
        {
            if (flinch <= 0f) animator.Play(clip, loop: Loops(clip), blend: fade);
        }

        public override void HostThink(float dt)
        {
            // A zero or negative step is skipped, so the timers and the state machine only advance
            // on real time.
            if (dt <= 0f) return;
            stateTime += dt;
            laserCooldown -= dt;
            strikeCooldown -= dt;
            flinch -= dt;

            if (!started)
            {
                started = true;
                // Spawned on the ground: snap to it and use its normal as up.
                if (QuadShellEnemy.Cast(Position + Up * 1f, -Up, 6f, out var hit, true))
                {
                    // The surface normal is adopted only when it is within about 32° of the
                    // current up.
                    if (Vector3.Dot(hit.normal, Up) > 0.85f)
                        upLocal = Anchors.DirectionToLocal(AnchorId, hit.normal);
                    LocalPosition = ToLocal(hit.point);
                }
                else falling = true;
                // A rate of dt = 1 gives a slerp factor of 1 - e^(-4), about 0.98, so the body
                // nearly snaps upright on its new up.
                Face(transform.forward, 1f);
            }

            if (Time.time >= nextGravity)
            {
                nextGravity = Time.time + 1f;
                gravityLocal = Enemies.GravityUpNear(Position) is Vector3 g
                    ? Anchors.DirectionToLocal(AnchorId, g) : Vector3.zero;
            }

            // Walking states check for ground under the feet four times a second.
            if (!falling && Time.time >= nextGroundCheck
                && (state == State.Wander || state == State.Chase))
            {
                nextGroundCheck = Time.time + 0.25f;
                // A 1 m cast from 0.5 m up finds ground at most 0.5 m below the feet. Finding none
                // starts a fall.
                falling = !QuadShellEnemy.Cast(Position + Up * 0.5f, -Up, 1.0f, out _, InGravity);
            }
            // While falling, sensing and the state machine are skipped entirely.
            if (falling) { Fall(dt); return; }

            // ---- senses ----
            var pos = Position;
            var sight = eye.position;
            float range = TitanSettings.AggroRange.Value;
            // A target is dropped beyond twice the aggro range, as far as HostOnDamaged searches,
            // wider than the pickup range, so it isn't dropped and re-picked at the edge.
            if (target != null && (target.IsDead || (Enemies.Chest(target) - pos).sqrMagnitude > range * range * 4f))
                target = null;
            target = Enemies.Retarget(this, sight, range, target);
            bool seen = target != null && Enemies.InSight(sight, target, this);
            lostSight = seen ? 0f : lostSight + dt;
            // Losing sight for more than 6 s drops the target, but never mid-beam, so a sweep
            // always completes.
            if (target != null && lostSight > 6f && state != State.Beam) target = null;

            // ---- brain ----
            float speed = TitanSettings.Speed.Value * scale / 1.3f;
            // With no wanted speed, Move decelerates toward a stop.
            float want = 0f;
            var toward = heading;
            switch (state)
            {
                case State.Wander:
                {
                    if (target != null) { Enter(State.Chase); break; }
                    if (Time.time >= nextWander)
                    {
                        // An idle Titan always starts walking, and a walking one keeps walking
                        // with 30% chance.
                        walking = !walking || Random.value < 0.3f;
                        nextWander = Time.time + (walking ? Random.Range(3f, 5f) : Random.Range(2f, 4f));
                        var turn = Vector3.ProjectOnPlane(Random.onUnitSphere, Up);
                        var back = Vector3.ProjectOnPlane(ToWorld(Home) - pos, Up);
                        // Beyond 8 m from home, the heading points home with up to 0.4 of random
                        // jitter. Otherwise it is random on the surface plane.
                        heading = (back.magnitude > 8f ? back.normalized + turn * 0.4f : turn).normalized;
                        idleClip = Random.value < 0.4f ? "Look" : "Idle";
                    }
                    if (walking) { want = speed * 0.5f; toward = heading; }
                    break;
                }
                case State.Chase:
                {
                    if (target == null) { Enter(State.Wander); break; }
                    var aim = Enemies.Chest(target);
                    float flat = Vector3.ProjectOnPlane(aim - pos, Up).magnitude;
                    // Within melee reach it stops, turns toward the target, and strikes when the
                    // cooldown allows.
                    if (flat < TitanSettings.MeleeRange.Value * scale / 1.3f)
                    {
                        Face(aim - pos, dt * 2f);
                        if (strikeCooldown <= 0f)
                        {
                            struck = false;
                            animator.Play("Attack", false, 0.08f, true);
                            Enter(State.Strike);
                        }
                    }
                    else if (seen && laserCooldown <= 0f && flat <= TitanSettings.LaserRange.Value)
                    {
                        StartBeam(aim);
                    }
                    else
                    {
                        // The Titan moves at full speed while the laser is far from ready or the
                        // target is hidden. Otherwise it creeps at 35%, waiting for a shot.
                        want = laserCooldown > 1.5f || !seen ? speed : speed * 0.35f;
                        toward = aim - pos;
                    }
                    break;
                }
                case State.Aim:
                case State.Beam:
                {
                    Face(BeamDirection(out float sweep), dt * 3f);
                    // The switch to Beam happens on the first think after the windup ends.
                    if (state == State.Aim && Firing)
                    {
                        Enter(State.Beam);
                        animator.Play("AttackAuto", true, 0.1f, true);
                    }
                    if (state == State.Beam)
                    {
                        // Every 0.1 s it deals 0.1 s worth of damage, so LaserDamage is a
                        // per-second rate.
                        if (Time.time >= nextDamageTick)
                        {
                            nextDamageTick = Time.time + 0.1f;
                            DamageInBeam(0.1f);
                        }
                        if (sweep >= 1f)
                        {
                            // The next beam comes after the set cooldown, jittered by ±1.5 s.
                            laserCooldown = TitanSettings.LaserCooldown.Value + Random.Range(-1.5f, 1.5f);
                            Enter(target != null ? State.Chase : State.Wander);
                        }
                    }
                    break;
                }
                case State.Strike:
                    if (target != null)
                    {
                        Face(Enemies.Chest(target) - pos, dt * 2f);
                        // The blow lands once, 0.3 s into the swing.
                        if (!struck && stateTime >= 0.3f)
                        {
                            struck = true;
                            // An extra 0.8 m of leeway means a player stepping back slightly
                            // during the swing is still hit.
                            if (Vector3.ProjectOnPlane(Enemies.Chest(target) - pos, Up).magnitude
                                    < TitanSettings.MeleeRange.Value * scale / 1.3f + 0.8f)
                            {
                                Enemies.HostDamagePlayer(target, TitanSettings.MeleeDamage.Value, Enemies.Chest(target),
                                    (Enemies.Chest(target) - pos).normalized);
                                ShotEffects.PlayAt("impact-hull-metal-1", Enemies.Chest(target), 1.4f, 40f, 0.7f);
                            }
                        }
                    }
                    // After 0.7 s the swing ends, and the next strike waits 2 s.
                    if (stateTime >= 0.7f)
                    {
                        strikeCooldown = 2f;
                        Enter(target != null ? State.Chase : State.Wander);
                    }
                    break;
            }
            // Aim, Beam and Strike stand still and reset curSpeed, so walking resumes from rest.
            if (state == State.Wander || state == State.Chase) Move(toward, want, dt, speed);
            else curSpeed = 0f;
        }

        /// <summary>
        /// Resets stateTime, which Strike uses to time its hit and its end.
        /// </summary>
        private void Enter(State next) { state = next; stateTime = 0f; }

        private bool InGravity => gravityLocal != Vector3.zero;

        /// <summary>
        /// Converts an anchor-local direction to a normalized world direction.
        /// </summary>
        private Vector3 World(Vector3 local) => (ToWorld(Quaternion.identity) * local).normalized;

        // Airborne: twice a second look for what pulls the Titan. Without a pull
        // it hovers in place; otherwise it turns its up toward the landing
        // surface and falls until it lands.
        private void Fall(float dt)
        {
            curSpeed = 0f;
            var pos = Position;
            if (Time.time >= nextPull)
            {
                nextPull = Time.time + 0.5f;
                // Passes the gravity up when in gravity. Otherwise null lets EnemyFall.Pull choose
                // what pulls the Titan.
                hasPull = EnemyFall.Pull(pos, InGravity ? World(gravityLocal) : (Vector3?)null,
                    out var pull, out var landUp);
                pullLocal = Anchors.DirectionToLocal(AnchorId, pull);
                landUpLocal = Anchors.DirectionToLocal(AnchorId, landUp);
            }
            Play("Idle", 0.2f);
            // With no pull, the Titan hovers in place and keeps no momentum.
            if (!hasPull) { fallVelocity = Vector3.zero; return; }
            // Up turns toward the landing surface's up at the rate 1 - e^(-4dt) per frame.
            upLocal = Vector3.Slerp(upLocal, landUpLocal, 1f - Mathf.Exp(-4f * dt)).normalized;
            var up = Up;
            // Forward is projected onto the new up so the rotation stays upright. A degenerate
            // forward leaves the rotation unchanged.
            var fwd = Vector3.ProjectOnPlane(ToWorld(LocalRotation) * Vector3.forward, up);
            if (fwd.sqrMagnitude > 1e-4f) LocalRotation = ToLocal(Quaternion.LookRotation(fwd.normalized, up));

            // Step returns true on touchdown and gives the surface it hit.
            if (EnemyFall.Step(this, ref fallVelocity, World(pullLocal), dt, InGravity, out var hit))
            {
                falling = false;
                // In gravity, the landed up follows the gravity-aligned landing up. Otherwise it
                // follows the struck surface's normal.
                upLocal = InGravity ? landUpLocal : Anchors.DirectionToLocal(AnchorId, hit.normal);
                var landedUp = Up;
                var landedFwd = Vector3.ProjectOnPlane(ToWorld(LocalRotation) * Vector3.forward, landedUp);
                LocalRotation = ToLocal(Quaternion.LookRotation(
                    landedFwd.sqrMagnitude > 1e-4f ? landedFwd.normalized : Vector3.ProjectOnPlane(Random.onUnitSphere, landedUp).normalized, landedUp));
                ShotEffects.PlayAt(ShotEffects.PickVariant("titanstep", 5), Position,
                    TitanSettings.StepVolume.Value * 1.5f, 40f, 0.85f);
            }
        }

        // The beam sweeps between two points either side of the target,
        // starting from a random side.
        private void StartBeam(Vector3 chest)
        {
            var center = GunCenter;
            var toTarget = chest - center;
            float half = TitanSettings.LaserSweep.Value * 0.5f;
            float side = Random.value < 0.5f ? 1f : -1f;
            // Both ends rotate the line to the target about Up. With a LaserSweep of 40, the sweep
            // runs from -20° to +20°, or the reverse when side is -1.
            var from = Quaternion.AngleAxis(-half * side, Up) * toTarget;
            var to = Quaternion.AngleAxis(half * side, Up) * toTarget;
            // The endpoints are stored as anchor-local points from the gun centre, so
            // BeamDirection can rebuild directions from the centre's current position.
            var fromLocal = ToLocal(center + from);
            var toLocal = ToLocal(center + to);
            OnBeam(fromLocal, toLocal);
            EnemyMessage.Send(EnemyMessage.Op.Beam, Id, Kind, fromLocal, Quaternion.identity, true, toLocal.x, toLocal.y, toLocal.z, AnchorId);
            // Zero lets the first Beam tick damage at once.
            nextDamageTick = 0f;
            Enter(State.Aim);
            Play("Look", 0.15f);
        }

        // Players whose body segment passes close to either gun's beam take
        // damage for this tick.
        private void DamageInBeam(float seconds)
        {
            // Recomputes the same end point as DrawBeam, so damage matches the drawn beam.
            var direction = BeamDirection(out _);
            float range = TitanSettings.LaserRange.Value * 1.8f;
            var end = GunCenter + direction * range;
            if (QuadShellEnemy.Cast(GunCenter, direction, range, out var beamHit, false)) end = beamHit.point;
            // The hit radius grows with scale. At scale 1 it is 0.7 m.
            float radius = 0.35f * scale + 0.35f;
            foreach (var player in Enemies.Players)
            {
                if (player == null || player.IsDead) continue;
                var tf = player.transform;
                // A player's body is the segment from 0.2 m to 1.75 m along that player's up.
                Vector3 a = tf.position + tf.up * 0.2f, b = tf.position + tf.up * 1.75f;
                bool hit = false;
                foreach (var gun in new[] { gunL, gunR })
                    if (gun != null && SegmentDistance(gun.position, end, a, b) < radius)
                        hit = true;
                // A player inside both guns' beams is still damaged once per tick.
                if (hit) Enemies.HostDamagePlayer(player, TitanSettings.LaserDamage.Value * seconds,
                    Enemies.Chest(player), direction);
            }
        }

        /// <summary>
        /// Shortest distance between segments p1-q1 and p2-q2. It finds the closest parameters s
        /// and t, each clamped to [0, 1].
        /// </summary>
        internal static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            var d1 = q1 - p1; var d2 = q2 - p2; var r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            // If both segments are points, the result is the plain distance between them.
            if (a < 1e-6f && e < 1e-6f) return r.magnitude;
            float s, t;
            // If only the first segment is a point, t is found by projecting it onto the second
            // segment.
            if (a < 1e-6f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                // If only the second segment is a point, s is found by projecting it onto the
                // first segment.
                if (e < 1e-6f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    // Parallel segments make denom zero, so s is fixed at 0 and t is solved from
                    // it.
                    s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    // When t falls outside the second segment, it is clamped and s is solved again
                    // for that end.
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            return (p1 + d1 * s - (p2 + d2 * t)).magnitude;
        }

        private void Move(Vector3 toward, float wantSpeed, float dt, float run)
        {
            var up = Up;
            var want = Vector3.ProjectOnPlane(toward, up);
            var fwd = Vector3.ProjectOnPlane(ToWorld(LocalRotation) * Vector3.forward, up).normalized;
            if (wantSpeed > 0f && want.sqrMagnitude > 1e-4f)
            {
                want.Normalize();
                // Turning slows from 90°/s at rest to 60°/s at run speed.
                float turnRate = Mathf.Lerp(90f, 60f, curSpeed / Mathf.Max(0.1f, run));
                fwd = Vector3.RotateTowards(fwd, want, turnRate * Mathf.Deg2Rad * dt, 0f).normalized;
                // Slow down while turning sharply.
                wantSpeed *= Mathf.Lerp(1f, 0.25f, Mathf.InverseLerp(30f, 120f, Vector3.Angle(fwd, want)));
            }
            else wantSpeed = 0f;
            // Acceleration is 2.5 m/s² and braking is 4 m/s².
            curSpeed = Mathf.MoveTowards(curSpeed, wantSpeed, (wantSpeed > curSpeed ? 2.5f : 4f) * dt);
            LocalRotation = ToLocal(Quaternion.LookRotation(fwd, up));
            // The idle clip plays below 12% of run speed, Walk below 65%, and Run above that.
            Play(curSpeed < 0.12f * run ? idleClip : curSpeed < 0.65f * run ? "Walk" : "Run", 0.2f);
            if (curSpeed < 0.01f) return;

            var pos = Position;
            float advance = curSpeed * dt;
            // Probe for walls at knee and body height, scaled with the Titan.
            var step = fwd;
            if (QuadShellEnemy.Cast(pos + 0.6f * scale * up, step, advance + 1.3f * scale, out var wall, true)
                || QuadShellEnemy.Cast(pos + 1.6f * scale * up, step, advance + 1.3f * scale, out wall, true))
            {
                var slid = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(step, wall.normal), up);
                // Under about 0.22 m of slide means a near head-on wall. The Titan stops and turns
                // its heading to the reflection.
                if (slid.sqrMagnitude < 0.05f)
                {
                    heading = Vector3.ProjectOnPlane(Vector3.Reflect(step, wall.normal), up).normalized;
                    curSpeed = 0f;
                    return;
                }
                step = slid.normalized;
            }
            // The next position is accepted only if ground lies below it, the floor is within
            // about 45° of up, and containment allows the move.
            if (QuadShellEnemy.Cast(pos + step * advance + 0.6f * up, -up, 1.2f, out var floor, true)
                && Vector3.Dot(floor.normal, up) > 0.7f
                && !Containment.Blocks(pos, floor.point))
            {
                LocalPosition = ToLocal(floor.point);
                return;
            }
            // Without valid floor ahead the Titan stops and faces its heading backwards. Chase
            // recomputes its direction on the next think.
            heading = -step;
            curSpeed = 0f;
        }

        /// <summary>
        /// The dt argument sets the blend rate 1 - e^(-4dt), so callers pass dt * 2 or dt * 3 to
        /// turn faster.
        /// </summary>
        private void Face(Vector3 direction, float dt)
        {
            var up = Up;
            var dir = Vector3.ProjectOnPlane(direction, up);
            if (dir.sqrMagnitude < 1e-4f) return;
            LocalRotation = Quaternion.Slerp(LocalRotation, ToLocal(Quaternion.LookRotation(dir, up)),
                1f - Mathf.Exp(-4f * dt));
        }

        public override void HostOnDamaged()
        {
            // Flinch only while walking, and not more often than every 2.3 seconds.
            if ((state == State.Wander || state == State.Chase) && flinch < -2f)
            {
                flinch = 0.3f;
                animator.Play("Hit", false, 0.05f, true);
            }
            // A damaged Titan with no target picks the nearest player within twice the aggro
            // range.
            if (target == null) target = Enemies.NearestPlayer(Position, TitanSettings.AggroRange.Value * 2f, false, this);
        }

        /// <summary>
        /// The hit flash swells the model by 3%.
        /// </summary>
        protected override void OnFlash(bool on) =>
            animator.transform.localScale = Vector3.one * scale * (on ? 1.03f : 1f);

        public override void Die()
        {
            // The impact sphere is not a child of this object, so it is destroyed separately.
            if (impact != null) Object.Destroy(impact);
            var center = transform.position + Up * 1.3f * scale;
            ShotEffects.Burst(center, Enemies.DeathColor);
            ShotEffects.Burst(center + Up * 0.8f * scale, Enemies.DeathColor);
            Object.Destroy(gameObject);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The impact sphere is also destroyed here, for when the Titan is removed without Die.
            if (impact != null) Object.Destroy(impact);
        }
    }
}
