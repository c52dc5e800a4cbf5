/*
 * Loads the plugin in this process through the host's Session, sends console commands and asserts
 * on their answers. It covers crafting and building gated by boss keys, live cfg reloads,
 * world-key stamping, diagnostics, character migration, per-world shared lists and migration of a
 * Portuguese cfg. Each test opens a session in a fresh folder and quits it in finally, so plugin
 * state such as Mapa.Pronto is reset before the next test. Console output is captured for each
 * test instance, so log lines written by the plugin can be asserted alongside command answers.
 */
using System;
using System.IO;
using RecipeGateHost;
using Xunit;
using static RecipeGate.Tests.Worlds;

namespace RecipeGate.Tests
{
    // The plugin in one process, loaded and driven by the host example as the game would.
    public class SinglePlayerTests : IDisposable
    {
        /// <summary>
        /// Console.Out is process-wide, so the original writer is kept here and restored in
        /// Dispose. Without that, later tests would keep writing into this instance's buffer.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();

        /// <summary>
        /// xUnit creates a new instance for each test, so each test captures only its own output.
        /// Synchronized serializes writes that come from more than one thread.
        /// </summary>
        public SinglePlayerTests() { Console.SetOut(TextWriter.Synchronized(_output)); }

        public void Dispose() { Console.SetOut(_console); }

        [Fact]
        public void RecipesAndPiecesOpenWithTheBossKeyOfTheirTier()
        {
            // With no keys added, only ArmorLeatherChest and Hammer craft. The hammer offers just
            // the workbench, xmastree and repair pieces, and the stonecutter cannot be placed.
            Session s = Open(NewDir());
            try
            {
                Assert.Contains("RecipeGate 1.0.13 loaded — official policy with 851 items.", _output.ToString());
                Assert.Equal("craft ArmorLeatherChest: yes", s.Execute("craft ArmorLeatherChest"));
                Assert.Equal("craft SwordIron: no", s.Execute("craft SwordIron"));
                Assert.Equal("recipes: ArmorLeatherChest, Hammer", s.Execute("recipes"));
                Assert.Equal("hammer: piece_workbench, piece_xmastree, piece_repair", s.Execute("hammer"));
                Assert.Equal("build piece_stonecutter: no", s.Execute("build piece_stonecutter"));
                Assert.Equal("build piece_repair: placed", s.Execute("build piece_repair"));

                // The short wait runs frames, and the assertions below rely on the new key taking
                // effect within them.
                s.Execute("key defeated_gdking");
                s.Wait(0.1);
                // defeated_gdking opens SwordIron, AxeBronze, the forge and the stonecutter.
                // CustomBlade is outside the official catalog and stays closed.
                Assert.Equal("craft SwordIron: yes", s.Execute("craft SwordIron"));
                Assert.Equal("recipes: ArmorLeatherChest, AxeBronze, SwordIron, Hammer", s.Execute("recipes"));
                Assert.Equal("hammer: piece_workbench, forge, piece_stonecutter, piece_xmastree, piece_repair", s.Execute("hammer"));
                Assert.Equal("build piece_stonecutter: placed", s.Execute("build piece_stonecutter"));
                Assert.Equal("craft CustomBlade: no", s.Execute("craft CustomBlade"));
            }
            finally { s.Quit(); }
        }

        [Fact]
        public void ALaterBossKeyOpensTheEarlierTiersButNotTheLaterOnesNorBlockedItems()
        {
            string dir = NewDir();
            WriteConfig(dir, "[Server]\nOverrides = AxeBronze=blocked\n");
            Session s = Open(dir);
            try
            {
                s.Execute("key defeated_bonemass");
                s.Wait(0.1);
                Assert.Equal("craft AxeBronze: no", s.Execute("craft AxeBronze"));
                Assert.Equal("craft ArmorLeatherChest: yes", s.Execute("craft ArmorLeatherChest"));
                Assert.Equal("craft SwordIron: yes", s.Execute("craft SwordIron"));
                Assert.Equal("craft SwordSilver: yes", s.Execute("craft SwordSilver"));
                Assert.Equal("craft SwordBlackmetal: no", s.Execute("craft SwordBlackmetal"));
                Assert.Equal("craft CustomBlade: no", s.Execute("craft CustomBlade"));
            }
            finally { s.Quit(); }
        }

        [Fact]
        public void OverridesUnlockedTierAndEnabledApplyWhenTheCfgChanges()
        {
            string dir = NewDir();
            Session s = Open(dir);
            try
            {
                // Until polls because the cfg change is picked up after some frames. The override
                // opens only SwordIron, so AxeBronze stays closed.
                SetConfig(dir, "Overrides", "SwordIron=nokey");
                Assert.Equal("craft SwordIron: yes", Until(s, "craft SwordIron", "craft SwordIron: yes"));
                Assert.Equal("craft AxeBronze: no", s.Execute("craft AxeBronze"));

                // An override naming an item outside the catalog is rejected. The 1.5 s wait gives
                // the reload time to log that line, and the previous policy, with SwordIron open,
                // stays in force.
                SetConfig(dir, "Overrides", "CustomBlade=nokey");
                s.Wait(1.5);
                Assert.Contains("overrides rejected; keeping the last valid policy: item outside the official baseline: CustomBlade.", _output.ToString());
                Assert.Equal("craft SwordIron: yes", s.Execute("craft SwordIron"));
                Assert.Equal("craft CustomBlade: no", s.Execute("craft CustomBlade"));

                // With overrides cleared and tier 2 set, AxeBronze and SwordIron open, as in
                // PolicyTests. SwordSilver, from a later tier, stays closed.
                SetConfig(dir, "Overrides", "");
                SetConfig(dir, "Unlocked tier", "2");
                Assert.Equal("craft AxeBronze: yes", Until(s, "craft AxeBronze", "craft AxeBronze: yes"));
                Assert.Equal("craft SwordIron: yes", s.Execute("craft SwordIron"));
                Assert.Equal("craft SwordSilver: no", s.Execute("craft SwordSilver"));

                // Disabling the plugin opens every recipe, even CustomBlade.
                SetConfig(dir, "Enabled", "false");
                Assert.Equal("craft SwordBlackmetal: yes", Until(s, "craft SwordBlackmetal", "craft SwordBlackmetal: yes"));
                Assert.Equal("craft CustomBlade: yes", s.Execute("craft CustomBlade"));
            }
            finally { s.Quit(); }
        }

        [Fact]
        public void TheServerStampsItsWorldKeyAndClearsStrayPolicyKeys()
        {
            string dir = NewDir();
            // Passing runFrames false skips the initial wait. The Wait below provides the frames
            // instead.
            Session s = Open(dir, runFrames: false);
            try
            {
                // Keys with the recipegate_ovr- and recipegate_loc- prefixes are removed, and the
                // plugin's own recipegate_on stamp remains. Disabling the plugin removes that
                // stamp too.
                s.Execute("key recipegate_ovr-SwordIron");
                s.Execute("key recipegate_loc-forge");
                s.Wait(0.2);
                Assert.Equal("keys: recipegate_on", s.Execute("keys"));

                SetConfig(dir, "Enabled", "false");
                Assert.Equal("keys: ", Until(s, "keys", "keys: "));
            }
            finally { s.Quit(); }
        }

        [Fact]
        public void ConsoleCommandsDiagnoseAndSimulate()
        {
            string dir = NewDir();
            Session s = Open(dir);
            try
            {
                // The report shows 851 catalog items and no defeated bosses, so 5 of the 7 game
                // recipes are locked. The 2 open ones are ArmorLeatherChest and Hammer.
                s.Execute("recipegate");
                string output = _output.ToString();
                Assert.Contains("map: 851 materials, embedded official baseline (server)", output);
                Assert.Contains("enabled: yes", output);
                Assert.Contains("defeated bosses: none", output);
                Assert.Contains("recipes locked now: 5 of 7", output);

                // simulate prints a summary and also writes a per-recipe trace to
                // reports/simulation.txt. Each line of the trace holds a state, the recipe name
                // padded with spaces, and the opening key in parentheses.
                s.Execute("recipegate simulate");
                output = _output.ToString();
                Assert.Contains("=== 7 game recipes against world keys ===", output);
                Assert.Contains("   unlocked now: 2   ArmorLeatherChest, Hammer", output);
                Assert.Contains("   WARNING 1 recipe(s) NEVER unlock: CustomBlade", output);
                string trace = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "aldarix.recipegate", "reports", "simulation.txt"));
                Assert.Contains("unlocked  SwordIron" + new string(' ', 25) + "(defeated_gdking)", trace);
            }
            finally { s.Quit(); }
        }

        [Fact]
        public void AGenerationOneCharacterGetsItsWaitingMaterialsBack()
        {
            string dir = NewDir();
            // The character is saved with recipegate_pending data. On load, its names become the
            // materials $item_copper and $item_wood, NoSuchItem is dropped, and the entry is
            // removed, which the log reports as 2 materials.
            WriteCharacter(dir, "Player", null, "recipegate_pending", "Wood,Copper,NoSuchItem");
            Session s = Open(dir);
            try
            {
                Assert.Equal("known: ; materials: $item_copper, $item_wood", s.Execute("known"));
                Assert.False(s.LocalPlayer.m_customData.ContainsKey("recipegate_pending"));
                Assert.Contains("generation 1 migration: 2 material(s)", _output.ToString());
            }
            finally { s.Quit(); }
            // Reloading the saved profile into a new Player confirms that the removal was written
            // to disk, leaving no custom data at all.
            var saved = new PlayerProfile("Player", FileHelpers.FileSource.Local);
            Assert.True(saved.Load());
            Player reloaded = new UnityEngine.GameObject("reloaded").AddComponent<Player>();
            saved.LoadPlayerData(reloaded);
            Assert.Empty(reloaded.m_customData);
        }

        [Fact]
        public void LeavingAWorldSavesItsSharedListAndTheNextWorldStartsClean()
        {
            // Quitting writes the Midgard shared list and resets Mapa.Pronto and
            // Network.ServerStateAvailable. Because of that, the next Open builds its state again
            // instead of carrying over the old world's override.
            string first = NewDir();
            WriteConfig(first, "[Server]\nOverrides = SwordIron=nokey\n");
            Session s = Open(first);
            s.Execute("learn ArmorLeatherChest");
            s.Quit();
            Assert.Contains("$item_chest_leather", SharedList(first, "Midgard"));
            Assert.False(Mapa.Pronto);
            Assert.False(Network.ServerStateAvailable);

            string second = NewDir();
            // The second world lives in another folder and knows nothing from the first. Without
            // the first folder's override, SwordIron is closed.
            s = Open(second, "Asgard");
            try
            {
                Assert.Equal("known: ; materials: ", s.Execute("known"));
                Assert.Equal("craft SwordIron: no", s.Execute("craft SwordIron"));
                s.Execute("learn piece_workbench");
            }
            finally { s.Quit(); }
            // The Asgard list holds only its own discovery and none from Midgard.
            Assert.DoesNotContain("$item_chest_leather", SharedList(second, "Asgard"));
            Assert.Contains("$piece_workbench", SharedList(second, "Asgard"));
        }
        [Fact]
        public void APortugueseCfgIsMigratedAndOldGeneratedFilesAreTidied()
        {
            string dir = NewDir();
            // The Portuguese section and key names must come out in English, with the original
            // text kept verbatim in a .before-english.bak file.
            string portuguese = "[Geral]\nAtivo = true\nLog detalhado = true\n\n[Servidor]\nSobrescricoes = SwordIron=nokey\n";
            WriteConfig(dir, portuguese);
            string config = Path.GetDirectoryName(ConfigPath(dir));
            string reports = Path.Combine(config, "aldarix.recipegate", "reports");
            Directory.CreateDirectory(reports);
            // The old simulation file must move into reports/simulation.txt. The old map must not
            // replace the existing reports/map.txt. The old cache and map files must leave the
            // config folder.
            File.WriteAllText(Path.Combine(config, "recipegate_simulacao.txt"), "old simulation");
            File.WriteAllText(Path.Combine(config, "recipegate_mapa.txt"), "old map");
            File.WriteAllText(Path.Combine(reports, "map.txt"), "new map");
            File.WriteAllText(Path.Combine(config, "recipegate_cache.txt"), "old cache");
            Session s = Open(dir);
            try
            {
                Assert.Equal("craft SwordIron: yes", s.Execute("craft SwordIron"));
                Assert.Equal("craft AxeBronze: no", s.Execute("craft AxeBronze"));
            }
            finally { s.Quit(); }
            string migrated = File.ReadAllText(ConfigPath(dir));
            Assert.Contains("[General]", migrated);
            Assert.Contains("Enabled = true", migrated);
            Assert.Contains("Detailed logging = true", migrated);
            Assert.Contains("Overrides = SwordIron=nokey", migrated);
            Assert.DoesNotContain("Geral", migrated);
            Assert.Equal(portuguese, File.ReadAllText(ConfigPath(dir) + ".before-english.bak"));
            Assert.Equal("old simulation", File.ReadAllText(Path.Combine(reports, "simulation.txt")));
            Assert.Equal("new map", File.ReadAllText(Path.Combine(reports, "map.txt")));
            // Only the cfg and its backup may remain directly in the config folder. An ordinal
            // sort puts the shorter cfg path first, matching the expected array.
            string[] left = Directory.GetFiles(config);
            Array.Sort(left, StringComparer.Ordinal);
            Assert.Equal(new[] { ConfigPath(dir), ConfigPath(dir) + ".before-english.bak" }, left);

            string english = NewDir();
            // An English cfg keeps its contents and gets no backup file.
            WriteConfig(english, "[Server]\nOverrides = AxeBronze=blocked\n");
            Open(english, runFrames: false).Quit();
            Assert.Contains("Overrides = AxeBronze=blocked", File.ReadAllText(ConfigPath(english)));
            Assert.Equal(new[] { ConfigPath(english) }, Directory.GetFiles(Path.GetDirectoryName(ConfigPath(english))));
        }
    }
}
