// Stand-in for UnityEngine.UI's GraphicRaycaster (Unity does not run here): hits the raycast-target Graphics of its canvas whose screen rect holds the point.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects
        {
            None = 0,
            TwoD = 1,
            ThreeD = 2,
            All = 3
        }

        private readonly Vector3[] m_Corners = new Vector3[4];

        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; } = BlockingObjects.None;

        private Canvas canvas => GetComponent<Canvas>();

        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;

        public override Camera eventCamera
        {
            get
            {
                Canvas c = canvas;
                // A world-space canvas with no worldCamera gives null here; Unity falls back to
                // Camera.main.
                return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
            }
        }

        // Later siblings and children draw on top, so a higher depth means nearer the front.
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas c = canvas;
            if (c == null)
            {
                return;
            }
            Graphic[] graphics = GetComponentsInChildren<Graphic>();
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic g = graphics[i];
                // blockingObjects and ignoreReversedGraphics are not read here; Unity uses them to
                // let physics colliders block hits and to skip back-facing graphics.
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.canvas != c || !BlocksRaycasts(g.transform) || !Contains(g, eventData.position))
                {
                    continue;
                }
                // Hits stay in hierarchy order with zero distance here; Unity sorts a canvas's
                // hits front to back by Graphic.depth before appending them.
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject,
                    module = this,
                    distance = 0f,
                    index = resultAppendList.Count,
                    depth = i,
                    sortingLayer = c.sortingLayerID,
                    sortingOrder = c.sortingOrder,
                    screenPosition = eventData.position
                });
            }
        }

        private static bool BlocksRaycasts(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.blocksRaycasts)
                    {
                        return false;
                    }
                    if (group.ignoreParentGroups)
                    {
                        return true;
                    }
                }
            }
            return true;
        }

        // World corners are mapped to screen pixels through the root canvas, which covers the screen.
        private bool Contains(Graphic g, Vector2 point)
        {
            RectTransform rt = g.rectTransform;
            RectTransform root = canvas.rootCanvas.GetComponent<RectTransform>();
            if (rt == null || root == null)
            {
                return false;
            }
            root.GetWorldCorners(m_Corners);
            Vector2 rootMin = m_Corners[0];
            Vector2 rootSize = (Vector2)m_Corners[2] - rootMin;
            if (rootSize.x <= 0f || rootSize.y <= 0f)
            {
                return false;
            }
            Vector2 toScreen = new Vector2(Screen.width / rootSize.x, Screen.height / rootSize.y);
            rt.GetWorldCorners(m_Corners);
            Vector2 a = Vector2.Scale((Vector2)m_Corners[0] - rootMin, toScreen);
            Vector2 b = Vector2.Scale((Vector2)m_Corners[2] - rootMin, toScreen);
            Vector4 pad = g.raycastPadding;
            float xMin = Mathf.Min(a.x, b.x) + pad.x;
            float yMin = Mathf.Min(a.y, b.y) + pad.y;
            float xMax = Mathf.Max(a.x, b.x) - pad.z;
            float yMax = Mathf.Max(a.y, b.y) - pad.w;
            return point.x >= xMin && point.x <= xMax && point.y >= yMin && point.y <= yMax && g.Raycast(point, eventCamera);
        }
    }
}
