// Tests of the mount companion jobs: bind, whistle, combat, arrival effect, whistle sound, hover hint, settings page, recovery file, client and server.
using System;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace Ironbound.Tests
{
    public class MountTests
    {
        private const string Quick = "[QualityOfLife.Mounts]\nCombatQuietSeconds = 5\nSummonCooldownSeconds = 5\n";

        /// <summary>An unsaddled tame takes no bind; Riding XP comes with the first bond to an animal only.</summary>
        [Fact]
        public void HoldingTheBindKeyBindsAndHoldingAgainReleases()
        {
            using var s = Hosted.Start();
            s.Run("spawn Lox Lox 3 31 0");
            Tame(s);
            Bind(s);
            Assert.DoesNotContain(s.Log, l => l.Contains("Mount message"));
            Saddle(s);
            Bind(s);
            Assert.Equal("Mount bound. Whistle outdoors to call it.", Said());
            string bonds = Path.Combine(s.Options.Dir, "ragnarok", "mount-bonds", "1.txt");
            string marker = Lox(s).GetComponent<ZNetView>().GetZDO().GetString("ragnarok.mount.identity");
            Assert.Contains(s.Player.GetPlayerID() + " ", File.ReadAllText(bonds));
            Assert.EndsWith(" " + marker + "\n", File.ReadAllText(bonds));
            Assert.Equal(0.5f, Riding(s));

            s.Run("wait 1");
            Bind(s);
            Assert.Equal("Mount bond released.", Said());
            Assert.Equal("RagnarokMountBonds 2 1\n\n", File.ReadAllText(bonds));
            s.Run("wait 1");
            Bind(s);
            Assert.Equal("Mount bound. Whistle outdoors to call it.", Said());
            Assert.Equal(0.5f, Riding(s));
        }

        /// <summary>A tame inside a ward the player is not let into is not bound, and the player is told why.</summary>
        [Fact]
        public void BindInsideAnothersWardIsRefusedWithTheReason()
        {
            using var s = Hosted.Start();
            s.Run("spawn Lox Lox 3 31 0");
            Tame(s);
            Saddle(s);
            // The player sets up a ward and switches it on with Use; then it passes to another player.
            foreach (string line in new[] { "give Wood 5", "move 0 31 -12", "build guard_stone", "look guard_stone", "key E", "move 0 31 0" }) s.Run(line);
            s.Find("guard_stone").GetComponent<Piece>().SetCreator(7L);
            Bind(s);
            Assert.Equal("That mount is inside a protected area.", Said());
            Assert.False(File.Exists(Path.Combine(s.Options.Dir, "ragnarok", "mount-bonds", "1.txt")));
        }

        [Fact]
        public void WhistleBringsTheMountForStaminaAndWaitsOutItsCooldown()
        {
            using var s = Hosted.Start(Quick);
            Ready(s);
            s.Run("move 40 31 0");
            Whistle(s);
            Assert.Contains("Calling your mount… (5 stamina on arrival)", MessageHud.instance.GetLog());
            Assert.StartsWith("health 25/25 stamina 45/50", s.Run("player"));
            Assert.InRange(Vector3.Distance(Lox(s).transform.position, s.Player.transform.position), 3f, 12f);
            Assert.Equal(0.75f, Riding(s));

            s.Run("key H");
            Assert.Equal("Your mount needs a moment. Try again shortly.", Said());
            s.Run("move 80 31 0");
            s.Run("wait 5");
            Whistle(s);
            Assert.InRange(Vector3.Distance(Lox(s).transform.position, s.Player.transform.position), 3f, 12f);
            Assert.Equal(0.75f, Riding(s));
        }

        [Fact]
        public void CombatRefusesAWhistleAndCancelsOneWindingUp()
        {
            using var s = Hosted.Start(Quick);
            Ready(s);
            s.Run("move 40 31 0");
            s.Run("attack");
            s.Run("key H");
            Assert.Equal("You cannot summon a mount during combat.", Said());
            s.Run("wait 5");
            s.Run("key H");
            Assert.Equal("Calling your mount… (5 stamina on arrival)", Said());
            s.Run("hurt 1");
            Assert.Equal("Summon cancelled by combat.", Said());
            s.Run("wait 2");
            Assert.Equal(new Vector3(3f, 31f, 0f), Lox(s).transform.position);
        }

        [Fact]
        public void ArrivalHidesTheMountBurstsWithWispsAndGrowsItBack()
        {
            using var s = Hosted.Start();
            Ready(s);
            s.Player.GetSkills().SetSkillLevel(Skills.SkillType.Ride, 50f);
            s.Run("move 40 31 0");
            Whistle(s);
            Renderer body = Lox(s).GetComponentInChildren<Renderer>();
            Assert.True(body.forceRenderingOff);
            Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Count(p => p.name == "Ironbound mount arrival effect"));
            s.Run("wait 0.2");
            Assert.False(body.forceRenderingOff);
            Assert.InRange(body.transform.localScale.x, 0.65f, 0.99f);
            s.Run("wait 0.6");
            Assert.Equal(Vector3.one, body.transform.localScale);
        }

        [Fact]
        public void WhistleWavesAndPlaysTheGeneratedClip()
        {
            using var s = Hosted.Start();
            Ready(s);
            s.Run("key H");
            Assert.Equal("wave", s.Player.GetEmote());
            Assert.Contains("Ironbound original mount whistle", EngineHost.Sounds);
            AudioSource sound = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(a => a.name == "Ironbound mount whistle");
            Assert.Equal(s.Player.transform.position + Vector3.up * 1.5f, sound.transform.position);
            Assert.Equal(18742, sound.clip.samples);
        }

        [Fact]
        public void HoverTextOffersBindOrReleaseWithTheEstimate()
        {
            using var s = Hosted.Start();
            s.Run("spawn Lox Lox 3 31 0");
            Tame(s);
            Assert.DoesNotContain("Bind mount", s.Run("look Lox"));
            Saddle(s);
            Assert.EndsWith("[<color=yellow>Hold LeftShift + H</color>] Bind mount", s.Run("look Lox"));
            Bind(s);
            Assert.EndsWith("[<color=yellow>Hold LeftShift + H</color>] Release mount bond\nRiding 0 · summon 5 stamina (10%) · whistle 1.2s", s.Run("look Lox"));
        }

        [Fact]
        public void SettingsPageShowsTheCompanionAndReleasesIt()
        {
            using var s = Hosted.Start();
            Ready(s);
            foreach (string command in new[] { "key F10", "wait 0.2", "click Quality Of Life", "hover Scroll", "scroll -20", "click QualityOfLife.Mounts" }) s.Run(command);
            Assert.Contains("\"Lox\\n100% health · saddled · hungry\\nRiding 0 · summon 5 stamina (10%) · whistle 1.2s\"", s.Run("ui Current status"));
            s.Run("hover Scroll");
            s.Run("scroll -20");
            s.Run("click Run");
            Assert.Equal("Mount bond released.", Said());
            s.Run("scroll 20");
            s.Run("wait 0.6");
            Assert.Contains("\"No mount bound\\nRiding 0", s.Run("ui Current status"));
        }

        /// <summary>An admin's recovery file gives a legacy bond the one unloaded tame of that name; the file is set aside.</summary>
        [Fact]
        public void RecoveryFileBindsTheUnloadedTameOfThatName()
        {
            string dir;
            long id;
            using (var first = Hosted.Start())
            {
                dir = first.Options.Dir;
                id = first.Player.GetPlayerID();
                first.Run("move 297 31 0");
                first.Run("spawn Lox Lox 300 31 0");
                Tame(first);
                Saddle(first);
                first.Run("move 0 31 0");
            }
            string bonds = Path.Combine(dir, "ragnarok", "mount-bonds", "1.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(bonds));
            File.WriteAllText(bonds, "RagnarokMountBonds 1 1\n" + id + " 12345 7\n");
            File.WriteAllText(bonds + ".recover", id + "\tLox\n");

            using var s = Hosted.Start(setup: o => o.Dir = dir);
            Assert.Null(Lox(s));
            Assert.False(File.Exists(bonds + ".recover"));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(bonds), "1.txt.recover.processed-*"));
            Assert.Matches("^RagnarokMountBonds 2 1\n" + id + " \\d+ \\d+ [0-9a-f]{32}\n$", File.ReadAllText(bonds));
            Whistle(s);
            s.Run("wait 0.1");
            Assert.InRange(Vector3.Distance(Lox(s).transform.position, s.Player.transform.position), 3f, 12f);
        }

        /// <summary>A client host joined to a server host binds and calls the server's mount; the server moves it.</summary>
        [Fact]
        public void ClientBindsAndWhistlesThroughTheServer()
        {
            using var server = new NetworkTests.Remote("", options: "");
            foreach (string command in new[] { "spawn Lox Lox 3 31 0", "console tame", "key F5", "give SaddleLox", "look Lox", "use SaddleLox" }) server.Run(command);
            using var s = Hosted.Start(setup: o => o.Connect = server.Port);
            Until(s, () => s.Log.Contains("[Info: Ironbound] Mount server handshake received.") && Lox(s) && s.Run("look Lox").Contains("Bind mount"));
            Bind(s);
            Until(s, () => Said() == "Mount bound. Whistle outdoors to call it." && Riding(s) == 0.5f);
            Assert.Contains(s.Player.GetPlayerID() + " ", File.ReadAllText(Path.Combine(server.Dir, "ragnarok", "mount-bonds", "1.txt")));

            s.Run("move 40 31 0");
            // The server judges the arrival spot by where it last heard the player stands.
            s.Run("wait 1");
            Whistle(s);
            Assert.StartsWith("health 25/25 stamina 45/50", s.Run("player"));
            Assert.Equal("wave", s.Player.GetEmote());
            Until(s, () => server.Output.Contains("[Info: Ironbound] Mount summon result: Your mount has arrived.")
                && Vector3.Distance(Lox(s).transform.position, s.Player.transform.position) < 12f);
        }

        /// <summary>Runs the session's frames (in real time when networked) until the condition holds.</summary>
        private static void Until(Session s, Func<bool> done)
        {
            for (int frame = 0; !done(); frame++)
            {
                Assert.True(frame < 1000, "timed out: " + Said());
                s.Frames(1);
            }
        }

        /// <summary>The last centre message the player was shown.</summary>
        private static string Said() => MessageHud.instance.GetLog().LastOrDefault();

        private static GameObject Lox(Session s) => s.Find("Lox");

        private static float Riding(Session s) =>
            s.Player.GetSkills().GetSkillList().Single(k => k.m_info.m_skill == Skills.SkillType.Ride).m_accumulator;

        /// <summary>The game's console tames what stands near the player.</summary>
        private static void Tame(Session s)
        {
            s.Run("console tame");
            s.Run("key F5");
        }

        /// <summary>The player puts a saddle on the tame it looks at.</summary>
        private static void Saddle(Session s)
        {
            s.Run("give SaddleLox");
            s.Run("look Lox");
            s.Run("use SaddleLox");
        }

        private static void Bind(Session s)
        {
            s.Run("look Lox");
            s.Run("hold LeftShift+H");
            s.Run("wait 1.1");
            s.Run("release LeftShift+H");
        }

        /// <summary>A tamed, saddled Lox 3 m away, bound to the player, a second ago (requests closer together go unheard).</summary>
        private static void Ready(Session s)
        {
            s.Run("spawn Lox Lox 3 31 0");
            Tame(s);
            Saddle(s);
            Bind(s);
            s.Run("wait 1");
        }

        /// <summary>
        /// Whistles and runs frames up to the one the mount arrives in. A mount whose temperament
        /// refuses is whistled for again once its five-second pause is over; it is then willing.
        /// A server whose busy host runs behind may find the pause not yet over: the player waits
        /// a moment more and whistles again.
        /// </summary>
        private static void Whistle(Session s)
        {
            int heard = s.Log.Count;
            s.Run("key H");
            for (int frame = 0; Said() != "Your mount has arrived."; frame++)
            {
                Assert.True(frame < 500, "no arrival: " + Said());
                // Only an answer to the last whistle counts: a client hears it some frames later.
                string answer = s.Log.Skip(heard).LastOrDefault(l => l.Contains("Mount message: ")) ?? "";
                if (answer.Contains("ignores your whistle") || answer.Contains("needs a moment"))
                {
                    s.Run(answer.Contains("ignores") ? "wait 5" : "wait 2");
                    heard = s.Log.Count;
                    s.Run("key H");
                }
                s.Frames(1);
            }
        }
    }
}
