// Tests of the server settings sync: a second host runs as its own process, started as the README says, and the two talk over the game's connection.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Host;
using Xunit;

namespace Ironbound.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// A server settings file that locks the settings and holds Range at 20 and YieldMultiplier
        /// at 3. These values differ from the client's Own values, so a test can tell whose value
        /// is live.
        /// </summary>
        private const string Locked = "[Gameplay.Server]\nLockSettings = true\n[QualityOfLife.NearbyChests]\nRange = 20\n[Gameplay.Harvesting]\nYieldMultiplier = 3\n";
        /// <summary>
        /// The client's own settings file. Range 250 and YieldMultiplier 5 are what a test expects
        /// back once no server holds those entries.
        /// </summary>
        private const string Own = "[QualityOfLife.NearbyChests]\nRange = 250\n[Gameplay.Harvesting]\nYieldMultiplier = 5\n";

        [Fact]
        public void LockedServerHoldsItsValuesWhileTheClientKeepsItsOwn()
        {
            using var server = new Remote(Locked);
            using var client = Hosted.Start(Own, o => o.Connect = server.Port);
            // The trailing ", " keeps a line that holds, for example, Range=200 from matching. It
            // also means the entry is not the last one in the line.
            Until(client, () => Held(client).Contains("QualityOfLife.NearbyChests.Range=20, "));
            Assert.Contains("Gameplay.Harvesting.YieldMultiplier=3", Held(client));
            // The live entry reads the server's 3, although the client's file still says 5.
            Assert.Equal(3, Value<int>("Gameplay.Harvesting", "YieldMultiplier"));
            // Opens the settings window with F10 and walks the sidebar and the scrolled cards to
            // the Nearby Chests page, as a player would.
            foreach (string command in new[] { "key F10", "click Quality Of Life", "hover Scroll", "scroll -5", "click QualityOfLife.NearbyChests" }) client.Run(command);
            string row = client.Run("ui Row Range");
            Assert.Contains("\"20\"", row);
            Assert.Contains("set by server", row);
            // An entry the server does not hold still takes the player's click.
            client.Run("click Row Enabled/Control/Switch");
            Assert.True(Value<bool>("QualityOfLife.NearbyChests", "Enabled"));
            // Values the server holds never reach the client's file; the file keeps 250 and 5.
            Assert.Equal("250", Hosted.Settings(client.ConfigPath())["QualityOfLife.NearbyChests/Range"]);
            Assert.Equal("5", Hosted.Settings(client.ConfigPath())["Gameplay.Harvesting/YieldMultiplier"]);

            // The player's own edit (the file, reloaded with F7) is kept for after the server.
            File.WriteAllText(client.ConfigPath(), File.ReadAllText(client.ConfigPath()).Replace("Range = 250", "Range = 300"));
            // Closes the window before F7 reloads the edited file.
            client.Run("key Escape");
            client.Run("key F7");
            // After the reload the held entry still shows the server's 20, not the file's new 300.
            Assert.Equal(20f, Value<float>("QualityOfLife.NearbyChests", "Range"));
            // The join delivered the table once.
            Assert.Single(client.Log, l => l.Contains("The server sets"));
            client.Run("disconnect");
            // Once the server is gone, the entry falls back to the 300 from the reloaded file, not
            // the 250 from the start.
            Until(client, () => Value<float>("QualityOfLife.NearbyChests", "Range") == 300f);
            Assert.Equal(5, Value<int>("Gameplay.Harvesting", "YieldMultiplier"));
            Assert.Empty(client.Errors());
        }

        [Fact]
        public void UnlockedServerHoldsOnlyTheAlwaysLockedEntries()
        {
            // The same server file, but with LockSettings turned off.
            using var server = new Remote(Locked.Replace("LockSettings = true", "LockSettings = false"));
            using var client = Hosted.Start(Own, o => o.Connect = server.Port);
            Until(client, () => Held(client).Contains("QualityOfLife.NearbyChests.Range=20, "));
            // These two entries show up as held even though this server's file does not mention
            // them.
            Assert.Contains("QualityOfLife.DeathRecovery.AutoEquipOnReclaim=true", Held(client));
            Assert.Contains("QualityOfLife.Mounts.Enabled=true", Held(client));
            // No Gameplay entry is held while the server is unlocked.
            Assert.DoesNotContain("Gameplay.", Held(client));
            Assert.Equal(20f, Value<float>("QualityOfLife.NearbyChests", "Range"));
            // With no lock, YieldMultiplier keeps the client's own 5 rather than the server's 3.
            Assert.Equal(5, Value<int>("Gameplay.Harvesting", "YieldMultiplier"));
        }

        /// <summary>A headless server picks up its edited file by itself and sends the new value on.</summary>
        [Fact]
        public void ServerChangesReachConnectedClients()
        {
            using var server = new Remote(Locked);
            using var client = Hosted.Start(Own, o => o.Connect = server.Port);
            Until(client, () => Value<float>("QualityOfLife.NearbyChests", "Range") == 20f);
            // The server host keeps its settings file under its own Dir. The edit below is written
            // straight to disk; no command is sent to the server.
            string file = Path.Combine(server.Dir, "config", "com.zentafen.ironbound.cfg");
            File.WriteAllText(file, File.ReadAllText(file).Replace("Range = 20", "Range = 45"));
            Until(client, () => Value<float>("QualityOfLife.NearbyChests", "Range") == 45f);
            // The new server value only lives in memory on the client; the client's file keeps
            // 250.
            Assert.Equal("250", Hosted.Settings(client.ConfigPath())["QualityOfLife.NearbyChests/Range"]);
        }

        [Fact]
        public void ServerGoingReleasesEveryHeldValue()
        {
            using var server = new Remote(Locked);
            using var client = Hosted.Start(Own, o => o.Connect = server.Port);
            Until(client, () => Value<int>("Gameplay.Harvesting", "YieldMultiplier") == 3);
            // Quits the server process while the client stays connected. The later using-dispose
            // is then a no-op because of the disposed flag.
            server.Dispose();
            Until(client, () => Value<int>("Gameplay.Harvesting", "YieldMultiplier") == 5);
            // The client has no server peer left.
            Assert.Null(ZNet.instance.GetServerPeer());
            Assert.Equal(250f, Value<float>("QualityOfLife.NearbyChests", "Range"));
            client.Run("key F10");
            // No row in the window is marked "set by server" any more.
            Assert.DoesNotContain("set by server", client.Run("ui"));
        }

        /// <summary>
        /// A server of another version is warned about; a bad table from the server is refused whole; a
        /// table a client sends to the server is ignored there.
        /// </summary>
        [Fact]
        public void OtherVersionBadTablesAndTablesFromClients()
        {
            // The server runs from a copied folder whose plug-in reports 0.4.9, while the client
            // stays at 0.5.7.
            using var server = new Remote(Locked, OtherVersion("0.4.9"));
            using var client = Hosted.Start(Own, o => o.Connect = server.Port);
            Until(client, () => Held(client).Length > 0);
            Assert.Contains("[Warning: Ironbound] The server runs Ironbound 0.4.9; this is 0.5.7.", client.Log);

            // The client-side channel to the server peer. Calls handed to it here are handled as
            // if the server had sent them.
            ZRpc rpc = ZNet.instance.GetServerPeer().m_rpc;
            // A count of 5000 with no triples after it is refused at the count check, before any
            // triple is read.
            Receive(rpc, Table(5000));
            Assert.Contains("[Warning: Ironbound] Rejected invalid server configuration: Invalid setting count.", client.Log);
            // Two triples: the first has a section name that is not a full one ("NearbyChests"),
            // and the second has "many" as its value. The whole table is refused, so Range does
            // not become 33.
            Receive(rpc, Table(2, "NearbyChests", "Range", "33", "QoL.Harvesting", "YieldMultiplier", "many"));
            Assert.Contains(client.Log, l => l.StartsWith("[Warning: Ironbound] Rejected invalid server configuration: "));
            Assert.Equal(20f, Value<float>("QualityOfLife.NearbyChests", "Range"));

            // Counts the server's answers so far, so the wait below can see a new one arrive.
            int answers = client.Log.Count(l => l.Contains("The server sets"));
            // Sends the server a settings table from the client side, which the server must not
            // act on.
            rpc.Invoke("Ragnarok_ServerConfig", Table(0));
            rpc.Invoke("Ragnarok_ServerConfigRequest");
            // A new answer to the request shows the server has processed the calls sent on this
            // connection, including the table just before it.
            Until(client, () => client.Log.Count(l => l.Contains("The server sets")) > answers);
            // The server's output carries neither a "The server sets" line nor a "Rejected"
            // warning for the table the client sent.
            Assert.DoesNotContain(server.Output, l => l.Contains("The server sets") || l.Contains("Rejected"));
        }

        /// <summary>The settings the server holds, from the client's last "The server sets" line.</summary>
        private static string Held(Session session) => session.Log.LastOrDefault(l => l.Contains("The server sets")) ?? "";

        /// <summary>
        /// Reads the live value from the plug-in's ConfigFile, found through BepInEx's Chainloader.
        /// While a server holds the entry, this value differs from the one on disk.
        /// </summary>
        private static T Value<T>(string section, string key)
        {
            // The bool that TryGetEntry returns is not checked, so the test relies on an entry of
            // that section, key and type existing.
            Chainloader.PluginInfos["com.zentafen.ironbound"].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry);
            return entry.Value;
        }

        /// <summary>Runs the session's frames (in real time) until the condition holds.</summary>
        internal static void Until(Session session, Func<bool> done)
        {
            // The timer is real time, not game time: 20 seconds at most, checked once per frame.
            var clock = Stopwatch.StartNew();
            // The condition is checked before any frame runs, so a condition that already holds
            // returns at once.
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
                session.Frames(1);
            }
        }

        /// <summary>A settings table as the server sends it: version, lock, count, then section, key and value triples.</summary>
        private static ZPackage Table(int count, params string[] fields)
        {
            // The count is written apart from the fields. This lets a test send a count that does
            // not match the triples, as Table(5000) does with none.
            var table = new ZPackage();
            // The version and lock flag are fixed. The version matches the client's 0.5.7, so no
            // version warning comes from these tables.
            table.Write("0.5.7");
            table.Write(true);
            table.Write(count);
            foreach (string field in fields) table.Write(field);
            return table;
        }

        /// <summary>Hands the peer's channel a call as it arrives from the other side.</summary>
        private static void Receive(ZRpc rpc, ZPackage table)
        {
            // The call layout is the stable hash of the method name, then the table as its
            // payload.
            var call = new ZPackage();
            call.Write("Ragnarok_ServerConfig".GetStableHashCode());
            call.Write(table);
            // The call is passed on as a new package built from the written bytes.
            rpc.HandlePackage(new ZPackage(call.GetArray()));
        }

        /// <summary>
        /// Each call gives a fresh folder under the system temp directory. The "N" format puts the
        /// GUID in as 32 hex digits with no hyphens.
        /// </summary>
        private static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ironbound-net-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>The host's folder again, with the plug-in built as another version (its version text changed).</summary>
        private static string OtherVersion(string version)
        {
            string folder = NewDir();
            // Copies only the top-level files of the test's output folder. Subfolders are not
            // copied.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            string dll = Path.Combine(folder, "Ironbound.dll");
            byte[] bytes = File.ReadAllBytes(dll);
            // UTF-16 (Encoding.Unicode) is how .NET assemblies store string literals. UTF-8 covers
            // strings kept in other metadata, such as attribute arguments.
            foreach (Encoding encoding in new[] { Encoding.UTF8, Encoding.Unicode })
            {
                // The new version must encode to as many bytes as "0.5.7", because it overwrites
                // in place. "0.4.9" takes 5 bytes in UTF-8 and 10 in UTF-16, the same as the old
                // text.
                byte[] from = encoding.GetBytes("0.5.7"), to = encoding.GetBytes(version);
                // Scans every offset and replaces each match it finds, not just the first.
                for (int i = 0; i <= bytes.Length - from.Length; i++)
                    if (bytes.AsSpan(i, from.Length).SequenceEqual(from)) to.CopyTo(bytes, i);
            }
            File.WriteAllBytes(dll, bytes);
            return folder;
        }

        /// <summary>A server host in its own process (headless unless other options are given): `dotnet Host.dll --server PORT`, with its output kept.</summary>
        internal sealed class Remote : IDisposable
        {
            /// <summary>
            /// Picked by binding a listener to port 0 on loopback and reading the port the OS
            /// chose. The listener is then stopped so the host can bind that port.
            /// </summary>
            public readonly int Port;
            /// <summary>
            /// A fresh folder for each server, holding its config and data. Dispose deletes it.
            /// </summary>
            public readonly string Dir = NewDir();
            /// <summary>
            /// Set only when the host runs from a copied folder, such as the one OtherVersion
            /// makes. Dispose deletes it along with Dir.
            /// </summary>
            private readonly string folder;
            private readonly Process process;
            /// <summary>
            /// Filled from the process's output reader thread, so every access locks it.
            /// </summary>
            private readonly List<string> output = new List<string>();
            /// <summary>
            /// Makes Dispose run once. It can be reached from the constructor's failure path, from
            /// an explicit call in a test and from a using block.
            /// </summary>
            private bool disposed;

            /// <summary>
            /// The options string is split on spaces and added after the fixed arguments. The
            /// default runs the host headless.
            /// </summary>
            public Remote(string cfg, string folder = null, string options = "--headless")
            {
                this.folder = folder;
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                Hosted.Write(Dir, "com.zentafen.ironbound.cfg", cfg);
                // Standard input carries the commands and standard output carries the echoes and
                // log lines.
                var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Dir };
                // The host gets its folder through --dir, and the chosen port through --server.
                foreach (string arg in new[] { Path.Combine(folder ?? AppContext.BaseDirectory, "Host.dll"), "--dir", Dir, "--server", Port.ToString() }.Concat(options.Split(' ', StringSplitOptions.RemoveEmptyEntries))) start.ArgumentList.Add(arg);
                process = Process.Start(start);
                // The handler is attached before BeginOutputReadLine starts raising events. e.Data
                // is null when the stream ends, so that case is skipped.
                process.OutputDataReceived += (_, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
                process.BeginOutputReadLine();
                // The echo of a first command shows the session is up and listening.
                process.StandardInput.WriteLine("wait");
                var clock = Stopwatch.StartNew();
                // The host echoes each command it takes as "> command", so this line marks that
                // the session is ready.
                while (!Output.Contains("> wait"))
                {
                    // A constructor that throws never reaches a using block's dispose. Dispose is
                    // called here first, so the process and the folders are cleaned up.
                    if (clock.Elapsed.TotalSeconds > 30 || process.HasExited) { Dispose(); throw new TimeoutException("the server host did not start"); }
                    System.Threading.Thread.Sleep(20);
                }
            }

            public string[] Output
            {
                // Returns a snapshot copy, so callers can enumerate it while the reader thread
                // keeps adding lines.
                get { lock (output) return output.ToArray(); }
            }

            /// <summary>Runs a command on the host and returns what it printed, log lines left out.</summary>
            public string Run(string command)
            {
                // Only output after this point is searched, so an earlier echo of the same command
                // cannot match.
                int from = Output.Length;
                process.StandardInput.WriteLine(command);
                // A "wait" after the command marks where the command's output ends.
                process.StandardInput.WriteLine("wait");
                var clock = Stopwatch.StartNew();
                string[] lines;
                // Loops until the command's echo is found and a "> wait" echo follows it. The
                // whole check is redone on a fresh snapshot each round.
                while ((lines = Output.Skip(from).SkipWhile(l => l != "> " + command).ToArray()).Length == 0 || !lines.Skip(1).Contains("> wait"))
                {
                    if (clock.Elapsed.TotalSeconds > 20 || process.HasExited) throw new TimeoutException("the server host did not run " + command);
                    System.Threading.Thread.Sleep(20);
                }
                // Keeps the lines between the two echoes and drops those that start with "[". For
                // example, "> cmd", "12", "[Info: x] y", "> wait" gives "12".
                return string.Join("\n", lines.Skip(1).TakeWhile(l => l != "> wait").Where(l => !l.StartsWith("[")));
            }

            /// <summary>Quits the host; one that does not end by itself is killed.</summary>
            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                try
                {
                    // Asks the host to quit only if it is still running.
                    if (!process.HasExited) process.StandardInput.WriteLine("quit");
                    // After 10 seconds the host is killed, together with any child processes.
                    if (!process.WaitForExit(10000)) process.Kill(true);
                    // WaitForExit with no timeout also waits until the redirected output has been
                    // read to its end.
                    process.WaitForExit();
                }
                finally
                {
                    // The folders go even when quitting throws. An IOException, such as a file
                    // still in use, leaves the folder in place and is ignored.
                    process.Dispose();
                    foreach (string dir in new[] { Dir, folder })
                        if (dir != null && Directory.Exists(dir)) try { Directory.Delete(dir, true); } catch (IOException) { }
                }
            }
        }
    }
}
