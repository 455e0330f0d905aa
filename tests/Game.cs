using System.Linq;
using CG.Game.Player;
using UnityEngine;
using VoidGuns.Content;
using VoidGuns.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoidGuns.Tests
{
    /// <summary>The one game every test runs in: the plug-in loads once per process.</summary>
    internal static class Game
    {
        public static Host Host => Host.Start();

        public static LocalPlayer Me => LocalPlayer.Instance;

        /// <summary>The lines a typed line printed, joined.</summary>
        public static string Do(string line) => string.Join("\n", Host.Do(line));

        /// <summary>Empty hands, no enemies, standing at the ship's centre.</summary>
        public static void Reset()
        {
            _ = Host;
            // Whatever ran before left no exception in any frame.
            Assert.Empty(EngineLoop.Errors);
            // The room's host again, then a plain run: a match or a pinned arena is left for the hub, and the hub for a new run.
            Photon.Pun.PhotonNetwork.SetMasterClient(Photon.Pun.PhotonNetwork.LocalPlayer);
            if (PvpMatch.Match != null || PvpMaps.Pin != null) { Do("hub"); Host.Wait(3); }
            if (GameSessionManager.InHub) { CG.Game.StandInGame.StartRun(null); Host.Frames(10); }
            if (Me.Payload != null) Me.Carrier.TryReleaseCarryable();
            // Alone in the room again.
            foreach (var other in Photon.Pun.PhotonNetwork.PlayerListOthers)
            {
                Photon.Pun.PhotonNetwork.RemovePlayer(other);
                var body = CG.Game.ClientGame.Current?.GetPlayer(other.ActorNumber);
                if (body != null) Object.DestroyImmediate(body.gameObject);
            }
            Do("/guns enemy clear");
            Plugin.EnemySpawnDistance.Value = (float)Plugin.EnemySpawnDistance.DefaultValue;
            // Loose guns and pickups from earlier tests are cleared away.
            foreach (Blaster gun in Object.FindObjectsOfType<Blaster>()) Object.DestroyImmediate(gun.gameObject);
            foreach (AlloyPickup pickup in Object.FindObjectsOfType<AlloyPickup>()) Object.DestroyImmediate(pickup.gameObject);
            Do("goto 0 0 0");
            Me.CamControl.LookAt(Me.CamControl.transform.position + Vector3.forward);
            Host.Wait(0.5f);
            Encounters.Reset();
            Me.HitPoints = Me.MaxHitPoints.Value;
            PersonalShield.Remove();
            Holster.Empty("test");
        }

        /// <summary>Runs frames until the condition holds, for at most that many seconds.</summary>
        public static void Until(System.Func<bool> done, float seconds)
        {
            for (int i = 0; i < seconds / Host.FrameTime && !done(); i++) Host.Frames(1);
            Assert.True(done());
        }

        /// <summary>A fresh gun of that id, in hand.</summary>
        public static Blaster Hold(string id)
        {
            Reset();
            GunDef def = GunDefs.All.First(d => d.Id == id);
            Transform cam = Me.CamControl.transform;
            CG.Network.ObjectFactory.InstantiateSpaceObjectByGUID(def.Guid, cam.position + cam.forward * 1.2f, Quaternion.identity);
            Host.Frames(2);
            Assert.Contains("picked up", Do("pickup " + id));
            Host.Frames(2);
            return Me.Payload.GetComponent<Blaster>();
        }

        /// <summary>A test target at a distance ahead, with the view on it.</summary>
        public static Enemy Target(float distance)
        {
            Plugin.EnemySpawnDistance.Value = distance;
            Do("/guns enemy target");
            Enemy target = Enemy.All.Values.Last();
            Do("lookat enemy " + target.Id);
            return target;
        }
    }
}
