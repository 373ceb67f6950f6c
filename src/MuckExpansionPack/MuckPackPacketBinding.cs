/*
 * Thin static wrapper over the network transport: BindClient and BindServer forward handler
 * registration for a named packet, and EnsureSendMapping throws on a null session or an empty
 * packet name.
 */
using System;

namespace MuckExpansionPack;

internal static class MuckPackPacketBinding
{
    public static void BindClient(Networking.Session session, string packetName, Action<Packet> handler) =>
        Networking.MuckPackNetworkTransport.BindClient(session, packetName, handler);

    public static void BindServer(Networking.Session session, string packetName, Action<int, Packet> handler) =>
        Networking.MuckPackNetworkTransport.BindServer(session, packetName, handler);

    public static void EnsureSendMapping(Networking.Session session, string packetName)
    {
        if (session == null)
            throw new ArgumentNullException(nameof(session));
        if (string.IsNullOrEmpty(packetName))
            throw new ArgumentException("A packet name is required.", nameof(packetName));
    }
}
