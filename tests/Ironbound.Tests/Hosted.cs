// Test helper: starts a host session, as the host program does, in a fresh temporary folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Host;
using Xunit;

// Sessions share the engine's and the game's statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ironbound.Tests
{
    internal static class Hosted
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "ironbound-tests-" + Environment.ProcessId);

        static Hosted() => AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (Directory.Exists(Root)) Directory.Delete(Root, true); };

        /// <summary>A session in a new folder; cfg, when given, is written as the plug-in's settings file first.</summary>
        public static Session Start(string cfg = null, Action<SessionOptions> setup = null)
        {
            var options = new SessionOptions { Dir = Path.Combine(Root, Guid.NewGuid().ToString("N")) };
            if (cfg != null) Write(options.Dir, "com.zentafen.ironbound.cfg", cfg);
            setup?.Invoke(options);
            return new Session(options);
        }

        public static void Write(string dir, string file, string text)
        {
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            File.WriteAllText(Path.Combine(dir, "config", file), text);
        }

        public static string ConfigPath(this Session session) => Path.Combine(session.Options.Dir, "config", "com.zentafen.ironbound.cfg");

        /// <summary>The settings file as "Section/Key" → value.</summary>
        public static Dictionary<string, string> Settings(string path)
        {
            var values = new Dictionary<string, string>();
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains(" = ")) values[section + "/" + line.Split(" = ")[0]] = line.Split(" = ", 2)[1];
            }
            return values;
        }

        /// <summary>The methods this plug-in's Harmony instances have patched.</summary>
        public static List<string> OwnPatches() => Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Any(o => o.StartsWith("com.zentafen.ironbound")))
            .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();

        public static IEnumerable<string> Errors(this Session session) => session.Log.Where(l => l.StartsWith("[Error") || l.StartsWith("[Warning"));
    }
}
