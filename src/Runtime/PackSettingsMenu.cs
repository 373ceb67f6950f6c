/*
 * Adds a "Get Unstuck" button to the game's settings screen by cloning the back button after
 * Settings.Start. The clone loses its runtime listeners and is wired to lift the local player 4.5
 * units and give an upward velocity of at least 7.5.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckExpansionPack
{
	[HarmonyPatch]
	internal static class MuckPackSettingsMenuPatches
	{
		private const string ButtonName = "MuckExpansionPack_GetUnstuckButton";

		[HarmonyPatch(typeof(Settings), "Start")]
		[HarmonyPostfix]
		private static void SettingsStartPostfix(Settings __instance)
		{
			if (__instance == null || __instance.backBtn == null)
			{
				return;
			}
			Transform parent = __instance.backBtn.transform.parent;
			// The fixed object name lets repeated Start calls find the existing clone and skip
			// making another.
			if (parent == null || parent.Find(ButtonName) != null)
			{
				return;
			}
			GameObject buttonObject = Object.Instantiate<GameObject>(__instance.backBtn.gameObject, parent);
			buttonObject.name = ButtonName;
			Button button = buttonObject.GetComponent<Button>();
			if (button == null)
			{
				// A clone without a Button cannot be wired, so it is removed instead of left as a
				// dead copy.
				Object.Destroy(buttonObject);
				return;
			}
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(BouncePlayerUp);
			RectTransform buttonRect = buttonObject.GetComponent<RectTransform>();
			RectTransform backRect = __instance.backBtn.GetComponent<RectTransform>();
			if (buttonRect != null && backRect != null)
			{
				buttonRect.anchorMin = backRect.anchorMin;
				buttonRect.anchorMax = backRect.anchorMax;
				buttonRect.pivot = backRect.pivot;
				buttonRect.sizeDelta = backRect.sizeDelta;
				// Same anchors, pivot and size as the back button, placed 58 units below it.
				buttonRect.anchoredPosition = backRect.anchoredPosition + new Vector2(0f, -58f);
			}
			SetButtonText(buttonObject, "Get Unstuck");
		}

		private static void BouncePlayerUp()
		{
			if (PlayerMovement.Instance == null)
			{
				return;
			}
			PlayerMovement.Instance.transform.position += Vector3.up * 4.5f;
			Rigidbody rb = PlayerMovement.Instance.GetRb();
			if (rb != null)
			{
				Vector3 velocity = rb.velocity;
				// Keeps any faster upward speed: falling at -3 becomes 7.5, rising at 10 stays 10.
				rb.velocity = new Vector3(velocity.x, Mathf.Max(velocity.y, 7.5f), velocity.z);
				rb.isKinematic = false;
			}
			if (StatusMessage.Instance != null)
			{
				StatusMessage.Instance.DisplayMessage("Bounced up.");
			}
		}

		private static void SetButtonText(GameObject buttonObject, string text)
		{
			// TextMeshPro text is tried first, then legacy UI Text; inactive children are
			// included.
			TextMeshProUGUI tmpText = buttonObject.GetComponentInChildren<TextMeshProUGUI>(true);
			if (tmpText != null)
			{
				tmpText.text = text;
				return;
			}
			Text legacyText = buttonObject.GetComponentInChildren<Text>(true);
			if (legacyText != null)
			{
				legacyText.text = text;
			}
		}
	}
}
