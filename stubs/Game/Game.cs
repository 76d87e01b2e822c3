// Stand-in for the game's session and content: Game, PlayerProfile with its stats, ObjectDB, achievements.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>The running session: the world's rates, the player's profile, pause.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_staminaRate = 1f;
    public static float m_foodRate = 1f;
    public static float m_resourceRate = 1f;
    private static bool s_paused;

    private PlayerProfile m_playerProfile = new PlayerProfile("Player");

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile;

    /// <summary>
    /// Always false in this stub, because nothing here ever sets s_paused, so callers never see a
    /// paused session, whereas the game's own session can be paused.
    /// </summary>
    public static bool IsPaused() => s_paused;

    /// <summary>A drop count scaled by the world's resource rate, never below one.</summary>
    public static int ScaleDrops(ItemDrop.ItemData item, int amount) => Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate));
}

public enum PlayerStatType
{
    Deaths,
    CraftsOrUpgrades,
    Builds,
    Jumps,
    Cheats,
    EnemyKills,
    ItemsPickedUp,
    Crafts,
    Upgrades,
    PortalsUsed,
    DistanceTraveled,
    DistanceWalk,
    DistanceRun,
    DistanceSail,
    DistanceAir,
    TimeInBase,
    TimeOutOfBase,
    Sleep,
    TreeChops,
    MineHits,
    Count
}

/// <summary>What a player has done, for achievements.</summary>
public class PlayerProfileStats
{
    public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>(), new Dictionary<string, float>(), new Dictionary<string, float>() };
    public Dictionary<string, float> m_foodEatenStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_knownCommands = new Dictionary<string, float>();
    public Dictionary<string, float> m_knownWorldKeys = new Dictionary<string, float>();
    public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
    public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_piecesPlacedStats = new Dictionary<string, float>();

    public void Increment(PlayerStatType stat, float amount = 1f)
    {
        m_stats.TryGetValue(stat, out float value);
        m_stats[stat] = value + amount;
    }
}

/// <summary>A character's save: name, spawn point, stats, and the player data (inventory) kept between sessions.</summary>
public class PlayerProfile
{
    public PlayerProfileStats[] m_playerStats = { new PlayerProfileStats(), new PlayerProfileStats(), new PlayerProfileStats() };
    private readonly string m_filename;
    private string m_playerName;
    private long m_playerID;
    private Vector3 m_customSpawnPoint;
    private bool m_haveCustomSpawnPoint;
    private byte[] m_playerData = new byte[0];

    public PlayerProfile(string filename)
    {
        m_filename = filename;
        m_playerName = filename;
        // A new character gets its own id; a saved one keeps it (Load).
        m_playerID = Math.Abs((long)Guid.NewGuid().GetHashCode()) + 1L;
    }

    /// <summary>The host's worlds play at normal difficulty: what is done there counts for the easy and normal achievements.</summary>
    private const Achievement.Difficulty WorldDifficulty = Achievement.Difficulty.Normal;

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        for (int i = 0; i <= (int)WorldDifficulty; i++) m_playerStats[i].Increment(stat, amount);
    }

    /// <summary>Counts one more of a named thing (a piece placed, a pickable picked) in the table chosen.</summary>
    public void IncrementStat(Func<PlayerProfileStats, Dictionary<string, float>> table, string name)
    {
        for (int i = 0; i <= (int)WorldDifficulty; i++)
        {
            Dictionary<string, float> counts = table(m_playerStats[i]);
            counts.TryGetValue(name, out float value);
            counts[name] = value + 1f;
        }
    }

    public string GetName() => m_playerName;

    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;

    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;

    public void SetCustomSpawnPoint(Vector3 point)
    {
        m_customSpawnPoint = point;
        m_haveCustomSpawnPoint = true;
    }

    /// <summary>Keeps the player's inventory, guardian power and position.</summary>
    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.GetInventory().Save(pkg);
        pkg.Write(player.GetGuardianPowerName());
        pkg.Write(player.transform.position);
        m_playerData = pkg.GetArray();
    }

    /// <summary>Gives a fresh player what SavePlayerData kept; worn items are worn again.</summary>
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData.Length == 0) return;
        var pkg = new ZPackage(m_playerData);
        player.GetInventory().Load(pkg);
        // What no longer lies on the grid (a smaller grid, rows an add-on took away) falls to the ground.
        player.DropInvalidItems();
        string power = pkg.ReadString();
        if (power.Length > 0) player.SetGuardianPower(power);
        player.transform.position = pkg.ReadVector3();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems()))
        {
            if (!item.m_equipped) continue;
            item.m_equipped = false;
            player.EquipItem(item, false);
        }
        player.UpdateEquipmentStatusEffects();
    }

    private string GetPath() => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "characters", m_filename + ".fch");

    public void Save()
    {
        var pkg = new ZPackage();
        pkg.Write(m_playerName);
        pkg.Write(m_playerID);
        pkg.Write(m_haveCustomSpawnPoint);
        pkg.Write(m_customSpawnPoint);
        pkg.Write(m_playerData);
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        File.WriteAllBytes(GetPath(), pkg.GetArray());
    }

    public bool Load()
    {
        if (!File.Exists(GetPath())) return false;
        var pkg = new ZPackage(File.ReadAllBytes(GetPath()));
        m_playerName = pkg.ReadString();
        m_playerID = pkg.ReadLong();
        m_haveCustomSpawnPoint = pkg.ReadBool();
        m_customSpawnPoint = pkg.ReadVector3();
        m_playerData = pkg.ReadByteArray();
        return true;
    }
}

/// <summary>The game's content: item prefabs, recipes and status effects, by name.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item && item.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item && item.name.GetStableHashCode() == hash);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect && effect.NameHash() == nameHash);

    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.Find(recipe => recipe && recipe.m_item && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

/// <summary>One achievement: its look, whether it is unlocked, and the stats that unlock it.</summary>
[Serializable]
public class Achievement
{
    public enum Difficulty
    {
        Easy,
        Normal,
        Hard
    }

    public enum EnemyModifier
    {
        Normal,
        OneStar,
        TwoStar
    }

    [Serializable]
    public class StatTrigger
    {
        public PlayerStatType m_stat;
        public float m_amountAboveEquals;
    }

    [Serializable]
    public class EnemyStatTrigger
    {
        public EnemyModifier m_modifier;
        public string m_stat = "";
        public float m_amount;
    }

    [Serializable]
    public class NamedTrigger
    {
        public string m_stat = "";
        public float m_amount;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Sprite m_iconLocked;
    public bool m_isSecret;
    public bool m_unlocked;
    public bool m_clickable;
    public Difficulty m_difficultyRequirement;
    public List<StatTrigger> m_statTrigger = new List<StatTrigger>();
    public List<EnemyStatTrigger> m_enemyStatsTriggers = new List<EnemyStatTrigger>();
    public List<NamedTrigger> m_foodEatenTriggers = new List<NamedTrigger>();
    public List<NamedTrigger> m_itemCraftTriggers = new List<NamedTrigger>();
    public List<NamedTrigger> m_itemPickupTriggers = new List<NamedTrigger>();
    public List<NamedTrigger> m_knownCommandsTriggers = new List<NamedTrigger>();
    public List<NamedTrigger> m_knownWorldKeysTriggers = new List<NamedTrigger>();
    public List<NamedTrigger> m_knownWorldTriggers = new List<NamedTrigger>();
    public List<NamedTrigger> m_pickableTriggers = new List<NamedTrigger>();
    public List<NamedTrigger> m_piecePlacedTriggers = new List<NamedTrigger>();
}

/// <summary>A set of achievements.</summary>
[Serializable]
public class AchievementList
{
    public List<Achievement> m_achievements = new List<Achievement>();
}

/// <summary>All achievement sets.</summary>
public class Achievements : MonoBehaviour
{
    public static Achievements m_instance;

    public List<AchievementList> m_achievementLists = new List<AchievementList>();

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>An achievement unlocks once the profile's stats at its difficulty meet every trigger it has.</summary>
    private void Update()
    {
        PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
        if (profile == null) return;
        foreach (AchievementList list in m_achievementLists)
        {
            foreach (Achievement achievement in list.m_achievements)
            {
                if (!achievement.m_unlocked && Met(achievement, profile.m_playerStats[(int)achievement.m_difficultyRequirement])) achievement.m_unlocked = true;
            }
        }
    }

    private static bool Met(Achievement a, PlayerProfileStats stats)
    {
        int triggers = 0;
        bool met = true;
        foreach (Achievement.StatTrigger trigger in a.m_statTrigger)
        {
            stats.m_stats.TryGetValue(trigger.m_stat, out float value);
            met &= value >= trigger.m_amountAboveEquals;
            triggers++;
        }
        foreach (Achievement.EnemyStatTrigger trigger in a.m_enemyStatsTriggers)
        {
            stats.m_enemyStats[(int)trigger.m_modifier].TryGetValue(trigger.m_stat, out float value);
            met &= value >= trigger.m_amount;
            triggers++;
        }
        foreach (var (named, table) in new[]
        {
            (a.m_foodEatenTriggers, stats.m_foodEatenStats), (a.m_itemCraftTriggers, stats.m_itemCraftStats), (a.m_itemPickupTriggers, stats.m_itemPickupStats),
            (a.m_knownCommandsTriggers, stats.m_knownCommands), (a.m_knownWorldKeysTriggers, stats.m_knownWorldKeys), (a.m_knownWorldTriggers, stats.m_knownWorlds),
            (a.m_pickableTriggers, stats.m_pickableStats), (a.m_piecePlacedTriggers, stats.m_piecesPlacedStats),
        })
        {
            foreach (Achievement.NamedTrigger trigger in named)
            {
                table.TryGetValue(trigger.m_stat, out float value);
                met &= value >= trigger.m_amount;
                triggers++;
            }
        }
        return triggers > 0 && met;
    }
}
