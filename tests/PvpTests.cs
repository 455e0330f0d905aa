/*
 * End-to-end PvP tests. A shared helper builds the Armory arena with four corner spawn points once
 * per run. It starts a match through the hub's galaxy map and sends network messages as if other
 * players had sent them. The tests cover saving arena spawns, free-for-all and team phases, spawn
 * protection, scoring with the kill limit, the end screen, leaving through the Escape menu, and
 * the bomb mode's rounds. Tests that change a setting, such as the kill limit or the bomb timers,
 * put the old value back in a finally block.
 */
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using VoidGuns.Content;
using Xunit;

namespace VoidGuns.Tests
{
    /// <summary>PvP matches on a map made with the arena commands, started from the galaxy map.</summary>
    internal static class Pvp
    {
        /// <summary>
        /// PvpMaps key of the map; once it is playable, MakeMap does nothing.
        /// </summary>
        public const string Map = "SpacePlatform_NEUTRAL_Armory_01";

        /// <summary>The Armory with a spawn point in each corner, made once per run of the tests.</summary>
        public static void MakeMap()
        {
            // The value is thrown away; the property is read only so the host is set up before
            // PvpMaps is asked for its playable keys.
            _ = Game.Host;
            // Once the map is playable, from an earlier test or the saved file, the method returns
            // here, which is what makes the build happen once.
            if (PvpMaps.PlayableKeys().Contains(Map)) return;
            Game.Reset();
            Game.Do("/guns pvp arena Armory");
            Game.Host.Wait(8);
            Transform arena = PvpMaps.ArenaTransform;
            // The corners are at plus or minus 10 on x and plus or minus 20 on z in the arena's
            // local space, so TransformPoint places them correctly wherever the arena stands in
            // the world.
            foreach (var (x, z) in new[] { (-10f, -20f), (10f, -20f), (-10f, 20f), (10f, 20f) })
            {
                Game.Me.transform.position = arena.TransformPoint(new Vector3(x, 0f, z));
                // One frame passes after the move so the spawn command reads the new position.
                Game.Host.Frames(1);
                Game.Do("/guns pvp spawn");
            }
        }

        /// <summary>A match of that mode on the map, started from the hub's galaxy map with these players in the room; everyone picks a class.</summary>
        public static void Start(string mode, params string[] others)
        {
            // The map must be playable before Reset and the match that follows.
            MakeMap();
            Game.Reset();
            // The named players join before the hub, so they are in the room when the match
            // starts.
            foreach (string name in others) Game.Do("join " + name);
            Game.Do("hub");
            Game.Do("map");
            Game.Do("click PVP");
            Game.Do("click " + mode);
            // Only free-for-all clicks the ARMORY button here; the other modes go to START MATCH
            // without it.
            if (mode == PvpMatch.FreeForAllName) Game.Do("click ARMORY");
            // The assertion fails at once if the button was not clicked, instead of waiting out
            // the 60 s for the pick phase.
            Assert.Contains("clicked \"START MATCH\"", Game.Do("click START MATCH"));
            Game.Until(() => PvpPhase.Current == PvpPhase.Phase.Pick, 60);
            // Digit2 picks the local player's class; each other player's pick arrives as a
            // PvpPhaseMessage sent from that player.
            Game.Do("press Digit2");
            foreach (string name in others) Game.Do("from " + name + " PvpPhaseMessage 0");
            Game.Until(() => PvpPhase.Current == PvpPhase.Phase.Live, 15);
            Game.Host.Wait(1);
        }

        /// <summary>
        /// First has no default, so a nickname that is not in the Photon room throws.
        /// </summary>
        public static int Actor(string name) => PhotonNetwork.PlayerList.First(p => p.NickName == name).ActorNumber;

        /// <summary>
        /// Finds the game's player object for that nickname through its Photon actor number.
        /// </summary>
        public static CG.Game.Player.Player Body(string name) => CG.Game.ClientGame.Current.GetPlayer(Actor(name));

        /// <summary>Another player's client tells the host it hit a player for that share of their health.</summary>
        public static void Hit(string from, int victim, float share)
            => Game.Do(string.Format(System.Globalization.CultureInfo.InvariantCulture, "from {0} PvpScoreMessage 0 {1} {2:0.0###} 0.5 0.5 0.5", from, victim, share));
    }

    public class PvpArenaTests
    {
        [Fact]
        public void SpawnPointIsReadBackAtTheSamePlaceInTheMovedArena()
        {
            Pvp.MakeMap();
            Game.Reset();
            Game.Do("/guns pvp arena Armory");
            Game.Host.Wait(8);
            Transform arena = PvpMaps.ArenaTransform;
            Game.Me.transform.position = arena.TransformPoint(new Vector3(3f, 0f, 7f));
            Game.Host.Frames(1);
            // MakeMap already saved the four corners, so this point becomes number 5.
            Assert.Contains("spawn point 5 saved", Game.Do("/guns pvp spawn"));
            // The expected spot is kept in arena-local space, 0.1 m above the player's feet, so it
            // can still be compared after the arena moves.
            Vector3 local = arena.InverseTransformPoint(Game.Me.transform.position + Vector3.up * 0.1f);

            // The arena moves by (40, 5, -30) and turns 90° about y. A point saved in world space
            // would then come back in the wrong place; only a point stored relative to the arena
            // lands back on the same spot.
            arena.SetPositionAndRotation(arena.position + new Vector3(40f, 5f, -30f), arena.rotation * Quaternion.Euler(0f, 90f, 0f));
            // The maps are read again from the file.
            typeof(PvpMaps).GetField("file", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            // tp has to read the spawn again from the file, because the cached maps were cleared
            // above.
            Assert.Contains("at spawn point 5", Game.Do("/guns pvp tp 5"));
            Game.Host.Wait(1);
            Assert.True((Game.Me.transform.position - arena.TransformPoint(local)).magnitude < 0.01f);
            // Removing point 5 leaves only the four corners, which other tests count on.
            Game.Do("/guns pvp unspawn 5");
        }

        [Fact]
        public void UnspawnOfANumberThatIsNotThereChangesNothing()
        {
            Pvp.MakeMap();
            // Reading the maps file before and after shows that the failed unspawns wrote nothing.
            string file = Path.Combine(BepInEx.Paths.ConfigPath, "VoidGuns.pvp.json");
            string before = File.ReadAllText(file);
            // 9 is above the four saved points and 0 is below 1, so both are outside the 1-4 range
            // the message reports.
            Assert.Contains("no spawn point 9 (1-4)", Game.Do("/guns pvp unspawn 9"));
            Assert.Contains("no spawn point 0 (1-4)", Game.Do("/guns pvp unspawn 0"));
            Assert.Equal(before, File.ReadAllText(file));
            Assert.Contains(": 4 spawn point(s)", Game.Do("/guns pvp spawns"));
        }
    }

    public class PvpMatchTests
    {
        [Fact]
        public void FreeForAllRunsPickCountdownLiveAndSpawnsWithTheClassGun()
        {
            Pvp.MakeMap();
            Game.Reset();
            Game.Do("join Rival");
            Game.Do("hub");
            Game.Do("map");
            Assert.Contains("clicked card \"PVP\"", Game.Do("click PVP"));
            Game.Do("click FREE FOR ALL");
            Game.Do("click ARMORY");
            Game.Do("click START MATCH");
            // Three seconds after START MATCH the loading screen is expected on screen.
            Game.Host.Wait(3);
            Assert.Contains(Game.Host.Screen(), l => l.Contains("LOADING"));
            Game.Until(() => PvpPhase.Current == PvpPhase.Phase.Pick, 60);
            // One frame lets the class picker draw before the screen is read.
            Game.Host.Frames(1);
            Assert.Contains(Game.Host.Screen(), l => l.Contains("CHOOSE YOUR CLASS"));
            Game.Do("press B");
            Game.Do("press Digit2");
            Game.Do("from Rival PvpPhaseMessage 0");
            // Countdown is already set when Rival's message has been handled, with no frame
            // between them, once everyone has picked.
            Assert.Equal(PvpPhase.Phase.Countdown, PvpPhase.Current);
            Game.Until(() => PvpPhase.Current == PvpPhase.Phase.Live, 10);
            Game.Host.Wait(1);

            // The class picked with Digit2 gives the challenger gun.
            Assert.Equal("challenger", Game.Me.Payload.GetComponent<Blaster>().DefId);
            Transform arena = PvpMaps.ArenaTransform;
            // The local player must stand on one of the spawns that SpawnsOf(0) lists, each turned
            // from arena-local into world space.
            Assert.Contains(PvpMaps.SpawnsOf(0), s => (arena.TransformPoint(new Vector3(s[0], s[1], s[2])) - Game.Me.transform.position).magnitude < 0.01f);
            // The host must have sent Rival a PvpMessage whose first argument is 0.
            Assert.Contains(VoidManager.Registry.Outbox, m => m.To.NickName == "Rival" && m.Id.EndsWith(".PvpMessage") && (int)m.Args[0] == 0);
            // The text after "phase: " (7 characters) in the last three phase log lines must read
            // pick, count, live, in that order.
            var phases = Game.Host.Log.Where(l => l.Contains("PvP phase: ")).TakeLast(3).Select(l => l.Substring(l.IndexOf("phase: ") + 7));
            Assert.Equal(new[] { "pick", "count", "live" }, phases);
        }

        [Fact]
        public void SpawnProtectionBlocksHitsUntilTheProtectedPlayerShoots()
        {
            Pvp.Start(PvpMatch.FreeForAllName, "Rival");
            Assert.True(PvpProtection.Active);
            // Half of Rival's health hit does nothing while spawn protection is on.
            Pvp.Hit("Rival", PvpScore.LocalActor, 0.5f);
            Assert.Equal(100f, Game.Me.HitPoints);
            // Firing ends the protection, so the same hit then takes 50 of 100 HP.
            Game.Do("fire");
            Assert.False(PvpProtection.Active);
            Pvp.Hit("Rival", PvpScore.LocalActor, 0.5f);
            Assert.Equal(50f, Game.Me.HitPoints);
        }

        [Fact]
        public void TeamsSplitThePlayersAndTeammatesCannotHurtEachOther()
        {
            Pvp.Start(PvpMatch.TeamName, "Bo", "Cy");
            var actors = PhotonNetwork.PlayerList.Select(p => p.ActorNumber).ToList();
            var teams = actors.Select(PvpTeams.TeamOf).ToList();
            // With three players every team is 0 or 1 and the two sizes differ by exactly one,
            // which makes a 2-1 split.
            Assert.All(teams, t => Assert.InRange(t, 0, 1));
            Assert.Equal(1, System.Math.Abs(teams.Count(t => t == 0) - teams.Count(t => t == 1)));
            // Hits are sent only after protection ends, so protection cannot be why a hit does
            // nothing.
            Game.Until(() => !PvpProtection.Active, 10);

            // A teammate's hit does nothing and scores nothing; the other team's hurts.
            var pairs = new[] { ("Bo", "Cy"), ("Cy", "Bo"), ("Bo", "You"), ("Cy", "You") };
            // In a 2-1 split Bo and Cy share a team, or one of them shares a team with You, and
            // some pair is always split. So both First calls find a pair.
            var (mate, friend) = pairs.First(p => PvpTeams.SameTeam(Pvp.Actor(p.Item1), Pvp.Actor(p.Item2)));
            Pvp.Hit(mate, Pvp.Actor(friend), 0.5f);
            Assert.Equal(100f, Pvp.Body(friend).HitPoints);
            Assert.Equal(0, PvpScore.Scores[Pvp.Actor(mate)].Damage);
            var (enemy, target) = pairs.First(p => !PvpTeams.SameTeam(Pvp.Actor(p.Item1), Pvp.Actor(p.Item2)));
            Pvp.Hit(enemy, Pvp.Actor(target), 0.5f);
            Assert.Equal(50f, Pvp.Body(target).HitPoints);
            // A hit for 0.5 of 100 HP scores 50 damage for the shooter.
            Assert.Equal(50, PvpScore.Scores[Pvp.Actor(enemy)].Damage);
        }
    }

    public class PvpScoreTests
    {
        [Fact]
        public void AKillAtTheLimitEndsTheMatchWithTheFinalTableThenTheHub()
        {
            Pvp.MakeMap();
            int limit = PvpScore.KillLimit.Value;
            // With a limit of 1 a single kill ends the match; finally puts the old limit back.
            PvpScore.KillLimit.Value = 1;
            try
            {
                Pvp.Start(PvpMatch.FreeForAllName, "Rival");
                Game.Until(() => !PvpProtection.Active, 10);
                // The reward count is taken now, to show later that the match gave no rewards.
                int rewards = CG.Profile.PlayerRewardsCollection.Instance.Items.Count;

                // Rival's hits kill the local player: one kill for Rival and one death here, once, and that is the limit.
                Pvp.Hit("Rival", PvpScore.LocalActor, 0.6f);
                Assert.False(PvpScore.Ended);
                // Each hit is 0.6 of full health: the first leaves 40 HP and the second kills. The
                // scored damage is 60 + 60 = 120, which is not capped at the health that was left.
                Pvp.Hit("Rival", PvpScore.LocalActor, 0.6f);
                Game.Host.Wait(1);
                Assert.True(PvpScore.Ended);
                Assert.Equal((1, 0, 120), (PvpScore.Scores[Pvp.Actor("Rival")].Kills, PvpScore.Scores[Pvp.Actor("Rival")].Deaths, PvpScore.Scores[Pvp.Actor("Rival")].Damage));
                Assert.Equal((0, 1), (PvpScore.Scores[PvpScore.LocalActor].Kills, PvpScore.Scores[PvpScore.LocalActor].Deaths));
                var screen = Game.Host.Screen().ToList();
                Assert.Contains(screen, l => l.StartsWith("label \"MATCH OVER\""));
                int row = screen.FindIndex(l => l.StartsWith("label \"Rival\""));
                // In the final table the three labels after Rival's name are kills, deaths and
                // damage. Split('"')[1] takes the text inside each label's quotes.
                Assert.Equal(new[] { "1", "0", "120" }, screen.Skip(row + 1).Take(3).Select(l => l.Split('"')[1]));

                // Twenty seconds after the end the game is back in the hub.
                Game.Host.Wait(20);
                Assert.True(GameSessionManager.InHub);
                Assert.Equal(rewards, CG.Profile.PlayerRewardsCollection.Instance.Items.Count);
            }
            finally { PvpScore.KillLimit.Value = limit; }
        }

        [Fact]
        public void AClientsEndScreenCountsDownFromTheHostsEndMessage()
        {
            Pvp.Start(PvpMatch.FreeForAllName, "Rival");
            Game.Do("client");
            Game.Do("from Rival PvpScoreMessage 5");
            Game.Host.Wait(5);
            // Five seconds after Rival's end message the countdown reads 15 s, so it started from
            // 20.
            Assert.Contains(Game.Host.Screen(), l => l.StartsWith("label \"Back to the hub in 15 s\""));
        }

        [Fact]
        public void ReturnToHubInTheEscapeMenuEndsTheMatchAtOnce()
        {
            Pvp.Start(PvpMatch.FreeForAllName);
            Game.Do("press Escape");
            Game.Do("click RETURN TO HUB");
            // The first click only asks for confirmation; the hub is reached after CONFIRM? and
            // two frames.
            Assert.False(GameSessionManager.InHub);
            Game.Do("click CONFIRM?");
            Game.Host.Frames(2);
            Assert.True(GameSessionManager.InHub);
        }
    }

    public class PvpBombTests
    {
        [Fact]
        public void RoundsGoPrepLivePostTheBombAndAWipeOutDecideThemAndTheTargetEndsTheMatch()
        {
            Pvp.MakeMap();
            // Two rounds to win, a 10 s bomb and 3 s of prep keep the test short; finally restores
            // the three settings.
            var (wins, timer, prep) = (PvpBomb.RoundsToWin.Value, PvpBomb.BombTimer.Value, PvpBomb.PrepSeconds.Value);
            PvpBomb.RoundsToWin.Value = 2;
            PvpBomb.BombTimer.Value = 10f;
            PvpBomb.PrepSeconds.Value = 3f;
            try
            {
                Pvp.Start(PvpMatch.BombName, "Rival");
                var state = PvpBomb.Current;
                Assert.Equal(("live", 1), (state.Phase, state.Round));
                int attackers = state.Attackers;
                // The side the local player falls on decides who plants and who defends, so each
                // branch below runs for one way the teams can split.
                bool attacking = PvpTeams.LocalTeam == attackers;
                var defender = attacking ? Pvp.Body("Rival") : Game.Me;

                // The bomb is planted at A with the defender beside it, and goes off.
                Vector3 siteA = PvpBomb.SiteWorld(state, 0);
                // As attacker the local player stands on site A and holds G for the plant time
                // plus half a second. As defender, Rival's plant arrives as a PvpBombMessage
                // carrying site A's coordinates, written with invariant culture.
                if (attacking)
                {
                    Game.Me.transform.position = siteA;
                    Game.Do("hold G");
                    Game.Host.Wait(PvpBomb.PlantSeconds.Value + 0.5f);
                    Game.Do("release G");
                }
                else Game.Do(string.Format(System.Globalization.CultureInfo.InvariantCulture, "from Rival PvpBombMessage 0 0 {0:0.0##} {1:0.0##} {2:0.0##}", state.Sites[0].x, state.Sites[0].y, state.Sites[0].z));
                Assert.Equal("planted", PvpBomb.Current.Bomb);
                // Only the planted site's ring turns red.
                Game.Host.Frames(1);
                Color Ring(string site) => GameObject.Find("VoidGuns_BombSite" + site).GetComponent<LineRenderer>().sharedMaterial.GetColor("_UnlitColor");
                // Planted A turns red (1, 0.25, 0.15) while B keeps (1, 0.75, 0.2).
                Assert.Equal((new Color(1f, 0.25f, 0.15f), new Color(1f, 0.75f, 0.2f)), (Ring("A"), Ring("B")));
                Game.Until(() => !PvpProtection.Active, 10);
                // After protection ends, the defender is put 2 m from site A, close enough for the
                // blast to kill.
                defender.transform.position = siteA + Vector3.right * 2f;
                Game.Until(() => PvpBomb.Current.Phase == "post", PvpBomb.BombTimer.Value + 1f);
                Assert.Equal((attackers, "exploded"), (PvpBomb.Current.Winner, PvpBomb.Current.Bomb));
                Assert.True(defender.IsDead);

                // The next round: sides swapped, prep, then live.
                Game.Until(() => PvpBomb.Current.Phase == "prep", PvpBomb.PostSeconds.Value + 1f);
                // Round 2 swaps sides: attackers becomes 1 - attackers, so 0 turns into 1 and 1
                // into 0.
                Assert.Equal((2, 1 - attackers), (PvpBomb.Current.Round, PvpBomb.Current.Attackers));
                Game.Until(() => PvpBomb.Current.Phase == "live", PvpBomb.PrepSeconds.Value + 1f);

                // The attackers are wiped out: the round, and with it the match, goes to the other side.
                var attacker = attacking ? (CG.Game.Player.Player)Pvp.Body("Rival") : Game.Me;
                Game.Until(() => !attacker.IsDead && !PvpProtection.Active, 30);
                // 1000 damage kills the lone attacker whatever its health, wiping out that team.
                attacker.ApplyHitDamage(1000f, null, DataTable<Gameplay.Damage.DamageTypesTable>.Instance.defaultDamageType, attacker.transform.position);
                Game.Host.Frames(2);
                // The round goes to attackers, round 1's attacking side, now defending, which
                // gives them their second round and the match.
                Assert.Equal(("post", attackers), (PvpBomb.Current.Phase, PvpBomb.Current.Winner));
                Game.Until(() => PvpScore.Ended, PvpBomb.PostSeconds.Value + 1f);
                Assert.Equal("over", PvpBomb.Current.Phase);
                // If round 1's attackers were team 0 the headline reads BLUE 2 - 0, otherwise RED
                // 0 - 2.
                Assert.Equal(attackers == 0 ? "BLUE TEAM WINS   2 - 0" : "RED TEAM WINS   0 - 2", PvpBomb.Headline());
            }
            finally
            {
                PvpBomb.RoundsToWin.Value = wins;
                PvpBomb.BombTimer.Value = timer;
                PvpBomb.PrepSeconds.Value = prep;
            }
        }
    }
}
