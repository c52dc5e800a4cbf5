/*
 * Builds and checks a binary cache of the raw mapping bytes. Pack compresses the bytes and writes,
 * in a fixed order, a magic number, the format number, the length-prefixed version and signature,
 * the entry count, the raw size, a hash of the raw bytes, and then the packed bytes. TryRead reads
 * the same fields in the same order, so the two methods must change together. A file is accepted
 * only when version and signature match the expected values, every size is within its limit, no
 * bytes are left over, and the inflated data hashes to the stored hash.
 */
using System.IO;
using System.Text;

namespace RecipeGate
{
    public static class CacheCore
    {
        private const int Magic = 0x32434752;
        public const  int Format = 2;
        /// <summary>
        /// This caps the whole file at 262144 bytes, on both write and read.
        /// </summary>
        public const int MaxFile = 256 * 1024;
        private const int MaxText = 128;

        /// <summary>
        /// Pack reports bad input by throwing InvalidDataException, not by returning false. howMany
        /// is stored as given and is not checked against rawData.
        /// </summary>
        public static byte[] Pack(string version, string signature, int howMany, byte[] rawData, int maxRaw, int maxPacked)
        {
            if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(signature) || howMany <= 0 || rawData == null || rawData.Length == 0 || rawData.Length > maxRaw)
                throw new InvalidDataException("invalid cache data");
            var packed = NetworkCore.Deflate(rawData);
            if (packed.Length == 0 || packed.Length > maxPacked) throw new InvalidDataException("compressed cache exceeds the limit");
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms, Encoding.UTF8))
            {
                writer.Write(Magic);
                writer.Write(Format);
                WriteText(writer, version);
                WriteText(writer, signature);
                writer.Write(howMany);
                writer.Write(rawData.Length);
                // The hash is taken over the uncompressed bytes, so TryRead can only check it
                // after inflating. TryRead rejects any hash length other than 32, so a file
                // written here reads back only if Hash returns 32 bytes.
                var hash = NetworkCore.Hash(rawData);
                writer.Write(hash.Length);
                writer.Write(hash);
                writer.Write(packed.Length);
                writer.Write(packed);
                writer.Flush();
                // The size is checked only after writing. The header adds fixed fields plus the
                // two text lengths and the hash on top of the packed length.
                if (ms.Length > MaxFile) throw new InvalidDataException("cache file exceeds the limit");
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Any failure returns false with howMany 0 and rawData null, including exceptions thrown
        /// by ReadText, ReadExact or Inflate.
        /// </summary>
        public static bool TryRead(byte[] file, string expectedVersion, string expectedSignature, int maxRaw, int maxPacked, out int howMany, out byte[] rawData)
        {
            howMany = 0; rawData = null;
            if (file == null || file.Length == 0 || file.Length > MaxFile || string.IsNullOrEmpty(expectedVersion) || string.IsNullOrEmpty(expectedSignature)) return false;
            try
            {
                using (var ms = new MemoryStream(file, false))
                using (var reader = new BinaryReader(ms, Encoding.UTF8))
                {
                    if (reader.ReadInt32() != Magic || reader.ReadInt32() != Format) return false;
                    var version = ReadText(reader);
                    var signature = ReadText(reader);
                    var count = reader.ReadInt32();
                    var rawSize = reader.ReadInt32();
                    var hashSize = reader.ReadInt32();
                    // The count must be between 1 and 100000, and the hash size must be exactly
                    // 32.
                    if (version != expectedVersion || signature != expectedSignature || count <= 0 || count > 100000 || rawSize <= 0 || rawSize > maxRaw || hashSize != 32) return false;
                    var storedHash = ReadExact(reader, hashSize);
                    var packedSize = reader.ReadInt32();
                    // The declared size is compared with the bytes remaining before anything is
                    // read. A forged large length therefore fails here instead of leading to a big
                    // allocation.
                    if (packedSize <= 0 || packedSize > maxPacked || packedSize > ms.Length - ms.Position) return false;
                    var packed = ReadExact(reader, packedSize);
                    // Trailing bytes after the packed data make the file invalid.
                    if (ms.Position != ms.Length) return false;
                    var inflated = NetworkCore.Inflate(packed, rawSize, maxRaw);
                    if (!NetworkCore.BytesEqual(storedHash, NetworkCore.Hash(inflated))) return false;
                    howMany = count; rawData = inflated;
                    return true;
                }
            }
            catch { howMany = 0; rawData = null; return false; }
        }

        private static void WriteText(BinaryWriter writer, string val)
        {
            var bytes = Encoding.UTF8.GetBytes(val);
            // The limit counts UTF-8 bytes, not characters. An empty value, or one over 128 bytes,
            // aborts Pack.
            if (bytes.Length == 0 || bytes.Length > MaxText) throw new InvalidDataException("invalid cache header");
            writer.Write(bytes.Length); writer.Write(bytes);
        }

        private static string ReadText(BinaryReader reader)
        {
            var size = reader.ReadInt32();
            if (size <= 0 || size > MaxText) throw new InvalidDataException("invalid cache header");
            return Encoding.UTF8.GetString(ReadExact(reader, size));
        }

        private static byte[] ReadExact(BinaryReader reader, int size)
        {
            var ret = reader.ReadBytes(size);
            // BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing.
            // This turns a short read into an exception, which TryRead catches.
            if (ret.Length != size) throw new EndOfStreamException();
            return ret;
        }
    }
}
