/*
 * Parses a comma-separated list of item=key overrides into a case-insensitive rule map plus a
 * canonical text form. Parsing is all-or-nothing: the first bad entry sets erro and returns false
 * with regras left null. Each item must be known to OfficialCatalog and appear only once. Each key
 * is normalized by TentarNormalizarChave, and entries whose key is "default" are checked but not
 * kept.
 */
using System;
using System.Collections.Generic;

namespace RecipeGate
{
    public static class PoliticaNucleo
    {
        public const int MaxCaracteres = 32768;
        public const int MaxEntradas = 1024;

        public static bool TentarLerSobrescricoes(
            string bruto,
            out Dictionary<string, string> regras,
            out string canonico,
            out string erro)
        {
            regras = null;
            canonico = "";
            erro = null;
            bruto = bruto ?? "";
            // Both the character limit and the entry limit are checked before any entry is parsed.
            if (bruto.Length > MaxCaracteres)
            {
                erro = "the text exceeds " + MaxCaracteres + " characters";
                return false;
            }

            Dictionary<string, string> resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] entradas = bruto.Split(',');
            if (entradas.Length > MaxEntradas)
            {
                erro = "the list exceeds " + MaxEntradas + " entries";
                return false;
            }

            for (int i = 0; i < entradas.Length; i++)
            {
                string entrada = entradas[i].Trim();
                // Empty pieces, such as those from a trailing comma or ",,", are skipped rather
                // than rejected.
                if (entrada.Length == 0)
                    continue;

                int igual = entrada.IndexOf('=');
                // Rejects "=x" (no item), "x=" (no key) and "a=b=c" (more than one '=').
                if (igual <= 0 || igual != entrada.LastIndexOf('=') || igual == entrada.Length - 1)
                {
                    erro = "invalid entry: " + entrada;
                    return false;
                }

                string item = entrada.Substring(0, igual).Trim();
                string chave = entrada.Substring(igual + 1).Trim();
                if (item.Length == 0 || item.Length > 256 || chave.Length == 0 || chave.Length > 64)
                {
                    erro = "invalid size in: " + entrada;
                    return false;
                }

                int tierOficial;
                if (!OfficialCatalog.TryTier(item, out tierOficial))
                {
                    erro = "item outside the official baseline: " + item;
                    return false;
                }

                // The duplicate check runs before key validation and also counts items later
                // dropped as default, so "Foo=default,foo=nokey" fails as a duplicate.
                if (!vistos.Add(item))
                {
                    erro = "duplicate item: " + item;
                    return false;
                }

                string chaveNormalizada;
                if (!TentarNormalizarChave(chave, out chaveNormalizada))
                {
                    erro = "invalid key for " + item + ": " + chave;
                    return false;
                }

                // A default key means no override, so the item is left out of both the map and the
                // canonical text.
                if (string.Equals(chaveNormalizada, "default", StringComparison.Ordinal))
                    continue;
                resultado[item] = chaveNormalizada;
            }

            // Sorting case-insensitively makes the canonical string independent of input order.
            // Example: " bar = BLOCKED , Foo=nokey" gives "bar=blocked,Foo=nokey" when both items
            // are in the catalog.
            List<string> itens = new List<string>(resultado.Keys);
            itens.Sort(StringComparer.OrdinalIgnoreCase);
            List<string> partes = new List<string>(itens.Count);
            for (int i = 0; i < itens.Count; i++)
                partes.Add(itens[i] + "=" + resultado[itens[i]]);

            regras = resultado;
            canonico = string.Join(",", partes.ToArray());
            return true;
        }

        /// <summary>
        /// The three fixed words come back in lower case. Any other key must match a
        /// MapaNucleo.ChavePorTier entry other than index 0, ignoring case, and comes back in that
        /// entry's exact spelling.
        /// </summary>
        private static bool TentarNormalizarChave(string chave, out string normalizada)
        {
            normalizada = null;
            if (string.Equals(chave, "nokey", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(chave, "blocked", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(chave, "default", StringComparison.OrdinalIgnoreCase))
            {
                normalizada = chave.ToLowerInvariant();
                return true;
            }

            for (int i = 1; i < MapaNucleo.ChavePorTier.Length; i++)
            {
                if (string.Equals(chave, MapaNucleo.ChavePorTier[i], StringComparison.OrdinalIgnoreCase))
                {
                    normalizada = MapaNucleo.ChavePorTier[i];
                    return true;
                }
            }
            return false;
        }
    }
}
