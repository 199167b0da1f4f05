// The host's plugin stage (stand-in for the mod loader's chainloader, not the real BepInEx): loads
// every DLL in BepInEx/plugins, finds the plugin classes, orders them by their dependencies and
// creates each on its own GameObject (Awake); quitting destroys them (OnDestroy).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GameHost
{
    public sealed partial class Host
    {
        public readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>Loads the plugins in dependency order; a plugin whose hard dependency is missing or
        /// too old, or whose Awake throws, does not load, with a message.</summary>
        public void LoadPlugins()
        {
            Paths.ConfigPath = ConfigDir;
            var found = new Dictionary<string, Type>();
            foreach (string file in Directory.GetFiles(PluginsDir, "*.dll", SearchOption.AllDirectories))
            {
                Type[] types;
                try
                {
                    types = LoadAssembly(file).GetTypes();
                }
                catch (Exception e)
                {
                    Out.WriteLine("plugin file " + Path.GetFileName(file) + " not loaded: " + e.Message);
                    continue;
                }
                foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta != null)
                        found[meta.GUID] = type;
                }
            }
            // A plugin whose hard dependency is missing or below the named version is dropped, and
            // so, in turn, are the plugins that need it.
            for (bool dropped = true; dropped; )
            {
                dropped = false;
                foreach (var pair in found.ToList())
                {
                    foreach (var dep in pair.Value.GetCustomAttributes<BepInDependency>())
                    {
                        if (!dep.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                            continue;
                        string why = !found.TryGetValue(dep.DependencyGUID, out Type other) ? "missing"
                            : dep.MinimumVersion != null && other.GetCustomAttribute<BepInPlugin>().Version < dep.MinimumVersion ? "below version " + dep.MinimumVersion : null;
                        if (why == null)
                            continue;
                        Out.WriteLine("plugin " + pair.Key + " not loaded: dependency " + dep.DependencyGUID + " " + why);
                        found.Remove(pair.Key);
                        dropped = true;
                        break;
                    }
                }
            }
            var order = new List<string>();
            void Visit(string guid, HashSet<string> path)
            {
                if (order.Contains(guid) || !path.Add(guid))
                    return;
                foreach (var dep in found[guid].GetCustomAttributes<BepInDependency>().OrderBy(d => d.DependencyGUID))
                    if (found.ContainsKey(dep.DependencyGUID))
                        Visit(dep.DependencyGUID, path);
                order.Add(guid);
            }
            foreach (string guid in found.Keys.OrderBy(g => g))
                Visit(guid, new HashSet<string>());
            foreach (string guid in order)
            {
                var meta = found[guid].GetCustomAttribute<BepInPlugin>();
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = meta };
                var errors = new List<string>();
                LogCallback listen = (condition, stack, type) => { if (type == LogType.Exception) errors.Add(condition); };
                Application.logMessageReceived += listen;
                BaseUnityPlugin plugin = null;
                try
                {
                    plugin = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(found[guid]);
                }
                catch (TargetInvocationException e)
                {
                    errors.Add(e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                }
                finally
                {
                    Application.logMessageReceived -= listen;
                }
                if (errors.Count > 0)
                {
                    Out.WriteLine("plugin " + guid + " did not load: " + errors[0]);
                    Chainloader.PluginInfos.Remove(guid);
                    if (plugin != null)
                        UnityEngine.Object.Destroy(plugin.gameObject);
                    continue;
                }
                Plugins.Add(plugin);
                Out.WriteLine("plugin loaded: " + guid + " " + meta.Version);
            }
        }

        /// <summary>An assembly the host itself was built with (the engine, the game, the libraries)
        /// is taken by name, so that there is one copy of it; the rest from the file.</summary>
        static Assembly LoadAssembly(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            string trusted = (string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES");
            if (trusted.Split(Path.PathSeparator).Any(p => Path.GetFileNameWithoutExtension(p) == name))
                return Assembly.Load(AssemblyName.GetAssemblyName(file));
            return Assembly.LoadFrom(file);
        }

        /// <summary>Quit: every plugin's GameObject is destroyed, which runs its OnDestroy.</summary>
        public void Quit()
        {
            foreach (BaseUnityPlugin plugin in Plugins)
            {
                string guid = plugin.Info.Metadata.GUID;
                UnityEngine.Object.Destroy(plugin.gameObject);
                int left = HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(guid));
                Out.WriteLine("destroyed " + guid + ", methods still patched by it: " + left);
            }
            Plugins.Clear();
            Out.WriteLine("quit");
        }
    }
}
