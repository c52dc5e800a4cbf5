/*
 * Walks a player profile's serialized data to reach its list of known recipe names, skipping
 * version-dependent header values and the inventory on the way. It returns that list, or null when
 * the data is too short, when the recipe count is out of range, or when an older inventory format
 * comes without a skipper. ArquivoDoServerCharacters decides which character file names are worth
 * parsing.
 */
using System;
using System.Collections.Generic;

namespace RecipeGate
{
    public static class PerfilNucleo
    {
        public static List<string> ReceitasDosDados(byte[] dados, Action<ZPackage> pularInventarioAntigo)
        {
            if (dados == null || dados.Length < 4)
                return null;

            ZPackage pkg = new ZPackage(dados);
            // Each conditional read below only moves the position past a value that this data
            // version contains; the values themselves are discarded.
            int versao = pkg.ReadInt();
            if (versao >= 7)
                pkg.ReadSingle();
            pkg.ReadSingle();
            if (versao >= 10)
                pkg.ReadSingle();
            if (versao >= 8 && versao < 28)
                pkg.ReadBool();
            if (versao >= 20)
                pkg.ReadSingle();
            if (versao >= 23)
                pkg.ReadString();
            if (versao >= 24)
                pkg.ReadSingle();
            if (versao == 2)
                pkg.ReadZDOID();

            // Remembered so that the older-format path can rewind and let the callback read the
            // inventory from its start, version int included.
            int posicaoInventario = pkg.GetPos();
            int versaoInventario = pkg.ReadInt();
            // From inventory version 108 on, items are read one by one here only to move past
            // them.
            if (versaoInventario >= 108)
            {
                ushort quantos = pkg.ReadUShort();
                for (int i = 0; i < quantos; i++)
                    ItemDrop.ItemData.Load(pkg, (Version.Item)versaoInventario);
            }
            else
            {
                if (pularInventarioAntigo == null)
                    return null;
                pkg.SetPos(posicaoInventario);
                pularInventarioAntigo(pkg);
            }

            // A count outside 0..20000 is treated as unreadable data and returns null instead of
            // allocating.
            int quantasReceitas = pkg.ReadInt();
            if (quantasReceitas < 0 || quantasReceitas > 20000)
                return null;

            List<string> receitas = new List<string>(quantasReceitas);
            for (int i = 0; i < quantasReceitas; i++)
                receitas.Add(pkg.ReadString());
            return receitas;
        }

        // Arquivo de personagem com ao menos dois "_" no nome, fora dos backups.
        public static bool ArquivoDoServerCharacters(string arquivo)
        {
            // Example: "a_b_c.fch" passes, while "a_b.fch" has only two parts and "a_backup_c.fch"
            // is excluded.
            return !string.IsNullOrEmpty(arquivo) &&
                   arquivo.Split('_').Length >= 3 &&
                   arquivo.EndsWith(".fch", StringComparison.OrdinalIgnoreCase) &&
                   !arquivo.Contains("_backup_");
        }
    }
}
