/*
 * Keeps a Nebula multiplayer client on the host's difficulty mode and rare-resource flag. Install
 * registers the packet and hooks game start and player joins to Sync, which sends the host's
 * current mode, or -1 from a client as a request. The processor drops packets whose schema or
 * build string differ, answers any packet reaching the host with the host's settings, and on a
 * client applies modes 0 to 2.
 */
using NebulaAPI;
using NebulaAPI.GameState;
using NebulaAPI.Networking;
using NebulaAPI.Packets;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JalsaTec
{
    public class AstralDifficultyPacket29B
    {
        public int Schema { get; set; }
        public int Mode { get; set; }
        public bool ForceRare { get; set; }
        public string Build { get; set; }
        /// <summary>
        /// Empty constructor so the packet can be created without arguments when it is read.
        /// </summary>
        public AstralDifficultyPacket29B() { }
        /// <summary>
        /// Schema and Build are fixed values that the processor compares before using anything
        /// else.
        /// </summary>
        public AstralDifficultyPacket29B(int mode) { Schema = 2912; Mode = mode; ForceRare = ResourceBalance45.ForceRare; Build = "1.0.0"; }
    }

    internal static class DifficultyNetwork29B
    {
        internal static bool IsClient => NebulaModAPI.IsMultiplayerActive && NebulaModAPI.MultiplayerSession?.IsClient == true;
        internal static void Install()
        {
            NebulaModAPI.RegisterPackets(typeof(DifficultyNetwork29B).Assembly);
            NebulaModAPI.OnMultiplayerGameStarted += Sync;
            // On a join only the host sends, pushing its mode out again.
            NebulaModAPI.OnPlayerJoinedGame += (IPlayerData unused) => { if (NebulaModAPI.IsMultiplayerActive && NebulaModAPI.MultiplayerSession.IsServer) Sync(); };
        }
        private static void Sync()
        {
            if (!NebulaModAPI.IsMultiplayerActive) return;
            NebulaModAPI.MultiplayerSession.Network.SendPacket(new AstralDifficultyPacket29B(
                NebulaModAPI.MultiplayerSession.IsServer ? Difficulty29B.Current : -1));
        }
    }

    [RegisterPacketProcessor]
    public class AstralDifficultyProcessor29B : BasePacketProcessor<AstralDifficultyPacket29B>
    {
        public override void ProcessPacket(AstralDifficultyPacket29B packet, INebulaConnection conn)
        {
            if (!NebulaModAPI.IsMultiplayerActive) return;
            IMultiplayerSession session = NebulaModAPI.MultiplayerSession;
            if (packet.Schema != 2912 || packet.Build != "1.0.0")
            { Debug.LogError("Astral: dificultad incompatible; ambos jugadores deben instalar la misma versión Astral."); return; }
            // The host never takes a mode from a packet; it replies to the sender with its own
            // settings.
            if (session.IsServer) { conn.SendPacket(new AstralDifficultyPacket29B(Difficulty29B.Current)); return; }
            if (packet.Mode < 0 || packet.Mode > 2) return;
            // The rare flag is saved before Apply runs.
            ResourceBalance45.SavedForceRare = packet.ForceRare;
            Difficulty29B.Apply(packet.Mode);
        }
    }
}
