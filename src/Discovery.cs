/*
 * Runs shared discovery in the game. Harmony postfixes on AddKnownRecipe and AddKnownPiece call
 * Learned. On a client, Learned queues names in _toSend and Tick sends them to the server in
 * batches. On the server, Contribute keeps the new shareable names in the per-world set _world,
 * saves it, and Broadcasts them to validated peers. Receive passes packets to Contribute on the
 * server, and on a client to Apply, which adds names to the local player's private known set and
 * refreshes the build pieces. Names that arrive before the player exists wait in _toApply for
 * OnLocalSpawn, AfterSpawn applies them again after other plugins, and Forget resets everything
 * between worlds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace RecipeGate
{
    // All shared-discovery state, isolated from the rest: it depends on Player's
    // private state. DiscoveryCore holds the pure logic; all of this is UI, files and network.
    internal static class Discovery
    {
        /// <summary>
        /// Broadcast and Tick both invoke this RPC name, so server and clients must use the same
        /// string.
        /// </summary>
        internal const string Channel = "aldarix.recipegate.discovery.1";

        // Names reported by this client and not yet sent to the server.
        private static readonly HashSet<string> _toSend = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The reflection handles are looked up on first use and then reused.
        /// </summary>
        private static FieldInfo _knownRecipesField;
        private static MethodInfo _refreshPieces;

        // Server: the world's shared discovery, and the file it is saved in (null while it must
        // not be overwritten).
        private static HashSet<string> _world;
        private static string _worldFile;

        // Lists of the world migrated from the old location: each one is taken
        // when its world loads for the first time, and removed from memory at that point.
        private static Dictionary<string, HashSet<string>> _legacyLists;
        /// <summary>
        /// This is a realtimeSinceStartup deadline; 0 lets the next Tick send right away.
        /// </summary>
        private static float _nextSend;
        /// <summary>
        /// This flag makes the server-character import run once per world, until Forget clears it.
        /// </summary>
        private static bool _imported;

        internal static bool IsActive()
        {
            // A missing config entry counts as enabled.
            return RecipeGatePlugin.SharedDiscovery == null || RecipeGatePlugin.SharedDiscovery.Value;
        }

        /// <summary>
        /// Returns the player's live private set itself, so Apply changes what the character knows
        /// by adding to it. Returns null when there is no player or the field is not found.
        /// </summary>
        internal static HashSet<string> KnownRecipes(Player player)
        {
            if (player == null) return null;
            if (_knownRecipesField == null) _knownRecipesField = AccessTools.Field(typeof(Player), "m_knownRecipes");
            return _knownRecipesField == null ? null : _knownRecipesField.GetValue(player) as HashSet<string>;
        }

        // ---- names -> recipe/piece: restricted to what is publicly shareable ----
        //
        // A name is shared only when it belongs to an enabled recipe or piece that
        // the gate does not lock.
        private static ObjectDB _catalogOf;
        private static Dictionary<string, Recipe> _recipes;
        private static Dictionary<string, Piece> _pieces;

        private static void BuildCatalog()
        {
            var db = ObjectDB.instance;
            // The catalog is rebuilt only when ObjectDB.instance is a different object from the
            // one it was built from.
            if (db != null && ReferenceEquals(db, _catalogOf) && _recipes != null) return;
            _catalogOf = db;
            _recipes = new Dictionary<string, Recipe>(StringComparer.Ordinal);
            _pieces = new Dictionary<string, Piece>(StringComparer.Ordinal);
            // With no ObjectDB, _recipes is null, and IsShareable treats that as "nothing is
            // shareable".
            if (db == null) { _recipes = null; return; }

            for (var i = 0; i < db.m_recipes.Count; i++)
            {
                var r = db.m_recipes[i];
                if (r == null || r.m_item == null || !r.m_enabled) continue;
                var name = r.m_item.m_itemData.m_shared.m_name;
                // When several enabled recipes produce items with the same name, the first one is
                // kept.
                if (string.IsNullOrEmpty(name) || _recipes.ContainsKey(name)) continue;
                _recipes.Add(name, r);
            }

            // The set makes sure a piece table referenced by several items is scanned only once.
            var tables = new HashSet<PieceTable>();
            for (var i = 0; i < db.m_items.Count; i++)
            {
                var go = db.m_items[i];
                var drop = go == null ? null : go.GetComponent<ItemDrop>();
                var table = drop == null ? null : drop.m_itemData.m_shared.m_buildPieces;
                if (table == null || !tables.Add(table) || table.m_pieces == null) continue;
                for (var j = 0; j < table.m_pieces.Count; j++)
                {
                    var piece = table.m_pieces[j] == null ? null : table.m_pieces[j].GetComponent<Piece>();
                    if (piece == null || !piece.m_enabled || string.IsNullOrEmpty(piece.m_name)) continue;
                    if (_pieces.ContainsKey(piece.m_name)) continue;
                    _pieces.Add(piece.m_name, piece);
                }
            }
        }

        // Public knowledge for this name: a known recipe or piece that the gate does not lock.
        private static bool IsShareable(string itemName)
        {
            BuildCatalog();
            if (_recipes == null) return false;
            Recipe r;
            // Recipes are looked up before pieces, so a name present in both is judged by the
            // recipe's lock.
            if (_recipes.TryGetValue(itemName, out r))
                return !Gate.IsRecipeLocked(r);
            Piece p;
            return _pieces.TryGetValue(itemName, out p) && !Gate.IsPieceLocked(p);
        }

        // ---- dedicated server: shared world list, per world ----

        // An older build kept its lists under BepInEx/config/aldarix.recipegate. They are read
        // into memory once, taken up by their world when it loads, and the old folder is removed.
        internal static void ImportLegacyFiles()
        {
            // The keys are file names in the form WorldFileName produces, compared without regard
            // to case, so LoadWorld can look a list up by its own file name.
            _legacyLists = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var legacy = Path.Combine(BepInEx.Paths.ConfigPath, RecipeGatePlugin.GUID);
            try
            {
                var list = Path.Combine(legacy, "shared-discovery");
                if (Directory.Exists(list))
                    foreach (var file in Directory.GetFiles(list, "*.txt"))
                        try { _legacyLists[Path.GetFileName(file)] = DiscoveryCore.ReadAll(File.ReadAllText(file, Encoding.UTF8)); }
                        catch (Exception e) { RecipeGatePlugin.Detalhe("legacy shared discovery file skipped: " + e.Message); }

                if (Directory.Exists(legacy))
                {
                    // The old folder is deleted recursively once its lists are read, so those
                    // lists live on in memory until their world loads and saves them. If the
                    // deletion fails, the outer catch logs it, and the lists already read are kept.
                    Directory.Delete(legacy, true);
                    RecipeGatePlugin.Log.LogInfo("removed the old RecipeGate folder from BepInEx/config; " + _legacyLists.Count + " world list(s) kept for this session.");
                }
            }
            catch (Exception e) { RecipeGatePlugin.Log.LogWarning("could not remove the old RecipeGate folder from BepInEx/config: " + e.Message); }
        }

        private static bool LoadWorld()
        {
            // Once loaded, the set stays cached until Forget.
            if (_world != null) return true;
            var zn = ZNet.instance;
            if (zn == null || !zn.IsServer()) return false;

            // The name of the world repeats and a wipe starts another one under the same name,
            // hence the UID: a file shared by two worlds would let what is learned in one show
            // up in the other. The migration ran at load, before any ZNet existed — only now the UID is available.
            var uid = zn.GetWorldUID();
            // A UID of 0 returns false without caching anything, so the load is tried again on the
            // next call.
            if (uid == 0) return false;
            var file = DiscoveryCore.WorldFileName(zn.GetWorldName(), uid);
            // The list is saved in the cache folder, outside the old folder ImportLegacyFiles
            // removes. An unreadable file starts an empty list that is never written over it.
            _worldFile = Path.Combine(RecipeGatePlugin.DiretorioDoCache(), "shared-discovery", file);
            try { _world = File.Exists(_worldFile) ? DiscoveryCore.ReadAll(File.ReadAllText(_worldFile, Encoding.UTF8)) : new HashSet<string>(StringComparer.Ordinal); }
            catch (Exception e)
            {
                RecipeGatePlugin.Log.LogWarning("could not read shared discovery (" + e.Message + "); starting an empty list without overwriting the file.");
                _world = new HashSet<string>(StringComparer.Ordinal);
                _worldFile = null;
            }
            HashSet<string> legacy;
            // The legacy list for this file name is merged once and then removed, so a later load
            // cannot merge it again.
            if (_legacyLists != null && _legacyLists.TryGetValue(file, out legacy))
            {
                _world.UnionWith(legacy);
                _legacyLists.Remove(file);
                Save();
            }
            RecipeGatePlugin.Detalhe("shared discovery: " + _world.Count + " name(s) for this world.");
            return true;
        }

        private static void Contribute(IEnumerable<string> itemNames, ZRpc origin)
        {
            if (!IsActive() || !LoadWorld()) return;
            // NewNames drops invalid names, duplicates and names already in the world. The loop
            // then adds only shareable names until the cap. For example, a world holding 19998
            // names with five new shareable ones takes two; the other three are dropped and not
            // announced.
            var newOnes = DiscoveryCore.NewNames(_world, itemNames);
            var added = new List<string>();
            for (var i = 0; i < newOnes.Count && _world.Count < DiscoveryCore.MaxPerWorld; i++)
            {
                if (!IsShareable(newOnes[i]))
                    // Locked or unknown here: neither kept nor announced.
                    continue;
                _world.Add(newOnes[i]);
                added.Add(newOnes[i]);
            }
            if (added.Count == 0) return;
            RecipeGatePlugin.Detalhe("shared discovery: +" + added.Count + " (" + string.Join(", ", added.ToArray()) + ").");
            Save();
            // Every validated peer gets the new names, including the one that reported them.
            Broadcast(added, false, null);
            // A hosting player has no connection to itself: its own learnings apply right away.
            if (Player.m_localPlayer != null) Apply(added, false);
        }

        // A failed write is logged; the next change writes the whole list again.
        private static void Save()
        {
            if (_worldFile == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_worldFile));
                File.WriteAllText(_worldFile, DiscoveryCore.SerializeNames(_world), new UTF8Encoding(false));
            }
            catch (Exception e) { RecipeGatePlugin.Log.LogWarning("could not save shared discovery: " + e.Message); }
        }

        private static void Broadcast(List<string> itemNames, bool isInitial, ZRpc onlyTo)
        {
            if (ZNet.instance == null || itemNames.Count == 0) return;
            // The list is split once and the same batches go to every peer.
            var batches = DiscoveryCore.Batches(itemNames, DiscoveryCore.MaxPerPacket);
            var peers = ZNet.instance.GetPeers();
            for (var p = 0; p < peers.Count; p++)
            {
                var peer = peers[p];
                if (peer == null || peer.m_rpc == null || !Network.IsPeerValidated(peer.m_rpc)) continue;
                // With onlyTo set, only that connection is sent to, and only if it is also
                // validated.
                if (onlyTo != null && !ReferenceEquals(peer.m_rpc, onlyTo)) continue;
                for (var b = 0; b < batches.Count; b++)
                {
                    try { peer.m_rpc.Invoke(Channel, DiscoveryCore.Pack(isInitial, batches[b])); }
                    catch (Exception e)
                    {
                        RecipeGatePlugin.Log.LogWarning("failed to send shared discovery: " + e.Message);
                        // A failed send stops the remaining batches for that peer only; the other
                        // peers are still sent to.
                        break;
                    }
                }
            }
        }

        internal static void SendAll(ZRpc rpc)
        {
            // The whole world list goes to one connection flagged as initial, so the client shows
            // a summary instead of one message per name. An empty world sends nothing.
            if (!IsActive() || !LoadWorld() || _world.Count == 0) return;
            Broadcast(new List<string>(_world), true, rpc);
        }

        // ---- recipients: client and server ----
        internal static void Receive(ZRpc rpc, ZPackage packet)
        {
            if (ZNet.instance == null) return;
            bool isInitial; List<string> itemNames;
            var ok = false;
            try { ok = DiscoveryCore.TryRead(packet, out isInitial, out itemNames); }
            catch { ok = false; isInitial = false; itemNames = null; }
            if (ZNet.instance.IsServer())
            {
                // The server accepts only packets from validated peers that parse completely.
                if (!Network.IsPeerValidated(rpc) || !ok)
                { RecipeGatePlugin.Detalhe("shared discovery packet ignored (unvalidated peer or invalid packet)."); return; }
                Contribute(itemNames, rpc);
                return;
            }
            // Client: only accepted from the authenticated server connection, so another
            // peer cannot invent recipes on someone's client.
            if (!ReferenceEquals(rpc, Network.ServerConnection) || !ok)
            { RecipeGatePlugin.Detalhe("shared discovery packet ignored outside the authenticated server connection."); return; }
            // _received stops growing at MaxPerWorld. Names past that point are still applied now
            // but are not applied again after a later spawn.
            for (var i = 0; i < itemNames.Count && _received.Count < DiscoveryCore.MaxPerWorld; i++) _received.Add(itemNames[i]);
            Apply(itemNames, isInitial);
        }

        // Names received from the server, kept so they can be applied again after spawn.
        private static readonly HashSet<string> _received = new HashSet<string>(StringComparer.Ordinal);

        // Names that arrived before the character was created — there are no known recipes
        // on the client yet. Held on to and applied when it arrives:
        // otherwise the hammer only gets them at the next login.
        private static readonly List<string> _toApply = new List<string>();
        /// <summary>
        /// Stays true only while every queued batch was an initial sync; one live unlock queued
        /// alongside makes the whole group non-initial.
        /// </summary>
        private static bool _toApplyInitial = true;

        private static void Apply(List<string> itemNames, bool isInitial)
        {
            var player = Player.m_localPlayer;
            var known = KnownRecipes(player);
            // Without a player or its known set, the names are queued instead. For example, an
            // initial batch followed by a non-initial one leaves _toApplyInitial false.
            if (known == null) { _toApply.AddRange(itemNames); _toApplyInitial = _toApplyInitial && isInitial; return; }
            var newOnes = DiscoveryCore.NewNames(known, itemNames);
            if (newOnes.Count == 0) return;
            // Only names the character does not know yet are added, so applying the same list
            // again changes nothing and shows no message.
            for (var i = 0; i < newOnes.Count; i++) known.Add(newOnes[i]);
            try
            {
                // Calling Player.UpdateAvailablePiecesList makes newly added piece names show up
                // in the build menu without relogging.
                if (_refreshPieces == null) _refreshPieces = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
                if (_refreshPieces != null) _refreshPieces.Invoke(player, null);
            }
            catch (Exception e) { RecipeGatePlugin.Detalhe("could not refresh the hammer after shared discovery: " + e.Message); }
            Notify(newOnes, isInitial);
            RecipeGatePlugin.Detalhe("shared discovery applied: " + newOnes.Count + " name(s).");
        }

        // Few new unlocks appear one by one. The initial join sync and larger groups are
        // summarized in one message.
        private static void Notify(List<string> newOnes, bool isInitial)
        {
            var hud = MessageHud.instance;
            if (hud == null) return;
            try
            {
                // Five or fewer live unlocks are shown one by one with their icon. A name found in
                // neither catalog shows nothing. For example, 6 names show "6 recipes unlocked by
                // your group" instead.
                if (!isInitial && newOnes.Count <= 5)
                {
                    BuildCatalog();
                    for (var i = 0; i < newOnes.Count; i++)
                    {
                        Recipe r;
                        if (_recipes != null && _recipes.TryGetValue(newOnes[i], out r))
                            hud.QueueUnlockMsg(r.m_item.m_itemData.GetIcon(), "$msg_newrecipe", newOnes[i]);
                        else
                        {
                            Piece p;
                            if (_pieces != null && _pieces.TryGetValue(newOnes[i], out p))
                                hud.QueueUnlockMsg(p.m_icon, "$msg_newpiece", newOnes[i]);
                        }
                    }
                    return;
                }
                hud.ShowMessage(MessageHud.MessageType.TopLeft, GroupUnlockText(newOnes.Count), 0, null, false, true);
            }
            catch (Exception e) { RecipeGatePlugin.Detalhe("shared discovery message failed: " + e.Message); }
        }

        private static string GroupUnlockText(int count)
        {
            // Only this exact language name gets the Portuguese text; every other language gets
            // English.
            var portuguese = Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Portuguese_Brazilian";
            if (portuguese) return count == 1 ? "1 receita liberada pelo seu grupo" : count + " receitas liberadas pelo seu grupo";
            return count == 1 ? "1 recipe unlocked by your group" : count + " recipes unlocked by your group";
        }

        // ---- learnings being recorded ----
        internal static void Learned(Player player, string itemName)
        {
            // Learning by any Player other than the local one is ignored.
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer)) return;
            if (!DiscoveryCore.IsValidName(itemName)) return;
            // A host has no server connection to report to, so it contributes directly.
            if (RecipeGatePlugin.IsServer()) { Contribute(new[] { itemName }, null); return; }
            _toSend.Add(itemName);
        }

        // Everything the local player already knows is reported, not only what it learns from now on.
        internal static void ReportAll()
        {
            var player = Player.m_localPlayer;
            var known = KnownRecipes(player);
            if (known == null) return;
            // The set is copied before Contribute enumerates it, because Apply adds to this same
            // set.
            if (RecipeGatePlugin.IsServer()) { Contribute(new List<string>(known), null); return; }
            foreach (var name in known) _toSend.Add(name);
            // Immediately: otherwise the 2 s of the loop go by first.
            _nextSend = 0f;
        }

        internal static void SendAllSafe(ZRpc rpc)
        {
            // Failures are logged rather than thrown, so a send error does not escape into the
            // caller.
            try { SendAll(rpc); }
            catch (Exception e)
            {
                RecipeGatePlugin.Log.LogWarning("shared discovery not sent to a client: " + e.Message);
            }
        }

        internal static void ReportAllSafe()
        {
            try { ReportAll(); }
            catch (Exception e)
            {
                RecipeGatePlugin.Log.LogWarning("shared discovery not reported: " + e.Message);
            }
        }

        // When the local player spawns: apply what arrived before it existed (on a host,
        // the world's list), then report everything it knows.
        internal static void OnLocalSpawn(Player player)
        {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer)) return;
            // On a host, the world list is queued too, so the host's own character receives it.
            if (RecipeGatePlugin.IsServer() && IsActive() && LoadWorld()) _toApply.AddRange(_world);
            if (_toApply.Count > 0)
            {
                var batch = new List<string>(_toApply);
                var initial = _toApplyInitial;
                _toApply.Clear();
                _toApplyInitial = true;
                // More than five queued names are treated as initial. For example, three live
                // unlocks are shown one by one, but eight are summarized in one message.
                Apply(batch, initial || batch.Count > 5);
            }
            // Reporting happens after applying, so names just received are sent back as well; the
            // server's NewNames drops them as already known.
            ReportAll();
        }

        // Called after the spawn postfixes of other plugins (see AfterSpawnPatch), which may
        // replace the character's known recipes: the world's or received names are applied again.
        internal static void AfterSpawn(Player player)
        {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || !IsActive()) return;
            List<string> batch;
            if (RecipeGatePlugin.IsServer())
            {
                if (!LoadWorld()) return;
                // The server applies its whole world list again, while a client uses what it has
                // received from the server. Passing true keeps any message to a single summary.
                batch = new List<string>(_world);
            }
            else batch = new List<string>(_received);
            if (batch.Count > 0) Apply(batch, true);
        }

        // Characters loaded by the Better Server Characters mod are invisible to everything that follows the
        // game's own save. So they are read from the mod's own files, once per running server, when shared
        // discovery first needs the world.
        private static void ImportServerProfiles()
        {
            // The import waits until Mapa.Pronto, the other mod's availability and a loaded
            // world all hold.
            if (_imported || !IsActive() || !Mapa.Pronto || !ServerProfiles.Available() || !LoadWorld()) return;
            // The flag is set before the import runs, so a failed import is not retried until
            // Forget.
            _imported = true;
            try
            {
                int profiles, failed;
                var names = ServerProfiles.Import(out profiles, out failed);
                // Counting before and after shows how many names the import actually added after
                // filtering and the cap.
                var before = _world.Count;
                Contribute(names, null);
                RecipeGatePlugin.Log.LogInfo("shared discovery: read " + profiles + " server-side character(s)" + (failed > 0 ? ", " + failed + " unreadable" : "") + "; " + (_world.Count - before) + " new name(s) for this world.");
            }
            catch (Exception e)
            {
                RecipeGatePlugin.Log.LogWarning("could not read server-side characters: " + e.Message);
            }
        }

        // ---- loop: reported names go to the server in batches, at most every 2 s ----
        internal static void Tick()
        {
            ImportServerProfiles();
            if (_toSend.Count == 0 || Time.realtimeSinceStartup < _nextSend) return;
            // Only clients send reports; a server contributes directly.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            var connection = Network.ServerConnection;
            if (connection == null || !connection.IsConnected() || !Network.ServerStateAvailable) return;
            // The deadline moves forward before sending, so a failed attempt waits 2 s before the
            // next one.
            _nextSend = Time.realtimeSinceStartup + 2f;
            var batches = DiscoveryCore.Batches(_toSend, DiscoveryCore.MaxPerPacket);
            try
            {
                for (var b = 0; b < batches.Count; b++)
                    connection.Invoke(Channel, DiscoveryCore.Pack(false, batches[b]));
                // The pending names are cleared only when every batch went out. After a failure
                // all of them are sent again, and the server ignores those it already has.
                _toSend.Clear();
            }
            catch (Exception e)
            {
                RecipeGatePlugin.Detalhe("shared discovery report postponed: " + e.Message);
            }
        }

        // Resets all state, so the next world is read and reported again.
        internal static void Forget()
        {
            // _legacyLists is kept, so a world loaded later in the same process can still take its
            // migrated list.
            _world = null;
            _toSend.Clear();
            _toApply.Clear();
            _toApplyInitial = true;
            _received.Clear();
            _nextSend = 0f;
            _imported = false;
            _catalogOf = null;
            _recipes = null;
            _pieces = null;
        }
    }

    // Runs after the spawn postfixes of other plugins, server characters among them.
    [HarmonyPatch(typeof(Game), "SpawnPlayer")]
    internal static class AfterSpawnPatch
    {
        /// <summary>
        /// HarmonyAfter and the lowest priority order this postfix after the server-characters mod
        /// and other postfixes, so names are applied once a replaced known set is in place.
        /// </summary>
        [HarmonyAfter(ServerProfiles.ServerProfilesModGuid)]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            try
            {
                var player = Player.m_localPlayer;
                RecipeGatePlugin.MigrarEspera(player);
                Descoberta.AoSurgir(player);
                // The names are applied first, then Gate.RefreshRecipes runs on the player when
                // the plugin is on.
                if (player != null && RecipeGatePlugin.Ligado()) Gate.RefreshRecipes(player);
            }
            catch (Exception e)
            {
                RecipeGatePlugin.Log.LogError("shared discovery after spawn: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "AddKnownRecipe")]
    internal static class LearnedRecipePatch
    {
        /// <summary>
        /// Runs after the game has recorded the recipe. The shared name of the crafted item is what
        /// gets reported, and exceptions are logged so the game's call is not affected.
        /// </summary>
        private static void Postfix(Player __instance, Recipe recipe)
        {
            try
            {
                if (recipe != null && recipe.m_item != null)
                    Descoberta.Aprendeu(__instance, recipe.m_item.m_itemData.m_shared.m_name);
            }
            catch (Exception e) { RecipeGatePlugin.Detalhe("shared discovery (recipe): " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "AddKnownPiece")]
    internal static class LearnedPiecePatch
    {
        /// <summary>
        /// Runs after the game has recorded the piece, reporting the piece's name. Exceptions are
        /// only logged.
        /// </summary>
        private static void Postfix(Player __instance, Piece piece)
        {
            try
            {
                if (piece != null) Descoberta.Aprendeu(__instance, piece.m_name);
            }
            catch (Exception e) { RecipeGatePlugin.Detalhe("shared discovery (piece): " + e.Message); }
        }
    }
}
