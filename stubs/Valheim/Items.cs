// Stand-in for Valheim's items: the dropped item with its item data (shared data, durability,
// custom data, equipped flag, damage by quality), and the inventory with its equipped items.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ZNetScene.instance != null)
            m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(ZNetView.GetPrefabName(gameObject));
    }

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs = 11, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, AmmoNonEquipable = 23, Trinket = 24 }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public SharedData m_shared = new();
        [NonSerialized] public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        public ItemData Clone()
        {
            var clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.Torch;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>The base damages plus the per-level damages for each quality above the first.</summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            var damage = m_shared.m_damages;
            if (quality > 1) damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }
    }

    [Serializable]
    public partial class SharedData
    {
        public string m_name = "";
        public ItemData.ItemType m_itemType = ItemData.ItemType.Misc;
        public Sprite[] m_icons = Array.Empty<Sprite>();
        public bool m_useDurability;
        public float m_maxDurability = 100f;
        public float m_armor;
        public Skills.SkillType m_skillType = Skills.SkillType.None;
        public HitData.DamageTypes m_damages;
        public HitData.DamageTypes m_damagesPerLevel;
        public List<HitData.DamageModPair> m_damageModifiers = new();
        public Attack m_attack;
        public string m_ammoType = "";
    }
}

public partial class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new();

    /// <summary>
    /// Items are only appended here, with no grid slot, stacking or weight, so the call fails only
    /// on null or on an item already held; the game's inventory also refuses items when it has no
    /// room.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item)) return false;
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (item != null) item.m_equipped = false;
        return m_inventory.Remove(item);
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(item => item.m_equipped).ToList();

    /// <summary>The first ammunition of the given ammo type.</summary>
    public ItemDrop.ItemData GetAmmoItem(string ammoName)
        => m_inventory.FirstOrDefault(item => item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable
            && item.m_shared.m_ammoType == ammoName && item.m_stack > 0);
}
