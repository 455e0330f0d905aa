/*
 * Draws the mod's tabbed settings menu with Unity's immediate-mode GUI, where every tab method is
 * a list of labelled controls bound directly to BepInEx config entries. Draw runs on each GUI
 * pass, reads the toolbar to pick a tab and calls that one tab method. The chosen tab, the gun
 * being edited and the pose toggle live in static fields, so they persist between passes and
 * between openings of the menu. The control helpers at the bottom read an entry, draw a widget and
 * write back only when the value moved. The Testing tab calls spawn and give commands and echoes
 * their returned text, and closing the menu saves the config file.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using VoidGuns.Content;
using VoidManager.CustomGUI;
using VoidManager.Utilities;

namespace VoidGuns
{
    internal class GunsSettings : ModSettingsMenu
    {
        /// <summary>
        /// Order matches the switch in Draw: indices 0 to 4 pick a named tab and any other index,
        /// here 5, falls to Testing through the default case.
        /// </summary>
        private static readonly string[] Tabs = { "Guns", "PvP", "Enemies", "Ship & loot", "Effects", "Testing" };

        /// <summary>
        /// Gun whose settings the Guns tab is showing; null only before the first Guns pass.
        /// </summary>
        private static GunDef selected;
        /// <summary>
        /// Gun the local player held on the previous Guns pass, kept so a change of held gun can be
        /// detected.
        /// </summary>
        private static GunDef lastHeld;
        /// <summary>
        /// Toolbar index, kept across passes because the toolbar returns the previous index when
        /// nothing is clicked.
        /// </summary>
        private static int tab;
        /// <summary>
        /// Whether the advanced aim and hold pose section is expanded.
        /// </summary>
        private static bool showHold;

        public override string Name() { return "Void Guns"; }
        /// <summary>
        /// The helpers only set entry values in memory, so this save on close is what writes slider
        /// changes to the config file.
        /// </summary>
        public override void OnClose() { Plugin.Instance.Config.Save(); }

        public override void Draw()
        {
            tab = GUILayout.Toolbar(tab, Tabs, GUILayout.Height(28f));
            GUILayout.Space(8f);
            switch (tab)
            {
                case 0: DrawGuns(); break;
                case 1: DrawPvp(); break;
                case 2: DrawEnemies(); break;
                case 3: DrawShip(); break;
                case 4: DrawEffects(); break;
                // Covers index 5, the Testing tab, and any out-of-range index.
                default: DrawTesting(); break;
            }
        }
        /// <summary>
        /// Adds a small gap, then a bold section title built from rich-text tags.
        /// </summary>
        private static void Header(string text)
        {
            GUILayout.Space(6f);
            GUILayout.Label("<b>" + text + "</b>");
        }

        // ------------------------------------------------------------- guns

        private static void DrawGuns()
        {
            // Null when the local player holds no blaster.
            var held = Blaster.HeldLocal != null ? Blaster.HeldLocal.Def : null;
            // Selection follows the held gun only when that gun changes. Example: holding A
            // selects A; picking B by hand keeps B; holstering sets lastHeld to null but leaves B
            // selected; drawing C selects C. On the first pass with nothing held, Point is chosen.
            if (selected == null || held != lastHeld)
            {
                lastHeld = held;
                if (held != null || selected == null) selected = held ?? GunDefs.Point;
            }

            // Lays the guns out three per row. With 7 guns, rows 0, 1 and 2 pass the test (0, 3, 6
            // < 7), and the last row holds one button.
            for (int row = 0; row * 3 < GunDefs.All.Count; row++)
            {
                GUILayout.BeginHorizontal();
                foreach (var def in GunDefs.All.Skip(row * 3).Take(3))
                {
                    // A toggle styled as a button acts as a radio button here. Clicking the
                    // selected one returns false and changes nothing, so the selection can never
                    // be cleared.
                    if (GUILayout.Toggle(selected == def, def.Name, GUI.skin.button)) selected = def;
                }
                GUILayout.EndHorizontal();
            }

            var d = selected;
            // Compares the definitions by reference to tell whether the edited gun is the one in
            // hand.
            GUILayout.Label(d == held ? d.Name + " (in your hands)" : d.Name + " (hold it to see hand changes)");

            // Thrown weapons get grenade settings. Other guns get firing and accuracy settings,
            // then either magazine or heat settings, chosen by Kinetic.
            if (d.Thrown)
            {
                Header("Throwing");
                // Thrown weapons reuse the Damage and FireRate entries, but on their own ranges
                // and meanings: blast-centre damage and throws per second.
                Slider("Damage at the centre of the blast", d.Damage, 1f, 500f, "0");
                Slider("Blast radius (m)", d.BlastRadius, 1f, 20f, "0.0");
                Slider("Fuse (s)", d.FuseTime, 0.3f, 6f, "0.0");
                Slider("Throw speed (m/s)", d.ThrowSpeed, 3f, 40f, "0.0");
                Slider("Throws per second (max)", d.FireRate, 0.2f, 4f, "0.0");
                Slider("Grenades per charge", d.BatteryShots, 1f, 30f, "0");
                Slider("PvP hit at the centre (share of health)", d.PvpDamage, 0f, 2f, "0.00");
                Slider("Cooldown after a throw (s)", d.Cooldown, 0f, 60f, "0");
            }
            else
            {
                Header("Firing");
                Slider("Damage per shot", d.Damage, 1f, 200f, "0");
                Toggle("Semi-automatic (one shot per click)", d.SemiAuto);
                Slider("Fire rate (shots/s, max)", d.FireRate, 0.5f, 20f, "0.0");
                Slider("Range (m)", d.Range, 20f, 1500f, "0");
                Slider("Full damage up to (m)", d.FalloffStart, 0f, 1000f, "0");
                Slider("No damage beyond (m)", d.FalloffEnd, 5f, 1500f, "0");
                // Only guns with a PvP damage entry show this slider, limited to one full health
                // bar, while thrown weapons allow up to 2.
                if (d.PvpDamage != null)
                    Slider("PvP hit (share of a player's health)", d.PvpDamage, 0f, 1f, "0.00");

                Header("Accuracy");
                Slider("Spread when steady (degrees)", d.BaseSpread, 0f, 5f, "0.00");
                Slider("Spread added per shot", d.SpreadPerShot, 0f, 3f, "0.00");
                Slider("Most spread (degrees)", d.MaxSpread, 0f, 10f, "0.0");
                Slider("Accuracy recovery per second", d.SpreadRecovery, 0.2f, 15f, "0.0");
                // A share of hip-fire spread, from 0 to 1, applied while aiming.
                Slider("Aim: spread (share of hip fire)", d.AdsSpread, 0f, 1f, "0.00");

                if (d.Kinetic)
                {
                    // Kinetic guns reload from a magazine; energy guns use the heat bar below.
                    Header("Magazine");
                    IntSlider("Rounds per magazine", d.MagazineSize, 1, 100);
                    Slider("Reload time (s)", d.ReloadTime, 0.3f, 6f, "0.0");
                    Slider("Kick", d.Recoil, 0f, 6f, "0.0");
                }
                else
                {
                    Header("Heat");
                    Slider("Shots to overheat", d.OverheatShots, 3f, 60f, "0");
                    Slider("Cooling per second (share of the bar)", d.CoolRate, 0.05f, 3f, "0.00");
                    Slider("Cooling starts after (s)", d.CoolDelay, 0f, 2f, "0.00");
                    Slider("Overheat vent time (s)", d.OverheatVentTime, 0.2f, 8f, "0.0");
                }
            }

            Header("Sound and cost");
            Slider("Shot pitch", d.ShotPitch, 0.25f, 4f, "0.00");
            Slider("Shot volume", d.ShotVolume, 0f, 2f, "0.00");
            IntSlider("Alloy cost (next start)", d.AlloyCost, 0, 500);

            GUILayout.Space(6f);
            // The label flips with the state, so the same toggle both opens and closes the pose
            // section.
            showHold = GUILayout.Toggle(showHold, showHold ? " Hide aim and hold pose" : " Show aim and hold pose (advanced)");
            if (showHold)
            {
                Slider("Aim: distance from the eye (m)", d.AdsDistance, 0.1f, 0.7f, "0.000");
                Slider("Aim: sight height above the grip (m)", d.AdsSightHeight, 0f, 0.25f, "0.000");
                // Explains the axes and units shared by the vector sliders below.
                GUILayout.Label("Gun space: x right, y up, z forward; metres and degrees");
                Vector("Gun position (added to the carry point)", d.HoldOffsetAdjust, -0.6f, 0.6f, "0.000");
                Vector("Gun angle", d.HoldAngle, -180f, 180f, "0");
                Vector("Right wrist position", d.RightHandPosition, -0.3f, 0.3f, "0.000");
                Vector("Right hand rotation", d.RightHandRotation, -180f, 180f, "0");
                Vector("Left wrist position", d.LeftHandPosition, -0.4f, 0.4f, "0.000");
                Vector("Left hand rotation", d.LeftHandRotation, -180f, 180f, "0");
                Vector("Sprint gun offset", d.SprintOffset, -0.4f, 0.4f, "0.000");
                Vector("Sprint gun angle", d.SprintAngle, -90f, 90f, "0");
                // Only guns that define a red dot get this slider.
                if (d.RedDot != null) Vector("Red dot position", d.RedDot, -0.3f, 0.3f, "0.0000");
            }

            // Settings from here down apply to every gun, not to the selected one.
            Header("All guns");
            Toggle("Show the heat bar", Plugin.HeatBarShown);
            Toggle("Show the controls above the ammo", ControlsHud.Show);
            Toggle("Hide the game's item panel while holding a gun", Plugin.HideCarryPanel);
            Slider("Aim: time to raise (s)", Plugin.AdsTime, 0.02f, 0.6f, "0.00");
            Slider("Sprint-to-fire time (s)", Plugin.SprintToFire, 0f, 1f, "0.00");
            Slider("Lag behind quick turns", Plugin.TurnSway, 0f, 3f, "0.00");
            Slider("Idle sway", Plugin.IdleSway, 0f, 4f, "0.00");
            Slider("Step sway", Plugin.SprintBob, 0f, 3f, "0.00");
            // Key bindings are only shown here; the menu offers no control to change them.
            GUILayout.Label(string.Format("Keys: holster {0}, drop {1}, reload {2} (change them in the config file)",
                Plugin.HolsterKey.Value, Plugin.DropKey.Value, Plugin.ReloadKey.Value));
        }

        // ------------------------------------------------------------- pvp

        private static void DrawPvp()
        {
            Header("Match");
            IntSlider("Kills to win (Free For All)", PvpScore.KillLimit, 1, 100);
            IntSlider("Team kills to win (Team Deathmatch)", PvpTeams.TeamKillLimit, 1, 200);
            Slider("Time limit (s)", PvpScore.TimeLimit, 60f, 1800f, "0");
            Slider("Class pick time (s)", PvpPhase.PickSeconds, 5f, 60f, "0");
            Slider("Start countdown (s)", PvpPhase.CountdownSeconds, 0f, 15f, "0");
            Slider("Start song volume", PvpCountdown.StartSongVolume, 0f, 3f, "0.00");
            Slider("Spawn protection (s)", PvpClasses.ProtectionSeconds, 0f, 10f, "0.0");
            Slider("Jetpack flying speed", PvpMovement.FlightSpeed, 0.5f, 3f, "0.00");
            Toggle("Use my Engineer skill tree during matches", PvpLoadout.Engineer);

            Header("Search & Destroy");
            IntSlider("Round wins to take the match", PvpBomb.RoundsToWin, 1, 10);
            // Overtime wins can go up to 12, above the 10 allowed for regular round wins.
            IntSlider("Round wins needed in overtime (at one short each)", PvpBomb.OvertimeWins, 1, 12);
            Slider("Bomb timer (s)", PvpBomb.BombTimer, 5f, 120f, "0");
            Slider("Round time to plant (s)", PvpBomb.RoundTime, 30f, 600f, "0");
            Slider("Hold before a round (s)", PvpBomb.PrepSeconds, 0f, 20f, "0");
            Slider("Plant time (s)", PvpBomb.PlantSeconds, 0.5f, 15f, "0.0");
            Slider("Defuse time (s)", PvpBomb.DefuseSeconds, 0.5f, 20f, "0.0");
            Slider("Arena circle radius (m)", PvpBomb.ArenaRadius, 100f, 600f, "0");

            Header("Arena");
            Slider("Team arenas apart (m)", PvpWalls.TeamArenaDistance, 150f, 600f, "0");
            Slider("Wall room at the sides (m)", PvpWalls.SideMargin, 0f, 60f, "0");
            Slider("Wall room above (m)", PvpWalls.TopMargin, 0f, 80f, "0");
            Slider("Floor under the arena (m)", PvpWalls.FloorMargin, 0f, 20f, "0");

            // Only energy guns take PvP damage from these three entries; kinetic guns use the
            // per-gun PvP slider on the Guns tab.
            Header("Damage to players (energy guns; kinetic guns are on the Guns page)");
            Slider("Point Blaster hit", PvpScore.PistolDamage, 0f, 1f, "0.00");
            Slider("Shuriken PDR hit", PvpScore.RifleDamage, 0f, 1f, "0.00");
            Slider("Recuser Longbow hit", PvpScore.SniperDamage, 0f, 1f, "0.00");
            GUILayout.Label(string.Format("Keys: class picker {0}, scoreboard {1}, plant/defuse {2}",
                PvpClasses.ClassKey.Value, PvpHud.ScoreboardKey.Value, PvpBomb.BombKey.Value));
        }

        // ---------------------------------------------------------- enemies

        private static void DrawEnemies()
        {
            Header("Station encounters (boarding a station or derelict)");
            Toggle("Stations are defended", Plugin.EncountersEnabled);
            Slider("Chance a station is defended", Plugin.EncounterChance, 0f, 1f, "0.00");
            Slider("Defenders (solo)", Plugin.EncounterDefenders, 0f, 12f, "0");
            Slider("Total enemies incl. waves (solo)", Plugin.EncounterTotal, 1f, 30f, "0");
            Slider("Extra per additional player", Plugin.EncounterPerExtraPlayer, 0f, 1.5f, "0.00");
            Slider("Seconds before the next wave anyway", Plugin.EncounterWaveInterval, 5f, 120f, "0");
            Slider("Alarm volume", Plugin.AlarmVolume, 0f, 2f, "0.00");
            // Encounters.Reset returns a status text, which is echoed to chat with the mod's
            // prefix.
            if (GUILayout.Button("Reset encounters (stations can be defended again)"))
                Messaging.Echo("Void Guns: " + Encounters.Reset(), true);

            Header("HOLLOW Titan");
            Slider("Health", TitanSettings.Health, 50f, 3000f, "0");
            Slider("Speed (m/s)", TitanSettings.Speed, 0.5f, 6f, "0.0");
            Slider("Laser range (m)", TitanSettings.LaserRange, 5f, 80f, "0");
            Slider("Laser warning (s)", TitanSettings.LaserWindup, 0.1f, 3f, "0.0");
            Slider("Laser duration (s)", TitanSettings.LaserDuration, 0.5f, 8f, "0.0");
            Slider("Laser sweep (degrees)", TitanSettings.LaserSweep, 0f, 180f, "0");
            Slider("Laser damage per second (share)", TitanSettings.LaserDamage, 0f, 1f, "0.00");
            Slider("Time between beams (s)", TitanSettings.LaserCooldown, 2f, 30f, "0.0");
            Slider("Strike range (m)", TitanSettings.MeleeRange, 1f, 8f, "0.0");
            Slider("Strike damage (share)", TitanSettings.MeleeDamage, 0f, 1f, "0.00");
            // Share of encounter enemies that are Titans; the Trooper tab has the same setting.
            Slider("Share of encounter enemies", TitanSettings.Share, 0f, 1f, "0.00");

            Header("HOLLOW Trooper");
            Slider("Health", TrooperSettings.Health, 20f, 1000f, "0");
            Slider("Speed (m/s)", TrooperSettings.Speed, 0.5f, 8f, "0.0");
            Slider("Fire range (m)", TrooperSettings.FireRange, 3f, 60f, "0");
            Slider("Bolt damage (share)", TrooperSettings.Damage, 0f, 0.5f, "0.00");
            Slider("Aim error (degrees)", TrooperSettings.Spread, 0f, 15f, "0.0");
            IntSlider("Shots per burst", TrooperSettings.Burst, 1, 10);
            IntSlider("Shots before venting", TrooperSettings.Magazine, 1, 60);
            Slider("Thruster and vent volume", TrooperSettings.BoostVolume, 0f, 3f, "0.00");
            Slider("Voice volume", TrooperSettings.VoiceVolume, 0f, 3f, "0.00");
            Slider("Seconds between its noises (0 = none)", TrooperSettings.NoiseInterval, 0f, 60f, "0");
            Slider("Bash damage (share)", TrooperSettings.MeleeDamage, 0f, 1f, "0.00");
            Slider("Boost aside chance when shot", TrooperSettings.DashChance, 0f, 1f, "0.00");
            Slider("Flying speed (m/s)", TrooperSettings.FlySpeed, 1f, 20f, "0.0");
            Slider("Takes off after players in space beyond (m)", TrooperSettings.FlyDistance, 2f, 60f, "0");
            Slider("Share of encounter enemies", TrooperSettings.Share, 0f, 1f, "0.00");

            Header("HOLLOW Sentry");
            Slider("Health", Plugin.DroneHealth, 5f, 500f, "0");
            Slider("Speed (m/s)", Plugin.DroneSpeed, 0.5f, 15f, "0.0");
            Slider("Aggro range (m)", Plugin.DroneAggroRange, 5f, 100f, "0");
            Slider("Attack range (m)", Plugin.DroneAttackRange, 3f, 60f, "0");
            Slider("Time between shots (s)", Plugin.DroneFireCooldown, 0.3f, 10f, "0.0");
            Slider("Bolt speed (m/s)", Plugin.DroneBoltSpeed, 5f, 100f, "0");
            Slider("Damage (share of max health)", Plugin.DroneDamage, 0f, 1f, "0.00");
            Slider("Shot volume", Plugin.DroneShotVolume, 0f, 3f, "0.00");
            Slider("Hum volume", Plugin.DroneHumVolume, 0f, 2f, "0.00");
            // A multiplier from 1 to 6 applied to the hum volume when the player is in a suit.
            Slider("Hum boost in a suit", Plugin.DroneHumSuitBoost, 1f, 6f, "0.0");
        }

        // ------------------------------------------------------- ship & loot

        private static void DrawShip()
        {
            Header("Gun Charging Station (Fabricator, Utility tab; lootable)");
            // The label notes that the host's value applies to every player.
            Toggle("Unlock everything from the start (the host's setting applies to all)", Plugin.UnlockAll);
            Slider("Drop chance vs the battery charge station", Plugin.StationDropChance, 0f, 5f, "0.00");
            Slider("Charge time, empty to full (s)", GunCharger.ChargeTime, 5f, 120f, "0");

            Header("Drops from enemies");
            // The alloy minimum and maximum are separate sliders with the same 0 to 20 range, so
            // neither control stops the minimum from going above the maximum.
            IntSlider("Fewest alloys per kill", Plugin.AlloyMin, 0, 20);
            IntSlider("Most alloys per kill", Plugin.AlloyMax, 0, 20);
            Slider("Weapon drop chance", Plugin.WeaponDropChance, 0f, 1f, "0.00");
            Slider("Of those, rifles", Plugin.RifleDropShare, 0f, 1f, "0.00");
            Slider("Alloy pull range (m)", Plugin.MagnetRange, 0f, 15f, "0.0");
        }

        // ------------------------------------------------------------ effects

        private static void DrawEffects()
        {
            Header("Sound");
            Slider("Volume", Plugin.Volume, 0f, 2f, "0.00");
            Slider("Louder while wearing a jetpack", Plugin.JetpackVolumeBoost, 1f, 3f, "0.00");
            Toggle("Energy gatling shot sound", Plugin.GatlingSound);

            Header("Shots");
            Slider("Energy bolt width (m)", Plugin.TracerWidth, 0.005f, 0.2f, "0.000");
            // Reads the colour once, shows three 0 to 1 channel sliders, and writes a new colour
            // only when any channel moved. Alpha is always written as 1.
            var c = Plugin.TracerColor.Value;
            float r = Channel("Bolt red", c.r);
            float g = Channel("Bolt green", c.g);
            float b = Channel("Bolt blue", c.b);
            if (r != c.r || g != c.g || b != c.b)
                Plugin.TracerColor.Value = new Color(r, g, b, 1f);
            Slider("Kinetic round speed (m/s)", Plugin.KineticRoundSpeed, 50f, 2000f, "0");
            Slider("Kinetic round streak length", Plugin.KineticRoundStretch, 1f, 8f, "0.0");
        }

        // ------------------------------------------------------------ testing

        private static void DrawTesting()
        {
            // One row of spawn buttons; each reports the text returned by the spawner through
            // chat.
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Spawn HOLLOW Sentry"))
                Messaging.Echo("Void Guns: " + Enemies.SpawnInFront(EnemyKind.EyeDrone, 1), true);
            if (GUILayout.Button("Spawn HOLLOW Leaper"))
                Messaging.Echo("Void Guns: " + Enemies.SpawnInFront(EnemyKind.QuadShell, 1), true);
            if (GUILayout.Button("Spawn HOLLOW Titan"))
                Messaging.Echo("Void Guns: " + Enemies.SpawnInFront(EnemyKind.Titan, 1), true);
            if (GUILayout.Button("Spawn HOLLOW Trooper"))
                Messaging.Echo("Void Guns: " + Enemies.SpawnInFront(EnemyKind.Trooper, 1), true);
            // This test target is spawned with the Sentry enemy kind, while the HOLLOW Sentry
            // button above uses EyeDrone.
            if (GUILayout.Button("Spawn test target"))
                Messaging.Echo("Void Guns: " + Enemies.SpawnInFront(EnemyKind.Sentry, 1), true);
            if (GUILayout.Button("Clear enemies"))
                Messaging.Echo("Void Guns: " + Enemies.ClearAll(), true);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Each name goes to GunsCommand.Give as a plain string, and its result is echoed.
            string[] names = { "pistol", "rifle", "sniper", "revolver", "ar6", "benediction" };
            foreach (var n in names)
            {
                if (GUILayout.Button("Give " + n + " (host)"))
                    Messaging.Echo("Void Guns: " + GunsCommand.Give(n), true);
            }
            GUILayout.EndHorizontal();

            // Tuning for the test target and spawn distance used by the buttons above.
            Slider("Test target health", Plugin.EnemyHealth, 10f, 1000f, "0");
            Slider("Spawn distance (m)", Plugin.EnemySpawnDistance, 1.5f, 20f, "0.0");
            Toggle("Log every shot and enemy hit (BepInEx log)", Plugin.DebugShots);

            // Re-learns the grip through GunArms; the label asks the player to stand still for a
            // moment afterwards.
            if (GUILayout.Button("Re-learn the grip (then stand still a moment)"))
                GunArms.Relearn();
        }

        // ------------------------------------------------------- controls

        private static void Toggle(string label, ConfigEntry<bool> entry)
        {
            // Draws from the stored value and writes back only when the click changed it.
            bool value = GUILayout.Toggle(entry.Value, " " + label);
            if (value != entry.Value) entry.Value = value;
        }

        private static void Slider(string label, ConfigEntry<float> entry, float min, float max, string format)
        {
            GUILayout.BeginHorizontal();
            // Formats the label with the invariant culture, so the decimal separator is always a
            // dot. For example, 0.5 with format "0.00" shows as "0.50".
            GUILayout.Label(label + ": " + entry.Value.ToString(format, CultureInfo.InvariantCulture), GUILayout.Width(420f));
            float value = GUILayout.HorizontalSlider(entry.Value, min, max, GUILayout.MinWidth(160f));
            // DefaultValue is typed as object, so it is unboxed to float. A reset takes the place
            // of any slider movement made in the same pass.
            if (GUILayout.Button("Reset", GUILayout.Width(60f))) value = (float)entry.DefaultValue;
            GUILayout.EndHorizontal();
            // The 0.0001 tolerance skips writes when the slider gives back the same value with
            // float noise, or when Reset hits an entry already at its default.
            if (Mathf.Abs(value - entry.Value) > 0.0001f) entry.Value = value;
        }

        private static void IntSlider(string label, ConfigEntry<int> entry, int min, int max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format("{0}: {1}", label, entry.Value), GUILayout.Width(420f));
            // Rounds the float slider to the nearest whole number; for example, 12.6 becomes 13
            // and 12.4 stays 12.
            int value = Mathf.RoundToInt(GUILayout.HorizontalSlider(entry.Value, min, max, GUILayout.MinWidth(160f)));
            // Unboxes the stored default to int.
            if (GUILayout.Button("Reset", GUILayout.Width(60f))) value = (int)entry.DefaultValue;
            GUILayout.EndHorizontal();
            if (value != entry.Value) entry.Value = value;
        }

        /// <summary>
        /// Draws a label with all three components plus a Reset button, then one slider row per
        /// axis.
        /// </summary>
        private static void Vector(string label, ConfigEntry<Vector3> entry, float min, float max, string format)
        {
            var v = entry.Value;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label + ": " + v.x.ToString(format, CultureInfo.InvariantCulture)
                + ", " + v.y.ToString(format, CultureInfo.InvariantCulture)
                + ", " + v.z.ToString(format, CultureInfo.InvariantCulture));
            // On reset, the default is written and the method returns early, skipping the axis
            // sliders this pass. EndHorizontal is called first to keep the layout begin/end calls
            // balanced.
            if (GUILayout.Button("Reset", GUILayout.Width(60f)))
            {
                entry.Value = (Vector3)entry.DefaultValue;
                GUILayout.EndHorizontal();
                return;
            }
            GUILayout.EndHorizontal();

            // Each Axis call returns the old component unless its slider really moved.
            float x = Axis("x", v.x, min, max);
            float y = Axis("y", v.y, min, max);
            float z = Axis("z", v.z, min, max);
            // A new vector is written only when at least one axis changed.
            if (x != v.x || y != v.y || z != v.z)
                entry.Value = new Vector3(x, y, z);
        }

        private static float Axis(string name, float value, float min, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("    " + name, GUILayout.Width(60f));
            float next = GUILayout.HorizontalSlider(value, min, max, GUILayout.MinWidth(300f));
            GUILayout.EndHorizontal();
            // The tolerance is ten times finer than in Slider, because pose values are shown to
            // three or four decimals, such as "0.0000" for the red dot.
            return Mathf.Abs(next - value) > 0.00001f ? next : value;
        }

        /// <summary>
        /// One colour channel row from 0 to 1, returning the old value unless the slider moved by
        /// more than 0.0001.
        /// </summary>
        private static float Channel(string label, float value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format("{0}: {1:0.00}", label, value), GUILayout.Width(420f));
            float next = GUILayout.HorizontalSlider(value, 0f, 1f, GUILayout.MinWidth(160f));
            GUILayout.EndHorizontal();
            return Mathf.Abs(next - value) > 0.0001f ? next : value;
        }
    }
}
