/*
 * Plays a short block, parry or guard-break reaction on a remotely held shield. Play records the
 * kind and start time, builds a translucent copy of the shield mesh and an audio source on first
 * use, shows that rim and plays a one-shot sound. Update then moves the shield with a recoil and
 * fades the rim colour each frame until the duration ends, and restores the pose. Configure must
 * supply the shield renderer before Play for the rim to be built. Timing, colours, offsets and
 * volumes come mostly from MuckPackShieldFeedbackPolicy.
 */
using UnityEngine;

namespace MuckExpansionPack
{
	internal sealed class MuckPackRemoteShieldFeedbackController : MonoBehaviour
	{
		private MeshRenderer shieldRenderer;
		private GameObject rimObject;
		private Material rimMaterial;
		private AudioSource audioSource;
		private AudioClip blockClip;
		private AudioClip parryClip;
		private AudioClip weakBlockClip;
		private MuckPackShieldImpactKind activeKind;
		/// <summary>
		/// Measured against Time.unscaledTime, so the effect keeps its pace when the game's time
		/// scale is slowed or zero.
		/// </summary>
		private float startedAt;
		private float duration;

		public void Configure(MeshRenderer renderer)
		{
			shieldRenderer = renderer;
		}

		public void Play(MuckPackShieldImpactKind kind)
		{
			if (!MuckPackShieldFeedbackPolicy.ShouldSynchronizeImpact(kind))
			{
				return;
			}
			activeKind = kind;
			// A new hit overwrites the running kind and timer instead of queueing behind it.
			startedAt = Time.unscaledTime;
			duration = MuckPackShieldFeedbackPolicy.GetDuration(kind);
			EnsureRim();
			EnsureAudio();
			if (rimObject != null)
			{
				rimObject.SetActive(true);
			}
			if (audioSource != null && MuckPackShieldFeedbackPolicy.ShouldPlaySound(kind))
			{
				// Guard breaks play lower, at 0.82 of normal pitch; every other kind sets pitch
				// back to 1 because the source is reused.
				audioSource.pitch = kind == MuckPackShieldImpactKind.GuardBreak ? 0.82f : 1f;
				audioSource.PlayOneShot(GetClip(kind), MuckPackShieldFeedbackPolicy.GetSoundVolume(kind, true));
			}
		}

		private void Update()
		{
			if (activeKind == MuckPackShieldImpactKind.None || duration <= 0f)
			{
				return;
			}
			float elapsed = Time.unscaledTime - startedAt;
			float progress = Mathf.Clamp01(elapsed / duration);
			float fade = MuckPackShieldFeedbackPolicy.GetFadeAlpha(elapsed, duration);
			if (MuckPackShieldFeedbackPolicy.ShouldShowRecoil(true))
			{
				transform.localPosition = MuckPackShieldFeedbackPolicy.GetRecoilOffset(activeKind, progress);
				transform.localRotation = Quaternion.Euler(MuckPackShieldFeedbackPolicy.GetRecoilRotation(activeKind, progress));
			}
			if (rimMaterial != null && MuckPackShieldFeedbackPolicy.ShouldShowFlash(true))
			{
				Color color = MuckPackShieldFeedbackPolicy.GetFlashColor(activeKind);
				// The flash alpha tops out at 0.28; with fade 0.5 the rim alpha is 0.14 and the
				// emission multiplier is 0.7.
				rimMaterial.color = new Color(color.r, color.g, color.b, 0.28f * fade);
				if (rimMaterial.HasProperty("_EmissionColor"))
				{
					rimMaterial.SetColor("_EmissionColor", color * (1.4f * fade));
				}
			}
			if (elapsed >= duration)
			{
				activeKind = MuckPackShieldImpactKind.None;
				transform.localPosition = Vector3.zero;
				transform.localRotation = Quaternion.identity;
				if (rimObject != null)
				{
					rimObject.SetActive(false);
				}
			}
		}

		private void EnsureRim()
		{
			// Builds the rim only once; without a renderer from Configure nothing is built, and
			// the next Play tries again.
			if (rimObject != null || shieldRenderer == null)
			{
				return;
			}
			rimObject = new GameObject("Remote Shield Rim Flash");
			rimObject.transform.SetParent(transform, false);
			// Scaled 2.5 percent larger so the rim shell sits just outside the shield surface it
			// copies.
			rimObject.transform.localScale = Vector3.one * 1.025f;
			MeshFilter sourceFilter = shieldRenderer.GetComponent<MeshFilter>();
			MeshFilter filter = rimObject.AddComponent<MeshFilter>();
			filter.sharedMesh = sourceFilter != null ? sourceFilter.sharedMesh : null;
			MeshRenderer renderer = rimObject.AddComponent<MeshRenderer>();
			Shader shader = Shader.Find("Standard");
			// If the Standard shader is missing, the rim object keeps no material and rimMaterial
			// stays null, so Update skips the flash.
			if (shader == null)
			{
				return;
			}
			rimMaterial = new Material(shader);
			// These settings switch the Standard shader to alpha-blended transparent rendering
			// without depth writes, drawn in the transparent queue 3000, with emission turned on
			// for the glow.
			rimMaterial.SetFloat("_Mode", 3f);
			rimMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
			rimMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
			rimMaterial.SetInt("_ZWrite", 0);
			rimMaterial.DisableKeyword("_ALPHATEST_ON");
			rimMaterial.EnableKeyword("_ALPHABLEND_ON");
			rimMaterial.EnableKeyword("_EMISSION");
			rimMaterial.renderQueue = 3000;
			renderer.sharedMaterial = rimMaterial;
		}

		private void EnsureAudio()
		{
			if (audioSource != null)
			{
				return;
			}
			audioSource = gameObject.AddComponent<AudioSource>();
			audioSource.playOnAwake = false;
			// Mostly positional sound, fading linearly from full volume at 2 units to silence at
			// 24.
			audioSource.spatialBlend = 0.78f;
			audioSource.minDistance = 2f;
			audioSource.maxDistance = 24f;
			audioSource.rolloffMode = AudioRolloffMode.Linear;
		}

		private AudioClip GetClip(MuckPackShieldImpactKind kind)
		{
			if (kind == MuckPackShieldImpactKind.Parry)
			{
				return parryClip ?? (parryClip = TheOtherMuck.OtherMuckAudio.GetEmbeddedClip("Perfect_Block.wav"));
			}
			if (kind == MuckPackShieldImpactKind.GuardBreak)
			{
				return weakBlockClip ?? (weakBlockClip = MuckPackShieldFeedbackRuntime.CreateImpactClip("Remote Shield Weak Block", 145f, 0.18f, 0.34f));
			}
			return blockClip ?? (blockClip = MuckPackShieldFeedbackRuntime.CreateImpactClip("Remote Shield Block", 520f, 0.11f, 0.22f));
		}

		private void OnDestroy()
		{
			if (rimMaterial != null)
			{
				Destroy(rimMaterial);
			}
			if (blockClip != null)
			{
				Destroy(blockClip);
			}
			if (weakBlockClip != null)
			{
				Destroy(weakBlockClip);
			}
		}
	}
}
