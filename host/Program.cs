// The host example: does what BepInEx and the game do around the plugin, using the stand-ins in
// stubs/. It lays out the BepInEx folders, loads the plugin as the chainloader does, opens a world
// (single player, a server, a dedicated server or a client), spawns the player and runs a frame
// loop while it answers typed commands, one result line each.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace RecipeGateHost
{
    public sealed class Session
    {
        /// <summary>
        /// With --servercharacters, Start lists this GUID in Chainloader.PluginInfos with metadata
        /// only and no plugin instance behind it.
        /// </summary>
        public const string ServerCharactersGuid = "org.bepinex.plugins.servercharacters";
        private const string CharacterName = "Player";

        private readonly string _dir;
        private readonly string _world;
        private readonly string _mode;
        private readonly string _address;
        private readonly bool _noPlugin;
        private readonly bool _serverCharacters;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private BaseUnityPlugin _plugin;
        private MethodInfo _pluginUpdate;
        private ZNet _net;
        private Terminal _terminal;
        private PieceTable _hammer;

        public Session(string dir, string world, string mode, string address, bool noPlugin, bool serverCharacters)
        {
            _dir = Path.GetFullPath(dir);
            _world = world;
            _mode = mode;
            _address = address;
            _noPlugin = noPlugin;
            _serverCharacters = serverCharacters;
        }

        public static Session FromArgs(string[] args)
        {
            string dir = "host-data", world = "Midgard", mode = "single", address = null;
            bool noPlugin = false, serverCharacters = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--dir": dir = args[++i]; break;
                    case "--world": world = args[++i]; break;
                    case "--no-plugin": noPlugin = true; break;
                    case "--servercharacters": serverCharacters = true; break;
                    case "single": mode = "single"; break;
                    case "server": case "dedicated": case "client": mode = args[i]; address = args[++i]; break;
                    default: throw new ArgumentException("unknown argument: " + args[i]);
                }
            }
            return new Session(dir, world, mode, address, noPlugin, serverCharacters);
        }

        public Player LocalPlayer => Player.m_localPlayer;

        /// <summary>Folders, plugin, world, network, player and console, in the order the game makes them.</summary>
        public void Start()
        {
            Paths.BepInExRootPath = Path.Combine(_dir, "BepInEx");
            foreach (string folder in new[] { Paths.ConfigPath, Paths.CachePath, Paths.PluginPath }) Directory.CreateDirectory(folder);
            SaveSystem.CharacterFolder = Path.Combine(_dir, "characters");
            // Clearing first drops entries left by an earlier Start in the same process, before
            // the optional ServerCharacters entry and the plugin are listed.
            Chainloader.PluginInfos.Clear();
            if (_serverCharacters)
                Chainloader.PluginInfos[ServerCharactersGuid] = new PluginInfo { Metadata = new BepInPlugin(ServerCharactersGuid, "ServerCharacters", "1.0.0") };
            // The plugin is created before any world component is added.
            if (!_noPlugin) LoadPlugin();

            var world = new GameObject("_World");
            _net = world.AddComponent<ZNet>();
            world.AddComponent<ZoneSystem>();
            LoadObjectDB(world.AddComponent<ObjectDB>());
            world.AddComponent<MessageHud>();
            Game game = world.AddComponent<Game>();
            if (_mode == "client")
            {
                string[] hostPort = _address.Split(':');
                _net.Connect(hostPort[0], int.Parse(hostPort[1]), CharacterName);
            }
            else _net.StartServer(_world, _address == null ? 0 : int.Parse(_address), _mode == "dedicated");

            // SpawnSystem is added only after StartServer or Connect, because its Awake patch in
            // Ganchos.cs chooses between building the map and waiting by asking
            // RecipeGatePlugin.IsServer().
            world.AddComponent<SpawnSystem>();
            // A dedicated server gets no profile and no player, so the player commands in Execute
            // answer "no local player" there.
            if (_mode != "dedicated")
            {
                game.m_playerProfile = new PlayerProfile(CharacterName, FileHelpers.FileSource.Local);
                game.m_playerProfile.Load();
                game.SpawnPlayer(Vector3.zero);
            }
            // The static InitTerminal call is the one patched in Ganchos.cs, and that patch
            // registers the "recipegate" console command before the Terminal component exists.
            Terminal.InitTerminal();
            _terminal = world.AddComponent<Terminal>();
        }

        /// <summary>Finds the [BepInPlugin] class in the plugin assembly, creates it (its Awake runs) and lists it.</summary>
        private void LoadPlugin()
        {
            Assembly assembly = Assembly.Load("RecipeGate");
            // First throws InvalidOperationException when no type carries [BepInPlugin]. Main does
            // not catch that exception, so the host stops.
            Type type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            _plugin = (BaseUnityPlugin)new GameObject(type.Name).AddComponent(type);
            _pluginUpdate = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
            // The plugin is listed under the GUID from its own Info metadata, next to the optional
            // ServerCharacters entry.
            Chainloader.PluginInfos[_plugin.Info.Metadata.GUID] = _plugin.Info;
        }

        /// <summary>
        /// Each non-comment line of world.txt is tab-separated: kind, prefab name, display name. A
        /// "piece" line only gets a Piece, which is kept for the hammer. Every other kind becomes
        /// an item in m_items, and a "tool" item also gets the PieceTable that becomes _hammer.
        /// Every kind except "material" also gets a recipe named "Recipe_" plus the prefab name.
        /// Pieces are added after all lines are read, so a piece line may come before the tool
        /// line.
        /// </summary>
        private void LoadObjectDB(ObjectDB db)
        {
            var pieces = new List<GameObject>();
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "world.txt")))
            {
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] fields = line.Split('\t');
                var prefab = new GameObject(fields[1]);
                if (fields[0] == "piece")
                {
                    prefab.AddComponent<Piece>().m_name = fields[2];
                    pieces.Add(prefab);
                    continue;
                }
                ItemDrop item = prefab.AddComponent<ItemDrop>();
                item.m_itemData.m_shared.m_name = fields[2];
                db.m_items.Add(prefab);
                if (fields[0] == "tool") _hammer = item.m_itemData.m_shared.m_buildPieces = prefab.AddComponent<PieceTable>();
                if (fields[0] != "material") db.m_recipes.Add(new Recipe { name = "Recipe_" + fields[1], m_item = item });
            }
            _hammer.m_pieces.AddRange(pieces);
        }

        /// <summary>One frame: the clock moves, the network runs what arrived, the plugin updates.</summary>
        public void Frame()
        {
            // The clock is set by hand from the stopwatch, so 2.5 s after the Session is built
            // realtimeSinceStartup reads 2.5.
            Time.frameCount++;
            Time.realtimeSinceStartup = (float)_clock.Elapsed.TotalSeconds;
            // The network runs before the plugin, so the plugin's Update sees whatever arrived in
            // this frame.
            if (ZNet.instance != null) ZNet.instance.Update();
            if (_plugin != null) _pluginUpdate.Invoke(_plugin, null);
        }

        /// <summary>Runs frames at about 30 a second for the given time.</summary>
        public void Wait(double seconds)
        {
            // Each pass runs one frame and then sleeps 33 ms, so Wait(1) gives about 30 frames and
            // Wait(0) gives none. Input lines queued in Main meanwhile wait until this returns.
            var until = _clock.Elapsed + TimeSpan.FromSeconds(seconds);
            while (_clock.Elapsed < until)
            {
                Frame();
                Thread.Sleep(33);
            }
        }

        /// <summary>Runs one typed line and returns its result line; null when it printed its own output.</summary>
        public string Execute(string line)
        {
            // The line splits into at most two parts, the command word and everything after it.
            // The rest is trimmed below, so extra spaces do not change the argument.
            string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            string arg = words.Length > 1 ? words[1].Trim() : "";
            Player player = Player.m_localPlayer;
            // These six commands read or change the local player; the others also work on a
            // dedicated server or after quit.
            bool needsPlayer = new[] { "craft", "recipes", "build", "hammer", "learn", "known" }.Contains(words[0]);
            if (needsPlayer && player == null) return words[0] + ": no local player";
            switch (words[0])
            {
                case "craft":
                    // The lookup uses the item's prefab name, not the "Recipe_" name, and the
                    // match is exact and case-sensitive.
                    Recipe recipe = FindRecipe(arg);
                    if (recipe == null) return "craft " + arg + ": no such recipe";
                    return "craft " + arg + ": " + (player.HaveRequirements(recipe, false, 1) ? "yes" : "no");
                case "recipes":
                    var available = new List<Recipe>();
                    player.GetAvailableRecipes(ref available);
                    return "recipes: " + string.Join(", ", available.Select(r => r.m_item.name));
                case "build":
                    Piece piece = FindPiece(arg);
                    if (piece == null) return "build " + arg + ": no such piece";
                    return "build " + arg + ": " + (player.TryPlacePiece(piece) ? "placed" : "no");
                case "hammer":
                    _hammer.UpdateAvailable();
                    return "hammer: " + string.Join(", ", _hammer.GetAvailablePieces().Select(p => p.name));
                case "learn":
                    // A name that matches both a recipe and a piece teaches only the recipe.
                    Recipe toLearn = FindRecipe(arg);
                    Piece pieceToLearn = FindPiece(arg);
                    if (toLearn != null) player.AddKnownRecipe(toLearn);
                    else if (pieceToLearn != null) player.AddKnownPiece(pieceToLearn);
                    else return "learn " + arg + ": no such recipe or piece";
                    return "learn " + arg + ": done";
                case "known":
                    // Both lists are sorted ordinally, so the same knowledge always prints in the
                    // same order.
                    return "known: " + string.Join(", ", player.GetKnownRecipes().OrderBy(n => n, StringComparer.Ordinal))
                        + "; materials: " + string.Join(", ", player.GetKnownMaterials().OrderBy(n => n, StringComparer.Ordinal));
                case "key":
                    ZoneSystem.instance.SetGlobalKey(arg);
                    return "key " + arg + ": set";
                case "keys":
                    return "keys: " + string.Join(", ", ZoneSystem.instance.GetGlobalKeys().OrderBy(k => k, StringComparer.Ordinal));
                case "wait":
                    // InvariantCulture makes "0.5" mean half a second in any locale. Text that is
                    // not a number throws FormatException, which Main does not catch.
                    Wait(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture));
                    return "waited " + arg + " s";
                case "quit":
                    Quit();
                    return "bye";
                default:
                    // Anything else goes to the game console, for example "recipegate simulate".
                    // The console prints its own output, so nothing is returned.
                    _terminal.TryRunCommand(line.Trim());
                    return null;
            }
        }

        /// <summary>Saves the character, ends the world, then unloads the plugin.</summary>
        public void Quit()
        {
            // The profile is saved first, while the network and the local player still exist. The
            // world is then ended before the plugin is destroyed.
            Game.instance.SavePlayerProfile();
            if (_net != null) UnityEngine.Object.Destroy(_net);
            _net = null;
            Player.m_localPlayer = null;
            if (_plugin != null) UnityEngine.Object.Destroy(_plugin);
            _plugin = null;
        }

        /// <summary>
        /// This returns null when no recipe's item has that exact name; craft and learn report that
        /// case.
        /// </summary>
        private static Recipe FindRecipe(string prefab) => ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item.name == prefab);

        /// <summary>
        /// This compares the Piece's name with the argument, case-sensitively, and returns null
        /// when nothing matches.
        /// </summary>
        private Piece FindPiece(string prefab) => _hammer.m_pieces.Select(p => p.GetComponent<Piece>()).FirstOrDefault(p => p.name == prefab);
    }

    public static class Program
    {
        /// <summary>
        /// At start, only socket and IO errors become "could not start" with exit code 1; any other
        /// error propagates. Input lines are read on a background thread, so a blocked ReadLine
        /// never keeps the process alive. When input ends, a "quit" is queued, so the character is
        /// still saved. Each loop runs one frame, then every queued line, then sleeps 33 ms.
        /// </summary>
        public static int Main(string[] args)
        {
            Session session = Session.FromArgs(args);
            try { session.Start(); }
            catch (Exception e) when (e is System.Net.Sockets.SocketException || e is IOException)
            {
                Console.Out.WriteLine("could not start: " + e.Message);
                return 1;
            }
            Console.Out.WriteLine("ready");
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.Add("quit");
            }) { IsBackground = true }.Start();
            while (true)
            {
                session.Frame();
                string line;
                while (lines.TryTake(out line))
                {
                    string result = session.Execute(line);
                    if (result != null) Console.Out.WriteLine(result);
                    // Lines already queued after a quit are never run, because Main returns here.
                    if (line.Trim() == "quit") return 0;
                }
                Thread.Sleep(33);
            }
        }
    }
}
