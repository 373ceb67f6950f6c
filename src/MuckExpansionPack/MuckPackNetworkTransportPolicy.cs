/*
 * Holds the plugin identifier and decides whether a custom network packet is accepted, based on
 * its direction and who sent it.
 */
namespace MuckExpansionPack
{
    public static class MuckPackIdentity
    {
        public const string PluginGuid = "muck.expansionpack";
    }

    public enum MuckPackNetworkDirection { ToClient, ToServer }

    public static class MuckPackNetworkTransportPolicy
    {
        /// <summary>
        /// A client-bound packet is accepted only from the lobby leader. A server-bound one is
        /// accepted only when this machine is the leader and the sender is a known member. The
        /// localIsLeader flag is ignored for client-bound traffic.
        /// </summary>
        public static bool ShouldAccept(
            MuckPackNetworkDirection direction,
            bool localIsLeader,
            bool senderMatchesLeader,
            bool senderIsKnownMember)
        {
            return direction == MuckPackNetworkDirection.ToClient
                   ? senderMatchesLeader
                   : localIsLeader && senderIsKnownMember;
        }
    }
}
