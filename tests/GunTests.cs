/*
 * Checks gun registration. All seven GunDefs are built in a fixed order, each with a Blaster
 * template that can also be loaded from Resources under "VoidGuns/". "/guns give" places the gun
 * 1.5 m in front of the camera and refuses clients. A gun whose gun.json is absent fails on its
 * own while the others log success.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VoidGuns.Content;
using Xunit;

namespace VoidGuns.Tests
{
    public class GunTests
    {
        [Fact]
        public void RegistrationBuildsAllSevenGuns()
        {
            _ = Game.Host;
            // Ids and order must both match exactly.
            Assert.Equal(new[] { "point", "challenger", "sniper", "revolver", "rifle_kinetic", "sniper_kinetic", "grenade" }, GunDefs.All.Select(d => d.Id));
            foreach (GunDef def in GunDefs.All)
            {
                Assert.NotNull(def.Template);
                Assert.NotNull(def.Template.GetComponent<Blaster>());
                Assert.Same(def.Template, Resources.Load("VoidGuns/" + def.Template.name));
            }
        }

        [Fact]
        public void GiveSpawnsTheGunAheadOfTheCameraAndIsHostOnly()
        {
            Game.Reset();
            // The word "rifle" gives the gun whose DefId is "challenger", named Shuriken PDR.
            Assert.Contains("Shuriken PDR spawned in front of you", Game.Do("/guns give rifle"));
            Transform cam = CG.Game.Player.LocalPlayer.Instance.CamControl.transform;
            Vector3 spot = cam.position + cam.forward * 1.5f;
            Assert.Contains(Object.FindObjectsOfType<Blaster>(), b => b.DefId == "challenger" && (b.transform.position - spot).magnitude < 0.01f);

            Game.Do("client");
            // Switches back to host in finally, so later tests keep host rights.
            try { Assert.Contains("host only", Game.Do("/guns give")); }
            finally { Game.Do("host"); }
        }

        [Fact]
        public void AGunWithoutItsJsonFailsAloneWhileTheOthersRegister()
        {
            var host = Game.Host;
            string json = Path.Combine(host.PluginFolder, "Guns", "revolver", "gun.json");
            string aside = json + ".aside";
            // The revolver's json is renamed aside and moved back in finally, so the plug-in
            // folder is whole again for later tests.
            File.Move(json, aside);
            // Log lines from this index on belong to this registration only.
            int from = host.Log.Count;
            try
            {
                // Reflection sets GunAssets' private static registered flag to false before
                // Register is called a second time in this process.
                typeof(GunAssets).GetField("registered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                GunAssets.Register();
            }
            finally { File.Move(aside, json); }
            var log = host.Log.Skip(from).ToList();
            Assert.Contains(log, l => l.Contains("Failed to register the Kinetic Revolver"));
            foreach (GunDef def in GunDefs.All.Where(d => d.Id != "revolver"))
                Assert.Contains(log, l => l.Contains("Registered " + def.Name + " "));
        }
    }
}
