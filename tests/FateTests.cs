// Unique Fate rerolls behind the plug-in's gate: the reroll rune on the catalog's uniques, with the
// lines it must leave alone, and PoV's ordinary reroll for every other item.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;
using Xunit;

namespace BeyondUniques.Tests
{
    [Collection("Started")]
    public sealed class FateTests : IDisposable
    {
        readonly Started world;
        /// <summary>
        /// Each test installs UniqueFate under its own Harmony ID and unpatches only that ID in
        /// Dispose, so patches never pile up across tests.
        /// </summary>
        readonly Harmony fate = new("tests.fate");

        public FateTests(Started world)
        {
            this.world = world;
            UniqueFate.Install(fate);
        }

        public void Dispose()
        {
            fate.UnpatchSelf();
            Gear.Strip(world.Player);
        }

        /// <summary>The reroll rune on an item in an inventory of its own.</summary>
        static bool Apply(ItemDrop.ItemData item, float topChance, int seed = 1)
        {
            // The item goes in an inventory of its own, so the rune never touches the player's
            // inventory.
            var inventory = new Inventory();
            inventory.AddItem(item);
            string message = null, error = null;
            // The seeded System.Random makes the rolls repeat. In these tests a topChance of 1
            // puts every rerolled line on its maximum, and 0 spreads the rolls.
            return RuneActions.ApplyCore(RuneActions.Reroll, item, new System.Random(seed), topChance, ref message, ref error, inventory);
        }

        /// <summary>
        /// The first mod of the one affix entry with this id; Single throws when there are no such
        /// entries or several.
        /// </summary>
        static GearEnvelope.RawMod Line(ItemDrop.ItemData item, string id) => GearEnvelope.Of(item).Affixes.Single(a => a.Def == id).Mods[0];

        /// <summary>The unique is not admitted and the rune leaves its envelope as it was.</summary>
        static void Refused(ItemDrop.ItemData item)
        {
            // The stored envelope text is kept so the test can show that a refused rune writes
            // nothing.
            var stored = item.m_customData[GearEnvelope.Key];
            Assert.False(RuneActions.UniqueRolls(item));
            Assert.False(Apply(item, 1));
            Assert.Equal(stored, item.m_customData[GearEnvelope.Key]);
        }

        [Fact]
        public void TheRerollRuneGivesAnEinherjarNewRollsWithinItsRanges()
        {
            var unique = UniqueCatalog.Gravestitch;
            var item = Gear.Wear(world.Player, Gear.Make(unique, (0, 50), (1, 12), (2, 4), (3, 8)));
            Assert.Equal(50f, PovUniqueGear.EquippedRoll(world.Player, unique));
            string message = null, error = null;
            // The item is worn, so the rune works in the player's own inventory.
            Assert.True(RuneActions.ApplyCore(RuneActions.Reroll, item, new System.Random(1), 1f, ref message, ref error, world.Player.GetInventory()));
            Assert.Equal("Rerolled Einherjar.", message);
            for (int i = 0; i < unique.Affixes.Length; i++) Assert.Equal(unique.Affixes[i].Max, Line(item, unique.AffixId(i)).Rolled);
            // In the same frame: PoV's affix cache and the equipped cache were both dropped.
            Assert.Equal(80f, PovUniqueGear.EquippedRoll(world.Player, unique));
        }

        [Fact]
        public void RollsLandOnTheStepGridWithTheirScaledValueAndTheTopStepIsMax()
        {
            var ring = UniqueCatalog.Wayward;
            var item = Gear.Make(ring);
            var radii = new HashSet<float>();
            for (int seed = 0; seed < 20; seed++)
            {
                // A topChance of 0 with 20 seeds, so the rolls spread over each line's range.
                Assert.True(Apply(item, 0, seed));
                for (int i = 0; i < ring.Affixes.Length; i++)
                {
                    var (line, mod) = (ring.Affixes[i], Line(item, ring.AffixId(i)));
                    Assert.InRange(mod.Rolled, line.Min, line.Max);
                    // A roll lies on the grid when Rolled - Min is a whole number of Steps: with a
                    // Min of 2 and a Step of 0.5, a roll of 3.5 leaves a remainder of 0.
                    Assert.Equal(0, Math.IEEERemainder(mod.Rolled - line.Min, line.Step), 3);
                    Assert.Equal(mod.Rolled * (i == 0 ? 0 : (float)line.Scale), mod.Value, 5);
                }
                radii.Add(Line(item, ring.AffixId(4)).Rolled);
            }
            // More than 10 different radii out of 20 seeds shows that the seed really drives the
            // roll.
            Assert.True(radii.Count > 10);
            Assert.True(Apply(item, 1));
            // The top step of the radius line is its maximum, 8.
            Assert.Equal(8f, Line(item, ring.AffixId(4)).Rolled);
        }

        [Fact]
        public void UniqueRollsRefusesAUniqueWhoseOnlyOpenLineIsFixed()
        {
            var pact = UniqueCatalog.Twinwake;
            var item = Gear.Make(pact);
            Assert.True(RuneActions.UniqueRolls(item));
            item.m_customData[ItemSeal.Key] = string.Join(",", new[] { 1, 2, 3 }.Select(pact.AffixId));
            Refused(item);
        }

        [Fact]
        public void LinesThatNoLongerMatchTheCatalogAreLeftAlone()
        {
            var unique = UniqueCatalog.Gravestitch;
            var id = unique.AffixId(1);
            string Lines(ItemDrop.ItemData item) => string.Join(";", GearEnvelope.Of(item).Affixes.Where(a => a.Def == id).SelectMany(a => a.Mods).Select(m => m.Rolled + "/" + m.Value));
            void Check(string name, Action<ItemDrop.ItemData, GearEnvelope, GearEnvelope.Entry> edit)
            {
                var item = Gear.Make(unique, (1, 13), (2, 5));
                var envelope = GearEnvelope.Of(item);
                edit(item, envelope, envelope.Affixes.Find(a => a.Def == id));
                envelope.Write(item);
                var before = Lines(item);
                Assert.True(Apply(item, 1), name);
                // The case name goes with each assertion, so a failure names the edit that broke
                // it.
                Assert.True(before == Lines(item), name);
                Assert.True(Line(item, unique.AffixId(2)).Rolled == 7f, name);
            }
            Check("sealed", (item, _, entry) => item.m_customData[ItemSeal.Key] = entry.Def);
            Check("missing", (_, envelope, entry) => envelope.Affixes.Remove(entry));
            Check("repeated", (_, envelope, entry) => envelope.Affixes.Add(entry));
            Check("revision", (_, _, entry) => entry.Rev = 2);
            Check("tier", (_, _, entry) => entry.Tier = "T1");
            Check("place", (_, _, entry) => entry.Place = AffixPlace.Suffix);
            Check("target", (_, _, entry) => entry.Target = "weapon");
            Check("mod count", (_, _, entry) => entry.Mods.Add(entry.Mods[0]));
            Check("stat", (_, _, entry) => entry.Mods[0].Stat++);
            Check("subjects", (_, _, entry) => entry.Mods[0].Overs = Array.Empty<int>());
            // 13.5 misses the step grid, 19 lies outside the range, and a Value of .5 no longer
            // equals Rolled times the scale.
            Check("off the grid", (_, _, entry) => (entry.Mods[0].Rolled, entry.Mods[0].Value) = (13.5f, .135f));
            Check("out of range", (_, _, entry) => (entry.Mods[0].Rolled, entry.Mods[0].Value) = (19f, .19f));
            Check("value", (_, _, entry) => entry.Mods[0].Value = .5f);
            var definition = LootCatalog.Find(id);
            // The shared catalog definition is changed, so the line no longer matches how it was
            // rolled; the finally restores it for the tests that follow.
            definition.Scaled = true;
            try { Check("definition", (_, _, _) => { }); }
            finally { definition.Scaled = false; }
        }

        [Fact]
        public void AnEnvelopeThatDoesNotReEncodeToItsStoredTextIsLeftAlone()
        {
            var item = Gear.Make(UniqueCatalog.Gravestitch);
            // Adding a space after the colon keeps the JSON's meaning but changes its text; the
            // envelope no longer re-encodes to what is stored, so the unique is refused.
            item.m_customData[GearEnvelope.Key] = item.m_customData[GearEnvelope.Key].Replace("\"v\":1", "\"v\": 1");
            Refused(item);
        }

        [Fact]
        public void WaywardsRadiusUnderTheOldSlotRerollsInTheOldRangeAndBothIdsAreRefused()
        {
            var ring = UniqueCatalog.Wayward;
            // The radius line exists under its current id and under its old slot id.
            string current = ring.AffixId(4), old = ring.AffixSlotId(4);
            var item = Gear.Make(ring, (4, 2f));
            var envelope = GearEnvelope.Of(item);
            envelope.Affixes.Find(a => a.Def == current).Def = old;
            envelope.Write(item);
            // A top reroll under the old id gives 10, the maximum of the old range, not the 8 of
            // the current one.
            Assert.True(Apply(item, 1));
            Assert.Equal(10f, Line(item, old).Rolled);

            item = Gear.Make(ring, (4, 2f));
            envelope = GearEnvelope.Of(item);
            var copy = GearEnvelope.Of(item).Affixes.Find(a => a.Def == current);
            copy.Def = old;
            envelope.Affixes.Add(copy);
            envelope.Write(item);
            // With the line present under both ids, neither moves: both stay at 2.
            Assert.True(Apply(item, 1));
            Assert.Equal((2f, 2f), (Line(item, current).Rolled, Line(item, old).Rolled));
        }

        [Fact]
        public void ItemsOutsideTheCatalogTakePovsOrdinaryReroll()
        {
            // PoV's own unique (the unique's path) and an ordinary item.
            var prefab = GameObject.Prefab("PT_TestUnique");
            // Registers the test prefab as one of PoV's own uniques; the loop then runs once for
            // it and once for an item without a drop prefab.
            UniqueGear.defs.Add(prefab.name, new UniqueGear.Def { Id = prefab.name });
            try
            {
                foreach (var drop in new[] { prefab, null })
                {
                    var item = new ItemDrop.ItemData { m_dropPrefab = drop };
                    var line = new GearEnvelope.RawMod { Stat = (int)StatId.MaxHealthFlat, Rolled = 5, Value = 5 };
                    // A single pt.life line, rolled 5 flat health.
                    new GearEnvelope { Affixes = { new GearEnvelope.Entry { Def = "pt.life", Rev = 1, Tier = "T1", Target = "character", Mods = { line } } } }.Write(item);
                    Assert.True(Apply(item, 1));
                    // Both reroll through PoV's own table to 30, not through the catalog.
                    Assert.Equal(30f, Line(item, "pt.life").Value);
                }
            }
            finally
            {
                // Removes the registration and the prefab even after a failure, so later tests do
                // not see them.
                UniqueGear.defs.Remove(prefab.name);
                UnityEngine.Object.Destroy(prefab);
            }
        }
    }
}
