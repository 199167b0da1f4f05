// Stand-in for the multiplayer mod's API (not the real thing): the session, its network and the
// connections packets travel over. Here a connection hands each packet to a delivery given by the
// host; a packet that arrives is handed by the host to NebulaModAPI.ProcessPacket.
using System;
using System.Collections.Generic;

namespace NebulaAPI.GameState
{
    public interface IPlayerData
    {
        ushort PlayerId { get; }
    }

    public interface IMultiplayerSession
    {
        bool IsServer { get; }
        bool IsClient { get; }
        NebulaAPI.Networking.INetworkProvider Network { get; }
    }
}

namespace NebulaAPI.Networking
{
    public interface INebulaConnection
    {
        void SendPacket<T>(T packet);
    }

    public interface INetworkProvider
    {
        /// <summary>Sends the packet to every peer: from the host to all clients, from a client to
        /// the host.</summary>
        void SendPacket<T>(T packet);
    }
}

namespace NebulaAPI.DataStructures
{
    using NebulaAPI.GameState;
    using NebulaAPI.Networking;

    public class PlayerData : IPlayerData
    {
        public ushort PlayerId { get; }

        public PlayerData(ushort playerId)
        {
            PlayerId = playerId;
        }
    }

    /// <summary>One end of a link to a peer; SendPacket hands the packet to the delivery.</summary>
    public class NebulaConnection : INebulaConnection
    {
        private readonly Action<object> deliver;

        public NebulaConnection(Action<object> deliver)
        {
            this.deliver = deliver;
        }

        public void SendPacket<T>(T packet)
        {
            deliver(packet);
        }
    }

    public class NetworkProvider : INetworkProvider
    {
        public readonly List<INebulaConnection> Peers = new List<INebulaConnection>();

        public void SendPacket<T>(T packet)
        {
            foreach (INebulaConnection peer in Peers)
                peer.SendPacket(packet);
        }
    }

    public class MultiplayerSession : IMultiplayerSession
    {
        public bool IsServer { get; }
        public bool IsClient { get { return !IsServer; } }
        public INetworkProvider Network { get; }

        public MultiplayerSession(bool isServer, INetworkProvider network)
        {
            IsServer = isServer;
            Network = network;
        }
    }
}
