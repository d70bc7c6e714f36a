// Einherjar: fallen summons of the wearer return where they fell after 3 seconds.
using System;
using System.Linq;
using PassiveTree;
using PassiveTree.Gems;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BeyondUniques.Tests
{
    [Collection("Started")]
    public sealed class EinherjarTests(Started world) : SummonTest(world)
    {
        /// <summary>
        /// Positions 3 apart along x at z = 5, for example P(2) = (6, 0, 5); a copy returns exactly
        /// where its creature fell, so At finds each one by position.
        /// </summary>
        static Vector3 P(int i) => new(3f * i, 0f, 5f);

        /// <summary>A creature that only tests need, added to the scene once.</summary>
        static GameObject Prefab(string name, Action<GameObject> parts)
        {
            // A prefab already in the scene is reused, so the shared scene never gets a second
            // prefab with the same name across tests.
            if (ZNetScene.instance.GetPrefab(name) is { } known) return known;
            // Every test creature gets a ZNetView and a Character before its own parts are added.
            var prefab = Build(GameObject.Prefab(name), p => { p.AddComponent<ZNetView>(); p.AddComponent<Character>(); parts(p); });
            ZNetScene.instance.AddPrefab(prefab);
            return prefab;
        }

        static Character Spawn(GameObject prefab, Vector3 at) => Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();

        Character Minion(Vector3 at, float life = 60f, string prefab = "Boar")
        {
            Character minion = null;
            // Summons one creature through PoV with a lifetime of life seconds; the ref parameter
            // receives it.
            StarterStaves.Summon(player, new StarterStaves.Call { Prefab = prefab }, 1, at, ref minion, false, 0, null, life);
            return minion;
        }

        /// <summary>A first-swarm creature, tamed by PoV, following the player.</summary>
        Character Swarm(Vector3 at)
        {
            // A tamed creature with the FirstSwarm component, made to follow the player, like the
            // swarms PoV tames.
            var swarm = Spawn(Prefab("TestSwarm", p => { p.AddComponent<MonsterAI>(); p.AddComponent<Tameable>().m_unsummonDistance = 30f; p.AddComponent<FirstSwarm>(); }), at);
            FirstSwarm.Tame(swarm.GetComponent<MonsterAI>());
            swarm.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
            return swarm;
        }

        /// <summary>
        /// A single hit of 1000 damage, enough to kill every creature these tests use.
        /// </summary>
        static void Kill(Character c) { var hit = new HitData(); hit.m_damage.m_damage = 1000f; c.Damage(hit); }

        static Character At(Vector3 at) => Character.GetAllCharacters().FirstOrDefault(c => !c.IsPlayer() && c.transform.position == at);

        [Fact]
        public void RolledSummonsReturnAfterThreeSecondsAtHalfHealthHoldingTheirReservation()
        {
            Wear(UniqueCatalog.Gravestitch, 50);
            var minions = Enumerable.Range(0, 4).Select(i => Minion(P(i))).ToArray();
            // turned keeps the rotation given to minion 3, so the test can check that its copy
            // comes back facing the same way.
            var turned = minions[3].transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            // Reservations, their Until times and the born stamps are captured before the deaths,
            // for comparison with the copies.
            var holds = minions.Select(m => MinionReserve.held[m.GetZDOID()]).ToArray();
            var until = holds.Select(h => h.Until).ToArray();
            var born = minions.Select(m => Zdo(m).GetLong("pt_minion_born")).ToArray();
            Random.InitState(3); // rolls 29, 70, 86, 20 against 50: the first and the last return
            Array.ForEach(minions, Kill);
            // After 2.9 s nobody is back; another 0.2 s crosses the 3 s delay.
            Frame.RunFor(2.9f);
            Assert.All(Enumerable.Range(0, 4), i => Assert.Null(At(P(i))));
            Frame.RunFor(0.2f);
            Assert.Null(At(P(1)));
            Assert.Null(At(P(2)));
            foreach (var i in new[] { 0, 3 })
            {
                var back = At(P(i));
                Assert.Equal(i == 3 ? turned : Quaternion.identity, back.transform.rotation);
                // Returned at half health: 5 of 10.
                Assert.Equal((10f, 5f), (back.GetMaxHealth(), back.GetHealth()));
                // The copy carries the same reservation object over to its new ZDOID.
                Assert.Same(holds[i], MinionReserve.held[back.GetZDOID()]);
                // Until and the born stamp move forward by about the 3 s spent dead, the stamp
                // counted in units of 1e-7 s, so the time spent dead does not count against the
                // minion.
                Assert.InRange(holds[i].Until - until[i], 2.99, 3.1);
                Assert.InRange(Zdo(back).GetLong("pt_minion_born") - born[i], 2.99e7, 3.1e7);
            }
            // Only the two returned minions still hold a reservation; the two whose rolls failed
            // gave theirs up.
            Assert.Equal(2, MinionReserve.held.Count);
        }

        [Fact]
        public void BatGemAndSwarmSummonsReturnButForeignAndWildOnesAreNeverRolled()
        {
            Wear(UniqueCatalog.Gravestitch, 80);
            long id = player.GetPlayerID();
            var foreign = Minion(P(1));
            // The keeper is set to another player's ID, 7, so this summon belongs to someone else
            // and is never rolled.
            Zdo(foreign).Set("pt_minion_keeper", 7L);
            var boar = ZNetScene.instance.GetPrefab("Boar");
            var wild = Spawn(boar, P(2));
            var bat = Spawn(Prefab("PT_GemBat", _ => { }), P(3));
            // The bat and the gem boar carry the player's ID under their own owner keys, which is
            // what marks them as the wearer's.
            Zdo(bat).Set("pt.gem.owner", id);
            GemSummons.mine.Add(bat);
            var gem = Spawn(boar, P(4));
            Zdo(gem).Set("pt.summon-gem-owner", id);
            var swarm = Swarm(P(5));
            Random.InitState(5); // rolls 34, 28, 26, 63, 46: each would pass 80
            foreach (var c in new[] { foreign, wild, bat, gem, swarm }) Kill(c);
            Frame.RunFor(3.1f);
            Assert.Null(At(P(1)));
            Assert.Null(At(P(2)));
            Assert.Contains(At(P(3)), GemSummons.mine);
            Assert.Equal(id, Zdo(At(P(4))).GetLong("pt.summon-gem-owner"));
            var copy = At(P(5)).GetComponent<MonsterAI>();
            // The swarm's copy stays on the player's side and keeps following the player.
            Assert.Equal(Character.Faction.PlayerSpawned, copy.GetComponent<Character>().GetFaction());
            Assert.Equal(player.gameObject, copy.GetFollowTarget());
        }

        [Fact]
        public void RunOutLifetimesAreFinalAndATimedSummonReturnsWithItsRemainingTime()
        {
            Wear(UniqueCatalog.Gravestitch, 80);
            // This minion only lives 1 s; it runs out during the 4 s below, which counts as no
            // death and takes no roll.
            Minion(P(1), 1f);
            Prefab("TestThrall", p => p.AddComponent<CharacterTimedDestruction>());
            var thrall = Minion(P(2), 60f, "TestThrall");
            // The thrall is set to vanish after 10 s; 4 s pass before it dies, which leaves 6 s.
            // Its copy exists 0.1 s after returning, survives 5.8 s more and is gone 0.3 s later,
            // so it got about those 6 s back.
            thrall.GetComponent<CharacterTimedDestruction>().Trigger(10f);
            Random.InitState(35); // rolls 0.011, then 0.087: any would pass 80
            Frame.RunFor(4f);
            Kill(thrall);
            Frame.RunFor(3.1f);
            Assert.Null(At(P(1)));
            var copy = At(P(2));
            Frame.RunFor(5.8f);
            Assert.True(copy);
            Frame.RunFor(0.3f);
            Assert.False(copy);
            // Both reservations are gone, once the expired minion and the copy have timed out.
            Assert.Empty(MinionReserve.held);
            Assert.Equal(0.087, Random.value, 3); // only the thrall's death was rolled
        }

        [Fact]
        public void AFailedRollIsFinalForThatDeath()
        {
            Wear(UniqueCatalog.Gravestitch, 50);
            Random.InitState(2); // rolls 77, then 40: a second roll would pass
            Kill(Minion(P(1)));
            Frame.RunFor(3.1f);
            Assert.Null(At(P(1)));
        }

        [Fact]
        public void QueuedReturnIsDroppedWithItsReservationWhenTheWearerIsGone()
        {
            Wear(UniqueCatalog.Gravestitch, 80);
            var minion = Minion(P(1));
            var id = minion.GetZDOID();
            // With seed 35, the first roll passes 80.
            Random.InitState(35);
            Kill(minion);
            // One frame queues the return, and the reservation is still held.
            Frame.Run();
            Assert.True(MinionReserve.held.ContainsKey(id));
            // The local player is cleared for one frame, so the wearer is gone; the finally puts
            // the player back for the rest of the test and for later tests.
            Player.m_localPlayer = null;
            try { Frame.Run(); }
            finally { Player.m_localPlayer = player; }
            Assert.False(MinionReserve.held.ContainsKey(id));
            Frame.RunFor(3.1f);
            Assert.Null(At(P(1)));
        }

        [Fact]
        public void AtMostEightReturnInOneFrame()
        {
            Wear(UniqueCatalog.Gravestitch, 80);
            var minions = Enumerable.Range(0, 9).Select(i => Minion(P(i))).ToList();
            Random.InitState(35); // the first nine rolls are all below 80
            minions.ForEach(Kill);
            Frame.Run();
            int Back() => Enumerable.Range(0, 9).Count(i => At(P(i)) != null);
            // Frames run until a first copy appears, at most 200 of them; that frame brings back
            // exactly 8, and the ninth copy follows in the next frame.
            for (int frame = 0; frame < 200 && Back() == 0; frame++) Frame.Run();
            Assert.Equal(8, Back());
            Frame.Run();
            Assert.Equal(9, Back());
        }

        [Fact]
        public void PoVDoesNotClaimAReturnedCopyAsANewSummon()
        {
            Wear(UniqueCatalog.Gravestitch, 80);
            Random.InitState(35);
            Kill(Swarm(P(1)));
            Frame.RunFor(3.1f);
            var copy = At(P(1));
            // The sized hook asks PoV to claim the returned copy in the middle of a game-staff
            // cast: the copy's keeper stays 0, while the minions freshly spawned by that cast get
            // the player's ID.
            var spawned = CastVanilla(Staff("StaffRoots", Spawner), () => StarterStaves.ClaimVanilla(copy));
            Assert.Equal(0L, Zdo(copy).GetLong("pt_minion_keeper"));
            Assert.All(spawned, m => Assert.Equal(player.GetPlayerID(), Zdo(m).GetLong("pt_minion_keeper")));
        }
    }
}
