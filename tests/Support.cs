// Shared test support: unique items made as the game makes them, worn by the local player, and the
// gated Void and fate installs made with exactly the calls the plug-in makes after its gates.
using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;
using Valheiman.Api;

namespace BeyondUniques.Tests
{
    public static class Gear
    {
        /// <summary>Spawns the unique's prefab, as the game makes an item, and takes its item data;
        /// each given roll replaces the rolled number of that affix line (its value follows the
        /// line's scale).</summary>
        internal static ItemDrop.ItemData Make(UniqueDefinition unique, params (int Index, float Roll)[] rolls)
            => Make(unique.Prefab, rolls.Select(r => (unique.AffixId(r.Index), r.Roll)).ToArray());

        internal static ItemDrop.ItemData Make(string prefab, params (string Affix, float Roll)[] rolls)
        {
            var drop = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Vector3.zero, Quaternion.identity);
            var item = drop.GetComponent<ItemDrop>().m_itemData;
            ZNetScene.instance.Destroy(drop);
            var envelope = GearEnvelope.Of(item);
            foreach (var (affix, roll) in rolls)
            {
                var entry = envelope.Affixes.Single(e => e.Def == affix);
                var scale = entry.Definition.Mods[0].Scale;
                entry.Mods[0].Rolled = roll;
                entry.Mods[0].Value = roll * scale;
            }
            if (envelope != null) envelope.Write(item);
            ItemAffixes.Invalidate(item);
            return item;
        }

        /// <summary>Puts the item on the player as PoV's equipment does: a ring into the first ring
        /// cell, opened; anything else into the inventory, equipped, and into the open cell of its
        /// kind. A frame runs, so the worn rolls are read afresh.</summary>
        internal static ItemDrop.ItemData Wear(Player player, ItemDrop.ItemData item)
        {
            var kind = UniqueCatalog.All.Single(u => u.Prefab == item.m_dropPrefab.name).Kind;
            var cell = kind == "ring" ? "ring.left" : kind == "helmet" ? "helmet" : kind;
            if (kind != "ring")
            {
                player.GetInventory().AddItem(item);
                player.EquipItem(item);
            }
            Equipment.Put(player, cell, item);
            Equipment.SetOpen(player, cell, true);
            Frame.Run();
            return item;
        }

        /// <summary>Takes everything off the player and empties its cells and inventory.</summary>
        internal static void Strip(Player player)
        {
            foreach (var item in player.GetInventory().GetAllItems().ToList()) player.GetInventory().RemoveItem(item);
            foreach (var cell in Equipment.Cells)
            {
                Equipment.Put(player, cell.Id, null);
                Equipment.SetOpen(player, cell.Id, false);
            }
            Equipment.On = true;
            Frame.Run();
        }
    }

    /// <summary>The Void install behind the plug-in's gate: the calls InstallVoid makes after it, on
    /// Harmony instances of the test's own; Dispose undoes them as StopVoid does. PoV keeps
    /// registered attributes, so they are registered once per process.</summary>
    public sealed class VoidGate : IDisposable
    {
        static bool registered;
        internal static readonly VoidIcons Icons = new();
        internal static readonly ManualLogSource Log = new("Beyond Uniques");
        readonly Harmony hooks = new("tests.void"), menus = new("tests.void.menus"), effects = new("tests.void.effects"), spells = new("tests.void.spells");

        public VoidGate()
        {
            if (!registered)
            {
                registered = true;
                if (!VoidPassives.Register()) throw new InvalidOperationException("PoV rejected a Void attribute.");
                Icons.Load();
            }
            var tree = new VoidTreeBridge(typeof(Pov).Assembly, Log, Icons);
            VoidDamage.Install(hooks);
            TimeRot.Install(hooks);
            tree.Install(hooks);
            VoidDamage.Enabled = true;
            Optional(menus, VoidPresentation.Install, "Void damage previews");
            Optional(effects, VoidEffects.Install, "Void effect tint");
            Optional(spells, VoidSpellEffects.Install, "Void scripted spell tint");
        }

        /// <summary>As the plug-in's InstallOptional: a failing installer is unpatched and logged.</summary>
        static void Optional(Harmony harmony, Action<Harmony> install, string label)
        {
            try { install(harmony); }
            catch (Exception exception) { harmony.UnpatchSelf(); Log.LogWarning(label + " disabled: " + exception.GetBaseException().Message); }
        }

        public void Dispose()
        {
            VoidDamage.Enabled = false;
            VoidTreeBridge.Reset();
            menus.UnpatchSelf(); effects.UnpatchSelf(); spells.UnpatchSelf(); hooks.UnpatchSelf();
            VoidEffects.ClearPending(); VoidEffectTextures.Clear(); TimeRotSmoke.Clear();
        }
    }
}
