using CG.Game.Player;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UI.MainHUD;
using UI.ObjectMarker;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidGuns.Content
{
    /// <summary>HUD panels hidden and shown again for guns, PvP matches and the end of a match.</summary>
    internal static class HudTweaks
    {
        // the pick-up hint
        private static ContextInfoDisplay contextDisplay;
        private static VisualElement       carryPanel;

        // the reticle, and the jetpack frame
        private static ReticleDisplayHUD reticleDisplay;
        private static VisualElement     reticle;
        private static JetpackHUD        jetpackHud;
        private static VisualElement     jetpackFrame;
        /// <summary>
        /// Each flag records that this class changed the element, so it is only written back on a
        /// change.
        /// </summary>
        private static bool              panelHidden, reticleHidden, frameHidden;

        // the mission list — off for a PvP match
        private static MissionListUIController missionList;
        private static VisualElement           missionPanel;

        // the ship info panel
        private static ShipInfoHUD   shipInfo;
        private static VisualElement shipPanel;
        private static bool          coopHidden;

        // the map markers turned off for a PvP match
        private static readonly ObjectMarkerData.EMarkerType[] PvpHiddenMarkers =
        {
            ObjectMarkerData.EMarkerType.BlueCrew,      ObjectMarkerData.EMarkerType.RedCrew,
            ObjectMarkerData.EMarkerType.GreenCrew,     ObjectMarkerData.EMarkerType.PinkCrew,
            ObjectMarkerData.EMarkerType.PurpleCrew,    ObjectMarkerData.EMarkerType.YellowCrew,
            ObjectMarkerData.EMarkerType.OrangeCrew,    ObjectMarkerData.EMarkerType.TealCrew,
            ObjectMarkerData.EMarkerType.Observatory,
            ObjectMarkerData.EMarkerType.Bed,
            ObjectMarkerData.EMarkerType.MainCrewCapsule,
        };
        /// <summary>
        /// The viewer the markers were last toggled on; a new viewer needs them toggled again.
        /// </summary>
        private static ObjectMarkerViewer markersHiddenOn;

        // the documents hidden at the end of a match, with the display setting each had
        private static readonly List<(VisualElement ve, DisplayStyle orig)> endHidden = new();
        /// <summary>
        /// Last applied end-screen state; ApplyEndScreen does nothing until PvpEnd.Active differs
        /// from it.
        /// </summary>
        private static bool endScreen;

        // when to look for missing panels again
        private static float nextSearch;

        /// <summary>
        /// At the end of a match every UI document but the escape menu's is hidden; when it is
        /// over, each is put back with the display setting it had.
        /// </summary>
        private static void ApplyEndScreen()
        {
            bool live = PvpEnd.Active;
            if (live == endScreen) return;
            endScreen = live;

            if (live)
            {
                // the escape menu stays — hiding it would hide the button you are about to press
                var escape    = UnityEngine.Object.FindObjectOfType<EscapeMenu>();
                var escapeRoot = escape != null && escape.UIDoc != null ? escape.UIDoc.rootVisualElement : null;
                var documents = UnityEngine.Object.FindObjectsOfType<UIDocument>();
                foreach (var doc in documents)
                {
                    var ve = doc != null ? doc.rootVisualElement : null;
                    // Elements already at None are not recorded, so restoring never shows
                    // something the game had hidden.
                    if (ve == null || ve == escapeRoot || ve.style.display == DisplayStyle.None) continue;
                    endHidden.Add((ve, ve.style.display.value));
                    ve.style.display = DisplayStyle.None;
                }
            }
            else
            {
                // Elements destroyed during the end screen are skipped.
                foreach (var (ve, display) in endHidden)
                    if (ve != null) ve.style.display = display;
                endHidden.Clear();
            }
        }

        /// <summary>
        /// The mission list, the ship panel and the crew markers are off for a PvP match and
        /// back on after it. The panels' visibility is set rather than their display style.
        /// </summary>
        private static void ApplyPvpHud()
        {
            bool active = PvpMaps.Active;

            // Visibility is written every frame, so a panel the game rebuilds picks up the current
            // state.
            if (missionPanel != null)
                missionPanel.style.visibility = active ? Visibility.Hidden : Visibility.Visible;
            if (shipPanel != null)
                shipPanel.style.visibility = active ? Visibility.Hidden : Visibility.Visible;

            // and the markers, again on a new viewer
            var viewer = ObjectMarkerViewer.Instance;
            // Toggled only when the PvP state changes or the viewer is replaced, not every frame.
            if (viewer != null && (active != coopHidden || viewer != markersHiddenOn))
            {
                foreach (var type in PvpHiddenMarkers)
                    viewer.ToggleMarkerTypeVisibility(type, !active);
                markersHiddenOn = viewer;
            }
            coopHidden = active;
        }

        public static void LateUpdate()
        {
            var gun = Blaster.HeldLocal;

            // Looked up before use, as panels appear and vanish with scene changes.
            Find();

            // the carry hint is hidden while a gun is held
            bool hide = gun != null && Plugin.HideCarryPanel.Value;
            if (carryPanel != null)
            {
                // Written every frame while held, in case the game shows the panel again.
                if (hide) { carryPanel.style.display = DisplayStyle.None; panelHidden = true; }
                else if (panelHidden)
                {
                    // only put it back if the game means it to be shown
                    var player = LocalPlayer.Instance;
                    // Restored from the carried payload, not a saved value: Flex only while
                    // something is carried.
                    carryPanel.style.display = player != null && player.Payload != null ? DisplayStyle.Flex : DisplayStyle.None;
                    panelHidden = false;
                }
            }

            ApplyPvpHud();
            // After the PvP pass, so the end screen records the panels' display with PvP applied.
            ApplyEndScreen();

            // the jetpack frame goes while the scoreboard or the class picker is up
            bool frameHide = PvpHud.ScoreboardHeld || PvpClasses.PickerVisible;
            if (jetpackFrame != null && frameHide != frameHidden)
            {
                jetpackFrame.style.visibility = frameHide ? Visibility.Hidden : Visibility.Visible;
                frameHidden = frameHide;
            }

            // no reticle while aiming down the sights, or under those screens
            bool hideReticle = (gun != null && gun.Ads > 0.5f) || frameHide;
            if (reticle != null && hideReticle != reticleHidden)
            {
                reticle.style.visibility = hideReticle ? Visibility.Hidden : Visibility.Visible;
                reticleHidden = hideReticle;
            }
        }

        private static void Find()
        {
            if (contextDisplay != null && carryPanel != null && reticleDisplay != null && reticle != null
                && jetpackFrame != null && missionPanel != null && shipPanel != null) return;
            if (Time.unscaledTime < nextSearch) return;      // a negative result is not worth repeating every frame
            // Time.unscaledTime keeps searching while the game is paused or time is scaled.
            nextSearch = Time.unscaledTime + 2f;

            if (contextDisplay == null || carryPanel == null)
            {
                contextDisplay = UnityEngine.Object.FindObjectOfType<ContextInfoDisplay>();
                carryPanel     = contextDisplay != null
                               ? Traverse.Create(contextDisplay).Field("carryableContainer").GetValue<VisualElement>()
                               : null;
            }
            if (reticleDisplay == null || reticle == null)
            {
                reticleDisplay = UnityEngine.Object.FindObjectOfType<ReticleDisplayHUD>();
                reticle        = reticleDisplay != null
                               ? Traverse.Create(reticleDisplay).Field("reticle").GetValue<VisualElement>()
                               : null;
            }
            if (missionList == null || missionPanel == null)
            {
                missionList  = UnityEngine.Object.FindObjectOfType<MissionListUIController>();
                missionPanel = missionList != null
                             ? Traverse.Create(missionList).Field("container").GetValue<VisualElement>()
                             : null;
            }
            if (shipInfo == null || shipPanel == null)
            {
                shipInfo  = UnityEngine.Object.FindObjectOfType<ShipInfoHUD>();
                shipPanel = shipInfo != null
                          ? Traverse.Create(shipInfo).Field("container").GetValue<VisualElement>()
                          : null;
            }
            if (jetpackHud == null || jetpackFrame == null)
            {
                jetpackHud   = UnityEngine.Object.FindObjectOfType<JetpackHUD>();
                jetpackFrame = jetpackHud != null
                             ? Traverse.Create(jetpackHud).Field("container").GetValue<VisualElement>()
                             : null;
                // A new frame element starts visible, so the flag is reset to let the next change
                // apply.
                frameHidden  = false;
            }
        }
    }
}
