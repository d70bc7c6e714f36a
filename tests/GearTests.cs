/*
 * Tests how the uniques register with PoV: affixes, unique definitions, rarity, icons and loot
 * entries, and how a refused Register throws and rolls back what it added. Unregistered copies
 * PoV's icons, unique definitions, affixes and loot entries, takes the uniques out of each and
 * runs the test body. It then rebuilds every collection from its copy, so later tests in the
 * shared world find the registration intact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using Valheiman.Api;
using Xunit;

namespace BeyondUniques.Tests
{
    [Collection("Started")]
    public sealed class GearTests(Started world)
    {
        [Fact]
        public void StartRegistersTheUniquesWithPovAndTheWorldGivesTheirPrefabsIcons()
        {
            // Wayward's old slot id for its radius line stays registered, so older items still
            // resolve.
            Assert.NotNull(LootCatalog.Find(UniqueCatalog.Wayward.AffixSlotId(4)));
            foreach (var unique in UniqueCatalog.All)
            {
                for (int i = 0; i < unique.Affixes.Length; i++) Assert.NotNull(LootCatalog.Find(unique.AffixId(i)));
                var def = UniqueGear.Find(unique.Prefab);
                // Each unique is registered under its prefab with the tier id "U-" followed by its
                // key.
                Assert.Equal((unique.Prefab, "U-" + unique.Key), (def.Id, def.TierId));
                Assert.Equal(ItemRarity.Unique, Rarity.Of(unique.Prefab));
                var icon = ZNetScene.instance.GetPrefab(unique.Prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons.Single();
                Assert.Equal(64, icon.texture.width);
            }
            var loot = Loot.Entries.Where(e => e.Item.StartsWith("BeyondUniques_")).ToList();
            // Every unique except the Void Crown has one loot entry, at weight 5 with its Level as
            // minimum level; the sequences are compared in catalog order.
            Assert.Equal(UniqueCatalog.All.Where(u => u != UniqueCatalog.VoidCrown).Select(u => (u.Prefab, 5f, u.Level, LootCategory.UniqueGear)),
                loot.Select(e => (e.Item, e.Weight, e.MinLevel, e.Category)));
            var chest = ZNetScene.instance.GetPrefab(UniqueCatalog.Hollowheart.Prefab).GetComponent<ItemDrop>().m_itemData.m_shared;
            // The Hollowheart chest carries a single damage modifier, for pierce.
            Assert.Equal(new[] { HitData.DamageType.Pierce }, chest.m_damageModifiers.Select(m => m.m_type));
        }

        [Fact]
        public void RegisteringAPrefabPovAlreadyHasIsRefused()
        {
            // Calling Register again while the uniques are still registered throws, and the
            // message names a prefab PoV already has.
            var error = Assert.Throws<InvalidOperationException>(() => PovUniqueGear.Register(new Harmony("tests.register")));
            Assert.Equal("Prefab already belongs to another registration: " + UniqueCatalog.Twinwake.Prefab, error.Message);
        }

        [Fact]
        public void ADuplicateAffixIdIsRefusedBeforeAnythingIsAdded()
        {
            Unregistered(() =>
            {
                var taken = UniqueCatalog.Gravestitch.AffixId(2);
                // An affix with a taken id is added first, so Register must throw before any
                // unique definition is added; the Twinwake lookup that follows checks this.
                LootCatalog.AddAffix(new LootCatalog.AffixDef { Id = taken });
                var error = Assert.Throws<InvalidOperationException>(() => PovUniqueGear.Register(new Harmony("tests.register")));
                Assert.Equal("Duplicate affix: " + taken, error.Message);
                Assert.Null(UniqueGear.Find(UniqueCatalog.Twinwake.Prefab));
            });
        }

        [Fact]
        public void ARefusedLootEntryRemovesTheEntriesAlreadyAdded()
        {
            Unregistered(() =>
            {
                // Hollowheart's entry is added ahead of time, so PoV refuses it during Register.
                // Afterwards only that entry remains, which shows the entries Register had added
                // were taken back out; the Harmony ID is unpatched in the finally.
                Assert.True(Loot.AddItem(new LootItem { Item = UniqueCatalog.Hollowheart.Prefab }));
                var harmony = new Harmony("tests.register");
                try
                {
                    var error = Assert.Throws<InvalidOperationException>(() => PovUniqueGear.Register(harmony));
                    Assert.Equal("PoV refused the loot table entry for Niflhel.", error.Message);
                    Assert.Equal(new[] { UniqueCatalog.Hollowheart.Prefab }, Loot.Entries.Select(e => e.Item).Where(i => i.StartsWith("BeyondUniques_")));
                }
                finally { harmony.UnpatchSelf(); }
            });
        }

        /// <summary>Runs the body with PoV and the plug-in as they were before the uniques were
        /// registered, then puts the registration back.</summary>
        static void Unregistered(Action body)
        {
            // Reads PoV's non-public static icon table through reflection, so it can be copied and
            // restored.
            var icons = (Dictionary<string, UnityEngine.Sprite>)typeof(PovUniqueGear).GetField("Icons", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var savedIcons = new Dictionary<string, UnityEngine.Sprite>(icons);
            var savedDefs = new Dictionary<string, UniqueGear.Def>(UniqueGear.defs);
            var savedAffixes = new Dictionary<string, LootCatalog.AffixDef>(LootCatalog.Affixes);
            var savedLoot = Loot.Entries.ToList();
            foreach (var unique in UniqueCatalog.All)
            {
                icons.Remove(unique.Prefab);
                UniqueGear.defs.Remove(unique.Prefab);
                Loot.RemoveItem(unique.Prefab);
                foreach (var id in savedAffixes.Keys.Where(k => k.StartsWith("mellarel.uniques."))) LootCatalog.Affixes.Remove(id);
            }
            try { body(); }
            finally
            {
                // Each collection is cleared and refilled rather than replaced, so code still
                // holding these same objects sees the restored contents; loot entries are removed
                // one by one and then re-added in their saved order.
                icons.Clear(); foreach (var pair in savedIcons) icons.Add(pair.Key, pair.Value);
                UniqueGear.defs.Clear(); foreach (var pair in savedDefs) UniqueGear.defs.Add(pair.Key, pair.Value);
                LootCatalog.Affixes.Clear(); foreach (var pair in savedAffixes) LootCatalog.Affixes.Add(pair.Key, pair.Value);
                foreach (var entry in Loot.Entries.ToList()) Loot.RemoveItem(entry.Item);
                foreach (var entry in savedLoot) Loot.AddItem(entry);
            }
        }
    }
}
