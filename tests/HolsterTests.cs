/*
 * Xunit tests that drive the running game through Game's command helper: putting a gun away and
 * drawing it again, and a grenade's blast radius. Each test empties the holster first, so a gun
 * left in it by an earlier test cannot change the outcome.
 */
using UnityEngine;
using VoidGuns.Content;
using Xunit;

namespace VoidGuns.Tests
{
    public class HolsterTests
    {
        [Fact]
        public void HolsterThenDrawPutsTheSameGunBackInHand()
        {
            Blaster gun = Game.Hold("revolver");
            // The charge of 20 is checked again after drawing, so the test can tell whether the
            // gun's state survives the trip through the holster.
            gun.Charge = 20f;
            Holster.Empty("test");
            Game.Do("press H");
            Game.Host.Wait(1.5f);
            Assert.Null(Game.Me.Payload);
            Assert.Same(GunDefs.Revolver, Holster.Holstered);

            Game.Do("press H");
            Game.Host.Wait(1.5f);
            Blaster drawn = Game.Me.Payload.GetComponent<Blaster>();
            Assert.Same(GunDefs.Revolver, drawn.Def);
            Assert.Equal(20f, drawn.Charge);
            Assert.Null(Holster.Holstered);
        }

        [Fact]
        public void AGrenadeBlastDamagesInsideItsRadiusAndNotOutside()
        {
            Game.Hold("grenade");
            Holster.Empty("test");
            Game.Do("goto 0 0 -15");
            Transform me = Game.Me.transform;
            // Beside the throw's line, a few metres off; and far down the ship.
            Enemy near = Enemies.HostSpawn(EnemyKind.Sentry, -1, me.position + new Vector3(-2.5f, 0.9f, 4f), Quaternion.identity);
            Enemy far = Enemies.HostSpawn(EnemyKind.Sentry, -1, me.position + new Vector3(6f, 0.9f, 25f), Quaternion.identity);
            Game.Do("lookat 0 0 -12");
            Game.Do("fire");
            // The grenade has not gone off yet, so near is still at full health; the wait of
            // FuseTime plus 0.3 s lets it explode.
            Assert.Equal(100f, near.Health);
            Game.Host.Wait(GunDefs.Grenade.FuseTime.Value + 0.3f);
            // The blast may destroy near outright, and Unity's null check counts that as a hit
            // too.
            Assert.True(near == null || near.Health < 100f);
            Assert.Equal(100f, far.Health);
            Assert.False(Holster.GrenadeReady);
        }
    }
}
