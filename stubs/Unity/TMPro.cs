// Stand-in for TMPro (TextMesh Pro, Unity package): text, dropdown and input field components as data. Not the package; see README.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left = 513, Center = 514 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public abstract class TMP_InputValidator : ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        private List<OptionData> m_Options = new List<OptionData>();
        private int m_Value;
        private DropdownEvent m_OnValueChanged = new DropdownEvent();

        public TMP_Text captionText { get; set; }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public int value { get => m_Value; set => Set(value); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        public void RefreshShownValue()
        {
            OptionData data = options.Count > 0 && m_Value >= 0 ? options[Mathf.Clamp(m_Value, 0, options.Count - 1)] : null;
            if (captionText) captionText.text = data?.text ?? "";
        }

        private void Set(int input, bool sendCallback = true)
        {
            if (input == m_Value || options.Count == 0) return;
            m_Value = Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard = 0, Custom = 9 }
        public enum CharacterValidation { None = 0, CustomValidator = 8 }

        protected string m_Text = "";
        private ContentType m_ContentType;

        public TMP_Text textComponent { get; set; }
        public int characterLimit { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public TMP_InputValidator inputValidator { get; set; }
        public bool isFocused => Focused;

        // Standard content takes any character (as TMP's EnforceContentType).
        public ContentType contentType
        {
            get => m_ContentType;
            set { m_ContentType = value; if (value == ContentType.Standard) characterValidation = CharacterValidation.None; }
        }

        // As TMP's SetText: with validation each character goes through the validator, up to characterLimit.
        public string text
        {
            get => m_Text;
            // This setter only stores the text, while TMP's setter also redraws textComponent and
            // raises onValueChanged, which this stub does not have.
            set
            {
                value = (value ?? "").Replace("\0", "");
                if (m_Text == value) return;
                int count = characterLimit > 0 ? Math.Min(characterLimit, value.Length) : value.Length;
                if (characterValidation == CharacterValidation.None || inputValidator == null && characterValidation == CharacterValidation.CustomValidator)
                {
                    m_Text = value.Substring(0, count);
                    return;
                }
                m_Text = "";
                for (int i = 0; i < count; i++)
                {
                    string copy = m_Text;
                    int pos = m_Text.Length;
                    char c = characterValidation == CharacterValidation.CustomValidator ? inputValidator.Validate(ref copy, ref pos, value[i]) : value[i];
                    if (c != '\0') m_Text += c;
                }
            }
        }
    }
}
