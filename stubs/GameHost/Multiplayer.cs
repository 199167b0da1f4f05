// The host's multiplayer commands (stand-in for the multiplayer mod between two game processes,
// not the real thing): a host process listens on a loopback port, a client process joins it. On
// join the client names its multiplayer mods' versions; the host admits it only when each of its
// mods' CheckVersion(host, client) holds, then sends the settings of its mods
// (IMultiplayerModWithSettings.Export) for the client to import and raises PlayerJoined; the
// client raises GameStarted. Packets that arrive are handed to NebulaModAPI.ProcessPacket on the
// main thread, each frame and while a command waits.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Bootstrap;
using NebulaAPI;
using NebulaAPI.DataStructures;
using NebulaAPI.Interfaces;
using NebulaAPI.Networking;
using UnityEngine;

namespace GameHost
{
    /// <summary>A client's first packet: its multiplayer mods as GUID=version;...</summary>
    public class JoinRequest
    {
        public string Mods { get; set; }
    }

    /// <summary>The host's answer: refused with a reason, or admitted with its mods' settings as
    /// GUID=base64;...</summary>
    public class JoinReply
    {
        public bool Accepted { get; set; }
        public string Reason { get; set; }
        public string Settings { get; set; }
    }

    public sealed partial class Host
    {
        NetworkProvider network;
        int connected, left, processed;
        JoinReply reply;

        /// <summary>mp host PORT | mp join PORT | mp receive N | mp serve | mp send TYPE PROP=VALUE...:
        /// hosts a session on 127.0.0.1:PORT; joins one; waits until N game packets have arrived in
        /// all; waits until every client that connected has left; sends a packet built from its
        /// type's full name and property values to the peers.</summary>
        void Cmd_mp(string[] words)
        {
            switch (words[1])
            {
                case "host":
                    HostSession(int.Parse(words[2]));
                    break;
                case "join":
                    Join(int.Parse(words[2]));
                    break;
                case "receive":
                    int count = int.Parse(words[2]);
                    Wait(() => processed >= count);
                    Out.WriteLine("mp: packets received: " + processed);
                    break;
                case "serve":
                    Wait(() => connected > 0 && left == connected);
                    Out.WriteLine("mp: clients connected " + connected + ", left " + left);
                    break;
                case "send":
                    Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(words[2])).First(t => t != null);
                    object packet = Activator.CreateInstance(type);
                    foreach (string pair in words.Skip(3))
                        PacketCodec.Set(packet, pair.Split('=')[0], pair.Split('=')[1]);
                    network.SendPacket(packet);
                    break;
            }
        }

        void HostSession(int port)
        {
            Begin(true);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var accept = new Thread(() =>
            {
                for (ushort id = 1; ; id++)
                {
                    new NebulaConnection(listener.AcceptTcpClient(), network, id);
                    Interlocked.Increment(ref connected);
                }
            });
            accept.IsBackground = true;
            accept.Start();
            Out.WriteLine("mp: hosting on 127.0.0.1:" + port);
            NebulaModAPI.GameStarted();
        }

        void Join(int port)
        {
            Begin(false);
            var client = new TcpClient();
            var clock = Stopwatch.StartNew();
            while (!client.Connected)
            {
                try { client.Connect(IPAddress.Loopback, port); }
                catch (SocketException) when (clock.Elapsed.TotalSeconds < 20) { Thread.Sleep(100); }
            }
            var host = new NebulaConnection(client, network, 0);
            reply = null;
            host.SendPacket(new JoinRequest { Mods = string.Join(";", Mods<IMultiplayerMod>().Select(m => m.Key + "=" + m.Value.Version)) });
            Wait(() => reply != null);
            if (!reply.Accepted)
            {
                Out.WriteLine("mp: join refused: " + reply.Reason);
                host.Close();
                NebulaModAPI.MultiplayerSession = null;
                return;
            }
            network.Peers.Add(host);
            var settings = reply.Settings.Split(';', StringSplitOptions.RemoveEmptyEntries).ToDictionary(s => s.Split('=')[0], s => s.Substring(s.IndexOf('=') + 1));
            foreach (var mod in Mods<IMultiplayerModWithSettings>().Where(m => settings.ContainsKey(m.Key)))
            {
                using (var r = new BinaryReader(new MemoryStream(Convert.FromBase64String(settings[mod.Key]))))
                    mod.Value.Import(r);
                Out.WriteLine("mp: settings of " + mod.Key + " imported");
            }
            Out.WriteLine("mp: joined the host");
            NebulaModAPI.GameStarted();
        }

        /// <summary>Starts the session and the behaviour that hands on arrived packets each frame.</summary>
        void Begin(bool server)
        {
            network = new NetworkProvider();
            NebulaModAPI.MultiplayerSession = new MultiplayerSession(server, network);
            new GameObject("Multiplayer Link").AddComponent<MultiplayerLink>().host = this;
        }

        static IEnumerable<KeyValuePair<string, T>> Mods<T>() => Chainloader.PluginInfos.Where(p => p.Value.Instance is T)
            .Select(p => new KeyValuePair<string, T>(p.Key, (T)(object)p.Value.Instance));

        /// <summary>Hands on the packets that arrived: join requests and replies to the session,
        /// the rest to NebulaModAPI.ProcessPacket.</summary>
        internal void Pump()
        {
            while (network.Arrived.TryDequeue(out var item))
            {
                NebulaConnection conn = item.Value;
                if (item.Key == null)
                {
                    network.Peers.Remove(conn);
                    left++;
                    Out.WriteLine("mp: " + conn.Name + " left");
                    continue;
                }
                Out.WriteLine("mp: received " + PacketCodec.Describe(item.Key) + " from " + conn.Name);
                if (item.Key is JoinRequest request)
                    Admit(conn, request);
                else if (item.Key is JoinReply answer)
                {
                    reply = answer;
                    return;
                }
                else
                {
                    processed++;
                    NebulaModAPI.ProcessPacket(item.Key, conn);
                }
            }
        }

        /// <summary>The host's side of a join: each of its multiplayer mods must accept the client's
        /// version of it (none when the client lacks the mod).</summary>
        void Admit(NebulaConnection conn, JoinRequest request)
        {
            var versions = request.Mods.Split(';', StringSplitOptions.RemoveEmptyEntries).ToDictionary(s => s.Split('=')[0], s => s.Split('=')[1]);
            foreach (var mod in Mods<IMultiplayerMod>())
            {
                versions.TryGetValue(mod.Key, out string version);
                if (mod.Value.CheckVersion(mod.Value.Version, version))
                    continue;
                string reason = mod.Key + " " + mod.Value.Version + " on the host, " + (version ?? "none") + " on the client";
                Out.WriteLine("mp: " + conn.Name + " refused: " + reason);
                conn.SendPacket(new JoinReply { Accepted = false, Reason = reason });
                return;
            }
            var settings = new List<string>();
            foreach (var mod in Mods<IMultiplayerModWithSettings>())
            {
                var buffer = new MemoryStream();
                using (var w = new BinaryWriter(buffer))
                    mod.Value.Export(w);
                settings.Add(mod.Key + "=" + Convert.ToBase64String(buffer.ToArray()));
            }
            network.Peers.Add(conn);
            conn.SendPacket(new JoinReply { Accepted = true, Settings = string.Join(";", settings) });
            Out.WriteLine("mp: " + conn.Name + " joined");
            NebulaModAPI.PlayerJoined(new PlayerData(conn.PlayerId));
        }

        /// <summary>Hands on arriving packets until the condition holds (at most 30 seconds).</summary>
        void Wait(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            for (Pump(); !done() && clock.Elapsed.TotalSeconds < 30; Pump())
                Thread.Sleep(20);
            if (!done())
                Out.WriteLine("mp: timed out");
        }
    }

    /// <summary>Each frame, hands on the packets that arrived since the last.</summary>
    public sealed class MultiplayerLink : MonoBehaviour
    {
        internal Host host;

        void Update()
        {
            host.Pump();
        }
    }
}
