// Stand-in for the DSPModSave library (not the real thing): the interface a plugin implements to
// keep its own section of a save, and the attribute that says when that section is loaded.
using System;
using System.IO;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);

        /// <summary>Called instead of Import for a save that holds no section of this plugin.</summary>
        void IntoOtherSave();
    }

    public enum LoadOrder
    {
        /// <summary>After the game's own data is loaded (the default).</summary>
        Postload,
        /// <summary>Before the game's own data is loaded.</summary>
        Preload
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ModSaveSettings : Attribute
    {
        public LoadOrder LoadOrder { get; set; } = LoadOrder.Postload;
    }
}
