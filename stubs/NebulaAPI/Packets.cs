// Stand-in for the multiplayer mod's API (not the real thing): packet processors. A plugin marks
// each processor class with RegisterPacketProcessor; NebulaModAPI.RegisterPackets finds them.
using System;
using NebulaAPI.Networking;

namespace NebulaAPI.Packets
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterPacketProcessor : Attribute
    {
    }

    public abstract class PacketProcessor
    {
        internal abstract void Process(object packet, INebulaConnection conn);
    }

    public abstract class BasePacketProcessor<T> : PacketProcessor
    {
        public abstract void ProcessPacket(T packet, INebulaConnection conn);

        internal override void Process(object packet, INebulaConnection conn)
        {
            ProcessPacket((T)packet, conn);
        }
    }
}
