// Stand-in for UnityEngine.UI's Mask and RectMask2D (Unity does not run here): settings only, nothing is clipped.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        [SerializeField] private bool m_ShowMaskGraphic = true;

        public bool showMaskGraphic
        {
            get { return m_ShowMaskGraphic; }
            set { m_ShowMaskGraphic = value; }
        }

        public RectTransform rectTransform => GetComponent<RectTransform>();

        public Graphic graphic => GetComponent<Graphic>();

        public virtual bool MaskEnabled()
        {
            return IsActive() && graphic != null;
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
        public RectTransform rectTransform => GetComponent<RectTransform>();
        /// <summary>
        /// This is the local rect. Unity's canvasRect is expressed in the root canvas's space.
        /// </summary>
        public Rect canvasRect => rectTransform != null ? rectTransform.rect : Rect.zero;
    }
}
