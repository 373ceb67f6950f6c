/*
 * Builds a bare settings menu around a kinematic player and steps one frame. It then checks that
 * the pack widened the FOV slider and added a Get Unstuck button beside Back that lifts the
 * player.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class SettingsMenuTests
    {
        // The settings menu gains "Get Unstuck" (4.5 m up, no cooldown) and a FOV slider reaching 120.
        [Fact]
        public void SettingsMenuGetsUnstuckButtonAndWiderFov()
        {
            Scene.Clear();
            // StatusMessage gets a text component, where the bounce message is read at the end.
            new GameObject("StatusMessage").AddComponent<StatusMessage>().text = new GameObject("StatusText").AddComponent<TextMeshProUGUI>();
            var player = new GameObject("Player");
            player.AddComponent<Rigidbody>().isKinematic = true;
            player.AddComponent<PlayerMovement>();
            player.transform.position = new Vector3(5f, 1f, 5f);

            var menu = new GameObject("Settings");
            var buttons = new GameObject("Buttons");
            buttons.transform.SetParent(menu.transform);
            var back = new GameObject("Back", typeof(RectTransform), typeof(Button));
            back.transform.SetParent(buttons.transform);
            bool backPressed = false;
            // Pressing Get Unstuck must not fire the Back button's listener.
            back.GetComponent<Button>().onClick.AddListener(() => backPressed = true);
            new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(back.transform);
            back.GetComponentInChildren<TextMeshProUGUI>().text = "Back";
            Settings settings = menu.AddComponent<Settings>();
            settings.backBtn = back;
            settings.fov = new GameObject("Fov").AddComponent<SliderSetting>();
            settings.fov.slider = settings.fov.gameObject.AddComponent<SettingSlider>();
            // The slider starts at 90, so reading 120 after one frame shows the pack raised it.
            settings.fov.slider.maxValue = 90f;
            Scene.Step();

            Assert.Equal(120f, settings.fov.slider.maxValue);
            Transform unstuck = buttons.transform.Find("MuckExpansionPack_GetUnstuckButton");
            Assert.Equal("Get Unstuck", unstuck.GetComponentInChildren<TextMeshProUGUI>().text);
            // Two presses with no wait between them, at 4.5 m each, take y from 1 to 10, which
            // shows there is no cooldown.
            unstuck.GetComponent<Button>().onClick.Invoke();
            unstuck.GetComponent<Button>().onClick.Invoke();
            Assert.False(backPressed);
            Assert.Equal(new Vector3(5f, 10f, 5f), player.transform.position);
            // Each press also sets an upward velocity of 7.5 and turns kinematic off so the
            // rigidbody moves.
            Assert.Equal(7.5f, player.GetComponent<Rigidbody>().velocity.y);
            Assert.False(player.GetComponent<Rigidbody>().isKinematic);
            Assert.Equal("Bounced up.", StatusMessage.Instance.text.text);
        }
    }
}
