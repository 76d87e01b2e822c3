// Stand-in for the game's characters: Character, Humanoid, Player, PlayerController, Attack, HitData, skills, status effects, tames and creature AI.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Damage dealt in one hit and who dealt it.</summary>
public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone() => this;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || !ZNetScene.instance) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }
}

/// <summary>How a weapon attacks: its costs and its projectile.</summary>
[Serializable]
public class Attack
{
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public float m_drawStaminaDrain;
    public float m_drawEitrDrain;
    public float m_reloadStaminaDrain;
    public float m_reloadEitrDrain;
    public float m_reloadTime = 2f;
    public bool m_requiresReload;
    public float m_projectileVel = 10f;
    public float m_projectileAccuracy = 10f;
    private Character m_character;

    internal void SetCharacter(Character character) => m_character = character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() => m_attackStamina;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => weapon.m_shared.m_attack.m_attackEitr;

    public float GetDrawStaminaDrain() => m_drawStaminaDrain;

    public float GetDrawEitrDrain() => m_drawEitrDrain;

    /// <summary>The ammo a ranged weapon shoots: the equipped ammo of its kind, else the first such ammo carried.</summary>
    internal static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (weapon == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return null;
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && character.GetInventory().ContainsItem(ammo) && ammo.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return ammo;
        foreach (ItemDrop.ItemData item in character.GetInventory().GetAllItems())
        {
            if ((item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                && item.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return item;
        }
        return null;
    }
}

/// <summary>Any living thing: health in its world record, damage, death, messages.</summary>
public class Character : MonoBehaviour, Hoverable
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 7f;
    public float m_radius = 0.5f;
    public GameObject m_visual;
    public SEMan m_seman;
    protected ZNetView m_nview;
    protected Vector3 m_moveDir;
    protected Vector3 m_velocity;
    private HitData m_lastHit;
    private bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        s_characters.Add(this);
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, GetMaxHealth());
            m_nview.GetZDO().Set(ZDOVars.s_maxHealth, GetMaxHealth());
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public SEMan GetSEMan() => m_seman;

    public GameObject GetVisual() => m_visual ? m_visual : gameObject;

    public float GetRadius() => m_radius;

    public Vector3 GetVelocity() => m_velocity;

    public bool IsDead() => m_dead || m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead);

    public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public virtual float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;

    public virtual float GetMaxHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;

    public virtual void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_health = health;
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public void Heal(float hp) => SetHealth(GetHealth() + hp);

    public virtual float GetStamina() => 0f;
    public virtual float GetMaxStamina() => 0f;
    public virtual float GetEitr() => 0f;
    public virtual float GetMaxEitr() => 0f;
    public virtual float GetBodyArmor() => 0f;
    public virtual void UseStamina(float stamina) { }
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public bool InInterior() => InInterior(transform.position);

    /// <summary>Interiors are placed far above the ground.</summary>
    public static bool InInterior(Vector3 position) => position.y > 3000f;

    public virtual string GetHoverName() => m_name;

    /// <summary>A tame's hover text is its Tameable's.</summary>
    public virtual string GetHoverText()
    {
        Tameable tame = GetComponent<Tameable>();
        return tame ? tame.GetHoverText() : GetHoverName();
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    /// <summary>Damage from anything: taken by whoever owns the character.</summary>
    public void Damage(HitData hit)
    {
        // Unlike the game's Character, which sends the hit to the owner over the network, this
        // stub runs the handler directly on this host.
        if (m_nview && m_nview.IsValid()) RPC_Damage(ZNet.GetUID(), hit);
    }

    /// <summary>Armour reduces the damage; health drops; at zero the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        m_lastHit = hit;
        // Poison is not dealt at once: it poisons the character, which then takes it over time.
        float poison = hit.m_damage.m_poison;
        hit.m_damage.m_poison = 0f;
        if (poison > 0f && m_seman.AddStatusEffect("Poison".GetStableHashCode(), true) is SE_Poison poisoned) poisoned.AddDamage(poison);
        // This stub takes half the body armour off the total damage, unlike the game, which
        // removes the full armour while it is under half the damage and shrinks the damage by a
        // curve above that.
        float damage = Mathf.Max(0f, hit.GetTotalDamage() - GetBodyArmor() * 0.5f);
        SetHealth(GetHealth() - damage);
        OnDamaged(hit, damage);
        if (GetHealth() <= 0f) Die();
    }

    protected virtual void OnDamaged(HitData hit, float damage)
    {
    }

    private void Die()
    {
        m_dead = true;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        OnDeath();
    }

    protected virtual void OnDeath()
    {
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    /// <summary>Brings a dead character back (a player after respawn).</summary>
    protected void Revive()
    {
        m_dead = false;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, false);
        SetHealth(GetMaxHealth());
    }
}

/// <summary>A character with an inventory and gear: equipping, using items and attacking.</summary>
public class Humanoid : Character
{
    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;
    public ItemDrop.ItemData m_unarmedWeapon;
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    private HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    private ItemDrop.ItemData GetRightItem() => m_rightItem;

    /// <summary>The weapon in hand, or the bare hands.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var items = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null && !items.Contains(item)) items.Add(item);
        }
        return items;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && GetEquippedItems().Contains(item);

    /// <summary>How many worn items belong to a set.</summary>
    private int GetSetCount(string setName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in GetEquippedItems())
        {
            if (item.m_shared.m_setName == setName) count++;
        }
        return count;
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
        {
            if (item != null) armor += item.GetArmor();
        }
        return armor;
    }

    /// <summary>Puts an item in its gear slot, replacing what was there; false when it cannot be worn.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: Replace(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Replace(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Replace(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Replace(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: Replace(ref m_utilityItem, item); break;
            case ItemDrop.ItemData.ItemType.Trinket: Replace(ref m_trinketItem, item); break;
            case ItemDrop.ItemData.ItemType.Ammo: Replace(ref m_ammoItem, item); break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && IsTwoHanded(m_rightItem)) Replace(ref m_rightItem, null);
                Replace(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Torch:
                Replace(ref m_rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Replace(ref m_rightItem, null);
                Replace(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                Replace(ref m_leftItem, null);
                Replace(ref m_rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_leftItem != null && IsTwoHanded(m_leftItem)) Replace(ref m_leftItem, null);
                Replace(ref m_rightItem, item);
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupVisEquipment();
        if (triggerEquipEffects) UpdateEquipmentStatusEffects();
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Attach_Atgeir;
    }

    private static void Replace(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
        if (triggerEquipEffects) UpdateEquipmentStatusEffects();
    }

    /// <summary>Tells the visible gear what is worn on the head.</summary>
    private void SetupVisEquipment()
    {
        if (TryGetComponent(out VisEquipment visEquipment)) visEquipment.SetHelmetItem(m_helmetItem != null && m_helmetItem.m_dropPrefab ? m_helmetItem.m_dropPrefab.name : "");
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in GetEquippedItems()) UnequipItem(item, false);
        UpdateEquipmentStatusEffects();
    }

    /// <summary>Equips an unworn item or takes off a worn one.</summary>
    protected virtual void ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    /// <summary>Uses an item from an inventory (null: this character's own): food is eaten, gear worn or taken off.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        // Used from the hotbar, an item goes first to what the player aims at (a saddle onto a tame).
        GameObject hover = !fromInventoryGui && this is Player player ? player.GetHoverObject() : null;
        Interactable target = hover ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (ConsumeItem(inventory, item)) inventory.RemoveOneItem(item);
            return;
        }
        if (inventory == m_inventory && item.IsEquipable()) ToggleEquipped(item);
    }

    /// <summary>Applies a consumable; true when it was used up.</summary>
    protected virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (!item.m_shared.m_consumeStatusEffect) return false;
        m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        return true;
    }

    /// <summary>Keeps the set of effects worn gear gives (and full sets) active, and only those.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentStatusEffects()
    {
        var set = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in GetEquippedItems())
        {
            if (item.m_shared.m_equipStatusEffect) set.Add(item.m_shared.m_equipStatusEffect);
            if (item.m_shared.m_setStatusEffect && item.m_shared.m_setSize > 0 && GetSetCount(item.m_shared.m_setName) >= item.m_shared.m_setSize)
                set.Add(item.m_shared.m_setStatusEffect);
        }
        foreach (StatusEffect effect in m_equipmentStatusEffects)
        {
            if (!set.Contains(effect)) m_seman.RemoveStatusEffect(effect.NameHash(), true);
        }
        foreach (StatusEffect effect in set)
        {
            if (!m_equipmentStatusEffects.Contains(effect)) m_seman.AddStatusEffect(effect);
        }
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.UnionWith(set);
    }

    /// <summary>Unequips and drops items lying outside the inventory's grid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            Vector2i pos = item.m_gridPos;
            if (pos.x >= 0 && pos.y >= 0 && pos.x < m_inventory.GetWidth() && pos.y < m_inventory.GetHeight()) continue;
            UnequipItem(item, false);
            m_inventory.RemoveItem(item);
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        }
        UpdateEquipmentStatusEffects();
    }

    /// <summary>Swings the weapon in hand at a target: costs stamina and eitr, deals the weapon's damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || IsDead()) return false;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        attack.SetCharacter(this);
        float stamina = attack.GetAttackStamina();
        float eitr = Attack.GetAttackEitr(this, weapon);
        // A weapon that shoots ammo (a bow's arrows) uses up one per attack, and without any does not attack.
        ItemDrop.ItemData ammo = Attack.FindAmmo(this, weapon);
        if (!HaveStamina(stamina) || !HaveEitr(eitr) || ammo == null && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return false;
        UseStamina(stamina);
        UseEitr(eitr);
        if (ammo != null) m_inventory.RemoveItem(ammo, 1);
        // Each swing wears the weapon.
        if (weapon.m_shared.m_useDurability) weapon.m_durability = Mathf.Max(0f, weapon.m_durability - weapon.m_shared.m_useDurabilityDrain);
        if (target && !target.IsDead())
        {
            // Unlike the game's attack, which plays out with animation and hits through its own
            // collision checks or projectiles, this stub damages the given target at once with the
            // weapon's damage.
            var hit = new HitData { m_damage = weapon.GetDamage() };
            hit.SetAttacker(this);
            target.Damage(hit);
        }
        RaiseSkill(weapon.m_shared.m_skillType, 1f);
        return true;
    }
}

/// <summary>Anything a player can ride or steer.</summary>
public interface IDoodadController
{
}

/// <summary>What a player is standing in.</summary>
public class BiomeData
{
    public Heightmap.Biome m_biome;

    public BiomeData(Heightmap.Biome biome)
    {
        m_biome = biome;
    }

    public string GetName(bool localized) => localized && Localization.instance != null ? Localization.instance.Localize("$biome_" + m_biome.ToString().ToLowerInvariant()) : m_biome.ToString();
}

/// <summary>
/// The player: stamina, eitr, foods, guardian power, building and crafting costs, death with a
/// grave, and the player's own input each frame.
/// </summary>
public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        /// <summary>A food can be eaten again once less than half its time is left.</summary>
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    private class EquipQueueEntry
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_duration;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_eitrRegen = 2f;
    public float m_runStaminaDrain = 10f;
    public float m_equipDuration;
    public GameObject m_tombstone;
    public EffectList m_spawnEffects = new EffectList();
    public EffectList m_skillLevelupEffects = new EffectList();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxInteractDistance = 5f;
    /// <summary>What the crosshair aims at (set by whoever moves the camera); it is the hover object while within reach.</summary>
    public GameObject m_lookTarget;
    public PieceTable m_buildPieces;
    public Vector3 m_hairColor = Vector3.one;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    private Skills m_skills;
    private long m_playerID;
    private string m_playerName = "";
    private float m_stamina = 50f;
    private float m_maxStamina = 50f;
    private float m_staminaRegenTimer;
    private float m_eitr;
    private float m_maxEitr;
    private float m_adrenaline;
    private bool m_pvp;
    private readonly List<Food> m_foods = new List<Food>();
    private readonly List<EquipQueueEntry> m_equipQueue = new List<EquipQueueEntry>();
    private StatusEffect m_guardianSE;
    private string m_guardianPower = "";
    private float m_guardianPowerCooldown;
    private Piece m_selectedPiece;
    private CraftingStation m_currentStation;
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_trophies = new HashSet<string>();
    private readonly Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();
    private IDoodadController m_doodadController;
    private Vector2 m_lookYawPitch;
    private bool m_run;
    private bool m_jump;
    private bool m_crouch;
    private bool m_attack;
    private bool m_noPlacementCost;
    private string m_emote = "";
    private float m_bowDraw;
    private bool m_weaponLoaded;
    private bool m_reloading;
    private float m_reloadTimer;
    private float m_comfortLevel;
    private GameObject m_hovering;
    private float m_foodRegenTimer;
    private static readonly List<Piece> s_comfortPieces = new List<Piece>();

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
        if (!m_skills) m_skills = gameObject.AddComponent<Skills>();
        s_players.Add(this);
        m_stamina = m_maxStamina = m_baseStamina;
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    /// <summary>Whatever the player has carried becomes known, and may teach recipes.</summary>
    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) AddKnownItem(item);
        UpdateKnownRecipesList();
    }

    /// <summary>A recipe is learned once any of each of its materials is at hand.</summary>
    private void UpdateKnownRecipesList()
    {
        if (!ObjectDB.instance) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe && recipe.m_enabled && recipe.m_item && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)
                && HaveRequirements(recipe, true, 0)) AddKnownRecipe(recipe);
        }
    }

    /// <summary>A newly learned recipe is announced with the unlock card.</summary>
    private void AddKnownRecipe(Recipe recipe)
    {
        ItemDrop.ItemData item = recipe.m_item.m_itemData;
        if (!m_knownRecipes.Add(item.m_shared.m_name)) return;
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.QueueUnlockMsg(item.GetIcon(), "$msg_newrecipe", item.m_shared.m_name);
    }

    /// <summary>Entering a biome never seen before shows its banner.</summary>
    private void UpdateBiome()
    {
        Heightmap.Biome biome = WorldGenerator.GetBiome(transform.position);
        if (biome == m_currentBiome) return;
        m_currentBiome = biome;
        if (m_knownBiome.Add(biome) && MessageHud.instance) MessageHud.instance.ShowBiomeFoundMsg("$biome_" + biome.ToString().ToLowerInvariant(), true);
    }

    /// <summary>
    /// Rain soaks a player who is not under a roof; a burning fire close by warms (the campfire
    /// comfort source); the comfort of the pieces around is one, plus theirs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEnvStatusEffects()
    {
        // Only wet and campfire warmth are applied in this stub; the game also gives rested,
        // resting, cold and freezing effects here.
        if (EnvMan.instance && EnvMan.instance.IsWet() && !InShelter()) m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
        s_comfortPieces.Clear();
        Piece.GetAllComfortPiecesInRadius(transform.position, 10f, s_comfortPieces);
        int comfort = 1;
        bool warm = false;
        foreach (Piece piece in s_comfortPieces)
        {
            // Unlike the game, which counts only the best piece of each comfort group, this stub
            // adds the comfort of every piece in range.
            comfort += piece.m_comfort;
            Fireplace fire = piece.GetComponent<Fireplace>();
            warm |= fire && fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) <= 3f;
        }
        m_comfortLevel = comfort;
        if (warm == m_seman.HaveStatusEffect(SEMan.s_statusEffectCampFire)) return;
        if (warm) m_seman.AddStatusEffect(SEMan.s_statusEffectCampFire);
        else m_seman.RemoveStatusEffect(SEMan.s_statusEffectCampFire, true);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Makes this the player that the local input, HUD and windows follow.</summary>
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID) => s_players.Find(player => player.GetPlayerID() == playerID);

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
        }
    }

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;

    public string GetPlayerName() => m_playerName;

    /// <summary>Player-versus-player, which the inventory's toggle switches; it starts off.</summary>
    public void SetPVP(bool enabled) => m_pvp = enabled;

    public bool IsPVPEnabled() => m_pvp;

    public override string GetHoverName() => m_playerName;

    public Skills GetSkills() => m_skills;

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public float GetMaxCarryWeight() => m_maxCarryWeight;

    public bool NoCostCheat() => m_noPlacementCost;

    public Vector3 GetHairColor() => m_hairColor;

    public void SetHair(string hair)
    {
        if (TryGetComponent(out VisEquipment visEquipment)) visEquipment.SetHairItem(hair);
    }

    public void SetBeard(string beard)
    {
        if (TryGetComponent(out VisEquipment visEquipment)) visEquipment.SetBeardItem(beard);
    }

    public BiomeData GetCurrentBiomeData() => new BiomeData(m_currentBiome);

    public IDoodadController GetDoodadController() => m_doodadController;

    public void AttachToDoodad(IDoodadController controller) => m_doodadController = controller;

    public bool IsAttached() => m_doodadController != null;

    public bool IsRiding() => m_doodadController is Sadle;

    /// <summary>
    /// These three are fixed at false in this stub; in the game they report the intro, a teleport
    /// under way and a dodge roll.
    /// </summary>
    public bool InIntro() => false;

    public bool IsTeleporting() => false;

    public bool InAttack() => m_attack;

    public bool InDodge() => false;

    public bool InShelter() => m_seman.HaveStatusEffect(SEMan.s_statusEffectShelter);

    public GameObject GetHoverObject() => m_hovering;

    public PieceTable GetBuildTool() => m_buildPieces;

    /// <summary>The piece chosen in the build menu; until one is chosen, the tool's first.</summary>
    public Piece GetSelectedPiece() => m_selectedPiece ? m_selectedPiece : m_buildPieces && m_buildPieces.m_pieces.Count > 0 ? m_buildPieces.m_pieces[0].GetComponent<Piece>() : null;

    public void SetSelectedPiece(Piece piece) => m_selectedPiece = piece;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        m_knownMaterial.Add(item.m_shared.m_name);
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy && item.m_dropPrefab) m_trophies.Add(item.m_dropPrefab.name);
    }

    public List<string> GetTrophies() => new List<string>(m_trophies);

    public void AddKnownText(string label, string text) => m_knownTexts[label] = text;

    public List<KeyValuePair<string, string>> GetKnownTexts() => new List<KeyValuePair<string, string>>(m_knownTexts);

    public void StartEmote(string emote, bool oneshot = true) => m_emote = emote;

    public string GetEmote() => m_emote;

    public int GetComfortLevel() => (int)m_comfortLevel;

    /// <summary>Mouse movement turns the player's view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYawPitch += mouseLook;
        transform.rotation = Quaternion.Euler(0f, m_lookYawPitch.x, 0f);
    }

    /// <summary>Movement and action input from the player controller.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool jump, bool crouch, bool run)
    {
        m_moveDir = movedir;
        m_attack = attack;
        m_jump |= jump;
        m_crouch = crouch;
        m_run = run;
    }

    private void SetCrouch(bool crouch) => m_crouch = crouch;

    // Stamina, eitr and adrenaline

    public override float GetStamina() => m_stamina;
    public override float GetMaxStamina() => m_maxStamina;
    public float GetStaminaPercentage() => m_maxStamina <= 0f ? 0f : m_stamina / m_maxStamina;
    public override float GetEitr() => m_eitr;
    public override float GetMaxEitr() => m_maxEitr;
    public float GetAdrenaline() => m_adrenaline;
    /// <summary>Adrenaline is held by the worn trinket; without one there is none.</summary>
    public float GetMaxAdrenaline() => m_trinketItem != null ? m_trinketItem.m_shared.m_maxAdrenaline : 0f;

    public void AddAdrenaline(float amount) => m_adrenaline = Mathf.Clamp(m_adrenaline + amount, 0f, GetMaxAdrenaline());

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    /// <summary>Enough stamina for an action; the local player's bar flashes when it is not.</summary>
    public override bool HaveStamina(float amount = 0f)
    {
        if (m_stamina >= amount && (amount > 0f || m_stamina > 0f)) return true;
        if (this == m_localPlayer && Hud.instance) Hud.instance.StaminaBarEmptyFlash();
        return false;
    }

    public override void UseEitr(float eitr)
    {
        if (eitr > 0f) m_eitr = Mathf.Max(0f, m_eitr - eitr);
    }

    public override bool HaveEitr(float amount = 0f) => amount <= 0f || m_eitr >= amount;

    // Foods

    public List<Food> GetFoods() => m_foods;

    /// <summary>Food is eaten when there is a free food slot and it is not already being digested (or can be eaten again).</summary>
    protected override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f) return base.ConsumeItem(inventory, item);
        Food same = m_foods.Find(food => food.m_name == item.m_shared.m_name);
        if (same != null)
        {
            if (!same.CanEatAgain()) return false;
            same.m_time = item.m_shared.m_foodBurnTime;
        }
        else
        {
            if (m_foods.Count >= 3) return false;
            m_foods.Add(new Food { m_name = item.m_shared.m_name, m_item = item.Clone(), m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr });
        }
        if (item.m_shared.m_consumeStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        UpdateFoodStats();
        Message(MessageHud.MessageType.Center, "$msg_ate " + item.m_shared.m_name);
        return true;
    }

    /// <summary>Maximum health, stamina and eitr follow what is being digested.</summary>
    private void UpdateFoodStats()
    {
        float health = m_baseHP;
        float stamina = m_baseStamina;
        float eitr = 0f;
        foreach (Food food in m_foods)
        {
            health += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
        SetMaxHealth(health);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    public override float GetMaxHealth()
    {
        if (m_nview && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_baseHP);
        float health = m_baseHP;
        foreach (Food food in m_foods) health += food.m_health;
        return health;
    }

    // Equipping through the equip queue

    /// <summary>Gear with an equip time (the player's or the item's own) is queued; the rest is worn at once.</summary>
    protected override void ToggleEquipped(ItemDrop.ItemData item)
    {
        float duration = Mathf.Max(m_equipDuration, item.m_shared.m_equipDuration);
        if (duration <= 0f || IsItemEquiped(item))
        {
            base.ToggleEquipped(item);
            return;
        }
        if (IsEquipActionQueued(item))
        {
            RemoveEquipAction(item);
            return;
        }
        m_equipQueue.Add(new EquipQueueEntry { m_item = item, m_duration = duration });
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => item != null && m_equipQueue.Exists(entry => entry.m_item == item);

    public void RemoveEquipAction(ItemDrop.ItemData item) => m_equipQueue.RemoveAll(entry => entry.m_item == item);

    private void UpdateEquipQueue(float dt)
    {
        if (m_equipQueue.Count == 0) return;
        EquipQueueEntry entry = m_equipQueue[0];
        entry.m_time += dt;
        if (entry.m_time < entry.m_duration) return;
        m_equipQueue.RemoveAt(0);
        if (m_inventory.ContainsItem(entry.m_item)) EquipItem(entry.m_item);
    }

    // Hotbar and input

    /// <summary>Uses the item in hotbar slot 1..8 (the first grid row).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    /// <summary>Whether the player's own actions take input now: no menu, console, chat or text entry in front.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        bool blocked = PlayerController.InputBlocked || Chat.instance && Chat.instance.HasFocus() || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
            || StoreGui.IsVisible() || InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible() || Minimap.IsOpen();
        return !blocked;
    }

    /// <summary>The player's own frame: actions from input, movement, the equip queue, stamina, foods and effects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float dt = Time.deltaTime;
        if (this == m_localPlayer && !IsDead())
        {
            UpdateHover();
            if (TakeInput()) UpdateActionInput();
            UpdateMovement(dt);
            UpdateBiome();
            UpdateEnvStatusEffects();
        }
        UpdateEquipQueue(dt);
        UpdateStats(dt);
        m_seman.Update(dt);
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
    }

    /// <summary>The looked-at object counts as hovered only within interaction reach.</summary>
    private void UpdateHover()
    {
        m_hovering = m_lookTarget && Vector3.Distance(m_lookTarget.transform.position, transform.position) <= m_maxInteractDistance ? m_lookTarget : null;
    }

    private void UpdateActionInput()
    {
        for (int i = 1; i <= 8; i++)
        {
            if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
        }
        if (ZInput.GetButtonDown("Use") && m_hovering) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
        else if (ZInput.GetButton("Use") && m_hovering) Interact(m_hovering, true, false);
        if (ZInput.GetButtonDown("GP")) StartGuardianPower();
        if (ZInput.GetButtonDown("Hide"))
        {
            ItemDrop.ItemData weapon = GetCurrentWeapon();
            if (weapon != null && weapon != m_unarmedWeapon) UnequipItem(weapon);
        }
        ItemDrop.ItemData held = GetCurrentWeapon();
        if (held != null && held.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
        {
            // A bow draws while the attack button is held and shoots when it is let go.
            if (ZInput.GetButton("Attack")) UpdateAttackBowDraw(held, Time.deltaTime);
            else if (m_bowDraw > 0f)
            {
                StartAttack(m_hovering ? m_hovering.GetComponent<Character>() : null, false);
                m_bowDraw = 0f;
            }
        }
        else if (m_attack)
        {
            // A crossbow is loaded by the first press and shot by the next.
            if (held != null && held.m_shared.m_attack.m_requiresReload && !m_weaponLoaded) QueueReloadAction();
            else if (StartAttack(m_hovering ? m_hovering.GetComponent<Character>() : null, false) && held != null && held.m_shared.m_attack.m_requiresReload) m_weaponLoaded = false;
        }
        m_attack = false;
        if (held != null) UpdateWeaponLoading(held, Time.deltaTime);
    }

    /// <summary>Uses what the player aims at: the Use key on an interactable, holding it repeats.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    private void UpdateMovement(float dt)
    {
        if (m_doodadController is ShipControlls helm)
        {
            // At the helm the movement keys steer the ship, and the player rides at the helm.
            helm.ApplyControlls(m_moveDir);
            transform.position = helm.transform.position;
            return;
        }
        Vector3 move = m_moveDir;
        bool running = CheckRun(move, dt);
        float speed = running ? m_runSpeed : m_walkSpeed;
        // This stub moves the transform directly, with no rigidbody, gravity or collision, unlike
        // the game's characters, which move through physics; a jump here only costs stamina.
        m_velocity = transform.rotation * move * speed;
        transform.position += m_velocity * dt;
        if (m_jump)
        {
            m_jump = false;
            OnJump();
        }
    }

    /// <summary>Running needs the run input, movement and stamina; it drains stamina by the second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!m_run || moveDir.magnitude < 0.1f || m_crouch) return false;
        float drain = m_runStaminaDrain * dt;
        if (!HaveStamina(drain)) return false;
        UseStamina(drain);
        return true;
    }

    /// <summary>A jump costs its stamina, less with the jump skill; without the stamina there is no jump.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnJump()
    {
        if (!HaveStamina(m_jumpStaminaUsage)) return false;
        float skill = m_skills.GetSkillFactor(Skills.SkillType.Jump);
        float cost = m_jumpStaminaUsage - m_jumpStaminaUsage * skill * 0.25f;
        UseStamina(cost);
        RaiseSkill(Skills.SkillType.Jump, 1f);
        if (this == m_localPlayer && Game.instance) Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.Jumps);
        return true;
    }

    /// <summary>Holding a bow draw drains stamina and eitr by the second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        float stamina = weapon.m_shared.m_attack.GetDrawStaminaDrain() * dt;
        float eitr = weapon.m_shared.m_attack.GetDrawEitrDrain() * dt;
        if (!HaveStamina(stamina) || !HaveEitr(eitr)) return;
        UseStamina(stamina);
        UseEitr(eitr);
        m_bowDraw += dt;
    }

    /// <summary>Loading a crossbow drains stamina by the second over its reload time; then it is loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (!m_reloading) return;
        UseStamina(weapon.m_shared.m_attack.m_reloadStaminaDrain * dt);
        m_reloadTimer += dt;
        if (m_reloadTimer < weapon.m_shared.m_attack.m_reloadTime) return;
        m_reloading = false;
        m_weaponLoaded = true;
    }

    /// <summary>Starts a reload: it needs the reload's stamina at hand and pays its eitr up front.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool QueueReloadAction()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || m_weaponLoaded || m_reloading) return false;
        Attack attack = weapon.m_shared.m_attack;
        float eitr = attack.m_reloadEitrDrain;
        if (!HaveStamina(attack.m_reloadStaminaDrain) || !HaveEitr(eitr)) return false;
        UseEitr(eitr);
        m_reloading = true;
        m_reloadTimer = 0f;
        return true;
    }

    private void UpdateStats(float dt)
    {
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else if (m_stamina < m_maxStamina) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt * Game.m_staminaRate);
        if (m_eitr < m_maxEitr) m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * dt);
        // Adrenaline ebbs away once the fight is over, half a point a second.
        if (m_adrenaline > 0f) m_adrenaline = Mathf.Max(0f, m_adrenaline - dt * 0.5f);
        bool changed = false;
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt * Game.m_foodRate;
            if (m_foods[i].m_time > 0f) continue;
            m_foods.RemoveAt(i);
            changed = true;
        }
        if (changed) UpdateFoodStats();
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        if (m_foods.Count == 0 || GetHealth() >= GetMaxHealth()) return;
        float regen = 0f;
        foreach (Food food in m_foods) regen += food.m_item.m_shared.m_foodRegen;
        float multiplier = 1f;
        m_seman.ModifyHealthRegen(ref multiplier);
        Heal(regen * multiplier);
    }

    // Guardian power

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name;
        m_guardianSE = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;
    }

    public string GetGuardianPowerName() => m_guardianPower;

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    /// <summary>The power key: uses the power when it is off cooldown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (!m_guardianSE || m_guardianPowerCooldown > 0f) return false;
        ActivateGuardianPower();
        return true;
    }

    /// <summary>Puts the power's effect on and starts its cooldown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (!m_guardianSE || m_guardianPowerCooldown > 0f) return false;
        m_seman.AddStatusEffect(m_guardianSE.NameHash(), true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    // Building and crafting costs

    /// <summary>Whether the player carries a recipe's requirements (discover: any one of them suffices to know it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (!requirement.m_resItem) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (requirement.m_amount > 0 && !m_knownMaterial.Contains(name) && m_inventory.CountItems(name) == 0) return false;
                continue;
            }
            int need = requirement.GetAmount(qualityLevel) * amount;
            int have = m_inventory.CountItems(name);
            if (piece.m_requireOnlyOneIngredient)
            {
                if (have >= need) return true;
                continue;
            }
            if (have < need) return false;
        }
        return !piece.m_requireOnlyOneIngredient || discover;
    }

    /// <summary>For a one-of-many recipe, the first requirement carried in full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (!requirement.m_resItem) continue;
            int need = requirement.GetAmount(qualityLevel) * craftMultiplier;
            ItemDrop.ItemData item = inventory.GetItem(requirement.m_resItem.m_itemData.m_shared.m_name);
            if (item == null || inventory.CountItems(item.m_shared.m_name) < need) continue;
            amount = need;
            extraAmount = 0;
            return item;
        }
        amount = 0;
        extraAmount = 0;
        return null;
    }

    /// <summary>Whether a piece can be built: it is known, its station is near, its resources are carried.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation && mode != RequirementMode.IsKnown && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return false;
        if (mode == RequirementMode.IsKnown || m_noPlacementCost) return true;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (!requirement.m_resItem || requirement.m_amount <= 0) continue;
            int have = m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have == 0 : have < requirement.m_amount) return false;
        }
        return true;
    }

    /// <summary>Whether a recipe can be crafted here and now, amount times.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && recipe.m_craftingStation && !m_noPlacementCost)
        {
            CraftingStation station = m_currentStation;
            if (!station || station.m_name != recipe.m_craftingStation.m_name || station.GetLevel() < recipe.m_minStationLevel) return false;
        }
        return m_noPlacementCost && !discover || HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    /// <summary>Places the selected piece (a copy of the given one) in front of the player and pays for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (!piece || !HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        Vector3 position = transform.position + transform.rotation * Vector3.forward * 2f;
        // Unlike the game, which places the piece at its placement ghost under the crosshair after
        // placement checks, this stub puts it two metres in front of the player, turned the
        // player's way.
        GameObject placed = UnityEngine.Object.Instantiate(piece.gameObject, position, transform.rotation);
        Piece built = placed.GetComponent<Piece>();
        if (built) built.SetCreator(GetPlayerID());
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        if (this == m_localPlayer && Game.instance)
        {
            Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.Builds);
            Game.instance.GetPlayerProfile().IncrementStat(stats => stats.m_piecesPlacedStats, piece.gameObject.name);
        }
        return true;
    }

    /// <summary>Takes the requirements of a build or craft from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (!requirement.m_resItem) continue;
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // Being noticed

    /// <summary>A creature noticed the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTargeted(bool sensed, bool alerted)
    {
        if (m_nview && m_nview.IsValid()) RPC_OnTargeted(ZNet.GetUID(), sensed, alerted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OnTargeted(long sender, bool sensed, bool alerted)
    {
        if (alerted && GetMaxAdrenaline() > 0f) AddAdrenaline(1f);
    }

    // Messages and death

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    protected override void OnDamaged(HitData hit, float damage)
    {
        if (damage > 0f && GetMaxAdrenaline() > 0f) AddAdrenaline(damage * 0.1f);
    }

    /// <summary>Death: skills drop, the inventory goes into a grave, the player is told.</summary>
    protected override void OnDeath()
    {
        m_skills.OnDeath();
        if (this == m_localPlayer && Game.instance) Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.Deaths);
        CreateTombStone();
        m_foods.Clear();
        UpdateFoodStats();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    /// <summary>Leaves a grave with everything carried, owned by this player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone()
    {
        if (!m_tombstone || m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        GameObject grave = UnityEngine.Object.Instantiate(m_tombstone, transform.position, transform.rotation);
        grave.GetComponent<Container>().GetInventory().MoveInventoryToGrave(m_inventory);
        grave.GetComponent<TombStone>().Setup(m_playerName, GetPlayerID());
    }

    /// <summary>Back to life at full health where the player stands.</summary>
    public void Respawn()
    {
        Revive();
        m_stamina = m_maxStamina;
    }
}

/// <summary>Reads the local player's movement input and hands it to the player.</summary>
public class PlayerController : MonoBehaviour
{
    /// <summary>Set while a mod's own window holds the game's input back (movement, actions, camera).</summary>
    public static bool InputBlocked;

    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    /// <summary>Whether movement input reaches the player: not while input is held back, typing, in a menu or in the console.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return !InputBlocked && !(Chat.instance && Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible();
    }

    private void Update()
    {
        if (!m_character || m_character != Player.m_localPlayer) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        m_character.SetControls(move.normalized, ZInput.GetButtonDown("Attack"), ZInput.GetButtonDown("Jump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"));
        Vector2 look = ZInput.GetMouseDelta() + new Vector2(ZInput.GetJoyRightStickX(), ZInput.GetJoyRightStickY());
        if (look != Vector2.zero) m_character.SetMouseLook(look);
    }
}

/// <summary>A character's skills: levels raised by use, lowered on death.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Ride = 110,
        All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        /// <summary>Adds experience; true when the level went up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float next = GetNextLevelRequirement();
            if (m_accumulator < next) return false;
            m_level = Mathf.Min(100f, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }

        private float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;

        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public float m_DeathLowerFactor = 0.05f;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    private void Awake()
    {
        m_player = GetComponent<Player>();
    }

    private Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill skill)) return skill;
        SkillDef def = m_skills.Find(s => s.m_skill == type);
        if (def == null) return null;
        skill = new Skill(def);
        m_skillData[type] = skill;
        return skill;
    }

    public List<Skill> GetSkillList()
    {
        var list = new List<Skill>();
        foreach (SkillDef def in m_skills)
        {
            Skill skill = GetSkill(def.m_skill);
            if (skill != null) list.Add(skill);
        }
        return list;
    }

    /// <summary>The effective level: the skill's own, raised or lowered by the player's active effects.</summary>
    public float GetSkillLevel(SkillType type)
    {
        float level = m_skillData.TryGetValue(type, out Skill skill) ? skill.m_level : 0f;
        if (m_player) m_player.GetSEMan().ModifySkillLevel(type, ref level);
        return level;
    }

    public void SetSkillLevel(SkillType type, float level)
    {
        Skill skill = GetSkill(type);
        if (skill != null) skill.m_level = Mathf.Clamp(level, 0f, 100f);
    }

    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / 100f;

    public float GetTotalSkill()
    {
        float total = 0f;
        foreach (Skill skill in m_skillData.Values) total += skill.m_level;
        return total;
    }

    public float GetTotalSkillCap() => m_skills.Count * 100f;

    /// <summary>Experience from use; a new level is announced.</summary>
    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        Skill skill = GetSkill(type);
        if (skill == null || !skill.Raise(factor)) return;
        if (m_player)
        {
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + type.ToString().ToLowerInvariant() + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
            m_player.m_skillLevelupEffects.Create(transform.position, Quaternion.identity);
        }
    }

    /// <summary>Death lowers every skill by the death factor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        LowerAllSkills(m_DeathLowerFactor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }
}

/// <summary>A timed or lasting effect on a character.</summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public bool m_hidden;
    public float m_cooldown;
    public float m_ttl;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    /// <summary>The effect starts on a character, who is told so when it has a start message.</summary>
    public virtual void Setup(Character character)
    {
        m_character = character;
        if (m_startMessage.Length > 0) character.Message(m_startMessageType, m_startMessage);
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public void ResetTime() => m_time = 0f;

    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    /// <summary>An effect may raise or lower a skill's effective level; most leave it.</summary>
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
    }

    public float GetRemaningTime() => m_ttl - m_time;

    public virtual string GetIconText() => m_ttl > 0f ? GetTimeString(m_ttl - m_time) : "";

    public virtual string GetTooltipString() => m_tooltip;

    /// <summary>"m:ss", or seconds alone under a minute unless minutes are asked for.</summary>
    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int total = Mathf.CeilToInt(time);
        int minutes = total / 60;
        int seconds = total % 60;
        if (minutes > 0 || alwaysShowMinutes) return minutes + ":" + seconds.ToString("00");
        return seconds + (sufix ? "s" : "");
    }
}

/// <summary>An effect that changes regeneration, with a tooltip listing it.</summary>
public class SE_Stats : StatusEffect
{
    public float m_healthOverTime;
    public float m_healthUpFront;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaOverTime;
    public float m_staminaUpFront;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrOverTime;
    public float m_eitrUpFront;
    public float m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (skill == m_skillLevel) level += m_skillLevelModifier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetTooltipString()
    {
        string text = m_tooltip + "\n";
        if (m_ttl > 0f) text += "$se_ttl: <color=orange>" + m_ttl + "</color>\n";
        if (m_healthRegenMultiplier != 1f) text += "$se_healthregen: <color=orange>" + (m_healthRegenMultiplier * 100f - 100f).ToString("+0;-0") + "%</color>\n";
        if (m_staminaRegenMultiplier != 1f) text += "$se_staminaregen: <color=orange>" + (m_staminaRegenMultiplier * 100f - 100f).ToString("+0;-0") + "%</color>\n";
        if (m_eitrRegenMultiplier != 1f) text += "$se_eitrregen: <color=orange>" + (m_eitrRegenMultiplier * 100f - 100f).ToString("+0;-0") + "%</color>\n";
        if (m_skillLevelModifier != 0f) text += "$skill_" + m_skillLevel.ToString().ToLowerInvariant() + ": <color=orange>" + m_skillLevelModifier.ToString("+0;-0") + "</color>\n";
        return text;
    }
}

/// <summary>Poison: the damage taken in is dealt over the effect's time, once a second.</summary>
public class SE_Poison : StatusEffect
{
    private float m_damageLeft;
    private float m_timer;

    /// <summary>More poison adds to what is left and starts the time again.</summary>
    public void AddDamage(float damage)
    {
        m_damageLeft += damage;
        ResetTime();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < 1f || m_damageLeft <= 0f || !m_character) return;
        m_timer -= 1f;
        float damage = Mathf.Min(m_damageLeft, m_damageLeft / Mathf.Max(1f, m_ttl - m_time));
        m_damageLeft -= damage;
        var hit = new HitData();
        hit.m_damage.m_damage = damage;
        m_character.Damage(hit);
    }
}

public class SE_Burning : StatusEffect
{
}

public class SE_Smoke : StatusEffect
{
}

/// <summary>A character's active effects.</summary>
public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectShelter = "Shelter".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character, ZNetView nview)
    {
        // nview is ignored in this stub, unlike the game's SEMan, which registers its
        // status-effect network calls on it.
        m_character = character;
    }

    /// <summary>Adds an effect from the object database by name hash.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
        => Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);

    /// <summary>Adds a copy of an effect (gear and food effects); an active one of the same name is kept or restarted.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect active = GetStatusEffect(statusEffect.NameHash());
        if (active)
        {
            if (resetTime) active.ResetTime();
            return active;
        }
        StatusEffect copy = UnityEngine.Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (!effect) return false;
        m_statusEffects.Remove(effect);
        UnityEngine.Object.Destroy(effect);
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(effect => effect.NameHash() == nameHash);

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Multiplies in the health regeneration modifiers of the active effects.</summary>
    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect is SE_Stats stats) regenMultiplier *= stats.m_healthRegenMultiplier;
        }
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySkillLevel(skill, ref level);
    }

    /// <summary>The effects the HUD shows: those with an icon.</summary>
    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect.m_icon) effects.Add(effect);
        }
    }

    /// <summary>Runs the effects and removes those whose time is up.</summary>
    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect effect = m_statusEffects[i];
            effect.UpdateStatusEffect(dt);
            if (!effect.IsDone()) continue;
            m_statusEffects.RemoveAt(i);
            UnityEngine.Object.Destroy(effect);
        }
    }
}

/// <summary>
/// The visible gear and hair of a character: the worn helmet's model hangs from the helmet point,
/// hair and beard are skinned to the body's bones.
/// </summary>
public class VisEquipment : MonoBehaviour
{
    /// <summary>
    /// Only the helmet, hair and beard are shown in this stub; the game also shows the weapons,
    /// shield, chest, legs, shoulders and utility item.
    /// </summary>
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_helmet;
    public Material m_overrideHairMaterial;
    private GameObject m_helmetItemInstance;
    private GameObject m_hairItemInstance;
    private GameObject m_beardItemInstance;
    private int m_hairItem;
    private int m_beardItem;
    private int m_helmetItem;
    private int m_currentHelmetItem;
    private int m_currentHairItem;
    private int m_currentBeardItem;

    public void SetHelmetItem(string name) => m_helmetItem = Hash(name);

    public void SetHairItem(string name) => m_hairItem = Hash(name);

    public void SetBeardItem(string name) => m_beardItem = Hash(name);

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    private void LateUpdate()
    {
        UpdateVisuals();
    }

    /// <summary>Rebuilds what changed since the last frame.</summary>
    private void UpdateVisuals()
    {
        if (m_currentHelmetItem != m_helmetItem && m_helmet)
        {
            m_currentHelmetItem = m_helmetItem;
            Replace(ref m_helmetItemInstance, AttachItem(m_helmetItem, m_helmet, "attach"));
        }
        if (m_currentHairItem != m_hairItem && m_bodyModel)
        {
            m_currentHairItem = m_hairItem;
            Replace(ref m_hairItemInstance, AttachItem(m_hairItem, m_bodyModel.transform.parent, "attach_skin"));
        }
        if (m_currentBeardItem != m_beardItem && m_bodyModel)
        {
            m_currentBeardItem = m_beardItem;
            Replace(ref m_beardItemInstance, AttachItem(m_beardItem, m_bodyModel.transform.parent, "attach_skin"));
        }
    }

    private static void Replace(ref GameObject instance, GameObject next)
    {
        if (instance) Destroy(instance);
        instance = next;
    }

    /// <summary>A copy of the item prefab's attach child under the joint; a skinned one takes the body's bones.</summary>
    private GameObject AttachItem(int hash, Transform joint, string child)
    {
        GameObject prefab = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        Transform attach = prefab ? prefab.transform.Find(child) : null;
        if (!attach) return null;
        GameObject instance = Instantiate(attach.gameObject, joint, false);
        instance.SetActive(true);
        foreach (SkinnedMeshRenderer skin in instance.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            skin.bones = m_bodyModel.bones;
            skin.rootBone = m_bodyModel.rootBone;
        }
        return instance;
    }
}

/// <summary>A tamed creature's bond: tame state, saddle and feeding.</summary>
public class Tameable : MonoBehaviour, Hoverable, Interactable
{
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    public float m_fedDuration = 30f;
    private Character m_character;
    private ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsTamed() => m_character && m_character.IsTamed();

    public void Tame()
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
    }

    private bool HaveSaddle() => m_saddle && m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash);

    public void SetSaddle(bool saddle)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, saddle);
    }

    public bool HaveRider() => m_saddle && m_saddle.HaveValidUser();

    public bool IsHungry()
    {
        if (!m_nview || !m_nview.IsValid() || !ZNet.instance) return false;
        long fed = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding);
        return (ZNet.instance.GetTime().Ticks - fed) / (double)TimeSpan.TicksPerSecond > m_fedDuration;
    }

    public string GetHoverName()
    {
        string tamedName = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName) : "";
        return tamedName.Length > 0 ? tamedName : m_character ? m_character.m_name : name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!IsTamed()) return GetHoverName();
        string text = GetHoverName() + " ( $hud_tame, " + (IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy") + " )";
        if (HaveSaddle()) text += "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_ride";
        return text;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Unlike the game, where Use on a tame without a saddle tells it to follow or stay, this
        // stub handles riding only.
        if (hold || !IsTamed() || !HaveSaddle() || !(user is Player player)) return false;
        return m_saddle.Interact(player);
    }

    /// <summary>Putting the saddle item on a tamed creature that has a seat saddles it and takes the item.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_saddleItem || !m_saddle || !IsTamed() || item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (HaveSaddle()) return true;
        user.GetInventory().RemoveOneItem(item);
        SetSaddle(true);
        return true;
    }

    /// <summary>Tames every creature within the radius (the console's "tame").</summary>
    public static void TameAllInArea(Vector3 point, float radius)
    {
        foreach (Tameable tame in UnityEngine.Object.FindObjectsOfType<Tameable>())
        {
            if (Vector3.Distance(tame.transform.position, point) <= radius) tame.Tame();
        }
    }
}

/// <summary>A saddle: who rides, and the mount's stamina.</summary>
public class Sadle : MonoBehaviour, IDoodadController
{
    public float m_maxStamina = 100f;
    public Character m_character;
    private ZNetView m_nview;
    private float m_stamina = 100f;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (!m_character) m_character = GetComponentInParent<Character>();
        m_stamina = m_maxStamina;
    }

    public Character GetCharacter() => m_character;

    public float GetStamina() => m_stamina;

    public float GetMaxStamina() => m_maxStamina;

    public bool HaveValidUser() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_user) != 0L;

    /// <summary>Mounts or dismounts the player.</summary>
    public bool Interact(Player player)
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_user) == player.GetPlayerID())
        {
            zdo.Set(ZDOVars.s_user, 0L);
            player.AttachToDoodad(null);
            return true;
        }
        if (HaveValidUser()) return false;
        zdo.Set(ZDOVars.s_user, player.GetPlayerID());
        player.AttachToDoodad(this);
        return true;
    }
}

/// <summary>A creature's mind: whom it hunts and whether it is alerted.</summary>
public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> m_instances = new List<BaseAI>();

    protected ZNetView m_nview;
    private Character m_targetCreature;
    private bool m_alerted;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_instances.Add(this);
    }

    protected virtual void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public static List<BaseAI> GetAllInstances() => m_instances;

    /// <summary>Players and tames are on one side; other factions are enemies of each other's kind.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        bool aFriendly = a is Player || a.IsTamed();
        bool bFriendly = b is Player || b.IsTamed();
        if (aFriendly && bFriendly) return false;
        if (aFriendly != bFriendly) return a.m_faction != Character.Faction.AnimalsVeg && b.m_faction != Character.Faction.AnimalsVeg;
        return a.m_faction != b.m_faction;
    }

    public bool IsAlerted() => m_alerted;

    public Character GetTargetCreature() => m_targetCreature;

    /// <summary>
    /// Empty in this stub; the game's StopMoving halts the creature's movement.
    /// </summary>
    public void StopMoving() { }

    /// <summary>Remembers where the creature stands as the place it patrols.</summary>
    public void SetPatrolPoint()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, transform.position);
        m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
    }
}

/// <summary>A monster that may follow someone.</summary>
public class MonsterAI : BaseAI
{
    /// <summary>
    /// Empty in this stub, unlike the game, where it sets whom the monster follows.
    /// </summary>
    public void SetFollowTarget(GameObject go) { }
}

/// <summary>Keeps a world object's record in step with its transform.</summary>
public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>The owner writes the place into the record; on other hosts the object follows it.</summary>
    private void LateUpdate()
    {
        SyncNow();
        if (!m_nview || !m_nview.IsValid() || m_nview.IsOwner()) return;
        transform.position = m_nview.GetZDO().GetPosition();
        transform.rotation = m_nview.GetZDO().GetRotation();
    }

    public void SyncNow()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().SetPosition(transform.position);
        m_nview.GetZDO().SetRotation(transform.rotation);
    }
}
