// Stand-in for the expansion's staff summons (PoV): its starter staves and the calls they make
// (summons per cast, each minion kept by the player and holding its reservation), the eitr gate
// before a staff's attack, game staves' summons (a pending summon recorded at the cast, sized when
// the game's spawn ability runs and claimed creature by creature), and the one-minion jewel.
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class StarterStaves
    {
        static readonly int KeeperKey = "pt_minion_keeper".GetStableHashCode();
        static readonly int CostKey = "pt_minion_cost".GetStableHashCode();
        static readonly int BornKey = "pt_minion_born".GetStableHashCode();
        static readonly int LifeKey = "pt_minion_life".GetStableHashCode();
        static readonly AccessTools.FieldRef<Attack, Humanoid> Caster = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        /// <summary>The base reservation of a creature that a game staff summons.</summary>
        public const float VanillaCost = 20f;
        /// <summary>The game staff summon cast last, until its creatures are claimed.</summary>
        static Pending last;

        /// <summary>What a staff summons: the creature, its reservation and its lifetime in seconds
        /// (negative: for ever).</summary>
        public sealed partial class Call
        {
            public string Prefab = "";
            public float Cost = 10f;
            public float Lifetime = 60f;
        }

        /// <summary>A game staff's summon between its cast and its claims.</summary>
        public sealed partial class Pending
        {
            public float Cost;
            public string Staff = "";
            public int Quality = 1;
            /// <summary>Set once the spawn ability's count was decided.</summary>
            public bool Sized;
            /// <summary>Creatures still to claim.</summary>
            public int Left;
        }

        /// <summary>PoV's starter staves by item prefab name.</summary>
        public static readonly Dictionary<string, Call> Calls = new(StringComparer.Ordinal)
        {
            ["PT_StaffBoar"] = new Call { Prefab = "Boar", Cost = 10f, Lifetime = 60f }
        };

        /// <summary>PoV's setting: game staves summon their own count, without the per-cast bonus.</summary>
        public static bool VanillaSummons { get; set; }

        static StatSet Stats => Progress.Current?.Stats ?? new StatSet();

        public static int PerCast(StatSet stats) => Math.Max(1, 1 + (int)(stats?.Get("MinionsPerCast") ?? 0f));

        public static float ReserveOf(Call call, StatSet stats, int quality) => ReserveOf(call.Cost, stats, quality);

        /// <summary>A reservation: the base cost, a quarter more for each staff quality above the
        /// first, raised by the player's reservation increases.</summary>
        public static float ReserveOf(float cost, StatSet stats, int quality)
            => Math.Max(0f, cost * (1f + 0.25f * Math.Max(0, quality - 1)) * (1f + (stats?.Get("MinionReserve." + ModForm.Inc) ?? 0f)));

        /// <summary>Whether the eitr that the held reservations leave free covers one more.</summary>
        public static bool EitrForCall(Player player, float cost)
            => player != null && !player.IsDead() && Stats.Get(StatId.MaxEitrFlat) - MinionReserve.Reserved >= cost;

        static bool IsGameStaff(ItemDrop.ItemData weapon)
            => weapon?.m_shared.m_attack?.m_attackProjectile is { } shot && shot.TryGetComponent(out SpawnAbility _);

        /// <summary>Summons one minion of the call: kept by the player, following it, living for the
        /// lifetime and holding its reservation, which lapses with that time and kills it.</summary>
        public static bool Summon(Player player, Call call, int quality, Vector3 at, ref Character minion, bool quiet, int index, ItemDrop.ItemData staff, float lifetime)
        {
            minion = null;
            var prefab = ZNetScene.instance?.GetPrefab(call.Prefab);
            if (player == null || prefab == null) return false;
            float cost = ReserveOf(call, Stats, quality);
            var body = UnityEngine.Object.Instantiate(prefab, at, player.transform.rotation);
            if (!body.TryGetComponent(out minion) || !body.TryGetComponent(out ZNetView view) || !view.IsOwner())
            {
                ZNetScene.instance.Destroy(body);
                minion = null;
                return false;
            }
            var zdo = view.GetZDO();
            zdo.Set(KeeperKey, player.GetPlayerID());
            zdo.Set(CostKey, cost);
            zdo.Set(BornKey, ZNet.instance.GetTime().Ticks);
            zdo.Set(LifeKey, lifetime);
            minion.SetTamed(true);
            if (body.TryGetComponent(out MonsterAI ai)) ai.SetFollowTarget(player.gameObject);
            body.AddComponent<MinionLife>().Begin();
            var kept = minion;
            MinionReserve.Hold(zdo.m_uid, cost, lifetime, lifetime >= 0f, () => { if (kept && !kept.IsDead()) kept.SetHealth(0f); }, true);
            return true;
        }

        /// <summary>Makes the local player the keeper of a creature that the pending game staff summon
        /// spawned, holding the summon's reservation for it.</summary>
        public static void ClaimVanilla(Character creature)
        {
            var pending = last;
            var player = Player.m_localPlayer;
            if (pending == null || !pending.Sized || player == null || creature == null || !creature.IsTamed()
                || !creature.TryGetComponent(out ZNetView view) || !view.IsOwner() || view.GetZDO().GetLong(KeeperKey) != 0L) return;
            var zdo = view.GetZDO();
            float cost = ReserveOf(VanillaCost, Stats, pending.Quality);
            zdo.Set(KeeperKey, player.GetPlayerID());
            zdo.Set(CostKey, cost);
            MinionReserve.Hold(zdo.m_uid, cost, 0f, false, null, false);
            if (--pending.Left <= 0) last = null;
        }

        /// <summary>After the game's attack with a starter staff: the call's summons of one cast,
        /// around the caster.</summary>
        public static partial class Summon_Cast
        {
            public static void Postfix(Attack __instance, Call call)
            {
                if (Caster(__instance) is not Player player || call == null) return;
                var staff = Weapon(__instance);
                int count = PerCast(Stats);
                for (int i = 0; i < count; i++)
                {
                    Character minion = null;
                    var at = player.transform.position + Quaternion.Euler(0f, 360f * i / count, 0f) * Vector3.forward * 2f;
                    Summon(player, call, staff?.m_quality ?? 1, at, ref minion, i > 0, i, staff, call.Lifetime);
                }
            }
        }

        /// <summary>Before the game's attack with a starter staff: refused unless the free eitr holds
        /// one more minion of its call.</summary>
        public static partial class Summon_Gate
        {
            public static bool Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
            {
                if (character is not Player player || weapon?.m_dropPrefab == null || !Calls.TryGetValue(weapon.m_dropPrefab.name, out var call)) return true;
                return EitrForCall(player, ReserveOf(call, Stats, weapon.m_quality));
            }
        }

        /// <summary>Before the game's attack with a game staff that summons: the same gate, at a game
        /// summon's reservation.</summary>
        public static partial class Vanilla_Gate
        {
            public static bool Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
            {
                if (character is not Player player || !IsGameStaff(weapon)) return true;
                return EitrForCall(player, ReserveOf(VanillaCost, Stats, weapon.m_quality));
            }
        }

        /// <summary>When the local player's game staff attacks: records the pending summon with its
        /// reservation.</summary>
        public static partial class Vanilla_Cast
        {
            public static void Prefix(Attack __instance)
            {
                var staff = Weapon(__instance);
                if (Caster(__instance) != Player.m_localPlayer || !IsGameStaff(staff)) return;
                var pending = new Pending { Staff = staff.m_dropPrefab ? staff.m_dropPrefab.name : "", Quality = staff.m_quality };
                pending.Cost = ReserveOf(VanillaCost, Stats, staff.m_quality);
                last = pending;
            }
        }

        /// <summary>Before the game's spawn ability of the pending summon runs: sizes it; unless game
        /// staves keep their own count, it spawns its minimum and the per-cast bonus.</summary>
        public static partial class Vanilla_Count
        {
            public static void Prefix(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
            {
                var pending = last;
                if (pending == null || pending.Sized || owner != Player.m_localPlayer || item?.m_dropPrefab == null || item.m_dropPrefab.name != pending.Staff) return;
                pending.Sized = true;
                if (!VanillaSummons)
                    __instance.m_minToSpawn = __instance.m_maxToSpawn = Math.Max(0, __instance.m_minToSpawn) + PerCast(Stats) - 1;
                pending.Left = __instance.m_maxToSpawn;
            }
        }
    }

    public static partial class RadiusJewels
    {
        /// <summary>Whether the one-minion jewel's rule holds: its stat is set.</summary>
        public static bool ThroneOn(StatSet stats) => stats != null && stats.Get("OneMinion") > 0f;
    }
}
