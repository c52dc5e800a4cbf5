/*
 * Builds and checks two cache formats held in memory as byte arrays. CacheNucleo.Montar writes a
 * little-endian binary record: a magic value, the format number, two length-prefixed UTF-8 header
 * strings, an entry count, the raw length, a length-prefixed hash and the length-prefixed output
 * of NetworkCore.Deflate. CacheNucleo.TentarLer checks each field against the caller's expected
 * strings and limits, inflates the payload and compares hashes before returning it.
 * EstadoCacheNucleo does the same for a short newline-separated text record holding an on/off
 * flag, Base64 overrides and a map string. Writers throw on bad input, while readers return false
 * and reset their out values.
 */
using System;
using System.IO;
using System.Text;

namespace RecipeGate
{
    /// <summary>Pure validation/encoding for the compatible server/client data cache subfiles.</summary>
    public static class CacheNucleo
    {
        private const int Magica = 0x32434752; // "RGC2" little-endian.
        public const int Formato = 2;
        /// <summary>
        /// Upper bound in bytes on a whole assembled file. Montar throws past it, and TentarLer
        /// rejects larger input before parsing.
        /// </summary>
        public const int MaxArquivo = 256 * 1024;
        private const int MaxTexto = 128;

        public static byte[] Montar(string versao, string assinatura, int quantas, byte[] bruto, int maxBruto, int maxComprimido)
        {
            // Rejects empty header strings, a non-positive count, and raw data that is empty or
            // longer than maxBruto, all before any compression is attempted.
            if (string.IsNullOrEmpty(versao) || string.IsNullOrEmpty(assinatura) || quantas <= 0 || bruto == null || bruto.Length == 0 || bruto.Length > maxBruto) throw new InvalidDataException("invalid cache data");
            byte[] comprimido = NetworkCore.Deflate(bruto);
            if (comprimido.Length == 0 || comprimido.Length > maxComprimido) throw new InvalidDataException("compressed cache exceeds the limit");
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Field order here must match the read order in TentarLer: magic, format, versao,
                // assinatura, count and raw length, then the hash and payload below. BinaryWriter
                // writes each int as four little-endian bytes.
                w.Write(Magica); w.Write(Formato); EscreverTexto(w, versao); EscreverTexto(w, assinatura); w.Write(quantas); w.Write(bruto.Length);
                // The hash is taken over the uncompressed bytes, so the reader can check what
                // Inflate returns and not just the stored payload.
                byte[] hash = NetworkCore.Hash(bruto); w.Write(hash.Length); w.Write(hash); w.Write(comprimido.Length); w.Write(comprimido);
                w.Flush();
                // The size is checked after writing because the header strings and the hash add to
                // the compressed length. The same MaxArquivo bound is the first check in
                // TentarLer.
                if (ms.Length > MaxArquivo) throw new InvalidDataException("cache file exceeds the limit");
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns true only when every header field matches, the sizes fall within the given
        /// limits, and the inflated data hashes to the stored value. Any other case, including an
        /// exception from a short read or from LerTexto, yields false with quantas 0 and bruto
        /// null.
        /// </summary>
        public static bool TentarLer(byte[] arquivo, string versaoEsperada, string assinaturaEsperada, int maxBruto, int maxComprimido, out int quantas, out byte[] bruto)
        {
            quantas = 0; bruto = null;
            if (arquivo == null || arquivo.Length == 0 || arquivo.Length > MaxArquivo || string.IsNullOrEmpty(versaoEsperada) || string.IsNullOrEmpty(assinaturaEsperada)) return false;
            try
            {
                using (MemoryStream input = new MemoryStream(arquivo, false))
                using (BinaryReader r = new BinaryReader(input, Encoding.UTF8))
                {
                    if (r.ReadInt32() != Magica || r.ReadInt32() != Formato) return false;
                    string versao = LerTexto(r), assinatura = LerTexto(r); int quantidade = r.ReadInt32(), brutoEsperado = r.ReadInt32(), hashTamanho = r.ReadInt32();
                    // A file written for another version or signature counts as unreadable, not as
                    // an error. The count must lie in 1..100000, and the stored hash must be
                    // exactly 32 bytes long.
                    if (versao != versaoEsperada || assinatura != assinaturaEsperada || quantidade <= 0 || quantidade > 100000 || brutoEsperado <= 0 || brutoEsperado > maxBruto || hashTamanho != 32) return false;
                    byte[] hashEsperado = LerExato(r, hashTamanho);
                    int tamanho = r.ReadInt32();
                    // Checking tamanho against the bytes still left in the stream keeps a large
                    // declared length from asking ReadBytes for more than the file holds.
                    if (tamanho <= 0 || tamanho > maxComprimido || tamanho > input.Length - input.Position) return false;
                    byte[] comprimido = LerExato(r, tamanho);
                    // Trailing bytes after the payload make the file invalid, so an accepted file
                    // has exactly the layout Montar writes.
                    if (input.Position != input.Length) return false;
                    // The declared raw length and maxBruto are passed along with the payload. The
                    // result is accepted only if its hash matches the stored one.
                    byte[] restaurado = NetworkCore.Inflate(comprimido, brutoEsperado, maxBruto);
                    if (!NetworkCore.BytesEqual(hashEsperado, NetworkCore.Hash(restaurado))) return false;
                    quantas = quantidade; bruto = restaurado; return true;
                }
            }
            catch { quantas = 0; bruto = null; return false; }
        }

        private static void EscreverTexto(BinaryWriter writer, string valor)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(valor);
            // Each header string must encode to between 1 and 128 UTF-8 bytes. The length prefix
            // counts bytes, not characters.
            if (bytes.Length == 0 || bytes.Length > MaxTexto) throw new InvalidDataException("invalid cache header");
            writer.Write(bytes.Length); writer.Write(bytes);
        }

        private static string LerTexto(BinaryReader reader)
        {
            int tamanho = reader.ReadInt32();
            // A prefix outside 1..128 throws, and TentarLer's catch turns that into a false
            // result.
            if (tamanho <= 0 || tamanho > MaxTexto) throw new InvalidDataException("invalid cache header");
            return Encoding.UTF8.GetString(LerExato(reader, tamanho));
        }

        private static byte[] LerExato(BinaryReader reader, int tamanho)
        {
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so this length
            // check turns a truncated file into an exception.
            byte[] bytes = reader.ReadBytes(tamanho);
            if (bytes.Length != tamanho) throw new EndOfStreamException();
            return bytes;
        }
    }

    /// <summary>Pure validation/encoding for the lightweight saved client enable/overrides state.</summary>
    public static class EstadoCacheNucleo
    {
        private const string Cabecalho = "RGS1";

        /// <summary>
        /// Produces UTF-8 text of four parts: the header, 1 or 0 for ligado, the overrides as
        /// Base64, and then map as the rest of the text. Base64 stops newlines inside overrides
        /// from shifting the line breaks the reader splits on. Because map comes last, it may
        /// itself contain newlines. A null overrides is stored as empty.
        /// </summary>
        public static byte[] Montar(bool ligado, string overrides, string map)
        {
            if (map == null) throw new ArgumentNullException("map");
            overrides = overrides ?? "";
            string encodedOverrides = Convert.ToBase64String(Encoding.UTF8.GetBytes(overrides));
            return Encoding.UTF8.GetBytes(Cabecalho + "\n" + (ligado ? "1" : "0") + "\n" + encodedOverrides + "\n" + map);
        }

        public static bool TentarLer(byte[] dados, int maxOverrides, out bool ligado, out string overrides, out string mapa)
        {
            // On any failure the outs fall back to ligado true, empty overrides and null mapa. The
            // strict UTF-8 decoders throw on invalid byte sequences, so these also land in the
            // catch and give false.
            ligado = true; overrides = ""; mapa = null;
            if (dados == null || dados.Length == 0) return false;
            try
            {
                string texto = new UTF8Encoding(false, true).GetString(dados);
                int primeira = texto.IndexOf('\n');
                int segunda = primeira < 0 ? -1 : texto.IndexOf('\n', primeira + 1);
                int terceira = segunda < 0 ? -1 : texto.IndexOf('\n', segunda + 1);
                // Only the first three newlines act as separators, and the text before the first
                // one must equal Cabecalho exactly.
                if (primeira < 0 || segunda < 0 || terceira < 0 || texto.Substring(0, primeira) != Cabecalho) return false;
                string estado = texto.Substring(primeira + 1, segunda - primeira - 1);
                if (estado != "0" && estado != "1") return false;
                byte[] overridesBytes = Convert.FromBase64String(texto.Substring(segunda + 1, terceira - segunda - 1));
                // maxOverrides limits the decoded byte count, not the Base64 length. A malformed
                // Base64 field throws and returns false.
                if (overridesBytes.Length > maxOverrides) return false;
                string overridesDecodificados = new UTF8Encoding(false, true).GetString(overridesBytes);
                string mapaTexto = texto.Substring(terceira + 1);
                // Everything after the third newline is the map, and it must be non-empty.
                if (mapaTexto.Length == 0) return false;
                ligado = estado == "1"; overrides = overridesDecodificados; mapa = mapaTexto; return true;
            }
            catch { ligado = true; overrides = ""; mapa = null; return false; }
        }
    }
}
