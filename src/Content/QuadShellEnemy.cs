using System;
using System.Collections.Generic;
using CG.Game.Player;
using Photon.Pun;
using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>
    /// A crawling enemy that walks on any solid surface.  It wanders until it finds a player, then chases, claws at close
    /// range or crouches and leaps from within <see cref="QuadShellSettings.LeapRange"/>; without ground under it, it floats
    /// until it reaches a surface.
    /// </summary>
    internal sealed class QuadShellEnemy : Enemy
    {
        private enum State { Wander, Chase, Crouch, Leap, Float, Claw }

        private EnemyModel model;
        private EnemyAnimator animator;
        private Transform eye;
        private float scale;
        private State state = State.Float;
        private const float CrouchTime = 0.8f;
        private float stateTime, cooldown, clawCooldown, lostSight, flinch;
        private CG.Game.Player.Player target;

        // --- movement --------------------------------------------------------

        /// <summary>What a looking-around pause shows, picked at random when the pause begins.</summary>
        private string idleClip = "Idle";

        /// <summary>The direction it is wandering, and the direction it is actually walking.</summary>
        private Vector3 heading, moveDir;

        /// <summary>When the current idle or walk ends.</summary>
        private float nextWander;
        private bool walking;

        /// <summary>The speed actually moved at, ramped toward <see cref="wantSpeed"/>.</summary>
        private float curSpeed;

        /// <summary>The flight velocity, and the direction requested this frame.</summary>
        private Vector3 velocity, wantDir;

        /// <summary>The speed requested this frame - zero when idle.</summary>
        private float wantSpeed;

        /// <summary>
        /// Where this is heading, when it is going somewhere rather than milling about: the climb direction is judged against it
        /// (<see cref="MayClimb"/>).
        /// </summary>
        private Vector3? wantGoal;

        /// <summary>The last surface it walked on, logged once whenever that changes so a stray hit can be told for what it was.</summary>
        private Collider lastGround;

        private bool leapHit, clawDealt;
        private bool started;

        /// <summary>When the surface it was last walking on changed, and what it was: judged against this is what stops it at once scaling up the wall it ran off.</summary>
        private float surfaceChanged = -10f;
        private Vector3 leftSurface;

        // --- gravity ---------------------------------------------------------

        /// <summary>When gravity is next read from the nearest player.</summary>
        private float nextGravityCheck;

        /// <summary>The pull toward a surface in free flight, in this enemy's parent space, and when it is next worked out.</summary>
        private Vector3 pullLocal;
        private float nextPull;

        /// <summary>Gravity direction in this enemy's parent space, so world gravity maps onto its own frame.</summary>
        private Vector3 gravityLocal;
        private Vector3? GravityUp
        {
            get
            {
                if (gravityLocal == Vector3.zero) return null;
                return (ToWorld(Quaternion.identity) * gravityLocal).normalized;
            }
        }

        private void UpdateGravity()
        {
            var player = target ?? Enemies.NearestPlayer(Position, 60f, false, this);
            if (player == null || (player.transform.position - Position).sqrMagnitude >= 60f * 60f) return;
            gravityLocal = player.IsInSpace ? Vector3.zero : Anchors.DirectionToLocal(AnchorId, player.transform.up);
        }

        /// <summary>Remembers what it was last walking on, so climbing straight back onto it is refused for a while.</summary>
        private void ChangeSurface(Vector3 leaving)
        {
            surfaceChanged = Time.time;
            leftSurface = leaving;
        }

        /// <summary>
        /// Whether climbing onto the surface ahead is worth doing: onto the floor it goes shortly after any change, onto a wall
        /// only when something above is worth getting to - otherwise stepping off a wall just sends it straight back up.
        /// </summary>
        private bool MayClimb(Vector3 normal, Vector3 position, Vector3? goal, Vector3? gravityUp)
        {
            float since = Time.time - surfaceChanged;
            if (gravityUp.HasValue && Vector3.Dot(normal, gravityUp.Value) > 0.7f)
                return since > 0.25f;
            // Just changed surface, or heading back onto the one it left.
            if (since < 0.6f || (since < 2f && Vector3.Dot(normal, leftSurface) > 0.85f))
                return false;
            if (!gravityUp.HasValue) return true;
            if (goal.HasValue) return Vector3.Dot(goal.Value - position, gravityUp.Value) > 1.5f;
            return UnityEngine.Random.value < Time.deltaTime;
        }

        // --- feet ------------------------------------------------------------

        /// <summary>
        /// The foot bones used for footsteps, and how fast each walking clip's planted feet travel at model scale, so
        /// <c>animator.Speed</c> can be matched to how fast the body actually moves.
        /// </summary>
        private static readonly string[] FootBones = { "Front_Leg_IK.L", "Front_Leg_IK.R", "Back_Leg_IK.L", "Back_Leg_IK.R" };
        private Transform[] feet;
        private bool[] lifted;
        private readonly Dictionary<string, float> clipFootSpeed = new Dictionary<string, float>();

        /// <summary>Where the model was standing: how far the body actually travels is measured from this.</summary>
        private Vector3 lastLocal;
        private float movedSpeed;
        private bool haveLast;

        /// <summary>Where the model's root was facing last frame.</summary>
        private Quaternion lastRootLocalRotation;

        /// <summary>How far the model is turned and shifted from its root, eased back to nothing; and the model's pose last frame,
        /// kept in the parent's frame.</summary>
        private Quaternion offsetRotation = Quaternion.identity;
        private Vector3 offsetPosition;
        private Vector3 modelLocalPosition;
        private Quaternion modelLocalRotation;
        /// <summary>Eases the model back onto its root after a sudden turn, paces the walking clips to the actual speed and plays footsteps.</summary>
        protected override void LateUpdate()
        {
            base.LateUpdate();
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            Vector3 pos = ToLocal(transform.position);
            Quaternion rot = ToLocal(transform.rotation);
            if (haveLast)
            {
                // Exponential smoothing that does not depend on frame rate: at 60 fps the weight
                // is 1 - e^(-8/60), about 0.125. Speed is measured in parent space, so a moving
                // ship under it does not count as walking.
                movedSpeed = Mathf.Lerp(movedSpeed, (pos - lastLocal).magnitude / dt, 1f - Mathf.Exp(-8f * dt));
                // Only when the root has turned sharply: the model is held where it was and eased round after it.
                if (Quaternion.Angle(lastRootLocalRotation, rot) > 20f)
                {
                    // Carries the model's pose from last frame into the root's new frame, so the
                    // model stays where it was this frame and is then eased back to nothing.
                    offsetRotation = Quaternion.Inverse(transform.rotation) * ToWorld(modelLocalRotation);
                    offsetPosition = Quaternion.Inverse(transform.rotation) * (ToWorld(modelLocalPosition) - transform.position);
                }
            }
            haveLast = true;
            lastLocal = pos;
            lastRootLocalRotation = rot;

            // At 60 fps this is about 0.21 per frame, so most of a sudden turn is hidden within
            // roughly a fifth of a second.
            float lerp = 1f - Mathf.Exp(-14f * dt);
            offsetRotation = Quaternion.Slerp(offsetRotation, Quaternion.identity, lerp);
            offsetPosition = Vector3.Lerp(offsetPosition, Vector3.zero, lerp);
            animator.transform.localRotation = offsetRotation;
            animator.transform.localPosition = offsetPosition;
            // Stored in parent space so that the next sharp turn can rebuild the model's pose even
            // if the ship or anchor has moved in the meantime.
            modelLocalPosition = ToLocal(animator.transform.position);
            modelLocalRotation = ToLocal(animator.transform.rotation);

            // How fast the clip's own feet are moving along the surface, read off the clip for the speed actually playing.
            string clip = animator.Current;
            if (clip == "Walk" || clip == "Run")
            {
                // A clip with no planted frames measures zero, so anything at or below 0.05 plays
                // at normal speed rather than dividing by nearly nothing.
                if (clipFootSpeed.TryGetValue(clip, out float cycleSpeed) && cycleSpeed > 0.05f)
                {
                    // The clip's foot speed is scaled up by the body scale to match world
                    // movement. For example, moving at 1.4 m/s with a cycle speed of 1 at scale 1
                    // gives Speed 1.4. The clamp stops the clip from freezing or spinning at
                    // extreme values.
                    animator.Speed = Mathf.Clamp(movedSpeed / (cycleSpeed * scale), 0.3f, 2.6f);
                }
                else animator.Speed = 1f;
            }
            else animator.Speed = 1f;

            Steps(clip == "Walk" || clip == "Run");
        }

        /// <summary>Plays a footstep as each foot is put down while it is walking: they are what give the stalking away.</summary>
        private void Steps(bool walking)
        {
            var cam = Camera.main;
            // Steps only sound within 30 m of the camera (900 is 30 squared).
            bool near = walking && cam != null && (cam.transform.position - transform.position).sqrMagnitude < 900f;
            for (int i = 0; i < feet.Length; i++)
            {
                if (feet[i] == null) continue;
                // Foot height is read in the model's own frame, so this works on walls and
                // ceilings as well as floors.
                float y = animator.transform.InverseTransformPoint(feet[i].position).y;
                // The two thresholds are set apart (0.07 up, 0.035 down), so a foot wavering near
                // one height cannot sound several steps in a row.
                if (y > 0.07f) lifted[i] = true;
                else if (y < 0.035f && lifted[i])
                {
                    lifted[i] = false;
                    if (near)
                    {
                        // The running speed, as in HostThink.
                        float pace = QuadShellSettings.Speed.Value * scale / 0.7f;
                        // Pitch rises with how fast it actually moves.
                        QuadShellSounds.Step(feet[i].position, Mathf.Lerp(0.6f, 1.15f, Mathf.Clamp01(movedSpeed / Mathf.Max(0.1f, pace))));
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first matching name at any depth; it returns null
        /// when there is no match.
        /// </summary>
        private static Transform FindDeep(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                Transform deep = FindDeep(child, name);
                if (deep != null) return deep;
            }
            return null;
        }

        /// <summary>
        /// Measures how fast a clip's planted feet slide, in model units per second, from the baked
        /// frames. It returns 0 for a missing clip, for fewer than 3 frames, or when there is no
        /// Root bone.
        /// </summary>
        private float FootSpeed(string clipName)
        {
            if (!model.Clips.TryGetValue(clipName, out EnemyClip clip) || clip.Frames < 3) return 0f;
            int bones = model.BoneNames.Length;
            int root = System.Array.IndexOf(model.BoneNames, "Root");
            float total = 0f; int n = 0;
            foreach (string name in FootBones)
            {
                int bone = System.Array.IndexOf(model.BoneNames, name);
                if (bone < 0 || root < 0) continue;
                Vector3[] footPositions = new Vector3[clip.Frames];
                float low = float.MaxValue;
                for (int f = 0; f < clip.Frames; f++)
                {
                    // Frame data is laid out frame-major, with one slot per bone in each frame.
                    int slot = f * bones + root, boneSlot = f * bones + bone;
                    // The foot's local position is put through the root's scale, rotation and
                    // translation, so its path is measured in the clip's space.
                    footPositions[f] = clip.Positions[slot] + clip.Rotations[slot] * Vector3.Scale(clip.Scales[slot], clip.Positions[boneSlot]);
                    low = Mathf.Min(low, footPositions[f].y);
                }
                for (int f = 0; f + 1 < clip.Frames; f++)
                {
                    // Only while it is planted: a foot travelling through the air would count against a speed that foot
                    // never moves at on a surface.
                    if (footPositions[f].y >= low + 0.02f || footPositions[f + 1].y >= low + 0.02f) continue;
                    Vector3 d = footPositions[f + 1] - footPositions[f];
                    // Only horizontal travel (x and z) counts, converted to speed with the clip's
                    // frame rate. For example, 0.02 per frame at 30 fps is 0.6.
                    total += new Vector2(d.x, d.z).magnitude * clip.Fps; n++;
                }
            }
            float speed = n > 0 ? total / n : 0f;
            Plugin.Log.LogInfo($"QuadShell {clipName}: planted feet move {speed:0.##} m/s (model scale)");
            return speed;
        }

        // --- building --------------------------------------------------------

        protected override void Build()
        {
            // The scale has a lower limit of 0.2 so that the colliders, probe distances and
            // clip-speed division never collapse.
            scale = Mathf.Max(0.2f, QuadShellSettings.Scale.Value);
            model = EnemyModel.Load("quadshell");
            animator = model.Build(transform);
            animator.transform.localScale = Vector3.one * scale;
            animator.Play("Idle", loop: true);

            var collider = gameObject.AddComponent<BoxCollider>();
            // The box sits on the surface: it spans 0.25 to 1.25 above the feet at scale 1.
            collider.center = new Vector3(0f, 0.75f, 0f) * scale;
            collider.size = new Vector3(1.4f, 1f, 1.4f) * scale;

            eye = new GameObject("Eye").transform;
            eye.SetParent(transform, false);
            eye.localPosition = new Vector3(0f, 0.95f, 0.35f) * scale;

            heading = transform.forward;

            feet = new Transform[FootBones.Length];
            lifted = new bool[FootBones.Length];
            for (int i = 0; i < FootBones.Length; i++) feet[i] = FindDeep(animator.transform, FootBones[i]);
            // This is computed once per enemy after the model is built; LateUpdate depends on both
            // entries being present.
            foreach (string clipName in new[] { "Walk", "Run" }) clipFootSpeed[clipName] = FootSpeed(clipName);
        }

        protected override float BarHeight => 1.35f * scale;
        protected override Vector3 BarUp => transform.up;

        // --- attack ----------------------------------------------------------

        /// <summary>Whether the body, a little above where it stands, touches the player's capsule.</summary>
        private bool TouchesPlayer(Vector3 position, CG.Game.Player.Player player)
        {
            // The player is treated as a capsule spine from 0.3 to 1.7 m along their up, and the
            // closest point on that segment is tested.
            Vector3 a = player.transform.position + player.transform.up * 0.3f, b = player.transform.position + player.transform.up * 1.7f;
            Vector3 c = position + Up * 0.7f * scale, axis = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(c - a, axis) / axis.sqrMagnitude);
            // The reach is the body radius plus the player radius; at scale 1 this is 1.25 m.
            return (a + axis * t - c).magnitude < 0.8f * scale + 0.45f;
        }

        /// <summary>
        /// The layer is looked up by name, falling back to layer 12 when that name does not exist.
        /// </summary>
        private static readonly int ExteriorLayer = LayerMask.NameToLayer("SpaceObjects") >= 0 ? LayerMask.NameToLayer("SpaceObjects") : 12;

        public static bool Cast(Vector3 from, Vector3 direction, float distance, out RaycastHit best, bool aboard = false)
        {
            best = default(RaycastHit);
            float bestDist = float.MaxValue;
            // Aboard a ship the exterior layer is masked out.
            RaycastHit[] hits = Physics.RaycastAll(from, direction, distance, aboard ? Enemies.SightMask & ~(1 << ExteriorLayer) : Enemies.SightMask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
            {
                if (h.distance < bestDist && Solid(h.collider)) { best = h; bestDist = h.distance; }
            }
            return bestDist < float.MaxValue;
        }

        /// <summary>A cast that leaves out the ship's exterior while there is gravity, and never stops on the shell box.</summary>
        private bool Probe(Vector3 from, Vector3 direction, float distance, out RaycastHit hit)
        {
            // A hit on the shell box counts as no hit at all. The cast does not look past it for
            // something further away.
            return Cast(from, direction, distance, out hit, GravityUp.HasValue) && hit.collider.name != "ShellBox";
        }

        /// <summary>Whether this collider is something to step onto: not an enemy, not a player, not a simple non-mesh collider and not a small loose body.</summary>
        public static bool Solid(Collider collider)
        {
            if (collider.GetComponentInParent<Enemy>() != null || collider.GetComponentInParent<CG.Game.Player.Player>() != null) return false;
            if (collider.name == "SimpleCollider" && !(collider is MeshCollider)) return false;
            Rigidbody body = collider.attachedRigidbody;
            if (body == null || body.isKinematic) return true;
            // A body that is non-kinematic is only walkable if it is large; a bounds diagonal over
            // 1.5 m counts as large.
            return collider.bounds.size.magnitude > 1.5f;
        }

        private static readonly Vector3[] Directions = BuildDirections();

        /// <summary>The 26 directions to the faces, edges and corners of a cube: enough to find the nearest surface around it.</summary>
        private static Vector3[] BuildDirections()
        {
            var directions = new List<Vector3>();
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                        if (x != 0 || y != 0 || z != 0) directions.Add(new Vector3(x, y, z).normalized);
            return directions.ToArray();
        }

        public override void OnFire(Vector3 aim)
        {
            // The host plays the charge clip itself; other machines play it here.
            if (!PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)
                animator.Play("Charge", loop: false, fade: 0.08f, overrideLock: true);
            QuadShellSounds.Leap(transform.position + transform.up * 0.7f * scale, 1.15f);
        }

        /// <summary>The clip being shown as an index in the model's own clip list, so it can follow the host's on other machines.</summary>
        public override int AnimIndex => model.Manifest.clips.IndexOf(animator.Current);
        public override void ApplyAnim(int index)
        {
            if (index >= 0 && index < model.Manifest.clips.Count)
            {
                string clip = model.Manifest.clips[index];
                animator.Play(clip, Loops(clip), 0.15f, overrideLock: false);
            }
        }
        public override void HostOnDamaged()
        {
            // A flinch only interrupts moving states. A crouch, leap or claw is never cut short by
            // a hit.
            if (state == State.Wander || state == State.Chase) { flinch = 0.25f; animator.Play("Hit", loop: false, fade: 0.05f, overrideLock: true); }
            // Being shot pulls in the nearest player from twice the usual aggro range.
            if (target == null) target = Enemies.NearestPlayer(Position, QuadShellSettings.AggroRange.Value * 2f, false, this);
        }

        /// <summary>Whether the clip ends where it began (worth looping) rather than at a pose.</summary>
        private static bool Loops(string clip) => clip == "Idle" || clip == "Look" || clip == "Walk" || clip == "Run";

        /// <summary>Plays a clip unless a flinch is still showing.</summary>
        private void Play(string clip)
        {
            if (flinch > 0f) return;
            animator.Play(clip, Loops(clip), 0.15f, overrideLock: false);
        }

        private Vector3 Position => ToWorld(LocalPosition);
        private Vector3 Up => ToWorld(LocalRotation) * Vector3.up;

        // --- host brain ------------------------------------------------------
        public override void HostThink(float dt)
        {
            // Timers count down below zero freely. Cooldowns are ready once they reach 0 or less.
            if (dt <= 0) return;
            stateTime += dt;
            cooldown -= dt;
            clawCooldown -= dt;
            flinch -= dt;

            Vector3 position = Position;
            Vector3 eyePos = eye.position;
            // On the first think, it snaps to ground within 1.2 scale below it. With no ground
            // there, it stays in Float, which is the initial state.
            if (!started)
            {
                started = true;
                UpdateGravity();
                if (Probe(position + Up * 0.5f * scale, -Up, 1.2f * scale, out RaycastHit start))
                {
                    Attach(start.point, start.normal, transform.forward, dt, snap: true);
                    Enter(State.Wander);
                }
            }
            if (Time.time >= nextGravityCheck) { nextGravityCheck = Time.time + 1f; UpdateGravity(); }
            float range = QuadShellSettings.AggroRange.Value;
            // The drop-off range is wider than the pick-up range: the squared distance is allowed
            // 4 times range squared, so a target is kept out to twice the range, as far as
            // HostOnDamaged searches.
            if (target != null && (target.IsDead || (Enemies.Chest(target) - position).sqrMagnitude > range * range * 4f)) target = null;
            target = Enemies.Retarget(this, eyePos, range, target);
            bool seen = target != null && Enemies.InSight(eyePos, target, this);
            lostSight = seen ? 0f : lostSight + dt;
            // A target is dropped after 5 s out of sight. It may be picked again by Retarget on a
            // later frame.
            if (target != null && lostSight > 5f) target = null;
            // Running speed from the settings, scaled with the body.
            float run = QuadShellSettings.Speed.Value * scale / 0.7f;

            switch (state)
            {
                case State.Float:
                    Fly(dt, seek: true);
                    break;
                case State.Leap:
                    if (!leapHit && target != null && TouchesPlayer(position, target))
                    {
                        leapHit = true;
                        Enemies.HostDamagePlayer(target, QuadShellSettings.LeapDamage.Value, Enemies.Chest(target), velocity.normalized);
                        // After a hit the leap bounces back at a quarter of its speed, so it does
                        // not pass through the player.
                        velocity *= -0.25f;
                    }
                    // For the first 1.5 s the leap keeps its aimed path instead of being
                    // redirected toward a surface.
                    Fly(dt, seek: stateTime > 1.5f);
                    break;
                case State.Wander:
                    if (target != null) Enter(State.Chase);
                    else
                    {
                        // Decides for a while at a time rather than re-rolling each frame, so a pause reads as one held pause.
                        if (Time.time >= nextWander)
                        {
                            // After a pause it always walks. After a walk there is a 30% chance it
                            // keeps walking.
                            walking = !walking || UnityEngine.Random.value < 0.3f;
                            nextWander = Time.time + (walking ? UnityEngine.Random.Range(2f, 4f) : UnityEngine.Random.Range(1.5f, 3f));
                            var free = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, Up);
                            var home = Vector3.ProjectOnPlane(ToWorld(Home) - position, Up);
                            // Once it is more than 6 m from home, the random direction is biased
                            // back toward home.
                            heading = (home.magnitude > 6f ? home.normalized + free * 0.5f : free).normalized;
                            idleClip = UnityEngine.Random.value < 0.4f ? "Look" : "Idle";
                        }
                        if (walking) Want(heading, run * 0.35f, null);
                    }
                    break;
                case State.Chase:
                    if (target == null) { Enter(State.Wander); break; }
                    Vector3 chest = Enemies.Chest(target), to = chest - position;
                    float d = to.magnitude;
                    // Close enough to claw.
                    if (d < 1.3f * scale + 0.9f)
                    {
                        Face(chest - position, dt);
                        if (clawCooldown <= 0f)
                        {
                            Enter(State.Claw);
                            clawDealt = false;
                            animator.Play("Attack", loop: false, fade: 0.05f, overrideLock: true);
                        }
                    }
                    else if (seen && cooldown <= 0f && d <= QuadShellSettings.LeapRange.Value)
                    {
                        Enter(State.Crouch);
                        animator.Play("Charge", loop: false, fade: 0.08f, overrideLock: true);
                        // The call goes to OnFire on every machine, so the crouch clip and sound
                        // appear everywhere.
                        Enemies.HostFire(this, chest);
                    }
                    else Want(chest - position, run, chest);
                    break;
                case State.Crouch:
                    if (target == null) { Enter(State.Wander); break; }
                    Face(Enemies.Chest(target) - position, dt);
                    if (stateTime >= CrouchTime)
                    {
                        // The aim leads the target by a quarter second of their velocity.
                        Vector3 aim = Enemies.Chest(target) + target.Velocity * 0.25f;
                        Vector3 from = position + Up * 0.5f * scale;
                        velocity = (aim - from).normalized * QuadShellSettings.LeapSpeed.Value;
                        // Under gravity, aim high enough to make up for the drop on the way.
                        Vector3? up = GravityUp;
                        // This adds half of g times the flight time, giving an upward speed that
                        // makes the apex line up with the target. For example, 10 m at 20 m/s
                        // takes 0.5 s, which adds about 2.45 m/s upward.
                        if (up.HasValue) velocity += up.Value * 0.5f * 9.81f * ((aim - from).magnitude / QuadShellSettings.LeapSpeed.Value);
                        // The body is lifted to the launch point so that the first flight probe
                        // does not hit the ground it was standing on.
                        LocalPosition = ToLocal(from);
                        leapHit = false; cooldown = UnityEngine.Random.Range(2.5f, 3.5f);
                        animator.Play("Attack", loop: false, fade: 0.05f, overrideLock: true);
                        Enter(State.Leap);
                    }
                    break;
                case State.Claw:
                    // The claw swipe: a hit dealt once, partway into the clip, if the player is still within reach.
                    if (target != null)
                    {
                        Face(Enemies.Chest(target) - position, dt);
                        if (!clawDealt && stateTime >= 0.2f)
                        {
                            clawDealt = true;
                            // The damage check uses a reach 0.4 m longer than the reach for
                            // starting the claw, so a player stepping back slightly still gets
                            // hit.
                            if ((Enemies.Chest(target) - position).magnitude < 1.3f * scale + 1.3f)
                                Enemies.HostDamagePlayer(target, QuadShellSettings.MeleeDamage.Value, Enemies.Chest(target), (Enemies.Chest(target) - position).normalized);
                        }
                    }
                    // Float and Leap move through Fly; every other state, including Crouch and
                    // Claw, runs Glide with the speed requested this frame (zero unless something
                    // asked).
                    if (stateTime >= 0.5f) { clawCooldown = 1.3f; Enter(target != null ? State.Chase : State.Wander); }
                    break;
            }

            // Glide runs every frame even with nothing requested, so the body slows to a stop and
            // picks its idle clip.
            if (state != State.Float && state != State.Leap) Glide(dt, run);
        }

        /// <summary>
        /// Records what this frame wants, for <see cref="Glide"/> to carry out: a direction to head along and how fast,
        /// plus an optional world-space goal.
        /// </summary>
        private void Want(Vector3 direction, float speed, Vector3? goal)
        {
            wantDir = direction;
            wantSpeed = speed;
            wantGoal = goal;
        }

        /// <summary>
        /// Carries out what this frame wants: turns the walking direction toward it, ramps the speed, walks, and picks the
        /// idle, walk or run clip to match.
        /// </summary>
        private void Glide(float dt, float runSpeed)
        {
            // Movement is worked out relative to the body's own up, not gravity, so it walks on
            // walls and ceilings the same way.
            Vector3 up = Up;
            Vector3 want = Vector3.ProjectOnPlane(wantDir, up);
            moveDir = Vector3.ProjectOnPlane(ToWorld(LocalRotation) * Vector3.forward, up).normalized;
            float speed = wantSpeed;
            if (speed > 0f && want.sqrMagnitude > 0.0001f)
            {
                want.Normalize();
                // Turns fast at a standstill and gives it up as it picks up speed, so it goes round corners instead of round circles.
                float turnRate = Mathf.Lerp(220f, 110f, Mathf.Clamp01(curSpeed / Mathf.Max(0.1f, runSpeed)));
                moveDir = Vector3.RotateTowards(moveDir, want, turnRate * Mathf.Deg2Rad * dt, 0f).normalized;
                // Slows down the further it is facing away from where it wants to go.
                float offWant = Vector3.Angle(moveDir, want);
                speed *= Mathf.Lerp(1f, 0.3f, Mathf.InverseLerp(30f, 120f, offWant));
            }
            else speed = 0f;
            // Acceleration and braking scale with body size: at scale 0.7, it accelerates at 5 and
            // brakes at 8 units per second squared.
            float accel = (speed > curSpeed ? 5f : 8f) * scale / 0.7f;
            curSpeed = Mathf.MoveTowards(curSpeed, speed, accel * dt);
            if (curSpeed > 0.01f) Walk(moveDir, curSpeed, dt, wantGoal);
            // The requests are cleared after use, so a state that stops calling Want brings the
            // body to a stop.
            wantSpeed = 0f;
            wantGoal = null;
            // Only Wander and Chase take their clip from the speed: the other states play their own.
            if (state == State.Wander || state == State.Chase)
                Play(curSpeed < 0.12f * runSpeed ? idleClip : curSpeed < 0.6f * runSpeed ? "Walk" : "Run");
        }

        /// <summary>Records a state change and restarts its timer.</summary>
        private void Enter(State next)
        {
            state = next;
            stateTime = 0f;
        }

        /// <summary>
        /// Takes one step along the surface: climbs onto a wall in the way when that is worth it or slides along it, follows
        /// the ground ahead, drops off an edge to ground below, wraps round an edge onto the face beyond it, and only when
        /// there is nothing at all to hold on to lets go and floats.
        /// </summary>
        private void Walk(Vector3 toward, float speed, float dt, Vector3? goal = null)
        {
            Vector3 up = Up;
            Vector3 position = Position;
            Vector3 along = Vector3.ProjectOnPlane(toward, up);
            if (along.sqrMagnitude < 0.0001f) return;
            along.Normalize();
            float step = speed * dt;
            float reach = scale;
            Vector3? gravityUp = GravityUp;

            // Forward into what is in its way: climb it if that is worth it, else slide along it, or stop and turn away when it is head on.
            if (Probe(position + up * 0.35f * reach, along, step + 0.7f * reach, out RaycastHit wall) && Vector3.Dot(wall.normal, up) < 0.6f)
            {
                if (MayClimb(wall.normal, position, goal, gravityUp))
                {
                    ChangeSurface(up);
                    Attach(wall.point, wall.normal, along, dt, snap: true);
                    return;
                }
                Vector3 glance = Vector3.ProjectOnPlane(along, wall.normal);
                glance = Vector3.ProjectOnPlane(glance, up);
                // When it is almost head on (the remaining slide is under 0.2 in length), it
                // stops. While wandering, it also turns its heading to the mirror direction off
                // the wall.
                if (glance.sqrMagnitude < 0.04f) { if (!goal.HasValue) heading = Vector3.ProjectOnPlane(Vector3.Reflect(along, wall.normal), up).normalized; curSpeed = 0f; return; }
                along = glance.normalized;
            }

            // Ground under the front and back of the body, so a surface that bends is followed rather than left at the first step off it.
            Vector3 ahead = position + along * step;
            bool ahead1 = Probe(ahead + along * 0.45f * reach + up * 0.5f * reach, -up, 1.1f * reach, out RaycastHit g1);
            bool ahead2 = Probe(ahead - along * 0.45f * reach + up * 0.5f * reach, -up, 1.1f * reach, out RaycastHit g2);
            // Front and back ground are averaged only when their normals are within about 60
            // degrees of each other; otherwise the single centre probe decides.
            if (ahead1 && ahead2 && Vector3.Dot(g1.normal, g2.normal) > 0.5f)
            {
                NoteGround(g1.collider);
                Attach((g1.point + g2.point) * 0.5f, (g1.normal + g2.normal).normalized, along, dt, snap: false);
                return;
            }
            if (Probe(ahead + up * 0.5f * reach, -up, 1.1f * reach, out RaycastHit down))
            {
                NoteGround(down.collider);
                Attach(down.point, down.normal, along, dt, snap: false);
                return;
            }

            // Upright under gravity at an edge: drop to ground below it, or else turn back.
            if (gravityUp.HasValue && Vector3.Dot(up, gravityUp.Value) > 0.7f)
            {
                if (Probe(ahead + up * 0.3f * reach, -gravityUp.Value, 4f, out RaycastHit onto))
                {
                    velocity = along * speed * 0.5f - gravityUp.Value * 5f;
                    ChangeSurface(up);
                    Enter(State.Float);
                    return;
                }
                heading = -along;
                return;
            }

            // Otherwise wrap round the edge onto the face beyond it.
            if (Probe(ahead - up * 0.35f * reach + along * 0.3f * reach, -along, 1.2f * reach, out RaycastHit beyond) && (Time.time - surfaceChanged > 0.6f || Vector3.Dot(beyond.normal, up) > 0.6f))
            {
                if (Vector3.Dot(beyond.normal, up) < 0.6f) { ChangeSurface(up); }
                Attach(beyond.point, beyond.normal, along, dt, snap: true);
                return;
            }

            // Nothing to hold on to: float off.
            velocity = along * speed;
            Enter(State.Float);
        }

        /// <summary>Logs the surface beneath each enemy as it changes, once, when debug logging is on.</summary>
        private void NoteGround(Collider ground)
        {
            if (ground == lastGround) return;
            lastGround = ground;
            if (Plugin.DebugShots.Value)
            {
                var r = ground.GetComponent<Renderer>();
                Plugin.Log.LogInfo($"QuadShell {Id} walks on {ground.name} (layer {LayerMask.LayerToName(ground.gameObject.layer)} {ground.gameObject.layer}, " + ground.GetType().Name
                    + ", " + (r != null && r.enabled ? "visible" : "no renderer") + ", parent " + (ground.transform.parent != null ? ground.transform.parent.name : "-") + ")");
            }
        }

        /// <summary>
        /// Stands on <paramref name="point"/> with its up along <paramref name="normal"/> (at once when <paramref name="snap"/>,
        /// else blended over a few frames), facing along <paramref name="direction"/> carried onto the new surface; the wander
        /// heading is carried over too, or reset to the facing after a snap.
        /// </summary>
        private void Attach(Vector3 point, Vector3 normal, Vector3 direction, float dt, bool snap)
        {
            Vector3 old = Up;
            // Without a snap, the up direction blends toward the new normal by about 18% per frame
            // at 60 fps, which smooths bumpy ground.
            Vector3 blend = snap ? normal : Vector3.Slerp(old, normal, 1f - Mathf.Exp(-12f * dt));
            Vector3 surfaced = Vector3.ProjectOnPlane(Quaternion.FromToRotation(old, blend) * direction, blend);
            // This falls back to the current forward when the direction lies along the new normal,
            // so LookRotation never gets a zero vector.
            if (surfaced.sqrMagnitude < 0.0001f) surfaced = Vector3.ProjectOnPlane(transform.forward, blend);
            var facing = Quaternion.LookRotation(surfaced.normalized, blend);
            LocalPosition = ToLocal(point);
            LocalRotation = ToLocal(facing);
            moveDir = surfaced.normalized;
            Vector3 held = Vector3.ProjectOnPlane(heading, blend);
            heading = snap || held.sqrMagnitude < 0.0001f ? surfaced.normalized : held.normalized;
        }

        /// <summary>Turns to face <paramref name="direction"/> along its own up, without touching where it is.</summary>
        private void Face(Vector3 direction, float dt)
        {
            Vector3 up = Up;
            Vector3 flat = Vector3.ProjectOnPlane(direction, up);
            if (flat.sqrMagnitude < 0.0001f) return;
            LocalRotation = Quaternion.Slerp(LocalRotation, ToLocal(Quaternion.LookRotation(flat, up)), 1f - Mathf.Exp(-6f * dt));
        }

        // --- fast flight -----------------------------------------------------

        /// <summary>
        /// Moves through the air: falls under gravity, or without gravity drifts toward whatever pulls it in; when seeking it
        /// heads for the nearest surface, and it attaches to whatever it runs into.  In flight it keeps upright under gravity,
        /// else turns its feet to trail behind the way it is going.
        /// </summary>
        /// <param name="seek">looking for a new surface to head for</param>
        private void Fly(float dt, bool seek)
        {
            Vector3 position = Position;
            Vector3? gravityUp = GravityUp;
            if (gravityUp.HasValue)
            {
                velocity -= gravityUp.Value * 9.81f * dt;
                // Under gravity it only redirects toward a surface after 3 s of falling.
                seek &= stateTime > 3f;
            }
            else if (seek)
            {
                if (Time.time >= nextPull)
                {
                    nextPull = Time.time + 0.5f;
                    // The pull is refreshed every half second and held in parent space, so a
                    // rotating ship keeps it pointing the right way.
                    pullLocal = EnemyFall.Pull(position, null, out Vector3 pullWorld, out _)
                        ? Anchors.DirectionToLocal(AnchorId, pullWorld) : Vector3.zero;
                }
                velocity += ToWorld(Quaternion.identity) * pullLocal * 9.81f * dt;
                // Speed is capped at 25 m/s so a long pull does not build up without limit.
                velocity = Vector3.ClampMagnitude(velocity, 25f);
            }
            if (state == State.Float) Play("Idle");
            if (seek)
            {
                // Too slow, too long in the air, or heading at nothing: make for the nearest surface.
                if (velocity.sqrMagnitude < 1f || stateTime > 3f || !Probe(position, velocity.normalized, 40f, out _))
                {
                    // The speed toward the nearest surface is at least 6 m/s. Resetting stateTime
                    // gives each new course 3 s before it is re-chosen.
                    if (NearestSurface(position, 40f, out RaycastHit near, GravityUp.HasValue)) velocity = (near.point - position).normalized * Mathf.Max(6f, velocity.magnitude);
                    stateTime = 0f;
                }
            }
            Vector3 move = velocity * dt;
            float dist = move.magnitude;
            // The probe reaches 0.4 scale beyond this frame's move, so it lands a little before
            // touching the surface instead of sinking into it.
            if (dist > 0.00001f && Probe(position, move / dist, dist + 0.4f * scale, out RaycastHit hit))
            {
                Attach(hit.point, hit.normal, Vector3.ProjectOnPlane(velocity, hit.normal), dt, snap: true);
                velocity = Vector3.zero; curSpeed = 0f;
                // Any landing ends the flight, including a leap. It goes back to Chase when it has
                // a target and to Wander when it does not.
                Enter(target != null ? State.Chase : State.Wander);
            }
            else
            {
                LocalPosition = ToLocal(position + move);
                if (gravityUp.HasValue)
                {
                    Vector3 awayFromSpine = Vector3.ProjectOnPlane(transform.forward, gravityUp.Value);
                    if (awayFromSpine.sqrMagnitude > 0.0001f)
                        LocalRotation = Quaternion.Slerp(LocalRotation, ToLocal(Quaternion.LookRotation(awayFromSpine, gravityUp.Value)), 1f - Mathf.Exp(-6f * dt));
                }
                else if (velocity.sqrMagnitude > 0.01f)
                {
                    // Feet trail behind the flight; the small bias along the velocity keeps LookRotation from degenerating.
                    Vector3 onto = Vector3.ProjectOnPlane(transform.forward, -velocity.normalized);
                    var face = Quaternion.LookRotation(onto.normalized + velocity.normalized * 0.01f, -velocity.normalized);
                    LocalRotation = Quaternion.Slerp(LocalRotation, ToLocal(face), 1f - Mathf.Exp(-4f * dt));
                }
            }
        }
        /// <summary>Probes in every direction at once and returns the closest solid surface within <paramref name="range"/>.</summary>
        public static bool NearestSurface(Vector3 from, float range, out RaycastHit nearest, bool aboard = false)
        {
            nearest = default;
            float best = float.MaxValue;
            foreach (Vector3 d in Directions)
            {
                if (Cast(from, d, range, out RaycastHit hit, aboard) && hit.distance < best) { nearest = hit; best = hit.distance; }
            }
            return best < float.MaxValue;
        }

        /// <summary>Swells the model slightly while it flashes.</summary>
        protected override void OnFlash(bool on) => animator.transform.localScale = Vector3.one * scale * (on ? 1.06f : 1f);

        public override void Die()
        {
            ShotEffects.Burst(transform.position + transform.up * 0.6f * scale, Enemies.DeathColor);
            Destroy(gameObject);
        }
    }
}
