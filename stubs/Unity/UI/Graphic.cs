// Stand-in for UnityEngine.UI's Graphic (Unity does not run here): keeps colour, material and raycast settings; no mesh is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material s_DefaultUI;

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [SerializeField] private Vector4 m_RaycastPadding;

        public static Material defaultGraphicMaterial => s_DefaultUI ??= new Material(Shader.Find("UI/Default"));

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                if (!m_Color.Equals(value))
                {
                    m_Color = value;
                    SetVerticesDirty();
                }
            }
        }

        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        public Vector4 raycastPadding
        {
            get { return m_RaycastPadding; }
            set { m_RaycastPadding = value; }
        }

        /// <summary>
        /// materialForRendering below returns material unchanged; Unity passes it through each
        /// IMaterialModifier on the object, such as a Mask.
        /// </summary>
        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial; }
            set
            {
                if (m_Material != value)
                {
                    m_Material = value;
                    SetMaterialDirty();
                }
            }
        }

        public virtual Material materialForRendering => material;

        public virtual Texture mainTexture => Texture2D.whiteTexture;

        /// <summary>
        /// This is always -1 here; Unity gives the renderer's draw depth, which is -1 only before
        /// the graphic is drawn.
        /// </summary>
        public int depth => -1;

        public RectTransform rectTransform => GetComponent<RectTransform>();

        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled)
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer r = GetComponent<CanvasRenderer>();
                return r != null ? r : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        /// <summary>
        /// The dirty calls do nothing here; Unity queues the graphic with CanvasUpdateRegistry for
        /// a rebuild.
        /// </summary>
        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetLayoutDirty()
        {
        }

        public virtual void SetVerticesDirty()
        {
        }

        public virtual void SetMaterialDirty()
        {
        }

        public void SetRaycastDirty()
        {
        }

        public virtual void SetNativeSize()
        {
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
        }

        public Rect GetPixelAdjustedRect()
        {
            // The rect is never snapped to pixels here; Unity snaps it when the canvas is pixel
            // perfect.
            return rectTransform != null ? rectTransform.rect : Rect.zero;
        }

        // Builds the geometry that Unity would draw; called only by code that asks for it.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// Only the active state and raycastTarget decide here; Unity skips raycastTarget but asks
        /// each ICanvasRaycastFilter and CanvasGroup up the hierarchy.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            return isActiveAndEnabled && raycastTarget;
        }

        // Unity tweens the CanvasRenderer's tint, not Graphic.color; here the tween ends at once.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            if (!useRGB && !useAlpha)
            {
                return;
            }
            CanvasRenderer r = canvasRenderer;
            Color current = r.GetColor();
            Color next = useRGB ? targetColor : new Color(current.r, current.g, current.b, targetColor.a);
            if (!useAlpha)
            {
                next.a = current.a;
            }
            r.SetColor(next);
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            canvasRenderer.SetAlpha(alpha);
        }

        public override string ToString()
        {
            return gameObject != null ? gameObject.name + " (" + GetType().Name + ")" : base.ToString();
        }
    }

    public enum CanvasUpdate
    {
        Prelayout = 0,
        Layout = 1,
        PostLayout = 2,
        PreRender = 3,
        LatePreRender = 4,
        MaxUpdateValue = 5
    }
}
