// Working replacement of BepInEx's BaseUnityPlugin: a MonoBehaviour that has its metadata, log and config file before Awake.
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Runs when the loader adds the component, so Info, Logger and Config are ready before
        /// the engine calls Awake.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new System.InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute.");
            // The loader records the plug-in before creating it; a plug-in created another way
            // gets its own record.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) || info.Instance != null)
            {
                info = new PluginInfo(metadata);
            }
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
