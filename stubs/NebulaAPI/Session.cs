// Stand-in for the multiplayer mod's API (not the real thing): the session, its network and the
// connections packets travel over. A connection is a local TCP socket between two host processes
// (loopback only); a packet is sent as its type name and its public properties (PacketCodec), and
// each packet that arrives is queued (Arrived) for the host, which hands it on to
// NebulaModAPI.ProcessPacket on its own thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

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

    /// <summary>The wire form of a packet: its type's full name, then each public property as a
    /// name and an invariant string.</summary>
    public static class PacketCodec
    {
        static PropertyInfo[] Properties(Type type) => type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite).ToArray();

        public static void Write(BinaryWriter w, object packet)
        {
            PropertyInfo[] properties = Properties(packet.GetType());
            w.Write(packet.GetType().FullName);
            w.Write(properties.Length);
            foreach (PropertyInfo p in properties)
            {
                w.Write(p.Name);
                w.Write(Convert.ToString(p.GetValue(packet), CultureInfo.InvariantCulture) ?? "");
            }
        }

        public static object Read(BinaryReader r)
        {
            string name = r.ReadString();
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).First(t => t != null);
            object packet = Activator.CreateInstance(type);
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
                Set(packet, r.ReadString(), r.ReadString());
            return packet;
        }

        /// <summary>Sets a property from its string form.</summary>
        public static void Set(object packet, string property, string value)
        {
            PropertyInfo p = packet.GetType().GetProperty(property);
            p.SetValue(packet, Convert.ChangeType(value, p.PropertyType, CultureInfo.InvariantCulture));
        }

        public static string Describe(object packet) => packet.GetType().Name + " {" + string.Join(", ",
            Properties(packet.GetType()).Select(p => p.Name + "=" + Convert.ToString(p.GetValue(packet), CultureInfo.InvariantCulture))) + "}";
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

    /// <summary>One end of a link to a peer over a socket: SendPacket writes the packet; a
    /// background thread reads what arrives into the network's queue (a null packet when the
    /// link closes).</summary>
    public class NebulaConnection : INebulaConnection
    {
        private readonly TcpClient client;
        private readonly BinaryWriter writer;
        /// <summary>The peer's player id; 0 is the host.</summary>
        public readonly ushort PlayerId;

        public NebulaConnection(TcpClient client, NetworkProvider network, ushort playerId)
        {
            this.client = client;
            PlayerId = playerId;
            writer = new BinaryWriter(client.GetStream());
            var reader = new Thread(() =>
            {
                var r = new BinaryReader(client.GetStream());
                try
                {
                    while (true)
                        network.Arrived.Enqueue(new KeyValuePair<object, NebulaConnection>(PacketCodec.Read(r), this));
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                network.Arrived.Enqueue(new KeyValuePair<object, NebulaConnection>(null, this));
            });
            reader.IsBackground = true;
            reader.Start();
        }

        public string Name => PlayerId == 0 ? "host" : "player " + PlayerId;

        public void SendPacket<T>(T packet)
        {
            Console.WriteLine("mp: sent " + PacketCodec.Describe(packet) + " to " + Name);
            Write(packet);
        }

        internal void Write(object packet)
        {
            lock (writer)
            {
                PacketCodec.Write(writer, packet);
                writer.Flush();
            }
        }

        public void Close()
        {
            client.Close();
        }
    }

    public class NetworkProvider : INetworkProvider
    {
        public readonly List<NebulaConnection> Peers = new List<NebulaConnection>();
        /// <summary>Packets read from the peers, in order, with the connection each came by.</summary>
        public readonly ConcurrentQueue<KeyValuePair<object, NebulaConnection>> Arrived = new ConcurrentQueue<KeyValuePair<object, NebulaConnection>>();

        public void SendPacket<T>(T packet)
        {
            Console.WriteLine("mp: sent " + PacketCodec.Describe(packet) + " to all (" + Peers.Count + ")");
            foreach (NebulaConnection peer in Peers)
                peer.Write(packet);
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
