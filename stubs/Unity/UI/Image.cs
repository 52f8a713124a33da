// Stand-in for UnityEngine.UI's Image (Unity does not run here): keeps sprite and fill settings.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1,
            Radial90 = 2,
            Radial180 = 3,
            Radial360 = 4
        }

        public enum OriginHorizontal
        {
            Left = 0,
            Right = 1
        }

        public enum OriginVertical
        {
            Bottom = 0,
            Top = 1
        }

        public enum Origin360
        {
            Bottom = 0,
            Right = 1,
            Top = 2,
            Left = 3
        }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private bool m_FillCenter = true;
        [SerializeField] private FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField, Range(0, 1)] private float m_FillAmount = 1f;
        [SerializeField] private bool m_FillClockwise = true;
        [SerializeField] private int m_FillOrigin;
        [SerializeField] private bool m_UseSpriteMesh;
        [SerializeField] private float m_PixelsPerUnitMultiplier = 1f;
        private Sprite m_OverrideSprite;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set
            {
                if (m_Sprite != value)
                {
                    m_Sprite = value;
                    SetAllDirty();
                }
            }
        }

        public Sprite overrideSprite
        {
            get { return m_OverrideSprite != null ? m_OverrideSprite : sprite; }
            set { m_OverrideSprite = value; }
        }

        public Type type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public bool preserveAspect
        {
            get { return m_PreserveAspect; }
            set { m_PreserveAspect = value; }
        }

        public bool fillCenter
        {
            get { return m_FillCenter; }
            set { m_FillCenter = value; }
        }

        public FillMethod fillMethod
        {
            get { return m_FillMethod; }
            set
            {
                if (m_FillMethod != value)
                {
                    m_FillMethod = value;
                    m_FillOrigin = 0;
                }
            }
        }

        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = Mathf.Clamp01(value); }
        }

        public bool fillClockwise
        {
            get { return m_FillClockwise; }
            set { m_FillClockwise = value; }
        }

        public int fillOrigin
        {
            get { return m_FillOrigin; }
            set { m_FillOrigin = value; }
        }

        public bool useSpriteMesh
        {
            get { return m_UseSpriteMesh; }
            set { m_UseSpriteMesh = value; }
        }

        public float pixelsPerUnitMultiplier
        {
            get { return m_PixelsPerUnitMultiplier; }
            set { m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }
        }

        /// <summary>
        /// This is only stored here and no hit test reads it; Unity rejects hits on sprite pixels
        /// whose alpha is below it.
        /// </summary>
        public float alphaHitTestMinimumThreshold { get; set; }

        public bool hasBorder => overrideSprite != null && overrideSprite.border.sqrMagnitude > 0f;

        public float pixelsPerUnit
        {
            get
            {
                float spritePpu = overrideSprite != null ? overrideSprite.pixelsPerUnit : 100f;
                Canvas c = canvas;
                float referencePpu = c != null ? c.referencePixelsPerUnit : 100f;
                return spritePpu / referencePpu;
            }
        }

        public override Texture mainTexture
        {
            get
            {
                if (overrideSprite != null)
                {
                    return overrideSprite.texture;
                }
                return material != null && material.mainTexture != null ? material.mainTexture : Texture2D.whiteTexture;
            }
        }

        /// <summary>
        /// The full sprite size is used for every type here; Unity's Sliced and Tiled images report
        /// only the sprite's border size.
        /// </summary>
        public float preferredWidth => overrideSprite != null ? overrideSprite.rect.size.x / pixelsPerUnit : 0f;
        public float preferredHeight => overrideSprite != null ? overrideSprite.rect.size.y / pixelsPerUnit : 0f;

        // Sizes the rect to the sprite's pixel size (anchors collapsed to one point, as Unity does).
        public override void SetNativeSize()
        {
            Sprite s = overrideSprite;
            RectTransform rt = rectTransform;
            if (s == null || rt == null)
            {
                return;
            }
            rt.anchorMax = rt.anchorMin;
            rt.sizeDelta = new Vector2(s.rect.width / pixelsPerUnit, s.rect.height / pixelsPerUnit);
            SetAllDirty();
        }
    }
}
