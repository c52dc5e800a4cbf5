/*
 * Holds the network-independent rules of shared discovery: name validation, filtering, batching,
 * the world file's text format and the packet format. Every path by which a name enters runs it
 * through IsValidName: incoming packets, world files and lists checked against a known set.
 * Batches keeps lists within MaxPerPacket, so the count check in TryRead accepts every packet Pack
 * produced from a batch. SerializeNames and ReadAll round-trip the world list under the file name
 * built by WorldFileName.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RecipeGate
{
    // Pure logic of *shared* discovery, free of BepInEx/UI. Every recipe or piece name a
    // client learns is sent to the server, which keeps the **union** per world and hands
    // it to every player there: learning anything unlocks it for everyone on that server.
    //
    // Name validation (control chars, size) is here; any connected peer would pass it,
    // which is why authentication piggybacks on Network.IsPeerValidated.
    public static class DiscoveryCore
    {
        // Protocol version: a packet of another version is dropped.
        public const int ProtocolVersion = 1;

        // Longest name accepted.
        public const int MaxName = 160;

        // Names per packet; a longer list travels in several batches.
        public const int MaxPerPacket = 512;

        // Largest packet accepted, checked before anything is read from it.
        public const int MaxPacket = 65536;

        // Per world. No character of a real world approaches that. The cap bounds what a
        // peer can make the server store and resend to every player.
        public const int MaxPerWorld = 20000;

        /// <summary>
        /// A name must have 1 to MaxName characters, none of them a control character. It also may
        /// not start or end with whitespace: " axe" fails because Trim shortens it from 4 to 3
        /// characters.
        /// </summary>
        public static bool IsValidName(string itemName)
        {
            if (string.IsNullOrEmpty(itemName) || itemName.Length > MaxName) return false;
            for (var i = 0; i < itemName.Length; i++)
                if (char.IsControl(itemName[i])) return false;
            // None of the game's identifiers has leading or trailing spaces; those only
            // grow the world file and occupy a slot of the cap.
            return itemName.Trim().Length == itemName.Length;
        }

        // The names of `incoming` that are not in `knownSet`: nothing to report and
        // nothing to apply — and the message is not even shown. Duplicates within
        // the list itself count once. Forward only: what was learned is never taken
        // back, just like a character that learned the recipe.
        public static List<string> NewNames(HashSet<string> knownSet, IEnumerable<string> incoming)
        {
            // A null knownSet counts as empty. For example, known {A} with incoming [A, B, B, ""]
            // gives [B]: A is already known, the second B is already seen, and "" is invalid.
            var result = new List<string>();
            if (incoming == null) return result;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in incoming)
            {
                if (!IsValidName(name)) continue;
                if (knownSet != null && knownSet.Contains(name)) continue;
                if (seen.Add(name)) result.Add(name);
            }
            return result;
        }

        // A network packet never gets too big: the names travel in `size`-name
        // groups, so even announcing the whole world stays within what the
        // peer accepts.
        public static List<List<string>> Batches(IEnumerable<string> itemNames, int size)
        {
            var result = new List<List<string>>();
            // A null list or a non-positive size gives no batches at all, so nothing is sent.
            if (itemNames == null || size <= 0) return result;
            List<string> current = null;
            foreach (var name in itemNames)
            {
                // A new group starts whenever the current one is full. For example, 1100 names
                // with size 512 give groups of 512, 512 and 76.
                if (current == null || current.Count >= size)
                {
                    current = new List<string>();
                    result.Add(current);
                }
                current.Add(name);
            }
            return result;
        }

        // Dedicated server's shared world list, one name per line. Invalid names are
        // dropped when writing, invalid names and duplicates when reading.
        public static string SerializeNames(IEnumerable<string> itemNames)
        {
            var names = new List<string>();
            foreach (var name in itemNames)
                if (IsValidName(name)) names.Add(name);
            // Ordinal sorting makes the file contents independent of the order of the set passed
            // in. Duplicates are not removed here.
            names.Sort(StringComparer.Ordinal);

            var sb = new StringBuilder();
            // The header starts with '#', so ReadAll skips it when reading the file back.
            sb.Append("# RecipeGate shared discovery: recipes and pieces unlocked for every player in this world.\n");
            for (var i = 0; i < names.Count; i++) sb.Append(names[i]).Append('\n');
            return sb.ToString();
        }

        public static HashSet<string> ReadAll(string content)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(content)) return result;
            var lines = content.Split('\n');
            // The cap applies when *reading* too, not only when growing: a file with more
            // valid names than the cap is not held whole in memory.
            for (var i = 0; i < lines.Length && result.Count < MaxPerWorld; i++)
            {
                // Splitting on '\n' and trimming '\r' reads files with either Unix or Windows line
                // endings.
                var name = lines[i].TrimEnd('\r');
                if (name.Length == 0 || name[0] == '#') continue;
                if (IsValidName(name)) result.Add(name);
            }
            return result;
        }

        // The world file's name: sanitized prefix + unique UID, so distinct worlds
        // never share a file (and case differences do not collapse into one name).
        public static string WorldFileName(string world, long uid)
        {
            var safe = new StringBuilder();
            var src = world ?? "";
            // At most 48 characters of the world name are kept. Anything other than a letter, a
            // digit, '-' or '_' becomes '_'. For example, "My World!" with UID 42 gives
            // "My_World__42.txt".
            for (var i = 0; i < src.Length && safe.Length < 48; i++)
            {
                var c = src[i];
                safe.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            // A null or empty world name falls back to "world", as in "world_42.txt".
            if (safe.Length == 0) safe.Append("world");
            return safe + "_" + uid.ToString(CultureInfo.InvariantCulture) + ".txt";
        }

        // The packet: the client's known names (report) or the server's world list
        // (isInitial = sent on join). Versioned, so a divergence is dropped
        // instead of misunderstood.
        public static ZPackage Pack(bool isInitial, List<string> itemNames)
        {
            var pkg = new ZPackage();
            // The write order must match TryRead exactly: version int, isInitial bool, count int,
            // then one string per name. The list is not capped here, so callers pass batches of at
            // most MaxPerPacket names.
            pkg.Write(ProtocolVersion);
            pkg.Write(isInitial);
            pkg.Write(itemNames.Count);
            for (var i = 0; i < itemNames.Count; i++) pkg.Write(itemNames[i]);
            return pkg;
        }

        // Safe reading: a malformed packet returns false instead of a partial list. The
        // bound is so a peer can never make us compose, store or resend a huge list.
        public static bool TryRead(ZPackage packet, out bool isInitial, out List<string> itemNames)
        {
            isInitial = false;
            itemNames = null;
            // The size is checked before the reads, not after: the sender controls it.
            if (packet == null || packet.Size() <= 0 || packet.Size() > MaxPacket) return false;
            // A truncated packet can make these reads throw; Discovery.Receive catches that and
            // treats the packet as invalid.
            if (packet.ReadInt() != ProtocolVersion) return false;
            isInitial = packet.ReadBool();
            var count = packet.ReadInt();
            // A count above MaxPerPacket rejects the whole packet, which is why senders split
            // their lists with Batches.
            if (count < 0 || count > MaxPerPacket) return false;
            itemNames = new List<string>(count);
            for (var i = 0; i < count; i++)
            {
                var name = packet.ReadString();
                // A single invalid name rejects the whole packet rather than just that name, so
                // the caller never sees a partial list.
                if (!IsValidName(name)) { itemNames = null; return false; }
                itemNames.Add(name);
            }
            return true;
        }
    }
}
