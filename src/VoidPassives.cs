/*
 * Declares the void stats to a host progression add-on through Valheiman.Api and lays out a
 * passive tree for them. Attribute maps each stat to a prefixed id, which Register, the weapon
 * affixes and every node's Row all share. Register and EnableGearRolls each stop at the first
 * refusal, and EnableGearRolls withdraws the flat affix if the second one is refused. The tree has
 * three branches, each a ring of nodes followed by a horn, and Nodes flattens them branch by
 * branch.
 */
using System;
using System.Collections.Generic;

namespace BeyondUniques;

internal static class VoidPassives
{
    internal const string Prefix = "mellarel.beyonduniques.void.";

    /// <summary>
    /// An unknown enum value throws ArgumentOutOfRangeException.
    /// </summary>
    internal static string Attribute(VoidStat stat) => stat switch
    {
        VoidStat.Increased => Prefix + "increased",
        VoidStat.Extra => Prefix + "extra",
        VoidStat.Penetration => Prefix + "penetration",
        VoidStat.Flat => Prefix + "flat",
        VoidStat.Limit => Prefix + "time-rot-limit",
        _ => throw new ArgumentOutOfRangeException(nameof(stat))
    };

    /// <summary>
    /// The &amp;&amp; chain stops at the first refused attribute, and any attributes registered
    /// before it stay in place. Flat and Limit are registered as plain numbers rather than
    /// percentages.
    /// </summary>
    internal static bool Register()
        => Register(VoidStat.Increased, "{0} increased Void damage") &&
           Register(VoidStat.Extra, "Gain {0} of damage as extra Void damage") &&
           Register(VoidStat.Penetration, "{0} Void resistance penetration") &&
           Register(VoidStat.Flat, "+{0} Void damage", false) &&
           Register(VoidStat.Limit, "+{0} Time Rot limit", false);

    private static bool Register(VoidStat stat, string text, bool percent = true)
        => Valheiman.Api.Attributes.Register(new Valheiman.Api.CustomAttribute
        {
            Id = Attribute(stat),
            Text = text,
            Percent = percent
        });

    internal static void EnableGearRolls()
    {
        // Checks for the custom affix capability first, so nothing is added when it is missing.
        if (!Valheiman.Api.Pov.Has("affixes.custom"))
            throw new NotSupportedException("PoV's custom affix pool is unavailable.");

        // Flat damage rolls 3 to 9 in whole steps as a prefix, on weapons only, from level 20.
        Valheiman.Api.CustomAffix flat = new()
        {
            Id = Prefix + "gear-flat",
            Attribute = Attribute(VoidStat.Flat),
            Prefix = true,
            Min = 3f,
            Max = 9f,
            Step = 1f,
            Weight = 60f,
            MinLevel = 20,
            ItemTags = { "weapon" }
        };
        // Increased damage rolls 10 to 20 percent as a suffix, on weapons and trinkets, from level
        // 35, as a fraction like the nodes' rows.
        Valheiman.Api.CustomAffix increased = new()
        {
            Id = Prefix + "gear-increased",
            Attribute = Attribute(VoidStat.Increased),
            Prefix = false,
            Min = .1f,
            Max = .2f,
            Step = .01f,
            Weight = 60f,
            MinLevel = 35,
            ItemTags = { "weapon", "trinket" }
        };

        if (!Valheiman.Api.Attributes.AddAffix(flat))
            throw new InvalidOperationException("PoV refused the flat Void damage affix.");
        if (!Valheiman.Api.Attributes.AddAffix(increased))
        {
            // Removes the first affix again, so a refusal leaves neither affix in place.
            Valheiman.Api.Attributes.RemoveAffix(flat.Id);
            throw new InvalidOperationException("PoV refused the increased Void damage affix.");
        }
    }

    internal sealed class Node
    {
        internal readonly string Id;
        internal readonly string Name;
        internal readonly VoidStat Stat;
        internal readonly int Percent;
        internal readonly bool Notable;
        internal readonly int Outward;
        internal readonly int Sideways;

        internal Node(string id, string name, VoidStat stat, int percent,
            int outward, int sideways, bool notable = false)
        {
            // The prefix is added here, so the table below uses short ids.
            Id = Prefix + id;
            Name = name;
            Stat = stat;
            Percent = percent;
            Notable = notable;
            Outward = outward;
            Sideways = sideways;
        }

        /// <summary>
        /// Converts the whole-number percent to a fraction: a 6 percent node gives 0.06 and a 15
        /// percent notable gives 0.15.
        /// </summary>
        internal Valheiman.Api.AttributeRow Row() => new()
        {
            Attribute = Attribute(Stat),
            Value = Percent / 100f,
            Form = "flat"
        };
    }

    internal sealed class Branch
    {
        internal readonly string Anchor;
        internal readonly float X, Y;
        internal readonly float TurnDegrees;
        internal readonly Node[] Ring;
        internal readonly int HornStart;
        internal readonly Node[] Horn;
        /// <summary>
        /// This is the first ring node, for example hollow.i1 in the first branch.
        /// </summary>
        internal Node Entry => Ring[0];

        internal Branch(string anchor, float x, float y, float turnDegrees,
            Node[] ring, int hornStart, Node[] horn)
        {
            Anchor = anchor;
            X = x;
            Y = y;
            TurnDegrees = turnDegrees;
            Ring = ring;
            HornStart = hornStart;
            Horn = horn;
        }
    }

    /// <summary>
    /// The first two branches sit mirrored at Y = 3472.76 and Y = -3472.76, and the third sits at X
    /// = -4010 on the axis. The rings hold 7, 8 and 8 nodes and the horns 2, 3 and 3, so the tree
    /// has 31 nodes, and HornStart is 4 in each branch.
    /// </summary>
    internal static readonly Branch[] Branches =
    {
        new("c3_5_5", 2005f, 3472.76f, 5f, new[] {
            Increase("hollow.i1", 110, 0), Increase("hollow.i2", 183, -101),
            Notable("hollow.reach", "Hollow Reach", VoidStat.Increased, 15, 293, -138),
            Extra("hollow.entry", 399, -82), Increase("hollow.i3", 426, 28),
            Notable("hollow.gravity", "Dark Gravity", VoidStat.Increased, 15, 334, 103),
            Increase("hollow.i4", 220, 88)
        }, 4, new[] {
            Penetrate("hollow.p1", 531, 45),
            Notable("hollow.echo", "Hollow Echo", VoidStat.Extra, 5, 605, 105)
        }),
        new("c3_3_5", 2005f, -3472.76f, 2f, new[] {
            Increase("night.i1", 110, 0), Increase("night.i2", 182, -103),
            Increase("night.i3", 287, -145),
            Notable("night.hunger", "Nightfall", VoidStat.Increased, 15, 389, -109),
            Extra("night.entry", 445, 0), Extra("night.e1", 400, 105),
            Notable("night.eclipse", "Closing Eclipse", VoidStat.Increased, 15, 317, 114),
            Increase("night.i4", 218, 92)
        }, 4, new[] {
            Penetrate("night.p1", 542, -9), Penetrate("night.p2", 635, -68),
            Notable("night.claim", "Night's Claim", VoidStat.Extra, 5, 712, -148)
        }),
        new("c3_1_5", -4010f, 0f, 2f, new[] {
            Increase("veil.i1", 110, 0), Increase("veil.i2", 180, -106),
            Increase("veil.i3", 280, -151), Increase("veil.i4", 384, -108),
            Notable("veil.dark", "Dark Beyond", VoidStat.Increased, 15, 433, 0),
            Extra("veil.entry", 391, 103), Increase("veil.i6", 313, 115),
            Increase("veil.i5", 217, 94)
        }, 4, new[] {
            Extra("veil.e1", 537, 3),
            Notable("veil.hunger", "World Hunger", VoidStat.Extra, 5, 628, 56),
            Notable("veil.breaker", "Veilbreaker", VoidStat.Penetration, 12, 698, 134)
        })
    };

    /// <summary>
    /// Regular nodes give 6 percent increased, 2 percent extra or 4 percent penetration; notables
    /// give 15 increased, 5 extra or 12 penetration.
    /// </summary>
    private static Node Increase(string id, int outward, int sideways)
        => new(id, "Void Damage", VoidStat.Increased, 6, outward, sideways);

    private static Node Extra(string id, int outward, int sideways)
        => new(id, "Extra Void Damage", VoidStat.Extra, 2, outward, sideways);

    private static Node Penetrate(string id, int outward, int sideways)
        => new(id, "Void Penetration", VoidStat.Penetration, 4, outward, sideways);

    private static Node Notable(string id, string name, VoidStat stat, int percent,
        int outward, int sideways)
        => new(id, name, stat, percent, outward, sideways, true);

    /// <summary>
    /// Lazily yields each branch's ring and then its horn, in Branches order, building a fresh
    /// enumeration on each call.
    /// </summary>
    internal static IEnumerable<Node> Nodes()
    {
        foreach (Branch branch in Branches)
        {
            foreach (Node node in branch.Ring) yield return node;
            foreach (Node node in branch.Horn) yield return node;
        }
    }
}
