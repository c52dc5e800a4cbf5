/*
 * Holds the game-independent rules for the shared discovery list: which names count, how a world's
 * list is filtered and batched, how it is written to and read from a text file, and how a batch is
 * packed into and checked out of a ZPackage. NomeValido and Novos are the shared filters.
 * Serializar and Ler are inverses for the file, and Montar and TentarLer are inverses for the
 * network packet. Lotes splits a list so that no packet holds more than MaxPorPacote names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RecipeGate
{
    // Parte pura da descoberta compartilhada: o que entra na conta de um mundo e como vira
    // um pacote.
    public static class DescobertaNucleo
    {
        /// <summary>
        /// Written first in every packet; TentarLer rejects any packet whose first int differs.
        /// </summary>
        public const int Protocolo = 1;
        public const int MaxNome = 160;
        public const int MaxPorPacote = 512;
        /// <summary>
        /// Upper bound, in package bytes, on an incoming packet; larger packets are refused before
        /// anything is read.
        /// </summary>
        public const int MaxPacote = 65536;
        /// <summary>
        /// Cap on the names kept per world, enforced both when the file is read and when names are
        /// contributed.
        /// </summary>
        public const int MaxNoMundo = 20000;

        // Nome de receita ou de peça: sem caractere de controle nem espaço nas bordas.
        public static bool NomeValido(string nome)
        {
            // Null, empty and over-long names fail before the per-character scan.
            if (string.IsNullOrEmpty(nome) || nome.Length > MaxNome)
                return false;
            for (int i = 0; i < nome.Length; i++)
            {
                if (char.IsControl(nome[i]))
                    return false;
            }
            // Trim only shortens the string when it has leading or trailing whitespace, so equal
            // lengths mean there is none.
            return nome.Trim().Length == nome.Length;
        }

        // Só o que é válido, ainda não conhecido e não repetido. `conhecidos` pode ser nulo.
        public static List<string> Novos(HashSet<string> conhecidos, IEnumerable<string> recebidos)
        {
            List<string> novos = new List<string>();
            if (recebidos == null)
                return novos;
            // Removes repeats within the same input; the comparison is ordinal, so names that
            // differ only in case both pass. Example: known {"a"} and received ["a","b","b"," c"]
            // give ["b"], because " c" fails NomeValido.
            HashSet<string> vistos = new HashSet<string>(StringComparer.Ordinal);
            foreach (string nome in recebidos)
            {
                if (!NomeValido(nome))
                    continue;
                if (conhecidos != null && conhecidos.Contains(nome))
                    continue;
                if (vistos.Add(nome))
                    novos.Add(nome);
            }
            return novos;
        }

        /// <summary>
        /// Splits names, in order, into consecutive lists of at most tamanho; 1100 names with size
        /// 512 give lists of 512, 512 and 76. Null input or a size of zero or less gives no lists.
        /// </summary>
        public static List<List<string>> Lotes(IEnumerable<string> nomes, int tamanho)
        {
            List<List<string>> lotes = new List<List<string>>();
            if (nomes == null || tamanho <= 0)
                return lotes;
            List<string> lote = null;
            foreach (string nome in nomes)
            {
                // A new batch starts on the first name and whenever the current one is full, so no
                // empty batch is ever added.
                if (lote == null || lote.Count >= tamanho)
                {
                    lote = new List<string>();
                    lotes.Add(lote);
                }
                lote.Add(nome);
            }
            return lotes;
        }

        /// <summary>
        /// Invalid names are dropped and the rest are sorted ordinally, so the same set always
        /// produces the same file text. The header line starts with '#', which Ler skips.
        /// </summary>
        public static string Serializar(IEnumerable<string> nomes)
        {
            List<string> ordenados = new List<string>();
            foreach (string nome in nomes)
            {
                if (NomeValido(nome))
                    ordenados.Add(nome);
            }
            ordenados.Sort(StringComparer.Ordinal);
            StringBuilder sb = new StringBuilder();
            sb.Append("# RecipeGate shared discovery: recipes and pieces unlocked for every player in this world.\n");
            for (int i = 0; i < ordenados.Count; i++)
                sb.Append(ordenados[i]).Append('\n');
            return sb.ToString();
        }

        public static HashSet<string> Ler(string texto)
        {
            HashSet<string> nomes = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(texto))
                return nomes;
            // Splitting on '\n' and trimming '\r' below accepts both LF and CRLF files.
            string[] linhas = texto.Split('\n');
            // Reading stops once MaxNoMundo names are collected, and the set discards duplicate
            // lines.
            for (int i = 0; i < linhas.Length && nomes.Count < MaxNoMundo; i++)
            {
                string linha = linhas[i].TrimEnd('\r');
                if (linha.Length == 0 || linha[0] == '#' || !NomeValido(linha))
                    continue;
                nomes.Add(linha);
            }
            return nomes;
        }

        // O uid desempata mundos com o mesmo nome; caractere fora de letra, dígito, '-' e '_'
        // vira "_", com "world" se o nome ficar vazio.
        public static string NomeDoArquivo(string mundo, long uid)
        {
            // The prefix is capped at 48 characters. Example: world "My World!" with uid 42 yields
            // "My_World__42.txt".
            StringBuilder prefixo = new StringBuilder();
            string bruto = mundo ?? "";
            for (int i = 0; i < bruto.Length && prefixo.Length < 48; i++)
            {
                char c = bruto[i];
                prefixo.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            if (prefixo.Length == 0)
                prefixo.Append("world");
            return prefixo + "_" + uid.ToString(CultureInfo.InvariantCulture) + ".txt";
        }

        /// <summary>
        /// Packet layout: protocol int, the initial flag, the name count, then each name; TentarLer
        /// reads in the same order. The caller must keep nomes within MaxPorPacote, or the receiver
        /// rejects the packet.
        /// </summary>
        public static ZPackage Montar(bool inicial, List<string> nomes)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocolo);
            pkg.Write(inicial);
            pkg.Write(nomes.Count);
            for (int i = 0; i < nomes.Count; i++)
                pkg.Write(nomes[i]);
            return pkg;
        }

        public static bool TentarLer(ZPackage pacote, out bool inicial, out List<string> nomes)
        {
            inicial = false;
            nomes = null;
            // The size check runs before any read, so an empty or oversized package never reaches
            // the parser.
            if (pacote == null || pacote.Size() <= 0 || pacote.Size() > MaxPacote)
                return false;
            if (pacote.ReadInt() != Protocolo)
                return false;
            inicial = pacote.ReadBool();
            int quantos = pacote.ReadInt();
            // A negative or too-large count rejects the packet before the list is allocated.
            if (quantos < 0 || quantos > MaxPorPacote)
                return false;
            nomes = new List<string>(quantos);
            for (int i = 0; i < quantos; i++)
            {
                string nome = pacote.ReadString();
                // One invalid name voids the whole packet: nomes goes back to null and false is
                // returned.
                if (!NomeValido(nome))
                {
                    nomes = null;
                    return false;
                }
                nomes.Add(nome);
            }
            return true;
        }
    }
}
