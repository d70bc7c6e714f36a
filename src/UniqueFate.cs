/*
 * Lets the rune reroll action reroll the fixed stat rolls of catalog uniques within the ranges
 * each unique defines. A transpiler redirects the second of exactly two RerollValues calls in
 * ApplyCore to Reroll, which falls back to the ordinary reroll for items not in the catalog. A
 * postfix on the eligibility check admits uniques that have at least one rerollable roll. Both
 * paths validate each roll through EligibleRoll, which accepts an entry only when its definition,
 * tier, placement, step grid and stored values all still match the catalog, and a reroll writes
 * back only if some roll changed.
 */
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeyondUniques;

internal static class UniqueFate
{
    /// <summary>
    /// Margin for comparing stored floats with range bounds and the step grid.
    /// </summary>
    private const float FloatTolerance = .0001f;

    internal static void Install(Harmony harmony)
    {
        var byRef = typeof(string).MakeByRefType();
        var coreRoll = PovUniqueGear.Require(typeof(RuneActions),
            "ApplyCore", typeof(bool), typeof(string), typeof(ItemDrop.ItemData),
            typeof(Random), typeof(float), byRef, byRef, typeof(Inventory));
        var eligible = PovUniqueGear.Require(typeof(RuneActions), "UniqueRolls",
            typeof(bool), typeof(ItemDrop.ItemData));
        harmony.Patch(coreRoll, transpiler: new HarmonyMethod(typeof(UniqueFate),
            nameof(UseAuthoredRanges)));
        harmony.Patch(eligible, postfix: new HarmonyMethod(typeof(UniqueFate),
            nameof(IncludeAuthoredUniques)));
    }

    private static IEnumerable<CodeInstruction> UseAuthoredRanges(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var ordinary = AccessTools.DeclaredMethod(typeof(LootAffixes), nameof(LootAffixes.RerollValues));
        // Any count other than two throws, so the patch fails instead of redirecting the wrong
        // call; only the second call is replaced and the first stays ordinary.
        var matches = code.FindAll(instruction => instruction.Calls(ordinary));
        if (matches.Count != 2) throw new InvalidOperationException(
            "PoV's Great Rune of Fate roll paths changed.");
        matches[1].operand = AccessTools.DeclaredMethod(typeof(UniqueFate), nameof(Reroll));
        return code;
    }

    private static void IncludeAuthoredUniques(ItemDrop.ItemData __0, ref bool __result)
    {
        // Items already eligible are left as they are.
        if (__result) return;
        var unique = Definition(__0);
        if (unique is null) return;
        var envelope = ReadEnvelope(__0);
        if (envelope is null) return;
        for (int i = 0; i < unique.Affixes.Length; i++)
        {
            if (EligibleRoll(__0, envelope, unique, i) is not null) { __result = true; return; }
        }
    }

    /// <summary>
    /// Its parameters and return type match RerollValues because it is swapped in as the call
    /// operand.
    /// </summary>
    private static bool Reroll(ItemDrop.ItemData item, Random rng)
    {
        var unique = Definition(item);
        return unique is null ? LootAffixes.RerollValues(item, rng) : RerollExisting(item, unique, rng);
    }

    private static bool RerollExisting(ItemDrop.ItemData item, UniqueDefinition unique, Random rng)
    {
        var envelope = ReadEnvelope(item);
        // Rolls are changed on the envelope decoded from the re-encoded form, and the item is only
        // written when at least one roll changed.
        if (envelope is null || GearEnvelope.Decode(envelope.Encode()) is not { } rerolled) return false;

        bool changed = false;
        for (int i = 0; i < unique.Affixes.Length; i++)
        {
            var row = EligibleRoll(item, rerolled, unique, i);
            if (row is null) continue;
            // Wayward's radius under the old slot-4 id rolls within OldWaywardRadius, as checked.
            var range = unique == UniqueCatalog.Wayward && i == UniqueCatalog.WaywardRadiusIndex
                && rerolled.Affixes.Exists(affix => affix.Def == unique.AffixSlotId(UniqueCatalog.OldWaywardRadiusSlot))
                ? UniqueCatalog.OldWaywardRadius : unique.Affixes[i];
            // Counts the grid steps, e.g. min 10, max 20, step 2.5 gives 4 and rolls 10, 12.5, 15,
            // 17.5 or 20; when RollMax returns true the top step is taken, and the top step is set
            // to Max exactly.
            int steps = (int)Math.Round((range.Max - range.Min) / range.Step);
            int step = LootRoller.RollMax(rng) ? steps : rng.Next(steps + 1);
            float rolled = step == steps ? range.Max : range.Min + step * range.Step;
            row.Rolled = rolled;
            // The first affix always stores a Value of 0, matching the scale EligibleRoll expects.
            row.Value = rolled * (float)(i == 0 ? 0 : range.Scale);
            changed = true;
        }
        if (!changed) return false;
        rerolled.Write(item);
        ItemAffixes.Invalidate(item);
        PovUniqueGear.InvalidateEquipped(unique);
        return true;
    }

    private static UniqueDefinition Definition(ItemDrop.ItemData item)
    {
        // Uniques are matched by drop prefab name; anything not in the catalog returns null.
        if (item is null || !item.m_dropPrefab) return null;
        string prefab = item.m_dropPrefab.name;
        foreach (var candidate in UniqueCatalog.All)
        {
            if (candidate.Prefab == prefab) return candidate;
        }
        return null;
    }

    private static GearEnvelope ReadEnvelope(ItemDrop.ItemData item)
    {
        if (item.m_customData is null
            || !item.m_customData.TryGetValue("pt.gear", out string encoded)) return null;
        var envelope = GearEnvelope.Of(item);
        // The envelope is used only if re-encoding it reproduces the stored string exactly.
        return envelope is not null && envelope.Encode() == encoded ? envelope : null;
    }

    private static GearEnvelope.RawMod EligibleRoll(ItemDrop.ItemData item, GearEnvelope envelope,
        UniqueDefinition unique, int index)
    {
        var range = unique.Affixes[index];
        // Ranges with no width are never rerollable.
        if (range.Max <= range.Min) return null;
        string slotId = unique.AffixId(index);
        var affixes = envelope.Affixes;
        int found = affixes.FindIndex(affix => affix.Def == slotId);
        string expectedId = slotId;

        // Wayward's slot 4 may also be stored under the id from AffixSlotId; that entry is checked
        // against OldWaywardRadius, and having both ids rejects the roll.
        if (unique == UniqueCatalog.Wayward && index == UniqueCatalog.WaywardRadiusIndex)
        {
            string legacyId = unique.AffixSlotId(UniqueCatalog.OldWaywardRadiusSlot);
            int legacy = affixes.FindIndex(affix => affix.Def == legacyId);
            if (legacy >= 0)
            {
                if (found >= 0) return null;
                found = legacy;
                expectedId = legacyId;
                range = UniqueCatalog.OldWaywardRadius;
            }
        }

        // A missing id, or the same id appearing twice, rejects the roll.
        if (found < 0 || found + 1 < affixes.Count
            && affixes.FindIndex(found + 1, affix => affix.Def == expectedId) >= 0) return null;
        var entry = affixes[found];
        var authored = entry.Definition;
        var tier = authored?.Tier(entry.Tier);
        // The definition, revision, tier bounds, placement, target and single-mod shape must all
        // match the catalog, and sealed entries are never rerolled.
        if (authored is null || authored.Id != expectedId || authored.Rev != entry.Rev
            || authored.Generation || authored.Scaled || authored.Mods.Count != 1
            || tier is null || !tier.Special || tier.Id != "U-" + unique.Key || tier.Min != range.Min
            || tier.Max != range.Max || tier.Step != range.Step || entry.Place != authored.Place
            || entry.Target != authored.Target || entry.Mods.Count != 1 || ItemSeal.Is(item, entry))
            return null;
        var template = authored.Mods[0];
        float scale = (float)(index == 0 ? 0 : range.Scale);
        var mod = entry.Mods[0];
        // Snaps the roll to the nearest grid point, e.g. min 10, step 2.5: 12.5 passes while 12.4
        // is off the grid and rejects.
        float step = range.Min + (float)Math.Round((mod.Rolled - range.Min) / range.Step) * range.Step;
        return template.Scale != scale || mod.Stat != (int)template.Stat
            || mod.Form != (int)template.Form || mod.Rolled < range.Min - FloatTolerance
            || mod.Rolled > range.Max + FloatTolerance || Math.Abs(mod.Rolled - step) >= FloatTolerance
            || Math.Abs(mod.Value - mod.Rolled * scale) >= FloatTolerance
            || mod.Overs.Length != (template.Overs?.Length ?? 0) ||
            mod.Overs.Where((stat, i) => stat != (int)template.Overs[i]).Any() ? null : mod;
    }
}
