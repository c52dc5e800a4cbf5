/*
 * Parses and checks a tab-separated text map from names to Resultado values. Any malformed line
 * rejects the whole text.
 */
using System;
using System.Collections.Generic;

namespace RecipeGate
{
    /// <summary>Pure validation for the receipt sent alongside a server's authoritative mapping.</summary>
    public static class MapaWireNucleo
    {
        public const int MaxCaracteres = 4 * 1024 * 1024;
        public const int MaxEntradas = 100000;

        /// <summary>
        /// Each non-blank line must hold four tab-separated fields: a name, a tier and two more.
        /// Names are 1 to 256 characters and unique ignoring case, and the tier must lie in
        /// 0..MapaNucleo.ChavePorTier.Length-1. The last two fields are capped at 256 and 512
        /// characters. A negative contagemEsperada skips the count check; otherwise the entry count
        /// must equal it.
        /// </summary>
        public static bool TentarLer(string texto, int contagemEsperada, out Dictionary<string, Resultado> mapa)
        {
            mapa = null;
            if (string.IsNullOrEmpty(texto) || texto.Length > MaxCaracteres) return false;
            Dictionary<string, Resultado> resultado = new Dictionary<string, Resultado>(StringComparer.OrdinalIgnoreCase);
            string[] linhas = texto.Split('\n');
            // One spare line is allowed for the empty piece that a trailing newline leaves after
            // Split.
            if (linhas.Length > MaxEntradas + 1) return false;
            for (int i = 0; i < linhas.Length; i++)
            {
                // Stripping a trailing carriage return lets CRLF line endings parse like plain
                // newlines.
                string linha = linhas[i].TrimEnd('\r');
                if (linha.Length == 0) continue;
                string[] partes = linha.Split('\t');
                if (partes.Length != 4 || partes[0].Length == 0 || partes[0].Length > 256 ||
                    partes[2].Length > 256 || partes[3].Length > 512) return false;
                int tier;
                if (!int.TryParse(partes[1], out tier) || tier < 0 ||
                    tier >= MapaNucleo.ChavePorTier.Length || resultado.ContainsKey(partes[0])) return false;
                resultado[partes[0]] = new Resultado(tier, partes[2], partes[3]);
            }
            if (resultado.Count == 0 || resultado.Count > MaxEntradas ||
                (contagemEsperada >= 0 && resultado.Count != contagemEsperada)) return false;
            mapa = resultado;
            return true;
        }
    }
}
