/*
 * Holds the map from item name to progression tier in the static Derived dictionary and keeps
 * Ready true only while that map is usable. Build points the map at the fixed official catalog and
 * publishes it over the network, and RebuildIfNeeded repeats this once a spawn system is known.
 * The From* helpers turn the world's vegetation, spawn lists, bosses, locations, dungeon rooms,
 * fish and recipe sources into Source and RecipeEntry lists, and most of them recurse through
 * Scan, which shares the static fields _mechanism, _how, Floors and TierOfTheme with them. Maps
 * persist per world and per server as files packed by CacheCore, keyed by a signature string and
 * size-limited on both read and write, with a .bak recovery copy. Signature folds game, plugin,
 * mod, item, prefab, recipe, location, spawn and config data into one 64-bit hash, and the report
 * methods write sorted text files or log explanations.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RecipeGate
{
    /// <summary>
    /// All state is static, so one map and one set of scan results exist per process, shared by
    /// every caller.
    /// </summary>
    internal static class PolicyMap
    {
        // Each fixed limit prevents an abnormal cache or response from
        // occupying unlimited client memory.
        private const int MaxMapCache = 4 << 20;
        /// <summary>
        /// Upper bound on the packed cache bytes, 240 × 1024 = 245760; ReadRawFile separately
        /// refuses any file larger than 256 KiB before reading it.
        /// </summary>
        private const int MaxCompressedCache = 240 * 1024;
        /// <summary>
        /// Budget for the server overrides text, 32 × 1024 = 32768 bytes, added to MaxMapCache to
        /// give the raw limit for server cache files.
        /// </summary>
        private const int MaxOverridesCacheSize = 32 * 1024;
        /// <summary>
        /// UseOfficialBaseline sets Ready only when the catalog holds exactly this many entries,
        /// and Build puts the number into the baseline signature string.
        /// </summary>
        private const int OfficialItemCount = 851;

        /// <summary>
        /// Item name to its Result (tier, origin, where it is found, weak flag); null until a
        /// baseline, cache or text load assigns it.
        /// </summary>
        internal static Dictionary<string, Result> Derived;
        /// <summary>
        /// Set by UseOfficialBaseline when the count matches and by a successful FromText;
        /// RebuildIfNeeded returns early while it is true.
        /// </summary>
        internal static bool Ready;

        // The most recent spawn system processed; it allows rebuilding the
        // map when the client receives its scene.
        private static SpawnSystem _spawnSystem;

        // Identifier of the most recently built data set: the value
        // that defines whether a cache can be reused.
        private static string _currentSignature;

        // Signature contributions for each landmark, from the previous signature.
        private static List<string> _previousLandmarks;

        /// <summary>
        /// Snapshot of the ignore setting taken when a map is loaded or first used by Ignored;
        /// ListChanged compares the live setting against it.
        /// </summary>
        private static string[] _ignore;   // ignored location prefixes
        /// <summary>
        /// Counts Pickable and PickableItem components skipped by IsEnabled; it only grows in the
        /// code shown.
        /// </summary>
        internal static int Disabled;      // pickables skipped because they are inactive

        // How each material was found. Text beginning with "chain:" means
        // it arrived via a prefab change, not the original.
        private static Dictionary<string, string> _how;
        /// <summary>
        /// Label of the component kind Scan is currently reading; Collect copies it into _how the
        /// first time an item appears.
        /// </summary>
        private static string _mechanism;

        // Biomes in tier order: the index is the tier number.
        private static readonly Heightmap.Biome[] TierBiomes =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest,
            Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        /// <summary>
        /// Returns the tier of the first TierBiomes entry whose bit is set in the mask, so a mask
        /// spanning several biomes gets the lowest tier: Swamp|Mountain gives 2, not 3. A mask
        /// matching no listed biome, such as none, gives 0.
        /// </summary>
        private static int TierOfBiome(Heightmap.Biome mask)
        {
            for (int i = 0; i < TierBiomes.Length; i++)
                if ((mask & TierBiomes[i]) != 0) return i;
            return 0;
        }

        /// <summary>
        /// Shared name lookup for every prefab the scanners record; a null object yields null,
        /// which Collect and the callers treat as "skip".
        /// </summary>
        private static string EntryName(GameObject go)
        {
            return go == null ? null : PrefabNames.Get(go);
        }

        /// <summary>
        /// Entries appended by TryStep, one per timed step, as "name Nms".
        /// </summary>
        private static readonly List<string> Timings = new List<string>();

        /// <summary>
        /// Does nothing while a map is Ready or before any Build has stored a spawn system; after
        /// Forget clears _spawnSystem it stays inert until Build is called again.
        /// </summary>
        internal static void RebuildIfNeeded()
        {
            if (Ready) return;
            if (_spawnSystem == null) return;
            Build(_spawnSystem);
        }

        // Clears the map and everything remembered about the world.
        internal static void Forget()
        {
            // Clearing Ready lets RebuildIfNeeded and the cache loaders treat the next world as
            // unbuilt.
            Derived = null; Ready = false;
            _spawnSystem = null; _currentSignature = null;
            _ignore = null;
        }

        // Discards everything about the previous world and recomputes
        // from the current one.
        internal static void Build(SpawnSystem spawnSystem)
        {
            // Stored first so RebuildIfNeeded can repeat the build for the same spawn system
            // later.
            _spawnSystem = spawnSystem;
            // The return value is not checked here; Ready carries whether the catalog had the
            // expected count.
            UseOfficialBaseline();
            // Signature of the form "official-baseline-<plugin version>-851", so it changes only
            // with the plugin version or the catalog size.
            _currentSignature = "official-baseline-" + RecipeGatePlugin.Version + "-" + OfficialItemCount.ToString();
            RecipeGatePlugin.Log.LogInfo("official policy ready: " + Derived.Count.ToString() + " items.");
            // Publishing happens after every build, so connected peers receive the map that was
            // just assigned.
            Network.PublishUpdatedMap();
        }

        internal static bool UseOfficialBaseline()
        {
            // Derived is replaced even when the count check below fails, leaving a map that is
            // present but not Ready.
            Derived = OfficialCatalog.CreateMap();
            Ready = Derived != null && Derived.Count == OfficialItemCount;
            return Ready;
        }

        // Recipes and tools as the formula detected them. Language-independent.
        private static void Dump(List<RecipeEntry> recipesList, List<Tool> tools)
        {
            // Runs only when the dump setting exists and is on; both reports are rewritten on each
            // call.
            if (RecipeGatePlugin.DumpSpawn == null || !RecipeGatePlugin.DumpSpawn.Value) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# RecipeGate - recipes as the formula detected them");
                sb.AppendLine("# format: product | station level N | ingredient + ingredient");
                sb.AppendLine();
                List<string> lines = new List<string>();
                for (int i = 0; i < recipesList.Count; i++)
                {
                    RecipeEntry r = recipesList[i];
                    if (r == null || string.IsNullOrEmpty(r.Product)) continue;
                    string station = string.IsNullOrEmpty(r.Station) ? "-" : r.Station;
                    // Level is shown only above 1, matching FromWorkbench, which raises any lower
                    // level to 1. Example line: "    Sword  |  forge level 2  |  Iron + Wood".
                    if (r.StationLevel > 1) station += " level " + r.StationLevel;
                    lines.Add("    " + r.Product + "  |  " + station + "  |  " + string.Join(" + ", r.Ingredients.ToArray()));
                }
                // Sorting with OrdinalIgnoreCase makes the report independent of database order,
                // so two dumps of the same data compare line by line.
                lines.Sort(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < lines.Count; i++) sb.AppendLine(lines[i]);
                // If writing this file succeeds but a later step throws, recipes.txt is kept and
                // tools.txt is left as before; the catch only logs a warning.
                File.WriteAllText(RecipeGatePlugin.ReportPath("recipes.txt"), sb.ToString());

                sb = new StringBuilder();
                sb.AppendLine("# RecipeGate - tools: level and damage dealt");
                sb.AppendLine();
                lines.Clear();
                for (int i = 0; i < tools.Count; i++)
                {
                    Tool t = tools[i];
                    if (t == null) continue;
                    // Names are padded to 26 characters to align the level column; a tool with
                    // neither chop nor pickaxe damage is labelled as not usable.
                    lines.Add("    " + t.Prefab.PadRight(26) + " level " + t.Level + (t.Chops ? "  chops" : "")
                              + (t.Mines ? "  mines" : "") + (!t.Chops && !t.Mines ? "  (not usable as a tool)" : ""));
                }
                lines.Sort(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < lines.Count; i++) sb.AppendLine(lines[i]);
                File.WriteAllText(RecipeGatePlugin.ReportPath("tools.txt"), sb.ToString());
            }
            catch (Exception e) { RecipeGatePlugin.Log.LogWarning("dump: " + e.Message); }
        }
        /// <summary>
        /// Filled by KeyFloor from trader stock gated by a global key; it is a static list,
        /// separate from the sources list passed to the From* methods.
        /// </summary>
        private static readonly List<Source> Floors = new List<Source>();  // items a trader sells only after a key

        // Lowest tier at which each dungeon theme appears.
        private static readonly Dictionary<int, int> TierOfTheme = new Dictionary<int, int>();

        // Records a trader item sold only after a key, at that key's tier.
        private static void KeyFloor(string item, int tier, string where)
        {
            // Tool level 0 and origin "shop"; the final true flag marks the entry the same way
            // boss drops are marked in FromBosses.
            Floors.Add(new Source(item, tier, 0, "shop", where, false, true));
        }

        // Fixed file names inside the plugin's cache folder.
        private static string CachePath()
        {
            // The world cache has one fixed name, so a new world overwrites the previous one; the
            // signature stored inside decides whether it can be reused.
            return Path.Combine(RecipeGatePlugin.CacheDirectory(), "map-v2.cache");
        }

        private static string ServerCachePath(string serverKey)
        {
            // Accepts only 1 to 64 lowercase hex digits, so the key can never add a path separator
            // or other character to the file name: "ab12" becomes "server-ab12-v1.cache", while
            // "AB12" or "../x" returns null and the caller skips caching.
            if (string.IsNullOrEmpty(serverKey) || serverKey.Length > 64) return null;
            for (int i = 0; i < serverKey.Length; i++)
            {
                char c = serverKey[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return null;
            }
            return Path.Combine(RecipeGatePlugin.CacheDirectory(), "server-" + serverKey + "-v1.cache");
        }

        // Disabled objects are not scanned, because they do not offer the loot.
        private static bool IsEnabled(Component c, GameObject root)
        {
            if (c == null) return false;
            // Walks from the component up through its parents, so any inactive ancestor below the
            // root disables it.
            for (Transform t = c.transform; t != null; t = t.parent)
            {
                // The walk stops at the root before its own activeSelf is checked, since prefab
                // roots are often kept inactive; with a null root it goes to the top of the hierarchy.
                if (root != null && t.gameObject == root) break;
                if (!t.gameObject.activeSelf) return false;
            }
            return true;
        }

        // Hash of everything the derived map depends on.
        private static string Signature(SpawnSystem spawnSystem)
        {
            // 64-bit FNV-1a offset basis; Mix applies the matching prime, so the whole signature
            // is one running hash over all sections in a fixed order.
            ulong h = 14695981039346656037UL;
            List<string> landmarks = new List<string>();

            // Identifies the plugin and the game version in every cache.
            h = Mix(h, GameVersion());
            h = Mix(h, "1.0.5");
            // The module version id changes with every build of the plugin assembly, so a rebuilt
            // plugin never reuses an older cache.
            try { h = Mix(h, typeof(PolicyMap).Module.ModuleVersionId.ToString()); }
            catch { }

            // Installed plugins, sorted so the result does not depend on load order.
            List<string> mods = new List<string>();
            foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
                mods.Add(kv.Key + "@" + (kv.Value != null && kv.Value.Metadata != null ? kv.Value.Metadata.Version.ToString() : "?"));
            mods.Sort(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < mods.Count; i++) h = Mix(h, mods[i]);
            // Each landmark records the running hash after a section, so a change in one section
            // alters that landmark and every later one.
            landmarks.Add("mods:" + h.ToString("x16"));

            ObjectDB db = ObjectDB.instance;
            if (db != null && db.m_items != null)
            {
                // Mixing the count before the names keeps a removed item from looking like a name
                // boundary shift.
                h = Mix(h, "items" + db.m_items.Count);
                for (int i = 0; i < db.m_items.Count; i++)
                    if (db.m_items[i] != null) h = Mix(h, db.m_items[i].name);
            }
            landmarks.Add("items:" + h.ToString("x16"));

            ZNetScene scene = ZNetScene.instance;
            if (scene != null && scene.m_prefabs != null)
            {
                h = Mix(h, "prefabs" + scene.m_prefabs.Count);
                for (int i = 0; i < scene.m_prefabs.Count; i++)
                    if (scene.m_prefabs[i] != null) h = Mix(h, scene.m_prefabs[i].name);
            }
            landmarks.Add("prefabs:" + h.ToString("x16"));

            if (db != null && db.m_recipes != null)
            {
                h = Mix(h, "recipes" + db.m_recipes.Count);
                for (int i = 0; i < db.m_recipes.Count; i++)
                {
                    Recipe r = db.m_recipes[i];
                    if (r == null || r.m_item == null) continue;
                    // Enabled flag, minimum station level, any-one flag and station are part of
                    // each recipe's line, so toggling a recipe or moving it to another station
                    // changes the signature.
                    h = Mix(h, r.m_item.name + "|" + r.m_enabled + "|" + r.m_minStationLevel + "|"
                            + r.m_requireOnlyOneIngredient + "|" + (r.m_craftingStation == null ? "" : r.m_craftingStation.name));
                    if (r.m_resources != null)
                        for (int j = 0; j < r.m_resources.Length; j++)
                            if (r.m_resources[j] != null && r.m_resources[j].m_resItem != null)
                                h = Mix(h, r.m_resources[j].m_resItem.name);
                }
            }
            landmarks.Add("recipes:" + h.ToString("x16"));

            if (db != null && db.m_items != null)
                for (int i = 0; i < db.m_items.Count; i++)
                {
                    GameObject go = db.m_items[i];
                    if (go == null) continue;
                    ItemDrop d = go.GetComponent<ItemDrop>();
                    if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null) continue;
                    // Only items with a positive tool tier contribute, with name and tier, so
                    // changing a tool's tier invalidates the cache.
                    if (d.m_itemData.m_shared.m_toolTier > 0)
                        h = Mix(h, "tool:" + go.name + ":" + d.m_itemData.m_shared.m_toolTier);
                }
            landmarks.Add("tools:" + h.ToString("x16"));

            ZoneSystem zone = ZoneSystem.instance;
            if (zone != null && zone.m_locations != null)
            {
                h = Mix(h, "locations" + zone.m_locations.Count);
                for (int i = 0; i < zone.m_locations.Count; i++)
                {
                    ZoneSystem.ZoneLocation l = zone.m_locations[i];
                    if (l == null) continue;
                    // The biome enum is mixed as its integer value, and quantity and enable state
                    // are included, so disabling a location changes the signature.
                    h = Mix(h, l.m_prefabName + "|" + l.m_quantity + "|" + (int)l.m_biome + "|" + l.m_enable);
                }
            }
            landmarks.Add("locations:" + h.ToString("x16"));

            if (spawnSystem != null && spawnSystem.m_spawnLists != null)
                for (int i = 0; i < spawnSystem.m_spawnLists.Count; i++)
                {
                    SpawnSystemList sl = spawnSystem.m_spawnLists[i];
                    if (sl == null || sl.m_spawners == null) continue;
                    for (int j = 0; j < sl.m_spawners.Count; j++)
                    {
                        SpawnSystem.SpawnData sd = sl.m_spawners[j];
                        if (sd == null || sd.m_prefab == null) continue;
                        h = Mix(h, sd.m_prefab.name + "|" + (int)sd.m_biome + "|" + sd.m_enabled + "|" + sd.m_requiredGlobalKey);
                    }
                }
            landmarks.Add("spawns:" + h.ToString("x16"));

            string[] ignored = IgnoredList();
            // The ignore setting is mixed in the order the setting lists it, so reordering the
            // same prefixes also changes the signature.
            for (int i = 0; i < ignored.Length; i++) h = Mix(h, "ign:" + ignored[i]);
            landmarks.Add("ignored:" + h.ToString("x16"));
            h = MixConfigs(h);
            landmarks.Add("configs:" + h.ToString("x16"));
            // Diagnostic only: the landmark list does not affect the returned hash.
            VerifyLandmarks(landmarks);
            // Returned as 16 lowercase hex digits, e.g. "00ab...ef", which is what the cache
            // readers compare against.
            return h.ToString("x16");
        }

        // Report diagnostics only; the signature value keeps its original boundaries.
        private static void VerifyLandmarks(List<string> landmarks)
        {
            // The previous list is swapped out first so the next call always compares against this
            // one, even when nothing changed.
            List<string> previous = _previousLandmarks;
            _previousLandmarks = landmarks;
            if (previous == null) return;
            List<string> changed = new List<string>();
            // Only indexes present in both lists are compared. Because landmarks are cumulative, a
            // change in "items" also changes prefabs, recipes and every later one; the first
            // changed name is reported as the start and the rest as propagated.
            for (int i = 0; i < landmarks.Count && i < previous.Count; i++)
                if (landmarks[i] != previous[i])
                {
                    // Every landmark is built as "name:hash", so IndexOf(':') always finds the
                    // separator.
                    string name = landmarks[i].Substring(0, landmarks[i].IndexOf(':'));
                    changed.Add(name);
                }
            if (changed.Count > 0)
                RecipeGatePlugin.LogDetail("signature changed starting at '" + changed[0]
                    + "' (propagated: " + string.Join(", ", changed.ToArray()) + ").");
        }

        // Paths and sizes summarize files without reading their full contents.
        private static ulong MixConfigs(ulong h)
        {
            try
            {
                // Every file under the config folder is listed, then filtered by extension below;
                // an exception anywhere stops mixing and keeps the hash reached so far.
                string[] files = Directory.GetFiles(Paths.ConfigPath, "*", SearchOption.AllDirectories);
                // Sorting makes the hash independent of the order the file system returns entries
                // in.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < files.Length; i++)
                {
                    string ext = Path.GetExtension(files[i]);
                    if (!(ext.Equals(".cfg", StringComparison.OrdinalIgnoreCase)
                          || ext.Equals(".yml", StringComparison.OrdinalIgnoreCase)
                          || ext.Equals(".yaml", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    FileInfo fi = new FileInfo(files[i]);
                    // The config root is cut off and separators normalised to '/', so
                    // "<config>\sub\a.cfg" mixes as "cfg:sub/a.cfg" on every platform.
                    string rel = files[i].Substring(Paths.ConfigPath.Length)
                        .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    h = Mix(h, "cfg:" + rel.Replace(Path.DirectorySeparatorChar, '/'));
                    // Only the byte length is mixed, not the contents or timestamps.
                    h = Mix(h, fi.Length.ToString());
                }
            }
            catch (Exception e) { RecipeGatePlugin.Log.LogWarning("could not check config timestamps; the cache may remain conservative (" + e.Message + ")."); }
            return h;
        }

        // Returns "?" outside the game's runtime.
        private static string GameVersion()
        {
            try
            {
                // Looks up a type named Version by reflection and invokes its static
                // GetVersionString with no arguments; any missing piece or exception yields "?".
                Type t = AccessTools.TypeByName("Version");
                if (t == null) return "?";
                MethodInfo m = AccessTools.Method(t, "GetVersionString");
                if (m == null) return "?";
                object v = m.Invoke(null, null);
                return v == null ? "?" : v.ToString();
            }
            catch { return "?"; }
        }

        private static ulong Mix(ulong h, string content)
        {
            // Null and empty strings both leave the hash unchanged.
            if (content == null) content = "";
            for (int i = 0; i < content.Length; i++)
            {
                // Each UTF-16 char is XORed in whole, then multiplied by the FNV prime, wrapping
                // modulo 2^64 in unchecked ulong arithmetic.
                h ^= content[i];
                h *= 1099511628211UL;
            }
            return h;
        }

        /// <summary>
        /// One line per entry, "name TAB tier TAB origin TAB locate LF", with null origin or locate
        /// written as empty fields; entries follow dictionary enumeration order.
        /// </summary>
        internal static string ToText()
        {
            if (Derived == null) return "";
            StringBuilder sb = new StringBuilder(Derived.Count * 48);
            foreach (KeyValuePair<string, Result> kv in Derived)
                sb.Append(kv.Key).Append('\t').Append(kv.Value.Tier).Append('\t')
                  .Append(kv.Value.Origin ?? "").Append('\t').Append(kv.Value.Locate ?? "").Append('\n');
            return sb.ToString();
        }

        // Returns false when text lacks a valid count; see FromText(content, expectedCount).
        internal static bool FromText(string content)
        {
            // Passes -1 as the expected count to the two-argument overload.
            return FromText(content, -1);
        }

        // On failure the existing Derived/Ready state remains unchanged.
        internal static bool FromText(string content, int expectedCount)
        {
            Dictionary<string, Result> result;
            // MapWireCore.TryRead parses into a fresh dictionary, so the live map is replaced only
            // on success.
            if (!MapWireCore.TryRead(content, expectedCount, out result)) return false;
            Derived = result;
            Ready = true;
            return true;
        }

        // Returns true when the cached data signature matches the current world.
        private static bool ReadFromCache(string signature)
        {
            // Tries the main file, then the .bak copy that WriteCacheFile leaves behind when it
            // replaces an existing cache.
            string cachePath = CachePath();
            if (ReadCacheFile(cachePath, signature)) return true;
            string backupPath = cachePath + ".bak";
            if (ReadCacheFile(backupPath, signature))
            {
                RecipeGatePlugin.LogDetail("invalid primary cache; recovery copy accepted.");
                return true;
            }
            return false;
        }

        // The view remains valid only while its bytes are unchanged.
        private static bool ReadCacheFile(string fullPath, string signature)
        {
            try
            {
                int expectedCount;
                byte[] payload;
                // The raw payload may be up to MaxMapCache bytes once unpacked.
                if (!ReadRawFile(fullPath, signature, MaxMapCache,
                    out expectedCount, out payload)) return false;
                // Checks the parsed count against the count stored in the file; any mismatch or
                // parse failure clears the map, unlike a bare FromText failure, which keeps the
                // old state.
                if (!FromText(Encoding.UTF8.GetString(payload), expectedCount) || Derived == null || Derived.Count != expectedCount)
                {
                    Derived = null; Ready = false; // The signature matched but the content is invalid.
                    return false;
                }
                // Snapshots the ignore setting so ListChanged can later detect that the loaded map
                // was built with a different list.
                _ignore = IgnoredList();
                return true;
            }
            catch (Exception e)
            {
                // Exceptions are logged only in detail mode, and the caller falls through to the
                // backup file.
                RecipeGatePlugin.LogDetail("cache ignored: " + e.Message);
                return false;
            }
        }

        private static bool ReadRawFile(string fullPath, string signature, int maxRaw,
            out int count, out byte[] rawData)
        {
            count = 0;
            rawData = null;
            if (string.IsNullOrEmpty(fullPath)) return false;
            FileInfo fi = new FileInfo(fullPath);
            // Empty files and files over 256 KiB are refused before any bytes are read.
            if (!fi.Exists || fi.Length <= 0 || fi.Length > 256 * 1024)
                return false;
            // Length was checked before reading the file into memory.
            return CacheCore.TryRead(File.ReadAllBytes(fullPath), RecipeGatePlugin.Version,
                signature, maxRaw, MaxCompressedCache, out count, out rawData);
        }

        internal static bool LoadLastServerMap(string serverKey, out bool isOn, out string overrides)
        {
            // Defaults are assigned first, so callers get "on" and no overrides whenever no file
            // can be read.
            isOn = true; overrides = "";
            string path = ServerCachePath(serverKey);
            if (path == null) return false;
            // Server files are keyed by "server:<key>" instead of a world signature, so any
            // content saved for that key is accepted.
            string signature = "server:" + serverKey;
            string[] candidates = { path, path + ".bak" };
            for (int attempt = 0; attempt < candidates.Length; attempt++)
            {
                try
                {
                    int count; byte[] raw; bool serverOn; string serverOverrides, wire;
                    // Server payloads hold overrides plus map text, hence the summed raw limit.
                    if (!ReadRawFile(candidates[attempt], signature,
                        MaxOverridesCacheSize + MaxMapCache,
                        out count, out raw)) continue;
                    // CacheStateCore.TryRead splits the payload into the on flag, the overrides
                    // text and the map wire text, in the layout SaveServerMap packs.
                    if (!CacheStateCore.TryRead(raw, MaxOverridesCacheSize,
                        out serverOn, out serverOverrides, out wire)) continue;
                    // A bad candidate moves on to the backup rather than failing outright.
                    if (!FromText(wire, count) || Derived == null || Derived.Count != count) continue;
                    isOn = serverOn; overrides = serverOverrides;
                    _ignore = IgnoredList();
                    return true;
                }
                catch (Exception e) { RecipeGatePlugin.LogDetail("previous server state ignored: " + e.Message); }
            }
            // When neither file loads, any previous map is discarded as well.
            Derived = null; Ready = false; return false;
        }

        internal static void SaveServerMap(string serverKey, bool isOn, string overrides)
        {
            string path = ServerCachePath(serverKey);
            // An invalid key or an empty map writes nothing, so the previous server file stays in
            // place.
            if (path == null || Derived == null || Derived.Count == 0) return;
            // The packed layout must match what LoadLastServerMap reads through
            // CacheStateCore.TryRead.
            byte[] raw = CacheStateCore.Pack(isOn, overrides, ToText());
            WriteCacheFile(path, "server:" + serverKey, Derived.Count, raw, MaxOverridesCacheSize + MaxMapCache);
        }

        private static void SaveCache(string signature)
        {
            // An empty map is never written, so an existing cache survives a failed build.
            if (Derived == null || Derived.Count == 0) return;
            WriteCacheFile(CachePath(), signature, Derived.Count, Encoding.UTF8.GetBytes(ToText()), MaxMapCache);
        }

        // Write to a temporary file first to avoid damaging the existing cache.
        private static void WriteCacheFile(string fullPath, string signature, int count, byte[] rawData, int maxRaw)
        {
            string temp = null;
            try
            {
                // Empty payloads return before any file is touched; the finally block still runs
                // with temp null.
                if (count <= 0 || rawData == null || rawData.Length == 0) return;
                string path = fullPath; Directory.CreateDirectory(Path.GetDirectoryName(path));
                byte[] packed = CacheCore.Pack(RecipeGatePlugin.Version, signature, count, rawData, maxRaw, MaxCompressedCache);
                // Process id plus a GUID makes the temporary name unique, and FileMode.CreateNew
                // below fails rather than overwrite an existing file.
                temp = path + ".tmp-" + Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N");
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(packed, 0, packed.Length);
                    // Flush(true) asks the operating system to write the bytes to disk before the
                    // swap.
                    stream.Flush(true);
                }
                if (File.Exists(path))
                {
                    // File.Replace swaps the new file in and keeps the old one as .bak in one
                    // call; the final true ignores metadata merge errors.
                    try { File.Replace(temp, path, path + ".bak", true); temp = null; }
                    catch (PlatformNotSupportedException)
                    {
                        // Fallback copies the current file to .bak and the new bytes over it; temp
                        // stays set, so the finally block deletes it.
                        File.Copy(path, path + ".bak", true);
                        File.Copy(temp, path, true);
                    }
                    catch (IOException)
                    {
                        File.Copy(path, path + ".bak", true);
                        File.Copy(temp, path, true);
                    }
                }
                else
                {
                    // With no existing cache there is nothing to back up, so the temporary file is
                    // renamed into place.
                    File.Move(temp, path);
                    temp = null;
                }
            }
            catch (Exception e) { RecipeGatePlugin.Log.LogWarning("cache not written: " + e.Message); }
            finally { if (!string.IsNullOrEmpty(temp)) { try { if (File.Exists(temp)) File.Delete(temp); } catch { } } }
        }

        // One step guarded by try and timed into the Timings list.
        private static void TryStep(string what, Action stepAction)
        {
            // Uses real time since startup, so the measurement is unaffected by game time scaling.
            float t0 = Time.realtimeSinceStartup;
            try { stepAction(); }
            catch (Exception e) { RecipeGatePlugin.Log.LogWarning(what + ": " + e.Message); }
            // The timing is recorded even when the step threw; 0.0123 s becomes "12ms".
            Timings.Add(what + " " + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + "ms");
        }

        // Loot of each enabled vegetation prefab, at its biome's tier.
        private static void FromGround(List<Source> sources)
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null || zone.m_vegetation == null) return;
            for (int i = 0; i < zone.m_vegetation.Count; i++)
            {
                ZoneSystem.ZoneVegetation v = zone.m_vegetation[i];
                // Disabled entries and entries without a prefab are skipped before any scan.
                if (v == null || !v.m_enable || v.m_prefab == null) continue;
                int tier = TierOfBiome(v.m_biome);
                if (tier < 0) continue;
                List<string> grouped = new List<string>(), chest = new List<string>();
                // A null seen set starts a fresh visit set, so each vegetation prefab is scanned
                // independently of the others.
                Scan(v.m_prefab, grouped, chest, null, 0);
                // One tool level and kind per prefab applies to every item it yields, from both
                // the normal and the chest list.
                int vToolKind; int vTool = ToolLevel(v.m_prefab, 0, out vToolKind);
                string where = EntryName(v.m_prefab);
                for (int j = 0; j < grouped.Count; j++)
                {
                    Source s = new Source(grouped[j], tier, vTool, "ground", where, false);
                    s.ToolKind = vToolKind;
                    sources.Add(s);
                }
                for (int j = 0; j < chest.Count; j++)
                {
                    // The true flag marks chest loot, which Explain prints as "(chest)".
                    Source s = new Source(chest[j], tier, vTool, "ground", where, true);
                    s.ToolKind = vToolKind;
                    sources.Add(s);
                }
            }
        }

        // Biome creatures such as the Dvergr, Charred Archers, and Wolves.
        private static void FromCreatures(List<Source> sources, SpawnSystem sys)
        {
            if (sys == null || sys.m_spawnLists == null) return;
            for (int i = 0; i < sys.m_spawnLists.Count; i++)
            {
                SpawnSystemList list = sys.m_spawnLists[i];
                if (list == null || list.m_spawners == null) continue;
                for (int j = 0; j < list.m_spawners.Count; j++)
                {
                    SpawnSystem.SpawnData sp = list.m_spawners[j];
                    // Entries that are disabled or dev-disabled contribute nothing.
                    if (sp == null || sp.m_prefab == null || !sp.m_enabled || sp.m_devDisabled) continue;
                    int tier = TierOfBiome(sp.m_biome);
                    if (tier < 0) continue;

                    // A required key can raise the biome tier.
                    int keyTier = MapCore.TierOfKey(sp.m_requiredGlobalKey);
                    if (keyTier > tier) tier = keyTier;
                    List<string> grouped = new List<string>(), chest = new List<string>();
                    Scan(sp.m_prefab, grouped, chest, null, 0);
                    string beast = EntryName(sp.m_prefab);
                    for (int k = 0; k < grouped.Count; k++)
                        sources.Add(new Source(grouped[k], tier, 0, "creature", beast, false));
                    for (int k = 0; k < chest.Count; k++)
                        sources.Add(new Source(chest[k], tier, 0, "creature", beast, true));
                }
            }
        }

        // A boss may drop any of its game objects; its defeat sets its key.
        private static void FromBosses(List<Source> sources)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) return;
            int bosses = 0;
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject go = scene.m_prefabs[i];
                if (go == null) continue;
                Character c = go.GetComponent<Character>();
                // Only prefabs whose Character reports IsBoss and that set a defeat key are used.
                if (c == null || !c.IsBoss()) continue;
                string key = c.m_defeatSetGlobalKey;
                if (string.IsNullOrEmpty(key)) continue;
                int tier = MapCore.TierOfKey(key);
                // Keys for which MapCore.TierOfKey returns 0 or less are skipped.
                if (tier <= 0) continue;
                CharacterDrop drops = go.GetComponent<CharacterDrop>();
                if (drops == null || drops.m_drops == null) continue;
                // Counted only once the boss has a drop list, so the log reports bosses that
                // actually contributed.
                bosses++;
                string who = EntryName(go) + " (" + key + ")";
                for (int d = 0; d < drops.m_drops.Count; d++)
                {
                    CharacterDrop.Drop drop = drops.m_drops[d];
                    if (drop == null || drop.m_prefab == null) continue;
                    // Only the boss's direct drop list is read, not a recursive Scan; each drop is
                    // placed at the tier of the boss's own defeat key.
                    sources.Add(new Source(EntryName(drop.m_prefab), tier, 0, "boss", who, false, true));
                }
            }
            if (bosses > 0) RecipeGatePlugin.LogDetail(bosses + " bosses read from defeat keys.");
        }

        // Locations: their own loot, their interior's loot, and the lowest tier of each dungeon theme.
        private static void FromLocations(List<Source> sources)
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null || zone.m_locations == null) return;
            for (int i = 0; i < zone.m_locations.Count; i++)
            {
                ZoneSystem.ZoneLocation l = zone.m_locations[i];
                // Skips disabled locations, locations with zero quantity and any whose prefab name
                // starts with an ignored prefix.
                if (l == null || !l.m_enable || l.m_quantity <= 0 || Ignored(l.m_prefabName)) continue;
                int tier = TierOfBiome(l.m_biome);
                if (tier < 0) continue;
                List<string> grouped = new List<string>(), chest = new List<string>();
                bool loaded = false;
                try
                {
                    // The asset is loaded only when needed, and the finally block releases it only
                    // if this code loaded it, so assets loaded elsewhere stay loaded.
                    if (!l.m_prefab.IsLoaded) { l.m_prefab.Load(); loaded = true; }
                    GameObject asset = l.m_prefab.Asset;
                    if (asset != null)
                    {
                        Scan(asset, grouped, chest, null, 0);
                        Location loc = asset.GetComponent<Location>();
                        // The interior prefab gets its own Scan with a fresh visit set, so objects
                        // it shares with the exterior are read again.
                        if (loc != null && loc.m_interiorPrefab != null) Scan(loc.m_interiorPrefab, grouped, chest, null, 0);
                        foreach (DungeonGenerator gen in asset.GetComponentsInChildren<DungeonGenerator>(true))
                        {
                            int themes = (int)gen.m_themes;
                            // Each set bit of the theme mask is a separate key, and the lowest
                            // tier seen for it wins: theme bit 4 first seen at tier 2 and later at
                            // tier 1 ends at 1.
                            for (int bit = 0; bit < 32; bit++)
                            {
                                int theme = 1 << bit;
                                if ((themes & theme) == 0) continue;
                                int known;
                                if (!TierOfTheme.TryGetValue(theme, out known) || known > tier) TierOfTheme[theme] = tier;
                            }
                        }
                    }
                }
                catch (Exception e) { RecipeGatePlugin.Log.LogDebug(l.m_prefabName + ": " + e.Message); }
                finally { if (loaded) { try { l.m_prefab.Release(); } catch { } } }
                // Items gathered before an exception are still added, because the lists outlive
                // the try block.
                for (int j = 0; j < grouped.Count; j++)
                    sources.Add(new Source(grouped[j], tier, 0, "location", l.m_prefabName, false));
                for (int j = 0; j < chest.Count; j++)
                    sources.Add(new Source(chest[j], tier, 0, "location", l.m_prefabName, true));
            }
        }

        // Dungeon rooms, at the lowest tier where their theme appears.
        private static void FromRooms(List<Source> sources)
        {
            DungeonDB db = DungeonDB.instance;
            // With no themes recorded by FromLocations, no room can be placed, so the method
            // returns early.
            if (db == null || db.m_roomLists == null || TierOfTheme.Count == 0) return;
            int rooms = 0;
            for (int i = 0; i < db.m_roomLists.Count; i++)
            {
                GameObject go = db.m_roomLists[i];
                if (go == null) continue;
                RoomList list = go.GetComponent<RoomList>();
                if (list == null || list.m_rooms == null) continue;
                for (int j = 0; j < list.m_rooms.Count; j++)
                {
                    DungeonDB.RoomData room = list.m_rooms[j];
                    int tier;
                    // A room is read only when its theme value is a key recorded by FromLocations;
                    // that key's lowest tier becomes the room's tier.
                    if (room == null || !room.m_enabled || !TierOfTheme.TryGetValue((int)room.m_theme, out tier)) continue;
                    List<string> grouped = new List<string>(), chest = new List<string>();
                    bool loaded = false;
                    try
                    {
                        if (!room.m_prefab.IsLoaded) { room.m_prefab.Load(); loaded = true; }
                        GameObject asset = room.m_prefab.Asset;
                        // The continue still runs the finally block, so a loaded prefab is
                        // released; the room then adds nothing.
                        if (asset == null) continue;
                        Scan(asset, grouped, chest, null, 0);
                        rooms++;
                    }
                    catch (Exception e) { RecipeGatePlugin.Log.LogDebug("room: " + e.Message); }
                    finally { if (loaded) { try { room.m_prefab.Release(); } catch { } } }
                    // Rooms are reported by theme, not by prefab name.
                    string where = "room " + room.m_theme;
                    for (int k = 0; k < grouped.Count; k++)
                        sources.Add(new Source(grouped[k], tier, 0, "room", where, false));
                    for (int k = 0; k < chest.Count; k++)
                        sources.Add(new Source(chest[k], tier, 0, "room", where, true));
                }
            }
            // Logs the count of rooms scanned successfully, not of rooms found in the lists.
            RecipeGatePlugin.LogDetail(rooms + " dungeon rooms read across " + TierOfTheme.Count + " themes.");
        }

        // Location name prefixes to ignore, from the setting.
        internal static string[] IgnoredList()
        {
            List<string> result = new List<string>();
            // A null setting acts as empty; " Ruins, ,Camp" yields ["Ruins", "Camp"], dropping
            // blank parts.
            string[] parts = (RecipeGatePlugin.IgnoreLocations.Value ?? "").Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string slice = parts[i].Trim();
                if (slice.Length > 0) result.Add(slice);
            }
            return result.ToArray();
        }

        // True when the ignore setting differs from the list the map was built with.
        internal static bool ListChanged()
        {
            // Reports no change until a map is ready and a snapshot of the list exists.
            if (!Ready || _ignore == null) return false;
            string[] now = IgnoredList();
            // Comparison is by position and case-insensitive, so reordering the prefixes counts as
            // a change but a change of letter case does not.
            if (now.Length != _ignore.Length) return true;
            for (int i = 0; i < now.Length; i++)
                if (!string.Equals(now[i], _ignore[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool Ignored(string itemName)
        {
            if (string.IsNullOrEmpty(itemName)) return false;
            // The first call takes the snapshot that ListChanged later compares against.
            if (_ignore == null) _ignore = IgnoredList();
            for (int i = 0; i < _ignore.Length; i++)
                if (itemName.StartsWith(_ignore[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Covers natural pickables, pickable items, mining, trees, drops, chests, creature spawns, and traders.
        private static void Scan(
            GameObject root, List<string> naturalItems, List<string> chest,
            HashSet<int> seen, int level)
        {
            // The depth limit admits levels 0 to 3, so chains such as tree to log to sub-log to
            // crate stop after four levels.
            if (root == null || level > 3) return;
            if (seen == null) seen = new HashSet<int>();
            // The visit set is shared through recursion, so a prefab reached twice in one scan, or
            // a loop between prefabs, is read only once.
            if (!seen.Add(root.GetInstanceID())) return; // visits each asset only once
            Pickable[] pickables = root.GetComponentsInChildren<Pickable>(true);
            for (int i = 0; i < pickables.Length; i++)
            {
                // Only Pickable and PickableItem are filtered by IsEnabled; the other component
                // kinds below are read even under inactive objects.
                if (!IsEnabled(pickables[i], root)) { Disabled++; continue; }
                _mechanism = "Pickable";
                Collect(naturalItems, pickables[i].m_itemPrefab);
                FromTable(naturalItems, pickables[i].m_extraDrops);
            }
            PickableItem[] items = root.GetComponentsInChildren<PickableItem>(true);
            for (int i = 0; i < items.Length; i++)
            {
                if (!IsEnabled(items[i], root)) { Disabled++; continue; }
                _mechanism = "PickableItem";
                // A PickableItem may give a fixed item and a list of random ones; each possibility
                // is collected.
                if (items[i].m_itemPrefab != null) Collect(naturalItems, items[i].m_itemPrefab.gameObject);
                if (items[i].m_randomItemPrefabs != null)
                    for (int j = 0; j < items[i].m_randomItemPrefabs.Length; j++)
                    {
                        PickableItem.RandomItem r = items[i].m_randomItemPrefabs[j];
                        if (r.m_itemPrefab != null) Collect(naturalItems, r.m_itemPrefab.gameObject);
                    }
            }
            _mechanism = "MineRock5 (mineable)";
            MineRock5[] rock5 = root.GetComponentsInChildren<MineRock5>(true);
            // The mechanism label is set before each component kind so Collect can record which
            // kind first yielded an item.
            for (int i = 0; i < rock5.Length; i++) FromTable(naturalItems, rock5[i].m_dropItems);
            _mechanism = "MineRock (mineable)";
            MineRock[] rock = root.GetComponentsInChildren<MineRock>(true);
            for (int i = 0; i < rock.Length; i++) FromTable(naturalItems, rock[i].m_dropItems);
            _mechanism = "TreeBase (tree)";
            TreeBase[] trees = root.GetComponentsInChildren<TreeBase>(true);
            for (int i = 0; i < trees.Length; i++)
            {
                FromTable(naturalItems, trees[i].m_dropWhenDestroyed);
                // The label is saved and restored around the recursion so later collections at
                // this level keep the tree label.
                string was = _mechanism;
                // Follow the log and the stump the tree turns into.
                _mechanism = "chain: tree becomes log " + EntryName(trees[i].m_logPrefab);
                Scan(trees[i].m_logPrefab, naturalItems, chest, seen, level + 1);
                Scan(trees[i].m_stubPrefab, naturalItems, chest, seen, level + 1);
                _mechanism = was;
            }
            _mechanism = "TreeLog (log)";
            TreeLog[] logs = root.GetComponentsInChildren<TreeLog>(true);
            for (int i = 0; i < logs.Length; i++)
            {
                FromTable(naturalItems, logs[i].m_dropWhenDestroyed);
                string was = _mechanism;
                // Follow the smaller logs this log breaks into.
                _mechanism = "chain: log breaks into " + EntryName(logs[i].m_subLogPrefab);
                Scan(logs[i].m_subLogPrefab, naturalItems, chest, seen, level + 1);
                _mechanism = was;
            }
            _mechanism = "DropOnDestroyed";
            DropOnDestroyed[] drops = root.GetComponentsInChildren<DropOnDestroyed>(true);
            for (int i = 0; i < drops.Length; i++) FromTable(naturalItems, drops[i].m_dropWhenDestroyed);
            _mechanism = "CharacterDrop (drops on death)";
            CharacterDrop[] characterDrops = root.GetComponentsInChildren<CharacterDrop>(true);
            for (int i = 0; i < characterDrops.Length; i++)
                if (characterDrops[i].m_drops != null)
                    for (int j = 0; j < characterDrops[i].m_drops.Count; j++)
                    {
                        CharacterDrop.Drop dr = characterDrops[i].m_drops[j];
                        // Direct drop lists are collected without recursing into the dropped
                        // prefabs.
                        if (dr != null) Collect(naturalItems, dr.m_prefab);
                    }
            _mechanism = "Container (chest)";
            Container[] chests = root.GetComponentsInChildren<Container>(true);
            // Only container default items go to the chest list; everything else counts as natural
            // loot.
            for (int i = 0; i < chests.Length; i++) FromTable(chest, chests[i].m_defaultItems);
            _mechanism = "CreatureSpawner";
            CreatureSpawner[] spawners = root.GetComponentsInChildren<CreatureSpawner>(true);
            // Spawners recurse into the creature prefab, so creature drops count as loot of the
            // place that spawns them.
            for (int i = 0; i < spawners.Length; i++) Scan(spawners[i].m_creaturePrefab, naturalItems, chest, seen, level + 1);
            _mechanism = "SpawnArea (nest)";
            SpawnArea[] areas = root.GetComponentsInChildren<SpawnArea>(true);
            for (int i = 0; i < areas.Length; i++)
                if (areas[i].m_prefabs != null)
                    for (int j = 0; j < areas[i].m_prefabs.Count; j++)
                    {
                        SpawnArea.SpawnData d = areas[i].m_prefabs[j];
                        if (d != null) Scan(d.m_prefab, naturalItems, chest, seen, level + 1);
                    }
            _mechanism = "WispSpawner";
            WispSpawner[] wisps = root.GetComponentsInChildren<WispSpawner>(true);
            for (int i = 0; i < wisps.Length; i++) Scan(wisps[i].m_wispPrefab, naturalItems, chest, seen, level + 1);
            _mechanism = "TriggerSpawner";
            TriggerSpawner[] triggers = root.GetComponentsInChildren<TriggerSpawner>(true);
            for (int i = 0; i < triggers.Length; i++)
                if (triggers[i].m_creaturePrefabs != null)
                    for (int j = 0; j < triggers[i].m_creaturePrefabs.Length; j++) Scan(triggers[i].m_creaturePrefabs[j], naturalItems, chest, seen, level + 1);
            _mechanism = "Trader (shop)";
            // Items sold only after a key become floors; the others count as found here.
            Trader[] traders = root.GetComponentsInChildren<Trader>(true);
            for (int i = 0; i < traders.Length; i++)
                if (traders[i].m_items != null)
                    for (int j = 0; j < traders[i].m_items.Count; j++)
                    {
                        Trader.TradeItem it = traders[i].m_items[j];
                        if (it == null || it.m_prefab == null) continue;
                        string sold = EntryName(it.m_prefab.gameObject);
                        if (string.IsNullOrEmpty(sold)) continue;
                        // Stock whose required key has a tier above 0 becomes a floor at that
                        // tier; unkeyed stock counts as natural loot of this root.
                        int k = MapCore.TierOfKey(it.m_requiredGlobalKey);
                        if (k > 0) KeyFloor(sold, k, "shop: " + EntryName(root));
                        else Collect(naturalItems, it.m_prefab.gameObject);
                    }
            _mechanism = "Beehive";
            Beehive[] hives = root.GetComponentsInChildren<Beehive>(true);
            for (int i = 0; i < hives.Length; i++) if (hives[i].m_honeyItem != null) Collect(naturalItems, hives[i].m_honeyItem.gameObject);
            _mechanism = "SapCollector";
            SapCollector[] saps = root.GetComponentsInChildren<SapCollector>(true);
            for (int i = 0; i < saps.Length; i++) if (saps[i].m_spawnItem != null) Collect(naturalItems, saps[i].m_spawnItem.gameObject);
            // Destructibles recurse into what they turn into when destroyed.
            Destructible[] crates = root.GetComponentsInChildren<Destructible>(true);
            for (int i = 0; i < crates.Length; i++)
            {
                string was = _mechanism;
                _mechanism = "chain: destroyed object becomes " + EntryName(crates[i].m_spawnWhenDestroyed);
                Scan(crates[i].m_spawnWhenDestroyed, naturalItems, chest, seen, level + 1);
                _mechanism = was;
            }
        }

        // Highest tool tier needed to harvest the object; the kind is dropped.
        private static int ToolLevel(GameObject go, int level)
        {
            int k;
            // Discards the kind from the three-argument overload.
            return ToolLevel(go, level, out k);
        }

        // Kind: 1 when the highest requirement chops, 2 when it mines, 0 when nothing is harvested.
        private static int ToolLevel(GameObject go, int level, out int kind)
        {
            if (go == null || level > 3) { kind = 0; return 0; }
            int highest = 0; int highestKind = 0;
            bool chops = false, mines = false;
            // Keeps the strictly highest requirement and its kind; on ties the first kind seen
            // stays, and trees are examined before rocks.
            System.Action<int, int> note = (required, ofKind) =>
            {
                if (required > highest) { highest = required; highestKind = ofKind; }
            };
            TreeBase[] trees = go.GetComponentsInChildren<TreeBase>(true);
            if (trees.Length > 0) chops = true;
            for (int i = 0; i < trees.Length; i++)
            {
                note(trees[i].m_minToolTier, 1);
                // Logs and stumps count with whatever kind their own scan returns: a tree needing
                // tier 1 whose log needs tier 2 gives 2.
                note(ToolLevel(trees[i].m_logPrefab, level + 1, out int k2), k2);
                note(ToolLevel(trees[i].m_stubPrefab, level + 1, out int k3), k3);
            }
            TreeLog[] logs = go.GetComponentsInChildren<TreeLog>(true);
            if (logs.Length > 0) chops = true;
            for (int i = 0; i < logs.Length; i++)
            {
                note(logs[i].m_minToolTier, 1);
                note(ToolLevel(logs[i].m_subLogPrefab, level + 1, out int k4), k4);
            }
            MineRock5[] rock5 = go.GetComponentsInChildren<MineRock5>(true);
            if (rock5.Length > 0) mines = true;
            for (int i = 0; i < rock5.Length; i++) note(rock5[i].m_minToolTier, 2);
            MineRock[] rock = go.GetComponentsInChildren<MineRock>(true);
            if (rock.Length > 0) mines = true;
            for (int i = 0; i < rock.Length; i++) note(rock[i].m_minToolTier, 2);
            Destructible[] destr = go.GetComponentsInChildren<Destructible>(true);
            for (int i = 0; i < destr.Length; i++)
            {
                // Destructible requirements count as kind 2.
                note(destr[i].m_minToolTier, 2); // crates and mechanisms
                note(ToolLevel(destr[i].m_spawnWhenDestroyed, level + 1, out int k), k);
            }
            // When nothing requires a tool above 0, the kind still reflects what is present: rocks
            // give 2, otherwise trees or logs give 1, otherwise 0.
            if (highest == 0 && highestKind == 0) { if (mines) highestKind = 2; else if (chops) highestKind = 1; }
            kind = highestKind;
            return highest;
        }

        // Collects every item of a drop table.
        private static void FromTable(List<string> outList, DropTable t)
        {
            if (t == null || t.m_drops == null) return;
            // Every entry of the table is collected regardless of its weight or chance.
            for (int i = 0; i < t.m_drops.Count; i++) Collect(outList, t.m_drops[i].m_item);
        }

        // Stores how an item was first found, for analysis.
        private static void Collect(List<string> outList, GameObject item)
        {
            string entry = EntryName(item);
            // Items with no resolvable name are dropped here, which also filters null prefabs.
            if (string.IsNullOrEmpty(entry)) return;
            // _how is non-null only while Producers runs, so normal scans record no mechanism.
            if (_how != null && !_how.ContainsKey(entry)) _how[entry] = _mechanism;
            // Deduplicates with a linear, case-sensitive Contains.
            if (!outList.Contains(entry)) outList.Add(entry);
        }

        // Every way an item is made from other items.
        private static void FromRecipes(List<RecipeEntry> recipesList, List<Tool> tools, List<Extension> extensions)
        {
            // Database recipes and tools are read once; the loop below runs each prefab through
            // the other five extractors in a fixed order.
            FromWorkbench(recipesList);
            FromTools(tools);
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) return;
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject go = scene.m_prefabs[i];
                if (go == null) continue;
                FromSelfProducers(recipesList, go);
                FromCrafting(recipesList, go);
                FromConversions(recipesList, go);
                FromPlanting(recipesList, go);
                FromBuilding(recipesList, extensions, go);
            }
        }

        // Crafting recipes from the object database.
        private static void FromWorkbench(List<RecipeEntry> recipesList)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null) return;
            for (int i = 0; i < db.m_recipes.Count; i++)
            {
                Recipe r = db.m_recipes[i];
                if (r == null || !r.m_enabled || r.m_item == null || r.m_resources == null) continue;
                RecipeEntry e = new RecipeEntry();
                e.Product = EntryName(r.m_item.gameObject);
                e.Station = r.m_craftingStation == null ? null : EntryName(r.m_craftingStation.gameObject);
                // Levels below 1 are raised to 1, so a recipe with level 0 reads as level 1.
                e.StationLevel = r.m_minStationLevel < 1 ? 1 : r.m_minStationLevel;
                // The any-one flag is kept for Explain, which prints it.
                e.AnyOne = r.m_requireOnlyOneIngredient;
                for (int j = 0; j < r.m_resources.Length; j++)
                {
                    Piece.Requirement q = r.m_resources[j];
                    if (q != null && q.m_resItem != null) e.Ingredients.Add(EntryName(q.m_resItem.gameObject));
                }
                // Recipes with no usable ingredient are dropped.
                if (e.Ingredients.Count > 0) recipesList.Add(e);
            }
        }

        // Items with a tool tier, and whether they chop or mine.
        private static void FromTools(List<Tool> tools)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null) return;
            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject go = db.m_items[i];
                if (go == null) continue;
                ItemDrop d = go.GetComponent<ItemDrop>();
                if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null) continue;
                if (d.m_itemData.m_shared.m_toolTier <= 0) continue;
                HitData.DamageTypes dmg = d.m_itemData.m_shared.m_damages;
                // Chops and mines follow from chop and pickaxe damage being above 0.
                tools.Add(new Tool(EntryName(go), d.m_itemData.m_shared.m_toolTier,
                                   dmg.m_chop > 0f, dmg.m_pickaxe > 0f));
            }
        }

        // Objects that produce items on their own: sap, honey, wisps and placed spawners.
        private static void FromSelfProducers(List<RecipeEntry> recipesList, GameObject go)
        {
            string station = EntryName(go);
            SapCollector sap = go.GetComponent<SapCollector>();
            if (sap != null && sap.m_spawnItem != null)
                recipesList.Add(new RecipeEntry(EntryName(sap.m_spawnItem.gameObject), null, new[] { station }));
            Beehive hive = go.GetComponent<Beehive>();
            if (hive != null && hive.m_honeyItem != null)
                recipesList.Add(new RecipeEntry(EntryName(hive.m_honeyItem.gameObject), null, new[] { station }));
            WispSpawner wisp = go.GetComponent<WispSpawner>();
            if (wisp != null && wisp.m_wispPrefab != null)
                YieldsAsRecipe(recipesList, wisp.m_wispPrefab, station);
            CreatureSpawner cs = go.GetComponent<CreatureSpawner>();
            // A creature spawner counts as a producer only when the prefab is also a buildable
            // Piece.
            if (cs != null && cs.m_creaturePrefab != null && go.GetComponent<Piece>() != null)
                YieldsAsRecipe(recipesList, cs.m_creaturePrefab, station);
        }

        // Eggs and young creatures grow into adults, whose drops then follow from them.
        private static void FromCrafting(List<RecipeEntry> recipesList, GameObject go)
        {
            EggGrow eg = go.GetComponent<EggGrow>();
            if (eg != null && eg.m_grownPrefab != null)
            {
                recipesList.Add(new RecipeEntry(EntryName(eg.m_grownPrefab), null, new[] { EntryName(go) }));
                // The adult's direct drops then become recipes whose ingredient is the adult, so
                // egg → adult → drop forms a chain.
                DropsAsRecipe(recipesList, eg.m_grownPrefab);
            }
            Growup gr = go.GetComponent<Growup>();
            if (gr != null && gr.m_grownPrefab != null)
            {
                recipesList.Add(new RecipeEntry(EntryName(gr.m_grownPrefab), null, new[] { EntryName(go) }));
                DropsAsRecipe(recipesList, gr.m_grownPrefab);
            }
        }

        // Smelter, cooking station and fermenter conversions.
        private static void FromConversions(List<RecipeEntry> recipesList, GameObject go)
        {
            string station = EntryName(go);
            Smelter sm = go.GetComponent<Smelter>();
            if (sm != null && sm.m_conversion != null)
                for (int i = 0; i < sm.m_conversion.Count; i++)
                {
                    Smelter.ItemConversion c = sm.m_conversion[i];
                    if (c == null || c.m_from == null || c.m_to == null) continue;
                    // Each conversion becomes a one-ingredient recipe at the prefab that does the
                    // converting.
                    recipesList.Add(new RecipeEntry(EntryName(c.m_to.gameObject), station,
                                                    new[] { EntryName(c.m_from.gameObject) }));
                }
            CookingStation cook = go.GetComponent<CookingStation>();
            if (cook != null && cook.m_conversion != null)
                for (int i = 0; i < cook.m_conversion.Count; i++)
                {
                    CookingStation.ItemConversion c = cook.m_conversion[i];
                    if (c == null || c.m_from == null || c.m_to == null) continue;
                    recipesList.Add(new RecipeEntry(EntryName(c.m_to.gameObject), station,
                                                    new[] { EntryName(c.m_from.gameObject) }));
                }
            Fermenter ferm = go.GetComponent<Fermenter>();
            if (ferm != null && ferm.m_conversion != null)
                for (int i = 0; i < ferm.m_conversion.Count; i++)
                {
                    Fermenter.ItemConversion c = ferm.m_conversion[i];
                    if (c == null || c.m_from == null || c.m_to == null) continue;
                    recipesList.Add(new RecipeEntry(EntryName(c.m_to.gameObject), station,
                                                    new[] { EntryName(c.m_from.gameObject) }));
                }
        }

        // Planted crops: the grown plant's loot costs the planting resources.
        private static void FromPlanting(List<RecipeEntry> recipesList, GameObject go)
        {
            Plant pl = go.GetComponent<Plant>();
            // Only prefabs that are both a Plant and a Piece with resources count as crops.
            if (pl == null || pl.m_grownPrefabs == null) return;
            Piece pc = go.GetComponent<Piece>();
            if (pc == null || pc.m_resources == null) return;
            List<string> cost = new List<string>();
            for (int i = 0; i < pc.m_resources.Length; i++)
            {
                Piece.Requirement r = pc.m_resources[i];
                if (r != null && r.m_resItem != null) cost.Add(EntryName(r.m_resItem.gameObject));
            }
            if (cost.Count == 0) return;
            for (int i = 0; i < pl.m_grownPrefabs.Length; i++)
            {
                GameObject grown = pl.m_grownPrefabs[i];
                if (grown == null) continue;
                List<string> g = new List<string>(), c = new List<string>();
                // Only natural loot of each grown variant becomes a product; its chest loot is
                // ignored.
                Scan(grown, g, c, null, 0);
                for (int j = 0; j < g.Count; j++)
                {
                    RecipeEntry e = new RecipeEntry();
                    e.Product = g[j];
                    e.Ingredients = new List<string>(cost);
                    // Floor is the tier of the plant's biome mask, computed as in TierOfBiome.
                    e.Floor = TierOfBiome(pl.m_biome);
                    recipesList.Add(e);
                }
            }
        }

        // StationExtension anchors to a base station through StationExtensions.
        private static void FromBuilding(List<RecipeEntry> recipesList, List<Extension> extensions, GameObject go)
        {
            string host = EntryName(go);
            StationExtension se = go.GetComponent<StationExtension>();
            if (se != null && se.m_craftingStation != null)
                extensions.Add(new Extension(EntryName(se.m_craftingStation.gameObject), host));
            Piece piece = go.GetComponent<Piece>();
            if (piece == null || piece.m_resources == null || piece.m_resources.Length == 0) return;
            RecipeEntry e = new RecipeEntry();
            e.Product = host;
            e.Station = piece.m_craftingStation == null ? null : EntryName(piece.m_craftingStation.gameObject);
            // A piece limited to no biome gets floor 0.
            e.Floor = TierOfBiome(piece.m_onlyInBiome);
            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                Piece.Requirement r = piece.m_resources[i];
                if (r != null && r.m_resItem != null) e.Ingredients.Add(EntryName(r.m_resItem.gameObject));
            }
            if (e.Ingredients.Count > 0) recipesList.Add(e);
        }

        private static void YieldsAsRecipe(List<RecipeEntry> recipesList, GameObject yields, string sourceName)
        {
            if (yields == null || string.IsNullOrEmpty(sourceName)) return;
            List<string> g = new List<string>(), c = new List<string>();
            Scan(yields, g, c, null, 0);
            for (int i = 0; i < g.Count; i++)
                if (!string.Equals(g[i], sourceName, StringComparison.OrdinalIgnoreCase))
                    recipesList.Add(new RecipeEntry(g[i], null, new[] { sourceName }));
        }

        private static void DropsAsRecipe(List<RecipeEntry> recipesList, GameObject critter)
        {
            // Only direct death drops count; unlike YieldsAsRecipe, no recursive scan is made.
            if (critter == null) return;
            CharacterDrop dropsOnDeath = critter.GetComponent<CharacterDrop>();
            if (dropsOnDeath == null || dropsOnDeath.m_drops == null) return;
            string beast = EntryName(critter);
            if (string.IsNullOrEmpty(beast)) return;
            for (int i = 0; i < dropsOnDeath.m_drops.Count; i++)
            {
                CharacterDrop.Drop d = dropsOnDeath.m_drops[i];
                if (d == null || d.m_prefab == null) continue;
                string dropped = EntryName(d.m_prefab);
                if (!string.IsNullOrEmpty(dropped)) recipesList.Add(new RecipeEntry(dropped, null, new[] { beast }));
            }
        }

        private static void FromFish(List<Source> sources)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) return;
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject go = scene.m_prefabs[i];
                if (go == null) continue;
                Fish f = go.GetComponent<Fish>();
                if (f == null) continue;
                string where = "fish: " + EntryName(go);
                if (go.GetComponent<ItemDrop>() != null)
                    sources.Add(new Source(EntryName(go), 0, 0, "ocean", where, false));
                if (f.m_pickupItem != null)
                    sources.Add(new Source(EntryName(f.m_pickupItem), 0, 0, "ocean", where, false));
            }
        }

        // Logs, for each configured item, the winning entry, its sources, its producers and its recipes.
        private static void Explain(List<Source> sources, List<RecipeEntry> recipesList)
        {
            // The setting is a comma-separated list of item names; each is trimmed and blanks are
            // skipped.
            string list = RecipeGatePlugin.Explain.Value;
            if (string.IsNullOrEmpty(list)) return;
            foreach (string raw in list.Split(','))
            {
                string target = raw.Trim();
                if (target.Length == 0) continue;
                RecipeGatePlugin.Log.LogInfo("--- " + target + " ---");
                Result m;
                // Looked up with the dictionary's own comparer, while sources and recipe products
                // below match ignoring case.
                if (Derived != null && Derived.TryGetValue(target, out m))
                    RecipeGatePlugin.Log.LogInfo("    WON     tier " + m.Tier + "  " + m.Origin + ": " + m.Locate + (m.Weak ? "   [WEAK]" : "   [strong]"));
                for (int i = 0; i < sources.Count; i++)
                {
                    Source s = sources[i];
                    if (s == null || !string.Equals(s.Prefab, target, StringComparison.OrdinalIgnoreCase)) continue;
                    RecipeGatePlugin.Log.LogInfo("    source  tier " + s.Tier + "  " + s.Origin + ": " + s.Locate
                        + (s.Weak ? "  (chest)" : "") + (s.Floor ? "  (floor)" : "")
                        + (s.Tool > 0 ? "  tool " + s.Tool : ""));
                }
                // Runs a full scan of every prefab for each target, so explaining many items costs
                // one full pass each.
                Producers(target);
                for (int i = 0; i < recipesList.Count; i++)
                {
                    RecipeEntry r = recipesList[i];
                    if (r == null) continue;
                    bool isProduct = string.Equals(r.Product, target, StringComparison.OrdinalIgnoreCase);
                    // Ingredient matching uses List.Contains and is case-sensitive.
                    bool isMaker = r.Ingredients.Contains(target);
                    if (!isProduct && !isMaker) continue;
                    RecipeGatePlugin.Log.LogInfo("    " + (isProduct ? "comes from" : "goes into") + "  " + r.Product
                        + " = " + string.Join(" + ", r.Ingredients.ToArray())
                        + (string.IsNullOrEmpty(r.Station) ? "" : "  @" + r.Station)
                        + (r.StationLevel > 1 ? " lvl" + r.StationLevel : "")
                        + (r.AnyOne ? "  (any one is enough)" : "")
                        + (r.Floor > 0 ? "  (only in " + MapCore.TierName(r.Floor) + ")" : ""));
                }
            }
        }

        // Searches every prefab for one whose produced prefab is this exact target.
        private static void Producers(string target)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) return;
            int found = 0;
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject go = scene.m_prefabs[i];
                if (go == null) continue;
                List<string> grouped = new List<string>(), chest = new List<string>();
                // A fresh mechanism table per prefab lets Collect record how this prefab first
                // yields each item.
                _how = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _mechanism = "?";
                try { Scan(go, grouped, chest, null, 0); }
                catch { _how = null; continue; }
                bool directly = grouped.Contains(target);
                bool inChest = chest.Contains(target);
                string how;
                if (!_how.TryGetValue(target, out how)) how = "?";
                // Reset before the next prefab or return, so ordinary scans go back to recording
                // nothing.
                _how = null;
                if (!directly && !inChest) continue;
                found++;
                // Only the first 20 producers are logged; the remainder is reported as a count.
                if (found <= 20)
                    RecipeGatePlugin.Log.LogInfo("    produces  " + EntryName(go) + "  through  " + how + (inChest && !directly ? "  (inside a chest)" : ""));
            }
            if (found == 0)
                RecipeGatePlugin.Log.LogInfo("    NO prefab in the game produces this.");
            else if (found > 20)
                RecipeGatePlugin.Log.LogInfo("    ... and " + (found - 20) + " prefabs.");
        }

        // Writes the map report, grouped by tier.
        internal static void WriteEntries()
        {
            try
            {
                if (Derived == null) return;
                List<string> names = new List<string>(Derived.Keys);
                names.Sort(StringComparer.OrdinalIgnoreCase);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# RecipeGate - map derived from game data");
                // Header uses local time and the number of materials in the map.
                sb.AppendLine("# " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  |  " + Derived.Count + " materials");
                sb.AppendLine("#");
                sb.AppendLine("# tier = LOWEST among acquisition methods, each evaluated as");
                sb.AppendLine("#        MAX(required biome, tool, or station)");
                sb.AppendLine("# a chest counts only when there is no other source");
                sb.AppendLine();
                // One section per tier index of MapCore.Biomes; tiers with no material are
                // omitted.
                for (int b = 0; b < MapCore.Biomes.Length; b++)
                {
                    List<string> ofTier = new List<string>();
                    // Scans every name once per tier, so the names stay sorted within each
                    // section.
                    for (int i = 0; i < names.Count; i++) if (Derived[names[i]].Tier == b) ofTier.Add(names[i]);
                    if (ofTier.Count == 0) continue;
                    string key = MapCore.KeyForTier(b);
                    // Tier 0 is shown as needing no key, others with the key MapCore.KeyForTier
                    // returns.
                    sb.AppendLine("## " + MapCore.TierName(b) + "  (" + (b == 0 ? "nokey" : "requires " + key) + ")  " + ofTier.Count + " materials");
                    sb.AppendLine();
                    for (int i = 0; i < ofTier.Count; i++)
                    {
                        Result it = Derived[ofTier[i]];
                        sb.AppendLine("    " + ofTier[i] + "  |  " + it.Origin + ": " + it.Locate);
                    }
                    sb.AppendLine();
                }
                // Appends MapCore.Verify's check of the map against the plugin's progression table
                // and per-material key lookup.
                sb.AppendLine(MapCore.Verify(Derived, RecipeGatePlugin.ProgressionTable(), m => RecipeGatePlugin.KeyForMaterial(m)));
                // Overwrites map.txt in the reports folder; any failure is logged as an error and
                // nothing is rethrown.
                File.WriteAllText(RecipeGatePlugin.ReportPath("map.txt"), sb.ToString());
                RecipeGatePlugin.LogDetail("map report written to the reports folder.");
            }
            catch (Exception e) { RecipeGatePlugin.Log.LogError("failed to write the report: " + e.Message); }
        }
    }
}
