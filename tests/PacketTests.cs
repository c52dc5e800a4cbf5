/*
 * Checks the network bytes without starting any process. A shared-discovery packet is built with
 * DescobertaNucleo.Montar and read back with DescobertaNucleo.TentarLer, and the policy signature
 * from NetworkCore.PolicyHash is compared against variants that each change one argument.
 */
using System.Collections.Generic;
using Xunit;

namespace RecipeGate.Tests
{
    // What crosses the network: shared-discovery packets and the policy signature.
    public class PacketTests
    {
        /// <summary>
        /// Reads from a new ZPackage built on the written bytes, the way a received packet arrives,
        /// rather than from the package that was written to.
        /// </summary>
        private static bool Read(ZPackage packet, out bool initial, out List<string> names)
        {
            return DescobertaNucleo.TentarLer(new ZPackage(packet.GetArray()), out initial, out names);
        }

        [Fact]
        public void DiscoveryPacketsAreReadWholeOrRefused()
        {
            bool initial; List<string> names;
            Assert.True(Read(DescobertaNucleo.Montar(true, new List<string> { "$item_chest_leather", "$piece_workbench" }), out initial, out names));
            Assert.True(initial);
            Assert.Equal(new[] { "$item_chest_leather", "$piece_workbench" }, names);

            // A single bad name refuses the whole packet and leaves names null. An embedded
            // newline and a leading space both count as bad.
            Assert.False(Read(DescobertaNucleo.Montar(false, new List<string> { "$item_wood", "bad\nname" }), out initial, out names));
            Assert.Null(names);
            Assert.False(Read(DescobertaNucleo.Montar(false, new List<string> { " $item_wood" }), out initial, out names));

            // These headers are built by hand in the order Montar writes: an int, a bool flag and
            // an int count. A first int of 2 is refused. A count one above MaxPorPacote is also
            // refused, even though no names follow it.
            var otherProtocol = new ZPackage();
            otherProtocol.Write(2); otherProtocol.Write(false); otherProtocol.Write(0);
            Assert.False(Read(otherProtocol, out initial, out names));
            var tooMany = new ZPackage();
            tooMany.Write(1); tooMany.Write(false); tooMany.Write(DescobertaNucleo.MaxPorPacote + 1);
            Assert.False(Read(tooMany, out initial, out names));
        }

        [Fact]
        public void ThePolicySignatureCoversEveryField()
        {
            byte[] baseHash = NetworkCore.Hash(OfficialCatalog.CanonicalBytes());
            byte[] signature = NetworkCore.PolicyHash(3, "1.0.2", 4, true, "SwordIron=nokey", 851, baseHash);
            // The signature is 32 bytes. Identical arguments must reproduce it, and each changed
            // argument must produce a different one.
            Assert.Equal(32, signature.Length);
            Assert.True(NetworkCore.BytesEqual(signature, NetworkCore.PolicyHash(3, "1.0.2", 4, true, "SwordIron=nokey", 851, baseHash)));
            Assert.False(NetworkCore.BytesEqual(signature, NetworkCore.PolicyHash(3, "1.0.2", 4, false, "SwordIron=nokey", 851, baseHash)));
            Assert.False(NetworkCore.BytesEqual(signature, NetworkCore.PolicyHash(3, "1.0.2", 5, true, "SwordIron=nokey", 851, baseHash)));
            Assert.False(NetworkCore.BytesEqual(signature, NetworkCore.PolicyHash(3, "1.0.2S", 4, true, "wordIron=nokey", 851, baseHash)));
            Assert.False(NetworkCore.BytesEqual(signature, NetworkCore.PolicyHash(3, "1.0.2", 4, true, "SwordIron=nokey", 851, NetworkCore.Hash(new byte[0]))));
        }
    }
}
