// The host program (stand-in, not the real game or mod loader): the start of the project. It lays
// out a mod-loader folder under a run folder, copies the built mod files in, runs the preloader
// patchers and the plugins as the mod loader does, then the game's data load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;

namespace GameHost
{
    public sealed partial class Host
    {
        public readonly string RunDir;
        /// <summary>Optional mods to install too (the option --with NAME: mods/optional/NAME.dll).</summary>
        public readonly List<string> With = new List<string>();
        public readonly TextWriter Out;
        public string PatchersDir => Path.Combine(RunDir, "BepInEx", "patchers");
        public string PluginsDir => Path.Combine(RunDir, "BepInEx", "plugins");
        public string ConfigDir => Path.Combine(RunDir, "BepInEx", "config");

        /// <summary>Where the build put the patcher, the bridge and the plugins (GameHost.csproj).</summary>
        public static string ModsDir => Metadata("ModsDir");

        /// <summary>The base catalog (stubs/Game/data), the default of the --data option.</summary>
        public static string DefaultDataDir => Metadata("DataDir");

        static string Metadata(string key) => typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == key).Value;

        /// <summary>The whole start: layout, patchers, plugins, data load, end of the load work. False
        /// when it stopped.</summary>
        public bool Start(bool installPlugins, string dataDir, bool installPatchers = true)
        {
            Console.SetOut(Out);
            Layout(installPlugins, installPatchers);
            if (!RunPatchers())
                return false;
            LoadPlugins();
            Catalog.Load(dataDir, Out);
            Out.WriteLine("data load");
            xiaoye97.LDBTool.LoadData();
            // The game's load work ends (its preload is done): the listeners and their patches run.
            VFPreload.InvokeOnLoadWorkEnded();
            return true;
        }

        public Host(string runDir, TextWriter output)
        {
            RunDir = Path.GetFullPath(runDir);
            Out = output;
        }

        /// <summary>Creates the mod-loader folders and copies the patcher in (unless a player left it
        /// out); with installPlugins, the built plugins too (a test may lay out its own plugins folder
        /// instead).</summary>
        public void Layout(bool installPlugins, bool installPatchers = true)
        {
            foreach (string dir in new[] { PatchersDir, PluginsDir, ConfigDir })
                Directory.CreateDirectory(dir);
            if (installPatchers)
                Copy(Path.Combine(ModsDir, "patchers"), PatchersDir);
            if (installPlugins)
                Copy(Path.Combine(ModsDir, "plugins"), PluginsDir);
            foreach (string mod in With)
            {
                File.Copy(Path.Combine(ModsDir, "optional", mod + ".dll"), Path.Combine(PluginsDir, mod + ".dll"), true);
                Out.WriteLine("copied " + mod + ".dll -> BepInEx/plugins");
            }
            BepInEx.Paths.PluginPath = PluginsDir;
        }

        void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*.dll").Concat(Directory.GetFiles(from, "*.json")))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
                Out.WriteLine("copied " + Path.GetFileName(file) + " -> " + Path.GetRelativePath(RunDir, to));
            }
        }

        /// <summary>The preloader stage: each patcher's TargetDLLs, Patch for each assembly named, then
        /// Finish. A patcher that throws stops the start; returns false then.</summary>
        public bool RunPatchers()
        {
            foreach (string file in Directory.GetFiles(PatchersDir, "*.dll"))
            {
                Assembly asm = Assembly.LoadFrom(file);
                foreach (Type type in asm.GetExportedTypes())
                {
                    PropertyInfo targets = type.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static);
                    MethodInfo patch = type.GetMethod("Patch", BindingFlags.Public | BindingFlags.Static, new[] { typeof(AssemblyDefinition) });
                    if (targets == null || patch == null)
                        continue;
                    try
                    {
                        foreach (string target in (IEnumerable<string>)targets.GetValue(null))
                        {
                            string path = Path.Combine(AppContext.BaseDirectory, target);
                            Out.WriteLine("patcher " + type.FullName + ": patching " + target);
                            using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(path))
                                patch.Invoke(null, new object[] { assembly });
                        }
                        MethodInfo finish = type.GetMethod("Finish", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes);
                        finish?.Invoke(null, null);
                        Out.WriteLine("patcher " + type.FullName + ": finished");
                    }
                    catch (TargetInvocationException e)
                    {
                        Out.WriteLine("patcher " + type.FullName + " failed: " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                        Out.WriteLine("start stopped");
                        return false;
                    }
                }
            }
            Type bridge = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location.StartsWith(RunDir))
                .Select(a => a.GetType("Astral.GenesisBridge.BridgeBootstrap")).FirstOrDefault(t => t != null);
            Out.WriteLine(bridge == null ? "bridge: not loaded" : "bridge: loaded from " + bridge.Assembly.Location + ", Active=" + bridge.GetField("Active").GetValue(null));
            return true;
        }
    }
}
