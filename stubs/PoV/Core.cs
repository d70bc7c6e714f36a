// Stand-in for the core of the loot and passive-tree expansion (PoV): its plug-in (which builds
// its gear prefabs when the world loads), the player's progress and stats, stat modifiers, the rune
// shield, creature bonuses, enemy difficulty, ailments, damage types and previews, and the
// glossary.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "PoV", "7.5.4")]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>How strongly tree rows count; 1 is full strength.</summary>
        public static ConfigEntry<float> TreePower = new(1f);
        static Harmony harmony;

        void Awake()
        {
            if (harmony != null) return;
            harmony = new Harmony("treextr.pathofvalheiman");
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(UniqueGear), nameof(UniqueGear.MakeAll)));
        }
    }

    public enum StatId { ArmorFlat, ResistancePct, MaxEitrFlat, MaxHealthPct, MaxHealthFlat, AttackSpeedPct, StaminaRegenPct, MoveSpeedPct, DamagePct, CritChance, MaxStaminaFlat, ShieldRegenPct, EitrCostPct, EnergyShield }
    public enum ModForm { Flat, Inc, More }
    public enum Subject { Fire, Frost, Lightning, Poison, Spirit, Minion, Projectile, Spell, Melee }

    /// <summary>One parsed stat modifier: what it raises, how, and by how much.</summary>
    public sealed partial class Mod
    {
        public readonly string Stat;
        public readonly ModForm Form;
        public readonly float Value;
        public Mod(string stat, ModForm form, float value) { Stat = stat; Form = form; Value = value; }
        public override string ToString() => Stat + " " + Form + " " + Value;
    }

    /// <summary>Totals by stat: flat sums and increases, each under its own key.</summary>
    public sealed partial class StatSet
    {
        readonly Dictionary<string, float> totals = new(StringComparer.Ordinal);
        public float Get(string stat) => totals.TryGetValue(stat, out var value) ? value : 0f;
        public void Set(string stat, float value) => totals[stat] = value;
        public void Add(string stat, float value) => totals[stat] = Get(stat) + value;
        public void Add(Mod mod) => Add(mod.Form == ModForm.Flat ? mod.Stat : mod.Stat + "." + mod.Form, mod.Value);
        public float Get(StatId stat) => Get(stat.ToString());
    }

    /// <summary>The local character's progress: its allocated tree nodes and the stats they give.</summary>
    public sealed partial class Progress
    {
        static Progress current;
        static Player owner;
        readonly HashSet<string> allocated = new(StringComparer.Ordinal);

        public StatSet Stats { get; } = new();

        public static Progress Current
        {
            get
            {
                var player = Player.m_localPlayer;
                if (player == null) return null;
                if (owner != player) { owner = player; current = new Progress(); }
                return current;
            }
        }

        /// <summary>Takes a node of the tree and adds its rows to the stats.</summary>
        public bool Allocate(string node)
        {
            if (!Tree.Nodes.TryGetValue(node, out var found) || !allocated.Add(node)) return false;
            foreach (Mod mod in found.Mods) Stats.Add(mod);
            return true;
        }
    }

    public static partial class EnergyShield
    {
        /// <summary>The local player's rune shield: its flat shield raised by its increases.</summary>
        public static float Own
        {
            get
            {
                var stats = Progress.Current?.Stats;
                if (stats == null) return 0f;
                return Math.Max(0f, stats.Get(StatId.EnergyShield)) * (1f + stats.Get(StatId.EnergyShield + "." + ModForm.Inc));
            }
        }
    }

    public static partial class CreatureBonuses
    {
        /// <summary>ZDO key of the gem that summoned a creature.</summary>
        public static int GemKey = "pt.gem".GetStableHashCode();
        static readonly int KeeperKey = "pt_minion_keeper".GetStableHashCode();

        /// <summary>The "more" damage multiplier of a creature: the local player's minions get the
        /// player's minion damage.</summary>
        public static float DamageMore(Character creature)
        {
            var player = Player.m_localPlayer;
            if (creature == null || player == null || !creature.TryGetComponent(out ZNetView view) || !view.IsValid()) return 1f;
            if (view.GetZDO().GetLong(KeeperKey) != player.GetPlayerID()) return 1f;
            return 1f + (Progress.Current?.Stats.Get("MinionDamage." + ModForm.More) ?? 0f);
        }
    }

    public static partial class EnemyDifficulty
    {
        /// <summary>The creature's maximum health before PoV's difficulty: its base health by level.</summary>
        public static float BaseMaxHealth(Character character) => character.m_health * Math.Max(1, character.GetLevel());

        /// <summary>Sets a maximum health that PoV's difficulty has already scaled.</summary>
        public static void SetScaledMaxHealth(Character character, float health)
        {
            character.SetMaxHealth(health);
            if (character.TryGetComponent(out ZNetView view) && view.IsOwner()) view.GetZDO().Set("pt.scaled_health", health);
        }
    }

    public static partial class Ailments
    {
        /// <summary>The share of base maximum health that a hit must deal to fill an ailment.</summary>
        public static float Full { get; set; } = 0.25f;
    }

    public enum DmgType { Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit }

    public static partial class DamageModel
    {
        public static DmgType[] All = (DmgType[])Enum.GetValues(typeof(DmgType));

        public static float Get(ref HitData.DamageTypes damage, DmgType type) => type switch
        {
            DmgType.Blunt => damage.m_blunt, DmgType.Slash => damage.m_slash, DmgType.Pierce => damage.m_pierce,
            DmgType.Fire => damage.m_fire, DmgType.Frost => damage.m_frost, DmgType.Lightning => damage.m_lightning,
            DmgType.Poison => damage.m_poison, DmgType.Spirit => damage.m_spirit, _ => 0f
        };
    }

    public static partial class Preview
    {
        /// <summary>A weapon's damage before defences and before the attack's own multiplier, which
        /// the readouts apply: its damages by type, and the factor the player's increases give them.</summary>
        public static float Total(ItemDrop.ItemData item, StatSet stats, Attack attack, out HitData.DamageTypes damage, out float factor)
        {
            damage = item.GetDamage();
            factor = Factor(stats);
            float total = 0f;
            foreach (var type in DamageModel.All) total += DamageModel.Get(ref damage, type);
            return total * factor;
        }

        public static float Total(ItemDrop.ItemData item, StatSet stats, Attack attack) => Total(item, stats, attack, out _, out _);
    }

    /// <summary>PoV's glossary: entries by id, and the links that name them.</summary>
    public static partial class Wiki
    {
        public sealed partial class Entry
        {
            public readonly string Id, Title, Text;
            public Entry(string id, string title, string text) { Id = id; Title = title; Text = text; }
        }

        static readonly Dictionary<string, Entry> Entries = new(StringComparer.Ordinal);

        /// <summary>Declares an entry unless one with the id exists.</summary>
        public static void Ensure(string id, string title, string text)
        {
            if (!Entries.ContainsKey(id)) Entries.Add(id, new Entry(id, title, text));
        }

        public static string Wrap(string id, string text) => "<link=\"" + id + "\">" + text + "</link>";

        public static Entry Find(string id) => Entries.TryGetValue(id, out var entry) ? entry : null;
    }
}
