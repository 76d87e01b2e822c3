// Test of the legacy-settings migration that the plug-in runs first when it starts.
using System.IO;
using Xunit;

namespace Ironbound.Tests
{
    public class MigrationTests
    {
        [Fact]
        public void LegacySettingsMoveToTheirNewPlaces()
        {
            // The legacy text has settings that move (Range, CharacterSlots), one whose value
            // becomes Ironbound (Style), and two that are dropped (Crafting, SecondRow), as the
            // asserts below check.
            const string legacy = "[NearbyChests]\nRange = 20\nCrafting = false\n\n[Inventory]\nCharacterSlots = false\n\n[HUD]\nStyle = Ragnarok\n\n[HUD.Hotbar]\nSecondRow = true\n";
            string dir;
            // The setup writes the legacy file into the session's directory before the plug-in
            // starts, so the migration runs on this first start.
            using (var session = Hosted.Start(setup: o => Hosted.Write(o.Dir, "com.zentafen.ragnarok.cfg", legacy)))
            {
                // The directory is kept so the second start reuses the migrated config.
                dir = session.Options.Dir;
                Assert.Contains("[Info: Ironbound] Ironbound 0.5.7 loaded. F10: settings; HUD: Ironbound; nearby chests range 20m.", session.Log);
                var settings = Hosted.Settings(session.ConfigPath());
                Assert.Equal("20", settings["QualityOfLife.NearbyChests/Range"]);
                Assert.Equal("false", settings["Gameplay.Equipment/CharacterSlots"]);
                Assert.Equal("Ironbound", settings["HUD/Style"]);
                Assert.DoesNotContain("NearbyChests/Crafting", settings.Keys);
                Assert.DoesNotContain("QualityOfLife.NearbyChests/Crafting", settings.Keys);
                Assert.DoesNotContain("HUD.Hotbar/SecondRow", settings.Keys);
                Assert.Equal(legacy, File.ReadAllText(session.ConfigPath() + ".before-modules.bak"));
            }
            // A later upgrade keeps the first backup.
            string path = Path.Combine(dir, "config", "com.zentafen.ironbound.cfg");
            // A key under the old Server section stands in for a later upgrade with something left
            // to move.
            File.AppendAllText(path, "\n[Server]\nLockSettings = true\n");
            using (var again = Hosted.Start(setup: o => o.Dir = dir))
            {
                // The appended key now sits under Gameplay.Server, so the migration ran again on
                // the second start.
                Assert.Equal("true", Hosted.Settings(path)["Gameplay.Server/LockSettings"]);
                // The backup still holds the first legacy text, not the file as it was before the
                // second start.
                Assert.Equal(legacy, File.ReadAllText(path + ".before-modules.bak"));
            }
        }
    }
}
