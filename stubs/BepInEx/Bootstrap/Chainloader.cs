// Stands in for BepInEx.Bootstrap.Chainloader: the registry of loaded plug-ins (the host does the loading).
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
