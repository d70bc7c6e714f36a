// Stand-in for Valheim's attacks and what they make: the attack (projectile bursts and melee hits),
// projectiles (flight by velocity, gravity and drag, time to live, hits, spawns on hit, swapped
// visuals), area blasts with chained bursts, effect lists, summoning abilities, and the piece
// marker.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

[Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectiles = 1;
    public float m_damageMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1.5f;
    Humanoid m_character;
    ItemDrop.ItemData m_weapon;
    ItemDrop.ItemData m_ammoItem;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Takes the weapon in hand; a weapon that shoots ammunition needs one of it.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        // Attack.Start in this stub checks and spends no stamina, plays no animation and takes
        // only two arguments. The game's Attack.Start refuses an attack the character lacks
        // stamina for.
        m_character = character;
        m_weapon = weapon;
        m_ammoItem = null;
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        m_ammoItem = character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
        if (m_ammoItem == null) return false;
        if (--m_ammoItem.m_stack <= 0) character.GetInventory().RemoveItem(m_ammoItem);
        return true;
    }

    public void OnAttackTrigger()
    {
        if (m_attackType is AttackType.Projectile or AttackType.TriggerProjectile) FireProjectileBurst();
        else DoMeleeAttack();
    }

    HitData NewHit(Vector3 point, Vector3 dir)
    {
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(), m_skill = m_weapon.m_shared.m_skillType, m_point = point, m_dir = dir,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
        hit.m_damage.Modify(m_damageMultiplier);
        hit.SetAttacker(m_character);
        return hit;
    }

    /// <summary>Makes the projectiles of the weapon, or of its ammunition, and sets each one up.</summary>
    void FireProjectileBurst()
    {
        var prefab = m_ammoItem?.m_shared.m_attack?.m_attackProjectile ?? m_attackProjectile;
        if (prefab == null) return;
        var origin = m_character.transform.position + Vector3.up * m_attackHeight;
        var dir = m_character.transform.forward;
        // Every projectile in the burst leaves from the same point, in the same direction and at
        // the same speed. The game spreads them by the attack's accuracy and varies their launch
        // velocity.
        for (int i = 0; i < m_projectiles; i++)
        {
            var projectile = UnityEngine.Object.Instantiate(prefab, origin, m_character.transform.rotation);
            projectile.GetComponent<IProjectile>()?.Setup(m_character, dir * m_projectileVel, -1f, NewHit(origin, dir), m_weapon, m_ammoItem);
        }
    }

    /// <summary>Hits the nearest other character within reach.</summary>
    void DoMeleeAttack()
    {
        // This stub strikes only the single nearest character in any direction. The game's melee
        // attack sweeps an arc in front of the attacker and can hit several targets in one swing.
        var origin = m_character.transform.position;
        var target = Character.GetAllCharacters()
            .Where(c => c != m_character && !c.IsDead() && Vector3.Distance(c.transform.position, origin) <= m_attackRange + c.GetRadius())
            .OrderBy(c => Vector3.Distance(c.transform.position, origin)).FirstOrDefault();
        if (target != null) target.Damage(NewHit(target.GetCenterPoint(), (target.transform.position - origin).normalized));
    }
}

public partial class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius = 0.2f;
    public bool m_projectileReturn;
    public bool m_hitMidFlight;
    public bool m_bounce;
    public bool m_spawnOnTtl;
    public bool m_respawnItemOnHit;
    public bool m_onlySpawnedProjectilesDealDamage;
    public ItemDrop.ItemData m_spawnItem;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new();
    public EffectList m_hitEffects = new();
    public EffectList m_hitWaterEffects = new();
    public EffectList m_spawnOnHitEffects = new();
    public GameObject m_visual;
    ZNetView m_nview;
    Vector3 m_vel;
    bool m_didHit;
    bool m_changedVisual;
    Character m_owner;
    HitData m_originalHitData;
    ItemDrop.ItemData m_weapon;
    ItemDrop.ItemData m_ammo;
    float m_hitNoise;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        m_ammo = ammo;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        if (hitData == null) return;
        m_originalHitData = hitData;
        m_damage = hitData.m_damage;
    }

    void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateVisual();
        if (!m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        if (!m_didHit)
        {
            var from = transform.position;
            m_vel += Vector3.down * (m_gravity * dt);
            m_vel -= m_vel * Math.Min(1f, m_drag * dt);
            var to = from + m_vel * dt;
            transform.position = to;
            if (FirstHit(from, to) is { } target)
            {
                OnHit(target.GetComponent<Collider>(), target.GetCenterPoint(), false, -m_vel.normalized);
                return;
            }
        }
        if (m_ttl > 0f)
        {
            m_ttl -= dt;
            if (m_ttl <= 0f)
            {
                if (m_spawnOnTtl) SpawnOnHit(null, null, -m_vel.normalized);
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }

    /// <summary>The first living character other than the owner that the step's path passes through.</summary>
    Character FirstHit(Vector3 from, Vector3 to)
    {
        // Only characters can stop this stub's projectile. The game casts against world colliders,
        // so terrain and buildings also end its flight.
        var path = to - from;
        foreach (var character in Character.GetAllCharacters())
        {
            if (character == m_owner || character.IsDead()) continue;
            var centre = character.GetCenterPoint();
            float t = path.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(centre - from, path) / path.sqrMagnitude) : 0f;
            if (Vector3.Distance(from + path * t, centre) <= character.GetRadius() + m_rayRadius) return character;
        }
        return null;
    }

    /// <summary>Swaps in the visual named in the ZDO, once.</summary>
    void UpdateVisual()
    {
        if (m_changedVisual || !m_nview.IsValid()) return;
        var visual = m_nview.GetZDO().GetString(ZDOVars.s_visual);
        if (visual == "" || ZNetScene.instance?.GetPrefab(visual) is not { } prefab) return;
        if (m_visual) UnityEngine.Object.Destroy(m_visual);
        m_visual = UnityEngine.Object.Instantiate(prefab, transform);
        m_changedVisual = true;
    }

    void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        var character = collider ? collider.GetComponentInParent<Character>() : null;
        // The m_aoe radius is ignored in this stub, so only the character struck takes damage. The
        // game's projectile with an area value also damages what stands around the hit point.
        if (character != null && !m_onlySpawnedProjectilesDealDamage)
        {
            var hit = m_originalHitData?.Clone() ?? new HitData();
            hit.m_damage = m_damage;
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            character.Damage(hit);
        }
        (water ? m_hitWaterEffects : m_hitEffects).Create(hitPoint, Quaternion.identity, null, 1f, -1, ZDOID.None);
        SpawnOnHit(collider ? collider.gameObject : null, collider, normal);
        ZNetScene.instance.Destroy(gameObject);
    }

    void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        var position = transform.position;
        var rotation = transform.rotation;
        if (m_spawnOnHit != null)
        {
            var spawned = UnityEngine.Object.Instantiate(m_spawnOnHit, position, rotation);
            spawned.GetComponent<IProjectile>()?.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
        }
        if (m_randomSpawnOnHit.Count > 0)
        {
            var prefab = m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)];
            var spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            spawned.GetComponent<IProjectile>()?.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
        }
        m_spawnOnHitEffects.Create(position, Quaternion.identity, null, 1f, -1, ZDOID.None);
    }
}

public partial class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public float m_hitInterval = 1f;
    public EffectList m_hitEffects = new();
    /// <summary>A burst that this area spawns after the chain delay.</summary>
    public GameObject m_chainObjectType;
    public float m_chainStartDelay = 0.5f;
    ZNetView m_nview;
    Character m_owner;
    HitData m_hitData;
    ItemDrop.ItemData m_item;
    ItemDrop.ItemData m_ammo;
    float m_hitTimer;
    float m_chainTimer = -1f;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        m_item = item;
        m_ammo = ammo;
        if (hitData != null) m_damage = hitData.m_damage;
        if (m_chainObjectType != null) m_chainTimer = m_chainStartDelay;
    }

    void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    public void CustomFixedUpdate(float dt)
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        if (m_chainTimer > 0f)
        {
            m_chainTimer -= dt;
            if (m_chainTimer <= 0f)
            {
                var burst = UnityEngine.Object.Instantiate(m_chainObjectType, transform.position, transform.rotation);
                burst.GetComponent<IProjectile>()?.Setup(null, Vector3.zero, -1f, m_hitData, m_item, m_ammo);
            }
        }
        if (m_hitInterval > 0f)
        {
            m_hitTimer -= dt;
            if (m_hitTimer <= 0f)
            {
                m_hitTimer = m_hitInterval;
                foreach (var character in Character.GetAllCharacters().ToArray())
                    if (character && Vector3.Distance(character.GetCenterPoint(), transform.position) <= m_radius + character.GetRadius())
                        OnHit(character.GetComponent<Collider>(), character.GetCenterPoint());
            }
        }
        m_ttl -= dt;
        if (m_ttl <= 0f && this) ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Damages the character hit, unless it is the owner or one of the owner's friends.</summary>
    bool OnHit(Collider collider, Vector3 hitPoint)
    {
        var character = collider ? collider.GetComponentInParent<Character>() : null;
        // The rule for whom to hit is fixed in this stub: never the owner, and only the owner's
        // enemies when there is an owner. The game's Aoe chooses these through flags for hitting
        // the owner, friends and enemies.
        if (character == null || character == m_owner || m_owner != null && !BaseAI.IsEnemy(m_owner, character) || character.IsDead()) return false;
        var hit = m_hitData?.Clone() ?? new HitData();
        hit.m_damage = m_damage;
        hit.m_point = hitPoint;
        if (m_owner != null) hit.SetAttacker(m_owner);
        character.Damage(hit);
        m_hitEffects.Create(hitPoint, Quaternion.identity, null, 1f, -1, ZDOID.None);
        return true;
    }
}

[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    /// <summary>Makes each enabled effect of the variant at the position.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parent = default)
    {
        var made = new List<GameObject>();
        foreach (var data in m_effectPrefabs)
        {
            if (!data.m_enabled || data.m_prefab == null || variant >= 0 && data.m_variant >= 0 && data.m_variant != variant) continue;
            var effect = UnityEngine.Object.Instantiate(data.m_prefab, basePos, baseRot);
            if (data.m_attach && baseParent != null) effect.transform.SetParent(baseParent, true);
            if (data.m_scale) effect.transform.localScale = Vector3.one * scale;
            made.Add(effect);
        }
        return made.ToArray();
    }
}

public partial class SpawnAbility : MonoBehaviour, IProjectile
{
    public GameObject[] m_spawnPrefab = Array.Empty<GameObject>();
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    public bool m_tamed = true;
    public float m_spawnRadius = 2f;

    /// <summary>Summons the creatures around the owner; tamed ones follow it.</summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        int count = UnityEngine.Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        var centre = owner ? owner.transform.position : transform.position;
        for (int i = 0; i < count && m_spawnPrefab.Length > 0; i++)
        {
            var prefab = m_spawnPrefab[UnityEngine.Random.Range(0, m_spawnPrefab.Length)];
            float angle = i * Mathf.PI * 2f / Math.Max(1, count);
            var spawned = UnityEngine.Object.Instantiate(prefab, centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * m_spawnRadius, Quaternion.identity);
            if (!m_tamed || !spawned.TryGetComponent(out Character character)) continue;
            character.SetTamed(true);
            if (owner != null && spawned.TryGetComponent(out MonsterAI ai)) ai.SetFollowTarget(owner.gameObject);
        }
        ZNetScene.instance?.Destroy(gameObject);
    }
}

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
}
