/*
 * Shares recipe and piece discoveries with everyone in a world. Postfixes on Player.AddKnownRecipe
 * and AddKnownPiece catch learning and route it through Aprendeu: the server merges the name
 * straight into the world set via Contribuir, while a client queues it in _aEnviar for Atualizar
 * to send over Canal. Contribuir keeps only new names that the catalog shows as unlocked, marks
 * the set for a throttled save, broadcasts the additions to validated peers and applies them
 * locally. Receber handles the same packets on both sides. Names that arrive before a local player
 * exists wait in _aAplicar until AoSurgir, and Esquecer saves and clears all per-world state.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RecipeGate
{
    // Uma pessoa descobrindo é a descoberta do mundo inteiro: receita é combinada uma vez,
    // peça é construída uma vez. Quem liga depois já começa desbloqueado.
    internal static class Descoberta
    {
        internal const string Canal = "aldarix.recipegate.discovery.1";

        /// <summary>
        /// Reflection handles cached on first use; m_knownRecipes serves as the local player's set
        /// of known names.
        /// </summary>
        private static FieldInfo _conhecidas;
        private static MethodInfo _atualizaPecas;
        private static HashSet<string> _mundo;        // tudo que este mundo já descobriu, já filtrado pela política
        private static string _arquivo;               // null se não der para guardar em disco agora
        /// <summary>
        /// Set when _mundo has gained names not yet written; Gravar clears it and restores it on
        /// failure.
        /// </summary>
        private static bool _sujo;
        /// <summary>
        /// Times in Time.realtimeSinceStartup seconds: saves happen at least 5 s apart, and client
        /// sends at least 2 s apart.
        /// </summary>
        private static float _proximaGravacao;
        private static float _proximoEnvio;
        /// <summary>
        /// Set once the ServerCharacters import has been attempted for this world, so it runs at
        /// most once until Esquecer.
        /// </summary>
        private static bool _importado;

        /// <summary>
        /// Client outbox of names learned locally; because it is a set, repeats collapse before
        /// sending.
        /// </summary>
        private static readonly HashSet<string> _aEnviar = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<string> _aAplicar = new List<string>();
        /// <summary>
        /// Stays true only while every queued batch was an initial one; see Aplicar.
        /// </summary>
        private static bool _aAplicarInicial = true;

        internal static bool Ativo()
        {
            // Sharing is on when the config entry is missing or set to true.
            return RecipeGatePlugin.SharedDiscovery == null || RecipeGatePlugin.SharedDiscovery.Value;
        }

        internal static HashSet<string> Conhecidas(Player player)
        {
            if (player == null)
                return null;
            if (_conhecidas == null)
                _conhecidas = AccessTools.Field(typeof(Player), "m_knownRecipes");
            // Returns null when there is no player or the field cannot be found, which callers
            // treat as no local character.
            return _conhecidas == null ? null : _conhecidas.GetValue(player) as HashSet<string>;
        }

        // Catálogo das receitas e peças ativas do mundo, refeito quando o ObjectDB muda.
        private static ObjectDB _catalogoDe;
        private static Dictionary<string, Recipe> _receitas;
        private static Dictionary<string, Piece> _pecas;

        private static void Catalogo()
        {
            ObjectDB db = ObjectDB.instance;
            // Reused while the same ObjectDB instance is alive; a new instance, or none at all,
            // forces a rebuild.
            if (db != null && ReferenceEquals(db, _catalogoDe) && _receitas != null)
                return;
            _catalogoDe = db;
            _receitas = new Dictionary<string, Recipe>(StringComparer.Ordinal);
            _pecas = new Dictionary<string, Piece>(StringComparer.Ordinal);
            if (db == null)
            {
                // With no ObjectDB, a null _receitas marks the catalog unusable, so Liberada
                // refuses every name.
                _receitas = null;
                return;
            }

            for (int i = 0; i < db.m_recipes.Count; i++)
            {
                Recipe r = db.m_recipes[i];
                if (r == null || r.m_item == null || !r.m_enabled)
                    continue;
                string nome = r.m_item.m_itemData.m_shared.m_name;
                // Keyed by the crafted item's shared name; when several recipes make the same
                // item, the first one wins.
                if (!string.IsNullOrEmpty(nome) && !_receitas.ContainsKey(nome))
                    _receitas.Add(nome, r);
            }

            // Peças de toda tabela de construção dos itens.
            HashSet<PieceTable> tabelas = new HashSet<PieceTable>();
            // Pieces are collected from every build table reachable through items, and each table
            // is scanned only once.
            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject itemPrefab = db.m_items[i];
                ItemDrop drop = itemPrefab == null ? null : itemPrefab.GetComponent<ItemDrop>();
                PieceTable tabela = drop == null ? null : drop.m_itemData.m_shared.m_buildPieces;
                if (tabela == null || !tabelas.Add(tabela) || tabela.m_pieces == null)
                    continue;
                for (int j = 0; j < tabela.m_pieces.Count; j++)
                {
                    Piece peca = tabela.m_pieces[j] == null ? null : tabela.m_pieces[j].GetComponent<Piece>();
                    if (peca != null && peca.m_enabled && !string.IsNullOrEmpty(peca.m_name) && !_pecas.ContainsKey(peca.m_name))
                        _pecas.Add(peca.m_name, peca);
                }
            }
        }

        /// <summary>
        /// A name is accepted only if the catalog knows it and Gate reports it unlocked. Recipes
        /// are checked before pieces, so a name present in both is judged as a recipe.
        /// </summary>
        private static bool Liberada(string nome)
        {
            Catalogo();
            if (_receitas == null)
                return false;
            Recipe receita;
            if (_receitas.TryGetValue(nome, out receita))
                return !Gate.IsRecipeLocked(receita);
            Piece peca;
            return _pecas.TryGetValue(nome, out peca) && !Gate.IsPieceLocked(peca);
        }

        private static bool CarregarMundo()
        {
            // Loaded once per world and kept until Esquecer.
            if (_mundo != null)
                return true;
            ZNet net = ZNet.instance;
            // Only the server keeps a world list. A zero world uid also means not ready, so
            // callers skip and retry later.
            if (net == null || !net.IsServer())
                return false;
            long uid = net.GetWorldUID();
            if (uid == 0)
                return false;

            // The file lives under the config folder:
            // <config>/<GUID>/shared-discovery/<world>_<uid>.txt.
            string pasta = Path.Combine(Path.Combine(Paths.ConfigPath, RecipeGatePlugin.GUID), "shared-discovery");
            _arquivo = Path.Combine(pasta, DescobertaNucleo.NomeDoArquivo(net.GetWorldName(), uid));
            try
            {
                _mundo = File.Exists(_arquivo)
                    ? DescobertaNucleo.Ler(File.ReadAllText(_arquivo, Encoding.UTF8))
                    : new HashSet<string>(StringComparer.Ordinal);
            }
            catch (Exception ex)
            {
                RecipeGatePlugin.Log.LogWarning("could not read shared discovery (" + ex.Message +
                    "); starting an empty list without overwriting the file.");
                _mundo = new HashSet<string>(StringComparer.Ordinal);
                // A null _arquivo stops Gravar, so an unreadable file is never replaced by the
                // smaller in-memory list.
                _arquivo = null;
            }
            RecipeGatePlugin.Detalhe("shared discovery: " + _mundo.Count + " name(s) for this world.");
            return true;
        }

        private static void Gravar()
        {
            if (!_sujo || _mundo == null || _arquivo == null)
                return;
            // Cleared before writing, so a failure can set it again and let Atualizar retry.
            _sujo = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_arquivo));
                // Writing to a temporary file and then replacing or moving it means a failed write
                // never leaves a half-written list at the real path.
                string temporario = _arquivo + ".tmp";
                File.WriteAllText(temporario, DescobertaNucleo.Serializar(_mundo), new UTF8Encoding(false));
                if (File.Exists(_arquivo))
                    File.Replace(temporario, _arquivo, null);
                else
                    File.Move(temporario, _arquivo);
            }
            catch (Exception ex)
            {
                _sujo = true;
                RecipeGatePlugin.Log.LogWarning("could not save shared discovery: " + ex.Message);
            }
        }

        // Mesmo caminho para tudo que o mundo recebe: de um cliente, do ServerCharacters ou do
        // próprio servidor.
        private static void Contribuir(IEnumerable<string> nomes, ZRpc origem)
        {
            if (!Ativo() || !CarregarMundo())
                return;
            List<string> filtrados = DescobertaNucleo.Novos(_mundo, nomes);
            List<string> realmenteNovos = new List<string>();
            // Novos has already removed invalid, known and repeated names; Liberada then drops
            // locked or unknown ones, and the loop stops at MaxNoMundo.
            for (int i = 0; i < filtrados.Count && _mundo.Count < DescobertaNucleo.MaxNoMundo; i++)
            {
                if (!Liberada(filtrados[i]))
                    continue;
                _mundo.Add(filtrados[i]);
                realmenteNovos.Add(filtrados[i]);
            }
            if (realmenteNovos.Count == 0)
                return;

            _sujo = true;
            RecipeGatePlugin.Detalhe("shared discovery: +" + realmenteNovos.Count + " (" + string.Join(", ", realmenteNovos.ToArray()) + ").");
            // Broadcasts only the additions to every validated peer, and also applies them on a
            // host that has a local player.
            Transmitir(realmenteNovos, false, null);
            if (Player.m_localPlayer != null)
                Aplicar(realmenteNovos, false);
        }

        private static void Transmitir(List<string> nomes, bool inicial, ZRpc soPara)
        {
            if (ZNet.instance == null || nomes.Count == 0)
                return;
            // Every peer gets the same batches. A send failure stops the rest of that peer's
            // batches, but other peers are still tried.
            List<List<string>> lotes = DescobertaNucleo.Lotes(nomes, DescobertaNucleo.MaxPorPacote);
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer == null || peer.m_rpc == null || !Network.IsPeerValidated(peer.m_rpc))
                    continue; // só peer validado
                // With soPara set, only that connection receives the packets; this is how
                // EnviarTudo targets a single joiner.
                if (soPara != null && !ReferenceEquals(peer.m_rpc, soPara))
                    continue;
                for (int j = 0; j < lotes.Count; j++)
                {
                    try
                    {
                        peer.m_rpc.Invoke(Canal, DescobertaNucleo.Montar(inicial, lotes[j]));
                    }
                    catch (Exception ex)
                    {
                        RecipeGatePlugin.Log.LogWarning("failed to send shared discovery: " + ex.Message);
                        break;
                    }
                }
            }
        }

        internal static void EnviarTudo(ZRpc rpc)
        {
            if (!Ativo() || !CarregarMundo() || _mundo.Count == 0)
                return;
            // Sends a copy of the whole world set flagged as initial, so the receiver shows one
            // summary line instead of a popup per name.
            Transmitir(new List<string>(_mundo), true, rpc);
        }

        internal static void Receber(ZRpc rpc, ZPackage pacote)
        {
            if (ZNet.instance == null)
                return;
            bool inicial;
            List<string> nomes;
            bool lido;
            // A truncated or malformed package may throw while being read; any exception counts as
            // an unreadable packet.
            try { lido = DescobertaNucleo.TentarLer(pacote, out inicial, out nomes); }
            catch { lido = false; inicial = false; nomes = null; }

            if (ZNet.instance.IsServer())
            {
                // The server accepts contributions only from peers that Network reports as
                // validated, and the names must still pass Contribuir's filters.
                if (!Network.IsPeerValidated(rpc) || !lido)
                {
                    RecipeGatePlugin.Detalhe("shared discovery packet ignored (unvalidated peer or invalid packet).");
                    return;
                }
                Contribuir(nomes, rpc);
                return;
            }

            // No cliente, só vale o que vem da conexão com o servidor.
            if (!ReferenceEquals(rpc, Network.ServerConnection) || !lido)
            {
                RecipeGatePlugin.Detalhe("shared discovery packet ignored outside the authenticated server connection.");
                return;
            }
            // A client applies packets from the server connection directly; Aplicar still skips
            // names the character already knows.
            Aplicar(nomes, inicial);
        }

        private static void Aplicar(List<string> nomes, bool inicial)
        {
            Player player = Player.m_localPlayer;
            HashSet<string> conhecidas = Conhecidas(player);
            if (conhecidas == null)
            {
                // Sem personagem: guarda e aplica quando ele surgir.
                _aAplicar.AddRange(nomes);
                // The queued lot counts as initial only if every batch added while waiting was
                // initial.
                _aAplicarInicial &= inicial;
                return;
            }

            // Only names the character does not yet know are added and announced.
            List<string> novos = DescobertaNucleo.Novos(conhecidas, nomes);
            if (novos.Count == 0)
                return;
            foreach (string nome in novos)
                conhecidas.Add(nome);

            // Atualiza a lista de peças disponíveis do martelo.
            try
            {
                // Invokes the private UpdateAvailablePiecesList so the player's piece list
                // reflects the added names; a failure is only logged, because the names have
                // already been added.
                if (_atualizaPecas == null)
                    _atualizaPecas = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
                if (_atualizaPecas != null)
                    _atualizaPecas.Invoke(player, null);
            }
            catch (Exception ex)
            {
                RecipeGatePlugin.Detalhe("could not refresh the hammer after shared discovery: " + ex.Message);
            }

            Avisar(novos, inicial);
            RecipeGatePlugin.Detalhe("shared discovery applied: " + novos.Count + " name(s).");
        }

        // Poucos nomes: o sprite certo para cada um; em massa: uma linha só, sem empilhar.
        private static void Avisar(List<string> novos, bool inicial)
        {
            MessageHud hud = MessageHud.instance;
            if (hud == null)
                return;
            try
            {
                // Example: a normal broadcast of 3 names queues 3 unlock popups, while an initial
                // sync or 6 or more names shows one top-left line with the count instead. Names
                // not found in the catalog get no popup.
                if (!inicial && novos.Count <= 5)
                {
                    Catalogo();
                    for (int i = 0; i < novos.Count; i++)
                    {
                        Recipe receita;
                        Piece peca;
                        if (_receitas != null && _receitas.TryGetValue(novos[i], out receita))
                            hud.QueueUnlockMsg(receita.m_item.m_itemData.GetIcon(), "$msg_newrecipe", novos[i]);
                        else if (_pecas != null && _pecas.TryGetValue(novos[i], out peca))
                            hud.QueueUnlockMsg(peca.m_icon, "$msg_newpiece", novos[i]);
                    }
                    return;
                }

                hud.ShowMessage(MessageHud.MessageType.TopLeft,
                    novos.Count + " recipe(s) unlocked by your group", 0, null, false, true);
            }
            catch (Exception ex)
            {
                RecipeGatePlugin.Detalhe("shared discovery message failed: " + ex.Message);
            }
        }

        // Só conta o que o jogador local aprende.
        internal static void Aprendeu(Player player, string nome)
        {
            // Only the local player's learning counts; other Player instances on this machine are
            // ignored.
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || !DescobertaNucleo.NomeValido(nome))
                return;
            // A host records the name straight into the world set; a client queues it for
            // Atualizar to send.
            if (RecipeGatePlugin.IsServer())
            {
                Contribuir(new[] { nome }, null);
                return;
            }
            _aEnviar.Add(nome);
        }

        // Sobe tudo o que o personagem local já conhece.
        internal static void ReportarTudo()
        {
            Player player = Player.m_localPlayer;
            HashSet<string> conhecidas = Conhecidas(player);
            if (conhecidas == null)
                return;
            if (RecipeGatePlugin.IsServer())
            {
                Contribuir(new List<string>(conhecidas), null);
                return;
            }
            foreach (string nome in conhecidas)
                _aEnviar.Add(nome);
            // Zeroing the timer lets the next Atualizar send at once instead of waiting out the 2
            // s gap.
            _proximoEnvio = 0f; // envia na próxima atualização
        }

        /// <summary>
        /// Keeps a failure while serving a joiner from escaping to the caller; it is logged
        /// instead.
        /// </summary>
        internal static void EnviarTudoSemFalhar(ZRpc rpc)
        {
            try { EnviarTudo(rpc); }
            catch (Exception ex) { RecipeGatePlugin.Log.LogWarning("shared discovery not sent to a client: " + ex.Message); }
        }

        /// <summary>
        /// Same guard for reporting the local character's known names.
        /// </summary>
        internal static void ReportarTudoSemFalhar()
        {
            try { ReportarTudo(); }
            catch (Exception ex) { RecipeGatePlugin.Log.LogWarning("shared discovery not reported: " + ex.Message); }
        }

        // Há personagem local de novo.
        internal static void AoSurgir(Player player)
        {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer))
                return;
            // On a host, the whole world list is queued so its own character also gets everything
            // already discovered.
            if (RecipeGatePlugin.IsServer() && Ativo() && CarregarMundo())
                _aAplicar.AddRange(_mundo);
            if (_aAplicar.Count > 0)
            {
                List<string> guardados = new List<string>(_aAplicar);
                bool guardadosInicial = _aAplicarInicial;
                _aAplicar.Clear();
                _aAplicarInicial = true;
                // More than five names are treated as initial to avoid a stack of popups; for
                // example, 8 queued names show one summary line.
                Aplicar(guardados, guardadosInicial || guardados.Count > 5);
            }
            // Then uploads what the character already knows, so names it learned beforehand reach
            // the world too.
            ReportarTudo();
        }

        internal static void ImportarPerfisDoServidor()
        {
            // Runs at most once per world, only on a dedicated server with ServerCharacters and
            // only once Mapa.Pronto is true; otherwise it returns early so a later Atualizar can
            // try again.
            if (_importado || !Ativo() || !Mapa.Pronto || !PerfisDoServidor.Disponivel())
                return;
            if (!CarregarMundo())
                return;
            // Set before reading, so a failed import is not retried until Esquecer resets it.
            _importado = true;
            try
            {
                int perfis, falhas;
                List<string> deles = PerfisDoServidor.Importar(out perfis, out falhas);
                int antes = _mundo.Count;
                // Imported names pass the same filters as any contribution; the logged count is
                // how much _mundo grew.
                Contribuir(deles, null);
                RecipeGatePlugin.Log.LogInfo("shared discovery: read " + perfis + " ServerCharacters character(s)" +
                    (falhas > 0 ? ", " + falhas + " unreadable" : "") + "; " + (_mundo.Count - antes) + " new name(s) for this world.");
            }
            catch (Exception ex)
            {
                RecipeGatePlugin.Log.LogWarning("could not read ServerCharacters characters: " + ex.Message);
            }
        }

        // Guarda periódico (só se algo mudou) e descarga da fila de envio.
        internal static void Atualizar()
        {
            ImportarPerfisDoServidor();
            // Saving is throttled to one write every 5 s while the set is dirty.
            if (_sujo && Time.realtimeSinceStartup >= _proximaGravacao)
            {
                _proximaGravacao = Time.realtimeSinceStartup + 5f;
                Gravar();
            }

            if (_aEnviar.Count == 0 || Time.realtimeSinceStartup < _proximoEnvio)
                return;
            ZNet net = ZNet.instance;
            // Uploading happens only on a client whose server link is connected and whose server
            // state Network reports as available.
            if (net == null || net.IsServer())
                return;
            ZRpc conexao = Network.ServerConnection;
            if (conexao == null || !conexao.IsConnected() || !Network.ServerStateAvailable)
                return;

            // Set before sending, so a failure waits 2 s before the next attempt.
            _proximoEnvio = Time.realtimeSinceStartup + 2f;
            List<List<string>> lotes = DescobertaNucleo.Lotes(_aEnviar, DescobertaNucleo.MaxPorPacote);
            try
            {
                for (int i = 0; i < lotes.Count; i++)
                    conexao.Invoke(Canal, DescobertaNucleo.Montar(false, lotes[i]));
                // The outbox is cleared only after every batch has gone out. After a partial
                // failure, names are sent again, and the server's Novos drops those it already
                // holds.
                _aEnviar.Clear();
            }
            catch (Exception ex)
            {
                // Fica na fila para a próxima tentativa.
                RecipeGatePlugin.Detalhe("shared discovery report postponed: " + ex.Message);
            }
        }

        // Grava e larga o mundo em memória.
        internal static void Esquecer()
        {
            // Saves first, because Gravar needs _mundo and _arquivo, which are cleared next.
            Gravar();
            _mundo = null;
            _arquivo = null;
            _sujo = false;
            _aEnviar.Clear();
            _aAplicar.Clear();
            _aAplicarInicial = true;
            _proximoEnvio = 0f;
            _importado = false;
            // The catalog is dropped too, so the next world rebuilds it from its own ObjectDB.
            _catalogoDe = null;
            _receitas = null;
            _pecas = null;
        }
    }

    [HarmonyPatch(typeof(Player), "AddKnownRecipe")]
    internal static class AprendeuReceitaPatch
    {
        /// <summary>
        /// Runs after the game adds a recipe; the item's shared name is the same key the catalog
        /// uses. Exceptions are logged so they never escape the postfix.
        /// </summary>
        private static void Postfix(Player __instance, Recipe recipe)
        {
            try
            {
                if (recipe != null && recipe.m_item != null)
                    Descoberta.Aprendeu(__instance, recipe.m_item.m_itemData.m_shared.m_name);
            }
            catch (Exception ex) { RecipeGatePlugin.Detalhe("shared discovery (recipe): " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "AddKnownPiece")]
    internal static class AprendeuPecaPatch
    {
        /// <summary>
        /// Same as the recipe postfix, but for pieces, keyed by Piece.m_name as in the catalog.
        /// </summary>
        private static void Postfix(Player __instance, Piece piece)
        {
            try
            {
                if (piece != null)
                    Descoberta.Aprendeu(__instance, piece.m_name);
            }
            catch (Exception ex) { RecipeGatePlugin.Detalhe("shared discovery (piece): " + ex.Message); }
        }
    }
}
