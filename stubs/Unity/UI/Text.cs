// Stand-in for UnityEngine.UI's legacy Text (Unity does not run here): keeps the string and font settings.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = string.Empty;
        private Font m_Font;

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                string next = value ?? string.Empty;
                if (m_Text != next)
                {
                    m_Text = next;
                    SetVerticesDirty();
                    SetLayoutDirty();
                }
            }
        }

        /// <summary>
        /// Setting font only stores it here, while Unity's Text also marks the whole graphic dirty
        /// so it rebuilds with the new font.
        /// </summary>
        public Font font
        {
            get { return m_Font; }
            set { m_Font = value; }
        }

        /// <summary>
        /// These settings only store values here, while in Unity changing them marks vertices and
        /// layout dirty.
        /// </summary>
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool alignByGeometry { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public float lineSpacing { get; set; } = 1f;

        public override Texture mainTexture => m_Font != null && m_Font.material != null ? m_Font.material.mainTexture : Texture2D.whiteTexture;

        public float preferredWidth => TextEstimate.Size(m_Text, supportRichText, fontSize, 0f).x;

        public float preferredHeight
        {
            get
            {
                float wrap = horizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null ? rectTransform.rect.width : 0f;
                return TextEstimate.Size(m_Text, supportRichText, fontSize, wrap, (lineSpacing - 1f) * 1.2f).y;
            }
        }
    }
}
