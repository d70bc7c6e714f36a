// Stand-in for the expansion's rune actions (PoV): a rune used on an item in the inventory; the
// reroll rune rolls the item's lines anew, and a unique's lines only where PoV lets them.
using System;
using System.Linq;

namespace PassiveTree.Loot
{
    /// <summary>The rune actions on an item.</summary>
    public static partial class RuneActions
    {
        public const string Reroll = "reroll";

        /// <summary>Applies the action to an item in the inventory, with the rune's own chance of
        /// the top step; tells what happened in the message, or why not in the error.</summary>
        public static bool ApplyCore(string action, ItemDrop.ItemData item, System.Random rng, float topChance, ref string message, ref string error, Inventory inventory)
        {
            if (action != Reroll) { error = "Unknown rune action " + action + "."; return false; }
            if (item == null || inventory == null || !inventory.ContainsItem(item)) { error = "The item is not in the inventory."; return false; }
            var previous = LootRoller.MaxChance;
            LootRoller.MaxChance = Math.Max(previous, topChance);
            try
            {
                if (UniqueGear.Find(item.m_dropPrefab ? item.m_dropPrefab.name : null) == null)
                {
                    if (!LootAffixes.RerollValues(item, rng)) { error = "Nothing on " + item.m_shared.m_name + " can be rerolled."; return false; }
                }
                else if (!UniqueRolls(item) || !LootAffixes.RerollValues(item, rng)) { error = "The rolls of " + item.m_shared.m_name + " are fixed."; return false; }
            }
            finally { LootRoller.MaxChance = previous; }
            message = "Rerolled " + item.m_shared.m_name + ".";
            return true;
        }

        /// <summary>Whether a unique has a line the reroll may change: generated, unsealed, with room
        /// in its tier.</summary>
        public static bool UniqueRolls(ItemDrop.ItemData item)
            => GearEnvelope.Of(item)?.Affixes.Any(entry => entry.Definition is { Generation: true } definition
                   && definition.Tier(entry.Tier) is { } tier && tier.Max > tier.Min && !ItemSeal.Is(item, entry)) == true;
    }
}
