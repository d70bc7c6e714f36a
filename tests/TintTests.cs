// Void tints: a crown wearer's converted shots, blasts, effects and scripted spells turn violet,
// here and, from the flag or the look trailer, on every other client.
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.Gems;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace BeyondUniques.Tests;

// Notes each copy of a test prefab as it wakes.
public sealed class Seen : MonoBehaviour
{
    /// <summary>
    /// Holds every copy of a test prefab that woke, across tests until Dispose clears it. Fire
    /// takes the last entry as the shot just spawned, and the spell test reads all entries in wake
    /// order.
    /// </summary>
    internal static readonly List<GameObject> All = new();
    void Awake() => All.Add(gameObject);
}

/// <summary>
/// Each test gets its own gate. Dispose destroys every copy still alive, strips the player's gear
/// and only then removes the gate.
/// </summary>
[Collection("Started")]
public sealed class TintTests(Started world) : IDisposable
{
    /// <summary>
    /// Violet is the expected tint of the orange that every test prefab starts with.
    /// </summary>
    static readonly Color Orange = new(1f, 0.5f, 0f), Violet = VoidEffects.Violet(Orange);
    /// <summary>
    /// Key of the ZDO flag a tinted object carries; ObserversTintFromTheFlagAlone shows observers
    /// tinting from it alone. GetStableHashCode gives the same key on every peer.
    /// </summary>
    static readonly int ShotTint = "mellarel.beyonduniques.void.shot-tint".GetStableHashCode();
    readonly VoidGate gate = new();

    public void Dispose()
    {
        // The filter skips copies Unity has already destroyed. Ownership is claimed first because
        // some tests hand views to peer 2002; visuals without a ZNetView skip the claim.
        foreach (var made in Seen.All.Where(m => m)) { made.GetComponent<ZNetView>()?.ClaimOwnership(); ZNetScene.instance.Destroy(made); }
        Seen.All.Clear();
        Gear.Strip(world.Player);
        gate.Dispose();
    }

    /// <summary>
    /// Test prefabs start orange in their particle system and note each copy in Seen. Pass
    /// networked false for visuals and spell looks that get no ZNetView.
    /// </summary>
    static GameObject Fx(string name, bool networked = true)
    {
        var prefab = GameObject.Prefab(name);
        if (networked) prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Seen>();
        var main = prefab.AddComponent<ParticleSystem>().main;
        main.startColor = Orange;
        return prefab;
    }

    static GameObject Shot(string name) { var prefab = Fx(name); prefab.AddComponent<Projectile>(); return prefab; }
    /// <summary>
    /// Spawns a copy at the origin outside any attack, the way an object made by another peer
    /// arrives.
    /// </summary>
    static T Spawn<T>(GameObject prefab) => UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<T>();
    /// <summary>
    /// Registers the prefab by name only once, so ZNetScene can find a visual or a look by that
    /// name.
    /// </summary>
    static void Scene(GameObject prefab) { if (ZNetScene.instance.GetPrefab(prefab.name) == null) ZNetScene.instance.AddPrefab(prefab); }
    /// <summary>
    /// Includes inactive children, which reaches the visual a Projectile holds under it.
    /// </summary>
    static Color Start(GameObject made) => made.GetComponentInChildren<ParticleSystem>(true).main.startColor.color;
    /// <summary>
    /// A tinted copy is expected violet with the flag set; an untouched one orange with no flag.
    /// </summary>
    static (Color, bool) State(GameObject made) => (Start(made), made.GetComponent<ZNetView>().GetZDO().GetBool(ShotTint));
    void Crown() => Gear.Wear(world.Player, Gear.Make(UniqueCatalog.VoidCrown));

    static Texture2D Orange2D(int width, int height) { var texture = new Texture2D(width, height); texture.SetPixels(Enumerable.Repeat(Orange, width * height).ToArray()); return texture; }

    /// <summary>
    /// Equips a new two-handed weapon whose projectile attack uses shot and the given fire and
    /// pierce damage, then attacks. The assert fails if either step fails; if equipping fails, the
    /// short-circuit skips the attack.
    /// </summary>
    GameObject Fire(GameObject shot, float fire = 20f, float pierce = 0f)
    {
        var staff = new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon, m_damages = { m_fire = fire, m_pierce = pierce },
            m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = shot } } };
        world.Player.GetInventory().AddItem(staff);
        Assert.True(world.Player.EquipItem(staff) && world.Player.StartAttack(null, false));
        return Seen.All.Last();
    }

    /// <summary>
    /// The shot leaves orange and turns violet, with its flag set, only after a frame runs.
    /// </summary>
    [Fact]
    public void CrownWearersFireShotTurnsViolet()
    {
        Crown();
        var shot = Fire(Shot("tint_shot"));
        Assert.Equal(Orange, Start(shot));
        Frame.Run();
        Assert.Equal((Violet, true), State(shot));
    }

    /// <summary>
    /// bare is fired before the crown is worn; pierce is fired with the crown but carries only
    /// physical damage. After a frame, neither is violet or flagged.
    /// </summary>
    [Fact]
    public void NoCrownOrNoElementalDamageChangesNothing()
    {
        var prefab = Shot("tint_plain_shot");
        var bare = Fire(prefab);
        Crown();
        var pierce = Fire(prefab, 0f, 20f);
        Frame.Run();
        Assert.Equal(((Orange, false), (Orange, false)), (State(bare), State(pierce)));
    }

    /// <summary>
    /// Orange turns violet in the gradient, the light and the sprite, while the white key stays
    /// white, and live particles get VioletPixel of orange. The renderer's tint goes into its
    /// property block at index 0, so the shared material stays orange. _Color, _TintColor and
    /// _MainTex, set to the cached copy Purple returns, are written; _Offset and the normal map
    /// _BumpMap are not.
    /// </summary>
    [Fact]
    public void ColoursTurnVioletButGreysNormalMapsAndMaterials()
    {
        var prefab = Shot("tint_rich_shot");
        var over = prefab.GetComponent<ParticleSystem>().colorOverLifetime;
        (over.enabled, over.color) = (true, new Gradient { colorKeys = new[] { new GradientColorKey(Orange, 0f), new(Color.white, 1f) } });
        prefab.AddComponent<Light>().color = prefab.AddComponent<SpriteRenderer>().color = Orange;
        var texture = Orange2D(2, 2);
        var material = new Material(new Shader("Tests/Tint").Add("_Color", ShaderPropertyType.Color).Add("_TintColor", ShaderPropertyType.Vector)
            .Add("_Offset", ShaderPropertyType.Vector).Add("_MainTex", ShaderPropertyType.Texture).Add("_BumpMap", ShaderPropertyType.Texture, ShaderPropertyFlags.Normal));
        (material.color, material.mainTexture) = (Orange, texture);
        material.SetVector("_TintColor", Orange);
        material.SetVector("_Offset", Orange);
        material.SetTexture("_BumpMap", texture);
        prefab.AddComponent<MeshRenderer>().sharedMaterial = material;
        Crown();
        var shot = Fire(prefab);
        var system = shot.GetComponent<ParticleSystem>();
        // Emits two particles before the tint frame, so the check covers particles that are
        // already alive.
        system.Emit(2);
        Frame.Run();

        var colours = system.colorOverLifetime.color.gradient;
        var live = new ParticleSystem.Particle[2];
        system.GetParticles(live);
        Assert.Equal((Violet, Color.white, Violet, Violet), (colours.Evaluate(0f), colours.Evaluate(1f), shot.GetComponent<Light>().color, shot.GetComponent<SpriteRenderer>().color));
        Assert.All(live, p => Assert.Equal(VoidEffectTextures.VioletPixel(Orange), p.startColor));
        var block = new MaterialPropertyBlock();
        shot.GetComponent<MeshRenderer>().GetPropertyBlock(block, 0);
        int Id(string name) => Shader.PropertyToID(name);
        Assert.Equal((Violet, (Vector4)Violet, Orange), (block.GetColor(Id("_Color")), block.GetVector(Id("_TintColor")), material.color));
        Assert.Same(VoidEffectTextures.Purple(texture), block.GetTexture(Id("_MainTex")));
        Assert.False(block.HasVector(Id("_Offset")) || block.HasTexture(Id("_BumpMap")));
    }

    /// <summary>
    /// The shot lives one frame step, then spawns the area and its hit effects, and the area chains
    /// a burst one step later; hence three frames. Of the hit effects only the plain spark is
    /// tinted; copies with an ItemDrop, a Piece or a Character stay orange and unflagged.
    /// </summary>
    [Fact]
    public void HitSpawnsAndBurstsTurnVioletButNotCharacters()
    {
        var (shot, area) = (Shot("tint_ttl_shot"), Fx("tint_area"));
        var projectile = shot.GetComponent<Projectile>();
        (projectile.m_ttl, projectile.m_spawnOnTtl, projectile.m_spawnOnHit) = (Frame.Step, true, area);
        var (drop, piece, creature) = (Fx("tint_drop"), Fx("tint_piece"), Fx("tint_creature"));
        drop.AddComponent<ItemDrop>(); piece.AddComponent<Piece>(); creature.AddComponent<Character>();
        projectile.m_spawnOnHitEffects.m_effectPrefabs = new[] { Fx("tint_spark"), drop, piece, creature }.Select(p => new EffectList.EffectData { m_prefab = p }).ToArray();
        var aoe = area.AddComponent<Aoe>();
        (aoe.m_hitInterval, aoe.m_chainStartDelay, aoe.m_chainObjectType) = (0f, Frame.Step, Fx("tint_burst"));
        aoe.m_chainObjectType.AddComponent<Aoe>().m_hitInterval = 0f;
        Crown();
        Fire(shot);
        Frame.Run(3);

        // Names lose Unity's "(Clone)" suffix. Each prefab is spawned once, so the keys are
        // unique, and a missing effect fails the lookup.
        var made = Seen.All.Where(m => m).ToDictionary(m => m.name.Replace("(Clone)", ""));
        Assert.All(new[] { "tint_area", "tint_burst", "tint_spark" }, name => Assert.Equal((Violet, true), State(made[name])));
        Assert.All(new[] { "tint_drop", "tint_piece", "tint_creature" }, name => Assert.Equal((Orange, false), State(made[name])));
    }

    /// <summary>
    /// All three views are owned by peer 2002, so this client only observes them. The flagged shot
    /// and area turn violet and the unflagged shot stays orange. Giving both shots the visual by
    /// name then tints only the flagged shot's visual.
    /// </summary>
    [Fact]
    public void ObserversTintFromTheFlagAlone()
    {
        var (visual, area) = (Fx("tint_seen_visual", false), Fx("tint_seen_area"));
        Scene(visual);
        area.AddComponent<Aoe>();
        var prefab = Shot("tint_seen_shot");
        var views = new[] { prefab, area, prefab }.Select(Spawn<ZNetView>).ToArray();
        foreach (var view in views) view.GetZDO().SetOwner(2002);
        foreach (var view in views.Take(2)) view.GetZDO().Set(ShotTint, true);
        Frame.Run();
        Assert.Equal(new[] { Violet, Violet, Orange }, views.Select(v => Start(v.gameObject)));

        foreach (var view in new[] { views[0], views[2] }) view.GetZDO().Set(ZDOVars.s_visual, visual.name);
        Frame.Run();
        Assert.Equal((Violet, Orange), (Start(views[0].GetComponent<Projectile>().m_visual), Start(views[2].GetComponent<Projectile>().m_visual)));
    }

    [Fact]
    public void TextureCopiesAreVioletAndCachedWithinLimits()
    {
        // Apply with true makes the texture unreadable on the CPU. Its copy still comes back at
        // half size, 512 by 256, and a 1 by 1 blit reads back its violet.
        var big = Orange2D(1024, 512);
        big.Apply(false, true);
        var copy = VoidEffectTextures.Purple(big);
        var pixel = new Texture2D(1, 1);
        Graphics.Blit(copy, RenderTexture.active = RenderTexture.GetTemporary(1, 1, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB));
        pixel.ReadPixels(new Rect(0, 0, 1, 1), 0, 0, false);
        RenderTexture.active = null;
        Assert.Equal((512, 256, (Color)VoidEffectTextures.VioletPixel(Orange)), (copy.width, copy.height, pixel.GetPixel(0, 0)));
        // A second call for big returns the same copy; the copy itself and a blank new texture get
        // null.
        Assert.Equal(new[] { copy, null, null }, new[] { big, copy, new Texture2D(1, 1) }.Select(VoidEffectTextures.Purple));

        // With big's copy already held, only 126 of 127 new sources get a copy. After one source
        // is destroyed, a new texture gets one again.
        var sources = Enumerable.Range(0, 127).Select(_ => Orange2D(1, 1)).ToList();
        Assert.Equal(126, sources.Count(s => VoidEffectTextures.Purple(s) != null));
        UnityEngine.Object.Destroy(sources[0]);
        Assert.NotNull(VoidEffectTextures.Purple(Orange2D(1, 1)));
    }

    [Fact]
    public void ConvertedSpellLooksAndTheirEchoesTurnViolet()
    {
        // With the network up, a shown look is tinted only by the trailer on its packet.
        foreach (var look in new[] { "PT_BurstLook", "PT_SparksLook" }) Scene(Fx(look, false));
        // Runs the drop spell at the given level on a hit with 10 fire, cast by the player at the
        // origin.
        void Cast(int level, bool critical) => DropSpells.Run(new PassiveTree.Gems.Node { Level = level }, GemEvent.Hit, world.Player, critical, new HitData.DamageTypes { m_fire = 10f }, Vector3.zero);
        Cast(1, false);
        Crown();
        Cast(2, true);
        Cast(1, false);
        // These are the colours at cast time: the uncrowned level-1 cast leaves one flame look,
        // and the two crowned casts leave six violet ones.
        var cast = Seen.All.Select(Start).ToList();
        Frame.RunFor(0.6f);

        var (flame, violet) = (SpellFx.Colour(DangerTheme.Fire), VoidEffects.Violet(SpellFx.Colour(DangerTheme.Fire)));
        Assert.Equal(new[] { flame }.Concat(Enumerable.Repeat(violet, 6)), cast);
        // After 0.6 s five more looks have woken, all of them violet, and the first is still the
        // only flame one.
        Assert.Equal(new[] { flame }.Concat(Enumerable.Repeat(violet, 11)), Seen.All.Select(Start));
    }
}
