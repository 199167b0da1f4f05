/*
 * Acts as a BepInEx preloader patcher that patches no assemblies and, when preloading finishes,
 * loads a bridge assembly from the plugins folder and calls its static Finish, but only if exactly
 * one marker DLL is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Mono.Cecil;

namespace Astral.GenesisBootstrap
{
    public static class Loader
    {
        /// <summary>
        /// An empty list requests no assemblies, so Patch has nothing to handle.
        /// </summary>
        public static IEnumerable<string> TargetDLLs { get { yield break; } }
        public static void Patch(AssemblyDefinition unused) { }

        public static void Finish()
        {
            const string marker = "JalsaTec.dll";
            // A missing or duplicated marker makes Finish return quietly.
            if (!Directory.Exists(Paths.PluginPath) ||
                Directory.GetFiles(Paths.PluginPath, marker, SearchOption.AllDirectories).Length != 1)
                return;
            string[] files = Directory.GetFiles(Paths.PluginPath, "Astral.GenesisBridge.dll", SearchOption.AllDirectories);
            // Unlike the marker, a missing or duplicated bridge throws instead of skipping.
            if (files.Length != 1)
                throw new InvalidOperationException(
                    "Astral 36A: expected one runtime Genesis bridge in BepInEx/plugins; install the complete package.");
            Assembly asm = Assembly.LoadFrom(files[0]);
            // Passing true makes GetType throw if the type is absent.
            asm.GetType("Astral.GenesisBridge.BridgeBootstrap", true)
               .GetMethod("Finish", BindingFlags.Public | BindingFlags.Static)
               .Invoke(null, null);
        }
    }
}
