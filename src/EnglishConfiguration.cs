/*
 * Renames three known Portuguese entries in an existing BepInEx config file to English section and
 * key names, then reloads the ConfigFile. Migrate parses the file into section, key and value maps
 * with ReadEntries, then applies Move for each pair. Only if something moved does it write
 * Serialize's output to a temporary file and swap it in with File.Replace, keeping a backup.
 * PrefabNames, also here, turns a GameObject into its name without a trailing (Clone).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RecipeGate
{
    /// <summary>Migrates configuration entries with Portuguese section and key names to their English names.</summary>
    public static class EnglishConfiguration
    {
        public static void Migrate(ConfigFile config, ManualLogSource logger)
        {
            if (config == null) throw new ArgumentNullException("config");

            string path = config.ConfigFilePath;
            if (!File.Exists(path)) return; // BepInEx will author fresh English defaults.

            Dictionary<string, Dictionary<string, string>> sections = ReadEntries(path);
            bool changed = false;
            changed |= Move(sections, "Geral", "Ativo", "General", "Enabled");
            changed |= Move(sections, "Geral", "Log detalhado", "General", "Detailed logging");
            changed |= Move(sections, "Servidor", "Sobrescricoes", "Server", "Overrides");
            // Nothing is written when none of the old keys exist, so a file that is already in
            // English is left untouched.
            if (!changed) return;

            string backup = path + ".before-english.bak";
            // A backup from an earlier run is kept by choosing a unique name rather than
            // overwriting it.
            if (File.Exists(backup)) backup = path + ".before-english-" + Guid.NewGuid().ToString("N") + ".bak";
            string staged = path + ".english-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The rewritten file holds only the parsed key and value pairs. Comments, blank
                // lines and the original order are not carried over.
                File.WriteAllText(staged, Serialize(sections), new UTF8Encoding(false));
                // Replace is transactional on supported platforms: the live file stays intact unless replacement succeeds.
                File.Replace(staged, path, backup, true);
                // Reload makes the in-memory ConfigFile pick up the renamed entries before the
                // caller binds them.
                config.Reload();
                if (logger != null) logger.LogInfo("Migrated configuration to English. Original backup: " + backup);
            }
            catch (Exception ex)
            {
                if (logger != null) logger.LogError("Could not migrate configuration to English; initialization stopped to protect existing settings. " + ex.Message);
                throw; // Prevents the caller from overwriting the original Portuguese file.
            }
            finally
            {
                // After a successful Replace the staged file is gone. So this deletes it only when
                // writing or replacing failed, and it ignores any error while doing so.
                try { if (File.Exists(staged)) File.Delete(staged); } catch { }
            }
        }

        /// <summary>
        /// Lines before any [section] header go into the empty-named section. Lines without = or
        /// with an empty key are skipped, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ReadEntries(string path)
        {
            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                string key = line.Substring(0, equals).Trim();
                if (key.Length == 0) continue;
                Dictionary<string, string> bucket;
                if (!result.TryGetValue(section, out bucket))
                {
                    bucket = new Dictionary<string, string>(StringComparer.Ordinal);
                    result.Add(section, bucket);
                }
                bucket[key] = line.Substring(equals + 1).Trim();
            }
            return result;
        }

        /// <summary>
        /// Returns true whenever the old key existed, even if the new key was already set. In that
        /// case the existing English value wins and the Portuguese one is dropped. An old section
        /// left empty is removed so Serialize does not write a bare header for it.
        /// </summary>
        private static bool Move(Dictionary<string, Dictionary<string, string>> sections, string oldSection, string oldKey, string newSection, string newKey)
        {
            Dictionary<string, string> previous;
            string value;
            if (!sections.TryGetValue(oldSection, out previous) || !previous.TryGetValue(oldKey, out value)) return false;

            Dictionary<string, string> target;
            if (!sections.TryGetValue(newSection, out target))
            {
                target = new Dictionary<string, string>(StringComparer.Ordinal);
                sections.Add(newSection, target);
            }
            if (!target.ContainsKey(newKey)) target.Add(newKey, value);
            previous.Remove(oldKey);
            if (previous.Count == 0) sections.Remove(oldSection);
            return true;
        }

        private static string Serialize(Dictionary<string, Dictionary<string, string>> sections)
        {
            StringBuilder builder = new StringBuilder();
            List<string> sectionNames = new List<string>(sections.Keys);
            sectionNames.Sort(StringComparer.Ordinal);
            foreach (string section in sectionNames)
            {
                // Sections and keys are sorted ordinally. The empty-named section sorts first and
                // is written without a header, so its entries stay ahead of every [section] line.
                if (section.Length > 0) builder.Append('[').Append(section).AppendLine("]");
                List<string> keys = new List<string>(sections[section].Keys);
                keys.Sort(StringComparer.Ordinal);
                foreach (string key in keys) builder.Append(key).Append(" = ").AppendLine(sections[section][key]);
                builder.AppendLine();
            }
            return builder.ToString();
        }
    }

    internal static class PrefabNames
    {
        /// <summary>
        /// Returns an empty string for null, which includes a destroyed Unity object since it
        /// compares equal to null. Otherwise it strips the (Clone) suffix that Unity adds to
        /// instantiated copies, so Boar(Clone) becomes Boar.
        /// </summary>
        internal static string Get(GameObject value)
        {
            if (value == null) return string.Empty;
            string name = value.name ?? string.Empty;
            if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - "(Clone)".Length);
            return name;
        }
    }
}
