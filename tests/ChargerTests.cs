/*
 * Checks the gun charger station in three ways. A gun placed in a free BatteryChargerSocket of the
 * charger module charges linearly to capacity over ChargeTime. "/guns unlock" adds the station's
 * box to what the fabricator offers, and a new run locks it again. A loot area that holds only the
 * charge station box also spawns the GunCharger box.
 */
using System.Linq;
using CG.Game;
using CG.Objects;
using CG.Ship.Modules;
using Gameplay.Loot;
using UnityEngine;
using VoidGuns.Content;
using Xunit;

namespace VoidGuns.Tests
{
    public class ChargerTests
    {
        [Fact]
        public void AGunInTheChargersSocketChargesToFullOverChargeTime()
        {
            Game.Reset();
            var slot = Object.FindObjectsOfType<ModuleSlot>().First();
            // Reuses the module already in the first slot, or instantiates the charger station
            // from its GUID; either way, the next assertion requires a GunChargerModule on it.
            var module = slot.Module ?? CG.Network.ObjectFactory.InstantiateSpaceObjectByGUID(GunCharger.StationGuid, slot.transform.position, slot.transform.rotation);
            slot.Module = (CellModule)module;
            Assert.NotNull(module.GetComponent<GunChargerModule>());
            var gun = CG.Network.ObjectFactory.InstantiateSpaceObjectByGUID<CarryableObject>(GunDefs.Point.Guid, slot.transform.position + Vector3.up, Quaternion.identity);
            // One frame is run after the gun spawns, before its Blaster is read and its charge
            // emptied.
            Game.Host.Frames(1);
            var blaster = gun.GetComponent<Blaster>();
            blaster.Charge = 0f;
            var socket = module.GetComponentsInChildren<BatteryChargerSocket>().First(s => s.Payload == null);
            Assert.True(socket.CanInsert(gun));
            socket.TryInsertCarryable(gun);
            Game.Host.Wait(GunCharger.ChargeTime.Value / 2f);
            // At half the charge time, the charge should be half the capacity. Precision 0 rounds
            // both sides to whole numbers, so a capacity of 20 expects 10.
            Assert.Equal(blaster.Capacity / 2f, blaster.Charge, 0);
            // The extra half second covers frame timing. The charge must then equal capacity
            // exactly, so charging does not go past it.
            Game.Host.Wait(GunCharger.ChargeTime.Value / 2f + 0.5f);
            Assert.Equal(blaster.Capacity, blaster.Charge);
            // The hover text shows the charge as current/capacity.
            Assert.Contains($"{blaster.Capacity}/{blaster.Capacity}", Game.Do("hover " + gun.name));
        }

        [Fact]
        public void UnlockOnMakesTheStationCraftableAndOffTakesItBack()
        {
            Game.Reset();
            var fabricator = ClientGame.Current.PlayerShip.GetModule<FabricatorModule>();
            Assert.DoesNotContain(GunCharger.BoxGuid, fabricator.Offered());
            Assert.Contains("unlock all ON", Game.Do("/guns unlock on"));
            Assert.Contains(GunCharger.BoxGuid, fabricator.Offered());
            Assert.Contains("unlock all OFF", Game.Do("/guns unlock off"));
            // The next run starts with the station locked again.
            StandInGame.StartRun(null);
            Game.Host.Wait(3f);
            fabricator = ClientGame.Current.PlayerShip.GetModule<FabricatorModule>();
            Assert.DoesNotContain(GunCharger.BoxGuid, fabricator.Offered());
        }

        [Fact]
        public void AMirroredItemDropsFromALootRollThatWouldDropItsSource()
        {
            Game.Reset();
            var area = new GameObject("TestLoot").AddComponent<LootArea>();
            area.Items.Add(StandInGame.ChargeStationBox);
            // Sixty rolls are made, and the test expects both the source box and the mirrored
            // GunCharger box to have come up at least once.
            for (int i = 0; i < 60; i++) area.SpawnLoot();
            Assert.Contains(GunCharger.BoxGuid, area.Spawned);
            Assert.Contains(StandInGame.ChargeStationBox, area.Spawned);
            // Items left at the area's position and the area itself are destroyed here, because
            // Game.Reset only clears Blasters and alloy pickups.
            foreach (var item in Object.FindObjectsOfType<CarryableObject>().Where(c => c.transform.position == area.transform.position)) Object.Destroy(item.gameObject);
            Object.Destroy(area.gameObject);
        }
    }
}
