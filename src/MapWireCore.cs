/*
 * Parses mapping text into a case-insensitive dictionary. Each line holds four tab-separated
 * fields: a key, a tier number and two text fields. Any malformed line rejects the whole content,
 * and blank lines are skipped.
 */
using System;
using System.Collections.Generic;

namespace RecipeGate
{
    public static class MapWireCore
    {
        public const int MaxChars = 4 * 1024 * 1024;
        public const int MaxEntries = 100000;

        public static bool TryRead(string content, int expectedCount, out Dictionary<string, Resultado> mapping)
        {
            mapping = null;
            if (string.IsNullOrEmpty(content) || content.Length > MaxChars) return false;
            var entries = new Dictionary<string, Resultado>(StringComparer.OrdinalIgnoreCase);
            var lines = content.Split('\n');
            // The extra line allows for the empty element left after a trailing newline.
            if (lines.Length > MaxEntries + 1) return false;
            for (int idx = 0; idx < lines.Length; idx++)
            {
                // Trimming '\r' lets CRLF line endings parse the same as LF.
                var line = lines[idx].TrimEnd('\r');
                if (line.Length == 0) continue;
                var fields = line.Split('\t');
                if (fields.Length != 4 || fields[0].Length == 0 || fields[0].Length > 256 ||
                    fields[2].Length > 256 || fields[3].Length > 512)
                    return false;
                int tier;
                // The tier must be a valid index into MapaNucleo.ChavePorTier. Duplicate keys are
                // compared ignoring case, so "Sword" and "sword" together reject the content.
                if (!int.TryParse(fields[1], out tier) || tier < 0 || tier >= MapaNucleo.ChavePorTier.Length || entries.ContainsKey(fields[0]))
                    return false;
                entries[fields[0]] = new Resultado(tier, fields[2], fields[3]);
            }
            // A negative expectedCount skips the count match, but at least one entry is still
            // required.
            if (entries.Count == 0 || entries.Count > MaxEntries || (expectedCount >= 0 && entries.Count != expectedCount)) return false;
            mapping = entries;
            return true;
        }
    }
}
