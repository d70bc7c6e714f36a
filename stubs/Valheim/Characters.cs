// Stand-in for Valheim's characters: health, level and tameness kept in the character's ZDO, the
// damage path (Damage sends the hit to the owner, RPC_Damage resists and applies it, death follows),
// movement on foot and in flight, status effects, animation sync, the AI's enemy rule and following,
// taming, timed destruction, and the local player with inventory, skills and equip queue.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    static readonly List<Character> s_characters = new();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 4f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public bool m_flying;
    public bool m_run;
    public Vector3 m_moveDir;
    public Vector3 m_currentVel;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new();
    protected ZNetView m_nview;
    protected CapsuleCollider m_collider;
    protected SEMan m_seman;
    protected bool m_dead;
    int m_level = 1;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        m_seman = new SEMan(this, m_nview);
        s_characters.Add(this);
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
        if (m_nview.IsOwner() && GetMaxHealth() <= 0f) SetMaxHealth(m_health * m_level);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        if (m_flying) UpdateFlying(dt); else UpdateWalking(dt);
        CheckDeath();
    }

    void UpdateWalking(float dt)
    {
        if (m_moveDir.sqrMagnitude <= 0f) { m_currentVel = Vector3.zero; return; }
        float speed = m_run ? m_runSpeed : m_walkSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        m_currentVel = m_moveDir.normalized * speed;
        transform.position += m_currentVel * dt;
    }

    void UpdateFlying(float dt)
    {
        float speed = m_run ? m_flyFastSpeed : m_flySlowSpeed;
        m_currentVel = m_moveDir.normalized * speed;
        transform.position += m_currentVel * dt;
    }

    public ZNetView GetNView() => m_nview;
    public SEMan GetSEMan() => m_seman;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool IsDead() => m_dead;

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Math.Min(Math.Max(0f, health), GetMaxHealth()));
    }
    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) : m_health;
    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public int GetLevel() => m_level;
    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview != null && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_level, level);
            SetMaxHealth(m_health * level);
            SetHealth(GetMaxHealth());
        }
    }

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_collider ? m_collider.height / 2f : 1f);
    public float GetRadius() => m_collider ? m_collider.radius : 0.5f;

    /// <summary>Sends the hit to the owner of this character.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    void RPC_Damage(long sender, HitData hit)
    {
        // Unlike the game's RPC_Damage, this stub applies no blocking, backstab or stagger before
        // the damage lands; only resistances are applied first.
        if (!m_nview.IsOwner() || GetHealth() <= 0f || IsDead()) return;
        hit.ApplyResistance(m_damageModifiers, out var significant);
        ApplyDamage(hit, true, true, significant);
    }

    /// <summary>
    /// The showDamageText, triggerEffects and mod arguments are ignored in this stub, so no damage
    /// text or hit effect appears. The game's ApplyDamage uses them to show the damage number and
    /// play hit effects.
    /// </summary>
    void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        if (IsDead()) return;
        float damage = hit.m_damage.GetTotalDamage() - (IsPlayer() ? hit.m_damage.m_nonPlayer : 0f);
        SetHealth(GetHealth() - damage);
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash);
    }

    void CheckDeath()
    {
        if (IsDead() || GetHealth() > 0f) return;
        OnDeath();
    }

    void OnDeath()
    {
        if (!m_nview.IsOwner()) return;
        m_dead = true;
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_deathEffects.Create(transform.position, transform.rotation, null, 1f, -1, ZDOID.None);
        if (!IsPlayer()) ZNetScene.instance?.Destroy(gameObject);
    }
}

public partial class Humanoid : Character
{
    public Inventory m_inventory = new();
    public ItemDrop.ItemData m_unarmedWeapon;
    public Attack m_currentAttack;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Equips the item, taking off whatever was worn of the same type.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        foreach (var other in m_inventory.GetEquippedItems())
            if (other.m_shared.m_itemType == item.m_shared.m_itemType) other.m_equipped = false;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item) { if (item != null) item.m_equipped = false; }

    public ItemDrop.ItemData GetCurrentWeapon()
        => m_inventory.GetEquippedItems().FirstOrDefault(i => i.IsWeapon()) ?? m_unarmedWeapon;

    /// <summary>Starts the current weapon's attack; its trigger follows at once.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon?.m_shared.m_attack == null) return false;
        var attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        attack.OnAttackTrigger();
        return true;
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_intro;
    public bool m_teleporting;
    public float m_equipDuration = 0.5f;
    readonly List<(ItemDrop.ItemData Item, float At)> m_equipQueue = new();
    Skills m_skills;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public override bool IsPlayer() => true;
    public bool InIntro() => m_intro;
    public bool IsTeleporting() => m_teleporting;
    public Skills GetSkills() => m_skills;

    public void SetPlayerID(long id, string name)
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, id);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName) : "";

    /// <summary>Queues equipping the item; it is put on after the equip duration.</summary>
    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item != null && !IsEquipActionQueued(item)) m_equipQueue.Add((item, Time.time + m_equipDuration));
    }
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_equipQueue.Exists(entry => entry.Item == item);

    void Update()
    {
        for (int i = m_equipQueue.Count - 1; i >= 0; i--)
            if (Time.time >= m_equipQueue[i].At) { var item = m_equipQueue[i].Item; m_equipQueue.RemoveAt(i); EquipItem(item); }
    }
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14 }

    readonly Dictionary<SkillType, float> m_levels = new();

    public float GetSkillLevel(SkillType type) => m_levels.TryGetValue(type, out var level) ? level : 0f;
    public float GetSkillFactor(SkillType type) => Mathf.Clamp01(GetSkillLevel(type) / 100f);
    public void CheatRaiseSkill(string name, float value)
    {
        if (Enum.TryParse(name, true, out SkillType type)) m_levels[type] = Mathf.Clamp(GetSkillLevel(type) + value, 0f, 100f);
    }

    /// <summary>The share of full damage a hit can roll: centred on 0.4 at level 0 and 1 at level 100,
    /// 0.15 either side.</summary>
    public void GetRandomSkillRange(out float min, out float max, SkillType skillType)
    {
        float centre = Mathf.Lerp(0.4f, 1f, GetSkillFactor(skillType));
        min = Mathf.Clamp01(centre - 0.15f);
        max = Mathf.Clamp01(centre + 0.15f);
    }
}

public partial class StatusEffect
{
    public string m_name = "";
    public float m_speedModifier;
    public int NameHash() => m_name.GetStableHashCode();
}

public partial class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    /// <summary>The game's status effects by name hash, as its object database holds them.</summary>
    public static readonly Dictionary<int, StatusEffect> s_known = new();

    readonly Character m_character;
    readonly ZNetView m_nview;
    readonly List<StatusEffect> m_statusEffects = new();

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public void AddStatusEffect(StatusEffect effect)
    {
        if (!HaveStatusEffect(effect.NameHash())) m_statusEffects.Add(effect);
    }
    /// <summary>
    /// For a hash that is missing from s_known, this stub adds an empty effect named by the hash's
    /// number, while the game adds nothing for a hash its object database lacks. An effect already
    /// present is only skipped here, where the game can reset its time.
    /// </summary>
    public void AddStatusEffect(int nameHash)
    {
        if (s_known.TryGetValue(nameHash, out var effect)) AddStatusEffect(effect);
        else if (!HaveStatusEffect(nameHash)) m_statusEffects.Add(new StatusEffect { m_name = nameHash.ToString() });
    }
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(e => e.NameHash() == nameHash || e.m_name == nameHash.ToString());

    /// <summary>Scales a movement speed by every active effect's speed modifier.</summary>
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (var effect in m_statusEffects) speed += baseSpeed * effect.m_speedModifier;
    }
}

public partial class ZSyncAnimation : MonoBehaviour
{
    ZNetView m_nview;
    Animator m_animator;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid()) SyncParameters(Time.fixedDeltaTime, false);
    }

    /// <summary>The owner publishes the animator's speed; other peers take it.</summary>
    void SyncParameters(float dt, bool force)
    {
        // Only the animator's speed travels here, and force is ignored. The game's ZSyncAnimation
        // also carries the bool, float and int parameters and the triggers that are set through
        // it.
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner()) zdo.Set(ZDOVars.s_animSpeed, m_animator.speed);
        else m_animator.speed = zdo.GetFloat(ZDOVars.s_animSpeed, m_animator.speed);
    }

    public void SetSpeed(float speed) => m_animator.speed = speed;
}

public partial class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Characters of one faction are friends; tamed creatures side with the players.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b || a == null || b == null) return false;
        bool aTamed = a.IsTamed(), bTamed = b.IsTamed();
        var aFaction = aTamed ? Character.Faction.Players : a.GetFaction();
        var bFaction = bTamed ? Character.Faction.Players : b.GetFaction();
        if (aFaction == Character.Faction.PlayerSpawned) aFaction = Character.Faction.Players;
        if (bFaction == Character.Faction.PlayerSpawned) bFaction = Character.Faction.Players;
        if (aFaction == bFaction) return false;
        return aFaction != Character.Faction.Dverger && bFaction != Character.Faction.Dverger;
    }

    public void Alert()
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_alert, true);
    }
}

public partial class MonsterAI : BaseAI
{
    GameObject m_follow;

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;

    public void MakeTame()
    {
        m_character.SetTamed(true);
        m_follow = null;
    }
}

public partial class Tameable : MonoBehaviour
{
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    public bool m_startsTamed;
    Character m_character;
    MonsterAI m_monsterAI;
    ZNetView m_nview;

    void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
        if (m_startsTamed && m_character) m_character.SetTamed(true);
    }

    /// <summary>Toggles following the user.</summary>
    public void Command(Humanoid user, bool message = true)
    {
        // The message argument is ignored in this stub, so the user is not told whether the
        // creature now follows or stays, unlike the game, which shows that message.
        if (!m_character.IsTamed() || m_monsterAI == null) return;
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_follow, follow && user is Player p ? p.GetPlayerName() : "");
    }
}

public partial class CharacterTimedDestruction : MonoBehaviour
{
    public float m_timeoutMin = 1f;
    public float m_timeoutMax = 1f;
    public bool m_triggerOnAwake;
    ZNetView m_nview;
    Character m_character;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger() => InvokeRepeating("DestroyNow", UnityEngine.Random.Range(m_timeoutMin, m_timeoutMax), 1f);

    public void Trigger(float timeout) => InvokeRepeating("DestroyNow", timeout, 1f);

    /// <summary>Kills the character through the damage path, as the game does.</summary>
    void DestroyNow()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character == null) return;
        var hit = new HitData { m_point = transform.position };
        hit.m_damage.m_damage = 99999f;
        m_character.Damage(hit);
    }
}
