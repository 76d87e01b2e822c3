// Working replacement of BepInEx's Paths: the loader's folders, all under one root that the host sets.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static readonly string DefaultRoot = Path.Combine(Environment.CurrentDirectory, "BepInEx");

        /// <summary>The BepInEx folder; config and cache sit below it.</summary>
        public static string BepInExRootPath { get; private set; } = DefaultRoot;

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static string CachePath => Path.Combine(BepInExRootPath, "cache");

        /// <summary>The host points every path at its own folder before loading plug-ins.</summary>
        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.GetFullPath(root);
        }

        internal static void Reset()
        {
            BepInExRootPath = DefaultRoot;
        }
    }
}
