/*
 * Turns gathered item data (direct sources, recipes, tools and station extensions) into a
 * progression tier per prefab, and compares each tier's global key against a supplied key map.
 * Resolver runs up to maxVoltas rounds. Each round rebuilds a map from direct sources, complete
 * recipes, partial recipes, chest-only sources and floor sources. It reads the previous round's
 * map for tool requirements and as a fallback for tiers not yet found, and stops once a round
 * gives the same tiers as the one before. Floors sit in the static _piso field, which Resolver
 * rebuilds at the start of every call and Melhor applies whenever it records a tier. A tier number
 * indexes both Biomas and ChavePorTier, which is how NomeDoTier, ChaveDoTier and Conferir turn it
 * into text.
 */
using System;
using System.Collections.Generic;

namespace RecipeGate
{
    /// <summary>
    /// One way a prefab can be obtained at a given tier, optionally gated by a tool level and type;
    /// Resolver reads every entry in each round.
    /// </summary>
    public class Fonte
    {
        public string Prefab;
        public int Tier;
        /// <summary>
        /// Minimum tool level; when it is above 0, or the type is not Tipo.Qualquer,
        /// CustoFerramenta raises the source's tier to the lowest tier of a suitable tool known
        /// from the previous round.
        /// </summary>
        public int Ferramenta;
        /// <summary>
        /// Compared against Tipo.Corte and Tipo.Escavacao in CustoFerramenta to require a tool that
        /// cuts or digs; no constructor sets it.
        /// </summary>
        public int TipoFerramenta;
        public string Origem;
        public string Onde;
        /// <summary>
        /// A weak source is held back from the first step when its prefab is also a recipe product,
        /// is recorded with origin "chest", and a weak result can never satisfy a tool requirement.
        /// </summary>
        public bool Fraca;
        // Medida minima: o item nunca fica abaixo deste tier.
        public bool Piso;

        public Fonte() { }
        /// <summary>
        /// Leaves TipoFerramenta and Piso at their defaults.
        /// </summary>
        public Fonte(string prefab, int tier, int ferramenta, string origem, string onde, bool fraca)
        {
            Prefab = prefab; Tier = tier; Ferramenta = ferramenta;
            Origem = origem; Onde = onde; Fraca = fraca;
        }
        public Fonte(string prefab, int tier, int ferramenta, string origem, string onde, bool fraca, bool piso)
            : this(prefab, tier, ferramenta, origem, onde, fraca)
        {
            Piso = piso;
        }
    }

    /// <summary>
    /// A crafting recipe; its product costs the highest of its ingredient and station tiers, or the
    /// lowest known ingredient tier when QualquerUm is set.
    /// </summary>
    public class Receita
    {
        public string Produto;
        public string Estacao;
        /// <summary>
        /// When true, one known ingredient is enough and the cheapest known one sets the tier
        /// instead of the dearest.
        /// </summary>
        public bool QualquerUm;
        /// <summary>
        /// Minimum tier for the product, applied after the ingredients; Descrever prints it as
        /// "only in" plus the biome name.
        /// </summary>
        public int Piso;
        // 1 é a estacao sem extensoes.
        public int NivelEstacao;
        public List<string> Ingredientes = new List<string>();

        /// <summary>
        /// Leaves NivelEstacao at 0, which CustoDoNivel and Descrever treat the same as level 1.
        /// </summary>
        public Receita() { }
        public Receita(string produto, string estacao, params string[] ing)
        {
            Produto = produto; Estacao = estacao; NivelEstacao = 1;
            Ingredientes = new List<string>(ing);
        }
    }

    /// <summary>
    /// Links an extension prefab to a station; CustoDoNivel uses the known tiers of a station's
    /// extensions to price levels above 1.
    /// </summary>
    public class Extensao
    {
        public string Estacao;
        public string Prefab;
        public Extensao() { }
        public Extensao(string estacao, string prefab) { Estacao = estacao; Prefab = prefab; }
    }

    /// <summary>
    /// A tool can meet a source's requirement when its level is at least the required level and it
    /// cuts or digs as asked.
    /// </summary>
    public class Ferramenta
    {
        public string Prefab;
        public int Nivel;
        public bool Corta;
        public bool Escava;

        public Ferramenta() { }
        /// <summary>
        /// The two-argument form counts the tool as both cutting and digging.
        /// </summary>
        public Ferramenta(string prefab, int nivel)
        {
            Prefab = prefab; Nivel = nivel; Corta = true; Escava = true;
        }
        public Ferramenta(string prefab, int nivel, bool corta, bool escava)
        {
            Prefab = prefab; Nivel = nivel; Corta = corta; Escava = escava;
        }
    }

    /// <summary>
    /// A prefab's tier plus a label of how it was reached; Igual compares only Tier between rounds,
    /// so a change of origin or weak flag alone does not keep Resolver iterating.
    /// </summary>
    public class Resultado
    {
        public int Tier;
        public string Origem;   // origem da fonte, chest, boss, recipe
        public string Onde;
        public bool Fraca;      // vem de bau

        public Resultado(int t, string o, string onde) { Tier = t; Origem = o; Onde = onde; }
        public Resultado(int t, string o, string onde, bool fraca) : this(t, o, onde) { Fraca = fraca; }
    }

    // Camada sem nada do Valheim: recebe o que foi levantado e devolve o tier
    // de cada item.
    public static class MapaNucleo
    {
        /// <summary>
        /// Has the same eight positions as ChavePorTier, so one tier maps to both a biome name and
        /// a key.
        /// </summary>
        public static readonly string[] Biomas =
        {
            "Meadows","BlackForest","Swamp","Mountain","Plains","Mistlands","AshLands","DeepNorth"
        };

        // Chave global de cada boss.
        public static readonly string[] ChavePorTier =
        {
            "nokey",                 // 0 mundo inicial
            "defeated_eikthyr",      // 1
            "defeated_gdking",       // 2
            "defeated_bonemass",     // 3
            "defeated_dragon",       // 4
            "defeated_goblinking",   // 5
            "defeated_queen",        // 6
            "defeated_fader"         // 7
        };

        // Para cada item da lista compara a chave derivada com a informada e
        // aponta onde as duas falam coisa diferente.
        public static string Conferir(Dictionary<string, Resultado> derivado,
                                      Dictionary<string, string> wap)
        {
            // Without an effective-key function, every difference is reported with the derived
            // source's origin and location.
            return Conferir(derivado, wap, null);
        }

        // efetiva(prefab) diz qual chave vale de fato; quando difere da derivada,
        // a diferenca e marcada como manual.
        public static string Conferir(Dictionary<string, Resultado> derivado,
                                      Dictionary<string, string> wap,
                                      Func<string, string> efetiva)
        {
            var saida = new System.Text.StringBuilder();
            // Null input returns an empty string, not even the summary line.
            if (derivado == null || wap == null) return "";

            var iguais = new List<string>();
            var diferentes = new List<string>();
            var semChave = new List<string>();

            foreach (var item in wap)
            {
                Resultado r;
                // A key-map entry with no derived tier goes to the "no source" list and counts as
                // neither identical nor different.
                if (!derivado.TryGetValue(item.Key, out r)) { semChave.Add(item.Key); continue; }
                // Tiers past the key table give null, which prints as "nokey" in the difference
                // line yet compares unequal to a "nokey" value in the key map.
                var chave = ChaveDoTier(r.Tier);
                var manual = false;
                if (efetiva != null)
                {
                    var nova = efetiva(item.Key);
                    // A function result that matches the derived key is not marked manual; any
                    // other result, null included, replaces it.
                    if (nova != chave) { chave = nova; manual = true; }
                }
                // Ordinal, case-sensitive comparison, unlike TierDaChave; derived tier 3 against a
                // map value of "defeated_dragon" gives "X: derived=defeated_bonemass
                // wap=defeated_dragon (origin: location)".
                if (chave == item.Value) iguais.Add(item.Key);
                else diferentes.Add(item.Key + ": derived=" + (chave ?? "nokey") + " wap=" + item.Value
                                    + " (" + (manual ? "by hand" : r.Origem + ": " + r.Onde) + ")");
            }

            // The summary line comes first, then one indented line per difference in the key map's
            // enumeration order, then one line listing every prefab without a derived source.
            saida.AppendLine("WAP cross-check: " + iguais.Count + " identical, "
                             + diferentes.Count + " different, " + semChave.Count + " without a derived source");
            for (int i = 0; i < diferentes.Count; i++) saida.AppendLine("    " + diferentes[i]);
            if (semChave.Count > 0) saida.AppendLine("    no source: " + string.Join(", ", semChave.ToArray()));
            return saida.ToString();
        }

        public static string NomeDoTier(int t)
        {
            // Out-of-range tiers, including the -1 used for unknown items, print as "?".
            if (t < 0 || t >= Biomas.Length) return "?";
            return Biomas[t];
        }

        public static string ChaveDoTier(int t)
        {
            // Returns null rather than "?", so a missing key can be told apart from a real one.
            if (t < 0 || t >= ChavePorTier.Length) return null;
            return ChavePorTier[t];
        }

        public static int TierDaChave(string chave)
        {
            // Null, empty and unrecognized keys, as well as "nokey", all give tier 0; matching
            // ignores case.
            if (string.IsNullOrEmpty(chave)) return 0;
            for (int i = 0; i < ChavePorTier.Length; i++)
                if (string.Equals(ChavePorTier[i], chave, StringComparison.OrdinalIgnoreCase)) return i;
            return 0;
        }

        /// <summary>
        /// Shorthand with no station extensions, so a station level never adds to the cost.
        /// </summary>
        public static Dictionary<string, Resultado> Resolver(List<Fonte> fontes,
                                                             List<Receita> receitas,
                                                             List<Ferramenta> ferramentas,
                                                             int maxVoltas)
        {
            return Resolver(fontes, receitas, ferramentas, null, maxVoltas);
        }

        /// <summary>
        /// With maxVoltas 0 or less the map comes back empty. For example, an ore at tier 1 needing
        /// tool level 2, whose only level-2 pickaxe resolves to tier 2, gets nothing in round 0 and
        /// tier 2 in round 1, because tool costs read only the previous round.
        /// </summary>
        public static Dictionary<string, Resultado> Resolver(List<Fonte> fontes,
                                                             List<Receita> receitas,
                                                             List<Ferramenta> ferramentas,
                                                             List<Extensao> extensoes,
                                                             int maxVoltas)
        {
            // Lets CustoDoNivel read Count without a null check.
            if (extensoes == null) extensoes = new List<Extensao>();

            // Piso de cada prefab: o maior tier entre as fontes marcadas como Piso.
            _piso = new Dictionary<string, Resultado>(StringComparer.OrdinalIgnoreCase);
            // Floors are gathered before null lists are replaced, so the loop condition itself
            // guards a null source list; on equal tiers the first floor source keeps its origin.
            for (int i = 0; fontes != null && i < fontes.Count; i++)
            {
                var f = fontes[i];
                if (f == null || !f.Piso || string.IsNullOrEmpty(f.Prefab)) continue;
                Resultado antigo;
                if (!_piso.TryGetValue(f.Prefab, out antigo) || antigo.Tier < f.Tier)
                    _piso[f.Prefab] = new Resultado(f.Tier, f.Origem, f.Onde);
            }

            // The previous round's map, empty before round 0, so no tool requirement can be met in
            // the first round.
            var mapa = new Dictionary<string, Resultado>(StringComparer.OrdinalIgnoreCase);
            if (fontes == null) fontes = new List<Fonte>();
            if (receitas == null) receitas = new List<Receita>();
            if (ferramentas == null) ferramentas = new List<Ferramenta>();

            // Produtos de ao menos uma receita. Uma fonte Fraca de um desses prefabs
            // e ignorada na primeira passada: o tier vem da receita.
            var produtos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < receitas.Count; i++)
                if (receitas[i] != null && !string.IsNullOrEmpty(receitas[i].Produto))
                    produtos.Add(receitas[i].Produto);

            // Each round starts from an empty map, so a tier that no path produces any more drops
            // out instead of lingering.
            for (int volta = 0; volta < maxVoltas; volta++)
            {
                var novo = new Dictionary<string, Resultado>(StringComparer.OrdinalIgnoreCase);

                // fontes diretas
                for (int i = 0; i < fontes.Count; i++)
                {
                    var f = fontes[i];
                    if (f == null || string.IsNullOrEmpty(f.Prefab) || f.Tier < 0) continue;
                    // The weak source of a craftable prefab waits for the chest-only step after
                    // both recipe passes, so a recipe tier wins whenever one exists.
                    if (f.Fraca && produtos.Contains(f.Prefab)) continue;
                    int t = f.Tier;
                    int fer = CustoFerramenta(f.Ferramenta, f.TipoFerramenta, ferramentas, mapa);
                    if (fer < 0) continue;
                    // The tier is the higher of the source tier and the cheapest suitable tool's
                    // tier.
                    if (fer > t) t = fer;
                    Melhor(novo, f.Prefab, t, f.Fraca ? "chest" : f.Origem, f.Onde, f.Fraca);
                }

                // Receitas completas: todos os ingredientes (ou um, com QualquerUm)
                // e a estacao precisam ter tier conhecido.
                for (int cadeia = 0; cadeia < 10; cadeia++)
                {
                    // Up to ten sweeps let a recipe chain resolve within one round as each product
                    // becomes an ingredient for the next; a sweep with no change ends them early.
                    bool mudou = false;
                    for (int i = 0; i < receitas.Count; i++)
                    {
                        var r = receitas[i];
                        // A recipe listing its own product is skipped here and in the partial
                        // pass; the product can still come from a source.
                        if (r == null || string.IsNullOrEmpty(r.Produto) || SeAlimentaDeSi(r)) continue;

                        int t = 0; bool todos = true;
                        if (r.QualquerUm)
                        {
                            // Starting at -1 lets the first known ingredient set the minimum;
                            // unknown ingredients are passed over, and with none known, or an
                            // empty list, the recipe is left out.
                            t = -1;
                            for (int j = 0; j < r.Ingredientes.Count; j++)
                            {
                                int b = TierDe(r.Ingredientes[j], novo, mapa);
                                if (b >= 0 && (t < 0 || b < t)) t = b;
                            }
                            if (t < 0) todos = false;
                        }
                        else
                        {
                            // Every ingredient must be known and the dearest one sets the tier; an
                            // empty list leaves t at 0.
                            for (int j = 0; j < r.Ingredientes.Count; j++)
                            {
                                var tb = TierDe(r.Ingredientes[j], novo, mapa);
                                if (tb < 0) { todos = false; break; }
                                if (tb > t) t = tb;
                            }
                        }
                        if (!todos) continue;

                        // Produto que so existe a partir de um bioma posterior.
                        if (r.Piso > t) t = r.Piso;

                        // A estacao e seu nivel tambem contam; sem estacao alcancavel
                        // a receita fica de fora.
                        if (!string.IsNullOrEmpty(r.Estacao))
                        {
                            // An unknown station drops the whole recipe for this sweep even when
                            // every ingredient is known.
                            int ts = TierDe(r.Estacao, novo, mapa);
                            if (ts < 0) continue;
                            if (ts > t) t = ts;
                            // With extensions at tiers 1 and 3, a level-3 station gives 3, so t
                            // becomes at least 3.
                            int nivel = CustoDoNivel(r.Estacao, r.NivelEstacao, extensoes, novo, mapa);
                            if (nivel > t) t = nivel;
                        }

                        // fraca se a estacao ou algum ingrediente for fraco
                        bool fraca = EhFraca(r.Estacao, novo, mapa);
                        // Stops at the first weak ingredient, so the weak flag spreads from chest
                        // items to anything crafted from them.
                        for (int j = 0; j < r.Ingredientes.Count && !fraca; j++)
                            if (EhFraca(r.Ingredientes[j], novo, mapa)) fraca = true;

                        // Melhor keeps the lower tier, so a later, cheaper recipe for the same
                        // product replaces an earlier one.
                        if (Melhor(novo, r.Produto, t, "recipe", Descrever(r), fraca)) mudou = true;
                    }
                    if (!mudou) break;
                }

                // Receitas parciais: produtos ainda sem tier recebem o que os
                // ingredientes e a estacao conhecidos dao.
                for (int cadeia = 0; cadeia < 10; cadeia++)
                {
                    bool mudou = false;
                    for (int i = 0; i < receitas.Count; i++)
                    {
                        var r = receitas[i];
                        if (r == null || string.IsNullOrEmpty(r.Produto)) continue;
                        // Only products that the earlier steps left without a tier are estimated
                        // here.
                        if (SeAlimentaDeSi(r) || novo.ContainsKey(r.Produto)) continue;
                        int t = 0; bool algum = false;
                        for (int j = 0; j < r.Ingredientes.Count; j++)
                        {
                            var tb = TierDe(r.Ingredientes[j], novo, mapa);
                            if (tb < 0) continue;
                            // Unknown ingredients are ignored instead of blocking the recipe; the
                            // !algum test keeps the initial 0 from acting as a minimum for
                            // QualquerUm.
                            if (r.QualquerUm) { if (!algum || tb < t) t = tb; }
                            else if (tb > t) t = tb;
                            algum = true;
                        }
                        // An unknown station is skipped, while a known one counts even when no
                        // ingredient is known, giving the station's tier alone.
                        if (!string.IsNullOrEmpty(r.Estacao))
                        {
                            int ts = TierDe(r.Estacao, novo, mapa);
                            if (ts >= 0)
                            {
                                algum = true;
                                if (ts > t) t = ts;
                                int nivel = CustoDoNivel(r.Estacao, r.NivelEstacao, extensoes, novo, mapa);
                                if (nivel > t) t = nivel;
                            }
                        }
                        // With neither a known ingredient nor a known station nothing is recorded,
                        // and a later round may still resolve the product.
                        if (algum)
                        {
                            if (r.Piso > t) t = r.Piso;
                            bool fraca = EhFraca(r.Estacao, novo, mapa);
                            for (int j = 0; j < r.Ingredientes.Count && !fraca; j++)
                                if (EhFraca(r.Ingredientes[j], novo, mapa)) fraca = true;
                            if (Melhor(novo, r.Produto, t, "recipe", Descrever(r) + "  [partial]", fraca)) mudou = true;
                        }
                    }
                    if (!mudou) break;
                }

                // fraca (bau) SO conta se nenhum outro caminho deu tier.
                for (int i = 0; i < fontes.Count; i++)
                {
                    var f = fontes[i];
                    if (f == null || !f.Fraca || string.IsNullOrEmpty(f.Prefab) || f.Tier < 0) continue;
                    // Weak sources of prefabs that no recipe makes were already handled in the
                    // direct-source step, so this mostly reaches craftable prefabs that neither
                    // recipe pass resolved.
                    if (novo.ContainsKey(f.Prefab)) continue;
                    int fer = CustoFerramenta(f.Ferramenta, f.TipoFerramenta, ferramentas, mapa);
                    if (fer < 0) continue;
                    int t = f.Tier;
                    if (fer > t) t = fer;
                    Melhor(novo, f.Prefab, t, "chest", f.Onde, true);
                }

                // piso por fonte volta por cima do que ficou dos caminhos.
                for (int i = 0; i < fontes.Count; i++)
                {
                    var f = fontes[i];
                    if (f == null || !f.Piso || string.IsNullOrEmpty(f.Prefab) || f.Tier < 0) continue;
                    Resultado atual;
                    // A floor sets the tier when the prefab is missing or lower, labelled "boss"
                    // and not weak; this also gives a tier to floored prefabs with no other path.
                    if (!novo.TryGetValue(f.Prefab, out atual) || atual.Tier < f.Tier)
                        novo[f.Prefab] = new Resultado(f.Tier, "boss", f.Onde);
                }

                // ponto fixo: mesmos tiers que a ultima volta
                if (Igual(novo, mapa)) { mapa = novo; break; }
                // If maxVoltas runs out before a fixed point, the last round's map is returned as
                // it stands.
                mapa = novo;
            }

            return mapa;
        }

        // Custo de uma estacao no nivel pedido: os tiers das extensoes da estacao
        // em ordem crescente, a primeira para o nivel 2, a segunda para o 3, e
        // assim por diante, limitado a ultima.
        private static int CustoDoNivel(string estacao, int nivel,
                                        List<Extensao> extensoes,
                                        Dictionary<string, Resultado> novo,
                                        Dictionary<string, Resultado> a)
        {
            // Level 1 or below, or no extensions at all, costs nothing.
            if (nivel <= 1 || extensoes.Count == 0) return 0;
            var custos = new List<int>();
            for (int i = 0; i < extensoes.Count; i++)
            {
                var e = extensoes[i];
                if (e == null || !string.Equals(e.Estacao, estacao, StringComparison.OrdinalIgnoreCase)) continue;
                int t = TierDe(e.Prefab, novo, a);
                // Extensions with no known tier yet are left out, so a level can look cheaper
                // until they resolve.
                if (t >= 0) custos.Add(t);
            }
            if (custos.Count == 0) return 0;
            custos.Sort();
            // Level n takes the (n-1)-th cheapest extension: with tiers [1, 3], level 2 gives 1,
            // level 3 gives 3, and level 5 is capped to 3.
            var indice = nivel - 1;
            if (indice > custos.Count) indice = custos.Count;
            return custos[indice - 1];
        }

        /// <summary>
        /// True when any ingredient names the product itself, ignoring case.
        /// </summary>
        private static bool SeAlimentaDeSi(Receita r)
        {
            for (int i = 0; i < r.Ingredientes.Count; i++)
                if (string.Equals(r.Ingredientes[i], r.Produto, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string Descrever(Receita r)
        {
            var s = string.Join(" + ", r.Ingredientes.ToArray());
            if (!string.IsNullOrEmpty(r.Estacao)) { s += "  @" + r.Estacao; if (r.NivelEstacao > 1) s += " lvl" + r.NivelEstacao; }
            if (r.Piso > 0) s += "  only in " + NomeDoTier(r.Piso);
            return s;
        }

        private static bool EhFraca(string nome,
                                    Dictionary<string, Resultado> a,
                                    Dictionary<string, Resultado> b)
        {
            // A recipe without a station passes a null or empty name here, which counts as not
            // weak.
            if (string.IsNullOrEmpty(nome)) return false;
            Resultado r;
            // a = novo (prioritario), b = mapa da ultima volta
            if (a != null && a.TryGetValue(nome, out r)) return r.Fraca;
            return b != null && b.TryGetValue(nome, out r) && r.Fraca;
        }

        /// <summary>
        /// Looks in the current round first, then the previous one; -1 means unknown and is the
        /// value every caller tests for.
        /// </summary>
        private static int TierDe(string nome,
                                  Dictionary<string, Resultado> a,
                                  Dictionary<string, Resultado> b)
        {
            Resultado r;
            if (a != null && a.TryGetValue(nome, out r)) return r.Tier;
            if (b != null && b.TryGetValue(nome, out r)) return r.Tier;
            return -1;
        }

        private static bool Melhor(Dictionary<string, Resultado> mapa,
                                   string prefab, int t, string origem, string onde)
        {
            return Melhor(mapa, prefab, t, origem, onde, false);
        }

        // Piso por prefab, montado no Resolver e usado por Melhor.
        private static Dictionary<string, Resultado> _piso;

        /// <summary>
        /// Returns true only when the map changed, which drives the stop test of both recipe
        /// passes.
        /// </summary>
        private static bool Melhor(Dictionary<string, Resultado> mapa,
                                   string prefab, int t, string origem, string onde, bool fraca)
        {
            Resultado piso;
            // A floor lifts a lower tier and replaces its origin and location, so a recipe
            // reaching tier 1 for a prefab floored at 3 is stored as tier 3 with the floor's
            // source.
            if (_piso != null && _piso.TryGetValue(prefab, out piso) && piso.Tier > t)
            {
                t = piso.Tier; origem = piso.Origem; onde = piso.Onde;
            }

            Resultado atual;
            if (mapa.TryGetValue(prefab, out atual))
            {
                // A lower tier always wins, and an equal tier replaces only a weak entry with a
                // non-weak one: over an existing weak tier 2, a non-weak tier 2 replaces it and a
                // tier 3 never does; between equal non-weak paths the first one stays.
                if (atual.Tier <= t)
                {
                    // mesmo tier: se o atual veio marcado como fraca e o novo
                    // caminho nao, o novo substitui e limpa o fraca
                    if (atual.Fraca && !fraca && atual.Tier == t)
                    {
                        mapa[prefab] = new Resultado(t, origem, onde, false);
                        return true;
                    }
                    return false;
                }
            }
            mapa[prefab] = new Resultado(t, origem, onde, fraca);
            return true;
        }

        // Menor tier entre as ferramentas com ao menos esse nivel e do tipo pedido
        // (1 corta, 2 escava). 0 = sem exigencia, -1 = nenhuma ferramenta serve.
        private static int CustoFerramenta(int nivel, int tipo,
                                           List<Ferramenta> ferramentas,
                                           Dictionary<string, Resultado> tier)
        {
            if (ferramentas == null) return 0;
            // Level 0 or less with the Qualquer type needs no tool; any other type still needs a
            // tool of that kind even with no level.
            if (nivel <= 0 && tipo == Tipo.Qualquer) return 0;
            int melhor = int.MaxValue;
            for (int i = 0; i < ferramentas.Count; i++)
            {
                var f = ferramentas[i];
                if (f == null || f.Nivel < nivel) continue;
                if (tipo == Tipo.Corte && !f.Corta) continue;
                if (tipo == Tipo.Escavacao && !f.Escava) continue;
                Resultado r;
                // Tools with no tier in the given map, or known only through a weak result, cannot
                // meet a requirement.
                if (tier == null || !tier.TryGetValue(f.Prefab, out r) || r.Fraca) continue;
                if (r.Tier < melhor) melhor = r.Tier;
            }
            // -1 makes the caller skip the source for this round.
            return melhor == int.MaxValue ? -1 : melhor;
        }

        /// <summary>
        /// Equal counts plus every key of a found in b with the same tier means both maps hold the
        /// same keys and tiers; origin, location and weak flag are ignored.
        /// </summary>
        private static bool Igual(Dictionary<string, Resultado> a, Dictionary<string, Resultado> b)
        {
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
            {
                Resultado r;
                if (!b.TryGetValue(kv.Key, out r)) return false;
                if (r.Tier != kv.Value.Tier) return false;
            }
            return true;
        }
    }
}
