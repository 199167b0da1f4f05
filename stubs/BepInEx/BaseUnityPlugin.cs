// Stand-in for the BepInEx mod loader's BaseUnityPlugin (not the real BepInEx): the base class of
// a plugin. It reads the plugin's BepInPlugin attribute and gives it its config file
// (Paths.ConfigPath/GUID.cfg), its log source and its PluginInfo.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute");
            // The host fills Chainloader.PluginInfos before it creates the plugin; a plugin created
            // without an entry gets its own.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                info = new PluginInfo { Metadata = metadata };
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }
}
