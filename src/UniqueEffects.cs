/*
 * Hooks game and mod methods through Harmony to give equipped unique rolls their effects. These
 * are a shield bonus scaled by missing health paired with a once-per-second health drain,
 * projectiles steered into a circle around the local player, and halved damage for marked or owned
 * minions. Install resolves the target methods and checks the projectile fields the orbit prefix
 * reads before it applies any patch, and installs the two optional subsystems separately so a
 * failure there only undoes their own Harmony instance. Orbit state lives in one bounded static
 * list shared by the setup postfixes, the per-physics-step prefix and Clear, while a cast-scope
 * flag tells the setup postfix whether a projectile came from a direct cast. Tick must be called
 * regularly for the drain and revival to run.
 */
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BeyondUniques;

internal static class UniqueEffects
{
    /// <summary>
    /// Cap on orbiting projectiles tracked at once; when the list is full, the oldest entry is
    /// retired to make room.
    /// </summary>
    private const int OrbitLimit = 12;
    /// <summary>
    /// ZDO bool key; when set on a minion, ApplyMinionPenalty halves its damage whoever owns it.
    /// </summary>
    internal const string TwinDamageKey = "mellarel.uniques.twin-damage";
    private const string MinionOwnerKey = "pt_minion_keeper";
    /// <summary>
    /// True while a patched cast method runs; the prefix saves the previous value and the finalizer
    /// restores it, so a nested cast returns to the outer value instead of clearing it.
    /// </summary>
    private static bool insideDirectCast;
    /// <summary>
    /// Time.time before which TickExsanguinous does nothing, limiting the drain to once per second.
    /// </summary>
    private static float nextHealthDrainAt;
    private static readonly List<Orbit> Orbits = new(OrbitLimit);

    internal static void Install(Harmony patches, Harmony twinPatches, Harmony revivalPatches,
        ManualLogSource logger)
    {
        var staffs = PovUniqueGear.TypeInPov("PassiveTree.StarterStaves");
        var call = PovUniqueGear.TypeInPov("PassiveTree.StarterStaves+Call");
        var statSet = PovUniqueGear.TypeInPov("PassiveTree.StatSet");
        var claim = PovUniqueGear.Require(staffs, "ClaimVanilla",
            typeof(void), typeof(Character));
        var summon = PovUniqueGear.Require(staffs, "Summon",
            typeof(bool), typeof(Player), call, typeof(int), typeof(Vector3),
            typeof(Character).MakeByRefType(), typeof(bool), typeof(int),
            typeof(ItemDrop.ItemData), typeof(float));
        var barrier = PovUniqueGear.TypeInPov("PassiveTree.EnergyShield");
        var creature = PovUniqueGear.TypeInPov("PassiveTree.CreatureBonuses");
        var barrierAmount = PovUniqueGear.Require(barrier, "get_Own",
            typeof(float), Type.EmptyTypes);
        var minionDamage = PovUniqueGear.Require(creature, "DamageMore", typeof(float), typeof(Character));
        var setup = PovUniqueGear.Require(typeof(Projectile), "Setup",
            typeof(void), typeof(Character), typeof(Vector3), typeof(float), typeof(HitData),
            typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData));
        var drive = PovUniqueGear.Require(typeof(Projectile), "FixedUpdate",
            typeof(void), Type.EmptyTypes);
        var cast = PovUniqueGear.Require(typeof(Attack), "FireProjectileBurst",
            typeof(void), Type.EmptyTypes);
        (string Name, Type Type)[] fields =
        [
            ("m_vel", typeof(Vector3)),
            ("m_nview", typeof(ZNetView)),
            ("m_didHit", typeof(bool))
        ];
        // DriveOrbit binds these private fields by name, so a missing or retyped field throws
        // here, before any patch below is applied.
        foreach (var (name, type) in fields)
        {
            if (AccessTools.DeclaredField(typeof(Projectile), name)?.FieldType != type)
                throw new MissingFieldException(typeof(Projectile).FullName, name);
        }

        // Patch gives each postfix and prefix Priority.Last so it runs after other patches on the
        // same method, e.g. the shield bonus is added to the total other postfixes already
        // produced.
        patches.Patch(barrierAmount, postfix: Patch("AddMissingHealthShield"));
        patches.Patch(minionDamage, postfix: Patch("ApplyMinionPenalty"));
        patches.Patch(summon, postfix: Patch("FinishSummon"));
        patches.Patch(setup, postfix: Patch("StartOrbit"));
        patches.Patch(drive, prefix: Patch("DriveOrbit"));
        PatchCastScope(patches, cast);
        InstallGemOrbit(patches, logger);

        // Each optional install catches its own failure and unpatches only its own Harmony
        // instance, so the core patches above stay active.
        try { TwinReservations.Install(twinPatches, staffs, call, statSet, summon, claim); }
        catch (Exception ex)
        {
            twinPatches.UnpatchSelf();
            TwinReservations.Reset();
            logger.LogWarning("Draugr Pact's summon effect was disabled: "
                + ex.GetBaseException().Message);
        }
        try { EinherjarRevival.Install(revivalPatches); }
        catch (Exception ex)
        {
            revivalPatches.UnpatchSelf();
            logger.LogWarning("Einherjar's revival effect was disabled: "
                + ex.GetBaseException().Message);
        }
    }

    private static HarmonyMethod Patch(string name) =>
        new(typeof(UniqueEffects), name) { priority = Priority.Last };

    /// <summary>
    /// The prefix runs at Priority.First so the flag is already set for every other patch of the
    /// cast, and a finalizer restores it even when the cast throws.
    /// </summary>
    private static void PatchCastScope(Harmony patches, MethodInfo cast)
    {
        patches.Patch(cast,
            prefix: new HarmonyMethod(typeof(UniqueEffects), "BeginDirectCast")
            { priority = Priority.First },
            finalizer: Patch("EndDirectCast"));
    }

    /// <summary>
    /// The gem cast scope and gem projectile postfix are optional: any failure is logged and the
    /// patches above remain; if the scope patch succeeds but the Shoot lookup or patch then fails,
    /// the scope patch stays applied.
    /// </summary>
    private static void InstallGemOrbit(Harmony patches, ManualLogSource logger)
    {
        try
        {
            var casts = PovUniqueGear.TypeInPov("PassiveTree.Gems.StaffSpells");
            var spell = PovUniqueGear.TypeInPov("PassiveTree.Gems.StaffSpells+Spell");
            var node = PovUniqueGear.TypeInPov("PassiveTree.Gems.Node");
            var gem = PovUniqueGear.TypeInPov("PassiveTree.Gems.GemRuntime");
            var castActive = PovUniqueGear.Require(casts, "ForeignCast", typeof(void),
                spell, node, typeof(ItemDrop.ItemData), typeof(Player));
            var shootProjectile = PovUniqueGear.Require(gem, "Shoot",
                typeof(Projectile), typeof(GameObject), typeof(Player), typeof(Vector3),
                typeof(Vector3), typeof(float), typeof(HitData), node, typeof(GameObject),
                typeof(ItemDrop.ItemData));
            PatchCastScope(patches, castActive);
            patches.Patch(shootProjectile, postfix: Patch("StartGemOrbit"));
        }
        catch (Exception ex)
        {
            logger.LogWarning("Ouroboros could not add PoV gem projectile support: "
                + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Harmony hands __state from this prefix to EndDirectCast, carrying the flag value from before
    /// the cast.
    /// </summary>
    private static void BeginDirectCast(out bool __state)
    {
        __state = insideDirectCast;
        insideDirectCast = true;
    }

    private static void EndDirectCast(bool __state) => insideDirectCast = __state;

    /// <summary>
    /// Postfix on the shield amount getter that adds share percent of missing health; e.g. max 200,
    /// health 150, share 20 gives +10.
    /// </summary>
    private static void AddMissingHealthShield(ref float __result)
    {
        var player = Player.m_localPlayer;
        if (!player || player.IsDead()) return;
        float share = PovUniqueGear.EquippedRoll(player, UniqueCatalog.Hollowheart);
        if (share > 0)
            __result += Mathf.Max(0, player.GetMaxHealth() - player.GetHealth()) * (share / 100f);
    }

    /// <summary>
    /// Each call removes shieldShare/200 of current health with a floor of 1, e.g. 100 health at
    /// share 20 becomes 90; health at or below 1 or no share returns it unchanged, so the caller
    /// skips SetHealth.
    /// </summary>
    private static float HealthAfterExsanguinousDrain(float health, float shieldShare)
    {
        if (health <= 1 || shieldShare <= 0) return health;

        return Math.Max(1, health * (1 - shieldShare / 200));
    }

    private static void TickExsanguinous()
    {
        // The next timestamp advances even when the player checks below bail out, so the drain
        // stays on a one-second cadence.
        if (Time.time < nextHealthDrainAt) return;
        nextHealthDrainAt = Time.time + 1;

        var player = Player.m_localPlayer;
        // The drain only runs on the client that owns the player's network view.
        if (!player || player.IsDead() || player.InIntro()
            || player.IsTeleporting() || !player.TryGetComponent(out ZNetView view)
            || !view.IsValid() || !view.IsOwner()) return;

        float share = PovUniqueGear.EquippedRoll(player, UniqueCatalog.Hollowheart);
        float health = player.GetHealth();
        float reduced = HealthAfterExsanguinousDrain(health, share);
        if (reduced < health) player.SetHealth(reduced);
    }

    /// <summary>
    /// __runOriginal false means another prefix skipped Setup, so no orbit starts; elemental or
    /// blood magic projectiles orbit only inside a direct cast, and otherwise only bow or crossbow
    /// shots with ammo do.
    /// </summary>
    private static void StartOrbit(Projectile __instance, Character owner, Vector3 velocity,
        HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo, bool __runOriginal)
    {
        if (!__runOriginal || owner is not Player player || item is null || hitData is null) return;
        var skill = item.m_shared.m_skillType;
        if (insideDirectCast
            && (skill is Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic))
        {
            TryOrbit(__instance, player, velocity, true);
            return;
        }
        if (ammo is not null && skill is Skills.SkillType.Bows or Skills.SkillType.Crossbows)
            TryOrbit(__instance, player, velocity, false);
    }

    /// <summary>
    /// __1 and __3 are Shoot's Player and second Vector3 arguments by position; the latter is used
    /// as the starting heading.
    /// </summary>
    private static void StartGemOrbit(Projectile __result, Player __1, Vector3 __3)
    {
        if (insideDirectCast && __result) TryOrbit(__result, __1, __3, true);
    }

    private static void TryOrbit(Projectile projectile, Player player, Vector3 heading, bool spell)
    {
        // Only local, living players with a non-zero heading and owned projectiles qualify, and
        // any projectile with return, mid-flight hit, bounce, ttl spawn, respawn or spawn-item
        // behavior is left alone.
        if (!player || player != Player.m_localPlayer || player.IsDead() || heading.sqrMagnitude <= 0f
            || !projectile.TryGetComponent(out ZNetView view) || !view.IsValid() || !view.IsOwner()
            || projectile.m_projectileReturn || projectile.m_hitMidFlight || projectile.m_bounce
            || projectile.m_spawnOnTtl || projectile.m_respawnItemOnHit
            || projectile.m_spawnItem is not null
            || projectile.m_randomSpawnOnHit is { Count: > 0 }) return;
        // Spells need positive damage and must deal it themselves; arrows and bolts must have no
        // area of effect and no spawn on hit.
        if (spell
            ? projectile.m_damage.GetTotalDamage() <= 0f || projectile.m_onlySpawnedProjectilesDealDamage
            : projectile.m_aoe > 0f || projectile.m_spawnOnHit) return;

        var (duration, radius) = PovUniqueGear.EquippedOrbit(player);
        // A non-positive duration, or no network scene to destroy the projectile through later,
        // skips the orbit.
        if (duration <= 0f || !ZNetScene.instance) return;

        // Destroyed projectiles fail Unity's bool check, so they are pruned before the duplicate
        // check and before counting against the limit.
        Orbits.RemoveAll(static x => !x.Projectile);
        foreach (var orbit in Orbits) if (orbit.Projectile == projectile) return;
        // Entries are appended in order, so index 0 is the oldest orbit and is destroyed first.
        if (Orbits.Count == OrbitLimit) RetireOrbit(0);

        // The ttl matches the orbit duration, and gravity and drag are zeroed so they don't bend
        // the velocity DriveOrbit sets each step.
        projectile.m_ttl = duration;
        projectile.m_gravity = projectile.m_drag = 0;
        Orbits.Add(new Orbit(projectile, player, duration, radius, heading));
    }

    /// <summary>
    /// Prefix on FixedUpdate that returns true so the original moves the projectile with the
    /// overwritten velocity, and returns false only after retiring (destroying) an orbit, skipping
    /// that step.
    /// </summary>
    private static bool DriveOrbit(Projectile __instance, ref Vector3 ___m_vel,
        bool ___m_didHit, ZNetView ___m_nview)
    {
        for (int i = 0; i < Orbits.Count; i++)
        {
            var orbit = Orbits[i];
            if (orbit.Projectile != __instance) continue;
            // A hit or lost ownership stops tracking but lets the projectile behave normally.
            if (___m_didHit || !___m_nview || !___m_nview.IsOwner())
            {
                Orbits.RemoveAt(i);
                return true;
            }

            // The orbit ends when the owner is gone, dead or no longer local, when time runs out,
            // when the Wayward roll is gone, or when the owner moved more than 8 units (64
            // squared) since the last step.
            if (!orbit.Owner || orbit.Owner != Player.m_localPlayer || orbit.Owner.IsDead()
                || Time.time >= orbit.ElapsedUntil
                || PovUniqueGear.EquippedRoll(orbit.Owner, UniqueCatalog.Wayward) <= 0f
                || (orbit.Owner.transform.position - orbit.LastOwnerPosition).sqrMagnitude > 64f)
            {
                RetireOrbit(i);
                return false;
            }

            float dt = Time.fixedDeltaTime;
            var ownerPosition = orbit.Owner.transform.position;
            orbit.LastOwnerPosition = ownerPosition;
            // The angle advances by the rate for one step, and the target sits at Radius around
            // the owner, 1.15 units up.
            orbit.Heading += dt * orbit.RadiansPerSecond;
            var target = ownerPosition + new Vector3(
                Mathf.Cos(orbit.Heading) * orbit.Radius, 1.15f,
                Mathf.Sin(orbit.Heading) * orbit.Radius);
            // Velocity aims to reach the target in one physics step, capped at 22; e.g. 0.5 units
            // away with dt 0.02 gives 25, clamped to 22.
            ___m_vel = Vector3.ClampMagnitude((target - __instance.transform.position) / dt, 22f);
            // TryOrbit rejects duplicates, so at most one entry matches a projectile.
            break;
        }
        return true;
    }

    /// <summary>
    /// Removes the entry first, then destroys the projectile only if this client owns its view;
    /// otherwise tracking simply stops.
    /// </summary>
    private static void RetireOrbit(int index)
    {
        var projectile = Orbits[index].Projectile;
        Orbits.RemoveAt(index);
        if (projectile && ZNetScene.instance && projectile.TryGetComponent(out ZNetView view)
            && view.IsValid() && view.IsOwner())
            ZNetScene.instance.Destroy(projectile.gameObject);
    }

    /// <summary>
    /// __0 is the summoning player and __4 is the Character by-ref argument, read after Summon has
    /// filled it; only a successful summon by the local player is marked.
    /// </summary>
    private static void FinishSummon(Player __0, Character __4, bool __result)
    {
        if (TwinReservations.DirectTwin && __result
            && __0 is not null && __0 == Player.m_localPlayer
            && __4 is not null) MarkTwin(__4);
    }

    /// <summary>
    /// The key is only written from the client that owns the minion's view.
    /// </summary>
    internal static void MarkTwin(Character minion)
    {
        if (minion.TryGetComponent(out ZNetView view) && view.IsValid() && view.IsOwner())
            view.GetZDO().Set(TwinDamageKey, true);
    }

    /// <summary>
    /// A marked twin returns right after halving, so the two halvings never stack; e.g. 10 becomes
    /// 5, not 2.5.
    /// </summary>
    private static void ApplyMinionPenalty(Character __0, ref float __result)
    {
        if (!__0 || !__0.TryGetComponent(out ZNetView view) || !view.IsValid()) return;
        var zdo = view.GetZDO();
        if (zdo.GetBool(TwinDamageKey)) { __result /= 2; return; }

        var player = Player.m_localPlayer;
        if (TwinReservations.Enabled && player
            && zdo.GetLong(MinionOwnerKey) == player.GetPlayerID()
            && PovUniqueGear.EquippedRoll(player, UniqueCatalog.Twinwake) > 0f) __result /= 2;
    }

    internal static void Tick()
    {
        TickExsanguinous();
        EinherjarRevival.Tick();
    }

    internal static void Clear()
    {
        // Goes backwards because RetireOrbit removes at the index.
        for (int i = Orbits.Count - 1; i >= 0; i--) RetireOrbit(i);
        EinherjarRevival.Clear();
    }

    /// <summary>
    /// The starting angle comes from the heading's XZ plane via Atan2(z, x), matching the cos/sin
    /// in DriveOrbit, and ElapsedUntil is an absolute Time.time expiry.
    /// </summary>
    private sealed class Orbit(Projectile projectile, Player owner, float duration, float radius,
        Vector3 heading)
    {
        internal Projectile Projectile { get; } = projectile;
        internal Player Owner { get; } = owner;
        internal float ElapsedUntil { get; } = Time.time + duration;
        internal float Radius { get; } = radius;
        internal float RadiansPerSecond { get; } = OrbitRules.RadiansPerSecond(radius);
        internal float Heading { get; set; } = Mathf.Atan2(heading.z, heading.x);
        internal Vector3 LastOwnerPosition { get; set; } = owner.transform.position;
    }
}
