// Time Rot behind the gate: Void damage fills a gauge on the enemy's owner, whose stacks slow the
// enemy on every peer and show as smoke near the local player.
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static BeyondUniques.Tests.VoidWorld;
using static BeyondUniques.VoidStat;

namespace BeyondUniques.Tests;

/// <summary>
/// Each test gets a fresh instance with its own VoidWorld, so the gate, the Void stats and the
/// spawned enemies last for one test only. The player comes from the shared Started fixture, and
/// xUnit runs the tests of one collection one at a time, so these tests never overlap on that
/// shared player.
/// </summary>
[Collection("Started")]
public sealed class TimeRotTests : IDisposable
{
    const string Prefab = "TimeRotTarget";
    readonly VoidWorld w = new();
    readonly Player me;

    public TimeRotTests(Started world)
    {
        me = world.Player;
        // xUnit builds the class anew for every test, so the prefab is made and registered once
        // and later tests find it here.
        if (ZNetScene.instance.GetPrefab(Prefab) != null) return;
        // A creature of base health 100 with an animator, as the game's creatures have.
        var prefab = GameObject.Prefab(Prefab);
        prefab.AddComponent<ZNetView>(); prefab.AddComponent<CapsuleCollider>();
        // This m_health of 100 is the base health the Void gauge fills against. Spawn keeps it,
        // since it passes base health 0, but gives each copy 1000 current and maximum health, so
        // many hits land without a kill.
        prefab.AddComponent<Character>().m_health = 100f;
        // Speed reads this Animator, and the owner test sets a new base speed through
        // ZSyncAnimation.SetSpeed.
        prefab.AddComponent<Animator>(); prefab.AddComponent<ZSyncAnimation>();
        ZNetScene.instance.AddPrefab(prefab);
    }

    public void Dispose() => w.Dispose();

    Character Enemy(float x = 5f) => w.Spawn(Prefab, 0f, x);
    /// <summary>
    /// Stacks are read from the enemy's ZDO, the state every peer sees.
    /// </summary>
    static int Stacks(Character c) => TimeRot.Stacks(c.GetNView().GetZDO());
    static float Speed(Character c) => c.GetComponent<Animator>().speed;
    /// <summary>
    /// Counts particle systems on the character and on all its children, so an emitter added under
    /// it counts as one.
    /// </summary>
    static int Smoke(Character c) => c.GetComponentsInChildren<ParticleSystem>().Length;
    /// <summary>
    /// Adds stacks without a hit or a gauge, one per call, as the refresh test's 1 + 1 = 2 shows.
    /// </summary>
    static void Rot(Character c, int stacks) { for (int i = 0; i < stacks; i++) TimeRot.Build(c, 100f, 3); }

    /// <summary>The player's hits (20 slash, or only fire); returns what the last one took.</summary>
    float Hits(Character c, int count, float fire = 0f) { float lost = 0f; while (count-- > 0) lost = Lost(c, Hit(me, fire > 0f ? 0f : 20f, fire)); return lost; }

    /// <summary>
    /// With Extra 1.5 each 20-slash hit carries 30 Void, a full gauge against base 100, so two hits
    /// make two stacks. Two stacks scale both the velocity reached in one frame and the animator
    /// speed by 0.9.
    /// </summary>
    [Fact]
    public void VoidHitsBuildStacksThatSlowTheEnemysMovementAndAnimation()
    {
        Stat(Extra, 1.5f);
        var enemy = Enemy();
        Hits(enemy, 2);
        Assert.Equal(2, Stacks(enemy));
        enemy.m_moveDir = Vector3.forward;
        Frame.Run();
        Assert.Equal(1.6f * .9f, enemy.m_currentVel.magnitude, 4);
        Assert.Equal(.9f, Speed(enemy), 4);
    }

    [Fact]
    public void AKillingBlowBuildsNothing()
    {
        Stat(Extra, 1.5f);
        var enemy = Enemy();
        // 20 slash plus 30 Void is more than the 30 health left.
        enemy.SetHealth(30f); // a full gauge of Void, and death
        Hits(enemy, 1);
        Assert.Equal(0, Stacks(enemy));
    }

    /// <summary>
    /// Each of three enemies takes one 15-Void hit, 0.6 of a gauge and no stack. moved changes
    /// owner, so its 0.6 is dropped: the next hit leaves 0.6 again, and the one after gives 1.2 and
    /// one stack. held is hit again 2.5 s later and reaches 1.2, one stack. decayed is hit 5 s
    /// later, after its gauge decayed, so it stays at 0.6 with none. Stacks last six seconds, so
    /// moved's stack outlives the 5 s run.
    /// </summary>
    [Fact]
    public void TheGaugeFillsFromBaseHealthIsDroppedOnANewOwnerDecaysAfterThreeSecondsAndIsSlowerOnBosses()
    {
        Stat(Extra, .75f); // 15 Void: 0.6 of a gauge against base health 100
        Character held = Enemy(), decayed = Enemy(), moved = Enemy();
        Hits(held, 1); Hits(decayed, 1); Hits(moved, 1);
        Assert.Equal(0, Stacks(held));
        moved.GetNView().GetZDO().SetOwner(2002);
        Hits(moved, 1);
        Assert.Equal(0, Stacks(moved));
        Hits(moved, 1);
        Frame.RunFor(2.5f);
        Hits(held, 1);
        Frame.RunFor(2.5f);
        Hits(decayed, 1);
        Assert.Equal((1, 1, 0), (Stacks(moved), Stacks(held), Stacks(decayed)));
        Stat(Extra, 1.5f); // 30 Void: a full gauge, 0.8 of one on a boss
        var boss = Enemy();
        boss.m_boss = true;
        Hits(boss, 1);
        // 0.8 of a gauge leaves no stack on the first hit; the second brings 1.6 and one stack.
        Assert.Equal(0, Stacks(boss));
        Hits(boss, 1);
        Assert.Equal(1, Stacks(boss));
    }

    /// <summary>
    /// three stays at three stacks after a fourth hit. With the crown worn, the hits carry only
    /// fire. five reaches five with Limit 1, one more than three plus the stat. six stops at six
    /// with Limit 9, even though a seventh hit lands.
    /// </summary>
    [Fact]
    public void StacksStopAtTheLimitOfThreePlusTheStatAndCrownAtMostSixAndRaiseTheVoidTaken()
    {
        Stat(Extra, 1.5f);
        var three = Enemy();
        Hits(three, 3);
        // 20 slash and 30 Void × (1 + 3 × 0.05).
        Assert.Equal(54.5f, Hits(three, 1), 3);
        Gear.Wear(me, Gear.Make(UniqueCatalog.VoidCrown));
        Stat(Limit, 1f);
        var five = Enemy();
        Hits(five, 6, 30f);
        Stat(Limit, 9f);
        var six = Enemy();
        Hits(six, 7, 30f);
        Assert.Equal((3, 5, 6), (Stacks(three), Stacks(five), Stacks(six)));
    }

    /// <summary>
    /// The second stack at 4 s renews the timer of both. At 9.9 s, 5.9 s after it, two remain; 0.2
    /// s later none do. So the first stack does not lapse on its own at 6 s.
    /// </summary>
    [Fact]
    public void StacksLastSixSecondsFromTheLastRefresh()
    {
        var enemy = Enemy();
        Rot(enemy, 1);
        Frame.RunFor(4f);
        Rot(enemy, 1);
        Frame.RunFor(5.9f);
        Assert.Equal(2, Stacks(enemy));
        Frame.RunFor(.2f);
        Assert.Equal(0, Stacks(enemy));
    }

    /// <summary>
    /// Two stacks scale the flying velocity from 5 to 4.5. The fly speed fields still read 5 and 12
    /// after the frames, so the slowed values are not left stored.
    /// </summary>
    [Fact]
    public void FlyingSpeedsAreSlowedOnlyWhileUpdateFlyingRuns()
    {
        var enemy = Enemy();
        Rot(enemy, 2);
        enemy.m_flying = true;
        enemy.m_moveDir = Vector3.forward;
        Frame.Run(2);
        Assert.Equal(4.5f, enemy.m_currentVel.magnitude, 4);
        Assert.Equal((5f, 12f), (enemy.m_flySlowSpeed, enemy.m_flyFastSpeed));
    }

    /// <summary>
    /// remote is owned by peer 2002, so this client leaves its animator at 1. Once the shown 0.9 is
    /// set as the speed, the owner slows from it to 0.81 without compounding each frame. When the
    /// stacks end after six seconds, the speed returns to that 0.9 base, not to 1.
    /// </summary>
    [Fact]
    public void TheOwnerSlowsTheAnimatorFromItsBaseWithoutCompoundingUntilTheStacksEnd()
    {
        Character enemy = Enemy(), remote = Enemy();
        Rot(enemy, 2); Rot(remote, 2);
        remote.GetNView().GetZDO().SetOwner(2002);
        Frame.Run(3);
        Assert.Equal(.9f, Speed(enemy), 4);
        Assert.Equal(1f, Speed(remote));
        // The game sets the speed it shows: that is the new base.
        enemy.GetComponent<ZSyncAnimation>().SetSpeed(Speed(enemy));
        Frame.Run(2);
        Assert.Equal(.81f, Speed(enemy), 4);
        Frame.RunFor(6f);
        Assert.Equal(.9f, Speed(enemy), 4);
    }

    /// <summary>
    /// The player gets a stack too, but no smoke. At 70 units from the local player the enemy loses
    /// its emitter. Back at 10 it gets one again, and it loses it when the stacks end.
    /// </summary>
    [Fact]
    public void SmokeShowsOneEmitterOnANearEnemyWithStacksUntilTheyEndOrItIsFar()
    {
        var enemy = Enemy(10f);
        var player = w.Spawn("Player");
        player.gameObject.AddComponent<Animator>(); player.gameObject.AddComponent<ZSyncAnimation>();
        Rot(enemy, 1); Rot(player, 1);
        Frame.Run(3);
        Assert.Equal((1, 0), (Smoke(enemy), Smoke(player)));
        enemy.transform.position += new Vector3(60f, 0f, 0f);
        Frame.Run();
        Assert.Equal(0, Smoke(enemy));
        enemy.transform.position -= new Vector3(60f, 0f, 0f);
        Frame.Run();
        Assert.Equal(1, Smoke(enemy));
        Frame.RunFor(6f);
        Assert.Equal(0, Smoke(enemy));
    }

    /// <summary>
    /// 25 enemies at 5 to 29 units each carry a stack, yet only 24 emitters are made in all.
    /// </summary>
    [Fact]
    public void SmokeKeepsAtMostTwentyFourEmitters()
    {
        var enemies = Enumerable.Range(0, 25).Select(i => Enemy(5f + i)).ToList();
        foreach (var enemy in enemies) Rot(enemy, 1);
        Frame.Run();
        Assert.Equal(24, enemies.Sum(Smoke));
    }
}
