using System;
using System.Collections.Generic;

namespace RecipeGate
{
    // Camada sem nada do Valheim: o plugin monta as chaves e pergunta aqui o que fazer.
    public static class Nucleo
    {
        /// <summary>
        /// Pending names are stored joined by this character, so a prefab name that contains it
        /// comes back as two entries.
        /// </summary>
        public const char Separador = ',';

        // Le o valor guardado sem tocar na ordem, descartando vazios e duplicados.
        public static List<string> LerPendentes(string bruto)
        {
            var lista = new List<string>();
            // A null or empty stored value reads as an empty list. GravarPendentes writes null for
            // an empty list, so a read after a write gives the same result.
            if (string.IsNullOrEmpty(bruto)) return lista;
            foreach (var parte in bruto.Split(Separador))
            {
                var nome = parte.Trim();
                // The duplicate check is case-sensitive, so "Abc" and "abc" are both kept.
                if (nome.Length > 0 && !lista.Contains(nome)) lista.Add(nome);
            }
            return lista;
        }

        // Grava de volta na forma que LerPendentes aceita.
        public static string GravarPendentes(List<string> lista)
        {
            if (lista == null || lista.Count == 0) return null;
            return string.Join(Separador.ToString(), lista.ToArray());
        }

        // Acrescenta sem repetir, na ordem de chegada.
        public static bool Adicionar(List<string> lista, string prefab)
        {
            if (lista == null || string.IsNullOrEmpty(prefab)) return false;
            if (lista.Contains(prefab)) return false;
            lista.Add(prefab);
            return true;
        }

        // Segura o item enquanto a chave global dele ainda nao existe. Quem nao
        // tem chave nenhuma e liberado.
        public static bool DeveSegurar(string prefab, Func<string, string> chaveDe,
                                       Func<string, bool> temChave, out string chave)
        {
            chave = null;
            if (string.IsNullOrEmpty(prefab) || chaveDe == null || temChave == null) return false;
            chave = chaveDe(prefab);
            if (string.IsNullOrEmpty(chave)) return false;
            // Holds the item only when a key exists and temChave reports it missing. The key found
            // is returned through chave either way.
            return !temChave(chave);
        }

        /// <summary>
        /// Splits pendentes in their original order, and each entry lands in exactly one output
        /// list. Null input gives two empty lists.
        /// </summary>
        public static void Separar(List<string> pendentes, Func<string, string> chaveDe,
                                   Func<string, bool> temChave, out List<string> liberar,
                                   out List<string> restantes)
        {
            liberar = new List<string>();
            restantes = new List<string>();
            if (pendentes == null) return;
            for (int i = 0; i < pendentes.Count; i++)
            {
                var p = pendentes[i];
                string chave;
                if (DeveSegurar(p, chaveDe, temChave, out chave)) restantes.Add(p);
                else liberar.Add(p);
            }
        }

        // Separa a lista de chaves, na ordem, pulando vazio e repetido. Com par o
        // valor vem como banco=prefab e vira banco-prefab. Chave com espaco e
        // descartada.
        public static List<string> EmChavesGlobais(string bruto, bool par)
        {
            var lista = new List<string>();
            var partes = LerPendentes(bruto);
            for (int i = 0; i < partes.Count; i++)
            {
                var chave = partes[i].Trim();
                if (chave.Length == 0) continue;
                if (par)
                {
                    int igual = chave.IndexOf('=');
                    // Pairs with nothing before or after the '=' are skipped. For example, " Banco
                    // = Item " becomes "banco-item".
                    if (igual <= 0 || igual == chave.Length - 1) continue;
                    var banco = chave.Substring(0, igual).Trim();
                    var prefab = chave.Substring(igual + 1).Trim();
                    if (banco.Length == 0 || prefab.Length == 0) continue;
                    chave = banco + "-" + prefab;
                }
                // Keys are lowercased only here, so keys that differ only in case merge at the
                // Contains check below.
                chave = chave.ToLowerInvariant();
                if (chave.IndexOf(' ') >= 0) continue;
                if (!lista.Contains(chave)) lista.Add(chave);
            }
            return lista;
        }

        // banco-prefab volta a banco=prefab, que é a forma de exibir e de
        // procurar no mapa.
        public static string EmParDeIgual(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return chave;
            // The key is split at the last dash, so "a-b-c" gives "a-b=c". A key with no dash, or
            // with a dash at either end, comes back unchanged.
            int traco = chave.LastIndexOf('-');
            if (traco <= 0 || traco == chave.Length - 1) return chave;
            return chave.Substring(0, traco) + "=" + chave.Substring(traco + 1);
        }

        // Uma receita é possível quando todos os ingredientes sao conhecidos, ou, com
        // bastaUm, quando pelo menos um e. Ingrediente vazio e ignorado.
        public static bool ReceitaPossivel(List<string> ingredientes, bool bastaUm,
                                           Func<string, bool> conhece)
        {
            if (ingredientes == null || ingredientes.Count == 0 || conhece == null) return false;
            bool algum = false;
            for (int i = 0; i < ingredientes.Count; i++)
            {
                var p = ingredientes[i];
                // If every ingredient is empty, the result is false with bastaUm and true without
                // it.
                if (string.IsNullOrEmpty(p)) continue;
                bool conhecido = conhece(p);
                if (bastaUm) { if (conhecido) algum = true; }
                else if (!conhecido) return false;
            }
            return bastaUm ? algum : true;
        }
    }
}
