/*
 * Checks the probe text and config file left by plugin startup: the version and balance line,
 * every toggle set true, a health scale of 1, and all patch labels installed with no failures.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace StrongerItems.Tests
{
    public class StartupTests
    {
        [Fact]
        public void AwakeWritesConfigProbeAndInstallsEveryLabel()
        {
            string probe = Started.ProbeText;
            Assert.StartsWith("=== StrongerItems probe ", probe);
            Assert.Contains("plugin-loaded v1.75.71", probe);
            Assert.Contains("balance settings: 道具=开 黑暗=开 诅咒=开 怪物血量=×1", probe);

            string cfg = File.ReadAllText(Started.ConfigPath);
            Assert.Contains("[General]", cfg);
            foreach (string key in new[] { "SkullEnhancements", "ItemsEnhancements", "DarkUpgrades", "CursedUpgrades" })
                Assert.Matches(key + @" = (?i:true)", cfg);
            Assert.Contains("MonsterHealthScale = 1", cfg);

            // 131 labels, PrismSuperPartPatch twice.
            int installed = Regex.Matches(probe, "patches installed: ").Count;
            Assert.Equal(132, installed);
            // Either failure marker anywhere in the probe fails the test, even when the install
            // count matches.
            Assert.DoesNotContain("PATCH FAILED", probe);
            Assert.DoesNotContain("SELF-CHECK FAILED", probe);
        }
    }
}
