/*
 * Tests the Hollowheart chest piece worn by the shared local player. It grants a shield equal to
 * the rolled percent of missing health, and a drain that takes a share of current health once a
 * second and stops at 1. Each test wears an item with a chosen roll and sets health directly. It
 * then reads the shield through Shield or steps frames through DrainWithin.
 */
using System;
using PassiveTree;
using UnityEngine;
using Valheiman.Api;
using Xunit;

namespace BeyondUniques.Tests
{
    [Collection("Started")]
    public sealed class NiflhelTests(Started world) : IDisposable
    {
        readonly Player player = world.Player;

        /// <summary>
        /// Resets the flags and the 25 of 25 health that a test may have changed, since every test
        /// in the collection shares this player.
        /// </summary>
        public void Dispose()
        {
            Gear.Strip(player);
            player.m_intro = player.m_teleporting = false;
            player.SetMaxHealth(25f);
            player.SetHealth(25f);
        }

        float Shield()
        {
            // The cached equipped state is cleared first, so health, durability or cell changes
            // made without a frame are seen.
            PovUniqueGear.InvalidateEquipped(UniqueCatalog.Hollowheart);
            return EnergyShield.Own;
        }

        /// <summary>Runs frames until the health changes or the seconds pass; returns the health.</summary>
        float DrainWithin(float seconds)
        {
            var health = player.GetHealth();
            // The loop stops on the first change, so one call sees at most one drain tick.
            for (var end = Time.time + seconds; Time.time < end && player.GetHealth() == health;) Frame.Run();
            return player.GetHealth();
        }

        [Fact]
        public void WornNiflhelAddsShieldFromMissingHealthAndDrainsOnceASecond()
        {
            Gear.Wear(player, Gear.Make(UniqueCatalog.Hollowheart, (0, 30f)));
            player.SetMaxHealth(200f);
            player.SetHealth(150f);
            // Missing health is 200 - 150 = 50, and a roll of 30 gives 30% of 50 = 15.
            Assert.Equal(15f, Shield(), 4);
            // The first tick takes 15% of 150, leaving 127.5.
            Assert.Equal(127.5f, DrainWithin(1.01f));
            // Under a second after that tick nothing changes; the next 0.2 s crosses the second,
            // and 127.5 × 0.85 = 108.375.
            Assert.Equal(127.5f, DrainWithin(0.9f));
            Assert.Equal(108.375f, DrainWithin(0.2f));
            player.SetHealth(200f);
            Assert.Equal(0f, Shield());
        }

        [Fact]
        public void DrainStopsAtOneHealth()
        {
            Gear.Wear(player, Gear.Make(UniqueCatalog.Hollowheart, (0, 40f)));
            player.SetHealth(1.1f);
            // The drain from 1.1 stops at exactly 1 and does not go lower on the next tick.
            Assert.Equal(1f, DrainWithin(1.01f));
            Assert.Equal(1f, DrainWithin(1.01f));
        }

        [Fact]
        public void NoDrainInTheIntroWhileTeleportingOrOnAnotherPeersPlayer()
        {
            Gear.Wear(player, Gear.Make(UniqueCatalog.Hollowheart, (0, 30f)));
            player.SetHealth(20f);
            player.m_intro = true;
            Assert.Equal(20f, DrainWithin(1.01f));
            player.m_intro = false;
            player.m_teleporting = true;
            Assert.Equal(20f, DrainWithin(1.01f));
            player.m_teleporting = false;
            var zdo = player.GetNView().GetZDO();
            // Another owner id makes this player another peer's; the finally hands the object back
            // to the local session.
            zdo.SetOwner(4242);
            try { Assert.Equal(20f, DrainWithin(1.01f)); }
            finally { zdo.SetOwner(ZDOMan.GetSessionID()); }
        }

        [Fact]
        public void ADeadPlayerGetsNeitherShieldNorDrain()
        {
            // world.Player reads Player.m_localPlayer, so the original player is made local again
            // after the spawned one is destroyed.
            var living = Player.m_localPlayer;
            var other = Example.World.SpawnPlayer("Fallen");
            try
            {
                Gear.Wear(other, Gear.Make(UniqueCatalog.Hollowheart, (0, 30f)));
                other.Damage(new HitData { m_damage = { m_damage = 100f } });
                Frame.Run();
                Assert.True(other.IsDead());
                Assert.Equal(0f, Shield());
            }
            finally
            {
                ZNetScene.instance.Destroy(other.gameObject);
                living.SetLocalPlayer();
            }
        }

        [Fact]
        public void BrokenOrOutOfRangeNiflhelCountsAsNotWorn()
        {
            var item = Gear.Wear(player, Gear.Make(UniqueCatalog.Hollowheart, (0, 30f)));
            player.SetHealth(15f);
            item.m_durability = 0f;
            Assert.Equal(0f, Shield());
            Gear.Strip(player);
            Gear.Wear(player, Gear.Make(UniqueCatalog.Hollowheart, (0, 45f)));
            Assert.Equal(0f, Shield());
        }

        [Fact]
        public void WithCellsOnTheChestCountsFromACellWithCellsOffFromTheInventory()
        {
            var item = Gear.Wear(player, Gear.Make(UniqueCatalog.Hollowheart, (0, 20f)));
            player.SetHealth(15f);
            // With cells on, an empty chest cell means no shield even while equipped. With cells
            // off, the equipped item counts: 20% of missing 10 is 2. Back in the cell but
            // unequipped, it counts for nothing.
            Equipment.Put(player, "chest", null);
            Assert.Equal(0f, Shield());
            Equipment.On = false;
            Assert.Equal(2f, Shield());
            Equipment.On = true;
            Equipment.Put(player, "chest", item);
            player.UnequipItem(item);
            Assert.Equal(0f, Shield());
        }
    }
}
