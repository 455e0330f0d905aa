/*
 * Runs the PvP class picker and applies its choice at spawn. Update ticks the loadout check,
 * clears the pick when ClientGame.Current changes, toggles the picker with ClassKey, shows the
 * game cursor while it is visible and picks on keys 1-6; Draw renders the cards and picks on a
 * left click. Picking stores the gun id in Class, marks the match as picked and reports it to
 * PvpPhase. OnSpawned hands the chosen gun to empty hands and starts spawn protection after a tube
 * spawn. Bind must run first, since Update, Draw, Chosen and OnSpawned read the entries it
 * creates.
 */
using BepInEx.Configuration;
using CG.Game;
using CG.Game.Player;
using CG.Input;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VoidGuns.Content
{
    internal static class PvpClasses
    {
        /// <summary>The class gun's id.</summary>
        public static ConfigEntry<string> Class;
        /// <summary>
        /// Key that toggles the picker; set to Key.None, Update skips the key check and the picker
        /// opens only in the tube or on death.
        /// </summary>
        public static ConfigEntry<Key> ClassKey;
        public static ConfigEntry<float> ProtectionSeconds;

        /// <summary>The cards across the middle of the screen: one row of three, then the next.</summary>
        const int PerRow = 3;

        /// <summary>
        /// The index sets both the number key and the card's place: index 0 is key 1 at the top
        /// left, index 3 is key 4 starting the second row. Guns are read through the lambdas on
        /// each use.
        /// </summary>
        static readonly (string name, System.Func<GunDef> gun)[] Choices =
        {
            ("PISTOL",   () => GunDefs.Point),
            ("RIFLE",    () => GunDefs.Rifle),
            ("SNIPER",   () => GunDefs.Sniper),
            ("REVOLVER",  () => GunDefs.Revolver),
            ("K-RIFLE",  () => GunDefs.RifleKinetic),
            ("K-SNIPER", () => GunDefs.SniperKinetic),
        };

        /// <summary>
        /// Set by the toggle key, cleared by Pick, ResetPick and whenever Update finds no active
        /// match.
        /// </summary>
        static bool pickerOpen;
        static GUIStyle title, entry, hint;
        static object pickedFor;

        /// <summary>True once this match's class is picked.</summary>
        public static bool PickedThisMatch { get; private set; }

        /// <summary>Whether the picker currently asks the game to show the cursor.</summary>
        static bool cursorShown;

        /// <summary>
        /// Tells the game only on a change; the flag is updated before the call, so a failed call
        /// is not retried.
        /// </summary>
        static void ShowCursor(bool show)
        {
            if (show == cursorShown) return;
            cursorShown = show;
            try { CursorUtility.ShowCursor(cursor, show); }
            catch (System.Exception e) { Plugin.Log.LogWarning("PvP picker cursor: " + e.Message); }
        }

        static readonly CursorSource cursor = new();

        sealed class CursorSource : IShowCursorSource { }

        /// <summary>
        /// The picker can stay up after a pick while the player is in the tube or dead, since
        /// PickerShown checks those apart from pickerOpen.
        /// </summary>
        static void Pick(int index)
        {
            var gun = Choices[index].gun();
            if (gun == null) return;
            Class.Value = gun.Id;
            PickedThisMatch = true;
            pickerOpen = false;
            PvpPhase.Picked(PvpScore.LocalActor);
            Plugin.Log.LogInfo($"PvP: class {Choices[index].name} ({gun.Name})");
        }

        public static void Bind(ConfigFile config)
        {
            Class = config.Bind("PvP", "Class", "point",
                "Your PvP class: the gun you spawn with (point, challenger, sniper, revolver, rifle_kinetic or sniper_kinetic). Picked in the match with 1-6.");
            ClassKey = config.Bind("PvP", "ClassKey", Key.B, "Opens the class picker during a PvP match.");
            ProtectionSeconds = config.Bind("PvP", "SpawnProtection", 3f,
                "Seconds a player can't be hurt after spawning (ends early when they fire).");
            PvpLoadout.Bind(config);
        }

        /// <summary>The class, or none and the holstered gun stands.</summary>
        public static GunDef Chosen => GunDefs.ById(Class.Value);

        /// <summary>True while the player stands in the clone tube.</summary>
        static bool InTube(LocalPlayer player)
        {
            var ability = player.Locomotion != null
                ? player.Locomotion.GetAbility<InClonetube>() : null;
            return ability != null && ability.IsActive;
        }

        /// <summary>True while the picker shows and the match has not ended.</summary>
        public static bool PickerVisible => PickerShown(LocalPlayer.Instance) && !PvpScore.Ended;

        /// <summary>Where the picker shows: in the tube or when opened during the pick phase, never
        /// during the countdown, and later when opened, or while dead or in the tube and not spectating.</summary>
        static bool PickerShown(LocalPlayer player)
        {
            if (!PvpMaps.Active || player == null || !PhotonNetwork.InRoom || PvpLoading.Active)
                return false;
            switch (PvpPhase.Current)
            {
                case PvpPhase.Phase.Pick:
                    return InTube(player) || pickerOpen;
                case PvpPhase.Phase.Countdown:
                    return false;
            }
            // Any other phase: open by key, or dead or in the tube unless PvpBomb.Spectating; a
            // dead spectator sees it only when opened by key.
            return pickerOpen || ((player.IsDead || InTube(player)) && !PvpBomb.Spectating);
        }

        /// <summary>Forgets the pick so the next spawn asks again.</summary>
        public static void ResetPick()
        {
            PickedThisMatch = false;
            pickerOpen = false;
        }

        /// <summary>
        /// PvpLoadout.Tick and the game check run before any early return, so both happen even with
        /// the picker closed or the match ended.
        /// </summary>
        public static void Update()
        {
            PvpLoadout.Tick();
            var player = LocalPlayer.Instance;
            object client = ClientGame.Current;
            // A new ClientGame object clears PickedThisMatch but keeps Class.Value, so Chosen
            // still returns the last gun until a new pick.
            if (client != pickedFor)
            {
                pickedFor = client;
                PickedThisMatch = false;
            }
            if (!PvpMaps.Active || player == null || Keyboard.current == null || PvpScore.Ended)
            {
                pickerOpen = false;
                ShowCursor(false);
                return;
            }
            // The toggle works in any phase; in the countdown PickerShown still returns false, but
            // pickerOpen stays set for the phase after.
            if (ClassKey.Value != Key.None && Keyboard.current[ClassKey.Value].wasPressedThisFrame)
                pickerOpen = !pickerOpen;
            bool shown = PickerShown(player);
            ShowCursor(shown);
            if (!shown) return;
            // 1-6 on the top row or on the number pad.
            Key[] numbers = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6 };
            Key[] numpad = { Key.Numpad1, Key.Numpad2, Key.Numpad3, Key.Numpad4, Key.Numpad5, Key.Numpad6 };
            // Choices must not outnumber the six keys in each array; several keys in one frame are
            // picked in turn, so the highest index wins.
            for (int i = 0; i < Choices.Length; i++)
                if (Keyboard.current[numbers[i]].wasPressedThisFrame || Keyboard.current[numpad[i]].wasPressedThisFrame)
                    Pick(i);
        }

        /// <summary>Called when a match spawn is done; <paramref name="fromTube"/> when it was the tube's one.</summary>
        public static void OnSpawned(bool fromTube)
        {
            var player = LocalPlayer.Instance;
            if (!PvpMaps.Active || player == null || !PhotonNetwork.InRoom) return;
            if (fromTube)
                PvpProtection.Start(ProtectionSeconds.Value + PvpCountdown.Remaining);
            var gun = Chosen;
            var holding = player.Payload != null ? player.Payload.GetComponent<Blaster>() : null;
            // The class's gun when the hands are empty; a gun already held stands until the next spawn.
            if (gun?.Template != null && player.Payload == null)
                Holster.GiveFresh(gun);
            else if (holding != null && !ReferenceEquals(holding.Def, gun))
                Plugin.Log.LogInfo($"PvP: holding a {holding.Def.Name}; the {gun?.Name} comes next spawn");
        }

        /// <summary>
        /// Only two event kinds are handled: a Repaint draws everything, and a left mouse-down only
        /// tests the cards for a hit.
        /// </summary>
        public static void Draw()
        {
            var player = LocalPlayer.Instance;
            bool mouse = Event.current.type == EventType.MouseDown && Event.current.button == 0;
            // && binds tighter than ||, so this returns on any other event type, or when the
            // picker is hidden or the match has ended.
            if (Event.current.type != EventType.Repaint && !mouse || !PickerShown(player) || PvpScore.Ended) return;
            // Sizes are laid out for a 1080-pixel-high screen; at 1440 the scale is 1.33 and a
            // card is about 267 by 187.
            float scale = Screen.height / 1080f;
            if (title == null)
            {
                title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                entry = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                hint = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
            }
            title.fontSize = Mathf.RoundToInt(26 * scale);
            entry.fontSize = Mathf.RoundToInt(20 * scale);
            hint.fontSize = Mathf.RoundToInt(15 * scale);
            // Cards across the middle of the screen, the chosen class's lit.
            float cw = 200 * scale, ch = 140 * scale, gap = 16 * scale;
            int rows = (Choices.Length + PerRow - 1) / PerRow;
            // At scale 1 the grid is 3×200+2×16 = 632 wide and 2×140+16 = 296 high, centred on the
            // screen.
            float width = PerRow * cw + (PerRow - 1) * gap;
            float left = (Screen.width - width) * 0.5f;
            float height = rows * ch + (rows - 1) * gap;
            float top = (Screen.height - height) * 0.5f;
            float bottom = top + height;

            var previous = GUI.color;
            var glow = Plugin.EnemyGlowColor.Value;
            bool pick = PvpPhase.Current == PvpPhase.Phase.Pick;
            if (!mouse)
            {
                GUI.color = new Color(0, 0, 0, 0.45f);
                // The backdrop reaches 96 above the grid for the title and countdown line and 54
                // below it for the note drawn at bottom+12.
                GUI.DrawTexture(new Rect(left - 30 * scale, top - 96 * scale, width + 60 * scale, height + 150 * scale), Texture2D.whiteTexture);
                Shadowed(new Rect(0, top - 82 * scale, Screen.width, 36 * scale), "CHOOSE YOUR CLASS", title, Color.white, scale);
                // Seconds round up, so 4.2 left shows 5; from 5 or fewer the line turns orange.
                string countdown = pick
                    ? $"Match starts in {Mathf.CeilToInt(PvpPhase.SecondsLeft)}"
                    : "Applies when you next spawn";
                Shadowed(new Rect(0, top - 46 * scale, Screen.width, 26 * scale), countdown, hint,
                    pick && PvpPhase.SecondsLeft <= 5f ? new Color(1f, 0.6f, 0.4f) : new Color(1, 1, 1, 0.8f), scale);
            }
            var chosen = Chosen;
            for (int i = 0; i < Choices.Length; i++)
            {
                var gun = Choices[i].gun();
                // Column is i % 3 and row i / 3: index 4 lands at left+216, top+156 at scale 1.
                var card = new Rect(left + (i % PerRow) * (cw + gap), top + (i / PerRow) * (ch + gap), cw, ch);
                if (mouse)
                {
                    // A mouse pass changes no GUI.color, so returning here leaves it as it was;
                    // Use stops other GUI code from acting on the click.
                    if (card.Contains(Event.current.mousePosition)) { Pick(i); Event.current.Use(); return; }
                    continue;
                }
                bool hovered = card.Contains(Event.current.mousePosition);
                bool wearing = ReferenceEquals(gun, chosen);
                GUI.color = ReferenceEquals(gun, chosen) ? new Color(glow.r, glow.g, glow.b, 0.55f)
                          : hovered ? new Color(0.15f, 0.12f, 0.2f, 0.7f) : new Color(0, 0, 0, 0.55f);
                GUI.DrawTexture(card, Texture2D.whiteTexture);
                GUI.color = wearing ? new Color(1, 1, 1, 0.9f) : new Color(1, 1, 1, 0.25f);
                float edge = Mathf.Max(1f, 2 * scale);
                GUI.DrawTexture(new Rect(card.x, card.y, card.width, edge), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(card.x, card.yMax - edge, card.width, edge), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(card.x, card.y, edge, card.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(card.xMax - edge, card.y, edge, card.height), Texture2D.whiteTexture);
                var icon = gun?.Model?.Icon;
                if (icon != null)
                {
                    GUI.color = Color.white;
                    GUI.DrawTexture(new Rect(card.x + card.width * 0.15f, card.y + 10 * scale, card.width * 0.7f, card.height * 0.5f),
                        icon.texture, ScaleMode.ScaleToFit);
                }
                Shadowed(new Rect(card.x, card.y + card.height * 0.58f, card.width, 28 * scale),
                    $"{i + 1}  {Choices[i].name}", entry, Color.white, scale);
                Shadowed(new Rect(card.x, card.y + card.height * 0.78f, card.width, 22 * scale),
                    gun != null ? gun.Name : "", hint, new Color(1, 1, 1, 0.75f), scale);
            }
            if (mouse) return;
            string note = PickedThisMatch ? $"Click or press 1-{Choices.Length} to change" : $"Click or press 1-{Choices.Length} to pick";
            Shadowed(new Rect(0, bottom + 12 * scale, Screen.width, 24 * scale),
                $"{note}  ·  {ClassKey.Value} opens this during the match", hint, new Color(1, 1, 1, 0.75f), scale);
            GUI.color = previous;
        }

        /// <summary>
        /// Draws a dark copy offset down and right by the border width, at 70% of the text's alpha,
        /// then the text over it.
        /// </summary>
        static void Shadowed(Rect rect, string text, GUIStyle style, Color color, float scale)
        {
            float edge = Mathf.Max(1f, 2 * scale);
            GUI.color = new Color(0, 0, 0, color.a * 0.7f);
            GUI.Label(new Rect(rect.x + edge, rect.y + edge, rect.width, rect.height), text, style);
            GUI.color = color;
            GUI.Label(rect, text, style);
        }
    }
}
