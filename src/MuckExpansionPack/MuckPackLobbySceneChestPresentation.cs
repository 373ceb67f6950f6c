/*
 * Drives the open and close presentation of one lobby scene chest and restores it afterwards. Bind
 * records the chest's original active state, animator enabled flag, lid pose and relevant animator
 * bools. It then picks open and close animator parameters, legacy clips, or a Lid/Lid_end geometry
 * fallback. PlayInitialClosedState and PlayClaimedStateOnce drive whatever was found plus the
 * chest sound, and the claimed path runs at most once per binding and may start a reward reveal.
 * All state is static and tied to one bound chest; Bind calls RestoreAndClear before switching
 * chests.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MuckExpansionPack
{
	internal static class MuckPackLobbySceneChestPresentation
	{
		/// <summary>
		/// Original values of the chosen open and close bool parameters, keyed by name hash,
		/// written back by RestoreAndClear.
		/// </summary>
		private static readonly Dictionary<int, bool> OriginalAnimatorBools = new Dictionary<int, bool>();
		private static GameObject boundChest;
		private static Animator animator;
		private static Animation legacyAnimation;
		private static ChestSfx chestSfx;
		private static AnimatorControllerParameter openParameter;
		private static AnimatorControllerParameter closeParameter;
		private static string openClip;
		private static string closeClip;
		// Fallback when the chest has no open parameter or clip: pose the Lid child
		// (Chest -> Lid -> Lid_end). Rotation only.
		private static Transform fallbackLid;
		private static Transform fallbackLidEnd;
		private static UnityEngine.Quaternion originalLidWorldRotation;
		private static UnityEngine.Vector3 originalLidPosition;
		private static UnityEngine.Vector3 originalLidEndPosition;
		private static bool originalAnimatorEnabled;
		private static bool originalActive;
		/// <summary>
		/// Guards PlayClaimedStateOnce. Only Bind and RestoreAndClear reset it.
		/// </summary>
		private static bool claimedPlayed;
		private static GameObject rewardReveal;

		/// <summary>
		/// Reports what the open step will use, following the same priority as
		/// PlayClaimedStateOnce: animator parameter, then legacy clip, then lid geometry.
		/// </summary>
		public static string BindingDescription
		{
			get
			{
				if (openParameter != null)
				{
					return "Animator parameter " + openParameter.name;
				}
				if (!string.IsNullOrEmpty(openClip))
				{
					return "legacy clip " + openClip;
				}
				if (fallbackLid != null && fallbackLidEnd != null)
				{
					return "geometry-driven lid pose on " + fallbackLid.name + " -> " + fallbackLidEnd.name;
				}
				return "no open presentation found";
			}
		}

		public static void Bind(GameObject sceneChest)
		{
			// Rebinding the same chest keeps the recorded originals. A different chest, or null,
			// first restores and clears the old one.
			if (sceneChest == boundChest)
			{
				return;
			}

			RestoreAndClear();
			if (sceneChest == null)
			{
				return;
			}

			boundChest = sceneChest;
			originalActive = sceneChest.activeSelf;
			// Passing true lets inactive children be found too.
			animator = sceneChest.GetComponentInChildren<Animator>(true);
			originalAnimatorEnabled = animator != null && animator.enabled;
			legacyAnimation = sceneChest.GetComponentInChildren<Animation>(true);
			chestSfx = sceneChest.GetComponentInChildren<ChestSfx>(true);
			fallbackLid = FindFallbackLid(sceneChest.transform);
			if (fallbackLid != null)
			{
				fallbackLidEnd = FindFallbackLidEnd(fallbackLid);
				// World rotation and positions are recorded before any pose change.
				// RestoreAndClear and the open-rotation calculation therefore both start from the
				// closed pose.
				originalLidWorldRotation = fallbackLid.rotation;
				originalLidPosition = fallbackLid.position;
				if (fallbackLidEnd != null)
				{
					originalLidEndPosition = fallbackLidEnd.position;
				}
			}

			// Must run after animator is assigned, because the originals of the chosen bools are
			// recorded inside.
			SelectAnimatorParameters();
			SelectLegacyClips();
			claimedPlayed = false;
		}

		public static void PlayInitialClosedState()
		{
			if (boundChest == null)
			{
				return;
			}

			// With no close presentation, return the lid to its original closed rotation.
			if (CanPlayClose())
			{
				// PlayAnimator with close: true clears a bool open parameter even when no close
				// parameter exists, which is why CanPlayClose counts that case.
				PlayAnimator(close: true);
				PlayLegacy(closeClip);
			}
			else if (fallbackLid != null)
			{
				fallbackLid.rotation = originalLidWorldRotation;
			}
			if (chestSfx != null)
			{
				chestSfx.CloseChest();
			}
		}

		public static void PlayClaimedStateOnce(string powerupName)
		{
			if (boundChest == null || claimedPlayed)
			{
				return;
			}

			// Set before anything plays, so later calls return early until the chest is rebound or
			// cleared.
			claimedPlayed = true;
			PlayAnimator(close: false);
			PlayLegacy(openClip);
			// Geometry fallback (no open parameter or clip): pose the Lid to its open rotation.
			if (openParameter == null && string.IsNullOrEmpty(openClip) && fallbackLid != null && fallbackLidEnd != null)
			{
				// The animator is disabled so it cannot write over the manual lid rotation.
				// RestoreAndClear puts back its original enabled flag.
				if (animator != null && animator.enabled)
				{
					animator.enabled = false;
				}
				fallbackLid.rotation = MuckPackLobbyChestPolicy.GetFallbackLidOpenRotation(
					originalLidWorldRotation,
					originalLidPosition,
					originalLidEndPosition);
			}
			if (chestSfx != null)
			{
				chestSfx.OpenChest();
			}

			// The policy is asked with the Consumed state. A null result from TryCreate is
			// tolerated and simply not logged.
			if (MuckPackLobbyChestPolicy.ShouldStartRewardReveal(
				MuckPackLobbyChestState.Consumed,
				powerupName))
			{
				rewardReveal = MuckPackLobbyChestRewardReveal.TryCreate(boundChest, powerupName);
				if (rewardReveal != null)
				{
					MuckPackRuntime.LogInfo("Started lobby chest reward reveal for " + powerupName + ".");
				}
			}
		}

		public static void RestoreAndClear()
		{
			if (rewardReveal != null)
			{
				UnityEngine.Object.Destroy(rewardReveal);
			}
			// The bools are written back before the animator's enabled flag is restored.
			if (animator != null)
			{
				foreach (KeyValuePair<int, bool> entry in OriginalAnimatorBools)
				{
					animator.SetBool(entry.Key, entry.Value);
				}
			}

			if (boundChest != null)
			{
				boundChest.SetActive(originalActive);
			}
			if (fallbackLid != null)
			{
				fallbackLid.rotation = originalLidWorldRotation;
			}
			if (animator != null)
			{
				animator.enabled = originalAnimatorEnabled;
			}

			OriginalAnimatorBools.Clear();
			boundChest = null;
			animator = null;
			legacyAnimation = null;
			chestSfx = null;
			openParameter = null;
			closeParameter = null;
			openClip = null;
			closeClip = null;
			fallbackLid = null;
			fallbackLidEnd = null;
			// Pose fields go back to defaults so a later chest without a lid does not see old
			// values.
			originalLidWorldRotation = UnityEngine.Quaternion.identity;
			originalLidPosition = UnityEngine.Vector3.zero;
			originalLidEndPosition = UnityEngine.Vector3.zero;
			originalAnimatorEnabled = false;
			claimedPlayed = false;
			rewardReveal = null;
		}

		/// <summary>
		/// Locate the lid used by the fallback pose: Chest -&gt; Lid.
		/// </summary>
		private static Transform FindFallbackLid(Transform root)
		{
			if (root == null)
			{
				return null;
			}
			// Tries the direct Chest/Lid path first, then any descendant, inactive ones included,
			// named Lid in any case. The first match in GetComponentsInChildren order wins.
			Transform lid = root.Find("Chest/Lid");
			if (lid != null)
			{
				return lid;
			}
			foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
			{
				if (candidate != null && string.Equals(candidate.name, "Lid", StringComparison.OrdinalIgnoreCase))
				{
					return candidate;
				}
			}
			return null;
		}

		/// <summary>Find Chest/Lid/Lid_end (parented under Lid) as the open pose reference.</summary>
		private static Transform FindFallbackLidEnd(Transform lid)
		{
			if (lid == null)
			{
				return null;
			}
			// Same search as for the lid: the direct child first, then any descendant named
			// Lid_end in any case.
			Transform lidEnd = lid.Find("Lid_end");
			if (lidEnd != null)
			{
				return lidEnd;
			}
			foreach (Transform candidate in lid.GetComponentsInChildren<Transform>(true))
			{
				if (candidate != null && string.Equals(candidate.name, "Lid_end", StringComparison.OrdinalIgnoreCase))
				{
					return candidate;
				}
			}
			return null;
		}

		private static void SelectAnimatorParameters()
		{
			if (animator == null)
			{
				return;
			}

			foreach (AnimatorControllerParameter parameter in animator.parameters)
			{
				// The policy decides open matching, while close matching is any name containing
				// "close" in any case. The first match of each is kept.
				string lowerName = (parameter.name ?? string.Empty).ToLowerInvariant();
				if (openParameter == null && MuckPackLobbyChestPolicy.IsChestOpenAnimatorParameter(parameter.name))
				{
					openParameter = parameter;
				}
				if (closeParameter == null && lowerName.Contains("close"))
				{
					closeParameter = parameter;
				}
				// CaptureAnimatorBool below skips hashes already stored here, so each original is
				// recorded only once.
				if (parameter.type == AnimatorControllerParameterType.Bool &&
					(parameter == openParameter || parameter == closeParameter))
				{
					OriginalAnimatorBools[parameter.nameHash] = animator.GetBool(parameter.nameHash);
				}
			}

			CaptureAnimatorBool(openParameter);
			CaptureAnimatorBool(closeParameter);
		}

		private static void CaptureAnimatorBool(AnimatorControllerParameter parameter)
		{
			if (animator != null && parameter != null &&
				parameter.type == AnimatorControllerParameterType.Bool &&
				!OriginalAnimatorBools.ContainsKey(parameter.nameHash))
			{
				OriginalAnimatorBools[parameter.nameHash] = animator.GetBool(parameter.nameHash);
			}
		}

		private static void SelectLegacyClips()
		{
			if (legacyAnimation == null)
			{
				return;
			}

			foreach (AnimationState state in legacyAnimation)
			{
				string lowerName = (state.name ?? string.Empty).ToLowerInvariant();
				// Matching is by substring, so a clip whose name contains both "open" and "close"
				// becomes both clips.
				if (openClip == null && lowerName.Contains("open"))
				{
					openClip = state.name;
				}
				if (closeClip == null && lowerName.Contains("close"))
				{
					closeClip = state.name;
				}
			}
		}

		private static bool CanPlayClose()
		{
			// Closing is possible with a close parameter, a bool open parameter that can be set
			// false, or a close clip. A trigger-only open parameter cannot be undone.
			return closeParameter != null ||
				(openParameter != null && openParameter.type == AnimatorControllerParameterType.Bool) ||
				!string.IsNullOrEmpty(closeClip);
		}

		private static void PlayAnimator(bool close)
		{
			if (animator == null)
			{
				return;
			}

			// Fires or sets the requested direction, then sets the opposite parameter false when
			// it is a bool. Triggers are never reset.
			AnimatorControllerParameter playTarget = close ? closeParameter : openParameter;
			if (playTarget != null)
			{
				SetAnimatorParameter(playTarget, true);
			}

			AnimatorControllerParameter resetTarget = close ? openParameter : closeParameter;
			if (resetTarget != null && resetTarget.type == AnimatorControllerParameterType.Bool)
			{
				animator.SetBool(resetTarget.nameHash, false);
			}
			if (close && playTarget == null && openParameter != null && openParameter.type == AnimatorControllerParameterType.Bool)
			{
				animator.SetBool(openParameter.nameHash, false);
			}
		}

		private static void SetAnimatorParameter(AnimatorControllerParameter parameter, bool value)
		{
			// Float and Int parameters match no case and are left unchanged.
			switch (parameter.type)
			{
				case AnimatorControllerParameterType.Bool:
					animator.SetBool(parameter.nameHash, value);
					break;
				case AnimatorControllerParameterType.Trigger:
					animator.SetTrigger(parameter.nameHash);
					break;
			}
		}

		private static void PlayLegacy(string clipName)
		{
			// Null or empty clip names are ignored, so a chest with no matching clip plays nothing
			// here.
			if (legacyAnimation != null && !string.IsNullOrEmpty(clipName))
			{
				legacyAnimation.Play(clipName);
			}
		}
	}
}
