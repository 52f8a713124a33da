// Stand-in for UnityEngine's RectTransformUtility (Unity does not run here): rect maths over the stand-in's RectTransforms; screen space is the root canvas's space.
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        // The bounds of child and the RectTransforms under it, in root's local space.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            if (root == null || child == null)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }

            var corners = new Vector3[4];
            bool any = false;
            Vector3 min = Vector3.zero;
            Vector3 max = Vector3.zero;
            foreach (RectTransform rect in child.GetComponentsInChildren<RectTransform>(true))
            {
                rect.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    Vector3 local = root.InverseTransformPoint(corner);
                    min = any ? Vector3.Min(min, local) : local;
                    max = any ? Vector3.Max(max, local) : local;
                    any = true;
                }
            }

            return any ? new Bounds((min + max) * 0.5f, max - min) : new Bounds(Vector3.zero, Vector3.zero);
        }

        // The screen's bottom-left corner is the root canvas's bottom-left corner; the camera is not used.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null)
            {
                return false;
            }

            Transform top = rect;
            while (top.parent is RectTransform parent)
            {
                top = parent;
            }

            var canvas = (RectTransform)top;
            Rect area = canvas.rect;
            Vector3 world = canvas.TransformPoint(new Vector3(screenPoint.x + area.xMin, screenPoint.y + area.yMin, 0f));
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }

        // World space is the space of a screen-space root canvas: screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return new Vector2(worldPoint.x, worldPoint.y);
        }
    }
}
