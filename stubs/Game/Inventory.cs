// Stand-in for the game's items and inventories: ItemDrop (ItemData, SharedData) and Inventory, a grid of items kept by cell.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A world item; its ItemData is what inventories hold. Aimed at, the Use key picks it up.</summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    /// <summary>A placed copy knows the item prefab it was made from, by its name, and takes the stack its world record holds (one another host dropped).</summary>
    private void Awake()
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab) m_itemData.m_dropPrefab = prefab;
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_itemData.m_stack = m_nview.GetZDO().GetInt(ZDOVars.s_stack, m_itemData.m_stack);
    }

    /// <summary>Writes the stack to the world record, so other hosts and a loaded world show the same amount.</summary>
    private void Save()
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack);
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public string GetHoverText() => GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";

    /// <summary>Moves what fits into the picker's inventory; the item leaves the world once all of it is taken.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        int stack = m_itemData.m_stack;
        bool all = character.GetInventory().AddItem(m_itemData);
        if (m_itemData.m_stack == stack && !all)
        {
            character.Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        character.Message(MessageHud.MessageType.TopLeft, "$msg_added " + m_itemData.m_shared.m_name, all ? stack : stack - m_itemData.m_stack, m_itemData.GetIcon());
        if (!all)
        {
            Save();
            return true;
        }
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    /// <summary>Spawns a stack of the prefab's item in the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (!item.m_dropPrefab) return null;
        GameObject instance = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = instance.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Customization,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Attach_Atgeir,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public Vector2Int m_trophyPos;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_equipDuration;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_maxAdrenaline;
            public string m_ammoType = "";
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public Vector2i m_gridPos = new Vector2i(0, 0);
        public bool m_equipped;
        public bool m_pickedUp;
        public GameObject m_dropPrefab;

        /// <summary>A copy sharing the item kind's SharedData, as every stack of one kind does.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max <= 0f ? 1f : Mathf.Clamp01(m_durability / max);
        }

        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;

        public float GetBaseBlockPower() => m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            damage.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, m_quality - 1));
            return damage;
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.Bow:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Torch:
                case ItemType.Tool:
                case ItemType.Attach_Atgeir:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Ammo:
                case ItemType.Utility:
                case ItemType.Trinket:
                    return true;
                default:
                    return IsWeapon();
            }
        }

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        /// <summary>The item's description, then a blank line, then one "$item_…: value" line per stat (damage as "$inventory_…"), then a set's effect.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel, int stackOverride = -1, bool comparing = false)
        {
            var text = new System.Text.StringBuilder();
            text.Append(item.m_shared.m_description);
            text.Append("\n\n");
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (item.m_shared.m_maxStackSize > 1) text.Append("$item_stack: " + stack + "/" + item.m_shared.m_maxStackSize + "\n");
            text.Append("$item_weight: " + item.GetWeight(stack).ToString("0.0") + "\n");
            if (item.m_shared.m_maxQuality > 1) text.Append("$item_quality: " + qualityLevel + "\n");
            // A recipe's item is shown as it will be made: at full durability for its quality.
            if (item.m_shared.m_useDurability) text.Append("$item_durability: " + (crafting ? Mathf.RoundToInt(item.GetMaxDurability(qualityLevel)).ToString() : Mathf.RoundToInt(item.GetDurabilityPercentage() * 100f) + "%") + "\n");
            if (item.m_shared.m_armor > 0f) text.Append("$item_armor: " + item.GetArmor() + "\n");
            if (item.m_shared.m_blockPower > 0f) text.Append("$item_blockpower: " + item.GetBaseBlockPower() + "\n");
            if (item.m_shared.m_food > 0f) text.Append("$item_food_health: " + item.m_shared.m_food + "\n");
            if (item.m_shared.m_foodStamina > 0f) text.Append("$item_food_stamina: " + item.m_shared.m_foodStamina + "\n");
            if (item.m_shared.m_foodEitr > 0f) text.Append("$item_food_eitr: " + item.m_shared.m_foodEitr + "\n");
            if (item.m_shared.m_foodBurnTime > 0f) text.Append("$item_food_duration: " + StatusEffect.GetTimeString(item.m_shared.m_foodBurnTime) + "\n");
            if (item.m_shared.m_value > 0) text.Append("$item_value: " + item.m_shared.m_value * stack + "\n");
            HitData.DamageTypes damage = item.m_shared.m_damages;
            damage.Add(item.m_shared.m_damagesPerLevel, Mathf.Max(0, qualityLevel - 1));
            foreach (var (token, amount) in new[] { ("damage", damage.m_damage), ("blunt", damage.m_blunt), ("slash", damage.m_slash), ("pierce", damage.m_pierce),
                ("chop", damage.m_chop), ("pickaxe", damage.m_pickaxe), ("fire", damage.m_fire), ("frost", damage.m_frost), ("lightning", damage.m_lightning),
                ("poison", damage.m_poison), ("spirit", damage.m_spirit) })
            {
                if (amount > 0f) text.Append("$inventory_" + token + ": " + amount + "\n");
            }
            if (!item.m_shared.m_teleportable) text.Append("$item_noteleport\n");
            // A set's effect follows in a paragraph of its own: the parts it takes, then what it does.
            if (item.m_shared.m_setStatusEffect && item.m_shared.m_setSize > 0)
                text.Append("\n$item_seteffect: " + item.m_shared.m_setSize + " $item_parts\n" + item.m_shared.m_setStatusEffect.GetTooltipString().TrimStart('\n') + "\n");
            return text.ToString().TrimEnd('\n');
        }
    }
}

/// <summary>A grid of items. Each item keeps its own cell in m_gridPos; cells outside the grid are refused unless a caller skips the check.</summary>
public class Inventory
{
    private readonly string m_name;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width;
    private int m_height;
    private float m_totalWeight;

    /// <summary>Called after every change to the items.</summary>
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public void SetHeight(int height)
    {
        m_height = height;
        Changed();
    }

    /// <summary>The live list of items.</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public float GetTotalWeight() => m_totalWeight;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool ContainsItemByName(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) return true;
        }
        return false;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        }
        return null;
    }

    private bool InGrid(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;

    /// <summary>The first empty cell, top row first or bottom row first; (-1, -1) when the grid is full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    /// <summary>Room left in the partial stacks of this kind.</summary>
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_stack < item.m_shared.m_maxStackSize && item.m_worldLevel == (int)worldLevel)
                space += item.m_shared.m_maxStackSize - item.m_stack;
        }
        return space;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>Whether two stacks of one kind merge: same name, stackable, same quality and world level.</summary>
    internal static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a.m_shared.m_name == b.m_shared.m_name && a.m_shared.m_maxStackSize > 1 && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    /// <summary>
    /// Fills partial stacks of the kind first, then one empty cell. The item object itself is
    /// placed when none of it merged, so callers keep its identity; false when it does not fit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (left == 0) break;
            if (stack == item || !Stacks(stack, item) || stack.m_stack >= stack.m_shared.m_maxStackSize) continue;
            int moved = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        if (left > 0)
        {
            Vector2i cell = FindEmptySlot(TopFirst(item));
            if (cell.x < 0)
            {
                item.m_stack = left;
                Changed();
                return false;
            }
            ItemDrop.ItemData placed = left == item.m_stack && !m_inventory.Contains(item) ? item : item.Clone();
            placed.m_stack = left;
            placed.m_gridPos = cell;
            m_inventory.Add(placed);
        }
        Changed();
        return true;
    }

    /// <summary>Adds the whole stack at a cell (merging with a matching stack there).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y);

    /// <summary>
    /// Adds an amount of the item at a cell: onto an empty cell (the item object itself when the
    /// whole stack goes), or onto a matching stack with room. Cells outside the grid are refused
    /// unless the caller skips the check.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck = false)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (!skipValidPositionCheck && !InGrid(x, y)) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (there == item || !Stacks(there, item)) return false;
            int room = there.m_shared.m_maxStackSize - there.m_stack;
            if (room < amount) return false;
            there.m_stack += amount;
            Changed();
            return true;
        }
        ItemDrop.ItemData placed = amount == item.m_stack && !m_inventory.Contains(item) ? item : item.Clone();
        placed.m_stack = amount;
        placed.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(placed);
        Changed();
        return true;
    }

    /// <summary>
    /// Creates an item of a known prefab. A position inside the grid and free is used as given;
    /// any other goes through FindEmptySlot and AddItem(item).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool worldLevelBased, bool loading)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (!prefab || !prefab.GetComponent<ItemDrop>()) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_worldLevel = worldLevelBased ? Game.m_worldLevel : 0;
        item.m_durability = item.GetMaxDurability(quality);
        if (position.x < 0 || position.y < 0 || position.x >= m_width || position.y >= m_height || GetItemAt(position.x, position.y) != null)
        {
            position = FindEmptySlot(TopFirst(item));
            item.m_gridPos = position;
            return AddItem(item) ? item : null;
        }
        item.m_gridPos = position;
        m_inventory.Add(item);
        Changed();
        return item;
    }

    /// <summary>Gear and weapons fill the grid from the top, everything else from the bottom.</summary>
    public static bool TopFirst(ItemDrop.ItemData item) => item.IsEquipable() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>Takes an amount of a kind from its stacks, smallest stacks first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        var matching = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality) && (!worldLevelBased || item.m_worldLevel >= Game.m_worldLevel))
                matching.Add(item);
        }
        matching.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in matching)
        {
            if (amount <= 0) break;
            int taken = Mathf.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
                count += item.m_stack;
        }
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel)) return true;
        }
        return false;
    }

    /// <summary>The first stack of a kind, by its shared name or by its prefab's name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            string itemName = isPrefabName ? (item.m_dropPrefab ? item.m_dropPrefab.name : null) : item.m_shared.m_name;
            if (itemName == name && (quality < 0 || item.m_quality == quality)) return item;
        }
        return null;
    }

    /// <summary>True when a build or craft's resources are not all really carried (a cheat).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ItemCheated(Piece.Requirement[] resources, int quality, bool matchWorldLevel)
    {
        foreach (Piece.Requirement requirement in resources)
        {
            if (!requirement.m_resItem) continue;
            int amount = requirement.GetAmount(quality);
            if (amount > 0 && CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, -1, matchWorldLevel) < amount) return true;
        }
        return false;
    }

    /// <summary>Moves an item from another inventory to the first place it fits here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!AddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return true;
    }

    /// <summary>
    /// Moves an amount of an item onto a cell: an empty cell or a matching stack with room, or a
    /// swap with another item of the same inventory. Every placement goes through
    /// AddItem(item, amount, x, y).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item) return true;
        if (fromInventory == this && there != null && !Stacks(there, item))
        {
            there.m_gridPos = item.m_gridPos;
            item.m_gridPos = new Vector2i(x, y);
            Changed();
            return true;
        }
        bool whole = amount == item.m_stack && there == null;
        if (fromInventory == this && whole)
        {
            Vector2i from = item.m_gridPos;
            m_inventory.Remove(item);
            if (AddItem(item, amount, x, y)) return true;
            item.m_gridPos = from;
            m_inventory.Add(item);
            Changed();
            return false;
        }
        if (!AddItem(item, amount, x, y)) return false;
        if (whole) fromInventory.RemoveItem(item);
        else fromInventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Moves everything that fits from another inventory, keeping each item's cell where it is free.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            Vector2i cell = item.m_gridPos;
            if (InGrid(cell.x, cell.y) && GetItemAt(cell.x, cell.y) == null && AddItem(item, item.m_stack, cell.x, cell.y))
                fromInventory.RemoveItem(item);
            else if (AddItem(item))
                fromInventory.RemoveItem(item);
        }
        Changed();
    }

    /// <summary>Takes over every item of a dead player's inventory into this grave, at the same size.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width;
        m_height = original.m_height;
        m_inventory.AddRange(original.m_inventory);
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    /// <summary>Recounts the weight and tells the listeners; the two flags are kept for callers that pass them.</summary>
    private void Changed(bool updateWeight = true, bool notify = true)
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    /// <summary>Reads what Save wrote; each item is created again through AddItem(name, …, position, …).</summary>
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var position = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var customData = new Dictionary<string, string>();
            int entries = pkg.ReadInt();
            for (int j = 0; j < entries; j++) customData[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            ItemDrop.ItemData item = AddItem(name, stack, quality, variant, crafterID, crafterName, position, pickedUp, false, true);
            if (item == null) continue;
            item.m_durability = durability;
            item.m_equipped = equipped;
            item.m_customData = customData;
            item.m_worldLevel = worldLevel;
        }
        Changed();
    }
}
