/*
 * Drives one mecha enemy: it builds the model, collider, eye, muzzle flash and booster flames once
 * in Build, then runs the AI on the host in HostThink and the presentation on every client in
 * LateUpdate and AfterPose. HostThink runs a state machine (wander, chase, shoot, vent, bash,
 * dash, fly, fall) that moves the body by raycast steps and picks clips. Clients mirror those
 * clips through AnimIndex and ApplyAnim. LateUpdate derives walk-cycle speed, sounds, flames and
 * flash visibility from whichever clip is current, so host and clients share the same visual path.
 * Die stops thinking, tips the body over and removes it after a delay.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Rendering;
using CG.Game.Player;

namespace VoidGuns.Content
{
    /// <summary>
    /// The void trooper: a walking mecha that shoots bursts, vents between magazines, bashes up close,
    /// dashes on its boosters and flies after players it can't walk to.
    /// </summary>
    internal sealed class TrooperEnemy : Enemy
    {
        // The muzzle, in the right hand bone's space.
        static readonly Vector3 MuzzleOffset = new Vector3(0.1313f, 0.1296f, -1.1025f);
        /// <summary>
        /// Booster nozzle positions in the torso bone's space, mirrored across x for the two
        /// thrusters; Build falls back to fixed body-space points when the torso bone is missing.
        /// </summary>
        static readonly Vector3[] NozzleOffsets = { new Vector3(-0.1353f, -0.6562f, 0.4297f), new Vector3(0.1353f, -0.6562f, 0.4297f) };

        /// <summary>
        /// Loaded in Build and read by FootSpeed, AnimIndex and ApplyAnim, so Build must run before
        /// any of them.
        /// </summary>
        private EnemyModel model;
        private EnemyAnimator animator;
        private Transform eye, muzzle, torso;
        private Transform[] nozzles;
        private LineRenderer[] flames;
        private GameObject flash;
        /// <summary>
        /// Time at which LateUpdate hides the muzzle flash again.
        /// </summary>
        private float flashUntil;
        /// <summary>
        /// Uniform model size multiplier, at least 0.3; every distance that depends on body size
        /// (collider, dash lengths, melee reach, cast heights) is multiplied by it.
        /// </summary>
        private float scale;

        /// <summary>
        /// The trooper's up direction kept in the frame that ToWorld converts from, so it can be
        /// tilted to the ground or gravity and then turned back into a world vector by Up.
        /// </summary>
        Vector3 upLocal = Vector3.up;
        private Vector3 Up { get { return (ToWorld(Quaternion.identity) * upLocal).normalized; } }
        /// <summary>
        /// World position derived from LocalPosition; movement code writes LocalPosition through
        /// ToLocal and reads this back.
        /// </summary>
        private Vector3 Position { get { return ToWorld(LocalPosition); } }

        /// <summary>
        /// The AI states; only Wander and Chase hand movement to Move, while the others move the
        /// body themselves or stand still.
        /// </summary>
        private enum State { Wander, Chase, Shoot, Vent, Bash, Dash, Fly, Fall }
        State state = State.Wander;
        /// <summary>
        /// Seconds since the last Enter, used by every state for its timing windows.
        /// </summary>
        float stateTime;
        /// <summary>
        /// False until the first HostThink, which settles the body onto the ground.
        /// </summary>
        bool started;

        Player target;
        /// <summary>
        /// Seconds without sight of the target; reset to zero on each sighted tick.
        /// </summary>
        float lostSight;
        /// <summary>
        /// Where the target was last seen, stored through ToLocal and turned back with ToWorld when
        /// Chase walks toward it.
        /// </summary>
        Vector3 lastSeenLocal;

        /// <summary>
        /// advanceUntil blocks Chase from switching to Shoot while it closes in; nextAdvance is the
        /// earliest time Shoot may break off to advance.
        /// </summary>
        float advanceUntil, nextAdvance;

        /// <summary>
        /// The wander or prowl bearing, refreshed by OpenHeading and reflected by Move when every
        /// way ahead is blocked.
        /// </summary>
        Vector3 heading;
        float nextWander;
        bool walking;
        /// <summary>
        /// Current walking speed, eased toward the wanted speed by Move and zeroed whenever a state
        /// other than Wander or Chase owns movement.
        /// </summary>
        float curSpeed;
        float dashCooldown;
        float chargeCooldown;

        /// <summary>
        /// The active dash, set by StartDash: a flat direction, the total distance and the time to
        /// cover it.
        /// </summary>
        Vector3 dashDirection;
        float dashDistance, dashTime;

        /// <summary>
        /// Rounds left in the magazine; ammo ends a magazine and triggers a vent, burstLeft only
        /// spaces the shots within it.
        /// </summary>
        int ammo;
        int burstLeft;
        float nextShot;
        float meleeCooldown;
        /// <summary>
        /// Set once the bash strike has been resolved, so a bash deals damage at most once.
        /// </summary>
        bool bashed;
        const float MeleeRange = 2.5f;

        bool dying;
        float dyingTime;
        /// <summary>
        /// True while the boosters carry it; it also adds 100 to AnimIndex so clients show the
        /// flames.
        /// </summary>
        bool flying;
        Vector3 flyVelocity;  // local space
        Vector3 fallVelocity; // local space
        Vector3 pullLocal;    // local space
        /// <summary>
        /// Up direction of the ground the fall is heading toward, blended into upLocal while
        /// falling and applied on landing.
        /// </summary>
        Vector3 landUpLocal;  // the ground's up where we came down, local
        bool hasPull;
        /// <summary>
        /// Throttles for the fall pull query and the grounded check, both compared against
        /// Time.time.
        /// </summary>
        float nextPull;
        float nextGroundCheck;

        float nextGravity;
        float nextFlyCheck;
        /// <summary>
        /// Gravity's up direction near the trooper, local, refreshed once a second; Vector3.zero
        /// means no gravity field was found.
        /// </summary>
        Vector3 gravityLocal;
        /// <summary>
        /// Clip names in the model's manifest; Walk is the only looping clip and Crouch doubles as
        /// the vent and death pose.
        /// </summary>
        const string Idle = "Idle Pose", Walk = "Walk_Forward", Aim = "GunPose", Crouch = "Crouch";

        /// <summary>
        /// Loops controls whether Play and ApplyAnim start a clip looping.
        /// </summary>
        static bool Loops(string clip) { return clip == Walk; }
        /// <summary>
        /// Any clip whose name starts with the boost prefix counts as a booster clip for flames and
        /// sounds.
        /// </summary>
        static bool Boosting(string clip) { return clip != null && clip.StartsWith("Boost_"); }

        // Shared glow materials for the muzzle flash and the booster flames.
        static Material flashMaterial;
        /// <summary>
        /// Created on first use by Glow and then shared by every trooper, with its colours
        /// rewritten on each call.
        /// </summary>
        static Material flameMaterial;

        /// <summary>
        /// Health bar placement for the base class: 2.5 units above the feet at scale 1, along the
        /// trooper's own up.
        /// </summary>
        protected override float BarHeight { get { return 2.5f * scale; } }
        protected override Vector3 BarUp { get { return Up; } }

        /// <summary>
        /// Bone names searched for both the step sounds and the foot-speed measurement.
        /// </summary>
        static readonly string[] FootBones = { "Feet.L", "Feet.R" };

        Transform[] feet;
        /// <summary>
        /// Per-foot flag set when the foot rises clear of the ground, so a step sound plays only
        /// once per landing.
        /// </summary>
        bool[] lifted;
        /// <summary>
        /// Planted-foot speed of the walk clip in model units, measured once in Build; zero when it
        /// can't be measured.
        /// </summary>
        float walkFootSpeed;
        Vector3 lastLocal;
        /// <summary>
        /// Smoothed actual body speed per second in the local frame; haveLast skips the first
        /// frame, where no previous position exists.
        /// </summary>
        float movedSpeed;
        bool haveLast;

        protected override void Build()
        {
            // Both settings are clamped here, so a zero or negative configured scale still gives
            // 0.3 and a zero magazine still holds one round.
            scale = Mathf.Max(0.3f, TrooperSettings.Scale.Value);
            // The starting up axis comes from the spawn rotation, so a trooper placed on a tilted
            // surface stands along that tilt.
            upLocal = (LocalRotation * Vector3.up).normalized;
            ammo = Mathf.Max(1, TrooperSettings.Magazine.Value);
            model = EnemyModel.Load("mecha");
            // The animator is registered for AfterPose, which lets the torso pitch be layered on
            // top of each sampled pose.
            animator = model.Build(transform, 0);
            animator.transform.localScale = Vector3.one * scale;
            animator.AfterPose = AfterPose;

            // A capsule 2.2 units tall centred at 1.1 spans from the feet to the head, all
            // multiplied by scale.
            var collider = gameObject.AddComponent<CapsuleCollider>();
            collider.center = new Vector3(0f, 1.1f, 0f) * scale;
            collider.height = 2.2f * scale;
            collider.radius = 0.5f * scale;

            eye = new GameObject("Eye").transform;
            eye.SetParent(transform, false);
            // Eye height is the source of sight checks, voice sounds and the aim angle.
            eye.localPosition = new Vector3(0f, 1.95f, 0.15f) * scale;

            heading = transform.forward;
            feet = new Transform[FootBones.Length];
            lifted = new bool[FootBones.Length];
            // Any foot bone not found stays null, and Steps skips it.
            for (int i = 0; i < FootBones.Length; i++) feet[i] = FindDeep(animator.transform, FootBones[i]);
            // Measured before any scaling, so LateUpdate multiplies it by scale before comparing
            // it with real movement.
            walkFootSpeed = FootSpeed(Walk);
            torso = FindDeep(animator.transform, "Torso");

            // The gun is out-of-line with the chest, so the muzzle comes off the hand bone.
            var handR = FindDeep(animator.transform, "Hands.R");
            muzzle = new GameObject("Muzzle").transform;
            // Without a hand bone the muzzle sits on the eye, at the eye's position.
            muzzle.SetParent(handR != null ? handR : eye, false);
            muzzle.localPosition = handR != null ? MuzzleOffset : Vector3.zero;

            // The flash is a small sphere whose collider is destroyed so it never takes part in
            // physics or hit casts.
            flash = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(flash.GetComponent<Collider>());
            flash.name = "MuzzleFlash";
            flash.transform.SetParent(muzzle, false);
            flash.transform.localScale = Vector3.one * 0.18f;
            flash.GetComponent<MeshRenderer>().sharedMaterial = Glow(ref flashMaterial, "VoidGuns_TrooperFlash", 27f, 1f);
            // Light colour follows the same rule as Glow: the configured glow colour when
            // HollowColors is on, otherwise a fixed green.
            GlowLight.Add(flash, Plugin.HollowColors.Value ? Plugin.EnemyGlowColor.Value : new Color(0.3f, 1f, 0.35f), 5f * scale, 2250f);
            flash.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            // Kept inactive until OnFire shows it for a moment.
            flash.SetActive(false);

            nozzles = new Transform[NozzleOffsets.Length];
            flames = new LineRenderer[NozzleOffsets.Length];
            for (int i = 0; i < nozzles.Length; i++)
            {
                nozzles[i] = new GameObject("Nozzle" + i).transform;
                nozzles[i].SetParent(torso != null ? torso : transform, false);
                // Fallback nozzle positions sit at chest height on the back of the root when there
                // is no torso bone.
                nozzles[i].localPosition = torso != null ? NozzleOffsets[i] : new Vector3(i == 0 ? -0.14f : 0.14f, 1.15f, -0.7f);
                flames[i] = nozzles[i].gameObject.AddComponent<LineRenderer>();
                flames[i].positionCount = 2;
                // World-space points, because Flames writes both ends in world coordinates each
                // frame.
                flames[i].useWorldSpace = true;
                flames[i].sharedMaterial = Glow(ref flameMaterial, "VoidGuns_TrooperFlame", 18f, 1f);
                flames[i].shadowCastingMode = ShadowCastingMode.Off;
                flames[i].receiveShadows = false;
                flames[i].enabled = false;
            }

            // Starts in the idle pose so a clip is current before the first LateUpdate reads it.
            animator.Play(Idle, false, 0f, false);
        }

        static Material Glow(ref Material cache, string name, float intensity, float alpha)
        {
            // The colour is recomputed on every call, so a change to the colour settings shows up
            // the next time any trooper builds.
            Color glow = Plugin.HollowColors.Value ? Plugin.EnemyGlowColor.Value : new Color(0.3f, 1f, 0.35f);
            if (cache == null)
            {
                // Created only once per cache slot; DontUnloadUnusedAsset keeps the shared
                // material from being unloaded when unused.
                cache = new Material(Shader.Find("HDRP/Unlit")) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            }
            cache.SetColor("_UnlitColor", new Color(glow.r, glow.g, glow.b, alpha));
            // Emission is the glow colour scaled by intensity, which is 27 for the flash and 18
            // for the flames.
            cache.SetColor("_EmissiveColor", glow * intensity);
            cache.SetFloat("_EmissiveExposureWeight", 0.15f);
            return cache;
        }

        /// <summary>
        /// Depth-first search below parent; returns the first match in child order, or null if no
        /// descendant has the name.
        /// </summary>
        static Transform FindDeep(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                Transform found = FindDeep(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// How fast the feet move across the ground while planted during a clip, in the model's own units.
        /// </summary>
        float FootSpeed(string clipName)
        {
            EnemyClip clip;
            // Needs at least three frames; a missing clip or a shorter one gives 0, which turns
            // off walk-speed matching in LateUpdate.
            if (!model.Clips.TryGetValue(clipName, out clip) || clip.Frames < 3) return 0f;
            int bones = model.BoneNames.Length;
            float sum = 0f;
            int count = 0;
            foreach (string bone in FootBones)
            {
                // Any foot bone absent from the model's bone list is skipped and adds nothing to
                // the average.
                int b = Array.IndexOf(model.BoneNames, bone);
                if (b < 0) continue;
                var footPositions = new Vector3[clip.Frames];
                float floor = float.MaxValue;
                // Frame data is laid out as frame times bone count plus bone index, which is what
                // k computes below.
                for (int f = 0; f < clip.Frames; f++)
                {
                    // Through the parent chain, so the foot is in the model's frame.
                    var m = Matrix4x4.identity;
                    // Walks from the foot up to the root through Parents, left-multiplying each
                    // local transform so m ends up mapping foot space into model space.
                    for (int i = b; i >= 0; i = model.Parents[i])
                    {
                        int k = f * bones + i;
                        m = Matrix4x4.TRS(clip.Positions[k], clip.Rotations[k], clip.Scales[k]) * m;
                    }
                    footPositions[f] = m.MultiplyPoint3x4(Vector3.zero);
                    floor = Mathf.Min(floor, footPositions[f].y);
                }
                // Only pairs where both frames sit within 0.02 of the lowest foot height count, so
                // the swing phase is ignored.
                for (int f = 0; f + 1 < clip.Frames; f++)
                {
                    if (footPositions[f].y >= floor + 0.02f || footPositions[f + 1].y >= floor + 0.02f) continue;
                    Vector3 d = footPositions[f + 1] - footPositions[f];
                    // Horizontal travel per frame times frames per second; a planted foot moving
                    // 0.02 units per frame at 30 fps gives 0.6 units per second.
                    sum += new Vector2(d.x, d.z).magnitude * clip.Fps;
                    count++;
                }
            }
            // Average over all counted pairs from both feet; 0 when no planted pairs were found.
            float speed = count > 0 ? sum / count : 0f;
            Plugin.Log.LogInfo(string.Format("Trooper {0}: planted feet move {1:0.##} m/s (model scale)", clipName, speed));
            return speed;
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
            Voice();
            float dt = Time.deltaTime;
            // A zero delta, as on a paused frame, would divide by zero in the speed estimate
            // below.
            if (dt <= 0) return;

            // How fast the body is really moving, which is what drives the walk cycle's speed.
            Vector3 local = ToLocal(transform.position);
            // Exponential smoothing whose weight depends on dt, so the estimate settles at the
            // same rate regardless of frame rate.
            if (haveLast) movedSpeed = Mathf.Lerp(movedSpeed, (local - lastLocal).magnitude / dt, 1f - Mathf.Exp(-8f * dt));
            haveLast = true;
            lastLocal = local;

            string clip = animator.Current;
            // Plays the walk so the feet keep pace with the body: with a foot speed of 1, scale
            // 1.5 and a real speed of 3, the clip runs at 2; it is clamped to 0.4 through 2.4 and
            // other clips run at 1.
            animator.Speed = clip == Walk && walkFootSpeed > 0.05f ? Mathf.Clamp(movedSpeed / (walkFootSpeed * scale), 0.4f, 2.4f) : 1f;
            // Compares against the clip seen last frame, so OnClipChanged fires once per change
            // whether the host or a client chose the clip.
            if (clip != lastClip)
            {
                OnClipChanged(lastClip, clip);
                lastClip = clip;
            }
            if (clip == Idle || clip == Walk)
            {
                // After 10 seconds spent only idling or walking, the next aim or boost plays the
                // spotted growl again.
                if (Time.time - calmSince > 10f) alerted = false;
            }
            else
            {
                calmSince = Time.time;
            }
            // Step sounds and flames follow the clip and flying flag only, which ApplyAnim also
            // sets on clients.
            Steps(clip == Walk && !dying);
            Flames((Boosting(clip) || flying) && !dying);
            // Hides the flash once its 0.05 second window from OnFire has passed.
            if (flash.activeSelf && Time.time >= flashUntil) flash.SetActive(false);
        }

        string lastClip;
        bool alerted;
        bool announced;
        float nextNoise;
        float calmSince;

        /// <summary>
        /// The introduction when the trooper wakes, then low noises at random intervals while the camera
        /// is near, played from the eye; disabled by a zero interval.
        /// </summary>
        void Voice()
        {
            if (dying || eye == null) return;
            // The first call only plays the spawn sound and schedules the first noise; it never
            // plays a noise on the same frame.
            if (!announced)
            {
                announced = true;
                ShotEffects.PlayAt("trooperspawn", eye.position, TrooperSettings.VoiceVolume.Value, 40f, 1f);
                nextNoise = Time.time + NoiseGap();
                return;
            }
            // A zero or negative interval turns noises off; the spawn sound still plays.
            if (TrooperSettings.NoiseInterval.Value <= 0f || Time.time < nextNoise) return;
            nextNoise = Time.time + NoiseGap();
            Camera cam = Camera.main;
            // The timer restarts even when the camera is 30 or more units away, so a distant
            // trooper stays quiet until its next scheduled noise.
            if (cam == null || (cam.transform.position - eye.position).sqrMagnitude >= 30f * 30f) return;
            ShotEffects.PlayAt("troopernoise", eye.position, TrooperSettings.VoiceVolume.Value * 0.85f, 30f, UnityEngine.Random.Range(0.94f, 1.06f));
        }

        static float NoiseGap()
        {
            float mean = Mathf.Max(1f, TrooperSettings.NoiseInterval.Value);
            // Spread of 40 percent either side of the mean; with an interval of 10 the gap is
            // between 6 and 14 seconds, and the mean never drops below 1.
            return UnityEngine.Random.Range(mean * 0.6f, mean * 1.4f);
        }

        void OnClipChanged(string from, string to)
        {
            // Sounds are skipped while dying, because Die switches to the crouch clip and that
            // would otherwise play the vent sound.
            if (dying) return;
            // The first sight of the player: aiming up is the visible sign, so that is when the growl plays.
            if ((to == Aim || Boosting(to)) && !alerted)
            {
                alerted = true;
                ShotEffects.PlayAt("trooperspot", eye.position, TrooperSettings.VoiceVolume.Value, 40f, 1f);
            }
            // Only a change from a non-boost clip into a boost clip plays the lift-off, so
            // switching between boost directions stays silent.
            if (Boosting(to) && !Boosting(from))
            {
                // Lifting off into the thrusters.
                ShotEffects.PlayAt("mecha-boost", transform.position + Up * 1.2f * scale, TrooperSettings.BoostVolume.Value, 45f, UnityEngine.Random.Range(0.95f, 1.05f));
            }
            // Crouch is used both by venting and by the death pose; the dying check above keeps
            // this sound to venting.
            if (to == Crouch)
            {
                // Venting the heat after a burst.
                ShotEffects.PlayAt("mecha-vent", transform.position + Up * 1.4f * scale, TrooperSettings.BoostVolume.Value, 30f, 1f);
            }
        }

        /// <summary>
        /// A step sound each time a foot comes back down while walking near the camera.
        /// </summary>
        void Steps(bool walking)
        {
            Camera cam = Camera.main;
            // Audible only within 30 units of the camera (900 is 30 squared); feet are still
            // tracked out of range so the lifted flags stay correct.
            bool audible = walking && cam != null && (cam.transform.position - transform.position).sqrMagnitude < 900f;
            for (int i = 0; i < feet.Length; i++)
            {
                if (feet[i] == null) continue;
                // Height is measured in the model root's space, so it is independent of world
                // orientation and scale is already included.
                float height = animator.transform.InverseTransformPoint(feet[i].position).y;
                // Two thresholds, 0.07 to mark a lift and 0.04 to count a landing, so a foot
                // hovering near one value can't retrigger the sound.
                if (height > 0.07f) lifted[i] = true;
                else if (height < 0.04f && lifted[i])
                {
                    lifted[i] = false;
                    if (audible) QuadShellSounds.TrooperStep(feet[i].position, TrooperSettings.StepVolume.Value);
                }
            }
        }

        void Flames(bool on)
        {
            // Flames point backward and downward from the body, weighted more toward down than
            // back.
            Vector3 back = (-transform.forward * 0.55f - Up * 0.85f).normalized;
            for (int i = 0; i < flames.Length; i++)
            {
                flames[i].enabled = on;
                if (!on) continue;
                // The length is rerolled each frame between 0.55 and 0.8 times scale, which makes
                // the flame flicker.
                float length = (0.55f + 0.25f * UnityEngine.Random.value) * scale;
                Vector3 from = nozzles[i].position;
                flames[i].SetPosition(0, from);
                flames[i].SetPosition(1, from + back * length);
                flames[i].startWidth = 0.16f * scale;
                flames[i].endWidth = 0.02f * scale;
            }
        }

        float aimPitch;
        float aimPitchWant;
        float recoil;
        float flinchKick;

        /// <summary>
        /// Runs after the pose: pitches the torso with the aim, recoil and flinches, and tips the body
        /// over while dying.
        /// </summary>
        void AfterPose()
        {
            float dt = Time.deltaTime;
            string clip = animator.Current;

            // Any clip other than the aim pose lets the torso return toward level.
            if (clip != Aim) aimPitchWant = 0f;
            // aimPitch follows aimPitchWant smoothly; recoil and flinchKick decay linearly at 45
            // and 40 degrees per second.
            aimPitch = Mathf.Lerp(aimPitch, aimPitchWant, 1f - Mathf.Exp(-8f * dt));
            recoil = Mathf.MoveTowards(recoil, 0f, dt * 45f);
            flinchKick = Mathf.MoveTowards(flinchKick, 0f, dt * 40f);
            if (torso != null && !dying)
            {
                // A small breathing sway, so the pose never sits dead still.
                float breath = (clip == Idle || clip == Aim) ? Mathf.Sin(Time.time * 1.7f + Id) * 1.2f : 0f;
                // All offsets add to one pitch about the body's right axis; the negation means a
                // positive aim angle tilts the torso up toward the target.
                torso.rotation = Quaternion.AngleAxis(-(aimPitch + recoil + flinchKick + breath), transform.right) * torso.rotation;
            }
            if (dying)
            {
                // Tipping starts 0.35 seconds after death and completes 0.8 seconds later; easing
                // by tip squared gives 20.5 degrees at the halfway point of the tip and 82 at its
                // end.
                float tip = Mathf.Clamp01((Time.time - dyingTime - 0.35f) / 0.8f);
                animator.transform.localRotation = Quaternion.AngleAxis(82f * tip * tip, Vector3.right);
            }
        }

        public override void OnFire(Vector3 aim)
        {
            if (dying) return;
            Vector3 from = muzzle.position;
            Vector3 toAim = aim - eye.position;
            // The aim pitch is the elevation of the aim point from the eye against Up, limited to
            // plus or minus 40 degrees.
            aimPitchWant = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(Vector3.Dot(toAim.normalized, Up), -1f, 1f)) * Mathf.Rad2Deg, -40f, 40f);
            // Each shot adds 7 degrees of kick, capped at 14, so rapid shots stack at most twice
            // before the decay in AfterPose.
            recoil = Mathf.Min(recoil + 7f, 14f);
            flash.SetActive(true);
            flash.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.14f, 0.22f);
            // The flash size is rerolled per shot and hidden by LateUpdate after 0.05 seconds.
            flashUntil = Time.time + 0.05f;
            // The bolt starts at the muzzle and heads to the given aim point, carrying the
            // configured damage and speed.
            EnemyBolt.Spawn(from, aim, this, TrooperSettings.Damage.Value, TrooperSettings.BoltSpeed.Value, 0f, 60f);
            ShotEffects.PlayAt("blaster-rifle-shot-1", from, TrooperSettings.ShotVolume.Value, 55f, UnityEngine.Random.Range(0.78f, 0.86f));
        }

        /// <summary>
        /// The current clip's index for the wire, plus 100 while flying.
        /// </summary>
        public override int AnimIndex
        {
            // Encodes clip and flying state in one number: clip 3 while flying is 103, which
            // ApplyAnim splits back into flying and clip 3.
            get { return model.Manifest.clips.IndexOf(animator.Current) + (flying ? 100 : 0); }
        }

        public override void ApplyAnim(int index)
        {
            // A negative index carries no clip, so the current state is kept.
            if (index < 0) return;
            // The flying flag is decoded before the dying and range checks, so it is updated even
            // when the clip itself is not.
            flying = index >= 100;
            index %= 100;
            if (dying || index >= model.Manifest.clips.Count) return;
            string clip = model.Manifest.clips[index];
            // Boost clips fade in over 0.08 seconds instead of 0.2 so thrust starts look sharp on
            // clients.
            animator.Play(clip, Loops(clip), Boosting(clip) ? 0.08f : 0.2f, false);
        }

        void Play(string clip, float fade = 0.2f)
        {
            animator.Play(clip, Loops(clip), fade, false);
        }

        /// <summary>
        /// AI and physics, on the host only.
        /// </summary>
        public override void HostThink(float dt)
        {
            // Cooldowns and stateTime only advance while thinking, so nothing counts down after
            // death.
            if (dt <= 0 || dying) return;
            stateTime += dt;
            dashCooldown -= dt;
            chargeCooldown -= dt;
            meleeCooldown -= dt;

            // Runs on the first tick only, placing the body on the ground before any state logic
            // reads Position.
            if (!started)
            {
                started = true;
                // Spawned a little above the ground; settle onto it, upright on whatever we land on.
                if (QuadShellEnemy.Cast(Position + Up * 1f, -Up, 6f, out RaycastHit ground, true))
                {
                    // Adopts the ground normal as up only when it is within about 32 degrees of
                    // the spawn up, so steep walls don't flip the trooper.
                    if (Vector3.Dot(ground.normal, Up) > 0.85f)
                        upLocal = Anchors.DirectionToLocal(AnchorId, ground.normal);
                    LocalPosition = ToLocal(ground.point);
                }
                else
                {
                    // No ground within 6 units below: fall toward whatever the fall logic finds.
                    Enter(State.Fall);
                }
                // With a rate of 4 and a dt of 1 this turns most of the way to the current
                // forward, levelling it against the new up.
                Face(transform.forward, 1f, 4f);
            }

            // Gravity lookups are throttled to once a second; between lookups gravityLocal keeps
            // its last value.
            if (Time.time >= nextGravity)
            {
                nextGravity = Time.time + 1f;
                Vector3? g = Enemies.GravityUpNear(Position);
                gravityLocal = g.HasValue ? Anchors.DirectionToLocal(AnchorId, g.Value) : Vector3.zero;
            }
            // Only the standing states check for ground; Fly, Fall, Bash and Dash leave the ground
            // on purpose or handle it themselves.
            if ((state == State.Wander || state == State.Chase || state == State.Shoot || state == State.Vent) && Time.time >= nextGroundCheck)
            {
                nextGroundCheck = Time.time + 0.25f;
                // The check runs every 0.25 seconds, so walking off an edge takes up to that long
                // to start a fall.
                if (!Grounded()) Enter(State.Fall);
            }

            Vector3 position = Position;
            Vector3 eyePoint = eye.position;

            // Perception: sight while someone is in view, a line of sight that ends at the player, and a
            // memory of the last place they were seen. Sight is checked from the eye so a target on the far
            // side of a wall isn't "seen".
            {
                float range = TrooperSettings.AggroRange.Value;
                // The squared comparison with 4 means a target is dropped beyond twice the aggro
                // range, as far as HostOnDamaged searches. This gives some hysteresis against
                // retargeting.
                if (target != null && (target.IsDead || (Enemies.Chest(target) - position).sqrMagnitude > range * range * 4f))
                    target = null;
                target = Enemies.Retarget(this, eyePoint, range, target);
            }
            // Sight requires a target; losing the target also counts as not seeing and keeps the
            // lost-sight timer running.
            bool sees = target != null && Enemies.InSight(eyePoint, target, this);
            lostSight = sees ? 0f : lostSight + dt;
            if (sees) lastSeenLocal = ToLocal(target.transform.position);
            // After 14 seconds unseen the target is dropped, except mid-dash, where the dash's end
            // logic still reads target.
            if (target != null && lostSight > 14f && state != State.Dash) target = null;

            // Full chase speed; wandering uses 55 percent of it.
            float wantSpeed = TrooperSettings.Speed.Value * scale;
            float moveSpeed = 0f;
            Vector3 face = heading;
            Vector3 chest = target != null ? Enemies.Chest(target) : position;
            // Distance to the player is measured flat on the trooper's own ground plane; with no
            // target chest equals position and distance is zero.
            Vector3 toPlayer = Vector3.ProjectOnPlane(chest - position, Up);
            float distance = toPlayer.magnitude;

            // Only Shoot keeps a raised aim; every other state lets the torso level out.
            if (state != State.Shoot) aimPitchWant = 0f;

            switch (state)
            {
                case State.Wander:
                    if (target != null)
                    {
                        Enter(State.Chase);
                        break;
                    }
                    if (Time.time >= nextWander)
                    {
                        // A standing trooper always starts walking; a walking one keeps walking
                        // with 85 percent chance and otherwise stands for 1 to 2.5 seconds.
                        walking = !walking || UnityEngine.Random.value < 0.85f;
                        // Standing around for a couple of seconds reads as "resting" rather than idling.
                        nextWander = Time.time + (walking ? UnityEngine.Random.Range(5f, 10f) : UnityEngine.Random.Range(1f, 2.5f));
                        // Stay around home rather than wandering off across the map.
                        Vector3 drift = Vector3.ProjectOnPlane(ToWorld(Home) - position, Up);
                        // More than 25 units from home the heading points back toward home;
                        // otherwise it takes the most open bearing.
                        heading = drift.magnitude > 25f ? drift.normalized : OpenHeading(position);
                    }
                    if (walking)
                    {
                        moveSpeed = wantSpeed * 0.55f;
                        face = heading;
                    }
                    break;

                case State.Chase:
                    if (target == null)
                    {
                        Enter(State.Wander);
                        break;
                    }
                    // Checks run in priority order: taking off, then bash, then shooting, then a
                    // charge dash, then walking; the first that fires ends the tick.
                    if (WantsToFly(chest, position))
                    {
                        TakeOff();
                        break;
                    }
                    // Melee reach scales with the body: 2.5 units at scale 1.
                    if (distance < MeleeRange * scale && meleeCooldown <= 0f)
                    {
                        StartBash();
                        break;
                    }
                    // Shooting needs sight, range and the end of any advance window started by
                    // Shoot.
                    if (sees && distance <= TrooperSettings.FireRange.Value && Time.time >= advanceUntil)
                    {
                        Enter(State.Shoot);
                        burstLeft = Mathf.Max(1, TrooperSettings.Burst.Value);
                        nextShot = Time.time + UnityEngine.Random.Range(0.3f, 0.6f);
                        // Sets how long the trooper shoots before it may break off to close
                        // distance.
                        nextAdvance = Time.time + UnityEngine.Random.Range(2f, 3.5f);
                        break;
                    }
                    // A long charge toward a visible player more than 20 units away; the length is
                    // min(8, distance minus 14) times scale, so 25 units away gives 8 and 21 gives
                    // 7.
                    if (sees && distance > 20f && chargeCooldown <= 0f)
                    {
                        Vector3 charge = toPlayer.normalized;
                        LocalRotation = ToLocal(Quaternion.LookRotation(charge, Up));
                        // The body is turned to face the charge first, and stays turned even if
                        // StartDash refuses the path and it walks instead.
                        if (StartDash(charge, Mathf.Min(8f, distance - 14f) * scale, 0.9f, "Boost_Forward"))
                        {
                            // Charges are limited to one every 5 seconds, counted from a
                            // successful start only.
                            chargeCooldown = 5f;
                            break;
                        }
                    }
                    // Out of sight it walks to the last sighting, and past that point it prowls on
                    // open headings changed every 2 to 4 seconds.
                    moveSpeed = wantSpeed;
                    if (sees)
                    {
                        face = chest - position;
                    }
                    else
                    {
                        Vector3 toward = Vector3.ProjectOnPlane(ToWorld(lastSeenLocal) - position, Up);
                        if (toward.magnitude > 1.2f)
                        {
                            face = toward;
                        }
                        else
                        {
                            // Reached where it was last seen and still can't see it: prowl on.
                            if (Time.time >= nextWander)
                            {
                                nextWander = Time.time + UnityEngine.Random.Range(2f, 4f);
                                heading = OpenHeading(position);
                            }
                            face = heading;
                        }
                    }
                    break;

                case State.Shoot:
                {
                    // Shooting ends after 1.5 seconds out of sight or beyond 1.2 times the fire
                    // range, the margin keeping it from flickering at the edge.
                    if (target == null || lostSight > 1.5f || distance > TrooperSettings.FireRange.Value * 1.2f)
                    {
                        Enter(target != null ? State.Chase : State.Wander);
                        break;
                    }
                    // Breaks off to advance only between bursts (burstLeft back at full) and only
                    // while farther than AdvanceDistance; the advance window keeps Chase from
                    // re-entering Shoot at once.
                    if (Time.time >= nextAdvance && burstLeft >= Mathf.Max(1, TrooperSettings.Burst.Value) && distance > TrooperSettings.AdvanceDistance.Value)
                    {
                        advanceUntil = Time.time + UnityEngine.Random.Range(1f, 1.8f);
                        Enter(State.Chase);
                        break;
                    }
                    if (distance < MeleeRange * scale && meleeCooldown <= 0f)
                    {
                        StartBash();
                        break;
                    }
                    if (WantsToFly(chest, position))
                    {
                        TakeOff();
                        break;
                    }
                    // Turning is faster here (rate 8) than during vent (rate 2) so the rifle
                    // tracks a moving target.
                    Face(chest - position, dt, 8f);
                    Play(Aim, 0.15f);
                    if (stateTime <= 0.3f) break; // a beat to get the rifle up before the first round
                    // Fire aims every tick but only shoots in sight; it returns true when the
                    // magazine empties.
                    bool spent = Fire(chest, eyePoint, sees);
                    if (spent)
                    {
                        Enter(State.Vent);
                        Play(Crouch, 0.25f);
                    }
                    break;
                }

                case State.Fly:
                    FlyAt(chest, eyePoint, sees, dt);
                    break;

                case State.Fall:
                    Fall(dt);
                    break;

                case State.Vent:
                    // Venting keeps slowly facing the target so it is roughly lined up when it
                    // resumes.
                    if (target != null) Face(chest - position, dt, 2f);
                    // After 1.7 seconds the magazine and burst refill and the first round waits
                    // another 0.4 seconds.
                    if (stateTime >= 1.7f)
                    {
                        ammo = Mathf.Max(1, TrooperSettings.Magazine.Value);
                        burstLeft = Mathf.Max(1, TrooperSettings.Burst.Value);
                        nextShot = Time.time + 0.4f;
                        Enter(target != null ? State.Chase : State.Wander);
                    }
                    break;

                case State.Bash:
                    // A short step in, the strike the moment they're in reach; then a back-off.
                    if (stateTime < 0.25f) Step(ToWorld(LocalRotation) * Vector3.forward, 5f * scale * dt, out _);
                    // Resolved once, 0.2 seconds in, checked against a reach 0.6 units longer than
                    // the trigger range so the lunge itself can close the gap.
                    if (target != null && !bashed && stateTime >= 0.2f)
                    {
                        bashed = true;
                        Vector3 d = Vector3.ProjectOnPlane(Enemies.Chest(target) - Position, Up);
                        if (d.magnitude < MeleeRange * scale + 0.6f)
                        {
                            Enemies.HostDamagePlayer(target, TrooperSettings.MeleeDamage.Value, Enemies.Chest(target), (Enemies.Chest(target) - Position).normalized);
                            ShotEffects.PlayAt("impact-hull-metal-1", Enemies.Chest(target), 1.2f, 35f, 0.8f);
                        }
                    }
                    // At 0.45 seconds the bash ends with a 2 second melee cooldown and a backward
                    // boost; if the way back is blocked it returns straight to Chase or Wander.
                    if (stateTime >= 0.45f)
                    {
                        meleeCooldown = 2f;
                        if (!StartDash(-(ToWorld(LocalRotation) * Vector3.forward), 3.5f * scale, 0.55f, "Boost_Backward"))
                            Enter(target != null ? State.Chase : State.Wander);
                    }
                    break;

                case State.Dash:
                    // The boost covers the distance with its speed easing off to zero.
                    float u = Mathf.Clamp01(stateTime / dashTime);
                    // Speed falls linearly from 2D/T to zero, which covers exactly D in time T:
                    // for 4 units in 0.5 seconds it starts at 16 units per second.
                    float dashSpeed = 2f * dashDistance / dashTime * (1f - u);
                    // If the step is blocked, the dash time is cut to now so the motion stops and
                    // only the settle delay remains.
                    if (u < 1f && !Step(dashDirection, dashSpeed * dt, out _)) dashTime = stateTime;
                    if (target != null && state == State.Dash) Face(chest - position, dt, 3f);
                    // A 0.15 second settle after the boost before the next state.
                    if (stateTime >= dashTime + 0.15f) Enter(target != null ? State.Chase : State.Wander);
                    break;
            }

            // Only Wander and Chase walk; every other state zeroes the walk speed so the next walk
            // starts from rest.
            if (state == State.Wander || state == State.Chase) Move(face, moveSpeed, dt, wantSpeed);
            else curSpeed = 0;
        }

        void Enter(State next)
        {
            // Every state change resets stateTime; callers that start a clip do so themselves.
            state = next;
            stateTime = 0;
        }

        /// <summary>
        /// Vector3.zero is the no-gravity marker written by the gravity lookup in HostThink.
        /// </summary>
        bool InGravity { get { return gravityLocal != Vector3.zero; } }

        Vector3 World(Vector3 local)
        {
            // Turns a local direction into a normalised world direction using the same frame that
            // Up uses.
            return (ToWorld(Quaternion.identity) * local).normalized;
        }

        bool Grounded()
        {
            // The cast starts half a body unit up and reaches 0.5 units below the feet, so small
            // bumps and steps still count as ground.
            return QuadShellEnemy.Cast(Position + Up * 0.5f * scale, -Up, 0.5f * scale + 0.5f, out _, InGravity);
        }

        /// <summary>
        /// Aims the gun at the player always, but only fires while the player is in sight. True on the
        /// spent round, so the burst can end there and vent.
        /// </summary>
        bool Fire(Vector3 chest, Vector3 eyePosition, bool sees)
        {
            // The aim is updated even on ticks that don't fire, so the torso follows the target
            // between rounds.
            aimPitchWant = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(Vector3.Dot((chest - eyePosition).normalized, Up), -1f, 1f)) * Mathf.Rad2Deg, -40f, 40f);
            // nextShot holds both the gap between rounds and the longer gap between bursts.
            if (Time.time < nextShot || !sees) return false;
            Vector3 from = muzzle.position;
            // The aim is rotated by a random angle up to Spread about a random axis, giving a cone
            // of that half-angle around the line to the chest.
            Vector3 direction = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, TrooperSettings.Spread.Value), UnityEngine.Random.onUnitSphere) * (chest - from);
            Enemies.HostFire(this, from + direction);
            ammo--;
            burstLeft--;
            // The empty magazine wins over burst pacing: with a burst of 3 and a magazine of 10,
            // three bursts of 3 are followed by one round that returns true.
            if (ammo <= 0) return true;
            // A finished burst refills its count and waits 1.1 to 2 seconds before the next.
            if (burstLeft <= 0)
            {
                burstLeft = Mathf.Max(1, TrooperSettings.Burst.Value);
                nextShot = Time.time + UnityEngine.Random.Range(1.1f, 2f);
            }
            else
            {
                // Rounds within a burst are 0.26 seconds apart.
                nextShot = Time.time + 0.26f;
            }
            return false;
        }

        bool WantsToFly(Vector3 chest, Vector3 position)
        {
            // Checked at most every 0.5 seconds; between checks it reports false regardless of
            // position.
            if (target == null || Time.time < nextFlyCheck) return false;
            nextFlyCheck = Time.time + 0.5f;
            // Unlike the flat distance in HostThink, this is full 3D distance, so height counts.
            float distance = Vector3.Distance(chest, position);
            float heightAbove = Vector3.Dot(chest - position, Up);
            // Flies after a target that is in space beyond FlyDistance, or one more than 5 units
            // above it and more than 8 away.
            return (target.IsInSpace && distance > TrooperSettings.FlyDistance.Value)
                || (heightAbove > 5f && distance > 8f);
        }

        void TakeOff()
        {
            flying = true;
            // Lift-off starts at 3 units per second straight up, converted into the frame
            // flyVelocity is stored in.
            flyVelocity = Anchors.DirectionToLocal(AnchorId, Up * 3f);
            curSpeed = 0f;
            Play("Boost_Forward", 0.1f);
            Enter(State.Fly);
        }

        bool FlyBlocked(Vector3 position, Vector3 direction, float distance, out RaycastHit hit)
        {
            Vector3 up = Up;
            // Casts at low, middle and head height, each times scale, so a gap can't slip between
            // the feet and the head.
            foreach (float d in new[] { 0.3f, 1.1f, 1.9f })
            {
                if (QuadShellEnemy.Cast(position + up * d * scale, direction, distance, out hit, InGravity)) return true;
            }
            // No cast hit, so the out parameter is set to a default hit that callers must not
            // read.
            hit = default(RaycastHit);
            return false;
        }

        /// <summary>
        /// The boosters carry it to a stand-off from the player, shooting while in sight, and set it down
        /// once close (or after a while without a target).
        /// </summary>
        void FlyAt(Vector3 chest, Vector3 eyePosition, bool sees, float dt)
        {
            curSpeed = 0f;
            Vector3 position = Position;
            if (InGravity)
                upLocal = Vector3.Slerp(upLocal, gravityLocal, 1f - Mathf.Exp(-3f * dt)).normalized;

            // Hold off 10 to 16 units from the player's chest.
            Vector3 eyes = position + Up * 1.1f * scale;
            // flyVelocity is stored local and turned into world space here; the result is stored
            // back at the end so it survives frame changes.
            Vector3 velocity = ToWorld(Quaternion.identity) * flyVelocity;
            Vector3 want = Vector3.zero;
            float distance = 0f;
            if (target != null)
            {
                Vector3 away = eyes - chest;
                distance = away.magnitude;
                // The goal point is on the line from the chest through the eyes, 10 to 16 units
                // out; with the eyes 20 units away the goal is 4 units closer, giving a wanted
                // speed of 4.8 before the FlySpeed cap.
                want = Vector3.ClampMagnitude((chest + (distance > 0.1f ? away / distance : -transform.forward) * Mathf.Clamp(distance, 10f, 16f) - eyes) * 1.2f, TrooperSettings.FlySpeed.Value * scale);
            }
            // An active detour overrides the approach with full fly speed along the chosen detour
            // direction.
            if (Time.time < detourUntil) want = ToWorld(Quaternion.identity) * detourLocal * TrooperSettings.FlySpeed.Value * scale;
            // Velocity changes by at most 10 units per second each second, so turns and stops are
            // gradual.
            velocity = Vector3.MoveTowards(velocity, want, 10f * dt);

            // The move is cast at three heights and slid along whatever it would hit.
            for (int pass = 0; pass < 2; pass++)
            {
                float travel = velocity.magnitude * dt;
                RaycastHit block;
                // Two passes let the velocity slide along two surfaces, as in a corner, and the
                // extra 0.7 times scale looks ahead of the body.
                if (travel > 1e-5f
                    && FlyBlocked(position, velocity.normalized, travel + 0.7f * scale, out block))
                    velocity = Vector3.ProjectOnPlane(velocity, block.normal);
            }

            // Position and stored velocity are both rewritten every tick.
            LocalPosition = ToLocal(position + velocity * dt);
            flyVelocity = Anchors.DirectionToLocal(AnchorId, velocity);

            // Shoots only when a visible target is within fire range and no detour is running.
            bool on = target != null && sees && distance <= TrooperSettings.FireRange.Value && Time.time >= detourUntil;
            // Faces the target while shooting; otherwise faces the direction of travel when moving
            // faster than 1 unit per second, then the target, then whatever velocity remains.
            Vector3 face = on ? chest - eyes : velocity.sqrMagnitude > 1f ? velocity : target != null ? chest - eyes : velocity;
            Face(face, dt, on ? 6f : 4f);

            // Pinned against something while trying to go elsewhere: try another way round.
            float wantSpeed = want.magnitude;
            // Stuck time grows while it wants more than 1.5 units per second but moves at under a
            // quarter of that, and drains otherwise.
            stuckTime = wantSpeed > 1.5f && velocity.magnitude < wantSpeed * 0.25f ? stuckTime + dt : Mathf.Max(0f, stuckTime - dt);
            // After 0.8 seconds pinned, a detour is picked; none is picked while one is already
            // running.
            if (stuckTime > 0.8f && Time.time >= detourUntil)
            {
                stuckTime = 0f;
                Vector3 toward = want.normalized;
                Vector3 around = Vector3.Cross(Up, toward).normalized;
                // When the wanted direction is along Up the cross product vanishes, so the body's
                // right is used as the sideways direction.
                if (around.sqrMagnitude < 0.01f) around = transform.right;
                float swing = UnityEngine.Random.value < 0.5f ? 1f : -1f;
                // Candidates in order: up and a little forward, one side chosen at random, the
                // other side, back and up, then straight down; the first clear one is used.
                foreach (Vector3 candidate in new[] { (Up + toward * 0.3f).normalized, around * swing, -around * swing, (-toward + Up * 0.5f).normalized, -Up })
                {
                    RaycastHit hit;
                    // Each candidate needs 4 times scale of clear space at all three heights.
                    if (FlyBlocked(position, candidate, 4f * scale, out hit)) continue;
                    detourLocal = Anchors.DirectionToLocal(AnchorId, candidate);
                    // Runs for 1.2 seconds; if every candidate is blocked, nothing changes and
                    // stuckTime starts counting again.
                    detourUntil = Time.time + 1.2f;
                    break;
                }
            }

            if (on)
            {
                Play(Aim, 0.15f);
                // In flight an empty magazine is refilled at once with a 1.7 second pause instead
                // of a vent.
                if (Fire(chest, eyePosition, sees))
                {
                    ammo = Mathf.Max(1, TrooperSettings.Magazine.Value);
                    burstLeft = Mathf.Max(1, TrooperSettings.Burst.Value);
                    nextShot = Time.time + 1.7f;
                }
            }
            else Play("Boost_Forward", 0.15f);

            // Lands after 4 seconds without a target, or when within 18 units of a grounded target
            // or 5 of one in space.
            bool down = target == null ? stateTime > 4f
                : !target.IsInSpace && distance < 18f || target.IsInSpace && distance < 5f;
            // At least 1.5 seconds in the air before landing, and the fall starts with the current
            // flight velocity.
            if (down && stateTime > 1.5f)
            {
                flying = false;
                fallVelocity = flyVelocity;
                Enter(State.Fall);
            }
        }

        /// <summary>
        /// Detour state for FlyAt: stuckTime builds while pinned, and detourLocal steers until
        /// detourUntil.
        /// </summary>
        float stuckTime;
        float detourUntil;
        Vector3 detourLocal;

        /// <summary>
        /// Falls along the pull towards the nearest ground, turning upright to it, and lands there; with
        /// nothing to pull it, it takes off after its target.
        /// </summary>
        void Fall(float dt)
        {
            curSpeed = 0f;
            flying = false;
            Vector3 position = Position;
            // The pull is queried every 0.5 seconds and also on the first tick of the state, since
            // stateTime is below 1.5 frames only then.
            if (Time.time >= nextPull || stateTime < dt * 1.5f)
            {
                nextPull = Time.time + 0.5f;
                // The gravity direction is passed in when there is one; otherwise the pull logic
                // finds the ground on its own.
                hasPull = EnemyFall.Pull(position, InGravity ? World(gravityLocal) : (Vector3?)null, out Vector3 pull, out Vector3 landUp);
                pullLocal = Anchors.DirectionToLocal(AnchorId, pull);
                landUpLocal = Anchors.DirectionToLocal(AnchorId, landUp);
            }
            Play(Idle, 0.2f);
            // With nothing to fall toward it stops and, if it has a target, takes off; with no
            // target it hangs in place and retries each tick.
            if (!hasPull)
            {
                fallVelocity = Vector3.zero;
                if (target != null) TakeOff();
                return;
            }
            // The body rotates toward the landing surface's up while falling, most of the way
            // within about half a second.
            upLocal = Vector3.Slerp(upLocal, landUpLocal, 1f - Mathf.Exp(-4f * dt)).normalized;
            Vector3 up = Up;
            // Forward is re-levelled on the new up every tick so the body turns without rolling.
            Vector3 levelForward = Vector3.ProjectOnPlane(ToWorld(LocalRotation) * Vector3.forward, up);
            if (levelForward.sqrMagnitude > 0.0001f) LocalRotation = ToLocal(Quaternion.LookRotation(levelForward.normalized, up));
            // EnemyFall.Step moves the body and reports a hit when it lands.
            if (EnemyFall.Step(this, ref fallVelocity, World(pullLocal), dt, InGravity, out RaycastHit hit))
            {
                // In gravity the landing up is the gravity direction; otherwise it is the normal
                // of the surface that was hit.
                upLocal = InGravity ? landUpLocal : Anchors.DirectionToLocal(AnchorId, hit.normal);
                Vector3 u = Up;
                Vector3 fwd = Vector3.ProjectOnPlane(ToWorld(LocalRotation) * Vector3.forward, u);
                // If forward runs along the new up there is no level forward, so a random level
                // direction is used.
                LocalRotation = ToLocal(Quaternion.LookRotation(fwd.sqrMagnitude > 0.0001f
                    ? fwd.normalized : Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, u).normalized, u));
                // The landing thud is a louder step sound, at 1.4 times step volume.
                QuadShellSounds.TrooperStep(Position, TrooperSettings.StepVolume.Value * 1.4f);
                // Delays the grounded check half a second so the fresh landing isn't immediately
                // read as a new fall.
                nextGroundCheck = Time.time + 0.5f;
                Enter(target != null ? State.Chase : State.Wander);
            }
        }

        /// <summary>
        /// The boost clip thrusts forward, so the bash is a lunge along where its hull is facing and the
        /// backward boost carries it back the way it came; the model has no melee animation of its own.
        /// </summary>
        void StartBash()
        {
            // Clears the strike flag so this bash can resolve one hit.
            bashed = false;
            Play("Boost_Forward", 0.06f);
            Enter(State.Bash);
        }

        bool StartDash(Vector3 direction, float distance, float time, string clip)
        {
            // Dashes are always flat on the current ground plane.
            direction = Vector3.ProjectOnPlane(direction, Up).normalized;
            // A zero direction normalises to zero and fails the 0.5 check, as do distances under 1
            // unit; nothing changes on refusal.
            if (direction.sqrMagnitude < 0.5f || distance < 1f) return false;
            // Refuses if anything is hit within 70 percent of the dash length at 0.7 body height,
            // leaving the tail to the per-step checks in the Dash state.
            if (QuadShellEnemy.Cast(Position + Up * 0.7f * scale, direction, distance * 0.7f, out _, true)) return false;
            dashDirection = direction;
            dashDistance = distance;
            dashTime = time;
            Play(clip, 0.08f);
            Enter(State.Dash);
            return true;
        }

        Vector3 OpenHeading(Vector3 position)
        {
            // The most open of eight bearings across the trooper's own local horizon.
            Vector3 up = Up;
            Vector3 zero = Vector3.ProjectOnPlane(ToWorld(LocalRotation) * Vector3.forward, up).normalized;
            Vector3 best = zero;
            float bestClear = -1f;
            // The eight bearings are 45 degrees apart starting at a random offset, so clearance
            // ties break differently each time.
            float start = UnityEngine.Random.Range(0f, 45f); // a new bearing every wander, not the same eight
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.AngleAxis(start + i * 45f, up) * zero;
                // Clearance is the hit distance up to 14; bearings more than about 134 degrees
                // behind count at 35 percent, so a clear 14 behind scores 4.9 against 14 ahead,
                // and a random 0.8 to 1.2 factor breaks near ties.
                float clear = (QuadShellEnemy.Cast(position + up * 1.2f * scale, dir, 14f, out RaycastHit hit, true) ? hit.distance : 14f)
                    // Behind gets a last resort, not a dead heat with the front.
                    * (Vector3.Dot(dir, zero) < -0.7f ? 0.35f : 1f) * UnityEngine.Random.Range(0.8f, 1.2f);
                if (clear > bestClear) { bestClear = clear; best = dir; }
            }
            return best;
        }

        void Move(Vector3 toward, float wantSpeed, float dt, float run)
        {
            Vector3 up = Up;
            Vector3 flat = Vector3.ProjectOnPlane(toward, up);
            Vector3 forward = ToWorld(LocalRotation) * Vector3.forward;
            Vector3 mine = Vector3.ProjectOnPlane(forward, up).normalized;
            if (wantSpeed > 0 && flat.sqrMagnitude > 0.0001f)
            {
                flat.Normalize();
                // Turns at most 150 degrees per second toward the wanted direction.
                mine = Vector3.RotateTowards(mine, flat, 150f * Mathf.Deg2Rad * dt, 0f).normalized;
                // Slow down while turning sharply.
                wantSpeed *= Mathf.Lerp(1f, 0.3f, Mathf.InverseLerp(40f, 140f, Vector3.Angle(mine, flat)));
            }
            else wantSpeed = 0f;
            // Speeds up at 4 units per second squared and slows at 7, so it stops faster than it
            // starts.
            curSpeed = Mathf.MoveTowards(curSpeed, wantSpeed, (wantSpeed > curSpeed ? 4f : 7f) * dt);
            LocalRotation = ToLocal(Quaternion.LookRotation(mine, up));
            // Below 0.12 units per second it stands in the aim pose with a target, or idle without
            // one.
            Play(curSpeed < 0.12f ? (target != null ? Aim : Idle) : Walk, 0.2f);
            // Nearly stopped: the facing has been updated, but there is no step to take.
            if (curSpeed < 0.01f) return;

            Vector3 avoided;
            // The straight step is tried first; the veers below are only tried after it fails.
            if (!Step(mine, curSpeed * dt, out avoided))
            {
                // Into something this way: veer around it and carry on.
                foreach (float angle in new[] { 35f, -35f, 70f, -70f, 110f, -110f })
                {
                    Vector3 around = Quaternion.AngleAxis(angle, up) * mine;
                    if (!Step(around, curSpeed * dt, out _)) continue;
                    // On a successful veer the body turns toward it at 90 degrees per second
                    // rather than snapping.
                    LocalRotation = ToLocal(Quaternion.LookRotation(Vector3.RotateTowards(mine, around, 90f * Mathf.Deg2Rad * dt, 0f), up));
                    return;
                }
                // Nothing's clear at all: turn back on itself.
                heading = avoided.sqrMagnitude > 0 ? Vector3.ProjectOnPlane(Vector3.Reflect(mine, avoided), up).normalized : -mine;
                curSpeed = 0;
            }
        }

        /// <summary>Steps onto the floor ahead, sliding along walls in the way. Returns false if there's
        /// nowhere it can go.</summary>
        bool Step(Vector3 direction, float step, out Vector3 wallNormal)
        {
            wallNormal = Vector3.zero;
            Vector3 up = Up;
            Vector3 position = Position;
            // Casts at knee and head height, each reaching the step plus 0.6 times scale, so the
            // body stops short of the wall.
            if (QuadShellEnemy.Cast(position + up * 0.5f * scale, direction, step + 0.6f * scale, out RaycastHit wall, true) || QuadShellEnemy.Cast(position + up * 1.6f * scale, direction, step + 0.6f * scale, out wall, true))
            {
                // Slide along the face rather than freezing against it; only a head-on hit is a wall.
                Vector3 along = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(direction, wall.normal), up);
                // A near head-on hit leaves little sideways motion after projection; under about
                // 0.22 units of it the step fails and reports the wall's normal.
                if (along.sqrMagnitude < 0.05f)
                {
                    wallNormal = wall.normal;
                    return false;
                }
                direction = along.normalized;
            }
            // Looks for floor from 0.5 above to 0.5 below the target point, and accepts it only if
            // within about 45 degrees of up; anything else stops the step, so ledges are not
            // walked off.
            if (QuadShellEnemy.Cast(position + direction * step + up * 0.5f, -up, 1f, out RaycastHit floor, true) && Vector3.Dot(floor.normal, up) > 0.7f)
            {
                // Containment can refuse the step even with floor present; the reversed direction
                // is reported as the wall so Move turns back.
                if (Containment.Blocks(position, floor.point)) { wallNormal = -direction; return false; }
                LocalPosition = ToLocal(floor.point);
                return true;
            }
            // No usable floor ahead: the body stays where it was.
            return false;
        }

        void Face(Vector3 direction, float dt, float rate)
        {
            Vector3 flat = Vector3.ProjectOnPlane(direction, Up);
            if (flat.sqrMagnitude < 0.0001f) return;
            // The fraction turned per tick is 1 - e^(-rate*dt): at rate 8 and 60 frames per second
            // about 12.5 percent of the remaining angle.
            LocalRotation = Quaternion.Slerp(LocalRotation, ToLocal(Quaternion.LookRotation(flat, Up)), 1f - Mathf.Exp(-rate * dt));
        }

        /// <summary>
        /// Getting shot turns it on the nearest player, and in a fight it may dodge sideways on its
        /// boosters.
        /// </summary>
        public override void HostOnDamaged()
        {
            if (dying) return;
            // Being hit gives it the nearest player within twice the aggro range when it has none,
            // in any state.
            if (target == null) target = Enemies.NearestPlayer(Position, TrooperSettings.AggroRange.Value * 2, false, this);
            // Dodges only while chasing or shooting.
            if (state != State.Chase && state != State.Shoot) return;
            // Dodges need the 4 second cooldown to have expired and a roll under DashChance.
            if (dashCooldown > 0 || UnityEngine.Random.value >= TrooperSettings.DashChance.Value) return;
            Vector3 bearing = target != null ? Enemies.Chest(target) - Position : ToWorld(LocalRotation) * Vector3.forward;
            // The side is perpendicular to the flat bearing to the attacker, or to its own forward
            // when no target was found.
            Vector3 side = Vector3.Cross(Up, Vector3.ProjectOnPlane(bearing, Up)).normalized;
            bool right = UnityEngine.Random.value < 0.5f;
            // Tries one random side and then the other; if both are blocked nothing happens and
            // the cooldown stays unset.
            for (int i = 0; i < 2; i++)
            {
                if (StartDash(right ? side : -side, 4f * scale, 0.5f, right ? "Boost_Right" : "Boost_Left"))
                {
                    dashCooldown = 4f;
                    return;
                }
                right = !right;
            }
        }

        protected override void OnFlash(bool on)
        {
            // Each flash adds 6 degrees of flinch, capped at 12, decayed in AfterPose.
            if (on && !dying) flinchKick = Mathf.Min(flinchKick + 6f, 12f);
        }

        /// <summary>
        /// Stops, slumps into the crouch and tips over, then bursts and is removed.
        /// </summary>
        public override void Die()
        {
            if (dying) return;
            dying = true;
            dyingTime = Time.time;
            // Removes its registry entry only when the entry under this Id is this very instance.
            if (Enemy.All.TryGetValue(Id, out Enemy self) && self == this) Enemy.All.Remove(Id);

            // Dead instances stop blocking shots, and the health bar goes.
            foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;
            Transform bar = transform.Find("HealthBar");
            if (bar != null) bar.gameObject.SetActive(false);
            // Flames are switched off here once; LateUpdate keeps them off because it checks
            // dying.
            Flames(false);

            animator.Speed = 1f;
            // The crouch is the slump pose; speed is reset first because LateUpdate may have left
            // it scaled for walking.
            animator.Play(Crouch, false, 0.15f, true);
            ShotEffects.PlayAt("trooperdeath", transform.position + Up * 1.4f * scale, TrooperSettings.VoiceVolume.Value, 45f, 1f);
            // The removal coroutine runs on the plugin instance, and this parameterless Fall is
            // distinct from Fall(float) used by the AI.
            Plugin.Instance.StartCoroutine(Fall());
        }

        IEnumerator Fall()
        {
            // 1.9 seconds outlasts the tip in AfterPose, which completes 1.15 seconds after death.
            yield return new WaitForSeconds(1.9f);
            // Unity's null check is true if the object was destroyed during the wait, which ends
            // the coroutine without touching it.
            if (this == null) yield break;
            ShotEffects.Burst(transform.position + Up * 0.5f * scale + transform.forward * 0.8f * scale, Enemies.DeathColor);
            // Destroying the root also removes the child model, flash, nozzles and colliders.
            Destroy(gameObject);
        }
    }
}
