using System.Linq;
using CG.Game.Player;
using CG.Objects;
using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>
    /// An "EyeDrone": hovering left in the void since before anyone got here. It drifts between a few spots near where
    /// it was left (its anchor rides with the station/ship), stops and powers up when something's in sight, and fires
    /// slow cannon bolts.
    /// </summary>
    internal sealed class EyeDroneEnemy : Enemy
    {
        enum State { Wander, Chase, Charge, Recover }

        EnemyModel model;
        EnemyAnimator animator;
        Transform muzzle;
        float scale;
        State state;
        float stateTime, cooldown, lostSight;
        float flinch;                       // a hit's reaction keeps the idle reaction down
        Vector3 wanderTarget;
        float nextWander;
        Player target;

        protected override float BarHeight { get { return 0.85f * scale; } }

        protected override void Build()
        {
            scale = Mathf.Max(0.2f, Plugin.DroneScale.Value);
            model = EnemyModel.Load("eyedrone");
            animator = model.Build(transform);
            animator.transform.localScale = Vector3.one * scale;
            animator.Play("Idle", true, 0f, false);
            var col = gameObject.AddComponent<SphereCollider>();
            col.radius = 0.5f * scale;
            muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(transform, false);
            muzzle.localPosition = new Vector3(0f, 0f, 0.55f * scale);
            wanderTarget = LocalPosition;
            gameObject.AddComponent<DroneHum>();
        }

        /// <summary>clip index in the model's manifest - the host's Idle/Look/Charging/Attack/Hit - mirrored on the client</summary>
        public override int AnimIndex { get { return model.Manifest.clips.IndexOf(animator.Current); } }

        /// <summary>only the clips that loop play that way - the one-shots play once, the rest of their cycle's in the Animator's Exit chain</summary>
        static bool Loops(string clip) { return clip == "Idle" || clip == "Look"; }

        public override void ApplyAnim(int index)
        {
            if (index < 0 || index >= model.Manifest.clips.Count) return;
            var clip = model.Manifest.clips[index];
            animator.Play(clip, Loops(clip), 0.15f, false);
        }

        /// <summary>plays on every client (the host triggers via AnimIndex, the puppets receive it)</summary>
        void Play(string clip) { animator.Play(clip, Loops(clip), 0.15f, false); }

        public override void HostThink(float dt)
        {
            stateTime += dt;
            cooldown -= dt;
            flinch -= dt;
            var pos = WorldPosition;                                    // every drone rides with its anchor
            var aim = muzzle.position;
            var aggro = Plugin.DroneAggroRange.Value;
            // The target is dropped once it is dead or beyond 1.5x the aggro distance squared
            // (about 1.22x in metres), so a chase doesn't end the moment the player steps past the
            // aggro range.
            if (target != null && (target.IsDead || (target.Chest() - pos).sqrMagnitude > aggro * aggro * 1.5f)) target = null;
            target = Enemies.Retarget(this, pos, aggro, target);
            var hasSight = target != null && Enemies.InSight(aim, target, this);
            // lostSight keeps counting while no target is set; after more than 4 s out of sight
            // the target is dropped even though it is still in range.
            lostSight = hasSight ? 0f : lostSight + dt;
            if (target != null && lostSight > 4f) target = null;

            switch (state)
            {
                case State.Wander:
                    if (target != null) { Enter(State.Chase); break; }
                    // A new wander point is chosen every 3-6 s, or sooner once within 0.5 m (0.25
                    // squared) of the old one.
                    if (Time.time >= nextWander || (ToWorld(wanderTarget) - pos).sqrMagnitude < 0.25f)
                    {
                        nextWander = Time.time + Random.Range(3f, 6f);
                        var offset = Random.insideUnitSphere * Plugin.DroneWanderRadius.Value;
                        // Only the vertical part is squashed to 10%, so in gravity the spread
                        // stays in a flat band around Home.
                        if (inGravity) offset.y *= 0.1f;                 // gravity keeps them in a flat band
                        wanderTarget = Home + offset;
                        if (flinch <= 0f) Play(Random.value < 0.4f ? "Look" : "Idle");   // they take a look at something
                    }
                    MoveTowards(ToWorld(wanderTarget), Plugin.DroneSpeed.Value * 0.4f, dt);
                    Face(ToWorld(wanderTarget) - pos, dt, 2f);
                    break;

                case State.Chase:
                    if (target == null) { Enter(State.Wander); break; }
                    // Set from the last target so that the later wander uses either the flat band
                    // or the full sphere.
                    inGravity = target.IsInSpace == false;
                    var chest = target.Chest();
                    var up = target.transform.up;
                    var flat = Vector3.ProjectOnPlane(pos - chest, up);
                    var distance = flat.magnitude;
                    // drift over the player: sideways of them by GravityRange, GravityHeight metres up from wherever they stand
                    var destination = chest + (distance > 0.01f ? flat / distance : -transform.forward) * Plugin.DroneGravityRange.Value + up * Plugin.DroneGravityHeight.Value;
                    // distance is reused here as the full 3D chest distance for the attack-range
                    // check.
                    distance = (pos - chest).magnitude;
                    MoveTowards(destination, Plugin.DroneSpeed.Value, dt);
                    Face(chest - pos, dt, 6f);
                    if (flinch <= 0f) Play("Idle");   // back to the cycle once they're done reacting
                    // The charge starts only with sight, a spent cooldown and the target in range.
                    // It then commits: losing sight no longer cancels it, only losing the target
                    // does.
                    if (hasSight && cooldown <= 0f && distance <= Plugin.DroneAttackRange.Value) { Enter(State.Charge); Play("Charging"); }
                    break;

                case State.Charge:
                    if (target == null) { Enter(State.Wander); break; }
                    Face(target.Chest() - pos, dt, 8f);
                    if (stateTime >= Plugin.DroneChargeTime.Value)
                    {
                        Enemies.HostFire(this, target.Chest());
                        animator.Play("Attack", false, 0.05f, true);   // one-shot, its Exit state carries the host on to Idle
                        // ±15% jitter keeps several drones from firing in lockstep.
                        cooldown = Plugin.DroneFireCooldown.Value * Random.Range(0.85f, 1.15f);
                        Enter(State.Recover);
                    }
                    break;

                case State.Recover:
                    if (target != null) Face(target.Chest() - pos, dt, 6f);
                    // A fixed half-second pause after each shot comes before chasing again.
                    if (stateTime >= 0.5f) Enter(target != null ? State.Chase : State.Wander);
                    break;
            }
        }

        void Enter(State next) { state = next; stateTime = 0f; }

        public override void HostOnDamaged()
        {
            if (state == State.Charge) return;             // mid-firing pose; the cannons don't recoil
            flinch = 0.3f;
            animator.Play("Hit", false, 0.05f, true);      // one-shot reaction, back to Idle in its Exit state
        }

        void MoveTowards(Vector3 destination, float speed, float dt)
        {
            var pos = WorldPosition;
            // The step is capped at speed * dt, so the drone never overshoots the destination.
            var delta = Vector3.ClampMagnitude(destination - pos, speed * dt);
            var distance = delta.magnitude;
            if (distance < 0.0001f) return;
            var radius = 0.45f * scale;
            // The cast runs 0.3 m past the step so that the drone stops short of surfaces instead
            // of touching them.
            foreach (var hit in Physics.SphereCastAll(pos, radius, delta / distance, distance + 0.3f, Enemies.SightMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.transform.IsChildOf(transform) || hit.distance <= 0f) continue;   // its own collider
                // Each hit removes the part of the step going into its surface, so the drone
                // slides along walls. Several hits can remove it in turn.
                delta = Vector3.ProjectOnPlane(delta, hit.normal);              // slide round it (the hit's already in world space)
            }
            if (Containment.Blocks(pos, pos + delta))
            {
                // axis split when the deflection dead-ends against the zone wall
                var best = Vector3.zero;
                foreach (var axis in new[] { Vector3.right, Vector3.up, Vector3.forward })
                {
                    var part = Vector3.Project(delta, axis);           // world delta
                    // Only the single largest unblocked axis part is kept. If all are blocked or
                    // zero, best stays zero and the drone holds still this tick.
                    if (part.sqrMagnitude <= best.sqrMagnitude) continue;  // strict - a zero part wins nothing
                    if (Containment.Blocks(pos, pos + part)) continue;  // this axis walks into the wall too
                    best = part;
                }
                delta = best;
            }
            LocalPosition = ToLocal(pos + delta);
        }

        void Face(Vector3 direction, float dt, float rate)
        {
            if (direction.sqrMagnitude < 0.01f) return;
            var targetRot = ToLocal(Quaternion.LookRotation(direction, Vector3.up));
            // 1 - e^(-rate*dt) makes the turn smoothing frame-rate independent. At rate 6 and dt
            // 0.016, about 9% of the remaining turn closes per frame.
            LocalRotation = Quaternion.Slerp(LocalRotation, targetRot, 1f - Mathf.Exp(-rate * dt));
        }

        public override void OnFire(Vector3 aim)
        {
            // The host already played Attack in HostThink, so only clients play it here.
            if (Photon.Pun.PhotonNetwork.IsMasterClient == false && Photon.Pun.PhotonNetwork.InRoom) animator.Play("Attack", false, 0.05f, true);
            EnemyBolt.Spawn(muzzle.position, aim, this);
            ShotEffects.PlayAt("blaster-rifle-shot-1", muzzle.position, Plugin.DroneShotVolume.Value, 55f, Random.Range(0.78f, 0.86f) * 1.2f);
        }

        protected override void OnFlash(bool on)
        {
            animator.transform.localScale = Vector3.one * scale * (on ? 1.08f : 1f);
        }

        bool inGravity = true;   // false once the target was out in space: the wander then spreads in every direction instead of a flat band
    }
}
