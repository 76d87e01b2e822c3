// Tests of the message jobs: the game's own messages shown as the plug-in's cards, toasts and banners, its test action and its popup command.
using System.Collections.Generic;
using System.Reflection;
using Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Ironbound.Tests
{
    public class MessagesTests
    {
        private const string Cards = "[HUD.Notifications]\nStyle = Ironbound\n";

        /// <summary>Rain soaks the player: the game's top-left line becomes a blue card for 4 s; the game's own line stays empty, its log keeps it.</summary>
        [Fact]
        public void TopLeftMessageBecomesACard()
        {
            using var s = Hosted.Start(Cards);
            s.Run("console env Rain");
            s.Run("key F5");
            Assert.Contains("Text [260x36] \"You are wet\"", s.Run("ui Ironbound Notifications"));
            Assert.Equal(new Color(0x8f / 255f, 0xc1 / 255f, 0xe8 / 255f, .45f), Part<Image>("Ironbound Notifications/Notification/Edge").color);
            Assert.StartsWith("TopLeftMessage [500x30] at", s.Run("ui TopLeftMessage"));
            Assert.Contains("You are wet", MessageHud.instance.GetLog());
            s.Run("wait 4");
            Assert.StartsWith("Ironbound Notifications [360x0]", s.Run("ui Ironbound Notifications"));
        }

        /// <summary>An item's name is bolded; the same text again within 4 s merges into one card, adding up its amounts; a fifth card drops the first.</summary>
        [Fact]
        public void CardsBoldItemsMergeRepeatsAndKeepFour()
        {
            using var s = Hosted.Start(Cards);
            s.Run("wait");
            foreach (string text in new[] { "$msg_added $item_wood", "$item_stone", "$item_stone", "$piece_tombstone", "$msg_tombstone_emptied", "$msg_noroom" })
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, text == "$item_stone" ? 2 : 0);
            }
            s.Run("wait");
            string cards = s.Run("ui Ironbound Notifications");
            Assert.DoesNotContain("Added", cards);
            Assert.Contains("\"<b>Stone</b>\"", cards);
            Assert.Contains("Amount [36x46] \"×4\"", cards);
            Assert.Equal(4, cards.Split("Notification [").Length - 1);
        }

        /// <summary>Two pickups of wood show "Wood +2" for 2.2 s.</summary>
        [Fact]
        public void PickupsAddUpInOneToast()
        {
            using var s = Hosted.Start(Cards);
            foreach (string drop in new[] { "a", "b" })
            {
                s.Run("spawn Wood " + drop + " 0 31 2");
                s.Run("look " + drop);
                s.Run("key E");
            }
            Assert.Contains("Picked item and quantity [580x44] \"<color=#E6C779><b>Wood</b></color>  <b>+2</b>\"", s.Run("ui Ironbound Item Pickups"));
            s.Run("wait 2.2");
            Assert.Equal("no visible UI object Ironbound Item Pickups", s.Run("ui Ironbound Item Pickups"));
        }

        /// <summary>Picking up wood teaches three recipes: their cards follow one another, 4.5 s each, and the game's own card never shows.</summary>
        [Fact]
        public void LearnedRecipesShowOneCardAtATime()
        {
            using var s = Hosted.Start(Cards);
            s.Run("spawn Wood drop 0 31 2");
            s.Run("look drop");
            s.Run("key E");
            string card = s.Run("ui Ironbound Recipe Milestones");
            Assert.Contains("Recipe icon [38x38] sprite=Torch", card);
            Assert.Contains("Unlock topic [218x19] \"NEW RECIPE\"", card);
            Assert.Contains("Unlocked recipe [218x46] \"Torch\"", card);
            s.Run("wait 4.6");
            Assert.Contains("\"Wood arrow\"", s.Run("ui Ironbound Recipe Milestones"));
            Assert.DoesNotContain("UnlockMessage", s.Run("ui MessageHud"));
            Assert.Contains("$msg_newrecipe: $item_shieldwood", MessageHud.instance.GetLog());
        }

        /// <summary>A jump's level shows the pill; level 10 shows the milestone card with the skill's description instead.</summary>
        [Fact]
        public void SkillLevelsShowPillsAndMilestones()
        {
            using var s = Hosted.Start(Cards + "[Gameplay.Skills]\nExperienceGainModifierPercent = 900\n");
            s.Run("key Space");
            s.Run("wait 0.2");
            Assert.Contains("Skill [", s.Run("ui Ironbound Skill Toasts"));
            Assert.Contains("\"Jump 1\"", s.Run("ui Ironbound Skill Toasts"));
            while (s.Player.GetSkills().GetSkillLevel(Skills.SkillType.Jump) < 10f)
            {
                s.Run("wait 1.5");
                s.Run("key Space");
            }
            s.Run("wait 0.5");
            string milestone = s.Run("ui Skill milestone");
            Assert.Contains("Skill [300x25] \"Jump · LEVEL 10\"", milestone);
            Assert.Contains("Effect [300x22] \"Jump higher and tire less doing it.\"", milestone);
            Assert.DoesNotContain("Skill improved", s.Run("ui Ironbound Skill Toasts"));
        }

        /// <summary>A full inventory's warning is red; a biome, a new day and a power show their banners in turn; death by a lox names it.</summary>
        [Fact]
        public void CentreMessagesAndBanners()
        {
            using var s = Hosted.Start(Cards);
            s.Run("give Stone 1600");
            s.Run("spawn Wood drop 0 31 2");
            s.Run("look drop");
            s.Run("key E");
            Assert.Contains("Message [780x64] \"Inventory full\"", s.Run("ui System line"));
            Assert.Equal(new Color(0xf7 / 255f, 0xa9 / 255f, 0x9f / 255f), Part<TextMeshProUGUI>("Ironbound Centre Messages/System line/Message").color);
            s.Run("move 1500 31 0");
            s.Run("wait 0.5");
            Assert.Contains("\"DISCOVERED\"", s.Run("ui Major message"));
            Assert.Contains("Title [728x68] \"Black Forest\"", s.Run("ui Major message"));
            Assert.DoesNotContain("BiomeFound", s.Run("ui MessageHud"));
            ZNet.instance.SetNetTime(2399.5);
            s.Run("wait 4.2");
            Assert.Contains("Title [728x68] \"Day 2\"", s.Run("ui Major message"));
            s.Run("spawn BossStone_Eikthyr stone 1500 31 3");
            s.Run("look stone");
            s.Run("key E");
            s.Run("wait 4.2");
            Assert.Contains("Detail [620x42] \"Press F to use this power\"", s.Run("ui Major message"));
            s.Run("spawn Lox lox 1500 31 4");
            var hit = new HitData();
            hit.m_damage.m_damage = 1000f;
            hit.SetAttacker(s.Find("lox").GetComponent<Character>());
            s.Player.Damage(hit);
            s.Run("wait 0.5");
            string banner = s.Run("ui Major message");
            Assert.Contains("Title [728x68] \"You died\"", banner);
            Assert.Contains("Detail [620x42] \"Slain by Lox\"", banner);
        }

        /// <summary>The settings window's test action goes through the game: its own messages in the Vanilla style, the plug-in's in the Ironbound one.</summary>
        [Fact]
        public void TestActionShowsInEitherStyle()
        {
            using var s = Hosted.Start();
            Page(s);
            s.Run("click Test notifications");
            s.Run("key F10");
            string game = s.Run("ui MessageHud");
            Assert.Contains("TopLeftMessage [500x30] \"Added Wood x3\"", game);
            Assert.Contains("CenterMessage [900x60] \"The path ahead is clear\"", game);
            Assert.Contains("Topic [260x30] \"New recipe\"", game);
            Page(s);
            s.Run("click Segment Ironbound");
            s.Run("click Test notifications");
            s.Run("key F10");
            Assert.Contains("<b>+5</b>", s.Run("ui Ironbound Item Pickups"));
            Assert.Contains("\"Iron sword\"", s.Run("ui Ironbound Recipe Milestones"));
            Assert.Contains("\"The path ahead is clear\"", s.Run("ui System line"));
            Assert.Contains("\"Run 42\"", s.Run("ui Ironbound Skill Toasts"));
        }

        /// <summary>The popup command: usage, a sequence that plays once the console closes and reports there, clear, and its removal on quit.</summary>
        [Fact]
        public void PopupCommandPlaysSamples()
        {
            using (var s = Hosted.Start(Cards))
            {
                Assert.StartsWith("Usage: ironbound_popup <pickup|unlock|", s.Run("console ironbound_popup"));
                Assert.StartsWith("Close F5 to preview all: 14 sample(s)", s.Run("console ironbound_popup all"));
                s.Run("wait 1");
                Assert.Equal("no visible UI object Ironbound Item Pickups", s.Run("ui Ironbound Item Pickups"));
                s.Run("key F5");
                s.Run("wait 0.5");
                Assert.Contains("<b>+5</b>", s.Run("ui Ironbound Item Pickups"));
                s.Run("wait 4.6");
                Assert.Contains("\"Bronze Mace · Forge\"", s.Run("ui Ironbound Recipe Milestones"));
                Assert.Equal("Popup previews cleared.", s.Run("console ironbound_popup clear"));
                Assert.Contains("[Ironbound] Preview 2/14: unlock; next: rested in 4.6s.", global::Console.instance.GetOutput());
                s.Run("key F5");
                s.Run("wait 5");
                Assert.Equal("no visible UI object Ironbound Recipe Milestones", s.Run("ui Ironbound Recipe Milestones"));
            }
            var commands = (Dictionary<string, Terminal.ConsoleCommand>)typeof(Terminal).GetField("commands", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.False(commands.ContainsKey("ironbound_popup"));
        }

        /// <summary>Opens the settings window on the HUD's notifications page.</summary>
        private static void Page(Session s)
        {
            s.Run("key F10");
            s.Run("wait 0.2");
            s.Run("click HUD");
            s.Run("hover Scroll");
            s.Run("scroll -20");
            s.Run("click Notifications");
        }

        private static T Part<T>(string path) where T : Component => Hud.instance.m_rootObject.transform.Find(path).GetComponent<T>();
    }
}
