using System;
using System.Collections.Generic;
using System.Linq;
using CG.Game.Player;
using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>
    /// When something holds a blaster, its arms are driven by that blaster's grip.
    /// 
    /// The grip is learned while the carrier holds the blaster still (`Learn`): the hand
    /// position and rotation on the gun and the elbow position, averaged over a number of
    /// frames. Once learned, both arms are solved onto it every frame (only the strong arm
    /// for a thrown weapon), the gun is pulled back when a grip is out of reach, and the
    /// fingers are curled toward it. Each gun's learned hold is remembered per rig, so
    /// switching guns keeps every hold; `Relearn(gunId)` drops one gun's hold and
    /// `Relearn()` drops them all.
    /// </summary>
    internal static class GunArms
    {
        /// <summary>
        /// Number of still frames averaged before a grip counts as learned.
        /// </summary>
        private const int SamplesNeeded = 20;

        /// <summary>
        /// The frame of the last camera tick (`AfterCamera`).
        /// </summary>
        private static int cameraFrame;
        private sealed class Carrier
        {
            public Player Player;
            public Blaster PendingBlaster;
            public bool PendingStill;
            public List<Rig> Rigs = new List<Rig>();
            /// <summary>
            /// -10 keeps every frame stamp well before frame 0, so no stale stamp matches early
            /// frames or passes the "within two frames" test.
            /// </summary>
            public int BlasterFrame = -10;
            public int IkFrame = -10;
            public int RanFrame = -10;
        }

        private sealed class Rig
        {
            public Animator Animator;
            public Transform Chest;
            public Transform LeftShoulder;
            public Transform RightShoulder;
            public Arm Left;
            public Arm Right;

            /// <summary>
            /// The remembered holds of the guns this rig held before, by gun id.
            /// </summary>
            public readonly Dictionary<string, Saved> Grips = new Dictionary<string, Saved>();
            public bool Learned;
            public int Samples;
            public Quaternion LeftShoulderRest;
            public Quaternion RightShoulderRest;
            public float Weight;
            public string GunId;
        }

        /// <summary>
        /// One arm's shoulder, elbow, wrist and finger chains, for one blaster.
        /// </summary>
        private sealed class Arm
        {
            public bool IsRight;
            public Transform Upper, Lower, Hand;

            /// <summary>
            /// The learned hold against one blaster: the hand's position and rotation in
            /// the blaster's own local space.
            /// </summary>
            public Vector3 GripPosition;
            public Quaternion GripRotation;

            /// <summary>
            /// The elbow's learned position, blaster local space. `Vector3.zero` means no
            /// evidence yet.
            /// </summary>
            public Vector3 ElbowPosition;

            /// <summary>
            /// The finger chains, three bones each from the palm outward.
            /// </summary>
            public Transform[][] Fingers;
            public Quaternion[][] FingerRest;
        }

        /// <summary>
        /// A remembered hold of one blaster - one per gun, so several can be remembered
        /// side by side. The whole arm state travels with a gun, because it was learned
        /// with that gun, its pair of grips in particular: learned grip positions mean
        /// nothing on another gun.
        /// </summary>
        private sealed class Saved
        {
            public bool Learned;
            public int Samples;
            public Quaternion LeftShoulderRest, RightShoulderRest;

            /// <summary>Per hand: the remembered hold.</summary>
            public Vector3 LeftPosition, RightPosition;

            public Vector3 LeftElbow, RightElbow;
            public Quaternion LeftRotation, RightRotation;
            public Quaternion[][] LeftFingers, RightFingers;
        }

        private static readonly Dictionary<int, Carrier> Carriers =
            new Dictionary<int, Carrier>();

        private static readonly HumanBodyBones[][] RightFingers =
        {
            new[] { HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal },
            new[] { HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal },
            new[] { HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal },
            new[] { HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal },
            new[] { HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal },
        };
        private static readonly HumanBodyBones[][] LeftFingers =
        {
            new[] { HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal },
            new[] { HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal },
            new[] { HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal },
            new[] { HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal },
            new[] { HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal },
        };
        private static readonly float[] JointAngles = { 60f, 75f, 45f };
        private static readonly float[] ThumbAngles = { 15f, 30f, 35f };

        /// <summary>
        /// Throttle instants for the reach log and the relearn log.
        /// </summary>
        private static float nextReachLog, nextRelearnLog;

        /// <summary>
        /// Forgets the learned hold of one gun, so the next carry learns it afresh -
        /// called when that gun's grip setting changed. Every arm's record of it is
        /// dropped; other guns' holds are untouched.
        /// </summary>
        public static void Relearn(string gunId)
        {
            // The log is throttled to once per 2 s of unscaled time, so repeated setting changes
            // do not flood it.
            if (Time.unscaledTime >= nextRelearnLog)
            {
                nextRelearnLog = Time.unscaledTime + 2f;
                Plugin.Log.LogInfo(
                    $"Grip settings of {gunId} changed: re-learning it (stand still a moment)");
            }

            foreach (Carrier carrier in Carriers.Values)
            {
                foreach (Rig rig in carrier.Rigs)
                {
                    // The current gun's hold is also reset in place. Otherwise `UseGun` would keep
                    // using it without looking it up again.
                    rig.Grips.Remove(gunId);
                    if (rig.GunId == gunId)
                    {
                        rig.Learned = false;
                        rig.Samples = 0;
                        rig.Weight = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Switches the rig to the given gun: the current gun's learned state is saved,
        /// and the new gun's remembered state is restored, or learning starts afresh.
        /// </summary>
        private static void UseGun(Rig rig, string gunId)
        {
            if (rig.GunId == gunId)
            {
                return;
            }

            // The outgoing gun's state is saved before it is overwritten. Finger rest arrays are
            // stored by reference, and a fresh learn replaces the array rather than changing it in
            // place.
            if (rig.GunId != null)
            {
                rig.Grips[rig.GunId] = new Saved
                {
                    Learned = rig.Learned,
                    Samples = rig.Samples,
                    LeftShoulderRest = rig.LeftShoulderRest,
                    RightShoulderRest = rig.RightShoulderRest,
                    LeftPosition = rig.Left.GripPosition,
                    RightPosition = rig.Right.GripPosition,
                    LeftElbow = rig.Left.ElbowPosition,
                    RightElbow = rig.Right.ElbowPosition,
                    LeftRotation = rig.Left.GripRotation,
                    RightRotation = rig.Right.GripRotation,
                    LeftFingers = rig.Left.FingerRest,
                    RightFingers = rig.Right.FingerRest,
                };
            }

            rig.GunId = gunId;
            // Weight restarts at zero on every gun change, so even a remembered hold fades in.
            rig.Weight = 0f;
            if (rig.Grips.TryGetValue(gunId, out Saved saved))
            {
                rig.Learned = saved.Learned;
                rig.Samples = saved.Samples;
                rig.LeftShoulderRest = saved.LeftShoulderRest;
                rig.RightShoulderRest = saved.RightShoulderRest;
                rig.Left.GripPosition = saved.LeftPosition;
                rig.Right.GripPosition = saved.RightPosition;
                rig.Left.ElbowPosition = saved.LeftElbow;
                rig.Right.ElbowPosition = saved.RightElbow;
                rig.Left.GripRotation = saved.LeftRotation;
                rig.Right.GripRotation = saved.RightRotation;
                rig.Left.FingerRest = saved.LeftFingers;
                rig.Right.FingerRest = saved.RightFingers;
            }
            else
            {
                // Grip and elbow positions keep the old gun's values here. That is harmless
                // because learning overwrites them on its first sample.
                rig.Learned = false;
                rig.Samples = 0;
                rig.Left.FingerRest = null;
                rig.Right.FingerRest = null;
            }
        }

        /// <summary>
        /// Forgets every learned grip, so every arm learns its blaster again.
        /// </summary>
        public static void Relearn()
        {
            foreach (Carrier carrier in Carriers.Values)
            {
                foreach (Rig rig in carrier.Rigs)
                {
                    rig.Learned = false;
                    rig.Samples = 0;
                    rig.Weight = 0f;
                    rig.Grips.Clear();
                }
            }
        }

        /// <summary>
        /// The carrier's shoulder middle, or `null` when the carrier has no humanoid rig.
        /// </summary>
        public static Vector3? ShoulderPivot(Player carrier)
        {
            Rig rig = MainRig(carrier);
            if (rig == null)
            {
                return null;
            }

            // Callers must only pass players with a rig. `BuildRig` guarantees both upper arms
            // exist.
            return (rig.Left.Upper.position + rig.Right.Upper.position) * 0.5f;
        }

        /// <summary>
        /// The carrier's chest: the main rig's chest bone, or for a rigless body a point
        /// 1.3 m up the body's own up axis from its transform origin.
        /// </summary>
        public static Vector3 Chest(Player carrier)
        {
            Rig rig = MainRig(carrier);
            if (rig == null || rig.Chest == null)
            {
                // The 1.3 m fallback follows the body's up axis, so it tilts with the body.
                return carrier.transform.position + carrier.transform.up * 1.3f;
            }

            return rig.Chest.position;
        }

        /// <summary>
        /// Whether the local player is seen from their own eyes: the main camera sits
        /// within 0.45 m of their head bone. Nobody else is tested.
        /// </summary>
        public static bool IsFirstPersonView(Player player)
        {
            if (player != LocalPlayer.Instance || Camera.main == null)
            {
                return false;
            }

            Transform head = MainRig(player)?.Animator.GetBoneTransform(HumanBodyBones.Head);
            if (head != null)
            {
                // Squared distances are compared to avoid a square root. The limit is 0.45 m.
                return (Camera.main.transform.position - head.position).sqrMagnitude
                       < 0.45f * 0.45f;
            }

            return false;
        }

        /// <summary>
        /// Queues the arms for a held blaster, applied once this frame's ticks are in
        /// (`TryRun`). A player without a humanoid rig just gets the blaster placed.
        /// </summary>
        public static void Queue(Player player, Blaster blaster, bool still)
        {
            Carrier carrier = CarrierOf(player);
            if (carrier == null)
            {
                blaster.Place(player);
                return;
            }

            carrier.PendingBlaster = blaster;
            carrier.PendingStill = still;
            carrier.BlasterFrame = Time.frameCount;
            // During the late-update pass, running is left to later ticks or `FinalPass`.
            if (!AfterLateUpdate.Running)
            {
                TryRun(carrier);
            }
        }

        /// <summary>
        /// Runs every carrier that queued a blaster this frame but has not run yet.
        /// </summary>
        public static void FinalPass()
        {
            int frame = Time.frameCount;
            foreach (Carrier carrier in Carriers.Values)
            {
                if (carrier.BlasterFrame == frame && carrier.RanFrame != frame)
                {
                    RunNow(carrier);
                }
            }
        }

        /// <summary>
        /// Stamps the carrier's IK tick for this frame and runs it if everything else is in.
        /// </summary>
        public static void AfterCharacterIK(Component ik)
        {
            Player player = ik.GetComponentInParent<Player>();
            if (player == null || !Carriers.TryGetValue(player.GetInstanceID(), out Carrier carrier))
            {
                return;
            }

            carrier.IkFrame = Time.frameCount;
            TryRun(carrier);
        }

        /// <summary>
        /// Stamps the camera tick for this frame and runs the local player if everything
        /// else is in.
        /// </summary>
        public static void AfterCamera()
        {
            cameraFrame = Time.frameCount;
            LocalPlayer local = LocalPlayer.Instance;
            if (local != null && Carriers.TryGetValue(local.GetInstanceID(), out Carrier carrier))
            {
                TryRun(carrier);
            }
        }

        /// <summary>
        /// Runs the deferred placement once per frame, after the blaster was queued this
        /// frame and - when they ticked recently - the carrier's IK and, for the local
        /// player, the camera have ticked this frame too.
        /// </summary>
        private static void TryRun(Carrier carrier)
        {
            int frame = Time.frameCount;
            bool local = carrier.Player == LocalPlayer.Instance;
            // A tick that fired within the last two frames but not yet in this one is waited for,
            // so the arms go on after IK and camera. A tick that stopped firing for longer no
            // longer holds the run back. Later, `FinalPass` runs anyone still pending.
            if (AfterLateUpdate.Running || carrier.RanFrame == frame
                || carrier.BlasterFrame != frame
                || (carrier.IkFrame != frame && carrier.IkFrame >= frame - 2)
                || (local && cameraFrame != frame && cameraFrame >= frame - 2))
            {
                return;
            }

            RunNow(carrier);
        }

        /// <summary>
        /// Positions the blaster and, when the arms driver is on, drives the rig. Runs
        /// once per frame per carrier.
        /// </summary>
        private static void RunNow(Carrier carrier)
        {
            // The run is stamped before the null check, so a missing blaster or player still
            // counts as this frame's run.
            carrier.RanFrame = Time.frameCount;
            Blaster blaster = carrier.PendingBlaster;
            if (blaster == null || carrier.Player == null)
            {
                return;
            }

            blaster.Place(carrier.Player);
            if (Plugin.ArmIK.Value)
            {
                Run(carrier, blaster);
            }
        }

        private static void Run(Carrier carrier, Blaster blaster)
        {
            Transform gun = blaster.transform;
            string gunId = blaster.DefId;
            bool shifted = false;

            foreach (Rig rig in carrier.Rigs)
            {
                if (rig.Animator == null || !rig.Animator.isActiveAndEnabled)
                {
                    continue;
                }

                UseGun(rig, gunId);

                if (!rig.Learned)
                {
                    // Learning only takes frames where the gun is held still.
                    if (carrier.PendingStill)
                    {
                        Learn(rig, gun);
                    }
                }
                else
                {
                    // The hold fades in over 0.25 s of frame time.
                    rig.Weight = Mathf.MoveTowards(rig.Weight, 1f, Time.deltaTime / 0.25f);

                    // The shoulders are eased back toward their learned rest before the
                    // arms are solved from them.
                    float settle = Mathf.Clamp01(Plugin.SteadyShoulders.Value);
                    // A settle of 1 snaps the shoulders to their learned rest, and 0 leaves the
                    // animation alone.
                    if (settle > 0f)
                    {
                        if (rig.LeftShoulder != null)
                        {
                            rig.LeftShoulder.localRotation = Quaternion.Slerp(
                                rig.LeftShoulder.localRotation, rig.LeftShoulderRest, settle);
                        }

                        if (rig.RightShoulder != null)
                        {
                            rig.RightShoulder.localRotation = Quaternion.Slerp(
                                rig.RightShoulder.localRotation, rig.RightShoulderRest, settle);
                        }
                    }

                    // The gun is shifted once per carrier, by the largest pull any of the
                    // driven arms needs to reach its grip.
                    Vector3 up = rig.Animator.transform.up;
                    // The gun is shifted by the first driven rig only. Later rigs of the same
                    // carrier solve against the already moved gun.
                    if (!shifted)
                    {
                        shifted = true;
                        Vector3 push = Vector3.zero;
                        Vector3 barrel = gun.forward;
                        foreach (Arm arm in blaster.Def.Thrown
                            ? new[] { rig.Right } : new[] { rig.Left, rig.Right })
                        {
                            if (arm.Lower == null)
                            {
                                continue;
                            }

                            // Reach is the bone lengths of the current pose, times 0.985, so a
                            // grip is pulled in slightly before the arm would lock straight.
                            float reach = ((arm.Lower.position - arm.Upper.position).magnitude
                                           + (arm.Hand.position - arm.Lower.position).magnitude)
                                          * 0.985f;
                            Vector3 grip = gun.TransformPoint(arm.GripPosition);
                            Vector3 offset = grip - arm.Upper.position;
                            // Reachable grips are left alone.
                            if (offset.magnitude > reach)
                            {
                                // Back along the barrel to where it crosses the arm's
                                // reach, or straight toward the shoulder when the barrel
                                // never crosses it.
                                float along = Vector3.Dot(offset, barrel);
                                // Law of cosines along the barrel: solve |offset - s*barrel| =
                                // reach for s, taking the smaller root. With along 0.8, |offset|²
                                // 0.8 and reach 0.6, disc is 0.64 - 0.44 = 0.2, so s ≈ 0.35.
                                float disc = along * along
                                             - (offset.sqrMagnitude - reach * reach);
                                // The barrel route is taken only when the crossing lies in front
                                // of the shoulder (positive root). Otherwise the gun moves
                                // straight back toward the shoulder by the excess, e.g. 0.1 m when
                                // the grip is 0.7 m off and reach is 0.6 m.
                                Vector3 pull = disc >= 0f && along - Mathf.Sqrt(disc) > 0f
                                    ? -barrel * (along - Mathf.Sqrt(disc))
                                    : -offset.normalized * (offset.magnitude - reach);
                                // Only the longest pull among the arms is kept, so one shift
                                // brings every grip within reach, not just one.
                                if (pull.sqrMagnitude > push.sqrMagnitude)
                                {
                                    push = pull;
                                }
                            }
                        }

                        if (push != Vector3.zero)
                        {
                            // The pull is scaled by the blend weight, so the gun eases back in
                            // while a learned hold fades in.
                            blaster.Shift(push * rig.Weight);
                        }
                    }

                    // A thrown weapon is held by the strong arm alone.
                    Solve(rig.Right, gun, rig.Weight, up);
                    if (!blaster.Def.Thrown)
                    {
                        Solve(rig.Left, gun, rig.Weight, up);
                    }

                    // Only checked at full weight, so hands still fading in are not reported as
                    // short.
                    if (Plugin.DebugShots.Value && Time.unscaledTime >= nextReachLog
                        && rig.Weight >= 1f)
                    {
                        float right = Vector3.Distance(
                            rig.Right.Hand.position, gun.TransformPoint(rig.Right.GripPosition));
                        float left = Vector3.Distance(
                            rig.Left.Hand.position, gun.TransformPoint(rig.Left.GripPosition));
                        if (right > 0.02f || left > 0.02f)
                        {
                            nextReachLog = Time.unscaledTime + 1f;
                            Plugin.Log.LogInfo(
                                $"Gun arms: hands short of the grip (right {right:0.000} m, left {left:0.000} m): out of reach");
                        }
                    }

                    Curl(rig.Right, gun, Plugin.FingerCurl.Value * rig.Weight);
                    if (!blaster.Def.Thrown)
                    {
                        Curl(rig.Left, gun, Plugin.SupportFingerCurl.Value * rig.Weight);
                    }
                }
            }
        }

        private static Rig MainRig(Player player)
        {
            Carrier carrier = CarrierOf(player);
            return carrier != null && carrier.Rigs.Count > 0 ? carrier.Rigs[0] : null;
        }

        private static Carrier CarrierOf(Player player)
        {
            int id = player.GetInstanceID();
            // A carrier with no rigs, or with a destroyed animator, is rebuilt rather than reused.
            if (Carriers.TryGetValue(id, out Carrier carrier) && carrier.Rigs.Count > 0)
            {
                // A carrier is reused while all its animators live; otherwise its rigs
                // are rebuilt from the player's current humanoid animators.
                if (carrier.Rigs.All(rig => rig.Animator != null))
                {
                    return carrier;
                }
            }

            // The frame stamps carry over, so a rebuild in the middle of a frame does not run the
            // same carrier twice or lose its queue.
            var built = new Carrier { Player = player };
            if (carrier != null)
            {
                built.BlasterFrame = carrier.BlasterFrame;
                built.IkFrame = carrier.IkFrame;
                built.RanFrame = carrier.RanFrame;
            }

            var pieces = new List<string>();
            foreach (Animator animator in player.GetComponentsInChildren<Animator>(true))
            {
                int renderers = animator.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Count(s => s.enabled);
                pieces.Add(
                    $"{animator.name} (human {animator.isHuman}, enabled {animator.isActiveAndEnabled}, {renderers} skinned meshes)");
                if (!animator.isHuman || animator.avatar == null)
                {
                    continue;
                }

                Rig rig = BuildRig(animator);
                if (rig != null)
                {
                    built.Rigs.Add(rig);
                }
            }

            // Without a humanoid rig that has both hands and upper arms, nothing is stored.
            // `CarrierOf` keeps returning null, and callers only place the blaster.
            if (built.Rigs.Count == 0)
            {
                return null;
            }

            // Logged only on the first build for a player, not on rebuilds.
            if (carrier == null)
            {
                Plugin.Log.LogInfo(
                    $"Gun arms for {player.name}: {built.Rigs.Count} humanoid rig(s) driven. Animators: {string.Join("; ", pieces)}");
            }

            Carriers[id] = built;
            return built;
        }

        /// <summary>
        /// Finds the animator's chest, shoulder, arm and finger bones. A rig without both
        /// hands and both upper arms is not driven at all.
        /// </summary>
        private static Rig BuildRig(Animator animator)
        {
            Arm ReadArm(bool right) => new Arm
            {
                IsRight = right,
                Upper = animator.GetBoneTransform(right ? HumanBodyBones.RightUpperArm : HumanBodyBones.LeftUpperArm),
                Lower = animator.GetBoneTransform(right ? HumanBodyBones.RightLowerArm : HumanBodyBones.LeftLowerArm),
                Hand = animator.GetBoneTransform(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand),
                Fingers = (right ? RightFingers : LeftFingers)
                    .Select(chain => chain.Select(animator.GetBoneTransform).ToArray())
                    .ToArray(),
            };

            var rig = new Rig
            {
                Animator = animator,
                Chest = animator.GetBoneTransform(HumanBodyBones.UpperChest)
                        ?? animator.GetBoneTransform(HumanBodyBones.Chest),
                LeftShoulder = animator.GetBoneTransform(HumanBodyBones.LeftShoulder),
                RightShoulder = animator.GetBoneTransform(HumanBodyBones.RightShoulder),
                Left = ReadArm(false),
                Right = ReadArm(true),
            };

            // Forearms and fingers may be missing; the solver and curl skip them one by one.
            if (rig.Right.Hand == null || rig.Left.Hand == null
                                       || rig.Right.Upper == null || rig.Left.Upper == null)
            {
                return null;
            }

            return rig;
        }

        /// <summary>
        /// Builds the grip mold while somebody holds the blaster still: the hands' hold on
        /// the gun, the elbows and the shoulders are averaged over the samples, and once
        /// enough are in the fingers' pose is taken as their rest and the grip counts as
        /// learned.
        /// </summary>
        private static void Learn(Rig rig, Transform gun)
        {
            rig.Samples++;
            // Samples only grow here, and reset to 0 on relearn or a new gun, so the weight runs
            // 1, 1/2, 1/3 and so on.
            float weight = 1f / rig.Samples;
            Quaternion gunInverse = Quaternion.Inverse(gun.rotation);
            foreach (Arm side in new[] { rig.Left, rig.Right })
            {
                Vector3 point = gun.InverseTransformPoint(side.Hand.position);
                Quaternion rotation = gunInverse * side.Hand.rotation;
                // A rig with no forearm bone records zero, which later reads as no learned elbow.
                Vector3 elbow = side.Lower != null
                    ? gun.InverseTransformPoint(side.Lower.position)
                    : Vector3.zero;

                // Incremental mean: with weight 1/n, each sample counts equally. The first sample
                // is taken as is, so an unset value is never averaged in.
                side.GripPosition = rig.Samples == 1
                    ? point
                    : Vector3.Lerp(side.GripPosition, point, weight);
                side.ElbowPosition = rig.Samples == 1
                    ? elbow
                    : Vector3.Lerp(side.ElbowPosition, elbow, weight);
                side.GripRotation = rig.Samples == 1
                    ? rotation
                    : Quaternion.Slerp(side.GripRotation, rotation, weight);
            }

            // The shoulders' rest is averaged the same way.
            if (rig.LeftShoulder != null)
            {
                rig.LeftShoulderRest = rig.Samples == 1
                    ? rig.LeftShoulder.localRotation
                    : Quaternion.Slerp(rig.LeftShoulderRest, rig.LeftShoulder.localRotation, weight);
            }

            if (rig.RightShoulder != null)
            {
                rig.RightShoulderRest = rig.Samples == 1
                    ? rig.RightShoulder.localRotation
                    : Quaternion.Slerp(rig.RightShoulderRest, rig.RightShoulder.localRotation, weight);
            }

            // With enough samples in, the fingers' current pose becomes their rest.
            if (rig.Samples >= SamplesNeeded)
            {
                foreach (Arm side in new[] { rig.Left, rig.Right })
                {
                    side.FingerRest = side.Fingers
                        .Select(chain => chain.Select(
                                b => b != null ? b.localRotation : Quaternion.identity).ToArray())
                        .ToArray();
                }

                rig.Learned = true;
                Plugin.Log.LogInfo(
                    $"Gun grip learned on {rig.Animator.name}: right hand {rig.Right.GripPosition} on the gun, left {rig.Left.GripPosition}");
            }
        }

        /// <summary>
        /// One arm: bends the limb so the hand reaches the grip, and turns the hand to
        /// the learned grip rotation, both blended by `weight`.
        /// </summary>
        /// <param name="up">The carrier's up axis; the elbow is pulled to hang against it.</param>
        private static void Solve(Arm arm, Transform gun, float weight, Vector3 up)
        {
            if (arm.Lower == null || weight <= 0f)
            {
                return;
            }

            Vector3 upper = arm.Upper.position;
            Vector3 lower = arm.Lower.position;
            Vector3 hand = arm.Hand.position;
            float upperLen = (lower - upper).magnitude;
            float lowerLen = (hand - lower).magnitude;
            if (upperLen < 0.0001f || lowerLen < 0.0001f)
            {
                return;
            }

            Vector3 grip = Vector3.Lerp(hand, gun.TransformPoint(arm.GripPosition), weight);
            Quaternion gripRot = gun.rotation * arm.GripRotation;
            var target = grip - upper;
            // The reach is clamped just inside the range the two bones can form. The triangle then
            // always exists, the cosine below stays within -1..1 and the elbow never snaps fully
            // straight or fully folded.
            float clamped = Mathf.Clamp(target.magnitude,
                Mathf.Abs(upperLen - lowerLen) + 0.001f, upperLen + lowerLen - 0.001f);
            Vector3 dir = target.normalized;
            Vector3 measured = lower - upper;
            // The elbow's current offset from the shoulder-to-grip line keeps the bend on the side
            // the animation already bent it.
            Vector3 sideways = measured - Vector3.Dot(measured, dir) * dir;

            // The elbow leans toward the learned elbow position when there is one.
            Vector3 modelled = gun.TransformPoint(arm.ElbowPosition) - upper;
            Vector3 beside = modelled - Vector3.Dot(modelled, dir) * dir;
            // `Vector3.zero` means no elbow was learned, so the bend then follows the animation
            // alone. A learned elbow lying on the line gives no side either.
            float roundness =
                arm.ElbowPosition != Vector3.zero && beside.sqrMagnitude > 1e-6f
                    ? Mathf.Clamp01(Plugin.SteadyElbows.Value)
                    : 0f;
            Vector3 bend = Vector3.Slerp(sideways.normalized, beside.normalized, roundness);

            // And downward along the body's own up axis, less so the more the learned
            // elbow is trusted.
            Vector3 hang = -up;
            Vector3 restingSide = hang - Vector3.Dot(hang, dir) * dir;
            // The downward pull weighs 0.5 with no learned elbow and 0.2 at full trust (0.5 × (1 -
            // 0.6)).
            bend = bend.normalized + restingSide.normalized * 0.5f * (1f - 0.6f * roundness);
            // Bend may cancel to nothing when the sideways and downward directions oppose. The arm
            // is then left as animated rather than normalizing a zero vector.
            if (bend.sqrMagnitude < 1e-6f)
            {
                return;
            }

            bend.Normalize();
            // Law of cosines at the shoulder. With upper 0.3, lower 0.3 and reach 0.5, cos is
            // (0.09 + 0.25 - 0.09) / 0.3 ≈ 0.833.
            float cos = Mathf.Clamp((upperLen * upperLen + clamped * clamped - lowerLen * lowerLen) /
                                    (2f * upperLen * clamped), -1f, 1f);
            Vector3 elbow = upper + upperLen * (dir * cos + bend * Mathf.Sqrt(1f - cos * cos));

            // The upper arm turns before the lower arm, because the lower arm's rotation below is
            // measured from the elbow's new position.
            arm.Upper.rotation = Quaternion.FromToRotation(lower - upper, elbow - upper) *
                                 arm.Upper.rotation;

            Vector3 forearm = arm.Hand.position - arm.Lower.position;
            // The forearm aims at the clamped point on the shoulder-to-grip line. An out-of-reach
            // grip leaves the hand short along that line.
            Vector3 lowerToGrip = upper + dir * clamped - arm.Lower.position;
            arm.Lower.rotation =
                Quaternion.FromToRotation(forearm, lowerToGrip) * arm.Lower.rotation;

            // The hand is turned last. Rotating the upper and lower arms carries the hand with
            // them and would undo an earlier hand rotation.
            arm.Hand.rotation = Quaternion.Slerp(arm.Hand.rotation, gripRot, weight);
        }

        /// <summary>
        /// Curls one arm's fingers toward the held gun. Every joint starts from the
        /// learned rest, then turns about the axis across its own segment and the
        /// direction from the index finger to the gun, by its joint angle times `amount`.
        /// </summary>
        private static void Curl(Arm arm, Transform gun, float amount)
        {
            if (arm.FingerRest == null)
            {
                return;
            }

            // Always reset to the learned rest first, so no curl builds up across frames.
            for (int finger = 0; finger < arm.Fingers.Length; finger++)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (arm.Fingers[finger][i] != null)
                    {
                        arm.Fingers[finger][i].localRotation = arm.FingerRest[finger][i];
                    }
                }
            }

            if (amount <= 0f)
            {
                return;
            }

            // Chain index 1 is the index finger and 4 the thumb, following the order of the finger
            // bone tables.
            Transform indexBase = arm.Fingers[1][0];
            Transform indexMiddle = arm.Fingers[1][1];
            if (indexBase == null || indexMiddle == null)
            {
                return;
            }

            // The direction toward the gun, square to the index finger.
            Vector3 along = (indexMiddle.position - indexBase.position).normalized;
            Vector3 gunDir = gun.position - indexBase.position;
            Vector3 toward = (gunDir - Vector3.Dot(gunDir, along) * along).normalized;
            // A normalized vector is length 1 or 0, so this catches a gun lying along the index
            // finger, where there is no sideways direction to curl toward.
            if (toward.sqrMagnitude < 0.5f)
            {
                return;
            }

            for (int finger = 0; finger < arm.Fingers.Length; finger++)
            {
                bool isThumb = finger == 4;
                Transform[] chain = arm.Fingers[finger];
                for (int joint = 0; joint < 3; joint++)
                {
                    Transform bone = chain[joint];
                    if (bone == null)
                    {
                        continue;
                    }

                    // The segment runs to the next joint, or for the tip on along the
                    // previous segment.
                    Vector3 next = joint < 2 && chain[joint + 1] != null
                        ? chain[joint + 1].position
                        : bone.position + (bone.position - (joint > 0 && chain[joint - 1] != null
                            ? chain[joint - 1].position
                            : arm.Hand.position));
                    Vector3 segment = next - bone.position;
                    if (segment.sqrMagnitude < 1e-8f)
                    {
                        continue;
                    }

                    Vector3 axis = Vector3.Cross(segment.normalized, toward);
                    if (axis.sqrMagnitude < 1e-6f)
                    {
                        continue;
                    }

                    // Each joint turns by its own table angle scaled by amount. Amount 0.5 on a
                    // 60° joint gives 30°.
                    float degrees = (isThumb ? ThumbAngles[joint] : JointAngles[joint]) * amount;
                    bone.rotation = Quaternion.AngleAxis(degrees, axis.normalized) * bone.rotation;
                }
            }
        }
    }
}
