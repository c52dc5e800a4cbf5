/*
 * On a dedicated server with the ServerCharacters plugin loaded, scans the legacy character folder
 * for that plugin's files. Each file is loaded as a PlayerProfile, and its raw data is pulled
 * through reflection into PerfilNucleo, collecting every recipe name found. The out counters
 * report how many files were read and how many failed, whether by a load failure, unparsable data
 * or an exception.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace RecipeGate
{
    // Lê as receitas dos perfis individuais do ServerCharacters no servidor dedicado.
    internal static class PerfisDoServidor
    {
        /// <summary>
        /// The plugin GUID looked up among the BepInEx chainloader's loaded plugins.
        /// </summary>
        internal const string ServerCharactersGuid = "org.bepinex.plugins.servercharacters";
        private static FieldInfo _dados;

        internal static bool Disponivel()
        {
            return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated() &&
                   BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(ServerCharactersGuid);
        }

        internal static List<string> Importar(out int perfis, out int falhas)
        {
            perfis = 0; falhas = 0;
            List<string> receitas = new List<string>();
            FileHelpers.FileSource origem = FileHelpers.FileSource.Legacy;
            string pasta = SaveSystem.GetCharacterFolderPath(origem);
            if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta)) return receitas;

            // The private field is looked up once and cached for later calls.
            if (_dados == null) _dados = AccessTools.Field(typeof(PlayerProfile), "m_playerData");

            foreach (string caminho in Directory.GetFiles(pasta, "*.fch"))
            {
                string arquivo = Path.GetFileName(caminho);
                if (!PerfilNucleo.ArquivoDoServerCharacters(arquivo)) continue;
                try
                {
                    // Drops the four-character ".fch" extension; the name filter above guarantees
                    // the file ends with it.
                    PlayerProfile perfil = new PlayerProfile(arquivo.Substring(0, arquivo.Length - 4), origem);
                    if (!perfil.Load()) { falhas++; continue; }
                    // The callback loads an old-format inventory into a throwaway 16x16 Inventory
                    // only so that the package position moves past it.
                    List<string> deste = PerfilNucleo.ReceitasDosDados(_dados.GetValue(perfil) as byte[], pkg =>
                    {
                        Inventory inv = new Inventory("recipegate", null, 16, 16);
                        inv.Load(pkg);
                    });
                    if (deste == null) { falhas++; continue; }
                    perfis++;
                    receitas.AddRange(deste);
                }
                catch (Exception ex) { falhas++; RecipeGatePlugin.Detalhe("could not read the recipes of " + arquivo + ": " + ex.Message); }
            }
            return receitas;
        }
    }
}
