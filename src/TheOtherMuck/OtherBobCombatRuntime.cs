/*
 * Drives a custom boss fight for the mob that TheOtherMuckRuntime.IsOtherBob accepts, plus the
 * delayed ending screen and the summoning gate object. On the server owner, TryTick runs a
 * four-phase loop: fly between arena nodes firing projectiles, descend through three waypoints,
 * stand on the ground and attack, then climb back up. UpdateMotion runs every frame on every peer
 * and moves the boss toward the current destination of the shared CombatState. Publish serializes
 * that state after each server change, and ApplyPhase applies it on clients, so both sides hold
 * the same phase, landing point, facing and destination.
 */
using HarmonyLib;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TheOtherMuck
{
    static class OtherBobCombatRuntime
    {
        /// <summary>
        /// Per-boss record shared by the server loop, the per-frame mover and the network sync.
        /// Phase 0 is flying, 1 is the landing approach, 2 is grounded and 3 is takeoff, which
        /// matches how ApplyPhase maps phases to DragonState.
        /// </summary>
        sealed class CombatState
        {
            /// <summary>
            /// Revision only grows on the sender, and receivers use it to drop stale or repeated
            /// packets. LandingStage counts the approach waypoints from 0 to 2.
            /// </summary>
            public int Phase, Revision, FlightNode, LandingStage;
            public float PhaseUntil, NextAttack, NextSample, NextDiagnostic;
            public Vector3 Landing, Facing, Destination;
            /// <summary>
            /// A negative GroundPoseAt means the boss has not yet been seen within grounded range
            /// during this approach. FootOffset is the vertical distance from the root to the
            /// visual soles, and GroundHeight is the terrain height under the landing point.
            /// </summary>
            public float GroundPoseAt = -1f, FootOffset, GroundHeight;
            public bool GroundAnchorFrozen, MotionInitialized;
        }

        /// <summary>
        /// Keyed by mob id. The server fills it in TryTick and clients fill it in ApplyPhase. Reset
        /// clears it together with the two companion runtimes.
        /// </summary>
        static readonly Dictionary<int, CombatState> States = new Dictionary<int, CombatState>();
        static readonly CultureInfo Format = CultureInfo.InvariantCulture;
        /// <summary>
        /// Receives each pipe-separated state payload. When it is unset, Publish still updates
        /// local state but sends nothing.
        /// </summary>
        public static Action<string> NetworkPhaseBroadcast { get; set; }
        public static void Reset() { States.Clear(); OtherMuckMommyDamageRuntime.Reset(); OtherMuckSummitRuntime.Reset(); }

        /// <summary>
        /// Returns false when the mob is not the tracked boss, so the caller can fall back to
        /// normal handling. Returns true once the boss is handled here. Only the server owner
        /// advances the state machine; other peers just get true back.
        /// </summary>
        public static bool TryTick(MobServerDragon server, Mob mob)
        {
            if (server == null || !(mob is BobMob bob) || !TheOtherMuckRuntime.IsOtherBob(mob)) return false;
            if (!LocalClient.serverOwner) return true;
            OtherMuckMommyDamageRuntime.Tick();
            if (!States.TryGetValue(mob.GetId(), out CombatState state))
            {
                // A new state waits 18 seconds in flight before its first landing attempt.
                state = new CombatState { PhaseUntil = Time.time + 18f };
                States[mob.GetId()] = state;
            }
            if (state.Phase == 0 && Time.time >= state.PhaseUntil)
            {
                if (TryLandingPoint(bob, state, out Vector3 landing, out float footOffset))
                {
                    state.FootOffset = footOffset;
                    state.Landing = landing;
                    state.GroundHeight = landing.y - footOffset;
                    state.GroundPoseAt = -1f;
                    state.GroundAnchorFrozen = false;
                    // Facing is flattened to the horizontal plane. When the arena lies almost
                    // straight below the landing point (horizontal length under about 0.32), it
                    // falls back to world forward.
                    state.Facing = Vector3.ProjectOnPlane(TheOtherMuckRuntime.BossArenaPosition - landing, Vector3.up);
                    if (state.Facing.sqrMagnitude < .1f) state.Facing = Vector3.forward;
                    state.Phase = 1;
                    state.PhaseUntil = Time.time + 15f;
                    state.LandingStage = 0;
                    bob.state = BobMob.DragonState.LandingApproach;
                    // Stage 0 waypoint: 22 units above the landing point and 42 units toward
                    // negative z. A landing at (100,50,100) gives (100,72,58).
                    bob.desiredPos = landing + new Vector3(0f, 22f, -42f);
                    state.Destination = bob.desiredPos;
                    Debug.Log("[TheOtherMuck] Mommy landing approach root=" + bob.transform.position + " ground=" + state.GroundHeight + " target=" + landing);
                    Publish(bob, state);
                }
                else
                {
                    // No acceptable ground was found, so flight continues and the attempt is
                    // retried in 3 seconds.
                    Debug.LogWarning("[TheOtherMuck] Mommy landing postponed: no supported island terrain near the arena. root=" + bob.transform.position);
                    state.PhaseUntil = Time.time + 3f;
                }
            }
            else if (state.Phase == 1)
            {
                // Each time the boss gets within 2 units of the current waypoint, it advances one
                // stage. Stage 1 is 10 up and 16 back from the landing point, and stage 2 is the
                // landing point itself. Stage 2 is the last one.
                if (state.LandingStage < 2 && Vector3.Distance(bob.transform.position, state.Destination) < 2f)
                {
                    state.LandingStage++;
                    bob.desiredPos = state.LandingStage == 1
                        ? state.Landing + new Vector3(0f, 10f, -16f)
                        : state.Landing;
                    state.Destination = bob.desiredPos;
                    Publish(bob, state);
                }
                // Touchdown needs all of these: the final stage, at least 0.75 s since
                // UpdateMotion first saw grounded range, the root within 0.35 of the landing
                // point, and terrain support. UpdateMotion freezes the foot offset and raises
                // Landing at 0.5 s, so the distance check runs against the corrected height.
                if (state.LandingStage == 2 && state.GroundPoseAt >= 0f && Time.time - state.GroundPoseAt >= .75f && Vector3.Distance(bob.transform.position, state.Landing) <= .35f && HasGroundSupport(bob, state.FootOffset))
                {
                    state.Phase = 2;
                    state.PhaseUntil = Time.time + 6f;
                    state.NextAttack = Time.time + 1f;
                    bob.state = BobMob.DragonState.Grounded;
                    Publish(bob, state);
                    Debug.Log("[TheOtherMuck] Mommy touchdown root=" + bob.transform.position + " ground=" + state.GroundHeight + " visualFootOffset=" + state.FootOffset);
                }
                else if (Time.time >= state.PhaseUntil)
                {
                    // Any approach that has not touched down within 15 seconds gives up and climbs
                    // away, whatever stage it reached.
                    Debug.LogWarning("[TheOtherMuck] Mommy landing timed out stage=" + state.LandingStage + " root=" + bob.transform.position + " landing=" + state.Landing + " offset=" + state.FootOffset);
                    TakeOff(bob, state);
                }
            }
            else if (state.Phase == 2 && Time.time >= state.PhaseUntil) TakeOff(bob, state);
            else if (state.Phase == 3 && Vector3.Distance(bob.transform.position, bob.desiredPos) < 1f)
            {
                // Takeoff ends when the boss is within 1 unit of the point above the landing. That
                // destination is then within 3, so the flight-node step below picks a new node on
                // this same tick.
                state.Phase = 0;
                state.PhaseUntil = Time.time + 18f;
                bob.state = BobMob.DragonState.Alive;
                Publish(bob, state);
            }
            // In flight, a zero Destination means no node has been chosen yet. Reaching within 3
            // units of a node advances FlightNode and sends the next node to clients.
            if (state.Phase == 0 && (state.Destination == Vector3.zero || Vector3.Distance(bob.transform.position, state.Destination) < 3f))
            {
                Vector3 offset = OtherMuckSummitPolicy.FlightOffset(state.FlightNode++);
                // FlightOffset supplies a horizontal offset around the arena in x and z, and its y
                // component is passed separately to GetSafePosition along with the island centre.
                Vector3 node = TheOtherMuckPlacementPolicy.GetSafePosition(TheOtherMuckRuntime.IslandCenter, TheOtherMuckRuntime.BossArenaPosition + new Vector3(offset.x, 0f, offset.z), offset.y);
                bob.SetDestination(node); bob.desiredPos = node; state.Destination = node; ServerSend.MobSetDestination(mob.GetId(), node);
            }
            if (state.Phase == 2 && Time.time >= state.NextAttack)
            {
                PlayerManager target = ChooseTarget();
                // The target is picked before the animation. If either is missing, or there is no
                // animator, the next try comes one second later.
                int animation = GroundAttack(bob);
                if (target != null && animation >= 0 && bob.animator != null)
                {
                    bob.SetTarget(target.id); ServerSend.SendMobTarget(mob.GetId(), target.id);
                    bob.Attack(target.id, animation); ServerSend.MobAttack(mob.GetId(), target.id, animation);
                    // Waits for the attack animation's listed time plus half a second, but never
                    // less than 3.5 s. A time of 2 gives 3.5, and a time of 4 gives 4.5. With no
                    // attackTimes entry, 3 is used, which gives 3.5.
                    float latency = bob.attackTimes != null && animation < bob.attackTimes.Length ? bob.attackTimes[animation] : 3f;
                    state.NextAttack = Time.time + Mathf.Max(3.5f, latency + .5f);
                    Debug.Log("[TheOtherMuck] Mommy ground attack=" + bob.attackAnimations[animation].name + " target=" + target.id);
                }
                else state.NextAttack = Time.time + 1f;
            }
            // Projectile fire while flying pauses during any summit transfer. The interval of 2 to
            // 3 seconds restarts whether or not a target or projectile controller exists.
            if (state.Phase == 0 && !OtherMuckSummitRuntime.AnyTransferActive && Time.time >= state.NextAttack)
            {
                PlayerManager target = ChooseTarget();
                if (target != null && bob.projectileController != null)
                {
                    bob.SetTarget(target.id); ServerSend.SendMobTarget(mob.GetId(), target.id);
                    bob.projectileController.SpawnProjectilePredictNextPosition();
                }
                state.NextAttack = Time.time + UnityEngine.Random.Range(2f, 3f);
            }
            // Republishes once per unscaled second, so a client that missed a change catches up.
            // Each publish bumps Revision.
            if (Time.unscaledTime >= state.NextSample)
            {
                state.NextSample = Time.unscaledTime + 1f;
                Publish(bob, state);
            }
            if (Time.unscaledTime >= state.NextDiagnostic)
            {
                state.NextDiagnostic = Time.unscaledTime + 5f;
                Debug.Log("[TheOtherMuck] Mommy route phase=" + state.Phase + " node=" + state.FlightNode + " landingStage=" + state.LandingStage + " root=" + bob.transform.position + " destination=" + state.Destination);
            }
            return true;
        }

        /// <summary>
        /// Sets phase 3 toward a point 14 units above the landing spot and restores the flying
        /// DragonState. The 8-second PhaseUntil is not read by the phase-3 branch of TryTick.
        /// </summary>
        static void TakeOff(BobMob bob, CombatState state)
        {
            state.Phase = 3; state.PhaseUntil = Time.time + 8f;
            bob.state = BobMob.DragonState.Alive;
            bob.desiredPos = state.Landing + Vector3.up * 14f; state.Destination = bob.desiredPos;
            Publish(bob, state);
        }

        /// <summary>
        /// Returns the first attack animation whose lowercased name contains "breath" or "fire",
        /// falls back to index 0, and returns -1 when there are no animations. Null entries are
        /// skipped by treating their name as empty.
        /// </summary>
        static int GroundAttack(BobMob bob)
        {
            if (bob.attackAnimations == null || bob.attackAnimations.Length == 0) return -1;
            for (int index = 0; index < bob.attackAnimations.Length; index++)
            {
                string name = bob.attackAnimations[index] != null ? bob.attackAnimations[index].name.ToLowerInvariant() : string.Empty;
                if (name.Contains("breath") || name.Contains("fire")) return index;
            }
            return 0;
        }

        /// <summary>
        /// Measures how far the boss's root sits above its lowest sole vertex in the current pose,
        /// by skinning each readable mesh on the CPU. If that gives no usable value, it falls back
        /// to the lowest foot-anchor bone transform.
        /// </summary>
        static float FootOffset(BobMob bob, CombatState state)
        {
            float lowest = float.PositiveInfinity;
            foreach (SkinnedMeshRenderer renderer in bob.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                Mesh mesh = renderer.sharedMesh;
                if (!renderer.enabled || mesh == null || !mesh.isReadable) continue;
                Vector3[] vertices = mesh.vertices; BoneWeight[] weights = mesh.boneWeights; Matrix4x4[] bindposes = mesh.bindposes; Transform[] bones = renderer.bones;
                // Meshes whose weight or bind-pose arrays do not line up with their vertices or
                // bones are skipped rather than partly skinned.
                if (weights.Length != vertices.Length || bones.Length != bindposes.Length) continue;
                Matrix4x4[] pose = new Matrix4x4[bones.Length]; bool[] isFootAnchor = new bool[bones.Length]; bool hasNamedAnchor = false;
                for (int index = 0; index < bones.Length; index++)
                {
                    if (bones[index] == null) continue;
                    // Current bone transform times bind pose maps a bind-space vertex into world
                    // space for that bone. Null bones leave a default matrix, and vertices
                    // referencing them are skipped below.
                    pose[index] = bones[index].localToWorldMatrix * bindposes[index];
                    isFootAnchor[index] = OtherMuckSummitPolicy.IsFootAnchor(bones[index].name);
                    hasNamedAnchor |= isFootAnchor[index];
                }
                for (int index = 0; index < vertices.Length; index++)
                {
                    BoneWeight weight = weights[index];
                    int[] indices = { weight.boneIndex0, weight.boneIndex1, weight.boneIndex2, weight.boneIndex3 };
                    float[] amounts = { weight.weight0, weight.weight1, weight.weight2, weight.weight3 };
                    Vector3 world = Vector3.zero; float weighted = 0f, footWeighted = 0f;
                    for (int slot = 0; slot < 4; slot++)
                    {
                        int bone = indices[slot];
                        if (amounts[slot] <= 0f || bone < 0 || bone >= bones.Length || bones[bone] == null) continue;
                        world += pose[bone].MultiplyPoint3x4(vertices[index]) * amounts[slot];
                        weighted += amounts[slot];
                        if (isFootAnchor[bone]) footWeighted += amounts[slot];
                    }
                    // Drops vertices whose usable weights add up to less than 0.99. If this
                    // renderer has any foot-anchor bone, it also drops vertices with less than
                    // 0.25 weight on those bones, so only sole geometry sets the minimum.
                    if (weighted < .99f || hasNamedAnchor && footWeighted < .25f) continue;
                    lowest = Mathf.Min(lowest, world.y);
                }
            }
            float worldOffset = bob.transform.position.y - lowest;
            // The mesh result is only trusted when some vertex survived and the root is within 20
            // units of it, above or below. For example, root y 55 and lowest 51 gives 4 and is
            // accepted, while a lowest of 20 gives 35 and is rejected.
            if (!float.IsInfinity(lowest) && Mathf.Abs(worldOffset) <= 20f)
            {
                Debug.Log("[TheOtherMuck] Mommy grounded sole offset=" + worldOffset + " source=skinned-world");
                return OtherMuckSummitPolicy.GroundAnchorOffset(bob.transform.position.y, lowest);
            }
            lowest = float.PositiveInfinity;
            // The fallback scans every child transform whose name counts as a foot anchor. If
            // there are none, lowest stays infinite and GroundAnchorOffset decides the result.
            foreach (Transform t in bob.GetComponentsInChildren<Transform>()) if (OtherMuckSummitPolicy.IsFootAnchor(t.name)) lowest = Mathf.Min(lowest, t.position.y);
            float offset = OtherMuckSummitPolicy.GroundAnchorOffset(bob.transform.position.y, lowest);
            Debug.Log("[TheOtherMuck] Mommy grounded sole offset=" + offset + " source=foot-bone-or-root rejectedMeshOffset=" + worldOffset);
            return offset;
        }

        /// <summary>
        /// Probes the arena centre, then 12 units forward, back, right and left, and takes the
        /// first island hit whose surface normal has y at least 0.7, which rejects slopes steeper
        /// than about 45.6 degrees. footOffset is zero at this point, so the landing is the raw hit
        /// point; the real foot offset is added later by UpdateMotion.
        /// </summary>
        static bool TryLandingPoint(BobMob bob, CombatState state, out Vector3 landing, out float footOffset)
        {
            footOffset = 0f; landing = Vector3.zero;
            foreach (Vector3 jitter in new[] { Vector3.zero, Vector3.forward * 12f, Vector3.back * 12f, Vector3.right * 12f, Vector3.left * 12f })
            {
                if (TheOtherMuckRuntime.TryGetIslandGround(TheOtherMuckRuntime.BossArenaPosition + jitter, out RaycastHit hit) && hit.normal.y >= .7f)
                { landing = hit.point + Vector3.up * footOffset; return true; }
            }
            return false;
        }

        /// <summary>
        /// Casts from the current root to the island and lets IsTouchdown compare root height,
        /// ground height, foot offset and slope.
        /// </summary>
        static bool HasGroundSupport(BobMob bob, float offset)
        {
            return TheOtherMuckRuntime.TryGetIslandGround(bob.transform.position, out RaycastHit groundHit) && OtherMuckSummitPolicy.IsTouchdown(bob.transform.position.y, groundHit.point.y, offset, groundHit.normal.y);
        }

        /// <summary>
        /// Per-frame mover run on every peer. Returns false for other mobs. For the tracked boss it
        /// returns true even before any state exists, and in that case it leaves the boss where it
        /// is.
        /// </summary>
        public static bool UpdateMotion(BobMob bob)
        {
            if (bob == null || !TheOtherMuckRuntime.IsOtherBob(bob)) return false;
            if (!States.TryGetValue(bob.GetId(), out CombatState state)) return true;
            // On the first flying frame with a known node, the boss snaps its desired position to
            // that node and turns to face it, so it does not start out facing elsewhere.
            if (!state.MotionInitialized && state.Phase == 0 && state.Destination != Vector3.zero)
            {
                bob.desiredPos = state.Destination;
                Vector3 initial = state.Destination - bob.transform.position;
                if (initial.sqrMagnitude > .01f)
                    bob.transform.rotation = Quaternion.LookRotation(initial);
                state.MotionInitialized = true;
            }
            Animator animator = bob.animator;
            // Landed animation turns on for the grounded phase, and during the approach once
            // within 30 units of the landing point, so the pose changes before contact.
            bool grounded = state.Phase == 2 || state.Phase == 1 && Vector3.Distance(bob.transform.position, state.Landing) < 30f;
            if (animator != null) animator.SetBool("Landed", grounded);
            if (state.Phase == 1 || state.Phase == 3)
            {
                Vector3 flightDestination = state.Destination;
                Vector3 toTarget = flightDestination - bob.transform.position;
                // During the approach, only horizontal heading is used for turning, so steep
                // descents do not pitch the body.
                if (state.Phase == 1) toTarget = Vector3.ProjectOnPlane(toTarget, Vector3.up);
                if (state.Phase == 1 && toTarget.sqrMagnitude < .01f)
                    // A mathematically valid vertical descent has no meaningful
                    // horizontal line of sight. Retain the previous axis instead
                    // of issuing an identity rotation every frame.
                    toTarget = state.Facing;
                if (toTarget.sqrMagnitude > .01f) bob.transform.rotation = Quaternion.Slerp(bob.transform.rotation, Quaternion.LookRotation(toTarget), Time.deltaTime * 3f);
                // Within 3 units of the approach target, the boss snaps to the landing facing
                // instead of easing toward it.
                if (state.Phase == 1 && Vector3.Distance(bob.transform.position, flightDestination) < 3f) bob.transform.rotation = Quaternion.LookRotation(state.Facing);
                // Only the server owner measures the sole offset. Clients get the corrected
                // Landing height through the next publish.
                if (LocalClient.serverOwner && state.Phase == 1 && grounded)
                {
                    if (state.GroundPoseAt < 0f) state.GroundPoseAt = Time.time;
                    // The foot offset is measured once, half a second after reaching grounded
                    // range, so the Landed pose has time to settle. It is taken after turning to
                    // the final facing, so the pose matches the one held on the ground.
                    if (!state.GroundAnchorFrozen && Time.time - state.GroundPoseAt >= .5f)
                    {
                        bob.transform.rotation = Quaternion.LookRotation(state.Facing);
                        state.FootOffset = FootOffset(bob, state); state.GroundAnchorFrozen = true;
                        state.Landing.y = state.GroundHeight + state.FootOffset;
                    }
                    // In the final stage, the target is retargeted to the height-corrected landing
                    // point so the root settles where the soles meet the terrain.
                    if (state.LandingStage == 2) { state.Destination = state.Landing; bob.desiredPos = state.Landing; flightDestination = state.Landing; }
                }
                // Moves at 32 units per second. At 60 frames per second that is about 0.53 units a
                // frame, well inside the 2-unit waypoint threshold.
                bob.transform.position = Vector3.MoveTowards(bob.transform.position, flightDestination, Time.deltaTime * 32f);
            }
            else if (state.Phase == 2)
            {
                // While grounded, the root is pinned exactly to Landing every frame and only
                // rotation eases toward Facing.
                bob.transform.position = state.Landing;
                bob.transform.rotation = Quaternion.Slerp(bob.transform.rotation, Quaternion.LookRotation(state.Facing), Time.deltaTime * 3f);
            }
            else
            {
                // Flight and any unrecognized phase steer toward desiredPos, turning slightly
                // slower than the landing phases.
                Vector3 toTarget = bob.desiredPos - bob.transform.position;
                if (toTarget.sqrMagnitude > .01f) bob.transform.rotation = Quaternion.Slerp(bob.transform.rotation, Quaternion.LookRotation(toTarget), Time.deltaTime * 2.5f);
                bob.transform.position = Vector3.MoveTowards(bob.transform.position, bob.desiredPos, 32f * Time.deltaTime);
            }
            return true;
        }

        /// <summary>
        /// Copies desiredPos into Destination, then sends 12 fields: tower generation, mob id, the
        /// new revision, phase, landing xyz, facing x and z, and destination xyz. Floats use
        /// round-trip "R" format with invariant culture, so clients parse them back to the same
        /// values.
        /// </summary>
        static void Publish(BobMob bob, CombatState state)
        {
            state.Destination = bob.desiredPos;
            string payload = OtherMuckTowerGateRuntime.Owner.Generation
                + "|" + bob.GetId().ToString()
                + "|" + (++state.Revision).ToString()
                + "|" + state.Phase
                + "|" + state.Landing.x.ToString("R", Format)
                + "|" + state.Landing.y.ToString("R", Format)
                + "|" + state.Landing.z.ToString("R", Format)
                + "|" + state.Facing.x.ToString("R", Format)
                + "|" + state.Facing.z.ToString("R", Format)
                + "|" + bob.desiredPos.x.ToString("R", Format)
                + "|" + bob.desiredPos.y.ToString("R", Format)
                + "|" + bob.desiredPos.z.ToString("R", Format);
            NetworkPhaseBroadcast?.Invoke(payload);
        }

        /// <summary>
        /// Client side of Publish. The server owner ignores it. Any malformed, non-finite,
        /// out-of-range or other-generation payload is dropped whole before state is touched.
        /// </summary>
        public static void ApplyPhase(string payload)
        {
            if (LocalClient.serverOwner || string.IsNullOrEmpty(payload)) return;
            string[] parts = payload.Split('|');
            // Phase must be 0 to 3 and revision must be positive. The generation must equal the
            // local tower generation, so packets from a previous run are discarded.
            if (parts.Length != 12 || !int.TryParse(parts[0], out int generation) ||
                generation != OtherMuckTowerGateRuntime.Owner.Generation ||
                !int.TryParse(parts[1], out int mobId) ||
                !int.TryParse(parts[2], out int revision) ||
                !int.TryParse(parts[3], out int phase) ||
                phase < 0 || phase > 3 || revision <= 0)
            {
                return;
            }
            float[] values = new float[8];
            for (int index = 0; index < values.Length; index++)
            {
                if (!float.TryParse(parts[index + 4], NumberStyles.Float, Format, out values[index]) ||
                    float.IsNaN(values[index]) || float.IsInfinity(values[index]))
                {
                    return;
                }
            }
            // A state can be created here before the mob exists locally. It is kept and used by
            // UpdateMotion once the mob shows up.
            if (!States.TryGetValue(mobId, out CombatState state))
            {
                state = new CombatState();
                States[mobId] = state;
            }
            // Revisions that are equal or older are ignored. Out-of-order or duplicate packets
            // therefore never roll the state back.
            if (revision <= state.Revision) return;
            state.Revision = revision;
            state.Phase = phase;
            state.Landing = new Vector3(values[0], values[1], values[2]);
            state.Facing = new Vector3(values[3], 0f, values[4]);
            state.Destination = new Vector3(values[5], values[6], values[7]);
            // A near-zero facing would make LookRotation meaningless, so it is replaced with world
            // forward, matching the server's fallback.
            if (state.Facing.sqrMagnitude < .01f) state.Facing = Vector3.forward;
            if (MobManager.Instance != null && MobManager.Instance.mobs.TryGetValue(mobId, out Mob mob) &&
                mob is BobMob bob && TheOtherMuckRuntime.IsOtherBob(bob))
            {
                // Phase 2 maps to Grounded, phase 1 to LandingApproach, and phases 0 and 3 to
                // Alive, the same mapping TryTick and TakeOff use.
                bob.state = phase == 2 ? BobMob.DragonState.Grounded :
                    phase == 1 ? BobMob.DragonState.LandingApproach : BobMob.DragonState.Alive;
                bob.desiredPos = new Vector3(values[5], values[6], values[7]);
            }
        }

        /// <summary>
        /// Returns true for every tracked boss and false otherwise. source is not consulted.
        /// </summary>
        public static bool PreventLanding(BobMob bob, string source)
        {
            return bob != null && TheOtherMuckRuntime.IsOtherBob(bob);
        }

        /// <summary>
        /// Picks uniformly at random among players who are not null, dead or disconnected. Returns
        /// null when there are none or the player table is missing.
        /// </summary>
        static PlayerManager ChooseTarget()
        {
            if (GameManager.players == null) return null;
            List<PlayerManager> candidates = new List<PlayerManager>();
            foreach (PlayerManager player in GameManager.players.Values)
                if (player != null && !player.dead && !player.disconnected) candidates.Add(player);
            return candidates.Count == 0 ? null : candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }
    }

    /// <summary>
    /// Shows the ending 15 seconds after Begin, but only if the run has not moved on in the
    /// meantime.
    /// </summary>
    sealed class OtherBobEndingController : MonoBehaviour
    {
        bool started;
        long scheduledGeneration;
        /// <summary>
        /// Only the first call schedules anything. Later calls keep the first generation.
        /// </summary>
        public void Begin(long generation)
        {
            if (started) return;
            started = true;
            scheduledGeneration = generation;
            Invoke("ShowEnding", 15f);
        }
        /// <summary>
        /// Passes the generation captured at Begin, the current generation and the current state to
        /// the presentation policy, with Complete as the expected state. A restart or state change
        /// during the delay therefore suppresses the ending.
        /// </summary>
        void ShowEnding()
        {
            if (OtherMuckPresentationPolicy.IsDelayedPresentationValid(
                scheduledGeneration,
                TheOtherMuckRuntime.RunGeneration,
                TheOtherMuckState.Complete,
                TheOtherMuckRuntime.State,
                TheOtherMuckRuntime.IsGameplayActive))
            {
                TheOtherMuckRuntime.ShowOtherBobEnding();
            }
            // The controller removes itself 10 seconds later whether or not the ending was shown.
            Destroy(gameObject, 10f);
        }
    }

    /// <summary>
    /// World object that summons the boss once the pillars are complete and the tower gate allows
    /// it. The request goes through the network, and the summon takes effect when AllExecute runs.
    /// </summary>
    sealed class OtherBobSummonInteract : MonoBehaviour, Interactable, SharedObject
    {
        public static Action NetworkSummonRequest { get; set; }
        int id;
        bool started;
        /// <summary>
        /// When summoning is blocked, the message is pillar progress if pillars are incomplete and
        /// "The gate is locked." otherwise. When summoning is allowed, only the request is sent;
        /// started is set later, by AllExecute.
        /// </summary>
        public void Interact()
        {
            if (!TheOtherMuckRuntime.AreAncientPillarsComplete() ||
                !OtherMuckTowerGateRuntime.CanSummon)
            {
                if (StatusMessage.Instance != null)
                {
                    StatusMessage.Instance.DisplayMessage(
                        TheOtherMuckRuntime.AreAncientPillarsComplete()
                            ? "The gate is locked."
                            : TheOtherMuckRuntime.GetAncientPillarProgressPrompt());
                }
                return;
            }
            // Skipped after AllExecute has run on this instance, or when no network handler is
            // registered.
            if (!started && NetworkSummonRequest != null) NetworkSummonRequest();
        }
        public void LocalExecute() { }
        public void AllExecute()
        {
            started = true;
            TheOtherMuckRuntime.MarkOtherBobSummoned();
            if (StatusMessage.Instance != null) StatusMessage.Instance.DisplayMessage("Bob's Mommy has awakened.");
        }
        public void ServerExecute(int fromClient = -1) { }
        public void RemoveObject() { Destroy(gameObject); }
        /// <summary>
        /// An empty name is returned once summoning has started or when the player is not in the
        /// OtherMuck state.
        /// </summary>
        public string GetName()
        {
            if (started || TheOtherMuckRuntime.State != TheOtherMuckState.OnOtherMuck)
                return string.Empty;
            return OtherMuckTowerGateRuntime.CanSummon
                ? "Summon Bob's Mommy"
                : "The gate is locked.";
        }
        public bool IsStarted() { return started; }
        public void SetId(int id) { this.id = id; }
        public int GetId() { return id; }
        /// <summary>
        /// Marks the boss summoned without touching started on any instance.
        /// </summary>
        public static void ApplySummonedFromNetwork() { TheOtherMuckRuntime.MarkOtherBobSummoned(); }
    }

}
