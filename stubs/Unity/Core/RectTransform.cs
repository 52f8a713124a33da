// Stand-in for UnityEngine's RectTransform (Unity does not run here): anchors, pivot, size and a rect computed from the parent's.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1,
        }

        public enum Edge
        {
            Left = 0,
            Right = 1,
            Top = 2,
            Bottom = 3,
        }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_AnchoredPosition;

        internal RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set => SetLayout(value, m_AnchorMax, m_SizeDelta);
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set => SetLayout(m_AnchorMin, value, m_SizeDelta);
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => SetLayout(m_AnchorMin, m_AnchorMax, value);
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set => m_Pivot = value;
        }

        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set => m_AnchoredPosition = value;
        }

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z);
            set
            {
                m_AnchoredPosition = new Vector2(value.x, value.y);
                m_LocalPosition.z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                SetLayout(m_AnchorMin, m_AnchorMax, m_SizeDelta - offset);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                SetLayout(m_AnchorMin, m_AnchorMax, m_SizeDelta + offset);
            }
        }

        // A root RectTransform, or one under a plain Transform, is a canvas: it covers the screen.
        private bool IsCanvasRoot => !(m_Parent is RectTransform);

        private Vector2 ParentSize => IsCanvasRoot ? new Vector2(Screen.width, Screen.height) : ((RectTransform)m_Parent).rect.size;

        public Rect rect
        {
            get
            {
                // Any RectTransform whose parent is not a RectTransform is sized as the whole
                // screen here, ignoring its anchors and sizeDelta. In Unity, a Canvas drives a
                // root's size, and a root without a Canvas keeps its sizeDelta.
                Vector2 size = IsCanvasRoot ? ParentSize : Vector2.Scale(ParentSize, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        // Where the pivot sits in the parent's space when anchoredPosition is zero.
        private Vector2 AnchorReference()
        {
            Rect parentRect = ((RectTransform)m_Parent).rect;
            Vector2 anchor = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
            return parentRect.min + Vector2.Scale(parentRect.size, anchor);
        }

        internal override Vector3 GetLocalPosition()
        {
            if (m_Parent is null)
            {
                // A screen-space canvas: its pivot stands at the screen point it covers, so world space is screen pixels.
                return new Vector3(Screen.width * m_Pivot.x, Screen.height * m_Pivot.y, m_LocalPosition.z);
            }

            if (IsCanvasRoot)
            {
                return base.GetLocalPosition();
            }

            Vector2 reference = AnchorReference();
            return new Vector3(reference.x + m_AnchoredPosition.x, reference.y + m_AnchoredPosition.y, m_LocalPosition.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            if (IsCanvasRoot)
            {
                base.SetLocalPosition(value);
                return;
            }

            Vector2 reference = AnchorReference();
            m_AnchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
            m_LocalPosition.z = value.z;
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 delta = m_SizeDelta;
            delta[i] = size - ParentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = delta;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int i = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool fromEnd = edge == Edge.Top || edge == Edge.Right;
            Vector2 min = m_AnchorMin;
            Vector2 max = m_AnchorMax;
            Vector2 delta = m_SizeDelta;
            Vector2 position = m_AnchoredPosition;
            min[i] = max[i] = fromEnd ? 1f : 0f;
            delta[i] = size;
            position[i] = fromEnd ? -inset - size * (1f - m_Pivot[i]) : inset + size * m_Pivot[i];
            m_AnchoredPosition = position;
            SetLayout(min, max, delta);
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }

            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; fourCornersArray != null && i < 4 && i < fourCornersArray.Length; i++)
            {
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
            }
        }

        /// <summary>
        /// The body is empty here, while Unity recalculates the transform's internal data. This
        /// stub keeps no cached layout, because rect and the local position are computed again on
        /// every read.
        /// </summary>
        public void ForceUpdateRectTransforms()
        {
        }

        private void SetLayout(Vector2 min, Vector2 max, Vector2 delta)
        {
            bool changed = min != m_AnchorMin || max != m_AnchorMax || delta != m_SizeDelta;
            m_AnchorMin = min;
            m_AnchorMax = max;
            m_SizeDelta = delta;
            if (changed)
            {
                DimensionsChanged();
            }
        }

        // Tells this object, and children stretched with it, that the size changed.
        private void DimensionsChanged()
        {
            m_GameObject?.SendToLive("OnRectTransformDimensionsChange");
            foreach (Transform child in m_Children.ToArray())
            {
                if (child is RectTransform r && (r.m_AnchorMin.x != r.m_AnchorMax.x || r.m_AnchorMin.y != r.m_AnchorMax.y))
                {
                    r.DimensionsChanged();
                }
            }
        }

        internal override void CopyLocal(Transform source)
        {
            base.CopyLocal(source);
            if (source is RectTransform r)
            {
                m_AnchorMin = r.m_AnchorMin;
                m_AnchorMax = r.m_AnchorMax;
                m_Pivot = r.m_Pivot;
                m_SizeDelta = r.m_SizeDelta;
                m_AnchoredPosition = r.m_AnchoredPosition;
            }
        }
    }
}
