// Stand-in for UnityEngine.UI's LayoutGroup (Unity does not run here): keeps padding and alignment; children are not arranged.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        public RectOffset padding
        {
            get { return m_Padding; }
            set { m_Padding = value; }
        }

        public TextAnchor childAlignment
        {
            get { return m_ChildAlignment; }
            set { m_ChildAlignment = value; }
        }

        protected RectTransform rectTransform => GetComponent<RectTransform>();

        /// <summary>
        /// Empty here; in Unity this gathers the child RectTransforms that take part in layout.
        /// </summary>
        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        public virtual void SetLayoutHorizontal()
        {
        }

        public virtual void SetLayoutVertical()
        {
        }
    }
}
