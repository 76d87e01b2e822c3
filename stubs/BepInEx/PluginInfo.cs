// Working replacement of BepInEx's PluginInfo: what the loader records about each loaded plug-in.
namespace BepInEx
{
    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, string location)
        {
            Metadata = metadata;
            Location = location;
        }

        public BepInPlugin Metadata { get; }

        /// <summary>The plug-in's component, set once it has been created.</summary>
        public BaseUnityPlugin Instance { get; internal set; }

        /// <summary>Path of the assembly the plug-in came from.</summary>
        public string Location { get; }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }
}
