// Stand-in for the multiplayer API's plugin entry (not the real NebulaAPI): the library as a
// plugin under its GUID, as in a player's install.
using BepInEx;

namespace NebulaAPI
{
    [BepInPlugin("dsp.nebula-multiplayer-api", "NebulaMultiplayerModApi", "2.0.0")]
    public class NebulaAPIPlugin : BaseUnityPlugin
    {
    }
}
