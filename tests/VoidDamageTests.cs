// Void damage behind the gate: the local player's hits on enemies carry Void damage to the target's
// owner over the wire, where it is resisted on its own.
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree;
using UnityEngine;
using Xunit;
using static BeyondUniques.Tests.VoidWorld;
using static BeyondUniques.VoidStat;

namespace BeyondUniques.Tests;

/// <summary>The gate, the player's Void stats, characters and hits; Dispose undoes them.</summary>
sealed class VoidWorld : IDisposable
{
    readonly VoidGate gate = new();
    readonly List<GameObject> made = new();

    internal static void Stat(VoidStat stat, float value) => Progress.Current.Stats.Set(VoidPassives.Attribute(stat), value);

    /// <summary>A character with 1000 health; a base health given replaces the prefab's.</summary>
    internal Character Spawn(string prefab, float baseHealth = 0f, float x = 5f)
    {
        var at = Player.m_localPlayer.transform.position + new Vector3(x, 0f, 0f);
        var character = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
        made.Add(character.gameObject);
        if (baseHealth > 0f) character.m_health = baseHealth;
        character.SetMaxHealth(1000f);
        character.SetHealth(1000f);
        return character;
    }

    internal static HitData Hit(Character attacker, float slash = 20f, float fire = 0f)
    {
        var hit = new HitData { m_hitType = HitData.HitType.PlayerHit, m_damage = { m_slash = slash, m_fire = fire } };
        hit.SetAttacker(attacker);
        return hit;
    }

    /// <summary>The health the hit took.</summary>
    internal static float Lost(Character target, HitData hit) { float before = target.GetHealth(); target.Damage(hit); return before - target.GetHealth(); }

    public void Dispose()
    {
        foreach (var go in made)
            if (go) { go.GetComponent<ZNetView>().ClaimOwnership(); ZNetScene.instance.Destroy(go); }
        foreach (VoidStat stat in Enum.GetValues(typeof(VoidStat))) Stat(stat, 0f);
        Gear.Strip(Player.m_localPlayer);
        gate.Dispose();
    }
}

/// <summary>Hooks of the tests' own: the hit's package size and the hit read back, a tail a
/// sender appends, the Void that reaches ApplyDamage.</summary>
sealed class Wire : IDisposable
{
    internal static int Size;
    internal static HitData Received;
    internal static float Seen;
    internal static Action<ZPackage> Forge;
    readonly Harmony harmony = new("tests.void.wire");

    internal Wire()
    {
        harmony.Patch(AccessTools.Method(typeof(HitData), "Serialize"), postfix: Hook(nameof(Append)));
        harmony.Patch(AccessTools.Method(typeof(HitData), "Deserialize"), Hook(nameof(Read)));
        harmony.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"), Hook(nameof(See)));
    }

    static HarmonyMethod Hook(string name) => new(typeof(Wire), name);

    /// <summary>A legacy tail as another peer's plug-in writes it: tag, extra, increased, penetration.</summary>
    internal static Action<ZPackage> Legacy(float extra) => p => { p.Write(827741506); p.Write(extra); p.Write(0f); p.Write(0f); };
    static void Append(ZPackage __0) => Forge?.Invoke(__0);
    static void Read(HitData __instance, ZPackage __0) { Size = __0.Size(); Received = __instance; }
    static void See(HitData __0) => Seen = __0.m_damage.m_nonPlayer;

    /// <summary>The Void that reached ApplyDamage (-1: none was applied).</summary>
    internal static float Void(Character target, HitData hit) { Seen = -1f; target.Damage(hit); return Seen; }

    public void Dispose() { Forge = null; harmony.UnpatchSelf(); }
}

[Collection("Started")]
public sealed class VoidDamageTests(Started world) : IDisposable
{
    readonly VoidWorld w = new();
    Player Me => world.Player;
    // Its base health keeps Time Rot from building.
    Character Boar() => w.Spawn("Boar", 1e5f);

    public void Dispose() => w.Dispose();

    [Fact]
    public void AVoidStatHitTakesTheVoidAmountOnTopOfTheHit()
    {
        Stat(Extra, .5f);
        Stat(Increased, .2f);
        Assert.Equal(32f, Lost(Boar(), Hit(Me)), 3);
    }

    [Fact]
    public void TheTailIsLegacyUnlessFlatDamageAndTheHitIsClearedAfter()
    {
        var boar = Boar();
        using var wire = new Wire();
        boar.Damage(Hit(Me));
        int plain = Wire.Size;
        Stat(Extra, .5f);
        boar.Damage(Hit(Me));
        Assert.Equal(plain + 16, Wire.Size);
        Stat(Flat, 5f);
        Assert.Equal(35f, Lost(boar, Hit(Me)), 3);
        Assert.Equal(plain + 24, Wire.Size);
        Assert.Equal(0f, Wire.Received.m_damage.m_nonPlayer);
    }

    [Fact]
    public void OverlappingAndOutOfRangeTailsAreIgnored()
    {
        var boar = Boar();
        using var wire = new Wire();
        // A tail another peer's plug-in wrote is read back; one with extra Void past 5 is not.
        Wire.Forge = Wire.Legacy(.5f);
        Assert.Equal(30f, Lost(boar, Hit(Me)), 3);
        Wire.Forge = Wire.Legacy(6f);
        Assert.Equal(20f, Lost(boar, Hit(Me)), 3);
        Wire.Forge = null;
        // The hit's own bytes that look like the newer tag do not hide its legacy tail.
        Stat(Extra, .5f);
        var hit = Hit(Me);
        hit.m_skillLevel = BitConverter.Int32BitsToSingle(844518722);
        Assert.Equal(30f, Lost(boar, hit), 3);
    }

    [Fact]
    public void TheCrownConvertsElementsDropsTheRestAndTheirStatusEffects()
    {
        Gear.Wear(Me, Gear.Make(UniqueCatalog.VoidCrown));
        var boar = Boar();
        var hit = Hit(Me, 10f, 10f);
        hit.m_damage.m_frost = 5f;
        hit.m_damage.m_nonPlayer = 3f;
        hit.m_statusEffectHash = SEMan.s_statusEffectSpirit;
        Assert.Equal(15f, Lost(boar, hit), 3);
        Assert.False(boar.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectSpirit));
    }

    [Fact]
    public void StoredResistanceAndPenetrationScaleOnlyTheVoidPartOnce()
    {
        Stat(Extra, .5f);
        Stat(Increased, .2f);
        Stat(Penetration, .2f);
        var boar = Boar();
        boar.m_damageModifiers.m_slash = HitData.DamageModifier.Resistant;
        boar.GetNView().GetZDO().Set("mellarel.beyonduniques.void.resistance", .5f);
        // 20 slash halved, 12 Void × (1 - (0.5 - 0.2)).
        Assert.Equal(18.4f, Lost(boar, Hit(Me)), 3);
    }

    [Fact]
    public void NoVoidForPlayersFriendsOthersHitsBadSendersOtherTypesCarriedDamageOrWhenOff()
    {
        Stat(Extra, .5f);
        Character boar = Boar(), tame = Boar();
        tame.SetTamed(true);
        var other = w.Spawn("Player", 1e5f);
        other.m_faction = Character.Faction.Undead;
        using var wire = new Wire();
        Assert.Equal(10f, Wire.Void(boar, Hit(Me)));
        Assert.Equal(0f, Wire.Void(other, Hit(Me)));
        Assert.Equal(0f, Wire.Void(tame, Hit(Me)));
        Assert.Equal(0f, Wire.Void(boar, Hit(other)));
        var hit = Hit(Me);
        hit.m_hitType = HitData.HitType.Undefined;
        Assert.Equal(0f, Wire.Void(boar, hit));
        hit.m_skill = Skills.SkillType.Swords;
        Assert.Equal(10f, Wire.Void(boar, hit));
        hit = Hit(Me);
        hit.m_damage.m_nonPlayer = 3f;
        Assert.Equal(3f, Wire.Void(boar, hit));
        long self = ZDOMan.GetSessionID();
        var mine = Me.GetNView().GetZDO();
        try
        {
            // Another peer sends the player's hit with a tail; then the player's own peer id is 0.
            ZDOMan.SetSessionID(3003);
            Wire.Forge = Wire.Legacy(.5f);
            Assert.Equal(0f, Wire.Void(boar, Hit(Me)));
            Wire.Forge = null;
            ZDOMan.SetSessionID(0);
            mine.SetOwner(0);
            Assert.Equal(0f, Wire.Void(boar, Hit(Me)));
        }
        finally { ZDOMan.SetSessionID(self); mine.SetOwner(self); }
        VoidDamage.Enabled = false;
        try { Assert.Equal(0f, Wire.Void(boar, Hit(Me))); }
        finally { VoidDamage.Enabled = true; }
    }
}
