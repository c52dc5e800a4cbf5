/*
 * Creates a unique temporary folder for each test, laid out like a game install: the plugin cfg
 * under BepInEx/config, character files under characters, and the shared-discovery lists the
 * plugin writes. Open and Until drive an in-process Session, and FreePort picks a port for the
 * separate host processes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using RecipeGateHost;
using UnityEngine;

namespace RecipeGate.Tests
{
    /// <summary>Folders, settings and character files for worlds played through the host example.</summary>
    internal static class Worlds
    {
        public static string NewDir()
        {
            // A new GUID on each call keeps tests from sharing files. The folders are not deleted
            // afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "recipegate-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string ConfigPath(string dir) => Path.Combine(dir, "BepInEx", "config", "aldarix.recipegate.cfg");

        public static void WriteConfig(string dir, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(dir)));
            File.WriteAllText(ConfigPath(dir), text);
        }

        /// <summary>Edits one key of the running plugin's cfg, as a server administrator would.</summary>
        public static void SetConfig(string dir, string key, string value)
        {
            string text = File.ReadAllText(ConfigPath(dir));
            // Replaces the whole line that starts with the key followed by " = ", matching line by
            // line in multiline mode. If no line matches, the file is rewritten unchanged.
            File.WriteAllText(ConfigPath(dir), Regex.Replace(text, "^" + key + " = .*$", key + " = " + value, RegexOptions.Multiline));
        }

        public static string SharedList(string dir, string world)
        {
            string folder = Path.Combine(dir, "BepInEx", "config", "aldarix.recipegate", "shared-discovery");
            // Returns the first file whose name starts with the world name followed by an
            // underscore.
            return File.ReadAllText(Directory.GetFiles(folder, world + "_*.txt")[0]);
        }

        /// <summary>A character file holding the given known piece and custom data.</summary>
        public static void WriteCharacter(string dir, string name, string knownPiece, string customKey, string customValue)
        {
            // Sets the global character folder so the profile is saved under this test's folder.
            // The setting stays in effect for later calls.
            SaveSystem.CharacterFolder = Path.Combine(dir, "characters");
            Player player = new GameObject("character").AddComponent<Player>();
            if (knownPiece != null) player.AddKnownPiece(Piece(knownPiece));
            if (customKey != null) player.m_customData[customKey] = customValue;
            var profile = new PlayerProfile(name, FileHelpers.FileSource.Local);
            profile.SavePlayerData(player);
            profile.Save();
        }

        private static Piece Piece(string prefab)
        {
            Piece piece = new GameObject(prefab).AddComponent<Piece>();
            // Gives the piece a $-prefixed name, matching the $piece_workbench the tests look for.
            piece.m_name = "$" + prefab;
            return piece;
        }

        public static Session Open(string dir, string world = "Midgard", bool runFrames = true)
        {
            var session = new Session(dir, world, "single", null, false, false);
            session.Start();
            // The 0.2 s wait runs frames so the plugin finishes starting before the first command.
            if (runFrames) session.Wait(0.2);
            return session;
        }

        /// <summary>Runs frames until the command answers as expected, for at most ten seconds.</summary>
        public static string Until(Session session, string command, string expected)
        {
            string answer = session.Execute(command);
            // 100 tries with 0.1 s waits make up the ten seconds. The last answer is returned even
            // if it never matched, so the caller's assertion shows what it actually was.
            for (int i = 0; i < 100 && answer != expected; i++)
            {
                session.Wait(0.1);
                answer = session.Execute(command);
            }
            return answer;
        }

        public static int FreePort()
        {
            // Binding to port 0 makes the operating system choose a port. The listener is stopped
            // at once so that a host process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
