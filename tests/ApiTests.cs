/*
 * Exercises the public VoidGunsApi in the shared test game: spawning and finding enemies by name,
 * reading and setting health, removal, reading positions while a containment predicate is active,
 * and rejecting a warden model folder. Each game test starts with Game.Reset, so enemies and guns
 * from earlier tests do not interfere.
 */
using System;
using System.IO;
using UnityEngine;
using VoidGuns.Content;
using Xunit;

namespace VoidGuns.Tests
{
    public class ApiTests
    {
        [Fact]
        public void SpawnFindHealthSetHealthAndRemoveAgree()
        {
            Game.Reset();
            int id = VoidGunsApi.Spawn("turret", new Vector3(0f, 0f, 10f), Quaternion.identity);
            Assert.True(id > 0);
            Assert.Equal(id, VoidGunsApi.Find("turret"));
            Assert.True(VoidGunsApi.Health(id, out float health, out float max));
            Assert.Equal(max, health);
            VoidGunsApi.SetHealth(id, 40f, 200f);
            Assert.True(VoidGunsApi.Health(id, out health, out max));
            Assert.Equal((40f, 200f), (health, max));
            // Zero health alone does not end the enemy here: IsAlive stays true until Remove, and
            // the removal shows only after one frame has run.
            VoidGunsApi.SetHealth(id, 0f, 200f);
            Assert.True(VoidGunsApi.IsAlive(id));
            VoidGunsApi.Remove(id);
            Game.Host.Frames(1);
            Assert.False(VoidGunsApi.IsAlive(id));
            Assert.Equal(-1, VoidGunsApi.Find("turret"));
        }

        [Fact]
        public void AContainmentCheckBlocksAnEnemysMove()
        {
            Game.Reset();
            // Inside is the stern half of the ship; the leaper, spawned there, is kept from leaving it.
            Func<Vector3, bool?> check = p => p.z < 2f;
            // The predicate is removed in finally so it cannot carry over into later tests that
            // share the same game.
            VoidGunsApi.AddContainment(check);
            try
            {
                // Puts the player at z 12, outside the contained half, so following the player
                // would mean crossing z = 2.
                Game.Do("goto 0 0 12");
                int id = VoidGunsApi.Spawn("leaper", new Vector3(0f, 0f, 0f), Quaternion.identity);
                Game.Host.Wait(6f);
                Assert.True(VoidGunsApi.Position(id, out Vector3 at));
                Assert.True(at.z < 2f);
            }
            finally { VoidGunsApi.RemoveContainment(check); }
        }

        [Fact]
        public void SetWardenModelRefusesAFolderWithoutWardenJson()
        {
            string dir = Path.Combine(Path.GetTempPath(), "no-warden-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The folder is created empty, so it has no warden.json.
            Assert.False(VoidGunsApi.SetWardenModel(dir));
        }
    }
}
