/*
 * Exercises MuckPackCheckpointRecoveryPolicy and the two trackers directly, with no scene. A save
 * finalised for distribution gets a 32-hex-digit id and an integrity check tied to its content and
 * the item catalog fingerprint. Incoming copies are classified by that check and by revision.
 * Recovery file names accept only short ASCII ids. Merging keeps every local slot but lists only
 * the newest intact received copy for each foreign id. The trackers count sends, acknowledgements
 * and captures only for their current revision or generation.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>The rules of the checkpoint recovery copies: integrity, file names, merging and the per-client trackers.</summary>
    [Collection(GameCollection.Name)]
    public sealed class CheckpointRecoveryRulesTests
    {
        /// <summary>
        /// The catalog fingerprint every finalised save here is sealed with; passing catalog-b
        /// instead shows the integrity check depends on it.
        /// </summary>
        private const string Fingerprint = "catalog-a";

        /// <summary>
        /// Builds a save with one Host player and finalises it as host 100 at the given revision; a
        /// null id gets a fresh one, as the first test checks.
        /// </summary>
        private static MuckPackCheckpointSave Finalised(string id, int revision, int seed = 7)
        {
            var save = new MuckPackCheckpointSave { Seed = seed };
            save.Players.Add(new MuckPackPlayerCheckpoint { Username = "Host" });
            MuckPackCheckpointRecoveryPolicy.FinalizeForDistribution(save, "100", "Host", Fingerprint, revision, id);
            return save;
        }

        [Fact]
        public void IntegrityAndIncomingCopiesAreJudgedByHashFingerprintAndRevision()
        {
            MuckPackCheckpointSave save = Finalised(null, 1);
            Assert.Matches("^[0-9a-f]{32}$", save.CheckpointId);
            Assert.True(MuckPackCheckpointRecoveryPolicy.HasValidIntegrity(save, Fingerprint));
            Assert.False(MuckPackCheckpointRecoveryPolicy.HasValidIntegrity(save, "catalog-b"));

            // Refinalising by another host keeps the identity and the original host.
            MuckPackCheckpointRecoveryPolicy.FinalizeForDistribution(save, "200", "Other", Fingerprint, 2, save.CheckpointId);
            Assert.Equal("100", save.OriginalHostSteamId);
            // The revision follows the later call and integrity still holds, so refinalising
            // reseals the save under its new revision.
            Assert.Equal(2, save.DistributionRevision);
            Assert.True(MuckPackCheckpointRecoveryPolicy.HasValidIntegrity(save, Fingerprint));

            // The serializer round trip gives an independent copy, so changing its seed breaks
            // only that copy's integrity and leaves save intact.
            MuckPackCheckpointSave tampered = MuckPackCheckpointSerializer.Deserialize(MuckPackCheckpointSerializer.Serialize(save));
            tampered.Seed = 8;
            Assert.False(MuckPackCheckpointRecoveryPolicy.HasValidIntegrity(tampered, Fingerprint));

            MuckPackCheckpointSave same = MuckPackCheckpointSerializer.Deserialize(MuckPackCheckpointSerializer.Serialize(save));
            MuckPackCheckpointSave older = Finalised(save.CheckpointId, 1);
            MuckPackCheckpointSave newer = Finalised(save.CheckpointId, 3);
            // Decisions traced: with nothing stored an intact copy is Replace; same id and
            // revision is Duplicate; revision 3 over 2 is Replace; revision 1 under 2 is Reject; a
            // tampered copy or a wrong fingerprint is Reject even with nothing stored.
            Assert.Equal(MuckPackRecoveryWriteDecision.Replace, MuckPackCheckpointRecoveryPolicy.ClassifyIncoming(null, save, Fingerprint));
            Assert.Equal(MuckPackRecoveryWriteDecision.Duplicate, MuckPackCheckpointRecoveryPolicy.ClassifyIncoming(save, same, Fingerprint));
            Assert.Equal(MuckPackRecoveryWriteDecision.Replace, MuckPackCheckpointRecoveryPolicy.ClassifyIncoming(save, newer, Fingerprint));
            Assert.Equal(MuckPackRecoveryWriteDecision.Reject, MuckPackCheckpointRecoveryPolicy.ClassifyIncoming(save, older, Fingerprint));
            Assert.Equal(MuckPackRecoveryWriteDecision.Reject, MuckPackCheckpointRecoveryPolicy.ClassifyIncoming(null, tampered, Fingerprint));
            Assert.Equal(MuckPackRecoveryWriteDecision.Reject, MuckPackCheckpointRecoveryPolicy.ClassifyIncoming(null, save, "catalog-b"));
        }

        [Fact]
        public void RecoveryFileNamesRefuseIdsThatCouldNameAnotherPath()
        {
            // Ids are lower-cased into recovery-<id>.json; ids with path separators or .., an
            // empty id, one with a non-ASCII letter and a 65-character one all yield null instead
            // of a name.
            Assert.Equal("recovery-abc-12.json", MuckPackCheckpointRecoveryPolicy.GetRecoveryFileName("ABC-12"));
            Assert.Null(MuckPackCheckpointRecoveryPolicy.GetRecoveryFileName("../slot"));
            Assert.Null(MuckPackCheckpointRecoveryPolicy.GetRecoveryFileName("a/b"));
            Assert.Null(MuckPackCheckpointRecoveryPolicy.GetRecoveryFileName(""));
            Assert.Null(MuckPackCheckpointRecoveryPolicy.GetRecoveryFileName("é1"));
            Assert.Null(MuckPackCheckpointRecoveryPolicy.GetRecoveryFileName(new string('a', 65)));
        }

        [Fact]
        public void MergeListsOwnSavesAndOnlyTheNewestIntactForeignCopies()
        {
            MuckPackCheckpointSave own = Finalised("own1", 1);
            MuckPackCheckpointSave ownCopy = Finalised("OWN1", 5);
            MuckPackCheckpointSave foreignOld = Finalised("far1", 1);
            MuckPackCheckpointSave foreignNew = Finalised("far1", 4);
            MuckPackCheckpointSave broken = Finalised("bad1", 1);
            broken.Seed = 99;
            // Local slots are listed whatever they hold, even an unfinalised empty save, while
            // received copies are filtered.
            var normal = new List<MuckPackCheckpointCandidate>
            {
                new MuckPackCheckpointCandidate("slot1", own, false),
                new MuckPackCheckpointCandidate("slot2", new MuckPackCheckpointSave(), false)
            };
            var received = new List<MuckPackCheckpointCandidate>
            {
                new MuckPackCheckpointCandidate("r-own", ownCopy, true),
                new MuckPackCheckpointCandidate("r-old", foreignOld, true),
                new MuckPackCheckpointCandidate("r-new", foreignNew, true),
                new MuckPackCheckpointCandidate("r-bad", broken, true)
            };

            // Traced: slot1 and slot2 pass through; r-own, whose id differs from own1 only in
            // case, is not listed; r-old loses to r-new at revision 4 for far1; r-bad fails
            // integrity after its seed was changed.
            string[] paths = MuckPackCheckpointRecoveryPolicy.MergeCandidates(normal, received, Fingerprint).Select(c => c.Path).ToArray();

            Assert.Equal(new[] { "slot1", "slot2", "r-new" }, paths);
        }

        [Fact]
        public void TrackersCountOnlyTheCurrentRevisionAndGeneration()
        {
            // At revision 2 a client is due only when the third argument is true and nothing has
            // been sent yet; Acknowledge counts only for the current revision, and an acknowledged
            // client is not due again.
            var distribution = new MuckPackCheckpointDistributionTracker();
            distribution.Begin(2);
            Assert.False(distribution.ShouldSend(1, 2, false));
            Assert.True(distribution.ShouldSend(1, 2, true));
            distribution.MarkSent(1, 2);
            Assert.False(distribution.ShouldSend(1, 2, true));
            Assert.False(distribution.Acknowledge(3, 1));
            Assert.True(distribution.Acknowledge(3, 2));
            Assert.False(distribution.ShouldSend(3, 2, true));
            // Begin(3) starts over: client 1 is due again for revision 3, and a request naming the
            // old revision 2 is refused.
            distribution.Begin(3);
            Assert.True(distribution.ShouldSend(1, 3, true));
            Assert.False(distribution.ShouldSend(1, 2, true));

            // For generation 4, expecting clients 2 and 1, a reply is accepted only with the
            // current generation, a true flag, an expected client and no earlier accepted reply;
            // IsComplete turns true once both have answered.
            var capture = new MuckPackCheckpointCaptureTracker();
            capture.Begin(4, new[] { 2, 1 });
            Assert.False(capture.Accept(1, 3, true));
            Assert.False(capture.Accept(1, 4, false));
            Assert.False(capture.Accept(9, 4, true));
            Assert.True(capture.Accept(2, 4, true));
            Assert.False(capture.Accept(2, 4, true));
            Assert.False(capture.IsComplete);
            Assert.Equal(new[] { 1 }, capture.MissingClients);
            Assert.True(capture.Accept(1, 4, true));
            Assert.True(capture.IsComplete);
            // A new Begin replaces both generation and expected set, so client 1, accepted in
            // generation 4, is missing again.
            capture.Begin(5, new[] { 1 });
            Assert.Equal(5, capture.Generation);
            Assert.Equal(new[] { 1 }, capture.MissingClients);
        }
    }
}
