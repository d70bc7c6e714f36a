// Stand-in for the expansion's damage previews (PoV): the item card's damage rows, the skill
// readouts of weapons and gems with their ailment lines, and the character sheet's damage reading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Preview
    {
        /// <summary>The factor the player's increases give damage.</summary>
        public static float Factor(StatSet stats) => Math.Max(0f, 1f + (stats?.Get(StatId.DamagePct + "." + ModForm.Inc) ?? 0f));

        /// <summary>A number as the previews print it: at most one decimal.</summary>
        public static string Number(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>The stats PoV keeps for a player: only the local one has its progress here.</summary>
        public static StatSet StatsOf(Player player) => player != null && player == Player.m_localPlayer ? Progress.Current?.Stats : null;
    }
}

namespace PassiveTree.UI
{
    /// <summary>The item card: a row per damage type the item deals, with its value after the
    /// player's increases and, where it differs, its base value.</summary>
    public static partial class ItemTooltip
    {
        public sealed partial class Model
        {
            public List<Core> Types = new();
        }

        /// <summary>One damage row of the card.</summary>
        public sealed partial class Core
        {
            public string Token, Label, Value;
        }

        static readonly (string Token, string Label, Color Tint)[] Kinds =
        {
            ("$pt_dmg_true", "Damage", Color.white), ("$pt_dmg_blunt", "Blunt", new Color(0.8f, 0.75f, 0.6f)),
            ("$pt_dmg_slash", "Slash", new Color(0.85f, 0.85f, 0.85f)), ("$pt_dmg_pierce", "Pierce", new Color(0.7f, 0.8f, 0.9f)),
            ("$pt_dmg_fire", "Fire", new Color(1f, 0.45f, 0.2f)), ("$pt_dmg_frost", "Frost", new Color(0.55f, 0.85f, 1f)),
            ("$pt_dmg_lightning", "Lightning", new Color(1f, 0.95f, 0.4f)), ("$pt_dmg_poison", "Poison", new Color(0.5f, 0.9f, 0.3f)),
            ("$pt_dmg_spirit", "Spirit", new Color(0.9f, 0.9f, 0.7f))
        };

        /// <summary>The damage tokens the card lists, in order.</summary>
        public static string[] DamageTokens = Kinds.Select(kind => kind.Token).ToArray();

        public static float Of(HitData.DamageTypes damage, string token) => token switch
        {
            "$pt_dmg_true" => damage.m_damage, "$pt_dmg_blunt" => damage.m_blunt, "$pt_dmg_slash" => damage.m_slash,
            "$pt_dmg_pierce" => damage.m_pierce, "$pt_dmg_fire" => damage.m_fire, "$pt_dmg_frost" => damage.m_frost,
            "$pt_dmg_lightning" => damage.m_lightning, "$pt_dmg_poison" => damage.m_poison, "$pt_dmg_spirit" => damage.m_spirit,
            _ => 0f
        };

        static int IndexOf(string token) => Array.FindIndex(Kinds, kind => kind.Token == token);

        public static string LabelOf(string token) => IndexOf(token) is var i and >= 0 ? Kinds[i].Label : token;

        public static Color TintOf(string token) => IndexOf(token) is var i and >= 0 ? Kinds[i].Tint : Color.white;

        /// <summary>The glossary entry that explains a damage type.</summary>
        public static string WikiOf(string token) => "damage-" + LabelOf(token).ToLowerInvariant();

        /// <summary>Fills the card's damage rows for the item at a quality and world level.</summary>
        public static void Damage(Model model, ItemDrop.ItemData item, int quality, float worldLevel)
        {
            var bare = item.GetDamage(quality, worldLevel);
            var full = bare;
            full.Modify(Preview.Factor(Progress.Current?.Stats));
            foreach (var token in DamageTokens)
            {
                float value = Of(full, token), before = Of(bare, token);
                if (value <= 0f && before <= 0f) continue;
                var shown = value == before ? Preview.Number(value) : Preview.Number(value) + " (" + Preview.Number(before) + ")";
                model.Types.Add(new Core { Token = token, Label = LabelOf(token), Value = shown });
            }
        }

        /// <summary>The card's damage text: a tinted line per row, its label linked to the glossary
        /// where the glossary has the entry.</summary>
        public static string Show(ItemDrop.ItemData item)
        {
            var model = new Model();
            Damage(model, item, item.m_quality, item.m_worldLevel);
            var text = new StringBuilder();
            foreach (var row in model.Types)
            {
                Color32 tint = TintOf(row.Token);
                var term = WikiOf(row.Token);
                var label = Wiki.Find(term) != null ? Wiki.Wrap(term, row.Label) : row.Label;
                text.Append($"<color=#{tint.r:X2}{tint.g:X2}{tint.b:X2}>{label}</color>: {row.Value}\n");
            }
            return text.ToString();
        }
    }

    /// <summary>The character sheet's readings of the hands' damage.</summary>
    public static partial class CharacterSheet
    {
        /// <summary>A critical blow deals this much more.</summary>
        const float CritMore = 1.5f;

        /// <summary>A hand: the weapon it holds and the stats that raise its blows.</summary>
        public sealed partial class Hand
        {
            public ItemDrop.ItemData Item;
            public StatSet Stats;

            /// <summary>The hit one blow of the attack (the weapon's own by default) deals.</summary>
            public HitData Blow(bool crit, global::Attack attack)
            {
                if (Item == null) return null;
                attack ??= Item.m_shared.m_attack;
                Preview.Total(Item, Stats, attack, out var damage, out var factor);
                damage.Modify(factor * (attack?.m_damageMultiplier ?? 1f) * (crit ? CritMore : 1f));
                return new HitData { m_damage = damage, m_skill = Item.m_shared.m_skillType, m_hitType = HitData.HitType.PlayerHit };
            }
        }

        /// <summary>What the sheet shows: a value and its explanation, or why there is none.</summary>
        public sealed partial class Reading
        {
            public string Value;
            public Func<string> Explain;
            public string NotHere;
        }

        public static string TypeLabel(DmgType type) => type.ToString();

        /// <summary>Reads a blow's damage; subjects pick the damage types they name.</summary>
        public static Reading Damage(Hand hand, bool crit, global::Attack attack, List<Subject> subjects, Func<string> more)
        {
            var hit = hand?.Blow(crit, attack);
            if (hit == null) return new Reading { NotHere = "Nothing in hand." };
            var damage = hit.m_damage;
            var lines = new StringBuilder();
            float sum = 0f;
            foreach (var type in DamageModel.All)
            {
                if (subjects.Count > 0 && !subjects.Any(subject => subject.ToString() == type.ToString())) continue;
                float value = DamageModel.Get(ref damage, type);
                if (value <= 0f) continue;
                sum += value;
                lines.Append(TypeLabel(type) + ": " + Preview.Number(value) + "\n");
            }
            if (sum <= 0f) return new Reading { NotHere = "This hit deals no " + (subjects.Count > 0 ? string.Join(", ", subjects) + " " : "") + "damage." };
            var text = lines.ToString().TrimEnd('\n');
            return new Reading { Value = Preview.Number(sum), Explain = () => more == null ? text : text + "\n" + more() };
        }
    }
}

namespace PassiveTree.Gems
{
    /// <summary>The skill window's readouts of a weapon's attack, a gem's spell and their ailments.</summary>
    public static partial class SkillStatsText
    {
        /// <summary>Each gem level above the first adds this share to the staff's damage.</summary>
        const float PerGemLevel = 0.1f;
        static readonly DmgType[] AilmentTypes = { DmgType.Fire, DmgType.Frost, DmgType.Lightning, DmgType.Poison, DmgType.Spirit };

        /// <summary>The weapon's attack: a row per damage type and the total, after the player's
        /// increases and the attack's multiplier; compared, each with its value without passives.</summary>
        public static string Attack(Player player, ItemDrop.ItemData item, bool compare)
        {
            if (item == null) return "";
            var stats = Preview.StatsOf(player);
            var attack = item.m_shared.m_attack;
            float multiplier = attack?.m_damageMultiplier ?? 1f;
            var baseline = item.GetDamage();
            float total = Preview.Total(item, stats, attack, out var damage, out var factor) * multiplier;
            var text = new StringBuilder();
            float before = 0f;
            foreach (var type in DamageModel.All)
            {
                float value = DamageModel.Get(ref damage, type) * factor * multiplier;
                float bare = DamageModel.Get(ref baseline, type) * multiplier;
                if (value <= 0f && bare <= 0f) continue;
                before += bare;
                text.Append(CharacterSheet.TypeLabel(type) + ": " + Preview.Number(value) + (compare ? " (" + Preview.Number(bare) + ")" : "") + "\n");
            }
            text.Append("Total: " + Preview.Number(total) + (compare ? " (" + Preview.Number(before) + ")" : ""));
            return text.ToString();
        }

        /// <summary>A gem's spell cast from the item: its damage with and without passives, and the
        /// item's own hit.</summary>
        public static string Gem(Player player, Node node, ItemDrop.ItemData item)
        {
            if (node == null || item == null) return "";
            var stats = Preview.StatsOf(player);
            var bare = item.GetDamage();
            bare.Modify(1f + PerGemLevel * Math.Max(0, node.Level - 1));
            if (bare.GetTotalDamage() <= 0f) return "";
            var full = bare;
            full.Modify(Preview.Factor(stats));
            var attack = item.m_shared.m_attack;
            var text = new StringBuilder();
            text.Append("Spell damage: " + Preview.Number(full.GetTotalDamage()) + "\n");
            text.Append("Without passives: " + Preview.Number(bare.GetTotalDamage()) + "\n");
            text.Append("Weapon hit: " + Preview.Number(Preview.Total(item, stats, attack) * (attack?.m_damageMultiplier ?? 1f)));
            return text.ToString();
        }

        /// <summary>A line per ailment the hit can inflict: how much of a full ailment gauge it fills
        /// on a target of the given health (per wave for waves).</summary>
        public static void Ailments(StringBuilder text, Player player, StatSet stats, HitData hit, float health, bool wave)
        {
            foreach (var type in AilmentTypes)
            {
                float dealt = DamageModel.Get(ref hit.m_damage, type);
                if (dealt <= 0f) continue;
                float fill = Math.Min(1f, dealt / (Math.Max(1f, health) * PassiveTree.Ailments.Full));
                text.Append(CharacterSheet.TypeLabel(type) + " ailment" + (wave ? " (wave)" : "") + ": " + Preview.Number(fill * 100f) + "% of a full gauge\n");
            }
        }
    }
}
