using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using CG.Game;
using CG.Game.Player;
using CG.Objects;
using CG.Objects.Inventory;
using ExitGames.Client.Photon;
using HarmonyLib;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Character.Abilities;
using Photon.Pun;
using Photon.Realtime;
using UI.Core.Audio;
using UI.MainHUD;
using UI.ObjectMarker;
using UnityEngine;
using UnityEngine.UIElements;
using VoidManager.ModMessages;
using Player = CG.Game.Player.Player;

namespace VoidGuns.Content
{
    // When the game refuses the sprint toggle in PvP, a grounded, living local player
    // may sprint anyway.
    [HarmonyPatch(typeof(Ability), nameof(Ability.CanStartAbility))]
    internal static class SprintPatch
    {
        private static bool noted;
        public static void Note(string what)
        {
            // The reason is logged once per session, so per-frame calls do not flood the log.
            if (noted) return;
            noted = true;
            Plugin.Log.LogInfo("PvP sprint: " + what);
        }

        private static void Postfix(Ability __instance, ref bool __result)
        {
            // Only a refused speed toggle is changed, and only while PvP is active; a granted
            // result is never touched.
            if (__result || !(__instance is SpeedChangeToggle) || !PvpMaps.Active) return;
            var locomotion = Traverse.Create(__instance).Field<UltimateCharacterLocomotion>("m_CharacterLocomotion").Value;
            var local = LocalPlayer.Instance;
            // Only the local player's own locomotion is affected, never a remote player's.
            if (locomotion == null || local == null || !ReferenceEquals(locomotion, local.Locomotion)) return;
            if (!locomotion.Grounded || local.IsDead) return;
            var others = string.Join(", ", locomotion.ActiveAbilities
                .Where(a => a != null)
                .Select(a => a.GetType().Name));
            Note($"the game refused it while grounded (active: {others}); allowed");
            __result = true;
        }
    }

    // In PvP a pickup carries no highlight ring at all.
    internal static class PvpNoGlow
    {
        [HarmonyPatch(typeof(CarryableObject), nameof(CarryableObject.SetHighlightEnabled))]
        private static class HighlightPatch
        {
            private static void Prefix(ref bool enabled) { if (PvpMaps.Active) enabled = false; }
        }

        // Supplies that already spawned lose theirs too; a sweep is steady and does not
        // lean on every spawn path existing or firing.
        private static float nextSweep;
        public static void Update()
        {
            if (!PvpMaps.Active || Time.unscaledTime < nextSweep) return;
            // The sweep runs at most once a second on unscaled time, so a paused or slowed game
            // still sweeps.
            nextSweep = Time.unscaledTime + 1f;
            foreach (var carryable in UnityEngine.Object.FindObjectsOfType<CarryableObject>())
                if (carryable != null) carryable.SetHighlightEnabled(false);
        }
    }

    // The match's pace, made on the host and shared with every player through the room's
    // custom properties, so a player who joins mid-phase reads it like everything else
    // the lobby already knows. Every player reads the server's clock, so a phase runs
    // out at the same instant for everyone.
    internal static class PvpPhase
    {
        public enum Phase { None, Pick, Countdown, Live }

        public const string PhaseKey = "VoidGuns.PvpPhase";
        private static readonly HashSet<int> picked = new HashSet<int>();
        public static ConfigEntry<float> PickSeconds;
        public static ConfigEntry<float> CountdownSeconds;

        public static void Bind(ConfigFile config)
        {
            PickSeconds = config.Bind("PvP", "PickSeconds", 15f,
                "Seconds to choose a class at a match's start.");
            CountdownSeconds = config.Bind("PvP", "CountdownSeconds", 5f,
                "Seconds everyone is held at their spawn point before the match starts.");
        }

        /// <summary>
        /// With no room, this client counts as the host, so a match runs offline too.
        /// </summary>
        private static bool IsHost => PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
        /// <summary>
        /// PhotonNetwork.Time is the server's shared clock; outside a room the local time stands
        /// in, so the deadlines always compare against the same source that set them.
        /// </summary>
        public static double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;

        private static string offline;
        private static bool owned;

        private static string Raw
        {
            get
            {
                if (!PhotonNetwork.InRoom) return offline;
                // The host's own word stands once it has set one; everyone else reads the
                // room, falling back to what was last set here.
                if (PhotonNetwork.IsMasterClient && owned) return offline;
                return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(PhaseKey, out var v)
                    && v is string s ? s : offline;
            }
        }

        // The raw value is the host's ("pick|1460.2", the clock read off the server) and
        // is parsed only when it changes, not on every read of every frame.
        private static string parsedFrom;
        private static Phase phase;
        private static double until;

        public static Phase Current
        {
            get
            {
                if (!PvpMaps.Active) return Phase.None;
                var raw = Raw;
                if (raw != parsedFrom)
                {
                    parsedFrom = raw;
                    phase = Phase.None;
                    until = 0;
                    // A null raw value splits into one part, so it yields Phase.None and a zero
                    // until; so does any malformed or unknown value.
                    var part = (raw ?? "").Split('|');
                    if (part.Length == 2
                        && double.TryParse(part[1], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var at))
                    {
                        until = at;
                        phase = part[0] == "pick" ? Phase.Pick
                            : part[0] == "count" ? Phase.Countdown
                            : part[0] == "live" ? Phase.Live
                            : Phase.None;
                    }
                }
                return phase;
            }
        }
        /// <summary>
        /// Reading Current first makes sure until matches the raw value as it stands now.
        /// </summary>
        public static double Until { get { _ = Current; return until; } }
        /// <summary>
        /// A past deadline gives zero and never a negative number; for example, with until at
        /// 1460.2 and the clock at 1455.0, 5.2 seconds are left.
        /// </summary>
        public static float SecondsLeft => Mathf.Max(0f, (float)(Until - Now));
        public static void HostClearRoom()
        {
            // Only a value the room actually holds is cleared there.
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(PhaseKey, out var v) && v != null)
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(
                    new ExitGames.Client.Photon.Hashtable { [PhaseKey] = null });
            }
            offline = null;
            owned = PhotonNetwork.IsMasterClient;
            // Resetting the parse cache to a string no raw value can equal forces the next read of
            // Current to parse afresh, even when the raw value is null.
            parsedFrom = "\0";
        }

        private static void Set(string name, double time)
        {
            // The "R" format keeps the double exact when it is read back, and the invariant
            // culture keeps the decimal point a dot in every locale; for example "count|1460.25".
            var value = name == null ? null : name + "|" + time.ToString("R", CultureInfo.InvariantCulture);
            offline = value;
            // Outside a room the value lives only in offline, so the setter owns it as well.
            owned = PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(
                    new ExitGames.Client.Photon.Hashtable { [PhaseKey] = value });
            }
            // The cache is invalidated here because the host reads its own value through Raw, and
            // Raw returns the same string it last parsed only by coincidence.
            parsedFrom = "\0";
            Plugin.Log.LogInfo("PvP phase: " + (name ?? "none"));
        }

        // Leaving a room is the end of a match and the start of the next one; what it
        // leaves behind would decide the new match for nobody, and worse, time it out.
        public static void Clear()
        {
            offline = null;
            owned = PhotonNetwork.IsMasterClient;
            parsedFrom = "\0";
            picked.Clear();
            sendSpawns = null;
            heldAt = null;
            seen = Phase.None;
        }

        private static Action sendSpawns;

        // The opening beat: a short class pick, then the countdown, then play — and the
        // countdown's end lets go of everyone the same instant. The spawn moves carry
        // over the pick, so they go out when the pick closes instead.
        public static void HostBeginPick(Action spawnEveryone)
        {
            picked.Clear();
            sendSpawns = spawnEveryone;
            Set("pick", Now + PickSeconds.Value);
        }

        public static void Picked(int actor)
        {
            if (IsHost) picked.Add(actor);
            else PvpPhaseMessage.SendPicked();
        }

        private static Phase seen;
        public static void Update()
        {
            var now = Current;
            // These transitions run on every player, host or not, once for each change of phase
            // seen locally.
            if (now != seen)
            {
                if (now == Phase.Pick)
                {
                    PvpClasses.ResetPick();
                    PvpScore.ResetLocal();
                    PvpEnd.Stop();
                    Holster.Empty("new match");
                }
                if (now == Phase.Countdown) PvpCountdown.Begin();
                // Any phase other than the countdown lets go of the held spot, so a hold never
                // outlives it.
                if (now != Phase.Countdown) heldAt = null;
                seen = now;
            }

            if (now == Phase.Countdown) Hold();
            if (!IsHost) return;

            if (now == Phase.Pick)
            {
                var everyone = !PhotonNetwork.InRoom
                    ? new[] { PvpScore.LocalActor }
                    : PhotonNetwork.PlayerList.Select(p => p.ActorNumber);
                // Time running out closes the pick even if someone never chose; an empty player
                // list also counts as everyone having picked.
                if (everyone.All(picked.Contains) || Now >= Until)
                {
                    Plugin.Log.LogInfo(everyone.All(picked.Contains)
                        ? "PvP: everyone has picked a class" : "PvP: class pick time is up");
                    Set("count", Now + CountdownSeconds.Value);
                    // The callback is taken and nulled before it is invoked, so the spawns go out
                    // once even if the invoke leads back into Update.
                    var move = sendSpawns;
                    sendSpawns = null;
                    move?.Invoke();
                }
            }
            else if (now == Phase.Countdown && Now >= Until)
            {
                // The live phase is stamped with the countdown's deadline, not Now, so the start
                // instant is the same one every player already counted down to.
                Set("live", Until);
                // The match's own clock starts now.
                PvpScore.HostStartMatch();
                if (PvpBomb.IsMode) PvpBomb.HostBegin();
            }
        }

        // The spot the host decided for this player, to hold them at until the
        // countdown ends.
        private static Vector3? heldAt;
        public static void HoldAt(Vector3 position)
        {
            // A spawn move may arrive during the pick, as the moves are sent when the pick closes;
            // at any other phase it is ignored.
            if (Current == Phase.Countdown || Current == Phase.Pick) heldAt = position;
        }

        private static void Hold()
        {
            var local = LocalPlayer.Instance;
            if (!heldAt.HasValue || local == null || local.IsDead || local.Locomotion == null)
                return;
            var to = heldAt.Value - local.transform.position;
            // The threshold is 0.02 squared: the player is pushed back only when drift exceeds two
            // centimetres, so a player already in place is not set every frame.
            if (to.sqrMagnitude > 0.0004f)
                local.Locomotion.SetPosition(heldAt.Value, false);
        }

        public static bool Frozen => Current == Phase.Countdown;
    }

    // When the run is left or replaced, the match state is wiped clean.
    internal static class PvpSession
    {
        private static bool wasInRun;
        private static object game;

        public static void Update()
        {
            object current = ClientGame.Current;
            var inRun = PhotonNetwork.InRoom && current != null && !GameSessionManager.InHub;
            // A reset fires on leaving a run, or when the game object is swapped for a new one
            // while still in a run.
            if (wasInRun && (!inRun || !ReferenceEquals(current, game))) Reset();
            wasInRun = inRun;
            game = current;
        }

        public static void Reset()
        {
            PvpEnd.Stop();
            PvpScore.ResetLocal();
            PvpPhase.Clear();
            PvpTeams.Clear();
            PvpClasses.ResetPick();
            PvpBomb.Clear();
            PvpMaps.ClearLocal();
            Plugin.Log.LogInfo("PvP: left the run; match state cleared");
        }
    }

    public class PvpPhaseMessage : ModMessage
    {
        internal static void SendPicked()
        {
            if (!PhotonNetwork.InRoom) return;
            // The pick goes only to the master client, the one that counts picks.
            Send("VoidGuns", GetIdentifier(typeof(PvpPhaseMessage)), ReceiverGroup.MasterClient, new object[] { 0 }, true);
        }

        public override void Handle(object[] arguments, Photon.Realtime.Player sender)
        {
            // Only an int kind of 0 counts as a pick; anything else, or an unknown sender, is
            // dropped.
            if (arguments is not { Length: >= 1 } || arguments[0] is not int kind || sender == null) return;
            if (kind == 0) PvpPhase.Picked(sender.ActorNumber);
        }
    }

    // In PvP a player's nametag, roster row and outline show only for teammates in a
    // team mode; enemies, and everyone in free-for-all, get none. Hiding is local and
    // re-applied, because the markers rebuild themselves from time to time.
    internal static class PvpPlayerMarks
    {
        private static readonly HashSet<VisualElement> hidden = new HashSet<VisualElement>();

        public static bool ShowFor(Player player)
        {
            if (!PvpMaps.Active) return true;
            // Free-for-all returns false here, so nobody's marks show.
            return player != null && PvpTeams.IsTeamMode
                && PvpTeams.SameTeam(PvpScore.LocalActor, PvpScore.ActorOf(player));
        }

        // The marker lists rebuild whenever a player joins or leaves, so they are walked
        // every quarter second, and a hidden element is held hidden while it stays.
        public static void Update()
        {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.25f;

            var seen = new HashSet<VisualElement>();
            var markers = UnityEngine.Object.FindObjectOfType<PlayerMarkerProvider>();
            if (markers != null && Traverse.Create(markers).Field("_nameMarkers").GetValue() is IDictionary nametags)
                foreach (DictionaryEntry entry in nametags)
                {
                    var label = entry.Value as VisualElement;
                    // The label's parent holds the whole nametag, so hiding it hides the name
                    // along with its frame; a label with no parent is hidden itself.
                    Apply(label?.parent ?? label, ShowFor(entry.Key as Player), seen);
                }

            var buddies = UnityEngine.Object.FindObjectOfType<CoopBuddiesPanel>();
            if (buddies != null && Traverse.Create(buddies).Field("view").GetValue() is IDictionary rows)
                foreach (DictionaryEntry entry in rows)
                    Apply(entry.Value == null ? null
                        : Traverse.Create(entry.Value).Field("container").GetValue<VisualElement>(),
                        ShowFor(entry.Key as Player), seen);

            // Elements no longer in any marker list are forgotten, so the set does not grow with
            // elements rebuilt away.
            hidden.RemoveWhere(element => !seen.Contains(element));
        }

        private static float nextCheck;

        private static void Apply(VisualElement box, bool show, HashSet<VisualElement> seen)
        {
            if (box == null) return;
            seen.Add(box);
            if (!show)
            {
                box.style.display = DisplayStyle.None;
                hidden.Add(box);
            }
            else if (hidden.Remove(box))
            {
                box.style.display = StyleKeyword.Null;
            }
        }

        [HarmonyPatch(typeof(RemotePlayerOutline), "Update")]
        private static class OutlinePatch
        {
            private static void Postfix(RemotePlayerOutline __instance)
            {
                if (!PvpMaps.Active) return;
                if (PvpPlayerMarks.ShowFor(__instance.GetComponentInParent<Player>())) return;
                var meshes = Traverse.Create(__instance).Field("outlineObjects").GetValue<Behaviour[]>();
                if (meshes == null) return;
                foreach (var mesh in meshes)
                    if (mesh != null) mesh.enabled = false;
            }
        }
    }

    [HarmonyPatch(typeof(EscapeMenu), "OnEnter")]
    internal static class PvpReturnButton
    {
        private const string Label = "RETURN TO HUB";
        private static Button button;
        private static float confirmUntil;

        private static void Postfix(EscapeMenu __instance)
        {
            try
            {
                var root = __instance.UIDoc != null ? __instance.UIDoc.rootVisualElement : null;
                var leave = root?.Q<Button>("button_main_menu");
                if (leave == null || leave.parent == null) return;

                // A stale button is detached and rebuilt when its panel is gone or the menu moved
                // the leave button to a new parent.
                if (button == null || button.panel == null || button.parent != leave.parent)
                {
                    button?.RemoveFromHierarchy();
                    button = new Button { name = "VoidGuns_ReturnToHub", text = Label };
                    foreach (var styleClass in leave.GetClasses()) button.AddToClassList(styleClass);
                    button.clicked += Clicked;
                    // Just above the menu's own leave option, where it reads as the same
                    // decision; rebuilt whenever the menu no longer holds it.
                    leave.parent.Insert(leave.parent.IndexOf(leave), button);
                    // Missing sounds are no reason to lose the button.
                    try { UIAudioProvider.AddSounds(button, "list"); } catch { }
                }

                var hosting = PvpMatch.Match != null && PhotonNetwork.IsMasterClient && !GameSessionManager.InHub;
                button.style.display = hosting ? DisplayStyle.Flex : DisplayStyle.None;
                button.text = Label;
                // Reopening the menu always drops a pending confirmation.
                confirmUntil = 0;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("PvP pause menu button: " + e.Message);
            }
        }

        private static void Clicked()
        {
            // The conditions are checked again on click, as hosting may have changed since the
            // menu opened.
            if (!PhotonNetwork.IsMasterClient || PvpMatch.Match == null || GameSessionManager.InHub) return;
            // The first click only arms a three-second confirmation; a second click within that
            // window ends the session.
            if (Time.unscaledTime > confirmUntil)
            {
                confirmUntil = Time.unscaledTime + 3f;
                button.text = "CONFIRM?";
                // The label reverts slightly after the window closes, unless a fresh click has
                // re-armed it.
                button.schedule.Execute(() =>
                {
                    if (Time.unscaledTime > confirmUntil && button != null) button.text = Label;
                }).ExecuteLater(3100);
                return;
            }
            confirmUntil = 0;
            Plugin.Log.LogInfo("PvP: the host ended the match from the pause menu; back to the hub");
            try { MenuScreenController.Instance?.CloseTop(false); } catch { }
            PvpEnd.Stop();
            GameSessionManager.Instance.EndSession();
        }
    }
}
