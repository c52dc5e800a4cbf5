/*
 * Writes a one-time text report of the creatures in the game's spawn lists when the DumpSpawn
 * config entry is on. A Harmony postfix on SpawnSystem.Awake calls DumpSpawns.Escrever. Escrever
 * walks every spawn entry and merges entries by prefab name into Bicho records holding biomes,
 * required global keys, drops, and the lowest and highest biome tier among enabled entries. Salvar
 * then sorts these records and writes spawns.txt at the path from
 * RecipeGatePlugin.CaminhoDeRelatorio. A static flag limits the dump to the first accepted call in
 * the process, and errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace RecipeGate
{
    /// <summary>
    /// DIAGNOSTICO. Roda uma vez, no Awake do SpawnSystem, e escreve a lista de spawn que o jogo
    /// acabou de montar (SpawnSystem.m_spawnLists) em spawns.txt.
    /// </summary>
    internal static class DumpSpawns
    {
        /// <summary>
        /// Set at the start of the first accepted call, before the scan. Later SpawnSystem
        /// instances therefore skip the dump even if writing the first one failed.
        /// </summary>
        private static bool _feito;

        internal static void Escrever(SpawnSystem sistema)
        {
            if (_feito || sistema == null || sistema.m_spawnLists == null) return;
            _feito = true;

            // Keyed by prefab name ignoring case, so several spawn entries for one creature merge
            // into a single record.
            Dictionary<string, Bicho> bichos = new Dictionary<string, Bicho>(StringComparer.OrdinalIgnoreCase);
            int quantasEntradas = 0;

            for (int i = 0; i < sistema.m_spawnLists.Count; i++)
            {
                SpawnSystemList lista = sistema.m_spawnLists[i];
                if (lista == null || lista.m_spawners == null) continue;
                for (int j = 0; j < lista.m_spawners.Count; j++)
                {
                    SpawnSystem.SpawnData d = lista.m_spawners[j];
                    if (d == null || d.m_prefab == null) continue;
                    quantasEntradas++;

                    // PrefabNames.Get strips a trailing (Clone), so spawned copies and the prefab
                    // share one key.
                    string prefab = PrefabNames.Get(d.m_prefab);
                    Bicho b;
                    if (!bichos.TryGetValue(prefab, out b))
                    {
                        // Drops are read only from the prefab of the first entry seen under this
                        // name.
                        b = new Bicho { Prefab = prefab, Drops = Drops(d.m_prefab) };
                        bichos[prefab] = b;
                    }

                    // The marks become part of the biome label. A creature spawning in Swamp both
                    // enabled and disabled therefore lists Swamp and Swamp [disabled] separately.
                    string mark = (d.m_enabled ? "" : " [disabled]") + (d.m_devDisabled ? " [devDisabled]" : "");
                    for (int t = 0; t < TierBiomes.Length; t++)
                    {
                        // m_biome is a flag set, and every tier index t whose biome bit is present
                        // counts. For example, an enabled entry with Meadows and Swamp gives tiers
                        // 0 and 2, so MenorTier becomes 0 and MaiorTier becomes 2.
                        if ((d.m_biome & TierBiomes[t]) == 0) continue;
                        string nome = Nomes[t] + mark;
                        if (!b.Biomas.Contains(nome)) b.Biomas.Add(nome);
                        // Only entries that are enabled and not dev-disabled move the tier range.
                        // Creatures with no such entry keep the 99 and -1 starting values.
                        if (d.m_enabled && !d.m_devDisabled)
                        {
                            if (t < b.MenorTier) b.MenorTier = t;
                            if (t > b.MaiorTier) b.MaiorTier = t;
                        }
                    }

                    string chave = d.m_requiredGlobalKey;
                    // Each distinct non-empty required global key is kept once per creature.
                    if (!string.IsNullOrEmpty(chave) && !b.Chaves.Contains(chave)) b.Chaves.Add(chave);
                }
            }

            Salvar(bichos, quantasEntradas);
        }

        /// <summary>
        /// The index in this array is the tier number stored in MenorTier and MaiorTier, and it
        /// must stay parallel to Nomes.
        /// </summary>
        private static readonly Heightmap.Biome[] TierBiomes =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        /// <summary>
        /// Display names for the tiers, at the same indexes as TierBiomes.
        /// </summary>
        private static readonly string[] Nomes =
        {
            "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth"
        };

        private static string Ingredientes(ObjectDB db, GameObject produto)
        {
            if (db.m_recipes == null) return "-";
            for (int i = 0; i < db.m_recipes.Count; i++)
            {
                Recipe r = db.m_recipes[i];
                if (r == null || r.m_item == null || r.m_item.gameObject != produto) continue;
                if (r.m_resources == null) return "-";

                List<string> partes = new List<string>();
                for (int j = 0; j < r.m_resources.Length; j++)
                {
                    Piece.Requirement req = r.m_resources[j];
                    if (req != null && req.m_resItem != null) partes.Add(PrefabNames.Get(req.m_resItem.gameObject));
                }
                return partes.Count > 0 ? string.Join(" + ", partes.ToArray()) : "-";
            }
            return "-";
        }

        private static void DaTabela(List<string> saida, DropTable t)
        {
            if (t == null || t.m_drops == null) return;
            for (int i = 0; i < t.m_drops.Count; i++) Junta(saida, t.m_drops[i].m_item);
        }

        private static void Junta(List<string> saida, GameObject item)
        {
            if (item == null) return;
            string nome = PrefabNames.Get(item);
            if (!string.IsNullOrEmpty(nome) && !saida.Contains(nome)) saida.Add(nome);
        }

        /// <summary>
        /// Lists the distinct drop prefab names from the creature's CharacterDrop component, in
        /// component order. A prefab without that component gives an empty list.
        /// </summary>
        private static List<string> Drops(GameObject prefab)
        {
            List<string> saida = new List<string>();
            CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
            if (drop == null || drop.m_drops == null) return saida;
            for (int i = 0; i < drop.m_drops.Count; i++)
            {
                CharacterDrop.Drop d = drop.m_drops[i];
                if (d == null || d.m_prefab == null) continue;
                string nome = PrefabNames.Get(d.m_prefab);
                if (!saida.Contains(nome)) saida.Add(nome);
            }
            return saida;
        }

        /// <summary>
        /// Builds the whole report in memory and writes it in one call. Any exception, including
        /// one from the file write, is logged and swallowed so the game carries on.
        /// </summary>
        private static void Salvar(Dictionary<string, Bicho> bichos, int entradas)
        {
            try
            {
                StringBuilder txt = new StringBuilder();
                txt.AppendLine("# RecipeGate - spawn list read from the game");
                txt.AppendLine("# generated at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                txt.AppendLine("# source: SpawnSystem.m_spawnLists (the same list traversed by UpdateSpawning)");
                txt.AppendLine("#");
                txt.AppendLine("# " + bichos.Count + " creatures in " + entradas + " spawn entries");
                txt.AppendLine();

                List<Bicho> ordenados = new List<Bicho>(bichos.Values);
                // Orders by lowest tier, then by name ignoring case. Creatures with no enabled
                // tier keep MenorTier 99, so they sort last.
                ordenados.Sort(delegate(Bicho a, Bicho b)
                {
                    return a.MenorTier != b.MenorTier ? a.MenorTier - b.MenorTier
                        : string.Compare(a.Prefab, b.Prefab, StringComparison.OrdinalIgnoreCase);
                });

                txt.AppendLine("## creatures in more than one tier (the lowest-tier rule may be misleading here)");
                txt.AppendLine();
                int multiplos = 0;
                for (int i = 0; i < ordenados.Count; i++)
                {
                    Bicho b = ordenados[i];
                    // A creature is listed here only when its enabled entries span two or more
                    // tiers, for example MenorTier 0 and MaiorTier 2.
                    if (b.MaiorTier <= b.MenorTier || b.MaiorTier < 0) continue;
                    multiplos++;
                    txt.AppendLine("    " + b.Prefab.PadRight(24) + Nomes[b.MenorTier] + " .. " + Nomes[b.MaiorTier]);
                    txt.AppendLine("        biomes: " + string.Join(", ", b.Biomas.ToArray()));
                    if (b.Chaves.Count > 0) txt.AppendLine("        requires key: " + string.Join(", ", b.Chaves.ToArray()));
                    if (b.Drops.Count > 0) txt.AppendLine("        drops: " + string.Join(", ", b.Drops.ToArray()));
                }
                if (multiplos == 0) txt.AppendLine("    (none)");

                txt.AppendLine();
                txt.AppendLine("## all creatures");
                txt.AppendLine();
                for (int i = 0; i < ordenados.Count; i++)
                {
                    Bicho b = ordenados[i];
                    // The 99 starting value is out of range for Nomes, so creatures with no
                    // enabled tier show a dash.
                    string tier = b.MenorTier < Nomes.Length ? Nomes[b.MenorTier] : "-";
                    txt.AppendLine("    " + b.Prefab.PadRight(24) + tier);
                    txt.AppendLine("        biomes: " + string.Join(", ", b.Biomas.ToArray()));
                    if (b.Chaves.Count > 0) txt.AppendLine("        requires key: " + string.Join(", ", b.Chaves.ToArray()));
                    if (b.Drops.Count > 0) txt.AppendLine("        drops: " + string.Join(", ", b.Drops.ToArray()));
                }

                string caminho = RecipeGatePlugin.CaminhoDeRelatorio("spawns.txt");
                File.WriteAllText(caminho, txt.ToString());
                RecipeGatePlugin.Log.LogInfo("spawn dump written to " + caminho + " (" + bichos.Count + " creatures, " + multiplos + " spanning tiers).");
            }
            catch (Exception ex)
            {
                RecipeGatePlugin.Log.LogError("could not write the dump: " + ex.Message);
            }
        }

        /// <summary>
        /// Per-creature accumulator. MenorTier starts at 99 and MaiorTier at -1, so the first
        /// enabled tier replaces both.
        /// </summary>
        private class Bicho
        {
            public string Prefab;
            public List<string> Biomas = new List<string>();
            public List<string> Chaves = new List<string>();
            public List<string> Drops = new List<string>();
            public int MenorTier = 99;
            public int MaiorTier = -1;
        }
    }

    /// <summary>Roda uma vez, quando o SpawnSystem termina de montar a lista.</summary>
    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    internal static class SpawnSystemAwakeDumpPatch
    {
        /// <summary>
        /// Harmony runs this after SpawnSystem.Awake has built m_spawnLists. The null check covers
        /// a config entry that is not yet bound, and the catch keeps a dump failure from
        /// propagating out of Awake.
        /// </summary>
        private static void Postfix(SpawnSystem __instance)
        {
            try
            {
                if (RecipeGatePlugin.DumpSpawn != null && RecipeGatePlugin.DumpSpawn.Value)
                    DumpSpawns.Escrever(__instance);
            }
            catch (Exception ex)
            {
                RecipeGatePlugin.Log.LogError("spawn dump failed: " + ex);
            }
        }
    }
}
