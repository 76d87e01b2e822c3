// Stand-in for the game's interface: the inventory window and its grids, HUD, messages, key hints, hotbar, map, build menu, dialogs, menu, chat and console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Turns pointer clicks on an interface element into callbacks.</summary>
public class UIInputHandler : MonoBehaviour, IPointerClickHandler, IPointerDownHandler
{
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onRightClick;
    public Action<UIInputHandler> m_onRightDown;
    public Action<UIInputHandler> m_onMiddleClick;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftClick?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightClick?.Invoke(this);
        else m_onMiddleClick?.Invoke(this);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightDown?.Invoke(this);
    }
}

/// <summary>Shows a tooltip (a copy of its prefab with "Topic" and "Text" children) while the pointer is over the element.</summary>
public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject m_tooltipPrefab;
    public string m_text = "";
    public string m_topic = "";
    private RectTransform m_anchor;
    private Vector2 m_fixedPosition;
    private static UITooltip m_current;
    private static GameObject m_tooltip;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
        if (m_current == this) Show();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        m_current = this;
        Show();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this) HideTooltip();
    }

    private void OnDisable()
    {
        if (m_current == this) HideTooltip();
    }

    private void Show()
    {
        if (m_tooltip) Destroy(m_tooltip);
        if (!m_tooltipPrefab || m_text.Length == 0) return;
        Transform parent = m_anchor ? m_anchor : transform.root;
        m_tooltip = Instantiate(m_tooltipPrefab, parent);
        foreach (TMP_Text label in m_tooltip.GetComponentsInChildren<TMP_Text>(true))
        {
            if (label.name == "Topic") label.text = Localization.instance != null ? Localization.instance.Localize(m_topic) : m_topic;
            else if (label.name == "Text") label.text = Localization.instance != null ? Localization.instance.Localize(m_text) : m_text;
        }
        if (m_fixedPosition != Vector2.zero) m_tooltip.transform.position = m_fixedPosition;
    }

    public static void HideTooltip()
    {
        if (m_tooltip) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}

/// <summary>A fill bar: its bar's width follows value / max.</summary>
public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public Image m_barImage;
    private float m_value = 1f;
    private float m_maxValue = 1f;
    private float m_width = -1f;
    private Color m_originalColor = Color.white;
    private bool m_colorSaved;

    private void Awake()
    {
        if (m_bar) m_width = m_bar.sizeDelta.x;
    }

    public void SetValue(float value)
    {
        m_value = value;
        UpdateBar();
    }

    public void SetMaxValue(float max)
    {
        m_maxValue = max;
        UpdateBar();
    }

    public void SetColor(Color color)
    {
        if (!m_barImage) return;
        if (!m_colorSaved)
        {
            m_originalColor = m_barImage.color;
            m_colorSaved = true;
        }
        m_barImage.color = color;
    }

    public void ResetColor()
    {
        if (m_barImage && m_colorSaved) m_barImage.color = m_originalColor;
    }

    private void UpdateBar()
    {
        if (!m_bar) return;
        if (m_width < 0f) m_width = m_bar.sizeDelta.x;
        float fraction = m_maxValue <= 0f ? 0f : Mathf.Clamp01(m_value / m_maxValue);
        m_bar.sizeDelta = new Vector2(m_width * fraction, m_bar.sizeDelta.y);
    }
}

/// <summary>A group of interface elements that takes gamepad focus.</summary>
public class UIGroupHandler : MonoBehaviour
{
    public bool m_active;

    public bool IsActive => m_active && isActiveAndEnabled;
}

/// <summary>One cell of an inventory grid.</summary>
public class InventoryElement : MonoBehaviour
{
    public GameObject m_selected;
    public Image m_icon;
    public GuiBar m_durability;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public Image m_queued;
    public Image m_noteleport;
    public Image m_food;
    public UITooltip m_tooltip;
    public Vector2i m_pos;

    public void Initialize(int x, int y)
    {
        m_pos = new Vector2i(x, y);
    }
}

/// <summary>An inventory shown as cells cloned from the element prefab; clicks go to the window's handlers.</summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop
    }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public RectTransform m_tooltipAnchor;
    public UIGroupHandler m_uiGroup;
    public float m_elementSpace = 70f;
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    private Vector2i m_selected = new Vector2i(0, 0);

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shows an inventory: cells are rebuilt when its size changed, then filled from its items.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory == null) return;
        int width = inventory.GetWidth();
        int height = inventory.GetHeight();
        if (m_elements.Count != width * height) BuildElements(width, height);
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            bool has = item != null;
            if (element.m_icon)
            {
                element.m_icon.enabled = has;
                element.m_icon.sprite = has ? item.GetIcon() : null;
                element.m_icon.color = has && item == dragItem ? Color.grey : Color.white;
            }
            if (element.m_amount)
            {
                element.m_amount.enabled = has && item.m_shared.m_maxStackSize > 1;
                element.m_amount.text = has ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            }
            if (element.m_quality)
            {
                element.m_quality.enabled = has && item.m_shared.m_maxQuality > 1;
                element.m_quality.text = has ? item.m_quality.ToString() : "";
            }
            if (element.m_equiped) element.m_equiped.enabled = has && player && player.IsItemEquiped(item);
            if (element.m_queued) element.m_queued.enabled = has && player && player.IsEquipActionQueued(item);
            if (element.m_noteleport) element.m_noteleport.enabled = has && !item.m_shared.m_teleportable;
            if (element.m_food) element.m_food.enabled = has && item.m_shared.m_food > 0f;
            if (element.m_durability)
            {
                element.m_durability.gameObject.SetActive(has && item.m_shared.m_useDurability && item.GetDurabilityPercentage() < 1f);
                if (has) element.m_durability.SetValue(item.GetDurabilityPercentage());
            }
            if (element.m_tooltip)
            {
                if (has) element.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);
                else element.m_tooltip.Set("", "");
            }
        }
    }

    private void BuildElements(int width, int height)
    {
        foreach (InventoryElement element in m_elements)
        {
            if (element) Destroy(element.gameObject);
        }
        m_elements.Clear();
        if (!m_elementPrefab) return;
        Transform root = m_gridRoot ? m_gridRoot : transform;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                GameObject cell = Instantiate(m_elementPrefab, root);
                cell.SetActive(true);
                cell.name = "Element " + x + "," + y;
                // Cells are laid out from the root's top-left corner, each centred in its space.
                if (cell.transform is RectTransform rect)
                {
                    rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                    rect.anchoredPosition = new Vector2((x + 0.5f) * m_elementSpace, -(y + 0.5f) * m_elementSpace);
                }
                InventoryElement element = cell.GetComponent<InventoryElement>();
                if (!element) element = cell.AddComponent<InventoryElement>();
                element.Initialize(x, y);
                UIInputHandler input = cell.GetComponentInChildren<UIInputHandler>();
                if (!input) input = cell.AddComponent<UIInputHandler>();
                input.m_onLeftClick += OnLeftClick;
                input.m_onRightClick += OnRightClick;
                m_elements.Add(element);
            }
        }
    }

    private InventoryElement GetElement(UIInputHandler input) => input ? input.GetComponentInParent<InventoryElement>() : null;

    private void OnLeftClick(UIInputHandler input)
    {
        InventoryElement element = GetElement(input);
        if (!element || m_inventory == null) return;
        m_selected = element.m_pos;
        Modifier modifier = Modifier.Select;
        if (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift)) modifier = Modifier.Split;
        else if (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)) modifier = Modifier.Move;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos, modifier);
    }

    private void OnRightClick(UIInputHandler input)
    {
        InventoryElement element = GetElement(input);
        if (!element || m_inventory == null) return;
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos);
    }

    /// <summary>
    /// Drops a dragged amount onto a cell: onto an empty cell or a matching stack, or swapped with
    /// a different item, which then goes to the dragged item's old cell.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item) return true;
        if (there == null || Inventory.Stacks(there, item) || fromInventory == m_inventory)
            return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        if (amount != item.m_stack) return false;
        Vector2i origin = item.m_gridPos;
        fromInventory.RemoveItem(item);
        m_inventory.RemoveItem(there);
        if (!m_inventory.AddItem(item, item.m_stack, pos.x, pos.y))
        {
            m_inventory.AddItem(there, there.m_stack, pos.x, pos.y);
            fromInventory.AddItem(item, item.m_stack, origin.x, origin.y, true);
            return false;
        }
        if (!fromInventory.AddItem(there, there.m_stack, origin.x, origin.y) && !fromInventory.AddItem(there))
        {
            m_inventory.RemoveItem(item);
            m_inventory.AddItem(there, there.m_stack, pos.x, pos.y);
            fromInventory.AddItem(item, item.m_stack, origin.x, origin.y, true);
            return false;
        }
        return true;
    }
}

/// <summary>
/// The inventory window: the player's grid, an open chest's grid, dragging items between them,
/// crafting at a station and the info buttons.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    /// <summary>A recipe as listed: its result and list element.</summary>
    private struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = item;
            InterfaceElement = element;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    public static InventoryGui instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_infoPanel;
    public Toggle m_pvp;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_containerName;
    public TMP_Text m_containerWeight;
    public TMP_Text m_weight;
    public TMP_Text m_armor;
    public Button m_stackAllButton;
    public Button m_takeAllButton;
    public Button m_repairButton;
    public Button m_variantButton;
    public Button m_craftButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public TMP_Text m_craftingStationName;
    public Image m_craftingStationIcon;
    public RectTransform m_craftingStationLevelRoot;
    public TMP_Text m_craftingStationLevel;
    public TMP_Text m_recipeName;
    public Image m_recipeIcon;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_itemCraftType;
    public Image m_minStationLevelIcon;
    public TMP_Text m_minStationLevelText;
    public RectTransform m_craftProgressPanel;
    public GuiBar m_craftProgressBar;
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 30f;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public float m_craftDuration = 2f;
    public float m_multiCraftDuration = 3f;
    public int m_multiCraftAmount = 1;
    public SkillsDialog m_skillsDialog;
    public TextsDialog m_textsDialog;
    public GameObject m_trophiesPanel;
    public RectTransform m_achievementsPanel;
    public TMP_Text m_achievementsCheatedText;
    public TMP_Text m_trophyList;
    public TMP_Text m_achievementsList;
    private bool m_visible;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private float m_playerHeight;
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    private float m_recipeListBaseSize;
    private bool m_upgradeTab;
    private float m_craftTimer = -1f;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_multiCrafting;
    private bool m_touchMultiCrafting;

    public InventoryGrid ContainerGrid => m_containerGrid;

    /// <summary>Wires the grids' clicks and the buttons to the window's handlers.</summary>
    private void Awake()
    {
        instance = this;
        if (m_playerGrid)
        {
            m_playerGrid.m_onSelected = OnSelectedItem;
            m_playerGrid.m_onRightClick = OnRightClickItem;
        }
        if (m_containerGrid)
        {
            m_containerGrid.m_onSelected = OnSelectedItem;
            m_containerGrid.m_onRightClick = OnRightClickItem;
        }
        if (m_player) m_playerHeight = m_player.sizeDelta.y;
        if (m_recipeListRoot) m_recipeListBaseSize = m_recipeListRoot.rect.height;
        m_takeAllButton?.onClick.AddListener(OnTakeAll);
        m_stackAllButton?.onClick.AddListener(OnStackAll);
        m_craftButton?.onClick.AddListener(OnCraftPressed);
        m_tabCraft?.onClick.AddListener(OnTabCraftPressed);
        m_tabUpgrade?.onClick.AddListener(OnTabUpgradePressed);
        m_repairButton?.onClick.AddListener(OnRepairPressed);
        m_pvp?.onValueChanged.AddListener(on => { if (Player.m_localPlayer) Player.m_localPlayer.SetPVP(on); });
        SetVisible(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public bool IsContainerOpen() => m_currentContainer;

    private void SetVisible(bool visible)
    {
        m_visible = visible;
        if (m_inventoryRoot) m_inventoryRoot.gameObject.SetActive(visible);
    }

    /// <summary>Opens the window, with a chest when one is given.</summary>
    public void Show(Container container)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead()) return;
        if (m_currentContainer && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container) container.SetInUse(true);
        if (m_container) m_container.gameObject.SetActive(container);
        SetVisible(true);
        UpdateCraftingPanel(true);
    }

    public void Hide()
    {
        if (!m_visible) return;
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
        m_craftTimer = -1f;
        SetVisible(false);
        CloseInfoDialogs();
        UITooltip.HideTooltip();
    }

    /// <summary>Closes the skills, texts, trophies and achievements dialogs; true when one was open.</summary>
    private bool CloseInfoDialogs()
    {
        bool open = m_skillsDialog && m_skillsDialog.gameObject.activeSelf || m_textsDialog && m_textsDialog.gameObject.activeSelf
            || m_trophiesPanel && m_trophiesPanel.activeSelf || m_achievementsPanel && m_achievementsPanel.gameObject.activeSelf;
        if (m_skillsDialog) m_skillsDialog.OnClose();
        if (m_textsDialog) m_textsDialog.OnClose();
        OnCloseTrophies();
        OnCloseAchievements();
        return open;
    }

    /// <summary>The Inventory key toggles the window; while open the grids and the craft in progress are updated.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        // The PvP toggle shows the player's own state.
        if (m_pvp) m_pvp.SetIsOnWithoutNotify(player.IsPVPEnabled());
        bool toggle = ZInput.GetButtonDown("Inventory");
        if (!m_visible)
        {
            if (toggle && !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !(Chat.instance && Chat.instance.HasFocus()) && !player.IsDead())
                Show(null);
            return;
        }
        // Escape closes an open info dialog before the window itself.
        if (ZInput.GetKeyDown(KeyCode.Escape) && !player.IsDead() && CloseInfoDialogs()) return;
        if (toggle || ZInput.GetKeyDown(KeyCode.Escape) || player.IsDead())
        {
            Hide();
            return;
        }
        if (m_currentContainer && !m_currentContainer.isActiveAndEnabled)
        {
            Hide();
            return;
        }
        UpdateRecipe(player, Time.deltaTime);
        UpdateRepair(player);
        if (m_playerGrid) m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_containerGrid && m_currentContainer) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        if (m_containerName && m_currentContainer) m_containerName.text = Localization.instance.Localize(m_currentContainer.GetHoverName());
        if (m_containerWeight && m_currentContainer) m_containerWeight.text = Mathf.CeilToInt(m_currentContainer.GetInventory().GetTotalWeight()).ToString();
        if (m_weight) m_weight.text = Mathf.CeilToInt(player.GetInventory().GetTotalWeight()) + "/" + Mathf.CeilToInt(player.GetMaxCarryWeight());
        if (m_armor) m_armor.text = Mathf.CeilToInt(player.GetBodyArmor()).ToString();
    }

    /// <summary>Picks the item up (the whole stack, or half with Split), drops what is carried, or moves it across with Move.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (m_dragItem != null)
        {
            if (m_dragItem == item && m_dragInventory == grid.GetInventory())
            {
                SetupDragItem(null, null, 1);
                return;
            }
            if (!m_dragInventory.ContainsItem(m_dragItem))
            {
                SetupDragItem(null, null, 1);
                return;
            }
            ItemDrop.ItemData dragged = m_dragItem;
            Inventory source = m_dragInventory;
            if (grid.DropItem(source, dragged, m_dragAmount, pos))
            {
                if (source == player.GetInventory() && grid.GetInventory() != source && player.IsItemEquiped(dragged)) player.UnequipItem(dragged);
                SetupDragItem(null, null, 1);
                UpdateCraftingPanel(false);
            }
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            Inventory target = grid == m_playerGrid ? (m_currentContainer ? m_currentContainer.GetInventory() : null) : player.GetInventory();
            if (target == null) return;
            if (grid == m_playerGrid && player.IsItemEquiped(item)) player.UnequipItem(item);
            target.MoveItemToThis(grid.GetInventory(), item);
            return;
        }
        int amount = mod == InventoryGrid.Modifier.Split && item.m_stack > 1 ? item.m_stack / 2 : item.m_stack;
        SetupDragItem(item, grid.GetInventory(), amount);
    }

    /// <summary>Right click uses an item of the player's grid and takes a chest's item into the player's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || !player) return;
        if (grid == m_playerGrid) player.UseItem(grid.GetInventory(), item, true);
        else player.GetInventory().MoveItemToThis(grid.GetInventory(), item);
    }

    /// <summary>Starts or ends carrying an item on the cursor.</summary>
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    private void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (!player || !m_currentContainer) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.TakeAll(player);
    }

    /// <summary>Moves carried items into the open chest where it already holds a stack of their kind.</summary>
    private void OnStackAll()
    {
        Player player = Player.m_localPlayer;
        if (!player || !m_currentContainer) return;
        SetupDragItem(null, null, 1);
        Inventory chest = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems()))
        {
            if (player.IsItemEquiped(item) || item.m_gridPos.y == 0 || !chest.ContainsItemByName(item.m_shared.m_name)) continue;
            chest.MoveItemToThis(player.GetInventory(), item);
        }
    }

    /// <summary>Repairs one worn item that this station can mend.</summary>
    private void OnRepairPressed()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = player ? FindRepairable(player) : null;
        if (item != null) item.m_durability = item.GetMaxDurability();
    }

    /// <summary>The first carried item that is worn and made at (or mended at) the station the player stands at.</summary>
    private static ItemDrop.ItemData FindRepairable(Player player)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        if (!station || !station.m_canRepair || !ObjectDB.instance) return null;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (!item.m_shared.m_useDurability || item.m_durability >= item.GetMaxDurability()) continue;
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            CraftingStation needed = recipe ? recipe.GetRequiredStation(item.m_quality) : null;
            if (needed && needed.m_name == station.m_name) return item;
        }
        return null;
    }

    /// <summary>The repair button shows at a station that repairs, and is usable while something there can be mended.</summary>
    private void UpdateRepair(Player player)
    {
        if (!m_repairButton) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        m_repairButton.gameObject.SetActive(station && station.m_canRepair);
        m_repairButton.interactable = FindRepairable(player) != null;
    }

    public void OnTabCraftPressed()
    {
        m_upgradeTab = false;
        UpdateCraftingPanel(false);
    }

    public void OnTabUpgradePressed()
    {
        m_upgradeTab = true;
        UpdateCraftingPanel(false);
    }

    // Crafting

    /// <summary>Lists the recipes the player may craft here (or upgrade), then refreshes the chosen one.</summary>
    private void UpdateCraftingPanel(bool focusView1 = false)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        var recipes = new List<Recipe>();
        CraftingStation station = player.GetCurrentCraftingStation();
        if (ObjectDB.instance)
        {
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (!recipe || !recipe.m_enabled || !recipe.m_item) continue;
                bool stationOk = !recipe.m_craftingStation || station && station.m_name == recipe.m_craftingStation.m_name;
                if (stationOk && player.HaveRequirements(recipe, true, 1)) recipes.Add(recipe);
            }
        }
        if (m_crafting) m_crafting.gameObject.SetActive(station || recipes.Count > 0);
        if (m_craftingStationName) m_craftingStationName.text = station ? Localization.instance.Localize(station.m_name) : "";
        if (m_craftingStationIcon)
        {
            m_craftingStationIcon.sprite = station ? station.m_icon : null;
            m_craftingStationIcon.gameObject.SetActive(station);
        }
        if (m_craftingStationLevelRoot) m_craftingStationLevelRoot.gameObject.SetActive(station);
        if (m_craftingStationLevel && station) m_craftingStationLevel.text = station.GetLevel().ToString();
        // The chosen tab is the one that cannot be pressed.
        if (m_tabCraft) m_tabCraft.interactable = m_upgradeTab;
        if (m_tabUpgrade) m_tabUpgrade.interactable = !m_upgradeTab;
        UpdateRecipeList(recipes);
    }

    /// <summary>Fills m_availableRecipes (craftable first) and their list elements.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        Recipe previous = m_selectedRecipe.Recipe;
        foreach (RecipeDataPair pair in m_availableRecipes)
        {
            if (pair.InterfaceElement) Destroy(pair.InterfaceElement);
        }
        m_availableRecipes.Clear();
        var ordered = new List<RecipeDataPair>();
        foreach (Recipe recipe in recipes)
        {
            if (m_upgradeTab)
            {
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                        ordered.Add(new RecipeDataPair(recipe, item, null, player.HaveRequirements(recipe, false, item.m_quality + 1)));
                }
            }
            else ordered.Add(new RecipeDataPair(recipe, null, null, player.HaveRequirements(recipe, false, 1)));
        }
        ordered.Sort((a, b) => b.CanCraft.CompareTo(a.CanCraft));
        for (int i = 0; i < ordered.Count; i++)
        {
            RecipeDataPair pair = ordered[i];
            GameObject element = null;
            if (m_recipeElementPrefab && m_recipeListRoot)
            {
                element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
                element.SetActive(true);
                element.name = "Recipe " + pair.Recipe.name;
                if (element.transform is RectTransform rect) rect.anchoredPosition = new Vector2(0f, -i * m_recipeListSpace);
                foreach (TMP_Text label in element.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (label.name == "name") label.text = Localization.instance.Localize(pair.Recipe.m_item.m_itemData.m_shared.m_name);
                }
                Button button = element.GetComponent<Button>();
                GameObject row = element;
                if (button) button.onClick.AddListener(() => OnSelectedRecipe(row));
            }
            m_availableRecipes.Add(new RecipeDataPair(pair.Recipe, pair.ItemData, element, pair.CanCraft));
        }
        int selected = m_availableRecipes.FindIndex(pair => pair.Recipe == previous);
        SetRecipe(selected >= 0 ? selected : m_availableRecipes.Count > 0 ? 0 : -1, false);
    }

    /// <summary>A clicked row chooses its recipe, wherever the list has put it.</summary>
    private void OnSelectedRecipe(GameObject element)
    {
        int index = m_availableRecipes.FindIndex(pair => pair.InterfaceElement == element);
        if (index >= 0) SetRecipe(index, false);
    }

    /// <summary>Chooses a listed recipe and shows its name, icon, description and requirement rows.</summary>
    private void SetRecipe(int index, bool center)
    {
        Player player = Player.m_localPlayer;
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        Recipe recipe = m_selectedRecipe.Recipe;
        if (m_recipeName)
        {
            m_recipeName.enabled = recipe;
            m_recipeName.text = recipe ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) : "";
        }
        if (m_recipeIcon)
        {
            m_recipeIcon.enabled = recipe;
            m_recipeIcon.sprite = recipe ? recipe.m_item.m_itemData.GetIcon() : null;
        }
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        if (m_recipeDecription) m_recipeDecription.text = recipe ? Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(recipe.m_item.m_itemData, quality, true, Game.m_worldLevel)) : "";
        CraftingStation needed = recipe ? recipe.GetRequiredStation(quality) : null;
        if (m_minStationLevelIcon) m_minStationLevelIcon.gameObject.SetActive(needed);
        if (m_minStationLevelText)
        {
            CraftingStation station = player ? player.GetCurrentCraftingStation() : null;
            m_minStationLevelText.text = needed ? recipe.m_minStationLevel.ToString() : "";
            m_minStationLevelText.color = needed && (!station || station.GetLevel() < recipe.m_minStationLevel) ? Color.red : Color.white;
        }
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            GameObject row = m_recipeRequirementList[i];
            bool used = recipe && i < recipe.m_resources.Length;
            row.SetActive(used);
            if (used && player) SetupRequirement(row.transform, recipe.m_resources[i], player, true, quality, m_multiCraftAmount);
        }
        if (m_craftButton) m_craftButton.interactable = recipe && m_selectedRecipe.CanCraft;
    }

    /// <summary>Shows one requirement row: icon, name and the amount needed against what is carried.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        Transform icon = elementRoot.Find("res_icon");
        Transform label = elementRoot.Find("res_name");
        Transform amountLabel = elementRoot.Find("res_amount");
        if (!req.m_resItem) return false;
        int amount = req.GetAmount(quality) * craftMultiplier;
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        if (icon && icon.GetComponent<Image>()) icon.GetComponent<Image>().sprite = req.m_resItem.m_itemData.GetIcon();
        if (label && label.GetComponent<TMP_Text>()) label.GetComponent<TMP_Text>().text = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
        if (elementRoot.GetComponent<UITooltip>()) elementRoot.GetComponent<UITooltip>().m_text = req.m_resItem.m_itemData.m_shared.m_name;
        if (amountLabel && amountLabel.GetComponent<TMP_Text>())
        {
            TMP_Text text = amountLabel.GetComponent<TMP_Text>();
            text.text = amount.ToString();
            text.color = have < amount ? Color.red : Color.white;
        }
        return amount > 0;
    }

    /// <summary>Starts crafting the chosen recipe; the craft finishes in UpdateRecipe.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Recipe;
        if (!player || !recipe || m_craftTimer >= 0f) return;
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        // Holding AltPlace, or a touch multi-craft, makes m_multiCraftAmount items at once; an upgrade is always one.
        bool multi = m_selectedRecipe.ItemData == null && (ZInput.GetButton("AltPlace") || m_touchMultiCrafting);
        if (!player.HaveRequirements(recipe, false, quality, multi ? m_multiCraftAmount : 1)) return;
        m_craftRecipe = recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_multiCrafting = multi;
        m_craftTimer = 0f;
    }

    /// <summary>Advances the craft in progress; at its duration the items are made.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        bool crafting = m_craftTimer >= 0f && m_craftRecipe;
        if (m_craftProgressPanel) m_craftProgressPanel.gameObject.SetActive(crafting);
        if (!crafting) return;
        float duration = m_multiCrafting ? m_multiCraftDuration : m_craftDuration;
        m_craftTimer += dt;
        if (m_craftProgressBar)
        {
            m_craftProgressBar.SetMaxValue(duration);
            m_craftProgressBar.SetValue(m_craftTimer);
        }
        if (m_craftTimer < duration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        m_multiCrafting = false;
    }

    /// <summary>Takes the requirements and adds the made items (or raises the upgraded item's quality).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (!recipe) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int amount = m_craftUpgradeItem == null && m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(recipe, false, quality, amount)) return;
        if (m_craftUpgradeItem != null)
        {
            if (!player.GetInventory().ContainsItem(m_craftUpgradeItem)) return;
            player.ConsumeResources(recipe.m_resources, quality, -1, 1);
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
        }
        else
        {
            string prefab = recipe.m_item.gameObject.name;
            int made = recipe.m_amount * amount;
            if (!player.GetInventory().CanAddItem(recipe.m_item.m_itemData, made)) return;
            player.ConsumeResources(recipe.m_resources, quality, -1, amount);
            for (int left = made; left > 0;)
            {
                int stack = Mathf.Min(left, recipe.m_item.m_itemData.m_shared.m_maxStackSize);
                player.GetInventory().AddItem(prefab, stack, quality, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, true, false);
                left -= stack;
            }
        }
        player.RaiseSkill(Skills.SkillType.Crafting, 1f);
        UpdateCraftingPanel(false);
    }

    // Info buttons

    public void OnOpenSkills()
    {
        if (!m_skillsDialog || !Player.m_localPlayer) return;
        m_skillsDialog.Setup(Player.m_localPlayer);
    }

    public void OnOpenTexts()
    {
        if (!m_textsDialog || !Player.m_localPlayer) return;
        m_textsDialog.Setup(Player.m_localPlayer);
    }

    /// <summary>Shows the trophy wall: every trophy the player has taken, in the order the wall places them.</summary>
    public void OnOpenTrophies()
    {
        if (!m_trophiesPanel || !Player.m_localPlayer) return;
        m_trophiesPanel.SetActive(true);
        if (!m_trophyList || !ObjectDB.instance) return;
        List<string> taken = Player.m_localPlayer.GetTrophies();
        var trophies = ObjectDB.instance.m_items.FindAll(prefab => prefab && taken.Contains(prefab.name));
        trophies.Sort((a, b) => Place(a).CompareTo(Place(b)));
        m_trophyList.text = string.Join("\n", trophies.ConvertAll(prefab => Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)));
    }

    private static int Place(GameObject trophy)
    {
        Vector2Int at = trophy.GetComponent<ItemDrop>().m_itemData.m_shared.m_trophyPos;
        return at.y * 1000 + at.x;
    }

    public void OnCloseTrophies()
    {
        if (m_trophiesPanel) m_trophiesPanel.SetActive(false);
    }

    /// <summary>Shows every achievement, each marked unlocked or not, secret ones unnamed until unlocked.</summary>
    public void OnOpenAchievements()
    {
        if (!m_achievementsPanel) return;
        m_achievementsPanel.gameObject.SetActive(true);
        if (!m_achievementsList || !Achievements.m_instance) return;
        var lines = new List<string>();
        foreach (AchievementList list in Achievements.m_instance.m_achievementLists)
        {
            foreach (Achievement achievement in list.m_achievements)
            {
                string name = achievement.m_isSecret && !achievement.m_unlocked ? "$inventory_achievement_secret" : achievement.m_name;
                lines.Add(Localization.instance.Localize(name) + (achievement.m_unlocked ? " ✓" : ""));
            }
        }
        m_achievementsList.text = string.Join("\n", lines);
    }

    public void OnCloseAchievements()
    {
        if (m_achievementsPanel) m_achievementsPanel.gameObject.SetActive(false);
    }
}

/// <summary>The skills dialog: each skill the player has begun, with its level.</summary>
public class SkillsDialog : MonoBehaviour
{
    public TMP_Text m_list;

    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        var lines = new List<string>();
        Skills skills = player.GetSkills();
        foreach (Skills.Skill skill in skills.GetSkillList())
        {
            if (skill.m_level < 1f) continue;
            lines.Add(Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLowerInvariant()) + " " + Mathf.FloorToInt(skills.GetSkillLevel(skill.m_info.m_skill)));
        }
        if (m_list) m_list.text = string.Join("\n", lines);
    }

    public void OnClose() => gameObject.SetActive(false);
}

/// <summary>The dialog of known texts (lore and notes).</summary>
public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public TMP_Text m_topics;
    public TMP_Text m_text;
    private List<TextInfo> m_texts = new List<TextInfo>();

    /// <summary>
    /// The active effects come first, then every known text under its localized topic; the first
    /// one is shown.
    /// </summary>
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        m_texts.Clear();
        string effects = "";
        foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
        {
            effects += "<color=orange>" + effect.m_name + "</color>\n" + effect.GetTooltipString() + "\n";
        }
        m_texts.Add(new TextInfo(Localization.instance.Localize("$inventory_activeeffects"), Localization.instance.Localize(effects)));
        foreach (KeyValuePair<string, string> text in player.GetKnownTexts())
        {
            m_texts.Add(new TextInfo(Localization.instance.Localize(text.Key.Replace("\u0016", "")), Localization.instance.Localize(text.Value)));
        }
        if (m_topics) m_topics.text = string.Join("\n", m_texts.ConvertAll(info => info.m_topic));
        if (m_text) m_text.text = m_texts[0].m_text;
    }

    public void OnClose() => gameObject.SetActive(false);
}

/// <summary>The in-game HUD: crosshair and hover text, build and mount panels, bars, the radial menu.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    private static bool s_userHidden;

    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public Image m_crosshair;
    public RectTransform m_healthPanel;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public RectTransform m_adrenalineBarRoot;
    public RectTransform m_statusEffectListRoot;
    public RectTransform m_gpRoot;
    public Image m_gpIcon;
    public TMP_Text m_gpName;
    public TMP_Text m_gpCooldown;
    public GameObject m_buildHud;
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public Image m_buildIcon;
    public GameObject[] m_requirementItems = new GameObject[0];
    public GameObject m_mountPanel;
    public TMP_Text m_mountNameText;
    public RectTransform m_radialMenu;
    private Image m_snappingIcon;
    private BuildUi m_buildUi;
    private GameObject m_pieceSelectionWindow;

    private void Awake()
    {
        instance = this;
        if (m_radialMenu) m_radialMenu.gameObject.SetActive(false);
        if (!m_buildUi) m_buildUi = gameObject.GetComponentInChildren<BuildUi>(true);
        if (!m_pieceSelectionWindow && m_buildUi) m_pieceSelectionWindow = m_buildUi.gameObject;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsUserHidden() => s_userHidden;

    /// <summary>Whether a radial menu is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InRadial() => instance && instance.m_radialMenu && instance.m_radialMenu.gameObject.activeSelf;

    public static bool IsPieceSelectionVisible() => instance && instance.m_buildUi && instance.m_buildUi.gameObject.activeInHierarchy;

    public static void CloseBuildUi()
    {
        if (instance && instance.m_buildUi) instance.m_buildUi.gameObject.SetActive(false);
    }

    /// <summary>The stamina bar flashes when an action lacks stamina.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StaminaBarEmptyFlash()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (m_rootObject) m_rootObject.SetActive(!s_userHidden && player);
        if (!player) return;
        UpdateCrosshair(player);
        UpdateBuild(player);
        UpdateMount(player);
        UpdateGuardianPower(player);
    }

    /// <summary>The hover text of what the player looks at.</summary>
    private void UpdateCrosshair(Player player)
    {
        if (!m_hoverName) return;
        GameObject hovering = player.GetHoverObject();
        Hoverable hoverable = hovering ? hovering.GetComponentInParent<Hoverable>() : null;
        string text = hoverable != null ? hoverable.GetHoverText() : "";
        m_hoverName.text = Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    /// <summary>With a build tool in hand: the selected piece, its description, icon and requirements.</summary>
    private void UpdateBuild(Player player)
    {
        bool building = player.GetBuildTool() && player.GetCurrentWeapon() != null && player.GetCurrentWeapon().m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;
        if (m_buildHud) m_buildHud.SetActive(building);
        UpdatePieceSelection(player, building);
        if (!building) return;
        Piece piece = player.GetSelectedPiece();
        if (m_buildSelection) m_buildSelection.text = piece ? Localization.instance.Localize(piece.m_name) : "";
        if (m_pieceDescription) m_pieceDescription.text = piece ? Localization.instance.Localize(piece.m_description) : "";
        if (m_buildIcon)
        {
            m_buildIcon.enabled = piece;
            m_buildIcon.sprite = piece ? piece.m_icon : null;
        }
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            bool used = piece && i < piece.m_resources.Length && piece.m_resources[i].m_resItem;
            m_requirementItems[i].SetActive(used);
            if (used && InventoryGui.instance) InventoryGui.instance.SetupRequirement(m_requirementItems[i].transform, piece.m_resources[i], player, false, 0);
        }
    }

    /// <summary>While building, the build menu key opens the piece selection; it, or Escape, closes it, as does leaving build mode.</summary>
    private void UpdatePieceSelection(Player player, bool building)
    {
        if (!m_buildUi) return;
        GameObject menu = m_buildUi.gameObject;
        if (menu.activeSelf)
        {
            if (!building || ZInput.GetButtonDown("BuildMenu") || ZInput.GetKeyDown(KeyCode.Escape)) menu.SetActive(false);
        }
        else if (building && ZInput.GetButtonDown("BuildMenu") && player.TakeInput()) menu.SetActive(true);
    }

    private void UpdateMount(Player player)
    {
        Sadle saddle = player.GetDoodadController() as Sadle;
        if (m_mountPanel) m_mountPanel.SetActive(saddle);
        if (saddle && m_mountNameText) m_mountNameText.text = saddle.GetCharacter() ? Localization.instance.Localize(saddle.GetCharacter().GetHoverName()) : "";
    }

    private void UpdateGuardianPower(Player player)
    {
        player.GetGuardianPowerHUD(out StatusEffect power, out float cooldown);
        if (m_gpRoot) m_gpRoot.gameObject.SetActive(power);
        if (!power) return;
        if (m_gpIcon) m_gpIcon.sprite = power.m_icon;
        if (m_gpName) m_gpName.text = Localization.instance.Localize(power.m_name);
        if (m_gpCooldown) m_gpCooldown.text = cooldown > 0f ? StatusEffect.GetTimeString(cooldown) : Localization.instance.Localize("$hud_ready");
    }
}

/// <summary>The game's messages: top-left log lines, centre messages, the biome banner and unlock cards.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public class UnlockMsg
    {
        public string m_topic;
        public string m_description;
    }

    public static MessageHud instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public GameObject m_unlockMsgPrefab;
    public GameObject m_biomeFoundPrefab;
    public float m_messageDuration = 4f;
    private readonly Queue<string> m_msgQueue = new Queue<string>();
    private readonly Queue<UnlockMsg> m_unlockMsgQueue = new Queue<UnlockMsg>();
    private readonly List<string> m_messageLog = new List<string>();
    private GameObject m_biomeMsgInstance;
    private GameObject m_unlockMsgInstance;
    private float m_msgQueueTimer = -1f;
    private float m_centerTimer = -1f;
    private float m_unlockTimer = -1f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public List<string> GetLog() => m_messageLog;

    /// <summary>Shows a message: top-left lines are queued, centre messages replace each other.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showDespiteHiddenHUD = false, bool log = true)
    {
        // The icon argument is ignored in this stub, so messages are text only, whereas the game's
        // message HUD shows the given icon beside the text.
        if (Hud.IsUserHidden() && !showDespiteHiddenHUD) return;
        string localized = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (log) AddLog(localized);
        if (type == MessageType.TopLeft)
        {
            m_msgQueue.Enqueue(amount > 1 ? localized + " x" + amount : localized);
            return;
        }
        if (m_messageCenterText) m_messageCenterText.text = localized;
        m_centerTimer = 0f;
    }

    private void AddLog(string logText)
    {
        m_messageLog.Add(logText);
        if (m_messageLog.Count > 50) m_messageLog.RemoveAt(0);
    }

    /// <summary>Queues a card for something newly learned (a recipe, a piece).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        // The icon is dropped here, and the card shows only its Topic and Description labels,
        // whereas the game's unlock message shows the item's icon.
        m_unlockMsgQueue.Enqueue(new UnlockMsg { m_topic = topic, m_description = description });
        AddLog(topic + ": " + description);
    }

    /// <summary>The banner shown on entering a biome, built from its prefab with a "Title" child.</summary>
    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        if (m_biomeMsgInstance) Destroy(m_biomeMsgInstance);
        if (!m_biomeFoundPrefab) return;
        m_biomeMsgInstance = Instantiate(m_biomeFoundPrefab, transform);
        m_biomeMsgInstance.SetActive(true);
        Transform title = Utils.FindChild(m_biomeMsgInstance.transform, "Title", Utils.IterativeSearchType.DepthFirst);
        if (title && title.GetComponent<TMP_Text>()) title.GetComponent<TMP_Text>().text = Localization.instance.Localize(text);
        Destroy(m_biomeMsgInstance, 3f);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_msgQueueTimer >= 0f) m_msgQueueTimer += dt;
        if (m_msgQueueTimer < 0f || m_msgQueueTimer > m_messageDuration)
        {
            if (m_msgQueue.Count > 0)
            {
                if (m_messageText) m_messageText.text = m_msgQueue.Dequeue();
                m_msgQueueTimer = 0f;
            }
            else
            {
                if (m_messageText) m_messageText.text = "";
                m_msgQueueTimer = -1f;
            }
        }
        if (m_centerTimer >= 0f)
        {
            m_centerTimer += dt;
            if (m_centerTimer > m_messageDuration)
            {
                if (m_messageCenterText) m_messageCenterText.text = "";
                m_centerTimer = -1f;
            }
        }
        if (m_unlockTimer >= 0f) m_unlockTimer += dt;
        if (m_unlockTimer < 0f || m_unlockTimer > m_messageDuration)
        {
            if (m_unlockMsgInstance) Destroy(m_unlockMsgInstance);
            m_unlockTimer = -1f;
            if (m_unlockMsgQueue.Count > 0)
            {
                UnlockMsg msg = m_unlockMsgQueue.Dequeue();
                if (m_unlockMsgPrefab)
                {
                    m_unlockMsgInstance = Instantiate(m_unlockMsgPrefab, transform);
                    m_unlockMsgInstance.SetActive(true);
                    foreach (TMP_Text label in m_unlockMsgInstance.GetComponentsInChildren<TMP_Text>(true))
                    {
                        if (label.name == "Topic") label.text = Localization.instance.Localize(msg.m_topic);
                        else if (label.name == "Description") label.text = Localization.instance.Localize(msg.m_description);
                    }
                }
                m_unlockTimer = 0f;
            }
        }
    }
}

/// <summary>The key hint bar: one group of hints for what the player is doing.</summary>
public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;

    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;
    public GameObject m_fishingHints;
    public GameObject m_barberHints;
    public GameObject m_radialHints;

    [MethodImpl(MethodImplOptions.NoInlining)]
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
        UpdateHints();
    }

    /// <summary>Shows the group that fits: inventory (with a chest), radial, build, or combat with a weapon in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        bool inventory = InventoryGui.IsVisible();
        bool container = inventory && InventoryGui.instance.IsContainerOpen();
        bool radial = !inventory && Hud.InRadial();
        ItemDrop.ItemData weapon = player ? player.GetCurrentWeapon() : null;
        bool build = !inventory && !radial && player && player.GetBuildTool() && weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;
        bool combat = !inventory && !radial && !build && player && weapon != null && weapon != player.m_unarmedWeapon;
        Set(m_inventoryHints, inventory && !container);
        Set(m_inventoryWithContainerHints, container);
        Set(m_radialHints, radial);
        Set(m_buildHints, build);
        Set(m_combatHints, combat);
        // The fishing and barber hint groups are always hidden in this stub, whereas the game's
        // key hint bar shows them while the player is fishing or at the barber.
        Set(m_fishingHints, false);
        Set(m_barberHints, false);
    }

    private static void Set(GameObject group, bool active)
    {
        if (group && group.activeSelf != active) group.SetActive(active);
    }
}

/// <summary>The hotbar: the first grid row, used with keys 1–8 or by clicking.</summary>
public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    private int m_selected;

    /// <summary>Clicking a hotbar element uses its item.</summary>
    private void ElementClicked(Player player, int index)
    {
        m_selected = index;
        player.UseHotbarItem(index + 1);
    }
}

/// <summary>The small and the large map.</summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public static Minimap instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public TMP_Text m_biomeNameSmall;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinNameRootSmall;
    public RectTransform m_smallMarker;
    public RectTransform m_smallShipMarker;
    public RectTransform m_largeShipMarker;
    public RectTransform m_windMarker;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public float m_smallZoom = 0.05f;
    private MapMode m_mode = MapMode.Small;
    private bool[] m_explored;

    private void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
    }

    private void Start()
    {
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;

    /// <summary>World x/z as a map pixel; the world's centre is the texture's centre.</summary>
    private Vector2i WorldToPixel(Vector3 point)
    {
        int half = m_textureSize / 2;
        return new Vector2i(Mathf.FloorToInt(point.x / m_pixelSize) + half, Mathf.FloorToInt(point.z / m_pixelSize) + half);
    }

    /// <summary>Whether the player has been near enough to this point to reveal it.</summary>
    public bool IsExplored(Vector3 worldPoint)
    {
        Vector2i pixel = WorldToPixel(worldPoint);
        return pixel.x >= 0 && pixel.y >= 0 && pixel.x < m_textureSize && pixel.y < m_textureSize && m_explored[pixel.y * m_textureSize + pixel.x];
    }

    /// <summary>Reveals the pixels within the explore radius of a point.</summary>
    public void Explore(Vector3 point, float radius)
    {
        Vector2i centre = WorldToPixel(point);
        int reach = Mathf.CeilToInt(radius / m_pixelSize);
        for (int y = centre.y - reach; y <= centre.y + reach; y++)
        {
            for (int x = centre.x - reach; x <= centre.x + reach; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                float dx = (x - centre.x) * m_pixelSize;
                float dy = (y - centre.y) * m_pixelSize;
                if (dx * dx + dy * dy <= radius * radius) m_explored[y * m_textureSize + x] = true;
            }
        }
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_smallRoot) m_smallRoot.SetActive(mode == MapMode.Small);
        if (m_largeRoot) m_largeRoot.SetActive(mode == MapMode.Large);
    }

    /// <summary>The Map key opens and closes the large map; Escape closes it.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (m_mode == MapMode.Large && (ZInput.GetButtonDown("Map") || ZInput.GetKeyDown(KeyCode.Escape))) SetMapMode(MapMode.Small);
        else if (m_mode == MapMode.Small && ZInput.GetButtonDown("Map") && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible()) SetMapMode(MapMode.Large);
        if (m_biomeNameSmall) m_biomeNameSmall.text = player.GetCurrentBiomeData().GetName(true);
        Explore(player.transform.position, m_exploreRadius);
        if (m_mapImageSmall)
        {
            float world = m_textureSize * m_pixelSize;
            Vector3 position = player.transform.position;
            m_mapImageSmall.uvRect = new Rect(position.x / world + 0.5f - m_smallZoom / 2f, position.z / world + 0.5f - m_smallZoom / 2f, m_smallZoom, m_smallZoom);
        }
    }
}

/// <summary>A piece button in the build menu.</summary>
public class BuildUiPieceButton : MonoBehaviour
{
    private Image m_icon;
    private Image m_upgradeArrow;

    public Piece Piece { get; set; }

    /// <summary>Shows a piece: its icon, tinted when it cannot be built now, and the upgrade arrow.</summary>
    internal void SetPiece(Piece piece, bool buildable)
    {
        Piece = piece;
        gameObject.SetActive(piece);
        if (!piece) return;
        if (m_icon)
        {
            m_icon.sprite = piece.m_icon;
            m_icon.color = buildable ? Color.white : new Color(0.45f, 0.45f, 0.45f, 1f);
        }
        if (m_upgradeArrow) m_upgradeArrow.gameObject.SetActive(piece.m_isUpgrade);
    }

    /// <summary>Choosing the piece in the build menu it belongs to.</summary>
    private void OnClickButton()
    {
        BuildUi owner = GetComponentInParent<BuildUi>();
        if (owner && Piece) owner.SelectPiece(Piece);
    }
}

/// <summary>A category tag button in the build menu: its Button shows that category's pieces.</summary>
public class BuildUiTagButton : MonoBehaviour
{
    private GameObject m_toggledOnObject;
    private string m_displayName = "";
    private Piece.PieceCategory m_category;

    public string CurrentText => m_displayName;

    internal Piece.PieceCategory Category => m_category;

    private void Awake()
    {
        Button button = GetComponent<Button>();
        if (button) button.onClick.AddListener(() => GetComponentInParent<BuildUi>()?.SelectTag(this));
    }

    internal void SetToggled(bool on)
    {
        if (m_toggledOnObject) m_toggledOnObject.SetActive(on);
    }
}

/// <summary>
/// The build menu: the tool's pieces in four lists (Building by category, Materials, Recent,
/// Favourites), search, favourites and the repair piece on its own button.
/// </summary>
public class BuildUi : MonoBehaviour
{
    private List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    private List<BuildUiTagButton> m_tagButtons = new List<BuildUiTagButton>();
    private BuildUiTagButton m_showAllTagsButton;
    private BuildUiPieceButton m_specialPieceButton;
    private TMP_InputField m_searchField;
    private UIGroupHandler m_tabHandler;
    private int m_currentPieceList;
    private string m_search = "";
    private Piece.PieceCategory m_category = Piece.PieceCategory.All;
    private readonly List<Piece> m_favorites = new List<Piece>();
    private readonly List<Piece> m_recent = new List<Piece>();

    private void Awake()
    {
        if (m_searchField) m_searchField.onValueChanged.AddListener(UpdateSearch);
    }

    private void OnEnable()
    {
        UpdatePieceButtons();
    }

    private void SelectPieceList(int index, bool force)
    {
        if (index == m_currentPieceList && !force) return;
        m_currentPieceList = index;
        UpdatePieceButtons();
    }

    private void OnHoverPiece(BuildUiPieceButton button)
    {
    }

    /// <summary>Makes a piece the player's selection; it heads the Recent list.</summary>
    private void OnSelectPiece(Piece piece)
    {
        if (!Player.m_localPlayer) return;
        Player.m_localPlayer.SetSelectedPiece(piece);
        m_recent.Remove(piece);
        m_recent.Insert(0, piece);
        if (m_recent.Count > 10) m_recent.RemoveAt(10);
        UpdatePieceButtons();
    }

    internal void SelectPiece(Piece piece) => OnSelectPiece(piece);

    /// <summary>A tag shows its category's pieces on the Building list.</summary>
    internal void SelectTag(BuildUiTagButton tag)
    {
        m_category = tag.Category;
        m_currentPieceList = 0;
        UpdatePieceButtons();
    }

    private bool IsFavoritePiece(Piece piece) => m_favorites.Contains(piece);

    /// <summary>Adds or removes a favourite (at the index, or last); true when it is now a favourite.</summary>
    private bool ToggleFavorite(Piece piece, int index)
    {
        if (m_favorites.Remove(piece)) return false;
        m_favorites.Insert(index >= 0 && index < m_favorites.Count ? index : m_favorites.Count, piece);
        return true;
    }

    private void RemoveFromFavorites(Piece piece) => m_favorites.Remove(piece);

    private void UpdateSearch(string text)
    {
        m_search = text ?? "";
        UpdatePieceButtons();
    }

    /// <summary>
    /// Puts the current list's pieces matching the search on the buttons in order (spare buttons
    /// are hidden), the repair piece on the special button, and shows the tags of the categories
    /// the tool has, the chosen one toggled on.
    /// </summary>
    private void UpdatePieceButtons()
    {
        Player player = Player.m_localPlayer;
        PieceTable table = player ? player.GetBuildTool() : null;
        var tools = new List<Piece>();
        Piece repair = null;
        if (table)
        {
            foreach (GameObject prefab in table.m_pieces)
            {
                Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
                if (!piece) continue;
                if (piece.m_repairPiece) repair = piece;
                else tools.Add(piece);
            }
        }
        var present = new HashSet<Piece.PieceCategory>();
        foreach (Piece piece in tools) present.Add(piece.m_category);
        if (m_category != Piece.PieceCategory.All && !present.Contains(m_category)) m_category = Piece.PieceCategory.All;
        List<Piece> shown = m_currentPieceList switch
        {
            1 => tools.OrderBy(MainMaterial).ToList(),
            2 => m_recent.Where(tools.Contains).ToList(),
            3 => m_favorites.Where(tools.Contains).ToList(),
            _ => tools.Where(piece => m_category == Piece.PieceCategory.All || piece.m_category == m_category).ToList(),
        };
        if (m_search.Length > 0) shown.RemoveAll(piece => Localization.instance.Localize(piece.m_name).IndexOf(m_search, StringComparison.OrdinalIgnoreCase) < 0);
        for (int i = 0; i < m_pieceButtons.Count; i++)
        {
            Piece piece = i < shown.Count ? shown[i] : null;
            m_pieceButtons[i].SetPiece(piece, piece && player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        }
        if (m_specialPieceButton) m_specialPieceButton.SetPiece(repair, true);
        foreach (BuildUiTagButton tag in m_tagButtons)
        {
            bool all = tag == m_showAllTagsButton;
            tag.gameObject.SetActive(all || present.Contains(tag.Category));
            tag.SetToggled(m_currentPieceList == 0 && (all ? m_category == Piece.PieceCategory.All : m_category == tag.Category));
        }
    }

    /// <summary>The localized name of the first thing a piece is made of.</summary>
    private static string MainMaterial(Piece piece)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem) return Localization.instance.Localize(requirement.m_resItem.m_itemData.m_shared.m_name);
        }
        return "";
    }

    /// <summary>Gamepad navigation of the menu: the triggers step through the lists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void NavigationUpdate()
    {
        if (ZInput.GetButtonDown("JoyLTrigger")) SelectPieceList(Mathf.Max(0, m_currentPieceList - 1), false);
        if (ZInput.GetButtonDown("JoyRTrigger")) SelectPieceList(Mathf.Min(3, m_currentPieceList + 1), false);
    }

    /// <summary>The buttons follow what can be built as the inventory changes.</summary>
    private void Update()
    {
        NavigationUpdate();
        UpdatePieceButtons();
    }
}

/// <summary>The pause menu.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;

    public Transform m_root;
    private bool m_windowOpen;

    private void Awake()
    {
        instance = this;
        if (m_root) m_root.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_root && instance.m_root.gameObject.activeSelf;

    public void Show() => m_root.gameObject.SetActive(true);

    public void Hide() => m_root.gameObject.SetActive(false);

    /// <summary>Escape opens the menu when nothing else is open, and closes it again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_root || !ZInput.GetKeyDown(KeyCode.Escape)) return;
        if (m_root.gameObject.activeSelf) Hide();
        else if (!m_windowOpen) Show();
    }

    /// <summary>
    /// What is open as a frame ends: the next Escape closes that window and no more, whether the
    /// window updates before the menu or after it.
    /// </summary>
    private void LateUpdate() => m_windowOpen = InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible() || Minimap.IsOpen() || Console.IsVisible() || Chat.instance && Chat.instance.HasFocus();
}

/// <summary>A trader's window.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_rootPanel;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_rootPanel && instance.m_rootPanel.activeSelf;
}

/// <summary>The text entry dialog (naming a sign, a tame).</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_panel && instance.m_panel.activeSelf;
}

/// <summary>A modal question popup.</summary>
public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;

    public GameObject m_popupRoot;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_popupRoot && instance.m_popupRoot.activeSelf;
}

/// <summary>A text window with an input line that runs console commands.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string ArgsAll;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            int space = line.IndexOf(' ');
            ArgsAll = space > 0 ? line.Substring(space + 1) : "";
        }
    }

    /// <summary>A named console command; creating it registers it.</summary>
    public class ConsoleCommand
    {
        public string Command;
        private readonly ConsoleEvent m_action;

        /// <summary>
        /// Only the name and the action are kept; isCheat and the other flags are ignored, so a
        /// cheat command runs here without cheats being enabled, which the game's terminal requires
        /// before it runs one.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool onlyInDevBuild = false)
        {
            Command = command.ToLowerInvariant();
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    private static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;

    public GameObject m_chatWindow;
    public TMP_InputField m_input;
    public TMP_Text m_output;
    protected readonly List<string> m_chatBuffer = new List<string>();

    public List<string> GetOutput() => m_chatBuffer;

    /// <summary>Registers the game's own commands, once for every terminal.</summary>
    protected static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("env", "[env] override the weather", args =>
        {
            if (EnvMan.instance) EnvMan.instance.SetForceEnvironment(args.ArgsAll);
        }, true);
        new ConsoleCommand("tame", "Tames all nearby creatures", args =>
            Tameable.TameAllInArea(Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero, 20f), true);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 100) m_chatBuffer.RemoveAt(0);
        if (m_output) m_output.text = string.Join("\n", m_chatBuffer);
    }

    /// <summary>Runs a typed line: its first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return;
        AddString(text);
        string name = text.Split(' ')[0].ToLowerInvariant();
        if (commands.TryGetValue(name, out ConsoleCommand command)) command.RunAction(new ConsoleEventArgs(text, this));
        else AddString("Unknown command " + name);
    }

    private void updateCommandList()
    {
    }
}

/// <summary>The developer console, opened with F5.</summary>
public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
        InitTerminal();
        if (m_chatWindow) m_chatWindow.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_chatWindow && instance.m_chatWindow.activeSelf;

    /// <summary>An opened console takes the typing at once.</summary>
    public void SetVisible(bool visible)
    {
        if (m_chatWindow) m_chatWindow.SetActive(visible);
        if (visible && m_input) m_input.ActivateInputField();
    }

    /// <summary>F5 toggles the console; Enter runs the typed line, and the input stays ready for the next.</summary>
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F5)) SetVisible(!IsVisible());
        if (!IsVisible() || !m_input || !ZInput.GetKeyDown(KeyCode.Return)) return;
        TryRunCommand(m_input.text);
        m_input.text = "";
        m_input.ActivateInputField();
    }
}

/// <summary>The chat window.</summary>
public class Chat : Terminal
{
    public static Chat instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_chatWindow && m_chatWindow.activeInHierarchy && m_input && m_input.isFocused;
}

/// <summary>The mouse cursor's lock and visibility, kept on the engine's cursor.</summary>
public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    /// <summary>
    /// Show and Hide are empty in this stub and never touch Cursor.visible; only LockState reaches
    /// Unity, where a Locked cursor is hidden anyway.
    /// </summary>
    public static void Show() { }

    public static void Hide() { }
}

/// <summary>The camera following the player; the wheel zooms it, and it frees the cursor while a window is open.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_zoomSens = 1f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
        Player player = Player.m_localPlayer;
        if (!player) return;
        // The wheel moves the camera in and out while none of the game's own screens is in front.
        if (!InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() && !Minimap.IsOpen())
        {
            m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        }
        transform.position = player.transform.position + Vector3.up * 2f - player.transform.rotation * Vector3.forward * m_distance;
        transform.rotation = player.transform.rotation;
    }

    /// <summary>The cursor is locked in play and free while a window, the menu or the map is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = PlayerController.InputBlocked || InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible() || Menu.IsVisible() || Console.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible() || StoreGui.IsVisible() || Hud.InRadial();
        if (free)
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
        else
        {
            ZCursor.LockState = CursorLockMode.Locked;
            ZCursor.Hide();
        }
    }
}
