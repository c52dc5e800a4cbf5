/*
 * Saves the on/off flag, the overrides and the mapping text as one UTF-8 blob of newline-separated
 * parts: a header, "1" or "0", the overrides in Base64, and the map. Base64 keeps any newlines in
 * the overrides from splitting the record. The map comes last, so it may itself contain newlines.
 */
using System;
using System.Text;

namespace RecipeGate
{
    public static class CacheStateCore
    {
        private const string Header = "RGS1";

        public static byte[] Pack(bool isOn, string overrides, string map)
        {
            if (map == null) throw new ArgumentNullException("map");
            overrides = overrides ?? "";
            var encodedOverrides = Convert.ToBase64String(Encoding.UTF8.GetBytes(overrides));
            // For example, Pack(true, "a", "x") gives "RGS1\n1\nYQ==\nx".
            return Encoding.UTF8.GetBytes(Header + "\n" + (isOn ? "1" : "0") + "\n" + encodedOverrides + "\n" + map);
        }

        public static bool TryRead(byte[] data, int maxOverrides, out bool isOn, out string overrides, out string mapping)
        {
            // These are the values the caller gets whenever reading fails: on, no overrides, no
            // mapping.
            isOn = true;
            overrides = "";
            mapping = null;
            if (data == null || data.Length == 0) return false;
            try
            {
                // This decoder throws on invalid UTF-8. The catch below turns that into a false
                // result, as it does for bad Base64.
                var text = new UTF8Encoding(false, true).GetString(data);
                var first = text.IndexOf('\n');
                var second = first < 0 ? -1 : text.IndexOf('\n', first + 1);
                var third = second < 0 ? -1 : text.IndexOf('\n', second + 1);
                if (first < 0 || second < 0 || third < 0 || text.Substring(0, first) != Header) return false;
                var flag = text.Substring(first + 1, second - first - 1);
                if (flag != "0" && flag != "1") return false;
                var overridesBytes = Convert.FromBase64String(text.Substring(second + 1, third - second - 1));
                // The limit applies to the decoded override bytes, not to the Base64 text.
                if (overridesBytes.Length > maxOverrides) return false;
                var decodedOverrides = new UTF8Encoding(false, true).GetString(overridesBytes);
                var map = text.Substring(third + 1);
                // An empty map fails, even though the first three parts are valid.
                if (map.Length == 0) return false;
                isOn = flag == "1";
                overrides = decodedOverrides;
                mapping = map;
                return true;
            }
            catch
            {
                isOn = true;
                overrides = "";
                mapping = null;
                return false;
            }
        }
    }
}
