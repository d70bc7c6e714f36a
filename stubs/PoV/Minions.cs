// Stand-in for the expansion's minion upkeep (PoV): the reservations its minions hold (dropped when
// the minion is gone or dead, its keeper is not the living local player, or its time is up), which
// its plug-in ticks each frame; the minion lifetime; the first swarm's taming; and the gem summons
// of the local player.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public sealed partial class Plugin
    {
        void Update()
        {
            MinionReserve.Tick(Player.m_localPlayer);
            Gems.GemSummons.mine.RemoveAll(summon => !summon);
        }
    }

    public static partial class MinionReserve
    {
        static readonly int KeeperKey = "pt_minion_keeper".GetStableHashCode();

        /// <summary>A held reservation: its amount, its deadline in network seconds and what runs
        /// when it is dropped.</summary>
        public sealed partial class Hold_
        {
            public float Amount;
            public double Until;
            public Action Released;
        }

        public static readonly Dictionary<ZDOID, Hold_> held = new();

        /// <summary>All that the held reservations take.</summary>
        public static float Reserved
        {
            get
            {
                float sum = 0f;
                foreach (var hold in held.Values) sum += hold.Amount;
                return sum;
            }
        }

        static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;

        /// <summary>Holds a reservation for the minion, for the seconds given when it expires, for
        /// ever otherwise; an existing hold stays unless replaced.</summary>
        public static void Hold(ZDOID id, float amount, float seconds, bool expires, Action released, bool replace)
        {
            if (id.IsNone() || !replace && held.ContainsKey(id)) return;
            held[id] = new Hold_ { Amount = amount, Until = expires ? Now + seconds : double.MaxValue, Released = released };
        }

        public static void Drop(ZDOID id)
        {
            if (held.Remove(id, out var hold)) hold.Released?.Invoke();
        }

        public static void Tick(Player player)
        {
            if (held.Count == 0) return;
            var ended = new List<ZDOID>();
            double now = Now;
            foreach (var pair in held)
            {
                var zdo = ZDOMan.instance?.GetZDO(pair.Key);
                if (zdo == null) ended.Add(pair.Key);
                else if (zdo.GetBool(ZDOVars.s_dead)) ended.Add(pair.Key);
                else if (player == null || player.IsDead() || zdo.GetLong(KeeperKey) != player.GetPlayerID()) ended.Add(pair.Key);
                else if (now >= pair.Value.Until) ended.Add(pair.Key);
            }
            foreach (var id in ended) Drop(id);
        }
    }

    /// <summary>A minion's lifetime: its life in seconds from its birth, both in its ZDO (a negative
    /// life never ends); when it ends, the minion dies.</summary>
    public sealed partial class MinionLife : MonoBehaviour
    {
        static readonly int BornKey = "pt_minion_born".GetStableHashCode();
        static readonly int LifeKey = "pt_minion_life".GetStableHashCode();
        ZNetView view;
        Character character;
        long born;
        float life;
        bool running;

        void Awake()
        {
            view = GetComponent<ZNetView>();
            character = GetComponent<Character>();
        }

        /// <summary>Counts from the birth in the ZDO, read afresh; a minion not yet born is born now.</summary>
        public void Begin()
        {
            if (view == null || !view.IsOwner() || ZNet.instance == null) return;
            var zdo = view.GetZDO();
            born = zdo.GetLong(BornKey);
            if (born <= 0L) zdo.Set(BornKey, born = ZNet.instance.GetTime().Ticks);
            life = zdo.GetFloat(LifeKey, 15f);
            running = true;
        }

        void Update()
        {
            if (!running || life < 0f || character == null || ZNet.instance == null || !view.IsOwner()) return;
            if ((ZNet.instance.GetTime().Ticks - born) / 1e7 < life) return;
            running = false;
            character.SetHealth(0f);
        }
    }

    /// <summary>Marks a creature of the first swarm; taming one makes it the players' own.</summary>
    public sealed partial class FirstSwarm : MonoBehaviour
    {
        public static void Tame(MonsterAI ai)
        {
            if (ai == null || !ai.TryGetComponent(out Character character)) return;
            ai.MakeTame();
            character.m_faction = Character.Faction.PlayerSpawned;
        }
    }
}

namespace PassiveTree.Gems
{
    public static partial class GemSummons
    {
        /// <summary>The local player's gem summons.</summary>
        public static List<Character> mine = new();
    }
}
