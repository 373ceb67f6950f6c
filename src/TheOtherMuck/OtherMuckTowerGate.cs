/*
 * Runs the tower gate: an embedded JSON animation is validated and then sampled onto two hinges,
 * and an owner object holds the Locked, Ready, Opening, Open state machine. A MonoBehaviour ties
 * that owner to the scene, audio and network broadcasts. On the host the owner is authoritative:
 * BeginMilestone and TryOpen start transitions, Tick advances the timers, and each change bumps
 * Revision. On clients the owner changes only through Apply, which orders snapshots by generation
 * and then by revision, and the runtime advances local presentation clocks between snapshots. The
 * static Owner and Instance are shared with the interactable and are replaced on reset.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace TheOtherMuck
{
    /// <summary>
    /// Read rejects any file that is not version 1 at 24 fps with two leaves of 60 keys each.
    /// </summary>
    [DataContract]
    public sealed class OtherMuckTowerGateAnimationData
    {
        [DataMember(Name = "version")] public int Version;
        [DataMember(Name = "fps")] public int Fps;
        [DataMember(Name = "durationSeconds")] public double DurationSeconds;
        [DataMember(Name = "leaves")] public Leaf[] Leaves;

        /// <summary>
        /// One key per frame holds a four-component rotation quaternion and an optional
        /// three-component local position.
        /// </summary>
        [DataContract]
        public sealed class Key
        {
            [DataMember(Name = "seconds")] public double Seconds;
            [DataMember(Name = "rotation")] public float[] Rotation;
            [DataMember(Name = "localPosition", EmitDefaultValue = false)] public float[] LocalPosition;
        }
        [DataContract]
        public sealed class Leaf
        {
            [DataMember(Name = "nodeName")] public string NodeName;
            [DataMember(Name = "keys")] public Key[] Keys;
        }
        /// <summary>
        /// Read validates the whole structure up front, so Sample can index keys 0 to 59 and
        /// quaternion components without further checks. Any mismatch throws InvalidDataException,
        /// including the null stream returned when the resource is missing.
        /// </summary>
        public static OtherMuckTowerGateAnimationData Read(Stream stream)
        {
            if (stream == null) throw new InvalidDataException("Missing tower gate animation resource.");
            var data = (OtherMuckTowerGateAnimationData)new DataContractJsonSerializer(typeof(OtherMuckTowerGateAnimationData)).ReadObject(stream);
            // The duration must equal 59/24 s (about 2.458 s), the time of the last of 60 frames
            // at 24 fps, within 1e-5.
            if (data == null || data.Version != 1 || data.Fps != 24 || data.Leaves == null || data.Leaves.Length != 2 ||
                Math.Abs(data.DurationSeconds - 59f / 24d) > .00001)
                throw new InvalidDataException("Invalid tower gate animation header.");
            for (var i = 0; i < 2; i++)
            {
                var leaf = data.Leaves[i];
                // Leaf names are positional: index 0 must be "Gate leaf 1 - hinge pivot" and index
                // 1 "Gate leaf 2 - hinge pivot", matching the left and right hinge order.
                if (leaf == null || leaf.NodeName != "Gate leaf " + (i + 1) + " - hinge pivot" || leaf.Keys == null || leaf.Keys.Length != 60) throw new InvalidDataException("Missing tower gate hinge/keys.");
                for (var k = 0; k < 60; k++)
                {
                    // Key k must sit at k/24 seconds, so key 24 is at 1.0 s; this lets Sample find
                    // keys by frame index instead of searching by time.
                    var key = leaf.Keys[k]; if (key == null || !OtherMuckTowerGatePolicy.FiniteNonnegative(key.Seconds) || Math.Abs(key.Seconds - k / 24d) > .00001 || key.Rotation == null || key.Rotation.Length != 4) throw new InvalidDataException("Invalid gate key time.");
                    double sum = 0;
                    foreach (var c in key.Rotation) { if (float.IsNaN(c) || float.IsInfinity(c)) throw new InvalidDataException("Invalid gate quaternion."); sum += c * c; }
                    // The squared components must sum to 1 within 1e-4, so Slerp only receives
                    // unit quaternions.
                    if (Math.Abs(sum - 1d) > .0001) throw new InvalidDataException("Unnormalized gate quaternion.");
                    // Position is optional per key; Sample only moves a hinge when both
                    // neighbouring keys carry one.
                    if (key.LocalPosition != null)
                    {
                        if (key.LocalPosition.Length != 3) throw new InvalidDataException("Invalid gate position.");
                        foreach (var c in key.LocalPosition) if (float.IsNaN(c) || float.IsInfinity(c)) throw new InvalidDataException("Invalid gate position.");
                    }
                }
            }
            return data;
        }
    }
    /// <summary>
    /// The animation is loaded in the constructor, so a bad resource fails when the gate is bound
    /// rather than later during Update.
    /// </summary>
    internal sealed class OtherMuckTowerGateAnimation
    {
        readonly Transform[] hinges; readonly OtherMuckTowerGateAnimationData data;
        public OtherMuckTowerGateAnimation(Transform left, Transform right)
        {
            if (left == null || right == null) throw new InvalidDataException("Tower gate hinge missing.");
            hinges = new[] { left, right }; using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TheOtherMuck.Assets.SummonTowerGateAnimation.json")) data = OtherMuckTowerGateAnimationData.Read(stream);
        }
        public void Sample(double elapsedSeconds)
        {
            // Time is clamped to [0, duration] and scaled to frames: 1.27 s gives frame 30.48, so
            // a=30, b=31 and t=0.48. At full duration frame 59 gives a=b=59, which holds the last
            // pose.
            var frame = Math.Max(0, Math.Min(data.DurationSeconds, elapsedSeconds)) * data.Fps; var a = Math.Min(59, (int)frame); var b = Math.Min(59, a + 1);
            for (var i = 0; i < 2; i++)
            {
                hinges[i].localRotation = Quaternion.Slerp(Rotation(data.Leaves[i].Keys[a]), Rotation(data.Leaves[i].Keys[b]), (float)(frame - a));
                var ak = data.Leaves[i].Keys[a].LocalPosition; var bk = data.Leaves[i].Keys[b].LocalPosition;
                if (ak != null && bk != null) hinges[i].localPosition = Vector3.Lerp(new Vector3(ak[0], ak[1], ak[2]), new Vector3(bk[0], bk[1], bk[2]), (float)(frame - a));
            }
        }
        static Quaternion Rotation(OtherMuckTowerGateAnimationData.Key key) => new Quaternion(key.Rotation[0], key.Rotation[1], key.Rotation[2], key.Rotation[3]);
    }
    /// <summary>
    /// Reads the shared static Owner state for its prompt and only forwards an open request while
    /// Ready; its network execute hooks are empty.
    /// </summary>
    internal sealed class OtherMuckTowerGateInteractable : MonoBehaviour, Interactable
    {
        public static Action NetworkOpenRequest { get; set; }
        public void LocalExecute() { }
        public void AllExecute() { }
        public void ServerExecute(int fromClient = -1) { }
        public void RemoveObject() { }
        /// <summary>
        /// Relies on enum order, so both Opening and Open count as started.
        /// </summary>
        public bool IsStarted() => OtherMuckTowerGateRuntime.Owner.State >= OtherMuckTowerGateState.Opening;
        public void Interact()
        {
            // Ready sends the request and Locked shows the locked message; Opening and Open do
            // nothing.
            if (OtherMuckTowerGateRuntime.Owner.State == OtherMuckTowerGateState.Ready) NetworkOpenRequest?.Invoke();
            else if (OtherMuckTowerGateRuntime.Owner.State == OtherMuckTowerGateState.Locked && StatusMessage.Instance != null)
                StatusMessage.Instance.DisplayMessage(OtherMuckTowerGatePolicy.LockedText);
        }
        /// <summary>
        /// While Opening or Open the prompt name is empty.
        /// </summary>
        public string GetName() => OtherMuckTowerGateRuntime.Owner.State == OtherMuckTowerGateState.Locked ? OtherMuckTowerGatePolicy.LockedText
            : OtherMuckTowerGateRuntime.Owner.State == OtherMuckTowerGateState.Ready ? OtherMuckTowerGatePolicy.ReadyText : string.Empty;
        /// <summary>
        /// Finds the nearest closest-point among enabled colliders on every gate interactable under
        /// the runtime, including inactive children. It returns false, with position left at zero,
        /// when there is no runtime or no enabled collider.
        /// </summary>
        public static bool TryGetInteractionPosition(Vector3 playerPosition, out Vector3 position)
        {
            position = Vector3.zero; float best = float.PositiveInfinity;
            if (OtherMuckTowerGateRuntime.Instance == null) return false;
            foreach (var gateInteractable in OtherMuckTowerGateRuntime.Instance.GetComponentsInChildren<OtherMuckTowerGateInteractable>(true))
            {
                var collider = gateInteractable.GetComponent<Collider>(); if (collider == null || !collider.enabled) continue;
                var candidate = collider.ClosestPoint(playerPosition); var distance = Vector3.Distance(candidate, playerPosition);
                if (distance < best) { best = distance; position = candidate; }
            }
            return !float.IsPositiveInfinity(best);
        }
    }
    /// <summary>
    /// Declaration order is the progression; checks such as &gt;= Ready and state &lt; State depend
    /// on it.
    /// </summary>
    public enum OtherMuckTowerGateState { Locked, Ready, Opening, Open }
    /// <summary>
    /// The authoritative instance changes only through BeginMilestone, TryOpen, Tick and DebugOpen,
    /// and a non-authoritative one only through Apply. Revision grows with each authoritative
    /// change so that snapshots can be ordered.
    /// </summary>
    public sealed class OtherMuckTowerGateOwner
    {
        readonly bool authoritative;
        /// <summary>
        /// milestone marks that the countdown is running; receivedSnapshot decides how a client's
        /// generation advances in ResetForNextRun.
        /// </summary>
        bool milestone, receivedSnapshot;
        /// <summary>
        /// Holds the last accepted request sequence per sender, so repeated or older open requests
        /// are rejected.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, long> sequences = new System.Collections.Generic.Dictionary<int, long>();

        public OtherMuckTowerGateOwner(int generation, bool authoritative)
        { Generation = generation; this.authoritative = authoritative; }
        public OtherMuckTowerGateState State { get; private set; }
        public int Generation { get; private set; }
        public int Revision { get; private set; }
        public double MilestoneSeconds { get; private set; }
        public double OpeningSeconds { get; private set; }
        /// <summary>
        /// The default uses fallback durations: 10 + 3.68 + 0.1 = 13.78, plus 2, gives 15.78 s.
        /// Bind replaces it with the clip lengths.
        /// </summary>
        public double RequiredSeconds { get; set; } = OtherMuckTowerGatePolicy.RequiredAnnouncementSeconds(0, 0, 0, 0, .1);
        public bool MilestoneStarted => milestone;
        public bool CanSummon => State >= OtherMuckTowerGateState.Ready;
        public bool DebugOpen()
        {
            if (!authoritative || State == OtherMuckTowerGateState.Open) return false;
            // Jumps straight to Open with both timers full, skipping Ready and Opening, with a
            // single Revision bump.
            milestone = true; MilestoneSeconds = RequiredSeconds; OpeningSeconds = OtherMuckTowerGatePolicy.OpeningSeconds; State = OtherMuckTowerGateState.Open; Revision++;
            return true;
        }
        /// <summary>
        /// A host takes the given generation. A client that has applied a snapshot moves to its own
        /// generation plus one, and otherwise keeps it. Sequences, timers and state start fresh.
        /// </summary>
        public OtherMuckTowerGateOwner ResetForNextRun(bool isHost, int hostGeneration) => new OtherMuckTowerGateOwner(isHost ? hostGeneration : receivedSnapshot ? Generation + 1 : Generation, isHost);
        public bool BeginMilestone(int count)
        { if (!authoritative || milestone || count < 4) return false; milestone = true; Revision++; return true; }
        public bool TryOpen(int sender, bool known, bool alive, bool exists, double distance, long sequence)
        {
            // A sender with no recorded sequence counts as 0, so its first accepted sequence must
            // be at least 1.
            long previous; var hasPrevious = sequences.TryGetValue(sender, out previous); var priorSequence = hasPrevious ? previous : 0;
            if (!authoritative || !OtherMuckTowerGatePolicy.CanOpen(State, known, alive, exists, distance, priorSequence, sequence)) return false;
            // The sequence is recorded only on success, so a rejected request does not use up its
            // number.
            sequences[sender] = sequence; State = OtherMuckTowerGateState.Opening; OpeningSeconds = 0; Revision++; return true;
        }
        /// <summary>
        /// Rejects a NaN, infinite or negative delta. Returns true only when the state changed, so
        /// progress that only moves a timer reports false and is sent by the caller's periodic
        /// broadcast.
        /// </summary>
        public bool Tick(double delta)
        {
            if (!authoritative || !OtherMuckTowerGatePolicy.FiniteNonnegative(delta)) return false;
            var before = State;
            // The countdown clamps at RequiredSeconds and never overshoots.
            if (milestone) MilestoneSeconds = Math.Min(RequiredSeconds, MilestoneSeconds + delta);
            // The pillar count is passed as 4 because BeginMilestone has already checked it. With
            // RequiredSeconds 15.78 the gate turns Ready on the first tick where the clamped timer
            // reaches 15.78.
            if (State == OtherMuckTowerGateState.Locked && milestone && OtherMuckTowerGatePolicy.CanBecomeReady(4, MilestoneSeconds, RequiredSeconds)) State = OtherMuckTowerGateState.Ready;
            if (State == OtherMuckTowerGateState.Opening)
            {
                // Clamps at 59/24 s and switches to Open in the same tick.
                OpeningSeconds = Math.Min(OtherMuckTowerGatePolicy.OpeningSeconds, OpeningSeconds + delta);
                if (OpeningSeconds >= OtherMuckTowerGatePolicy.OpeningSeconds) State = OtherMuckTowerGateState.Open;
            }
            if (before == State) return false; Revision++; return true;
        }
        /// <summary>
        /// Timers arrive as whole milliseconds; 1500 becomes 1.5 s.
        /// </summary>
        public bool Apply(int generation, int revision, OtherMuckTowerGateState state, int milestoneMs, int openingMs)
        {
            if (authoritative || !Enum.IsDefined(typeof(OtherMuckTowerGateState), state) || milestoneMs < 0 || openingMs < 0) return false;
            // The host retries the current revision for reliable delivery; the same event
            // may advance monotonic playback time without increasing the revision.
            if (!OtherMuckTowerGatePolicy.ShouldApplySnapshot(Generation, Revision, generation, revision))
                if (generation != Generation || revision != Revision || state != State ||
                    milestoneMs / 1000d < MilestoneSeconds || openingMs / 1000d < OpeningSeconds) return false;
            // Within one generation the state never moves backward, even when the revision is
            // higher.
            if (generation == Generation && state < State) return false;
            Generation = generation; Revision = revision; State = state; receivedSnapshot = true;
            // The milestone flag is rebuilt from the snapshot: any revision above 0 or any state
            // other than Locked counts as started.
            MilestoneSeconds = milestoneMs / 1000d; OpeningSeconds = openingMs / 1000d; milestone = revision > 0 || state != OtherMuckTowerGateState.Locked; return true;
        }
    }

    public static class OtherMuckTowerGatePolicy
    {
        /// <summary>
        /// Equals the animation duration checked in Read.
        /// </summary>
        public const double OpeningSeconds = 59d / 24d;
        public const string LockedText = "The gate is locked.";
        public const string ReadyText = "Unlock gate.";
        public const string SummonText = "Summon Bob's Mommy";

        public static bool FiniteNonnegative(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
        // Generation zero is a valid run identifier. Negative is reserved as an "idle" sentinel.
        public static bool MatchesRequestGeneration(int currentGeneration, int requestGeneration) =>
            currentGeneration >= 0 && currentGeneration == requestGeneration;
        /// <summary>
        /// Each clip length is samples / frequency, so 441000 at 44100 Hz is 10 s; a missing or
        /// zero value falls back to 10 s and 3.68 s. The result is 2 + max(10, sum), never below
        /// 12; fallbacks with a 0.1 lead give 15.78.
        /// </summary>
        public static double RequiredAnnouncementSeconds(int convergenceSamples, int convergenceFrequency, int roarSamples, int roarFrequency, double leadSeconds)
        {
            var convergence = convergenceSamples > 0 && convergenceFrequency > 0 ? convergenceSamples / (double)convergenceFrequency : 10.0;
            var roar = roarSamples > 0 && roarFrequency > 0 ? roarSamples / (double)roarFrequency : 3.68;
            double lead = convergence + roar + (FiniteNonnegative(leadSeconds) ? leadSeconds : .1);
            return 2.0 + Math.Max(10.0, lead);
        }
        /// <summary>
        /// A required time below 10 s never allows Ready.
        /// </summary>
        public static bool CanBecomeReady(int completedPillars, double elapsedSeconds, double requiredSeconds) =>
            completedPillars >= 4 && FiniteNonnegative(elapsedSeconds) && FiniteNonnegative(requiredSeconds) &&
            requiredSeconds >= 10 && elapsedSeconds >= requiredSeconds;
        /// <summary>
        /// Requires Ready, a finite surface distance of at most 8, and a sequence strictly above
        /// the sender's last accepted one.
        /// </summary>
        public static bool CanOpen(OtherMuckTowerGateState state, bool senderKnown, bool alive, bool targetExists, double surfaceDistance, long previousSequence, long requestSequence) =>
            state == OtherMuckTowerGateState.Ready & senderKnown & alive & targetExists && FiniteNonnegative(surfaceDistance) && surfaceDistance <= 8 && requestSequence > previousSequence;

        /// <summary>
        /// Negative incoming values are refused. A newer generation wins whatever its revision, so
        /// (2, 0) replaces (1, 9); within the same generation only a higher revision applies.
        /// </summary>
        public static bool ShouldApplySnapshot(int currentGeneration, int currentRevision, int incomingGeneration, int incomingRevision) =>
            incomingGeneration >= 0 && incomingRevision >= 0 &&
            (incomingGeneration > currentGeneration || incomingGeneration == currentGeneration && incomingRevision > currentRevision);
    }

    /// <summary>
    /// The scene-side gate registers itself as Instance in Bind, while the static Owner outlives
    /// any single Instance.
    /// </summary>
    internal sealed class OtherMuckTowerGateRuntime : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time after which the host may resend while timers run.
        /// </summary>
        float nextBroadcast;
        /// <summary>
        /// Clients advance these clocks locally each frame; snapshots only ever move them forward.
        /// </summary>
        double presentationMilestone, presentationOpening;
        OtherMuckTowerGateAnimation animation;
        OtherMuckTowerAudioController audioController;
        public static OtherMuckTowerGateRuntime Instance { get; private set; }
        /// <summary>
        /// Starts at generation -1 and non-authoritative until a reset supplies a real run.
        /// </summary>
        public static OtherMuckTowerGateOwner Owner { get; private set; } = new OtherMuckTowerGateOwner(-1, false);
        public static bool CanSummon => Instance != null && Owner.CanSummon;
        /// <summary>
        /// The host reads the owner timers directly, while clients use their locally advanced
        /// clocks.
        /// </summary>
        public double MilestoneCursor => LocalClient.serverOwner ? Owner.MilestoneSeconds : presentationMilestone;
        public double OpeningCursor => LocalClient.serverOwner ? Owner.OpeningSeconds : presentationOpening;
        public static void Reset(int generation)
        { Instance = null; Owner = Owner.ResetForNextRun(LocalClient.serverOwner, generation); OtherMuckTowerRoomRuntime.Reset(Owner.Generation); }
        public static void ResetSession()
        { Instance = null; Owner = new OtherMuckTowerGateOwner(-1, false); OtherMuckTowerRoomRuntime.Reset(0); }
        /// <summary>
        /// Needs colliders on both hinges and a MeshFilter on the orb's parent.
        /// </summary>
        public void Bind(Transform towerRoot, Transform leftHinge, Transform rightHinge, Transform orb)
        {
            // The first sample happens right away, so the hinges match the current state before
            // the first Update.
            Instance = this; animation = new OtherMuckTowerGateAnimation(leftHinge, rightHinge); animation.Sample(Owner.State == OtherMuckTowerGateState.Open ? OtherMuckTowerGatePolicy.OpeningSeconds : Owner.OpeningSeconds);
            var anchorObject = new GameObject("Summon Tower Gate Audio Anchor"); anchorObject.transform.SetParent(towerRoot, false);
            // The audio anchor sits midway between the two hinge collider centres.
            anchorObject.transform.position = (leftHinge.GetComponent<Collider>().bounds.center + rightHinge.GetComponent<Collider>().bounds.center) * .5f;
            var anchor = anchorObject.transform;
            var meshFilter = orb.parent.GetComponent<MeshFilter>();
            var localBounds = meshFilter.sharedMesh.bounds;
            // The orb radius is the largest local mesh extent times the x component of the
            // parent's lossy scale only.
            var radius = Mathf.Max(localBounds.extents.x, Mathf.Max(localBounds.extents.y, localBounds.extents.z)) * orb.parent.lossyScale.x;
            audioController = gameObject.AddComponent<OtherMuckTowerAudioController>(); audioController.Initialize(orb, radius, anchor);
            presentationMilestone = Owner.MilestoneSeconds; presentationOpening = Owner.OpeningSeconds;
            var convergence = OtherMuckAudio.GetEmbeddedClip("pillar_beam_convergence.wav");
            var roar = OtherMuckAudio.GetEmbeddedClip("dragon_roar.wav");
            // Recomputed on every Bind from the embedded clip lengths, falling back per clip when
            // one is missing.
            Owner.RequiredSeconds = OtherMuckTowerGatePolicy.RequiredAnnouncementSeconds(
                convergence == null ? 0 : convergence.samples, convergence == null ? 0 : convergence.frequency,
                roar == null ? 0 : roar.samples, roar == null ? 0 : roar.frequency, .1);
            if (convergence == null || roar == null)
                Debug.LogWarning("[TheOtherMuck] Missing milestone cue; gate uses validated duration fallback.");
        }
        public static void BeginMilestoneAuthoritative()
        { if (Owner.BeginMilestone(TheOtherMuckRuntime.AreAncientPillarsComplete() ? 4 : 0)) TheOtherMuckRuntime.NetworkStateBroadcast?.Invoke(); }
        public static bool DebugOpenAuthoritative()
        {
            if (!LocalClient.serverOwner || Instance == null || !TheOtherMuckRuntime.AreAncientPillarsComplete()) return false;
            Owner.DebugOpen();
            // State is checked instead of DebugOpen's result, so an already-open gate still
            // re-ensures the room, resamples and broadcasts, and then returns true.
            if (Owner.State != OtherMuckTowerGateState.Open) return false;
            // Without a ParticipantCount callback the room is created for one participant.
            OtherMuckTowerRoomRuntime.EnsureCreatedAuthoritative(Owner.Generation, OtherMuckTowerRoomRuntime.ParticipantCount?.Invoke() ?? 1);
            Instance.animation?.Sample(OtherMuckTowerGatePolicy.OpeningSeconds); TheOtherMuckRuntime.NetworkStateBroadcast?.Invoke(); return true;
        }
        public static bool TryOpenAuthoritative(int fromClient, bool known, bool alive, bool exists, double distance, long sequence)
        {
            // The scene must hold a bound gate before any open request is accepted.
            if (Instance == null || !Owner.TryOpen(fromClient, known, alive, exists, distance, sequence)) return false;
            OtherMuckTowerRoomRuntime.EnsureCreatedAuthoritative(Owner.Generation, OtherMuckTowerRoomRuntime.ParticipantCount?.Invoke() ?? 1);
            TheOtherMuckRuntime.NetworkStateBroadcast?.Invoke(); return true;
        }
        public static bool ApplyConfirmedSnapshot(OtherMuckNetworkSnapshot snapshot)
        {
            if (!Owner.Apply(snapshot.GateGeneration, snapshot.GateRevision, snapshot.GateState, snapshot.MilestoneElapsedMs, snapshot.OpeningElapsedMs)) return false;
            // Local clocks only move forward, so a snapshot whose time lags a client's
            // extrapolation does not rewind playback.
            if (Instance != null) { Instance.presentationMilestone = Math.Max(Instance.presentationMilestone, Owner.MilestoneSeconds); Instance.presentationOpening = Math.Max(Instance.presentationOpening, Owner.OpeningSeconds); }
            return true;
        }
        void Update()
        {
            // Sampling happens every frame, even while gameplay is paused; Open pins the final
            // pose.
            animation?.Sample(Owner.State == OtherMuckTowerGateState.Open ? OtherMuckTowerGatePolicy.OpeningSeconds : OpeningCursor);
            // Passes generation and revision so the audio can decide whether the opening clip is
            // new.
            if (Owner.State == OtherMuckTowerGateState.Opening) audioController?.ApplyOpening(Owner.Generation, Owner.Revision, OpeningCursor);
            // Nothing advances while gameplay is inactive or time scale is zero, even though the
            // deltas used are unscaled.
            if (!TheOtherMuckRuntime.IsGameplayActive || Time.timeScale <= 0) return;
            if (LocalClient.serverOwner)
            {
                // Broadcasts when Tick changed the state, or every 0.5 s while the countdown or
                // the opening runs, so clients can correct their clocks.
                if (Owner.Tick(Time.unscaledDeltaTime) || (Owner.MilestoneStarted && (Owner.State == OtherMuckTowerGateState.Locked || Owner.State == OtherMuckTowerGateState.Opening) && Time.unscaledTime >= nextBroadcast))
                { nextBroadcast = Time.unscaledTime + .5f; TheOtherMuckRuntime.NetworkStateBroadcast?.Invoke(); }
            }
            else { if (Owner.MilestoneStarted) presentationMilestone += Time.unscaledDeltaTime; if (Owner.State == OtherMuckTowerGateState.Opening) presentationOpening += Time.unscaledDeltaTime; }
        }
        /// <summary>
        /// Clears Instance only if it is still this object, so a newer bound gate stays registered.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
