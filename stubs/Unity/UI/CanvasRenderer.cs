// Stand-in for UnityEngine's CanvasRenderer (Unity does not run here): keeps the tint and alpha that transitions set.
namespace UnityEngine
{
    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;

        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        /// <summary>
        /// This is fixed to false here; in Unity it reports whether the renderer has moved.
        /// </summary>
        public bool hasMoved => false;

        public void SetColor(Color color)
        {
            m_Color = color;
        }

        public Color GetColor()
        {
            return m_Color;
        }

        public void SetAlpha(float alpha)
        {
            m_Color.a = alpha;
        }

        public float GetAlpha()
        {
            return m_Color.a;
        }

        public float GetInheritedAlpha()
        {
            float a = m_Color.a;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    a *= group.alpha;
                    if (group.ignoreParentGroups)
                    {
                        break;
                    }
                }
            }
            return a;
        }

        /// <summary>
        /// This is empty here; Unity clears the renderer's mesh.
        /// </summary>
        public void Clear()
        {
        }
    }
}
