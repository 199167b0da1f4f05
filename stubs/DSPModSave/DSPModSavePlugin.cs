// Stand-in for the DSPModSave library's plugin entry (not the real DSPModSave): the library as a
// plugin under its GUID, as in a player's install.
using BepInEx;

namespace crecheng.DSPModSave
{
    [BepInPlugin("crecheng.DSPModSave", "DSPModSave", "1.2.2")]
    public class DSPModSavePlugin : BaseUnityPlugin
    {
    }
}
