// Stand-in for the game's world objects: pieces, recipes, chests, graves, wards, switches, item stands, pickables, plants, production stations, ships and their helm, turrets and their projectiles, zones and weather.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something the player can aim at and read.</summary>
public interface Hoverable
{
    string GetHoverText();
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
        public bool m_upgraderResource;

        /// <summary>The first quality costs m_amount, each further quality m_amountPerLevel.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    /// <summary>The build menu's categories; All stands for the tag that shows every piece.</summary>
    public enum PieceCategory
    {
        Misc,
        Crafting,
        Building,
        Furniture,
        All = 100
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_repairPiece;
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

    /// <summary>The world key under which this piece costs nothing.</summary>
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}

/// <summary>The pieces a build tool offers.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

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

/// <summary>A workbench, forge or similar: recipes that need it are craftable near it; using it opens the inventory at it.</summary>
public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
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

    /// <summary>1 plus the kinds of this station's extensions standing within their reach: a kind counts once, so the level tops out at 1 plus the kinds there are.</summary>
    public int GetLevel()
    {
        var kinds = new HashSet<string>();
        foreach (StationExtension extension in StationExtension.m_allExtensions)
        {
            if (extension.m_craftingStation.m_name == m_name && Vector3.Distance(extension.transform.position, transform.position) < extension.m_maxStationDistance) kinds.Add(Utils.GetPrefabName(extension.gameObject));
        }
        return 1 + kinds.Count;
    }

    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";

    /// <summary>The player crafts here: the inventory window opens with this station's recipes.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player)) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance) InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild) return station;
        }
        return null;
    }
}

/// <summary>A piece that raises a crafting station's level while it stands near it (a chopping block by the workbench).</summary>
public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    internal static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();

    private void Awake()
    {
        m_allExtensions.Add(this);
    }

    private void OnDestroy()
    {
        m_allExtensions.Remove(this);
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

    /// <summary>Items another host changed in the record are read in.</summary>
    private void Update()
    {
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

/// <summary>A ward: inside its radius only its creator and the permitted may use things, while its creator has it switched on.</summary>
public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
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

    public string GetHoverText() => m_name + (IsEnabled() ? " ( $piece_guardstone_active )" : " ( $piece_guardstone_inactive )") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";

    /// <summary>The Use key of its creator switches it on or off; anyone else's does nothing.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || !m_piece || m_piece.GetCreator() != player.GetPlayerID()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_enabled, !IsEnabled());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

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

/// <summary>A switch on a station (add fuel, add ore): the Use key or a given item calls the station's handler.</summary>
public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    public string m_name = "";
    public string m_hoverText = "";
    public Callback m_onUse;
    public TooltipCallback m_onHover;

    public string GetHoverText() => (m_onHover != null ? m_onHover() : m_name) + "\n[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText;

    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}

/// <summary>A stand that holds an item; a guardian stone's stand offers its power to whoever uses it.</summary>
public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public StatusEffect m_guardianPower;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!m_guardianPower) return m_name;
        return m_name + "\n" + m_guardianPower.m_name + "\n" + m_guardianPower.GetTooltipString() + "[<color=yellow><b>$KEY_Use</b></color>] $guardianstone_hook_power_activate";
    }

    /// <summary>The power becomes the player's guardian power.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_guardianPower || !(user is Player player)) return false;
        player.SetGuardianPower(m_guardianPower.name);
        player.Message(MessageHud.MessageType.Center, "$guardianstone_hook_power_activate " + m_guardianPower.m_name);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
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

    /// <summary>1 unless the world has switched the pickable off (its "enabled" record).</summary>
    public int GetEnabled => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_enabled, 1) : 1;

    /// <summary>A picked one that regrows is ready again once its respawn time has passed since the picking.</summary>
    private void Update()
    {
        if (m_respawnTimeMinutes <= 0f || !GetPicked() || !ZNet.instance) return;
        long picked = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime);
        if (ZNet.instance.GetTime().Ticks - picked >= (long)(m_respawnTimeMinutes * 60f * TimeSpan.TicksPerSecond)) m_nview.GetZDO().Set(ZDOVars.s_picked, false);
    }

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
        if (character == Player.m_localPlayer && Game.instance) Game.instance.GetPlayerProfile().IncrementStat(stats => stats.m_pickableStats, Utils.GetPrefabName(gameObject));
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
    /// <summary>The biomes it grows in; none named means any.</summary>
    public Heightmap.Biome m_biome;
    private ZNetView m_nview;
    private Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) == 0L && ZNet.instance)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    public Status GetStatus() => m_status;

    /// <summary>The plant checks where it stands: outside its biomes it does not grow.</summary>
    private void Update()
    {
        m_status = m_biome != Heightmap.Biome.None && (WorldGenerator.GetBiome(transform.position) & m_biome) == 0 ? Status.WrongBiome : Status.Healthy;
    }

    /// <summary>Seconds from planting to grown; the same plant always rolls the same value between min and max.</summary>
    private float GetGrowTime()
    {
        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState(m_nview && m_nview.IsValid() ? (int)m_nview.GetZDO().m_uid.ID : 0);
        float time = UnityEngine.Random.Range(m_growTime, m_growTimeMax);
        UnityEngine.Random.state = state;
        return time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + (m_status == Status.Healthy ? " ( $piece_plant_healthy )" : " ( $piece_plant_" + m_status.ToString().ToLowerInvariant() + " )");
}

/// <summary>
/// A stone with lore carved in it, or the raven who teaches: reading it (or talking to him) adds its
/// text to the player's known texts.
/// </summary>
public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Runestone";
    public string m_label = "";
    public string m_text = "";
    public string m_action = "$piece_rune_read";

    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + m_action;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player)) return false;
        player.AddKnownText(m_label, m_text);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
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
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    private ZNetView m_nview;
    private readonly List<string> m_queue = new List<string>();
    private float m_fuel;
    private float m_bakeTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addOreSwitch)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = OnHoverAddOre;
        }
        if (m_addWoodSwitch)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
    }

    private string OnHoverAddOre() => m_name + " ( " + m_queue.Count + "/" + m_maxOre + " )";

    private string OnHoverAddFuel() => m_name + " ( " + (m_fuelItem ? m_fuelItem.m_itemData.m_shared.m_name : "") + " " + Mathf.CeilToInt(m_fuel) + "/" + m_maxFuel + " )";

    private void Update()
    {
        UpdateSmelter(Time.deltaTime);
    }

    /// <summary>The first queued item turns into its product after the time per product, burning its fuel; the product drops out beside the station.</summary>
    private void UpdateSmelter(float dt)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_queue.Count == 0 || m_fuelItem && m_fuel < m_fuelPerProduct)
        {
            m_bakeTimer = 0f;
            return;
        }
        m_bakeTimer += dt;
        if (m_bakeTimer < m_secPerProduct) return;
        m_bakeTimer = 0f;
        string ore = m_queue[0];
        m_queue.RemoveAt(0);
        if (m_fuelItem) m_fuel -= m_fuelPerProduct;
        ItemConversion conversion = m_conversion.Find(c => c.m_from.m_itemData.m_shared.m_name == ore);
        if (conversion != null) ItemDrop.DropItem(conversion.m_to.m_itemData, 1, transform.position + transform.rotation * Vector3.forward, Quaternion.identity);
    }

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

/// <summary>A sap extractor: fills up over time, up to its capacity, and is emptied all at once.</summary>
public class SapCollector : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_sapcollector";
    public int m_maxLevel = 10;
    public float m_secPerUnit = 60f;
    public ItemDrop m_spawnItem;
    private ZNetView m_nview;
    private float m_timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public int GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level) : 0;

    /// <summary>One unit each time per unit, while below the capacity.</summary>
    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || GetLevel() >= m_maxLevel) return;
        m_timer += Time.deltaTime;
        if (m_timer < m_secPerUnit) return;
        m_timer = 0f;
        m_nview.GetZDO().Set(ZDOVars.s_level, GetLevel() + 1);
    }

    public string GetHoverText() => m_name + " ( " + GetLevel() + "/" + m_maxLevel + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_sapcollector_extract";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        int level = GetLevel();
        if (hold || level <= 0 || !m_spawnItem) return false;
        ItemDrop.DropItem(m_spawnItem.m_itemData, level, transform.position + Vector3.up, Quaternion.identity);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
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
public class Fermenter : MonoBehaviour, Hoverable, Interactable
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
    private string m_content = "";
    private float m_time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    private bool IsDone() => m_content.Length > 0 && m_time >= m_fermentationDuration;

    private void Update()
    {
        if (m_content.Length > 0) m_time += Time.deltaTime;
    }

    public string GetHoverText()
    {
        if (m_content.Length == 0) return m_name + " ( $piece_container_empty )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_add";
        if (!IsDone()) return m_name + " ( " + m_content + ", $piece_fermenter_fermenting )";
        return m_name + " ( " + m_content + ", $piece_fermenter_ready )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_tap";
    }

    /// <summary>Taps a finished batch: its items drop out and the fermenter is empty again.</summary>
    private void Tap()
    {
        ItemConversion conversion = m_conversion.Find(c => c.m_from.m_itemData.m_shared.m_name == m_content);
        if (conversion != null) ItemDrop.DropItem(conversion.m_to.m_itemData, conversion.m_producedItems, transform.position + Vector3.up, Quaternion.identity);
        m_content = "";
        m_time = 0f;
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
        if (hold) return false;
        if (IsDone())
        {
            Tap();
            return true;
        }
        if (m_content.Length > 0) return false;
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
            m_time = 0f;
            return true;
        }
        return false;
    }
}

/// <summary>A cooking station or oven: raw items on slots cook over time, fuel for ovens.</summary>
public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    /// <summary>One slot: what lies on it and how long it has cooked.</summary>
    private class Slot
    {
        public ItemConversion m_conversion;
        public float m_time;
    }

    public string m_name = "$piece_cookingstation";
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_slots = 2;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addFuelSwitch;
    private readonly List<Slot> m_cooking = new List<Slot>();
    private int m_fuel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_addFuelSwitch)
        {
            m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
            m_addFuelSwitch.m_onHover = () => m_name + " ( " + (m_fuelItem ? m_fuelItem.m_itemData.m_shared.m_name : "") + " " + m_fuel + "/" + m_maxFuel + " )";
        }
    }

    /// <summary>Each slot cooks for its item's cook time; an oven cooks only while it has fuel, and burns one unit per item.</summary>
    private void Update()
    {
        foreach (Slot slot in m_cooking)
        {
            if (slot.m_time >= slot.m_conversion.m_cookTime) continue;
            if (m_useFuel && m_fuel <= 0) return;
            slot.m_time += Time.deltaTime;
            if (slot.m_time >= slot.m_conversion.m_cookTime && m_useFuel) m_fuel--;
        }
    }

    public string GetHoverText()
    {
        string text = m_name;
        foreach (Slot slot in m_cooking)
        {
            text += "\n" + slot.m_conversion.m_from.m_itemData.m_shared.m_name + ": " + (slot.m_time >= slot.m_conversion.m_cookTime ? "$piece_cooking_done" : "$piece_cooking_cooking");
        }
        return text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cooking_add";
    }

    public bool Interact(Humanoid user, bool hold, bool alt) => OnInteract(null, user, hold);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => OnUseItem(null, user, item);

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

    /// <summary>The Use key takes a cooked item off first; otherwise it puts a raw one on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnInteract(Switch sw, Humanoid user, bool hold)
    {
        if (hold) return false;
        Slot done = m_cooking.Find(slot => slot.m_time >= slot.m_conversion.m_cookTime);
        if (done != null)
        {
            m_cooking.Remove(done);
            ItemDrop.DropItem(done.m_conversion.m_to.m_itemData, 1, transform.position + Vector3.up, Quaternion.identity);
            return true;
        }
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
            m_cooking.Add(new Slot { m_conversion = conversion });
            return true;
        }
        return false;
    }
}

/// <summary>A fire that burns the fuel it is given.</summary>
public class Fireplace : MonoBehaviour, Interactable
{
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

/// <summary>Anything the game updates through its own loop rather than by message.</summary>
public interface IMonoUpdater
{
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
    /// <summary>The settings from slowest to fastest, as forward and back step through them.</summary>
    private static readonly Speed[] s_speedOrder = { Speed.Back, Speed.Stop, Speed.Slow, Speed.Half, Speed.Full };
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
    private float m_lastImpactTime = -1000f;
    private bool m_forwardHeld;
    private bool m_backwardHeld;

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

    /// <summary>Steering input: x turns the rudder at the rudder speed, each new press forward or back steps the speed setting.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 dir)
    {
        m_rudder = Mathf.Clamp(m_rudder + dir.x * m_rudderSpeed * Time.fixedDeltaTime, -1f, 1f);
        m_rudderValue = m_rudder;
        bool forward = dir.z > 0.5f;
        bool backward = dir.z < -0.5f;
        int step = forward && !m_forwardHeld ? 1 : backward && !m_backwardHeld ? -1 : 0;
        if (step != 0) m_speed = s_speedOrder[Mathf.Clamp(Array.IndexOf(s_speedOrder, m_speed) + step, 0, s_speedOrder.Length - 1)];
        m_forwardHeld = forward;
        m_backwardHeld = backward;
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
        transform.rotation = Quaternion.Euler(0f, m_heading, 0f);
        transform.position += transform.rotation * Vector3.forward * (m_velocity * fixedDeltaTime);
        // The hull rides the swell; the faster it runs into the waves, the deeper the bow dips.
        float swell = Mathf.Sin(Time.time * 1.5f) * 0.5f + 0.5f;
        UpdateWaterForce(1f + swell * Mathf.Abs(m_velocity) * 0.2f, Time.time);
    }

    /// <summary>The push of the sail for its size, by how far the wind is behind the ship.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        float wind = Mathf.Cos((m_windAngle - m_heading) * Mathf.Deg2Rad) * 0.5f + 0.5f;
        return new Vector3(0f, 0f, wind * sailSize * m_sailForceFactor * 100f);
    }

    /// <summary>A wave hitting the hull deeper than a threshold wears it by the impact damage, at most once a second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWaterForce(float depth, float time)
    {
        if (depth <= 1.5f || time - m_lastImpactTime < 1f) return;
        m_lastImpactTime = time;
        m_health -= m_waterImpactDamage * (depth - 1.5f);
    }
}

/// <summary>A ship's helm: the Use key takes or leaves it; while held, the player's movement keys steer the ship.</summary>
public class ShipControlls : MonoBehaviour, Hoverable, Interactable, IDoodadController
{
    public string m_hoverText = "$piece_ship_steer";
    public Ship m_ship;
    private Player m_user;

    private void Awake()
    {
        if (!m_ship) m_ship = GetComponentInParent<Ship>();
    }

    public string GetHoverText() => "[<color=yellow><b>$KEY_Use</b></color>] " + (m_user ? "$piece_ship_release" : m_hoverText);

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (m_user == player)
        {
            m_user = null;
            player.AttachToDoodad(null);
            m_ship.SetLocalShip(false);
            return true;
        }
        if (m_user) return false;
        m_user = player;
        player.AttachToDoodad(this);
        m_ship.SetLocalShip(true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>The player's movement input, handed on to the ship.</summary>
    public void ApplyControlls(Vector3 moveDir) => m_ship.ApplyControlls(moveDir);
}

/// <summary>A range circle drawn on the ground.</summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

/// <summary>A ballista: aims at the nearest enemy in range and fires its loaded ammo.</summary>
public class Turret : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_turret";
    public float m_turnRate = 45f;
    public float m_viewDistance = 10f;
    public float m_attackCooldown = 1f;
    public bool m_targetPlayers = true;
    public int m_maxAmmo = 40;
    public CircleProjector m_marker;
    public List<ItemDrop> m_allowedAmmo = new List<ItemDrop>();
    public ItemDrop m_ammoItem;
    private Character m_target;
    private int m_ammo;
    private float m_lastAttack = -1000f;
    private float m_aimYaw;
    private float m_wantedYaw;

    private void Update()
    {
        float dt = Time.deltaTime;
        UpdateMarker(dt);
        UpdateTarget(dt);
        UpdateTurretRotation();
        if (m_target && IsAimed() && !IsCoolingDown()) ShootProjectile();
    }

    /// <summary>It fires only once it points at where the target will be.</summary>
    private bool IsAimed() => Mathf.Abs(Mathf.DeltaAngle(m_aimYaw, m_wantedYaw)) < 2f;

    public string GetHoverText() => m_name + " ( " + (m_ammoItem ? m_ammoItem.m_itemData.m_shared.m_name + " " : "") + m_ammo + "/" + m_maxAmmo + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_turret_addammo";

    /// <summary>Loads one bolt of an allowed kind carried; the first bolt loaded sets the kind.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        foreach (ItemDrop ammo in m_allowedAmmo)
        {
            if (m_ammo > 0 && m_ammoItem && m_ammoItem != ammo) continue;
            ItemDrop.ItemData carried = user.GetInventory().GetItem(ammo.m_itemData.m_shared.m_name);
            if (carried != null) return UseItem(user, carried);
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        ItemDrop ammo = m_allowedAmmo.Find(a => a.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (!ammo || m_ammo >= m_maxAmmo || m_ammo > 0 && m_ammoItem != ammo) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_ammoItem = ammo;
        m_ammo++;
        return true;
    }

    /// <summary>The range circle is sized to the view distance when the turret is built.</summary>
    private void Awake()
    {
        if (m_marker) m_marker.m_radius = m_viewDistance;
    }

    /// <summary>The range circle shows while the local player aims at the turret.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMarker(float dt)
    {
        if (m_marker) m_marker.gameObject.SetActive(Player.m_localPlayer && Player.m_localPlayer.GetHoverObject() == gameObject);
    }

    /// <summary>Turns toward where the target will be when a bolt arrives.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTurretRotation()
    {
        if (!m_target || !m_ammoItem) return;
        Vector3 offset = m_target.transform.position - transform.position;
        float flight = offset.magnitude / Mathf.Max(1f, m_ammoItem.m_itemData.m_shared.m_attack.m_projectileVel);
        Vector3 lead = offset + m_target.GetVelocity() * flight;
        m_wantedYaw = Mathf.Atan2(lead.x, lead.z) * Mathf.Rad2Deg;
        float step = m_turnRate * Time.deltaTime;
        m_aimYaw += Mathf.Clamp(Mathf.DeltaAngle(m_aimYaw, m_wantedYaw), -step, step);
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

    /// <summary>Fires one bolt along the aim, turned by a random spread within the accuracy; ammo is spent unless the limit is 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootProjectile()
    {
        if (!m_ammoItem || m_ammo <= 0 || !m_target) return;
        if (m_target is Player && !m_targetPlayers) return;
        if (Vector3.Distance(m_target.transform.position, transform.position) > m_viewDistance) return;
        if (m_maxAmmo > 0) m_ammo--;
        m_lastAttack = Time.time;
        Attack attack = m_ammoItem.m_itemData.m_shared.m_attack;
        float spread = attack.m_projectileAccuracy;
        Vector3 direction = Quaternion.Euler(0f, m_aimYaw + UnityEngine.Random.Range(-spread, spread), 0f) * Vector3.forward;
        var bolt = new GameObject(m_ammoItem.name + "_projectile").AddComponent<Projectile>();
        bolt.transform.position = transform.position;
        bolt.Setup(null, direction * attack.m_projectileVel, new HitData { m_damage = m_ammoItem.m_itemData.GetDamage() });
    }
}

/// <summary>A flying shot: it moves at its velocity and hits the first character it passes through, until its time is up.</summary>
public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public float m_rayRadius = 0.2f;
    private Vector3 m_vel;
    private HitData m_hitData;
    private Character m_owner;

    public void Setup(Character owner, Vector3 velocity, HitData hitData)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        Vector3 from = transform.position;
        Vector3 step = m_vel * dt;
        transform.position = from + step;
        m_ttl -= dt;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == m_owner || character.IsDead()) continue;
            // The flat distance from the character to the stretch flown this frame.
            Vector3 to = character.transform.position - from;
            to.y = 0f;
            Vector3 flat = new Vector3(step.x, 0f, step.z);
            float along = flat.sqrMagnitude > 0f ? Mathf.Clamp01((to.x * flat.x + to.z * flat.z) / flat.sqrMagnitude) : 0f;
            if ((to - flat * along).magnitude > m_rayRadius + character.GetRadius()) continue;
            character.Damage(m_hitData);
            Destroy(gameObject);
            return;
        }
        if (m_ttl <= 0f) Destroy(gameObject);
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
}

/// <summary>A kind of weather.</summary>
[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
}

/// <summary>A weather a biome may roll, with its weight.</summary>
[Serializable]
public class EnvEntry
{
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

    public bool IsWet() => m_currentEnv != null && m_currentEnv.m_isWet;
}
