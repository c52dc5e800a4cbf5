/*
 * Keeps the item-to-tier map in Derivado, with Pronto marking it ready, and fills it from the
 * official catalog, from a checked text form, or from a framed cache file on disk that is tied to
 * a signature. The signature chains one 64-bit hash over the game version, loaded plugins, items,
 * prefabs, recipes, tools, locations, spawns, ignored locations and config files, and keeps a
 * checkpoint after each section so a change can be traced to the section where it started.
 * Scanners walk world data (vegetation, spawns, bosses, locations, dungeon rooms, fish) and prefab
 * component trees, turning each way of getting an item into a source with a tier. Collectors turn
 * benches, machines, plants, pieces and spawners into product-from-ingredients records. DosLocais
 * fills the theme table that DasSalas reads, and cache files are written through a temp file with
 * a .bak copy that the readers fall back to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace RecipeGate
{
    /// <summary>
    /// All state is static, so the map, the ignore snapshot, the theme table and the floor list are
    /// shared by every caller and last until Esquecer or a new load replaces them.
    /// </summary>
    static class Mapa
    {
        /// <summary>
        /// Byte limits handed to the cache codec: MaxMapaCache caps the uncompressed map text at 4
        /// MiB and MaxComprimidoCache caps the compressed payload at 240 KiB.
        /// </summary>
        const int MaxMapaCache = 4 * 1024 * 1024;
        const int MaxComprimidoCache = 240 * 1024;
        /// <summary>
        /// Caps the overrides text inside a server-state file; the reader and the writer both use
        /// MaxMapaCache plus this plus 1024 as the uncompressed limit, so the two sums must stay
        /// equal.
        /// </summary>
        const int MaxOverridesCache = 32 * 1024;
        /// <summary>
        /// Maps an item prefab name to its derived result; code here only replaces it as a whole
        /// (baseline, parsed text or cache read) or sets it to null, and never edits it in place.
        /// </summary>
        internal static Dictionary<string, Resultado> Derivado;
        /// <summary>
        /// DeTexto sets this on any successful parse, UsarBaseOficial sets it only when the size
        /// matches the catalog count, and failed cache reads clear it.
        /// </summary>
        internal static bool Pronto;

        /// <summary>
        /// The index in this array is the tier number, from Meadows at 0 to DeepNorth at 7;
        /// TierDoBioma returns the first index whose biome bit is set.
        /// </summary>
        static readonly Heightmap.Biome[] TierBiomes = new Heightmap.Biome[]
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        /// <summary>
        /// The last spawn system passed to Construir, kept so RefazerSePreciso can rebuild without
        /// being handed it again.
        /// </summary>
        static SpawnSystem _sistema;
        /// <summary>
        /// Signature label of the map now held; Construir sets it to a baseline label and Esquecer
        /// clears it.
        /// </summary>
        static string _assinaturaAtual;
        /// <summary>
        /// Checkpoints from the previous Assinatura call, which ConferirMarcos compares position by
        /// position with the new set.
        /// </summary>
        static List<string> _marcosAnteriores;
        /// <summary>
        /// Ignore-list snapshot taken after a successful cache load, or filled lazily by Ignorada;
        /// ListaMudou compares the current setting against it.
        /// </summary>
        static string[] _ignorar;
        /// <summary>
        /// Counts Pickable and PickableItem components that Varrer skipped because an object
        /// between them and the scanned root is inactive; nothing here resets it.
        /// </summary>
        internal static int Desativados;
        /// <summary>
        /// Gets one entry per Tenta call, such as "locations 12ms"; code here only appends to it.
        /// </summary>
        static readonly List<string> Tempos = new List<string>();

        /// <summary>
        /// Returns the index of the first listed biome present in the mask, or 0 when none is
        /// present, so the result is never negative. For Meadows|Plains the loop stops at i = 0,
        /// and a mask with none of these biomes falls through to 0.
        /// </summary>
        static int TierDoBioma(Heightmap.Biome mask)
        {
            for (int i = 0; i < TierBiomes.Length; i++)
                if ((mask & TierBiomes[i]) != 0) return i;
            return 0;
        }

        /// <summary>
        /// This name lookup is shared by every scanner; a null object yields null, which Junta
        /// skips.
        /// </summary>
        static string Nome(GameObject go)
        {
            return go == null ? null : PrefabNames.Get(go);
        }

        /// <summary>
        /// Rebuilds only when the map is not ready and Construir has run before; otherwise it does
        /// nothing.
        /// </summary>
        internal static void RefazerSePreciso()
        {
            if (!Pronto && _sistema != null) Construir(_sistema);
        }

        /// <summary>
        /// Drops the map, its readiness, the remembered spawn system, the signature and the ignore
        /// snapshot. The theme table, floor list, checkpoints, disabled counter and timings are
        /// left as they are.
        /// </summary>
        internal static void Esquecer()
        {
            Derivado = null;
            Pronto = false;
            _sistema = null;
            _assinaturaAtual = null;
            _ignorar = null;
        }

        /// <summary>
        /// Builds from the official baseline rather than from the scanners: it records the spawn
        /// system, loads the catalog map, labels it, logs its size and calls
        /// Network.PublishUpdatedMap.
        /// </summary>
        internal static void Construir(SpawnSystem sistema)
        {
            _sistema = sistema;
            UsarBaseOficial();
            // This label combines the plugin version and the catalog item count, not the chained
            // hash that Assinatura computes.
            _assinaturaAtual = "official-baseline-" + RecipeGatePlugin.VERSION + "-" + OfficialCatalog.ItemCount;
            RecipeGatePlugin.Log.LogInfo("official policy ready: " + Derivado.Count + " items.");
            Network.PublishUpdatedMap();
        }

        /// <summary>
        /// Loads the catalog map into Derivado and returns the same readiness flag that it stores
        /// in Pronto.
        /// </summary>
        internal static bool UsarBaseOficial()
        {
            Derivado = OfficialCatalog.CreateMap();
            // Ready only when the baseline holds exactly 851 entries. A baseline of any other size
            // leaves Pronto false even though Derivado is set.
            Pronto = Derivado != null && Derivado.Count == OfficialCatalog.ItemCount;
            return Pronto;
        }
        /// <summary>
        /// Maps a dungeon theme bit to the lowest tier of any location whose generator uses it.
        /// DosLocais fills it and DasSalas reads it, so DasSalas finds nothing unless DosLocais ran
        /// first; nothing here clears it.
        /// </summary>
        static readonly Dictionary<int, int> TierDoTema = new Dictionary<int, int>();
        /// <summary>
        /// Holds shop offers gated by a global key, which Varrer finds through PisoDeChave and
        /// keeps apart from the natural and chest lists that a scan returns; nothing here clears
        /// it.
        /// </summary>
        static readonly List<Fonte> Pisos = new List<Fonte>();

        /// <summary>
        /// Turns each enabled world vegetation entry into sources at its biome tier. The tool level
        /// and tool type needed to harvest the prefab, including its log and stub chains, go onto
        /// every source from that entry. Natural yields get the boolean false and container
        /// contents get true.
        /// </summary>
        static void DoChao(List<Fonte> fontes)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return;
            if (zs.m_vegetation == null) return;

            for (int i = 0; i < zs.m_vegetation.Count; i++)
            {
                ZoneSystem.ZoneVegetation v = zs.m_vegetation[i];
                if (v == null || !v.m_enable || v.m_prefab == null) continue;
                int tier = TierDoBioma(v.m_biome);
                if (tier < 0) continue;

                List<string> nat = new List<string>();
                List<string> cx  = new List<string>();
                // A null visited set makes Varrer start a fresh one, so each vegetation entry is
                // scanned on its own and an earlier entry cannot hide its items.
                Varrer(v.m_prefab, nat, cx, null, 0);
                int tipoFerramenta;
                int nivelFerramenta = NivelDeFerramenta(v.m_prefab, 0, out tipoFerramenta);
                string onde = Nome(v.m_prefab);

                for (int k = 0; k < nat.Count; k++)
                {
                    Fonte fonte = new Fonte(nat[k], tier, nivelFerramenta, "ground", onde, false);
                    fonte.TipoFerramenta = tipoFerramenta;
                    fontes.Add(fonte);
                }
                for (int k = 0; k < cx.Count; k++)
                {
                    Fonte fonte = new Fonte(cx[k], tier, nivelFerramenta, "ground", onde, true);
                    fonte.TipoFerramenta = tipoFerramenta;
                    fontes.Add(fonte);
                }
            }
        }

        /// <summary>
        /// Reads every enabled spawner in every spawn list and skips entries that are dev-disabled
        /// or have no prefab.
        /// </summary>
        static void DasCriaturas(List<Fonte> fontes, SpawnSystem sys)
        {
            if (sys == null || sys.m_spawnLists == null) return;
            for (int li = 0; li < sys.m_spawnLists.Count; li++)
            {
                SpawnSystemList lista = sys.m_spawnLists[li];
                if (lista == null || lista.m_spawners == null) continue;

                for (int i = 0; i < lista.m_spawners.Count; i++)
                {
                    SpawnSystem.SpawnData sd = lista.m_spawners[i];
                    if (sd == null || sd.m_prefab == null || !sd.m_enabled || sd.m_devDisabled) continue;

                    int tier = TierDoBioma(sd.m_biome);
                    if (tier < 0) continue;

                    // A required global key can raise the tier above the biome tier: a Meadows
                    // spawn (tier 0) gated on a key of tier 2 becomes tier 2. A lower key tier
                    // never lowers it.
                    int tierChave = MapaNucleo.TierDaChave(sd.m_requiredGlobalKey);
                    if (tierChave > tier) tier = tierChave;

                    List<string> nat = new List<string>();
                    List<string> cx  = new List<string>();
                    Varrer(sd.m_prefab, nat, cx, null, 0);
                    string onde = Nome(sd.m_prefab);

                    // Creature sources carry tool level 0 and keep the spawn's place name.
                    for (int k = 0; k < nat.Count; k++) fontes.Add(new Fonte(nat[k], tier, 0, "creature", onde, false));
                    for (int k = 0; k < cx.Count; k++) fontes.Add(new Fonte(cx[k], tier, 0, "creature", onde, true));
                }
            }
        }

        /// <summary>
        /// Sources boss drops at the tier of the key the boss sets on defeat, not at a biome tier.
        /// Bosses with no key, a key of tier 0 or below, or no drop list are skipped, and only the
        /// bosses that pass are counted in the log line.
        /// </summary>
        static void DosBosses(List<Fonte> fontes)
        {
            ZNetScene cena = ZNetScene.instance;
            if (cena == null || cena.m_prefabs == null) return;

            int bossesVistos = 0;
            for (int i = 0; i < cena.m_prefabs.Count; i++)
            {
                GameObject go = cena.m_prefabs[i];
                if (go == null) continue;
                Character personagem = go.GetComponent<Character>();
                if (personagem == null || !personagem.IsBoss()) continue;

                string chave = personagem.m_defeatSetGlobalKey;
                if (string.IsNullOrEmpty(chave)) continue;
                int tier = MapaNucleo.TierDaChave(chave);
                if (tier <= 0) continue;

                CharacterDrop drops = go.GetComponent<CharacterDrop>();
                if (drops == null || drops.m_drops == null) continue;

                bossesVistos++;
                // The place text joins the boss name and its defeat key, so reports show which key
                // set the tier.
                string onde = Nome(go) + " (" + chave + ")";
                for (int k = 0; k < drops.m_drops.Count; k++)
                {
                    CharacterDrop.Drop df = drops.m_drops[k];
                    if (df == null || df.m_prefab == null) continue;
                    // Boss drops use the seven-argument constructor with true, as PisoDeChave does
                    // for shop floors; the other sources in this file use the six-argument form.
                    fontes.Add(new Fonte(Nome(df.m_prefab), tier, 0, "boss", onde, false, true));
                }
            }
            if (bossesVistos > 0)
                RecipeGatePlugin.Detalhe(bossesVistos + " bosses read from defeat keys.");
        }

        /// <summary>
        /// Scans each enabled location that has a positive quantity and whose prefab name does not
        /// start with an ignored prefix. The asset is loaded on demand and released afterwards only
        /// if this method loaded it, so assets that were already in memory stay loaded.
        /// </summary>
        static void DosLocais(List<Fonte> fontes)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return;
            if (zs.m_locations == null) return;

            for (int i = 0; i < zs.m_locations.Count; i++)
            {
                ZoneSystem.ZoneLocation loc = zs.m_locations[i];
                if (loc == null || !loc.m_enable || loc.m_quantity <= 0) continue;
                if (Ignorada(loc.m_prefabName)) continue;

                int tier = TierDoBioma(loc.m_biome);
                if (tier < 0) continue;

                List<string> nat = new List<string>();
                List<string> cx  = new List<string>();
                bool aberto = false;
                try
                {
                    if (!loc.m_prefab.IsLoaded) { loc.m_prefab.Load(); aberto = true; }
                    GameObject raiz = loc.m_prefab.Asset;
                    if (raiz != null)
                    {
                        Varrer(raiz, nat, cx, null, 0);

                        Location dados = raiz.GetComponent<Location>();
                        // The interior prefab is a separate object, so it is scanned as a second
                        // root that shares the same result lists.
                        if (dados != null && dados.m_interiorPrefab != null)
                            Varrer(dados.m_interiorPrefab, nat, cx, null, 0);

                        DungeonGenerator[] gers = raiz.GetComponentsInChildren<DungeonGenerator>(true);
                        for (int d = 0; d < gers.Length; d++)
                        {
                            // Every set bit of the generator's theme mask is stored with the
                            // lowest tier seen for it. If one location using a bit is tier 1 and
                            // another is tier 4, the entry ends at 1, whichever is read first.
                            int temas = (int)gers[d].m_themes;
                            for (int bit = 0; bit < 32; bit++)
                            {
                                int mascara = 1 << bit;
                                if ((temas & mascara) == 0) continue;
                                int atual;
                                if (!TierDoTema.TryGetValue(mascara, out atual) || atual > tier)
                                    TierDoTema[mascara] = tier;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A location that fails to load or scan is logged at debug level and still
                    // reaches the loops below, which add whatever was collected before the
                    // failure.
                    RecipeGatePlugin.Log.LogDebug(loc.m_prefabName + ": " + e.Message);
                }
                finally
                {
                    // Errors from Release are swallowed so that one bad asset does not stop the
                    // remaining locations.
                    if (aberto) { try { loc.m_prefab.Release(); } catch { } }
                }

                for (int k = 0; k < nat.Count; k++) fontes.Add(new Fonte(nat[k], tier, 0, "location", loc.m_prefabName, false));
                for (int k = 0; k < cx.Count; k++)  fontes.Add(new Fonte(cx[k], tier, 0, "location", loc.m_prefabName, true));
            }
        }

        /// <summary>
        /// Sources enabled dungeon rooms at the tier that DosLocais recorded for their theme, and
        /// returns early when no theme was recorded.
        /// </summary>
        static void DasSalas(List<Fonte> fontes)
        {
            DungeonDB db = DungeonDB.instance;
            if (db == null || db.m_roomLists == null) return;
            if (TierDoTema.Count == 0) return;

            int lidas = 0;
            for (int li = 0; li < db.m_roomLists.Count; li++)
            {
                GameObject objLista = db.m_roomLists[li];
                if (objLista == null) continue;
                RoomList lista = objLista.GetComponent<RoomList>();
                if (lista == null || lista.m_rooms == null) continue;

                for (int si = 0; si < lista.m_rooms.Count; si++)
                {
                    DungeonDB.RoomData sala = lista.m_rooms[si];
                    if (sala == null || !sala.m_enabled) continue;

                    int tier;
                    // The lookup uses the room's whole theme value, so a room matches only when
                    // that value equals one recorded bit.
                    if (!TierDoTema.TryGetValue((int)sala.m_theme, out tier)) continue;

                    List<string> nat = new List<string>();
                    List<string> cx  = new List<string>();
                    bool aberto = false;
                    try
                    {
                        if (!sala.m_prefab.IsLoaded) { sala.m_prefab.Load(); aberto = true; }
                        GameObject raiz = sala.m_prefab.Asset;
                        // This continue still runs the finally block, so a loaded asset is
                        // released even when it has no root object; the room is then not counted.
                        if (raiz == null) continue;
                        Varrer(raiz, nat, cx, null, 0);
                        lidas++;
                    }
                    catch (Exception e)
                    {
                        RecipeGatePlugin.Log.LogDebug("room: " + e.Message);
                    }
                    finally
                    {
                        if (aberto) { try { sala.m_prefab.Release(); } catch { } }
                    }

                    string onde = "room " + sala.m_theme;
                    for (int k = 0; k < nat.Count; k++) fontes.Add(new Fonte(nat[k], tier, 0, "room", onde, false));
                    for (int k = 0; k < cx.Count; k++)  fontes.Add(new Fonte(cx[k], tier, 0, "room", onde, true));
                }
            }
            RecipeGatePlugin.Detalhe(lidas + " dungeon rooms read across " + TierDoTema.Count + " themes.");
        }
        /// <summary>
        /// Splits the ignore setting on commas, trims each part and drops empty ones; a null
        /// setting gives an empty array. " Crypt , ,Troll" yields ["Crypt", "Troll"] in that order,
        /// and ListaMudou compares in order.
        /// </summary>
        internal static string[] ListaDeIgnorados()
        {
            List<string> lista = new List<string>();
            string[] campos = (RecipeGatePlugin.IgnorarLocais.Value ?? "").Split(',');
            for (int i = 0; i < campos.Length; i++)
            {
                string s = campos[i].Trim();
                if (s.Length > 0) lista.Add(s);
            }
            return lista.ToArray();
        }

        /// <summary>
        /// Writes one line per item: name, tier, origin and place separated by tabs and ending in a
        /// newline, with a null origin or place written as empty. Lines come in the dictionary's
        /// enumeration order, and 48 characters per entry is only the builder's starting capacity.
        /// </summary>
        internal static string EmTexto()
        {
            if (Derivado == null) return "";
            StringBuilder sb = new StringBuilder(Derivado.Count * 48);
            foreach (KeyValuePair<string, Resultado> kv in Derivado)
                sb.Append(kv.Key).Append('\t').Append(kv.Value.Tier)
                  .Append('\t').Append(kv.Value.Origem ?? "")
                  .Append('\t').Append(kv.Value.Onde ?? "").Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Path of the local map cache, as opposed to the per-server files built below.
        /// </summary>
        static string CaminhoDoCache()
        {
            return Path.Combine(RecipeGatePlugin.DiretorioDoCache(), "map-v2.cache");
        }

        /// <summary>
        /// Builds the per-server path only for keys of 1 to 64 lowercase hex digits; any other key,
        /// uppercase hex included, returns null and callers then skip reading or writing. This
        /// keeps separators and dots out of the file name.
        /// </summary>
        static string CaminhoDoCacheDoServidor(string chaveServidor)
        {
            if (string.IsNullOrEmpty(chaveServidor) || chaveServidor.Length > 64)
                return null;
            for (int i = 0; i < chaveServidor.Length; i++)
            {
                char c = chaveServidor[i];
                bool hexa = c >= '0' && c <= '9' || c >= 'a' && c <= 'f';
                if (!hexa) return null;
            }
            return Path.Combine(RecipeGatePlugin.DiretorioDoCache(), "server-" + chaveServidor + "-v1.cache");
        }

        /// <summary>
        /// This one-argument form passes -1 as the expected count.
        /// </summary>
        internal static bool DeTexto(string texto)
        {
            return DeTexto(texto, -1);
        }

        /// <summary>
        /// MapaWireNucleo.TentarLer parses and checks the text. Derivado and Pronto change only
        /// when it succeeds, so a failed parse leaves the previous map in place.
        /// </summary>
        internal static bool DeTexto(string texto, int contagemEsperada)
        {
            Dictionary<string, Resultado> validado;
            if (!MapaWireNucleo.TentarLer(texto, contagemEsperada, out validado)) return false;
            Derivado = validado;
            Pronto = true;
            return true;
        }

        /// <summary>
        /// Hashes everything that can change the derived map into one 64-bit value, using the
        /// XOR-then-multiply step of 64-bit FNV-1a over UTF-16 code units. The hash is chained, so
        /// each checkpoint added to marcos covers its own section and every section before it. Null
        /// entries are skipped, and list counts are mixed in ahead of the names.
        /// </summary>
        static string Assinatura(SpawnSystem sistema)
        {
            ulong h = 14695981039346656037UL;
            List<string> marcos = new List<string>();
            h = Mistura(h, VersaoDoJogo());
            h = Mistura(h, "1.0.5");
            // The module version id ties the signature to this exact assembly; if reading it
            // throws, the step is skipped.
            try { h = Mistura(h, typeof(Mapa).Module.ModuleVersionId.ToString()); } catch { }

            // Each plugin is written as key@version, with "?" when its metadata is missing, and
            // the list is sorted case-insensitively so load order does not change the hash.
            List<string> pluginsOrdenados = new List<string>();
            foreach (KeyValuePair<string, PluginInfo> info in Chainloader.PluginInfos)
                pluginsOrdenados.Add(info.Key + "@" + (info.Value != null && info.Value.Metadata != null ? info.Value.Metadata.Version.ToString() : "?"));
            pluginsOrdenados.Sort(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pluginsOrdenados.Count; i++) h = Mistura(h, pluginsOrdenados[i]);
            marcos.Add("mods:" + h.ToString("x16"));

            ObjectDB odb = ObjectDB.instance;
            if (odb != null && odb.m_items != null)
            {
                h = Mistura(h, "items" + odb.m_items.Count);
                for (int i = 0; i < odb.m_items.Count; i++) if (odb.m_items[i] != null) h = Mistura(h, odb.m_items[i].name);
            }
            marcos.Add("items:" + h.ToString("x16"));

            ZNetScene cena = ZNetScene.instance;
            if (cena != null && cena.m_prefabs != null)
            {
                h = Mistura(h, "prefabs" + cena.m_prefabs.Count);
                for (int i = 0; i < cena.m_prefabs.Count; i++) if (cena.m_prefabs[i] != null) h = Mistura(h, cena.m_prefabs[i].name);
            }
            marcos.Add("prefabs:" + h.ToString("x16"));

            if (odb != null && odb.m_recipes != null)
            {
                h = Mistura(h, "recipes" + odb.m_recipes.Count);
                for (int i = 0; i < odb.m_recipes.Count; i++)
                {
                    Recipe r = odb.m_recipes[i];
                    if (r == null || r.m_item == null) continue;
                    // Each recipe adds its product, enabled flag, minimum station level, any-one
                    // flag and station name, then its ingredient names. A change to any of these
                    // moves the recipes checkpoint and every later one.
                    h = Mistura(h, r.m_item.name + "|" + r.m_enabled + "|" + r.m_minStationLevel + "|" + r.m_requireOnlyOneIngredient + "|" + (r.m_craftingStation == null ? "" : r.m_craftingStation.name));
                    if (r.m_resources == null) continue;
                    for (int k = 0; k < r.m_resources.Length; k++)
                    {
                        Piece.Requirement q = r.m_resources[k];
                        if (q != null && q.m_resItem != null) h = Mistura(h, q.m_resItem.name);
                    }
                }
            }
            marcos.Add("recipes:" + h.ToString("x16"));

            if (odb != null && odb.m_items != null)
            {
                for (int i = 0; i < odb.m_items.Count; i++)
                {
                    GameObject go = odb.m_items[i];
                    if (go == null) continue;
                    ItemDrop di = go.GetComponent<ItemDrop>();
                    if (di == null || di.m_itemData == null || di.m_itemData.m_shared == null) continue;
                    // Only items with a positive tool tier are mixed in, each as its name and its
                    // tier.
                    if (di.m_itemData.m_shared.m_toolTier <= 0) continue;
                    h = Mistura(h, "tool:" + go.name + ":" + di.m_itemData.m_shared.m_toolTier);
                }
            }
            marcos.Add("tools:" + h.ToString("x16"));

            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null && zs.m_locations != null)
            {
                h = Mistura(h, "locations" + zs.m_locations.Count);
                for (int i = 0; i < zs.m_locations.Count; i++)
                {
                    ZoneSystem.ZoneLocation loc = zs.m_locations[i];
                    if (loc == null) continue;
                    h = Mistura(h, loc.m_prefabName + "|" + loc.m_quantity + "|" + (int)loc.m_biome + "|" + loc.m_enable);
                }
            }
            marcos.Add("locations:" + h.ToString("x16"));

            if (sistema != null && sistema.m_spawnLists != null)
            {
                for (int i = 0; i < sistema.m_spawnLists.Count; i++)
                {
                    SpawnSystemList lista = sistema.m_spawnLists[i];
                    if (lista == null || lista.m_spawners == null) continue;
                    for (int k = 0; k < lista.m_spawners.Count; k++)
                    {
                        SpawnSystem.SpawnData sd = lista.m_spawners[k];
                        if (sd == null || sd.m_prefab == null) continue;
                        h = Mistura(h, sd.m_prefab.name + "|" + (int)sd.m_biome + "|" + sd.m_enabled + "|" + sd.m_requiredGlobalKey);
                    }
                }
            }
            marcos.Add("spawns:" + h.ToString("x16"));

            // Ignored-location entries are mixed in config order, so reordering the setting also
            // changes the signature.
            string[] ign = ListaDeIgnorados();
            for (int i = 0; i < ign.Length; i++) h = Mistura(h, "ign:" + ign[i]);
            marcos.Add("ignored:" + h.ToString("x16"));

            h = MisturaConfiguracoes(h);
            marcos.Add("configs:" + h.ToString("x16"));

            ConferirMarcos(marcos);
            return h.ToString("x16");
        }

        /// <summary>
        /// Swaps in the new checkpoints and, when an earlier set exists, collects the name before
        /// the colon of each checkpoint that differs at the same position. Because the hash is
        /// chained, the first name is where the change began and the rest follow from it: a new
        /// item alone yields items, prefabs, recipes, tools, locations, spawns, ignored and
        /// configs.
        /// </summary>
        static void ConferirMarcos(List<string> marcos)
        {
            List<string> anteriores = _marcosAnteriores;
            _marcosAnteriores = marcos;
            if (anteriores == null) return;

            List<string> trocaram = new List<string>();
            // Only positions present in both lists are compared.
            for (int i = 0; i < marcos.Count && i < anteriores.Count; i++)
            {
                if (marcos[i] == anteriores[i]) continue;
                string nome = marcos[i].Substring(0, marcos[i].IndexOf(':'));
                trocaram.Add(nome);
            }
            if (trocaram.Count == 0) return;
            RecipeGatePlugin.Detalhe("signature changed starting at '" + trocaram[0] + "' (propagated: "
                + string.Join(", ", trocaram.ToArray()) + ").");
        }

        /// <summary>
        /// Mixes in the relative path, with forward slashes, and the byte length of every .cfg,
        /// .yml and .yaml file under the BepInEx config folder, sorted case-insensitively so
        /// enumeration order does not matter. Contents and times are not read. If listing or
        /// reading fails, it logs a warning and returns the hash built so far.
        /// </summary>
        static ulong MisturaConfiguracoes(ulong h)
        {
            try
            {
                string[] arquivos = Directory.GetFiles(Paths.ConfigPath, "*", SearchOption.AllDirectories);
                Array.Sort(arquivos, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < arquivos.Length; i++)
                {
                    string ext = Path.GetExtension(arquivos[i]);
                    if (!ext.Equals(".cfg", StringComparison.OrdinalIgnoreCase)
                        && !ext.Equals(".yml", StringComparison.OrdinalIgnoreCase)
                        && !ext.Equals(".yaml", StringComparison.OrdinalIgnoreCase))
                        continue;

                    FileInfo arq = new FileInfo(arquivos[i]);
                    // Files from GetFiles under ConfigPath start with that path, so cutting it off
                    // leaves the relative part: a file at config/sub/a.cfg is mixed as
                    // "cfg:sub/a.cfg".
                    string relativo = arquivos[i].Substring(Paths.ConfigPath.Length)
                        .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    h = Mistura(h, "cfg:" + relativo.Replace(Path.DirectorySeparatorChar, '/'));
                    h = Mistura(h, arq.Length.ToString());
                }
            }
            catch (Exception e)
            {
                RecipeGatePlugin.Log.LogWarning(
                    "could not check config timestamps; the cache may remain conservative (" + e.Message + ").");
            }
            return h;
        }

        /// <summary>
        /// Uses reflection to find the game's Version type and its static GetVersionString by name.
        /// It returns "?" when either is absent, when the call returns null, or when anything
        /// throws.
        /// </summary>
        static string VersaoDoJogo()
        {
            try
            {
                Type t = AccessTools.TypeByName("Version");
                if (t == null) return "?";
                MethodInfo m = AccessTools.Method(t, "GetVersionString");
                if (m == null) return "?";
                object v = m.Invoke(null, null);
                return v == null ? "?" : v.ToString();
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Null text is mixed as empty and leaves h unchanged; the multiply wraps modulo 2^64 under
        /// C#'s default unchecked context.
        /// </summary>
        static ulong Mistura(ulong h, string texto)
        {
            if (texto == null) texto = "";
            for (int i = 0; i < texto.Length; i++) { h ^= texto[i]; h *= 1099511628211UL; }
            return h;
        }

        /// <summary>
        /// Reports whether the ignore setting differs from the snapshot: a different count, or any
        /// position whose entries differ when case is ignored. Reordering counts as a change. It
        /// returns false when no map is ready or no snapshot exists.
        /// </summary>
        internal static bool ListaMudou()
        {
            if (!Pronto || _ignorar == null) return false;
            string[] novo = ListaDeIgnorados();
            if (novo.Length != _ignorar.Length) return true;
            for (int i = 0; i < novo.Length; i++)
                if (!string.Equals(novo[i], _ignorar[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Tries the primary cache and then its .bak copy, and logs a line when only the copy was
        /// usable.
        /// </summary>
        static bool LerDoCache(string assinatura)
        {
            string primario = CaminhoDoCache();
            if (LerArquivoDoCache(primario, assinatura)) return true;
            string backup = primario + ".bak";
            if (!LerArquivoDoCache(backup, assinatura)) return false;
            RecipeGatePlugin.Detalhe("invalid primary cache; recovery copy accepted.");
            return true;
        }

        /// <summary>
        /// A file counts only when its frame checks pass and the parsed map has exactly the entry
        /// count stored in the frame. On a mismatch the map and readiness are cleared instead of
        /// kept from before. The ignore snapshot is taken only on success, and exceptions are
        /// logged and treated as a miss.
        /// </summary>
        static bool LerArquivoDoCache(string caminho, string assinatura)
        {
            try
            {
                int contagem;
                byte[] bruto;
                if (!LerArquivoBruto(caminho, assinatura, MaxMapaCache, out contagem, out bruto)) return false;
                if (!DeTexto(Encoding.UTF8.GetString(bruto), contagem) || Derivado == null || Derivado.Count != contagem)
                {
                    Derivado = null;
                    Pronto = false;
                    return false;
                }
                _ignorar = ListaDeIgnorados();
                return true;
            }
            catch (Exception e)
            {
                RecipeGatePlugin.Detalhe("cache ignored: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Rejects a missing path, an empty file or one larger than CacheNucleo.MaxArquivo before
        /// reading it whole. It then hands the bytes to CacheNucleo.TentarLer with the plugin
        /// version, the expected signature and both size limits; contagem and bruto come only from
        /// that call.
        /// </summary>
        static bool LerArquivoBruto(string caminho, string assinatura, int maxBruto,
            out int contagem, out byte[] bruto)
        {
            contagem = 0;
            bruto = null;
            if (string.IsNullOrEmpty(caminho)) return false;
            FileInfo info = new FileInfo(caminho);
            if (!info.Exists || info.Length <= 0 || info.Length > CacheNucleo.MaxArquivo) return false;
            return CacheNucleo.TentarLer(File.ReadAllBytes(caminho), RecipeGatePlugin.VERSION, assinatura,
                maxBruto, MaxComprimidoCache, out contagem, out bruto);
        }

        /// <summary>
        /// Restores the last map and state saved for a server key, trying the main file and then
        /// its .bak. The signature is "server:" plus the key, as in GravarMapaDoServidor. ligado
        /// defaults to true and overrides to empty, and they stay so unless a candidate passes
        /// every check.
        /// </summary>
        internal static bool CarregarUltimoMapaDoServidor(string chaveServidor, out bool ligado, out string overrides)
        {
            ligado = true;
            overrides = "";
            string caminho = CaminhoDoCacheDoServidor(chaveServidor);
            if (caminho == null) return false;
            string assinatura = "server:" + chaveServidor;
            string[] candidatos = new string[] { caminho, caminho + ".bak" };
            for (int i = 0; i < candidatos.Length; i++)
            {
                try
                {
                    int contagem;
                    byte[] bruto;
                    // This raw limit equals the one GravarMapaDoServidor writes with, so a frame
                    // the writer accepted is not rejected here for size.
                    if (!LerArquivoBruto(candidatos[i], assinatura, MaxMapaCache + MaxOverridesCache + 1024,
                            out contagem, out bruto))
                        continue;
                    bool ligadoPublicado;
                    string overridesPublicados;
                    string textoMapa;
                    if (!EstadoCacheNucleo.TentarLer(bruto, MaxOverridesCache,
                            out ligadoPublicado, out overridesPublicados, out textoMapa))
                        continue;
                    // A parse that succeeds but disagrees with the stored count moves on to the
                    // backup.
                    if (!DeTexto(textoMapa, contagem) || Derivado == null || Derivado.Count != contagem)
                        continue;

                    ligado = ligadoPublicado;
                    overrides = overridesPublicados;
                    _ignorar = ListaDeIgnorados();
                    return true;
                }
                catch (Exception e)
                {
                    RecipeGatePlugin.Detalhe("previous server state ignored: " + e.Message);
                }
            }
            // Once both candidates fail, the map is cleared, including one that a parse may have
            // set before failing the count check.
            Derivado = null;
            Pronto = false;
            return false;
        }

        /// <summary>
        /// Saves the current map together with the server's enabled flag and overrides, packed by
        /// EstadoCacheNucleo.Montar, under the path for that server key. It does nothing for an
        /// invalid key or an empty map.
        /// </summary>
        internal static void GravarMapaDoServidor(string chaveServidor, bool ligado, string overrides)
        {
            string caminho = CaminhoDoCacheDoServidor(chaveServidor);
            if (caminho == null || Derivado == null || Derivado.Count == 0) return;
            byte[] estado = EstadoCacheNucleo.Montar(ligado, overrides, EmTexto());
            GravarArquivoCache(caminho, "server:" + chaveServidor, Derivado.Count,
                estado, MaxMapaCache + MaxOverridesCache + 1024);
        }

        /// <summary>
        /// Writes the map text to the local cache under the given signature; a null or empty map is
        /// never written, so an older cache file is kept.
        /// </summary>
        static void GravarCache(string assinatura)
        {
            if (Derivado == null || Derivado.Count == 0) return;
            GravarArquivoCache(CaminhoDoCache(), assinatura, Derivado.Count,
                Encoding.UTF8.GetBytes(EmTexto()), MaxMapaCache);
        }

        /// <summary>
        /// Builds the frame, writes it to a uniquely named temp file (process id plus a GUID,
        /// opened with CreateNew), flushes it and then swaps it in. When the target exists,
        /// File.Replace moves the old file to .bak; if that is unsupported or fails with an IO
        /// error, the same steps are done by copying, which leaves the temp file for the finally
        /// block to delete. Any failure is logged as a warning.
        /// </summary>
        static void GravarArquivoCache(string caminho, string assinatura, int contagem,
            byte[] bruto, int maxBruto)
        {
            string temporario = null;
            try
            {
                if (contagem > 0 && bruto != null && bruto.Length > 0)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(caminho));
                    byte[] frame = CacheNucleo.Montar(RecipeGatePlugin.VERSION, assinatura, contagem,
                        bruto, maxBruto, MaxComprimidoCache);
                    string backup = caminho + ".bak";
                    temporario = caminho + ".tmp-" + Process.GetCurrentProcess().Id + "-"
                        + Guid.NewGuid().ToString("N");
                    using (FileStream stream = new FileStream(temporario, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(frame, 0, frame.Length);
                        // Flush(true) also pushes the operating system's buffers to disk before
                        // the swap.
                        stream.Flush(true);
                    }
                    if (File.Exists(caminho))
                    {
                        try { File.Replace(temporario, caminho, backup, true); temporario = null; }
                        catch (PlatformNotSupportedException) { File.Copy(caminho, backup, true); File.Copy(temporario, caminho, true); }
                        catch (IOException) { File.Copy(caminho, backup, true); File.Copy(temporario, caminho, true); }
                    }
                    else
                    {
                        // With no existing target, the temp file is simply moved into place and no
                        // .bak is made.
                        File.Move(temporario, caminho);
                        temporario = null;
                    }
                }
            }
            catch (Exception e)
            {
                RecipeGatePlugin.Log.LogWarning("cache not written: " + e.Message);
            }
            finally
            {
                // The temp path is still set here only when the swap did not use it up: after the
                // copy fallback or after an exception.
                if (!string.IsNullOrEmpty(temporario) && File.Exists(temporario))
                {
                    try { File.Delete(temporario); } catch { }
                }
            }
        }

        /// <summary>
        /// Runs a step, logs any exception as a warning instead of throwing, and records the
        /// elapsed real time in Tempos either way: 0.0123 s is stored as "&lt;name&gt; 12ms".
        /// </summary>
        static void Tenta(string oQue, Action acao)
        {
            float t0 = Time.realtimeSinceStartup;
            try { acao(); }
            catch (Exception e) { RecipeGatePlugin.Log.LogWarning(oQue + ": " + e.Message); }
            Tempos.Add(oQue + " " + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + "ms");
        }

        /// <summary>
        /// Matches prefixes against the ignore list, ignoring case, and loads the list on first
        /// use. With "Crypt" ignored, both "Crypt2" and "crypt4" are skipped. A null or empty name
        /// is never ignored.
        /// </summary>
        static bool Ignorada(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return false;
            if (_ignorar == null) _ignorar = ListaDeIgnorados();
            for (int i = 0; i < _ignorar.Length; i++)
                if (nome.StartsWith(_ignorar[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Records an item that is sold only after a global key into Pisos, at that key's tier,
        /// instead of into the scan's result lists.
        /// </summary>
        static void PisoDeChave(string item, int tier, string onde)
        {
            Pisos.Add(new Fonte(item, tier, 0, "shop", onde, false, true));
        }

        /// <summary>
        /// Walks from the component up to the root and treats the component as off if any object on
        /// that path below the root has activeSelf false. The root and the objects above it do not
        /// count, since prefab roots are often kept inactive.
        /// </summary>
        static bool EstaAtivo(Component c, GameObject raiz)
        {
            if (c == null) return false;
            for (Transform t = c.transform; t != null; t = t.parent)
            {
                if (raiz != null && t.gameObject == raiz) break;
                if (!t.gameObject.activeSelf) return false;
            }
            return true;
        }

        /// <summary>
        /// Collects the item names a prefab can yield. natural gets things gathered, mined,
        /// chopped, dropped, bought or produced, and bau gets container default contents. It
        /// follows chains into logs, stubs, spawned creatures, nests, wisps, trigger spawns and
        /// leftovers of destroyed objects. _mecanismo labels the current section for Junta, which
        /// matters only while QuemProduz has set _como.
        /// </summary>
        static void Varrer(GameObject raiz, List<string> natural, List<string> bau, HashSet<int> vistos, int nivel)
        {
            // A top call at nivel 0 reaches four levels, 0 to 3; a prefab first met at nivel 4 is
            // not scanned.
            if (raiz == null || nivel > 3) return;
            if (vistos == null) vistos = new HashSet<int>();
            // The visited set is shared down the recursion and keyed by instance id, so each
            // object is scanned once per top call even when several paths reach it.
            if (!vistos.Add(raiz.GetInstanceID())) return;

            Pickable[] cs = raiz.GetComponentsInChildren<Pickable>(true);
            for (int i = 0; i < cs.Length; i++)
            {
                // Only these two pickup kinds check EstaAtivo; the other sections also take
                // components under inactive children.
                if (!EstaAtivo(cs[i], raiz)) { Desativados++; continue; }
                _mecanismo = "Pickable";
                Junta(natural, cs[i].m_itemPrefab);
                DaTabela(natural, cs[i].m_extraDrops);
            }

            PickableItem[] pis = raiz.GetComponentsInChildren<PickableItem>(true);
            for (int i = 0; i < pis.Length; i++)
            {
                if (!EstaAtivo(pis[i], raiz)) { Desativados++; continue; }
                _mecanismo = "PickableItem";
                if (pis[i].m_itemPrefab != null) Junta(natural, pis[i].m_itemPrefab.gameObject);
                if (pis[i].m_randomItemPrefabs != null)
                    for (int k = 0; k < pis[i].m_randomItemPrefabs.Length; k++)
                    {
                        PickableItem.RandomItem r = pis[i].m_randomItemPrefabs[k];
                        if (r.m_itemPrefab != null) Junta(natural, r.m_itemPrefab.gameObject);
                    }
            }

            _mecanismo = "MineRock5 (mineable)";
            MineRock5[] r5 = raiz.GetComponentsInChildren<MineRock5>(true);
            for (int i = 0; i < r5.Length; i++) DaTabela(natural, r5[i].m_dropItems);

            _mecanismo = "MineRock (mineable)";
            MineRock[] r0 = raiz.GetComponentsInChildren<MineRock>(true);
            for (int i = 0; i < r0.Length; i++) DaTabela(natural, r0[i].m_dropItems);

            _mecanismo = "TreeBase (tree)";
            TreeBase[] tbs = raiz.GetComponentsInChildren<TreeBase>(true);
            for (int i = 0; i < tbs.Length; i++)
            {
                DaTabela(natural, tbs[i].m_dropWhenDestroyed);
                // The label is saved and restored around the recursion, which overwrites
                // _mecanismo with its own section labels, so the next section at this level starts
                // from this level's label.
                string antes = _mecanismo;
                _mecanismo = "chain: tree becomes log " + Nome(tbs[i].m_logPrefab);
                Varrer(tbs[i].m_logPrefab, natural, bau, vistos, nivel + 1);
                Varrer(tbs[i].m_stubPrefab, natural, bau, vistos, nivel + 1);
                _mecanismo = antes;
            }

            _mecanismo = "TreeLog (log)";
            TreeLog[] lgs = raiz.GetComponentsInChildren<TreeLog>(true);
            for (int i = 0; i < lgs.Length; i++)
            {
                DaTabela(natural, lgs[i].m_dropWhenDestroyed);
                string antes = _mecanismo;
                _mecanismo = "chain: log breaks into " + Nome(lgs[i].m_subLogPrefab);
                Varrer(lgs[i].m_subLogPrefab, natural, bau, vistos, nivel + 1);
                _mecanismo = antes;
            }

            _mecanismo = "DropOnDestroyed";
            DropOnDestroyed[] dod = raiz.GetComponentsInChildren<DropOnDestroyed>(true);
            for (int i = 0; i < dod.Length; i++) DaTabela(natural, dod[i].m_dropWhenDestroyed);

            _mecanismo = "CharacterDrop (drops on death)";
            CharacterDrop[] chd = raiz.GetComponentsInChildren<CharacterDrop>(true);
            for (int i = 0; i < chd.Length; i++)
            {
                if (chd[i].m_drops == null) continue;
                for (int k = 0; k < chd[i].m_drops.Count; k++)
                {
                    CharacterDrop.Drop d = chd[i].m_drops[k];
                    if (d != null) Junta(natural, d.m_prefab);
                }
            }

            _mecanismo = "Container (chest)";
            Container[] cont = raiz.GetComponentsInChildren<Container>(true);
            // Container contents go to bau, the only section that writes there; recursive calls
            // pass bau along, so nested containers land there too.
            for (int i = 0; i < cont.Length; i++) DaTabela(bau, cont[i].m_defaultItems);

            _mecanismo = "CreatureSpawner";
            CreatureSpawner[] cspn = raiz.GetComponentsInChildren<CreatureSpawner>(true);
            // Spawned creatures are scanned as prefabs in their own right, so their CharacterDrop
            // entries count as natural yields of this root.
            for (int i = 0; i < cspn.Length; i++) Varrer(cspn[i].m_creaturePrefab, natural, bau, vistos, nivel + 1);

            _mecanismo = "SpawnArea (nest)";
            SpawnArea[] sar = raiz.GetComponentsInChildren<SpawnArea>(true);
            for (int i = 0; i < sar.Length; i++)
            {
                if (sar[i].m_prefabs == null) continue;
                for (int k = 0; k < sar[i].m_prefabs.Count; k++)
                {
                    SpawnArea.SpawnData sd = sar[i].m_prefabs[k];
                    if (sd != null) Varrer(sd.m_prefab, natural, bau, vistos, nivel + 1);
                }
            }

            _mecanismo = "WispSpawner";
            WispSpawner[] wsp = raiz.GetComponentsInChildren<WispSpawner>(true);
            for (int i = 0; i < wsp.Length; i++) Varrer(wsp[i].m_wispPrefab, natural, bau, vistos, nivel + 1);

            _mecanismo = "TriggerSpawner";
            TriggerSpawner[] tsp = raiz.GetComponentsInChildren<TriggerSpawner>(true);
            for (int i = 0; i < tsp.Length; i++)
            {
                if (tsp[i].m_creaturePrefabs == null) continue;
                for (int k = 0; k < tsp[i].m_creaturePrefabs.Length; k++) Varrer(tsp[i].m_creaturePrefabs[k], natural, bau, vistos, nivel + 1);
            }

            _mecanismo = "Trader (shop)";
            Trader[] trs = raiz.GetComponentsInChildren<Trader>(true);
            for (int i = 0; i < trs.Length; i++)
            {
                if (trs[i].m_items == null) continue;
                for (int k = 0; k < trs[i].m_items.Count; k++)
                {
                    Trader.TradeItem t = trs[i].m_items[k];
                    if (t == null || t.m_prefab == null) continue;
                    string nome = Nome(t.m_prefab.gameObject);
                    if (string.IsNullOrEmpty(nome)) continue;

                    // An offer gated by a key of tier above 0 becomes a floor entry in Pisos;
                    // other offers count as natural yields of this root.
                    int tierChave = MapaNucleo.TierDaChave(t.m_requiredGlobalKey);
                    if (tierChave > 0) PisoDeChave(nome, tierChave, "shop: " + Nome(raiz));
                    else Junta(natural, t.m_prefab.gameObject);
                }
            }

            _mecanismo = "Beehive";
            Beehive[] bh = raiz.GetComponentsInChildren<Beehive>(true);
            for (int i = 0; i < bh.Length; i++)
                if (bh[i].m_honeyItem != null) Junta(natural, bh[i].m_honeyItem.gameObject);

            _mecanismo = "SapCollector";
            SapCollector[] sc = raiz.GetComponentsInChildren<SapCollector>(true);
            for (int i = 0; i < sc.Length; i++)
                if (sc[i].m_spawnItem != null) Junta(natural, sc[i].m_spawnItem.gameObject);

            // Destructibles add nothing directly; only the prefab each spawns when destroyed is
            // scanned.
            Destructible[] des = raiz.GetComponentsInChildren<Destructible>(true);
            for (int i = 0; i < des.Length; i++)
            {
                string antes = _mecanismo;
                _mecanismo = "chain: destroyed object becomes " + Nome(des[i].m_spawnWhenDestroyed);
                Varrer(des[i].m_spawnWhenDestroyed, natural, bau, vistos, nivel + 1);
                _mecanismo = antes;
            }
        }

        /// <summary>
        /// Discards the tool type when only the level is needed.
        /// </summary>
        static int NivelDeFerramenta(GameObject go, int nivel)
        {
            int tipo;
            return NivelDeFerramenta(go, nivel, out tipo);
        }

        /// <summary>
        /// Finds the highest minimum tool tier needed anywhere in the prefab's harvest chain, with
        /// the tool type that first reached it. Trees and logs count as chopping, rocks and
        /// destructibles as mining, and child prefabs pass up their own type. Ties keep the earlier
        /// type, because considera updates only on a strictly higher tier: a tree needing 0 whose
        /// log needs 2 returns 2 with Corte from the log call.
        /// </summary>
        static int NivelDeFerramenta(GameObject go, int nivel, out int tipo)
        {
            if (go == null || nivel > 3) { tipo = Tipo.Qualquer; return 0; }
            int maior = 0, tipoMaior = Tipo.Qualquer;
            bool temCorte = false, temMina = false;
            Action<int, int> considera = delegate(int exigido, int deQueTipo)
            {
                if (exigido > maior) { maior = exigido; tipoMaior = deQueTipo; }
            };

            TreeBase[] arvores = go.GetComponentsInChildren<TreeBase>(true);
            if (arvores.Length > 0) temCorte = true;
            for (int i = 0; i < arvores.Length; i++)
            {
                considera(arvores[i].m_minToolTier, Tipo.Corte);
                int tipoFilho;
                considera(NivelDeFerramenta(arvores[i].m_logPrefab, nivel + 1, out tipoFilho), tipoFilho);
                considera(NivelDeFerramenta(arvores[i].m_stubPrefab, nivel + 1, out tipoFilho), tipoFilho);
            }

            TreeLog[] paus = go.GetComponentsInChildren<TreeLog>(true);
            if (paus.Length > 0) temCorte = true;
            for (int i = 0; i < paus.Length; i++)
            {
                considera(paus[i].m_minToolTier, Tipo.Corte);
                int tipoFilho;
                considera(NivelDeFerramenta(paus[i].m_subLogPrefab, nivel + 1, out tipoFilho), tipoFilho);
            }

            MineRock5[] pedras5 = go.GetComponentsInChildren<MineRock5>(true);
            if (pedras5.Length > 0) temMina = true;
            for (int i = 0; i < pedras5.Length; i++) considera(pedras5[i].m_minToolTier, Tipo.Escavacao);

            MineRock[] pedras0 = go.GetComponentsInChildren<MineRock>(true);
            if (pedras0.Length > 0) temMina = true;
            for (int i = 0; i < pedras0.Length; i++) considera(pedras0[i].m_minToolTier, Tipo.Escavacao);

            Destructible[] demoliveis = go.GetComponentsInChildren<Destructible>(true);
            for (int i = 0; i < demoliveis.Length; i++)
            {
                considera(demoliveis[i].m_minToolTier, Tipo.Escavacao);
                int tipoFilho;
                considera(NivelDeFerramenta(demoliveis[i].m_spawnWhenDestroyed, nivel + 1, out tipoFilho), tipoFilho);
            }

            // Because the type is set only when a tier above 0 is found, this runs exactly when
            // nothing demands a tier. The type then becomes mining if there is any rock, else
            // chopping if there is a tree or log, else it stays Qualquer.
            if (maior == 0 && tipoMaior == Tipo.Qualquer)
            {
                if (temMina) tipoMaior = Tipo.Escavacao;
                else if (temCorte) tipoMaior = Tipo.Corte;
            }
            tipo = tipoMaior;
            return maior;
        }

        /// <summary>
        /// Adds every item listed in a drop table, whatever its weight; Junta skips entries whose
        /// item has no name.
        /// </summary>
        static void DaTabela(List<string> saida, DropTable t)
        {
            if (t == null || t.m_drops == null) return;
            for (int i = 0; i < t.m_drops.Count; i++) Junta(saida, t.m_drops[i].m_item);
        }

        /// <summary>
        /// Label of the section Varrer is in, read by Junta.
        /// </summary>
        static string _mecanismo;
        /// <summary>
        /// Non-null only during QuemProduz, when it maps each item found to the first label it was
        /// met under.
        /// </summary>
        static Dictionary<string, string> _como;

        /// <summary>
        /// Skips unnamed objects and records a label only for a name not yet seen in this pass. It
        /// adds each name once per list, and List.Contains compares with exact case, so names that
        /// differ only in case both appear.
        /// </summary>
        static void Junta(List<string> saida, GameObject item)
        {
            string nome = Nome(item);
            if (string.IsNullOrEmpty(nome)) return;
            if (_como != null && !_como.ContainsKey(nome)) _como[nome] = _mecanismo;
            if (!saida.Contains(nome)) saida.Add(nome);
        }

        /// <summary>
        /// Adds each fish prefab as an ocean source at tier 0 with no tool: the fish itself when it
        /// is an item, and its pickup item when one is set. Both can be added for the same fish.
        /// </summary>
        static void DosPeixes(List<Fonte> fontes)
        {
            ZNetScene cena = ZNetScene.instance;
            if (cena == null) return;
            if (cena.m_prefabs == null) return;

            for (int i = 0; i < cena.m_prefabs.Count; i++)
            {
                GameObject go = cena.m_prefabs[i];
                if (go == null) continue;
                Fish peixe = go.GetComponent<Fish>();
                if (peixe == null) continue;

                string onde = "fish: " + Nome(go);
                if (go.GetComponent<ItemDrop>() != null)
                    fontes.Add(new Fonte(Nome(go), 0, 0, "ocean", onde, false));
                if (peixe.m_pickupItem != null)
                    fontes.Add(new Fonte(Nome(peixe.m_pickupItem), 0, 0, "ocean", onde, false));
            }
        }

        /// <summary>
        /// Collects ObjectDB recipes and tool items first, then goes through each scene prefab for
        /// self-producing, breeding, conversion, planting and building relations, in that order.
        /// Recipes and tools are still collected when the scene is missing.
        /// </summary>
        static void DasReceitas(List<Receita> receitas, List<Ferramenta> ferramentas, List<Extensao> extensoes)
        {
            DaBancada(receitas);
            DasFerramentas(ferramentas);

            ZNetScene cena = ZNetScene.instance;
            if (cena == null) return;
            if (cena.m_prefabs == null) return;

            for (int i = 0; i < cena.m_prefabs.Count; i++)
            {
                GameObject go = cena.m_prefabs[i];
                if (go == null) continue;

                DoQueProduzSozinho(receitas, go);
                DaCriacao(receitas, go);
                DasConversoes(receitas, go);
                DoPlantio(receitas, go);
                DaConstrucao(receitas, extensoes, go);
            }
        }

        /// <summary>
        /// Turns each enabled ObjectDB recipe into a Receita with its product, station, level and
        /// any-one flag; a recipe with no usable ingredient is dropped.
        /// </summary>
        static void DaBancada(List<Receita> receitas)
        {
            ObjectDB odb = ObjectDB.instance;
            if (odb == null) return;
            if (odb.m_recipes == null) return;

            for (int i = 0; i < odb.m_recipes.Count; i++)
            {
                Recipe rc = odb.m_recipes[i];
                if (rc == null || !rc.m_enabled) continue;

                if (rc.m_item == null) continue;
                if (rc.m_resources == null) continue;
                Receita r = new Receita();
                r.Produto = Nome(rc.m_item.gameObject);
                r.Estacao = rc.m_craftingStation == null ? null : Nome(rc.m_craftingStation.gameObject);
                // Levels below 1 are raised to 1, so the reports print a level only when it is
                // above 1.
                r.NivelEstacao = rc.m_minStationLevel < 1 ? 1 : rc.m_minStationLevel;
                r.QualquerUm = rc.m_requireOnlyOneIngredient;

                for (int k = 0; k < rc.m_resources.Length; k++)
                {
                    Piece.Requirement req = rc.m_resources[k];
                    if (req == null || req.m_resItem == null) continue;
                    r.Ingredientes.Add(Nome(req.m_resItem.gameObject));
                }

                if (r.Ingredientes.Count > 0) receitas.Add(r);
            }
        }

        /// <summary>
        /// Lists each ObjectDB item with a positive tool tier. It chops when its chop damage is
        /// above 0 and mines when its pickaxe damage is above 0, and an item can do both or
        /// neither.
        /// </summary>
        static void DasFerramentas(List<Ferramenta> ferramentas)
        {
            ObjectDB odb = ObjectDB.instance;
            if (odb == null) return;
            if (odb.m_items == null) return;

            for (int i = 0; i < odb.m_items.Count; i++)
            {
                GameObject go = odb.m_items[i];
                if (go == null) continue;
                ItemDrop d = go.GetComponent<ItemDrop>();
                if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null) continue;
                if (d.m_itemData.m_shared.m_toolTier <= 0) continue;

                HitData.DamageTypes dano = d.m_itemData.m_shared.m_damages;
                ferramentas.Add(new Ferramenta(Nome(go), d.m_itemData.m_shared.m_toolTier,
                    dano.m_chop > 0, dano.m_pickaxe > 0));
            }
        }

        /// <summary>
        /// Records what a prefab produces by itself as recipes whose single ingredient is that
        /// prefab: sap and honey directly, and whatever the creature from a wisp spawner or a
        /// buildable creature spawner yields.
        /// </summary>
        static void DoQueProduzSozinho(List<Receita> receitas, GameObject go)
        {
            string nome = Nome(go);

            SapCollector sac = go.GetComponent<SapCollector>();
            if (sac != null && sac.m_spawnItem != null)
                receitas.Add(new Receita(Nome(sac.m_spawnItem.gameObject), null, new string[] { nome }));

            Beehive bh = go.GetComponent<Beehive>();
            if (bh != null && bh.m_honeyItem != null)
                receitas.Add(new Receita(Nome(bh.m_honeyItem.gameObject), null, new string[] { nome }));

            WispSpawner wsp = go.GetComponent<WispSpawner>();
            if (wsp != null && wsp.m_wispPrefab != null) RendeComoReceita(receitas, wsp.m_wispPrefab, nome);

            CreatureSpawner csp = go.GetComponent<CreatureSpawner>();
            // Creature spawners without a Piece component are not treated as producers here.
            if (csp != null && csp.m_creaturePrefab != null && go.GetComponent<Piece>() != null)
                RendeComoReceita(receitas, csp.m_creaturePrefab, nome);
        }

        /// <summary>
        /// An egg or a growing creature yields its grown form, and the grown form's drops are added
        /// as recipes made from that grown creature.
        /// </summary>
        static void DaCriacao(List<Receita> receitas, GameObject go)
        {
            EggGrow ovo = go.GetComponent<EggGrow>();
            if (ovo != null && ovo.m_grownPrefab != null)
            {
                receitas.Add(new Receita(Nome(ovo.m_grownPrefab), null, new string[] { Nome(go) }));
                DropsComoReceita(receitas, ovo.m_grownPrefab);
            }

            Growup cri = go.GetComponent<Growup>();
            if (cri != null && cri.m_grownPrefab != null)
            {
                receitas.Add(new Receita(Nome(cri.m_grownPrefab), null, new string[] { Nome(go) }));
                DropsComoReceita(receitas, cri.m_grownPrefab);
            }
        }

        /// <summary>
        /// A planted piece turns its own build cost into the ingredients of everything its grown
        /// prefabs naturally yield. A seed costing one item whose grown plant yields two items
        /// gives two recipes, each made from that one item.
        /// </summary>
        static void DoPlantio(List<Receita> receitas, GameObject go)
        {
            Plant p = go.GetComponent<Plant>();
            if (p == null || p.m_grownPrefabs == null) return;
            Piece semente = go.GetComponent<Piece>();
            if (semente == null || semente.m_resources == null) return;

            List<string> ingredientes = new List<string>();
            for (int i = 0; i < semente.m_resources.Length; i++)
            {
                Piece.Requirement req = semente.m_resources[i];
                if (req == null || req.m_resItem == null) continue;
                ingredientes.Add(Nome(req.m_resItem.gameObject));
            }
            if (ingredientes.Count == 0) return;

            for (int i = 0; i < p.m_grownPrefabs.Length; i++)
            {
                GameObject planta = p.m_grownPrefabs[i];
                if (planta == null) continue;

                List<string> nat = new List<string>();
                List<string> cx = new List<string>();
                Varrer(planta, nat, cx, null, 0);

                for (int k = 0; k < nat.Count; k++)
                {
                    Receita r = new Receita();
                    r.Produto = nat[k];
                    r.Ingredientes = new List<string>(ingredientes);
                    // TierDoBioma gives 0 for Meadows and for masks with no listed biome, and
                    // Explicar prints a biome limit only when Piso is above 0.
                    r.Piso = TierDoBioma(p.m_biome);
                    receitas.Add(r);
                }
            }
        }

        /// <summary>
        /// Records station extensions as station and extension pairs. Then, for a piece with a
        /// build cost, it adds a recipe that produces the piece from its resources at its crafting
        /// station, with Piso from its only-in biome. The extension is recorded even when the piece
        /// has no cost.
        /// </summary>
        static void DaConstrucao(List<Receita> receitas, List<Extensao> extensoes, GameObject go)
        {
            string mesa = Nome(go);

            StationExtension extensao = go.GetComponent<StationExtension>();
            if (extensao != null && extensao.m_craftingStation != null)
                extensoes.Add(new Extensao(Nome(extensao.m_craftingStation.gameObject), mesa));

            Piece peca = go.GetComponent<Piece>();
            if (peca == null || peca.m_resources == null || peca.m_resources.Length == 0) return;

            Receita r = new Receita();
            r.Produto = mesa;
            r.Estacao = peca.m_craftingStation == null ? null : Nome(peca.m_craftingStation.gameObject);
            r.Piso = TierDoBioma(peca.m_onlyInBiome);

            for (int i = 0; i < peca.m_resources.Length; i++)
            {
                Piece.Requirement req = peca.m_resources[i];
                if (req == null || req.m_resItem == null) continue;
                r.Ingredientes.Add(Nome(req.m_resItem.gameObject));
            }

            if (r.Ingredientes.Count > 0) receitas.Add(r);
        }
        /// <summary>
        /// Scans the yielded prefab and records each natural item as made from the source. It skips
        /// the source's own name, ignoring case, so a prefab is not listed as producing itself;
        /// container contents are ignored.
        /// </summary>
        static void RendeComoReceita(List<Receita> receitas, GameObject rende, string fonte)
        {
            if (rende == null || string.IsNullOrEmpty(fonte)) return;
            List<string> nat = new List<string>();
            List<string> cx = new List<string>();
            Varrer(rende, nat, cx, null, 0);
            for (int i = 0; i < nat.Count; i++)
            {
                if (string.Equals(nat[i], fonte, StringComparison.OrdinalIgnoreCase)) continue;
                receitas.Add(new Receita(nat[i], null, new string[] { fonte }));
            }
        }
        /// <summary>
        /// Each named drop becomes a recipe with the creature as its only ingredient; drop chances
        /// and amounts play no part.
        /// </summary>
        static void DropsComoReceita(List<Receita> receitas, GameObject criatura)
        {
            if (criatura == null) return;
            CharacterDrop cd = criatura.GetComponent<CharacterDrop>();
            if (cd == null || cd.m_drops == null) return;
            string criaturaNome = Nome(criatura);
            if (string.IsNullOrEmpty(criaturaNome)) return;
            for (int i = 0; i < cd.m_drops.Count; i++)
            {
                CharacterDrop.Drop d = cd.m_drops[i];
                if (d == null || d.m_prefab == null) continue;
                string item = Nome(d.m_prefab);
                if (string.IsNullOrEmpty(item)) continue;
                receitas.Add(new Receita(item, null, new string[] { criaturaNome }));
            }
        }

        /// <summary>
        /// Each smelter, cooking station and fermenter conversion becomes a one-ingredient recipe
        /// at that machine, and entries missing either side are skipped. A prefab with several of
        /// these components adds all of them.
        /// </summary>
        static void DasConversoes(List<Receita> receitas, GameObject go)
        {
            string maquina = Nome(go);

            Smelter forno = go.GetComponent<Smelter>();
            if (forno != null && forno.m_conversion != null)
                for (int k = 0; k < forno.m_conversion.Count; k++)
                {
                    Smelter.ItemConversion c = forno.m_conversion[k];
                    if (c == null || c.m_from == null || c.m_to == null) continue;
                    receitas.Add(new Receita(Nome(c.m_to.gameObject), maquina, new string[] { Nome(c.m_from.gameObject) }));
                }

            CookingStation cozinha = go.GetComponent<CookingStation>();
            if (cozinha != null && cozinha.m_conversion != null)
                for (int k = 0; k < cozinha.m_conversion.Count; k++)
                {
                    CookingStation.ItemConversion c = cozinha.m_conversion[k];
                    if (c == null || c.m_from == null || c.m_to == null) continue;
                    receitas.Add(new Receita(Nome(c.m_to.gameObject), maquina, new string[] { Nome(c.m_from.gameObject) }));
                }

            Fermenter ferm = go.GetComponent<Fermenter>();
            if (ferm != null && ferm.m_conversion != null)
                for (int k = 0; k < ferm.m_conversion.Count; k++)
                {
                    Fermenter.ItemConversion c = ferm.m_conversion[k];
                    if (c == null || c.m_from == null || c.m_to == null) continue;
                    receitas.Add(new Receita(Nome(c.m_to.gameObject), maquina, new string[] { Nome(c.m_from.gameObject) }));
                }
        }

        /// <summary>
        /// For each comma-separated name in the Explicar setting, logs the winning entry from
        /// Derivado, each matching source, the prefabs that yield it, and each recipe it comes from
        /// or goes into. Names are trimmed and empty parts are skipped.
        /// </summary>
        static void Explicar(List<Fonte> fontes, List<Receita> receitas)
        {
            string atras = RecipeGatePlugin.Explicar.Value;
            if (string.IsNullOrEmpty(atras)) return;

            foreach (string bruto in atras.Split(','))
            {
                string alvo = bruto.Trim();
                if (alvo.Length == 0) continue;
                RecipeGatePlugin.Log.LogInfo("--- " + alvo + " ---");

                Resultado vencedor;
                if (Derivado != null && Derivado.TryGetValue(alvo, out vencedor))
                    RecipeGatePlugin.Log.LogInfo("    WON     tier " + vencedor.Tier + "  " + vencedor.Origem + ": " + vencedor.Onde + (vencedor.Fraca ? "   [WEAK]" : "   [strong]"));

                for (int i = 0; i < fontes.Count; i++)
                {
                    Fonte f = fontes[i];
                    if (f == null || !string.Equals(f.Prefab, alvo, StringComparison.OrdinalIgnoreCase)) continue;
                    RecipeGatePlugin.Log.LogInfo("    source  tier " + f.Tier + "  " + f.Origem + ": " + f.Onde + (f.Fraca ? "  (chest)" : "") + (f.Piso ? "  (floor)" : "") + (f.Ferramenta > 0 ? "  tool " + f.Ferramenta : ""));
                }

                QuemProduz(alvo);

                for (int i = 0; i < receitas.Count; i++)
                {
                    Receita r = receitas[i];
                    if (r == null) continue;
                    bool comeDele = string.Equals(r.Produto, alvo, StringComparison.OrdinalIgnoreCase);
                    // Product matching ignores case, but ingredient matching uses List.Contains,
                    // which compares with exact case.
                    bool entraNela = r.Ingredientes.Contains(alvo);
                    if (!comeDele && !entraNela) continue;

                    RecipeGatePlugin.Log.LogInfo("    " + (comeDele ? "comes from" : "goes into") + "  " + r.Produto + " = " + string.Join(" + ", r.Ingredientes.ToArray())
                        + (string.IsNullOrEmpty(r.Estacao) ? "" : "  @" + r.Estacao)
                        + (r.NivelEstacao > 1 ? " lvl" + r.NivelEstacao : "")
                        + (r.QualquerUm ? "  (any one is enough)" : "")
                        + (r.Piso > 0 ? "  (only in " + MapaNucleo.NomeDoTier(r.Piso) + ")" : ""));
                }
            }
        }

        /// <summary>
        /// Scans every scene prefab with _como switched on and logs the first 20 that yield the
        /// target, each with the label it was first found under and a note when it only comes from
        /// a chest; 23 producers give 20 lines and then "... and 3 prefabs." _como is reset to null
        /// after each prefab, even when the scan throws, so ordinary scans record no labels.
        /// </summary>
        static void QuemProduz(string alvo)
        {
            ZNetScene cena = ZNetScene.instance;
            if (cena == null) return;
            if (cena.m_prefabs == null) return;

            int n = 0;
            for (int i = 0; i < cena.m_prefabs.Count; i++)
            {
                GameObject go = cena.m_prefabs[i];
                if (go == null) continue;

                List<string> nat = new List<string>();
                List<string> cx = new List<string>();
                _como = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _mecanismo = "?";
                try { Varrer(go, nat, cx, null, 0); }
                catch { _como = null; continue; }

                bool natural = nat.Contains(alvo);
                bool cheia = cx.Contains(alvo);
                string modo;
                // This lookup ignores case because _como uses OrdinalIgnoreCase, while the nat and
                // cx checks above match the target with exact case.
                if (!_como.TryGetValue(alvo, out modo)) modo = "?";
                _como = null;

                if (!natural && !cheia) continue;
                n++;
                if (n <= 20) RecipeGatePlugin.Log.LogInfo("    produces  " + Nome(go) + "  through  " + modo + (cheia && !natural ? "  (inside a chest)" : ""));
            }

            if (n == 0) RecipeGatePlugin.Log.LogInfo("    NO prefab in the game produces this.");
            else if (n > 20) RecipeGatePlugin.Log.LogInfo("    ... and " + (n - 20) + " prefabs.");
        }

        /// <summary>
        /// Writes map.txt with items grouped by tier in MapaNucleo.Biomas order and sorted
        /// case-insensitively within each group, followed by the output of MapaNucleo.Conferir.
        /// Items whose tier is outside 0 to Biomas.Length - 1 appear in no group. Failures are
        /// logged as errors and not rethrown.
        /// </summary>
        internal static void Escrever()
        {
            try
            {
                if (Derivado == null) return;
                List<string> itens = new List<string>(Derivado.Keys);
                itens.Sort(StringComparer.OrdinalIgnoreCase);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# RecipeGate - map derived from game data");
                sb.AppendLine("# " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  |  " + Derivado.Count + " materials");
                sb.AppendLine("#");
                sb.AppendLine("# tier = LOWEST among acquisition methods, each evaluated as");
                sb.AppendLine("#        MAX(required biome, tool, or station)");
                sb.AppendLine("# a chest counts only when there is no other source");
                sb.AppendLine();

                for (int t = 0; t < MapaNucleo.Biomas.Length; t++)
                {
                    List<string> deste = new List<string>();
                    // Each tier pass scans the whole sorted list, so the work grows with tiers
                    // times items.
                    for (int i = 0; i < itens.Count; i++) if (Derivado[itens[i]].Tier == t) deste.Add(itens[i]);
                    if (deste.Count == 0) continue;

                    string chave = MapaNucleo.ChaveDoTier(t);
                    sb.AppendLine("## " + MapaNucleo.NomeDoTier(t) + "  (" + (t == 0 ? "nokey" : "requires " + chave) + ")  " + deste.Count + " materials");
                    sb.AppendLine();
                    for (int i = 0; i < deste.Count; i++)
                    {
                        Resultado r = Derivado[deste[i]];
                        sb.AppendLine("    " + deste[i] + "  |  " + r.Origem + ": " + r.Onde);
                    }
                    sb.AppendLine();
                }

                sb.AppendLine(MapaNucleo.Conferir(Derivado, RecipeGatePlugin.TabelaDoWap(), RecipeGatePlugin.ChaveDoMaterial));
                File.WriteAllText(RecipeGatePlugin.CaminhoDeRelatorio("map.txt"), sb.ToString());
                RecipeGatePlugin.Detalhe("map report written to the reports folder.");
            }
            catch (Exception e) { RecipeGatePlugin.Log.LogError("failed to write the report: " + e.Message); }
        }

        /// <summary>
        /// Runs only when the DumpSpawn setting exists and is on, and writes recipes.txt and
        /// tools.txt with their lines sorted case-insensitively. Any failure is logged as a
        /// warning.
        /// </summary>
        static void Despejar(List<Receita> receitas, List<Ferramenta> ferramentas)
        {
            if (RecipeGatePlugin.DumpSpawn == null || !RecipeGatePlugin.DumpSpawn.Value) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# RecipeGate - recipes as the formula detected them");
                sb.AppendLine("# format: product | station level N | ingredient + ingredient");
                sb.AppendLine();
                List<string> linhas = new List<string>();
                for (int i = 0; i < receitas.Count; i++)
                {
                    Receita r = receitas[i];
                    if (r == null || string.IsNullOrEmpty(r.Produto)) continue;
                    string estacao = string.IsNullOrEmpty(r.Estacao) ? "-" : r.Estacao;
                    // The level is shown only above 1, as in Explicar, and DaBancada raises lower
                    // levels to 1.
                    if (r.NivelEstacao > 1) estacao += " level " + r.NivelEstacao;
                    linhas.Add("    " + r.Produto + "  |  " + estacao + "  |  " + string.Join(" + ", r.Ingredientes.ToArray()));
                }
                linhas.Sort(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < linhas.Count; i++) sb.AppendLine(linhas[i]);
                File.WriteAllText(RecipeGatePlugin.CaminhoDeRelatorio("recipes.txt"), sb.ToString());

                sb = new StringBuilder();
                sb.AppendLine("# RecipeGate - tools: level and damage dealt");
                sb.AppendLine();
                linhas.Clear();
                for (int i = 0; i < ferramentas.Count; i++)
                {
                    Ferramenta f = ferramentas[i];
                    if (f == null) continue;
                    // Names are padded to 26 characters to line up the level column, and longer
                    // names push it right.
                    linhas.Add("    " + f.Prefab.PadRight(26) + " level " + f.Nivel
                        + (f.Corta ? "  chops" : "") + (f.Escava ? "  mines" : "")
                        + (!f.Corta && !f.Escava ? "  (not usable as a tool)" : ""));
                }
                linhas.Sort(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < linhas.Count; i++) sb.AppendLine(linhas[i]);
                File.WriteAllText(RecipeGatePlugin.CaminhoDeRelatorio("tools.txt"), sb.ToString());
            }
            catch (Exception e) { RecipeGatePlugin.Log.LogWarning("dump: " + e.Message); }
        }
    }
}
