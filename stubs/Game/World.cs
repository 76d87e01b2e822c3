// Stand-in for the game's world objects: pieces, recipes, chests, graves, wards, pickables, plants, production stations, ships, turrets, zones and weather.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something the player can aim at and read.</summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

/// <summary>Something the player can use (the Use key) or give an item to.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>A buildable object: its cost, its creator and its look in the build menu.</summary>
public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>The first quality costs m_amount, each further quality m_amountPerLevel.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_isUpgrade;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public int m_comfort;
    private static readonly List<Piece> s_allPieces = new List<Piece>();
    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    /// <summary>The pieces giving comfort within the radius.</summary>
    public static void GetAllComfortPiecesInRadius(Vector3 point, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece.m_comfort > 0 && Vector3.Distance(piece.transform.position, point) <= radius) pieces.Add(piece);
        }
    }

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public bool IsCreator() => Player.m_localPlayer && GetCreator() == Player.m_localPlayer.GetPlayerID();

    /// <summary>The world key under which this piece costs nothing.</summary>
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}

/// <summary>The pieces a build tool offers.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;

    public bool IsPieceAvailable(Piece piece)
    {
        foreach (GameObject prefab in m_pieces)
        {
            if (prefab && prefab.GetComponent<Piece>() == piece) return true;
        }
        return false;
    }
}

/// <summary>What crafting makes and what it takes.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation ? m_craftingStation : m_repairStation;
}

/// <summary>A workbench, forge or similar: recipes that need it are craftable near it.</summary>
public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof;
    public bool m_craftRequireFire;
    public bool m_showBasicRecipies;
    public bool m_upgrader;
    public bool m_canRepair = true;
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    private void Awake()
    {
        m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    public int GetLevel() => 1;

    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_rangeBuild;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild) return station;
        }
        return null;
    }

    public static CraftingStation GetCraftingStation(Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (Vector3.Distance(station.transform.position, point) < station.m_rangeBuild) return station;
        }
        return null;
    }
}

/// <summary>A chest: an inventory kept in its world record, opened through the inventory window.</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public bool m_checkGuardStone = true;
    public bool m_autoDestroyEmpty;
    public bool m_privacy;
    public Vagon m_wagon;
    public ZNetView m_rootObjectOverride;
    public Action m_onTakeAllSuccess;
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_loading;
    private string m_loadedData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        string text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        return text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
    }

    public bool IsInUse() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

    public void SetInUse(bool inUse)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    public bool IsOwner() => m_nview && m_nview.IsOwner();

    /// <summary>Reads the items from the world record when it holds newer data than what is loaded.</summary>
    private bool Load()
    {
        string data = m_nview.GetZDO().GetString(ZDOVars.s_items);
        if (data == m_loadedData) return true;
        m_loadedData = data;
        if (string.IsNullOrEmpty(data)) return true;
        m_loading = true;
        m_inventory.Load(new ZPackage(Convert.FromBase64String(data)));
        m_loading = false;
        return true;
    }

    /// <summary>Writes the items into the world record after each change.</summary>
    private void OnContainerChanged()
    {
        if (m_loading || !m_nview || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_loadedData = Convert.ToBase64String(pkg.GetArray());
        m_nview.GetZDO().Set(ZDOVars.s_items, m_loadedData);
    }

    /// <summary>A private chest opens only for its creator; a chest inside a foreign ward opens for none but its permitted.</summary>
    private bool CheckAccess(long playerID)
    {
        if (m_privacy && m_piece && m_piece.GetCreator() != playerID) return false;
        return !m_checkGuardStone || PrivateArea.CheckAccess(transform.position, 0f, false, false);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = character as Player;
        if (!player || !CheckAccess(player.GetPlayerID())) return false;
        if (InventoryGui.instance) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Moves every item into the character's inventory; an emptied auto-destroy container goes away.</summary>
    public bool TakeAll(Humanoid character)
    {
        Inventory inventory = character.GetInventory();
        inventory.MoveAll(m_inventory);
        bool empty = m_inventory.NrOfItems() == 0;
        if (empty) m_onTakeAllSuccess?.Invoke();
        if (empty && m_autoDestroyEmpty)
        {
            if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
        }
        return empty;
    }
}

/// <summary>A dead player's grave: a container whose record names its owner.</summary>
public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "$piece_tombstone";
    private Container m_container;
    private ZNetView m_nview;

    private void Awake()
    {
        m_container = GetComponent<Container>();
        m_nview = GetComponent<ZNetView>();
        if (m_container)
        {
            m_container.m_autoDestroyEmpty = true;
            m_container.m_onTakeAllSuccess = OnTakeAllSuccess;
        }
    }

    /// <summary>Everything was taken back: the owner is told the grave is emptied.</summary>
    private void OnTakeAllSuccess()
    {
        Player player = Player.m_localPlayer;
        if (player && GetOwner() == player.GetPlayerID()) player.Message(MessageHud.MessageType.TopLeft, "$msg_tombstone_emptied");
    }

    public void Setup(string ownerName, long ownerUID)
    {
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }

    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;

    public string GetOwnerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName) : "";

    public string GetHoverName() => m_text + " " + GetOwnerName();

    public string GetHoverText() => GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";

    /// <summary>The owner takes everything at once when it fits; otherwise the grave opens like a chest.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = character as Player;
        if (player && GetOwner() == player.GetPlayerID() && EasyFitInInventory(player))
        {
            m_container.TakeAll(character);
            return true;
        }
        return m_container.Interact(character, false, false);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Everything fits when the grave's items need no more cells than are free and the weight stays carriable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool EasyFitInInventory(Player player)
    {
        Inventory inventory = player.GetInventory();
        Inventory grave = m_container.GetInventory();
        if (inventory.GetEmptySlots() < grave.NrOfItems()) return false;
        return inventory.GetTotalWeight() + grave.GetTotalWeight() <= player.GetMaxCarryWeight();
    }
}

/// <summary>A ward: inside its radius only its creator and the permitted may use things.</summary>
public class PrivateArea : MonoBehaviour
{
    public string m_name = "Ward";
    public float m_radius = 32f;
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    private bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    public void SetEnabled(bool enabled) => m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);

    private bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    /// <summary>The creator, or a player id listed in the record's permitted list ("id,id,…").</summary>
    public bool IsPermitted(long playerID)
    {
        if (m_piece && m_piece.GetCreator() == playerID) return true;
        if (!m_nview || !m_nview.IsValid()) return false;
        string permitted = m_nview.GetZDO().GetString(ZDOVars.s_permitted);
        foreach (string id in permitted.Split(','))
        {
            if (long.TryParse(id, out long value) && value == playerID) return true;
        }
        return false;
    }

    /// <summary>False when the point lies in an enabled ward the local player is not permitted in.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area.IsEnabled() && area.IsInside(point, radius) && !area.IsPermitted(id)) return false;
        }
        return true;
    }
}

/// <summary>A cart; only its type is used.</summary>
public class Vagon : MonoBehaviour
{
}

/// <summary>A switch on a station (add fuel, add ore); only its type is used.</summary>
public class Switch : MonoBehaviour
{
}

/// <summary>Effects played together (sounds, particles).</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Places every enabled effect prefab at a point.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect.m_enabled && effect.m_prefab) created.Add(UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot));
        }
        return created.ToArray();
    }
}

/// <summary>Something growing or picked that can be harvested.</summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public string m_overrideName = "";
    public bool m_harvestable;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>1 while the pickable can be taken, 0 once picked.</summary>
    public int GetEnabled => GetPicked() ? 0 : 1;

    public bool GetPicked() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_picked);

    public string GetHoverName() => m_overrideName.Length > 0 ? m_overrideName : m_itemPrefab ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (GetPicked()) return "";
        return GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetPicked() || !m_nview || !m_nview.IsValid()) return false;
        Drop(m_itemPrefab, 0, m_amount);
        m_nview.GetZDO().Set(ZDOVars.s_picked, true);
        m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Spawns a stack of the prefab's item beside the pickable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drop(GameObject prefab, int offset, int stack)
    {
        if (!prefab || stack <= 0) return;
        Vector3 position = transform.position + Vector3.up * (0.2f + offset * 0.1f);
        ItemDrop template = prefab.GetComponent<ItemDrop>();
        ItemDrop.DropItem(template.m_itemData, stack, position, Quaternion.identity);
    }
}

/// <summary>A sapling that grows into its grown prefab after its grow time.</summary>
public class Plant : MonoBehaviour, Hoverable
{
    public enum Status
    {
        Healthy,
        NoSun,
        NoSpace,
        WrongBiome,
        NotCultivated,
        NoAttachPiece,
        TooHot,
        TooCold
    }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    private ZNetView m_nview;
    private Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) == 0L && ZNet.instance)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    public Status GetStatus() => m_status;

    public void SetStatus(Status status) => m_status = status;

    /// <summary>Seconds from planting to grown; the same plant always rolls the same value between min and max.</summary>
    private float GetGrowTime()
    {
        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState(m_nview && m_nview.IsValid() ? (int)m_nview.GetZDO().m_uid.ID : 0);
        float time = UnityEngine.Random.Range(m_growTime, m_growTimeMax);
        UnityEngine.Random.state = state;
        return time;
    }

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + (m_status == Status.Healthy ? " ( $piece_plant_healthy )" : " ( $piece_plant_" + m_status.ToString().ToLowerInvariant() + " )");
}

/// <summary>A kiln, smelter or similar: ore and fuel in, products out over time.</summary>
public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;
    private readonly List<string> m_queue = new List<string>();
    private float m_fuel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public int GetQueueSize() => m_queue.Count;

    public float GetFuel() => m_fuel;

    /// <summary>The first item in the inventory this station can take.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            ItemDrop.ItemData item = inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) item = FindCookableItem(user.GetInventory());
        if (item == null || m_queue.Count >= m_maxOre) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_queue.Add(item.m_shared.m_name);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_fuelItem || m_fuel > m_maxFuel - 1) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel)) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_fuel += 1f;
        return true;
    }
}

/// <summary>A sap extractor: fills up over time.</summary>
public class SapCollector : MonoBehaviour
{
    public int m_maxLevel = 10;
    public float m_secPerUnit = 60f;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}

/// <summary>A beehive: honey builds up to its capacity and is taken all at once.</summary>
public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_beehive";
    public int m_maxHoney = 4;
    public float m_secPerUnit = 10f;
    public ItemDrop m_honeyItem;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register("RPC_Extract", RPC_Extract);
    }

    public int GetHoneyLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level) : 0;

    /// <summary>Adds honey, up to the capacity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void IncreseLevel(int i)
    {
        int level = Mathf.Clamp(GetHoneyLevel() + i, 0, m_maxHoney);
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
    }

    /// <summary>Passes the time since the last update as honey.</summary>
    private void UpdateBees()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !ZNet.instance) return;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_lastTime, now);
        float seconds = (float)((now - last) / (double)TimeSpan.TicksPerSecond);
        float product = zdo.GetFloat(ZDOVars.s_spawnTime) + seconds;
        int units = (int)(product / m_secPerUnit);
        zdo.Set(ZDOVars.s_spawnTime, product - units * m_secPerUnit);
        zdo.Set(ZDOVars.s_lastTime, now);
        if (units > 0) IncreseLevel(units);
    }

    private void Update()
    {
        UpdateBees();
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => m_name + " ( " + GetHoneyLevel() + " / " + m_maxHoney + " )";

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetHoneyLevel() <= 0) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Drops the stored honey, scaled by the world's drop rate, and empties the hive.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (level <= 0 || !m_honeyItem) return;
        int amount = Game.ScaleDrops(m_honeyItem.m_itemData, level);
        ItemDrop.DropItem(m_honeyItem.m_itemData, amount, transform.position + Vector3.up, Quaternion.identity);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }
}

/// <summary>A fermenter: one item in, a batch out after the fermentation time.</summary>
public class Fermenter : MonoBehaviour, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "$piece_fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;
    private string m_content = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            ItemDrop.ItemData item = inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_content.Length > 0) return false;
        return UseItem(user, FindCookableItem(user.GetInventory()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_content.Length > 0) return false;
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from.m_itemData.m_shared.m_name != item.m_shared.m_name) continue;
            user.GetInventory().RemoveItem(item, 1);
            m_content = item.m_shared.m_name;
            return true;
        }
        return false;
    }
}

/// <summary>A cooking station or oven: raw items on slots cook over time, fuel for ovens.</summary>
public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "$piece_cookingstation";
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_slots = 2;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;
    private readonly List<string> m_cooking = new List<string>();
    private int m_fuel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            ItemDrop.ItemData item = inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_useFuel || !m_fuelItem || m_fuel >= m_maxFuel) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel)) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_fuel++;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnInteract(Switch sw, Humanoid user, bool hold)
    {
        if (hold) return false;
        return OnUseItem(sw, user, FindCookableItem(user.GetInventory()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnUseItem(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_cooking.Count >= m_slots) return false;
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from.m_itemData.m_shared.m_name != item.m_shared.m_name) continue;
            user.GetInventory().RemoveItem(item, 1);
            m_cooking.Add(item.m_shared.m_name);
            return true;
        }
        return false;
    }
}

/// <summary>A fire that burns the fuel it is given.</summary>
public class Fireplace : MonoBehaviour, Interactable
{
    public string m_name = "Fire";
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    private float m_fuel;

    public bool IsBurning() => m_fuel > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_fuelItem || m_fuel > m_maxFuel - 1f) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel)) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_fuel += 1f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || !m_fuelItem || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        return Interact(user, false, false);
    }
}

/// <summary>A stand of the sacrificial stones: using it takes up the Forsaken power it holds.</summary>
public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public StatusEffect m_guardianPower;

    public string GetHoverName() => m_name;

    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $guardianstone_hook_activate";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_guardianPower || !(user is Player player) || player.GetGuardianPowerName() == m_guardianPower.name) return false;
        player.SetGuardianPower(m_guardianPower.name);
        player.Message(MessageHud.MessageType.Center, "$guardianstone_hook_power_activate " + m_guardianPower.m_name);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Anything the game updates through its own loop rather than by message.</summary>
public interface IMonoUpdater
{
    void CustomFixedUpdate(float fixedDeltaTime);
}

/// <summary>A ship: sail and oars drive it forward or back, the rudder turns it, waves wear it.</summary>
public class Ship : MonoBehaviour, IMonoUpdater
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full
    }

    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    private static Ship s_currentShip;

    public float m_backwardForce = 50f;
    public float m_sailForceFactor = 0.1f;
    public float m_rudderSpeed = 0.5f;
    public float m_stearForce = 0.5f;
    public float m_stearVelForceFactor = 0.1f;
    public float m_waterImpactDamage = 10f;
    public float m_health = 1000f;
    private Speed m_speed;
    private float m_rudderValue;
    private float m_rudder;
    private float m_velocity;
    private float m_heading;
    private float m_windAngle;

    private void Awake()
    {
        Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
        if (s_currentShip == this) s_currentShip = null;
    }

    private void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public static Ship GetLocalShip() => s_currentShip;

    /// <summary>The ship the local player is steering.</summary>
    public void SetLocalShip(bool steering) => s_currentShip = steering ? this : s_currentShip == this ? null : s_currentShip;

    public Speed GetSpeedSetting() => m_speed;

    public float GetSpeed() => m_velocity;

    public float GetRudderValue() => m_rudderValue;

    public void SetSpeed(Speed speed) => m_speed = speed;

    /// <summary>Steering input: x turns the rudder at the rudder speed, z steps the speed setting.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 dir)
    {
        m_rudder = Mathf.Clamp(m_rudder + dir.x * m_rudderSpeed * Time.fixedDeltaTime, -1f, 1f);
        m_rudderValue = m_rudder;
        if (dir.z > 0.5f && m_speed < Speed.Full) m_speed++;
        else if (dir.z < -0.5f && m_speed > Speed.Back) m_speed--;
    }

    /// <summary>Oars push back or forward by the rowing force, the sail adds its force, the rudder turns the hull.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        float force = 0f;
        if (m_speed == Speed.Back) force = -m_backwardForce;
        else if (m_speed == Speed.Slow) force = m_backwardForce;
        else if (m_speed == Speed.Half || m_speed == Speed.Full) force = GetSailForce(m_speed == Speed.Full ? 1f : 0.5f, fixedDeltaTime).z;
        m_velocity += force * fixedDeltaTime - m_velocity * 0.1f * fixedDeltaTime;
        float steer = m_rudder * (m_stearForce + m_stearVelForceFactor * Mathf.Abs(m_velocity));
        m_heading += steer * fixedDeltaTime;
        transform.position += Quaternion.Euler(0f, m_heading, 0f) * Vector3.forward * (m_velocity * fixedDeltaTime);
    }

    /// <summary>The push of the sail for its size, by how far the wind is behind the ship.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        float wind = Mathf.Cos((m_windAngle - m_heading) * Mathf.Deg2Rad) * 0.5f + 0.5f;
        return new Vector3(0f, 0f, wind * sailSize * m_sailForceFactor * 100f);
    }

    /// <summary>A wave hitting the hull harder than a threshold wears it by the impact damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWaterForce(float depth, float time)
    {
        if (depth > 1.5f) m_health -= m_waterImpactDamage * (depth - 1.5f);
    }
}

/// <summary>A range circle drawn on the ground.</summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

/// <summary>A ballista: aims at the nearest enemy in range and fires its loaded ammo.</summary>
public class Turret : MonoBehaviour
{
    public float m_turnRate = 45f;
    public float m_viewDistance = 10f;
    public float m_attackCooldown = 1f;
    public bool m_targetPlayers = true;
    public int m_maxAmmo = 40;
    public CircleProjector m_marker;
    public ItemDrop m_ammoItem;
    private Character m_target;
    private int m_ammo;
    private float m_lastAttack = -1000f;
    private float m_aimYaw;

    private void Update()
    {
        float dt = Time.deltaTime;
        UpdateMarker(dt);
        UpdateTarget(dt);
        UpdateTurretRotation();
        if (m_target && !IsCoolingDown()) ShootProjectile();
    }

    public int GetAmmo() => m_ammo;

    public void SetAmmo(int ammo) => m_ammo = ammo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMarker(float dt)
    {
        if (m_marker) m_marker.m_radius = m_viewDistance;
    }

    /// <summary>Turns toward where the target will be when a bolt arrives.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTurretRotation()
    {
        if (!m_target || !m_ammoItem) return;
        Vector3 offset = m_target.transform.position - transform.position;
        float flight = offset.magnitude / Mathf.Max(1f, m_ammoItem.m_itemData.m_shared.m_attack.m_projectileVel);
        Vector3 lead = offset + m_target.GetVelocity() * flight;
        float wanted = Mathf.Atan2(lead.x, lead.z) * Mathf.Rad2Deg;
        float step = m_turnRate * Time.deltaTime;
        m_aimYaw += Mathf.Clamp(Mathf.Repeat(wanted - m_aimYaw + 180f, 360f) - 180f, -step, step);
    }

    /// <summary>Picks the nearest living enemy within the view distance, players only when it targets players.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(float dt)
    {
        m_target = null;
        float best = m_viewDistance;
        bool players = m_targetPlayers;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character.IsDead() || character is Player && !players) continue;
            float distance = Vector3.Distance(character.transform.position, transform.position);
            if (distance < best)
            {
                best = distance;
                m_target = character;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCoolingDown() => Time.time - m_lastAttack < m_attackCooldown;

    /// <summary>Fires one bolt at the target: a hit when the spread allows, ammo spent unless the limit is 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootProjectile()
    {
        if (!m_ammoItem || m_ammo <= 0 || !m_target) return;
        if (m_target is Player && !m_targetPlayers) return;
        if (m_maxAmmo > 0) m_ammo--;
        m_lastAttack = Time.time;
        Attack attack = m_ammoItem.m_itemData.m_shared.m_attack;
        float speed = attack.m_projectileVel;
        float spread = attack.m_projectileAccuracy;
        float distance = Vector3.Distance(m_target.transform.position, transform.position);
        if (distance > m_viewDistance || UnityEngine.Random.Range(0f, 100f) < spread) return;
        var hit = new HitData { m_damage = m_ammoItem.m_itemData.GetDamage(), m_point = m_target.transform.position, m_pushForce = speed * 0.01f };
        m_target.Damage(hit);
    }
}

/// <summary>Zones, ground height and the world's keys.</summary>
public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    public float m_groundHeight = 31f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    /// <summary>The world is flat ground at m_groundHeight.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return true;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());

    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key.ToString().ToLowerInvariant());

    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key.ToString().ToLowerInvariant());
}

/// <summary>A kind of weather.</summary>
[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public float m_windMin;
    public float m_windMax = 1f;
}

/// <summary>A weather a biome may roll, with its weight.</summary>
[Serializable]
public class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
    public EnvSetup m_env;
}

/// <summary>The weathers of one biome.</summary>
[Serializable]
public class BiomeSector
{
    public Heightmap.Biome Biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>Days, time of day and weather, from the world clock.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 666L;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeSector> m_biomes = new List<BiomeSector>();
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;
    private long m_environmentPeriod = -1;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        UpdateEnvironment();
    }

    private double Now() => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0;

    public int GetDay() => (int)(Now() / m_dayLengthSec);

    public float GetDayFraction() => (float)(Now() % m_dayLengthSec / m_dayLengthSec);

    public bool IsDay()
    {
        float fraction = GetDayFraction();
        return fraction > 0.25f && fraction < 0.75f;
    }

    public void SetForceEnvironment(string name) => m_forceEnv = name ?? "";

    private string GetEnvironmentOverride() => m_forceEnv;

    private BiomeSector GetBiome() => m_biomes.Find(sector => sector.Biome == m_currentBiome);

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome) => biome?.m_environments;

    /// <summary>Rolls a weather by weight with the shared random state.</summary>
    private EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (EnvEntry entry in environments) total += entry.m_weight;
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (EnvEntry entry in environments)
        {
            roll -= entry.m_weight;
            if (roll <= 0f) return entry.m_env;
        }
        return environments.Count > 0 ? environments[environments.Count - 1].m_env : null;
    }

    /// <summary>A new weather each period, seeded by the period number so every peer rolls the same.</summary>
    private void UpdateEnvironment()
    {
        if (m_forceEnv.Length > 0)
        {
            m_currentEnv = m_environments.Find(env => env.m_name == m_forceEnv);
            return;
        }
        long period = (long)Now() / Math.Max(1L, m_environmentDuration);
        if (period == m_environmentPeriod && m_currentEnv != null) return;
        m_environmentPeriod = period;
        List<EnvEntry> candidates = GetAvailableEnvironments(GetBiome());
        if (candidates == null || candidates.Count == 0) return;
        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState((int)period);
        m_currentEnv = SelectWeightedEnvironment(candidates);
        UnityEngine.Random.state = state;
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
}
