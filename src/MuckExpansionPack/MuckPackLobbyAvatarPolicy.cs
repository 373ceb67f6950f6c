/*
 * Pure, stateless helpers for the lobby avatar: they map a player index to a 64-bit identity,
 * decide which colour categories the menu shows and which renderer materials those colours reach,
 * and sanitise networked movement and animation values. The constants are shared between methods:
 * ClassifyMaterial returns the category ids or PreserveMaterial, and ClampRequestedPosition bounds
 * each move with MoveSpeed, JumpSpeed, MovementSlack and MaxLobbyRadius. No method keeps state, so
 * calls can happen in any order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MuckExpansionPack
{
    /// <summary>
    /// Pure synchronisation policy for the lobby expression prototype.  The visible colour
    /// menu edits exactly three ItemManager categories.
    /// </summary>
    public static class MuckPackLobbyAvatarPolicy
    {
        /// <summary>
        /// Sentinel returned by ClassifyMaterial for materials that no colour category should
        /// change.
        /// </summary>
        public const int PreserveMaterial = -1;
        public const int Skin = 0;
        /// <summary>
        /// Absent from VisibleColorCategories and never returned by ClassifyMaterial, so the menu
        /// cannot edit it.
        /// </summary>
        public const int Reserved = 1;
        public const int Pants = 2;
        public const int Hair = 3;
        public const float ColorButtonSize = 192f;
        public const float ColorButtonRightOffset = -72f;
        public const float ColorButtonBottomOffset = 245f;
        public const float MoveSpeed = 7f;
        public const float LegacyJumpSpeed = 7.5f;
        public const float JumpSpeed = 10.606602f;
        public const float LobbyGravity = 19f;
        public const float MaxLobbyRadius = 38f;
        public const float MovementSlack = 0.75f;
        public const float GroundSnapDistance = 0.5f;

        /// <summary>
        /// Returns the key of the first mapping entry whose value equals playerId, in the
        /// dictionary's enumeration order. Without a match, the local player gets localSteamId,
        /// player 0 gets lobbyOwner, and every other player gets 0.
        /// </summary>
        public static ulong ResolvePlayerIdentity(int playerId, IDictionary<ulong, int> mapping, int localPlayerId, ulong localSteamId, ulong lobbyOwner)
        {
            if (mapping != null)
                foreach (var item in mapping)
                    if (item.Value == playerId) return item.Key;
            if (playerId == localPlayerId) return localSteamId;
            return playerId == 0 ? lobbyOwner : 0UL;
        }

        public static int[] VisibleColorCategories => new[] { Skin, Pants, Hair };

        public static string GetColorCategoryLabel(int category)
        {
            if (category == Skin) return "Skin";
            if (category == Pants) return "Pants";
            if (category == Hair) return "Hair";
            return string.Empty;
        }

        /// <summary>
        /// A colour is relayed for the local player, or for a remote player only once their
        /// submission is confirmed.
        /// </summary>
        public static bool ShouldRelayColor(bool isLocalPlayer, bool hasConfirmedSubmission) =>
            isLocalPlayer || hasConfirmedSubmission;

        /// <summary>
        /// Apex height is v²/(2g); for example, LegacyJumpSpeed with LobbyGravity gives 56.25/38 ≈
        /// 1.48. A non-positive input gives 0.
        /// </summary>
        public static float CalculateBallisticApex(float jumpSpeed, float gravity) =>
            jumpSpeed > 0f && gravity > 0f ? (jumpSpeed * jumpSpeed) / (2f * gravity) : 0f;

        public static Vector3 ClampRequestedPosition(Vector3 home, Vector3 accepted, Vector3 requested, float elapsedSeconds)
        {
            return ClampRequestedPosition(home, accepted, requested, elapsedSeconds, MaxLobbyRadius);
        }

        /// <summary>
        /// If any position is NaN or infinite, the last accepted position is returned unchanged.
        /// For elapsed 0.1s, the horizontal step is capped at 7×0.1+0.75 = 1.45, so a request 3
        /// units away is pulled to 1.45 while its height change is kept. Elapsed time is capped at
        /// 0.25s, so long gaps cannot allow large jumps.
        /// </summary>
        public static Vector3 ClampRequestedPosition(Vector3 home, Vector3 accepted, Vector3 requested, float elapsedSeconds, float maxLobbyRadius)
        {
            if (!IsFinite(home) || !IsFinite(accepted) || !IsFinite(requested)) return accepted;

            var dt = Mathf.Clamp(elapsedSeconds, 0f, 0.25f);
            var maxHorizontal = MoveSpeed * dt + MovementSlack;
            var delta = Vector3.ProjectOnPlane(requested - accepted, Vector3.up);
            if (delta.magnitude > maxHorizontal)
                requested = accepted + delta.normalized * maxHorizontal + Vector3.up * (requested.y - accepted.y);

            var located = Vector3.ProjectOnPlane(requested - home, Vector3.up);
            // A NaN or infinite radius falls back to the default, and a negative radius becomes 0,
            // which pins the position to home horizontally.
            var radius = float.IsNaN(maxLobbyRadius) || float.IsInfinity(maxLobbyRadius)
                ? MaxLobbyRadius
                : Math.Max(0f, maxLobbyRadius);
            if (located.magnitude > radius)
                requested = home + located.normalized * radius + Vector3.up * (requested.y - home.y);

            var maxVertical = JumpSpeed * dt + MovementSlack;
            requested.y = Mathf.Clamp(requested.y, accepted.y - maxVertical, accepted.y + maxVertical);
            // This band is applied after the per-step clamp, so it wins when the two conflict.
            requested.y = Mathf.Clamp(requested.y, home.y - 4f, home.y + 8f);
            return requested;
        }

        /// <summary>
        /// Mathf.Repeat wraps the angle into [0, 360); for example, -90 becomes 270.
        /// </summary>
        public static float SanitizeYaw(float requested, float fallback) =>
            (float.IsNaN(requested) || float.IsInfinity(requested)) ? fallback : Mathf.Repeat(requested, 360f);

        /// <summary>
        /// Jumping is reported only while airborne, and the speed is kept in [0, 1].
        /// </summary>
        public static MuckPackLobbyMotion SanitizeMotion(float speed, bool isGrounded, bool isJumping) =>
            new MuckPackLobbyMotion(
                float.IsNaN(speed) || float.IsInfinity(speed) ? 0f : Mathf.Clamp01(speed),
                isGrounded,
                isJumping && !isGrounded);

        /// <summary>
        /// Terms are matched as substrings of the lower-cased names and path, and the first group
        /// that matches wins. For example, a name containing both "hair" and "head" classifies as
        /// Hair. The index fallback applies only when no term matches.
        /// </summary>
        public static int ClassifyMaterial(string rendererName, string materialName, string hierarchyPath, int materialIndex, int materialCount)
        {
            var combined = ((rendererName ?? string.Empty) + " " + (materialName ?? string.Empty) + " " + (hierarchyPath ?? string.Empty)).ToLowerInvariant();
            if (ContainsAny(combined, "eye", "eyeball", "sclera", "pupil", "iris")) return PreserveMaterial;
            if (ContainsAny(combined, "pants", "shorts", "trouser", "legs")) return Pants;
            if (ContainsAny(combined, "hair")) return Hair;
            if (ContainsAny(combined, "skin", "face", "hand", "arm", "head", "body")) return Skin;
            // The imported rig's visible pants material is its third material.
            if (materialCount > 2 && materialIndex == 2) return Pants;
            return PreserveMaterial;
        }

        public static int ClassifyMaterial(string rendererName, string materialName, int materialIndex, int materialCount) =>
            ClassifyMaterial(rendererName, materialName, string.Empty, materialIndex, materialCount);

        /// <summary>
        /// For example, value 9 with count 5 gives 4; an empty palette always gives 0.
        /// </summary>
        public static int ClampPaletteIndex(int value, int count) =>
            count <= 0 ? 0 : Math.Max(0, Math.Min(count - 1, value));
        /// <summary>
        /// The foot offset is limited to [0, 4] above the terrain height.
        /// </summary>
        public static float GroundedRootY(float terrainY, float footOffset) =>
            terrainY + Math.Max(0f, Math.Min(4f, footOffset));

        private static bool ContainsAny(string value, params string[] terms)
        {
            foreach (var term in terms)
                if (value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// A body counts as grounded only while it is not rising and is no more than
        /// GroundSnapDistance above the grounded root height.
        /// </summary>
        public static bool IsGrounded(float rootY, float groundedRootY, float verticalVelocity) =>
            verticalVelocity <= 0f && rootY <= groundedRootY + GroundSnapDistance;

        private static bool IsFinite(Vector3 value) =>
            !float.IsNaN(value.x) && !float.IsInfinity(value.x)
            && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
            && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }

}
