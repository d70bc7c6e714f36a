// The Draugr Pact, after what its tests share with Einherjar's: staves, casts, summons
// and a clean-up leaving no creature, reservation, stat or worn unique behind.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PassiveTree;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BeyondUniques.Tests
{
    /// <summary>
    /// Each test gets the shared world's player. Dispose undoes a test's changes in a fixed order:
    /// it clears the revival queue, destroys every non-player character, restores each stat that
    /// Stat touched, turns VanillaSummons off and strips the player's gear.
    /// </summary>
    public abstract class SummonTest(Started world) : IDisposable
    {
        protected readonly Player player = world.Player;
        /// <summary>
        /// Holds the value each stat key had before the test's first Stat call for it, so Dispose
        /// can put it back however often the test changed it.
        /// </summary>
        readonly Dictionary<string, float> saved = new();
        /// <summary>
        /// Static, so the spawner prefab is built once and shared by every test instance of every
        /// subclass.
        /// </summary>
        static GameObject spawner;

        /// <summary>A game staff's spawn ability: one boar.</summary>
        protected static GameObject Spawner => spawner ??= Build(GameObject.Prefab("TestSpawner"), p => p.AddComponent<SpawnAbility>().m_spawnPrefab = [ZNetScene.instance.GetPrefab("Boar")]);

        /// <summary>
        /// Changes the given prefab in place and returns that same object; it makes no copy.
        /// </summary>
        protected static GameObject Build(GameObject prefab, Action<GameObject> parts) { parts(prefab); return prefab; }
        protected void Stat(string key, float value)
        {
            // TryAdd keeps only the first original: after Stat("MaxEitrFlat", 7) and then
            // Stat("MaxEitrFlat", 15), Dispose restores the value from before the test, not 7.
            saved.TryAdd(key, Progress.Current.Stats.Get(key));
            Progress.Current.Stats.Set(key, value);
        }

        private protected void Wear(UniqueDefinition unique, float roll) => Gear.Wear(player, Gear.Make(unique, (0, roll)));

        protected static ZDO Zdo(Character c) => c.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// The reservation MinionReserve holds for the creature, found by its ZDOID.
        /// </summary>
        protected static float Held(Character c) => MinionReserve.held[c.GetZDOID()].Amount;
        protected static bool Marked(Character c) => Zdo(c).GetBool(UniqueEffects.TwinDamageKey);

        /// <summary>
        /// Returns the characters present after the action but not before it, so only creatures
        /// that the action made are counted.
        /// </summary>
        protected static List<Character> New(Action action)
        {
            var before = Character.GetAllCharacters().ToList();
            action();
            return Character.GetAllCharacters().Except(before).ToList();
        }

        /// <summary>
        /// A staff item whose attack shoots shot; passing Spawner gives a game staff whose
        /// projectile carries the boar spawn ability.
        /// </summary>
        protected static ItemDrop.ItemData Staff(string name, GameObject shot = null)
            => new() { m_dropPrefab = GameObject.Prefab(name), m_shared = { m_attack = new Attack { m_attackProjectile = shot } } };

        /// <summary>
        /// Starts an attack with the staff for by, or for the test player when by is null.
        /// </summary>
        protected Attack Attack(ItemDrop.ItemData staff, Humanoid by = null) { var attack = new Attack(); attack.Start(by ?? player, staff); return attack; }

        /// <summary>A game staff's summon, with PoV's patches called where the game runs them.</summary>
        protected List<Character> CastVanilla(ItemDrop.ItemData staff, Action sized = null)
        {
            // The steps follow the game's order: the cast prefix, then the spawn ability's count
            // prefix, then the optional sized hook (after the count is set but before Setup
            // spawns), and finally a claim on each new creature.
            StarterStaves.Vanilla_Cast.Prefix(Attack(staff));
            var spawn = Object.Instantiate(Spawner, Vector3.zero, Quaternion.identity).GetComponent<SpawnAbility>();
            StarterStaves.Vanilla_Count.Prefix(spawn, player, staff);
            sized?.Invoke();
            var made = New(() => spawn.Setup(player, Vector3.zero, -1f, null, staff, null));
            made.ForEach(StarterStaves.ClaimVanilla);
            return made;
        }

        public void Dispose()
        {
            // The revival queue is cleared before the creatures are destroyed, so that no queued
            // return brings a creature of this test into the next one.
            EinherjarRevival.Clear();
            // ToList copies the character list first, because destroying creatures while
            // enumerating the live list could change it.
            foreach (var c in Character.GetAllCharacters().ToList()) if (!c.IsPlayer()) ZNetScene.instance.Destroy(c.gameObject);
            foreach (var (key, value) in saved) Progress.Current.Stats.Set(key, value);
            StarterStaves.VanillaSummons = false;
            Gear.Strip(player);
        }
    }

    [Collection("Started")]
    public sealed class DraugrPactTests(Started world) : SummonTest(world)
    {
        /// <summary>
        /// staff goes through PoV's own summon patches; roots is a game staff with the spawn
        /// ability as its projectile.
        /// </summary>
        readonly ItemDrop.ItemData staff = Staff("PT_StaffBoar");
        readonly ItemDrop.ItemData roots = Staff("StaffRoots", Spawner);

        /// <summary>
        /// Runs PoV's post-summon patch with the call registered for PT_StaffBoar and returns the
        /// creatures it made.
        /// </summary>
        List<Character> Cast(Player by = null) => New(() => StarterStaves.Summon_Cast.Postfix(Attack(staff, by), StarterStaves.Calls["PT_StaffBoar"]));

        /// <summary>
        /// Checks that the cast was left plain: exactly count minions, each holding cost and none
        /// carrying the twin mark.
        /// </summary>
        static void Plain(List<Character> minions, int count, float cost)
        {
            Assert.Equal(count, minions.Count);
            Assert.All(minions, m => { Assert.Equal(cost, Held(m)); Assert.False(Marked(m)); });
        }

        [Fact]
        public void WornPactTwinsAStaffCastAtHalfReservationAndHalfDamage()
        {
            Wear(UniqueCatalog.Twinwake, 1);
            // The tests below show that 9 gives a kept minion a DamageMore of 10 (1 + 9), which
            // the pact halves to 5.
            Stat("MinionDamage.More", 9);
            var minions = Cast();
            Assert.Equal(2, minions.Count);
            // Both twins hold 5 instead of the 10 shown in the plain casts, and both are marked.
            Assert.All(minions, m => { Assert.Equal(5f, Held(m)); Assert.True(Marked(m)); Assert.Equal(5f, CreatureBonuses.DamageMore(m)); });
        }

        [Fact]
        public void CastKeepsCountAndCostWithoutThePactForAnotherWearerOrUnderTheThrone()
        {
            // With one extra minion per cast and no pact, a cast gives 2 minions at 10 each.
            Stat("MinionsPerCast", 1);
            Plain(Cast(), 2, 10f);
            // A second player, ID 7, wearing the pact: the test expects its own cast to stay plain
            // as well.
            var other = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
            other.SetPlayerID(7, "Other");
            Gear.Wear(other, Gear.Make(UniqueCatalog.Twinwake, (0, 1)));
            try { Plain(Cast(other), 2, 10f); }
            finally { Gear.Strip(other); ZNetScene.instance.Destroy(other.gameObject); }
            Wear(UniqueCatalog.Twinwake, 1);
            // Once OneMinion is set, the worn pact no longer changes count or cost.
            Stat("OneMinion", 1);
            Plain(Cast(), 2, 10f);
        }

        [Fact]
        public void GatesAskHalfForTheWearerAndAllUnderTheThroneSaveForOtherGameStaves()
        {
            var skeleton = Staff("StaffSkeleton", Spawner);
            // Pov and Game return whether PoV's gate and the game-staff gate let the cast go
            // ahead.
            bool Pov() => StarterStaves.Summon_Gate.Prefix(Attack(staff), player, staff);
            bool Game(ItemDrop.ItemData weapon) => StarterStaves.Vanilla_Gate.Prefix(Attack(weapon), player, weapon);
            // With 7 max eitr, the gate refuses without the pact and passes with it, which shows
            // that the pact lowers what the gate asks.
            Stat("MaxEitrFlat", 7);
            Assert.False(Pov());
            Wear(UniqueCatalog.Twinwake, 1);
            Assert.True(Pov());
            Stat("OneMinion", 1);
            Assert.False(Pov());
            Stat("MaxEitrFlat", 15);
            // Under OneMinion with 15 eitr, the roots staff passes the game-staff gate while the
            // skeleton staff is refused.
            Assert.True(Game(roots));
            Assert.False(Game(skeleton));
        }

        [Fact]
        public void WornGameStaffSummonsTwiceItsCountEachAtHalfCostAndMarked()
        {
            Wear(UniqueCatalog.Twinwake, 1);
            Stat("MinionsPerCast", 1);
            var minions = CastVanilla(roots);
            Assert.Equal(4, minions.Count);
            // With the pact, MinionsPerCast 1 doubles the roots cast from 2 to 4 minions, and each
            // holds 10 instead of 20 and is marked.
            Assert.All(minions, m => { Assert.Equal(10f, Held(m)); Assert.True(Marked(m)); });
        }

        [Fact]
        public void GameStaffKeepsCountAndCostWithVanillaSummonsOrASkeletonStaffUnderTheThrone()
        {
            Wear(UniqueCatalog.Twinwake, 1);
            Stat("MinionsPerCast", 1);
            // With VanillaSummons on, PoV leaves the game staff alone: one minion at 20, despite
            // the stat and the pact.
            StarterStaves.VanillaSummons = true;
            Plain(CastVanilla(roots), 1, 20f);
            StarterStaves.VanillaSummons = false;
            Stat("OneMinion", 1);
            // A skeleton staff under OneMinion still gets the extra minion (2) but keeps its full
            // cost of 20.
            Plain(CastVanilla(Staff("StaffSkeleton", Spawner)), 2, 20f);
        }

        [Fact]
        public void KeptMinionDealsHalfDamageOnlyWhileThePactIsWornAndOthersKeepTheirs()
        {
            Stat("MinionDamage.More", 9);
            var kept = Cast()[0];
            // A boar instantiated directly, not summoned; its DamageMore of 1 shows that no bonus
            // applies to it.
            var wild = New(() => Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), Vector3.one * 9f, Quaternion.identity))[0];
            Assert.Equal(10f, CreatureBonuses.DamageMore(kept));
            Wear(UniqueCatalog.Twinwake, 1);
            // The pact is put on after the cast and still halves the kept minion, so the halving
            // depends on what is worn now, not at cast time.
            Assert.Equal(5f, CreatureBonuses.DamageMore(kept));
            Assert.Equal(1f, CreatureBonuses.DamageMore(wild));
        }

        [Fact]
        public void ResetLeavesNoFlagBehind()
        {
            var kept = Cast()[0];
            Wear(UniqueCatalog.Twinwake, 1);
            // Reset runs as the sized hook, after the count prefix and before spawning; afterwards
            // the casts hold 20 unmarked and the kept minion is back to 1. The finally sets
            // TwinReservations' non-public static Enabled back to true through reflection, so
            // later tests run with twinning on.
            try
            {
                Assert.All(CastVanilla(roots, TwinReservations.Reset), m => { Assert.Equal(20f, Held(m)); Assert.False(Marked(m)); });
                Assert.Equal(1f, CreatureBonuses.DamageMore(kept));
            }
            finally { typeof(TwinReservations).GetProperty("Enabled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true); }
        }
    }
}
