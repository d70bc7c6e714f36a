using System;
using System.Linq;
using UnityEngine;
using Valheiman.Api;
using Xunit;

namespace BeyondUniques.Tests
{
    [Collection("Started")]
    public sealed class OuroborosTests : IDisposable
    {
        readonly Player player;
        readonly ItemDrop.ItemData bow, staff;

        public OuroborosTests(Started world)
        {
            player = world.Player;
            // xUnit builds a new instance per test, so the bolt prefab is added only if an earlier
            // instance has not registered it.
            if (ZNetScene.instance.GetPrefab("tests_bolt") == null)
            {
                var bolt = GameObject.Prefab("tests_bolt");
                bolt.AddComponent<ZNetView>();
                bolt.AddComponent<Projectile>().m_damage.m_fire = 10f;
                ZNetScene.instance.AddPrefab(bolt);
            }
            bow = Gear.Make("Bow");
            staff = new ItemDrop.ItemData();
            staff.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            staff.m_shared.m_skillType = Skills.SkillType.ElementalMagic;
            staff.m_shared.m_damages.m_fire = 10f;
            // A two-handed elemental magic weapon whose projectile attack fires the bolt, letting
            // a direct cast be compared with a bolt set up by hand.
            staff.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = ZNetScene.instance.GetPrefab("tests_bolt") };
        }

        public void Dispose()
        {
            foreach (var projectile in UnityEngine.Object.FindObjectsOfType<Projectile>()) ZNetScene.instance.Destroy(projectile.gameObject);
            Gear.Strip(player);
            player.transform.position = Vector3.zero;
        }

        ItemDrop.ItemData WearRing(float duration = 15f, float radius = 3f)
            => Gear.Wear(player, Gear.Make(UniqueCatalog.Wayward, (0, duration), (4, radius)));

        /// <summary>Equips the weapon (with arrows for a bow) and attacks; returns the projectile made.</summary>
        Projectile Fire(ItemDrop.ItemData weapon)
        {
            // Projectiles that already exist are taken out of the result, so Single fails unless
            // the attack made exactly one new projectile.
            var before = UnityEngine.Object.FindObjectsOfType<Projectile>();
            if (weapon == bow && player.GetInventory().GetAmmoItem("$ammo_arrows") == null)
            {
                var arrows = Gear.Make("ArrowWood");
                arrows.m_stack = 20;
                player.GetInventory().AddItem(arrows);
            }
            player.GetInventory().AddItem(weapon);
            player.EquipItem(weapon);
            Assert.True(player.StartAttack(null, false));
            return UnityEngine.Object.FindObjectsOfType<Projectile>().Except(before).Single();
        }

        /// <summary>
        /// Drops the height, so distances are measured in the horizontal plane only.
        /// </summary>
        static Vector2 Flat(Vector3 v) => new(v.x, v.z);

        [Fact]
        public void AnArrowFromTheWearerCirclesItAtTheRolledRadiusUntilItsTimeRunsOut()
        {
            WearRing();
            var arrow = Fire(bow);
            // An orbiting arrow gets the rolled 15 s as ttl, with gravity and drag zeroed.
            Assert.Equal((15f, 0f, 0f), (arrow.m_ttl, arrow.m_gravity, arrow.m_drag));
            Frame.Run(20);
            var first = arrow.transform.position;
            Frame.Run(5);
            var second = arrow.transform.position;
            Assert.Equal(3f, Flat(first - player.transform.position).magnitude, 3);
            Assert.Equal(3f, Flat(second - player.transform.position).magnitude, 3);
            // The arrow holds a fixed height of 1.15 while it circles.
            Assert.Equal(1.15f, second.y, 3);
            var turned = Vector2.Distance(Flat(first), Flat(second));
            // Five frames are the 0.1 s between the samples. The straight line between two points
            // on a circle of radius 3 is 2·r·sin(θ/2), where θ is the turn rate at radius 3 times
            // 0.1.
            Assert.Equal(2f * 3f * MathF.Sin(OrbitRules.RadiansPerSecond(3f) * 0.1f / 2f), turned, 3);
            Frame.RunFor(15f);
            // Unity's null check is false once the arrow's GameObject is destroyed.
            Assert.False(arrow);
        }

        [Fact]
        public void RadiusIsClampedDefaultedAndSlowsTheTurnBeyondTwo()
        {
            // 0.5 rises to the minimum 1.6, 12 falls to the maximum 8, and NaN or infinity fall
            // back to 2.
            Assert.Equal((1.6f, 8f, 2f, 2f, 3f), (OrbitRules.Radius(0.5f), OrbitRules.Radius(12f), OrbitRules.Radius(float.NaN), OrbitRules.Radius(float.PositiveInfinity), OrbitRules.Radius(3f)));
            // The turn rate is 4 rad/s up to radius 2 and slows to 2 at radius 4.
            Assert.Equal((4f, 4f, 2f), (OrbitRules.RadiansPerSecond(1.6f), OrbitRules.RadiansPerSecond(2f), OrbitRules.RadiansPerSecond(4f)));
            var ring = WearRing(12f, 5f);
            var envelope = PassiveTree.Loot.GearEnvelope.Of(ring);
            var radius = envelope.Affixes.Single(e => e.Def == UniqueCatalog.Wayward.AffixId(4));
            // Retags the radius line with its slot id and rolls 9; both caches must be invalidated
            // before EquippedOrbit reads it again, giving the clamped 8.
            radius.Def = UniqueCatalog.Wayward.AffixSlotId(4);
            radius.Mods[0].Rolled = 9f;
            envelope.Write(ring);
            PassiveTree.Loot.ItemAffixes.Invalidate(ring);
            PovUniqueGear.InvalidateEquipped(UniqueCatalog.Wayward);
            Assert.Equal((12f, 8f), PovUniqueGear.EquippedOrbit(player));
            // With no radius line, the radius falls back to 2 while the duration stays 12.
            envelope.Affixes.Remove(radius);
            envelope.Write(ring);
            PassiveTree.Loot.ItemAffixes.Invalidate(ring);
            PovUniqueGear.InvalidateEquipped(UniqueCatalog.Wayward);
            Assert.Equal((12f, 2f), PovUniqueGear.EquippedOrbit(player));
        }

        [Fact]
        public void MagicOrbitsOnlyFromADirectCast()
        {
            WearRing();
            Assert.Equal(15f, Fire(staff).m_ttl);
            var stray = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("tests_bolt"), Vector3.zero, Quaternion.identity).GetComponent<Projectile>();
            // A bolt set up by hand with no ammo keeps its prefab ttl of 4, unlike the cast one.
            stray.Setup(player, Vector3.forward, -1f, new HitData { m_damage = { m_fire = 10f } }, staff, null);
            Assert.Equal(4f, stray.m_ttl);
        }

        [Fact]
        public void ArrowsWithoutAmmoOrWithAreaOrBouncingProjectilesDoNotOrbit()
        {
            WearRing();
            var arrow = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("bow_projectile"), Vector3.zero, Quaternion.identity).GetComponent<Projectile>();
            // Each of the three setups keeps ttl 4: no ammo, a nonzero area, and bouncing.
            arrow.Setup(player, Vector3.forward, -1f, new HitData(), bow, null);
            Assert.Equal(4f, arrow.m_ttl);
            arrow.m_aoe = 2f;
            arrow.Setup(player, Vector3.forward, -1f, new HitData(), bow, bow);
            Assert.Equal(4f, arrow.m_ttl);
            arrow.m_aoe = 0f;
            arrow.m_bounce = true;
            arrow.Setup(player, Vector3.forward, -1f, new HitData(), bow, bow);
            Assert.Equal(4f, arrow.m_ttl);
        }

        [Fact]
        public void TheOrbitEndsWhenTheRingComesOffOrTheOwnerLeapsAway()
        {
            var ring = WearRing();
            var first = Fire(bow);
            // Emptying the ring cell ends the orbit by the next frame; refilling it lets the next
            // shot orbit again.
            Equipment.Put(player, "ring.left", null);
            Frame.Run();
            Assert.False(first);
            Equipment.Put(player, "ring.left", ring);
            Frame.Run();
            var second = Fire(bow);
            Assert.Equal(15f, second.m_ttl);
            Frame.Run();
            // Moving the owner 9 units, well past the radius of 3, ends the orbit.
            player.transform.position += new Vector3(9f, 0f, 0f);
            Frame.Run();
            Assert.False(second);
        }

        [Fact]
        public void AnOrbitingArrowStillHitsWhatItMeets()
        {
            WearRing();
            var arrow = Fire(bow);
            Frame.Run(20);
            // The boar stands one unit under the arrow's current point on the circle. The next
            // frame's hit takes 44 health and destroys the arrow.
            var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), arrow.transform.position + new Vector3(0f, -1f, 0f), Quaternion.identity).GetComponent<Character>();
            boar.SetMaxHealth(1000f);
            boar.SetHealth(1000f);
            try
            {
                Frame.Run();
                Assert.Equal(956f, boar.GetHealth());
                Assert.False(arrow);
            }
            finally { if (boar) ZNetScene.instance.Destroy(boar.gameObject); }
        }

        [Fact]
        public void AThirteenthOrbitRetiresTheOldest()
        {
            WearRing();
            var shots = Enumerable.Range(0, 13).Select(_ => Fire(bow)).ToList();
            // Twelve orbits can exist at once; the thirteenth shot destroys the first.
            Assert.False(shots[0]);
            Assert.All(shots.Skip(1), shot => Assert.True(shot));
        }

        [Fact]
        public void ARingCountsOnlyInAnOpenCellWithNoQueuedEquip()
        {
            var ring = WearRing();
            // While the equip is still queued, the ring does not count, so the arrow keeps the
            // default 4.
            player.QueueEquipAction(ring);
            Frame.Run();
            Assert.Equal(4f, Fire(bow).m_ttl);
            Frame.RunFor(0.6f);
            // A closed cell, and then cells switched off with the cell open, each keep the ring
            // from counting.
            Equipment.SetOpen(player, "ring.left", false);
            Frame.Run();
            Assert.Equal(4f, Fire(bow).m_ttl);
            Equipment.SetOpen(player, "ring.left", true);
            Equipment.On = false;
            Frame.Run();
            Assert.Equal(4f, Fire(bow).m_ttl);
        }
    }
}
