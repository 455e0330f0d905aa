/*
 * Drives the game and the VoidGuns plug-in from typed text lines. Start runs once per process: it
 * points the game's paths at a profile folder and copies the built plug-in and its Guns and
 * Enemies folders into it. It routes chat and log lines into Output, boots the game, loads
 * plug-ins, starts a run and lets it settle for a few frames. Do routes slash lines to the chat
 * registry and every other line to Command, whose helpers act through the game's own objects. Each
 * helper then runs a few frames so the effects land, and reports with Say.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using CG.Game;
using CG.Game.Player;
using CG.Objects;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace VoidGuns.Example
{
    /// <summary>
    /// Plays the part of the game, BepInEx and VoidManager for the plug-in: makes a profile, starts
    /// the game's session, loads the plug-in from the profile, runs frames and carries out typed
    /// lines (README lists the words).
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Fixed step for every frame; Wait turns seconds into frames with it, so one second is 30
        /// frames.
        /// </summary>
        public const float FrameTime = 1f / 30f;
        /// <summary>
        /// The one host of the process; once set, every later Start call returns it and ignores its
        /// own arguments.
        /// </summary>
        private static Host started;

        public string Profile { get; }
        /// <summary>
        /// Both paths are built from Paths on each read, so they only lead into the profile after
        /// Start has called Paths.SetProfile.
        /// </summary>
        public string PluginFolder => Path.Combine(Paths.PluginPath, "VoidGuns");
        public string ConfigFile => Path.Combine(Paths.ConfigPath, "VoidGuns.cfg");

        /// <summary>What the last line printed.</summary>
        public List<string> Output { get; } = new List<string>();

        /// <summary>Every log line since the start.</summary>
        public List<string> Log { get; } = new List<string>();

        /// <summary>
        /// Only Say writes here; chat and log lines reach Output but are not echoed.
        /// </summary>
        private readonly TextWriter echo;

        private Host(string profile, TextWriter echo)
        {
            Profile = profile;
            this.echo = echo;
        }

        /// <summary>Starts the game once per process: the profile, the plug-in and a run with the crew aboard.</summary>
        public static Host Start(string profile = null, TextWriter echo = null)
        {
            if (started != null) return started;
            // The process id in the default folder name keeps two processes running at once from
            // sharing a profile.
            profile ??= Path.Combine(Path.GetTempPath(), "voidguns-profile-" + Environment.ProcessId);
            var host = new Host(profile, echo ?? Console.Out);
            // Set before the game boots, so a Start call made while loading is under way gets this
            // host back instead of starting again.
            started = host;
            // Must come before PluginFolder is read, because PluginFolder is built from
            // Paths.PluginPath.
            Paths.SetProfile(profile);
            Directory.CreateDirectory(host.PluginFolder);
            string built = AppContext.BaseDirectory;
            // Overwriting lets a rerun with the same profile pick up the freshly built assembly.
            File.Copy(Path.Combine(built, "VoidGuns.dll"), Path.Combine(host.PluginFolder, "VoidGuns.dll"), true);
            // Each content folder is copied only when the build output has it.
            foreach (string dir in new[] { "Guns", "Enemies" })
                if (Directory.Exists(Path.Combine(built, dir))) Copy(Path.Combine(built, dir), Path.Combine(host.PluginFolder, dir));
            // Chat lines go to Output only, while plug-in log lines go to both Output and Log; the
            // handlers stay subscribed for the life of the process.
            VoidManager.Registry.ChatShown += line => host.Output.Add(line);
            BepInEx.Logging.ManualLogSource.Logged += (level, line) => { host.Output.Add(line); host.Log.Add(line); };
            // The order matters: the game boots first, the plug-ins are then loaded into it, and a
            // run starts only after that. Ten frames, about a third of a second, follow so the run
            // is under way before the first command.
            StandInGame.Boot("You");
            Chainloader.LoadAll();
            StandInGame.StartRun(null);
            host.Frames(10);
            return host;
        }

        /// <summary>
        /// Mirrors the whole tree under from into to, keeping relative paths, creating subfolders
        /// and overwriting files already there.
        /// </summary>
        private static void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>Runs frames of the game.</summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Each frame advances the engine by FrameTime and then runs the UI scheduler's due
                // work, so scheduled UI callbacks see that frame's state.
                EngineLoop.Frame(FrameTime);
                IVisualElementScheduler.RunDue();
            }
        }

        /// <summary>
        /// Rounds to the nearest frame count but never fewer than one: 0.5 s gives 15 frames, and
        /// 0.01 s (0.3 frames) still runs 1.
        /// </summary>
        public void Wait(float seconds) => Frames(Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime)));

        private void Say(string text)
        {
            Output.Add(text);
            echo.WriteLine(text);
        }

        /// <summary>Carries out one typed line; returns what it printed (chat, log and answers).</summary>
        public List<string> Do(string line)
        {
            // Cleared first so the returned list holds only what this line printed.
            Output.Clear();
            line = (line ?? "").Trim();
            // Blank lines and lines starting with # are comments and do nothing.
            if (line.Length == 0 || line.StartsWith("#")) return new List<string>();
            // A slash line is handed to the chat registry as a chat command, with one frame to run
            // it; exceptions here are not caught.
            if (line.StartsWith("/"))
            {
                VoidManager.Registry.Chat(line);
                Frames(1);
                return new List<string>(Output);
            }
            // For "click Reset after Spawn distance", the word is "click", a holds the remaining
            // words, and rest is "Reset after Spawn distance" with its inner spacing kept for the
            // text-taking commands.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(w[0].Length).Trim();
            // The word is matched in lower case. Any exception, such as a missing argument, a bad
            // number or a missing object, becomes a single "error:" line instead of ending the
            // loop.
            try { Command(w[0].ToLowerInvariant(), w.Skip(1).ToArray(), rest); }
            catch (Exception e) { Say("error: " + e.Message); }
            // A copy is returned, because the next Do call clears Output.
            return new List<string>(Output);
        }

        /// <summary>
        /// Invariant culture means "0.5" parses the same on any system locale.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private LocalPlayer Me => LocalPlayer.Instance;

        private void Command(string word, string[] a, string rest)
        {
            switch (word)
            {
                // The commands that take an optional number default to 1 second, 1 frame, 10
                // metres or 100 rolls.
                case "wait": Wait(a.Length > 0 ? F(a[0]) : 1f); break;
                case "frames": Frames(a.Length > 0 ? int.Parse(a[0]) : 1); break;
                case "screen": foreach (string s in Screen()) Say(s); break;
                case "status": Say(Status()); break;
                case "players":
                    // Photon players are mapped to game players by actor number; those with no
                    // game player yet are skipped.
                    foreach (var p in PhotonNetwork.PlayerList.Select(p => ClientGame.Current?.GetPlayer(p.ActorNumber)).Where(p => p != null))
                        Say(string.Format(CultureInfo.InvariantCulture, "{0}: at {1}, health {2:0}/{3:0}{4}", p.name, p.transform.position.ToString("0.0", CultureInfo.InvariantCulture), p.HitPoints, p.MaxHitPoints.Value, p.IsDead ? " (dead)" : ""));
                    break;
                // Press gets two frames so both the down and up edges are seen; hold and release
                // need only one.
                case "press": InputState.Press(Control(a[0])); Frames(2); break;
                case "hold": InputState.Hold(Control(a[0])); Frames(1); break;
                case "release": InputState.Release(Control(a[0])); Frames(1); break;
                case "fire":
                    // With a number the left button is held for that many seconds; without one it
                    // is a single click.
                    if (a.Length > 0) { InputState.Hold("leftButton"); Wait(F(a[0])); InputState.Release("leftButton"); }
                    else InputState.Press("leftButton");
                    Frames(2);
                    break;
                case "aim":
                    // "aim off" releases the right button, and any other form holds it; ten frames
                    // let the aim settle.
                    if (a.Length > 0 && a[0] == "off") InputState.Release("rightButton"); else InputState.Hold("rightButton");
                    Frames(10);
                    break;
                case "look": Me.GetComponent<Opsive.Shared.Input.PlayerInput>().AddLook(new Vector2(F(a[0]), a.Length > 1 ? F(a[1]) : 0f)); Frames(1); break;
                case "lookat": Me.CamControl.LookAt(Point(a)); Frames(1); Say("looking at " + Point(a)); break;
                // The offset is in the player's own space, so "move 0 0 8" means 8 m forward. The
                // wait assumes about 4 m/s plus 0.2 s: 8 / 4 + 0.2 = 2.2 s, or 66 frames.
                case "move": Me.GetComponent<PlayerBody>().WalkTo(Me.transform.TransformPoint(new Vector3(F(a[0]), F(a[1]), F(a[2])))); Wait(new Vector3(F(a[0]), F(a[1]), F(a[2])).magnitude / 4f + 0.2f); Say(Status()); break;
                case "goto":
                    // If the last word names another player, that player is moved to the point
                    // given by the words before it ("goto 1 2 3 Crewmate"); otherwise the local
                    // player is moved to the point given by every word.
                    var other = PhotonNetwork.PlayerListOthers.Select(p => ClientGame.Current.GetPlayer(p.ActorNumber)).FirstOrDefault(p => p != null && p.name == a[a.Length - 1]);
                    (other ?? (CG.Game.Player.Player)Me).transform.position = Point(other != null ? a.Take(a.Length - 1).ToArray() : a);
                    Frames(2);
                    Say(Status());
                    break;
                case "pickup": PickUp(rest); break;
                // Fixed offsets: 20 m behind the station's origin, and 22 m to the side and 2 m
                // above the ship's origin.
                case "board": Place(StandInGame.Station.transform.TransformPoint(new Vector3(0f, 0f, -20f))); break;
                case "eva": Place(ClientGame.Current.PlayerShip.transform.TransformPoint(new Vector3(22f, 2f, 0f))); break;
                case "ship": Place(ClientGame.Current.PlayerShip.transform.position); break;
                // The throw needs a frame between its start and end to take effect, then two more
                // to land.
                case "throw": Carry().StartThrow(); Frames(1); Carry().EndThrow(); Frames(2); Say(Status()); break;
                case "insert": Insert(); break;
                case "sit": Sit(); break;
                case "stand": Me.Locomotion.GetAbility<CG.Game.Player.SittingInChair>().StopAbility(); Frames(1); Say(Status()); break;
                case "sent": Sent(); break;
                case "offered": Say("the fabricator offers: " + string.Join(", ", Fabricator().Offered().Select(NameOf))); break;
                case "fabricate": Fabricate(rest); break;
                case "build": Build(); break;
                case "hover": Hover(rest); break;
                case "loot": Loot(a.Length > 0 ? int.Parse(a[0]) : 100); break;
                case "click": Click(rest); break;
                // The last word is the value and the words before it are the label. If GUI.Pending
                // is still set after two frames, no slider was drawn after that label.
                case "slider": GUI.SetSlider(string.Join(" ", a.Take(a.Length - 1)), F(a[a.Length - 1])); Frames(2); Say(GUI.Pending ? "no slider after a label with that text" : "slider set"); GUI.ClearPending(); break;
                case "shipfire": ShipFire(a, true); break;
                case "shiphit": ShipFire(a, false); break;
                case "near": foreach (string s in Near(a.Length > 0 ? F(a[0]) : 10f)) Say(s); break;
                case "leave": Me.Locomotion.GetAbility<CG.Game.Player.InClonetube>().ActiveClonetube?.RequestOpenDoorFromInside(); Frames(1); Say(Status()); break;
                case "hub": GameSessionManager.Instance.EndSession(); Frames(2); Say(Status()); break;
                case "map": UnityEngine.Object.FindObjectOfType<GalaxyMapUIController>().OpenMap(); Frames(1); foreach (string s in Screen()) Say(s); break;
                case "from": From(a[0], a[1], a.Skip(2).ToArray()); break;
                case "join": Say("joined: " + StandInGame.Join(rest.Length > 0 ? rest : "Crewmate").name); Frames(1); break;
                // Hands the master role to the first other player. If there is none, a player
                // named "Host" is added to take it.
                case "client": PhotonNetwork.SetMasterClient(PhotonNetwork.PlayerListOthers.FirstOrDefault() ?? PhotonNetwork.AddPlayer("Host")); Say("you are now a client; the host is " + PhotonNetwork.MasterClient.NickName); break;
                case "host": PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer); Say("you are the host"); break;
                case "api": Api(a[0], a.Skip(1).ToArray()); break;
                // Does nothing here; Program's read loop stops on this word.
                case "quit": break;
                default: Say("unknown word: " + word); break;
            }
        }

        /// <summary>
        /// left, mouse1 and fire map to leftButton, and right and mouse2 map to rightButton. A Key
        /// name is matched without regard to case and given back in its enum spelling ("space"
        /// becomes "Space"); anything else passes through unchanged.
        /// </summary>
        private static string Control(string name)
        {
            string n = name.ToLowerInvariant();
            if (n == "left" || n == "mouse1" || n == "fire") return "leftButton";
            if (n == "right" || n == "mouse2") return "rightButton";
            return Enum.TryParse(name, true, out Key key) ? key.ToString() : name;
        }

        /// <summary>A point from "x y z", "enemy [id]" or "site A|B" (a bomb site).</summary>
        private Vector3 Point(string[] a)
        {
            // Three or more words are read as x y z, and any further words are ignored.
            if (a.Length >= 3) return new Vector3(F(a[0]), F(a[1]), F(a[2]));
            if (a.Length >= 1 && a[0] == "enemy")
            {
                var all = Enemies();
                // With an id the enemy with that id is used, otherwise the nearest one. When none
                // matches, the default pair gives Vector3.zero.
                var e = a.Length > 1 ? all.FirstOrDefault(x => x.Key == int.Parse(a[1])) : all.OrderBy(x => (x.Value - Me.transform.position).sqrMagnitude).FirstOrDefault();
                return e.Value;
            }
            // "site A" picks site index 0; any other letter picks index 1.
            if (a.Length >= 2 && a[0] == "site") return Content.PvpBomb.SiteWorld(Content.PvpBomb.Current, a[1].ToUpperInvariant() == "A" ? 0 : 1);
            throw new ArgumentException("say x y z, enemy [id] or site A|B");
        }

        /// <summary>Every enemy of the plug-in, by id, at its centre.</summary>
        private static List<KeyValuePair<int, Vector3>> Enemies()
        {
            var list = new List<KeyValuePair<int, Vector3>>();
            foreach (var (id, pos) in EnemyPositions()) list.Add(new KeyValuePair<int, Vector3>(id, pos));
            return list;
        }

        private static IEnumerable<(int, Vector3)> EnemyPositions()
            => Content.Enemy.All.Values.Where(e => e != null).Select(e => (e.Id, EnemyCentre(e)));

        /// <summary>
        /// The collider's bounds centre is used when there is one, so points land mid-body rather
        /// than at the pivot.
        /// </summary>
        private static Vector3 EnemyCentre(Content.Enemy e) => e.GetComponent<Collider>() != null ? e.GetComponent<Collider>().bounds.center : e.transform.position;

        /// <summary>Puts the player at a place (aboard the station, outside the ship, back aboard).</summary>
        private void Place(Vector3 at)
        {
            Me.transform.position = at;
            Frames(2);
            Say(Status());
        }

        private CG.Client.Ship.Interactions.CarryableInteract Carry() => Me.Locomotion.GetAbility<CG.Client.Ship.Interactions.CarryableInteract>();

        /// <summary>Picks up the nearest item lying free (whose name or gun id holds the word, if one is given).</summary>
        private void PickUp(string word)
        {
            // Only uncarried, interactive items count. A word matches part of the object name, or
            // a gun's DefId exactly; the nearest match wins.
            var item = UnityEngine.Object.FindObjectsOfType<Grabbable>()
                .Where(g => g.GetComponent<CarryableObject>()?.Carrier == null && g.IsInteractive)
                .Where(g => word.Length == 0 || g.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0 || g.GetComponent<Content.Blaster>()?.DefId == word)
                .OrderBy(g => (g.transform.position - Me.transform.position).sqrMagnitude).FirstOrDefault();
            if (item == null) { Say("nothing to pick up"); return; }
            Carry().StartInteraction(item);
            Frames(2);
            // Success is judged by the player's payload afterwards, not by the call itself.
            Say(Me.Payload == item.GetComponent<CarryableObject>() ? "picked up " + item.name : "couldn't pick up " + item.name);
        }

        /// <summary>The game's insert: the item in hand goes into the nearest socket, if it takes it.</summary>
        private void Insert()
        {
            var socket = UnityEngine.Object.FindObjectsOfType<CG.Client.Ship.Interactions.SocketInteractable>()
                .OrderBy(s => (s.transform.position - Me.transform.position).sqrMagnitude).FirstOrDefault();
            if (socket == null) { Say("no socket here"); return; }
            // Captured before the interaction, because inserting empties the player's payload.
            var held = Me.Payload;
            Carry().StartInteraction(socket);
            Frames(2);
            Say(held != null && socket.SocketActor.Socket.Payload == held ? "put " + held.name + " in " + socket.name : "the socket " + socket.name + " didn't take it");
        }

        /// <summary>Sits in the nearest chair, through the game's interaction.</summary>
        private void Sit()
        {
            var chair = UnityEngine.Object.FindObjectsOfType<CG.Client.Ship.Interactions.TakeoverChair>()
                .OrderBy(c => (c.transform.position - Me.transform.position).sqrMagnitude).FirstOrDefault();
            if (chair == null) { Say("no chair here"); return; }
            Carry().StartInteraction(chair);
            Frames(2);
            // The sitting ability being active after two frames is what shows the chair took the
            // player.
            bool seated = Me.Locomotion.GetAbility<CG.Game.Player.SittingInChair>().IsActive;
            Say(seated ? "sitting in " + chair.name : "not seated (" + Status() + ")");
        }

        /// <summary>A ship weapon fires at a point (or an enemy): an explosive round bursts there, a plain round hits the first thing in its way.</summary>
        private void ShipFire(string[] a, bool area)
        {
            Vector3 at = Point(a);
            Transform ship = ClientGame.Current.PlayerShip.transform;
            // The shot starts from a fixed point in the ship's own space: 8 m up and 21 m forward.
            Vector3 from = ship.TransformPoint(new Vector3(0f, 8f, 21f));
            if (area) Gameplay.CompositeWeapons.WeaponProjectile.Launch<Gameplay.CompositeWeapons.AreaWeaponProjectile>(from, at, 60f);
            else Gameplay.CompositeWeapons.WeaponProjectile.Launch<Gameplay.CompositeWeapons.WeaponProjectile>(from, at + (at - from).normalized * 2f, 60f);
            Frames(2);
            Say((area ? "ship weapon blast at " : "ship weapon round at ") + at.ToString("0.0", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Clicks what shows this text: a drawn button or toggle ("Reset after Spawn distance"
        /// picks the first one after a label holding the second text), a UI button, a UI card, or
        /// a drawn label (a click at its middle).
        /// </summary>
        private void Click(string text)
        {
            string after = null;
            // " after " is 7 characters, so cut + 7 starts the second text: "Reset after Spawn
            // distance" splits into "Reset" and "Spawn distance".
            int cut = text.IndexOf(" after ", StringComparison.OrdinalIgnoreCase);
            if (cut > 0) { after = text.Substring(cut + 7); text = text.Substring(0, cut); }
            // Drawn buttons, toggles and tabs are tried first, matched on their text with
            // rich-text tags stripped.
            bool drawn = GUI.Drawn.Any(d => (d.Kind == "button" || d.Kind.StartsWith("toggle") || d.Kind.StartsWith("tab")) && string.Equals(GUI.Strip(d.Text), text, StringComparison.OrdinalIgnoreCase));
            if (drawn)
            {
                GUI.Click(text, after);
                Frames(2);
                // A click still pending after two frames was never taken by a drawn control.
                bool missed = GUI.Pending;
                GUI.ClearPending();
                Say(missed ? "\"" + text + "\" wasn't drawn" + (after != null ? " after \"" + after + "\"" : "") : "clicked \"" + text + "\"");
                return;
            }
            // Next come shown UI Toolkit elements: a button with that exact text, or a selectable
            // card holding a label with it.
            foreach (UIDocument doc in UnityEngine.Object.FindObjectsOfType<UIDocument>())
                foreach (VisualElement e in doc.rootVisualElement.Descendants().Where(e => e.Shown))
                {
                    if (e is Button b && string.Equals(b.text, text, StringComparison.OrdinalIgnoreCase))
                    {
                        b.Click();
                        Frames(2);
                        // A disabled button is still clicked but reported as disabled.
                        Say(b.enabledSelf ? "clicked \"" + text + "\"" : "\"" + text + "\" is disabled");
                        return;
                    }
                    if (e is UI.Core.Audio.SelectableVE card && card.Descendants().OfType<Label>().Any(l => string.Equals(l.text, text, StringComparison.OrdinalIgnoreCase)))
                    {
                        card.Click();
                        Frames(2);
                        Say("clicked card \"" + text + "\"");
                        return;
                    }
                }
            // Last resort: any drawn text, clicked at the middle of its rectangle.
            DrawnItem label = GUI.Drawn.FirstOrDefault(d => d.Text != null && string.Equals(GUI.Strip(d.Text), text, StringComparison.OrdinalIgnoreCase));
            if (label != null)
            {
                GUI.ClickAt(label.Rect.center);
                Frames(2);
                Say("clicked at \"" + text + "\"");
                return;
            }
            Say("nothing shows \"" + text + "\"");
        }

        private static CG.Ship.Modules.FabricatorModule Fabricator() => ClientGame.Current.PlayerShip.GetModule<CG.Ship.Modules.FabricatorModule>();

        /// <summary>An item's shown name: its hover header, or its asset's name.</summary>
        private static string NameOf(GUIDUnion guid)
            => ResourceAssets.CloneStarObjectContainer.Instance.TryGetByGuid(guid, out var def) && def.ContextInfo?.HeaderText != null ? def.ContextInfo.HeaderText
             : ResourceAssets.CarryableContainer.Instance.TryGetByGuid(guid, out var c) && c.Asset != null ? c.Asset.name : guid.ToString();

        /// <summary>The fabricator makes an item it offers whose name holds the words.</summary>
        private void Fabricate(string words)
        {
            // Casting to a nullable lets no match give null instead of a default GUID.
            var guid = Fabricator().Offered().Where(g => NameOf(g).IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0).Cast<GUIDUnion?>().FirstOrDefault();
            if (guid == null) { Say("the fabricator doesn't offer \"" + words + "\""); return; }
            var made = Fabricator().Fabricate(guid.Value);
            Frames(2);
            // A null result means the fabricator refused; the message names alloys as one possible
            // reason.
            Say(made != null ? "fabricated " + NameOf(guid.Value) + " (" + made.name + ")" : "couldn't fabricate " + NameOf(guid.Value) + " (alloys?)");
        }

        /// <summary>Builds the nearest build box into the ship's free module slot.</summary>
        private void Build()
        {
            var box = UnityEngine.Object.FindObjectsOfType<CG.Ship.Modules.BuildBox>().OrderBy(b => (b.transform.position - Me.transform.position).sqrMagnitude).FirstOrDefault();
            // The slot is the first empty one found, not the nearest.
            var slot = UnityEngine.Object.FindObjectsOfType<CG.Ship.Modules.ModuleSlot>().FirstOrDefault(s => s.Module == null);
            if (box == null || slot == null) { Say(box == null ? "no build box" : "no free module slot"); return; }
            var module = slot.Build(box);
            Frames(2);
            Say(module != null ? "built " + module.name + " at " + slot.transform.position.ToString("0.0", CultureInfo.InvariantCulture) : "couldn't build " + box.name);
        }

        /// <summary>The hover text of the nearest item (whose name holds the word, if one is given).</summary>
        private void Hover(string word)
        {
            var item = UnityEngine.Object.FindObjectsOfType<global::Client.Player.Interactions.ContextInfoProvider>()
                .Where(p => word.Length == 0 || p.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(p => (p.transform.position - Me.transform.position).sqrMagnitude).FirstOrDefault();
            if (item == null) { Say("nothing to hover"); return; }
            var view = item.Show();
            // Newlines in the body are flattened and tags stripped, so the hover text fits on one
            // output line.
            Say("[" + view.Header + "] " + GUI.Strip(view.Body.Replace("\n", " ")));
        }

        /// <summary>Rolls the station's loot area many times and counts what it dropped.</summary>
        private void Loot(int rolls)
        {
            var area = StandInGame.Station.GetComponentInChildren<Gameplay.Loot.LootArea>();
            // Cleared first so the tally covers only these rolls.
            area.Spawned.Clear();
            for (int i = 0; i < rolls; i++) area.SpawnLoot();
            Frames(1);
            // After a frame, every carryable within 0.1 m of the area (squared distance under
            // 0.01) is destroyed, so many rolls don't leave a pile of items behind.
            foreach (var item in UnityEngine.Object.FindObjectsOfType<CarryableObject>().Where(c => (c.transform.position - area.transform.position).sqrMagnitude < 0.01f))
                UnityEngine.Object.Destroy(item.gameObject);
            Frames(1);
            // Most frequent drops are listed first. With 100 rolls, an item dropped 25 times
            // prints "25 of 100 (25.0%)".
            foreach (var g in area.Spawned.GroupBy(g => g).OrderByDescending(g => g.Count()))
                Say(string.Format(CultureInfo.InvariantCulture, "{0}: {1} of {2} ({3:0.0}%)", NameOf(g.Key), g.Count(), rolls, 100f * g.Count() / rolls));
        }

        /// <summary>The messages this client sent to the other players since the last look.</summary>
        private void Sent()
        {
            // Each queued message shows its recipient, the part of its id after the last dot, and
            // its arguments. The outbox is then emptied, so the next look shows only newer
            // messages.
            foreach (var (to, id, args) in VoidManager.Registry.Outbox)
                Say("to " + to.NickName + ": " + id.Substring(id.LastIndexOf('.') + 1) + " " + string.Join(", ", args.Select(Show)));
            VoidManager.Registry.Outbox.Clear();
        }

        /// <summary>Another player's client sends this client a message of the plug-in, as Photon would hand it in.</summary>
        private void From(string name, string message, string[] args)
        {
            // An unknown sender name throws, which Do reports as an error.
            var sender = PhotonNetwork.PlayerList.First(p => p.NickName == name);
            // Each word becomes the first type it parses as, tried in the order int, float, bool,
            // then string: "3" is an int, "2.5" a float, "true" a bool.
            object[] values = args.Select(v => int.TryParse(v, out int i) ? i : float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : bool.TryParse(v, out bool b) ? b : (object)v).ToArray();
            // The message name is prefixed with the plug-in's content namespace before the
            // registry sees it.
            VoidManager.Registry.Receive("VoidGuns.Content." + message, values, sender);
            Frames(2);
            Say(name + " sent " + message + " " + string.Join(", ", values.Select(Show)));
        }

        /// <summary>Calls a VoidGunsApi method by name, as another plug-in would, and prints the result.</summary>
        private void Api(string name, string[] args)
        {
            // Overloads are told apart by how many words they need; see ArgCount.
            MethodInfo m = typeof(VoidGunsApi).GetMethods().FirstOrDefault(x => x.Name == name && x.GetParameters().Count(p => !p.IsOut) == ArgCount(x, args));
            if (m == null)
            {
                // With no matching method, the name is read as a static property, then a field.
                PropertyInfo prop = typeof(VoidGunsApi).GetProperty(name);
                FieldInfo field = typeof(VoidGunsApi).GetField(name);
                Say(name + " = " + (prop != null ? prop.GetValue(null) : field != null ? field.GetValue(null) : "no such member"));
                return;
            }
            var values = new List<object>();
            int i = 0;
            foreach (ParameterInfo p in m.GetParameters())
            {
                // Out parameters get a null slot, which Invoke fills in the call array.
                if (p.IsOut) { values.Add(null); continue; }
                Type t = p.ParameterType;
                // A Vector3 takes three words as x y z; a Quaternion takes three as Euler angles
                // in degrees.
                if (t == typeof(Vector3)) { values.Add(new Vector3(F(args[i]), F(args[i + 1]), F(args[i + 2]))); i += 3; }
                else if (t == typeof(Quaternion)) { values.Add(Quaternion.Euler(F(args[i]), F(args[i + 1]), F(args[i + 2]))); i += 3; }
                else if (t == typeof(int)) values.Add(int.Parse(args[i++]));
                else if (t == typeof(float)) values.Add(F(args[i++]));
                else if (t == typeof(string)) values.Add(args[i++]);
                else if (t == typeof(List<Vector3>)) values.Add(new List<Vector3>());
                else if (t == typeof(Func<Vector3, bool?>)) values.Add(Containment(args[i++]));
                else throw new ArgumentException("can't pass a " + t.Name);
            }
            object[] call = values.ToArray();
            object result = m.Invoke(null, call);
            // Out and list parameters are read back from the call array after Invoke.
            var outs = m.GetParameters().Select((p, k) => p.IsOut || p.ParameterType == typeof(List<Vector3>) ? p.Name + " = " + Show(call[k]) : null).Where(x => x != null);
            Say(name + " -> " + (m.ReturnType == typeof(void) ? "done" : Show(result)) + (outs.Any() ? " (" + string.Join(", ", outs) + ")" : ""));
            Frames(1);
        }

        /// <summary>
        /// Counts the words a method needs: three for a Vector3 or Quaternion, none for a list, one
        /// for anything else. Foo(Vector3, int) needs 4.
        /// </summary>
        private static int ArgCount(MethodInfo m, string[] args)
        {
            int n = 0;
            foreach (ParameterInfo p in m.GetParameters())
                if (!p.IsOut) n += p.ParameterType == typeof(Vector3) || p.ParameterType == typeof(Quaternion) ? 3 : p.ParameterType == typeof(List<Vector3>) ? 0 : 1;
            // On a match it returns the non-out parameter count, which the caller compares
            // against; -1 can never equal a count, so a mismatch rejects the method.
            return n == args.Length ? m.GetParameters().Count(p => !p.IsOut) : -1;
        }

        /// <summary>
        /// Caches checks by their spec text, so the same spec always yields the same delegate
        /// instance.
        /// </summary>
        private static readonly Dictionary<string, Func<Vector3, bool?>> checks = new Dictionary<string, Func<Vector3, bool?>>();

        /// <summary>A named containment check: "box:x1,z1,x2,z2" keeps points inside that box of x and z.</summary>
        private static Func<Vector3, bool?> Containment(string spec)
        {
            if (checks.TryGetValue(spec, out var known)) return known;
            // Everything after the colon is four numbers, x1, z1, x2 and z2.
            float[] b = spec.Substring(spec.IndexOf(':') + 1).Split(',').Select(F).ToArray();
            // The box is inclusive and ignores y, so "box:0,0,10,5" holds (3, 100, 4). The check
            // gives only true or false, never null.
            Func<Vector3, bool?> check = p => p.x >= b[0] && p.z >= b[1] && p.x <= b[2] && p.z <= b[3];
            return checks[spec] = check;
        }

        /// <summary>
        /// Vectors print to one decimal place, and floats to at most two. Collections other than
        /// strings print as [a; b], with each element formatted the same way.
        /// </summary>
        private static string Show(object o) => o switch
        {
            null => "null",
            Vector3 v => v.ToString("0.0", CultureInfo.InvariantCulture),
            float f => f.ToString("0.##", CultureInfo.InvariantCulture),
            System.Collections.IEnumerable e when !(o is string) => "[" + string.Join("; ", e.Cast<object>().Select(Show)) + "]",
            _ => o.ToString(),
        };

        /// <summary>The items and enemies within a distance of the camera, nearest first.</summary>
        public IEnumerable<string> Near(float radius)
        {
            Vector3 eye = Me.CamControl.transform.position;
            // Loose carryables (no parent) and carried ones are listed, together with every live
            // enemy at its centre.
            var things = UnityEngine.Object.FindObjectsOfType<CarryableObject>().Where(c => c.transform.parent == null || c.Carrier != null)
                .Select(c => (c.transform.position, c.name + (c.GetComponent<Content.Blaster>() is Content.Blaster b ? " (gun " + b.DefId + ")" : "") + (c.Carrier != null ? " carried" : "")))
                .Concat(Content.Enemy.All.Values.Where(e => e != null).Select(e => (EnemyCentre(e), string.Format(CultureInfo.InvariantCulture, "enemy {0} {1} ({2:0.#}/{3:0} HP)", e.Id, Content.Enemies.NameOf(e.Kind), e.Health, e.MaxHealth))));
            // Distances are measured from the camera, not the body; items are kept within the
            // radius and listed nearest first.
            foreach (var (at, what) in things.Where(t => (t.Item1 - eye).magnitude <= radius).OrderBy(t => (t.Item1 - eye).sqrMagnitude))
                yield return string.Format(CultureInfo.InvariantCulture, "{0} at {1:0.0} m {2}", what, (at - eye).magnitude, at.ToString("0.0", CultureInfo.InvariantCulture));
        }

        /// <summary>Where the local player is and what they hold.</summary>
        public string Status()
        {
            var me = Me;
            // Before the run has a local player, this text is printed instead.
            if (me == null) return "no local player";
            var supplies = GameSessionSuppliesManager.Instance;
            // The ship's alloy count is added only when the supplies manager exists.
            return string.Format(CultureInfo.InvariantCulture, "you: at {0}, health {1:0}/{2:0}{3}, holding {4}{5}{6}" + (supplies != null ? ", ship alloys " + supplies.AlloyCount : ""),
                me.transform.position.ToString("0.0", CultureInfo.InvariantCulture), me.HitPoints, me.MaxHitPoints.Value, me.IsDead ? " (dead)" : "",
                me.Payload != null ? me.Payload.name : "nothing", (me.IsInSpace ? ", in space" : "") + (me.Platform != null ? ", on " + me.Platform.name : ""),
                GameSessionManager.InHub ? ", in the hub" : "");
        }

        /// <summary>The last frame's screen: what OnGUI drew (text, and bars and boxes), and the UI elements on show.</summary>
        public IEnumerable<string> Screen()
        {
            // Holds the previous drawn text for the shadow check below.
            string last = null;
            foreach (DrawnItem item in GUI.Drawn)
            {
                string text = item.Text != null ? GUI.Strip(item.Text) : null;
                if (!string.IsNullOrEmpty(text))
                {
                    // A label drawn twice in a row (a text shadow) is shown once.
                    if (text != last) yield return item.Kind + " \"" + text + "\" at " + item.Rect;
                    last = text;
                }
                else if (item.Kind == "texture" && item.Rect.width > 2f && item.Rect.height > 2f)
                    yield return "bar " + item.Rect + " " + item.Color;
            }
            // Only shown UI text elements with non-empty text are listed.
            foreach (UIDocument doc in UnityEngine.Object.FindObjectsOfType<UIDocument>())
                foreach (VisualElement e in doc.rootVisualElement.Descendants())
                    if (e is TextElement t && e.Shown && t.text.Length > 0) yield return (e is Button ? "ui button \"" : "ui \"") + t.text + "\"";
        }
    }
}
