// Stand-in for the game's world-generation types: the spawn system and biome flags, plus the
// prefab components the plugin's derived-map scan reads. Plain data holders with only the fields
// that scan reads; nothing generates a world. Not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Each List field starts empty while the array fields start null, and every enable flag starts
/// true with m_devDisabled false, so a scan over these objects sees exactly the spawners, drops,
/// conversions and rooms its creator fills in, none of them switched off.
/// </summary>
public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_devDisabled;
        public Heightmap.Biome m_biome;
        public string m_requiredGlobalKey = "";
    }

    // The game sets up its spawn lists here; the stand-in's lists are filled by whoever creates it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

namespace SoftReferenceableAssets
{
    /// <summary>An asset reference that is always loaded.</summary>
    public struct SoftReference<T> where T : Object
    {
        public T Asset;

        public bool IsLoaded => true;
        public void Load() { }
        public void Release() { }
    }
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    public struct DropData
    {
        public GameObject m_item;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public DropTable m_extraDrops;
}

public class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public RandomItem[] m_randomItemPrefabs;

    public struct RandomItem
    {
        public ItemDrop m_itemPrefab;
    }
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems;
    public int m_minToolTier;
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems;
    public int m_minToolTier;
}

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed;
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    public int m_minToolTier;
}

public class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed;
    public GameObject m_subLogPrefab;
    public int m_minToolTier;
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed;
}

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
    public int m_minToolTier;
}

public class Container : MonoBehaviour
{
    public DropTable m_defaultItems;
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
}

public class SpawnArea : MonoBehaviour
{
    public List<SpawnData> m_prefabs = new List<SpawnData>();

    public class SpawnData
    {
        public GameObject m_prefab;
    }
}

public class WispSpawner : MonoBehaviour
{
    public GameObject m_wispPrefab;
}

public class TriggerSpawner : MonoBehaviour
{
    public GameObject[] m_creaturePrefabs;
}

public class Trader : MonoBehaviour
{
    public List<TradeItem> m_items = new List<TradeItem>();

    public class TradeItem
    {
        public ItemDrop m_prefab;
        public string m_requiredGlobalKey = "";
    }
}

public class Beehive : MonoBehaviour
{
    public ItemDrop m_honeyItem;
}

public class SapCollector : MonoBehaviour
{
    public ItemDrop m_spawnItem;
}

public class Fish : MonoBehaviour
{
    public GameObject m_pickupItem;
}

public class EggGrow : MonoBehaviour
{
    public GameObject m_grownPrefab;
}

public class Growup : MonoBehaviour
{
    public GameObject m_grownPrefab;
}

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs;
    public Heightmap.Biome m_biome;
}

public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class Location : MonoBehaviour
{
    public GameObject m_interiorPrefab;
}

public class DungeonGenerator : MonoBehaviour
{
    public Room.Theme m_themes;
}

public class Room : MonoBehaviour
{
    [System.Flags]
    public enum Theme { None = 0 }
}

public class RoomList : MonoBehaviour
{
    public List<DungeonDB.RoomData> m_rooms = new List<DungeonDB.RoomData>();
}

public class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;
    public List<GameObject> m_roomLists = new List<GameObject>();

    public class RoomData
    {
        public bool m_enabled = true;
        public Room.Theme m_theme;
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
    }
}
