/*
 * Checks TierUnlockPolicy.TryBuild, which turns the override text and an unlocked tier into a rule
 * map, a canonical string or an error. Also checks the cache file format of CacheNucleo. Test
 * parallelization is disabled for the whole assembly, so the Console.SetOut redirection in
 * SinglePlayerTests cannot capture output from tests running at the same time.
 */
using System.Collections.Generic;
using System.Text;
using RecipeGate;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecipeGate.Tests
{
    // The override list the plugin builds its policy from, parsed as RecipeGatePlugin does through
    // TierUnlockPolicy.TryBuild against the unified catalog.
    public class PolicyTests
    {
        private static bool Build(string overrides, int tier, out Dictionary<string, string> rules, out string canonical, out string error)
        {
            return TierUnlockPolicy.TryBuild(overrides, tier, out rules, out canonical, out error);
        }

        [Fact]
        public void OverridesParseAgainstTheUnifiedCatalog()
        {
            Dictionary<string, string> rules; string canonical, error;
            // piece_xmastree is accepted, so building pieces belong to the same catalog as
            // recipes.
            Assert.True(Build("piece_xmastree=nokey", 0, out rules, out canonical, out error));
            Assert.Equal("nokey", rules["piece_xmastree"]);

            Assert.False(Build("CustomBlade=nokey", 0, out rules, out canonical, out error));
            Assert.Equal("item outside the official baseline: CustomBlade", error);
            // Item names are compared without regard to case, so swordiron duplicates SwordIron.
            // The error reports the later spelling.
            Assert.False(Build("SwordIron=nokey,swordiron=blocked", 0, out rules, out canonical, out error));
            Assert.Equal("duplicate item: swordiron", error);
            Assert.False(Build("SwordIron=defeated_nobody", 0, out rules, out canonical, out error));
            Assert.Equal("invalid key for SwordIron: defeated_nobody", error);

            // Surrounding spaces and empty entries are ignored, keys are lowercased, and default
            // entries are dropped from the result. AxeBronze comes first in the canonical string
            // even though it was written second.
            Assert.True(Build(" SwordIron = DEFEATED_GDKING , AxeBronze=nokey,,SwordSilver=default", 0, out rules, out canonical, out error));
            Assert.Equal("AxeBronze=nokey,SwordIron=defeated_gdking", canonical);
        }

        [Fact]
        public void UnlockedTierAddsNokeyForTheLowerTiersOnly()
        {
            Dictionary<string, string> rules; string canonical, error;
            // Tier 2 adds nokey for the lower-tier items, here AxeBronze and the stonecutter, but
            // an explicit override still wins, so SwordIron stays blocked. Items that get no rule,
            // such as SwordSilver and the leather chest, are absent from the map.
            Assert.True(Build("SwordIron=blocked", 2, out rules, out canonical, out error));
            Assert.Equal("nokey", rules["AxeBronze"]);
            Assert.Equal("nokey", rules["piece_stonecutter"]);
            Assert.Equal("blocked", rules["SwordIron"]);
            Assert.False(rules.ContainsKey("SwordSilver"));
            Assert.False(rules.ContainsKey("ArmorLeatherChest"));
            Assert.Contains("SwordIron=blocked", canonical);

            // Tiers 8 and -1 are both refused, so valid tiers run from 0 to 7.
            Assert.False(Build("", 8, out rules, out canonical, out error));
            Assert.Equal("Unlocked tier must be between 0 and 7; policy unchanged.", error);
            Assert.False(Build("", -1, out rules, out canonical, out error));
        }

        // The map cache files round-trip through NetworkCore's deflate and hash, and any change to
        // the stored bytes is refused.
        [Fact]
        public void CacheFilesRoundTripAndRefuseTampering()
        {
            // The raw text is 5000 repeated bytes plus the 12 bytes of "SwordIron\t2\n", 5012 in
            // all. This compresses well and exercises the deflate path.
            byte[] raw = Encoding.UTF8.GetBytes(new string('a', 5000) + "SwordIron\t2\n");
            byte[] file = CacheNucleo.Montar("1.0.13", "sig", 1, raw, 1 << 20, 1 << 16);
            int count; byte[] back;
            Assert.True(CacheNucleo.TentarLer(file, "1.0.13", "sig", 1 << 20, 1 << 16, out count, out back));
            Assert.Equal(raw, back);
            // Lowering the fourth argument from 1 << 20 to 4000, below the 5012 raw bytes, makes
            // reading fail.
            Assert.False(CacheNucleo.TentarLer(file, "1.0.13", "sig", 4000, 1 << 16, out count, out back));
            // Flipping bits in one byte near the end of the stored file must make the read fail.
            file[file.Length - 3] ^= 0x55;
            Assert.False(CacheNucleo.TentarLer(file, "1.0.13", "sig", 1 << 20, 1 << 16, out count, out back));
        }
    }
}
