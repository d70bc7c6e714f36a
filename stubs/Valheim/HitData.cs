// Stand-in for Valheim's hit data: damage by type, resistances, tooltips, and the hit's
// serialisation into a package for the RPC that carries it to the target's owner.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public partial class HitData
{
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat }

    [Serializable]
    public partial struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce,
            DamageType.Chop => m_chop, DamageType.Pickaxe => m_pickaxe, DamageType.Fire => m_fire,
            DamageType.Frost => m_frost, DamageType.Lightning => m_lightning, DamageType.Poison => m_poison,
            DamageType.Spirit => m_spirit, _ => DamageModifier.Normal
        };

        /// <summary>Sets the modifiers that an armour piece or a creature lists.</summary>
        public void Apply(List<DamageModPair> pairs)
        {
            // Each pair simply overwrites that type's modifier in this stub, so with duplicate
            // types the last pair wins; the game instead lets a pair replace a modifier only when
            // it outranks it, so a later, weaker entry cannot undo a stronger resistance.
            foreach (var pair in pairs)
                switch (pair.m_type)
                {
                    case DamageType.Blunt: m_blunt = pair.m_modifier; break;
                    case DamageType.Slash: m_slash = pair.m_modifier; break;
                    case DamageType.Pierce: m_pierce = pair.m_modifier; break;
                    case DamageType.Chop: m_chop = pair.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = pair.m_modifier; break;
                    case DamageType.Fire: m_fire = pair.m_modifier; break;
                    case DamageType.Frost: m_frost = pair.m_modifier; break;
                    case DamageType.Lightning: m_lightning = pair.m_modifier; break;
                    case DamageType.Poison: m_poison = pair.m_modifier; break;
                    case DamageType.Spirit: m_spirit = pair.m_modifier; break;
                }
        }
    }

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        /// <summary>Damage that only non-player characters take.</summary>
        public float m_nonPlayer;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit + m_nonPlayer;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier; m_nonPlayer += other.m_nonPlayer * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier;
            m_spirit *= multiplier; m_nonPlayer *= multiplier;
        }

        IEnumerable<(string Name, float Value)> Rows()
        {
            yield return ("Damage", m_damage); yield return ("Blunt", m_blunt); yield return ("Slash", m_slash);
            yield return ("Pierce", m_pierce); yield return ("Fire", m_fire); yield return ("Frost", m_frost);
            yield return ("Lightning", m_lightning); yield return ("Poison", m_poison); yield return ("Spirit", m_spirit);
        }

        /// <summary>One line per damage type that is not zero.</summary>
        public string GetTooltipString()
        {
            var text = new StringBuilder();
            foreach (var (name, value) in Rows())
                if (value != 0f) text.Append("\n" + name + ": <color=orange>" + Number(value) + "</color>");
            return text.ToString();
        }

        /// <summary>The same lines with the range that the local player's skill gives each hit.</summary>
        public string GetTooltipString(Skills.SkillType skillType)
        {
            if (Player.m_localPlayer == null) return "";
            Player.m_localPlayer.GetSkills().GetRandomSkillRange(out var min, out var max, skillType);
            var text = new StringBuilder();
            foreach (var (name, value) in Rows())
                if (value != 0f) text.Append("\n" + name + ": <color=orange>" + Number(value) + "</color> <color=yellow>(" + Number(value * min) + "-" + Number(value * max) + ")</color>");
            return text.ToString();
        }

        static string Number(float value) => Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public HitType m_hitType;

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        var view = ZNetScene.instance.FindInstance(m_attacker);
        return view ? view.GetComponent<Character>() : null;
    }

    static float Factor(DamageModifier modifier) => modifier switch
    {
        DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.SlightlyResistant => 0.75f,
        DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f,
        DamageModifier.Immune or DamageModifier.Ignore => 0f, _ => 1f
    };

    /// <summary>Scales each damage type by its modifier and reports the one that mattered most.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        var significant = DamageModifier.Normal;
        float strongest = 0f;
        float Resist(float value, DamageType type)
        {
            var modifier = modifiers.GetModifier(type);
            if (value > 0f && Math.Abs(Factor(modifier) - 1f) > strongest)
            {
                strongest = Math.Abs(Factor(modifier) - 1f);
                significant = modifier;
            }
            return value * Factor(modifier);
        }
        m_damage.m_blunt = Resist(m_damage.m_blunt, DamageType.Blunt);
        m_damage.m_slash = Resist(m_damage.m_slash, DamageType.Slash);
        m_damage.m_pierce = Resist(m_damage.m_pierce, DamageType.Pierce);
        m_damage.m_chop = Resist(m_damage.m_chop, DamageType.Chop);
        m_damage.m_pickaxe = Resist(m_damage.m_pickaxe, DamageType.Pickaxe);
        m_damage.m_fire = Resist(m_damage.m_fire, DamageType.Fire);
        m_damage.m_frost = Resist(m_damage.m_frost, DamageType.Frost);
        m_damage.m_lightning = Resist(m_damage.m_lightning, DamageType.Lightning);
        m_damage.m_poison = Resist(m_damage.m_poison, DamageType.Poison);
        m_damage.m_spirit = Resist(m_damage.m_spirit, DamageType.Spirit);
        significantModifier = significant;
    }

    /// <summary>
    /// Every field is written on every call in one fixed order, with no flag mask to skip zero
    /// values as the game's serialiser has, so Deserialize must read them back in exactly this
    /// order.
    /// </summary>
    public void Serialize(ref ZPackage pkg)
    {
        var d = m_damage;
        foreach (var value in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit, d.m_nonPlayer })
            pkg.Write(value);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_pushForce);
        pkg.Write(m_statusEffectHash);
        pkg.Write(m_attacker);
        pkg.Write((int)m_skill);
        pkg.Write(m_skillLevel);
        pkg.Write((int)m_hitType);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(),
            m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle(), m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(),
            m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle(), m_nonPlayer = pkg.ReadSingle()
        };
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_pushForce = pkg.ReadSingle();
        m_statusEffectHash = pkg.ReadInt();
        m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_skillLevel = pkg.ReadSingle();
        m_hitType = (HitType)pkg.ReadInt();
    }
}
