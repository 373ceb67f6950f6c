/*
 * Decides which checkpoint saves may be offered for loading and whether a received recovery copy
 * gets stored, and tracks the host's per-client send and capture handshakes. The host seals a save
 * with FinalizeForDistribution, which fixes its id, catalog fingerprint and revision and then
 * hashes it. Receivers check that seal with HasValidIntegrity, choose a write action with
 * ClassifyIncoming and name the file with GetRecoveryFileName. MergeCandidates joins own saves
 * with sealed copies into one load list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MuckExpansionPack {
    /// <summary>
    /// Rules for the recovery copies of a checkpoint that the host hands to its clients:
    /// identity, integrity hash, item-catalog compatibility and revision order.
    /// </summary>
    public static class MuckPackCheckpointRecoveryPolicy {
        /// <summary>
        /// A 32-character Guid in "N" form fits within this limit.
        /// </summary>
        private const int MaximumCheckpointIdLength = 64;

        /// <summary>
        /// Own saves are always listed; a received copy is listed when it is intact, made with
        /// this item catalog, and not already held as an own save (the newest revision wins).
        /// </summary>
        public static IReadOnlyList<MuckPackCheckpointCandidate> MergeCandidates(
            List<MuckPackCheckpointCandidate> normal, List<MuckPackCheckpointCandidate> recoveries, string fingerprint) {
            // Own saves get no integrity check; only entries with a null Save are dropped. Their
            // ids, ignoring case and skipping null or empty ones, then hide received copies of the
            // same checkpoint.
            List<MuckPackCheckpointCandidate> result = normal.Where(candidate => candidate.Save != null).ToList();
            var ownIds = new HashSet<string>(result.Select(candidate => candidate.Save.CheckpointId)
                .Where(id => !String.IsNullOrEmpty(id)), StringComparer.OrdinalIgnoreCase);
            // A null Save fails HasValidIntegrity before its id is read. Copies sharing an id in
            // any letter case collapse to the highest DistributionRevision; OrderByDescending is
            // stable, so on a tie the earliest in recoveries wins. Example: revisions 2, 5, 5 keep
            // the first 5.
            result.AddRange(recoveries
                .Where(candidate => HasValidIntegrity(candidate.Save, fingerprint) && !ownIds.Contains(candidate.Save.CheckpointId))
                .GroupBy(candidate => candidate.Save.CheckpointId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(candidate => candidate.Save.DistributionRevision).First()));
            return result;
        }

        public static bool HasValidIntegrity(MuckPackCheckpointSave save, string fingerprint) {
            // The id must form a valid file name, the fingerprint must match exactly, and the
            // stored hash must equal one recomputed from the current fields, so any field changed
            // after sealing fails.
            return save != null && GetRecoveryFileName(save.CheckpointId) != null
                && String.Equals(save.ItemCatalogFingerprint, fingerprint, StringComparison.Ordinal)
                && String.Equals(save.IntegrityHash, ComputeIntegrityHash(save), StringComparison.Ordinal);
        }

        public static void FinalizeForDistribution(MuckPackCheckpointSave save, string hostSteamId, string hostName,
            string fingerprint, int revision, string existingId) {
            // Reusing an existing id makes later revisions replace the same recovery file; a fresh
            // Guid in "N" form is 32 hex digits, which GetRecoveryFileName accepts.
            save.CheckpointId = existingId ?? Guid.NewGuid().ToString("N");
            // The original host is written once and kept when a later host redistributes.
            if (String.IsNullOrEmpty(save.OriginalHostSteamId)) {
                save.OriginalHostSteamId = hostSteamId ?? String.Empty;
                save.OriginalHostName = hostName ?? String.Empty;
            }
            save.ItemCatalogFingerprint = fingerprint ?? String.Empty;
            save.DistributionRevision = revision;
            // Hashed last, because the hash covers every field set above.
            save.IntegrityHash = ComputeIntegrityHash(save);
        }

        /// <summary>The received copy's file name, or null when the id could name another path.</summary>
        public static string GetRecoveryFileName(string checkpointId) {
            // Only ASCII letters, ASCII digits and '-' pass (&& binds before ||, so '-' is allowed
            // on its own). Anything else, such as '.', '/' or a non-ASCII digit, gives null.
            // Lower-casing puts ids that differ only in case in one file. Example: "AB-12" gives
            // "recovery-ab-12.json".
            if (String.IsNullOrEmpty(checkpointId) || checkpointId.Length > MaximumCheckpointIdLength ||
                !checkpointId.All(character => Char.IsLetterOrDigit(character) && character < 128 || character == '-')) return null;
            return "recovery-" + checkpointId.ToLowerInvariant() + ".json";
        }

        public static MuckPackRecoveryWriteDecision ClassifyIncoming(MuckPackCheckpointSave existing,
            MuckPackCheckpointSave incoming, string fingerprint) {
            if (!HasValidIntegrity(incoming, fingerprint)) return MuckPackRecoveryWriteDecision.Reject;
            // Replace when nothing valid is held (a null existing stops here before its id is
            // read), when the id differs, or when the incoming revision is newer, e.g. held 3,
            // incoming 4.
            if (!HasValidIntegrity(existing, fingerprint) ||
                !String.Equals(existing.CheckpointId, incoming.CheckpointId, StringComparison.OrdinalIgnoreCase) ||
                incoming.DistributionRevision > existing.DistributionRevision) return MuckPackRecoveryWriteDecision.Replace;
            // Held 3 and incoming 3 with the same hash is a resend (Duplicate); incoming 2, or 3
            // with different content, is rejected.
            return incoming.DistributionRevision == existing.DistributionRevision && existing.IntegrityHash == incoming.IntegrityHash
                ? MuckPackRecoveryWriteDecision.Duplicate
                : MuckPackRecoveryWriteDecision.Reject;
        }

        /// <summary>SHA-256 of the serialized save with an empty hash field.</summary>
        private static string ComputeIntegrityHash(MuckPackCheckpointSave save) {
            // The hash field is blanked while serializing so the hash never covers itself, then
            // restored for the caller.
            string stored = save.IntegrityHash;
            save.IntegrityHash = String.Empty;
            string json = MuckPackCheckpointSerializer.Serialize(save);
            save.IntegrityHash = stored;
            using (SHA256 sha = SHA256.Create()) {
                // Lower-case hex of the 32-byte digest, 64 characters.
                return String.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(json)).Select(value => value.ToString("x2")));
            }
        }
    }

    /// <summary>Which client was sent, and which acknowledged, the current recovery revision.</summary>
    public sealed class MuckPackCheckpointDistributionTracker {
        /// <summary>
        /// Highest revision sent and acknowledged per client; Begin keeps both, so a client
        /// recorded at an older revision becomes due again.
        /// </summary>
        private readonly Dictionary<int, int> sentRevisions = new Dictionary<int, int>();
        private readonly Dictionary<int, int> acknowledgedRevisions = new Dictionary<int, int>();

        public int Revision { get; private set; }

        public void Begin(int revision) {
            Revision = revision;
        }

        public bool Acknowledge(int clientId, int revision) {
            if (revision != Revision) return false;
            acknowledgedRevisions[clientId] = revision;
            return true;
        }

        /// <summary>
        /// Example: after Begin(5), a ready client marked sent at 4 is due; one marked sent or
        /// acknowledged at 5 is not.
        /// </summary>
        public bool ShouldSend(int clientId, int revision, bool clientReady) {
            int reached;
            return clientReady && revision == Revision &&
                !(sentRevisions.TryGetValue(clientId, out reached) && reached >= revision) &&
                !(acknowledgedRevisions.TryGetValue(clientId, out reached) && reached >= revision);
        }

        public void MarkSent(int clientId, int revision) {
            sentRevisions[clientId] = revision;
        }

        public void Reset() {
            Revision = 0;
            sentRevisions.Clear();
            acknowledgedRevisions.Clear();
        }
    }

    /// <summary>Which handshaken clients have submitted their snapshot for one capture generation.</summary>
    public sealed class MuckPackCheckpointCaptureTracker {
        private readonly HashSet<int> expectedClients = new HashSet<int>();
        private readonly HashSet<int> receivedClients = new HashSet<int>();

        public int Generation { get; private set; }
        /// <summary>
        /// With no expected clients the capture counts as complete at once.
        /// </summary>
        public bool IsComplete { get { return expectedClients.All(receivedClients.Contains); } }
        public IEnumerable<int> MissingClients { get { return expectedClients.Where(id => !receivedClients.Contains(id)).OrderBy(id => id).ToList(); } }

        /// <summary>
        /// Clears the previous generation first so no earlier submissions carry over.
        /// </summary>
        public void Begin(int generation, IEnumerable<int> clients) {
            Reset();
            Generation = generation;
            foreach (int clientId in clients) expectedClients.Add(clientId);
        }

        public bool Accept(int clientId, int generation, bool handshakeAccepted) {
            // HashSet.Add returns false on a repeat, so each client counts once.
            return handshakeAccepted && generation == Generation && expectedClients.Contains(clientId) && receivedClients.Add(clientId);
        }

        public void Reset() {
            Generation = 0;
            expectedClients.Clear();
            receivedClients.Clear();
        }
    }
}
