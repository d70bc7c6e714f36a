/*
 * Declares the unique items as fixed data. A UniqueDefinition holds an item's key, display texts,
 * base item, biome, level, defence type, one implicit line and its ordered affix lines. A StatLine
 * holds a roll range, step and display template. UniqueCatalog builds the five definitions once
 * and lists them in All. Affix ids come from the key and a slot, so a line can keep its saved id
 * even when its position in Affixes differs.
 */
using System.Collections.Generic;

namespace BeyondUniques;

/// <summary>
/// Immutable apart from NaturalDrop and DropPlaces. The first StatLine after defence becomes
/// Implicit, and every later one becomes an affix, in order.
/// </summary>
internal sealed class UniqueDefinition(string key, string name, string spawnId,
    string flavor, string kind, string donor, string biome, int level, string defence,
    StatLine implicitLine, params StatLine[] affixes)
{
    internal string Key { get; } = key;
    /// <summary>
    /// Rebuilt from Key on each read; for example, twinwake-charm gives
    /// BeyondUniques_twinwake-charm.
    /// </summary>
    internal string Prefab => "BeyondUniques_" + Key;
    internal string Name { get; } = name;
    internal string SpawnId { get; } = spawnId;
    internal string Flavor { get; } = flavor;
    internal string Kind { get; } = kind;
    internal string Donor { get; } = donor;
    internal string Biome { get; } = biome;
    internal int Level { get; } = level;
    internal string Defence { get; } = defence;
    internal bool NaturalDrop { get; set; } = true;
    /// <summary>
    /// Stays null unless it is set after construction.
    /// </summary>
    internal string[] DropPlaces { get; set; }
    internal StatLine Implicit { get; } = implicitLine;
    internal StatLine[] Affixes { get; } = affixes;

    /// <summary>
    /// Uses the line's SavedSlot when set, otherwise its index. Wayward's radius line sits at index
    /// 4 but yields slot 5.
    /// </summary>
    internal string AffixId(int index)
        => AffixSlotId(Affixes[index].SavedSlot ?? index);
    internal string AffixSlotId(int slot)
        => $"mellarel.uniques.{Key}.{slot}";
}

/// <summary>
/// Describes one roll from Min to Max in steps of Step, with Text as the template that receives the
/// value at {0}.
/// </summary>
internal sealed class StatLine(string stat, string form, float min, float max,
    string text, bool percent = false, string subject = null, bool negative = false,
    float step = 1f, bool gameplayOnly = false, int? savedSlot = null)
{
    internal string Stat { get; } = stat;
    internal string Form { get; } = form;
    internal float Min { get; } = min;
    internal float Max { get; } = max;
    internal float Step { get; } = step;
    internal int? SavedSlot { get; } = savedSlot;
    internal string Text { get; } = text;
    internal string Subject { get; } = subject;
    /// <summary>
    /// Factor applied to the rolled value: 0 for gameplay-only lines, 0.01 for percent lines, and
    /// negated for negative lines. A negative percent line such as reduced eitr cost gives −0.01.
    /// </summary>
    internal double Scale { get; } = gameplayOnly ? 0
        : (percent ? .01 : 1) * (negative ? -1 : 1);
    /// <summary>
    /// Builds a new list on each read, empty without a subject and holding only the subject
    /// otherwise.
    /// </summary>
    internal List<object> Subjects => Subject is null ? [] : [Subject];
}

internal static class UniqueCatalog
{
    /// <summary>
    /// Index of the radius line in Wayward.Affixes; that line saves under slot 5.
    /// </summary>
    internal const int WaywardRadiusIndex = 4;
    internal const int OldWaywardRadiusSlot = 4;
    /// <summary>
    /// A second radius line, paired with slot 4 and separate from Wayward's own radius line under
    /// slot 5. Being gameplay-only, its Scale is 0.
    /// </summary>
    internal static readonly StatLine OldWaywardRadius =
        new("ArmorFlat", "Flat", 1.6f, 10f, "Orbit radius: {0} m (capped at 8 m)",
            step: .1f, gameplayOnly: true);
    /// <summary>
    /// The effect line has both bounds at 1, so it can take only one value; WearingPact requires a
    /// positive roll on this item.
    /// </summary>
    internal static readonly UniqueDefinition Twinwake = new("twinwake-charm",
        "Draugr Pact", "Beyond_DraugrPact",
        "Call one name. Two answer.", "trinket", "TrinketSilverDamage",
        "Swamp", 43, "",
        new StatLine("ResistancePct", "Flat", 8, 12, "+{0}% poison resistance",
            true, "Poison"),
        new StatLine("ArmorFlat", "Flat", 1, 1, "Summon twice as many minions. Each reserves half the usual resource and deals half damage."),
        new StatLine("MaxEitrFlat", "Flat", 4, 8, "+{0} maximum eitr"),
        new StatLine("MaxHealthPct", "Inc", 5, 9, "{0}% increased maximum health for minions", true, "Minion"),
        new StatLine("AttackSpeedPct", "Inc", 4, 7, "{0}% increased attack speed for minions", true, "Minion"));
    internal static readonly UniqueDefinition Gravestitch = new(
        "gravestitch-greaves", "Einherjar", "Beyond_Einherjar",
        "Leave the last stitch loose for the dead.", "legs",
        "ArmorPaddedGreaves", "Plains", 97, "Armour",
        new StatLine("StaminaRegenPct", "Inc", 8, 12, "{0}% increased stamina regeneration", true),
        new StatLine("ArmorFlat", "Flat", 50, 80, "Your summoned minions have a {0}% chance to return where they fell after 3 seconds. No new cost; any reservation stays held."),
        new StatLine("MaxHealthPct", "Inc", 12, 18, "{0}% increased maximum health for minions", true, "Minion"),
        new StatLine("ResistancePct", "Flat", 4, 7, "+{0}% to all resistances for minions", true, "Minion"),
        new StatLine("MoveSpeedPct", "Inc", 8, 14, "{0}% increased movement speed for minions", true, "Minion"));
    internal static readonly UniqueDefinition Wayward = new("wayward-orbit",
        "Ouroboros", "Beyond_Ouroboros",
        "The sky keeps what you loose.", "ring",
        "PT_Ring_Spirit", "Mistlands", 130, "",
        new StatLine("ResistancePct", "Flat", 12, 18, "+{0}% spirit resistance", true, "Spirit"),
        new StatLine("ArmorFlat", "Flat", 10, 20, "Your projectiles orbit you for {0} seconds instead of flying outward."),
        new StatLine("DamagePct", "Inc", 12, 18, "{0}% increased projectile damage", true, "Projectile"),
        new StatLine("CritChance", "Inc", 12, 20, "{0}% increased critical strike chance", true),
        new StatLine("MaxStaminaFlat", "Flat", 12, 18, "+{0} maximum stamina"),
        new StatLine("ArmorFlat", "Flat", 1.6f, 8, "Orbit radius: {0} m", step: .1f,
            gameplayOnly: true, savedSlot: 5));
    internal static readonly UniqueDefinition Hollowheart = new(
        "hollowheart-hauberk", "Niflhel", "Beyond_Niflhel",
        "It guards the space that blood has left.", "chest",
        "ArmorDeepNorthMediumChest", "DeepNorth", 246, "ArmourRuneShield",
        new StatLine("ResistancePct", "Flat", 14, 20, "+{0}% frost resistance", true, "Frost"),
        new StatLine("ArmorFlat", "Flat", 20, 40, "Exsanguinous: Gain {0}% of missing health as additional maximum Rune Shield. Lose half that percentage of current health each second, down to 1 HP."),
        new StatLine("ShieldRegenPct", "Inc", 14, 22, "{0}% increased Rune Shield recharge", true),
        new StatLine("MaxHealthFlat", "Flat", 14, 22, "+{0} maximum health"),
        new StatLine("EitrCostPct", "Inc", 6, 10, "{0}% reduced eitr cost", true, negative: true));
    /// <summary>
    /// As with Twinwake, the effect line is fixed at 1, so its text always shows +1 Time Rot limit.
    /// </summary>
    internal static readonly UniqueDefinition VoidCrown = new("void-crown",
        "Void Crown", "Beyond_VoidCrown",
        "When the last flame dies, the crown still casts a shadow.", "helmet",
        "HelmetCarapace", "Mistlands", 130, "Armour",
        new StatLine("ResistancePct", "Flat", 12, 18, "+{0}% lightning resistance", true,
            "Lightning"),
        new StatLine("ArmorFlat", "Flat", 1, 1, "Your hits against enemies convert all Fire, Frost and Lightning damage to Void and deal only Void damage. +{0} Time Rot limit."),
        new StatLine("MaxEitrFlat", "Flat", 8, 14, "+{0} maximum eitr"),
        new StatLine("EitrCostPct", "Inc", 5, 9, "{0}% reduced eitr cost", true, negative: true),
        new StatLine("ShieldRegenPct", "Inc", 8, 12, "{0}% increased Rune Shield recharge", true));
    /// <summary>
    /// Lists the definitions in declaration order; a definition left out of this array is not part
    /// of All.
    /// </summary>
    internal static readonly UniqueDefinition[] All =
        [Twinwake, Gravestitch, Wayward, Hollowheart, VoidCrown];
}
