/*
 * Checks Blaster firing rules with a gun held through Game.Hold, which resets the game first. The
 * tests cover damage falloff between FalloffStart and FalloffEnd, overheating after OverheatShots
 * shots until OverheatVentTime passes, the rifle overheating on its last allowed shot while the
 * trigger is held, and kinetic magazine reloads. Shots are measured by the drop in Charge or
 * Magazine.
 */
using UnityEngine;
using VoidGuns.Content;
using Xunit;

namespace VoidGuns.Tests
{
    public class FiringTests
    {
        [Fact]
        public void AShotBetweenFalloffStartAndEndDoesTheFalloffDamage()
        {
            Blaster gun = Game.Hold("point");
            GunDef def = gun.Def;
            // The target is placed at the midpoint of the falloff range.
            float halfway = (def.FalloffStart.Value + def.FalloffEnd.Value) / 2f;
            // From the stern, so the target stands inside the ship.
            Game.Do("goto 0 0 -19");
            Enemy target = Game.Target(halfway);
            Transform cam = Game.Me.CamControl.transform;
            Assert.True(Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 200f));
            // Linear falloff uses the raycast's measured hit distance, not the spawn distance. For
            // example, start 10, end 30 and a hit at 20 give half of Damage.
            float expected = def.Damage.Value * (1f - (hit.distance - def.FalloffStart.Value) / (def.FalloffEnd.Value - def.FalloffStart.Value));
            float before = target.Health;
            Game.Do("fire");
            Game.Host.Wait(0.2f);
            // Compared to one decimal place.
            Assert.Equal(before - expected, target.Health, 1);
        }

        [Fact]
        public void AnOverheatedGunDoesNotFireUntilItHasVented()
        {
            Blaster gun = Game.Hold("point");
            int shots = Mathf.RoundToInt(gun.Def.OverheatShots.Value);
            // Shots are a quarter second apart.
            for (int i = 0; i < shots; i++) { Game.Do("fire"); Game.Host.Wait(0.25f); }
            Assert.True(gun.Overheated);
            float charge = gun.Charge;
            Game.Do("fire");
            // The charge is unchanged, so the trigger pull while overheated fired nothing.
            Assert.Equal(charge, gun.Charge);
            Game.Host.Wait(gun.Def.OverheatVentTime.Value + 0.2f);
            Assert.False(gun.Overheated);
            Game.Do("fire");
            // After venting, one shot costs exactly one charge.
            Assert.Equal(charge - 1f, gun.Charge);
        }

        [Fact]
        public void HoldingTheTriggerOnTheRifleJamsItOnExactlyItsOverheatShotsShot()
        {
            Blaster gun = Game.Hold("challenger");
            float charge = gun.Charge;
            Game.Do("hold left");
            Game.Until(() => gun.Overheated, 5);
            Game.Do("release left");
            // The charge spent while the trigger was held must equal OverheatShots exactly, so the
            // gun overheats on that shot and fires no further shot.
            Assert.Equal(gun.Def.OverheatShots.Value, charge - gun.Charge);
        }

        [Fact]
        public void AKineticGunWithAnEmptyMagazineDoesNotFireUntilReloaded()
        {
            Blaster gun = Game.Hold("revolver");
            Game.Host.Wait(0.2f);
            Assert.Equal(gun.MagazineSize, gun.Magazine);
            // Fires every half second until the magazine is empty, which should start the reload.
            while (gun.Magazine > 0) { Game.Do("fire"); Game.Host.Wait(0.5f); }
            Assert.True(gun.Reloading);
            float charge = gun.Charge;
            Game.Do("fire");
            Assert.Equal(charge, gun.Charge);
            // Waits ReloadTime plus a 0.2 s margin before the magazine is expected full again.
            Game.Host.Wait(gun.Def.ReloadTime.Value + 0.2f);
            Assert.Equal(gun.MagazineSize, gun.Magazine);
            Game.Do("fire");
            Assert.Equal(gun.MagazineSize - 1, gun.Magazine);
        }
    }
}
