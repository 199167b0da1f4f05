// Stand-in for the multiplayer mod's API (not the real thing): the static entry a plugin uses. The
// host starts a session (MultiplayerSession), raises the game-started and player-joined events and
// hands each arriving packet to ProcessPacket, which runs the processor registered for its type.
using System;
using System.Collections.Generic;
using System.Reflection;
using NebulaAPI.GameState;
using NebulaAPI.Networking;
using NebulaAPI.Packets;

namespace NebulaAPI
{
    public static class NebulaModAPI
    {
        private static readonly Dictionary<Type, PacketProcessor> processors = new Dictionary<Type, PacketProcessor>();

        /// <summary>The running session; null when the game is single-player. Set by the host.</summary>
        public static IMultiplayerSession MultiplayerSession { get; set; }

        public static bool IsMultiplayerActive { get { return MultiplayerSession != null; } }

        public static event Action OnMultiplayerGameStarted;
        public static event Action<IPlayerData> OnPlayerJoinedGame;

        /// <summary>Creates one instance of each RegisterPacketProcessor class of the assembly, keyed
        /// by the packet type it processes.</summary>
        public static void RegisterPackets(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                if (type.GetCustomAttribute<RegisterPacketProcessor>() == null)
                    continue;
                Type baseType = type.BaseType;
                while (!(baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(BasePacketProcessor<>)))
                    baseType = baseType.BaseType;
                processors[baseType.GetGenericArguments()[0]] = (PacketProcessor)Activator.CreateInstance(type);
            }
        }

        public static void ProcessPacket(object packet, INebulaConnection conn)
        {
            processors[packet.GetType()].Process(packet, conn);
        }

        public static void GameStarted()
        {
            OnMultiplayerGameStarted?.Invoke();
        }

        public static void PlayerJoined(IPlayerData player)
        {
            OnPlayerJoinedGame?.Invoke(player);
        }
    }
}
