// Stand-in for UnityEngine's Canvas (Unity does not run here): keeps its settings; nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public bool pixelPerfect { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int targetDisplay { get; set; }
        public bool overridePixelPerfect { get; set; }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    if (t.GetComponent<Canvas>() != null)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        root = c;
                    }
                }
                return root;
            }
        }

        /// <summary>
        /// This is always the full screen here, whatever the render mode or camera; in Unity a
        /// Screen Space - Camera canvas takes its camera's pixel rect.
        /// </summary>
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

        // Layout and meshes are not computed here, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases()
        {
        }
    }
}
