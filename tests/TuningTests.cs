/*
 * Tests of gun tuning through commands and the settings screen. A pose command with three numbers
 * saves, a grip change makes the gun learn its grip again, and the F5 screen sets, resets and
 * saves values. Each test restores the entry it changed in finally, so later tests see the old
 * values.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using VoidGuns.Content;
using Xunit;

namespace VoidGuns.Tests
{
    public class TuningTests
    {
        [Fact]
        public void APoseCommandWithThreeNumbersSavesItAndWithTwoChangesNothing()
        {
            Game.Reset();
            var entry = GunDefs.Point.HoldOffsetAdjust;
            Vector3 before = entry.Value;
            try
            {
                // Three numbers set the entry and write it to the config file as JSON.
                Assert.Contains("/guns hold set to 0.1 0 0", Game.Do("/guns hold 0.1 0 0"));
                Assert.Equal(new Vector3(0.1f, 0f, 0f), entry.Value);
                Assert.Contains("HoldOffsetAdjust = {\"x\":0.1,\"y\":0,\"z\":0}", File.ReadAllText(Game.Host.ConfigFile));

                // With only two numbers the command prints its usage with the current value and
                // leaves the entry as it was.
                Assert.Contains("/guns hold x y z (now 0.1 0 0)", Game.Do("/guns hold 1 2"));
                Assert.Equal(new Vector3(0.1f, 0f, 0f), entry.Value);
            }
            finally { entry.Value = before; }
        }

        [Fact]
        public void ChangingAGripSettingMakesThatGunRelearn()
        {
            Game.Hold("point");
            Game.Host.Wait(3f);
            Assert.Contains(Game.Host.Log, l => l.Contains("Gun grip learned"));
            var entry = GunDefs.Point.LeftHandPosition;
            Vector3 before = entry.Value;
            // Only log lines after this point are searched, so the earlier "Gun grip learned"
            // cannot satisfy the later check.
            int from = Game.Host.Log.Count;
            try
            {
                Game.Do("/guns lhand -0.05 -0.02 -0.18");
                Assert.Contains(Game.Host.Log.Skip(from), l => l.Contains("Grip settings of point changed: re-learning it"));
                Game.Host.Wait(3f);
                Assert.Contains(Game.Host.Log.Skip(from), l => l.Contains("Gun grip learned"));
            }
            finally { entry.Value = before; }
        }
    }
}

namespace VoidGuns.Tests
{
    public class SettingsScreenTests
    {
        [Fact]
        public void TheSettingsScreenSetsResetsAndSavesOnClose()
        {
            Game.Reset();
            var config = Plugin.Instance.Config;
            var damage = GunDefs.Point.Damage;
            // With SaveOnConfigSet off, a slider change stays in memory until the screen closes,
            // which the two file checks show.
            config.SaveOnConfigSet = false;
            try
            {
                Game.Do("press F5");
                Assert.Contains("clicked", Game.Do("click Void Guns"));
                Game.Do("click Guns");
                Game.Do("click Point Blaster");
                Assert.Contains("slider set", Game.Do("slider Damage per shot 33"));
                Assert.Equal(33f, damage.Value);
                Assert.DoesNotContain("Damage = 33", File.ReadAllText(Game.Host.ConfigFile));

                Game.Do("click Reset after Damage per shot");
                // Reset puts the entry back to its DefaultValue; 33 is set again so the save on
                // close has something to write.
                Assert.Equal((float)damage.DefaultValue, damage.Value);
                Game.Do("slider Damage per shot 33");

                Game.Do("click Testing");
                Assert.Contains("1 HOLLOW Leaper spawned", Game.Do("click Spawn HOLLOW Leaper"));
                // The Testing page's spawn button must leave a QuadShell among the enemies.
                Assert.Contains(Enemy.All.Values, e => e != null && e.Kind == EnemyKind.QuadShell);

                // Pressing F5 again closes the screen, and closing is what writes Damage = 33 to
                // the file.
                Game.Do("press F5");
                Assert.Contains("Damage = 33", File.ReadAllText(Game.Host.ConfigFile));
            }
            finally
            {
                config.SaveOnConfigSet = true;
                damage.Value = (float)damage.DefaultValue;
            }
        }
    }
}
