/*
 * Grafts the Void branches onto the passive tree's node graph through reflection and keeps them
 * consistent across rebuilds. The constructor resolves the tree's fields and methods and throws if
 * any is missing or has another type. Install then patches Build, SnapshotBase, the window's icon
 * lookup and the saved-links policy, and extends at once if the graph is already built. TryExtend
 * places every planned node around its ring anchor and checks for overlap. Only after the whole
 * plan passes does it add nodes, base rows and two-way links, and any failure undoes what it
 * added. Unscaled rows are kept so they can be written back over the base cache after each
 * snapshot, and the static active instance lets the static hooks reach the bridge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Valheiman.Api;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BeyondUniques
{
    internal enum VoidStat { Increased, Extra, Penetration, Flat, Limit }

    internal sealed class VoidTreeBridge
    {
        private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Static so the static hooks can reach the installed bridge. Reset sets it to null, which
        /// turns every hook into a no-op.
        /// </summary>
        private static VoidTreeBridge active;
        /// <summary>
        /// Per-thread flag that is true while Build runs on an empty graph. ExtendTree consumes it
        /// so nodes are added once per fresh build.
        /// </summary>
        [ThreadStatic] private static bool building;

        private readonly ManualLogSource log;
        private readonly VoidIcons icons;
        /// <summary>
        /// Node plans keyed by Id. ReplaceIcon uses them to recognise Void nodes.
        /// </summary>
        private readonly Dictionary<string, VoidPassives.Node> defs = VoidPassives.Nodes().ToDictionary(
            node => node.Id, StringComparer.Ordinal);
        /// <summary>
        /// Maps each ring anchor's Id to the Id of its branch's entry node, for
        /// PreserveStockIdentity.
        /// </summary>
        private readonly Dictionary<string, string> entries = VoidPassives.Branches.ToDictionary(
            branch => branch.Anchor, branch => branch.Entry.Id, StringComparer.Ordinal);
        /// <summary>
        /// One-element arrays of unscaled mods for each added node. They are replaced only after an
        /// extension succeeds, so a failed attempt keeps the previous set.
        /// </summary>
        private readonly Dictionary<string, Array> unscaledRows = new(StringComparer.Ordinal);
        private readonly FieldInfo id, name, icon, size, branch, position, category, mods, links, topics;
        private readonly MethodInfo parseRow;
        private readonly MethodInfo build, snapshot, mainIcon, savedLinks;
        private readonly Type nodeType, modType;
        private readonly IDictionary graph, baseRows;
        private readonly ConfigEntry<float> treePower;
        /// <summary>
        /// Values of the size enum, parsed from the field's own type because that type is reached
        /// only by reflection.
        /// </summary>
        private readonly object small, notable, travel;
        internal static bool Ready { get; private set; }

        internal VoidTreeBridge(Assembly pov, ManualLogSource log, VoidIcons icons)
        {
            this.log = log;
            this.icons = icons;
            Type tree = pov.GetType("PassiveTree.Tree", true), window = pov.GetType("PassiveTree.UI.TreeWindow", true), policy = pov.GetType("PassiveTree.NodeUpdatePolicy", true);
            nodeType = pov.GetType("PassiveTree.Node", true);
            modType = pov.GetType("PassiveTree.Mod", true);
            Type plugin = pov.GetType("PassiveTree.Plugin", true);
            id = RequireField(nodeType, "Id");
            name = RequireField(nodeType, "Name");
            icon = RequireField(nodeType, "Icon");
            size = RequireField(nodeType, "Size");
            branch = RequireField(nodeType, "Branch");
            position = RequireField(nodeType, "Pos");
            category = RequireField(nodeType, "Category");
            mods = RequireField(nodeType, "Mods");
            links = RequireField(nodeType, "Links");
            topics = RequireField(nodeType, "TopicTerms");
            small = Enum.Parse(size.FieldType, "Small");
            notable = Enum.Parse(size.FieldType, "Notable");
            travel = Enum.Parse(size.FieldType, "Travel");
            // The bridge holds the tree's live static dictionaries, so later adds and removes
            // change the tree directly.
            graph = (IDictionary)RequireField(tree, "Nodes").GetValue(null);
            baseRows = (IDictionary)RequireField(tree, "baseMods").GetValue(null);
            treePower = (ConfigEntry<float>)RequireField(plugin, "TreePower").GetValue(null);
            build = Require(tree, "Build", typeof(void));
            snapshot = Require(tree, "SnapshotBase", typeof(void));
            mainIcon = Require(window, "MainIcon", typeof(Sprite), nodeType);
            savedLinks = Require(policy, "Links", typeof(string), nodeType);
            // Parse's last two parameters are by-reference, so their types are given as by-ref to
            // match the signature exactly.
            parseRow = Require(typeof(Attributes), "Parse", typeof(bool), typeof(AttributeRow), modType.MakeByRefType(), typeof(string).MakeByRefType());
            // Id, Position and Links cast these values directly, so a different field type fails
            // here instead of at a later cast.
            if (id.FieldType != typeof(string) || position.FieldType != typeof(Vector2) ||
                links.FieldType != typeof(List<string>) || topics.FieldType != typeof(List<string>))
                throw new InvalidOperationException("This main-tree shape is not supported.");
        }

        internal void Install(Harmony harmony)
        {
            active = this;
            harmony.Patch(build, prefix: Hook("StartBuild"), finalizer: Hook("FinishBuild"));
            harmony.Patch(snapshot, prefix: Hook("ExtendTree"), postfix: Hook("PreserveBaseRows"));
            harmony.Patch(mainIcon, postfix: Hook("ReplaceIcon"));
            harmony.Patch(savedLinks, postfix: Hook("PreserveStockIdentity"));
            // PoV may have built before our Awake subscription. In that case
            // SnapshotBase already ran and this is the only bridge call.
            if (graph.Count != 0) TryExtend(treePower.Value, appendBaseRows: true);
        }

        /// <summary>
        /// After this, every hook returns without effect until another bridge installs.
        /// </summary>
        internal static void Reset()
        {
            Ready = false;
            active = null;
        }

        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(VoidTreeBridge), name);
        }

        private static FieldInfo RequireField(Type owner, string field)
        {
            return owner.GetField(field, Declared) ?? throw new MissingFieldException(owner.FullName, field);
        }

        internal static MethodInfo Require(Type owner, string method, Type result, params Type[] args)
        {
            // DeclaredOnly plus exact parameter types means inherited members and other overloads
            // never match. A different return type also throws.
            MethodInfo info = owner.GetMethod(method, Declared, null, args, null);
            if (info == null || info.ReturnType != result) throw new MissingMethodException(owner.FullName, method);
            return info;
        }

        /// <summary>
        /// The outer value is saved so FinishBuild can restore it for nested or failing builds.
        /// With no active bridge, the lifted comparison null == 0 is false, so building stays
        /// false.
        /// </summary>
        private static void StartBuild(out bool __state)
        {
            __state = building;
            building = active?.graph.Count == 0;
        }

        private static void FinishBuild(bool __state)
        {
            building = __state;
        }

        /// <summary>
        /// Runs before SnapshotBase, so the snapshot itself captures the new nodes' rows; that is
        /// why base rows are not appended here. Power 1 leaves every row at its raw value.
        /// </summary>
        private static void ExtendTree()
        {
            if (!building) return;
            // Cleared first, so another snapshot within the same build does not add the nodes
            // twice.
            building = false;
            Ready = false;
            active?.TryExtend(1f, appendBaseRows: false);
        }

        // Core recalculates node effects from this cache after a change.
        // Appending the already scaled row would make the same state scale twice.
        private static void PreserveBaseRows()
        {
            VoidTreeBridge bridge = active;
            // Writes back only after a successful extension; otherwise the snapshot's cache is
            // left as it is.
            if (bridge == null || !Ready) return;
            foreach (KeyValuePair<string, Array> row in bridge.unscaledRows)
                bridge.baseRows[row.Key] = row.Value;
        }

        private void TryExtend(float power, bool appendBaseRows)
        {
            // Nodes and links are collected first and committed only after every placement passes,
            // so a failed check leaves the graph untouched.
            List<(VoidPassives.Node Plan, object Node, Array Raw)> pending = new();
            List<(object, object)> links = new();
            try
            {
                foreach (VoidPassives.Branch branchPlan in VoidPassives.Branches)
                {
                    // The non-generic indexer yields null for a missing key, which becomes an
                    // error here.
                    object anchor = graph[branchPlan.Anchor] ?? throw new InvalidOperationException(
                        "Missing ring node " + branchPlan.Anchor + ".");
                    Vector2 center = Position(anchor);
                    // The anchor must still be a Travel node within 12 units of the planned spot
                    // and have at least three links; otherwise the whole extension stops.
                    if (!travel.Equals(size.GetValue(anchor)) ||
                        Vector2.Distance(center, new Vector2(branchPlan.X, branchPlan.Y)) > 12f ||
                        Links(anchor).Count < 3)
                        throw new InvalidOperationException("Ring node " + branchPlan.Anchor + " no longer matches the reviewed layout.");
                    // Direction is the anchor's angle from the origin plus the branch turn. The
                    // radial axis is 0.88 units long, and the tangent is that axis rotated 90
                    // degrees counterclockwise. Worked case: an anchor at (100, 0) with turn 0 and
                    // a node at Outward 100, Sideways 0 lands at (188, 0).
                    float angle = Mathf.Atan2(center.y, center.x) + branchPlan.TurnDegrees * Mathf.Deg2Rad;
                    Vector2 radial = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.88f;
                    Vector2 tangent = new Vector2(-radial.y, radial.x);
                    object Place(VoidPassives.Node node)
                    {
                        return Prepare(node, anchor, center + radial * node.Outward + tangent * node.Sideways, power, appendBaseRows, pending);
                    }

                    // The entry node fills slot 0 of the loop, so Ring[0] itself is never placed
                    // and the loop starts at the spoke.
                    object spoke = Place(branchPlan.Entry);
                    links.Add((anchor, spoke));
                    object[] loop = new object[branchPlan.Ring.Length];
                    loop[0] = spoke;
                    for (int i = 1; i < loop.Length; i++)
                    {
                        loop[i] = Place(branchPlan.Ring[i]);
                        links.Add((loop[i - 1], loop[i]));
                    }
                    // This closing link makes the ring a cycle. With four slots, the links run
                    // 0-1, 1-2, 2-3 and 3-0.
                    links.Add((loop[loop.Length - 1], spoke));

                    // The horn is a chain hanging from loop slot HornStart.
                    object previous = loop[branchPlan.HornStart];
                    foreach (VoidPassives.Node node in branchPlan.Horn)
                    {
                        object placed = Place(node);
                        links.Add((previous, placed));
                        previous = placed;
                    }
                }

                foreach ((VoidPassives.Node plan, object node, Array raw) in pending)
                {
                    // IDictionary.Add throws on an existing key; the throw lands in the catch and
                    // everything is rolled back.
                    graph.Add(plan.Id, node);
                    if (appendBaseRows) baseRows.Add(plan.Id, raw);
                }
                // Links are stored on both nodes by Id.
                foreach ((object source, object target) in links)
                {
                    Links(source).Add(Id(target));
                    Links(target).Add(Id(source));
                }
                unscaledRows.Clear();
                foreach ((VoidPassives.Node plan, _, Array raw) in pending)
                    unscaledRows.Add(plan.Id, raw);
                Ready = true;
                log.LogInfo(string.Format("Added {0} Void passives in three outer-ring loops with horns.", pending.Count));
            }
            catch (Exception error)
            {
                // Rollback removes every planned link from both ends.
                foreach ((object source, object target) in links)
                {
                    Links(source).Remove(Id(target));
                    Links(target).Remove(Id(source));
                }
                // Removes only entries that still hold the node this call created, so an existing
                // node with the same Id is kept.
                foreach ((VoidPassives.Node plan, object node, Array raw) in pending)
                    if (graph[plan.Id] == node)
                    {
                        graph.Remove(plan.Id);
                        if (baseRows[plan.Id] == raw) baseRows.Remove(plan.Id);
                    }
                log.LogWarning("Void nodes were not added: " + error.GetBaseException().Message);
            }
        }

    private object Prepare(VoidPassives.Node plan, object anchor, Vector2 pos, float power,
        bool appendBaseRows, List<(VoidPassives.Node, object, Array)> pending)
        {
            // Rejects a duplicate Id and any spot within 64 units of an existing or already
            // planned node. The check uses squared distance against 4096.
            if (graph.Contains(plan.Id) || appendBaseRows && baseRows.Contains(plan.Id) ||
                graph.Values.Cast<object>().Any(n => (Position(n) - pos).sqrMagnitude < 64f * 64f) ||
                pending.Any(n => (Position(n.Item2) - pos).sqrMagnitude < 64f * 64f))
                throw new InvalidOperationException("Void node " + plan.Id + " would overlap an existing node or ID.");

            object node = Activator.CreateInstance(nodeType);
            id.SetValue(node, plan.Id);
            name.SetValue(node, plan.Name);
            // The icon field takes an attribute value for the plan's stat. The sprite actually
            // shown comes from ReplaceIcon.
            icon.SetValue(node, VoidPassives.Attribute(plan.Stat));
            category.SetValue(node, "Void Damage");
            size.SetValue(node, plan.Notable ? notable : small);
            // New nodes take their anchor's branch.
            branch.SetValue(node, branch.GetValue(anchor));
            position.SetValue(node, pos);
            ((List<string>)topics.GetValue(node)).Add("Void");
            // The row is parsed once unscaled for the stored base row, then scaled and parsed
            // again for the node's live mods.
            AttributeRow raw = plan.Row();
            Array rawRows = Array.CreateInstance(modType, 1);
            rawRows.SetValue(Parse(raw, plan.Name), 0);
            // Worked case: value 10 at power 0.5 gives max(0.01, 5) = 5. At power 0 it gives 0.01,
            // so a positive value never falls below 0.01.
            raw.Value = Mathf.Max(Mathf.Min(raw.Value, 0.01f), raw.Value * power);
            ((IList)mods.GetValue(node)).Add(Parse(raw, plan.Name));
            pending.Add((plan, node, rawRows));
            return node;
        }

        private object Parse(AttributeRow row, string name)
        {
            // After Invoke, args[1] holds the parsed mod and args[2] the message.
            object[] args = { row, null, null };
            object parsed = parseRow.Invoke(null, args);
            // A false result and a null mod both count as rejection.
            if (!(parsed is bool flag) || !flag || args[1] == null)
                throw new InvalidOperationException(string.Format("PoV rejected the {0} row: {1}", name, args[2]));
            return args[1];
        }

        private Vector2 Position(object node)
        {
            return (Vector2)position.GetValue(node);
        }

        private string Id(object node)
        {
            return (string)id.GetValue(node);
        }

        private List<string> Links(object node)
        {
            return (List<string>)links.GetValue(node);
        }

        /// <summary>
        /// __0 is the node whose icon is being looked up. For Void node Ids, the sprite is replaced
        /// with the one for the plan's stat.
        /// </summary>
        private static void ReplaceIcon(object __0, ref Sprite __result)
        {
            VoidTreeBridge bridge = active;
            if (__0 != null && bridge != null && bridge.defs.TryGetValue(bridge.Id(__0), out VoidPassives.Node plan))
                __result = bridge.icons.Get(plan.Stat);
        }

        /// <summary>
        /// For an anchor node, the branch entry Id is stripped from the ';'-joined link string. For
        /// example, "a;void1;b" with entry void1 becomes "a;b".
        /// </summary>
        private static void PreserveStockIdentity(object __0, ref string __result)
        {
            VoidTreeBridge bridge = active;
            if (__0 == null || bridge == null || !bridge.entries.TryGetValue(bridge.Id(__0), out string entry)) return;
            __result = string.Join(";", __result.Split(';').Where(link => !string.Equals(link, entry, StringComparison.Ordinal)));
        }
    }
}
