/*
 * Checks that the plugin loaded with one patch for each HarmonyPatch-tagged class and logged no
 * failure. It also checks that /guns prints its help, and that /guns debug flips the toggle and
 * saves it.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace VoidGuns.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWithEveryPatchAndAnswersGuns()
        {
            var host = Game.Host;
            // Counts the classes in the plugin's assembly that carry HarmonyPatch; the load line
            // must report this number.
            int patchClasses = AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)
                .Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            Assert.Contains(host.Log, l => l.Contains($"Void Guns 0.5.1 loaded ({patchClasses} patches)"));
            Assert.DoesNotContain(host.Log, l => l.Contains("FAILED"));
            Assert.True(File.Exists(host.ConfigFile));

            Assert.Contains("/guns give [pistol|rifle|sniper]", Game.Do("/guns"));
            bool before = Plugin.DebugShots.Value;
            Assert.Contains(before ? "shot logging OFF" : "shot logging ON", Game.Do("/guns debug"));
            Assert.Equal(!before, Plugin.DebugShots.Value);
            Assert.Contains("LogShots = " + (!before ? "true" : "false"), File.ReadAllText(host.ConfigFile));
            // The second toggle puts the setting back as it was.
            Game.Do("/guns debug");
        }
    }
}
