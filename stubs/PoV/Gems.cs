// Stand-in for the expansion's gem spells (PoV): gem nodes, spells cast from another source than a
// staff, and the projectiles gems shoot.
using System;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>A gem socketed in an item's gem graph.</summary>
    public sealed partial class Node
    {
        public string Id = "";
        public int Level = 1;
    }

    public static partial class StaffSpells
    {
        /// <summary>A projectile spell: what it shoots, how fast, with what damage.</summary>
        public sealed partial class Spell
        {
            public GameObject Projectile;
            public float Speed = 20f;
            public HitData.DamageTypes Damage;
            public GameObject Impact;
        }

        /// <summary>Casts a gem's spell from a source other than the staff: it shoots along the
        /// caster's facing.</summary>
        public static void ForeignCast(Spell spell, Node node, ItemDrop.ItemData staff, Player caster)
        {
            if (spell?.Projectile == null || caster == null) return;
            var hit = new HitData { m_damage = spell.Damage, m_skill = Skills.SkillType.ElementalMagic, m_hitType = HitData.HitType.PlayerHit };
            hit.SetAttacker(caster);
            GemRuntime.Shoot(spell.Projectile, caster, caster.transform.position + Vector3.up * 1.5f, caster.transform.forward, spell.Speed, hit, node, spell.Impact, staff);
        }
    }

    public static partial class GemRuntime
    {
        /// <summary>Makes a gem projectile and sets it up; the impact, if any, spawns where it hits.</summary>
        public static Projectile Shoot(GameObject prefab, Player caster, Vector3 origin, Vector3 direction, float speed, HitData hit, Node node, GameObject impact, ItemDrop.ItemData staff)
        {
            var shot = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.identity);
            if (!shot.TryGetComponent(out Projectile projectile)) { ZNetScene.instance?.Destroy(shot); return null; }
            if (impact != null) projectile.m_spawnOnHit = impact;
            projectile.Setup(caster, direction.normalized * speed, -1f, hit, staff, null);
            return projectile;
        }
    }
}
