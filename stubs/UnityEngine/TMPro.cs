// Stand-in for TextMesh Pro (TMPro: TMP_Text, TextMeshProUGUI, TMP_InputField, TMP_FontAsset and the
// text enums), written from how the mod calls them. Text is kept, never shaped or drawn. An input field
// is focused between ActivateInputField and DeactivateInputField; ending the edit raises onEndEdit with
// its text. Not TextMesh Pro's code.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { Left, Center, MidlineLeft }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }

        public string text { get; set; } = string.Empty;
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused { get; private set; }

        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(text);
        }

        // A copy starts with no runtime listeners of its own.
        internal override Component CloneComponent()
        {
            var copy = (TMP_InputField)base.CloneComponent();
            copy.onEndEdit = new SubmitEvent();
            return copy;
        }
    }
}
