// Stand-in for the loot side of the expansion (PoV): the affix catalog read from dictionaries with
// its problems reported, unique gear definitions and the prefabs made from them when the world
// loads, the rolls envelope that an item carries in its custom data, the affix cache, seals and
// rarities.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace PassiveTree
{
    public enum ItemRarity { Normal, Magic, Rare, Unique }

    public static partial class Rarity
    {
        static readonly Dictionary<string, ItemRarity> Fixed = new(StringComparer.Ordinal);

        /// <summary>Gives every item of the prefab a fixed rarity.</summary>
        public static void Fix(string prefab, ItemRarity rarity) => Fixed[prefab] = rarity;
        public static ItemRarity Of(string prefab) => Fixed.TryGetValue(prefab, out var rarity) ? rarity : ItemRarity.Normal;
    }
}

namespace PassiveTree.Loot
{
    public enum AffixPlace { Prefix, Suffix }

    /// <summary>Reads the values of a definition dictionary, noting each problem.</summary>
    sealed class Reader
    {
        readonly Dictionary<string, object> data;
        readonly List<string> problems;
        readonly string where;
        internal Reader(Dictionary<string, object> data, List<string> problems, string where) { this.data = data; this.problems = problems; this.where = where; }
        internal bool Failed { get; private set; }

        internal void Problem(string text) { Failed = true; problems.Add(where + ": " + text); }

        internal object Raw(string key, bool required)
        {
            if (data != null && data.TryGetValue(key, out var value) && value != null) return value;
            if (required) Problem("missing " + key);
            return null;
        }

        internal string Text(string key, bool required = true)
        {
            var value = Raw(key, required);
            if (value == null) return "";
            if (value is string text) return text;
            Problem(key + " is not text");
            return "";
        }

        internal double Number(string key, double fallback, bool required = true)
        {
            var value = Raw(key, required);
            if (value == null) return fallback;
            if (value is double or float or int or long && !double.IsNaN(Convert.ToDouble(value, CultureInfo.InvariantCulture))) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            Problem(key + " is not a number");
            return fallback;
        }

        internal bool Flag(string key, bool fallback)
        {
            var value = Raw(key, false);
            if (value == null) return fallback;
            if (value is bool flag) return flag;
            Problem(key + " is not true or false");
            return fallback;
        }

        internal List<object> List(string key, bool required = true)
        {
            var value = Raw(key, required);
            if (value == null) return new List<object>();
            if (value is List<object> list) return list;
            Problem(key + " is not a list");
            return new List<object>();
        }

        internal T Enum<T>(string key, T fallback) where T : struct
        {
            var text = Text(key);
            if (System.Enum.TryParse(text, true, out T parsed) && System.Enum.IsDefined(typeof(T), parsed) && !int.TryParse(text, out _)) return parsed;
            if (text != "") Problem("unknown " + key + " " + text);
            return fallback;
        }
    }

    public static partial class LootCatalog
    {
        public sealed partial class ModDef
        {
            public StatId Stat;
            public ModForm Form;
            public float Scale;
            public Subject[] Overs;
        }

        public sealed partial class TierDef
        {
            public string Id;
            public float Min, Max, Step, Weight;
            public int MinLevel;
            public bool Special;
        }

        public sealed partial class AffixDef
        {
            public string Id;
            public int Rev;
            public string Group;
            public string Text;
            public AffixPlace Place;
            public string Target;
            public float Weight;
            public bool Generation;
            public bool Scaled;
            public List<ModDef> Mods = new();
            public List<TierDef> Tiers = new();
            public TierDef Tier(string id) => Tiers.Find(t => t.Id == id);
        }

        public static readonly Dictionary<string, AffixDef> Affixes = new(StringComparer.Ordinal);
        static bool loaded;
        /// <summary>What the readers found wrong, in order.</summary>
        public static List<string> Problems = new();

        static readonly string[] Targets = { "character", "weapon", "armour" };

        /// <summary>Loads PoV's own affixes once.</summary>
        public static void Ensure()
        {
            if (loaded) return;
            loaded = true;
            foreach (var (id, stat, form, min, max, place) in new[]
            {
                ("pt.life", "MaxHealthFlat", "Flat", 5.0, 30.0, "Prefix"),
                ("pt.eitr", "MaxEitrFlat", "Flat", 3.0, 20.0, "Prefix"),
                ("pt.might", "DamagePct", "Inc", 5.0, 25.0, "Suffix")
            })
            {
                var affix = ReadAffix(new Dictionary<string, object>
                {
                    ["id"] = id, ["rev"] = 1d, ["group"] = id, ["text"] = "+{0} " + stat, ["place"] = place, ["target"] = "character",
                    ["weight"] = 100d, ["generation"] = true, ["scaled"] = true,
                    ["mods"] = new List<object> { new Dictionary<string, object> { ["stat"] = stat, ["form"] = form, ["scale"] = form == "Inc" ? 0.01 : 1d, ["subjects"] = new List<object>() } },
                    ["tiers"] = new List<object> { new Dictionary<string, object> { ["id"] = "T1", ["min"] = min, ["max"] = max, ["minLevel"] = 0d, ["weight"] = 100d, ["step"] = 1d } }
                });
                if (affix != null) AddAffix(affix);
            }
        }

        public static AffixDef Find(string id) => id != null && Affixes.TryGetValue(id, out var affix) ? affix : null;

        public static void AddAffix(AffixDef affix) => Affixes[affix.Id] = affix;

        /// <summary>Reads an affix; returns null and adds to Problems when anything is wrong.</summary>
        public static AffixDef ReadAffix(Dictionary<string, object> data)
        {
            var read = new Reader(data, Problems, "affix " + (data?.GetValueOrDefault("id") ?? "?"));
            var affix = new AffixDef
            {
                Id = read.Text("id"), Rev = (int)read.Number("rev", 1), Group = read.Text("group", false), Text = read.Text("text"),
                Place = read.Enum("place", AffixPlace.Prefix), Target = read.Text("target"), Weight = (float)read.Number("weight", 0),
                Generation = read.Flag("generation", true), Scaled = read.Flag("scaled", true)
            };
            if (affix.Id == "") read.Problem("empty id");
            if (affix.Rev < 1) read.Problem("revision below 1");
            if (affix.Weight < 0) read.Problem("negative weight");
            if (affix.Target != "" && !Targets.Contains(affix.Target)) read.Problem("unknown target " + affix.Target);
            foreach (var entry in read.List("mods"))
            {
                var mod = new Reader(entry as Dictionary<string, object>, Problems, "affix " + affix.Id + " mod");
                var subjects = mod.List("subjects", false).Select(s => Enum.TryParse(s as string, true, out Subject subject) ? subject : (Subject?)null).ToList();
                if (subjects.Contains(null)) mod.Problem("unknown subject");
                affix.Mods.Add(new ModDef
                {
                    Stat = mod.Enum("stat", StatId.ArmorFlat), Form = mod.Enum("form", ModForm.Flat), Scale = (float)mod.Number("scale", 1, false),
                    Overs = subjects.Count == 0 ? null : subjects.Select(s => s ?? default).ToArray()
                });
                if (mod.Failed) read.Problem("bad mod");
            }
            if (affix.Mods.Count == 0) read.Problem("no mods");
            foreach (var entry in read.List("tiers"))
            {
                var tier = new Reader(entry as Dictionary<string, object>, Problems, "affix " + affix.Id + " tier");
                var def = new TierDef
                {
                    Id = tier.Text("id"), Min = (float)tier.Number("min", 0), Max = (float)tier.Number("max", 0), Step = (float)tier.Number("step", 1, false),
                    Weight = (float)tier.Number("weight", 0, false), MinLevel = (int)tier.Number("minLevel", 0, false), Special = tier.Flag("special", false)
                };
                if (def.Max < def.Min) tier.Problem("max below min");
                if (!(def.Step > 0)) tier.Problem("step not positive");
                if (tier.Failed) read.Problem("bad tier");
                affix.Tiers.Add(def);
            }
            if (affix.Tiers.Count == 0) read.Problem("no tiers");
            return read.Failed ? null : affix;
        }
    }

    public static partial class UniqueGear
    {
        public sealed partial class Def
        {
            public string Id;
            public string Key, Name, Flavor, Kind, Donor, Defence;
            public int Level, Rev;
            public bool Loot, NoEquipEffect;
            public List<string> Rows = new();
            public string ImplicitId, ImplicitText;
            public StatId ImplicitStat;
            public ModForm ImplicitForm;
            public float ImplicitMin, ImplicitMax, ImplicitScale;
            public string TierId => "U-" + Key;
        }

        /// <summary>PoV's unique gear by prefab name.</summary>
        public static Dictionary<string, Def> defs = new(StringComparer.Ordinal);
        static readonly string[] Kinds = { "trinket", "legs", "ring", "chest", "helmet", "shoulder", "weapon", "amulet" };
        static readonly string[] Defences = { "", "Armour", "Evasion", "RuneShield", "ArmourRuneShield", "ArmourEvasion" };
        static GameObject container;

        public static Def Find(string id) => id != null && defs.TryGetValue(id, out var def) ? def : null;

        /// <summary>Reads one definition; its rows must name catalog affixes that have its tier. In
        /// strict mode, unknown keys are problems too.</summary>
        public static Def ReadOne(Dictionary<string, object> data, List<string> problems, bool strict)
        {
            var read = new Reader(data, problems, "unique " + (data?.GetValueOrDefault("id") ?? "?"));
            var def = new Def
            {
                Id = read.Text("id"), Key = read.Text("key"), Name = read.Text("name"), Flavor = read.Text("flavor", false),
                Kind = read.Text("kind"), Donor = read.Text("donor"), Defence = read.Text("defence", false),
                Level = (int)read.Number("level", 0), Rev = (int)read.Number("rev", 1), Loot = read.Flag("loot", true)
            };
            if (def.Id == "" || def.Key == "") read.Problem("empty id or key");
            if (!Kinds.Contains(def.Kind)) read.Problem("unknown kind " + def.Kind);
            if (!Defences.Contains(def.Defence)) read.Problem("unknown defence " + def.Defence);
            if (def.Level < 1) read.Problem("level below 1");
            if (def.Rev < 1) read.Problem("revision below 1");
            if (read.Raw("base", false) is Dictionary<string, object> baseData)
                def.NoEquipEffect = new Reader(baseData, problems, "unique " + def.Id + " base").Number("noEquipEffect", 0, false) != 0;
            foreach (var row in read.List("rows"))
            {
                var affixId = new Reader(row as Dictionary<string, object>, problems, "unique " + def.Id + " row").Text("affix");
                var affix = LootCatalog.Find(affixId);
                if (affix == null) read.Problem("unknown affix " + affixId);
                else if (affix.Tier(def.TierId) == null) read.Problem("affix " + affixId + " has no tier " + def.TierId);
                def.Rows.Add(affixId);
            }
            if (read.Raw("implicit", true) is Dictionary<string, object> implicitData)
            {
                var line = new Reader(implicitData, problems, "unique " + def.Id + " implicit");
                def.ImplicitId = line.Text("id");
                def.ImplicitText = line.Text("text");
                var stats = line.List("stats");
                if (stats.Count != 1 || !Enum.TryParse(stats[0] as string, out def.ImplicitStat)) line.Problem("needs one known stat");
                def.ImplicitForm = line.Enum("form", ModForm.Flat);
                def.ImplicitScale = (float)line.Number("scale", 1, false);
                def.ImplicitMin = (float)line.Number("min", 0);
                def.ImplicitMax = (float)line.Number("max", 0);
                if (def.ImplicitMax < def.ImplicitMin) line.Problem("max below min");
                if (line.Failed) read.Problem("bad implicit");
            }
            if (strict)
                foreach (var key in data.Keys.Except(new[] { "id", "key", "name", "flavor", "kind", "donor", "level", "rev", "loot", "defence", "rows", "base", "implicit" }))
                    read.Problem("unknown key " + key);
            return read.Failed ? null : def;
        }

        /// <summary>Makes the unique's prefab from its donor: a dormant copy named after the unique,
        /// which stamps the unique's rolls on each item made from it.</summary>
        public static GameObject Make(GameObject donor, Def def)
        {
            if (container == null) container = GameObject.Prefab("PoV prefabs");
            var prefab = UnityEngine.Object.Instantiate(donor, container.transform);
            prefab.name = def.Id;
            var drop = prefab.GetComponent<ItemDrop>() ?? throw new InvalidOperationException(donor.name + " is not an item.");
            drop.m_itemData.m_shared.m_name = def.Name;
            drop.m_itemData.m_dropPrefab = prefab;
            prefab.AddComponent<GearStamp>().m_gear = def.Id;
            return prefab;
        }

        /// <summary>Runs when the world's scene wakes: makes each unique's prefab and adds it to the
        /// scene.</summary>
        public static void MakeAll(ZNetScene __instance)
        {
            if (__instance.GetPrefab(SpiritRing) == null) __instance.AddPrefab(OwnRing());
            foreach (var def in defs.Values)
            {
                if (__instance.GetPrefab(def.Id) != null) continue;
                var donor = __instance.GetPrefab(def.Donor);
                if (donor == null) { Debug.LogWarning("PoV: missing donor " + def.Donor + " for " + def.Id); continue; }
                __instance.AddPrefab(Make(donor, def));
            }
        }

        const string SpiritRing = "PT_Ring_Spirit";

        /// <summary>PoV's own spirit ring, worn in a ring cell.</summary>
        static GameObject OwnRing()
        {
            var ring = GameObject.Prefab(SpiritRing);
            ring.AddComponent<ZNetView>();
            var item = ring.AddComponent<ItemDrop>().m_itemData;
            item.m_shared.m_name = "Spirit Ring";
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            item.m_shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Spirit, m_modifier = HitData.DamageModifier.Resistant });
            item.m_dropPrefab = ring;
            return ring;
        }

        /// <summary>Rolls the unique's rows on the step grid of its tier and writes the envelope.</summary>
        public static void Stamp(ItemDrop.ItemData item, Def def)
        {
            var envelope = new GearEnvelope { Item = def.Id, Tier = def.TierId };
            foreach (var row in def.Rows)
            {
                var affix = LootCatalog.Find(row);
                var tier = affix?.Tier(def.TierId);
                if (tier == null) continue;
                float rolled = LootAffixes.Roll(tier, UnityEngine.Random.value);
                envelope.Affixes.Add(new GearEnvelope.Entry
                {
                    Def = affix.Id, Rev = affix.Rev, Tier = tier.Id, Place = affix.Place, Target = affix.Target,
                    Mods = affix.Mods.Select(mod => new GearEnvelope.RawMod
                    {
                        Stat = (int)mod.Stat, Form = (int)mod.Form, Rolled = rolled, Value = rolled * mod.Scale,
                        Overs = mod.Overs?.Select(s => (int)s).ToArray() ?? Array.Empty<int>()
                    }).ToList()
                });
            }
            envelope.Write(item);
        }
    }

    /// <summary>Put on a unique's prefab: each item made from it gets its rolls.</summary>
    public sealed partial class GearStamp : MonoBehaviour
    {
        public string m_gear = "";

        void Awake()
        {
            if (!TryGetComponent(out ItemDrop drop) || drop.m_itemData.m_customData.ContainsKey(GearEnvelope.Key)) return;
            if (UniqueGear.Find(m_gear) is { } def) UniqueGear.Stamp(drop.m_itemData, def);
        }
    }

    /// <summary>The rolls an item carries, encoded as text under its custom data key "pt.gear".</summary>
    public sealed partial class GearEnvelope
    {
        public const string Key = "pt.gear";

        public sealed partial class RawMod
        {
            public int Stat, Form;
            public float Rolled, Value;
            public int[] Overs = Array.Empty<int>();
        }

        public sealed partial class Entry
        {
            public string Def = "";
            public int Rev;
            public string Tier = "";
            public AffixPlace Place;
            public string Target = "";
            public List<RawMod> Mods = new();
            /// <summary>The catalog's definition of the affix, if it still has one.</summary>
            public LootCatalog.AffixDef Definition => LootCatalog.Find(Def);
        }

        public string Item = "";
        public string Tier = "";
        public List<Entry> Affixes = new();

        public static GearEnvelope Of(ItemDrop.ItemData item)
            => item?.m_customData != null && item.m_customData.TryGetValue(Key, out var text) ? Decode(text) : null;

        public void Write(ItemDrop.ItemData item) => item.m_customData[Key] = Encode();

        public string Encode()
        {
            using var stream = new MemoryStream();
            using (var json = new Utf8JsonWriter(stream))
            {
                json.WriteStartObject();
                json.WriteNumber("v", 1);
                json.WriteString("item", Item);
                json.WriteString("tier", Tier);
                json.WriteStartArray("affixes");
                foreach (var entry in Affixes)
                {
                    json.WriteStartObject();
                    json.WriteString("def", entry.Def);
                    json.WriteNumber("rev", entry.Rev);
                    json.WriteString("tier", entry.Tier);
                    json.WriteString("place", entry.Place.ToString());
                    json.WriteString("target", entry.Target);
                    json.WriteStartArray("mods");
                    foreach (var mod in entry.Mods)
                    {
                        json.WriteStartObject();
                        json.WriteNumber("stat", mod.Stat);
                        json.WriteNumber("form", mod.Form);
                        json.WriteNumber("rolled", mod.Rolled);
                        json.WriteNumber("value", mod.Value);
                        json.WriteStartArray("overs");
                        foreach (var over in mod.Overs) json.WriteNumberValue(over);
                        json.WriteEndArray();
                        json.WriteEndObject();
                    }
                    json.WriteEndArray();
                    json.WriteEndObject();
                }
                json.WriteEndArray();
                json.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>Reads an encoded envelope; anything malformed gives null.</summary>
        public static GearEnvelope Decode(string text)
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                if (root.GetProperty("v").GetInt32() != 1) return null;
                var envelope = new GearEnvelope { Item = root.GetProperty("item").GetString(), Tier = root.GetProperty("tier").GetString() };
                foreach (var entry in root.GetProperty("affixes").EnumerateArray())
                    envelope.Affixes.Add(new Entry
                    {
                        Def = entry.GetProperty("def").GetString(), Rev = entry.GetProperty("rev").GetInt32(), Tier = entry.GetProperty("tier").GetString(),
                        Place = Enum.Parse<AffixPlace>(entry.GetProperty("place").GetString()), Target = entry.GetProperty("target").GetString(),
                        Mods = entry.GetProperty("mods").EnumerateArray().Select(mod => new RawMod
                        {
                            Stat = mod.GetProperty("stat").GetInt32(), Form = mod.GetProperty("form").GetInt32(),
                            Rolled = mod.GetProperty("rolled").GetSingle(), Value = mod.GetProperty("value").GetSingle(),
                            Overs = mod.GetProperty("overs").EnumerateArray().Select(o => o.GetInt32()).ToArray()
                        }).ToList()
                    });
                return envelope;
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException or FormatException)
            {
                return null;
            }
        }
    }

    public static partial class LootAffixes
    {
        /// <summary>The value on the tier's step grid that a share of 0..1 picks; the top step is
        /// the maximum exactly.</summary>
        public static float Roll(LootCatalog.TierDef tier, double share)
        {
            int steps = (int)Math.Round((tier.Max - tier.Min) / tier.Step);
            int step = Math.Min(steps, (int)(share * (steps + 1)));
            return step == steps ? tier.Max : tier.Min + step * tier.Step;
        }

        /// <summary>Rerolls each generated, unsealed line of an item within its tier and writes the
        /// envelope back; false when nothing changed.</summary>
        public static bool RerollValues(ItemDrop.ItemData item, System.Random rng)
        {
            var envelope = GearEnvelope.Of(item);
            if (envelope == null) return false;
            bool changed = false;
            foreach (var entry in envelope.Affixes)
            {
                var tier = entry.Definition?.Tier(entry.Tier);
                if (tier == null || !entry.Definition.Generation || ItemSeal.Is(item, entry) || entry.Mods.Count != entry.Definition.Mods.Count) continue;
                float rolled = LootRoller.RollMax(rng) ? tier.Max : Roll(tier, rng.NextDouble());
                for (int i = 0; i < entry.Mods.Count; i++)
                {
                    entry.Mods[i].Rolled = rolled;
                    entry.Mods[i].Value = rolled * entry.Definition.Mods[i].Scale;
                }
                changed = true;
            }
            if (!changed) return false;
            envelope.Write(item);
            ItemAffixes.Invalidate(item);
            return true;
        }
    }

    public static partial class LootRoller
    {
        /// <summary>The chance that a roll takes its tier's top step.</summary>
        public static double MaxChance { get; set; }
        public static bool RollMax(System.Random rng) => MaxChance > 0 && rng.NextDouble() < MaxChance;
    }

    /// <summary>The decoded envelopes of items, kept until an item's rolls change.</summary>
    public static partial class ItemAffixes
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, GearEnvelope> Cache = new();

        public static GearEnvelope Get(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            if (Cache.TryGetValue(item, out var cached)) return cached;
            var envelope = GearEnvelope.Of(item);
            if (envelope != null) Cache.Add(item, envelope);
            return envelope;
        }

        public static void Invalidate(ItemDrop.ItemData item) => Cache.Remove(item);
    }

    /// <summary>Seals: lines of an item that no rune may change, listed under "pt.seal".</summary>
    public static partial class ItemSeal
    {
        public const string Key = "pt.seal";

        public static bool Is(ItemDrop.ItemData item, GearEnvelope.Entry entry)
            => item?.m_customData != null && item.m_customData.TryGetValue(Key, out var sealedIds)
               && sealedIds.Split(',').Contains(entry.Def);
    }
}
