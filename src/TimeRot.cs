/*
 * Slows enemies that carry Time Rot stacks and shows smoke around them. Owners feed damage into a
 * local gauge through Build. Each time the gauge overflows, the stack value in the enemy's synced
 * ZDO is refreshed. Harmony hooks on every peer read that value through Stacks to scale walking
 * speed, flying speed and animator speed. TimeRotSmoke is driven from the animation hook and keeps
 * at most one particle emitter per nearby affected enemy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BeyondUniques;

/// <summary>Void Tree Time Rot support: store target stacks in the replicable synced ZDO; the hidden gauge is kept locally by the owner.</summary>
internal static class TimeRot
{
    private static readonly int StackKey = "mellarel.beyonduniques.timerot.stacks".GetStableHashCode();
    private static readonly int AnimationKey = "mellarel.beyonduniques.timerot.anim".GetStableHashCode();
    private static readonly int BuildupKey = "mellarel.beyonduniques.timerot.buildup".GetStableHashCode();
    /// <summary>
    /// Gauges are keyed weakly by Character, so an entry goes away with its character and is never
    /// synced or shared with other peers.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, Gauge> Gauges = new();
    private static Func<Character, float> baseHealth;
    /// <summary>
    /// Both delegates stay null until Install binds them, so Build must not run before Install.
    /// </summary>
    private static Func<float> threshold;

    private sealed class Gauge { internal int OwnerRevision; internal long LastFeed; internal float Fill; }

    internal static void Install(Harmony harmony)
    {
        // The enemy's base health and the ailment threshold come from methods looked up by name
        // and signature and bound once as delegates, which Build then calls on every hit.
        Type difficulty = PovUniqueGear.TypeInPov("PassiveTree.EnemyDifficulty"), ailments = PovUniqueGear.TypeInPov("PassiveTree.Ailments");
        baseHealth = (Func<Character, float>)VoidTreeBridge.Require(difficulty, "BaseMaxHealth", typeof(float), typeof(Character)).CreateDelegate(typeof(Func<Character, float>));
        threshold = (Func<float>)VoidTreeBridge.Require(ailments, "get_Full", typeof(float)).CreateDelegate(typeof(Func<float>));
        ZDOExtraData.AddSessionHash(StackKey);
        ZDOExtraData.AddSessionHash(AnimationKey);
        Type character = typeof(Character), sync = typeof(ZSyncAnimation);
        MethodInfo move = VoidTreeBridge.Require(typeof(SEMan), "ApplyStatusEffectSpeedMods", typeof(void), typeof(float).MakeByRefType(), typeof(Vector3));
        MethodInfo flight = VoidTreeBridge.Require(character, "UpdateFlying", typeof(void), typeof(float));
        MethodInfo animate = VoidTreeBridge.Require(sync, "SyncParameters", typeof(void), typeof(float), typeof(bool));
        MethodInfo nativeSet = VoidTreeBridge.Require(sync, "SetSpeed", typeof(void), typeof(float));
        harmony.Patch(move, null, Hook("SlowMove"));
        // RestoreFlight is registered as a finalizer, so the original fly speeds are put back even
        // if UpdateFlying throws.
        harmony.Patch(flight, Hook("SlowFlight"), null, null, Hook("RestoreFlight"));
        harmony.Patch(animate, Hook("SlowAnimation"));
        harmony.Patch(nativeSet, null, Hook("NativeAnimationSet"));
    }

    /// <summary>
    /// Every hook gets Priority.Last, so it runs after other patches of higher priority on the same
    /// method.
    /// </summary>
    private static HarmonyMethod Hook(string name) => new(typeof(TimeRot), name) { priority = Priority.Last };
    /// <summary>
    /// This is network time in milliseconds. It is 0 when there is no ZNet instance, and Build
    /// treats 0 as no clock and does nothing.
    /// </summary>
    private static long Now => ZNet.instance == null ? 0 : ZNet.instance.GetTime().Ticks / TimeSpan.TicksPerMillisecond;
    /// <summary>
    /// A missing ZDO or a stored 0 gives 0 stacks without calling ActiveStacks.
    /// </summary>
    internal static int Stacks(ZDO target) { long raw = target?.GetLong(StackKey, 0) ?? 0; return raw == 0 ? 0 : VoidCombatRules.ActiveStacks(raw, Now); }
    internal static void Build(Character target, float dealt, int limit)
    {
        // Only the owner of the enemy writes its stacks, so stacks from other peers' hits depend
        // on Build being reached on the owning peer.
        if (!target.IsOwner()) return;
        ZDO zdo = ZDOMan.instance?.GetZDO(target.GetZDOID()); long now = Now;
        if (zdo == null || now <= 0) return;
        int current = VoidCombatRules.ActiveStacks(zdo.GetLong(StackKey, 0L), now);
        // An enemy already above the limit is left alone, but one exactly at the limit can still
        // fill its gauge and refresh.
        if (current > limit) return;
        float health = baseHealth(target), ailmentThreshold = threshold();
        // The negated comparisons also reject NaN, because any comparison with NaN is false.
        if (!(dealt > 0f) || !(health > 0f) || !(ailmentThreshold > 0f) || float.IsInfinity(dealt) || float.IsInfinity(health) || float.IsInfinity(ailmentThreshold)) return;
        // A per-enemy buildup rate may be stored in the ZDO. Without one, bosses default to
        // 0.6666667 and other enemies to 1.
        float buildup = zdo.GetFloat(BuildupKey, target.IsBoss() ? 0.6666667f : 1f);
        if (!(buildup > 0f) || float.IsInfinity(buildup)) return;
        Gauge gauge = Gauges.GetValue(target, _ => new Gauge());
        // The local fill is thrown away when ownership has changed since the last feed, or when
        // the clock appears to have gone backwards.
        if (gauge.OwnerRevision != zdo.OwnerRevision || gauge.LastFeed > now) { gauge.OwnerRevision = zdo.OwnerRevision; gauge.Fill = 0f; }
        float filled = VoidCombatRules.FillGauge(gauge.Fill, now - gauge.LastFeed, dealt, health, ailmentThreshold, buildup);
        // Overflow carries into the next fill: 1.3 keeps 0.3 and refreshes the stacks. Only one
        // overflow is consumed per call, so 2.2 keeps 1.2.
        gauge.LastFeed = now; gauge.Fill = filled >= 1f ? filled - 1f : filled;
        if (filled >= 1f) zdo.Set(StackKey, VoidCombatRules.RefreshStacks(now, current, limit));
    }

    private static void SlowMove(Character ___m_character, ZNetView ___m_nview, ref float __0)
    {
        // As a postfix, this scales the by-ref speed after the game's own status-effect modifiers
        // have been applied.
        if (___m_character != null && ___m_nview != null && ___m_nview.IsValid()) __0 *= VoidCombatRules.SpeedMultiplier(Stacks(___m_nview.GetZDO()));
    }
    private static void SlowFlight(Character __instance, ZNetView ___m_nview, out (float fast, float slow)? __state)
    {
        // __state stays null when there are no stacks, which tells the finalizer there is nothing
        // to restore.
        __state = null; if (___m_nview == null || !___m_nview.IsValid()) return;
        int value = Stacks(___m_nview.GetZDO()); if (value == 0) return;
        // The original speeds are saved before scaling, because UpdateFlying reads the fields
        // directly and the change must last only for this call.
        __state = (__instance.m_flyFastSpeed, __instance.m_flySlowSpeed);
        __instance.m_flyFastSpeed *= VoidCombatRules.SpeedMultiplier(value); __instance.m_flySlowSpeed *= VoidCombatRules.SpeedMultiplier(value);
    }
    private static void RestoreFlight(Character __instance, (float fast, float slow)? __state)
    {
        if (__state == null) return; __instance.m_flyFastSpeed = __state.Value.fast; __instance.m_flySlowSpeed = __state.Value.slow;
    }
    private static void SlowAnimation(ZSyncAnimation __instance, ZNetView ___m_nview, Animator ___m_animator)
    {
        if (___m_nview == null || !___m_nview.IsValid() || ___m_animator == null) return;
        ZDO target = ___m_nview.GetZDO(); int value = Stacks(target);
        // Smoke is updated on every peer, but only the owner changes the animator and the stored
        // record below.
        TimeRotSmoke.TryShow(__instance, value);
        if (!___m_nview.IsOwner()) return;
        Vector3 previous = target.GetVec3(AnimationKey, Vector3.zero);
        // With no stacks and no active record there is nothing to undo.
        if (value == 0 && previous.z == 0f) return;
        // The record holds the base speed, the applied speed and an active flag. If the animator
        // still shows the applied speed, the stored base is reused so the slow does not compound.
        // For example, base 1 at half speed gives 0.5; next frame 0.5 matches, so the base stays 1
        // rather than becoming 0.5 × 0.5. Any other speed is taken as a new base.
        float current = ___m_animator.speed, baseline = previous.z != 0f && current.Equals(previous.y) ? previous.x : current, adjusted = baseline * VoidCombatRules.SpeedMultiplier(value);
        ___m_animator.speed = adjusted; target.Set(AnimationKey, value == 0 ? Vector3.zero : new Vector3(baseline, adjusted, 1f));
    }
    private static void NativeAnimationSet(ZNetView ___m_nview)
    {
        // When the game sets a speed itself, the record is cleared so the next SlowAnimation
        // treats that speed as the new base.
        if (___m_nview != null && ___m_nview.IsValid() && ___m_nview.IsOwner()) { ZDO target = ___m_nview.GetZDO(); if (target.GetVec3(AnimationKey, Vector3.zero).z != 0f) target.Set(AnimationKey, Vector3.zero); }
    }
}

/// <summary>
/// Lightweight purple smoke around enemies already inflicted with Time Rot. It reads only the synced ZDO value and never changes combat state.
/// </summary>
internal static class TimeRotSmoke
{
    private const int MaximumEmitters = 24;
    /// <summary>
    /// Compared against sqrMagnitude, this gives a 60-unit radius without taking a square root.
    /// </summary>
    private const float DistanceSquared = 60f * 60f;
    private static readonly Dictionary<ZSyncAnimation, ParticleSystem> Active = new();
    private static readonly List<ZSyncAnimation> Retired = new();
    private static Material material;
    private static Texture2D texture;
    private static bool unavailable;
    private static float sweepAfter;

    internal static void TryShow(ZSyncAnimation view, int stacks)
    {
        if (unavailable) return;
        // Any failure disables smoke for the rest of the session and removes every emitter.
        try { Show(view, stacks); }
        catch (Exception error) { unavailable = true; Debug.LogWarning("Beyond Uniques Time Rot smoke disabled: " + error.GetBaseException().Message); Clear(); }
    }

    private static void Show(ZSyncAnimation view, int stacks)
    {
        if (stacks == 0) { if (Active.TryGetValue(view, out ParticleSystem old)) { if (old != null) UnityEngine.Object.Destroy(old.gameObject); Active.Remove(view); } return; }
        Player player = Player.m_localPlayer;
        bool near = player != null && (view.transform.position - player.transform.position).sqrMagnitude <= DistanceSquared;
        // An existing emitter is kept only while the local player stays near. When the player
        // moves away, it is destroyed and can be rebuilt on return.
        if (Active.TryGetValue(view, out ParticleSystem particle)) { if (!near || particle == null) { if (particle != null) UnityEngine.Object.Destroy(particle.gameObject); Active.Remove(view); } return; }
        if (!near || !view.TryGetComponent(out Character character) || character.IsPlayer() || character.IsDead() || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        // Once per second of unscaled time, entries whose view or emitter Unity has destroyed are
        // removed, so they don't count toward the emitter cap.
        if (Time.unscaledTime >= sweepAfter)
        {
            sweepAfter = Time.unscaledTime + 1f;
            foreach (KeyValuePair<ZSyncAnimation, ParticleSystem> entry in Active) if (entry.Key == null || entry.Value == null) Retired.Add(entry.Key);
            foreach (ZSyncAnimation retired in Retired) Active.Remove(retired);
            Retired.Clear();
        }
        if (Active.Count >= MaximumEmitters || !EnsureMaterial()) return;
        GameObject smoke = new("Beyond Uniques Time Rot smoke");
        smoke.transform.SetParent(view.transform, false);
        smoke.transform.position = character.GetCenterPoint();
        particle = smoke.AddComponent<ParticleSystem>();
        // The emitter is registered before it is configured, so if setup throws, Clear still finds
        // and destroys it.
        Active.Add(view, particle);
        // The new system is stopped and emptied before its modules are set, and it is started only
        // by Play at the end.
        particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = particle.main;
        main.loop = true; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(.95f, 1.45f); main.startSpeed = new ParticleSystem.MinMaxCurve(.12f, .38f);
        main.startSize = new ParticleSystem.MinMaxCurve(.45f, .8f); main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(.12f, .06f, .19f, .68f), new Color(.4f, .19f, .54f, .54f));
        main.maxParticles = 18;
        ParticleSystem.EmissionModule emission = particle.emission; emission.rateOverTime = 9f;
        // The spread follows the body: a radius of 1 gives 0.55, and a radius of 4 would give 2.2
        // but is capped at 1.25.
        ParticleSystem.ShapeModule shape = particle.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = Mathf.Clamp(character.GetRadius() * .55f, .25f, 1.25f);
        ParticleSystem.VelocityOverLifetimeModule velocity = particle.velocityOverLifetime; velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World; velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f); velocity.y = new ParticleSystem.MinMaxCurve(.36f, .72f); velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        ParticleSystem.ColorOverLifetimeModule color = particle.colorOverLifetime; color.enabled = true;
        // Alpha rises from 0 to full at 22% of a particle's life and then fades to 0 by the end.
        Gradient gradient = new(); gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .22f), new GradientAlphaKey(0f, 1f) });
        color.color = gradient;
        // Particles grow from 0.45 to 1.45 times their start size over their life.
        ParticleSystem.SizeOverLifetimeModule size = particle.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, .45f, 1f, 1.45f));
        ParticleSystemRenderer renderer = smoke.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        particle.Play();
    }

    private static bool EnsureMaterial()
    {
        if (material != null) return true;
        // Without the shader, smoke is disabled for good, because TryShow checks the same flag.
        Shader shader = Shader.Find("Sprites/Default"); if (shader == null) { unavailable = true; return false; }
        const int resolution = 32;
        Color32[] pixels = new Color32[resolution * resolution];
        for (int y = 0; y < resolution; y++)
            for (int x = 0; x < resolution; x++)
            {
                // Pixel centres are mapped to the range -1 to 1, so distance 0 is the middle of
                // the texture and corners lie beyond 1.
                float dx = ((x + .5f) * 2f / resolution) - 1f, dy = ((y + .5f) * 2f / resolution) - 1f;
                float noise = Mathf.PerlinNoise(x * .12f, y * .12f), radial = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy)) * (.6f + .4f * noise);
                // Squaring the radial value softens the edge further, and corners beyond distance
                // 1 get alpha 0.
                byte alpha = (byte)(255f * radial * radial); pixels[y * resolution + x] = new Color32(255, 255, 255, alpha);
            }
        texture = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        // Apply with its second argument true makes the texture non-readable after upload.
        texture.SetPixels32(pixels); texture.Apply(false, true); material = new Material(shader) { mainTexture = texture }; return true;
    }

    internal static void Clear()
    {
        foreach (ParticleSystem particle in Active.Values) if (particle != null) UnityEngine.Object.Destroy(particle.gameObject);
        // Material and texture are shared by all emitters, so they are destroyed here along with
        // them and rebuilt by EnsureMaterial if smoke is shown again.
        Active.Clear(); if (material != null) UnityEngine.Object.Destroy(material); if (texture != null) UnityEngine.Object.Destroy(texture); material = null; texture = null;
    }
}
