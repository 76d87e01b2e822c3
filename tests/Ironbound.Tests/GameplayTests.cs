// Tests of the gameplay modifiers: each job runs from the host with its settings changed in the .cfg (or the window).
using System.IO;
using Host;
using Xunit;

namespace Ironbound.Tests
{
    public class GameplayTests
    {
        /// <summary>Three jumps raise Jump to 2; death lowers it by the game's 5 %, scaled by the setting; -100 skips the loss.</summary>
        [Theory]
        [InlineData(100, "skills Jump 1.8")]
        [InlineData(-100, "skills Jump 2")]
        public void DeathSkillLossFollowsTheModifier(int percent, string after)
        {
            using var session = Hosted.Start($"[Gameplay.Death]\nSkillLossModifierPercent = {percent}\n");
            for (int i = 0; i < 3; i++) session.Run("key Space");
            Assert.Contains("skills Jump 2\n", session.Run("player"));
            session.Run("die");
            Assert.Contains(after + "\n", session.Run("player"));
        }

        /// <summary>The stone's tooltip, the effect's time left and the HUD's cooldown follow the configured 2 and 5 minutes.</summary>
        [Fact]
        public void ForsakenPowerLastsAndCoolsDownAsConfigured()
        {
            using var session = Hosted.Start("[Gameplay.ForsakenPowers]\nDurationMinutes = 2\nCooldownMinutes = 5\n");
            session.Run("spawn BossStone_Eikthyr stone 0 31 3");
            Assert.Contains("Duration: <color=orange>2:00</color>", session.Run("look stone"));
            session.Run("key E");
            Assert.Contains("TimeText [120x20] \"Ready\"", session.Run("ui GuardianPower"));
            session.Run("key F");
            session.Run("wait 1");
            Assert.Contains("effects GP_Eikthyr 1:59", session.Run("player"));
            Assert.Contains("TimeText [120x20] \"4:59\"", session.Run("ui GuardianPower"));
        }

        /// <summary>Berries and honey come out tripled; flint, not a plant, keeps its amount.</summary>
        [Fact]
        public void HarvestMultipliesPlantsAndHoneyOnly()
        {
            using var session = Hosted.Start("[Gameplay.Harvesting]\nYieldMultiplier = 3\n");
            session.Run("spawn RaspberryBush bush 0 31 2");
            session.Run("spawn Pickable_Flint loose 2 31 0");
            session.Run("spawn piece_beehive hive 0 31 -3");
            foreach (string target in new[] { "bush", "Raspberry", "loose", "Flint" })
            {
                session.Run("look " + target);
                session.Run("key E");
            }
            session.Run("wait 21");
            Assert.Contains("Beehive ( 1 / 4 )", session.Run("look hive"));
            session.Run("key E");
            session.Run("look Honey");
            session.Run("key E");
            Assert.Equal("Raspberry (0, 0) x6 q1\nFlint (0, 3) x2 q1\nHoney (1, 3) x3 q1", session.Run("inv"));
        }

        /// <summary>Every cost doubles for the player: running, jumping, a swing, a bow draw, a crossbow reload and a staff's eitr; a creature's eitr cost stays.</summary>
        [Fact]
        public void ResourceCostsScaleForThePlayer()
        {
            using var session = Hosted.Start("[Gameplay.ResourceCosts]\nRunStaminaModifierPercent = 100\nJumpStaminaModifierPercent = 100\nAttackStaminaModifierPercent = 100\nAttackEitrModifierPercent = 100\n");
            Player player = session.Player;
            float Spent(params string[] commands)
            {
                session.Run("wait 10");
                float before = player.GetStamina();
                foreach (string command in commands) session.Run(command);
                return before - player.GetStamina();
            }
            Assert.Equal(20.4f, Spent("hold LeftShift+W", "wait 1", "release LeftShift+W"), 1);
            Assert.Equal(20f, Spent("key Space"), 1);
            session.Run("give SwordBronze");
            session.Run("equip SwordBronze");
            Assert.Equal(20f, Spent("attack"), 1);
            session.Run("give Bow");
            session.Run("give ArrowWood");
            session.Run("equip Bow");
            Assert.Equal(20.4f + 20f, Spent("hold Mouse0", "wait 1", "release Mouse0"), 1);
            session.Run("give Crossbow");
            session.Run("equip Crossbow");
            Assert.Equal(40f, Spent("key Mouse0", "wait 2"), 0);
            session.Run("give MushroomMagecap");
            session.Run("use MushroomMagecap");
            session.Run("give StaffFireball");
            session.Run("equip StaffFireball");
            session.Run("wait 25");
            Assert.Equal(10f, Spent("attack"), 1);
            Assert.Equal(10f, player.GetEitr(), 0);
            ItemDrop.ItemData staff = player.GetCurrentWeapon();
            Assert.Equal(40f, Attack.GetAttackEitr(player, staff));
            session.Run("spawn Lox lox 10 31 10");
            Assert.Equal(20f, Attack.GetAttackEitr(session.Find("lox").GetComponent<Character>(), staff));
        }

        /// <summary>Four jumps at double experience reach Jump 3 (2 at the normal rate).</summary>
        [Fact]
        public void SkillExperienceIsScaled()
        {
            using var session = Hosted.Start("[Gameplay.Skills]\nExperienceGainModifierPercent = 100\n");
            for (int i = 0; i < 4; i++) session.Run("key Space");
            Assert.Contains("skills Jump 3\n", session.Run("player"));
        }

        /// <summary>
        /// The same three manoeuvres at the defaults and after the factors are changed in the .cfg
        /// and reloaded (F7): full sail, rowing back, and the rudder and turn at rest.
        /// </summary>
        [Fact]
        public void SailingFollowsItsFactors()
        {
            using var session = Hosted.Start();
            var normal = Sail(session, 0f);
            File.AppendAllText(session.ConfigPath(), "\n[Gameplay.Sailing]\nForwardPropulsionMultiplier = 2\nReversePropulsionMultiplier = 3\nRudderSpeedMultiplier = 2\nSteeringStrengthMultiplier = 4\nWaterImpactDamageMultiplier = 0\n");
            session.Run("key F7");
            var scaled = Sail(session, 100f);
            Assert.Equal(2f, scaled.Forward / normal.Forward, 0.001f);
            Assert.True(normal.Wear > 0f);
            Assert.Equal(0f, scaled.Wear);
            Assert.Equal(3f, scaled.Back / normal.Back, 0.001f);
            Assert.Equal(2f, scaled.Rudder / normal.Rudder, 0.001f);
            Assert.Equal(4f, scaled.Turn / normal.Turn, 0.001f);
        }

        private static (float Forward, float Wear, float Back, float Rudder, float Turn) Sail(Session session, float x)
        {
            Ship Board(string name, float at)
            {
                session.Run($"spawn Karve {name} {at} 31 5");
                session.Run($"move {at} 31 0");
                session.Run($"look {name}/helm");
                session.Run("key E");
                return session.Find(name).GetComponent<Ship>();
            }
            void Leave(string name)
            {
                session.Run($"look {name}/helm");
                session.Run("key E");
            }
            Ship sailing = Board("sail" + x, x);
            for (int i = 0; i < 3; i++) session.Run("key W");
            session.Run("wait 30");
            var result = (Forward: sailing.GetSpeed(), Wear: 1000f - sailing.m_health, Back: 0f, Rudder: 0f, Turn: 0f);
            Leave("sail" + x);
            Ship rowing = Board("row" + x, x + 30f);
            session.Run("key S");
            session.Run("wait 5");
            result.Back = rowing.GetSpeed();
            Leave("row" + x);
            Ship turning = Board("turn" + x, x + 60f);
            session.Run("hold D");
            session.Run("wait 0.5");
            result.Rudder = turning.GetRudderValue();
            session.Run("wait 2.5");
            session.Run("release D");
            float heading = turning.transform.eulerAngles.y;
            session.Run("wait 1");
            result.Turn = turning.transform.eulerAngles.y - heading;
            Leave("turn" + x);
            return result;
        }

        /// <summary>
        /// A ballista with players ignored, endless ammo, double fire rate and turn speed, half bolt
        /// speed and no spread: it turns 90° to a lox in 1 s and hits it once a second, 0.85 s
        /// after each shot, never at the player beside it; at half range (reloaded with F7) the
        /// lox is out of reach, and only the bolt already flying lands.
        /// </summary>
        [Fact]
        public void BallistaFollowsItsSettings()
        {
            using var session = Hosted.Start("[Gameplay.Ballista]\nIgnorePlayers = true\nInfiniteAmmo = true\nFireRateMultiplier = 2\nTurnSpeedMultiplier = 2\nProjectileSpeedMultiplier = 0.5\nProjectileSpreadMultiplier = 0\n");
            session.Run("give BoltBone 6");
            session.Run("spawn piece_turret turret 0 31 3");
            for (int i = 0; i < 6; i++)
            {
                session.Run("look turret");
                session.Run("key E");
            }
            session.Run("spawn Lox lox 17 31 3");
            Character lox = session.Find("lox").GetComponent<Character>();
            session.Run("wait 1.6");
            Assert.Equal(1000f, lox.GetHealth());
            session.Run("wait 0.4");
            Assert.Equal(950f, lox.GetHealth());
            session.Run("wait 2.5");
            Assert.Equal(850f, lox.GetHealth());
            File.AppendAllText(session.ConfigPath(), "\n[Gameplay.Ballista]\nTargetRangeMultiplier = 0.5\n");
            session.Run("key F7");
            session.Run("wait 3");
            Assert.Equal(800f, lox.GetHealth());
            Assert.Contains("Ballista ( Bone bolt 6/20 )", session.Run("look turret"));
            Assert.Equal(10f, session.Find("turret").GetComponent<Turret>().m_marker.m_radius);
            Assert.Equal(25f, session.Player.GetHealth());
        }

        private static readonly string[] Smelters = { "Smelter:smelter", "BlastFurnace:blastfurnace", "CharcoalKiln:charcoal_kiln", "Windmill:windmill", "SpinningWheel:spinningwheel", "EitrRefinery:eitrrefinery" };

        /// <summary>
        /// Each section's capacities and speed reach the stations of its kind, spawned or standing
        /// from before the start; a smelter at double speed makes copper in 15 s instead of 30.
        /// </summary>
        [Fact]
        public void StationsTakeTheirSectionsSettings()
        {
            var cfg = new System.Text.StringBuilder();
            for (int i = 0; i < Smelters.Length; i++) cfg.Append($"[Gameplay.{Smelters[i].Split(':')[0]}]\nFuelCapacity = {30 + i}\nInputCapacity = {20 + i}\nSpeedMultiplier = 2\n");
            cfg.Append("[Gameplay.SapExtractor]\nOutputCapacity = 7\nSpeedMultiplier = 2\n[Gameplay.Beehive]\nOutputCapacity = 3\nSpeedMultiplier = 4\n");
            cfg.Append("[Gameplay.Fermenter]\nSpeedMultiplier = 2\n[Gameplay.Oven]\nFuelCapacity = 5\nSpeedMultiplier = 2\n[Gameplay.CookingStations]\nSpeedMultiplier = 4\n");
            using var session = Hosted.Start(cfg.ToString());
            for (int i = 0; i < Smelters.Length; i++)
            {
                string prefab = Smelters[i].Split(':')[1];
                session.Run($"spawn {prefab} s{i} {5 * i} 31 40");
                Smelter smelter = session.Find("s" + i).GetComponent<Smelter>();
                Assert.Equal((20 + i, smelter.m_fuelItem ? 30 + i : 20, 15f), (smelter.m_maxOre, smelter.m_maxFuel, smelter.m_secPerProduct));
            }
            T Spawn<T>(string prefab) where T : UnityEngine.Component
            {
                session.Run($"spawn {prefab} {prefab} 0 31 -40");
                return session.Find(prefab).GetComponent<T>();
            }
            SapCollector sap = Spawn<SapCollector>("piece_sapcollector");
            Assert.Equal((7, 10f), (sap.m_maxLevel, sap.m_secPerUnit));
            Beehive hive = Spawn<Beehive>("piece_beehive");
            Assert.Equal((3, 5f), (hive.m_maxHoney, hive.m_secPerUnit));
            Assert.Equal(30f, Spawn<Fermenter>("fermenter").m_fermentationDuration);
            CookingStation oven = Spawn<CookingStation>("piece_oven");
            Assert.Equal((5, 15f), (oven.m_maxFuel, oven.m_conversion[0].m_cookTime));
            Assert.Equal(5f, Spawn<CookingStation>("piece_cookingstation").m_conversion[0].m_cookTime);
            session.Run("move 30 31 27");
            Assert.Contains("Smelter ( 0/20 )", session.Run("look smelter/ore"));
            session.Run("give CopperOre");
            session.Run("key E");
            session.Run("give Coal");
            session.Run("look smelter/fuel");
            session.Run("key E");
            session.Run("wait 14.9");
            Assert.Equal("nothing named Copper", session.Run("look Copper"));
            session.Run("wait 0.2");
            session.Run("look Copper");
            session.Run("key E");
            Assert.Equal("Copper (0, 3) x1 q1", session.Run("inv"));
        }

        /// <summary>
        /// A beehive with 3 honey: its capacity lowered to 2 in the window applies at once, keeps the
        /// honey and stops the bees; quit gives the hive and the standing smelter their own values back.
        /// </summary>
        [Fact]
        public void StationChangesApplyAtOnceAndQuitRestores()
        {
            using var session = Hosted.Start("[Gameplay.Smelter]\nInputCapacity = 20\n");
            session.Run("spawn piece_beehive hive 0 31 3");
            session.Run("wait 61");
            Assert.Equal("Beehive ( 3 / 4 )", session.Run("look hive"));
            foreach (string command in new[] { "key F10", "wait 0.5", "click Gameplay", "wait 0.2", "hover Gameplay.Equipment", "scroll -20", "wait 0.3",
                "click Gameplay.Beehive", "wait 0.2", "click Row OutputCapacity/Control/Value Box", "type 2\\n", "key Escape" })
            {
                Assert.Equal("", session.Run(command));
            }
            Assert.Equal("Beehive ( 3 / 2 )", session.Run("look hive"));
            session.Run("wait 40");
            Assert.Equal("Beehive ( 3 / 2 )", session.Run("look hive"));
            session.Run("quit");
            Assert.Equal("Beehive ( 3 / 4 )", session.Run("look hive"));
            session.Run("move 30 31 27");
            Assert.Contains("Smelter ( 0/10 )", session.Run("look smelter/ore"));
        }
    }
}
