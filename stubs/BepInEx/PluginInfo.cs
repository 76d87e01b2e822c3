// Working replacement of BepInEx's PluginInfo: what the loader records about each loaded plug-in.
namespace BepInEx
{
    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata)
        {
            Metadata = metadata;
        }

        public BepInPlugin Metadata { get; }

        /// <summary>The plug-in's component, set once it has been created.</summary>
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }
}
