// Host session: builds the small game world, loads the plug-ins through the loader, runs frames and typed commands, and tears it all down again.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>How a session starts; Parse reads the program's options.</summary>
    public sealed class SessionOptions
    {
        /// <summary>The loader's root (config, cache) and the save folder.</summary>
        public string Dir = Path.Combine(Environment.CurrentDirectory, "host-data");

        /// <summary>No graphics device: a dedicated server, with no interface and no local player.</summary>
        public bool Headless;

        /// <summary>Whether the Jotunn replacement is loaded (off to see the plug-in refuse to start).</summary>
        public bool Jotunn = true;

        /// <summary>Whether the archery plug-in's stand-in (stubs/BetterArchery) is loaded with the others.</summary>
        public bool Archery;

        /// <summary>Further plug-in assemblies, loaded with the others (the loader orders them by dependency).</summary>
        public List<Assembly> Plugins = new List<Assembly>();

        /// <summary>A port on this machine where the world is opened as a server (0: a local world only).</summary>
        public int Server;

        /// <summary>A port on this machine whose server this session joins as a client (0: none).</summary>
        public int Connect;

        /// <summary>The character played, as picked at the start (its profile, so its player id).</summary>
        public string Character = "Host";

        /// <summary>Whether this session talks to another host; its frames then keep real time.</summary>
        public bool Networked => Server > 0 || Connect > 0;

        /// <summary>Reads --dir DIR, --headless, --no-jotunn, --archery, --plugin PATH, --server PORT, --connect PORT and --character NAME; the first other word is the script.</summary>
        public static SessionOptions Parse(string[] args, out string script)
        {
            var options = new SessionOptions();
            script = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--dir": options.Dir = Path.GetFullPath(args[++i]); break;
                    case "--headless": options.Headless = true; break;
                    case "--no-jotunn": options.Jotunn = false; break;
                    case "--archery": options.Archery = true; break;
                    case "--plugin": options.Plugins.Add(Assembly.LoadFrom(Path.GetFullPath(args[++i]))); break;
                    case "--server": options.Server = int.Parse(args[++i]); break;
                    case "--connect": options.Connect = int.Parse(args[++i]); break;
                    case "--character": options.Character = args[++i]; break;
                    default: script = args[i]; break;
                }
            }
            return options;
        }
    }

    /// <summary>
    /// One running game with the plug-ins loaded. The engine and the game keep their state in
    /// statics, so one session lives at a time in a process; Dispose leaves it clean for the next.
    /// </summary>
    public sealed partial class Session : IDisposable
    {
        private static Session live;
        private readonly List<string> log = new List<string>();
        private readonly Dictionary<string, GameObject> named = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        private PlayerProfile profile;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long nextFrame;
        private bool quit;
        private bool disposed;

        public Session(SessionOptions options = null)
        {
            if (live != null) throw new InvalidOperationException("A session is already running in this process.");
            live = this;
            Options = options ?? new SessionOptions();
            try
            {
                Directory.CreateDirectory(Options.Dir);
                EngineHost.Headless = Options.Headless;
                Paths.SetRoot(Options.Dir);
                Utils.SaveDataRoot = Options.Dir;
                ManualLogSource.LineWritten += Capture;
                SceneManager.LoadScene("main");
                BuildWorld();
                LoadPlugins();
                SpawnPlayer();
                Join();
                EngineHost.Frame();
            }
            catch
            {
                // A half-built world is torn down, so the next session can still start.
                Dispose();
                throw;
            }
        }

        public SessionOptions Options { get; }

        /// <summary>Every log line so far, as the loader wrote it ("[Level: Source] text").</summary>
        public IReadOnlyList<string> Log
        {
            get
            {
                lock (log) return log.ToArray();
            }
        }

        /// <summary>The local player, or null on a headless server.</summary>
        public Player Player => Player.m_localPlayer;

        /// <summary>Runs frames of 1/50 s each; a networked session runs them in real time, as the other host does.</summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (Options.Networked) Pace();
                EngineHost.Frame();
            }
        }

        /// <summary>Waits for the next frame's turn, 20 ms after the last one; a late frame does not make the next ones hurry.</summary>
        private void Pace()
        {
            long now = clock.ElapsedMilliseconds;
            if (nextFrame > now) Thread.Sleep((int)(nextFrame - now));
            nextFrame = Math.Max(nextFrame, now) + 20;
        }

        /// <summary>
        /// Builds what the game has before its world shows: the session objects, the input and
        /// word tables, the content and the interface.
        /// </summary>
        private void BuildWorld()
        {
            var main = new GameObject("_GameMain");
            main.AddComponent<Game>();
            ZNet net = main.AddComponent<ZNet>();
            ZNetScene scene = main.AddComponent<ZNetScene>();
            ObjectDB db = main.AddComponent<ObjectDB>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<EnvMan>();
            main.AddComponent<Achievements>();
            net.m_world = new World { m_name = "HostWorld", m_uid = 1L };
            // The terrain is the ground physics stands on.
            EngineHost.Ground = ZoneSystem.instance.m_groundHeight;
            ZInput.Initialize();
            Localization.Initialize();
            Content.Build(db, scene);
            // A server opens the world as it was saved, or a new one with what stands in it; a client
            // gets it from the server.
            if (Options.Connect == 0 && !net.LoadWorld()) Content.Standing();
            if (Options.Headless) return;
            Interface.Build();
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
        }

        /// <summary>
        /// Enters the world as the game does once its plug-ins are loaded: the character's profile is
        /// read and the new player gets its saved data (so the plug-ins' patches see the load).
        /// </summary>
        private void SpawnPlayer()
        {
            if (Options.Headless) return;
            profile = new PlayerProfile(Options.Character);
            profile.Load();
            Game.instance.SetPlayerProfile(profile);
            Vector3 spawn = new Vector3(0f, ZoneSystem.instance.m_groundHeight, 0f);
            Player player = UnityEngine.Object.Instantiate(Content.Prefabs["Player"], spawn, Quaternion.identity).GetComponent<Player>();
            player.SetLocalPlayer();
            // The look chosen when the character was made.
            player.SetHair("Hair1");
            player.SetBeard("Beard1");
            profile.LoadPlayerData(player);
        }

        /// <summary>Loads Jotunn's replacement, then Ironbound, as BepInEx does from its plugins folder.</summary>
        private void LoadPlugins()
        {
            var assemblies = new List<Assembly>();
            string here = AppContext.BaseDirectory;
            if (Options.Jotunn) assemblies.Add(Assembly.LoadFrom(Path.Combine(here, "Jotunn.dll")));
            if (Options.Archery) assemblies.Add(Assembly.LoadFrom(Path.Combine(here, "BetterArchery.dll")));
            assemblies.AddRange(Options.Plugins);
            assemblies.Add(Assembly.LoadFrom(Path.Combine(here, "Ironbound.dll")));
            Chainloader.Load(assemblies.ToArray());
        }

        /// <summary>Opens the world to players on this machine, or joins another host's world, as the player does from the menu once the plug-ins are loaded.</summary>
        private void Join()
        {
            if (Options.Server > 0) ZNet.instance.OpenServer(Options.Server);
            if (Options.Connect > 0) ZNet.instance.Connect(Options.Connect);
        }

        /// <summary>
        /// Leaves the world as the game does: the character and the world are saved, then the plug-ins are
        /// destroyed (their OnDestroy runs). The world stays until Dispose, so it can be looked at.
        /// </summary>
        public void Quit()
        {
            if (quit) return;
            quit = true;
            if (Player && profile != null)
            {
                profile.SavePlayerData(Player);
                profile.Save();
            }
            if (ZNet.instance) ZNet.instance.Shutdown();
            Chainloader.Reset();
            ManualLogSource.LineWritten += Capture;
        }

        /// <summary>Quits, then destroys the world and resets the engine, input and words for the next session.</summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try
            {
                Quit();
                EngineHost.Reset();
                ZInput.Shutdown();
                Localization.Shutdown();
            }
            finally
            {
                ManualLogSource.LineWritten -= Capture;
                live = null;
            }
        }

        private void Capture(string line)
        {
            lock (log) log.Add(line);
        }
    }
}
