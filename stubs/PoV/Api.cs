// Stand-in for the public API of the loot and passive-tree expansion (PoV): its version and
// features, the rolls on an item, its equipment cells, its loot table, custom attributes and their
// affixes, and the local player's stats.
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.Loot;

namespace Valheiman.Api
{
    public static partial class Pov
    {
        /// <summary>The API version, "major.minor".</summary>
        public static string Version { get; set; } = "1.12";
        public static readonly HashSet<string> Features = new() { "loot.tables", "attributes", "trees", "affixes.custom" };

        public static bool AtLeast(int major, int minor)
        {
            var parts = Version.Split('.');
            int haveMajor = int.Parse(parts[0]), haveMinor = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            return haveMajor > major || haveMajor == major && haveMinor >= minor;
        }

        public static bool Has(string feature) => Features.Contains(feature);
    }

    /// <summary>One rolled line on an item: the affix id and the rolled number.</summary>
    public readonly partial struct ItemAffix
    {
        public string Id { get; }
        public float Value { get; }
        public ItemAffix(string id, float value) { Id = id; Value = value; }
    }

    public static partial class Items
    {
        /// <summary>The rolled lines of the item's envelope, in order.</summary>
        public static IEnumerable<ItemAffix> Affixes(ItemDrop.ItemData item)
        {
            var envelope = ItemAffixes.Get(item);
            if (envelope == null) yield break;
            foreach (var entry in envelope.Affixes)
                if (entry.Mods.Count > 0) yield return new ItemAffix(entry.Def, entry.Mods[0].Rolled);
        }
    }

    public enum CellKind { Ring, Trinket, Amulet, Helmet, Chest, Legs }

    public sealed partial class Cell
    {
        public string Id { get; }
        public CellKind Kind { get; }
        public Cell(string id, CellKind kind) { Id = id; Kind = kind; }
    }

    /// <summary>PoV's equipment cells: extra slots beside the game's own, opened as the player
    /// progresses.</summary>
    public static partial class Equipment
    {
        sealed class Slot { internal ItemDrop.ItemData Item; internal bool Open; }
        static readonly Dictionary<(Player, string), Slot> Slots = new();

        /// <summary>PoV's setting that turns the cells on.</summary>
        public static bool On { get; set; } = true;
        public static IReadOnlyList<Cell> Cells { get; } = new[]
        {
            new Cell("ring.left", CellKind.Ring), new Cell("ring.right", CellKind.Ring), new Cell("trinket", CellKind.Trinket),
            new Cell("amulet", CellKind.Amulet), new Cell("helmet", CellKind.Helmet), new Cell("chest", CellKind.Chest), new Cell("legs", CellKind.Legs)
        };

        static Slot SlotOf(Player player, string cell)
        {
            if (!Cells.Any(c => c.Id == cell)) throw new ArgumentException("Unknown equipment cell " + cell + ".");
            if (!Slots.TryGetValue((player, cell), out var slot)) Slots[(player, cell)] = slot = new Slot();
            return slot;
        }

        public static ItemDrop.ItemData ItemIn(Player player, string cell)
            => player != null && Slots.TryGetValue((player, cell), out var slot) ? slot.Item : null;
        public static bool IsOpen(Player player, string cell)
            => player != null && Slots.TryGetValue((player, cell), out var slot) && slot.Open;

        /// <summary>Puts an item into a cell, or takes it out with null.</summary>
        public static void Put(Player player, string cell, ItemDrop.ItemData item) => SlotOf(player, cell).Item = item;
        public static void SetOpen(Player player, string cell, bool open) => SlotOf(player, cell).Open = open;
    }

    public enum LootCategory { Gear, UniqueGear, Material, Gem }

    public sealed partial class LootItem
    {
        public string Item { get; set; } = "";
        public LootCategory Category { get; set; }
        public bool Drops { get; set; } = true;
        public float Weight { get; set; } = 1f;
        public int MinLevel { get; set; }
        /// <summary>Where it drops; empty means anywhere.</summary>
        public List<string> Places { get; } = new();
    }

    /// <summary>PoV's loot table.</summary>
    public static partial class Loot
    {
        static readonly List<LootItem> Table = new();
        public static IReadOnlyList<LootItem> Entries => Table;

        /// <summary>Adds an entry; an empty item, a non-positive weight, a negative level or an item
        /// the table already holds is refused.</summary>
        public static bool AddItem(LootItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Item) || !(item.Weight > 0f) || item.MinLevel < 0
                || Table.Exists(entry => entry.Item == item.Item)) return false;
            Table.Add(item);
            return true;
        }

        public static bool RemoveItem(string item) => Table.RemoveAll(entry => entry.Item == item) > 0;
    }

    public sealed partial class CustomAttribute
    {
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        public bool Percent { get; set; }
    }

    public sealed partial class CustomAffix
    {
        public string Id { get; set; } = "";
        public string Attribute { get; set; } = "";
        public bool Prefix { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        public float Step { get; set; } = 1f;
        public float Weight { get; set; }
        public int MinLevel { get; set; }
        public List<string> ItemTags { get; } = new();
    }

    /// <summary>A stat row as text data: an attribute, its value and its form.</summary>
    public sealed partial class AttributeRow
    {
        public string Attribute { get; set; } = "";
        public float Value { get; set; }
        public string Form { get; set; } = "flat";
    }

    public static partial class Attributes
    {
        static readonly Dictionary<string, CustomAttribute> Known = new(StringComparer.Ordinal);
        static readonly List<CustomAffix> Pool = new();
        public static IReadOnlyDictionary<string, CustomAttribute> Registered => Known;
        public static IReadOnlyList<CustomAffix> CustomAffixes => Pool;

        /// <summary>Declares an attribute; an empty or known id is refused.</summary>
        public static bool Register(CustomAttribute attribute)
        {
            if (attribute == null || string.IsNullOrWhiteSpace(attribute.Id) || Known.ContainsKey(attribute.Id)) return false;
            Known.Add(attribute.Id, attribute);
            return true;
        }

        /// <summary>Turns a row into PoV's stat modifier; an unknown attribute or form, or a value that
        /// is not a finite number, is refused with the reason.</summary>
        public static bool Parse(AttributeRow row, out Mod mod, out string error)
        {
            mod = null;
            error = null;
            if (row == null || !Known.ContainsKey(row.Attribute)) { error = "unknown attribute " + row?.Attribute; return false; }
            if (!Enum.TryParse(row.Form, true, out ModForm form)) { error = "unknown form " + row.Form; return false; }
            if (float.IsNaN(row.Value) || float.IsInfinity(row.Value)) { error = "value is not a number"; return false; }
            mod = new Mod(row.Attribute, form, row.Value);
            return true;
        }

        /// <summary>Adds an affix to the custom pool; needs the custom affix feature, a new id, a known
        /// attribute and a valid range.</summary>
        public static bool AddAffix(CustomAffix affix)
        {
            if (!Pov.Has("affixes.custom") || affix == null || string.IsNullOrWhiteSpace(affix.Id)
                || Pool.Exists(a => a.Id == affix.Id) || !Known.ContainsKey(affix.Attribute)
                || !(affix.Min <= affix.Max) || !(affix.Step > 0f) || !(affix.Weight > 0f) || affix.ItemTags.Count == 0) return false;
            Pool.Add(affix);
            return true;
        }

        public static bool RemoveAffix(string id) => Pool.RemoveAll(a => a.Id == id) > 0;
    }

    public static partial class Stats
    {
        /// <summary>The local player's total of a stat or attribute.</summary>
        public static float Get(string attribute) => Progress.Current?.Stats.Get(attribute) ?? 0f;
    }
}
