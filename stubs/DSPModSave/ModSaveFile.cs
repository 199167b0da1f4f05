// Stand-in for the DSPModSave library's save handling (not the real thing): the mod-save file
// that sits next to a game save and holds one section per loaded plugin that implements
// IModCanSave. The host calls Save when it saves a game and Load when it loads one.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;

namespace crecheng.DSPModSave
{
    public static class ModSaveFile
    {
        /// <summary>Writes the file: the section count, then each plugin's GUID and its
        /// length-prefixed section.</summary>
        public static void Save(string path)
        {
            var sections = new List<KeyValuePair<string, byte[]>>();
            foreach (KeyValuePair<string, BepInEx.PluginInfo> plugin in Chainloader.PluginInfos)
            {
                if (!(plugin.Value.Instance is IModCanSave mod))
                    continue;
                using (var buffer = new MemoryStream())
                {
                    using (var writer = new BinaryWriter(buffer))
                        mod.Export(writer);
                    sections.Add(new KeyValuePair<string, byte[]>(plugin.Key, buffer.ToArray()));
                }
            }
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(sections.Count);
                foreach (KeyValuePair<string, byte[]> section in sections)
                {
                    writer.Write(section.Key);
                    writer.Write(section.Value.Length);
                    writer.Write(section.Value);
                }
            }
        }

        /// <summary>Hands each plugin of the given load order its section of the file (Import), or
        /// calls IntoOtherSave when the file holds none for it or there is no file (a new game).</summary>
        public static void Load(string path, LoadOrder order)
        {
            var sections = new Dictionary<string, byte[]>();
            if (path != null && File.Exists(path))
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        string guid = reader.ReadString();
                        sections[guid] = reader.ReadBytes(reader.ReadInt32());
                    }
                }
            }
            foreach (KeyValuePair<string, BepInEx.PluginInfo> plugin in Chainloader.PluginInfos.ToList())
            {
                if (!(plugin.Value.Instance is IModCanSave mod))
                    continue;
                var settings = mod.GetType().GetCustomAttribute<ModSaveSettings>();
                if ((settings == null ? LoadOrder.Postload : settings.LoadOrder) != order)
                    continue;
                if (sections.TryGetValue(plugin.Key, out byte[] data))
                {
                    using (var reader = new BinaryReader(new MemoryStream(data)))
                        mod.Import(reader);
                }
                else
                {
                    mod.IntoOtherSave();
                }
            }
        }
    }
}
