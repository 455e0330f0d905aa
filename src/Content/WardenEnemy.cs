/*
 * Runs a four-legged boss that the host steers and every client animates. On the host, HostThink
 * picks and drops a target, walks within an arena around Home, and starts beam and stomp acts;
 * their starts go out through Enemies.HostBeam and Enemies.HostSpecial and come back in OnBeam and
 * OnSpecial on every client, which then draw them from beamStart and stompStart. The legs are
 * animated locally in LateUpdate from how far the root moved, so they need no network traffic. The
 * health ratio picks a phase on the host, which reaches clients through AnimIndex and ApplyAnim.
 * Phase 2 throws off the armour, turns on weak-point damage and spawns EyeDrone adds; phase 3 adds
 * a climb-fire-drop cycle run by HostWall.
 */
using System.Collections.Generic;
using CG.Game;
using CG.Game.Player;
using HarmonyLib;
using UnityEngine;

namespace VoidGuns.Content
{
    /// <summary>
    /// A four-legged boss. It walks on jointed legs, aims with its eye, fires a sweeping beam and stomps out a
    /// shock ring. In later phases it sheds its armour, calls Sentries and climbs the walls to fire volleys.
    /// </summary>
    internal sealed class WardenEnemy : Enemy
    {
        /// <summary>
        /// Used as the glow whenever Plugin.HollowColors is off; otherwise the configured enemy
        /// glow colour replaces it.
        /// </summary>
        private static readonly Color EyeColor = new Color(0.62f, 0.16f, 1f);
        /// <summary>
        /// Shared by every Warden and keyed by material kind, so all instances draw with the same
        /// hull, armour and trim materials.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        /// <summary>
        /// Stays null when the mesh fails to load; LateUpdate, DamageScale and HostThink then take
        /// their simpler block-model paths.
        /// </summary>
        private WardenModel model;
        private Transform body;
        private Transform head;
        private Material eyeMaterial;
        /// <summary>
        /// The head's local position on the body, taken from the model's head pivot.
        /// </summary>
        private Vector3 headPivot;
        /// <summary>
        /// Indexed like model.Legs; Pair is i % 2, so legs 0 and 2 step together, and so do legs 1
        /// and 3.
        /// </summary>
        private readonly Leg[] legs = new Leg[4];

        // Four legs, stepping two at a time.
        private const float StepTime = 0.45f;
        /// <summary>
        /// Peak lift of a stepping foot in metres, reached halfway through the step by the sine arc
        /// in Steps.
        /// </summary>
        private const float StepHeight = 0.7f;
        /// <summary>
        /// Horizontal stretch in metres between a planted foot and where it should be that makes it
        /// step while walking.
        /// </summary>
        private const float StepTrigger = 1.1f;
        /// <summary>
        /// A smaller stretch threshold used when the smoothed speed is under 0.2 m/s, so turning on
        /// the spot still re-plants the feet.
        /// </summary>
        private const float StepTurnTrigger = 0.45f;
        /// <summary>
        /// Set only by the host in HostThink and HostOnDamaged, and used for aim, movement, wall
        /// choice and volleys.
        /// </summary>
        private CG.Game.Player.Player target;
        /// <summary>
        /// Seconds since the target was last in sight; after 8 the target is dropped.
        /// </summary>
        private float lostSight;
        private Vector3 paceTo;
        private float nextPace;
        /// <summary>
        /// Eased towards the wanted speed in Move, accelerating at 1.2 m/s² and braking at 2.5
        /// m/s².
        /// </summary>
        private float curSpeed;
        /// <summary>
        /// The first HostThink snaps the Warden onto the floor below it and resets Home, then sets
        /// this.
        /// </summary>
        private bool started;

        /// <summary>
        /// Host-side current act; a beam or stomp holds the Warden still until actUntil.
        /// </summary>
        private Act act = Act.Move;
        private float actUntil;
        /// <summary>
        /// Counts down in HostThink and starts at 4, so the first beam cannot come within 4 seconds
        /// of spawning.
        /// </summary>
        private float laserCooldown = 4f;
        private float stompCooldown = 3f;
        /// <summary>
        /// Next time a beam damage tick may run; StartBeam resets it to 0 so the first firing frame
        /// ticks at once.
        /// </summary>
        private float nextBeamTick;
        /// <summary>
        /// Origin of the beam and of cannon shells; it rides on the head so it turns with it.
        /// </summary>
        private Transform eyePoint;

        /// <summary>
        /// Set by OnBeam on every client and cleared by DrawBeam once the wind-up plus firing time
        /// has passed.
        /// </summary>
        private bool beamOn;
        private float beamStart;
        /// <summary>
        /// The point the sweep is centred on, in anchor-local space; the host moves it towards the
        /// target's chest, clients ease it towards beamTrackTarget.
        /// </summary>
        private Vector3 beamTrackLocal;
        private Vector3 beamTrackTarget;
        /// <summary>
        /// Half the sweep as a local offset; BeamDirection scales it by 2t − 1, so the beam runs
        /// from −offset through the track point to +offset.
        /// </summary>
        private Vector3 beamLateralLocal;
        /// <summary>
        /// The host sends the tracked point to clients no more often than every 0.1 seconds.
        /// </summary>
        private float nextTrackSend;
        private LineRenderer beamLine;
        private GameObject impact;
        private Light eyeLight;
        private Light impactLight;
        /// <summary>
        /// Kept so BeamSound can fade the charge-up sound when the wind-up ends.
        /// </summary>
        private FMOD.Channel chargeChannel;
        private static Material beamMaterial;
        private static Material aimMaterial;

        /// <summary>
        /// True from the stomp signal until the ring passes its full radius; drives the lift, the
        /// ring and the host's wave damage.
        /// </summary>
        private bool stomping;
        private float stompStart;
        private Vector3 stompLocal;
        /// <summary>
        /// Makes the slam sound and burst fire once per stomp.
        /// </summary>
        private bool slammed;
        private LineRenderer ring;
        /// <summary>
        /// Each player is hurt at most once per stomp; StartStomp clears it.
        /// </summary>
        private readonly HashSet<CG.Game.Player.Player> waveHit = new HashSet<CG.Game.Player.Player>();
        private static Material ringMaterial;

        // The stomp lifts the body until StompLift and slams down at StompSlam.
        private const float StompLift = 0.55f;
        /// <summary>
        /// Also the moment the wave starts, since WaveRadiusNow is zero at this age and negative
        /// before it.
        /// </summary>
        private const float StompSlam = 0.7f;

        /// <summary>
        /// The codes must match between the host's HostSpecial calls and the checks in OnSpecial.
        /// </summary>
        private const int SpecialStomp = 1;
        private const int SpecialTrack = 2;

        /// <summary>
        /// Phase 2 drops the armour; phase 3 takes to the walls. Back at full health it returns to phase 1.
        /// </summary>
        private int phase = 1;
        /// <summary>
        /// Sent for each called Sentry so every client shows its burst and sound.
        /// </summary>
        private const int SpecialAdd = 3;

        /// <summary>
        /// A per-instance copy of the core material, so one Warden's pulse does not change the
        /// others; destroyed in OnDestroy.
        /// </summary>
        private Material coreMaterial;
        /// <summary>
        /// Stays null for a plate the model lacks; later loops skip those entries.
        /// </summary>
        private readonly Transform[] armour = new Transform[4];
        /// <summary>
        /// Body-local weak points, one per plate; an entry stays zero when the plate mesh is
        /// missing and is then ignored by DamageScale.
        /// </summary>
        private readonly Vector3[] weakLocal = new Vector3[4];
        /// <summary>
        /// The thrown plate copies, destroyed when the armour is restored or the Warden goes away.
        /// </summary>
        private readonly List<GameObject> debris = new List<GameObject>();
        /// <summary>
        /// Ids of the EyeDrones this Warden called, pruned of dead ones before each top-up.
        /// </summary>
        private readonly List<int> adds = new List<int>();
        /// <summary>
        /// Next time HostAdds may top up; HostPhase sets it to 0 on entering phase 2 so the first
        /// adds come at once.
        /// </summary>
        private float nextWave;

        /// <summary>
        /// Host-side wall state, advanced by HostWall: Floor, Climbing, OnWall, Dropping, then
        /// Floor again.
        /// </summary>
        private Wall wall = Wall.Floor;
        private float wallStart;
        private float wallUntil;
        private float nextClimb;
        /// <summary>
        /// moveFrom, moveTo, turnFrom and turnTo are the anchor-local endpoints that the climb and
        /// the drop interpolate between.
        /// </summary>
        private Vector3 moveFrom;
        private Vector3 moveTo;
        private Quaternion turnFrom;
        private Quaternion turnTo;
        private int volleyLeft;
        private float nextShot;
        /// <summary>
        /// Next time a shot may be fired from the wall; the first comes 0.8 seconds after arriving.
        /// </summary>
        private float nextVolley;

        private enum Act { Move, Beam, Stomp }

        private enum Wall { Floor, Climbing, OnWall, Dropping }

        /// <summary>
        /// Rest values come from the model in Warden-local metres; Planted is the foot's
        /// world-space contact point, and StepT is −1 while planted and runs from 0 to 1 during a
        /// step.
        /// </summary>
        private sealed class Leg
        {
            public Transform Upper;
            public Transform Lower;
            public Transform Foot;
            public Vector3 Hip;
            public Vector3 KneeRest;
            public Vector3 AnkleRest;
            public Vector3 Home;
            public float UpperLength;
            public float LowerLength;
            public float AnkleHeight;
            public Quaternion UpperRest;
            public Quaternion LowerRest;
            /// <summary>
            /// World space, so a planted foot stays put while the body moves over it.
            /// </summary>
            public Vector3 Planted;
            /// <summary>
            /// Where the foot was when its step began; the step lerps from here.
            /// </summary>
            public Vector3 LiftFrom;
            public int Pair;
            public float StepT = -1f;
        }

        /// <summary>
        /// A zero value marks the first frame; LateUpdate then plants every foot under its home
        /// spot.
        /// </summary>
        private Vector3 lastRoot;
        /// <summary>
        /// World-space velocity of the root, smoothed in LateUpdate; it drives the lean, the bob
        /// and where the feet land.
        /// </summary>
        private Vector3 velocity;
        private float bob;
        private const float ClimbTime = 1.6f;
        private const float DropTime = 0.9f;

        /// <summary>
        /// The health bar rises with the Warden's scale, for example 12.6 at a scale of 2.
        /// </summary>
        protected override float BarHeight => 6.3f * WardenSettings.Scale.Value;
        public override float ShipHitboxScale => 1.2f;

        /// <summary>
        /// Read anew on each use, so a settings change shows on the next frame.
        /// </summary>
        private Color Glow => Plugin.HollowColors.Value ? Plugin.EnemyGlowColor.Value : EyeColor;

        protected override void Build()
        {
            // One knob for the whole thing: every part below is scaled in metres, so growing the Warden
            // here grows the model, the plates, the sight, the muzzle and the colliders together.
            transform.localScale = Vector3.one * WardenSettings.Scale.Value;

            // Given in unscaled metres; the root scale set above scales the box with the rest.
            var box = gameObject.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 2.75f, 0f);
            box.size = new Vector3(4.2f, 3.3f, 4.2f);

            model = WardenModel.Get();

            body = new GameObject("Body").transform;
            body.SetParent(transform, false);

            // Made before BuildEffects and parented once the model path is known, so both paths
            // have an eye to fire from.
            eyePoint = new GameObject("Eye").transform;
            BuildEffects();

            if (model == null)
            {
                // Built from blocks if the mesh does not load, so the fight still works.
                Part(PrimitiveType.Cube, body, new Vector3(0, 2.75f, 0), new Vector3(4f, 3f, 4f), MaterialFor("hull"));
                eyePoint.SetParent(body, false);
                eyePoint.localPosition = new Vector3(0, 4.0f, 2.0f);
                return;
            }

            // The hull itself; it never moves.
            AddPart("body", body, Vector3.zero);

            // One plate per face; its weak point lies a little inward from the plate's centre.
            for (int i = 0; i < 4; i++)
            {
                // Plates are placed at the body origin; their mesh bounds say where each face
                // really is.
                armour[i] = AddPart("armour" + i, body, Vector3.zero);
                if (!model.Meshes.TryGetValue("armour" + i, out Mesh mesh)) continue;
                Vector3 c = mesh.bounds.center;
                // Pulls the centre 20% towards the vertical axis and keeps its height: a plate
                // centred at (2, 1.5, 0) gives a weak point at (1.6, 1.5, 0).
                weakLocal[i] = new Vector3(c.x * 0.8f, c.y, c.z * 0.8f);
            }

            // The head sits on the body but turns on its own, to follow its target.
            WardenModel.PartDef headDef = model.Parts.TryGetValue("head", out var h) ? h : null;
            headPivot = WardenModel.V(headDef?.pivot);
            head = new GameObject("Head").transform;
            head.SetParent(body, false);
            head.localPosition = headPivot;
            eyePoint.SetParent(head, false);
            // Subtracting headPivot expresses the eye relative to the head's origin; it is then
            // pushed 0.2 forward along the head.
            eyePoint.localPosition = model.Eye - headPivot + Vector3.forward * 0.2f;
            AddPart("head", head, Vector3.zero);

            // Four legs, hung on the body with the pivots from the model.
            for (int i = 0; i < 4; i++)
            {
                var def = model.Legs[i];
                var leg = new Leg
                {
                    Hip = WardenModel.V(def.hip),
                    KneeRest = WardenModel.V(def.knee),
                    AnkleRest = WardenModel.V(def.ankle),
                    UpperLength = def.upper,
                    LowerLength = def.lower,
                    Pair = i % 2
                };
                Vector3 rest = WardenModel.V(def.contact);
                // How far the ankle sits above the foot's contact point; Pose adds it back to the
                // planted point to find the ankle.
                leg.AnkleHeight = leg.AnkleRest.y - rest.y;
                // Feet spread a little past where the legs are modelled, so the march is easy to read.
                leg.Home = new Vector3(leg.AnkleRest.x * 1.05f, 0f, leg.AnkleRest.z * 1.05f);
                // Rest-pose bases; Pose multiplies by their inverses so a bone turns only by the
                // change from its modelled pose.
                leg.UpperRest = Basis(leg.KneeRest - leg.Hip, leg.AnkleRest - leg.Hip);
                leg.LowerRest = Basis(leg.AnkleRest - leg.KneeRest, leg.AnkleRest - leg.Hip);
                // The segments hang from the root, not the body, because Pose places them in
                // root-local space and adds the body offset itself.
                leg.Upper = Segment(def.parts[0]);
                leg.Lower = Segment(def.parts[1]);
                leg.Foot = Segment(def.parts[2]);
                legs[i] = leg;
            }
        }

        /// <summary>
        /// Returns null when the model has no such part; otherwise a mesh object with one material
        /// per slot.
        /// </summary>
        private Transform AddPart(string name, Transform parent, Vector3 at)
        {
            if (!model.Parts.TryGetValue(name, out var def)) return null;

            var obj = new GameObject(name) { layer = 0 };
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = at;
            obj.AddComponent<MeshFilter>().sharedMesh = model.Meshes[name];

            var materialsFor = new Material[def.materials.Count];
            for (int i = 0; i < materialsFor.Length; i++)
                materialsFor[i] = def.materials[i] == "eye" ? (eyeMaterial ??= Enemy.Unlit("WardenEye", Glow, 10f))
                                : def.materials[i] == "core" ? (coreMaterial ??= new Material(MaterialFor("core")))
                                : MaterialFor(def.materials[i]);
            obj.AddComponent<MeshRenderer>().sharedMaterials = materialsFor;
            return obj.transform;
        }

        /// <summary>
        /// Falls back to an empty transform so Pose always has something to move, even if a leg
        /// part is missing.
        /// </summary>
        private Transform Segment(string name)
        {
            return AddPart(name, transform, Vector3.zero) ?? new GameObject(name).transform;
        }

        /// <summary>
        /// Cached across Wardens and rebuilt if a cached material was destroyed; kinds other than
        /// trim, armour and core get the default hull colour.
        /// </summary>
        private Material MaterialFor(string kind)
        {
            if (materials.TryGetValue(kind, out var made) && made != null) return made;

            var m = new Material(Shader.Find("HDRP/Lit")) { name = "VoidGuns_Warden_" + kind, hideFlags = HideFlags.DontSave };
            // Dark armour, darker trim, and a core that glows faintly.
            Color c = kind == "trim" ? new Color(0.045f, 0.042f, 0.055f)
              : kind == "armour" ? new Color(0.10f, 0.095f, 0.12f)
              : kind == "core" ? new Color(0.08f, 0.05f, 0.11f)
              : new Color(0.07f, 0.065f, 0.09f);
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Metallic", kind == "core" ? 0.6f : 0.85f);
            m.SetFloat("_Smoothness", kind == "trim" ? 0.35f : 0.5f);
            // The core glows faintly here; CoreGlow later drives the per-instance copy made in
            // AddPart.
            if (kind == "core") { m.EnableKeyword("_EMISSIVE_COLOR_MAP"); m.SetColor("_EmissiveColor", Glow * 0.6f); }
            materials[kind] = m;
            return m;
        }

        /// <summary>A rotation aligning a bone's rest pose with the direction it should point in.</summary>
        private static Quaternion Basis(Vector3 along, Vector3 hipToAnkle)
        {
            Vector3 side = Vector3.Cross(hipToAnkle, Vector3.up);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.right;
            return Quaternion.LookRotation(along.normalized, Vector3.Cross(side.normalized, along.normalized));
        }

        /// <summary>
        /// Poses the legs, the body and the head from the motion of the root, on every client alike.
        /// </summary>
        protected override void LateUpdate()
        {
            base.LateUpdate();

            if (model == null) { DrawBeam(); DrawStomp(); return; }

            // The floor keeps a paused or zero-length frame from dividing by zero when the
            // velocity is worked out.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 root = transform.position;
            if (lastRoot == Vector3.zero)
            {
                lastRoot = root;
                // Plants every foot under its home spot on the first frame, so no leg starts
                // stretched from the world origin.
                foreach (Leg l in legs) l.Planted = Ground(transform.TransformPoint(l.Home));
            }

            // The body's lean and bob follow the motion of the root.
            velocity = Vector3.Lerp(velocity, (root - lastRoot) / dt, 1f - Mathf.Exp(-6f * dt));
            lastRoot = root;

            // Feet must be updated before the body height is averaged from them.
            Steps(dt);

            // The torso rides at the average height of the feet, with a bob while any foot is stepping.
            float floor = 0f;
            int stepping = 0;
            foreach (Leg l in legs)
            {
                // Uses the foot height in the Warden's own frame, so a foot on a step raises the
                // body.
                floor += transform.InverseTransformPoint(l.Planted).y;
                if (l.StepT >= 0f) stepping++;
            }
            floor /= 4f;

            float moving = Vector3.ProjectOnPlane(velocity, transform.up).magnitude;
            // Eases the bob towards 0.12 while any foot is in the air and towards −0.05 when all
            // feet are planted.
            bob = Mathf.Lerp(bob, stepping > 0 ? 0.12f : -0.05f, 1f - Mathf.Exp(-5f * dt));
            // A small lean from the local velocity: at 5 m/s forward lean.z is 0.06, which the
            // next lines turn into a 2.4 degree pitch.
            Vector3 lean = transform.InverseTransformDirection(Vector3.ProjectOnPlane(velocity, transform.up)) * 0.012f;
            // The averaged foot height is held within ±0.6, and the bob only reaches its full size
            // at 1 m/s or more.
            body.localPosition = new Vector3(0f, Mathf.Clamp(floor, -0.6f, 0.6f) + bob * Mathf.Clamp01(moving), 0f);
            body.localRotation = Quaternion.Euler(lean.z * 40f, 0f, -lean.x * 40f);

            // Winding up lifts the body; the slam puts it back down.
            body.localPosition += Vector3.up * StompHeight();

            // Pose reads body.localPosition and body.localRotation, so the body has to be placed
            // first.
            foreach (Leg l in legs) Pose(l);
            AimHead(dt);
            DrawBeam();
            DrawStomp();
            CoreGlow();
        }

        /// <summary>Legs step in pairs, one pair at a time, the most stretched pair first.</summary>
        private void Steps(float dt)
        {
            // The pair already in the air, or −1 if none is.
            int stepping = -1;
            foreach (Leg l in legs) if (l.StepT >= 0f) stepping = l.Pair;

            // A lead of 0.405 seconds of travel, so feet land ahead of a moving body: at 2 m/s,
            // 0.81 m forward.
            Vector3 center = Vector3.ProjectOnPlane(velocity, transform.up) * (StepTime * 0.9f);
            foreach (Leg l in legs)
            {
                Vector3 want = transform.TransformPoint(l.Home);
                // A planted foot more than 3.5 m from its spot is teleported, which keeps the legs
                // intact after a jump in position such as the snap in OffWall.
                if (l.StepT < 0f && Vector3.Distance(want, l.Planted) > 3.5f) l.Planted = Ground(want);
            }

            float worst = 0f;
            int pair = -1;
            foreach (Leg l in legs)
            {
                Vector3 want = transform.TransformPoint(l.Home) + center;
                float stretch = Vector3.ProjectOnPlane(want - l.Planted, transform.up).magnitude;
                bool walking = velocity.sqrMagnitude > 0.04f;
                // The stretch is measured flat in the Warden's plane; only the most stretched idle
                // leg past its threshold picks the pair.
                if (l.StepT < 0f && (stretch > StepTrigger || (!walking && stretch > StepTurnTrigger)) && stretch > worst)
                { worst = stretch; pair = l.Pair; }
            }
            if (stepping < 0 && pair >= 0)
            {
                foreach (Leg l in legs) if (l.Pair == pair) { l.StepT = 0f; l.LiftFrom = l.Planted; }
            }

            foreach (Leg l in legs)
            {
                if (l.StepT < 0f) continue;
                // A step always takes StepTime, 0.45 seconds, however far it goes.
                l.StepT += dt / StepTime;
                // The landing spot is taken again each frame, so a moving body does not leave the
                // foot behind.
                Vector3 to = Ground(transform.TransformPoint(l.Home) + center);
                if (l.StepT >= 1f)
                {
                    l.StepT = -1f;
                    l.Planted = to;
                    // Each client plays its own footsteps, and only when the camera is near.
                    if ((transform.position - CameraPosition()).sqrMagnitude < 60f * 60f)
                        ShotEffects.PlayAt(ShotEffects.PickVariant("titanstep", 5), to, WardenSettings.StepVolume.Value, 50f,
                            Random.Range(0.62f, 0.7f));
                    continue;
                }
                float p = Mathf.SmoothStep(0f, 1f, l.StepT);
                // Smooth horizontal travel plus a sine arc: at StepT 0.5 the foot is midway and
                // 0.7 m up.
                l.Planted = Vector3.Lerp(l.LiftFrom, to, p) + transform.up * (Mathf.Sin(l.StepT * Mathf.PI) * StepHeight);
            }
        }

        /// <summary>
        /// Without a main camera it uses the world origin, so footsteps then depend on how near the
        /// Warden is to it.
        /// </summary>
        private static Vector3 CameraPosition() => Camera.main != null ? Camera.main.transform.position : Vector3.zero;

        /// <summary>
        /// Drops the point into the plane through the root, then casts down from 3 m above it for 6
        /// m; with no hit the foot rests on that plane.
        /// </summary>
        private Vector3 Ground(Vector3 at)
        {
            Vector3 up = transform.up;
            Vector3 from = at - up * Vector3.Dot(at - transform.position, up);
            return QuadShellEnemy.Cast(from + up * 3f, -up, 6f, out var hit, true) ? hit.point : from;
        }

        /// <summary>
        /// Two-bone inverse kinematics in root-local space: the hip rides with the body, the ankle
        /// sits AnkleHeight over the planted foot, and the knee is found from the two bone lengths.
        /// </summary>
        private void Pose(Leg leg)
        {
            Vector3 hip = body.localPosition + body.localRotation * leg.Hip;
            Vector3 ankle = transform.InverseTransformPoint(leg.Planted) + Vector3.up * leg.AnkleHeight;
            Vector3 reach = ankle - hip;
            float max = leg.UpperLength + leg.LowerLength;
            // Keeps the hip-to-ankle distance reachable: with bones of 2 and 1.5 it stays within
            // 0.51 to 3.499, so the triangle below always exists.
            float length = Mathf.Clamp(reach.magnitude, Mathf.Abs(leg.UpperLength - leg.LowerLength) + 0.01f, max - 0.001f);
            Vector3 along = reach.sqrMagnitude > 1e-6f ? reach.normalized : Vector3.down;
            ankle = hip + along * length;

            // By the law of cosines, a is how far the knee's foot point lies along the hip-ankle
            // line: for 2, 1.5 and a length of 3, a ≈ 1.79 and the knee stands h ≈ 0.89 off that
            // line.
            float a = (leg.UpperLength * leg.UpperLength - leg.LowerLength * leg.LowerLength + length * length) / (2f * length);
            float h = Mathf.Sqrt(Mathf.Max(0f, leg.UpperLength * leg.UpperLength - a * a));
            // The knee bends upward, away from the ground, or outward from the hip when the leg points straight up.
            Vector3 bend = Vector3.ProjectOnPlane(Vector3.up, along);
            // If the leg points straight along up, the bend falls back to the hip's outward
            // direction in the floor plane.
            bend = bend.sqrMagnitude > 1e-6f ? bend.normalized : Vector3.ProjectOnPlane(new Vector3(leg.Hip.x, 0, leg.Hip.z), along).normalized;
            Vector3 knee = hip + along * a + bend * h;

            Vector3 toKnee = knee - hip;
            // The new basis times the inverse rest basis gives the change from the modelled pose,
            // which the mesh, built in rest pose, needs.
            Quaternion upper = Basis(toKnee, ankle - hip) * Quaternion.Inverse(leg.UpperRest);
            Quaternion lower = Basis(ankle - knee, ankle - hip) * Quaternion.Inverse(leg.LowerRest);

            leg.Upper.localPosition = hip; leg.Upper.localRotation = upper;
            leg.Lower.localPosition = knee; leg.Lower.localRotation = lower;
            // The feet stay level with the Warden, not along the leg.
            leg.Foot.localPosition = ankle;
            leg.Foot.localRotation = Quaternion.identity;
        }

        /// <summary>Turns only the head, so the body stays planted on its feet.</summary>
        private void AimHead(float dt)
        {
            if (head == null) return;
            var player = Enemies.NearestPlayer(head.position, WardenSettings.AggroRange.Value, false, this);
            Quaternion want = Quaternion.identity;
            if (beamOn)
            {
                // While the beam is on, the head follows the beam.
                Vector3 d = body.InverseTransformDirection(BeamDirection(out _));
                d.y = 0f;
                // Snapping, not easing, keeps the eye on the line the beam is drawn along, since
                // the beam starts at the eye.
                if (d.sqrMagnitude > 0.01f) head.localRotation = Quaternion.Euler(0f, Vector3.SignedAngle(Vector3.forward, d, Vector3.up), 0f);
                return;
            }
            if (player != null)
            {
                Vector3 d = body.InverseTransformDirection(Enemies.Chest(player) - head.position);
                d.y = 0f;
                if (d.sqrMagnitude > 0.01f)
                {
                    float yaw = Mathf.Clamp(Vector3.SignedAngle(Vector3.forward, d, Vector3.up), -100f, 100f);
                    want = Quaternion.Euler(0f, yaw, 0f);
                }
            }
            head.localRotation = Quaternion.RotateTowards(head.localRotation, want, 70f * dt);
        }

        /// <summary>The beam line and the shock ring.</summary>
        private void BuildEffects()
        {
            beamLine = Line("Beam");
            // 64 points on a closed loop make the circle drawn by DrawStomp.
            ring = Line("ShockRing"); ring.loop = true; ring.positionCount = 64;
        }

        /// <summary>A world-space line, hidden until it is drawn.</summary>
        private LineRenderer Line(string name)
        {
            var o = new GameObject(name);
            o.transform.SetParent(transform, false);
            var line = o.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.useWorldSpace = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            return line;
        }

        // The colour is read each time it is drawn, so a change to the Hollow colours applies at once.
        private static Material GlowMaterial(ref Material cache, string name, float intensity, float alpha)
        {
            Color c = Plugin.HollowColors.Value ? Plugin.EnemyGlowColor.Value : EyeColor;
            cache ??= new Material(Shader.Find("HDRP/Unlit")) { name = name, hideFlags = HideFlags.DontSave };
            cache.SetColor("_UnlitColor", new Color(c.r, c.g, c.b, alpha));
            cache.SetColor("_EmissiveColor", c * intensity);
            cache.SetFloat("_EmissiveExposureWeight", 0.15f);
            return cache;
        }

        private Vector3 EyePosition => eyePoint.position;

        /// <summary>
        /// t stays 0 through the wind-up, then runs to 1 over the firing time: with a 1.5 s wind-up
        /// and 3 s firing, an age of 3 gives t = 0.5, so the beam points straight at the tracked
        /// point.
        /// </summary>
        private Vector3 BeamDirection(out float t)
        {
            float age = Time.time - beamStart;
            t = Mathf.Clamp01((age - WardenSettings.LaserWindup.Value) / Mathf.Max(0.1f, WardenSettings.LaserDuration.Value));
            // ToWorld(Quaternion.identity) is the anchor's rotation and turns the local sweep
            // offset into world space.
            Vector3 target = ToWorld(beamTrackLocal) + ToWorld(Quaternion.identity) * beamLateralLocal * (2f * t - 1f);
            Vector3 d = target - EyePosition;
            return d.sqrMagnitude > 0.0001f ? d.normalized : transform.forward;
        }

        /// <summary>
        /// The beam only hurts and glows fully after the wind-up; before that it is drawn as the
        /// thin aiming line.
        /// </summary>
        private bool Firing => beamOn && Time.time - beamStart >= WardenSettings.LaserWindup.Value;

        /// <summary>How far the beam reaches, past anything it can be aimed at: it ends on what it hits.</summary>
        private float BeamReach => WardenSettings.LaserRange.Value * 1.6f;

        /// <summary>
        /// Draws the beam on every client from beamStart; it also turns the beam off once its time
        /// is up, on the host and the clients alike.
        /// </summary>
        private void DrawBeam()
        {
            // Remote copies ease towards the host's tracked point; the host moves it itself.
            if (beamOn && !VoidGunsApi.IsHost)
                beamTrackLocal = Vector3.Lerp(beamTrackLocal, beamTrackTarget, 1f - Mathf.Exp(-12f * Time.deltaTime));
            float off = WardenSettings.LaserWindup.Value + WardenSettings.LaserDuration.Value;
            if (!beamOn || Time.time - beamStart > off)
            {
                beamOn = false;
                beamLine.enabled = false;
                if (impact != null) impact.SetActive(false);
                if (eyeLight != null) eyeLight.enabled = false;
                if (impactLight != null) impactLight.enabled = false;
                return;
            }

            Vector3 origin = EyePosition;
            Vector3 dir = BeamDirection(out _);
            Vector3 end = origin + dir * BeamReach;
            // The line is cut short at the first surface; without a hit it runs its full reach.
            bool onStone = QuadShellEnemy.Cast(origin, dir, BeamReach, out var hit, true);
            if (onStone) end = hit.point;

            bool firing = Firing;
            float k = WardenSettings.Scale.Value;
            beamLine.enabled = true;
            beamLine.sharedMaterial = firing ? GlowMaterial(ref beamMaterial, "VoidGuns_WardenBeam", 29f, 1f)
                                             : GlowMaterial(ref aimMaterial, "VoidGuns_WardenAim", 7f, 0.6f);
            // While firing, the width throbs between 85% and 100% of 0.4 × scale; the aiming line
            // is a fixed 0.03.
            float w = firing ? 0.4f * k * (0.85f + 0.15f * Mathf.Sin(Time.time * 40f)) : 0.03f;
            beamLine.startWidth = w;
            beamLine.endWidth = w * 0.75f;
            beamLine.SetPosition(0, origin);
            beamLine.SetPosition(1, end);

            // Its own light in the eye and where it lands, so the beam lights what is around it.
            Color c = Glow;
            float flicker = 0.8f + 0.2f * Mathf.Sin(Time.time * 37f);
            if (eyeLight == null)
            {
                // Made on first use and parented to the eye, so it follows the head.
                var o = new GameObject("EyeLight") { transform = { parent = eyePoint, localPosition = Vector3.zero } };
                eyeLight = GlowLight.Add(o, c, 8f, 4000f);
            }
            // The eye light only shows while firing; its intensity is updated every frame anyway.
            eyeLight.enabled = firing;
            GlowLight.Set(eyeLight, 4000f * flicker);
            if (firing && onStone)
            {
                if (impact == null)
                {
                    impact = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    impact.name = "VoidGuns_WardenBeamImpact";
                    Object.Destroy(impact.GetComponent<Collider>());
                    impact.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    impact.transform.SetParent(transform, true);
                }
                if (impactLight == null)
                {
                    var io = new GameObject("BeamImpactLight"); io.transform.SetParent(transform, false);
                    impactLight = GlowLight.Add(io, c, 10f, 9000f);
                }
                impact.SetActive(true);
                // beamMaterial was just set up by GlowMaterial above, because this branch only
                // runs while firing.
                impact.GetComponent<MeshRenderer>().sharedMaterial = beamMaterial;
                impact.transform.position = end;
                // A random size each frame makes the impact flicker.
                impact.transform.localScale = Vector3.one * (0.9f + 0.5f * Random.value);
                impactLight.enabled = true;
                // Pulled back 0.3 m along the beam so the light sits in front of the surface it
                // lands on.
                impactLight.transform.position = end - dir * 0.3f;   // pulled off the wall it lands on
                GlowLight.Set(impactLight, 9000f * flicker);
            }
            else
            {
                if (impact != null) impact.SetActive(false);
                if (impactLight != null) impactLight.enabled = false;
            }
        }

        /// <summary>Opens the beam on the host and on every client alike.</summary>
        public override void OnBeam(Vector3 fromLocal, Vector3 toLocal)
        {
            beamOn = true;
            beamStart = Time.time;
            // Both start at the same point, so a client's easing begins where the host's beam
            // begins.
            beamTrackLocal = beamTrackTarget = fromLocal;
            beamLateralLocal = toLocal - fromLocal;

            float volume = WardenSettings.LaserVolume.Value * 0.75f;
            // The charge channel is kept so BeamSound can fade it when the wind-up ends.
            if (ShotEffects.HasSound("titanchargeup")) ShotEffects.PlayAt("titanchargeup", EyePosition, volume, 80f, 0.8f, out chargeChannel);
            // Runs on the plugin's object rather than this one, so BeamSound checks whether the
            // Warden still exists after each wait.
            Plugin.Instance.StartCoroutine(BeamSound(volume));
        }

        private System.Collections.IEnumerator BeamSound(float volume)
        {
            yield return new WaitForSeconds(WardenSettings.LaserWindup.Value);
            // The charge-up is stopped even if the Warden is gone.
            ShotEffects.StopSoon(chargeChannel, 0.15f);
            // Unity's null check: true once this object has been destroyed during the wait.
            if (this == null) yield break;
            // If the titanbeam sound plays it is faded 0.3 s before firing ends; otherwise the
            // configured laser event stands in for the whole firing time.
            if (ShotEffects.PlayAt("titanbeam", EyePosition, volume, 90f, 0.8f, out var beam))
            { yield return new WaitForSeconds(Mathf.Max(0.1f, WardenSettings.LaserDuration.Value - 0.3f)); ShotEffects.StopSoon(beam, 0.4f); }
            else GatlingShot.PlayKeywords(TitanSettings.LaserEvent.Value, EyePosition, 0.8f, volume, WardenSettings.LaserDuration.Value);
        }

        /// <summary>
        /// Handles the three special codes; the point arrives in anchor-local space and ToWorld
        /// converts it.
        /// </summary>
        public override void OnSpecial(int code, Vector3 local)
        {
            // Only updates where clients ease the beam towards; the host moves beamTrackLocal
            // itself.
            if (code == SpecialTrack) { beamTrackTarget = local; return; }

            // A called Sentry: a burst and a sound where it appears.
            if (code == SpecialAdd)
            {
                Vector3 at = ToWorld(local);
                ShotEffects.Burst(at + transform.up * 0.6f, Glow);
                ShotEffects.PlayAt("impact-hull-metal-1", at, 1.2f, 50f, 0.75f);
                return;
            }

            // Any code other than the three known ones is ignored.
            if (code != SpecialStomp) return;
            stomping = true;
            slammed = false;
            stompStart = Time.time;
            // The stomp centre in anchor-local space, so the ring stays put if the anchor moves.
            stompLocal = local;

            // The wind-up sound, if it is there.
            if (ShotEffects.HasSound("wardenstompcharge"))
                ShotEffects.PlayAt("wardenstompcharge", transform.position + transform.up * 2.5f, WardenSettings.StepVolume.Value * 1.5f, 70f, 1f);
        }

        private float StompAge => Time.time - stompStart;

        /// <summary>
        /// Rises as it winds up, drops below rest at the slam, then settles.
        /// </summary>
        private float StompHeight()
        {
            if (!stomping) return 0f;
            float a = StompAge;
            // Rises over 0 to 0.55 seconds to a height of 0.7, falls to -0.25 by
            // 0.7 seconds, then returns to rest over another 0.4.
            if (a < StompLift) return Mathf.SmoothStep(0f, 0.7f, a / StompLift);
            if (a < StompSlam) return Mathf.Lerp(0.7f, -0.25f, (a - StompLift) / (StompSlam - StompLift));
            return Mathf.Lerp(-0.25f, 0f, Mathf.Clamp01((a - StompSlam) / 0.4f));
        }

        /// <summary>The ring spreads out from where the slam landed and is gone once it reaches
        /// its full width, leaving the floor around it clear again.</summary>
        private float WaveRadiusNow => (StompAge - StompSlam) * WardenSettings.WaveSpeed.Value;

        /// <summary>
        /// Runs on every client: the slam effects fire once, then the ring grows until it passes
        /// WaveRadius, which ends the stomp.
        /// </summary>
        private void DrawStomp()
        {
            if (!stomping) { ring.enabled = false; return; }
            Vector3 centre = ToWorld(stompLocal);
            Vector3 up = transform.up;

            // Everyone makes the slam, not just the host, so no word about it has to cross the network.
            if (!slammed && StompAge >= StompSlam)
            {
                slammed = true;
                if (ShotEffects.HasSound("wardenstomp"))
                    ShotEffects.PlayAt("wardenstomp", centre, WardenSettings.StepVolume.Value * 2f, 80f, 1f);
                else
                {
                    ShotEffects.PlayAt(ShotEffects.PickVariant("titanstep", 5), centre, WardenSettings.StepVolume.Value * 2.5f, 70f, 0.5f);
                    ShotEffects.PlayAt("impact-hull-metal-1", centre, 1.6f, 60f, 0.45f);
                }
                ShotEffects.Burst(centre + up * 0.3f, Glow);
            }

            float r = WaveRadiusNow;
            float full = WardenSettings.WaveRadius.Value;
            // Past its full radius the stomp is over, which also stops the host's wave damage and
            // the lift in StompHeight.
            if (r > full) { stomping = false; ring.enabled = false; return; }
            // Before the slam the radius is negative, so nothing is drawn yet.
            if (r <= 0f) { ring.enabled = false; return; }

            ring.enabled = true;
            // Full brightness up to 70% of the radius, then down to 0 at the edge: at 85% the fade
            // is 0.5 and the intensity 9; it never drops under 3.6 because of the 0.2 floor.
            float fade = 1f - Mathf.Clamp01((r - full * 0.7f) / (full * 0.3f));
            ring.sharedMaterial = GlowMaterial(ref ringMaterial, "VoidGuns_WardenRing", 18f * Mathf.Max(0.2f, fade), 1f);
            ring.startWidth = ring.endWidth = 0.35f;
            // The circle is drawn in the Warden's floor plane, so it stays flat on a tilted
            // anchor.
            Vector3 fwd = Vector3.ProjectOnPlane(transform.forward, up).normalized;
            Vector3 side = Vector3.Cross(up, fwd);
            for (int i = 0; i < ring.positionCount; i++)
            {
                float a = i * Mathf.PI * 2f / ring.positionCount;
                // Lifted 0.08 m so the ring does not sink into the floor.
                ring.SetPosition(i, centre + up * 0.08f + (fwd * Mathf.Cos(a) + side * Mathf.Sin(a)) * r);
            }
        }

        /// <summary>The phase, shared with the clients so the core and the armour look the same everywhere.</summary>
        public override int AnimIndex => phase;

        /// <summary>
        /// Index 0 is ignored, so a client that has not yet heard a phase keeps phase 1.
        /// </summary>
        public override void ApplyAnim(int index) { if (index >= 1) SetPhase(index); }

        /// <summary>
        /// Only crossing the boundary at phase 2 changes the armour; going from 2 to 3 or from 3 to
        /// 2 leaves it as it is. Rewards are given only when the phase rises.
        /// </summary>
        private void SetPhase(int next)
        {
            if (next == phase) return;
            if (next >= 2 && phase < 2) DropArmour();
            else if (next < 2 && phase >= 2) RestoreArmour();
            if (next > phase) KillRewards.OnBossPhase(this);
            phase = next;
        }

        /// <summary>Phase 2: the plates are blown off.</summary>
        private void DropArmour()
        {
            Vector3 up = transform.up;
            // Blast centre at the body's mid-height, 2.75 m times the scale.
            Vector3 from = transform.position + up * 2.75f * WardenSettings.Scale.Value;
            foreach (Transform plate in armour)
            {
                // Skips plates that are already hidden, so a second call does not throw them
                // again.
                if (plate == null || !plate.gameObject.activeSelf) continue;

                // A copy of the plate flies off on its own; the plate itself is hidden.
                var renderer = plate.GetComponent<Renderer>();
                // Plates are placed at the body origin, so their renderer bounds, not their
                // transform, say where the plate really is.
                Vector3 at = renderer != null ? renderer.bounds.center : plate.position;
                var holder = new GameObject("VoidGuns_WardenPlate");
                holder.transform.SetPositionAndRotation(at, plate.rotation);
                var copy = Object.Instantiate(plate.gameObject, plate.position, plate.rotation);
                // Copied with its world scale, so the loose plate keeps its size after leaving the
                // scaled Warden.
                copy.transform.localScale = plate.lossyScale;
                copy.transform.SetParent(holder.transform, true);

                // Thrown out and up, tumbling.
                Vector3 sideways = Vector3.ProjectOnPlane(at - from, up).normalized;
                holder.AddComponent<FlyingPlate>().Launch(
                    sideways * Random.Range(5f, 7f) + up * Random.Range(4f, 6f),
                    Random.onUnitSphere * Random.Range(200f, 400f), -up, transform.position, up);
                debris.Add(holder);

                plate.gameObject.SetActive(false);
                ShotEffects.Burst(at, Glow);
            }
            ShotEffects.PlayAt("impact-hull-metal-1", from, 2f, 60f, 0.55f);
        }

        /// <summary>
        /// Back to phase 1: the thrown plates are cleared and the armour is put back on.
        /// </summary>
        private void RestoreArmour()
        {
            foreach (GameObject o in debris) if (o != null) Object.Destroy(o);
            debris.Clear();
            foreach (Transform plate in armour)
                if (plate != null) plate.gameObject.SetActive(true);
        }

        /// <summary>
        /// From phase 2 the core throbs between 2.5 and 7.5 times the glow, four radians per
        /// second; before that it holds at 0.6.
        /// </summary>
        private void CoreGlow()
        {
            if (coreMaterial == null) return;
            float pulse = phase >= 2 ? 5f + 2.5f * Mathf.Sin(Time.time * 4f) : 0.6f;
            coreMaterial.SetColor("_EmissiveColor", Glow * pulse);
        }


        /// <summary>From phase 2, hits near a weak point take the weak multiplier, all others the armoured one.</summary>
        public override float DamageScale(Vector3 point)
        {
            if (phase < 2 || model == null) return 1f;
            float r = 1.5f * WardenSettings.Scale.Value;
            foreach (Vector3 local in weakLocal)
            {
                // A zero entry means the plate mesh was missing, so there is no weak point there.
                if (local == Vector3.zero) continue;
                if (Vector3.Distance(body.TransformPoint(local), point) < r) return WardenSettings.WeakMultiplier.Value;
            }
            return WardenSettings.ArmouredMultiplier.Value;
        }

        /// <summary>
        /// Host only. Full health (99.9% or more) resets to phase 1; below Phase3At it goes to 3;
        /// below Phase2At it goes to at least 2, so healing does not lower phase 3 to 2; otherwise
        /// the phase stays.
        /// </summary>
        private void HostPhase()
        {
            float ratio = MaxHealth > 0 ? Health / MaxHealth : 1f;
            int next = ratio >= 0.999f ? 1
                : ratio < WardenSettings.Phase3At.Value ? 3
                : ratio < WardenSettings.Phase2At.Value ? Mathf.Max(phase, 2)
                : phase;
            if (next == phase) return;

            int before = phase;
            SetPhase(next);
            EnemyMessage.State(this, true);

            // At full health the adds are removed without a death, and the Warden is snapped down
            // from any wall.
            if (next == 1) { RemoveAdds(false); OffWall(); Plugin.Log.LogInfo($"HOLLOW Warden {Id}: reset to phase 1"); return; }
            // Entering phase 2 clears nextWave so the first Sentries are called at once.
            if (before < 2) { nextWave = 0f; Plugin.Log.LogInfo($"HOLLOW Warden {Id}: phase 2, its armour is off"); }
            // Entering phase 3 clears nextClimb so the first climb can begin on the next tick.
            if (next == 3) { nextClimb = 0f; Plugin.Log.LogInfo($"HOLLOW Warden {Id}: phase 3, it takes to the walls"); }
        }

        /// <summary>
        /// From phase 2, tops up the Sentries it has called, more of them with more living players.
        /// </summary>
        private void HostAdds(Vector3 up)
        {
            if (phase < 2 || Time.time < nextWave) return;
            nextWave = Time.time + WardenSettings.AddsInterval.Value;

            // Drops ids that no longer exist or whose enemy is dead, so they are counted again as
            // free places.
            adds.RemoveAll(id => !Enemy.All.TryGetValue(id, out var e) || e == null || e.Health <= 0f);
            int live = 0;
            foreach (var p in Enemies.Players) if (p != null && !p.IsDead) live++;
            int want = WardenSettings.AddsBase.Value + WardenSettings.AddsPerExtraPlayer.Value * Mathf.Max(0, live - 1);
            // While on a wall the Sentries appear around Home rather than around the wall point.
            Vector3 at = wall == Wall.Floor ? ToWorld(LocalPosition) : ToWorld(Home);
            float height = 6f;
            // The cast starts 2 m up, so the ceiling lies 2 + distance above the floor; keeping
            // 1.2 m under it gives, with a ceiling 3 m above the cast start, a height of 3.8 m
            // instead of 6.
            if (QuadShellEnemy.Cast(at + up * 2f, up, 10f, out var ceiling, true))
                height = Mathf.Min(height, 2f + ceiling.distance - 1.2f);
            float baseAngle = Random.Range(0f, 360f);
            int need = want - adds.Count;
            for (int i = 0; i < need; i++)
            {
                // Evenly spaced around the Warden from a random start angle: with three to call,
                // 120 degrees apart.
                Quaternion r = Quaternion.AngleAxis(baseAngle + i * 360f / Mathf.Max(1, need), up);
                Vector3 flat = Vector3.ProjectOnPlane(transform.forward, up);
                Vector3 dir = r * (flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.ProjectOnPlane(Vector3.forward, up).normalized);
                Vector3 where = at + up * height + dir * 2.5f;
                var add = Enemies.HostSpawn(EnemyKind.EyeDrone, AnchorId, ToLocal(where), ToLocal(Quaternion.LookRotation(dir, up)), 0, false);
                adds.Add(add.Id);

                // A burst where it appears.
                Enemies.HostSpecial(this, SpecialAdd, where, true);
            }
            if (need > 0) Plugin.Log.LogInfo($"HOLLOW Warden {Id}: calls {need} Sentries");
        }

        /// <summary>
        /// Called with burst true when the Warden dies and false when it resets or is destroyed;
        /// the list is emptied either way.
        /// </summary>
        private void RemoveAdds(bool burst)
        {
            foreach (int id in adds)
            {
                if (!Enemy.All.TryGetValue(id, out var e) || e == null) continue;
                // When the Warden dies they die with it; otherwise they are simply removed.
                if (burst) { EnemyMessage.Send(EnemyMessage.Op.Death, id, EnemyKind.Sentry, default, default, true, 0f, 0f, 0f, 0); e.Die(); }
                else { EnemyMessage.Send(EnemyMessage.Op.Remove, id, EnemyKind.Sentry, default, default, true, 0f, 0f, 0f, 0); Destroy(e.gameObject); }
            }
            adds.Clear();
        }

        /// <summary>
        /// Returns true while the wall routine owns this tick, so HostThink skips walking, turning
        /// and starting new acts.
        /// </summary>
        private bool HostWall(float dt, Vector3 up)
        {
            switch (wall)
            {
                case Wall.Floor:
                    // A climb starts only in phase 3, while not beaming or stomping, and once
                    // nextClimb has passed.
                    if (phase < 3 || act != Act.Move || Time.time < nextClimb) return false;
                    // With no wall found it tries again in 2 seconds.
                    if (!PickWall(up, out Vector3 surface, out Vector3 normal)) { nextClimb = Time.time + 2f; return false; }
                    wall = Wall.Climbing;
                    wallStart = Time.time;
                    moveFrom = LocalPosition;
                    turnFrom = LocalRotation;
                    moveTo = ToLocal(surface);
                    // Faces down the wall with its own up along the wall's normal, so it clings to
                    // the wall with its head pointing at the floor.
                    turnTo = ToLocal(Quaternion.LookRotation(Vector3.ProjectOnPlane(-up, normal).normalized, normal));
                    ShotEffects.PlayAt(ShotEffects.PickVariant("titanstep", 5), ToWorld(LocalPosition), WardenSettings.StepVolume.Value * 2f, 60f, 0.55f);
                    return true;

                case Wall.Climbing:
                {
                    // A 1.6-second smoothstep from the floor to the wall, bulging 1.5 m along the
                    // anchor's up at the midpoint.
                    float f = Mathf.Clamp01((Time.time - wallStart) / ClimbTime);
                    float e = Mathf.SmoothStep(0f, 1f, f);
                    Vector3 lift = Anchors.DirectionToLocal(AnchorId, up) * 1.5f;
                    LocalPosition = Vector3.Lerp(moveFrom, moveTo, e) + lift * Mathf.Sin(f * Mathf.PI);
                    LocalRotation = Quaternion.Slerp(turnFrom, turnTo, e);
                    // On arrival it stays for WallTime and fires the first shot 0.8 seconds later.
                    if (f >= 1f)
                    {
                        wall = Wall.OnWall;
                        wallUntil = Time.time + WardenSettings.WallTime.Value;
                        nextVolley = Time.time + 0.8f;
                        volleyLeft = 0;
                    }
                    return true;
                }

                // Fires until WallTime is up, then drops.
                case Wall.OnWall:
                    Volleys();
                    if (Time.time >= wallUntil && volleyLeft <= 0)
                    {
                        // Drops back halfway between where it is and its home.
                        Vector3 home = ToWorld(Home);
                        Vector3 now = ToWorld(LocalPosition);
                        // The landing spot is halfway between its place on the wall and Home,
                        // moved onto the floor when a cast finds it within 8 m.
                        Vector3 down = home + Vector3.ProjectOnPlane(now - home, up) * 0.5f;
                        if (QuadShellEnemy.Cast(down + up * 3f, -up, 8f, out var ground, true)) down = ground.point;
                        Vector3 faceWay = Vector3.ProjectOnPlane(home - now, up);
                        wall = Wall.Dropping;
                        wallStart = Time.time;
                        moveFrom = LocalPosition;
                        turnFrom = LocalRotation;
                        moveTo = ToLocal(down);
                        // Lands facing Home; if it is right above Home it faces the anchor's
                        // forward instead.
                        turnTo = ToLocal(Quaternion.LookRotation(faceWay.sqrMagnitude > 0.01f ? faceWay.normalized : (ToWorld(Quaternion.identity) * Vector3.forward), up));
                    }
                    return true;

                default:
                {
                    // The fall speeds up (f²), while the turn is done by f = 0.625, before it
                    // lands.
                    float f = Mathf.Clamp01((Time.time - wallStart) / DropTime);
                    LocalPosition = Vector3.Lerp(moveFrom, moveTo, f * f);
                    LocalRotation = Quaternion.Slerp(turnFrom, turnTo, Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, f * 1.6f)));
                    // Landing counts as a stomp at the landing point, and it stays on the floor
                    // for FloorTime before the next climb.
                    if (f >= 1f) { wall = Wall.Floor; nextClimb = Time.time + WardenSettings.FloorTime.Value; StartStomp(ToWorld(LocalPosition)); }
                    return true;
                }
            }
        }

        /// <summary>A wall at climbing height, searched for starting from the side away from the target.</summary>
        private bool PickWall(Vector3 up, out Vector3 point, out Vector3 normal)
        {
            normal = point = Vector3.zero;
            Vector3 basePos = ToWorld(Home);
            Vector3 top = basePos + up * WardenSettings.ClimbHeight.Value;
            // basePos minus the target points away from the target, so the search begins on the
            // far side from it.
            Vector3 toward = target != null ? Vector3.ProjectOnPlane(basePos - target.transform.position, up) : Vector3.zero;
            float bearing = toward.sqrMagnitude > 0.01f ? Vector3.SignedAngle(Vector3.ProjectOnPlane(transform.forward, up), toward, up) : Random.Range(0f, 360f);

            for (int i = 0; i < 8; i++)
            {
                // Each angle is applied to the Warden's flat forward, so bearing is measured from
                // where it faces.
                Quaternion spin = Quaternion.AngleAxis(bearing + Random.Range(-50f, 50f) + i * 45f, up);
                Vector3 flat = Vector3.ProjectOnPlane(transform.forward, up);
                Vector3 dir = spin * flat.normalized;
                if (!QuadShellEnemy.Cast(top, dir, 16f, out var hit, true)) continue;
                if (hit.distance <= 6f) continue;
                if (Mathf.Abs(Vector3.Dot(hit.normal, up)) >= 0.5f) continue;
                point = hit.point;
                normal = Vector3.ProjectOnPlane(hit.normal, up).normalized;
                return true;
            }
            return false;
        }

        /// <summary>
        /// On the wall it fires at its target, one shot per cannon cooldown.
        /// </summary>
        private void Volleys()
        {
            if (target == null || target.IsDead || Time.time < nextVolley || Time.time >= wallUntil) return;
            nextVolley = Time.time + WardenSettings.CannonCooldown.Value * Pause;

            // Aims at the target's feet with up to 0.8 m of scatter in the target's ground plane.
            Vector3 aim = target.transform.position + Vector3.ProjectOnPlane(Random.insideUnitSphere, target.transform.up) * 0.8f;

            Enemies.HostFire(this, aim);
        }

        /// <summary>
        /// Runs on every client when a shot is sent; the host passes true to WardenShell.Launch.
        /// </summary>
        public override void OnFire(Vector3 aim)
        {
            Vector3 muzzle = EyePosition;
            // Shells fall along the anchor's down.
            Vector3 down = -(ToWorld(Quaternion.identity) * Vector3.up);
            WardenShell.Launch(muzzle, aim, down, VoidGunsApi.IsHost);
            // If none of the cannon sound events play, a metal impact stands in.
            if (!GatlingShot.PlayKeywords("event:benedictioncannon|fire;benedictioncannon;carronade", muzzle, 0.7f, 1.3f, 0f))
                ShotEffects.PlayAt("impact-hull-metal-1", muzzle, 1.5f, 70f, 0.5f);
        }

        /// <summary>
        /// Snaps straight back to Home with no animation; the leg teleport in Steps re-plants the
        /// feet.
        /// </summary>
        private void OffWall()
        {
            if (wall == Wall.Floor) return;
            wall = Wall.Floor; volleyLeft = 0; LocalPosition = Home; LocalRotation = Quaternion.identity;
        }

        /// <summary>
        /// Host AI, each tick: target upkeep, a goal and facing, the wall routine, then act
        /// selection, beam tracking and damage, the wave, phase and adds, and last the turn and
        /// move.
        /// </summary>
        public override void HostThink(float dt)
        {
            // A zero or negative tick does nothing, which keeps the timers and easing from running
            // backwards.
            if (dt <= 0f) return;
            // The anchor's up; all movement and every cast here are measured along it.
            Vector3 up = ToWorld(Quaternion.identity) * Vector3.up;
            Vector3 pos = ToWorld(LocalPosition);

            if (!started)
            {
                started = true;
                // Settles onto the floor below it.
                if (QuadShellEnemy.Cast(pos + up * 2f, -up, 6f, out var floor, true)) { LocalPosition = ToLocal(floor.point); Home = LocalPosition; }
                paceTo = ToWorld(Home);
            }

            // Sight is checked from the eye.
            Vector3 eye = model != null ? EyePosition : pos + up * 4f;
            float aggro = WardenSettings.AggroRange.Value;
            target = Enemies.Retarget(this, eye, aggro, target);
            // A player outside the arena band around Home is never kept as the target.
            if (target != null && !InArena(target, up)) target = null;
            bool see = target != null && Enemies.InSight(eye, target, this);
            // The lost-sight timer resets while the target is seen and grows otherwise; after 8
            // seconds the target is dropped.
            lostSight = see ? 0f : lostSight + dt;
            if (target != null && (target.IsDead || lostSight > 8f)) target = null;

            // It stays within its arena around its home.
            Vector3 homeWorld = ToWorld(Home);
            float arena = WardenSettings.ArenaRadius.Value;

            Vector3 goal;
            float wantSpeed;
            Vector3 face;
            if (target != null)
            {
                Vector3 chest = Enemies.Chest(target);
                Vector3 flat = Vector3.ProjectOnPlane(chest - pos, up);
                float dist = flat.magnitude;
                face = flat;
                // Holds the distance it wants from the target.
                goal = dist > 0.1f ? chest - flat.normalized * WardenSettings.KeepDistance.Value : pos;
                // Moves only when off that distance by more than 1.5 m, which keeps it from
                // shuffling back and forth.
                wantSpeed = Mathf.Abs(dist - WardenSettings.KeepDistance.Value) > 1.5f ? WardenSettings.Speed.Value : 0f;
            }
            else
            {
                Vector3 off = Vector3.ProjectOnPlane(homeWorld - pos, up);
                goal = homeWorld;
                // When close to Home it keeps its current facing.
                face = off.magnitude > 1.5f ? off : ToWorld(LocalRotation) * Vector3.forward;
                wantSpeed = off.magnitude > 1.5f ? WardenSettings.Speed.Value * 0.6f : 0f;
            }
            Vector3 reach = Vector3.ProjectOnPlane(goal - homeWorld, up);
            // The goal is pulled back onto the arena circle around Home, so it never chases past
            // ArenaRadius.
            if (reach.magnitude > arena) goal = homeWorld + reach.normalized * arena;

            laserCooldown -= dt;
            stompCooldown -= dt;

            // While climbing, on a wall or dropping, it neither walks nor starts a beam or a stomp.
            if (HostWall(dt, up)) { HostWave(up); HostPhase(); HostAdds(up); return; }

            if (act == Act.Move && target != null)
            {
                Vector3 chest = Enemies.Chest(target);
                float dist = Vector3.ProjectOnPlane(chest - pos, up).magnitude;
                // The stomp wins over the beam when both are ready and the target is close.
                if (stompCooldown <= 0f && dist < WardenSettings.StompRange.Value) StartStomp(pos);
                else if (laserCooldown <= 0f && see && dist <= WardenSettings.LaserRange.Value) StartBeam(chest, up);
            }

            if (act != Act.Move)
            {
                wantSpeed = 0f;
                if (act == Act.Beam)
                {
                    if (target != null && !target.IsDead)
                        beamTrackLocal = Vector3.MoveTowards(beamTrackLocal, ToLocal(Enemies.Chest(target)), WardenSettings.LaserTrackSpeed.Value * dt);
                    if (Time.time >= nextTrackSend)
                    { nextTrackSend = Time.time + 0.1f; Enemies.HostSpecial(this, SpecialTrack, ToWorld(beamTrackLocal), false); }

                    face = BeamDirection(out _);

                    // Ticks every 0.1 seconds, each for a tenth of LaserDamage, so LaserDamage is
                    // the damage per second spent in the beam.
                    if (Firing && Time.time >= nextBeamTick)
                    {
                        // Damage comes in short ticks along the sweep.
                        nextBeamTick = Time.time + 0.1f;
                        DamageInBeam(0.1f);
                    }
                }
                // The act ends when its time is up; both beam and stomp set actUntil when they
                // start.
                if (Time.time >= actUntil) act = Act.Move;
            }

            HostWave(up);
            HostPhase();
            HostAdds(up);
            // Turns before it moves, so each step is taken with the new facing.
            Turn(face, up, dt);
            Move(goal, wantSpeed, up, dt);
        }

        /// <summary>
        /// The sweep half-width comes from the flat distance and half the sweep angle: at 20 m and
        /// a 30-degree sweep, 20 × tan 15° ≈ 5.36 m either side of the chest.
        /// </summary>
        private void StartBeam(Vector3 chest, Vector3 up)
        {
            Vector3 eye = EyePosition;
            Vector3 flatOut = Vector3.ProjectOnPlane(chest - eye, up);
            Vector3 side = Vector3.Cross(up, flatOut.normalized);
            // It sweeps across the target, from one side to the other.
            float spread = flatOut.magnitude * Mathf.Tan(WardenSettings.LaserSweep.Value * 0.5f * Mathf.Deg2Rad);
            // The side the sweep starts from is picked at random.
            Vector3 start = side * spread * (Random.value < 0.5f ? 1f : -1f);
            // The beam is opened on every client, this host included, through Enemies.HostBeam.
            Enemies.HostBeam(this, chest, chest + start);
            nextTrackSend = Time.time + 0.1f;

            // The beam lasts its wind-up and its firing time.
            float off = WardenSettings.LaserWindup.Value + WardenSettings.LaserDuration.Value;
            act = Act.Beam; actUntil = Time.time + off;
            nextBeamTick = 0f;
            // The cooldown counts from the start and includes the beam itself, plus LaserCooldown
            // ±2 s, scaled by Pause.
            laserCooldown = off + (WardenSettings.LaserCooldown.Value + Random.Range(-2f, 2f)) * Pause;
        }

        /// <summary>
        /// Damages each living player whose body segment, from 0.2 m to 1.75 m up, comes within the
        /// beam's thickness of the beam line.
        /// </summary>
        private void DamageInBeam(float seconds)
        {
            Vector3 origin = EyePosition;
            Vector3 dir = BeamDirection(out _);
            Vector3 end = origin + dir * BeamReach;
            if (QuadShellEnemy.Cast(origin, dir, BeamReach, out var hit, true)) end = hit.point;

            // The hit thickness grows with the scale: 0.8 m at a scale of 1, 1.25 m at a scale of
            // 2.
            float thickness = 0.45f * WardenSettings.Scale.Value + 0.35f;
            foreach (var p in Enemies.Players)
            {
                if (p == null || p.IsDead) continue;
                Vector3 lo = p.transform.position + p.transform.up * 0.2f;
                Vector3 hi = p.transform.position + p.transform.up * 1.75f;
                if (TitanEnemy.SegmentDistance(origin, end, lo, hi) >= thickness) continue;
                Enemies.HostDamagePlayer(p, WardenSettings.LaserDamage.Value * seconds, Enemies.Chest(p), dir);
            }
        }

        /// <summary>From phase 2 its cooldowns are scaled by the later-phase pause.</summary>
        private float Pause => phase >= 2 ? WardenSettings.LaterPhasePause.Value : 1f;

        /// <summary>
        /// Used by HostThink for a close target and by HostWall on landing; the wave's timing then
        /// comes from the stompStart each client sets on receiving the signal.
        /// </summary>
        private void StartStomp(Vector3 position)
        {
            waveHit.Clear();
            // Says where the slam lands, so every client draws the burst and the wave where the host fired it.
            Enemies.HostSpecial(this, SpecialStomp, position, true);
            act = Act.Stomp;
            // The act lasts until 0.5 seconds after the slam, 1.2 seconds in all.
            actUntil = Time.time + StompSlam + 0.5f;
            // At least 0.7 seconds plus StompCooldown ±1.5, scaled by Pause.
            stompCooldown = 0.7f + (WardenSettings.StompCooldown.Value + Random.Range(-1.5f, 1.5f)) * Pause;
        }

        /// <summary>
        /// Host only: checks the ring's current radius against every player.
        /// </summary>
        private void HostWave(Vector3 up)
        {
            float r = WaveRadiusNow;
            if (!stomping || r <= 0f) return;
            Vector3 centre = ToWorld(stompLocal);
            foreach (var p in Enemies.Players)
            {
                if (p == null || p.IsDead || waveHit.Contains(p)) continue;
                Vector3 rel = p.transform.position - centre;
                float above = Vector3.Dot(rel, up);
                Vector3 flat = Vector3.ProjectOnPlane(rel, up);
                // Only a player close to the ring's edge, and not far above or below it, is hit.
                if (Mathf.Abs(flat.magnitude - r) >= 0.6f || above >= WardenSettings.WaveClear.Value || above <= -1.5f) continue;

                // A player in the air jumps the wave.
                if (!QuadShellEnemy.Cast(p.transform.position + up * 0.15f, -up, 0.3f, out var floor, true)) continue;

                // Marked before damage, so one stomp hurts each player only once.
                waveHit.Add(p);
                Enemies.HostDamagePlayer(p, WardenSettings.StompDamage.Value, Enemies.Chest(p), rel.normalized);
            }
        }

        /// <summary>
        /// A player counts from 2 m below Home to 7 m above it, and within EngageRange of Home
        /// across the floor.
        /// </summary>
        private bool InArena(CG.Game.Player.Player player, Vector3 up)
        {
            Vector3 rel = player.transform.position - ToWorld(Home);
            float vertical = Vector3.Dot(rel, up);
            // A stretch above it counts, because that is where it climbs; far below or far above does not.
            if (vertical <= -2f || vertical >= 7f) return false;
            return Vector3.ProjectOnPlane(rel, up).magnitude <= WardenSettings.EngageRange.Value;
        }

        /// <summary>
        /// Yaw only, at 45 degrees per second; a facing that is almost vertical is ignored.
        /// </summary>
        private void Turn(Vector3 face, Vector3 up, float dt)
        {
            Vector3 flat = Vector3.ProjectOnPlane(face, up);
            if (flat.sqrMagnitude < 0.01f) return;
            Quaternion want = Quaternion.LookRotation(flat.normalized, up);
            Quaternion now = ToWorld(LocalRotation);
            LocalRotation = ToLocal(Quaternion.RotateTowards(now, want, 45f * dt));
        }

        /// <summary>Speeds up and slows down gently, and only walks onto level ground.</summary>
        private void Move(Vector3 goal, float wantSpeed, Vector3 up, float dt)
        {
            Vector3 now = ToWorld(LocalPosition);
            Vector3 step = Vector3.ProjectOnPlane(goal - now, up);
            // Within 0.4 m of the goal it brakes, so it does not jitter around the spot.
            if (step.magnitude < 0.4f) wantSpeed = 0f;
            curSpeed = Mathf.MoveTowards(curSpeed, wantSpeed, (wantSpeed > curSpeed ? 1.2f : 2.5f) * dt);
            // It still eases down; once under 0.01 m/s it is treated as stopped.
            if (curSpeed < 0.01f) return;

            // The step is capped at the distance left, so it never overshoots the goal.
            Vector3 moved = now + step.normalized * Mathf.Min(curSpeed * dt, step.magnitude);
            // The ground is looked for from 1 m above the new spot down to 1 m below it.
            if (QuadShellEnemy.Cast(moved + up * 1f, -up, 2f, out var ground, true) && Vector3.Dot(ground.normal, up) > 0.7f)
            { LocalPosition = ToLocal(ground.point); return; }
            // Blocked by steep ground or a gap, it loses all its speed.
            curSpeed = 0f;
        }

        /// <summary>
        /// Hit with no target, it looks for the nearest player within twice the aggro range.
        /// </summary>
        public override void HostOnDamaged()
        {
            if (target == null) target = Enemies.NearestPlayer(ToWorld(LocalPosition), WardenSettings.AggroRange.Value * 2f, false, this);
        }

        /// <summary>
        /// Sets the shared eye material to white while flashing and back to the glow colour
        /// afterwards.
        /// </summary>
        protected override void OnFlash(bool on)
        {
            if (eyeMaterial != null) { eyeMaterial.SetColor("_UnlitColor", on ? Color.white : Glow); eyeMaterial.SetColor("_EmissiveColor", (on ? Color.white : Glow) * 10f); }
        }

        /// <summary>
        /// Clears up what this instance made outside its own hierarchy: any adds, the thrown
        /// plates, and its copy of the core material.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Only the host has the ids of its adds.
            if (VoidGunsApi.IsHost && adds.Count > 0) RemoveAdds(false);
            foreach (GameObject o in debris) if (o != null) Destroy(o);
            if (coreMaterial != null) Destroy(coreMaterial);
        }

        /// <summary>
        /// The host kills the adds with the Warden; on every client the visible parts move to a
        /// wreck and the live object is destroyed.
        /// </summary>
        public override void Die()
        {
            if (VoidGunsApi.IsHost) RemoveAdds(true);

            // The visible parts move to a wreck that comes apart on its own.
            var husk = new GameObject("VoidGuns_WardenWreck");
            husk.transform.SetPositionAndRotation(transform.position, transform.rotation);
            husk.transform.localScale = transform.localScale;
            var kept = new List<Transform>();
            foreach (Transform child in GetComponentsInChildren<Transform>())
            {
                // Direct children only, each moved as a whole subtree.
                if (child == transform || child.parent != transform) continue;
                // Skips parts with no mesh, such as empty pivots and the effect lines.
                if (child.GetComponentInChildren<MeshRenderer>() == null) continue;               // nothing to show
                if (child.GetComponent<Collider>() != null) continue;
                if (child.name == "HealthBar") continue;
                kept.Add(child);
            }
            // Keeps world positions, so the wreck starts out looking just like the Warden.
            foreach (Transform child in kept) child.SetParent(husk.transform, true);
            husk.AddComponent<WardenDeath>().Begin(transform.up, WardenSettings.Scale.Value);
            // Destroying the Warden runs OnDestroy, which clears the debris and the core material.
            Destroy(gameObject);
        }
    }
}
