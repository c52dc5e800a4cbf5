/*
 * Acts as a BepInEx plugin that withholds recipes until the world holds the boss key of each
 * material's tier. It binds the config and watches the cfg file to reload it. It registers the
 * network channels and applies the Harmony patches. On every frame it drains the recipe-refresh
 * queue, ticks Network and Descoberta, and, on a server, republishes the enforce world key.
 * ChaveDoMaterial picks a key from validated overrides or the derived map, and TemChave checks the
 * world's global keys with a per-frame cache. Per-world statics are rebuilt lazily and reset
 * together by EsquecerMundo.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RecipeGate
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(WapGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class RecipeGatePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// GUID also names the Harmony instance, the cache folder and the config subfolder that
        /// holds the reports.
        /// </summary>
        public const string GUID = "aldarix.recipegate";
        public const string NAME = "RecipeGate";
        public const string VERSION = "1.0.13";

        /// <summary>
        /// WAP's plugin id, used by the soft dependency attribute on the class.
        /// </summary>
        internal const string WapGuid = "com.orianaventure.mod.WorldAdvancementProgression";
        /// <summary>
        /// Full type name that WapPronto looks up by reflection, so no compile-time reference to
        /// WAP exists.
        /// </summary>
        private const string WapKeyManager = "VentureValheim.Progression.KeyManager";

        /// <summary>Material waiting for unlock in the immutable generation-1 save schema, text with commas.</summary>
        internal const string PendingKey = "recipegate_pending";
        /// <summary>World state: non-blank implies protection even if the plugin disappears.</summary>
        internal const string EnforceKey = "recipegate_on";
        /// <summary>Per-item override mirrored into the world.</summary>
        internal const string OvrPrefix = "recipegate_ovr-";
        /// <summary>
        /// Like OvrPrefix, PublicarTrava mirrors this prefix against an empty list, so any world
        /// key carrying it is removed on each publish.
        /// </summary>
        internal const string LocPrefix = "recipegate_loc-";

        /// <summary>
        /// Set to the running component in Awake.
        /// </summary>
        internal static RecipeGatePlugin Instancia;
        /// <summary>
        /// Assigned in Awake; Detalhe checks it for null before logging.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Drives Ligado on a server or with no ZNet; a client ignores it once an authenticated
        /// server state is available.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Read only by Detalhe, which logs nothing while this is false.
        /// </summary>
        internal static ConfigEntry<bool> Verbose;
        /// <summary>Exceptional corrections per item, separated by commas: "Prefab=key".</summary>
        internal static ConfigEntry<string> Overrides;
		/// <summary>Manual fallback: 0 normal progression, 1 Eikthyr ... 7 Fader; explicit per-item Overrides win over this.</summary>
        internal static ConfigEntry<int> UnlockedTier;

        /// <summary>How long a client has to confirm the server policy after joining (seconds).</summary>
        internal static ConfigEntry<int> ConfirmationTimeout;

        /// <summary>Server policy: discoveries and known recipes propagate to every player.</summary>
        internal static ConfigEntry<bool> SharedDiscovery;

        internal static ConfigEntry<bool> DumpSpawn = null;
        internal static ConfigEntry<string> Explicar = null;
        internal static ConfigEntry<bool> GerarRelatorio = null;
        internal static ConfigEntry<string> IgnorarLocais = null;

        /// <summary>
        /// Makes WapPronto do its reflection lookup at most once per process; afterwards the answer
        /// is just whether _keyManager is non-null.
        /// </summary>
        private static bool _wapChecked;
        /// <summary>
        /// WAP's singleton instance, or null when WAP is absent, unreadable or failed during
        /// lookup.
        /// </summary>
        private static object _keyManager;
        /// <summary>
        /// Reflected fields of WAP's three tables; any may be null, and Tabela then skips it.
        /// </summary>
        private static FieldInfo _bossItems, _materials, _foods;

        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches this plugin applied.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Set by PedirTrava; while true, Update calls PublicarTrava at most every 5 seconds until
        /// it returns true.
        /// </summary>
        private bool _travaPendente;
        private float _proximaTentativa;
        /// <summary>
        /// Realtime at which a server next republishes the lock; setting it to 0 forces a republish
        /// on the next pass.
        /// </summary>
        private float _proximaReafirmacao;
        /// <summary>
        /// Volatile because the FileSystemWatcher raises its events on a thread-pool thread, while
        /// Update reads the flag on the main thread.
        /// </summary>
        private static volatile bool _recarregar;
        /// <summary>
        /// Reload deadline in UTC ticks, accessed only through Interlocked because a 64-bit read is
        /// not atomic on every runtime.
        /// </summary>
        private static long _recarregarDepoisUtc;
        /// <summary>
        /// Last seen Mapa.Pronto, so Update refreshes recipes only when readiness changes.
        /// </summary>
        private static bool _mapaEstavaPronto;
        /// <summary>
        /// Starts true, so the first Update logs a toggle only if Ligado comes back false.
        /// </summary>
        private static bool _estavaLigado = true;

        /// <summary>
        /// Holds a pending request to refresh the local player's recipes, stamped with the frame
        /// that asked for it.
        /// </summary>
        private static readonly RecipeRefreshQueue _recipeRefresh = new RecipeRefreshQueue();
        /// <summary>
        /// Frame number the key cache belongs to; -1 marks it as empty so the next TemChave refills
        /// it.
        /// </summary>
        private static int _frameDasChaves = -1;
        /// <summary>
        /// Per-frame memo of GetGlobalKey results, including false, so many recipe checks in one
        /// frame read each tier key once.
        /// </summary>
        private static readonly Dictionary<string, bool> _chavesDoFrame = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // ----------------------------------------------------------------
        static internal string DiretorioDoCache()
        {
            // Cache folder under the BepInEx root, named after GUID.
            return Path.Combine(BepInEx.Paths.BepInExRootPath, "cache", GUID);
        }

        static internal string CaminhoDeRelatorio(string nome)
        {
            string pasta = Path.Combine(BepInEx.Paths.ConfigPath, GUID, "reports");
            // CreateDirectory does nothing when the folder already exists, so callers can write to
            // the returned path straight away.
            Directory.CreateDirectory(pasta);
            return Path.Combine(pasta, nome);
        }

        /// <summary>
        /// Tidies generated files at startup. It creates the cache folder, deletes a legacy cache
        /// file in the config folder, removes leftover map-cache temp files and moves old report
        /// files into the reports folder. The first exception ends the remaining steps and is
        /// logged only at debug level.
        /// </summary>
        static private void PrepararArquivosGerados()
        {
            try
            {
                string cache = DiretorioDoCache();
                Directory.CreateDirectory(cache);
                string local = Path.Combine(BepInEx.Paths.ConfigPath, "recipegate_cache.txt");
                if (File.Exists(local)) File.Delete(local);
                // Temp files that a map-cache write can leave behind if it is interrupted.
                foreach (string tmp in Directory.GetFiles(cache, "map-v2.cache.tmp-*"))
                    File.Delete(tmp);
                // Parallel arrays: index i pairs an old name with its new one, e.g.
                // recipegate_receitas.txt moves to reports/recipes.txt.
                string[] antigo = { "spawns", "receitas", "ferramentas", "mapa", "simulacao" };
                string[] novo = { "spawns", "recipes", "tools", "map", "simulation" };
                for (int i = 0; i < antigo.Length; i++)
                {
                    string origem = Path.Combine(BepInEx.Paths.ConfigPath, "recipegate_" + antigo[i] + ".txt");
                    if (!File.Exists(origem)) continue;
                    string destino = CaminhoDeRelatorio(novo[i] + ".txt");
                    // When the new report already exists, the old file is deleted instead of
                    // overwriting the newer one.
                    if (File.Exists(destino)) File.Delete(origem);
                    else File.Move(origem, destino);
                }
            }
            catch (Exception e) { Log.LogDebug("generated file organization: " + e.Message); }
        }

        /// <summary>Lists values published by the server for a key prefix (keys in the ZoneSystem, global).</summary>
        static internal List<string> ChavesDoServidor(string prefixo)
        {
            // Returns the suffixes of global keys that start with the prefix, trimmed and sorted
            // case-insensitively; e.g. prefix recipegate_ovr- and key recipegate_ovr-Wood gives
            // Wood. Blank suffixes are dropped. The list is empty when there is no ZoneSystem or
            // GetGlobalKeys throws.
            List<string> valores = new List<string>();
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return valores;
            List<string> todas;
            try { todas = zones.GetGlobalKeys(); }
            catch { return valores; }
            if (todas == null) return valores;
            for (int i = 0; i < todas.Count; i++)
            {
                string k = todas[i];
                if (string.IsNullOrEmpty(k) || !k.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)) continue;
                string resto = k.Substring(prefixo.Length).Trim();
                if (resto.Length > 0) valores.Add(resto);
            }
            valores.Sort(StringComparer.OrdinalIgnoreCase);
            return valores;
        }

        /// <summary>
        /// True when an authenticated server state rules in this world.
        /// </summary>
        static internal bool Forcado()
        {
            // A client reports whether it has an authenticated server state; a server, or a game
            // with no ZNet, reports whether the world holds EnforceKey.
            if (ZNet.instance != null && !ZNet.instance.IsServer()) return Network.ServerStateAvailable;
            ZoneSystem zones = ZoneSystem.instance;
            return zones != null && zones.GetGlobalKey(EnforceKey);
        }

        private void Awake()
        {
            Instancia = this;
            Log = Logger;

            // Migration runs before any Bind, so the entries below read values already moved to
            // their English sections and names.
            EnglishConfiguration.Migrate(Config, Logger);
            Enabled = Config.Bind("General", "Enabled", true, "Disable this to restore the game's normal recipes. In multiplayer, this option is server-authoritative and reaches clients through RecipeGate's secure channel.");
            Verbose = Config.Bind("General", "Detailed logging", false, "Records additional diagnostic information.");
            Overrides = Config.Bind("Server",  "Overrides",        "", "Exceptional corrections separated by commas: Prefab=key. Accepts nokey, defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking, defeated_queen, defeated_fader, blocked, and default. In multiplayer, only the authenticated server value is applied.");
            UnlockedTier = Config.Bind("Server",  "Unlocked tier",    0, "Manual fallback: unlock all RecipeGate tiers up to this value without requiring boss keys. 0 = normal progression; 1 = Eikthyr; 2 = The Elder; 3 = Bonemass; 4 = Moder; 5 = Yagluth; 6 = The Queen; 7 = Fader. Only the server value applies in multiplayer. Explicit item overrides take priority. Does not add world keys or bypass normal material discovery. Values outside 0-7 are rejected.");
            // BepInEx clamps through AcceptableValueRange, and PrazoConfirmacaoSegundos clamps
            // again in case the entry is missing.
            ConfirmationTimeout = Config.Bind("Server", "Confirmation timeout", 60, new ConfigDescription("Seconds a client has to confirm the server policy after joining before the server disconnects it. Raise it if players on slow PCs are kicked with a version error while the world is still loading. Only the server value is used; changes apply to the next players who join.", new AcceptableValueRange<int>(20, 600)));
            SharedDiscovery = Config.Bind("Server", "Shared discovery", true, "When one player discovers a recipe or building piece, every player in the world learns it too, including players who join later, without touching the materials. The RecipeGate lock still applies: nothing held by a boss key is shared. On a dedicated server with ServerCharacters, the recipes of characters stored on the server are also added when the world starts, so offline players count too. Only the server value is used; the list is stored per world in BepInEx/config/aldarix.recipegate/shared-discovery.");
            // Runs after the binds, because failures are reported through Log, which is assigned
            // above.
            PrepararArquivosGerados();
            // Builds the override cache now, so a rejected Overrides string is logged at startup;
            // the returned dictionary is not needed here.
            Manuais();

            try
            {
                string arq = Config.ConfigFilePath;
                // Watches only the plugin's own cfg file name inside its directory.
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(arq), Path.GetFileName(arq));
                _watcher.Changed += (_, __) => AgendarRecarga();
                // Created is handled too, since an editor that saves by replacing the file may not
                // raise Changed.
                _watcher.Created += (_, __) => AgendarRecarga();
                _watcher.IncludeSubdirectories = false;
                _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) { Logger.LogWarning("automatic cfg reload unavailable: " + e.Message); }

            // Channels are registered before patching, so patched code never runs against
            // unregistered channels.
            Network.RegisterChannels();
            _harmony = new Harmony(GUID);
            _harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            Logger.LogInfo("RecipeGate " + VERSION + " loaded — official policy with " + OfficialCatalog.ItemCount + " items.");
        }

        static private void AgendarRecarga()
        {
            // Debounce: each file event pushes the deadline 750 ms ahead, so a burst of writes
            // causes one reload 750 ms after the last. The deadline is written before the flag, so
            // Update never sees the flag together with an older, already-passed deadline.
            Interlocked.Exchange(ref _recarregarDepoisUtc, DateTime.UtcNow.AddMilliseconds(750).Ticks);
            _recarregar = true;
        }

        private System.IO.FileSystemWatcher _watcher;

        private void OnDestroy()
        {
            // Disposing the watcher first stops further reload callbacks before network state and
            // patches are torn down.
            if (_watcher != null) { _watcher.Dispose(); _watcher = null; }
            Network.Forget();
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        /// <summary>A pending request means the local UI has not reflected a newly received policy yet.</summary>
        static internal void QueueRecipeRefresh()
        {
            // Clears the key cache, so a check later in this same frame rereads the world keys
            // rather than a result from before the policy change.
            _chavesDoFrame.Clear();
            _frameDasChaves = -1;
            _recipeRefresh.Schedule(Time.frameCount);
        }

        private void Update()
        {
            // Through &&, TryConsume is not called while there is no local player, so the request
            // stays queued until one exists.
            if (Player.m_localPlayer != null && _recipeRefresh.TryConsume(Time.frameCount))
            {
                // Drops the cached keys, so RefreshRecipes sees the world's current keys.
                _chavesDoFrame.Clear();
                _frameDasChaves = -1;
                Gate.RefreshRecipes(Player.m_localPlayer);
            }

            Network.Tick();
            Descoberta.Atualizar();

            if (_travaPendente && Time.realtimeSinceStartup >= _proximaTentativa)
            {
                // The next attempt is scheduled before calling, so a failing publish is retried
                // every 5 seconds rather than every frame.
                _proximaTentativa = Time.realtimeSinceStartup + 5f;
                if (PublicarTrava()) _travaPendente = false;
            }

            // Readiness changing either way triggers a refresh, since ChaveDoMaterial answers
            // blocked until the map is ready.
            if (Mapa.Pronto != _mapaEstavaPronto)
            {
                _mapaEstavaPronto = Mapa.Pronto;
                if (Ligado() && Player.m_localPlayer != null) Gate.RefreshRecipes(Player.m_localPlayer);
            }

            // --- Reload the cfg when it changes on disk. ---
            if (_recarregar && DateTime.UtcNow.Ticks >= Interlocked.Read(ref _recarregarDepoisUtc))
            {
                // The flag is cleared before reloading, so a file event that arrives during the
                // reload schedules one more pass.
                _recarregar = false;
                try
                {
                    // Only the canonical override text and Enabled are compared, so a reload that
                    // changes neither does nothing further. On a client, Manuais reads the server
                    // overrides rather than the file, so only an Enabled change counts there.
                    string antes = SobrescricoesEfetivas(); bool ligadoAntes = Enabled.Value;
                    Config.Reload();
                    string depois = SobrescricoesEfetivas();
                    if (ligadoAntes != Enabled.Value || !string.Equals(antes, depois, StringComparison.Ordinal))
                    {
                        Log.LogInfo("server configuration applied: " + Manuais().Count + " override(s).");
                        // Zero makes the reassert block below republish the lock in this same
                        // frame on a server.
                        _proximaReafirmacao = 0;
                        Network.PublishUpdatedMap();
                        if (Player.m_localPlayer != null) Gate.RefreshRecipes(Player.m_localPlayer);
                    }
                }
                catch (Exception e) { Log.LogWarning("failed to reload the cfg: " + e.Message); }
            }

            // Runs on every frame, but it warns at most once per world.
            SocorroSeOMapaNaoVeio();

            // --- Toggle in real time. ---
            bool ligado = Ligado();
            // Logs only on a transition, not every frame.
            if (ligado != _estavaLigado)
            {
                _estavaLigado = ligado;
                Log.LogWarning("RecipeGate " + (ligado ? "ENABLED" : "DISABLED") + " in real time.");
            }
            if (IsServer() && Time.realtimeSinceStartup >= _proximaReafirmacao)
            {
                // A server reasserts the lock every 30 seconds, which also re-clears any keys
                // under the mirrored prefixes.
                _proximaReafirmacao = Time.realtimeSinceStartup + 30f;
                PublicarTrava();
            }
        }

        /// <summary>
        /// Zeroing the next attempt makes the following Update try to publish at once.
        /// </summary>
        internal void PedirTrava() { _travaPendente = true; _proximaTentativa = 0f; }

        // =================================================================
        // WAP communication (optional cross-check, protected by reflection)
        // =================================================================
        static private bool WapPronto()
        {
            // After the first call, only the cached outcome is returned.
            if (_wapChecked) return _keyManager != null;
            _wapChecked = true;
            try
            {
                System.Type t = HarmonyLib.AccessTools.TypeByName(WapKeyManager);
                if (t == null) { Detalhe("World Advancement Progression not found; no cross-check is available, but the derived map is sufficient."); return false; }
                var prop = HarmonyLib.AccessTools.Property(t, "Instance");
                _keyManager = (prop != null) ? prop.GetValue(null, null) : null;
                _bossItems = HarmonyLib.AccessTools.Field(t, "BossItemKeysList");
                _materials = HarmonyLib.AccessTools.Field(t, "MaterialKeysList");
                _foods     = HarmonyLib.AccessTools.Field(t, "FoodKeysList");
                // Only the instance and the material table are required; the boss-item and food
                // tables are optional.
                if (_keyManager == null || _materials == null)
                {
                    Log.LogWarning("WAP is present but uses an unexpected format; RecipeGate will skip the cross-check, but the derived map is sufficient.");
                    _keyManager = null; return false;
                }
                Detalhe("WAP found; its tables are used only to cross-check the derived map.");
                return true;
            }
            catch (Exception e) { Log.LogError("failed to integrate with WAP (" + e.Message + "); RecipeGate inactive."); _keyManager = null; return false; }
        }

        static private Dictionary<string, string> Tabela(FieldInfo campo)
        {
            if (campo == null || _keyManager == null) return null;
            // The as cast gives null when the field holds some other type, and callers skip null
            // tables.
            return campo.GetValue(_keyManager) as Dictionary<string, string>;
        }

        /// <summary>
        /// Raw override text and tier from the last build; when both match, Manuais returns the
        /// cached dictionary.
        /// </summary>
        static private string _manuaisBruto;
        static private Dictionary<string, string> _manuais;
        static private string _ultimoErroManual;
        /// <summary>
        /// Normalised text of the last valid policy, used to tell whether a reload really changed
        /// anything.
        /// </summary>
        private static string _manuaisCanonico = "";

        /// <summary>
        /// Calls Manuais first, so the canonical text reflects the current raw value.
        /// </summary>
        static internal string SobrescricoesEfetivas()
        {
            Manuais();
            return _manuaisCanonico ?? "";
        }

        /// <summary>
        /// -1 never equals a real tier, so the first call always builds.
        /// </summary>
        static private int _manualTier = -1;
        static private Dictionary<string, string> Manuais()
        {
            // A client without an authenticated server state uses an empty override list, never
            // its own cfg. A client always uses tier 0; UnlockedTier is read only on a server or
            // when there is no ZNet.
            bool cliente = ZNet.instance != null && !ZNet.instance.IsServer();
            string bruto = cliente ? (Network.ServerStateAvailable ? Network.ServerOverrides : "") : Overrides.Value;
            int tier = cliente ? 0 : (UnlockedTier != null ? UnlockedTier.Value : 0);
            bruto = bruto ?? "";
            if (_manuais != null && bruto == _manuaisBruto && tier == _manualTier) return _manuais;
            // The raw text and tier are recorded before validation, so a rejected string is not
            // re-parsed on every call.
            _manuaisBruto = bruto; _manualTier = tier;
            Dictionary<string,string> dicionario; string canonico, erro;
            // On rejection, the last valid dictionary is kept, or an empty one if none was ever
            // built. _manuaisCanonico is left unchanged.
            if (!TierUnlockPolicy.TryBuild(bruto, tier, out dicionario, out canonico, out erro))
            {
                if (_manuais == null) _manuais = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                // Each distinct error message is logged once, not on every call.
                if (!string.Equals(_ultimoErroManual, erro, StringComparison.Ordinal))
                {
                    _ultimoErroManual = erro;
                    Log.LogWarning("overrides rejected; keeping the last valid policy: " + erro + ".");
                }
                return _manuais;
            }
            _manuais = dicionario; _manuaisCanonico = canonico; _ultimoErroManual = null;
            if (_manuais.Count > 0) Detalhe(_manuais.Count + " validated override(s).");
            return _manuais;
        }

        /// <summary>All WAP key tables merged into one; empty when WAP is absent.</summary>
        static internal Dictionary<string, string> TabelaDoWap()
        {
            // Tables merge in the order boss items, materials, foods, so a later table overwrites
            // an earlier one on the same key. Keys compare case-insensitively.
            Dictionary<string, string> todos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!WapPronto()) return todos;
            FieldInfo[] campos = { _bossItems, _materials, _foods };
            for (int i = 0; i < campos.Length; i++)
            {
                Dictionary<string, string> tab = Tabela(campos[i]);
                if (tab == null) continue;
                foreach (KeyValuePair<string, string> kv in tab) todos[kv.Key] = kv.Value;
            }
            return todos;
        }

        // =================================================================
        // Decisions
        // =================================================================
        /// <summary>
        /// Key of the material. Reads the official baseline and, overriding it, the cfg —
        /// which on a server is the single authority.
        /// </summary>
        static internal string ChaveDoMaterial(string prefab)
        {
            // Precedence: an empty prefab is blocked; a validated override wins, even before the
            // map is ready; then, with no ready map or no entry in it, the result is blocked;
            // otherwise the key of the entry's tier.
            if (string.IsNullOrEmpty(prefab)) return "blocked";

            string manual;
            if (Manuais().TryGetValue(prefab, out manual)) return manual;

            // The derived map is the authority for the baseline. Items absent from it
            // stay blocked until an explicit override is synchronized.
            if (!Mapa.Pronto || Mapa.Derivado == null) return "blocked";
            Resultado resultado;
            if (!Mapa.Derivado.TryGetValue(prefab, out resultado)) return "blocked";
            return MapaNucleo.ChaveDoTier(resultado.Tier);
        }

        /// <summary>Whether the world has the key, or the key of any later tier.</summary>
        static internal bool TemChave(string chave)
        {
            // Empty and nokey always pass, and blocked never does. Any other key is looked up in
            // ChavePorTier from index 1, and an unknown key fails. E.g. a key at index 3 is
            // satisfied by any world key at indices 3 through the last, so a world holding only a
            // later boss key still passes.
            if (string.IsNullOrEmpty(chave) || string.Equals(chave, "nokey", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(chave, "blocked", StringComparison.OrdinalIgnoreCase)) return false;
            int tier = -1;
            for (int i = 1; i < MapaNucleo.ChavePorTier.Length; i++)
                if (string.Equals(chave, MapaNucleo.ChavePorTier[i], StringComparison.OrdinalIgnoreCase)) { tier = i; break; }
            if (tier <= 0) return false;
            int frame = Time.frameCount;
            // The cache is reset on the first check of each new frame.
            if (frame != _frameDasChaves) { _chavesDoFrame.Clear(); _frameDasChaves = frame; }
            try
            {
                ZoneSystem zones = ZoneSystem.instance;
                if (zones == null) return false;
                for (int i = tier; i < MapaNucleo.ChavePorTier.Length; i++)
                {
                    string chaveTier = MapaNucleo.ChavePorTier[i];
                    bool v;
                    // False results are cached too, so a missing key is not re-queried within the
                    // frame.
                    if (!_chavesDoFrame.TryGetValue(chaveTier, out v))
                    {
                        v = zones.GetGlobalKey(chaveTier);
                        _chavesDoFrame[chaveTier] = v;
                    }
                    if (v) return true;
                }
                return false;
            }
            catch (Exception e) { Log.LogWarning("could not read key '" + chave + "' (" + e.Message + "); holding as a precaution."); return false; }
        }

        static internal bool Ligado()
        {
            ZNet zn = ZNet.instance;
            // In menus or on a server, the local cfg decides.
            if (zn == null) return Enabled.Value;
            if (zn.IsServer()) return Enabled.Value;
            // A client never applies its own cfg in multiplayer: if there is no authenticated policy yet, it waits.
            if (!Network.ServerStateAvailable) return Network.AwaitingServerPolicy || Enabled.Value;
            return Network.ServerEnabled;
        }

        /// <summary>
        /// Generation 1 stored a private waiting list on the character. It is clearly separate from the
        /// server policy and is now only read for migration.
        /// </summary>
        static internal void MigrarEspera(Player player)
        {
            // Returns at once when the character has no generation-1 data.
            string geracao1;
            if (player == null || player.m_customData == null || !player.m_customData.TryGetValue(PendingKey, out geracao1)) return;

            List<string> prefabs = Nucleo.LerPendentes(geracao1);
            // The key is removed before ObjectDB is checked, so it goes even when no item can be
            // restored, and the migration runs once per character.
            player.m_customData.Remove(PendingKey);

            ObjectDB db = ObjectDB.instance;
            if (db == null || prefabs.Count == 0) return;
            int recuperados = 0;
            for (int i = 0; i < prefabs.Count; i++)
            {
                try
                {
                    GameObject prefab = db.GetItemPrefab(prefabs[i]);
                    ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    // Restores the material as known; recipes using it are still gated by
                    // TemChave.
                    player.AddKnownItem(drop.m_itemData);
                    recuperados++;
                } catch { }
            }
            Log.LogWarning("generation 1 migration: " + recuperados + " material(s) from the waiting list are known again. The recipe now enforces the lock.");
        }

        // =================================================================
        // SpawnSystem hold
        // =================================================================
        static private SpawnSystem _spawnGuardado;
        static private float _limiteDeEspera;
        static private bool _socorroFeito;

        static internal void GuardarSpawnSystem(SpawnSystem s)
        {
            // Stores the SpawnSystem and starts a 30-second deadline for the warning in
            // SocorroSeOMapaNaoVeio.
            _spawnGuardado = s;
            _limiteDeEspera = Time.realtimeSinceStartup + 30f;
        }

        /// <summary>
        /// True from GuardarSpawnSystem until EsquecerMundo clears the stored system.
        /// </summary>
        static internal bool EsperandoPacote() { return _spawnGuardado != null; }

        static internal void EsquecerMundo()
        {
            // Resets every per-world static, so the next world starts like a fresh process.
            // _manuais null forces a rebuild, and the toggle and readiness trackers return to
            // their startup values.
            _recipeRefresh.Reset();
            _chavesDoFrame.Clear();
            _frameDasChaves = -1;
            _manuais = null;
            _manuaisBruto = null;
            _manuaisCanonico = "";
            _manualTier = -1;
            Mapa.Esquecer();
            Network.ForgetWorldState();
            Descoberta.Esquecer();
            _spawnGuardado = null; _socorroFeito = false; _limiteDeEspera = 0; _estavaLigado = true; _mapaEstavaPronto = false;
        }

        /// <summary>If the server policy has not arrived in time, warns once; crafting stays blocked.</summary>
        static private void SocorroSeOMapaNaoVeio()
        {
            // Warns once, only when a SpawnSystem was stored, the map is still not ready and 30
            // seconds have passed. It releases nothing.
            if (Mapa.Pronto || _spawnGuardado == null || _socorroFeito || Time.realtimeSinceStartup < _limiteDeEspera) return;
            Log.LogWarning("the server policy has not arrived yet; crafting remains blocked and the request will be retried.");
            _socorroFeito = true;
        }

        /// <summary>Effective confirmation timeout (seconds), clamped to a safe range regardless of the raw cfg value.</summary>
        static internal float PrazoConfirmacaoSegundos()
        {
            // Falls back to 60 if the entry is not bound; e.g. a raw 5 becomes 20 and 900 becomes
            // 600.
            int v = ConfirmationTimeout != null ? ConfirmationTimeout.Value : 60;
            return Mathf.Clamp(v, 20, 600);
        }

        /// <summary>True while integrity is unknown and crafting must wait instead of guessing.</summary>
        static internal bool EsperandoMapa() { return Network.AwaitingServerPolicy || (Ligado() && !Mapa.Pronto); }

        // =================================================================
        // Diagnosis (console)
        // =================================================================
        /// <summary>
        /// Console diagnosis: map source, enabled state, defeated bosses, what would be
        /// locked per tier and which recipes are locked now.
        /// </summary>
        static internal void Diagnostico(Terminal saida)
        {
            // Each line goes to the console when one is given and is always logged.
            System.Action<string> diz = delegate(string t)
            {
                if (saida != null) saida.AddString(t);
                Log.LogInfo(t);
            };

            diz("=== RecipeGate " + VERSION + " ===");
            if (!Mapa.Pronto || Mapa.Derivado == null)
            {
                diz("policy: NOT YET. " + (Network.Received ? "" : "waiting for the authenticated server packet. ") + "Crafting is blocked while waiting.");
                return;
            }
            // The source reflects whether a server packet was received and, if not, whether this
            // is the server.
            string fonte = Network.Received
                ? "received through the direct server channel"
                : (IsServer() ? "embedded official baseline (server)" : "local official baseline");
            diz("map: " + Mapa.Derivado.Count + " materials, " + fonte);
            diz("enabled: " + (Ligado() ? "yes" : "NO") + (Forcado() ? "  (authenticated server state; local cfg ignored)" : "  (local cfg)"));
            List<string> chaves = new List<string>();
            // Index 0 is skipped, so only tier keys the world actually holds, or that a later key
            // satisfies, are listed.
            for (int t2 = 1; t2 < MapaNucleo.ChavePorTier.Length; t2++)
                if (TemChave(MapaNucleo.ChavePorTier[t2])) chaves.Add(MapaNucleo.ChavePorTier[t2]);
            diz("defeated bosses: " + (chaves.Count == 0 ? "none" : string.Join(", ", chaves.ToArray())));

            int[] porTier = new int[MapaNucleo.ChavePorTier.Length];
            string[] exemploPorTier = new string[MapaNucleo.ChavePorTier.Length];
            int seguraria = 0;
            foreach (KeyValuePair<string,Resultado> par in Mapa.Derivado)
            {
                string dono;
                // DeveSegurar gets ChaveDoMaterial and TemChave as delegates, so this count uses
                // exactly the live decision logic.
                if (!Nucleo.DeveSegurar(par.Key, ChaveDoMaterial, TemChave, out dono)) continue;
                seguraria++;
                int tier = par.Value.Tier;
                // Tiers outside the array still count toward the total, but not toward any row.
                if (tier >= 0 && tier < porTier.Length)
                {
                    porTier[tier]++;
                    // The example is the first held item met in the map's enumeration order.
                    if (exemploPorTier[tier] == null) exemploPorTier[tier] = par.Key;
                }
            }
            diz("would lock now: " + seguraria + " of " + Mapa.Derivado.Count);
            // Tier 0 is not printed, since its key always passes.
            for (int i = 1; i < porTier.Length; i++)
                if (porTier[i] > 0) diz("   " + MapaNucleo.NomeDoTier(i).PadRight(12) + porTier[i].ToString().PadLeft(5) + "  (e.g. " + exemploPorTier[i] + ", requires " + MapaNucleo.ChaveDoTier(i) + ")");

            Player p = Player.m_localPlayer;
            if (p == null) { diz("no local character; nothing else to show."); return; }

            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null) return;
            int travadas = 0;
            List<string> m = new List<string>();
            for (int i = 0; i < db.m_recipes.Count; i++)
            {
                Recipe r = db.m_recipes[i];
                if (r == null || !r.m_enabled || r.m_item == null) continue;
                // Only the first eight locked recipe names are collected; Alguns adds the
                // remainder as a count.
                if (Gate.IsRecipeLocked(r)) { travadas++; if (m.Count < 8) m.Add(PrefabNames.Get(r.m_item.gameObject)); }
            }
            diz("recipes locked now: " + travadas + " of " + db.m_recipes.Count + "   " + Alguns(m, 8));
            diz("none of this is stored on the character: once the required key is obtained, the recipe reappears.");
        }

        /// <summary>
        /// Lists every game item absent from the derived map, then only those absent items that
        /// appear as ingredients in enabled recipes. It needs Mapa.Derivado non-null, which Simular
        /// checks before calling.
        /// </summary>
        private static void RelatarForaDoMapa(ObjectDB db, List<string> itens, System.Action<string> diz)
        {
            List<string> fora = new List<string>();
            for (int i = 0; i < itens.Count; i++)
                if (!Mapa.Derivado.ContainsKey(itens[i])) fora.Add(itens[i]);

            diz("=== progression simulation (" + itens.Count + " game items) ===");
            diz("   outside the official baseline, blocked: " + fora.Count + "   " + Alguns(fora, 12));

            // The ones that matter: items outside the map used as ingredients in the game's normal crafting.
            List<string> usados = new List<string>();
            if (db.m_recipes != null)
                for (int i = 0; i < db.m_recipes.Count; i++)
                {
                    Recipe r = db.m_recipes[i];
                    if (r == null || !r.m_enabled || r.m_resources == null) continue;
                    for (int j = 0; j < r.m_resources.Length; j++)
                    {
                        Piece.Requirement req = r.m_resources[j];
                        if (req == null || req.m_resItem == null) continue;
                        string prefab = PrefabNames.Get(req.m_resItem.gameObject);
                        // The Contains check keeps each ingredient once, however many recipes use
                        // it.
                        if (!Mapa.Derivado.ContainsKey(prefab) && !usados.Contains(prefab)) usados.Add(prefab);
                    }
                }
            diz("   among these, used as INGREDIENTS (the ones that could unlock a recipe): " + usados.Count + "   " + Alguns(usados, 12));
        }

        /// <summary>All the items in the game, by their real identity.</summary>
        private static List<string> TodosOsItens(ObjectDB db)
        {
            // Keeps only prefabs with an ItemDrop and adds each name once, case-insensitively, in
            // ObjectDB order.
            List<string> lista = new List<string>();
            HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject prefab = db.m_items[i];
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null) continue;
                string nome = PrefabNames.Get(prefab);
                if (!string.IsNullOrEmpty(nome) && vistos.Add(nome)) lista.Add(nome);
            }
            return lista;
        }

        static private string Alguns(List<string> lista, int quantos)
        {
            // E.g. ten names with quantos 6 give the first six joined and then ", +4".
            if (lista.Count == 0) return "";
            List<string> pontos = lista.GetRange(0, Math.Min(quantos, lista.Count));
            string texto = string.Join(", ", pontos.ToArray());
            if (lista.Count > pontos.Count) texto += ", +" + (lista.Count - pontos.Count);
            return texto;
        }

        /// <summary>
        /// Non-null only during Simular, so Narra writes nothing at any other time.
        /// </summary>
        static private System.Text.StringBuilder _rastro;
        static private void Narra(string t) { if (_rastro != null) _rastro.AppendLine(t); }

        /// <summary>
        /// Walks the entire progression tier by tier, listing which recipes unlock at
        /// each step and which key each one requires. The full trace is written to the
        /// reports folder.
        /// </summary>
        static internal void Simular(Terminal saida)
        {
            System.Action<string> diz = delegate(string t)
            {
                if (saida != null) saida.AddString(t);
                Log.LogInfo(t);
                Narra(t);
            };

            // Stops before _rastro is created, so nothing is written to the reports folder.
            if (!Mapa.Pronto || Mapa.Derivado == null) { diz("map is not ready yet; wait for it to load."); return; }
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null) { diz("ObjectDB unavailable."); return; }

            _rastro = new System.Text.StringBuilder();
            Narra("################################################################");
            Narra("# RecipeGate " + VERSION + " — complete progression, recipe by recipe");
            Narra("#");
            Narra("# locked = its tier requires a key the world does not have yet");
            Narra("################################################################");
            Narra("");

            // All the recipes of the game, by their product item.
            List<string> itens = new List<string>();
            Dictionary<string, string> chaveDoItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each product appears once, and its key is computed once through ChaveDoMaterial, so
            // overrides and blocked results are included.
            for (int i = 0; i < db.m_recipes.Count; i++)
            {
                Recipe r = db.m_recipes[i];
                if (r == null || !r.m_enabled || r.m_item == null) continue;
                string prefab = PrefabNames.Get(r.m_item.gameObject);
                if (string.IsNullOrEmpty(prefab) || chaveDoItem.ContainsKey(prefab)) continue;
                itens.Add(prefab);
                chaveDoItem[prefab] = ChaveDoMaterial(prefab);
            }
            itens.Sort(StringComparer.OrdinalIgnoreCase);
            diz("=== " + itens.Count + " game recipes against world keys ===");

            HashSet<string> chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> jaDesbloqueados = new List<string>();
            int problemas = 0;

            // Step 0 adds tier 0's "nokey" and each later step adds that tier's key to the set. An
            // item opens at the first step where its key is empty or present in the accumulated set.
            for (int estado = 0; estado < MapaNucleo.ChavePorTier.Length; estado++)
            {
                // A key that matches no entry of ChavePorTier never enters the set, so its item
                // ends in the never-unlock list.
                chaves.Add(MapaNucleo.ChavePorTier[estado]);

                List<string> novos = new List<string>();
                for (int i = 0; i < itens.Count; i++)
                {
                    string prefab = itens[i];
                    // Items opened at an earlier step are skipped, so each is reported at the
                    // first step that opens it.
                    if (jaDesbloqueados.Contains(prefab)) continue;
                    string chave = chaveDoItem[prefab];
                    if (string.IsNullOrEmpty(chave) || chaves.Contains(chave)) novos.Add(prefab);
                }
                for (int i = 0; i < novos.Count; i++)
                {
                    jaDesbloqueados.Add(novos[i]);
                    Narra("  unlocked  " + novos[i].PadRight(34) + (estado == 0 ? "(nokey)" : "(" + MapaNucleo.ChavePorTier[estado] + ")"));
                }

                string titulo = estado == 0 ? ("with no bosses defeated   (" + MapaNucleo.NomeDoTier(0) + ")") : (MapaNucleo.ChavePorTier[estado].PadRight(22) + "(" + MapaNucleo.NomeDoTier(estado) + ")");
                diz("--- " + titulo);
                diz("   unlocked now: " + novos.Count + "   " + Alguns(novos, 6));
                diz("   total unlocked:  " + jaDesbloqueados.Count + " of " + itens.Count);

                // Re-checks every item opened so far against the current set and counts any whose
                // key is absent from it.
                int cedo = 0;
                for (int i = 0; i < jaDesbloqueados.Count; i++)
                {
                    string chave = chaveDoItem[jaDesbloqueados[i]];
                    if (string.IsNullOrEmpty(chave) || chaves.Contains(chave)) continue;
                    cedo++; Narra("  EARLY      " + jaDesbloqueados[i] + " requires " + chave);
                }
                if (cedo > 0) { diz("   WARNING: " + cedo + " recipe(s) unlocked before their key"); problemas += cedo; }
            }
            diz("");

            // If, at the end, something STILL does not open, it is stuck forever.
            List<string> nunca = new List<string>();
            // An item still closed after the last tier's key has been added cannot open at any
            // step.
            for (int i = 0; i < itens.Count; i++)
                if (!jaDesbloqueados.Contains(itens[i])) nunca.Add(itens[i]);
            if (nunca.Count > 0) { diz("   WARNING " + nunca.Count + " recipe(s) NEVER unlock: " + Alguns(nunca, 10)); problemas += nunca.Count; }
            else diz("   ok    every recipe unlocks at some step: none remain locked forever");

            // Runs only after the map check above, so Mapa.Derivado is non-null here.
            RelatarForaDoMapa(db, TodosOsItens(db), diz);

            diz(problemas == 0 ? "   ok    no recipe unlocks out of order" : "   " + problemas + " PROBLEM(S)");

            try
            {
                string cam = CaminhoDeRelatorio("simulation.txt");
                // The trace is written even when problems were found; a write failure is reported
                // and the trace discarded.
                File.WriteAllText(cam, _rastro.ToString());
                diz("full trace in the RecipeGate reports folder");
            }
            catch (Exception e) { diz("could not write the trace: " + e.Message); }
            // Cleared so Narra returns to doing nothing.
            _rastro = null;
        }

        static internal bool IsServer()
        {
            ZNet zn = ZNet.instance;
            return zn != null && zn.IsServer();
        }

        static internal void Detalhe(string texto)
        {
            // Logs only when verbose logging is on and the logger exists.
            if (Verbose != null && Verbose.Value && Log != null) Log.LogInfo(texto);
        }

        // =================================================================
        // World toggle (multiplayer coherence)
        // =================================================================
        /// <summary>
        /// Publishes the enabled state as a world key on the server so every client applies
        /// the same policy, and clears leftover override keys from the world.
        ///
        /// Returns false while the world is not loaded, so the caller can retry.
        /// Returns true when not the server or when it did publish.
        /// </summary>
        static internal bool PublicarTrava()
        {
            // Non-servers report success, so a pending request does not retry forever on a client.
            if (!IsServer()) return true;
            ZoneSystem zones = ZoneSystem.instance;
            // Returning false while the world is not loaded lets the Update loop retry.
            if (zones == null) return false;
            bool estavaMarcado = zones.GetGlobalKey(EnforceKey);
            try
            {
                // The key is changed only when the world disagrees with Enabled, so repeated
                // reasserts do not rewrite it.
                if (Enabled.Value && !estavaMarcado)
                {
                    zones.SetGlobalKey(EnforceKey);
                    Detalhe("lock published: recipegate_on — client .cfg files no longer apply.");
                }
                else if (!Enabled.Value && estavaMarcado)
                {
                    zones.RemoveGlobalKey(EnforceKey);
                    Detalhe("lock removed: recipegate_on.");
                }
                // An empty desired list removes every world key under these prefixes.
                Espelhar(zones, OvrPrefix, new List<string>());
                Espelhar(zones, LocPrefix, new List<string>());
                // Ticks the network right after the world keys change.
                Network.Tick();
                return true;
            }
            catch (Exception e) { Log.LogDebug("lock postponed (" + e.Message + ")"); return false; }
        }

        /// <summary>
        /// Makes the world reflect <paramref name="querido"/>: values that appear, and
        /// values that DISAPPEAR when they are no longer listed.
        /// </summary>
        static private void Espelhar(ZoneSystem zones, string prefixo, List<string> querido)
        {
            // Disappear when removed.
            List<string> existentes = ChavesDoServidor(prefixo);
            // Removal runs before addition; e.g. existing {A, B} and desired {B, C} remove A, then
            // add C, leaving B untouched.
            for (int i = 0; i < existentes.Count; i++)
            {
                if (querido.Contains(existentes[i])) continue;
                zones.RemoveGlobalKey(prefixo + existentes[i]);
                Detalhe("config removed from the world: " + prefixo + existentes[i]);
            }
            // Appear when added.
            for (int i = 0; i < querido.Count; i++)
            {
                // Values already present are not set again.
                if (existentes.Contains(querido[i])) continue;
                zones.SetGlobalKey(prefixo + querido[i]);
                Detalhe("config stamped into the world: " + prefixo + querido[i]);
            }
        }
    }
}
