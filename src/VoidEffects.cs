/*
 * Recolours the effects of a local crown wearer's converted projectiles and blast areas, and lets
 * other clients do the same. Harmony prefixes on Projectile, Aoe and Attack methods save the
 * thread-static tinting flag in __state, set it from the player's damage or from the networked
 * ShotTint flag, and a finalizer restores the saved value. While the flag is set, spell palette
 * colours turn violet, and objects made by EffectList.Create or by the rewritten Instantiate calls
 * are marked. Marking writes ShotTint to an owned ZDO and queues the object, and Flush later
 * recolours the queued objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BeyondUniques;

/// <summary>Projectiles, their comet trails, hit bursts and blast areas.</summary>
internal static class VoidEffects
{
    /// <summary>
    /// ZDO key for the bool that tells every client an object was fired converted; the stable hash
    /// gives the same integer on all clients.
    /// </summary>
    static readonly int ShotTint = "mellarel.beyonduniques.void.shot-tint".GetStableHashCode();

    internal static bool Tinting { get => tinting; set => tinting = value; }

    /// <summary>
    /// Each thread keeps its own flag. Begin hooks save the prior value and End restores it, so
    /// nested hooks unwind in order, as when an attack fires a projectile that spawns hit effects.
    /// </summary>
    [ThreadStatic] static bool tinting;

    /// <summary>
    /// Objects already queued or recoloured, so each one is tinted at most once.
    /// </summary>
    static readonly ConditionalWeakTable<GameObject, object> Tinted = new();
    /// <summary>
    /// Prefabs whose materials have already gone through Warm.
    /// </summary>
    static readonly ConditionalWeakTable<GameObject, object> Warmed = new();
    /// <summary>
    /// Objects waiting for Flush; Tint stops adding at 128.
    /// </summary>
    static readonly HashSet<GameObject> Pending = new();
    static readonly object Marker = new();
    static MaterialPropertyBlock properties;
    /// <summary>
    /// ApplyTint reuses this buffer to read live particles; it is allocated once, with 1024
    /// entries.
    /// </summary>
    static ParticleSystem.Particle[] particleBuffer;

    internal static void Install(Harmony harmony)
    {
        // The key is registered with ZDOExtraData.AddSessionHash before any hook can write it.
        ZDOExtraData.AddSessionHash(ShotTint);

        Type projectile = typeof(Projectile);
        // BeginShot sets the flag before Setup's body, so palette lookups and effects created
        // inside Setup turn violet. Shot marks the projectile afterwards, and End restores the
        // flag even if Setup throws.
        harmony.Patch(VoidTreeBridge.Require(projectile, "Setup", typeof(void), typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData)),
            prefix: Hook(nameof(BeginShot)), postfix: Hook(nameof(Shot)), finalizer: Hook(nameof(End)));
        // Priority.First runs BeginImpact ahead of prefixes at Priority.Normal, so they
        // already see the flag. ObserveShot tints the copies seen by observing clients.
        harmony.Patch(VoidTreeBridge.Require(projectile, "FixedUpdate", typeof(void)),
            prefix: Hook(nameof(BeginImpact), Priority.First), postfix: Hook(nameof(ObserveShot)), finalizer: Hook(nameof(End)));
        harmony.Patch(VoidTreeBridge.Require(projectile, "UpdateVisual", typeof(void)),
            prefix: Hook(nameof(BeforeVisualChange)), postfix: Hook(nameof(AfterVisualChange)));
        harmony.Patch(VoidTreeBridge.Require(projectile, "OnHit", typeof(void), typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3)),
            prefix: Hook(nameof(BeginImpact), Priority.First), finalizer: Hook(nameof(End)));
        // The transpiler sends SpawnOnHit's Instantiate calls through SpawnConvertedEffect, so
        // objects spawned while the flag is set get marked.
        harmony.Patch(VoidTreeBridge.Require(projectile, "SpawnOnHit", typeof(void), typeof(GameObject), typeof(Collider), typeof(Vector3)),
            prefix: Hook(nameof(BeginImpact)), transpiler: Hook(nameof(DirectImpactSpawns)), finalizer: Hook(nameof(End)));
        harmony.Patch(VoidTreeBridge.Require(typeof(Aoe), "Setup", typeof(void), typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData)),
            postfix: Hook(nameof(Area)));
        harmony.Patch(VoidTreeBridge.Require(typeof(Aoe), "OnHit", typeof(bool), typeof(Collider), typeof(Vector3)),
            prefix: Hook(nameof(BeginAreaImpact)), finalizer: Hook(nameof(End)));
        harmony.Patch(VoidTreeBridge.Require(typeof(Aoe), "CustomFixedUpdate", typeof(void), typeof(float)),
            prefix: Hook(nameof(BeginAreaImpact)), transpiler: Hook(nameof(DirectImpactSpawns)), finalizer: Hook(nameof(End)));
        // Both attack entry points get the same pair of hooks, so projectiles and effects fired
        // inside them see the flag.
        foreach (var handler in new[] { "OnAttackTrigger", "FireProjectileBurst" })
            harmony.Patch(VoidTreeBridge.Require(typeof(Attack), handler, typeof(void)),
                prefix: Hook(nameof(BeginAttack)), finalizer: Hook(nameof(End)));

        // Every instance Create returns while the flag is set is marked.
        harmony.Patch(VoidTreeBridge.Require(typeof(EffectList), "Create", typeof(GameObject[]), typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int), typeof(ZDOID)),
            postfix: Hook(nameof(Created)));

        // SpellFx and DangerTheme are looked up with TypeInPov. The postfix on Colour turns its
        // results violet while the flag is set.
        var spellFx = PovUniqueGear.TypeInPov("PassiveTree.SpellFx");
        var danger = PovUniqueGear.TypeInPov("PassiveTree.DangerTheme");
        harmony.Patch(VoidTreeBridge.Require(spellFx, "Colour", typeof(Color), danger),
            postfix: Hook(nameof(Palette)));
    }

    /// <summary>
    /// Defaults to Priority.Normal, which is 400.
    /// </summary>
    static HarmonyMethod Hook(string name, int priority = Priority.Normal) => new(typeof(VoidEffects), name) { priority = priority };

    static void Shot(Projectile __instance, Character __0)
    {
        // Only the local player's shots count. A flag already set by BeginShot or an enclosing
        // attack is enough; otherwise the projectile's damage is checked.
        if (__0 is not Player player || player != Player.m_localPlayer || !tinting && !Converts(player, __instance.m_damage)) return;

        Mark(__instance.gameObject);
        // Warm runs the texture conversion for everything this projectile can spawn on hit, before
        // any hit happens.
        Warm(__instance.m_spawnOnHit);
        foreach (var prefab in __instance.m_randomSpawnOnHit) Warm(prefab);
        Warm(__instance.m_hitEffects);
        Warm(__instance.m_hitWaterEffects);
        Warm(__instance.m_spawnOnHitEffects);
    }

    /// <summary>
    /// A null or invalid view gives false, so callers can pass fields that are not set.
    /// </summary>
    static bool Converted(ZNetView view) => view != null && view.IsValid() && view.GetZDO().GetBool(ShotTint);

    /// <summary>
    /// Requires the crown and, in addition, either elemental damage above zero or a positive amount
    /// from the player's VoidProfile.
    /// </summary>
    internal static bool Converts(Player player, HitData.DamageTypes damage) =>
        VoidProfile.WearingCrown(player) && (VoidProfile.Elemental(damage) > 0f || VoidProfile.For(player).Amount(damage) > 0f);

    static void BeginShot(Character __0, HitData __3, out bool __state)
    {
        __state = tinting;
        var player = __0 as Player;
        // __3 is Setup's HitData. An outer true flag is kept for the local player, but any other
        // owner forces the flag to false.
        tinting = player != null && player == Player.m_localPlayer &&
            (tinting || __3 != null && Converts(player, __3.m_damage));
    }

    static void Area(Aoe __instance, Character __0)
    {
        // Aoe.Setup(owner) is the burst scheduler. The spawned Aoe receives
        // owner == null and runs its blast through OnHit/CustomFixedUpdate.
        if (__0 is Player player && player == Player.m_localPlayer &&
            (tinting || Converts(player, __instance.m_damage)))
            Mark(__instance.gameObject);
    }

    /// <summary>
    /// An Aoe counts as converted when this client marked it, or when a ZNetView on its own object
    /// carries ShotTint. The second case covers bursts that a marked scheduler spawned through
    /// SpawnConvertedEffect, and areas seen from other clients. Tint queues these without writing
    /// the ZDO again.
    /// </summary>
    static void BeginAreaImpact(Aoe __instance, ZNetView ___m_nview, out bool __state)
    {
        __state = tinting;
        bool marked = Tinted.TryGetValue(__instance.gameObject, out _);
        bool ownerless = !marked &&
            ___m_nview != null && ___m_nview.gameObject == __instance.gameObject && Converted(___m_nview);
        tinting = marked || ownerless;
        if (ownerless)
            Tint(__instance.gameObject);
    }

    /// <summary>
    /// Records m_changedVisual before UpdateVisual runs.
    /// </summary>
    static void BeforeVisualChange(bool ___m_changedVisual, out bool __state) => __state = ___m_changedVisual;

    static void AfterVisualChange(Projectile __instance, bool ___m_changedVisual, ZNetView ___m_nview, bool __state)
    {
        // Only a change from false to true counts, so the visual that was just swapped in is
        // tinted once.
        if (!__state && ___m_changedVisual && Player.m_localPlayer != null && Converted(___m_nview))
            Tint(__instance.m_visual);
    }

    static void ObserveShot(Projectile __instance, ZNetView ___m_nview)
    {
        // Setup() marks the shooter's copy; observers tint from the converted ZDO.
        if (Player.m_localPlayer != null && !Tinted.TryGetValue(__instance.gameObject, out _) && Converted(___m_nview))
            Tint(__instance.gameObject);
    }

    static void BeginImpact(Projectile __instance, ZNetView ___m_nview, out bool __state)
    {
        __state = tinting;
        // Shared by FixedUpdate, OnHit and SpawnOnHit. The flag is true when the ZDO is converted
        // or when this client already tinted the projectile, and false when there is no local
        // player.
        tinting = Player.m_localPlayer != null &&
            (Converted(___m_nview) || Tinted.TryGetValue(__instance.gameObject, out _));
    }

    static void BeginAttack(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out bool __state)
    {
        __state = tinting;
        // Unlike the shot hooks, this does not require the local player and does not keep an outer
        // true flag; only the weapon's damage decides.
        tinting = ___m_character is Player player && ___m_weapon != null && Converts(player, ___m_weapon.GetDamage());
    }

    /// <summary>
    /// As a finalizer, End also restores the flag when the patched method throws.
    /// </summary>
    static void End(bool __state) => tinting = __state;

    static void Palette(ref Color __result)
    {
        if (tinting) __result = Violet(__result);
    }

    static void Created(GameObject[] __result)
    {
        // Mark also skips individual null entries.
        if (!tinting || __result == null) return;
        foreach (var instance in __result) Mark(instance);
    }

    /// <summary>
    /// Replaces each call to Instantiate(GameObject, Vector3, Quaternion) that returns GameObject
    /// with SpawnConvertedEffect. Projectile.SpawnOnHit must contain exactly two such calls and
    /// Aoe.CustomFixedUpdate exactly one. Any other count throws, so harmony.Patch in Install fails
    /// instead of silently leaving spawns unmarked.
    /// </summary>
    static IEnumerable<CodeInstruction> DirectImpactSpawns(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var code = new List<CodeInstruction>(instructions);
        var replacement = AccessTools.DeclaredMethod(typeof(VoidEffects), nameof(SpawnConvertedEffect));

        int calls = 0;
        foreach (var instruction in code)
        {
            // Instantiate is static, so only plain call opcodes are checked.
            if (instruction.opcode != OpCodes.Call) continue;
            if (instruction.operand is not MethodInfo method || method.DeclaringType != typeof(UnityEngine.Object) ||
                method.Name != nameof(UnityEngine.Object.Instantiate) || method.ReturnType != typeof(GameObject))
                continue;

            var parameters = method.GetParameters();
            if (parameters.Length != 3 || parameters[0].ParameterType != typeof(GameObject) ||
                parameters[1].ParameterType != typeof(Vector3) || parameters[2].ParameterType != typeof(Quaternion))
                continue;

            // The replacement has the same parameters and return type, so only the operand changes
            // and the stack stays as it was.
            instruction.operand = replacement;
            calls++;
        }

        int expected = __originalMethod.DeclaringType == typeof(Projectile) ? 2 : 1;
        if (calls != expected)
            throw new InvalidOperationException("Native projectile impact-spawn path changed.");
        return code;
    }

    static GameObject SpawnConvertedEffect(GameObject source, Vector3 position, Quaternion rotation)
    {
        var effect = UnityEngine.Object.Instantiate(source, position, rotation);
        // Marks the new object only while a Begin hook has the flag set.
        if (tinting) Mark(effect);
        return effect;
    }

    internal static void Mark(GameObject instance)
    {
        // Characters, item drops and pieces are never flagged or recoloured, even when they spawn
        // during a converted hit.
        if (instance == null || instance.GetComponentInChildren<Character>() ||
            instance.TryGetComponent(out ItemDrop _) || instance.TryGetComponent(out Piece _))
            return;
        // Only the owner writes ShotTint; other clients tint their copy locally.
        if (instance.TryGetComponent<ZNetView>(out var view) && view.IsValid() && view.IsOwner())
            view.GetZDO().Set(ShotTint, true);
        Tint(instance);
    }

    static void Warm(EffectList list)
    {
        // Disabled entries are skipped.
        foreach (var data in list.m_effectPrefabs)
            if (data.m_enabled) Warm(data.m_prefab);
    }

    static void Warm(GameObject prefab)
    {
        // Nothing runs without a local player or on a Null graphics device. The prefab is recorded
        // before any work is done, so a prefab that throws is not tried again.
        if (prefab == null || Player.m_localPlayer == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ||
            Warmed.TryGetValue(prefab, out _)) return;
        Warmed.Add(prefab, Marker);

        try
        {
            // With no block, RecolourMaterial only runs VoidEffectTextures.Purple on colour maps,
            // and the shared materials are left unchanged.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (var material in renderer.sharedMaterials)
                    if (material != null) RecolourMaterial(material, null);
        }
        catch (Exception error) { WarnTint(error); }
    }

    static void Tint(GameObject instance)
    {
        // Keys are weak: pooled, destroyed or world-unloaded VFX cannot leak here.
        if (instance == null || Pending.Count >= 128 || Tinted.TryGetValue(instance, out _) ||
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        Tinted.Add(instance, Marker);
        Pending.Add(instance);
    }

    internal static void Flush()
    {
        // Destroyed objects compare equal to null and are skipped. A failure on one object does
        // not stop the rest, and the queue is always emptied.
        if (Pending.Count == 0) return;

        foreach (var instance in Pending)
        {
            if (instance == null) continue;
            try { ApplyTint(instance); }
            catch (Exception error) { WarnTint(error); }
        }
        Pending.Clear();
    }

    /// <summary>
    /// Drops queued objects without tinting them; they stay in Tinted, so they are not queued
    /// again.
    /// </summary>
    internal static void ClearPending() => Pending.Clear();

    /// <summary>
    /// Only the first failure is logged, and the flag is never reset.
    /// </summary>
    static bool loggedTintError;
    static void WarnTint(Exception error)
    {
        if (loggedTintError) return;
        loggedTintError = true;
        Debug.LogWarning("Beyond Uniques could not fully recolor an effect: " + error.GetBaseException().Message);
    }

    static void ApplyTint(GameObject instance)
    {
        // Includes inactive children, so parts that are enabled later arrive already tinted.
        foreach (var particle in instance.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particle.main;
            main.startColor = Violet(main.startColor);

            var over = particle.colorOverLifetime;
            if (over.enabled) over.color = Violet(over.color);

            var speed = particle.colorBySpeed;
            if (speed.enabled) speed.color = Violet(speed.color);

            var trails = particle.trails;
            if (trails.enabled)
            {
                trails.colorOverLifetime = Violet(trails.colorOverLifetime);
                trails.colorOverTrail = Violet(trails.colorOverTrail);
            }

            // Live particles are recoloured in place. A system with more than 1024 particles keeps
            // their old colours, and only new particles take the violet startColor.
            int count = particle.particleCount;
            if (count > 0 && count <= 1024)
            {
                var particles = particleBuffer ??= new ParticleSystem.Particle[1024];
                int live = particle.GetParticles(particles);
                for (int i = 0; i < live; i++)
                    particles[i].startColor = VoidEffectTextures.VioletPixel(particles[i].startColor);
                particle.SetParticles(particles, live);
            }
        }

        foreach (var light in instance.GetComponentsInChildren<Light>(true))
            light.color = Violet(light.color);

        foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is SpriteRenderer sprite) sprite.color = Violet(sprite.color);
            else if (renderer is TrailRenderer trail) trail.colorGradient = Violet(trail.colorGradient);
            else if (renderer is LineRenderer line) line.colorGradient = Violet(line.colorGradient);

            var materials = renderer.sharedMaterials;
            var block = properties ??= new MaterialPropertyBlock();
            for (int i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null) continue;
                renderer.GetPropertyBlock(block, i); // Preserve upstream's instance block.
                // If this slot has no block of its own, the renderer-wide block is used as the
                // starting point.
                if (block.isEmpty) renderer.GetPropertyBlock(block);
                bool changed = RecolourMaterial(material, block);
                if (changed)
                {
                    // Only this renderer's block changes, not the shared material.
                    if (materials.Length == 1) renderer.SetPropertyBlock(block);
                    renderer.SetPropertyBlock(block, i);
                }
                // Cleared so the next slot starts from an empty block.
                block.Clear();
            }
        }
    }

    /// <summary>
    /// Recolours colour properties, colour vectors and colour maps into the block,
    /// reading each value from the block when set there and from the material
    /// otherwise. Without a block only the texture conversions run.
    /// </summary>
    static bool RecolourMaterial(Material material, MaterialPropertyBlock block)
    {
        var shader = material.shader;
        if (shader == null) return false;

        bool changed = false;
        int count = shader.GetPropertyCount();
        for (int i = 0; i < count; i++)
        {
            int name = shader.GetPropertyNameId(i);
            switch (shader.GetPropertyType(i))
            {
                case ShaderPropertyType.Color:
                    // Colour properties need a block; Warm passes none, so they are skipped there.
                    if (block == null) break;
                    var colour = block.HasColor(name) ? block.GetColor(name) : material.GetColor(name);
                    var tinted = Violet(colour);
                    // An unchanged colour, such as a grey, is not written.
                    if (tinted.Equals(colour)) break;
                    block.SetColor(name, tinted);
                    changed = true;
                    break;

                case ShaderPropertyType.Vector:
                    // Vectors are treated as colours only when the property name ends in Color,
                    // Colour or Tint, ignoring case.
                    if (block == null || !IsColourVector(shader.GetPropertyName(i))) break;
                    var vector = block.HasVector(name) ? block.GetVector(name) : material.GetVector(name);
                    var vectorColour = Violet(new Color(vector.x, vector.y, vector.z, vector.w));
                    // Alpha is not compared, because Violet keeps it.
                    if (vectorColour.r == vector.x && vectorColour.g == vector.y && vectorColour.b == vector.z) break;
                    block.SetVector(name, new Vector4(vectorColour.r, vectorColour.g, vectorColour.b, vectorColour.a));
                    changed = true;
                    break;

                case ShaderPropertyType.Texture:
                    // Normal maps hold no colour.
                    if ((shader.GetPropertyFlags(i) & ShaderPropertyFlags.Normal) != 0) break;
                    var current = block?.HasTexture(name) == true
                        ? block.GetTexture(name) : material.GetTexture(name);
                    if (current is Texture2D source &&
                        VoidEffectTextures.IsColourMap(shader.GetPropertyName(i), source.isDataSRGB) &&
                        VoidEffectTextures.Purple(source) is Texture2D purple && block != null)
                    {
                        block.SetTexture(name, purple);
                        changed = true;
                    }
                    break;
            }
        }

        return changed;
    }

    static bool IsColourVector(string name) =>
        name.EndsWith("Color", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith("Colour", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith("Tint", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Share of the blue rise that red also gets over green.
    /// </summary>
    internal const float VioletHue = 0.59f;

    /// <summary>
    /// Maps a colour to violet: blue highest, red raised by VioletHue of the blue
    /// rise, green lowest; alpha is kept. Greys and colours already violet are
    /// returned unchanged.
    /// </summary>
    internal static Color Violet(Color color)
    {
        // Example: orange (1, 0.5, 0) has low 0, high 1 and range 1.
        float low = Math.Min(color.r, Math.Min(color.g, color.b));
        float high = Math.Max(color.r, Math.Max(color.g, color.b));
        float range = high - low;
        // !(range > 0f) also catches NaN. The tolerance grows with high, so HDR values above 1 are
        // judged relative to their size.
        if (!(range > 0f) || IsViolet(color.r, color.g, color.b, 1e-5f * Math.Max(1f, high))) return color;

        const float PurityRatio = 0.8f;
        // With pitch 1/3 or above, the floor drops to 0.2 of low. For orange, pitch 1 gives floor
        // 0 and verticalPitch 0.66.
        float pitch = range / Math.Max(1e-5f, Math.Abs(high));
        float floor = low * (1f - PurityRatio * Math.Min(1f, 3f * pitch));
        float verticalPitch = 0.66f * range;
        // Orange becomes (0.3894, 0, 0.66). Because red − green equals VioletHue × (blue − green),
        // a second call returns the colour unchanged.
        return new Color(floor + VioletHue * verticalPitch, floor,
            floor + verticalPitch, color.a);
    }

    internal static bool IsViolet(float red, float green, float blue, float tolerance) =>
        blue > green && red >= green && Math.Abs(red - green - VioletHue * (blue - green)) <= tolerance;

    static Gradient Violet(Gradient input)
    {
        // Only colour keys are recoloured; the new Gradient keeps the input's alpha keys and mode.
        var keys = input.colorKeys;
        for (int i = 0; i < keys.Length; i++) keys[i].color = Violet(keys[i].color);
        var output = new Gradient { mode = input.mode };
        output.SetKeys(keys, input.alphaKeys);
        return output;
    }

    static ParticleSystem.MinMaxGradient Violet(ParticleSystem.MinMaxGradient color)
    {
        var mode = color.mode;
        switch (mode)
        {
            case ParticleSystemGradientMode.Color:
                color.color = Violet(color.color);
                break;
            case ParticleSystemGradientMode.TwoColors:
                color.colorMin = Violet(color.colorMin);
                color.colorMax = Violet(color.colorMax);
                break;
            case ParticleSystemGradientMode.TwoGradients:
                color.gradientMin = Violet(color.gradientMin);
                color.gradientMax = Violet(color.gradientMax);
                break;
            case ParticleSystemGradientMode.Gradient:
            // RandomColor draws from the single gradient, so it is recoloured the same way as
            // Gradient.
            case ParticleSystemGradientMode.RandomColor:
                color.gradient = Violet(color.gradient);
                break;
        }

        // Assigning a colour or gradient may switch the mode; restore the original.
        color.mode = mode;
        return color;
    }
}
