// Host content: the base world's items, recipes, pieces, creature, player, skills, status effects and English words, as plain data with blank placeholder icons.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Host
{
    /// <summary>
    /// Fills the game's tables (ObjectDB, ZNetScene, Localization) with the world the jobs run in.
    /// Prefabs sit under one inactive shelf, so they never wake; copies made with Instantiate do.
    /// A job that needs more content adds it in another part of this class (Content.Job.cs),
    /// called from Build, with the same helpers.
    /// </summary>
    public static partial class Content
    {
        private static Transform shelf;
        private static ObjectDB db;
        private static ZNetScene scene;

        /// <summary>Everything a build made, by prefab name.</summary>
        public static Dictionary<string, GameObject> Prefabs { get; } = new Dictionary<string, GameObject>();

        /// <summary>Builds the content into the world's ObjectDB and ZNetScene.</summary>
        public static void Build(ObjectDB objectDB, ZNetScene netScene)
        {
            Prefabs.Clear();
            db = objectDB;
            scene = netScene;
            var root = new GameObject("_Prefabs");
            root.SetActive(false);
            shelf = root.transform;
            Words();
            Effects();
            Items();
            Equipment();
            Pieces();
            Creatures();
            PlayerPrefab();
            Mounts();
            Recipes();
            Gameplay();
            Messages();
            Books();
            Storage();
            InventoryWindows();
            Hud();
            Crafting();
            HudWorld();
        }

        private static void Words()
        {
            Word("KEY_Use", "E");
            Word("piece_container_open", "Open");
            Word("piece_container_empty", "Empty");
            Word("piece_tombstone", "Tombstone");
            Word("inventory_pickup", "Pick up");
            Word("hud_tame", "Tame");
            Word("hud_tamehappy", "Happy");
            Word("hud_tamehungry", "Hungry");
            Word("hud_ride", "Ride");
            Word("hud_ready", "Ready");
            Word("msg_added", "Added");
            Word("msg_ate", "Ate");
            Word("msg_youdied", "You died");
            Word("msg_skillup", "Skill improved");
            Word("biome_meadows", "Meadows");
            Word("item_stack", "Stack");
            Word("item_weight", "Weight");
            Word("item_quality", "Quality");
            Word("item_durability", "Durability");
            Word("item_armor", "Armor");
            Word("item_blockpower", "Block power");
            Word("item_food_health", "Health");
            Word("item_food_stamina", "Stamina");
            Word("item_food_eitr", "Eitr");
            Word("item_food_duration", "Duration");
            Word("item_value", "Value");
            foreach (Skills.SkillType type in Enum.GetValues(typeof(Skills.SkillType)))
            {
                Word("skill_" + type.ToString().ToLowerInvariant(), type.ToString());
                Word("skill_" + type.ToString().ToLowerInvariant() + "_description", type + ".");
            }
        }

        private static void Effects()
        {
            Effect<SE_Stats>("Rested", "$se_rested", "Rested", 480f, e => e.m_healthRegenMultiplier = e.m_staminaRegenMultiplier = 1.5f);
            Effect<SE_Stats>("Wet", "$se_wet", "Wet", 120f, e => e.m_staminaRegenMultiplier = 0.85f);
            Effect<SE_Stats>("BeltStrength", "$se_beltstrength", "Strength", 0f, e => e.m_staminaRegenMultiplier = 1.1f);
            Effect<SE_Stats>("GP_Eikthyr", "$se_eikthyr", "Eikthyr", 300f, e => e.m_cooldown = 1200f);
        }

        private static void Items()
        {
            Item("Wood", "Wood", ItemType.Material, s => { s.m_maxStackSize = 50; s.m_weight = 2f; s.m_value = 0; });
            Item("Stone", "Stone", ItemType.Material, s => { s.m_maxStackSize = 50; s.m_weight = 2f; });
            Armour("HelmetLeather", "Leather helmet", ItemType.Helmet, 2f, "leather");
            Armour("HelmetBronze", "Bronze helmet", ItemType.Helmet, 8f, "bronze");
            Armour("ArmorLeatherChest", "Leather tunic", ItemType.Chest, 2f, "leather");
            Armour("ArmorBronzeChest", "Bronze plate cuirass", ItemType.Chest, 8f, "bronze");
            Armour("ArmorLeatherLegs", "Leather pants", ItemType.Legs, 2f, "leather");
            Armour("ArmorBronzeLegs", "Bronze plate leggings", ItemType.Legs, 8f, "bronze");
            Armour("CapeDeerHide", "Deer hide cape", ItemType.Shoulder, 1f, "");
            Item("BeltStrength", "Megingjord", ItemType.Utility, s => s.m_equipStatusEffect = Effect("BeltStrength"));
            Item("TrinketBronze", "Bronze trinket", ItemType.Trinket, s => s.m_weight = 0.5f);
            Item("CookedMeat", "Cooked meat", ItemType.Consumable, s => Food(s, 30f, 10f, 1200f, 2f, 20));
            Item("Raspberry", "Raspberries", ItemType.Consumable, s => Food(s, 7f, 20f, 600f, 1f, 50));
            Item("Bow", "Crude bow", ItemType.Bow, s =>
            {
                Weapon(s, Skills.SkillType.Bows);
                s.m_ammoType = "$ammo_arrows";
                s.m_damages.m_pierce = 22f;
                s.m_attack.m_drawStaminaDrain = 10f;
                s.m_attack.m_projectileVel = 50f;
            });
            Item("ArrowWood", "Wood arrow", ItemType.Ammo, s => { s.m_ammoType = "$ammo_arrows"; s.m_maxStackSize = 100; s.m_weight = 0.1f; s.m_damages.m_pierce = 22f; });
            Item("Hammer", "Hammer", ItemType.Tool, s => { Weapon(s, Skills.SkillType.None); s.m_attack.m_attackStamina = 0f; });
            Item("SwordBronze", "Bronze sword", ItemType.OneHandedWeapon, s => { Weapon(s, Skills.SkillType.Swords); s.m_damages.m_slash = 35f; });
            Item("SwordIron", "Iron sword", ItemType.OneHandedWeapon, s => { Weapon(s, Skills.SkillType.Swords); s.m_damages.m_slash = 55f; });
            Item("ShieldWood", "Wood shield", ItemType.Shield, s => { Weapon(s, Skills.SkillType.Blocking); s.m_blockPower = 10f; s.m_blockPowerPerLevel = 5f; });
            Item("Torch", "Torch", ItemType.Torch, s => { Weapon(s, Skills.SkillType.Clubs); s.m_damages.m_fire = 19f; });
        }

        private static void Pieces()
        {
            var bench = Prefab("piece_workbench", typeof(ZNetView), typeof(Piece), typeof(CraftingStation));
            Piece(bench, "$piece_workbench", "Workbench", ("Wood", 10));
            bench.GetComponent<CraftingStation>().m_name = "$piece_workbench";
            bench.GetComponent<CraftingStation>().m_icon = Icon("piece_workbench");
            var chest = Prefab("piece_chest_wood", typeof(ZNetView), typeof(Piece), typeof(Container));
            Piece(chest, "$piece_chest_wood", "Chest", ("Wood", 10));
            chest.GetComponent<Container>().m_name = "$piece_chest_wood";
            var grave = Prefab("Player_tombstone", typeof(ZNetView), typeof(TombStone), typeof(Container));
            Container box = grave.GetComponent<Container>();
            box.m_name = "$piece_tombstone";
            box.m_width = 8;
            box.m_height = 4;
            box.m_checkGuardStone = false;
            var hammerTable = Prefab("_HammerPieceTable", typeof(PieceTable));
            hammerTable.GetComponent<PieceTable>().m_pieces.AddRange(new[] { bench, chest });
        }

        private static void Creatures()
        {
            var lox = Prefab("Lox", typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Tameable), typeof(ZSyncTransform));
            Character body = lox.GetComponent<Character>();
            body.m_name = "$enemy_lox";
            body.m_health = 1000f;
            body.m_faction = Character.Faction.PlainsMonsters;
            Word("enemy_lox", "Lox");
            var saddle = new GameObject("Saddle");
            saddle.transform.SetParent(lox.transform, false);
            Sadle seat = saddle.AddComponent<Sadle>();
            seat.m_character = body;
            lox.GetComponent<Tameable>().m_saddle = seat;
        }

        private static void PlayerPrefab()
        {
            var player = Prefab("Player", typeof(ZNetView), typeof(Skills), typeof(Player), typeof(PlayerController), typeof(VisEquipment), typeof(ZSyncTransform));
            Skills skills = player.GetComponent<Skills>();
            foreach (Skills.SkillType type in Enum.GetValues(typeof(Skills.SkillType)))
            {
                if (type == Skills.SkillType.None || type == Skills.SkillType.All) continue;
                string token = type.ToString().ToLowerInvariant();
                skills.m_skills.Add(new Skills.SkillDef { m_skill = type, m_icon = Icon("skill_" + token), m_description = "$skill_" + token + "_description" });
            }
            // A character goes with its player; it is not kept in the world.
            player.GetComponent<ZNetView>().m_persistent = false;
            Player body = player.GetComponent<Player>();
            body.m_name = "Human";
            body.m_tombstone = Prefabs["Player_tombstone"];
            body.m_buildPieces = Prefabs["_HammerPieceTable"].GetComponent<PieceTable>();
            var unarmed = new ItemDrop.ItemData();
            unarmed.m_shared.m_name = "Unarmed";
            unarmed.m_shared.m_itemType = ItemType.OneHandedWeapon;
            unarmed.m_shared.m_skillType = Skills.SkillType.Unarmed;
            unarmed.m_shared.m_damages.m_blunt = 2f;
            body.m_unarmedWeapon = unarmed;
        }

        private static void Recipes()
        {
            CraftingStation bench = Prefabs["piece_workbench"].GetComponent<CraftingStation>();
            Recipe("Recipe_Hammer", "Hammer", 1, null, ("Wood", 3), ("Stone", 2));
            Recipe("Recipe_Torch", "Torch", 1, null, ("Wood", 1));
            Recipe("Recipe_SwordBronze", "SwordBronze", 1, bench, ("Wood", 2), ("Stone", 4));
            Recipe("Recipe_ArrowWood", "ArrowWood", 20, bench, ("Wood", 8));
            Recipe("Recipe_ShieldWood", "ShieldWood", 1, bench, ("Wood", 10));
            Recipe("Recipe_HelmetLeather", "HelmetLeather", 1, bench, ("Wood", 2), ("Stone", 1));
        }

        // Helpers for this and the other parts of Content.

        /// <summary>An English word for a "$token" of the game's own table.</summary>
        public static void Word(string token, string text) => Localization.instance?.AddGameWord(token, text);

        /// <summary>A blank placeholder icon named after what it shows.</summary>
        public static Sprite Icon(string name)
        {
            var texture = new Texture2D(32, 32) { name = name };
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        /// <summary>A dormant prefab on the shelf: its components are added without waking.</summary>
        public static GameObject Prefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(shelf, false);
            foreach (Type type in components) prefab.AddComponent(type);
            Prefabs[name] = prefab;
            if (prefab.GetComponent<ZNetView>()) scene.m_prefabs.Add(prefab);
            return prefab;
        }

        /// <summary>An item prefab named like the game's ("Wood"), with "$item_wood" as its English-named token.</summary>
        public static ItemDrop Item(string prefab, string english, ItemType type, Action<ItemDrop.ItemData.SharedData> setup = null)
        {
            ItemDrop drop = Prefab(prefab, typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>();
            string token = "item_" + prefab.ToLowerInvariant();
            Word(token, english);
            Word(token + "_description", english + ".");
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$" + token;
            shared.m_description = "$" + token + "_description";
            shared.m_itemType = type;
            shared.m_icons = new[] { Icon(prefab) };
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            setup?.Invoke(shared);
            db.m_items.Add(drop.gameObject);
            return drop;
        }

        public static StatusEffect Effect(string name) => db.m_StatusEffects.Find(effect => effect.name == name);

        public static T Effect<T>(string name, string token, string english, float ttl, Action<T> setup = null) where T : StatusEffect
        {
            var effect = ScriptableObject.CreateInstance<T>();
            effect.name = name;
            effect.m_name = token;
            effect.m_ttl = ttl;
            effect.m_icon = Icon(name);
            Word(token.TrimStart('$'), english);
            setup?.Invoke(effect);
            db.m_StatusEffects.Add(effect);
            return effect;
        }

        public static Recipe Recipe(string name, string item, int amount, CraftingStation station, params (string Item, int Amount)[] resources)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = Prefabs[item].GetComponent<ItemDrop>();
            recipe.m_amount = amount;
            recipe.m_craftingStation = station;
            recipe.m_resources = Requirements(resources);
            db.m_recipes.Add(recipe);
            return recipe;
        }

        public static void Piece(GameObject prefab, string token, string english, params (string Item, int Amount)[] resources)
        {
            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = token;
            piece.m_description = token + "_description";
            piece.m_icon = Icon(prefab.name);
            piece.m_resources = Requirements(resources);
            Word(token.TrimStart('$'), english);
            Word(token.TrimStart('$') + "_description", english + ".");
        }

        private static Piece.Requirement[] Requirements((string Item, int Amount)[] resources)
        {
            return Array.ConvertAll(resources, r => new Piece.Requirement { m_resItem = Prefabs[r.Item].GetComponent<ItemDrop>(), m_amount = r.Amount });
        }

        private static void Armour(string prefab, string english, ItemType type, float armour, string set)
        {
            Item(prefab, english, type, s =>
            {
                s.m_armor = armour;
                s.m_armorPerLevel = 2f;
                s.m_maxQuality = 4;
                s.m_useDurability = true;
                s.m_maxDurability = 400f;
                s.m_weight = 5f;
                s.m_setName = set;
                s.m_setSize = set.Length > 0 ? 3 : 0;
            });
        }

        private static void Weapon(ItemDrop.ItemData.SharedData shared, Skills.SkillType skill)
        {
            shared.m_skillType = skill;
            shared.m_maxQuality = 4;
            shared.m_useDurability = true;
            shared.m_maxDurability = 200f;
            shared.m_weight = 2f;
        }

        private static void Food(ItemDrop.ItemData.SharedData shared, float health, float stamina, float burnTime, float regen, int stack)
        {
            shared.m_food = health;
            shared.m_foodStamina = stamina;
            shared.m_foodBurnTime = burnTime;
            shared.m_foodRegen = regen;
            shared.m_maxStackSize = stack;
            shared.m_weight = 0.5f;
        }
    }
}
