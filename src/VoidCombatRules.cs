/*
 * Arithmetic for a stacking combat effect: each stack adds 5% damage taken and removes 5% speed,
 * the count and expiry share one long, and a gauge fills with damage dealt and decays after a
 * hold.
 */
using System;

namespace BeyondUniques;

internal static class VoidCombatRules
{
    internal const float LossPerStack = .05f;
    internal const int BaseLimit = 3, HardLimit = 6;
    internal const long StackDurationMs = 6000;
    const long GaugeHoldMs = 3000;
    const float GaugeDecayPerSecond = .25f;

    internal static float Damage(float source, float converted, float flat,
        float extra, float increased)
    {
        // Non-positive, NaN or infinite source yields 0.
        if (!(source > 0) || float.IsInfinity(source)) return 0;
        return (source * extra + flat + converted) * (1 + increased);
    }

    internal static float DamageMultiplier(float resistance, float penetration, int stacks)
    {
        float seen = resistance > 0 ? Math.Min(1, resistance) : 0;
        // E.g. resistance 0.5, penetration 0.2, 2 stacks gives 1 - 0.3 + 0.1 = 0.8.
        return 1 - Math.Max(0, seen - penetration) + LossPerStack * stacks;
    }

    internal static float SpeedMultiplier(int stacks) => 1 - LossPerStack * stacks;

    internal static float FillGauge(float fill, long elapsedMs, float dealt, float health,
        float share, float rate)
    {
        // Decay starts after a 3 s hold, and one call's gain is capped at 1.
        float decay = Math.Max(0, elapsedMs - GaugeHoldMs) / 1000f * GaugeDecayPerSecond;
        float gain = Math.Min(1, dealt / Math.Max(1, health) / Math.Max(.0001f, share)
            * Math.Min(2, rate));
        return Math.Max(0, fill - decay) + gain;
    }

    internal static int ActiveStacks(long packed, long now)
    {
        // The low 3 bits hold the count and the rest the expiry in ms; an expiry more than one
        // duration ahead counts as no stacks.
        int current = (int)(packed & 7);
        long until = (packed >> 3) - now;
        return now > 0 && until > 0 && until <= StackDurationMs && current <= HardLimit
            ? current : 0;
    }

    /// <summary>
    /// The shift applies to (now + 6000), and the count, capped at limit, goes in the low bits.
    /// </summary>
    internal static long RefreshStacks(long now, int current, int limit) =>
        now + StackDurationMs << 3 | (uint)Math.Min(limit, current + 1);
}
