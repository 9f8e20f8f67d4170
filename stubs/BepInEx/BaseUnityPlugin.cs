// Stands in for BepInEx.BaseUnityPlugin: the plug-in base class with its Logger, Config and Info.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        /// <summary>
        /// Set up before Awake runs (AddComponent constructs, then calls Awake): Info from the class's
        /// [BepInPlugin], reusing the chainloader's entry for that GUID if the host registered one
        /// (and registering it otherwise), a log source named after the plug-in and its .cfg file.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var type = GetType();
            PluginInfo info;
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException(type.FullName + " has no [BepInPlugin] attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out info) || info == null || info.TypeName != type.FullName
                || (info.Instance != null && info.Instance != this))
            {
                info = new PluginInfo(type);
                Chainloader.PluginInfos[meta.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}
