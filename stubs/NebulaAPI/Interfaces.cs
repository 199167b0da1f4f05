// Stand-in for the multiplayer mod's API (not the real thing): the interfaces a plugin implements
// to take part in a multiplayer session.
using System.IO;

namespace NebulaAPI.Interfaces
{
    /// <summary>A plugin that must run the same version on the host and on each client.</summary>
    public interface IMultiplayerMod
    {
        string Version { get; }
        bool CheckVersion(string hostVersion, string clientVersion);
    }

    /// <summary>A plugin whose settings the host sends to each client that joins.</summary>
    public interface IMultiplayerModWithSettings
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
    }
}
