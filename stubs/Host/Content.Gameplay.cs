// Host content for the gameplay jobs: pickables, a beehive, a guardian stone, ranged and magic weapons, a ship, a ballista and the production stations, with one smelter already standing in the world.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Host
{
    public static partial class Content
    {
        /// <summary>Where the smelter that stands before any plug-in loads is built.</summary>
        public static readonly Vector3 StandingSmelter = new Vector3(30f, 0f, 30f);

        private static void Gameplay()
        {
            GameplayWords();
            GameplayItems();
            Harvest();
            Helm();
            Ballista();
            Stations();
        }

        private static void GameplayWords()
        {
            Word("guardianstone_hook_power_activate", "Take the power of");
            Word("se_ttl", "Duration");
            Word("piece_ship_steer", "Steer");
            Word("piece_ship_release", "Let go");
            Word("piece_turret_addammo", "Load");
            Word("piece_smelter_add", "Add");
            Word("piece_sapcollector_extract", "Extract");
            Word("piece_fermenter_add", "Add");
            Word("piece_fermenter_fermenting", "Fermenting");
            Word("piece_fermenter_ready", "Ready");
            Word("piece_fermenter_tap", "Tap");
            Word("piece_cooking_add", "Cook");
            Word("piece_cooking_cooking", "Cooking");
            Word("piece_cooking_done", "Done");
        }

        private static void GameplayItems()
        {
            foreach (var (prefab, english) in new[]
            {
                ("Flint", "Flint"), ("Honey", "Honey"), ("CopperOre", "Copper ore"), ("Copper", "Copper"), ("Coal", "Coal"),
                ("Barley", "Barley"), ("BarleyFlour", "Barley flour"), ("Flax", "Flax"), ("LinenThread", "Linen thread"),
                ("BlackMetalScrap", "Black metal scrap"), ("BlackMetal", "Black metal"), ("Sap", "Sap"), ("Eitr", "Refined eitr"),
                ("Softtissue", "Soft tissue"), ("MeadBaseMinorHealing", "Mead base: minor healing"), ("MeadMinorHealing", "Minor healing mead"),
                ("RawMeat", "Raw meat"), ("BreadDough", "Bread dough"), ("Bread", "Bread"),
            })
            {
                // Every material here stacks to 50, meads and meat included; in the game, ores and
                // metal bars stack to 30 and meads are consumables.
                Item(prefab, english, ItemType.Material, s => s.m_maxStackSize = 50);
            }
            Item("MushroomMagecap", "Magecap", ItemType.Consumable, s => { Food(s, 10f, 10f, 900f, 1f, 50); s.m_foodEitr = 50f; });
            Item("Crossbow", "Crossbow", ItemType.TwoHandedWeapon, s =>
            {
                Weapon(s, Skills.SkillType.Crossbows);
                s.m_damages.m_pierce = 60f;
                s.m_attack.m_requiresReload = true;
                s.m_attack.m_reloadTime = 2f;
                s.m_attack.m_reloadStaminaDrain = 10f;
            });
            Item("StaffFireball", "Staff of embers", ItemType.TwoHandedWeapon, s =>
            {
                Weapon(s, Skills.SkillType.ElementalMagic);
                s.m_damages.m_fire = 40f;
                s.m_attack.m_attackStamina = 5f;
                s.m_attack.m_attackEitr = 20f;
            });
            Item("BoltBone", "Bone bolt", ItemType.Ammo, s =>
            {
                s.m_maxStackSize = 100;
                s.m_damages.m_pierce = 50f;
                s.m_attack.m_projectileVel = 40f;
                s.m_attack.m_projectileAccuracy = 10f;
            });
        }

        /// <summary>A berry bush (a plant), loose flint (not a plant), a beehive and the first guardian stone.</summary>
        private static void Harvest()
        {
            Pickable bush = Prefab("RaspberryBush", typeof(ZNetView), typeof(Pickable)).GetComponent<Pickable>();
            bush.m_itemPrefab = Prefabs["Raspberry"];
            bush.m_amount = 2;
            bush.m_respawnTimeMinutes = 5f;
            Pickable flint = Prefab("Pickable_Flint", typeof(ZNetView), typeof(Pickable)).GetComponent<Pickable>();
            flint.m_itemPrefab = Prefabs["Flint"];
            flint.m_amount = 2;
            Beehive hive = Prefab("piece_beehive", typeof(ZNetView), typeof(Piece), typeof(Beehive)).GetComponent<Beehive>();
            Piece(hive.gameObject, "$piece_beehive", "Beehive", ("Wood", 10));
            hive.m_honeyItem = Prefabs["Honey"].GetComponent<ItemDrop>();
            hive.m_maxHoney = 4;
            hive.m_secPerUnit = 20f;
            ItemStand stone = Prefab("BossStone_Eikthyr", typeof(ZNetView), typeof(ItemStand)).GetComponent<ItemStand>();
            stone.m_name = "$piece_guardianstone";
            stone.m_guardianPower = Effect("GP_Eikthyr");
            Word("piece_guardianstone", "Guardian stone");
        }

        /// <summary>A small ship with its helm at the stern.</summary>
        private static void Helm()
        {
            GameObject karve = Prefab("Karve", typeof(ZNetView), typeof(Ship));
            Ship ship = karve.GetComponent<Ship>();
            ship.m_sailForceFactor = 0.01f;
            ship.m_backwardForce = 0.2f;
            ship.m_rudderSpeed = 0.5f;
            ship.m_stearForce = 10f;
            ship.m_stearVelForceFactor = 1f;
            ship.m_waterImpactDamage = 10f;
            var helm = new GameObject("helm");
            helm.transform.SetParent(karve.transform, false);
            helm.transform.localPosition = new Vector3(0f, 1f, -2f);
            helm.AddComponent<ShipControlls>().m_ship = ship;
        }

        private static void Ballista()
        {
            GameObject prefab = Prefab("piece_turret", typeof(ZNetView), typeof(Piece), typeof(Turret));
            Piece(prefab, "$piece_turret", "Ballista", ("Wood", 20));
            Turret turret = prefab.GetComponent<Turret>();
            turret.m_viewDistance = 20f;
            turret.m_attackCooldown = 2f;
            turret.m_turnRate = 45f;
            turret.m_maxAmmo = 20;
            turret.m_allowedAmmo.Add(Prefabs["BoltBone"].GetComponent<ItemDrop>());
            var marker = new GameObject("marker");
            marker.transform.SetParent(prefab.transform, false);
            turret.m_marker = marker.AddComponent<CircleProjector>();
        }

        /// <summary>The kilns, mills and furnaces (smelters by prefab name), the sap extractor, the fermenter, the cooking station and the oven.</summary>
        private static void Stations()
        {
            SmelterStation("smelter", "Smelter", "Coal", ("CopperOre", "Copper"));
            SmelterStation("blastfurnace", "Blast furnace", "Coal", ("BlackMetalScrap", "BlackMetal"));
            SmelterStation("charcoal_kiln", "Charcoal kiln", null, ("Wood", "Coal"));
            SmelterStation("windmill", "Windmill", null, ("Barley", "BarleyFlour"));
            SmelterStation("spinningwheel", "Spinning wheel", null, ("Flax", "LinenThread"));
            SmelterStation("eitrrefinery", "Eitr refinery", "Softtissue", ("Sap", "Eitr"));
            SapCollector sap = Prefab("piece_sapcollector", typeof(ZNetView), typeof(Piece), typeof(SapCollector)).GetComponent<SapCollector>();
            Piece(sap.gameObject, "$piece_sapcollector", "Sap extractor", ("Wood", 10));
            sap.m_spawnItem = Prefabs["Sap"].GetComponent<ItemDrop>();
            sap.m_maxLevel = 10;
            sap.m_secPerUnit = 20f;
            Fermenter fermenter = Prefab("fermenter", typeof(ZNetView), typeof(Piece), typeof(Fermenter)).GetComponent<Fermenter>();
            Piece(fermenter.gameObject, "$piece_fermenter", "Fermenter", ("Wood", 10));
            fermenter.m_fermentationDuration = 60f;
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = Drop("MeadBaseMinorHealing"), m_to = Drop("MeadMinorHealing"), m_producedItems = 6 });
            CookingStation grill = Prefab("piece_cookingstation", typeof(ZNetView), typeof(Piece), typeof(CookingStation)).GetComponent<CookingStation>();
            Piece(grill.gameObject, "$piece_cookingstation", "Cooking station", ("Wood", 2));
            grill.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("RawMeat"), m_to = Drop("CookedMeat"), m_cookTime = 20f });
            CookingStation oven = Prefab("piece_oven", typeof(ZNetView), typeof(Piece), typeof(CookingStation)).GetComponent<CookingStation>();
            Piece(oven.gameObject, "$piece_oven", "Stone oven", ("Stone", 10));
            oven.m_name = "$piece_oven";
            oven.m_useFuel = true;
            oven.m_fuelItem = Drop("Wood");
            oven.m_maxFuel = 10;
            oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("BreadDough"), m_to = Drop("Bread"), m_cookTime = 30f });
            oven.m_addFuelSwitch = Part(oven.gameObject, "fuel", "$piece_oven", "$piece_smelter_add Wood");
        }

        /// <summary>A smelter-like station: its ore switch and, when it burns fuel, its fuel switch.</summary>
        private static void SmelterStation(string prefab, string english, string fuel, (string From, string To) conversion)
        {
            Smelter smelter = Prefab(prefab, typeof(ZNetView), typeof(Piece), typeof(Smelter)).GetComponent<Smelter>();
            string token = "$piece_" + prefab;
            Piece(smelter.gameObject, token, english, ("Stone", 20));
            smelter.m_name = token;
            smelter.m_fuelItem = fuel != null ? Drop(fuel) : null;
            smelter.m_maxOre = 10;
            smelter.m_maxFuel = 20;
            smelter.m_secPerProduct = 30f;
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop(conversion.From), m_to = Drop(conversion.To) });
            smelter.m_addOreSwitch = Part(smelter.gameObject, "ore", token, "$piece_smelter_add " + Prefabs[conversion.From].GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            if (fuel != null) smelter.m_addWoodSwitch = Part(smelter.gameObject, "fuel", token, "$piece_smelter_add " + Drop(fuel).m_itemData.m_shared.m_name);
        }

        /// <summary>A switch on a station, as a child the player aims at (look NAME/PART).</summary>
        private static Switch Part(GameObject station, string name, string token, string hoverText)
        {
            var part = new GameObject(name);
            part.transform.SetParent(station.transform, false);
            Switch use = part.AddComponent<Switch>();
            use.m_name = token;
            use.m_hoverText = hoverText;
            return use;
        }

        private static ItemDrop Drop(string prefab) => Prefabs[prefab].GetComponent<ItemDrop>();

        /// <summary>Builds the world's standing pieces: a smelter that stood before any plug-in loaded.</summary>
        /// <summary>What a new world already holds: a smelter the plug-in finds standing at start.</summary>
        internal static void Standing()
        {
            Vector3 at = StandingSmelter + Vector3.up * (ZoneSystem.instance ? ZoneSystem.instance.m_groundHeight : 0f);
            Object.Instantiate(Prefabs["smelter"], at, Quaternion.identity);
        }
    }
}
