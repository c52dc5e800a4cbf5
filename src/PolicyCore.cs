/*
 * Parses administrator override text and saved character profiles. TryReadOverrides turns a
 * comma-separated list of item=key pairs into a case-insensitive rule set, accepting only
 * OfficialCatalog items and keys that TryNormalizeKey recognises. Alongside the rule set, it
 * returns a sorted canonical text. RecipesFromData steps through a profile's binary layout
 * according to its version and returns the recipe names it lists. ServerProfileFile filters
 * profile file names.
 */
using System;
using System.Collections.Generic;

namespace RecipeGate
{
    public static class PolicyCore
    {
        public const int MaxChars = 32 * 1024;
        public const int MaxEntries = 1024;
        /// <summary>
        /// Stops at the first bad entry, setting errorText and leaving ruleSet null. For example, "
        /// AxeBronze = NOKEY , SwordIron=default,," yields AxeBronze mapped to "nokey", drops
        /// SwordIron and skips the empty pieces. Its canonical text is "AxeBronze=nokey".
        /// </summary>
        public static bool TryReadOverrides(string rawData, out Dictionary<string, string> ruleSet, out string canonicalText, out string errorText)
        {
            ruleSet = null; canonicalText = ""; errorText = null;
            rawData = rawData ?? "";
            if (rawData.Length > MaxChars) { errorText = "the text exceeds " + MaxChars + " characters"; return false; }
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var phrases = rawData.Split(',');
            // Empty pieces count towards this limit, so 1024 commas alone exceed it.
            if (phrases.Length > MaxEntries) { errorText = "the list exceeds " + MaxEntries + " entries"; return false; }
            for (int index = 0; index < phrases.Length; ++index)
            {
                string phrase = phrases[index].Trim();
                if (phrase.Length == 0) continue;
                int split = phrase.IndexOf('=');
                // Rejects an entry that starts with '=', contains no '=' or more than one, or ends
                // with '='.
                if (split <= 0 || split != phrase.LastIndexOf('=') || split == phrase.Length - 1) { errorText = "invalid entry: " + phrase; return false; }
                string item = phrase.Substring(0, split).Trim();
                string key = phrase.Substring(split + 1).Trim();
                if (item.Length == 0 || item.Length > 256 || key.Length == 0 || key.Length > 64) { errorText = "invalid size in: " + phrase; return false; }
                int tier;
                if (!OfficialCatalog.TryTier(item, out tier)) { errorText = "item outside the official baseline: " + item; return false; }
                // seen also records "default" entries, so "SwordIron=default,SwordIron=nokey"
                // still fails as a duplicate.
                if (!seen.Add(item)) { errorText = "duplicate item: " + item; return false; }
                string normalizedKey;
                if (!TryNormalizeKey(key, out normalizedKey)) { errorText = "invalid key for " + item + ": " + key; return false; }
                // "default" is not stored, so the item keeps its baseline key from CreateMap.
                if (!string.Equals(normalizedKey, "default", StringComparison.Ordinal)) result[item] = normalizedKey;
            }
            var items = new List<string>(result.Keys);
            // Sorting ignores case, but items keep the spelling the administrator typed.
            items.Sort(StringComparer.OrdinalIgnoreCase);
            var chunks = new List<string>(items.Count);
            for (int index = 0; index < items.Count; ++index) chunks.Add(items[index] + "=" + result[items[index]]);
            ruleSet = result;
            canonicalText = string.Join(",", chunks.ToArray());
            return true;
        }
        private static bool TryNormalizeKey(string keyName, out string normalized)
        {
            normalized = null;
            // The three special words come back in lowercase. Tier keys come back in KeyByTier's
            // own casing.
            if (string.Equals(keyName, "nokey", StringComparison.OrdinalIgnoreCase) || string.Equals(keyName, "blocked", StringComparison.OrdinalIgnoreCase) || string.Equals(keyName, "default", StringComparison.OrdinalIgnoreCase)) { normalized = keyName.ToLowerInvariant(); return true; }
            // The loop starts at 1, so the key at index 0 is not accepted by name.
            for (int tier = 1; tier < MapaNucleo.ChavePorTier.Length; ++tier)
            {
                if (string.Equals(keyName, MapaNucleo.ChavePorTier[tier], StringComparison.OrdinalIgnoreCase)) { normalized = MapaNucleo.ChavePorTier[tier]; return true; }
            }
            return false;
        }
    }
    public static class ProfileCore
    {
        /// <summary>
        /// Returns null for data shorter than four bytes, for an older inventory format with no
        /// skipOldInventory callback, and for an out-of-range recipe count. The fields before the
        /// inventory are read only to move the cursor, and which of them are present depends on the
        /// version.
        /// </summary>
        public static List<string> RecipesFromData(byte[] data, Action<ZPackage> skipOldInventory)
        {
            if (data == null || data.Length < 4) return null;
            var package = new ZPackage(data);
            int version = package.ReadInt();
            if (version >= 7) package.ReadSingle();
            package.ReadSingle();
            if (version >= 10) package.ReadSingle();
            if (version >= 8 && version < 28) package.ReadBool();
            if (version >= 20) package.ReadSingle();
            if (version >= 23) package.ReadString();
            if (version >= 24) package.ReadSingle();
            if (version == 2) package.ReadZDOID();
            int inventoryPosition = package.GetPos();
            int inventoryVersion = package.ReadInt();
            if (inventoryVersion >= 108)
            {
                int count = package.ReadUShort();
                for (int index = 0; index < count; ++index) ItemDrop.ItemData.Load(package, (Version.Item)inventoryVersion);
            }
            else
            {
                if (skipOldInventory == null) return null;
                package.SetPos(inventoryPosition);
                skipOldInventory(package);
            }
            int recipeCount = package.ReadInt();
            // A count outside 0 to 20000 returns null rather than allocating a list of that size.
            if (recipeCount < 0 || recipeCount > 20000) return null;
            var result = new List<string>(recipeCount);
            for (int index = 0; index < recipeCount; ++index) result.Add(package.ReadString());
            return result;
        }
        public static bool ServerProfileFile(string fileName)
        {
            // "a_b_c.fch" passes. "a_b.fch" fails with too few underscore-separated parts.
            // "a_backup_c.fch" passes this line but is rejected on the next.
            if (string.IsNullOrEmpty(fileName) || fileName.Split('_').Length < 3 || !fileName.EndsWith(".fch", StringComparison.OrdinalIgnoreCase)) return false;
            return !fileName.Contains("_backup_");
        }
    }
}
