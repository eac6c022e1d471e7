// Stand-in for Unity's TextMesh Pro package (com.unity.textmeshpro / uGUI 2.0: TMPro namespace):
// written from this project's callers, not Unity's code. Text, font size, alignment, wrapping,
// font and colour are serialized, so a cloned label keeps what it shows; nothing is laid out or
// drawn.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center, MidlineRight }

    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [SerializeField] private RectTransform m_TextViewport;
        [SerializeField] private TMP_Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private string m_Text = "";
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();

        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }
        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }
        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }

        /// <summary>True while the field is the current EventSystem's selection (only the host selects UI here).</summary>
        public bool isFocused => IsSelectedForInput();
    }
}
