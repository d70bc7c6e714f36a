/*
 * Tests console spawn aliases. SpawnAliases.Resolve rewrites a "spawn" line whose whole name is an
 * alias, in any case, into the unique's prefab name. Other lines reach the game's command
 * unchanged. Spawn tab completion offers the aliases first. Complete adds only the aliases not
 * already offered, compared without case.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BeyondUniques.Tests
{
    [Collection("Started")]
    public sealed class SpawnAliasTests(Started world)
    {
        [Fact]
        public void TypingAnAliasSpawnsTheUniqueNearThePlayer()
        {
            var before = Object.FindObjectsOfType<ItemDrop>();
            // The DraugrPact alias resolves to the twinwake charm, and two drops land 1 to 4 units
            // from the player.
            var said = Started.Capture(() => Example.World.Console.TryRunCommand("spawn Beyond_DraugrPact 2"));
            var spawned = Object.FindObjectsOfType<ItemDrop>().Except(before).ToList();
            try
            {
                Assert.Equal("Spawning object BeyondUniques_twinwake-charm" + System.Environment.NewLine, said);
                Assert.Equal(2, spawned.Count);
                Assert.All(spawned, drop => Assert.Equal(UniqueCatalog.Twinwake.Prefab, ZNetView.GetPrefabName(drop.gameObject)));
                Assert.All(spawned, drop => Assert.InRange(Vector3.Distance(drop.transform.position, world.Player.transform.position), 1f, 4f));
            }
            finally { foreach (var drop in spawned) ZNetScene.instance.Destroy(drop.gameObject); }
        }

        [Fact]
        public void ResolveSwapsOnlyAWholeAliasAfterSpawnInAnyCase()
        {
            foreach (var unique in UniqueCatalog.All)
                Assert.Equal("spawn " + unique.Prefab, SpawnAliases.Resolve("spawn " + unique.SpawnId.ToUpperInvariant()));
            // The command word and spacing are normalized, and the count is kept.
            Assert.Equal("spawn BeyondUniques_hollowheart-hauberk 3", SpawnAliases.Resolve("SPAWN   beyond_niflhel 3"));
            // A name that merely starts with an alias, a non-alias, and a non-spawn command all
            // pass through unchanged.
            Assert.Equal("spawn Beyond_NiflhelX", SpawnAliases.Resolve("spawn Beyond_NiflhelX"));
            Assert.Equal("spawn Boar 2", SpawnAliases.Resolve("spawn Boar 2"));
            Assert.Equal("help Beyond_Niflhel", SpawnAliases.Resolve("help Beyond_Niflhel"));
        }

        [Fact]
        public void NamesThatAreNoAliasReachTheGamesCommandUnchanged()
        {
            var said = Started.Capture(() => Example.World.Console.TryRunCommand("spawn Nothing"));
            Assert.Equal("Missing object Nothing" + System.Environment.NewLine, said);
        }

        [Fact]
        public void TabOptionsOfSpawnStartWithTheAliasesNotAlreadyOffered()
        {
            var options = Terminal.commands["spawn"].GetTabOptions();
            // The five aliases come first, followed by the game's prefab names in their own order.
            Assert.Equal(UniqueCatalog.All.Select(u => u.SpawnId), options.Take(5));
            Assert.Equal(ZNetScene.instance.GetPrefabNames(), options.Skip(5));

            var offered = new List<string> { "beyond_einherjar", "Boar" };
            var completed = SpawnAliases.Complete(Terminal.commands["spawn"], offered);
            // beyond_einherjar is already offered in another case, so its alias is not added
            // again; the other four go before the offered list.
            Assert.Equal(new[] { "Beyond_DraugrPact", "Beyond_Ouroboros", "Beyond_Niflhel", "Beyond_VoidCrown", "beyond_einherjar", "Boar" }, completed);

            var other = new Terminal.ConsoleCommand("tests.other", "", _ => { }, () => offered);
            // Another command's options come back as the very same list, untouched.
            Assert.Same(offered, other.GetTabOptions());
            Terminal.commands.Remove("tests.other");
        }
    }
}
