// The host's part: what BepInEx and the game do around the plug-in. The loader puts the expansion's
// plug-in and this one on a GameObject; the world loads the game's network, console, scene and
// prefabs; the game creates the local player.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BeyondUniques.Example
{
    /// <summary>
    /// Each step needs the one before it: StartPlugins must come before Load, because the
    /// expansion's Awake patches ZNetScene's Awake. SpawnPlayer looks its prefab up through
    /// ZNetScene.instance, so it needs Load to have built the scene.
    /// </summary>
    public static class World
    {
        public static GameObject Loader { get; private set; }
        /// <summary>
        /// Null until Load has run.
        /// </summary>
        public static Terminal Console { get; private set; }

        /// <summary>Loads the plug-ins as BepInEx does: the expansion first, then this plug-in.</summary>
        public static BeyondUniquesPlugin StartPlugins()
        {
            Loader = new GameObject("BepInEx_Manager");
            // Both plug-ins are registered before either component is added, so the table is
            // already filled when AddComponent runs their Awake methods.
            Register(typeof(PassiveTree.Plugin));
            Register(typeof(BeyondUniquesPlugin));
            // The expansion is added first so that its Harmony patch on ZNetScene's Awake is in
            // place before Load creates the scene.
            Loader.AddComponent<PassiveTree.Plugin>();
            return Loader.AddComponent<BeyondUniquesPlugin>();
        }

        static void Register(System.Type plugin)
        {
            var info = (BepInPlugin)System.Attribute.GetCustomAttribute(plugin, typeof(BepInPlugin));
            // The indexer overwrites, so registering the same type twice replaces its entry
            // instead of throwing.
            Chainloader.PluginInfos[info.GUID] = new PluginInfo(info);
        }

        /// <summary>Loads the world: the network root, the console and the scene with the game's
        /// prefabs. The scene wakes once its prefabs are set, as a loaded scene does.</summary>
        public static void Load()
        {
            var network = new GameObject("_NetScene");
            // While the object is inactive, Unity holds back Awake on the components added to it.
            // ZNetScene, and with it the expansion's patched-in MakeAll, only wakes at
            // SetActive(true), after m_prefabs is filled. Without this, MakeAll would find no
            // donor prefabs.
            network.SetActive(false);
            network.AddComponent<ZNet>();
            var scene = network.AddComponent<ZNetScene>();
            // Prefabs is a lazy iterator; AddRange enumerates it here, and that is when each
            // prefab is built.
            scene.m_prefabs.AddRange(Prefabs());
            network.SetActive(true);
            Console = new GameObject("Console").AddComponent<Terminal>();
        }

        /// <summary>Spawns the local player at the origin, as the game does after loading.</summary>
        public static Player SpawnPlayer(string name = "Tester")
        {
            // GetPrefab looks in the scene filled by Load; the new object copies the "Player"
            // prefab.
            var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
            player.SetLocalPlayer();
            // The ID is the stable hash of the name, so the same name gives the same player ID on
            // every run.
            player.SetPlayerID(name.GetStableHashCode(), name);
            return player;
        }

        static IEnumerable<GameObject> Prefabs()
        {
            // The arrow is built first because the ArrowWood lambda below captures it as its
            // attack projectile.
            var arrow = Prefab("bow_projectile");
            var projectile = arrow.AddComponent<Projectile>();
            projectile.m_gravity = 5f;
            projectile.m_ttl = 4f;
            yield return arrow;

            yield return Item("Bow", ItemDrop.ItemData.ItemType.Bow, shared =>
            {
                shared.m_skillType = Skills.SkillType.Bows;
                shared.m_damages.m_pierce = 22f;
                shared.m_ammoType = "$ammo_arrows";
                shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_projectileVel = 30f };
            });
            yield return Item("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, shared =>
            {
                shared.m_damages.m_pierce = 22f;
                shared.m_ammoType = "$ammo_arrows";
                shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = arrow };
            });
            yield return Item("TrinketSilverDamage", ItemDrop.ItemData.ItemType.Trinket, _ => { });
            yield return Item("ArmorPaddedGreaves", ItemDrop.ItemData.ItemType.Legs, shared => { shared.m_armor = 14f; shared.m_useDurability = true; });
            yield return Item("ArmorDeepNorthMediumChest", ItemDrop.ItemData.ItemType.Chest, shared =>
            {
                shared.m_armor = 30f;
                shared.m_useDurability = true;
                shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant });
                shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Resistant });
            });
            yield return Item("HelmetCarapace", ItemDrop.ItemData.ItemType.Helmet, shared => { shared.m_armor = 28f; shared.m_useDurability = true; });

            // The player and the boar get a ZNetView and a collider from Creature; the 25 and 10
            // health values are set on the components below.
            var player = Creature("Player", 25f);
            player.AddComponent<Skills>();
            player.AddComponent<Player>().m_health = 25f;
            yield return player;

            var boar = Creature("Boar", 10f);
            boar.AddComponent<Character>().m_health = 10f;
            boar.AddComponent<MonsterAI>();
            yield return boar;
        }

        static GameObject Prefab(string name)
        {
            var prefab = GameObject.Prefab(name);
            // Every prefab made here carries a ZNetView.
            prefab.AddComponent<ZNetView>();
            return prefab;
        }

        static GameObject Creature(string name, float health)
        {
            var prefab = Prefab(name);
            prefab.AddComponent<CapsuleCollider>();
            return prefab;
        }

        static GameObject Item(string name, ItemDrop.ItemData.ItemType type, System.Action<ItemDrop.SharedData> setup)
        {
            // Name, type and drop prefab are set before setup runs, so the setup lambda sees them
            // and can still override any of them.
            var prefab = Prefab(name);
            var drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_itemType = type;
            // The item's drop prefab points back at its own prefab.
            drop.m_itemData.m_dropPrefab = prefab;
            setup(drop.m_itemData.m_shared);
            return prefab;
        }
    }
}
