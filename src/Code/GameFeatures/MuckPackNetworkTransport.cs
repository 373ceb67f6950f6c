using HarmonyLib;
using Steamworks.Data;

namespace MuckExpansionPack
{
    public static class MuckPackNetworkTransportPolicy
    {
        public static bool ShouldAccept(
            MuckPackNetworkDirection direction,
            bool localOwnsLobby,
            bool senderOwnsLobby,
            bool senderIsKnownLobbyMember)
        {
            if (direction == MuckPackNetworkDirection.HostToClients)
            {
                return senderOwnsLobby;
            }

            return localOwnsLobby && senderIsKnownLobbyMember;
        }
    }

    /// <summary>
    /// This prefix lets the Pack transport handle its own packets and allows the
    /// original method to continue for every non-Pack packet.
    /// </summary>
    [HarmonyPatch(typeof(SteamPacketManager), "HandlePacket")]
    internal static class MuckPackNetworkTransportPatches
    {
        [HarmonyPrefix]
        private static bool HandlePacketPrefix(P2Packet? p2Packet, int channel)
        {
            return !Networking.MuckPackNetworkTransport.TryHandleTransportPacket(p2Packet, channel);
        }
    }
}
