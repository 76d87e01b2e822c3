// Working replacement of BepInEx's Chainloader: finds plug-ins in the given assemblies, checks their dependencies and adds them to one persistent GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static readonly ManualLogSource UnityLog = new ManualLogSource("Unity Log");

        /// <summary>Every loaded plug-in by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object that carries every plug-in component; it survives scene changes.</summary>
        private static GameObject managerObject;

        /// <summary>
        /// Loads the plug-ins found in the assemblies: each one after the plug-ins it depends on,
        /// skipping those whose hard dependencies are missing or too old, or that are incompatible
        /// with another plug-in.
        /// </summary>
        public static void Load(params Assembly[] assemblies)
        {
            // Plug-ins may watch their config folder before they first save into it.
            Directory.CreateDirectory(Paths.ConfigPath);
            // The engine's log joins this one, so an exception the engine catches in a plug-in's
            // Awake is logged here as an error.
            Debug.logMessageReceived -= OnUnityLog;
            Debug.logMessageReceived += OnUnityLog;
            var found = new List<(Type Type, BepInPlugin Metadata)>();
            foreach (var assembly in assemblies)
            {
                foreach (var type in assembly.GetTypes())
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata != null && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        found.Add((type, metadata));
                    }
                }
            }
            var byGuid = new Dictionary<string, (Type Type, BepInPlugin Metadata)>();
            foreach (var plugin in found)
            {
                if (plugin.Metadata.GUID == null || plugin.Metadata.Version == null)
                {
                    Log.LogWarning($"Skipping type [{plugin.Type.FullName}] because its metadata is invalid");
                }
                else if (!byGuid.TryAdd(plugin.Metadata.GUID, plugin))
                {
                    Log.LogWarning($"Skipping [{plugin.Metadata.Name}] because a plugin with GUID {plugin.Metadata.GUID} was already found");
                }
            }
            Log.LogInfo($"{byGuid.Count} plugins to load");
            var order = new List<string>();
            var visited = new HashSet<string>();
            foreach (var guid in byGuid.Keys)
            {
                Visit(guid, byGuid, visited, order);
            }
            foreach (var guid in order)
            {
                var plugin = byGuid[guid];
                if (PluginInfos.ContainsKey(guid))
                {
                    Log.LogWarning($"Skipping [{plugin.Metadata.Name}] because a plugin with GUID {guid} is already loaded");
                    continue;
                }
                if (Refused(plugin.Type, plugin.Metadata, byGuid.Keys))
                {
                    continue;
                }
                var info = new PluginInfo(plugin.Metadata);
                PluginInfos[guid] = info;
                Log.LogInfo($"Loading [{info}]");
                try
                {
                    if (managerObject == null)
                    {
                        managerObject = new GameObject("BepInEx_Manager");
                        UnityEngine.Object.DontDestroyOnLoad(managerObject);
                    }
                    managerObject.AddComponent(plugin.Type);
                }
                catch (Exception exception)
                {
                    // The plug-in stays recorded but inert. An exception in Awake is caught by the engine
                    // and reaches this log through the engine log hook instead.
                    Log.LogError($"Error loading [{info}]: {(exception as TargetInvocationException)?.InnerException ?? exception}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        /// <summary>
        /// Ends the session: destroys the plug-in object (running OnDestroy), forgets every
        /// plug-in, the root folder, the log listeners and the engine log hook, so a new session can
        /// load in this process.
        /// </summary>
        public static void Reset()
        {
            if (managerObject != null)
            {
                UnityEngine.Object.DestroyImmediate(managerObject);
            }
            managerObject = null;
            Debug.logMessageReceived -= OnUnityLog;
            PluginInfos.Clear();
            Paths.Reset();
            ManualLogSource.ClearListeners();
        }

        private static void OnUnityLog(string text, string stackTrace, LogType type)
        {
            switch (type)
            {
                case LogType.Log:
                    UnityLog.LogInfo(text);
                    break;
                case LogType.Warning:
                    UnityLog.LogWarning(text);
                    break;
                default:
                    UnityLog.LogError(text);
                    break;
            }
        }

        /// <summary>Puts a plug-in after the found plug-ins it depends on.</summary>
        private static void Visit(string guid, Dictionary<string, (Type Type, BepInPlugin Metadata)> byGuid,
            HashSet<string> visited, List<string> order)
        {
            if (!visited.Add(guid))
            {
                return;
            }
            foreach (var dependency in byGuid[guid].Type.GetCustomAttributes<BepInDependency>())
            {
                if (byGuid.ContainsKey(dependency.DependencyGUID))
                {
                    Visit(dependency.DependencyGUID, byGuid, visited, order);
                }
            }
            order.Add(guid);
        }

        /// <summary>True, with the reason logged, when a plug-in must not be loaded.</summary>
        private static bool Refused(Type type, BepInPlugin metadata, ICollection<string> found)
        {
            var missing = new List<string>();
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
            {
                if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) == 0)
                {
                    continue;
                }
                if (!PluginInfos.TryGetValue(dependency.DependencyGUID, out var loaded)
                    || dependency.MinimumVersion != null && loaded.Metadata.Version < dependency.MinimumVersion)
                {
                    missing.Add(dependency.MinimumVersion == null ? dependency.DependencyGUID
                        : $"{dependency.DependencyGUID} (v{dependency.MinimumVersion} or newer)");
                }
            }
            if (missing.Count > 0)
            {
                Log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                return true;
            }
            var clashes = type.GetCustomAttributes<BepInIncompatibility>()
                .Select(incompatibility => incompatibility.IncompatibilityGUID)
                .Where(guid => PluginInfos.ContainsKey(guid) || found.Contains(guid))
                .ToList();
            if (clashes.Count > 0)
            {
                Log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it is incompatible with: {string.Join(", ", clashes)}");
                return true;
            }
            return false;
        }
    }
}
