// Host interface: builds the game's own screens (HUD, messages, key hints, hotbar, inventory window, map, menu, console, chat) with the named children the plug-in looks for.
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Each screen is built inactive, its public fields filled, then activated, so its Awake wires
    /// it up as in the game. Later jobs that need more of a screen add it here.
    /// </summary>
    public static class Interface
    {
        /// <summary>Where copied parts (grid cells, tooltips, list rows) wait: active themselves, like prefabs, but never shown.</summary>
        private static Transform templates;

        /// <summary>Builds every screen under one overlay canvas.</summary>
        public static void Build()
        {
            // Only an EventSystem is added here, with no input module beside it. This differs from
            // the EventSystem that Unity's editor creates, which comes with one. Without an input
            // module, the EventSystem sends no pointer or key events to these screens on its own.
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var gui = new GameObject("GUI");
            Canvas canvas = gui.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            gui.AddComponent<CanvasScaler>();
            gui.AddComponent<GraphicRaycaster>();
            Stretch(gui.transform as RectTransform);
            Transform root = gui.transform;
            RectTransform shelf = Node(null, "_UiTemplates");
            shelf.gameObject.SetActive(false);
            templates = shelf;
            Hud(root);
            MessageHud(root);
            KeyHints(root);
            // The hotbar is part of the HUD, so it hides with it.
            HotkeyBar(global::Hud.instance.m_rootObject.transform);
            InventoryGui(root);
            Minimap(root);
            Menu(root);
            Console(root);
            Chat(root);
        }

        private static void Hud(Transform parent)
        {
            GameObject go = Screen(parent, "hud");
            Hud hud = go.AddComponent<Hud>();
            RectTransform root = Node(go.transform, "hudroot");
            Stretch(root);
            hud.m_rootObject = root.gameObject;
            hud.m_hoverName = Text(root, "HoverName", "", 0f, -60f, 500f, 60f);
            hud.m_crosshair = Image(root, "Crosshair", "crosshair", 0f, 0f, 16f, 16f);
            hud.m_healthPanel = Bar(root, "HealthPanel", -880f, -360f, 60f, 200f);
            hud.m_staminaBar2Root = Bar(root, "StaminaPanel", 0f, -440f, 300f, 20f);
            hud.m_eitrBarRoot = Bar(root, "EitrPanel", 0f, -470f, 300f, 20f);
            hud.m_adrenalineBarRoot = Bar(root, "AdrenalinePanel", 0f, -410f, 300f, 12f);
            hud.m_statusEffectListRoot = Node(root, "StatusEffects", 700f, 420f, 400f, 40f);
            hud.m_gpRoot = Node(root, "GuardianPower", -880f, -200f, 64f, 90f);
            hud.m_gpIcon = Image(hud.m_gpRoot, "Icon", null, 0f, 10f, 48f, 48f);
            hud.m_gpName = Text(hud.m_gpRoot, "Name", "", 0f, -25f, 120f, 20f);
            hud.m_gpCooldown = Text(hud.m_gpRoot, "TimeText", "", 0f, -40f, 120f, 20f);
            RectTransform build = Node(root, "BuildHud", 0f, 380f, 600f, 200f);
            hud.m_buildHud = build.gameObject;
            hud.m_buildSelection = Text(build, "SelectedPiece", "", 0f, 70f, 400f, 30f);
            hud.m_pieceDescription = Text(build, "PieceDescription", "", 0f, 40f, 400f, 30f);
            hud.m_buildIcon = Image(build, "PieceIcon", null, -250f, 55f, 64f, 64f);
            hud.m_requirementItems = Requirements(build, 5, -20f);
            Set(hud, "m_snappingIcon", Image(build, "SnappingIcon", "snapping", 250f, 55f, 32f, 32f));
            RectTransform mount = Node(root, "MountPanel", 0f, -300f, 300f, 40f);
            hud.m_mountPanel = mount.gameObject;
            hud.m_mountNameText = Text(mount, "Name", "", 0f, 0f, 300f, 30f);
            hud.m_radialMenu = Node(go.transform, "RadialMenu", 0f, 0f, 600f, 600f);
            BuildUi(root);
            go.SetActive(true);
        }

        /// <summary>The build menu under the HUD root (Hud.Awake finds it); its lists are private, so they are set by name.</summary>
        private static void BuildUi(Transform parent)
        {
            RectTransform menu = Node(parent, "PieceSelection", 0f, 0f, 1000f, 560f);
            menu.gameObject.SetActive(false);
            Image(menu, "Bkg", "panel_bkg", 0f, 0f, 1000f, 560f);
            BuildUi ui = menu.gameObject.AddComponent<BuildUi>();
            RectTransform list = Node(menu, "PieceList", 0f, -40f, 960f, 440f);
            var pieces = new System.Collections.Generic.List<BuildUiPieceButton>();
            MethodInfo click = typeof(BuildUiPieceButton).GetMethod("OnClickButton", BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < 10; i++)
            {
                Image frame = Image(list, "PieceButton" + i, "piece_frame", -430f + i % 10 * 96f, 180f - i / 10 * 96f, 80f, 80f);
                Button button = frame.gameObject.AddComponent<Button>();
                button.targetGraphic = frame;
                BuildUiPieceButton piece = frame.gameObject.AddComponent<BuildUiPieceButton>();
                Set(piece, "m_icon", Image(frame.transform, "Icon", null, 0f, 0f, 64f, 64f));
                Set(piece, "m_upgradeArrow", Image(frame.transform, "UpgradeArrow", "upgrade", 28f, 28f, 16f, 16f));
                button.onClick.AddListener(() => click.Invoke(piece, null));
                pieces.Add(piece);
            }
            Set(ui, "m_pieceButtons", pieces);
            var tags = new System.Collections.Generic.List<BuildUiTagButton>();
            Piece.PieceCategory[] categories = { Piece.PieceCategory.All, Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.Building, Piece.PieceCategory.Furniture };
            for (int i = 0; i < categories.Length; i++)
            {
                string name = categories[i].ToString();
                Image frame = Image(menu, "Tab" + name, "tab", -400f + i * 130f, 250f, 120f, 36f);
                frame.gameObject.AddComponent<Button>().targetGraphic = frame;
                BuildUiTagButton tag = frame.gameObject.AddComponent<BuildUiTagButton>();
                Text(frame.transform, "Text", name, 0f, 0f, 120f, 36f);
                Set(tag, "m_displayName", name);
                Set(tag, "m_category", categories[i]);
                Set(tag, "m_toggledOnObject", Image(frame.transform, "Selected", "tab_selected", 0f, 0f, 120f, 36f).gameObject);
                tags.Add(tag);
            }
            Set(ui, "m_tagButtons", tags);
            Set(ui, "m_showAllTagsButton", tags[0]);
            Image special = Image(menu, "RepairPiece", "piece_frame", -450f, -250f, 64f, 64f);
            Button repair = special.gameObject.AddComponent<Button>();
            repair.targetGraphic = special;
            BuildUiPieceButton repairPiece = special.gameObject.AddComponent<BuildUiPieceButton>();
            Set(repairPiece, "m_icon", Image(special.transform, "Icon", null, 0f, 0f, 48f, 48f));
            repair.onClick.AddListener(() => click.Invoke(repairPiece, null));
            Set(ui, "m_specialPieceButton", repairPiece);
            Set(ui, "m_searchField", Field(menu, "SearchField", 350f, 250f, 200f, 36f));
            Set(ui, "m_tabHandler", list.gameObject.AddComponent<UIGroupHandler>());
        }

        private static void MessageHud(Transform parent)
        {
            GameObject go = Screen(parent, "MessageHud");
            MessageHud hud = go.AddComponent<MessageHud>();
            hud.m_messageText = Text(go.transform, "TopLeftMessage", "", -700f, 480f, 500f, 30f);
            hud.m_messageCenterText = Text(go.transform, "CenterMessage", "", 0f, 250f, 900f, 60f);
            // Messages show over the windows without taking the pointer.
            hud.m_messageText.raycastTarget = hud.m_messageCenterText.raycastTarget = false;
            RectTransform unlock = Node(templates, "UnlockMessage", 700f, 200f, 360f, 80f);
            Image(unlock, "Icon", null, -140f, 0f, 64f, 64f);
            Text(unlock, "Topic", "", 40f, 15f, 260f, 30f);
            Text(unlock, "Description", "", 40f, -15f, 260f, 30f);
            hud.m_unlockMsgPrefab = unlock.gameObject;
            RectTransform biome = Node(templates, "BiomeFound", 0f, 300f, 600f, 80f);
            Text(biome, "Title", "", 0f, 0f, 600f, 80f);
            hud.m_biomeFoundPrefab = biome.gameObject;
            go.SetActive(true);
        }

        private static void KeyHints(Transform parent)
        {
            GameObject go = Screen(parent, "KeyHints");
            KeyHints hints = go.AddComponent<KeyHints>();
            hints.m_combatHints = Hints(go.transform, "CombatHints", ("Mouse0", "Attack"), ("Mouse1", "Block"), ("Mouse2", "Secondary attack"));
            hints.m_buildHints = Hints(go.transform, "BuildHints", ("Mouse0", "Place"), ("Mouse1", "Build menu"), ("Mouse2", "Remove"));
            hints.m_inventoryHints = Hints(go.transform, "InventoryHints", ("Tab", "Close"), ("Mouse1", "Use"));
            hints.m_inventoryWithContainerHints = Hints(go.transform, "ContainerHints", ("Tab", "Close"), ("Mouse1", "Take"));
            hints.m_fishingHints = Hints(go.transform, "FishingHints", ("Mouse0", "Reel"));
            hints.m_barberHints = Hints(go.transform, "BarberHints", ("Esc", "Close"));
            hints.m_radialHints = Hints(go.transform, "RadialHints", ("Mouse0", "Select"));
            go.SetActive(true);
        }

        private static void HotkeyBar(Transform parent)
        {
            GameObject go = Screen(parent, "HotKeyBar");
            HotkeyBar bar = go.AddComponent<HotkeyBar>();
            RectTransform element = Node(templates, "HotkeyElement", 0f, 0f, 64f, 64f);
            // Elements are clicked to use their item.
            element.gameObject.AddComponent<Button>();
            Image(element, "selected", "selected", 0f, 0f, 70f, 70f);
            Image(element, "icon", null, 0f, 0f, 56f, 56f);
            Text(element, "amount", "", 10f, -22f, 60f, 20f);
            Text(element, "binding", "", -22f, 22f, 20f, 20f);
            Image(element, "equiped", "equiped", 0f, 0f, 64f, 64f);
            Image(element, "queued", "queued", 0f, 0f, 64f, 64f);
            Bar(element, "durability", 0f, -28f, 56f, 6f).gameObject.AddComponent<GuiBar>();
            bar.m_elementPrefab = element.gameObject;
            go.SetActive(true);
        }

        private static void InventoryGui(Transform parent)
        {
            GameObject go = Screen(parent, "Inventory_screen");
            InventoryGui gui = go.AddComponent<InventoryGui>();
            RectTransform root = Node(go.transform, "root");
            Stretch(root);
            gui.m_inventoryRoot = root;
            GameObject tooltip = Tooltip();
            GameObject element = Element(tooltip);

            // The player's panel sits left, leaving room on its right for the info bar over the crafting panel.
            RectTransform player = Node(root, "Player", -560f, 150f, 590f, 300f);
            gui.m_player = player;
            Image(player, "Bkg", "panel_bkg", 0f, 0f, 590f, 300f);
            Node(player, "sunken", 0f, -10f, 570f, 250f);
            gui.m_playerGrid = Grid(player, "PlayerGrid", element, 20f, 0f);
            gui.m_weight = Text(player, "Weight", "", 250f, 130f, 80f, 24f);
            gui.m_armor = Text(player, "Armor", "", 250f, -130f, 80f, 24f);

            RectTransform container = Node(root, "Container", -560f, -200f, 590f, 220f);
            gui.m_container = container;
            Image(container, "Bkg", "panel_bkg", 0f, 0f, 590f, 220f);
            // Between the name row and the buttons: two rows of cells.
            gui.m_containerGrid = Grid(container, "ContainerGrid", element, 40f, 40f);
            gui.m_containerName = Text(container, "container_name", "", -150f, 95f, 250f, 24f);
            // The chest's weight reads inside its own small panel, as the game lays it out.
            gui.m_containerWeight = Text(Node(container, "Weight", 250f, 95f, 80f, 24f), "Text", "", 0f, 0f, 80f, 24f);
            gui.m_takeAllButton = Button(container, "TakeAll", "Take all", 150f, -95f, 120f, 30f);
            gui.m_stackAllButton = Button(container, "StackAll", "Place stacks", 20f, -95f, 120f, 30f);

            Crafting(gui, root, tooltip);

            // The info bar, clear of the map: its buttons in a row, from left to right.
            RectTransform info = Node(root, "Info", 455f, 370f, 430f, 120f);
            gui.m_infoPanel = info;
            InfoButton(info, "Texts", "$inventory_texts", -160f, gui.OnOpenTexts);
            InfoButton(info, "Skills", "$inventory_skills", -80f, gui.OnOpenSkills);
            InfoButton(info, "Trophies", "$inventory_trophies", 0f, gui.OnOpenTrophies);
            InfoButton(info, "Achievements", "$inventory_achievements", 80f, gui.OnOpenAchievements);
            Image pvp = Image(info, "PVP", "pvp_bkg", 160f, -20f, 48f, 48f);
            gui.m_pvp = pvp.gameObject.AddComponent<Toggle>();
            gui.m_pvp.targetGraphic = pvp;
            Image(pvp.transform, "Icon", "pvp", 0f, 0f, 32f, 32f);
            gui.m_pvp.graphic = Image(pvp.transform, "Checkmark", "pvp_on", 0f, 0f, 48f, 48f);

            SkillsDialog skills = Dialog(go.transform, "SkillsDialog", null).AddComponent<SkillsDialog>();
            skills.m_list = Text(skills.transform, "SkillList", "", 0f, 20f, 800f, 480f);
            skills.transform.Find("Close").GetComponent<Button>().onClick.AddListener(skills.OnClose);
            gui.m_skillsDialog = skills;
            TextsDialog texts = Dialog(go.transform, "TextsDialog", null).AddComponent<TextsDialog>();
            texts.m_topics = Text(texts.transform, "TopicList", "", -280f, 20f, 300f, 480f);
            texts.m_text = Text(texts.transform, "Text", "", 150f, 20f, 520f, 480f);
            texts.transform.Find("Close").GetComponent<Button>().onClick.AddListener(texts.OnClose);
            gui.m_textsDialog = texts;
            gui.m_trophiesPanel = Dialog(go.transform, "TrophiesFrame", gui.OnCloseTrophies);
            gui.m_trophyList = Text(gui.m_trophiesPanel.transform, "TrophyList", "", 0f, 20f, 800f, 480f);
            GameObject achievements = Dialog(go.transform, "AchievementsPanel", gui.OnCloseAchievements);
            gui.m_achievementsPanel = achievements.transform as RectTransform;
            gui.m_achievementsList = Text(achievements.transform, "AchievementList", "", 0f, 20f, 800f, 440f);
            gui.m_achievementsCheatedText = Text(achievements.transform, "CheatedText", "", 0f, -250f, 400f, 24f);
            go.SetActive(true);
        }

        private static void Crafting(InventoryGui gui, RectTransform root, GameObject tooltip)
        {
            // Right of the player's panel and under the small map, clear of both.
            RectTransform crafting = Node(root, "Crafting", 550f, -60f, 620f, 600f);
            gui.m_crafting = crafting;
            Image(crafting, "Bkg", "panel_bkg", 0f, 0f, 620f, 600f);
            gui.m_craftingStationName = Text(crafting, "StationName", "", -100f, 270f, 300f, 30f);
            gui.m_craftingStationIcon = Image(crafting, "StationIcon", null, -270f, 270f, 48f, 48f);
            gui.m_craftingStationLevelRoot = Node(crafting, "LevelRoot", -230f, 250f, 30f, 30f);
            gui.m_craftingStationLevel = Text(gui.m_craftingStationLevelRoot, "Level", "1", 0f, 0f, 30f, 30f);
            gui.m_tabCraft = Button(crafting, "TabCraft", "Craft", -220f, 225f, 120f, 30f);
            gui.m_tabUpgrade = Button(crafting, "TabUpgrade", "Upgrade", -90f, 225f, 120f, 30f);
            RectTransform list = Node(crafting, "RecipeList", -150f, -20f, 300f, 440f);
            gui.m_recipeListRoot = Node(list, "Recipes", 0f, 0f, 300f, 440f);
            RectTransform recipe = Node(templates, "RecipeElement", 0f, 0f, 290f, 28f);
            Image bkg = Image(recipe, "Bkg", "recipe_bkg", 0f, 0f, 290f, 28f);
            recipe.gameObject.AddComponent<Button>().targetGraphic = bkg;
            Image(recipe, "icon", null, -125f, 0f, 24f, 24f);
            Text(recipe, "name", "", 20f, 0f, 240f, 28f);
            gui.m_recipeElementPrefab = recipe.gameObject;
            RectTransform details = Node(crafting, "Decription", 150f, 20f, 300f, 420f);
            Image(details, "Bkg", "panel_bkg", 0f, 0f, 300f, 420f);
            gui.m_recipeName = Text(details, "RecipeName", "", 0f, 190f, 280f, 30f);
            gui.m_recipeIcon = Image(details, "RecipeIcon", null, -100f, 130f, 64f, 64f);
            gui.m_recipeDecription = Text(details, "Description", "", 0f, 60f, 280f, 80f);
            gui.m_itemCraftType = Text(details, "ItemCraftType", "", 40f, 130f, 180f, 24f);
            gui.m_minStationLevelIcon = Image(details, "MinLevelIcon", "station_level", 100f, -200f, 20f, 20f);
            gui.m_minStationLevelText = Text(details, "MinLevel", "", 130f, -200f, 40f, 20f);
            gui.m_recipeRequirementList = Requirements(details, 4, -40f);
            // A recipe's requirement names its item on hover.
            foreach (GameObject row in gui.m_recipeRequirementList) row.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
            gui.m_craftButton = Button(crafting, "CraftButton", "Craft", 150f, -250f, 200f, 40f);
            gui.m_repairButton = Button(crafting, "RepairButton", "Repair", -270f, 200f, 40f, 40f);
            gui.m_variantButton = Button(crafting, "VariantButton", "Style", 270f, -250f, 60f, 40f);
            gui.m_variantButton.gameObject.SetActive(false);
            gui.m_craftProgressPanel = Node(crafting, "CraftProgress", 150f, -210f, 280f, 16f);
            RectTransform progress = Bar(gui.m_craftProgressPanel, "Bar", 0f, 0f, 280f, 16f);
            GuiBar bar = gui.m_craftProgressPanel.gameObject.AddComponent<GuiBar>();
            bar.m_bar = progress.GetChild(0) as RectTransform;
            bar.m_barImage = progress.GetChild(0).GetComponent<Image>();
            gui.m_craftProgressBar = bar;
        }

        private static void Minimap(Transform parent)
        {
            GameObject go = Screen(parent, "Minimap");
            Minimap map = go.AddComponent<Minimap>();
            RectTransform small = Node(go.transform, "small", 800f, 380f, 240f, 240f);
            map.m_smallRoot = small.gameObject;
            Image(small, "bkg", "minimap_bkg", 0f, 0f, 250f, 250f);
            map.m_mapImageSmall = Map(small, "map", 240f);
            map.m_biomeNameSmall = Text(small, "biome", "", 0f, -135f, 240f, 24f);
            map.m_pinRootSmall = Node(small, "pin_root", 0f, 0f, 240f, 240f);
            map.m_pinNameRootSmall = Node(small, "pin_name_root", 0f, 0f, 240f, 240f);
            map.m_smallMarker = Image(small, "player_marker", "player_marker", 0f, 0f, 16f, 16f).rectTransform;
            map.m_smallShipMarker = Image(small, "ship_marker", "ship_marker", 0f, 0f, 16f, 16f).rectTransform;
            map.m_smallShipMarker.gameObject.SetActive(false);
            map.m_windMarker = Image(small, "WindIndicator", "wind", 100f, 100f, 24f, 24f).rectTransform;
            RectTransform large = Node(go.transform, "large");
            Stretch(large);
            map.m_largeRoot = large.gameObject;
            Map(large, "map", 1000f);
            Text(large, "biome", "", 0f, 480f, 400f, 30f);
            Node(large, "pin_root", 0f, 0f, 1000f, 1000f);
            Node(large, "pin_name_root", 0f, 0f, 1000f, 1000f);
            Image(large, "player_marker", "player_marker", 0f, 0f, 24f, 24f);
            map.m_largeShipMarker = Image(large, "ship_marker", "ship_marker", 0f, 0f, 24f, 24f).rectTransform;
            map.m_largeShipMarker.gameObject.SetActive(false);
            go.SetActive(true);
        }

        private static void Menu(Transform parent)
        {
            GameObject go = Screen(parent, "Menu");
            Menu menu = go.AddComponent<Menu>();
            RectTransform root = Node(go.transform, "MenuRoot", 0f, 0f, 400f, 300f);
            Image(root, "Bkg", "panel_bkg", 0f, 0f, 400f, 300f);
            Button(root, "Continue", "Continue", 0f, 60f, 300f, 40f).onClick.AddListener(menu.Hide);
            Button(root, "Logout", "Logout", 0f, 0f, 300f, 40f);
            menu.m_root = root;
            go.SetActive(true);
        }

        private static void Console(Transform parent)
        {
            GameObject go = Screen(parent, "Console");
            global::Console console = go.AddComponent<global::Console>();
            Terminal(console, go.transform, "ConsoleWindow", 0f, 300f);
            go.SetActive(true);
        }

        private static void Chat(Transform parent)
        {
            GameObject go = Screen(parent, "Chat");
            global::Chat chat = go.AddComponent<global::Chat>();
            Terminal(chat, go.transform, "ChatWindow", -650f, -300f);
            go.SetActive(true);
        }

        private static void Terminal(Terminal terminal, Transform parent, string name, float x, float y)
        {
            RectTransform window = Node(parent, name, x, y, 600f, 400f);
            Image(window, "Bkg", "panel_bkg", 0f, 0f, 600f, 400f);
            terminal.m_chatWindow = window.gameObject;
            terminal.m_output = Text(window, "Output", "", 0f, 20f, 580f, 340f);
            terminal.m_input = Field(window, "Input", 0f, -180f, 580f, 30f);
            window.gameObject.SetActive(false);
        }

        // Parts

        private static GameObject Element(GameObject tooltip)
        {
            RectTransform element = Image(templates, "InventoryElement", "slot_bkg", 0f, 0f, 64f, 64f).rectTransform;
            InventoryElement cell = element.gameObject.AddComponent<InventoryElement>();
            element.gameObject.AddComponent<UIInputHandler>();
            cell.m_selected = Image(element, "selected", "selected", 0f, 0f, 70f, 70f).gameObject;
            cell.m_selected.SetActive(false);
            cell.m_icon = Image(element, "icon", null, 0f, 0f, 56f, 56f);
            cell.m_amount = Text(element, "amount", "", 10f, -22f, 60f, 20f);
            Text(element, "binding", "", -22f, 22f, 20f, 20f);
            cell.m_quality = Text(element, "quality", "", 22f, 22f, 20f, 20f);
            cell.m_equiped = Image(element, "equiped", "equiped", 0f, 0f, 64f, 64f);
            cell.m_queued = Image(element, "queued", "queued", 0f, 0f, 64f, 64f);
            cell.m_noteleport = Image(element, "noteleport", "noteleport", 22f, -22f, 16f, 16f);
            cell.m_food = Image(element, "foodicon", "food", -22f, -22f, 16f, 16f);
            RectTransform durability = Bar(element, "durability", 0f, -28f, 56f, 6f);
            GuiBar bar = durability.gameObject.AddComponent<GuiBar>();
            bar.m_bar = durability.GetChild(0) as RectTransform;
            bar.m_barImage = durability.GetChild(0).GetComponent<Image>();
            cell.m_durability = bar;
            cell.m_tooltip = element.gameObject.AddComponent<UITooltip>();
            cell.m_tooltip.m_tooltipPrefab = tooltip;
            return element.gameObject;
        }

        private static GameObject Tooltip()
        {
            RectTransform tooltip = Node(templates, "InventoryTooltip", 0f, 0f, 300f, 200f);
            tooltip.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            Image(tooltip, "Bkg", "tooltip_bkg", 0f, 0f, 300f, 200f);
            Text(tooltip, "Topic", "", 0f, 80f, 280f, 30f);
            Text(tooltip, "Text", "", 0f, -20f, 280f, 160f);
            return tooltip.gameObject;
        }

        /// <summary>A grid that stretches with its panel, inside the given top and bottom margins; its root covers it.</summary>
        private static InventoryGrid Grid(Transform parent, string name, GameObject element, float top, float bottom)
        {
            RectTransform rect = Node(parent, name);
            Stretch(rect);
            rect.offsetMin = new Vector2(15f, bottom);
            rect.offsetMax = new Vector2(-15f, -top);
            InventoryGrid grid = rect.gameObject.AddComponent<InventoryGrid>();
            grid.m_elementPrefab = element;
            grid.m_gridRoot = Node(rect, "Root");
            Stretch(grid.m_gridRoot);
            grid.m_tooltipAnchor = rect;
            grid.m_uiGroup = rect.gameObject.AddComponent<UIGroupHandler>();
            return grid;
        }

        /// <summary>Requirement rows: each has the res_icon, res_name and res_amount children the game fills.</summary>
        private static GameObject[] Requirements(Transform parent, int count, float y)
        {
            var rows = new GameObject[count];
            for (int i = 0; i < count; i++)
            {
                RectTransform row = Node(parent, "res_" + i, -105f + i * 70f, y, 64f, 90f);
                Image(row, "res_icon", null, 0f, 10f, 48f, 48f);
                Text(row, "res_name", "", 0f, -25f, 64f, 20f);
                Text(row, "res_amount", "", 0f, -40f, 64f, 20f);
                row.gameObject.SetActive(false);
                rows[i] = row.gameObject;
            }
            return rows;
        }

        private static GameObject Hints(Transform parent, string name, params (string Key, string Label)[] hints)
        {
            RectTransform group = Node(parent, name, 600f, -480f, 600f, 40f);
            // Each hint reads as its action, then its keycap to the right on the same line.
            for (int i = 0; i < hints.Length; i++)
            {
                Text(group, "Text" + i, hints[i].Label, -250f + i * 180f, 0f, 110f, 32f);
                Image key = Image(group, "keyboard_hint" + i, "keycap", -160f + i * 180f, 0f, 40f, 32f);
                Text(key.transform, "Key", hints[i].Key, 0f, 0f, 40f, 32f);
            }
            group.gameObject.SetActive(false);
            return group.gameObject;
        }

        private static void InfoButton(Transform parent, string name, string tooltip, float x, UnityEngine.Events.UnityAction open)
        {
            Image frame = Image(parent, name, "button_bkg", x, -20f, 48f, 48f);
            Button button = frame.gameObject.AddComponent<Button>();
            button.targetGraphic = frame;
            button.onClick.AddListener(open);
            Image(frame.transform, "Icon", name.ToLowerInvariant(), 0f, 0f, 32f, 32f);
            frame.gameObject.AddComponent<UITooltip>().m_text = tooltip;
        }

        /// <summary>An info dialog with its Close button (wired by the caller when the dialog's own method closes it).</summary>
        private static GameObject Dialog(Transform parent, string name, UnityEngine.Events.UnityAction close)
        {
            RectTransform dialog = Node(parent, name, 0f, 0f, 900f, 600f);
            Image(dialog, "Bkg", "panel_bkg", 0f, 0f, 900f, 600f);
            Button shut = Button(dialog, "Close", "Close", 0f, -270f, 160f, 36f);
            if (close != null) shut.onClick.AddListener(close);
            dialog.gameObject.SetActive(false);
            return dialog.gameObject;
        }

        private static RawImage Map(Transform parent, string name, float size)
        {
            RawImage map = Node(parent, name, 0f, 0f, size, size).gameObject.AddComponent<RawImage>();
            map.texture = new Texture2D(256, 256) { name = "map" };
            return map;
        }

        /// <summary>A bar: a background with a "bar" fill child.</summary>
        private static RectTransform Bar(Transform parent, string name, float x, float y, float w, float h)
        {
            RectTransform rect = Image(parent, name, "bar_bkg", x, y, w, h).rectTransform;
            Image(rect, "bar", "bar", 0f, 0f, w, h);
            return rect;
        }

        // Building blocks

        /// <summary>A screen object under the canvas, inactive until its fields are set.</summary>
        private static GameObject Screen(Transform parent, string name)
        {
            RectTransform rect = Node(parent, name);
            Stretch(rect);
            rect.gameObject.SetActive(false);
            return rect.gameObject;
        }

        private static RectTransform Node(Transform parent, string name, float x = 0f, float y = 0f, float w = 100f, float h = 100f)
        {
            var go = new GameObject(name);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            rect.anchoredPosition = Vector2.zero;
        }

        private static Image Image(Transform parent, string name, string sprite, float x, float y, float w, float h)
        {
            Image image = Node(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
            if (sprite != null) image.sprite = Content.Icon(sprite);
            return image;
        }

        private static TextMeshProUGUI Text(Transform parent, string name, string text, float x, float y, float w, float h)
        {
            TextMeshProUGUI label = Node(parent, name, x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        private static Button Button(Transform parent, string name, string label, float x, float y, float w, float h)
        {
            Image frame = Image(parent, name, "button_bkg", x, y, w, h);
            Button button = frame.gameObject.AddComponent<Button>();
            button.targetGraphic = frame;
            Text(frame.transform, "Text", label, 0f, 0f, w, h);
            return button;
        }

        private static TMP_InputField Field(Transform parent, string name, float x, float y, float w, float h)
        {
            Image frame = Image(parent, name, "field_bkg", x, y, w, h);
            TMP_InputField field = frame.gameObject.AddComponent<TMP_InputField>();
            field.targetGraphic = frame;
            field.textComponent = Text(frame.transform, "Text", "", 0f, 0f, w - 10f, h);
            return field;
        }

        /// <summary>Sets a private field the game fills in its own scene data.</summary>
        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
