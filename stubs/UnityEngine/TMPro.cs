// Stand-in for TextMeshPro: text graphics with a fixed-metric layout, the input field, font assets and settings.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        string m_text = string.Empty;
        float m_fontSize = 36f;

        public virtual string text { get => m_text; set { if (m_text == value) return; m_text = value; SetVerticesDirty(); } }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; SetVerticesDirty(); } }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;

        // There are no font metrics here: every character advances half the font size and a line is 1.2 font sizes high.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float advance = m_fontSize * .5f, lineHeight = m_fontSize * 1.2f, widest = 0f;
            int lines = 0;
            foreach (string paragraph in Visible(text ?? string.Empty).Split('\n'))
                foreach (string line in Wrap(paragraph, enableWordWrapping && width > 0f ? Math.Max(1, (int)(width / advance)) : int.MaxValue))
                {
                    lines++;
                    widest = Math.Max(widest, line.Length * advance);
                }
            return new Vector2(widest, lines * lineHeight);
        }

        string Visible(string s)
        {
            if (!richText) return s;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // Everything from a '<' to the next '>' is dropped as a tag, even text that is no
                // tag TextMeshPro recognises; TextMeshPro shows unrecognised tags as plain text.
                int close = s[i] == '<' ? s.IndexOf('>', i) : -1;
                if (close > i) i = close; else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        static IEnumerable<string> Wrap(string paragraph, int columns)
        {
            string line = string.Empty;
            foreach (string word in paragraph.Split(' '))
            {
                string joined = line.Length == 0 ? word : line + " " + word;
                if (joined.Length > columns && line.Length > 0) { yield return line; joined = word; }
                for (; joined.Length > columns; joined = joined.Substring(columns)) yield return joined.Substring(0, columns);
                line = joined;
            }
            yield return line;
        }

        // Glyph quads go to the canvas renderer directly in TextMeshPro, so the graphic's own mesh stays empty.
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        string m_Text = string.Empty;

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public string text
        {
            get => m_Text;
            set
            {
                value = value ?? string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                if (textComponent) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }

        // What a person typing does: '\b' deletes the last character; nothing happens unless the field is active and interactable.
        public void Type(string keys)
        {
            if (!IsActive() || !IsInteractable()) return;
            string t = m_Text;
            foreach (char c in keys) t = c == '\b' ? t.Substring(0, Math.Max(0, t.Length - 1)) : t + c;
            text = t;
        }
    }

    public class TMP_FontAsset : ScriptableObject { }

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset defaultFont;
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                // On first use this makes an empty font asset with no glyphs; TextMeshPro reads
                // the default font from its settings asset instead.
                if (!defaultFont) { defaultFont = ScriptableObject.CreateInstance<TMP_FontAsset>(); defaultFont.name = "LiberationSans SDF"; }
                return defaultFont;
            }
        }
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
}
