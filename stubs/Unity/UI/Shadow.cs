// Stand-in for UnityEngine.UI's BaseMeshEffect, Shadow and Outline (Unity does not run here): settings only, the mesh is not changed.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [ExecuteAlways]
    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected Graphic graphic => GetComponent<Graphic>();

        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        private const float MaxEffectDistance = 600f;

        private Vector2 m_EffectDistance = new Vector2(1f, -1f);

        /// <summary>
        /// Setting these or effectDistance marks no vertices dirty here, while Unity's Shadow asks
        /// its Graphic to rebuild the mesh.
        /// </summary>
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public bool useGraphicAlpha { get; set; } = true;

        public Vector2 effectDistance
        {
            get { return m_EffectDistance; }
            set
            {
                m_EffectDistance = new Vector2(
                    Mathf.Clamp(value.x, -MaxEffectDistance, MaxEffectDistance),
                    Mathf.Clamp(value.y, -MaxEffectDistance, MaxEffectDistance));
            }
        }

        public override void ModifyMesh(VertexHelper vh)
        {
        }
    }

    public class Outline : Shadow
    {
    }
}
