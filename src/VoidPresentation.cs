/*
 * Adds a "Void" entry to damage previews by patching the game's tooltip, skill-readout and
 * character-sheet methods with Harmony. Install resolves each target by exact name and signature
 * and then attaches postfixes, prefixes or IL rewrites that call back into the static helpers
 * below. The thread-static active profile is the shared state: the Scope prefix sets it for the
 * local player and the End finalizer restores it, so the helpers swapped into a method's IL read
 * the right profile while that method runs. VoidProfile turns equipped-crown rolls and passive
 * stats into the Void amount those helpers show.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using PassiveTree;
using UnityEngine;

namespace BeyondUniques;

static class VoidPresentation
{
    const string Token = "$mellarel_void_damage";
    const string Name = "Void";
    const string VoidTerm = "mellarel-void-damage";
    const string RotTerm = "mellarel-time-rot";
    const string Tint = "#C594FF";
    /// <summary>
    /// A marker kind that AttackTypeValue and AttackTypeLabel compare against to tell the extra
    /// Void row apart from the native types.
    /// </summary>
    static readonly DmgType ViewVoid = (DmgType)(-1);
    static readonly DmgType[] SkillTypes = DamageModel.All.Concat([ViewVoid]).ToArray();
    static readonly DmgType[] OnlyVoid = [ViewVoid];
    static readonly string[] OnlyVoidToken = [Token];
    /// <summary>
    /// The profile in force for the readout currently running on this thread. Outside a Scope it
    /// holds whatever End last restored, or the default profile, which is neither Active nor Crown.
    /// </summary>
    [ThreadStatic] static VoidProfile active;
    static string[] itemTokens;
    static string[] itemWithVoid;
    static FieldInfo itemTokenField, emptyRowToken, emptyRowLabel, emptyRowValue;
    static MethodInfo cardTypeValue, skillTypeLabel, handBlow;
    /// <summary>
    /// Delegates to the native static methods, so the replacement helpers can still produce the
    /// normal value for every token or kind other than Void.
    /// </summary>
    static Func<HitData.DamageTypes, string, float> nativeCardValue;
    static Func<DmgType, string> nativeSkillLabel;
    static FieldInfo sheetValue, sheetExplain, sheetNotHere, cardDamageRows;
    static Type cardDamageRow;

    internal static void Install(Harmony harmony)
    {
        var card = PovUniqueGear.TypeInPov("PassiveTree.UI.ItemTooltip");
        var model = PovUniqueGear.TypeInPov("PassiveTree.UI.ItemTooltip+Model");
        cardDamageRow = PovUniqueGear.TypeInPov("PassiveTree.UI.ItemTooltip+Core");
        var skillText = PovUniqueGear.TypeInPov("PassiveTree.Gems.SkillStatsText");
        var node = PovUniqueGear.TypeInPov("PassiveTree.Gems.Node");
        var sheet = PovUniqueGear.TypeInPov("PassiveTree.UI.CharacterSheet");
        var hands = PovUniqueGear.TypeInPov("PassiveTree.UI.CharacterSheet+Hand");
        var reading = PovUniqueGear.TypeInPov("PassiveTree.UI.CharacterSheet+Reading");
        var damage = typeof(HitData.DamageTypes);
        var damageOut = typeof(HitData).MakeByRefType();
        // Every Field lookup runs before the first Patch call, so a missing or retyped field stops
        // installation before anything is patched.
        itemTokenField = Field(card, "DamageTokens", typeof(string[]));
        // The native token list is read once here, and itemWithVoid is built from that snapshot.
        itemTokens = (string[])itemTokenField.GetValue(null);
        itemWithVoid = itemTokens.Concat([Token]).ToArray();
        cardTypeValue = Require(card, "Of", typeof(float), damage, typeof(string));
        nativeCardValue = (Func<HitData.DamageTypes, string, float>)cardTypeValue.CreateDelegate(typeof(Func<HitData.DamageTypes, string, float>));
        skillTypeLabel = Require(sheet, "TypeLabel", typeof(string), typeof(DmgType));
        nativeSkillLabel = (Func<DmgType, string>)skillTypeLabel.CreateDelegate(typeof(Func<DmgType, string>));
        handBlow = Require(hands, "Blow", typeof(HitData), typeof(bool), typeof(Attack));
        sheetValue = Field(reading, "Value", typeof(string));
        sheetExplain = Field(reading, "Explain", typeof(Func<string>));
        sheetNotHere = Field(reading, "NotHere", typeof(string));
        cardDamageRows = Field(model, "Types", typeof(List<>).MakeGenericType(cardDamageRow));
        emptyRowToken = Field(cardDamageRow, "Token", typeof(string));
        emptyRowLabel = Field(cardDamageRow, "Label", typeof(string));
        emptyRowValue = Field(cardDamageRow, "Value", typeof(string));
        harmony.Patch(Require(damage, "GetTooltipString", typeof(string), typeof(Skills.SkillType)), null, Hook("NativeSkillText"));
        harmony.Patch(Require(damage, "GetTooltipString", typeof(string)), null, Hook("NativeText"));
        var cardDamage = Require(card, "Damage", typeof(void), model, typeof(ItemDrop.ItemData), typeof(int), typeof(float));
        Scope(harmony, cardDamage, "CardRows", "BeginLocal");
        harmony.Patch(cardDamage, null, Hook("ShowZeroOnCrown"));
        harmony.Patch(Require(card, "LabelOf", typeof(string), typeof(string)), null, Hook("CardLabel"));
        harmony.Patch(Require(card, "TintOf", typeof(Color), typeof(string)), null, Hook("CardTint"));
        harmony.Patch(Require(card, "WikiOf", typeof(string), typeof(string)), null, Hook("CardTerm"));
        // The game exposes one of two shapes for this readout: a ReadAttack method that writes
        // into a StringBuilder, or an Attack method that returns a string. Whichever is declared
        // is the one patched.
        var attack = AccessTools.DeclaredMethod(skillText, "ReadAttack") == null
            ? Require(skillText, "Attack", typeof(string), typeof(Player), typeof(ItemDrop.ItemData), typeof(bool))
            : Require(skillText, "ReadAttack", typeof(float?), typeof(Player), typeof(ItemDrop.ItemData), typeof(bool), typeof(StringBuilder));
        var gem = AccessTools.DeclaredMethod(skillText, "ReadGem") == null
            ? Require(skillText, "Gem", typeof(string), typeof(Player), node, typeof(ItemDrop.ItemData))
            : Require(skillText, "ReadGem", typeof(float?), typeof(Player), node, typeof(ItemDrop.ItemData), typeof(StringBuilder), damageOut, damageOut, typeof(float).MakeByRefType());
        Scope(harmony, attack, "AttackReadout", "BeginPlayer");
        Scope(harmony, gem, "GemReadout", "BeginPlayer");
        harmony.Patch(Require(skillText, "Ailments", typeof(void), typeof(StringBuilder), typeof(Player), typeof(StatSet), typeof(HitData), typeof(float), typeof(bool)), Hook("AilmentReadout"));
        harmony.Patch(Require(sheet, "Damage", reading, hands, typeof(bool), typeof(Attack), typeof(List<Subject>), typeof(Func<string>)), null, Hook("SheetReadout"));

        // Glossary entries whose link ids must match VoidTerm and RotTerm, so the links written by
        // Wiki.Wrap elsewhere resolve to them.
        Wiki.Ensure(VoidTerm, "Void Damage", "Void is direct damage with its own resistance. Void hits that reach enemy health build <link=\"mellarel-time-rot\">Time Rot</link>. Void Crown converts Fire, Frost and Lightning on your hits against enemies and prevents the hit from dealing other damage types.");
        Wiki.Ensure(RotTerm, "Time Rot",
            "Direct <link=\"mellarel-void-damage\">Void damage</link> fills a gauge based on the damage dealt relative to the enemy's maximum health. Bosses can require more damage. A full gauge applies one stack. " +
            "Each stack lowers Void resistance by 5 percentage points (below zero is possible) " +
            "and slows movement, attacks and casting animations by 5%. " +
            "Stacks last 6 seconds and share one timer. " +
            "The default limit is 3; +Time Rot Limit raises it. Time Rot deals no damage on its own.");
    }

    static MethodInfo Require(Type type, string name, Type result, params Type[] args) { return VoidTreeBridge.Require(type, name, result, args); }
    /// <summary>
    /// A field that is missing or whose type differs from fieldType gives a null or mismatched
    /// FieldType and throws MissingFieldException, so a changed game layout fails loudly.
    /// </summary>
    static FieldInfo Field(Type type, string name, Type fieldType)
    {
        var field = AccessTools.DeclaredField(type, name);
        if (field?.FieldType != fieldType) throw new MissingFieldException(type.FullName, name);
        return field;
    }
    static HarmonyMethod Hook(string name) { return new HarmonyMethod(typeof(VoidPresentation), name); }
    /// <summary>
    /// The prefix saves the previous profile and sets a new one, the transpiler rewrites the body,
    /// and the finalizer restores the saved profile. A finalizer runs even when the original
    /// throws, so active never leaks past the patched call.
    /// </summary>
    static void Scope(Harmony harmony, MethodInfo method, string transpiler, string begin)
    {
        harmony.Patch(method, Hook(begin), null, Hook(transpiler), Hook("End"));
    }
    static void BeginLocal(out VoidProfile __state) { BeginPlayer(Player.m_localPlayer, out __state); }
    /// <summary>
    /// __state carries the outer value to End, so nested scoped calls unwind in the right order.
    /// </summary>
    static void BeginPlayer(Player __0, out VoidProfile __state)
    {
        __state = active;
        active = VoidProfile.For(__0);
    }
    static void End(VoidProfile __state) { active = __state; }

    /// <summary>
    /// A postfix on the tooltip text. With the crown, the native text is discarded and only the
    /// Void line remains. Otherwise the Void line is appended below it.
    /// </summary>
    static void NativeText(ref HitData.DamageTypes __instance, ref string __result)
    {
        var profile = VoidProfile.For(Player.m_localPlayer);
        if (!profile.Active || VoidProfile.Source(__instance) <= 0f) return;
        if (profile.Crown) __result = "";
        __result += "\n<color=" + Tint + ">Void: " + Number(profile.Amount(__instance)) + "</color>";
    }
    static void NativeSkillText(ref HitData.DamageTypes __instance, Skills.SkillType __0, ref string __result)
    {
        var player = Player.m_localPlayer;
        var profile = VoidProfile.For(player);
        if (!profile.Active || player == null || VoidProfile.Source(__instance) <= 0f) return;
        if (profile.Crown) __result = "";
        // The skill's min and max roll factors are used as the scale passed to Amount, which gives
        // the bracketed range after the plain value.
        player.GetSkills().GetRandomSkillRange(out var min, out var max, __0);
        __result += "\n<color=" + Tint + ">Void: " + Number(profile.Amount(__instance)) + " (" + Number(profile.Amount(__instance, min)) + "–" + Number(profile.Amount(__instance, max)) + ")</color>";
    }
    /// <summary>
    /// Keeps at most one decimal in the player's culture: 12.34 becomes "12.3" and 5.0 becomes "5".
    /// </summary>
    static string Number(float value) { return value.ToString("0.#", CultureInfo.CurrentCulture); }
    static void CardLabel(string __0, ref string __result) { if (__0 == Token) __result = Name; }
    static void CardTint(string __0, ref Color __result) { if (__0 == Token) __result = new Color(0.77f, 0.58f, 1f); }
    static void CardTerm(string __0, ref string __result) { if (__0 == Token) __result = VoidTerm; }
    internal static string LinkCrownTerms(string text)
    {
        return text.Replace("Void damage", Wiki.Wrap(VoidTerm, "Void damage")).Replace("Time Rot", Wiki.Wrap(RotTerm, "Time Rot"));
    }
    /// <summary>
    /// With the crown, the card lists only Void. With another active profile, it lists the native
    /// tokens plus Void. Otherwise it lists the native tokens unchanged.
    /// </summary>
    static string[] CardTypes() { return active.Crown ? OnlyVoidToken : active.Active ? itemWithVoid : itemTokens; }
    /// <summary>
    /// CardFull and CardBase replace the first and second native Of calls in the card body, in that
    /// order. Base is Amount computed without passive bonuses.
    /// </summary>
    static float CardFull(HitData.DamageTypes damage, string token) { return token == Token ? active.Amount(damage) : nativeCardValue(damage, token); }
    static float CardBase(HitData.DamageTypes damage, string token) { return token == Token ? active.Base.Amount(damage) : nativeCardValue(damage, token); }

    /// <summary>
    /// A postfix on the same card method as CardRows. Harmony runs postfixes before finalizers, so
    /// active still holds the card's profile here. With the crown, a row list left empty by
    /// CardTypes gets a single "0" Void row whenever the item has any source damage.
    /// </summary>
    static void ShowZeroOnCrown(object __0, ItemDrop.ItemData __1, int __2, float __3)
    {
        if (active.Crown && cardDamageRows.GetValue(__0) is IList rows && rows.Count == 0 && VoidProfile.Source(__1.GetDamage(__2, __3)) > 0f)
        {
            // The row type is created through reflection with non-public constructors allowed,
            // because only its runtime Type is known.
            var row = Activator.CreateInstance(cardDamageRow, true);
            emptyRowToken.SetValue(row, Token);
            emptyRowLabel.SetValue(row, Name);
            emptyRowValue.SetValue(row, "0");
            rows.Add(row);
        }
    }

    static IEnumerable<CodeInstruction> CardRows(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        SwapField(code, itemTokenField, "CardTypes", 1);
        SwapCalls(code, cardTypeValue, "CardFull", "CardBase");
        return code;
    }
    /// <summary>
    /// Stores the Void amount per unit of scale in m_nonPlayer, which the readout helpers use as
    /// the carrier for Void. With the crown, every other type is cleared first. A non-positive
    /// scale or an inactive profile returns the damage unchanged, which avoids division by zero.
    /// </summary>
    static HitData.DamageTypes Projection(HitData.DamageTypes damage, VoidProfile profile, float scale)
    {
        if (!profile.Active || scale <= 0f) return damage;
        float amount = profile.Amount(damage, scale) / scale;
        if (profile.Crown) damage = default;
        damage.m_nonPlayer = amount;
        return damage;
    }
    static DmgType[] AttackTypes() { return active.Crown ? OnlyVoid : active.Active ? SkillTypes : DamageModel.All; }
    static float AttackTypeValue(ref HitData.DamageTypes damage, DmgType kind)
    {
        return kind == ViewVoid ? damage.m_nonPlayer : DamageModel.Get(ref damage, kind);
    }
    static string AttackTypeLabel(DmgType kind) { return kind == ViewVoid ? Name : nativeSkillLabel(kind); }
    /// <summary>
    /// Spliced in after the first GetDamage call, so the baseline value on the stack passes through
    /// here. Without the crown it only clears m_nonPlayer, because the Base profile is inactive.
    /// With the crown, Projection replaces the baseline with Void alone.
    /// </summary>
    static HitData.DamageTypes AttackBase(HitData.DamageTypes damage)
    {
        if (!active.Active) return damage;
        if (!active.Crown) damage.m_nonPlayer = 0f;
        return Projection(damage, active.Base, 1f);
    }
    static float AttackTotal(ItemDrop.ItemData item, StatSet stats, Attack attack, out HitData.DamageTypes damage, out float factor)
    {
        float total = Preview.Total(item, stats, attack, out damage, out factor);
        if (!active.Active) return total;
        // The attack multiplier is floored at 0.01 so scale stays positive. For example, factor
        // 1.5 with multiplier 0 gives a scale of 0.015 instead of 0.
        float scale = factor * Mathf.Max(0.01f, attack?.m_damageMultiplier ?? 1f);
        damage = Projection(damage, active, scale);
        // The total scales the sum of the native types and the projected per-unit Void by factor,
        // which undoes the division inside Projection.
        return (VoidProfile.Source(damage) + damage.m_nonPlayer) * factor;
    }
    static float TechniqueTotal(ItemDrop.ItemData item, StatSet stats, Attack attack)
    {
        return AttackTotal(item, stats, attack, out _, out _);
    }
    /// <summary>
    /// GemTotal and GemBaseTotal replace the three GetTotalDamage calls in the gem readout in
    /// order: base, full, base. They take the struct by ref because the native instance call leaves
    /// the struct's address on the stack.
    /// </summary>
    static float GemTotal(ref HitData.DamageTypes damage) { return active.Active ? active.Total(damage) : damage.GetTotalDamage(); }
    static float GemBaseTotal(ref HitData.DamageTypes damage)
    {
        float total = active.Base.Total(damage);
        // Falls back to the native total when no profile is active or when the base Void total is
        // not positive.
        return active.Active && total > 0f ? total : damage.GetTotalDamage();
    }

    static IEnumerable<CodeInstruction> AttackReadout(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var getDamage = Require(typeof(ItemDrop.ItemData), "GetDamage", typeof(HitData.DamageTypes));
        var matches = code.FindAll(instruction => instruction.Calls(getDamage));
        // The transpiler accepts one or two GetDamage calls and wraps only the first. Any other
        // count throws, so an unexpected method body is never half-rewritten.
        if (matches.Count < 1 || matches.Count > 2) throw new InvalidOperationException("Unsupported baseline attack preview.");
        code.Insert(code.IndexOf(matches[0]) + 1, CodeInstruction.Call(typeof(VoidPresentation), nameof(AttackBase)));
        SwapCalls(code, Require(typeof(Preview), "Total", typeof(float), typeof(ItemDrop.ItemData), typeof(StatSet), typeof(Attack), typeof(HitData.DamageTypes).MakeByRefType(), typeof(float).MakeByRefType()), "AttackTotal");
        SwapField(code, Field(typeof(DamageModel), "All", typeof(DmgType[])), "AttackTypes", 1);
        SwapCalls(code, Require(typeof(DamageModel), "Get", typeof(float), typeof(HitData.DamageTypes).MakeByRefType(), typeof(DmgType)), "AttackTypeValue", "AttackTypeValue");
        SwapCalls(code, skillTypeLabel, "AttackTypeLabel");
        return code;
    }
    static IEnumerable<CodeInstruction> GemReadout(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        SwapCalls(code, Require(typeof(HitData.DamageTypes), "GetTotalDamage", typeof(float)), "GemBaseTotal", "GemTotal", "GemBaseTotal");
        SwapCalls(code, Require(typeof(Preview), "Total", typeof(float), typeof(ItemDrop.ItemData), typeof(StatSet), typeof(Attack)), "TechniqueTotal");
        return code;
    }
    /// <summary>
    /// A prefix on the ailment lines. Returning false skips the native method, so with the crown
    /// only the Void lines appear. Without the crown, the native ailment lines follow. The Time Rot
    /// stack line is left out for waves.
    /// </summary>
    static bool AilmentReadout(StringBuilder __0, Player __1, HitData __3, bool __5)
    {
        if (__0 == null || __3 == null) return true;
        var profile = VoidProfile.For(__1);
        float amount = profile.Amount(__3.m_damage);
        if (amount > 0f)
        {
            __0.Append("<color=" + Tint + ">" + Wiki.Wrap(VoidTerm, Name) + (__5 ? " (wave)" : "") + ": " + Number(amount) + "</color>\n");
            if (!__5) __0.Append($"{Wiki.Wrap(RotTerm, "Time Rot")}: up to {profile.Limit} stacks\n");
        }
        return !profile.Crown;
    }
    /// <summary>
    /// A postfix on the character-sheet damage reading. When subjects are present, only the crown
    /// changes the reading: its value and explanation are cleared and a Void-only notice is shown.
    /// Otherwise the hand's Blow is invoked and the reading's value is replaced with the
    /// Void-inclusive total.
    /// </summary>
    static void SheetReadout(object __0, bool __1, Attack __2, List<Subject> __3, object __result)
    {
        var profile = VoidProfile.For(Player.m_localPlayer);
        if (__result == null || !profile.Active) return;
        if (__3.Count > 0)
        {
            if (profile.Crown)
            {
                sheetValue.SetValue(__result, null);
                sheetNotHere.SetValue(__result, "Void Crown: this hit deals only Void.");
                sheetExplain.SetValue(__result, null);
            }
            return;
        }
        if (handBlow.Invoke(__0, [__1, __2]) is not HitData damage) return;
        float amount = profile.Amount(damage.m_damage);
        float total = profile.Total(damage.m_damage);
        sheetNotHere.SetValue(__result, null);
        sheetValue.SetValue(__result, Number(total));
        // The existing explanation is read before it is overwritten. If the lambda fetched it from
        // the field instead, it would call itself. With the crown, the native explanation is
        // dropped.
        var original = profile.Crown ? null : (Func<string>)sheetExplain.GetValue(__result);
        sheetExplain.SetValue(__result, (Func<string>)(() => (original == null ? "" : original() + "\n") + "<color=" + Tint + ">" + Wiki.Wrap(VoidTerm, Name) + ": " + Number(amount) + "</color>\nTotal: " + Number(total) + " before defenses."));
    }
    /// <summary>
    /// Each transpiler states how many matches it expects. A different count means the IL no longer
    /// has the expected shape, and installation fails rather than mis-patching.
    /// </summary>
    static void SwapField(List<CodeInstruction> code, FieldInfo field, string replacement, int expected)
    {
        var matches = code.FindAll(instruction => instruction.opcode == OpCodes.Ldsfld && Equals(instruction.operand, field));
        if (matches.Count != expected) throw new InvalidOperationException("Unsupported damage preview field: " + field.Name);
        foreach (var match in matches) Replace(match, replacement);
    }
    static void SwapCalls(List<CodeInstruction> code, MethodInfo method, params string[] replacements)
    {
        var matches = code.FindAll(instruction => instruction.Calls(method));
        if (matches.Count != replacements.Length) throw new InvalidOperationException("Unsupported damage preview calls: " + method.DeclaringType?.Name + "." + method.Name);
        for (int i = 0; i < matches.Count; i++) Replace(matches[i], replacements[i]);
    }
    /// <summary>
    /// The matched instruction is mutated in place instead of being replaced, so labels and
    /// exception blocks attached to it stay intact. Each replacement is a static method that
    /// consumes the same stack values and leaves the same result as the call or field load it
    /// replaces.
    /// </summary>
    static void Replace(CodeInstruction call, string replacement)
    {
        call.opcode = OpCodes.Call;
        call.operand = AccessTools.DeclaredMethod(typeof(VoidPresentation), replacement);
    }
}

readonly struct VoidProfile
{
    internal readonly bool Crown;
    internal readonly float Extra, Increased, Penetration, Flat;
    internal readonly int Limit;
    internal VoidProfile(bool crown, float extra, float increased, float penetration, float flat, int limit)
    {
        Crown = crown; Extra = extra; Increased = increased; Penetration = penetration; Flat = flat; Limit = limit;
    }
    /// <summary>
    /// A profile counts only with the crown, extra Void, or flat Void. Increased damage and
    /// penetration alone do not make it active.
    /// </summary>
    internal bool Active { get { return Crown || Extra > 0f || Flat > 0f; } }
    internal bool Valid
    {
        get
        {
            // Any stat outside these ranges makes For return the default profile, so the readouts
            // fall back to native output.
            return Active && Extra >= 0f && Extra <= 5f && Increased >= 0f && Increased <= 25f && Penetration >= 0f && Penetration <= 10f && Flat >= 0f && Flat <= 1000f && Limit >= VoidCombatRules.BaseLimit && Limit <= VoidCombatRules.HardLimit;
        }
    }
    /// <summary>
    /// Keeps only the crown flag, with zeroed bonuses and the minimum limit of 3. Readouts use it
    /// to show damage before passives.
    /// </summary>
    internal VoidProfile Base { get { return new VoidProfile(Crown, 0f, 0f, 0f, 0f, VoidCombatRules.BaseLimit); } }
    internal static bool WearingCrown(Player player)
    {
        return VoidDamage.Enabled && player != null && player == Player.m_localPlayer && PovUniqueGear.EquippedRoll(player, UniqueCatalog.VoidCrown) > 0f;
    }
    internal static VoidProfile For(Player player)
    {
        // Profiles exist only for the local player while VoidDamage is enabled. Other players get
        // the inactive default.
        if (!VoidDamage.Enabled || player == null || player != Player.m_localPlayer) return default;
        float crown = PovUniqueGear.EquippedRoll(player, UniqueCatalog.VoidCrown);
        float extra = Valheiman.Api.Stats.Get(VoidPassives.Attribute(VoidStat.Extra));
        float flat = Valheiman.Api.Stats.Get(VoidPassives.Attribute(VoidStat.Flat));
        if (crown <= 0f && extra <= 0f && flat <= 0f) return default;
        float addedLimit = Valheiman.Api.Stats.Get(VoidPassives.Attribute(VoidStat.Limit)) + crown;
        // The crown roll counts toward the extra limit, which is clamped to 0..3 and truncated.
        // For example, a stat of 1.6 plus a crown roll of 1 gives 2.6, then 2, so the limit is 5.
        int limit = VoidCombatRules.BaseLimit + (int)Math.Min(VoidCombatRules.HardLimit - VoidCombatRules.BaseLimit, addedLimit > 0f ? addedLimit : 0f);
        var profile = new VoidProfile(
            crown > 0f,
            extra,
            Valheiman.Api.Stats.Get(VoidPassives.Attribute(VoidStat.Increased)),
            Valheiman.Api.Stats.Get(VoidPassives.Attribute(VoidStat.Penetration)),
            flat,
            limit);
        return profile.Valid ? profile : default;
    }
    internal static float Elemental(HitData.DamageTypes damage) { return damage.m_fire + damage.m_frost + damage.m_lightning; }
    /// <summary>
    /// The sum of every native type except m_nonPlayer, which is where a Projection carries the
    /// Void amount.
    /// </summary>
    internal static float Source(HitData.DamageTypes damage) { return Elemental(damage) + damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_poison + damage.m_spirit; }
    internal float Amount(HitData.DamageTypes damage, float scale = 1f)
    {
        // Without the crown, a damage value that already carries projected Void yields 0, so the
        // same Void is not counted twice.
        if (!Crown && damage.m_nonPlayer != 0f) return 0f;
        float amount = VoidCombatRules.Damage(Source(damage) * scale, Crown ? Elemental(damage) * scale : 0f, Flat, Extra, Increased);
        // Negative, NaN and infinite results are reported as 0, because every comparison with NaN
        // is false.
        return amount > 0f && !float.IsInfinity(amount) ? amount : 0f;
    }
    /// <summary>
    /// With the crown, the total is the Void amount alone. Otherwise it is the scaled native sum,
    /// including any carried Void, plus the freshly computed Void.
    /// </summary>
    internal float Total(HitData.DamageTypes damage, float scale = 1f) { return (Crown ? 0f : (Source(damage) + damage.m_nonPlayer) * scale) + Amount(damage, scale); }
}
