// Stand-in for TextMesh Pro (namespace TMPro): text components and the input field hold their values; fontMaterial hands out a per-text copy; events invoke listeners.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Imitates TextMesh Pro's enums, text component and input field as value holders. Text never
    /// becomes null, the input field cuts its text to characterLimit, and setting text raises
    /// onValueChanged on a change while SetTextWithoutNotify raises nothing.
    /// </summary>
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_FontAsset : ScriptableObject { }

    public static class ShaderUtilities
    {
        public static int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string value = string.Empty;

        public virtual string text { get => value; set => this.value = value ?? string.Empty; }
        public TMP_FontAsset font { get; set; }
        private Material sharedMaterial, instanceMaterial;

        // A text draws with its font's material until another is assigned; here each text gets a plain one.
        public virtual Material fontSharedMaterial { get => sharedMaterial ?? (sharedMaterial = new Material((Material)null)); set => sharedMaterial = value; }

        // Reading fontMaterial hands out the text's own copy of its material, and copies again once another material is assigned.
        public virtual Material fontMaterial
        {
            get
            {
                if (instanceMaterial != fontSharedMaterial) sharedMaterial = instanceMaterial = new Material(fontSharedMaterial);
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float outlineWidth { get; set; }

        /// <summary>
        /// This stub estimates size from the character count, half of fontSize per character plus
        /// spacing. TextMesh Pro measures the glyphs of the font asset instead.
        /// </summary>
        public Vector2 GetPreferredValues(string text)
        {
            // Rich-text tags take no room, as in TextMesh Pro.
            string[] lines = System.Text.RegularExpressions.Regex.Replace(text ?? string.Empty, "<[^<>]*>", string.Empty).Split('\n');
            float w = 0f;
            foreach (string l in lines) w = Math.Max(w, l.Length * (fontSize * 0.5f + characterSpacing * 0.01f * fontSize));
            return new Vector2(w + margin.x + margin.z, lines.Length * fontSize * 1.2f + margin.y + margin.w);
        }

        /// <summary>
        /// The body is empty in this stub, where TextMesh Pro recomputes the mesh padding from the
        /// material.
        /// </summary>
        public void UpdateMeshPadding() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        private string value = string.Empty;
        private bool focused;

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public TMP_Text textComponent { get; set; }
        public int characterLimit { get; set; }
        public int caretPosition { get; set; }
        public bool isFocused => focused;

        public string text
        {
            get => value;
            set
            {
                string before = this.value;
                SetTextWithoutNotify(value);
                if (before != this.value) onValueChanged.Invoke(this.value);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            value = input ?? string.Empty;
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (textComponent != null) textComponent.text = value;
            if (caretPosition > value.Length) caretPosition = value.Length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable()
        {
            base.OnEnable();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnDisable()
        {
            focused = false;
            base.OnDisable();
        }

        /// <summary>
        /// This stub focuses the field and raises onSelect at once. TextMesh Pro waits for its next
        /// update before it activates the field.
        /// </summary>
        public void ActivateInputField()
        {
            if (!isActiveAndEnabled) return;
            focused = true;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
            onSelect.Invoke(value);
        }

        public void DeactivateInputField()
        {
            if (!focused) return;
            focused = false;
            onEndEdit.Invoke(value);
            onDeselect.Invoke(value);
        }

        public override void Select()
        {
            base.Select();
            ActivateInputField();
        }
    }
}
