/*
 * Defines what a peer reports about its build and how two such reports are compared. A descriptor
 * holds the protocol version, checkpoint version, plugin version and a fingerprint of the pack's
 * item catalog. The policy builds the local descriptor, requires all four fields to match exactly,
 * and decides when a client should send or resend its hello. The registry keeps the latest
 * descriptor received from each Steam id so the host can check players later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MuckExpansionPack
{
    public sealed class MuckPackHandshakeDescriptor
    {
        /// <summary>
        /// Null strings are stored as empty, so comparisons never see null fields.
        /// </summary>
        public MuckPackHandshakeDescriptor(
            int protocolVersion,
            int checkpointVersion,
            string pluginVersion,
            string itemCatalogFingerprint)
        {
            ProtocolVersion = protocolVersion;
            CheckpointVersion = checkpointVersion;
            PluginVersion = pluginVersion ?? string.Empty;
            ItemCatalogFingerprint = itemCatalogFingerprint ?? string.Empty;
        }

        public int ProtocolVersion { get; }
        public int CheckpointVersion { get; }
        public string PluginVersion { get; }
        public string ItemCatalogFingerprint { get; }
    }

    public static class MuckPackHandshakePolicy
    {
        /// <summary>
        /// A peer whose ProtocolVersion differs from this value is never compatible.
        /// RetryIntervalSeconds is the gap between hello resends.
        /// </summary>
        public const int ProtocolVersion = 37;
        public const float RetryIntervalSeconds = 1f;

        public static MuckPackHandshakeDescriptor Create(string pluginVersion)
        {
            return new MuckPackHandshakeDescriptor(
                ProtocolVersion,
                2,
                pluginVersion,
                GetItemCatalogFingerprint());
        }

        public static bool IsCompatible(MuckPackHandshakeDescriptor local, MuckPackHandshakeDescriptor remote)
        {
            return local != null
                && remote != null
                && local.ProtocolVersion == remote.ProtocolVersion
                && local.CheckpointVersion == remote.CheckpointVersion
                && string.Equals(local.PluginVersion, remote.PluginVersion, StringComparison.Ordinal)
                && string.Equals(
                    local.ItemCatalogFingerprint,
                    remote.ItemCatalogFingerprint,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// True only while the lobby is open, the client has no result yet (Idle or
        /// AwaitingResult), and the retry time has been reached. Once the state is Accepted or
        /// Rejected, no more hellos are sent.
        /// </summary>
        public static bool ShouldSendHello(
            MuckPackHandshakeClientState state,
            bool lobbyOpen,
            float now,
            float nextAttemptAt)
        {
            return lobbyOpen
                && (state == MuckPackHandshakeClientState.Idle
                    || state == MuckPackHandshakeClientState.AwaitingResult)
                && now >= nextAttemptAt;
        }

        public static bool CanDistributeRecoveryCheckpoint(
            bool handshakeAccepted,
            bool finalizedCheckpoint)
        {
            return handshakeAccepted && finalizedCheckpoint;
        }

        public static bool ShouldNotifyRecoveryAccepted(
            bool compatible,
            bool alreadyAccepted)
        {
            return compatible && !alreadyAccepted;
        }

        /// <summary>
        /// Each pack item becomes "canonicalKey:stableId", and the entries are sorted ordinally and
        /// joined with newlines, so the order the catalog lists items does not affect the result.
        /// The UTF-8 bytes are hashed with 32-bit FNV-1a and formatted as eight uppercase hex
        /// digits. Peers with different key or id lists therefore get different fingerprints,
        /// barring a hash collision.
        /// </summary>
        public static string GetItemCatalogFingerprint()
        {
            string value = string.Join(
                "\n",
                MuckPackItemCatalog.GetPackItemNames()
                    .Select(name => MuckPackItemCatalog.GetCanonicalKey(name) + ":" +
                        MuckPackItemIdPolicy.GetStableId(name).ToString())
                    .OrderBy(entry => entry, StringComparer.Ordinal));
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                hash ^= b;
                hash *= 16777619;
            }

            return hash.ToString("X8");
        }
    }

    public sealed class MuckPackHandshakeRegistry
    {
        private readonly Dictionary<ulong, MuckPackHandshakeDescriptor> descriptors =
            new Dictionary<ulong, MuckPackHandshakeDescriptor>();

        /// <summary>
        /// Steam id 0 and a null descriptor are rejected with exceptions. A second Record for the
        /// same id replaces the earlier descriptor.
        /// </summary>
        public void Record(ulong steamId, MuckPackHandshakeDescriptor descriptor)
        {
            if (steamId == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(steamId));
            }

            if (descriptor == null)
            {
                throw new ArgumentNullException(nameof(descriptor));
            }

            descriptors[steamId] = descriptor;
        }

        public void Remove(ulong steamId)
        {
            descriptors.Remove(steamId);
        }

        public bool TryGet(ulong steamId, out MuckPackHandshakeDescriptor descriptor)
        {
            return descriptors.TryGetValue(steamId, out descriptor);
        }

        public void Clear()
        {
            descriptors.Clear();
        }
    }
}
