// Stand-in for UnityEngine.UI's RawImage (Unity does not run here): keeps its texture and UV rect.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get { return m_Texture; }
            set { m_Texture = value; }
        }

        public Rect uvRect
        {
            get { return m_UVRect; }
            set { m_UVRect = value; }
        }

        /// <summary>
        /// With no texture set, Unity first tries the material's mainTexture; here it goes straight
        /// to white.
        /// </summary>
        public override Texture mainTexture => m_Texture != null ? m_Texture : Texture2D.whiteTexture;

        public override void SetNativeSize()
        {
            RectTransform rt = rectTransform;
            if (m_Texture == null || rt == null)
            {
                return;
            }
            rt.anchorMax = rt.anchorMin;
            rt.sizeDelta = new Vector2(m_Texture.width * m_UVRect.width, m_Texture.height * m_UVRect.height);
        }
    }
}
