/*
 * Checks the Void passives the gate grafts onto the passive tree: 31 nodes in three branches, each
 * a ring loop on an outer-ring anchor with a horn chain. It also covers their rows, icons,
 * positions and links, and the attributes and gear affixes they register. The gate extends the
 * process-wide Tree whether it is built before or after install. Live rows carry the TreePower
 * scaling, while Tree.baseMods hold the unscaled values. If the anchor ring differs from what the
 * gate expects, it adds nothing and warns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree;
using PassiveTree.UI;
using UnityEngine;
using Valheiman.Api;
using Xunit;

namespace BeyondUniques.Tests
{
    /// <summary>PoV's tree is process-wide: each test leaves it empty, at full power.</summary>
    [Collection("Started")]
    public sealed class TreeTests(Started world) : IDisposable
    {
        static string Id(string node) => VoidPassives.Prefix + node;
        /// <summary>
        /// Fails unless the Void node has exactly one mod row.
        /// </summary>
        static Mod Row(string node) => Assert.Single(Tree.Nodes[Id(node)].Mods);
        /// <summary>
        /// A fingerprint of every node's id and links plus the baseMods count, compared before and
        /// after a refused install.
        /// </summary>
        static string Shape() => string.Join(";", Tree.Nodes.Values.Select(n => n.Id + ":" + string.Join(",", n.Links))) + Tree.baseMods.Count;

        public void Dispose()
        {
            Tree.Nodes.Clear();
            Tree.baseMods.Clear();
            Plugin.TreePower.Value = 1f;
        }

        /// <summary>
        /// Building with the gate installed logs the count. Each plan becomes a node with one Flat
        /// row of plan.Percent / 100, so 6 gives 0.06. It is sized by Notable, placed in its
        /// anchor's branch, with category "Void Damage", the single topic term "Void", at least one
        /// link and its stat's icon.
        /// </summary>
        [Fact]
        public void TheGateGraftsThirtyOneLinkedVoidNodesOntoAFreshTree()
        {
            using var gate = new VoidGate();
            Assert.Contains("[Info : Beyond Uniques] Added 31 Void passives in three outer-ring loops with horns.", Started.Capture(Tree.Build));
            Assert.Equal(new[] { "{0} increased Void damage %", "Gain {0} of damage as extra Void damage %", "{0} Void resistance penetration %", "+{0} Void damage", "+{0} Time Rot limit" },
                new[] { "increased", "extra", "penetration", "flat", "time-rot-limit" }.Select(k => Attributes.Registered[Id(k)]).Select(a => a.Text + (a.Percent ? " %" : "")));
            Assert.Equal(31, Tree.Nodes.Keys.Count(k => k.StartsWith(VoidPassives.Prefix)));
            foreach (var branch in VoidPassives.Branches)
                foreach (var plan in branch.Ring.Concat(branch.Horn))
                {
                    var node = Tree.Nodes[plan.Id];
                    var mod = Assert.Single(node.Mods);
                    Assert.Equal((VoidPassives.Attribute(plan.Stat), ModForm.Flat, plan.Percent / 100f), (mod.Stat, mod.Form, mod.Value));
                    Assert.Equal((plan.Notable ? NodeSize.Notable : NodeSize.Small, Tree.Nodes[branch.Anchor].Branch, "Void Damage", "Void"),
                        (node.Size, node.Branch, node.Category, Assert.Single(node.TopicTerms)));
                    Assert.NotEmpty(node.Links);
                    Assert.Same(VoidGate.Icons.Get(plan.Stat), TreeWindow.MainIcon(node));
                }
        }

        /// <summary>
        /// Static because Harmony calls Asked as a static prefix. It returns void, so Register
        /// still runs after each id is noted.
        /// </summary>
        static readonly List<string> asked = new();
        static void Asked(CustomAttribute attribute) => asked.Add(attribute.Id);

        [Fact]
        public void RegisterIsRefusedForKnownIdsAndStopsAtTheFirstRefusal()
        {
            using var gate = new VoidGate();
            var spy = new Harmony("tests.tree.register");
            spy.Patch(AccessTools.Method(typeof(Attributes), nameof(Attributes.Register)), prefix: new HarmonyMethod(typeof(TreeTests), nameof(Asked)));
            asked.Clear();
            // The gate has already registered its attributes, so Register fails on the first id,
            // increased, and asks for no other. The spy is unpatched in finally even when the
            // assert fails.
            try { Assert.False(VoidPassives.Register()); }
            finally { spy.UnpatchSelf(); }
            Assert.Equal(new[] { Id("increased") }, asked);
        }

        [Fact]
        public void VoidNodesSitWhereTryExtendPlacesThemAndLinkBothWays()
        {
            using var gate = new VoidGate();
            Tree.Build();
            // 110 × 0.88 outward of c3_5_5 turned by 5°; 183 out and 101 clockwise; c3_1_5 turned by 2°.
            Assert.Equal(new[] { new Vector2(2045.909f, 3560.491f), new Vector2(2153.611f, 3581.149f), new Vector2(-4106.741f, -3.378f) },
                new[] { "hollow.i1", "hollow.i2", "veil.i1" }.Select(n => Tree.Nodes[Id(n)].Pos), (x, y) => Vector2.Distance(x, y) < 0.01f);
            foreach (var b in VoidPassives.Branches)
            {
                // Anchor to entry, the ring a cycle, the horn a chain from ring slot 4.
                var edges = new List<(string, string)> { (b.Anchor, b.Entry.Id) };
                // The index wraps with %, so the last ring node links back to the first.
                for (int i = 0; i < b.Ring.Length; i++) edges.Add((b.Ring[i].Id, b.Ring[(i + 1) % b.Ring.Length].Id));
                var from = b.Ring[4].Id;
                foreach (var node in b.Horn) { edges.Add((from, node.Id)); from = node.Id; }
                // The expected edges, in both directions, must equal the links held by the
                // branch's nodes and anchor, counting only links to Void nodes or the anchor. So
                // every link is two-way and none is extra.
                Assert.Equal(edges.Concat(edges.Select(e => (e.Item2, e.Item1))).OrderBy(e => e), b.Ring.Concat(b.Horn).Select(n => n.Id).Append(b.Anchor)
                    .SelectMany(n => Tree.Nodes[n].Links.Where(l => l.StartsWith(VoidPassives.Prefix) || l == b.Anchor).Select(l => (n, l))).OrderBy(e => e));
            }
        }

        [Fact]
        public void AfterEachSnapshotTheBaseRowsHoldTheUnscaledRows()
        {
            using var gate = new VoidGate();
            // Power 0.5 halves 6% to the live 0.03; after SnapshotBase the base row keeps the
            // unscaled 0.06.
            Plugin.TreePower.Value = 0.5f;
            Tree.Build();
            Assert.Equal(0.03f, Row("hollow.i1").Value, 5);
            Tree.SnapshotBase();
            Assert.Equal(0.06f, Tree.baseMods[Id("hollow.i1")][0].Value, 5);
        }

        [Fact]
        public void ATreeBuiltBeforeInstallIsExtendedAtOnceScaledByTreePower()
        {
            // The tree is built first, so the gate extends it when created. Gravity's 15% × 0.1
            // gives 0.015, and the base rows hold 0.06 and 0.15 without a SnapshotBase call.
            Plugin.TreePower.Value = 0.1f;
            Tree.Build();
            using var gate = new VoidGate();
            Assert.Equal(0.01f, Row("hollow.i1").Value, 5); // 6% × 0.1 stays at 0.01
            Assert.Equal(0.015f, Row("hollow.gravity").Value, 5);
            Assert.Equal(0.06f, Tree.baseMods[Id("hollow.i1")][0].Value, 5);
            Assert.Equal(0.15f, Tree.baseMods[Id("hollow.gravity")][0].Value, 5);
        }

        [Fact]
        public void EachRefusalAddsNothingAndWarnsWhy()
        {
            const string veil = "c3_1_5", moved = "Ring node c3_1_5 no longer matches", overlap = " would overlap an existing node or ID.";
            var cases = new (Action Spoil, string Why)[]
            {
                (() => Tree.Nodes.Remove(veil), "Missing ring node c3_1_5."),
                (() => Tree.Nodes[veil].Size = NodeSize.Small, moved),
                (() => Tree.Nodes[veil].Pos += new Vector2(0f, 13f), moved),
                (() => Tree.Nodes[veil].Links.RemoveAt(0), moved),
                (() => Tree.Nodes.Add("block", new Node { Id = "block", Pos = new Vector2(-4100f, 0f) }), "Void node " + Id("veil.i1") + overlap),
                (() => Tree.Nodes.Add(Id("veil.breaker"), new Node { Id = Id("veil.breaker"), Pos = new Vector2(0f, 9000f) }), "Void node " + Id("veil.breaker") + overlap),
            };
            // Each case builds a fresh tree without the gate, spoils it, then installs and removes
            // a gate. The warning must be logged and Shape must not change. Removing the ring
            // node, changing its size, moving it 13 units or dropping a link counts as a changed
            // ring. A node near veil.i1's spot at (-4106.7, -3.4), or one already holding a Void
            // id, counts as an overlap.
            foreach (var (spoil, why) in cases)
            {
                Tree.Build();
                spoil();
                var tree = Shape();
                Assert.Contains("[Warning : Beyond Uniques] Void nodes were not added: " + why, Started.Capture(() => new VoidGate().Dispose()));
                Assert.Equal(tree, Shape());
                // Empties the tree and resets TreePower so the next case builds afresh.
                Dispose();
            }
        }

        [Fact]
        public void SavedAnchorLinksLeaveOutTheBranchEntry()
        {
            using var gate = new VoidGate();
            Tree.Build();
            // The anchor c3_5_5's saved links name only its tree neighbours, not hollow's entry,
            // while a Void node's saved links still include its Void neighbour.
            Assert.Equal("c2_5_5;c3_4_5;c3_0_5", NodeUpdatePolicy.Links(Tree.Nodes["c3_5_5"]));
            Assert.Contains(Id("hollow.i1"), NodeUpdatePolicy.Links(Tree.Nodes[Id("hollow.i2")]));
        }

        [Fact]
        public void AllocatingAVoidNodeGivesThePlayerItsStat()
        {
            using var gate = new VoidGate();
            Tree.Build();
            var progress = Progress.Current;
            // Allocating hollow.echo gives 0.05 Extra both in Stats and in the player's
            // VoidProfile. The refund in finally undoes the allocation for later tests.
            Assert.True(progress.Allocate(Id("hollow.echo")));
            try
            {
                Assert.Equal(0.05f, Stats.Get(VoidPassives.Attribute(VoidStat.Extra)), 5);
                Assert.Equal(0.05f, VoidProfile.For(world.Player).Extra, 5);
            }
            finally { progress.Refund(Id("hollow.echo")); }
        }

        static IEnumerable<CustomAffix> VoidAffixes => Attributes.CustomAffixes.Where(a => a.Id.StartsWith(VoidPassives.Prefix));

        [Fact]
        public void GearRollsAddTheTwoVoidAffixes()
        {
            using var gate = new VoidGate();
            // As InstallVoid, with the quest add-on loaded.
            Chainloader.PluginInfos["mellarel.beyond"] = new PluginInfo(new BepInPlugin("mellarel.beyond", "Beyond", "1.0"));
            try
            {
                VoidPassives.EnableGearRolls();
                // Each affix prints as id, attribute, prefix or suffix, min..max/step, item tags
                // joined by +, and minimum level.
                Assert.Equal(new[] { "gear-flat flat prefix 3..9/1 weapon 20", "gear-increased increased suffix 0.1..0.2/0.01 weapon+trinket 35" },
                    VoidAffixes.Select(a => $"{a.Id[VoidPassives.Prefix.Length..]} {a.Attribute[VoidPassives.Prefix.Length..]} {(a.Prefix ? "prefix" : "suffix")} {a.Min}..{a.Max}/{a.Step} {string.Join("+", a.ItemTags)} {a.MinLevel}"));
            }
            finally
            {
                // The affixes and the fake plugin entry are removed even on failure, because
                // Attributes and Chainloader are shared by every test.
                Attributes.RemoveAffix(Id("gear-flat"));
                Attributes.RemoveAffix(Id("gear-increased"));
                Chainloader.PluginInfos.Remove("mellarel.beyond");
            }
        }

        [Fact]
        public void RefusedGearRollsLeaveNoVoidAffix()
        {
            using var gate = new VoidGate();
            // taken already holds the gear-increased id, so EnableGearRolls throws and leaves no
            // Void affix besides taken, gear-flat included. Without the affixes.custom feature it
            // throws NotSupportedException and adds nothing, and the feature is put back in
            // finally.
            var taken = new CustomAffix { Id = Id("gear-increased"), Attribute = Id("flat"), Min = 1f, Max = 1f, Weight = 1f, ItemTags = { "weapon" } };
            Assert.True(Attributes.AddAffix(taken));
            try
            {
                Assert.Throws<InvalidOperationException>(VoidPassives.EnableGearRolls);
                Assert.Equal(new[] { taken }, VoidAffixes);
            }
            finally { Attributes.RemoveAffix(taken.Id); }
            Pov.Features.Remove("affixes.custom");
            try { Assert.Throws<NotSupportedException>(VoidPassives.EnableGearRolls); }
            finally { Pov.Features.Add("affixes.custom"); }
            Assert.Empty(VoidAffixes);
        }
    }
}
