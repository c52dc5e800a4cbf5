/*
 * Reads the characters kept on a dedicated server by another mod and collects the recipe names
 * they know. Import scans the server's legacy character folder and loads each finished character
 * file as a PlayerProfile. It reads the profile's private player data by reflection and hands
 * those bytes to ProfileCore, which returns the names. The result is every name from every
 * readable profile, with counts of successes and failures. Available limits this to a dedicated
 * server where that mod is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace RecipeGate
{
    // Characters loaded *on the server* by the "Better Server Characters" mod (ServerCharacters).
    //
    // Such a character has no local .fch file and never passes through the game's own
    // serialization, so neither the local import nor the manual save sees it. Their files
    // are read from the server's character folder, and the list of known recipes is
    // unpacked from each profile's player data.
    internal static class ServerProfiles
    {
        internal const string ServerProfilesModGuid = "org.bepinex.plugins.servercharacters";

        private static FieldInfo _data;

        internal static bool Available()
        {
            // All three conditions must hold: a running ZNet that is both server and dedicated,
            // and the mod's GUID among the loaded BepInEx plugins.
            var zn = ZNet.instance;
            return zn != null && zn.IsServer() && zn.IsDedicated()
                && Chainloader.PluginInfos.ContainsKey(ServerProfilesModGuid);
        }

        /// <summary>
        /// The returned list can hold the same name several times, once per character that knows
        /// it; the caller drops duplicates.
        /// </summary>
        internal static List<string> Import(out int profiles, out int failed)
        {
            profiles = 0;
            failed = 0;
            var result = new List<string>();
            var source = FileHelpers.FileSource.Legacy;
            var folder = SaveSystem.GetCharacterFolderPath(source);
            // A missing or empty folder path yields an empty list with both counts left at zero.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return result;
            // The reflected field is looked up once and cached for later imports.
            if (_data == null) _data = AccessTools.Field(typeof(PlayerProfile), "m_playerData");
            // The game writes its own files (.fch.new) while a player saves, and the mod's
            // worlds folder sits in the same directory: take only the finished ".fch".
            foreach (var file in Directory.GetFiles(folder, "*.fch"))
            {
                if (!ProfileCore.ServerProfileFile(Path.GetFileName(file))) continue;
                try
                {
                    // Cutting the last four characters removes the ".fch" extension, so "Bob.fch"
                    // loads the profile named "Bob".
                    var profile = new PlayerProfile(Path.GetFileName(file).Substring(0, Path.GetFileName(file).Length - 4), source);
                    if (!profile.Load()) { failed++; continue; }
                    var data = _data.GetValue(profile) as byte[];
                    var names = ProfileCore.RecipesFromData(data, pkg =>
                    {
                        // The inventory, which is read past and not used.
                        var unused = new Inventory("recipegate", null, 16, 16);
                        unused.Load(pkg);
                    });
                    // A null result from ProfileCore means the player data could not be parsed;
                    // that profile counts as failed and adds no names.
                    if (names == null) { failed++; continue; }
                    profiles++;
                    result.AddRange(names);
                }
                catch (Exception e)
                {
                    failed++;
                    RecipeGatePlugin.Detalhe("could not read the recipes of " + Path.GetFileName(file) + ": " + e.Message);
                }
            }
            return result;
        }
    }
}
