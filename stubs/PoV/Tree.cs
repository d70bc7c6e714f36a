// Stand-in for the passive tree of the loot and passive-tree expansion (PoV): its node graph with
// the base layout (a centre, an inner ring and an outer ring of Travel nodes), the base rows it
// keeps to rescale live rows by the tree power, the tree window's node icons and the saved links.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public enum NodeSize { Small, Notable, Keystone, Travel, Start }

    public sealed partial class Node
    {
        public string Id = "";
        public string Name = "";
        /// <summary>The key of the node's icon: a stat or attribute id.</summary>
        public string Icon = "";
        public NodeSize Size;
        public int Branch;
        public Vector2 Pos;
        public string Category = "";
        public List<Mod> Mods = new();
        public List<string> Links = new();
        public List<string> TopicTerms = new();
    }

    public static partial class Tree
    {
        public const float InnerRadius = 2600f;
        public const float OuterRadius = 4010f;
        public static Dictionary<string, Node> Nodes = new(StringComparer.Ordinal);
        /// <summary>Each node's rows at full strength, from which the live rows are scaled.</summary>
        public static Dictionary<string, Mod[]> baseMods = new(StringComparer.Ordinal);

        /// <summary>Fills an empty graph with the base layout, snapshots its rows and scales the live
        /// rows by the tree power.</summary>
        public static void Build()
        {
            if (Nodes.Count == 0) Layout();
            SnapshotBase();
            Rescale(Plugin.TreePower.Value);
        }

        static void Layout()
        {
            Add(new Node { Id = "c0", Name = "Origin", Size = NodeSize.Start, Pos = Vector2.zero, Category = "Start" });
            for (int k = 0; k < 6; k++)
            {
                float angle = (180f + 60f * (k - 1)) * Mathf.Deg2Rad;
                var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Add(new Node { Id = $"c2_{k}_5", Name = "Might", Icon = nameof(StatId.DamagePct), Size = NodeSize.Small, Branch = k, Pos = direction * InnerRadius, Category = "Damage", Mods = { new Mod(nameof(StatId.DamagePct), ModForm.Inc, 0.04f) } });
                Add(new Node { Id = $"c3_{k}_5", Name = "Wayfarer", Size = NodeSize.Travel, Branch = k, Pos = direction * OuterRadius, Category = "Travel" });
                Link("c0", $"c2_{k}_5");
                Link($"c2_{k}_5", $"c3_{k}_5");
            }
            for (int k = 0; k < 6; k++) Link($"c3_{k}_5", $"c3_{(k + 1) % 6}_5");
        }

        static void Add(Node node) => Nodes.Add(node.Id, node);
        static void Link(string a, string b) { Nodes[a].Links.Add(b); Nodes[b].Links.Add(a); }

        /// <summary>Keeps each node's current rows as its base rows.</summary>
        public static void SnapshotBase()
        {
            baseMods.Clear();
            foreach (var node in Nodes.Values) baseMods[node.Id] = node.Mods.ToArray();
        }

        /// <summary>Sets each node's live rows to its base rows times the power, never below the
        /// smaller of the base value and 0.01.</summary>
        public static void Rescale(float power)
        {
            foreach (var node in Nodes.Values)
            {
                if (!baseMods.TryGetValue(node.Id, out var rows)) continue;
                node.Mods.Clear();
                foreach (var row in rows) node.Mods.Add(new Mod(row.Stat, row.Form, Math.Max(Math.Min(row.Value, 0.01f), row.Value * power)));
            }
        }
    }

    public static partial class NodeUpdatePolicy
    {
        /// <summary>The node's links as saved with a character: ids joined by ';'.</summary>
        public static string Links(Node node) => string.Join(";", node.Links);
    }
}

namespace PassiveTree.UI
{
    public static partial class TreeWindow
    {
        /// <summary>Icons by key, as the window loads them.</summary>
        public static readonly Dictionary<string, Sprite> Icons = new(StringComparer.Ordinal);
        static Sprite blank;

        /// <summary>The icon shown in a node's centre: the one of its icon key, else a blank one.</summary>
        public static Sprite MainIcon(Node node)
        {
            if (node != null && Icons.TryGetValue(node.Icon, out var icon)) return icon;
            if (blank == null)
            {
                var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                blank = Sprite.Create(texture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            }
            return blank;
        }
    }
}
