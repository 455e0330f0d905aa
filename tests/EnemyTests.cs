/*
 * Runs each enemy kind through spawning, acting, aggro, death with a drop, and clearing, all in
 * the shared game. The spawn words do not match the kind names: "target" gives a Sentry, "sentry"
 * an EyeDrone and "leaper" a QuadShell. Enemies.HostDamage applies damage without any player shot.
 */
using System.Linq;
using UnityEngine;
using VoidGuns.Content;
using Xunit;

namespace VoidGuns.Tests
{
    public class EnemyTests
    {
        [Fact]
        public void EachKindSpawnsAndActsForAWhile()
        {
            Game.Reset();
            foreach (var (word, kind) in new[] { ("target", EnemyKind.Sentry), ("sentry", EnemyKind.EyeDrone), ("leaper", EnemyKind.QuadShell), ("titan", EnemyKind.Titan), ("trooper", EnemyKind.Trooper) })
            {
                // The game is reset on each pass so that Single below finds only this kind's
                // enemy.
                Game.Reset();
                Assert.Contains("1 " + Enemies.NameOf(kind) + " spawned", Game.Do("/guns enemy " + word));
                Enemy enemy = Enemy.All.Values.Single();
                Assert.Equal(kind, enemy.Kind);
                Vector3 start = enemy.transform.position;
                Quaternion facing = enemy.transform.rotation;
                Game.Host.Wait(5f);
                Assert.True(enemy != null && enemy.Health > 0f);
                // Every kind moves, turns or attacks the player on its own.
                bool acted = (enemy.transform.position - start).sqrMagnitude > 1E-04f || Quaternion.Angle(facing, enemy.transform.rotation) > 0.5f
                    || Game.Me.HitPoints < Game.Me.MaxHitPoints.Value;
                Assert.True(acted, kind + " did nothing");
            }
        }

        [Fact]
        public void ATrooperShotFromBeyondItsAggroRangeTurnsOnTheShooter()
        {
            Game.Reset();
            float aggro = TrooperSettings.AggroRange.Value;
            // Aggro range is narrowed to 10 m and restored in finally, because the setting
            // persists across tests in the one game.
            TrooperSettings.AggroRange.Value = 10f;
            try
            {
                // The trooper stands 17 m down the deck, out of its aggro range; a shot from here
                // draws it, so it fires back.
                Game.Me.transform.position = new Vector3(-6f, 0f, -17f);
                int id = VoidGunsApi.Spawn("trooper", new Vector3(-6f, 0f, 0f), Quaternion.Euler(0f, 180f, 0f));
                Game.Host.Wait(1f);
                // After one second the player is still unhurt, which shows the trooper has not
                // engaged from 17 m by itself.
                Assert.Equal(Game.Me.MaxHitPoints.Value, Game.Me.HitPoints);
                Enemies.HostDamage(id, 1f);
                // Up to two seconds are allowed for the return fire, run frame by frame.
                Game.Until(() => Game.Me.HitPoints < Game.Me.MaxHitPoints.Value, 2);
            }
            finally
            {
                TrooperSettings.AggroRange.Value = aggro;
            }
        }

        [Fact]
        public void DamageToZeroKillsDropsAndRemovesTheEnemy()
        {
            Game.Reset();
            Game.Do("/guns enemy sentry");
            Enemy enemy = Enemy.All.Values.Single();
            int pickups = AlloyPickup.All.Count;
            // Damage equal to the current health brings it to zero, and two frames let the death
            // and the drop complete.
            Enemies.HostDamage(enemy.Id, enemy.Health);
            Game.Host.Frames(2);
            // A destroyed Unity object converts to false, so this checks that the enemy was
            // destroyed.
            Assert.False(enemy);
            Assert.DoesNotContain(Enemy.All.Values, e => e != null);
            Assert.True(AlloyPickup.All.Count > pickups);
        }

        [Fact]
        public void AHollowSentryNearThePlayerDamagesIt()
        {
            Game.Reset();
            Game.Do("/guns enemy sentry");
            Game.Host.Wait(6f);
            Assert.True(Game.Me.HitPoints < Game.Me.MaxHitPoints.Value);
        }

        [Fact]
        public void ClearRemovesEveryEnemy()
        {
            Game.Reset();
            Game.Do("/guns enemy sentry 2");
            Game.Do("/guns enemy leaper");
            // Two sentries plus one leaper give the three that the reply counts.
            Assert.Contains("3 enemies removed", Game.Do("/guns enemy clear"));
            Game.Host.Frames(1);
            Assert.DoesNotContain(Enemy.All.Values, e => e != null);
        }
    }
}
