/*
 * Doubles minion summons for the living local player wearing the Draugr Pact by rewriting the
 * counting and reservation IL of the PassiveTree.StarterStaves types with Harmony transpilers.
 * Install resolves every target method and field before it patches anything, and any missing piece
 * or changed IL pattern throws. Direct casts are tracked by the DirectTwin flag, which a prefix
 * sets and a finalizer restores around each cast. Staff summons that go through a pending object
 * are tracked in PendingTwins. The cast halves the stored cost and records the object, and the
 * count and claim steps later look it up to double the count, reuse the halved cost and mark the
 * minion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BeyondUniques;

internal static class TwinReservations
{
    /// <summary>
    /// Holds the pending objects whose cost was halved. Only the presence of a key matters, since
    /// every value is Twin. The table does not keep a pending object alive once nothing else refers
    /// to it.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> PendingTwins = [];
    private static readonly object Twin = new();
    private static MethodInfo perCast;
    private static MethodInfo callReserve;
    private static MethodInfo baseReserve;
    private static MethodInfo gate;
    private static MethodInfo hold;
    private static MethodInfo currentProgress;
    private static MethodInfo stats;
    private static MethodInfo throneOn;
    private static Func<bool> vanillaSummons;
    private static FieldInfo attacker, pendingCost, pendingStaff, pendingQuality, pendingSized;
    /// <summary>
    /// True only while a patched direct cast by a qualifying player runs; DirectCount and
    /// DirectCost read it from inside that cast.
    /// </summary>
    internal static bool DirectTwin { get; private set; }
    internal static bool Enabled { get; private set; }

    /// <summary>
    /// All reflection lookups run before the first Patch call, so a lookup that throws leaves
    /// nothing patched.
    /// </summary>
    internal static void Install(Harmony patches, Type staves, Type call, Type statSet,
        MethodInfo summon, MethodInfo claim)
    {
        var pending = PovUniqueGear.TypeInPov(
            "PassiveTree.StarterStaves+Pending");
        var progress = PovUniqueGear.TypeInPov("PassiveTree.Progress");
        var reserve = PovUniqueGear.TypeInPov("PassiveTree.MinionReserve");
        currentProgress = PovUniqueGear.Require(progress, "get_Current",
            progress);
        stats = PovUniqueGear.Require(progress, "get_Stats", statSet);
        throneOn = PovUniqueGear.Require(
            PovUniqueGear.TypeInPov("PassiveTree.RadiusJewels"), "ThroneOn",
            typeof(bool), statSet);
        vanillaSummons = (Func<bool>)PovUniqueGear.Require(staves,
            "get_VanillaSummons", typeof(bool)).CreateDelegate(typeof(Func<bool>));
        perCast = PovUniqueGear.Require(staves, "PerCast", typeof(int), statSet);
        callReserve = PovUniqueGear.Require(staves, "ReserveOf", typeof(float),
            call, statSet, typeof(int));
        baseReserve = PovUniqueGear.Require(staves, "ReserveOf", typeof(float),
            typeof(float), statSet, typeof(int));
        gate = PovUniqueGear.Require(staves, "EitrForCall", typeof(bool),
            typeof(Player), typeof(float));
        hold = PovUniqueGear.Require(reserve, "Hold", typeof(void), typeof(ZDOID),
            typeof(float), typeof(float), typeof(bool), typeof(Action), typeof(bool));
        attacker = RequireField(typeof(Attack), "m_character", typeof(Humanoid));
        pendingCost = RequireField(pending, "Cost", typeof(float));
        pendingStaff = RequireField(pending, "Staff", typeof(string));
        pendingQuality = RequireField(pending, "Quality", typeof(int));
        pendingSized = RequireField(pending, "Sized", typeof(bool));

        // The prefix runs first among prefixes, so DirectTwin is already set when the postfix body
        // runs. The finalizer restores the saved flag even if the postfix throws.
        var cast = Native("Summon_Cast", "Postfix", typeof(void), typeof(Attack), call);
        patches.Patch(cast,
            prefix: new HarmonyMethod(typeof(TwinReservations), nameof(BeginDirectCast))
            { priority = Priority.First },
            finalizer: new HarmonyMethod(typeof(TwinReservations), nameof(EndDirectCast)),
            transpiler: Patch(nameof(DoubleDirectCount)));
        patches.Patch(summon, transpiler: Patch(nameof(ScaleDirectReserve)));
        patches.Patch(Native("Summon_Gate", "Prefix", typeof(bool), typeof(Attack),
                typeof(Humanoid), typeof(ItemDrop.ItemData)),
            transpiler: Patch(nameof(ScaleGate)));
        patches.Patch(Native("Vanilla_Gate", "Prefix", typeof(bool), typeof(Attack),
                typeof(Humanoid), typeof(ItemDrop.ItemData)),
            transpiler: Patch(nameof(ScaleGate)));
        patches.Patch(Native("Vanilla_Cast", "Prefix", typeof(void), typeof(Attack)),
            transpiler: Patch(nameof(ScalePendingReserve)));
        patches.Patch(Native("Vanilla_Count", "Prefix", typeof(void), typeof(SpawnAbility),
                typeof(Character), typeof(ItemDrop.ItemData)),
            transpiler: Patch(nameof(DoublePendingCount)));
        patches.Patch(claim, transpiler: Patch(nameof(ScaleClaimReserve)));
        // Set last, so it stays false if any lookup or patch above throws.
        Enabled = true;
    }

    /// <summary>
    /// Clears both flags and forgets every recorded pending object; the installed patches stay in
    /// place.
    /// </summary>
    internal static void Reset()
    {
        Enabled = false;
        DirectTwin = false;
        PendingTwins.Clear();
    }

    private static MethodInfo Native(string type, string name, Type result,
        params Type[] parameters)
        => PovUniqueGear.Require(PovUniqueGear.TypeInPov(
            $"PassiveTree.StarterStaves+{type}"), name, result, parameters);

    /// <summary>
    /// Accepts only a field declared on the type itself whose type matches exactly; otherwise
    /// throws MissingFieldException.
    /// </summary>
    private static FieldInfo RequireField(Type type, string name, Type fieldType)
    {
        var field = AccessTools.DeclaredField(type, name);
        return field?.FieldType == fieldType
            ? field : throw new MissingFieldException(type.FullName, name);
    }

    private static HarmonyMethod Patch(string name)
        => new(typeof(TwinReservations), name);

    /// <summary>
    /// Builds a call to one of this class's private static helpers by name. The helper's parameters
    /// must match what the inserted IL leaves on the stack.
    /// </summary>
    private static CodeInstruction Call(string name)
        => new(OpCodes.Call, typeof(TwinReservations).GetMethod(name,
            BindingFlags.NonPublic | BindingFlags.Static));

    /// <summary>
    /// Passes only the living local player with a positive Twinwake roll; null and every other
    /// player fail.
    /// </summary>
    private static bool WearingPact(Player player)
        => player != null && player == Player.m_localPlayer && !player.IsDead()
           && PovUniqueGear.EquippedRoll(player,
               UniqueCatalog.Twinwake) > 0f;

    /// <summary>
    /// Returns false when there is no current progress; otherwise anything but a boxed true from
    /// ThroneOn counts as false.
    /// </summary>
    private static bool HasOneMinionLimit()
    {
        if (currentProgress.Invoke(null, null) is not { } progress) return false;
        return throneOn.Invoke(null, [stats.Invoke(progress, null)]) is true;
    }

    /// <summary>
    /// Keeps the previous flag in __state for EndDirectCast, so a nested cast restores the outer
    /// value instead of clearing it.
    /// </summary>
    private static void BeginDirectCast(Attack __0, out bool __state)
    {
        __state = DirectTwin;
        var player = attacker.GetValue(__0) as Player;
        DirectTwin = player is not null && WearingPact(player)
                     && !HasOneMinionLimit();
    }

    private static void EndDirectCast(bool __state) => DirectTwin = __state;

    private static int DirectCount(int count) => DoubleCount(count, DirectTwin);

    /// <summary>
    /// Doubles only counts from 1 to int.MaxValue / 2, so the product cannot overflow: 3 becomes 6,
    /// while 0, negatives and larger values pass unchanged.
    /// </summary>
    private static int DoubleCount(int count, bool twin)
        => twin && count is > 0 and <= int.MaxValue / 2 ? count * 2 : count;

    /// <summary>
    /// For a recorded pending object, returns 1 + 2 × (count − 1) + old, with old being
    /// m_minToSpawn floored at 0. The result is capped at int.MaxValue − max(1, old) + 1. Example:
    /// count 3 and old 2 give 1 + 4 + 2 = 7, and count 0 gives 1 + old.
    /// </summary>
    private static int PendingCount(int count, object pending, SpawnAbility spawn)
    {
        if (!PendingTwins.TryGetValue(pending, out _)) return count;
        var old = Math.Max(0, spawn.m_minToSpawn);
        var value = 2L * Math.Max(0L, count - 1L) + old;
        var fitsAfterAdding = int.MaxValue - Math.Max(1, old);
        return 1 + (int)Math.Min(value, fitsAfterAdding);
    }

    /// <summary>
    /// Halves the reserve only during a twinned direct cast and only for the local player, so 10
    /// becomes 5.
    /// </summary>
    private static float DirectCost(float cost, Player player)
        => DirectTwin && player == Player.m_localPlayer ? cost * .5f : cost;

    /// <summary>
    /// Halves the cost for the wearer unless the one-minion limit applies. With the limit on,
    /// non-vanilla staves and the vanilla StaffSkeleton keep the full cost, while other vanilla
    /// staves are always halved.
    /// </summary>
    private static float GateCost(float cost, ItemDrop.ItemData weapon,
        bool vanillaStaff)
    {
        if (!WearingPact(Player.m_localPlayer)) return cost;
        var single = !(vanillaStaff && weapon.m_dropPrefab.name != "StaffSkeleton")
                     && HasOneMinionLimit();
        return single ? cost : cost * .5f;
    }

    /// <summary>
    /// Keeps the full cost when vanilla summons are on, the charm is not worn, or a StaffSkeleton
    /// pending meets the one-minion limit. Otherwise it records the object and returns half, which
    /// the patched code stores in Cost.
    /// </summary>
    private static float RecordPendingCost(object pending, float cost)
    {
        var player = Player.m_localPlayer;
        if (vanillaSummons()
            || !WearingPact(player)
            || (string)pendingStaff.GetValue(pending) == "StaffSkeleton"
               && HasOneMinionLimit())
            return cost;
        PendingTwins.Add(pending, Twin);
        return cost * .5f;
    }

    /// <summary>
    /// For a recorded object, the claim uses the stored Cost, already halved at cast time, instead
    /// of the newly computed reserve.
    /// </summary>
    private static float ClaimCost(float cost, object pending)
        => !PendingTwins.TryGetValue(pending, out _)
            ? cost
            : (float)pendingCost.GetValue(pending);

    private static void MarkClaim(Character minion, object pending)
    {
        if (PendingTwins.TryGetValue(pending, out _))
            UniqueEffects.MarkTwin(minion);
    }

    /// <summary>
    /// Passes the single PerCast result through DirectCount before the postfix uses it.
    /// </summary>
    private static IEnumerable<CodeInstruction> DoubleDirectCount(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        code.Insert(FindCall(code, perCast) + 1, Call(nameof(DirectCount)));
        return code;
    }

    /// <summary>
    /// Inserts DirectCost after the ReserveOf call and passes the patched method's first argument
    /// as the player.
    /// </summary>
    private static IEnumerable<CodeInstruction> ScaleDirectReserve(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var call = FindCall(code, callReserve);
        code.InsertRange(call + 1,
        [
            new(OpCodes.Ldarg_0),
            Call(nameof(DirectCost))
        ]);
        return code;
    }

    /// <summary>
    /// Before EitrForCall the stack holds the player and the cost. The inserted code pushes
    /// argument 2 as the weapon and a flag that is 1 only for Vanilla_Gate, then GateCost replaces
    /// the cost. Labels move off the call so that branches to it also run the scaling.
    /// </summary>
    private static IEnumerable<CodeInstruction> ScaleGate(
        IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        var code = instructions.ToList();
        var call = FindCall(code, gate);
        var label = new CodeInstruction(OpCodes.Ldarg_2).MoveLabelsFrom(code[call]);
        var vanilla = original.DeclaringType!.Name == "Vanilla_Gate"
            ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0;
        code.InsertRange(call, [label, new(vanilla), Call(nameof(GateCost))]);
        return code;
    }

    /// <summary>
    /// Before the unique Cost store the stack holds the pending object and the cost. The cost is
    /// parked in a new local and the object duplicated, so the original stfld writes
    /// RecordPendingCost's result into that same object.
    /// </summary>
    private static IEnumerable<CodeInstruction> ScalePendingReserve(
        IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var code = instructions.ToList();
        var store = code.FindIndex(row => row.StoresField(pendingCost));
        if (store < 0
            || code.FindLastIndex(row => row.StoresField(pendingCost)) != store)
            throw new InvalidOperationException("PoV's pending reservation write changed.");
        var value = generator.DeclareLocal(typeof(float));
        var label = new CodeInstruction(OpCodes.Stloc, value).MoveLabelsFrom(code[store]);
        code.InsertRange(store,
        [
            label,
            new(OpCodes.Dup),
            new(OpCodes.Ldloc, value),
            Call(nameof(RecordPendingCost))
        ]);
        return code;
    }

    /// <summary>
    /// The only Sized store must be preceded by ldc.i4.1 and a plain local load. That load is
    /// treated as the pending object and reloaded after PerCast, with argument 0 as the
    /// SpawnAbility, for PendingCount.
    /// </summary>
    private static IEnumerable<CodeInstruction> DoublePendingCount(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var store = code.FindIndex(row => row.StoresField(pendingSized));
        if (store < 2 || code[store - 1].opcode != OpCodes.Ldc_I4_1
            || !LoadsLocal(code[store - 2]))
            throw new InvalidOperationException("PoV's pending summon selection changed.");
        code.InsertRange(FindCall(code, perCast) + 1,
        [
            code[store - 2].Clone(),
            new(OpCodes.Ldarg_0),
            Call(nameof(PendingCount))
        ]);
        return code;
    }

    /// <summary>
    /// The ReserveOf call must read Quality from a pending object loaded from a local. That load is
    /// cloned to hand the same object to ClaimCost and, with argument 0 as the minion, to MarkClaim
    /// after Hold.
    /// </summary>
    private static IEnumerable<CodeInstruction> ScaleClaimReserve(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var call = FindCall(code, baseReserve);
        if (call < 2 || !code[call - 1].LoadsField(pendingQuality)
            || !LoadsLocal(code[call - 2]))
            throw new InvalidOperationException("PoV's reservation claim source changed.");
        var pending = code[call - 2];
        var held = FindCall(code, hold);
        // The Hold insertion goes in first so that call still points at ReserveOf, which holds as
        // long as Hold comes later in the body.
        code.InsertRange(held + 1,
        [
            new(OpCodes.Ldarg_0),
            pending.Clone(),
            Call(nameof(MarkClaim))
        ]);
        code.InsertRange(call + 1, [pending.Clone(), Call(nameof(ClaimCost))]);
        return code;
    }
    /// <summary>
    /// Requires exactly one call to the method; zero or several calls throw, so an insertion never
    /// lands at a guessed site.
    /// </summary>
    private static int FindCall(List<CodeInstruction> code, MethodInfo method)
    {
        var index = code.FindIndex(row => row.Calls(method));
        if (index < 0 || code.FindLastIndex(row => row.Calls(method)) != index)
            throw new InvalidOperationException($"PoV's summon call to {method.Name} changed.");
        return index;
    }

    /// <summary>
    /// Matches only by-value local loads, not ldloca, because the cloned instruction must push the
    /// object itself.
    /// </summary>
    private static bool LoadsLocal(CodeInstruction row)
        => row.opcode == OpCodes.Ldloc || row.opcode == OpCodes.Ldloc_S
           || row.opcode == OpCodes.Ldloc_0 || row.opcode == OpCodes.Ldloc_1
           || row.opcode == OpCodes.Ldloc_2 || row.opcode == OpCodes.Ldloc_3;
}
