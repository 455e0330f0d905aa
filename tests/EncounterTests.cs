/*
 * Covers station encounters. Boarding spawns EncounterDefenders defenders and shows a warning on
 * the screen. A secured station stays empty when boarded again, until "/guns encounters reset"
 * clears it. "/guns ambush" during EVA spawns QuadShell enemies flagged as EVA.
 */
using System.Linq;
using VoidGuns.Content;
using Xunit;

namespace VoidGuns.Tests
{
    public class EncounterTests
    {
        /// <summary>
        /// Counts living enemies that belong to an encounter. Destroyed Unity objects compare equal
        /// to null, so entries still held in Enemy.All are skipped.
        /// </summary>
        private static int Defenders => Enemy.All.Values.Count(e => e != null && e.EncounterId != 0);

        [Fact]
        public void BoardingAStationStartsAnEncounterThatSpawnsDefenders()
        {
            Game.Reset();
            Game.Do("board");
            Game.Host.Wait(1.5f);
            Assert.Equal(UnityEngine.Mathf.RoundToInt(Plugin.EncounterDefenders.Value), Defenders);
            Assert.Contains("HOSTILES DETECTED ON THIS STATION!", Game.Do("screen"));
        }

        [Fact]
        public void AResetLetsTheSameStationStartAgain()
        {
            Game.Reset();
            Game.Do("board");
            Game.Host.Wait(1.5f);
            // Cleared wave after wave until the station is secured.
            for (int i = 0; i < 10 && !Game.Host.Log.Skip(Game.Host.Log.Count - 20).Any(l => l.Contains("station secured")); i++)
            {
                Game.Do("/guns enemy clear");
                Game.Host.Wait(6f);
            }
            Assert.Contains(Game.Host.Log, l => l.Contains("station secured"));
            Game.Do("ship");
            Game.Do("board");
            Game.Host.Wait(1.5f);
            // Boarding a secured station again spawns no defenders.
            Assert.Equal(0, Defenders);

            Assert.Contains("station encounter record(s) cleared", Game.Do("/guns encounters reset"));
            Game.Host.Wait(1.5f);
            Assert.True(Defenders > 0);
        }

        [Fact]
        public void AnAmbushForcedInEvaSpawnsLeapers()
        {
            Game.Reset();
            Game.Do("eva");
            Assert.True(Game.Me.IsInSpace);
            Assert.Contains("ambushing", Game.Do("/guns ambush"));
            Assert.Contains(Enemy.All.Values, e => e != null && e.Kind == EnemyKind.QuadShell && e.Eva);
        }
    }
}
