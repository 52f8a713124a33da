// Stand-in for TextMeshPro's TMP_Text (Unity does not run here): keeps the text and its settings; sizes are estimates
// (width = longest line x fontSize x 0.5, height = lines x fontSize x 1.2, plus margins).
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        private Material m_SharedMaterial;

        public virtual string text
        {
            get { return m_text; }
            set
            {
                if (m_text == value)
                {
                    return;
                }
                m_text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            set { m_fontAsset = value; }
        }

        public virtual Material fontSharedMaterial
        {
            get { return m_SharedMaterial != null ? m_SharedMaterial : m_fontAsset != null ? m_fontAsset.material : null; }
            set { m_SharedMaterial = value; }
        }

        public virtual Material fontMaterial
        {
            get { return fontSharedMaterial; }
            set { m_SharedMaterial = value; }
        }

        public float fontSize
        {
            get { return m_fontSize; }
            // Unlike TMP, changing the size marks neither vertices nor layout dirty, so nothing is
            // rebuilt.
            set { m_fontSize = value; }
        }

        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        /// <summary>
        /// fontSizeMin, fontSizeMax and this flag are only stored: the size estimates always use
        /// fontSize, where TMP fits the text between the two limits.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        /// <summary>
        /// These visibility limits are only stored and never cut the text or its estimated size,
        /// unlike TMP.
        /// </summary>
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleWords { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public int pageToDisplay { get; set; } = 1;
        public bool isRightToLeftText { get; set; }
        public bool enableKerning { get; set; } = true;
        public bool extraPadding { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;
        public bool autoSizeTextContainer { get; set; }
        public bool havePropertiesChanged { get; set; }
        /// <summary>
        /// Always false here; TMP reports true when the laid-out text does not fit its rect.
        /// </summary>
        public bool isTextOverflowing => false;

        public TextAlignmentOptions alignment
        {
            get { return m_textAlignment; }
            set { m_textAlignment = value; }
        }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get { return (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF); }
            set { m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF00) | (int)value); }
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get { return (VerticalAlignmentOptions)((int)m_textAlignment & 0xFF00); }
            set { m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF) | (int)value); }
        }

        public TextWrappingModes textWrappingMode
        {
            get { return m_TextWrappingMode; }
            set { m_TextWrappingMode = value; }
        }

        public bool enableWordWrapping
        {
            get { return m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace; }
            set { m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        }

        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public override Texture mainTexture => fontSharedMaterial != null ? fontSharedMaterial.mainTexture : null;

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        public void SetText(string sourceText, bool syncTextInputBox)
        {
            text = sourceText;
        }

        public void SetText(StringBuilder sourceText)
        {
            text = sourceText?.ToString();
        }

        public void SetText(string sourceText, float arg0) { text = Format(sourceText, arg0); }
        public void SetText(string sourceText, float arg0, float arg1) { text = Format(sourceText, arg0, arg1); }
        public void SetText(string sourceText, float arg0, float arg1, float arg2) { text = Format(sourceText, arg0, arg1, arg2); }
        public void SetText(string sourceText, float arg0, float arg1, float arg2, float arg3) { text = Format(sourceText, arg0, arg1, arg2, arg3); }
        public void SetText(string sourceText, float arg0, float arg1, float arg2, float arg3, float arg4) { text = Format(sourceText, arg0, arg1, arg2, arg3, arg4); }
        public void SetText(string sourceText, float arg0, float arg1, float arg2, float arg3, float arg4, float arg5) { text = Format(sourceText, arg0, arg1, arg2, arg3, arg4, arg5); }
        public void SetText(string sourceText, float arg0, float arg1, float arg2, float arg3, float arg4, float arg5, float arg6) { text = Format(sourceText, arg0, arg1, arg2, arg3, arg4, arg5, arg6); }
        public void SetText(string sourceText, float arg0, float arg1, float arg2, float arg3, float arg4, float arg5, float arg6, float arg7) { text = Format(sourceText, arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7); }

        // TMP's placeholders: {N} plain, {N:D} with D decimals, or {N:pattern} such as 00.0.
        private static string Format(string source, params float[] args)
        {
            if (source == null)
            {
                return null;
            }
            var sb = new StringBuilder(source.Length + 8);
            for (int i = 0; i < source.Length; i++)
            {
                int close = source[i] == '{' ? source.IndexOf('}', i) : -1;
                if (close < 0)
                {
                    sb.Append(source[i]);
                    continue;
                }
                string inner = source.Substring(i + 1, close - i - 1);
                int colon = inner.IndexOf(':');
                string indexPart = colon < 0 ? inner : inner.Substring(0, colon);
                if (!int.TryParse(indexPart, NumberStyles.None, CultureInfo.InvariantCulture, out int index) || index >= args.Length)
                {
                    sb.Append(source[i]);
                    continue;
                }
                string spec = colon < 0 ? string.Empty : inner.Substring(colon + 1);
                float v = args[index];
                if (spec.Length == 0)
                {
                    sb.Append(v.ToString(CultureInfo.InvariantCulture));
                }
                else if (int.TryParse(spec, NumberStyles.None, CultureInfo.InvariantCulture, out int decimals))
                {
                    sb.Append(v.ToString("F" + decimals, CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(v.ToString(spec, CultureInfo.InvariantCulture));
                }
                i = close;
            }
            return sb.ToString();
        }

        public string GetParsedText()
        {
            return TextEstimate.Visible(m_text, richText);
        }

        private float WrapWidth(float width)
        {
            return enableWordWrapping && width > 0f ? Mathf.Max(1f, width - margin.x - margin.z) : 0f;
        }

        private Vector2 Estimate(string value, float wrapWidth)
        {
            Vector2 size = TextEstimate.Size(value, richText, m_fontSize, wrapWidth, lineSpacing / 100f);
            if (size == Vector2.zero)
            {
                return size;
            }
            return new Vector2(size.x + margin.x + margin.z, size.y + margin.y + margin.w);
        }

        private float RectWidth => rectTransform != null ? rectTransform.rect.width : 0f;

        public float preferredWidth => Estimate(m_text, 0f).x;

        public float preferredHeight => Estimate(m_text, WrapWidth(RectWidth)).y;

        public float renderedWidth => GetRenderedValues().x;

        public float renderedHeight => GetRenderedValues().y;

        public Vector2 GetPreferredValues()
        {
            return new Vector2(preferredWidth, preferredHeight);
        }

        public Vector2 GetPreferredValues(string text)
        {
            return new Vector2(Estimate(text, 0f).x, Estimate(text, WrapWidth(RectWidth)).y);
        }

        public Vector2 GetPreferredValues(float width, float height)
        {
            return GetPreferredValues(m_text, width, height);
        }

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float wrap = WrapWidth(width);
            return new Vector2(Mathf.Min(Estimate(text, 0f).x, width > 0f ? width : float.MaxValue), Estimate(text, wrap).y);
        }

        public Vector2 GetRenderedValues()
        {
            return GetRenderedValues(true);
        }

        /// <summary>
        /// The argument is ignored, so the result is the same estimate whichever value is passed.
        /// </summary>
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters)
        {
            float width = RectWidth;
            Vector2 size = Estimate(m_text, WrapWidth(width));
            return new Vector2(width > 0f ? Mathf.Min(size.x, width) : size.x, size.y);
        }

        /// <summary>
        /// Does nothing; TMP regenerates the mesh and its text info right away.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }

        public virtual void UpdateMeshPadding()
        {
        }
    }
}
