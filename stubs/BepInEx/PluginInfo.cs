// Stands in for BepInEx.PluginInfo: what the chainloader knows about a loaded plug-in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BepInEx
{
    public partial class PluginInfo
    {
        /// <summary>
        /// BepInEx's chainloader fills these through internal setters; here they are public, and
        /// the Type constructor reads the attributes by reflection.
        /// </summary>
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInProcess> Processes { get; set; } = new BepInProcess[0];
        public IEnumerable<BepInDependency> Dependencies { get; set; } = new BepInDependency[0];
        public string Location { get; set; }
        public string TypeName { get; set; }
        public BaseUnityPlugin Instance { get; set; }

        public PluginInfo() { }

        /// <summary>Reads the plug-in attributes of a [BepInPlugin] class; Instance stays null until it is created.</summary>
        public PluginInfo(Type pluginType)
        {
            Metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (Metadata == null) throw new InvalidOperationException(pluginType.FullName + " has no [BepInPlugin] attribute.");
            Processes = pluginType.GetCustomAttributes(typeof(BepInProcess), true).Cast<BepInProcess>().ToArray();
            Dependencies = pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray();
            Location = pluginType.Assembly.Location;
            TypeName = pluginType.FullName;
        }

        public override string ToString()
        {
            return Metadata == null ? TypeName : Metadata.Name + " " + Metadata.Version;
        }
    }
}
