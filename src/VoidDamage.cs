/*
 * Adds a separately resisted void damage component to hits the local player lands on hostile
 * non-player characters, and carries it from the attacker to the target's owner. Prepare marks an
 * outgoing hit in a weak table, Write appends the bonus to the end of the serialized hit, and Read
 * recovers it from the package tail on the receiver. Receive turns the bonus into non-player
 * damage with a per-hit resistance multiplier, which the resistance hooks apply once and the
 * damage hooks use to build the stacked debuff from health lost. Finalizers drop the per-hit
 * entries when each patched call ends.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BeyondUniques;

internal static class VoidDamage
{
    private const int LegacyTag = 827741506;
    private const int Tag = 844518722;
    /// <summary>
    /// A tag int plus three floats, four bytes each, make 16 bytes; the newer tail adds one float
    /// and one int for 24.
    /// </summary>
    private const int LegacySize = 16;
    private const int TailSize = 24;
    /// <summary>
    /// This bit shares one int with Limit, so Bonuses masks it out when reading.
    /// </summary>
    private const int CrownFlag = 8;
    private static readonly int ResistanceKey = "mellarel.beyonduniques.void.resistance".GetStableHashCode();
    internal static bool Enabled { get; set; }

    /// <summary>
    /// Weak tables key each HitData by reference and let entries disappear with the hit, so no
    /// manual cleanup is needed if a finalizer is skipped.
    /// </summary>
    private static readonly ConditionalWeakTable<HitData, Bonuses> Outgoing = new();
    private static readonly ConditionalWeakTable<HitData, Bonuses> Received = new();
    private static readonly ConditionalWeakTable<HitData, Impact> Applying = new();

    internal static void Install(Harmony harmony)
    {
        Type hit = typeof(HitData);
        Type character = typeof(Character);
        Type writer = typeof(ZPackage).MakeByRefType();

        MethodInfo damage = VoidTreeBridge.Require(character, "Damage", typeof(void), hit);
        MethodInfo rpc = VoidTreeBridge.Require(character, "RPC_Damage", typeof(void), typeof(long), hit);
        MethodInfo write = VoidTreeBridge.Require(hit, "Serialize", typeof(void), writer);
        MethodInfo read = VoidTreeBridge.Require(hit, "Deserialize", typeof(void), writer);
        MethodInfo clone = VoidTreeBridge.Require(hit, "Clone", hit);
        MethodInfo resistance = VoidTreeBridge.Require(hit, "ApplyResistance", typeof(void), typeof(HitData.DamageModifiers), typeof(HitData.DamageModifier).MakeByRefType());
        MethodInfo apply = VoidTreeBridge.Require(character, "ApplyDamage", typeof(void), hit, typeof(bool), typeof(bool), typeof(HitData.DamageModifier));

        // Priority.First puts these prefixes among the first to run, ahead of default-priority
        // patches on the same methods.
        harmony.Patch(damage, Hook(nameof(Prepare), Priority.Last), finalizer: Hook(nameof(ForgetOutgoing), Priority.Last));
        harmony.Patch(write, postfix: Hook(nameof(Write), Priority.Last));
        harmony.Patch(read, postfix: Hook(nameof(Read), Priority.Last));
        harmony.Patch(rpc, Hook(nameof(Receive), Priority.First), finalizer: Hook(nameof(ForgetIncoming), Priority.Last));
        harmony.Patch(clone, postfix: Hook(nameof(CloneImpact), Priority.Last));
        harmony.Patch(resistance, Hook(nameof(BeforeNativeResistance), Priority.First), finalizer: Hook(nameof(AfterNativeResistance), Priority.Last));
        harmony.Patch(apply, Hook(nameof(BeforeDamage), Priority.First), Hook(nameof(AfterDamage), Priority.Last));
    }

    private static HarmonyMethod Hook(string name, int priority)
    {
        return new HarmonyMethod(typeof(VoidDamage), name) { priority = priority };
    }

    private static bool EligibleHit(HitData hit)
    {
        // An undefined hit type counts only when a skill is attached.
        return hit.m_hitType is HitData.HitType.PlayerHit or HitData.HitType.EnemyHit
            || (hit.m_hitType == HitData.HitType.Undefined && hit.m_skill != Skills.SkillType.None);
    }

    private static bool EnemyOf(Character target, Player player)
    {
        // Player targets are always excluded, even when the AI considers them enemies.
        return target != null && player != null && !target.IsPlayer() && BaseAI.IsEnemy(player, target);
    }

    private static void Prepare(Character __instance, HitData __0)
    {
        if (!Enabled || __0 == null || !EligibleHit(__0)) return;
        var player = Player.m_localPlayer;
        if (player == null || __0.GetAttacker() != player || !player.IsOwner() || !EnemyOf(__instance, player)) return;
        var profile = VoidProfile.For(player);
        // Without the crown, a hit that already carries non-player damage is left alone, because
        // Receive would overwrite that field with void damage.
        if (!profile.Active || (!profile.Crown && __0.m_damage.m_nonPlayer != 0f)) return;
        // Add throws on an existing key, so any earlier entry is removed first.
        Outgoing.Remove(__0);
        Outgoing.Add(__0, new(profile));
    }

    private static void ForgetOutgoing(HitData __0)
    {
        if (__0 != null) Outgoing.Remove(__0);
    }

    private static void Write(HitData __instance, ZPackage __0)
    {
        if (!Outgoing.TryGetValue(__instance, out Bonuses value)) return;
        // Keep the legacy format when no newer component is present; the newer tag is written
        // only when flat damage, a different limit or the crown marker is needed.
        __0.Write(value.Legacy ? LegacyTag : Tag);
        __0.Write(value.Profile.Extra);
        __0.Write(value.Profile.Increased);
        __0.Write(value.Profile.Penetration);
        if (value.Legacy) return;
        __0.Write(value.Profile.Flat);
        __0.Write(value.Profile.Limit | (value.Profile.Crown ? CrownFlag : 0));
    }

    private static void Read(HitData __instance, ZPackage __0)
    {
        if (!Enabled) return;
        Received.Remove(__instance);
        // The position is restored in the finally block so the reader stays exactly where
        // Deserialize left it, whatever the tail held.
        int position = __0.GetPos();
        try
        {
            // The newer 24-byte tail is tried before the legacy one; with size 100 and position
            // 60, the tag is checked at 76 and then at 84.
            Bonuses value = ReadTail(__0, position, TailSize, Tag) ?? ReadTail(__0, position, LegacySize, LegacyTag);
            if (value != null && value.Profile.Valid) Received.Add(__instance, value);
        }
        finally { __0.SetPos(position); }
    }

    private static Bonuses ReadTail(ZPackage package, int position, int size, int tag)
    {
        int tail = package.Size() - size;
        // A tail starting before the current position would overlap data already read, so it is
        // rejected.
        if (tail < position) return null;
        package.SetPos(tail);
        if (package.ReadInt() != tag) return null;
        float extra = package.ReadSingle();
        float increased = package.ReadSingle();
        float penetration = package.ReadSingle();
        // Legacy payloads default to no flat damage and flags 3, which Bonuses.Legacy reads back
        // as limit 3 without the crown.
        return size == LegacySize ? new(extra, increased, penetration, 0f, VoidCombatRules.BaseLimit) : new(extra, increased, penetration, package.ReadSingle(), package.ReadInt());
    }

    private static void Receive(Character __instance, long __0, HitData __1, out Impact __state)
    {
        __state = null;
        // A zero sender marks a call that did not come over the network; the sender must also own
        // the attacking player.
        bool rpc = __0 != 0 && __instance.IsOwner() && __1 != null && EligibleHit(__1);
        if (!Enabled || !rpc || __1.GetAttacker() is not Player player || !EnemyOf(__instance, player) || __0 != player.GetOwner()) return;
        // Outgoing covers a hit that arrives here without passing through Read.
        bool advertised = Received.TryGetValue(__1, out Bonuses value) || Outgoing.TryGetValue(__1, out value);
        Received.Remove(__1);
        if (!advertised || (!value.Profile.Crown && __1.m_damage.m_nonPlayer != 0f)) return;
        VoidProfile profile = value.Profile;
        float amount = profile.Amount(__1.m_damage);
        if (profile.Crown)
        {
            // With the crown, all other damage is replaced by void damage and the listed elemental
            // status effects are dropped.
            __1.m_damage = default;
            int status = __1.m_statusEffectHash;
            if (status == SEMan.s_statusEffectBurning || status == SEMan.s_statusEffectFrost || status == SEMan.s_statusEffectLightning || status == SEMan.s_statusEffectPoison || status == SEMan.s_statusEffectSpirit) __1.m_statusEffectHash = 0;
        }
        if (amount <= 0f) return;
        var target = ZDOMan.instance?.GetZDO(__instance.GetZDOID());
        float resistance = target?.GetFloat(ResistanceKey, 0f) ?? 0f;
        // The multiplier combines stored resistance, the attacker's penetration and the target's
        // current stacks; a missing ZDO counts as zero resistance.
        __state = new(VoidCombatRules.DamageMultiplier(resistance, profile.Penetration, TimeRot.Stacks(target)), profile.Limit);
        Applying.Add(__1, __state);
        // The non-player field carries the void amount through the native damage path.
        __1.m_damage.m_nonPlayer = amount;
    }

    private static void CloneImpact(HitData __instance, HitData __result)
    {
        // Clones share the same Impact object, so a credit on either blocks a second one.
        if (Applying.TryGetValue(__instance, out Impact value)) Applying.Add(__result, value);
    }

    // Hide the non-player damage from the native resistance chain and restore it afterwards,
    // multiplied once by the stored void multiplier.
    private static void BeforeNativeResistance(HitData __instance, out float? __state)
    {
        __state = null;
        if (__instance.m_damage.m_nonPlayer > 0f && Applying.TryGetValue(__instance, out Impact value))
        {
            // With 20 non-player damage and multiplier 0.75, 15 is restored after native
            // resistance runs.
            __state = __instance.m_damage.m_nonPlayer * value.Multiplier;
            __instance.m_damage.m_nonPlayer = 0f;
        }
    }

    private static void AfterNativeResistance(HitData __instance, float? __state)
    {
        if (__state.HasValue) __instance.m_damage.m_nonPlayer = __state.Value;
    }

    // Credit Time Rot once from the health actually lost in ApplyDamage, capped by the
    // non-player damage of the hit.
    private static void BeforeDamage(Character __instance, HitData __0, out float __state)
    {
        // Zero means nothing to credit, since AfterDamage needs a health drop from this value.
        __state = Applying.TryGetValue(__0, out Impact value) && !value.Credited ? __instance.GetHealth() : 0f;
    }

    private static void AfterDamage(Character __instance, HitData __0, float __state)
    {
        float current = __instance.GetHealth();
        // Killing blows build no debuff; with health going 100 to 88 and 15 non-player damage,
        // min(15, 12) gives 12.
        if (__state > current && current > 0f && __0.m_damage.m_nonPlayer > 0f && Applying.TryGetValue(__0, out Impact value) && !value.Credited)
        {
            value.Credited = true;
            TimeRot.Build(__instance, Math.Min(__0.m_damage.m_nonPlayer, __state - current), value.Limit);
        }
    }

    private static void ForgetIncoming(HitData __1, Impact __state)
    {
        if (__state == null) return;
        Applying.Remove(__1);
        // Clearing the field leaves the hit without void damage once the RPC ends.
        __1.m_damage.m_nonPlayer = 0f;
    }

    private sealed class Bonuses
    {
        internal readonly VoidProfile Profile;
        internal Bonuses(VoidProfile profile) { Profile = profile; }
        internal Bonuses(float extra, float increased, float penetration, float flat, int flags) : this(new((flags & CrownFlag) != 0, extra, increased, penetration, flat, flags & ~CrownFlag))
        {
        }
        /// <summary>
        /// A payload is legacy only when it matches the defaults the legacy tail implies.
        /// </summary>
        internal bool Legacy => !Profile.Crown && Profile.Flat == 0f && Profile.Limit == VoidCombatRules.BaseLimit;
    }

    private sealed class Impact
    {
        internal readonly float Multiplier;
        internal readonly int Limit;
        /// <summary>
        /// Mutable and shared across clones so the debuff is built at most once per impact.
        /// </summary>
        internal bool Credited;
        internal Impact(float multiplier, int limit) { Multiplier = multiplier; Limit = limit; }
    }
}
