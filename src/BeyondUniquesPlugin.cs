/*
 * Starts the add-on once the loot expansion's public API is new enough. It installs the Void
 * features first, then the console spawn aliases, the unique effects, gear registration and fate
 * rerolls. Each feature group patches through its own Harmony instance, so a group that fails can
 * be unpatched alone while the rest keep working. Per-frame work runs only after the main startup
 * has fully succeeded. EinherjarRevival snapshots a fallen summon's network data and later
 * respawns a copy from it, and OrbitRules turns a rolled radius into an orbit size and turn speed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BeyondUniques {
  /// <summary>
  /// Jotunn and the loot expansion are hard dependencies; the quest add-on is soft and only decides
  /// whether new Void affixes may roll on gear.
  /// </summary>
  [BepInPlugin(PluginId, "Beyond Uniques", "0.4.6")]
  [BepInDependency("com.jotunn.jotunn", "2.30.2")]
  [BepInDependency("treextr.pathofvalheiman", "7.5.4")]
  [BepInDependency(BeyondQuests, BepInDependency.DependencyFlags.SoftDependency)]
  public sealed class BeyondUniquesPlugin : BaseUnityPlugin {
    const string PluginId = "mellarel.beyonduniques";
    const string BeyondQuests = "mellarel.beyond";
    /// <summary>
    /// Every group has a distinct Harmony id, because UnpatchSelf removes only the patches made
    /// under that id; a group can then be rolled back without touching the others.
    /// </summary>
    readonly Harmony voidHooks = new Harmony(PluginId + ".void");
    readonly Harmony voidMenuHooks = new Harmony(PluginId + ".void.menus");
    readonly Harmony voidEffectsHooks = new Harmony(PluginId + ".void.effects");
    readonly Harmony voidSpellHooks = new Harmony(PluginId + ".void.spells");
    readonly Harmony twinHooks = new Harmony(PluginId + ".twin");
    readonly Harmony revivalHooks = new Harmony(PluginId + ".revival");
    readonly Harmony fateHooks = new Harmony(PluginId + ".fate");
    readonly VoidIcons icons = new VoidIcons();
    /// <summary>
    /// Stays null until the main group starts and is reset to null when startup fails, so the
    /// null-conditional calls skip it.
    /// </summary>
    Harmony? patches;
    /// <summary>
    /// Set only after every required step succeeded; Update, LateUpdate and the effect clearing in
    /// OnDestroy all check it.
    /// </summary>
    bool ready;

    void Awake() {
      // Returning here leaves nothing patched and ready false, so the per-frame hooks never run.
      if (!Valheiman.Api.Pov.AtLeast(1, 12) || !Valheiman.Api.Pov.Has("loot.tables")) {
        Logger.LogError("Beyond Uniques needs PoV's public loot API. Found API " + Valheiman.Api.Pov.Version + ".");
        return;
      }
      // InstallVoid catches its own failures, so a Void problem can never stop the unique gear
      // from loading.
      InstallVoid();
      try {
        var command = PovUniqueGear.Require(typeof(Terminal), "TryRunCommand", typeof(void),
            typeof(string), typeof(bool), typeof(bool));
        var complete = PovUniqueGear.Require(typeof(Terminal.ConsoleCommand), "GetTabOptions", typeof(List<string>));
        patches = new Harmony(PluginId);
        UniqueEffects.Install(patches, twinHooks, revivalHooks, Logger);
        patches.Patch(command, prefix: new HarmonyMethod(typeof(BeyondUniquesPlugin), nameof(ResolveSpawnAlias)));
        patches.Patch(complete, postfix: new HarmonyMethod(typeof(BeyondUniquesPlugin), nameof(CompleteSpawnAliases)));
        PovUniqueGear.Register(patches);
        InstallFate();
        ready = true;
        var version = GetType().Assembly.GetName().Version?.ToString(3);
        Logger.LogInfo("Beyond Uniques " + version + ": registered " + UniqueCatalog.All.Length
            + " uniques with PoV API " + Valheiman.Api.Pov.Version + ".");
      } catch (Exception exception) {
        // Rolls back only the groups this block may have started; the Void and fate groups manage
        // their own failures, and clearing patches stops OnDestroy from reusing the failed
        // instance.
        patches?.UnpatchSelf(); revivalHooks.UnpatchSelf(); StopTwin(); patches = null;
        Logger.LogError("Beyond Uniques could not start: " + exception);
      }
    }

    void InstallFate() {
      try {
        // Fate rerolls need both assembly hashes to match; on a mismatch no hook is installed and
        // only a warning is logged.
        if (ReviewedBuilds(typeof(Valheiman.Api.Pov).Assembly)) {
          UniqueFate.Install(fateHooks);
        } else {
          Logger.LogWarning("Unique Fate rerolls are disabled on this Path of Valheiman or Valheim build.");
        }
      } catch (Exception exception) {
        // Removes whatever part of the fate hooks was applied before the exception.
        fateHooks.UnpatchSelf();
        Logger.LogWarning("Unique Fate rerolls were disabled: " + exception.GetBaseException().Message);
      }
    }

    void InstallVoid() {
      var pov = typeof(Valheiman.Api.Pov).Assembly;
      try {
        // All Void work is skipped unless the expansion has both features and both assemblies
        // match the reviewed hashes, so the passive tree stays as the expansion built it.
        if (!Valheiman.Api.Pov.Has("attributes") || !Valheiman.Api.Pov.Has("trees") || !ReviewedBuilds(pov)) {
          Logger.LogWarning("Void passives are disabled on this Path of Valheiman or Valheim build. The original tree is unchanged.");
          return;
        }
        // Throwing sends control to the catch below, where StopVoid undoes anything already
        // registered.
        if (Player.m_localPlayer != null) throw new InvalidOperationException("A character is already loaded; install Void passives at startup.");
        if (!VoidPassives.Register()) throw new InvalidOperationException("PoV rejected a Void attribute.");
        icons.Load();
        var tree = new VoidTreeBridge(pov, Logger, icons);
        // Damage, time rot and tree hooks go in first; Enabled is switched on last, so the damage
        // logic only becomes active once every hook is in place.
        VoidDamage.Install(voidHooks);
        TimeRot.Install(voidHooks);
        tree.Install(voidHooks);
        VoidDamage.Enabled = true;
      } catch (Exception exception) {
        // StopVoid also clears the optional groups and the icons, and returning skips the optional
        // visuals because they depend on the core Void hooks.
        StopVoid(); Logger.LogWarning("Void passives were disabled: " + exception.GetBaseException().Message); return;
      }
      // Each visual feature is isolated: a failing one is unpatched and logged while the others
      // still install.
      InstallOptional(voidMenuHooks, VoidPresentation.Install, "Void damage previews");
      InstallOptional(voidEffectsHooks, VoidEffects.Install, "Void effect tint");
      InstallOptional(voidSpellHooks, VoidSpellEffects.Install, "Void scripted spell tint");
      if (Chainloader.PluginInfos.ContainsKey(BeyondQuests)) {
        try { VoidPassives.EnableGearRolls(); }
        catch (Exception exception) { Logger.LogWarning("New Void affix rolls are disabled: " + exception.GetBaseException().Message); }
      }
    }

    /// <summary>
    /// Runs one installer on its own Harmony instance and removes that instance's patches if the
    /// installer throws.
    /// </summary>
    void InstallOptional(Harmony harmony, Action<Harmony> install, string label) {
      try { install(harmony); }
      catch (Exception exception) { harmony.UnpatchSelf(); Logger.LogWarning(label + " disabled: " + exception.GetBaseException().Message); }
    }
    /// <summary>
    /// Compares SHA-256 hashes of the files on disk. The expansion's assembly may match either of
    /// two accepted values, and the game assembly that declares HitData must match a third, so any
    /// change to either file disables the gated features.
    /// </summary>
    static bool ReviewedBuilds(Assembly pov) {
      const string ReviewedUpdate = "76961F7519BEE92958EA033AB2320641C3903FFB2C9557120DB9985E1AF6F698";
      const string BeyondInteroperableUpdate = "6337A907251702BFE5ED45F673E207D439A96CE2B3197C659B8F9778319A14C9";
      const string ReviewedValheim = "9D03AE0E9A4C3C891EAB1A2981B8892D43A8C5654F272864276EBBB12D8CC25C";
      var hash = Hash(pov);
      return (hash == ReviewedUpdate || hash == BeyondInteroperableUpdate)
          && Hash(typeof(HitData).Assembly) == ReviewedValheim;
    }
    /// <summary>
    /// Reads the whole assembly file and returns uppercase hex without separators, the same format
    /// as the constants it is compared with. File errors propagate, and both callers catch them.
    /// </summary>
    static string Hash(Assembly assembly) {
      using var stream = File.OpenRead(assembly.Location);
      using var sha = SHA256.Create();
      return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }
    /// <summary>
    /// Harmony prefix that rewrites the first argument, the command text, before the console parses
    /// it.
    /// </summary>
    static void ResolveSpawnAlias(ref string __0)
      => __0 = SpawnAliases.Resolve(__0);
    /// <summary>
    /// Postfix that replaces the console command's tab-completion list with the alias-aware list.
    /// </summary>
    static void CompleteSpawnAliases(Terminal.ConsoleCommand __instance, ref List<string> __result)
      => __result = SpawnAliases.Complete(__instance, __result);

    void Update() { if (ready) UniqueEffects.Tick(); }
    /// <summary>
    /// Runs after all Update calls, so Void effects queued earlier in the frame are applied
    /// together.
    /// </summary>
    void LateUpdate() { if (ready) VoidEffects.Flush(); }
    /// <summary>
    /// Unpatches every group whether or not startup finished; effects are cleared only when ready,
    /// because otherwise they never started.
    /// </summary>
    void OnDestroy() {
      if (ready) UniqueEffects.Clear();
      patches?.UnpatchSelf(); revivalHooks.UnpatchSelf(); fateHooks.UnpatchSelf(); StopTwin(); StopVoid();
    }
    /// <summary>
    /// Resets the twin reservations together with the unpatch, so no reservation outlives its
    /// hooks.
    /// </summary>
    void StopTwin() { twinHooks.UnpatchSelf(); TwinReservations.Reset(); }
    void StopVoid() {
      VoidDamage.Enabled = false; VoidTreeBridge.Reset();
      voidMenuHooks.UnpatchSelf(); voidEffectsHooks.UnpatchSelf(); voidSpellHooks.UnpatchSelf(); voidHooks.UnpatchSelf();
      VoidEffects.ClearPending(); VoidEffectTextures.Clear(); TimeRotSmoke.Clear(); icons.Dispose();
    }
  }

  /// <summary>
  /// Revives the local player's summoned minions when the Gravestitch unique is worn. A death is
  /// seen through prefixes on CheckDeath and OnDeath and rolled once. On success a snapshot is
  /// queued, and Tick later spawns a copy with the snapshot's network values at half health.
  /// </summary>
  static class EinherjarRevival {
    /// <summary>
    /// Seconds between a death and the respawn, and the cap on copies spawned in a single Tick,
    /// which spreads instantiation across frames.
    /// </summary>
    const float Delay = 3f; const int ReturnsPerFrame = 8;
    /// <summary>
    /// These key arrays are copied by type from the dead minion's ZDO to the copy; each array is
    /// parallel by index to the matching value array in Return.
    /// </summary>
    static readonly string[] LongKeys = { "pt_minion_keeper", "pt_tamer", "pt.summon-gem-owner", "pt.gem.owner" };
    static readonly string[] FloatKeys = { "pt_minion_life", "pt_minion_life0", "pt.gem.bite" };
    static readonly string[] IntKeys = { "pt_minion_q", "pt.minion.stage", "pt.firstswarm.rank" };
    static readonly string[] BoolKeys = { "pt_minion_stamina", "pt_minion_qdone", "mellarel.uniques.twin-damage" };
    static readonly string[] StringKeys = { "pt.summon-gem-instance", "pt.summon-gem-definition", "pt.summon-gem-item" };
    const string BornKey = "pt_minion_born";
    const string KeeperKey = "pt_minion_keeper";
    const string LifeKey = "pt_minion_life";
    const string CostKey = "pt_minion_cost";
    const string BatOwnerKey = "pt.gem.owner";
    const string GemOwnerKey = "pt.summon-gem-owner";
    static readonly List<Return> Returns = new List<Return>();
    /// <summary>
    /// Marks characters whose death was already rolled; both death prefixes fire for one death, and
    /// weak keys let destroyed characters be collected.
    /// </summary>
    static readonly ConditionalWeakTable<Character, object> RolledDeaths = new ConditionalWeakTable<Character, object>();
    /// <summary>
    /// Marks respawned copies so the ClaimVanilla prefix leaves them alone.
    /// </summary>
    static readonly ConditionalWeakTable<Character, object> Restored = new ConditionalWeakTable<Character, object>();
    /// <summary>
    /// Records when each timed-destruction component will expire, captured by ScheduleExpiry, so a
    /// revived summon gets only its remaining time.
    /// </summary>
    static readonly ConditionalWeakTable<CharacterTimedDestruction, Lifetime> TimedLives =
        new ConditionalWeakTable<CharacterTimedDestruction, Lifetime>();
    static readonly object Rolled = new object(); static int batPrefab, gemKey;
    static Type? lifeClass, swarmClass;
    static MethodInfo? begin;
    static Action<MonsterAI>? tameSwarm;
    static Action<Character, float>? setMaxHealth;
    static List<Character>? bats;
    sealed class Lifetime { public Lifetime(float endsAt) { EndsAt = endsAt; } internal float EndsAt { get; } }
    enum Summon { None, Pov, Bat, Native }
    /// <summary>
    /// Snapshot taken at the moment of death, because the original object and its ZDO will be
    /// destroyed before the respawn.
    /// </summary>
    sealed class Return {
      public Return(Player owner, Character original, ZDO zdo, long downAt, Summon kind, float? remainingTime, RevivalReservations.Lease reservation) {
        Owner = owner; Position = original.transform.position; Rotation = original.transform.rotation;
        Prefab = zdo.GetPrefab(); Level = original.GetLevel(); MaximumHealth = original.GetMaxHealth();
        Tamed = original.IsTamed(); Kind = kind; HasPovLife = zdo.GetLong(BornKey, 0L) > 0
            && original.GetComponent(lifeClass!); RemainingTime = remainingTime;
        // At is the earliest respawn time: a death at Time.time 100 is restored by the first Tick
        // at or after 103.
        Born = zdo.GetLong(BornKey, 0L); DownAt = downAt; At = Time.time + Delay;
        Gem = zdo.GetInt(gemKey); LongValues = Array.ConvertAll(LongKeys, key => zdo.GetLong(key));
        // Float keys default to 15 except the bite key, which defaults to 0; 15 matches the
        // default lifetime read in OnLethalDamage.
        FloatValues = Array.ConvertAll(FloatKeys, key => zdo.GetFloat(key, key == "pt.gem.bite" ? 0f : 15f));
        IntValues = Array.ConvertAll(IntKeys, key => zdo.GetInt(key));
        BoolValues = Array.ConvertAll(BoolKeys, key => zdo.GetBool(key));
        StringValues = Array.ConvertAll(StringKeys, key => zdo.GetString(key));
        Reservation = reservation; MaxInstances = zdo.GetInt(ZDOVars.s_maxInstances);
        SkillFactor = zdo.GetFloat(ZDOVars.s_randomSkillFactor, 1f); Follow = zdo.GetString(ZDOVars.s_follow);
      }
      internal Player Owner { get; } internal Vector3 Position { get; }
      internal Quaternion Rotation { get; } internal int Prefab { get; }
      internal int Level { get; } internal float MaximumHealth { get; }
      internal bool Tamed { get; } internal Summon Kind { get; }
      internal bool HasPovLife { get; } internal float? RemainingTime { get; }
      internal long Born { get; } internal long DownAt { get; }
      internal float At { get; } internal int Gem { get; }
      internal long[] LongValues { get; } internal float[] FloatValues { get; }
      internal int[] IntValues { get; } internal bool[] BoolValues { get; }
      internal string[] StringValues { get; } internal RevivalReservations.Lease? Reservation { get; }
      internal int MaxInstances { get; } internal float SkillFactor { get; }
      internal string Follow { get; }
    }
    /// <summary>
    /// Resolves the expansion types and members that Tick and Restore use through reflection; a
    /// missing static field throws MissingFieldException instead of leaving a null that fails
    /// later.
    /// </summary>
    internal static void Install(Harmony patches) {
      lifeClass = PovUniqueGear.TypeInPov("PassiveTree.MinionLife");
      swarmClass = PovUniqueGear.TypeInPov("PassiveTree.FirstSwarm");
      begin = PovUniqueGear.Require(lifeClass, "Begin", typeof(void));
      tameSwarm = (Action<MonsterAI>)Delegate.CreateDelegate(typeof(Action<MonsterAI>),
          PovUniqueGear.Require(swarmClass, "Tame", typeof(void), typeof(MonsterAI)));
      setMaxHealth = (Action<Character, float>)Delegate.CreateDelegate(typeof(Action<Character, float>),
          PovUniqueGear.Require(PovUniqueGear.TypeInPov("PassiveTree.EnemyDifficulty"),
              "SetScaledMaxHealth", typeof(void), typeof(Character), typeof(float)));
      var gems = PovUniqueGear.TypeInPov("PassiveTree.Gems.GemSummons");
      // Reads the reference to the expansion's own static list, so bats added to it in Restore are
      // the ones the expansion tracks.
      bats = AccessTools.DeclaredField(gems, "mine")?.GetValue(null) as List<Character>
          ?? throw new MissingFieldException(gems.FullName, "mine");
      batPrefab = "PT_GemBat".GetStableHashCode();
      var bonuses = PovUniqueGear.TypeInPov("PassiveTree.CreatureBonuses");
      gemKey = AccessTools.DeclaredField(bonuses, "GemKey")?.GetValue(null) is int key
          ? key : throw new MissingFieldException(bonuses.FullName, "GemKey");
      RevivalReservations.Install(patches);
      var check = PovUniqueGear.Require(typeof(Character), "CheckDeath", typeof(void));
      var die = PovUniqueGear.Require(typeof(Character), "OnDeath", typeof(void));
      // Last priority lets other prefixes run first, so __runOriginal shows whether one of them
      // has already cancelled the death.
      var prefix = new HarmonyMethod(typeof(EinherjarRevival), nameof(OnLethalDamage)) { priority = Priority.Last };
      patches.Patch(check, prefix: prefix); patches.Patch(die, prefix: prefix);
      var staves = PovUniqueGear.TypeInPov("PassiveTree.StarterStaves");
      // Stops the expansion from claiming restored copies as new summons.
      patches.Patch(PovUniqueGear.Require(staves, "ClaimVanilla", typeof(void), typeof(Character)),
          prefix: new HarmonyMethod(typeof(EinherjarRevival), nameof(OnlyClaimNewSummons)));
      var timed = typeof(CharacterTimedDestruction);
      var wrapExpiry = new HarmonyMethod(typeof(EinherjarRevival), nameof(CaptureTimeout));
      // Both Trigger overloads get the transpiler, so every expiry scheduled through
      // InvokeRepeating is recorded.
      patches.Patch(PovUniqueGear.Require(timed, "Trigger", typeof(void)), transpiler: wrapExpiry);
      patches.Patch(PovUniqueGear.Require(timed, "Trigger", typeof(void), typeof(float)), transpiler: wrapExpiry);
    }
    /// <summary>
    /// Acts only when the death will really proceed: the local player is alive, the network exists,
    /// health is at or below zero, this client owns the ZDO, and this character has not been rolled
    /// yet.
    /// </summary>
    static void OnLethalDamage(Character __instance, bool __runOriginal) {
      var owner = Player.m_localPlayer;
      if (!__runOriginal || !owner || owner.IsDead() || !ZNet.instance || !ZNetScene.instance
          || RolledDeaths.TryGetValue(__instance, out _) || __instance.GetHealth() > 0f
          || !__instance.TryGetComponent(out ZNetView view) || !view.IsValid() || !view.IsOwner()) return;
      var zdo = view.GetZDO(); var kind = SummonKind(__instance, zdo, owner);
      if (kind == Summon.None) return;
      var rolled = PovUniqueGear.EquippedRoll(owner, UniqueCatalog.Gravestitch);
      var now = ZNet.instance.GetTime().Ticks; var born = zdo.GetLong(BornKey);
      // A roll of zero or less means the unique is not worn. A minion with the expansion's life
      // component whose lifetime has already run out is not revived.
      if (rolled <= 0 || born > 0 && __instance.GetComponent(lifeClass!)
          && !HasLivingTime(born, now, zdo.GetFloat(LifeKey, 15f))) return;
      float? ends = null;
      // Remaining time is the recorded expiry minus now: a timer set at 50 with a 30-second delay
      // gives a minion dying at 70 ten seconds back; with none left there is no revival.
      if (__instance.TryGetComponent(out CharacterTimedDestruction timed) && TimedLives.TryGetValue(timed, out var lifetime)) {
        ends = lifetime.EndsAt - Time.time; if (ends <= 0f) return;
      }
      var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
      if (!prefab || !prefab.GetComponent<Character>()) return;
      // Marked before the roll, so a failed roll is final for this character.
      RolledDeaths.Add(__instance, Rolled);
      // The roll is a percentage: 100 or more always revives, 35 succeeds when Random.value times
      // 100 is below 35; the revival also needs a reservation lease for this ZDO.
      if (rolled >= 100 || UnityEngine.Random.value * 100 < rolled)
        if (RevivalReservations.TryKeep(zdo.m_uid, out var lease)) Returns.Add(new Return(owner, __instance, zdo, now, kind, ends, lease));
    }
    /// <summary>
    /// A false return skips the expansion's method; null and unmarked characters still pass
    /// through.
    /// </summary>
    static bool OnlyClaimNewSummons(Character __0)
      => !__0 || !Restored.TryGetValue(__0, out _);
    /// <summary>
    /// Checks run in order: keeper key, bat prefab, gem owner, then the native shape. A minion
    /// owned by another player returns None at the first stage that matches, without falling
    /// through to the later checks.
    /// </summary>
    static Summon SummonKind(Character minion, ZDO zdo, Player owner) {
      if (zdo.GetLong(KeeperKey) is var keeper && keeper != 0)
        return keeper == owner.GetPlayerID() ? Summon.Pov : Summon.None;
      if (zdo.GetPrefab() == batPrefab)
        return zdo.GetLong(BatOwnerKey) == owner.GetPlayerID() ? Summon.Bat : Summon.None;
      if (zdo.GetLong(GemOwnerKey) is var gemKeeper && gemKeeper != 0)
        return gemKeeper == owner.GetPlayerID() ? Summon.Native : Summon.None;
      // PT uses this native Valheim shape for its dedicated gem, first swarm,
      // tree-crown, and desecrator summons. Wild companions are untamed.
      return minion.IsTamed() && minion.TryGetComponent(out Tameable tameable)
          && (tameable.m_unsummonDistance > 0 || tameable.m_unsummonOnOwnerLogoutSeconds > 0
              || tameable.m_startsTamed && minion.TryGetComponent(out CharacterTimedDestruction _))
          && minion.TryGetComponent(out MonsterAI ai)
          && ai.GetFollowTarget() == owner.gameObject ? Summon.Native : Summon.None;
    }
    /// <summary>
    /// Swaps every InvokeRepeating(string, float, float) call for the static ScheduleExpiry. The
    /// receiver already on the stack becomes its first argument, so the rest of the instructions
    /// stay as they are.
    /// </summary>
    static IEnumerable<CodeInstruction> CaptureTimeout(IEnumerable<CodeInstruction> instructions) {
      var invoke = typeof(MonoBehaviour).GetMethod(nameof(MonoBehaviour.InvokeRepeating), new[] {
          typeof(string), typeof(float), typeof(float) });
      foreach (var instruction in instructions) {
        if (instruction.Calls(invoke)) {
          instruction.opcode = OpCodes.Call;
          instruction.operand = typeof(EinherjarRevival).GetMethod(nameof(ScheduleExpiry),
              BindingFlags.NonPublic | BindingFlags.Static);
        }
        yield return instruction;
      }
    }
    /// <summary>
    /// Records an expiry only when the method is not already running, so a repeat Trigger keeps the
    /// first expiry; the entry is removed first because ConditionalWeakTable.Add throws on an
    /// existing key.
    /// </summary>
    static void ScheduleExpiry(CharacterTimedDestruction timer, string method, float delay, float repeat) {
      if (!timer.IsInvoking(method)) {
        TimedLives.Remove(timer); TimedLives.Add(timer, new Lifetime(Time.time + delay));
      }
      timer.InvokeRepeating(method, delay, repeat);
    }
    /// <summary>
    /// Ticks are 100 ns, so dividing by 1e7 gives seconds: born 0 and now 12e7 is 12 s, alive under
    /// a 15 s lifetime, while 16e7 is not. A negative lifetime never expires, and NaN, infinity or
    /// a future birth count as no living time.
    /// </summary>
    static bool HasLivingTime(long born, long at, float lifetime)
      => born > 0 && born <= at && !float.IsNaN(lifetime) && !float.IsInfinity(lifetime)
          && (lifetime < 0 || (at - born) / 1e7 < lifetime);
    /// <summary>
    /// The index advances only when an entry stays, because RemoveAt shifts the next entry into
    /// place.
    /// </summary>
    internal static void Tick() {
      int restored = 0;
      for (int i = 0; i < Returns.Count;) {
        var pending = Returns[i];
        // Entries for a changed or dead owner, a missing network, or a lease no longer held are
        // dropped and their reservation released.
        if (!pending.Owner || pending.Owner != Player.m_localPlayer || pending.Owner.IsDead() || !ZNet.instance
            || !ZNetScene.instance || pending.Reservation != null && !RevivalReservations.StillHeld(pending.Reservation)) {
          Returns.RemoveAt(i); RevivalReservations.Finish(pending.Reservation); continue;
        }
        // Entries still waiting, or over this frame's cap, stay queued for a later Tick.
        if (Time.time < pending.At || restored >= ReturnsPerFrame) { i++; continue; }
        Returns.RemoveAt(i); restored++;
        // The reservation is released even when Restore throws; the exception still leaves Tick.
        try { Restore(pending); }
        finally { RevivalReservations.Finish(pending.Reservation); }
      }
    }
    /// <summary>
    /// Spawns the copy and applies the snapshot. Unless the reservation is transferred, the finally
    /// block destroys the copy, so an unowned or failed copy never stays in the world.
    /// </summary>
    static void Restore(Return pending) {
      var scene = ZNetScene.instance;
      var prefab = scene.GetPrefab(pending.Prefab);
      if (!prefab) return;
      var duplicate = UnityEngine.Object.Instantiate(prefab, pending.Position, pending.Rotation);
      bool kept = false;
      try {
        if (!duplicate.TryGetComponent(out Character character) || !duplicate.TryGetComponent(out ZNetView duplicateView)
            || !duplicateView.IsValid() || !duplicateView.IsOwner()) return;
        var zdo = duplicateView.GetZDO();
        // Downtime in ticks, clamped so a clock that moved backwards cannot give a negative value.
        var downtime = Math.Max(0L, ZNet.instance.GetTime().Ticks - pending.DownAt);
        Restored.Add(character, Rolled);
        RestoreIdentity(zdo, pending, downtime);
        character.SetLevel(pending.Level); character.SetTamed(pending.Tamed);
        // Swarm copies are retamed through the expansion's Tame, other tamed non-Pov minions
        // through MonsterAI, and the rest through Tameable.Command.
        if (duplicate.TryGetComponent(out MonsterAI ai) && duplicate.GetComponent(swarmClass!)) {
          ai.MakeTame(); tameSwarm!(ai); ai.SetFollowTarget(pending.Owner.gameObject);
        } else if (ai && pending.Tamed && pending.Kind != Summon.Pov) {
          ai.MakeTame(); ai.SetFollowTarget(pending.Owner.gameObject);
        } else if (pending.Tamed && duplicate.TryGetComponent(out Tameable tameable)) tameable.Command(pending.Owner);
        if (duplicate.TryGetComponent(out BaseAI baseAI)) baseAI.Alert();
        if (pending.HasPovLife) {
          var life = duplicate.GetComponent(lifeClass!);
          if (!life) life = duplicate.AddComponent(lifeClass!);
          begin!.Invoke(life, null);
        }
        if (pending.RemainingTime is float timeout && duplicate.TryGetComponent(out CharacterTimedDestruction bounded)) {
          // Cancels the copy's fresh DestroyNow schedule so only the remaining time applies.
          bounded.CancelInvoke("DestroyNow");
          bounded.Trigger(timeout);
        }
        // The copy comes back at half of its restored maximum, for example 100 of 200.
        setMaxHealth!(character, pending.MaximumHealth); character.SetHealth(character.GetMaxHealth() * 0.5f);
        // Moves the lease to the copy's ZDO id along with the downtime in seconds; a failed
        // transfer leaves kept false and the copy is destroyed.
        kept = pending.Reservation == null || RevivalReservations.TryTransfer(
            pending.Reservation, zdo.m_uid, downtime / 1e7);
        if (kept && pending.Kind == Summon.Bat) bats!.Add(character);
      } catch (TargetInvocationException exception) {
        Debug.LogException(exception.InnerException ?? exception);
      } finally { if (!kept && duplicate) scene.Destroy(duplicate); }
    }
    static void RestoreIdentity(ZDO zdo, Return pending, long downTicks) {
      // Born is shifted by the downtime, so time spent dead does not count: three seconds down
      // moves Born forward by 3e7 ticks.
      if (pending.HasPovLife) zdo.Set(BornKey, pending.Born + downTicks);
      zdo.Set(CostKey, pending.Reservation?.Amount ?? 0f);
      zdo.Set(gemKey, pending.Gem);
      zdo.Set(ZDOVars.s_maxInstances, pending.MaxInstances);
      zdo.Set(ZDOVars.s_randomSkillFactor, pending.SkillFactor);
      zdo.Set(ZDOVars.s_follow, pending.Follow);
      // The value arrays were built from these same key arrays, so the indexes line up.
      for (int i = 0; i < LongKeys.Length; i++) zdo.Set(LongKeys[i], pending.LongValues[i]);
      for (int i = 0; i < FloatKeys.Length; i++) zdo.Set(FloatKeys[i], pending.FloatValues[i]);
      for (int i = 0; i < IntKeys.Length; i++) zdo.Set(IntKeys[i], pending.IntValues[i]);
      for (int i = 0; i < BoolKeys.Length; i++) zdo.Set(BoolKeys[i], pending.BoolValues[i]);
      for (int i = 0; i < StringKeys.Length; i++) zdo.Set(StringKeys[i], pending.StringValues[i]);
    }
    /// <summary>
    /// Releases every queued reservation before dropping the entries, so no lease stays held.
    /// </summary>
    internal static void Clear() {
      foreach (var pending in Returns) RevivalReservations.Finish(pending.Reservation);
      Returns.Clear(); RolledDeaths.Clear(); Restored.Clear(); TimedLives.Clear();
    }
  }

  /// <summary>
  /// Turns a rolled orbit radius into a size and an angular speed.
  /// </summary>
  static class OrbitRules {
    internal const float DefaultRadius = 2f;
    internal const float MinimumRadius = 1.6f;
    internal const float MaximumRadius = 8f;
    internal const float RadiusStep = 0.1f;
    const float OriginalRadiansPerSecond = 4f;
    internal static float Radius(float rolled) {
      // The inverted comparison also catches NaN: NaN, zero, negative or infinite rolls give 2;
      // 0.5 clamps to 1.6, 12 clamps to 8, and 3 stays 3.
      return !(rolled > 0) || float.IsInfinity(rolled) ? DefaultRadius : Math.Clamp(rolled, MinimumRadius, MaximumRadius);
    }
    /// <summary>
    /// Gives 4 rad/s up to radius 2, then inverse to the radius: radius 4 gives 2 rad/s, keeping
    /// the linear speed at 8 units/s beyond radius 2.
    /// </summary>
    internal static float RadiansPerSecond(float radius) => OriginalRadiansPerSecond * DefaultRadius / Math.Max(DefaultRadius, radius);
  }
}
