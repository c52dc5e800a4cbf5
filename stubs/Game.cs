// Stand-in for the game's own types that the plugin reads and patches: the player, items,
// recipes, build pieces, the object database, character files, the console and on-screen
// messages. Plain objects with only the members the plugin and the host example call; the
// methods the plugin patches keep their names and parameter names and are never inlined.
// Not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_defeatSetGlobalKey = "";
    public bool m_boss;

    public bool IsBoss() => m_boss;
}

public class Player : Character
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;

    /// <summary>Names of known recipes (their item's shared name) and known pieces.</summary>
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public IEnumerable<string> GetKnownRecipes() => m_knownRecipes;
    public IEnumerable<string> GetKnownMaterials() => m_knownMaterial;

    /// <summary>The stand-in keeps no inventory: an enabled recipe can always be made.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        return recipe != null && recipe.m_enabled;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        return piece != null && piece.m_enabled;
    }

    /// <summary>Fills the list with every enabled recipe of the object database.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item != null) available.Add(recipe);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        return piece != null && HaveRequirements(piece, RequirementMode.CanBuild);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownRecipe(Recipe recipe)
    {
        if (m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name))
            MessageHud.instance?.QueueUnlockMsg(recipe.m_item.m_itemData.GetIcon(), "$msg_newrecipe", recipe.m_item.m_itemData.m_shared.m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownPiece(Piece piece)
    {
        if (m_knownRecipes.Add(piece.m_name))
            MessageHud.instance?.QueueUnlockMsg(piece.m_icon, "$msg_newpiece", piece.m_name);
    }

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        m_knownMaterial.Add(item.m_shared.m_name);
    }

    // The game rebuilds its lists here; the stand-in's lists are always read live.
    private void UpdateKnownRecipesList() { }
    private void UpdateAvailablePiecesList() { }

    /// <summary>
    /// Player data: version, body values (kept at zero here), an empty inventory, the known
    /// recipe names, the custom data as key/value pairs, then the known material names.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(28);
        pkg.Write(0f); pkg.Write(0f); pkg.Write(0f); pkg.Write(0f);
        pkg.Write("");
        pkg.Write(0f);
        pkg.Write(108);
        pkg.Write((ushort)0);
        pkg.Write(m_knownRecipes.Count);
        foreach (string name in m_knownRecipes) pkg.Write(name);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_knownMaterial.Count);
        foreach (string name in m_knownMaterial) pkg.Write(name);
    }

    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        pkg.ReadSingle(); pkg.ReadSingle(); pkg.ReadSingle(); pkg.ReadSingle();
        pkg.ReadString();
        pkg.ReadSingle();
        new Inventory("Inventory", null, 8, 4).Load(pkg);
        int recipes = pkg.ReadInt();
        for (int i = 0; i < recipes; i++) m_knownRecipes.Add(pkg.ReadString());
        int custom = pkg.ReadInt();
        for (int i = 0; i < custom; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        int materials = pkg.ReadInt();
        for (int i = 0; i < materials; i++) m_knownMaterial.Add(pkg.ReadString());
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;

    private void Awake() { instance = this; }

    /// <summary>Creates the local player and gives it the character file's data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        m_playerProfile?.LoadPlayerData(player);
        return player;
    }

    public void SavePlayerProfile()
    {
        if (m_playerProfile == null || Player.m_localPlayer == null) return;
        m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }
}

public static class FileHelpers
{
    public enum FileSource { Local, Legacy }
}

/// <summary>All character files live in one folder, which the host sets.</summary>
public static class SaveSystem
{
    public static string CharacterFolder = "characters";

    public static string GetCharacterFolderPath(FileHelpers.FileSource fileSource) => CharacterFolder;
}

/// <summary>A character file (NAME.fch): a format number, then the player data as a byte array.</summary>
public class PlayerProfile
{
    private readonly string m_filename;
    private readonly FileHelpers.FileSource m_fileSource;
    private byte[] m_playerData;

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_filename = filename;
        m_fileSource = fileSource;
    }

    private string FilePath => Path.Combine(SaveSystem.GetCharacterFolderPath(m_fileSource), m_filename + ".fch");

    public bool Load()
    {
        if (!File.Exists(FilePath)) return false;
        var pkg = new ZPackage(File.ReadAllBytes(FilePath));
        if (pkg.ReadInt() != 1) return false;
        m_playerData = pkg.ReadByteArray();
        return true;
    }

    public bool Save()
    {
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_playerData ?? new byte[0]);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllBytes(FilePath, pkg.GetArray());
        return true;
    }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null && m_playerData.Length > 0) player.Load(new ZPackage(m_playerData));
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { }

    /// <summary>Inventory version, item count, then each item.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadUShort();
        for (int i = 0; i < count; i++) m_inventory.Add(ItemDrop.ItemData.Load(pkg, (Version.Item)version));
    }
}

public static class Version
{
    public enum Item { }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        /// <summary>One saved item: its name and stack size, which the stand-in does not keep.</summary>
        public static ItemData Load(ZPackage pkg, Version.Item version)
        {
            var item = new ItemData();
            item.m_shared.m_name = pkg.ReadString();
            pkg.ReadInt();
            return item;
        }

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
        }
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_chop;
        public float m_pickaxe;
    }
}

public class CraftingStation : MonoBehaviour { }

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_enabled = true;
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Heightmap.Biome m_onlyInBiome;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
    }
}

/// <summary>A tool's build table. UpdateAvailable puts every enabled piece in the available set and in category 0.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    private List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    public IEnumerable<Piece> GetAvailablePieces() => m_availablePieces;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable()
    {
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        var all = new List<Piece>();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null || !piece.m_enabled) continue;
            m_availablePieces.Add(piece);
            all.Add(piece);
        }
        m_availablePiecesByCategory.Add(all);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPieceAvailable(Piece piece)
    {
        return piece != null && m_availablePieces.Contains(piece);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items) if (item.name == name) return item;
        return null;
    }
}

/// <summary>The game console: commands registered by name, run from a typed line; output goes to standard output.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        commands.Clear();
    }

    public void AddString(string text) => Console.Out.WriteLine(text);

    public void TryRunCommand(string text)
    {
        string[] args = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        ConsoleCommand command;
        if (args.Length == 0 || !commands.TryGetValue(args[0].ToLowerInvariant(), out command)) { AddString("unknown command: " + text); return; }
        command.m_action(new ConsoleEventArgs { Args = args, Context = this });
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool skipIfQueued = false)
    {
        Console.Out.WriteLine("message: " + text);
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        Console.Out.WriteLine("message: " + topic + " " + description);
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    public string GetSelectedLanguage() => "English";
}
