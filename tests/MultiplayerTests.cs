/*
 * Starts a server and clients as separate host processes on loopback and checks their behaviour by
 * waiting for log lines and sending console commands. The tests cover three cases: clients take
 * the crafting policy from the server, a client without the plugin is refused, and shared
 * discoveries spread between players and survive a server restart. Each process gets its own fresh
 * folder, and each test picks a free port. A process lives only for its using block, so the
 * nesting of the blocks sets the order in which players leave.
 */
using System.IO;
using Xunit;
using static RecipeGate.Tests.Worlds;

namespace RecipeGate.Tests
{
    // Servers and clients as separate host processes on 127.0.0.1.
    public class MultiplayerTests
    {
        [Fact]
        public void ClientsFollowTheServerPolicyAndUnverifiedClientsAreTurnedAway()
        {
            // The client's own cfg disables the plugin and overrides a different item. The
            // assertions below show that the server's policy replaces it: SwordIron opens and
            // SwordSilver stays closed.
            string serverDir = NewDir(), clientDir = NewDir();
            // The server is given only the port part of this address, split back out below. The
            // clients get the whole address.
            string address = "127.0.0.1:" + FreePort();
            WriteConfig(serverDir, "[General]\nDetailed logging = true\n[Server]\nOverrides = SwordIron=nokey\n");
            WriteConfig(clientDir, "[General]\nEnabled = false\n[Server]\nOverrides = SwordSilver=nokey\n");
            using (var server = new HostProcess(serverDir, "server", address.Split(':')[1]))
            using (var client = new HostProcess(clientDir, "client", address))
            {
                // The expected count of one override comes from the server cfg, not from the
                // client's.
                client.WaitFor("policy r1 authenticated: 851 items, 1 override(s).");
                server.WaitFor("client confirmed policy r1.");
                // No boss key has been added, so only the server's nokey override opens SwordIron.
                // SwordBlackmetal has no override and stays closed.
                Assert.Equal("craft SwordIron: yes", client.Ask("craft SwordIron"));
                Assert.Equal("craft SwordSilver: no", client.Ask("craft SwordSilver"));
                Assert.Equal("craft SwordBlackmetal: no", client.Ask("craft SwordBlackmetal"));

                // Editing the running server's cfg pushes revision r2 to the client that is
                // already connected. SwordIron's old override no longer applies, so it closes
                // again.
                SetConfig(serverDir, "Overrides", "SwordSilver=nokey");
                client.WaitFor("policy r2 authenticated");
                Assert.Equal("craft SwordSilver: yes", client.Ask("craft SwordSilver"));
                Assert.Equal("craft SwordIron: no", client.Ask("craft SwordIron"));

                // A client started with --no-plugin must be turned away. This is checked both from
                // the client side and in the server log.
                using (var plain = new HostProcess(NewDir(), "client", address, "--no-plugin"))
                {
                    plain.WaitFor("connection error: ErrorVersion");
                    plain.WaitFor("disconnected from the server");
                    server.WaitFor("peer rejected: client did not complete RecipeGate verification.");
                }
                // The rejected connection leaves the verified client's policy in place.
                Assert.Equal("craft SwordSilver: yes", client.Ask("craft SwordSilver"));
            }
        }

        [Fact]
        public void DiscoveriesReachEveryPlayerAndOutliveTheServer()
        {
            string serverDir = NewDir();
            string port = FreePort().ToString(), address = "127.0.0.1:" + port;
            using (var server = new HostProcess(serverDir, "server", port))
            using (var first = new HostProcess(NewDir(), "client", address))
            {
                first.WaitFor("policy r1 authenticated");
                first.Ask("learn ArmorLeatherChest");
                first.Ask("learn SwordIron");
                // AskUntil polls because discoveries arrive asynchronously. SwordIron was learned
                // as well but is expected to stay off the shared list, as the later client's list
                // confirms.
                Assert.Contains("$item_chest_leather", server.AskUntil("known", "$item_chest_leather"));
                using (var later = new HostProcess(NewDir(), "client", address))
                {
                    string known = later.AskUntil("known", "$item_chest_leather");
                    Assert.Contains("$item_chest_leather", known);
                    Assert.DoesNotContain("$item_sword_iron", known);
                    // The players and the server quit before their blocks end. The SharedList read
                    // after the block relies on this to find the Midgard file on disk.
                    later.Quit();
                }
                Assert.DoesNotContain("$item_sword_iron", server.Ask("known"));
                first.Quit();
                server.Quit();
            }
            Assert.Contains("$item_chest_leather", SharedList(serverDir, "Midgard"));

            // A dedicated server reuses the same folder and port. A brand-new client still
            // receives the leather chest, showing that the saved list outlived the restart.
            using (var server = new HostProcess(serverDir, "dedicated", port))
            using (var after = new HostProcess(NewDir(), "client", address))
                Assert.Contains("$item_chest_leather", after.AskUntil("known", "$item_chest_leather"));
        }

        [Fact]
        public void ADedicatedServerAddsTheRecipesOfItsServerCharacters()
        {
            string serverDir = NewDir();
            string port = FreePort().ToString();
            // One character file with a known workbench is written, then copied under a second
            // name. The expected log counts 1 character read, not 2.
            WriteCharacter(serverDir, "76561198_Viking_1", "piece_workbench", null, null);
            File.Copy(Path.Combine(serverDir, "characters", "76561198_Viking_1.fch"), Path.Combine(serverDir, "characters", "76561198_backup_1.fch"));
            // With --servercharacters, the dedicated server reads the character files and the
            // workbench reaches the client's known list.
            using (var server = new HostProcess(serverDir, "dedicated", port, "--servercharacters"))
            using (var client = new HostProcess(NewDir(), "client", "127.0.0.1:" + port))
            {
                server.WaitFor("shared discovery: read 1 ServerCharacters character(s); 1 new name(s) for this world.");
                Assert.Contains("$piece_workbench", client.AskUntil("known", "$piece_workbench"));
            }
        }
    }
}
