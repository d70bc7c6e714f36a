/*
 * Tests the plug-in's start: its log warns that the gated Void and fate features are off and
 * reports five registered uniques. Awake refuses an API below 1.12 or one lacking the loot.tables
 * feature, logging an error and patching nothing. A separate Shutdown collection, ordered last,
 * checks that destroying the plug-in removes its patches and its aliases.
 */
using System.Linq;
using Valheiman.Api;
using Xunit;

namespace BeyondUniques.Tests
{
    [Collection("Started")]
    public sealed class StartTests(Started world)
    {
        [Fact]
        public void StartWarnsOfTheGatedFeaturesAndRegistersTheFiveUniques()
        {
            Assert.Contains("[Warning : Beyond Uniques] Void passives are disabled on this Path of Valheiman or Valheim build.", world.StartLog);
            Assert.Contains("[Warning : Beyond Uniques] Unique Fate rerolls are disabled on this Path of Valheiman or Valheim build.", world.StartLog);
            Assert.Contains("[Info : Beyond Uniques] Beyond Uniques 0.4.6: registered 5 uniques with PoV API 1.12.", world.StartLog);
        }
    }
}

namespace BeyondUniques.Tests
{
    [Collection("Started")]
    public sealed class RefusalTests(Started world)
    {
        [Fact]
        public void AwakeRefusesAnOldApiOrOneWithoutLootTablesAndPatchesNothing()
        {
            // The count of patched methods before the refused starts shows that neither refusal
            // added a patch.
            var patched = HarmonyLib.Harmony.GetAllPatchedMethods().Count();
            try
            {
                Pov.Version = "1.11";
                var old = Started.Capture(() => new UnityEngine.GameObject("refused").AddComponent<BeyondUniquesPlugin>());
                Pov.Version = "1.12";
                Pov.Features.Remove("loot.tables");
                var bare = Started.Capture(() => new UnityEngine.GameObject("refused").AddComponent<BeyondUniquesPlugin>());
                Assert.Equal("[Error : Beyond Uniques] Beyond Uniques needs PoV's public loot API. Found API 1.11." + System.Environment.NewLine, old);
                Assert.Equal("[Error : Beyond Uniques] Beyond Uniques needs PoV's public loot API. Found API 1.12." + System.Environment.NewLine, bare);
                Assert.Equal(patched, HarmonyLib.Harmony.GetAllPatchedMethods().Count());
            }
            finally { Pov.Version = "1.12"; Pov.Features.Add("loot.tables"); }
        }
    }

    [Collection("Shutdown")]
    public sealed class ShutdownTests(Started world)
    {
        [Fact]
        public void DestroyingThePluginRemovesEveryPatchItMade()
        {
            // Looks for any patch whose owner id starts with the plug-in's Harmony prefix.
            static bool Ours() => HarmonyLib.Harmony.GetAllPatchedMethods().Any(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Any(o => o.StartsWith("mellarel.beyonduniques")));
            Assert.True(Ours());
            UnityEngine.Object.Destroy(world.Plugin);
            Assert.False(Ours());
            var said = Started.Capture(() => Example.World.Console.TryRunCommand("spawn Beyond_DraugrPact"));
            // With the plug-in gone, the alias is no longer resolved and the game reports it
            // missing.
            Assert.Equal("Missing object Beyond_DraugrPact" + System.Environment.NewLine, said);
        }
    }
}
