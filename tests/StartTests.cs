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
