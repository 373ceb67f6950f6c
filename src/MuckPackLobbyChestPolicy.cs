/*
 * Rules and visuals for a lobby chest that one player can claim for a power-up.
 * MuckPackLobbyChestLifecycle opens claims only once a session is active and its visuals are
 * ready, and MuckPackLobbyChestSnapshot holds the chest's state as an immutable value. The static
 * policy scores scene objects to pick the chest and gates local input and incoming claims. It
 * turns an Available snapshot into a Consumed one, decides whether the local player applies a
 * granted reward, and times the reward reveal. MuckPackLobbyChestRewardReveal samples that timing
 * each frame from unscaled time, destroys its own object once the reveal ends, and frees the
 * material and texture it created.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckExpansionPack
{
    /// <summary>
    /// Claims need both flags set, in any order, within one session.
    /// </summary>
    public sealed class MuckPackLobbyChestLifecycle
    {
        private bool sessionActive;
        private bool visualsReady;
        public bool ClaimsOpen => sessionActive && visualsReady;
        /// <summary>
        /// A session can start with visuals already marked ready, or mark them later through
        /// MarkVisualsReady.
        /// </summary>
        public void BeginSession(bool visualsReady = false)
        {
            sessionActive = true;
            this.visualsReady = visualsReady;
        }
        /// <summary>
        /// Ignored when no session is active, so a late visuals signal cannot reopen claims after
        /// CloseSession.
        /// </summary>
        public void MarkVisualsReady() { if (sessionActive) visualsReady = true; }
        /// <summary>
        /// Clears both flags, so the next BeginSession must mark visuals ready again unless it
        /// passes true.
        /// </summary>
        public void CloseSession() { sessionActive = false; visualsReady = false; }
    }
    /// <summary>
    /// One sample of the reward animation, produced by EvaluateRewardReveal and applied by the
    /// reveal component's Update.
    /// </summary>
    public readonly struct MuckPackLobbyChestRevealFrame
    {
        public MuckPackLobbyChestRevealFrame(bool visible, float verticalOffset, float alpha)
        {
            Visible = visible; VerticalOffset = verticalOffset; Alpha = alpha;
        }
        public bool Visible { get; }
        public float VerticalOffset { get; }
        public float Alpha { get; }
    }
    public readonly struct MuckPackLobbySceneChestCandidate
    {
        public MuckPackLobbySceneChestCandidate(string hierarchyPath, Vector3 position, bool nameMatchesChest,
            bool hasChestComponent, bool hasAnimationEvidence, bool hasRenderer, bool hasCollider,
            bool isInsideLobbyRadius, bool isSeparatedFromPlayerHomes)
        {
            // A null path becomes empty so the path match and the ordinal tie-break in
            // TryChooseSceneChest never see null.
            HierarchyPath = hierarchyPath ?? string.Empty; Position = position; NameMatchesChest = nameMatchesChest;
            HasChestComponent = hasChestComponent; HasAnimationEvidence = hasAnimationEvidence;
            HasRenderer = hasRenderer; HasCollider = hasCollider; IsInsideLobbyRadius = isInsideLobbyRadius;
            IsSeparatedFromPlayerHomes = isSeparatedFromPlayerHomes;
        }
        public string HierarchyPath { get; }
        public Vector3 Position { get; }
        public bool NameMatchesChest { get; }
        public bool HasChestComponent { get; }
        public bool HasAnimationEvidence { get; }
        public bool HasRenderer { get; }
        public bool HasCollider { get; }
        public bool IsInsideLobbyRadius { get; }
        public bool IsSeparatedFromPlayerHomes { get; }
    }
    /// <summary>
    /// Immutable; a claim yields a new snapshot through TryClaim instead of changing this one.
    /// </summary>
    public sealed class MuckPackLobbyChestSnapshot
    {
        public MuckPackLobbyChestSnapshot(long sessionNonce, MuckPackLobbyChestState state,
            ulong winnerSteamId, string powerupName, long claimSequence, Vector3 position)
        {
            SessionNonce = sessionNonce; State = state; WinnerSteamId = winnerSteamId; PowerupName = powerupName ?? string.Empty;
            ClaimSequence = claimSequence; Position = position;
        }
        public long SessionNonce { get; }
        public MuckPackLobbyChestState State { get; }
        public ulong WinnerSteamId { get; }
        public string PowerupName { get; }
        public long ClaimSequence { get; }
        public Vector3 Position { get; }
        public static MuckPackLobbyChestSnapshot CreateAvailable(long sessionNonce, Vector3 position)
        {
            // An unclaimed chest has no winner (0), no power-up name and claim sequence 0.
            return new MuckPackLobbyChestSnapshot(sessionNonce, MuckPackLobbyChestState.Available, 0UL, string.Empty, 0L, position);
        }
    }
    public static class MuckPackLobbyChestPolicy
    {
        public static readonly IReadOnlyList<string> CommonPowerupAllowlist = new[] { "Blue Pill", "Red Pill", "Dumbbell", "Sneaker", "Orange Juice", "Peanut Butter", "Robin Hood Hat" };
        /// <summary>
        /// Shared by the local input check, claim validation and the movement radius, so changing
        /// it moves all three together.
        /// </summary>
        public const float ClaimDistance = 6F;
        public const float RewardRevealDurationSeconds = 4F;
        public const float RewardRevealFadeStartSeconds = 3F;
        public const float RewardRevealRiseDistance = 0.9F;
        /// <summary>
        /// Scores from the checks alone reach 15 at most; for example, a name match (5) plus
        /// renderer and collider (2) reaches exactly 7.
        /// </summary>
        public const int MinimumSceneChestScore = 7;
        private const int PreferredBlueChestScoreBonus = 20;
        /// <summary>
        /// With every check true the score is 5+4+2+2+1+1 = 15, and 35 when the path is the
        /// preferred blue chest. A renderer alone or a collider alone adds nothing.
        /// </summary>
        public static int ScoreSceneChestCandidate(MuckPackLobbySceneChestCandidate candidate)
        {
            int score = 0;
            if (candidate.NameMatchesChest) score += 5; if (candidate.HasChestComponent) score += 4;
            if (candidate.HasAnimationEvidence) score += 2; if (candidate.HasRenderer && candidate.HasCollider) score += 2;
            if (candidate.IsInsideLobbyRadius) score += 1; if (candidate.IsSeparatedFromPlayerHomes) score += 1;
            if (IsPreferredBlueLobbyChestPath(candidate.HierarchyPath)) score += PreferredBlueChestScoreBonus;
            return score;
        }
        /// <summary>
        /// Backslashes become slashes first, so "Scene\Background\LootChestBlue" matches.
        /// "MyBackground/LootChestBlue" does not, because the suffix must begin with "/Background".
        /// </summary>
        public static bool IsPreferredBlueLobbyChestPath(string hierarchyPath)
        {
            string normalized = (hierarchyPath ?? string.Empty).Replace('\\', '/');
            return normalized.Equals("Background/LootChestBlue", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith("/Background/LootChestBlue", StringComparison.OrdinalIgnoreCase);
        }
        public static bool IsChestOpenAnimatorParameter(string parameterName)
        {
            string normalized = (parameterName ?? string.Empty).Trim();
            // Exact "Use" after trimming, or "open" anywhere in the name, so "IsOpen" and "Opened"
            // both count.
            return normalized.Equals("Use", StringComparison.OrdinalIgnoreCase) || normalized.IndexOf("open", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        public static bool ShouldStartRewardReveal(MuckPackLobbyChestState state, string powerupName)
        {
            return state == MuckPackLobbyChestState.Consumed && !string.IsNullOrWhiteSpace(powerupName);
        }
        public static MuckPackLobbyChestRevealFrame EvaluateRewardReveal(float elapsedSeconds)
        {
            // NaN and negative times are clamped to the start of the reveal.
            float elapsed = float.IsNaN(elapsedSeconds) || elapsedSeconds < 0f ? 0f : elapsedSeconds;
            // Infinity or 4 seconds and later yields an invisible frame, which the reveal
            // component treats as its signal to destroy itself.
            if (float.IsInfinity(elapsed) || elapsed >= RewardRevealDurationSeconds)
                return new MuckPackLobbyChestRevealFrame(
                    false,
                    RewardRevealRiseDistance,
                    0f);
            // The icon rises linearly over the whole duration; at 2 s the offset is 0.9 × 0.5 =
            // 0.45.
            float offset = RewardRevealRiseDistance * (elapsed / RewardRevealDurationSeconds);
            // Alpha stays 1 until 3 s, then falls linearly to 0 over the last second; at 3.5 s it
            // is (4 − 3.5) / 1 = 0.5.
            float alpha = elapsed <= RewardRevealFadeStartSeconds ? 1f
                : (RewardRevealDurationSeconds - elapsed) / (RewardRevealDurationSeconds - RewardRevealFadeStartSeconds);
            return new MuckPackLobbyChestRevealFrame(true, offset, alpha);
        }
        /// <summary>
        /// Builds the shortest-arc rotation that turns the lid's open direction to world up, then
        /// applies it on top of the current world rotation.
        /// </summary>
        public static Quaternion GetFallbackLidOpenRotation(Quaternion currentWorldRotation, Vector3 lidPosition, Vector3 lidEndPosition)
        {
            Vector3 openDirection = lidEndPosition - lidPosition;
            double length = Math.Sqrt((double)(openDirection.x * openDirection.x + openDirection.y * openDirection.y + openDirection.z * openDirection.z));
            // The two points nearly coincide, so there is no usable direction and the rotation is
            // returned unchanged.
            if (length <= 0.001)
                return currentWorldRotation;
            float fromX = (float)(openDirection.x / length), fromY = (float)(openDirection.y / length), fromZ = (float)(openDirection.z / length);
            float rotationX, rotationY, rotationZ, rotationW;
            // A direction pointing almost straight down has no unique shortest arc, so a half turn
            // about X is used instead.
            if (fromY <= -0.999999F)
            {
                rotationX = 1F; rotationY = 0F; rotationZ = 0F; rotationW = 0F;
            }
            else
            {
                // The axis is direction × up = (−z, 0, x) and w = 1 + y, normalized; for the
                // direction (1,0,0) this gives a 90° turn about Z that maps +X to +Y.
                double scale = Math.Sqrt((double)(fromZ * fromZ + fromX * fromX + (1F + fromY) * (1F + fromY)));
                rotationX = (float)(-fromZ / scale); rotationY = 0F; rotationZ = (float)(fromX / scale); rotationW = (float)((1F + fromY) / scale);
            }
            // Hamilton product of the correction and the current rotation, so the correction is
            // applied in world space after the existing orientation.
            return new Quaternion(
                rotationW * currentWorldRotation.x + rotationX * currentWorldRotation.w + rotationY * currentWorldRotation.z - rotationZ * currentWorldRotation.y,
                rotationW * currentWorldRotation.y - rotationX * currentWorldRotation.z + rotationY * currentWorldRotation.w + rotationZ * currentWorldRotation.x,
                rotationW * currentWorldRotation.z + rotationX * currentWorldRotation.y - rotationY * currentWorldRotation.x + rotationZ * currentWorldRotation.w,
                rotationW * currentWorldRotation.w - rotationX * currentWorldRotation.x - rotationY * currentWorldRotation.y - rotationZ * currentWorldRotation.z);
        }
        /// <summary>
        /// Only horizontal distance counts. A chest 10 m away across and 3 m up gives 10 + 6 = 16,
        /// which beats a baseline of 12; a negative baseline is treated as 0.
        /// </summary>
        public static float CalculateRequiredMovementRadius(Vector3 playerHome, Vector3 chestPosition, float baselineRadius)
        {
            Vector3 delta = Vector3.ProjectOnPlane(chestPosition - playerHome, Vector3.up);
            return Math.Max(Math.Max(0F, baselineRadius), delta.magnitude + ClaimDistance);
        }
        public static bool TryChooseSceneChest(IReadOnlyList<MuckPackLobbySceneChestCandidate> candidates, out MuckPackLobbySceneChestCandidate selected)
        {
            selected = default(MuckPackLobbySceneChestCandidate); bool found = false; int best = int.MinValue;
            if (candidates == null) return false;
            foreach (var candidate in candidates)
            {
                int score = ScoreSceneChestCandidate(candidate);
                // Rejects candidates below the minimum score, those without both renderer and
                // collider, and those not separated from player homes. Any preferred blue chest
                // that passes scores at least 23, above every non-preferred candidate.
                if (score < MinimumSceneChestScore || !candidate.HasRenderer || !candidate.HasCollider || !candidate.IsSeparatedFromPlayerHomes) continue;
                // Equal scores go to the ordinally smallest path, so the choice does not depend on
                // the order of the list.
                if (!found || score > best || (score == best && string.CompareOrdinal(candidate.HierarchyPath, selected.HierarchyPath) < 0))
                { selected = candidate; best = score; found = true; }
            }
            return found;
        }
        public static bool ShouldProcessLocalChestInput(bool bound, bool available, bool claimsOpen, bool textFocused, float distance, bool interactPressed)
        { return bound && available && claimsOpen && !textFocused && !float.IsNaN(distance) && !float.IsInfinity(distance) && distance >= 0 && distance <= ClaimDistance && interactPressed; }
        public static bool ValidateClaim(bool senderIsLobbyMember, bool lobbyActive, bool chestAvailable, float senderDistance,
            long requestedNonce, long currentNonce, long previousSequence, long requestSequence)
        { return senderIsLobbyMember && lobbyActive && chestAvailable && senderDistance <= ClaimDistance && requestedNonce == currentNonce && requestSequence > previousSequence; }
        public static bool CanInteract(bool lobbyClaimsOpen, bool chestAvailable)
        {
            return lobbyClaimsOpen && chestAvailable;
        }
        /// <summary>
        /// Only an Available chest with a nonzero winner and a non-blank power-up name can be
        /// claimed. The result keeps the nonce and position, trims the name and records the request
        /// sequence.
        /// </summary>
        public static bool TryClaim(MuckPackLobbyChestSnapshot current, ulong winnerSteamId, long requestSequence, string powerupName, out MuckPackLobbyChestSnapshot claimed)
        {
            claimed = null;
            if (current == null || current.State != MuckPackLobbyChestState.Available || winnerSteamId == 0UL || string.IsNullOrWhiteSpace(powerupName)) return false;
            claimed = new MuckPackLobbyChestSnapshot(current.SessionNonce, MuckPackLobbyChestState.Consumed, winnerSteamId, powerupName.Trim(), requestSequence, current.Position);
            return true;
        }
        /// <summary>
        /// A grant applies only when its nonce is newer than the last applied one and names the
        /// local player. With last 5, grant 6 applies, while 5 or 4 does not.
        /// </summary>
        public static bool ShouldApplyReward(long grantNonce, long lastAppliedNonce, ulong localSteamId, ulong winnerSteamId)
        {
            return grantNonce > lastAppliedNonce && localSteamId != 0UL && localSteamId == winnerSteamId;
        }

        /// <summary>
        /// True only for the nonce already applied, so with last 5 a repeat of grant 5 is
        /// recognized while ShouldApplyReward refuses it. A nonce of 0 never counts.
        /// </summary>
        public static bool IsAppliedRewardRetry(
            long grantNonce,
            long lastAppliedNonce,
            ulong localSteamId,
            ulong winnerSteamId)
        {
            return grantNonce > 0 &&
                grantNonce == lastAppliedNonce &&
                localSteamId != 0UL &&
                localSteamId == winnerSteamId;
        }
    }
    /// <summary>
    /// Created through TryCreate; floats the power-up icon above the chest with a burst of
    /// particles, then removes itself.
    /// </summary>
    internal sealed class MuckPackLobbyChestRewardReveal : MonoBehaviour
    {
        private const float IconWorldSize = 1.25F;
        private const float ParticleDurationSeconds = 2.25F;
        private SpriteRenderer iconRenderer;
        private Transform iconTransform;
        private ParticleSystem particles;
        private Material particleMaterial;
        private Texture2D particleTexture;
        private Vector3 origin;
        /// <summary>
        /// Unscaled time, so the reveal keeps running when the time scale changes.
        /// </summary>
        private float startTime;

        public static GameObject TryCreate(GameObject chest, string powerupName)
        {
            int powerupId;
            Powerup powerup;
            // Any missing manager, lookup table, power-up entry or sprite leaves nothing to show,
            // so the method logs and returns null.
            if (chest == null || ItemManager.Instance == null
                || ItemManager.Instance.stringToPowerupId == null
                || ItemManager.Instance.allPowerups == null
                || !ItemManager.Instance.stringToPowerupId.TryGetValue(powerupName, out powerupId)
                || !ItemManager.Instance.allPowerups.TryGetValue(
                    powerupId,
                    out powerup)
                || powerup == null
                || powerup.sprite == null)
            {
                UnityEngine.Debug.LogWarning(
                    "[Kitty's Muck] Skipped lobby chest reward reveal because power-up art was unavailable for "
                    + (powerupName ?? "<null>") + ".");
                return null;
            }
            // The root has no parent, so the reveal stays in world space where it was placed and
            // is not moved along with the chest.
            GameObject root = new GameObject("DalteTra_LobbyChestRewardReveal");
            var instance = root.AddComponent<MuckPackLobbyChestRewardReveal>();
            instance.Initialize(chest, powerup);
            return root;
        }

        private void Initialize(GameObject chest, Powerup powerup)
        {
            origin = FindRevealOrigin(chest);
            transform.position = origin;
            // The start time has to be set here, because Update measures elapsed time from it.
            startTime = Time.unscaledTime;
            GameObject icon = new GameObject("PowerupIcon");
            iconTransform = icon.transform;
            iconTransform.SetParent(transform, false);
            iconRenderer = icon.AddComponent<SpriteRenderer>();
            iconRenderer.sprite = powerup.sprite;
            iconRenderer.color = Color.white;
            // A high sorting order keeps the icon drawn over other sprites that share its sorting
            // layer.
            iconRenderer.sortingOrder = 100;
            Vector3 bounds = powerup.sprite.bounds.size;
            float maximumAxis = Mathf.Max(bounds.x, bounds.y);
            // Scales the sprite so its larger side spans 1.25 world units; a 2.5 × 1 sprite gets
            // 0.5, and degenerate bounds keep scale 1.
            float scale = maximumAxis > 0.0001F ? IconWorldSize / maximumAxis : 1F;
            iconTransform.localScale = Vector3.one * scale;
            CreateParticles(powerup.GetOutlineColor());
        }

        private void Update()
        {
            MuckPackLobbyChestRevealFrame frame = MuckPackLobbyChestPolicy.EvaluateRewardReveal(Time.unscaledTime - startTime);
            // EvaluateRewardReveal reports invisible from 4 s on, so the whole reveal, particles
            // included, is destroyed then.
            if (!frame.Visible)
            {
                Destroy(gameObject);
                return;
            }
            if (iconTransform != null)
            {
                iconTransform.localPosition = Vector3.up * frame.VerticalOffset;
                Camera cameraState = Camera.main;
                if (cameraState != null)
                {
                    // Copies the main camera's rotation so the icon always faces the view; without
                    // a main camera it keeps its last rotation.
                    iconTransform.rotation = cameraState.transform.rotation;
                }
            }
            if (iconRenderer != null)
            {
                Color color = iconRenderer.color;
                color.a = frame.Alpha;
                iconRenderer.color = color;
            }
        }

        /// <summary>
        /// Runtime-created materials and textures are not freed with the GameObject, so they are
        /// released here.
        /// </summary>
        private void OnDestroy()
        {
            if (particleMaterial != null)
            {
                Destroy(particleMaterial);
            }
            if (particleTexture != null)
            {
                Destroy(particleTexture);
            }
        }

        private void CreateParticles(Color tierColor)
        {
            GameObject particleRoot = new GameObject("RewardParticles");
            particleRoot.transform.SetParent(transform, false);
            // A cone shape emits along local +Z, and a −90° turn about X points that axis up.
            particleRoot.transform.localRotation = Quaternion.Euler(-90F, 0F, 0F);
            particles = particleRoot.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            // Emission stops at 2.25 s and particles live at most 1.15 s, so the last ones are
            // gone by about 3.4 s, before the root is destroyed at 4 s.
            main.duration = ParticleDurationSeconds;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.7F, 1.15F);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8F, 1.5F);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07F, 0.14F);
            main.startColor = new ParticleSystem.MinMaxGradient(tierColor);
            main.maxParticles = 64;
            // World space keeps already emitted particles where they spawned.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.enabled = true;
            // At 20 per second over 2.25 s about 45 particles are emitted, under the cap of 64.
            emission.rateOverTime = 20F;
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 22F;
            shape.radius = 0.18F;
            ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            // Color stays fixed while alpha fades in over the first 15% of each particle's
            // lifetime and out after 65%.
            gradient.SetKeys(
                new[] { new GradientColorKey(tierColor, 0F), new GradientColorKey(tierColor, 1F) },
                new[]
                {
                    new GradientAlphaKey(0F, 0F),
                    new GradientAlphaKey(1F, 0.15F),
                    new GradientAlphaKey(1F, 0.65F),
                    new GradientAlphaKey(0F, 1F)
                });
            fade.color = new ParticleSystem.MinMaxGradient(gradient);
            ParticleSystemRenderer renderer = particleRoot.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // Tries each shader in turn; if none is found, the renderer keeps its default material
            // and no texture is created.
            Shader shader = Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? Shader.Find("Sprites/Default");
            if (shader != null)
            {
                particleMaterial = new Material(shader) { name = "DalteTra_LobbyChestRewardParticleMaterial" };
                particleTexture = CreateParticleTexture();
                particleMaterial.mainTexture = particleTexture;
                renderer.material = particleMaterial;
            }
            particles.Play();
        }

        private static Vector3 FindRevealOrigin(GameObject chest)
        {
            // Inactive children are included, so hidden parts still widen the bounds.
            Renderer[] renderers = chest.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                // Without renderers there are no bounds, so the reveal starts one unit above the
                // chest's pivot.
                return chest.transform.position + Vector3.up;
            }
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
            // Centered over the combined bounds, 0.12 units above their top.
            return new Vector3(bounds.center.x, bounds.max.y + 0.12F, bounds.center.z);
        }

        /// <summary>
        /// Makes a soft white dot whose alpha falls off radially.
        /// </summary>
        private static Texture2D CreateParticleTexture()
        {
            Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            {
                name = "DalteTra_LobbyChestRewardParticle",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            Color[] pixels = new Color[16 * 16];
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    // Pixel centers map to −1..1; pixel 7 gives (7.5 / 16) × 2 − 1 = −0.0625.
                    float dx = ((x + 0.5F) / 16F) * 2F - 1F;
                    float dy = ((y + 0.5F) / 16F) * 2F - 1F;
                    // For a central pixel r ≈ 0.088, so alpha is (1 − 0.088)² ≈ 0.83, while
                    // corners lie beyond radius 1 and clamp to 0.
                    float alpha = Mathf.Clamp01(1F - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[(y * 16) + x] = new Color(1F, 1F, 1F, alpha * alpha);
                }
            }
            texture.SetPixels(pixels);
            // Uploads the pixels without mipmaps and drops the CPU-side copy, so the texture can
            // no longer be read or written from script.
            texture.Apply(false, true);
            return texture;
        }
    }
}
