using System;
using System.Collections.Generic;
using System.Linq;
using CG.Client.Ship.Interactions;
using CG.Game.Player;
using CG.Objects;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidManager.Utilities;

namespace VoidGuns.Content
{
    /// A gun: the game's own tool pickup, with sprint rest heights, view-follow,
    /// turn sway, aim-down-sights and hand IK on top. Magazines, reload, overheat,
    /// tracers and grenade launching are in the composite parts.
    internal sealed class Blaster : MonoBehaviour
    {
        public static readonly HashSet<Blaster> All = new HashSet<Blaster>();

        public Transform Muzzle;
        public string DefId;

        private GunDef def;
        public GunDef Def => def != null && def.Id == DefId ? def : def = GunDefs.ById(DefId);

        private CarryableObject carryable;
        public Player Holder => carryable != null ? carryable.Carrier as Player : null;

        /// The synced object's network id, sent along with each shot.
        public int ViewId => carryable != null && carryable.photonView != null ? carryable.photonView.ViewID : 0;

        private float nextShot;
        private bool armed;
        private bool wasHeld;
        public float Charge = -1f;  // seeded to a full pack on the first update
        public int Magazine = -1;   // -1 until the first held update; seeded to a full mag then

        private Transform aimAnchor;
        private float sprintBlend;
        private float moveBlend;
        private float stridePhase;
        private Quaternion lastView;
        private Vector3 lookSway;
        private Vector3 lookSwaySpeed;
        // The carry pose relative to the player's level view: where the gun sits
        // from the shoulder and how it is turned. Refreshed while the view is
        // near level, so sway and bob move the whole assembly.
        private bool levelKnown;
        private Vector3 levelPosition;
        private Quaternion levelRotation = Quaternion.identity;
        private float heat;
        private float recoil;
        private float sprintEndedAt = -10f;
        private float lastShotTime = -10f;
        private float pendingDt;
        private bool pendingJustPicked;
        // Blend between the pose in the hands (0) and the first-person pose on
        // the carrier's sub container (1).
        private float firstPerson;
        private float carriedSince = -1f;

        public float FirstPersonBlend => firstPerson;

        private static readonly int HitMask = 13313 | LayerMask.GetMask("MovingPlatform");
        private static readonly int CharacterMask = LayerMask.GetMask("Character");
        private static readonly int SpaceObjectsLayer =
            LayerMask.NameToLayer("SpaceObjects") >= 0 ? LayerMask.NameToLayer("SpaceObjects") : 12;

        private void Awake()
        {
            // Adds the charge readout to the pickup's context info.
            var info = GetComponentInChildren<Client.Player.Interactions.ContextInfoProvider>(true);
            if (info != null && info.Modifiers != null &&
                !info.Modifiers.Exists(m => m is GunChargeContextModifier))
            {
                var charge = new GunChargeContextModifier();
                charge.Init(gameObject);
                info.Modifiers.Add(charge);
            }

            carryable = GetComponent<CarryableObject>();

            // Where held guns point. The IK targets move onto this child so the
            // hands follow the placed gun.
            aimAnchor = new GameObject("VoidGuns_AimAnchor").transform;
            aimAnchor.SetParent(transform, false);
            foreach (var ik in GetComponentsInChildren<Opsive.UltimateCharacterController.Objects.CharacterAssist.AbilityIKTarget>(true))
                ik.transform.SetParent(aimAnchor, true);
        }

        /// The locomotion ability sets this when the sprint key is held; it is what
        /// drives the run animation, so reusing it keeps every character model
        /// animating with no model work at all.
        private static bool IsSprinting(Player player)
        {
            var locomotion = player.Locomotion;
            if (locomotion == null || !locomotion.Moving) return false;
            var ability = locomotion.GetAbility<Opsive.UltimateCharacterController.Character.Abilities.SpeedChangeToggle>();
            return ability != null && ability.IsActive;
        }

        /// How far the player is looking up or down, from the carrier's own look
        /// source. Clamped so an awkward angle cannot flip the gun round.
        private static float ViewPitch(Player carrier)
        {
            var source = carrier.Locomotion != null ? carrier.Locomotion.LookSource : null;
            if (source == null) return 0f;
            return Mathf.Clamp(Mathf.DeltaAngle(0f, source.Pitch), -85f, 85f);
        }

        public bool CanFire => Time.time >= sprintEndedAt + Plugin.SprintToFire.Value;

        /// Advances the carry motion and queues the gun to be placed with the arms.
        private void LateUpdate()
        {
            var player = carryable.Carrier as Player;
            if (player == null || player.Carrier == null || player.Carrier.SubContainer == null)
            {
                // Clears the motion and the recorded level pose when not held, so the next pickup
                // starts fresh and the aim anchor sits on the gun again.
                sprintBlend = moveBlend = 0f;
                carriedSince = -1f;
                levelKnown = false; aimAnchor.localPosition = Vector3.zero; aimAnchor.localRotation = Quaternion.identity;
                return;
            }

            var dt = Time.deltaTime;
            // A negative carriedSince marks the first held frame; it is passed to Place, which
            // runs later in the frame.
            pendingJustPicked = carriedSince < 0f;
            if (pendingJustPicked) carriedSince = Time.time;
            pendingDt = dt;
            var sprinting = IsSprinting(player);
            // Ramps the sprint pose in over the same SprintToFire time that CanFire waits after a
            // sprint, so the gun is lowered exactly as long as it cannot fire.
            sprintBlend = Mathf.MoveTowards(sprintBlend, sprinting ? 1f : 0f,
                dt / Mathf.Max(0.05f, Plugin.SprintToFire.Value));
            // Kept current while sprinting, so the fire delay counts from the moment the sprint
            // stops.
            if (sprinting) sprintEndedAt = Time.time;
            var ground = Vector3.ProjectOnPlane(player.Velocity, player.transform.up).magnitude;
            // Full stride motion at 2.5 m/s or more on the ground plane; vertical speed from jumps
            // or falls is ignored.
            moveBlend = Mathf.MoveTowards(moveBlend, Mathf.Clamp01(ground / 2.5f), dt * 4f);

            // Bloom relaxes between shots; kick decays out of recoil.
            heat = Mathf.MoveTowards(heat, 0f, dt * Def.SpreadRecovery.Value);
            // Kick fades at exp(-14·dt), about a fifth per frame at 60 fps, so it is mostly gone
            // within a quarter second.
            recoil *= Mathf.Exp(-14f * dt);
            // The stride only advances while moving, at 5.5 to 8.5 radians per second by sprint,
            // reaching full speed at half the move blend.
            stridePhase += dt * Mathf.Lerp(5.5f, 8.5f, sprintBlend) * Mathf.Clamp01(moveBlend * 2f);
            // Blends towards the first-person pose while seen in first person.
            firstPerson = Mathf.MoveTowards(firstPerson,
                GunArms.IsFirstPersonView(player) ? 1f : 0f, dt / 0.15f);

            // Idle motion only makes sense with a stable hold: standing still,
            // not sprinting, looking near level and held for a moment.
            var hasIdle = ground < 0.2f && sprintBlend <= 0f &&
                Mathf.Abs(ViewPitch(player)) < 25f &&
                Time.time - carriedSince > 0.6f;
            GunArms.Queue(player, this, hasIdle);
        }

        /// Places the gun for the carrier: the recorded level carry pose turned
        /// with the view, plus aiming, sprint, bob, sway, recoil, reload and turn lag.
        public void Place(Player carrier)
        {
            // Read from the values LateUpdate queued, because Place runs from the arms update
            // rather than its own frame step.
            var dt = pendingDt;
            var justPicked = pendingJustPicked;
            // Cleared so a second Place in the same frame does not snap the pose or skip the turn
            // lag again.
            pendingJustPicked = false;

            var sub = carrier.Carrier.SubContainer;
            var playerRotation = carrier.transform.rotation;
            var pitch = Plugin.FollowViewPitch.Value ? ViewPitch(carrier) : 0f;

            // The gun is held in both places, each in its own frame: off in the
            // hands it follows the recorded pose turned with the view; in first
            // person it sits at the carry point on the sub container.
            var chest = GunArms.ShoulderPivot(carrier) ?? sub.position;
            var offset = GunAssets.CarryingOffset(Def);
            var carryPoint = sub.position + sub.right * offset.x + sub.up * offset.y + sub.forward * offset.z;
            var parent = transform.parent;
            var carryRotation = (parent != null ? parent.rotation : Quaternion.identity) *
                                Quaternion.Euler(Def.HoldAngle.Value);

            // Recorded while the player is not looking up or down (within 12°),
            // so every later position is derived from a stable reference.
            if (justPicked || !levelKnown || Mathf.Abs(pitch) < 12f)
            {
                var pitchAxis = playerRotation * Vector3.right;
                // Measures how far the sub container is pitched against the player's body and
                // undoes it, so the recorded pose is the one the gun would have with the view
                // level.
                var present = Quaternion.AngleAxis(-Vector3.SignedAngle(
                    Vector3.ProjectOnPlane(playerRotation * Vector3.forward, pitchAxis),
                    Vector3.ProjectOnPlane(sub.forward, pitchAxis), pitchAxis), pitchAxis);
                var levelPos = Quaternion.Inverse(playerRotation) * (present * (carryPoint - chest));
                var levelRot = Quaternion.Inverse(playerRotation) * (present * carryRotation);
                // Eases towards the new level pose at about 10 per second so small head movement
                // does not jitter the gun; the pickup frame and the first record snap straight to
                // it.
                var levelBlend = levelKnown && !justPicked ? 1f - Mathf.Exp(-10f * dt) : 1f;
                levelPosition = Vector3.Lerp(levelPosition, levelPos, levelBlend);
                levelRotation = Quaternion.Slerp(levelRotation, levelRot, levelBlend);
                levelKnown = true;
            }

            var view = playerRotation * Quaternion.Euler(pitch, 0f, 0f);
            // Off in the hands the pose follows the view around the chest; in first person it sits
            // on the carry point; firstPerson blends the two.
            var position = Vector3.Lerp(chest + view * levelPosition, carryPoint, firstPerson);
            var rotation = Quaternion.Slerp(view * levelRotation, carryRotation, firstPerson);
            var screen = Quaternion.Slerp(view, sub.rotation, firstPerson);

            if (Ads > 0f)
            {
                // On the camera axis in first person, on the look source otherwise.
                var cam = Camera.main;
                var source = carrier.Locomotion != null ? carrier.Locomotion.LookSource : null;
                // Past half way to first person the sights line up with the real camera, since the
                // look source may not match what is on screen.
                var inCamera = firstPerson > 0.5f && cam != null;
                var eye = inCamera ? cam.transform.position : source != null ? source.LookPosition(true) : chest;
                var aimRotation = inCamera ? cam.transform.rotation : view;
                var sightPose = eye + aimRotation *
                                new Vector3(0f, -Def.AdsSightHeight.Value, Def.AdsDistance.Value);
                var ease = Mathf.SmoothStep(0f, 1f, Ads);
                position = Vector3.Lerp(position, sightPose, ease);
                rotation = Quaternion.Slerp(rotation, aimRotation, ease);
                screen = Quaternion.Slerp(screen, aimRotation, ease);
                // While the scope view hides the gun, it is nudged down and back
                // out of the way.
                if (inCamera)
                    position += aimRotation * new Vector3(0f, -0.30f, -0.05f) * ScopeView.GunHidden(this);
            }

            // Motion scales down as the gun comes up to the sights.
            var motion = 1f - 0.75f * Ads;
            var bob = Plugin.SprintBob.Value * Mathf.Lerp(0.35f * moveBlend, 1f, sprintBlend) * motion;
            var sway = Plugin.IdleSway.Value * (1f + heat * Plugin.HeatSway.Value) * (1f - sprintBlend) * motion;
            // Spaced by 0.37 s per view id, so guns with different ids are out of step.
            var t = Time.time + ViewId * 0.37f; // phase differs per player, so the squad is not in step

            var translation = Def.SprintOffset.Value * sprintBlend +
                new Vector3(Mathf.Sin(stridePhase) * 0.022f, -Mathf.Abs(Mathf.Cos(stridePhase)) * 0.02f, 0f) * bob +
                new Vector3(Mathf.Sin(t * 1.1f) * 0.0025f, Mathf.Sin(t * 2.2f) * 0.0018f, 0f) * sway +
                new Vector3(0f, 0.004f, -0.025f) * recoil +
                new Vector3(0.020f, -0.07f, -0.03f) * ReloadDip;

            var orientation =
                Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(Def.SprintAngle.Value), sprintBlend) *
                Quaternion.Euler(Mathf.Abs(Mathf.Sin(stridePhase)) * 3f * bob, Mathf.Sin(stridePhase) * 2.5f * bob, 0f) *
                Quaternion.Euler(
                    Mathf.Sin(t * 1.3f) * 0.35f * sway - 3f * recoil + 18f * ReloadDip,
                    Mathf.Sin(t * 0.9f + 1f) * 0.45f * sway,
                    -28f * ReloadDip);

            position += screen * translation;
            rotation *= orientation;

            // Turn lag. Skipped on the pickup frame; otherwise turning the view
            // adds an inverse lag around the chest.
            var delta = Vector3.zero;
            if (!justPicked && dt > 0f)
            {
                // The rotation between last frame's view and this one; ToAngleAxis gives 0 to 360
                // degrees, so anything over 180 is folded into a signed turn the other way.
                var turn = view * Quaternion.Inverse(lastView);
                turn.ToAngleAxis(out var angle, out var axis);
                if (angle > 180f) angle -= 360f;
                // The lag is opposite the turn and scales with turn speed, capped at 3 degrees;
                // with TurnSway at 1, a 200 degree per second turn gives 1.6 degrees.
                delta = Vector3.ClampMagnitude(
                    -(float.IsNaN(axis.x) ? Vector3.zero : axis * (angle / dt)) * 0.008f * Plugin.TurnSway.Value,
                    maxLength: 3f) * motion;
            }
            // Recorded every frame, including the pickup frame, so the first real turn is measured
            // from the view at pickup.
            lastView = view;
            // Smoothed over about 0.2 s, so a quick flick leaves a lag that settles back rather
            // than snapping.
            lookSway = Vector3.SmoothDamp(lookSway, delta, ref lookSwaySpeed, 0.2f, float.PositiveInfinity, dt);
            var lagAngle = lookSway.magnitude;
            // Below a hundredth of a degree the axis would be nearly zero length and the division
            // unstable, so tiny lag is dropped.
            if (lagAngle > 0.01f)
            {
                var lag = Quaternion.AngleAxis(lagAngle, lookSway / lagAngle);
                var pivot = GunArms.Chest(carrier);
                position = pivot + lag * (position - pivot);
                rotation = lag * rotation;
            }

            // Glides in over the first tenth of a second after pickup, then
            // follows the pose exactly.
            var blend = Time.time - carriedSince >= 0.1f ? 1f : 1f - Mathf.Exp(-40f * dt);
            transform.position = Vector3.Lerp(transform.position, position, blend);
            transform.rotation = Quaternion.Slerp(transform.rotation, rotation, blend);
            // The IK targets hang under this anchor, so it must be moved after the gun's final
            // pose or the hands would trail a frame behind.
            aimAnchor.SetPositionAndRotation(transform.position, transform.rotation);
            if (Plugin.HandIK.Value) GunAssets.ApplyIK(aimAnchor, Def);
        }

        /// Moves the placed gun by an offset; call after Place.
        public void Shift(Vector3 offset) => transform.position += offset;

        public static Blaster HeldLocal { get; private set; }

        // Overheat state; RestoreHeat sets it from outside.
        public float Overheat { get; private set; }
        public bool Overheated { get; private set; }
        public void RestoreHeat(float overheat, bool overheated) { Overheat = overheat; Overheated = overheated; }

        /// Charge cells in the pack, from BatteryShots.
        public float Capacity => Mathf.Max(1f, Def.BatteryShots != null ? Def.BatteryShots.Value : 80f);

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        public bool Reloading { get; private set; }
        public float Ads { get; private set; }   // aim-down-sights blend

        private float reloadStarted, reloadEnds;
        public int MagazineSize => Def.MagazineSize != null ? Mathf.Max(1, Def.MagazineSize.Value) : 0;

        /// Rounds left outside the magazine; unlimited in PvP.
        public int Reserve => PvpMaps.Active ? 999 :
            Mathf.Max(0, Mathf.FloorToInt(Charge) - Mathf.Max(0, Magazine));

        /// Seeds the magazine, finishes reloads and reads the reload key.
        private void UpdateMagazine(bool playing)
        {
            // Magazine is seeded once; outside PvP it cannot start fuller than the charge in the
            // pack.
            if (Magazine < 0)
                Magazine = PvpMaps.Active
                    ? MagazineSize
                    : Mathf.Min(MagazineSize, Mathf.FloorToInt(Mathf.Max(0f, Charge)));
            if (Reloading && Time.time >= reloadEnds)
            {
                Reloading = false;
                // A finished reload fills from the pack, since Reserve is charge less the rounds
                // already loaded.
                Magazine = PvpMaps.Active
                    ? MagazineSize
                    : Mathf.Min(MagazineSize, Mathf.FloorToInt(Mathf.Max(0f, Charge)));
                ShotEffects.PlayLocal("rifle-power-cell-insert", 0.55f);
            }
            if (playing && !Reloading && Keyboard.current != null &&
                Plugin.ReloadKey.Value != Key.None && Keyboard.current[Plugin.ReloadKey.Value].wasPressedThisFrame)
                StartReload();
        }

        private bool StartReload()
        {
            // Only kinetic guns reload, and not when full or with nothing in reserve.
            if (Reloading || !Def.Kinetic || Magazine >= MagazineSize || Reserve <= 0) return false;
            Reloading = true;
            reloadStarted = Time.time;
            reloadEnds = Time.time + Mathf.Max(0.2f, Def.ReloadTime.Value);
            ShotEffects.PlayLocal("blaster-pistol-dry-fire", 0.45f);
            return true;
        }

        /// <summary>
        /// Rises and falls once over the reload, peaking half way, to dip the gun and bring it
        /// back.
        /// </summary>
        private float ReloadDip => Reloading
            ? Mathf.Sin(Mathf.Clamp01(Mathf.InverseLerp(reloadStarted, reloadEnds, Time.time)) * Mathf.PI)
            : 0f;

        private bool? glowFor;

        private void UpdateGlow()
        {
            var lying = !(carryable.Carrier is Player);
            // The highlight is changed only when lying on the ground flips, not every frame.
            if (glowFor == lying) return;
            glowFor = lying;
            carryable.SetHighlightEnabled(lying);
        }

        // Hiding turns the renderers off for a while, except those on layer 15.
        private float hiddenUntil;
        private bool hidden;
        private void HideFor(float seconds) => hiddenUntil = Time.time + seconds;
        private void UpdateHidden()
        {
            var hideNow = Time.time < hiddenUntil;
            // Renderers are switched only when the hidden state changes.
            if (hideNow == hidden) return;
            hidden = hideNow;
            foreach (var r in GetComponentsInChildren<Renderer>())
                if (r.gameObject.layer != 15) r.enabled = !hideNow;
        }

        private void Update()
        {
            UpdateGlow();
            UpdateHidden();
            var player = LocalPlayer.Instance;
            var held = player != null && player.Payload == carryable;

            // Applied on pickup so the gun is held on its own rules; shots still
            // leave along the camera.
            if (held != wasHeld)
            {
                wasHeld = held;
                armed = false;
                if (held) GunAssets.ApplyHold(GetComponent<Grabbable>(), Def);
            }

            // Overheat cools every frame, held or not.
            CoolDown(Time.deltaTime);
            // A negative charge means never set, so the gun starts with a full pack.
            if (Charge < 0f) Charge = Capacity; // not in the save: a fresh gun ships full

            if (!held)
            {
                Ads = 0f;
                // Clears the local holder and hides the throw arc once this gun leaves the hands.
                if (HeldLocal == this) { HeldLocal = null; if (Def.Thrown) Grenade.ShowArc(null, Def, false); }
                return;
            }
            HeldLocal = this;

            var playing = Cursor.lockState == CursorLockMode.Locked;
            if (Def.Kinetic) UpdateMagazine(playing);

            if (playing && Keyboard.current != null && Plugin.DropKey.Value != Key.None &&
                Keyboard.current[Plugin.DropKey.Value].wasPressedThisFrame)
            {
                var look = player.CamControl != null ? player.CamControl.transform : player.transform;
                // Thrown with the player's own velocity plus a small push along the view.
                player.Carrier.TryEjectCarryable(player.Velocity + look.forward * 1.5f);
                return;
            }

            // Aim down sights on the game's secondary fire bind, not while sprinting.
            var aim = Action(player, "fire2Action");
            // Aiming is refused while any sprint blend is left, so sights wait for the lowered
            // pose to clear.
            var aiming = playing && aim != null && aim.IsPressed() && sprintBlend <= 0f;
            if (Def.Thrown)
            {
                Grenade.ShowArc(player, Def, aiming && (Charge >= 1f || PvpMaps.Active) && Holster.GrenadeReady);
                aiming = false;
            }
            Ads = Mathf.MoveTowards(Ads, aiming ? 1f : 0f, Time.deltaTime / Mathf.Max(0.02f, Plugin.AdsTime.Value));

            // Fire uses the game's own primary fire bind.
            var trigger = Action(player, "fire1Action");
            // Releasing the trigger rearms it; a semi-auto gun needs this between shots.
            if (trigger == null || !trigger.IsPressed()) { armed = true; return; }
            // A socket that would take the gun keeps the trigger for the game's insert action, not
            // a shot.
            if (!armed || Cursor.lockState != CursorLockMode.Locked || AimingAtFreeSocket(player)) return;

            // Dry firing is cheap feedback, so it never waits on the rate limit.
            if (Overheated)
            {
                armed = false;
                ShotEffects.PlayLocal("blaster-pistol-dry-fire", 0.6f);
                return;
            }
            // No shots after a PvP match ends or during the countdown.
            if (PvpScore.Ended || PvpCountdown.Active) { armed = false; return; }
            if (Def.Kinetic)
            {
                if (Reloading) return;
                if (Magazine <= 0)
                {
                    armed = false;
                    // An empty magazine reloads on the pull; the click plays only when there is
                    // nothing to load.
                    if (!StartReload()) ShotEffects.PlayLocal("blaster-pistol-dry-fire", 0.6f);
                    return;
                }
            }
            else
            {
                if (Def.Thrown)
                {
                    // A throw needs the grenade ready and a whole charge, except in PvP where
                    // charge is not spent.
                    if (!Holster.GrenadeReady || Charge < 1f && !PvpMaps.Active)
                    {
                        armed = false;
                        ShotEffects.PlayLocal("low-power-warning-click", 0.6f);
                        return;
                    }
                }
                // Charge only runs out outside PvP and with the charger enabled.
                if (GunCharger.Enabled.Value && Charge < 1f && !PvpMaps.Active)
                {
                    armed = false;
                    ShotEffects.PlayLocal("low-power-warning-click", 0.6f);
                    return;
                }
            }

            // Checked after the dry fire paths, so clicks are not held back by the rate limit.
            if (!CanFire || Time.time < nextShot) return;
            // The rate is floored at 0.5, so shots are never more than two seconds apart.
            nextShot = Time.time + 1f / Mathf.Max(0.5f, Def.FireRate.Value);
            // Automatic guns stay armed and keep firing while held; semi-auto ones need a release.
            armed = !Def.SemiAuto.Value;

            if (Def.Thrown)
            {
                armed = false;  // each pull is a throw, however long they hold the button
                Grenade.Throw(player, this);
                if (!PvpMaps.Active) Charge = Mathf.Max(0f, Charge - 1f);
                HideFor(10f);   // hidden while the thrown grenade is out
                Holster.StowThrown(player, this);
                PvpProtection.OnLocalShot();
                return;
            }
            Shoot(player);
            lastShotTime = Time.time;
            PvpProtection.OnLocalShot();
            if (GunCharger.Enabled.Value && !PvpMaps.Active) Charge = Mathf.Max(0f, Charge - 1f);
            if (Def.Kinetic) { Magazine--; if (Magazine <= 0) StartReload(); }
            // Each shot adds one OverheatShots share; with 20 shots the gun jams on the twentieth.
            // Float shares can sum to just under 1, so it jams within half a share of full.
            Overheat = Mathf.Min(1f, Overheat + 1f / Mathf.Max(1f, Def.OverheatShots.Value));
            if (Overheat >= 1f - 0.5f / Mathf.Max(1f, Def.OverheatShots.Value)) { Overheated = true; ShotEffects.PlayLocal("weapon-jam", 0.49f); }
        }

        // Vents a jammed gun over the vent time; otherwise cools once firing has
        // paused for the cool delay.
        private void CoolDown(float dt)
        {
            if (Overheated)
            {
                // Venting drains the full bar over OverheatVentTime whatever the level, and the
                // gun stays jammed until empty.
                Overheat = Mathf.Max(0f, Overheat - dt / Mathf.Max(0.1f, Def.OverheatVentTime.Value));
                if (Overheat <= 0f)
                {
                    Overheated = false;
                    if (HeldLocal == this) ShotEffects.PlayLocal("rifle-power-cell-insert", 0.5f);
                }
            }
            else if (Time.time - lastShotTime >= Def.CoolDelay.Value)
            {
                Overheat = Mathf.Max(0f, Overheat - dt * Def.CoolRate.Value);
            }
        }

        /// The game's own actions, so fire uses whatever the player has bound.
        /// Read from the carry ability's fields and cached; the cache is cleared
        /// when the player object is replaced.
        private static readonly Dictionary<string, InputAction> actions = new Dictionary<string, InputAction>();
        private static LocalPlayer actionsPlayer;
        private static InputAction Action(LocalPlayer player, string field)
        {
            // The cached actions belong to one player object; a new one clears them.
            if (actionsPlayer != player) { actions.Clear(); actionsPlayer = player; }
            if (actions.TryGetValue(field, out var cached)) return cached;
            var ability = player.Locomotion != null ? player.Locomotion.GetAbility<CarryableInteract>() : null;
            var reference = ability != null ? Traverse.Create(ability).Field(field).GetValue<InputActionReference>() : null;
            var action = reference != null ? reference.action : null;
            // A missing action is cached as null too, so the lookup and the warning happen once
            // per player.
            actions[field] = action;
            if (action == null) Plugin.Log.LogWarning("Blaster: the game's " + field + " input was not found");
            return action;
        }

        /// True when aimed at a socket that would take this gun, so the trigger
        /// is left to the game's insert interaction.
        private bool AimingAtFreeSocket(LocalPlayer player)
        {
            var current = player.RaycastHandler != null ? player.RaycastHandler.Current : null;
            return current is SocketInteractable socket && socket.SocketActor != null &&
                socket.SocketActor.Socket != null && socket.SocketActor.Socket.CanInsert(carryable);
        }

        private void Shoot(LocalPlayer player)
        {
            var cam = player.CamControl != null ? player.CamControl.transform :
                Camera.main != null ? Camera.main.transform : null;
            if (cam == null) return;

            var origin = cam.position;
            // sqrt() spreads rounds uniformly over the cone instead of bunching at the centre.
            var cone = Mathf.Min(Def.BaseSpread.Value + Def.SpreadPerShot.Value * heat,
                                 Def.MaxSpread.Value) * Mathf.Lerp(1f, Def.AdsSpread.Value, Ads);
            // A uniform draw would bunch rounds near the centre; with sqrt the error reaches half
            // the cone only a quarter of the time (0.25 gives 0.5), so hits spread evenly over the
            // disc.
            var error = cone * Mathf.Sqrt(UnityEngine.Random.value);
            // A random roll around the camera axis picks the tilt direction, so the error angle
            // can point any way off centre.
            var direction = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), cam.forward) *
                cam.right;
            direction = Quaternion.AngleAxis(error, direction) * cam.forward;

            // Heat here is bloom: each shot widens the next one's cone by SpreadPerShot until
            // MaxSpread.
            heat++;
            var kick = Def.Recoil != null ? Def.Recoil.Value : 1f;
            // Kick stacks per shot but is capped at 2.5 shots' worth, and never below 2.5, so
            // sustained fire cannot tilt the gun without bound.
            recoil = Mathf.Min(recoil + kick, 2.5f * Mathf.Max(1f, kick));

            var range = Def.Range.Value;
            var mask = PvpMaps.Active ? HitMask | CharacterMask : HitMask;
            var hits = Physics.RaycastAll(origin, direction, range, mask, QueryTriggerInteraction.Ignore);
            RaycastHit? solid = null;
            foreach (var hit in hits.OrderBy(h => h.distance))
            {
                // Hits are walked nearest first, skipping the shooter's own body and this gun, so
                // the ray from the camera does not stop inside the player.
                if (hit.collider.transform.IsChildOf(player.transform)) continue;
                if (hit.collider.transform.IsChildOf(transform)) continue;
                if (hit.collider.gameObject.name == "VoidGuns_ArenaWalls") continue;
                // Space platforms on the space-objects layer are passed through
                // unless they belong to an enemy.
                if (hit.collider.gameObject.layer == SpaceObjectsLayer &&
                    hit.collider.GetComponentInParent<Enemy>() == null &&
                    hit.collider.GetComponentInParent<Gameplay.SpacePlatforms.SpacePlatform>() != null) continue;
                // The first hit that is not skipped ends the shot; nothing behind it is checked.
                solid = hit;
                break;
            }

            var end = solid.HasValue ? solid.Value.point : origin + direction * range;
            var enemy = solid.HasValue ? solid.Value.collider.GetComponentInParent<Enemy>() : null;
            // Full damage up to FalloffStart, none from FalloffEnd on; with start 20 and end 60 a
            // hit at 40 m deals half. A miss counts as zero.
            var falloff = solid.HasValue
                ? 1f - Mathf.Clamp01((solid.Value.distance - Def.FalloffStart.Value) /
                    Mathf.Max(0.1f, Def.FalloffEnd.Value - Def.FalloffStart.Value))
                : 0f;
            // Hit reporting belongs to the shooting client; see PvpScore.ReportHit.
            var victim = solid.HasValue && PvpMaps.Active
                ? solid.Value.collider.GetComponentInParent<Player>()
                : null;
            // Only opponents are reported, never the shooter, and only on PvP maps where the mask
            // also includes characters.
            if (victim != null && victim != player)
                PvpScore.ReportHit(victim, Def, falloff, solid.Value.point);

            var result = enemy != null
                ? (falloff > 0f ? enemy.Hit(Def.Damage.Value * falloff * enemy.DamageScale(solid.Value.point))
                    : "out of range (no damage)")
                : solid.HasValue ? "not an enemy" : "nothing";
            if (Plugin.DebugShots.Value)
            {
                var what = solid.HasValue
                    ? $"{solid.Value.collider.name} (layer {solid.Value.collider.gameObject.layer}) at {solid.Value.distance:0.0} m"
                    : "nothing";
                Plugin.Log.LogInfo("Blaster shot: " + what + ": " + result);
            }
            // Played locally at once, then sent to the rest of the squad.
            ShotEffects.Play(this, end, solid.HasValue, true);
            BlasterShotMessage.Send(ViewId, end, solid.HasValue);
        }
    }
}
