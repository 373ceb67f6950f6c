using HarmonyLib;
using Steamworks.Data;

namespace MuckExpansionPack
{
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
