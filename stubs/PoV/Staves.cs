// Stand-in for the expansion's staff summons (PoV): a staff's summon call, summoning a minion kept
// by the player, and claiming a creature that a game staff summoned.
using System;
using UnityEngine;

namespace PassiveTree
{
    public static partial class StarterStaves
    {
        static readonly int KeeperKey = "pt_minion_keeper".GetStableHashCode();

        /// <summary>What a staff summons.</summary>
        public sealed partial class Call
        {
            public string Prefab = "";
            public float Cost = 10f;
        }

        /// <summary>Summons one minion of the call near the player and makes the player its keeper.</summary>
        public static bool Summon(Player player, Call call, int quality, Vector3 at, ref Character minion, bool quiet, int index, ItemDrop.ItemData staff, float lifetime)
        {
            minion = null;
            var prefab = ZNetScene.instance?.GetPrefab(call.Prefab);
            if (player == null || prefab == null) return false;
            var spawned = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            if (!spawned.TryGetComponent(out minion) || !spawned.TryGetComponent(out ZNetView view) || !view.IsOwner()) return false;
            view.GetZDO().Set(KeeperKey, player.GetPlayerID());
            minion.SetTamed(true);
            return true;
        }

        /// <summary>Makes the local player the keeper of a creature that a game staff summoned.</summary>
        public static void ClaimVanilla(Character creature)
        {
            var player = Player.m_localPlayer;
            if (creature == null || player == null || !creature.TryGetComponent(out ZNetView view) || !view.IsOwner()) return;
            view.GetZDO().Set(KeeperKey, player.GetPlayerID());
        }
    }
}
