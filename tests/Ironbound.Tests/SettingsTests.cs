// Tests of the settings jobs: the badge, reloads, the settings window and its controls, migrations, translations, input held back, hotkeys and HUD placement.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Host;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Ironbound.Tests
{
    /// <summary>
    /// Each test starts a hosted session and drives it with text commands: keys, clicks, hovers,
    /// scrolls and typing. It then checks the session's UI dump, its log, the plug-in's live
    /// entries or the saved file.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// The start of the badge's line in a UI dump: a 340x54 box at 16,16, followed by its
        /// quoted text. Tests append text to it or check only that the badge is there.
        /// </summary>
        private const string Box = "GUI.Box [340x54] at 16,16 \"";

        [Fact]
        public void F8TogglesTheBadgeExceptUnderTheWindow()
        {
            using var s = Hosted.Start();
            // F8 brings up the badge, which shows the version and the hotkeys.
            s.Run("key F8");
            Assert.Contains(Box + "Ironbound loaded\\nv0.5.7 | F10 settings | F6 code | F7 config\"", s.Run("ui"));
            s.Run("key F10");
            // The badge is not drawn while the settings window is open.
            Assert.DoesNotContain(Box, s.Run("ui"));
            // F8 pressed while the window is open is ignored. After Escape closes the window the
            // badge is still there, and only the next F8 hides it.
            s.Run("key F8");
            s.Run("key Escape");
            Assert.Contains(Box, s.Run("ui"));
            s.Run("key F8");
            Assert.DoesNotContain(Box, s.Run("ui"));
        }

        [Fact]
        public void F7ReloadsTheEditedFileAndSurvivesABrokenOne()
        {
            // The badge is turned on from the start, so the edited text shows once the file is
            // reloaded.
            using var s = Hosted.Start("[HUD.Development]\nShowBadge = true\n");
            Edit(s.ConfigPath(), "HUD.Development", "BadgeText", "Edited live");
            s.Run("key F7");
            Assert.Contains("[Info: Ironbound] Ironbound configuration reloaded.", s.Log);
            // The edited text becomes the badge's first line, followed by the escaped line break
            // before the version line.
            Assert.Contains(Box + "Edited live\\n", s.Run("ui"));
            File.AppendAllText(s.ConfigPath(), "not a setting\n");
            s.Run("key F7");
            // The error quotes the line that failed.
            Assert.Contains(s.Log, l => l.StartsWith("[Error: Ironbound] Could not reload configuration: ") && l.Contains("\"not a setting\""));
            // After the failed reload the session still answers F8, which hides the badge that is
            // still showing.
            s.Run("key F8");
            Assert.DoesNotContain(Box, s.Run("ui"));
        }

        [Fact]
        public void HeadlessServerReloadsSavedEdits()
        {
            // A headless session has no F7. The file must be picked up by the plug-in's own file
            // watcher.
            using var s = Hosted.Start(setup: o => o.Headless = true);
            s.Frames(2);
            // The entry is looked up once. Its Value stays live, so the loop below sees the
            // reload.
            Chainloader.PluginInfos["com.zentafen.ironbound"].Instance.Config.TryGetEntry("QualityOfLife.NearbyChests", "Range", out ConfigEntry<float> range);
            Edit(s.ConfigPath(), "QualityOfLife.NearbyChests", "Range", "30");
            Until(s, () => range.Value == 30f);
            File.AppendAllText(s.ConfigPath(), "not a setting\n");
            // A broken file on a headless session is reported in the log rather than stopping the
            // session.
            Until(s, () => s.Log.Any(l => l.StartsWith("[Error: Ironbound] Could not reload configuration: ")));
        }

        [Fact]
        public void WindowShowsSectionsPagesAndClosesWithoutThePauseMenu()
        {
            using var s = Hosted.Start("[HUD.Window]\nGamepadButton = RightStickButton\n");
            s.Run("key F10");
            // Waits a moment after opening before the sidebar is read.
            s.Run("wait 0.2");
            string nav = s.Run("ui Navigation");
            // [^§] matches any character, line breaks included, as long as no § appears in the
            // dump. The pattern checks only the order of the four sidebar entries.
            Assert.Matches("\"Overview\"[^§]*\"Gameplay\"[^§]*\"Quality Of Life\"[^§]*\"HUD\"", nav);
            Assert.DoesNotContain("Sub Title", nav);
            s.Run("click Gameplay");
            // Clicking a section shows its folder cards in the scroll view, with Equipment first.
            Assert.Contains("Title [684x24] \"Equipment\"", s.Run("ui Scroll"));
            // The Ballista card lies below the scroll's view, so the sidebar's entry takes the click.
            s.Run("click Ballista");
            Assert.Contains("Page Title [720x38] \"Gameplay  ·  Ballista\"", s.Run("ui Window"));
            s.Run("click Equipment");
            string page = s.Run("ui Window");
            Assert.Contains("Page Title [720x38] \"Gameplay  ·  Equipment\"", page);
            Assert.Contains("Page Blurb [720x30] \"Character slots and additional utility equipment.\"", page);
            Assert.Matches("Label \\[356x22\\] \"Character Slots\"\\n *Description [^\\n]*\"Show the character panel", page);
            // Escape closes the window without opening the game's pause menu, so MenuRoot is
            // absent.
            s.Run("key Escape");
            Assert.StartsWith("no visible UI object", s.Run("ui Ironbound Config Window"));
            Assert.DoesNotContain("MenuRoot", s.Run("ui Menu"));
            // With GamepadButton set to RightStickButton, the test expects JoystickButton9 to
            // reopen the window. The window comes back on the last page shown.
            s.Run("key JoystickButton9");
            Assert.Contains("Page Title [720x38] \"Gameplay  ·  Equipment\"", s.Run("ui Window"));
            s.Run("click Close");
            Assert.StartsWith("no visible UI object", s.Run("ui Ironbound Config Window"));
            // With the window closed, Escape opens the pause menu as usual.
            s.Run("key Escape");
            Assert.Contains("MenuRoot", s.Run("ui Menu"));
        }

        [Fact]
        public void ServerHeldRowsAreLockedAndKeptByRestoreDefaults()
        {
            using var s = Hosted.Start("[QualityOfLife.NearbyChests]\nPersonalRange = 30\n");
            // The server holds Range at 20. PersonalRange is left to the client's file.
            ServerSends(s, ("QualityOfLife.NearbyChests", "Range", "20"));
            Page(s, "Quality Of Life", "Nearby Chests");
            string range = s.Run("ui Row Range");
            Assert.Contains("Server Note [300x16] \"set by server\"", range);
            // The held value is shown dimmed, with alpha 0.40.
            Assert.Contains("Value [62x22] \"20\" a=0.40", range);
            // Restore Defaults resets the file's PersonalRange to 500. Range, which the server
            // holds, keeps showing 20.
            s.Run("click Restore Defaults");
            var settings = Hosted.Settings(s.ConfigPath());
            Assert.Equal("500", settings["QualityOfLife.NearbyChests/PersonalRange"]);
            // PersonalRange is 500 on disk but shows 20, because it cannot exceed the Range of 20
            // the server holds.
            Assert.Contains("Value [62x22] \"20\"", s.Run("ui Row PersonalRange"));
            Assert.Contains("Value [62x22] \"20\"", s.Run("ui Row Range"));
        }

        [Fact]
        public void ControlsWriteTheirEntriesAndTheFile()
        {
            using var s = Hosted.Start();
            Page(s, "HUD");
            // Picks the Ironbound style from a segmented control.
            s.Run("click Segment Ironbound");
            s.Run("click Row CrosshairAmmo/Control/Switch");
            s.Run("click Vitals");
            s.Run("click Cell TopRight");
            s.Run("click Window");
            // Stepping GamepadButton back one choice saves RightTrigger.
            s.Run("click Row GamepadButton/Control/Previous");
            // Typing 9 into Scale is clamped, and the file gets 1.5.
            Type(s, "Row Scale/Control/Value Box", "9");
            s.Run("click Row ConfigWindowKey/Control/Key");
            Assert.Contains("\"PRESS A KEY…\"", s.Run("ui Row ConfigWindowKey"));
            Assert.Contains("\"Press the new key combination. Escape cancels.\"", s.Run("ui Help"));
            s.Run("key Escape");
            // Escape cancels the key capture and keeps the old F10.
            Assert.Contains("Label [300x34] \"F10\"", s.Run("ui Row ConfigWindowKey"));
            s.Run("click Row ConfigWindowKey/Control/Key");
            // Mouse1 does not end the key capture. RightControl+F9 then ends it, and it is saved
            // as "LeftControl + F9".
            s.Run("key Mouse1");
            s.Run("key RightControl+F9");
            // Scrolls the sidebar down so that the Development entry can be clicked.
            s.Run("hover Navigation");
            s.Run("scroll -20");
            s.Run("click Development");
            s.Run("click Row BadgeText/Control/Field");
            // No Return is sent; a text field writes its value as it is typed.
            s.Run("type Hail!");
            var settings = Hosted.Settings(s.ConfigPath());
            Assert.Equal("Ironbound", settings["HUD/Style"]);
            Assert.Equal("false", settings["HUD/CrosshairAmmo"]);
            Assert.Equal("TopRight", settings["HUD.Vitals/Position"]);
            Assert.Equal("RightTrigger", settings["HUD.Window/GamepadButton"]);
            Assert.Equal("1.5", settings["HUD.Window/Scale"]);
            Assert.Equal("LeftControl + F9", settings["HUD.Window/ConfigWindowKey"]);
            Assert.Equal("Hail!", settings["HUD.Development/BadgeText"]);
            s.Run("click Restore Defaults");
            // Restore Defaults also resets the text field back to "Ironbound loaded".
            Assert.Equal("Ironbound loaded", Hosted.Settings(s.ConfigPath())["HUD.Development/BadgeText"]);
        }

        /// <summary>A click snaps to the step; typed numbers read the invariant way first and stay within the server's cap.</summary>
        [Fact]
        public void NumbersSnapParseAndStayUnderTheirCap()
        {
            using var s = Hosted.Start();
            Page(s, "Quality Of Life", "Nearby Chests");
            // A click on the slider snaps to a step; here it gives 250.
            s.Run("click Row Range/Control/Slider");
            Assert.Equal("250", Hosted.Settings(s.ConfigPath())["QualityOfLife.NearbyChests/Range"]);
            Type(s, "Row Range/Control/Value Box", "50");
            // Setting Range to 50 pulls the shown PersonalRange down to 50.
            Assert.Contains("Value [62x22] \"50\"", s.Run("ui Row PersonalRange"));
            Type(s, "Row PersonalRange/Control/Value Box", "80");
            // Typing 80 into PersonalRange, above the Range of 50, leaves the file at 50.
            Assert.Equal("50", Hosted.Settings(s.ConfigPath())["QualityOfLife.NearbyChests/PersonalRange"]);
            // Text that is not a number is typed into the box. The later entries show the box
            // still takes input afterwards.
            Type(s, "Row Range/Control/Value Box", "1,5x");
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture uses a comma for decimals and a dot to group thousands.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // "60.5" is read the invariant way first and saved as 60.5, not as the German
                // reading 605.
                Type(s, "Row Range/Control/Value Box", "60.5");
                // "40,25" ends up as 40.25, the German reading, and it stays under the 60.5 cap.
                Type(s, "Row PersonalRange/Control/Value Box", "40,25");
            }
            finally
            {
                // Restored in finally, so a failed step does not leave the German culture on the
                // thread for later tests.
                CultureInfo.CurrentCulture = culture;
            }
            var settings = Hosted.Settings(s.ConfigPath());
            Assert.Equal("60.5", settings["QualityOfLife.NearbyChests/Range"]);
            Assert.Equal("40.25", settings["QualityOfLife.NearbyChests/PersonalRange"]);
        }

        [Fact]
        public void OverviewCountsPlayerBuiltChestsInRange()
        {
            using var s = Hosted.Start("[QualityOfLife.NearbyChests]\nPersonalRange = 30\n");
            // Wood to build the two chests.
            s.Run("give Wood 20");
            // Builds the first chest, moves the player, builds a second chest, then spawns a third
            // one. Only the two built by the player count, so "in range" is expected to read 2.
            s.Run("build piece_chest_wood");
            s.Run("move 3 31 0");
            s.Run("build piece_chest_wood");
            s.Run("spawn piece_chest_wood");
            s.Run("key F10");
            s.Run("wait 0.2");
            string overview = s.Run("ui Scroll");
            Assert.Contains("Value [133.5x48] \"Vanilla\"", overview);
            Assert.Contains("Caption [133.5x20] \"Range 30 m\"", overview);
            // The "in range" caption, with alpha 0.60, is followed by the count 2.
            Assert.Matches("\"in range\" a=0.60\\n *Value \\[133.5x48\\] \"2\"", overview);
            Assert.Contains("Value [133.5x48] \"v0.5.7\"", overview);
            Assert.Contains("Label [124x48] \"Nearby Chests  ·  Personal Range\"", overview);
            Assert.Matches("\"Weapon Dial\"\\n *Key [^\\n]*\\n *Label [^\\n]*\"V\"", overview);
            s.Run("hover Scroll");
            // Scrolls the overview down to the later key cards.
            s.Run("scroll -20");
            overview = s.Run("ui Scroll");
            Assert.Matches("\"Config Window\"\\n *Key [^\\n]*\\n *Label [^\\n]*\"F10\"", overview);
            Assert.Matches("\"Slot6\"\\n *Key [^\\n]*\\n *Label [^\\n]*\"LeftAlt \\+ Alpha9\"", overview);
            // Without a player, the overview's chest count becomes a dash after the wait.
            ZNetScene.instance.Destroy(s.Player.gameObject);
            s.Run("scroll 20");
            s.Run("wait 0.6");
            Assert.Matches("\"in range\" a=0.60\\n *Value \\[133.5x48\\] \"—\"", s.Run("ui Scroll"));
        }

        [Fact]
        public void OldLayoutDefaultsMoveAndPlayerChoicesStay()
        {
            // A file in layout version 1. It uses the old flat HUD keys and the old values, and
            // binds provision slots 1 to 6 to Alpha1 to Alpha6.
            string old = "[HUD]\nLayoutVersion = 1\nShowNumbers = false\nVitalsPosition = BottomCenter\nVitalsMarginX = 0\nVitalsMarginY = 144\n"
                + "[HUD.Hotbar]\nSlotSpacing = 7\n[HUD.SkillToast]\nPosition = MiddleRight\nMarginX = 40\nMarginY = -190\n"
                + "[HUD.Inventory]\nBackgroundOpacity = 0.42\n[HUD.BuildMenu]\nColumns = 12\nRows = 6\n[HUD.Status]\nMarginX = 0\n"
                + "[HUD.Notifications]\nPosition = MiddleLeft\nMarginX = 40\nMarginY = 0\n[QualityOfLife.Provisions]\n"
                + string.Concat(Enumerable.Range(1, 6).Select(i => $"Slot{i}Key = LeftAlt + Alpha{i}\n"));
            using var s = Hosted.Start(old);
            var settings = Hosted.Settings(s.ConfigPath());
            string Read(string keys) => string.Join(" ", keys.Split(' ').Select(k => settings[k]));
            // The file is moved on to layout version 13 as it loads.
            Assert.Equal("13", settings["HUD/LayoutVersion"]);
            // The flat Vitals keys move into HUD.Vitals. ShowNumbers, Position and MarginX keep
            // false, BottomCenter and 0, while MarginY 144 becomes 118.
            Assert.Equal("false BottomCenter 0 118", Read("HUD.Vitals/ShowNumbers HUD.Vitals/Position HUD.Vitals/MarginX HUD.Vitals/MarginY"));
            // The old flat key is gone from the file.
            Assert.DoesNotContain("HUD/ShowNumbers", settings.Keys);
            // The old SkillToast placement MiddleRight 40 -190 is replaced by BottomCenter 0 228.
            Assert.Equal("BottomCenter 0 228", Read("HUD.SkillToast/Position HUD.SkillToast/MarginX HUD.SkillToast/MarginY"));
            // Old values give way to new ones: SlotSpacing goes from 7 to 4, opacity from 0.42 to
            // 0.95, the build menu from 12x6 to 5x4, and Status MarginX from 0 to 150.
            Assert.Equal("4 0.95 5 4 150", Read("HUD.Hotbar/SlotSpacing HUD.Inventory/BackgroundOpacity HUD.BuildMenu/Columns HUD.BuildMenu/Rows HUD.Status/MarginX"));
            // The Notifications placement MiddleLeft 40 0 is kept as written.
            Assert.Equal("MiddleLeft 40 0", Read("HUD.Notifications/Position HUD.Notifications/MarginX HUD.Notifications/MarginY"));
            // Slot keys move up by three: Slot1 goes from Alpha1 to Alpha4, and Slot6 from Alpha6
            // to Alpha9.
            Assert.Equal("LeftAlt + Alpha4", settings["QualityOfLife.Provisions/Slot1Key"]);
            Assert.Equal("LeftAlt + Alpha9", settings["QualityOfLife.Provisions/Slot6Key"]);
        }

        [Fact]
        public void TurkishTextsFollowTheGameLanguageAndLeaveWithQuit()
        {
            using var s = Hosted.Start();
            // LeftControl+F opens the chest search, shown here with its English heading.
            s.Run("key LeftControl+F");
            Assert.Contains("\"FIND IN NEARBY CHESTS\"", s.Run("ui Ironbound Chest Search"));
            s.Run("key Escape");
            s.Run("key F10");
            // Switches the game language while the window is open.
            s.Run("language Turkish");
            s.Run("wait 0.2");
            string window = s.Run("ui Window");
            Assert.Contains("Label [130x36] \"Kapat  ·  Esc\"", window);
            // The Close label follows the language, while the page title stays "Overview".
            Assert.Contains("Page Title [720x38] \"Overview\"", window);
            s.Run("key F10");
            s.Run("spawn piece_chest_wood box");
            Assert.StartsWith("Chest ( Empty )\n", s.Run("look box"));
            s.Run("key LeftControl+F");
            Assert.Contains("\"YAKINDAKİ SANDIKLARDA BUL\"", s.Run("ui Ironbound Chest Search"));
            // The plug-in's token is in the game's table while the session runs and is gone after
            // quit.
            Assert.True(Localization.instance.TryTranslate("ironbound_ui_config_close", out _));
            s.Run("quit");
            Assert.False(Localization.instance.TryTranslate("ironbound_ui_config_close", out _));
        }

        /// <summary>A word another plug-in put under one of the plug-in's tokens is shown over, then given back on quit.</summary>
        [Fact]
        public void QuitPutsBackReplacedWords()
        {
            // The word plug-in is added in setup, so it loads before Ironbound and puts "Old note"
            // under the token first.
            using var s = Hosted.Start(setup: o => o.Plugins.Add(WordPlugin("ironbound_ui_config_note", "Old note")));
            Assert.True(Localization.instance.TryTranslate("ironbound_ui_config_note", out string word));
            // While Ironbound runs, its own text is shown instead of the other plug-in's word.
            Assert.Equal("Changes apply instantly and are saved to the config file.", word);
            s.Run("quit");
            Assert.True(Localization.instance.TryTranslate("ironbound_ui_config_note", out word));
            // After quit the other plug-in's word is back under the token.
            Assert.Equal("Old note", word);
        }

        [Fact]
        public void GameInputWaitsWhileTheWindowOrSearchIsOpen()
        {
            using var s = Hosted.Start();
            // Gives a hammer so that key 1 has something to equip.
            s.Run("give Hammer");
            // Runs the same checks once with the settings window open and once with the chest
            // search open.
            foreach (string open in new[] { "F10", "LeftControl+F" })
            {
                s.Run("key " + open);
                // Walking, the hotbar key and the scroll wheel are all tried while the window or
                // search is open.
                s.Run("hold W");
                s.Run("wait 0.5");
                s.Run("release W");
                s.Run("key 1");
                s.Run("scroll 2");
                // Nothing moved: the player is still at 0 31 0, nothing is equipped and the camera
                // distance stays 4.
                Assert.Contains("position 0 31 0\n", s.Run("player"));
                Assert.DoesNotContain("equipped", s.Run("inv"));
                Assert.Equal(4f, GameCamera.instance.m_distance);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(PlayerController.InputBlocked);
                // The window closes on F10 again, and the search closes on Escape.
                s.Run("key " + (open == "F10" ? "F10" : "Escape"));
                Assert.False(PlayerController.InputBlocked);
            }
            // With both closed, the same inputs work: key 1 equips and scrolling moves the camera
            // from 4 to 2.
            s.Run("key 1");
            s.Run("scroll 2");
            Assert.Contains("equipped", s.Run("inv"));
            Assert.Equal(2f, GameCamera.instance.m_distance);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void HotkeysLiveInJotunnFollowTheWindowAndLeaveWithQuit()
        {
            using var s = Hosted.Start();
            s.Run("give Hammer");
            foreach (string name in new[] { "IronboundSettings", "IronboundWeaponDial", "MountBind", "MountWhistle" })
            {
                // Jotunn registers each button under its name, followed by "!" and the plug-in's
                // id.
                Assert.True(ZInput.instance.HasButton(name + "!com.zentafen.ironbound"), name);
            }
            Page(s, "Quality Of Life", "Weapon Dial");
            s.Run("click Row Key/Control/Key");
            s.Run("key Mouse3");
            // Once the dial key is set to a mouse button, its button is no longer registered in
            // Jotunn.
            Assert.False(ZInput.instance.HasButton("IronboundWeaponDial!com.zentafen.ironbound"));
            // The sidebar keeps Quality Of Life open: scroll down to HUD, then up to its Window.
            s.Run("hover Navigation");
            s.Run("scroll -20");
            s.Run("click HUD");
            s.Run("scroll -2");
            s.Run("click Window");
            s.Run("click Row ConfigWindowKey/Control/Key");
            // Rebinds the window key to F9.
            s.Run("key F9");
            // F10 no longer closes the window after the rebind, so the window is still open.
            s.Run("key F10");
            Assert.Contains("Title [450x38] \"IRONBOUND\"", s.Run("ui Ironbound Config Window"));
            // F9 now closes it.
            s.Run("key F9");
            Assert.StartsWith("no visible UI object", s.Run("ui Ironbound Config Window"));
            s.Run("hold Mouse3");
            s.Run("wait 0.2");
            // Holding Mouse3 opens the weapon dial.
            Assert.Contains("Detail [165x32] \"Aim to choose\"", s.Run("ui Ironbound Weapon Dial"));
            s.Run("release Mouse3");
            s.Run("quit");
            // Quit removes the plug-in's buttons from Jotunn.
            Assert.False(ZInput.instance.HasButton("IronboundSettings!com.zentafen.ironbound"));
            Assert.False(ZInput.instance.HasButton("MountBind!com.zentafen.ironbound"));
        }

        /// <summary>A name another mod holds in Jotunn is left to it; the window key is then read from the keyboard itself.</summary>
        [Fact]
        public void TakenButtonNameFallsBackToTheKey()
        {
            // Registers IronboundSettings for the plug-in's id before the plug-in loads. This
            // makes the plug-in's own registration of that name fail.
            using var s = Hosted.Start(setup: o => InputManager.Instance.AddButton("com.zentafen.ironbound", new ButtonConfig { Name = "IronboundSettings", Key = KeyCode.F11 }));
            Assert.Contains(s.Log, l => l.StartsWith("[Warning: Ironbound] Jotunn button registration failed; using native key: "));
            s.Run("key F10");
            // F10 still opens the window, read straight from the keyboard.
            Assert.Contains("Title [450x38] \"IRONBOUND\"", s.Run("ui Ironbound Config Window"));
        }

        [Fact]
        public void HudBlocksMoveOnTheNextFrame()
        {
            using var s = Hosted.Start("[HUD]\nStyle = Ironbound\n");
            s.Run("wait 0.1");
            // The first line of the HUD dump gives the block's position.
            Assert.EndsWith(" at 960,156", s.Run("ui Ironbound HUD").Split('\n')[0]);
            Page(s, "HUD", "Vitals");
            // Moves the Vitals block to the top right and sets its MarginX to 100.
            s.Run("click Cell TopRight");
            Type(s, "Row MarginX/Control/Value Box", "100");
            s.Run("key F10");
            // After the window closes, the block sits at its new position.
            Assert.EndsWith(" at 1563.5,924", s.Run("ui Ironbound HUD").Split('\n')[0]);
        }

        /// <summary>Opens the settings window on a page, through the sidebar and the folder cards as the player does.</summary>
        private static void Page(Session s, string section, string child = null)
        {
            // Opens the window and waits a moment before clicking in the sidebar.
            s.Run("key F10");
            s.Run("wait 0.2");
            s.Run("click " + section);
            // With no child, the section's own page is left open.
            if (child == null) return;
            s.Run("hover Scroll");
            // Scrolls the cards down before clicking the child card.
            s.Run("scroll -20");
            s.Run("click " + child);
        }

        /// <summary>Replaces what a number box holds with the text and presses Return.</summary>
        private static void Type(Session s, string box, string text)
        {
            s.Run("click " + box);
            // The escaped "\n" reaches the type command as text, which the summary above says is
            // pressed as Return.
            s.Run("type " + text + "\\n");
        }

        /// <summary>Rewrites one key of one section in the settings file, as an editor would.</summary>
        private static void Edit(string path, string section, string key, string value)
        {
            string text = File.ReadAllText(path);
            // Searches for the key only after the section's header, so a key of the same name in
            // an earlier section is left alone.
            int start = text.IndexOf("[" + section + "]", StringComparison.Ordinal);
            // The key is put into the pattern unescaped. With Multiline, ^ and $ match at each
            // line, so the first line starting with "key = " after the header is matched.
            Match line = new Regex("^" + key + " = .*$", RegexOptions.Multiline).Match(text, start);
            // Only that line is replaced; the text before and after it is written back unchanged.
            File.WriteAllText(path, text.Substring(0, line.Index) + key + " = " + value + text.Substring(line.Index + line.Length));
        }

        /// <summary>Runs frames until the condition holds (the file watcher reports from another thread).</summary>
        private static void Until(Session s, Func<bool> done)
        {
            // Each round checks the condition, sleeps 20 ms so the watcher thread has time to
            // report, then runs a frame. The wait is capped at 5 seconds.
            for (var watch = Stopwatch.StartNew(); !done(); s.Frames(1))
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Makes the game a client of a server peer and hands it that server's locked settings
        /// table, as the server's ServerConfig sends it.
        /// </summary>
        private static void ServerSends(Session s, params (string Section, string Key, string Value)[] values)
        {
            ZNet net = ZNet.instance;
            // Turns the session into a client, so a table from the peer is handled as one a server
            // sends.
            net.m_isServer = false;
            var server = new ZNetPeer(null, true) { m_uid = 7 };
            // Runs the game's private OnNewConnection on the peer through reflection, the same
            // path a real new connection takes.
            typeof(ZNet).GetMethod("OnNewConnection", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(net, new object[] { server });
            var table = new ZPackage();
            // The same layout as the table the server sends: version, lock flag, count, then
            // triples of section, key and value.
            table.Write("0.5.7");
            table.Write(true);
            // Here the count always matches the number of triples given.
            table.Write(values.Length);
            foreach (var (section, key, value) in values)
            {
                table.Write(section);
                table.Write(key);
                table.Write(value);
            }
            var call = new ZPackage();
            // The call is the stable hash of the method name, followed by the table, handed
            // straight to the peer's channel.
            call.Write("Ragnarok_ServerConfig".GetStableHashCode());
            call.Write(table);
            server.m_rpc.HandlePackage(call);
            // Runs a "wait" command on the session before the test goes on to the window.
            s.Run("wait");
        }

        /// <summary>A plug-in, loaded before Ironbound, whose Awake puts a word in the game's table.</summary>
        private static Assembly WordPlugin(string token, string text)
        {
            // Builds a plug-in in memory, as a public type that derives from BaseUnityPlugin.
            var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Words"), AssemblyBuilderAccess.Run);
            TypeBuilder type = assembly.DefineDynamicModule("Words").DefineType("Words.Main", TypeAttributes.Public, typeof(BaseUnityPlugin));
            // The BepInPlugin attribute gives it an id, a name and a version so BepInEx will load
            // it.
            type.SetCustomAttribute(new CustomAttributeBuilder(typeof(BepInPlugin).GetConstructor(new[] { typeof(string), typeof(string), typeof(string) }),
                new object[] { "test.words", "Words", "1.0" }));
            // Unity calls a private method named Awake. This one loads Localization.instance, the
            // token and the text, then calls AddWord with them.
            ILGenerator il = type.DefineMethod("Awake", MethodAttributes.Private).GetILGenerator();
            il.Emit(OpCodes.Ldsfld, typeof(Localization).GetField("instance"));
            il.Emit(OpCodes.Ldstr, token);
            il.Emit(OpCodes.Ldstr, text);
            il.Emit(OpCodes.Callvirt, typeof(Localization).GetMethod("AddWord"));
            il.Emit(OpCodes.Ret);
            // A public parameterless constructor, so the type can be created when it is loaded.
            type.DefineDefaultConstructor(MethodAttributes.Public);
            type.CreateType();
            return assembly;
        }
    }
}
