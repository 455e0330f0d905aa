/*
 * Tests of the personal shield: it takes damage before health and goes away on death. Hits are
 * applied straight to the local player through ApplyHitDamage.
 */
using UnityEngine;
using VoidGuns.Content;
using Xunit;

namespace VoidGuns.Tests
{
    public class ShieldTests
    {
        private static void Hit(float damage)
            => Game.Me.ApplyHitDamage(damage, null, DataTable<Gameplay.Damage.DamageTypesTable>.Instance.defaultDamageType, Game.Me.transform.position, Quaternion.identity, false);

        [Fact]
        public void TheShieldTakesDamageBeforeHealth()
        {
            Game.Reset();
            Assert.Contains("heavy shield on", Game.Do("/guns shield heavy"));
            float shield = PersonalShield.Current;
            // A hit of shield - 10 leaves 10 shield and full health. The next 25 uses up those 10
            // and takes 15 from health, 100 to 85.
            Hit(shield - 10f);
            Assert.Equal(100f, Game.Me.HitPoints);
            Assert.Equal(10f, PersonalShield.Current, 3);
            Hit(25f);
            Assert.Equal(0f, PersonalShield.Current);
            Assert.Equal(85f, Game.Me.HitPoints, 3);
        }

        [Fact]
        public void DeathRemovesTheShield()
        {
            Game.Reset();
            Game.Do("/guns shield medium");
            Hit(1000f);
            Assert.True(Game.Me.IsDead);
            // Two frames pass after death before the shield capacity must read 0.
            Game.Host.Frames(2);
            Assert.Equal(0f, PersonalShield.Capacity);
            Assert.Contains("no shield", Game.Do("/guns shield"));
        }
    }
}
