// Stand-in for UnityEngine.UIElements' ScrollView (Unity does not run here): children go into its content container.
namespace UnityEngine.UIElements
{
    public class ScrollView : VisualElement
    {
        private readonly VisualElement m_Content = new VisualElement { name = "unity-content-container" };

        public ScrollView() : this(ScrollViewMode.Vertical)
        {
        }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            HierarchyAdd(m_Content);
        }

        public ScrollViewMode mode { get; set; }

        /// <summary>
        /// This is a plain value here: it is not clamped and moves no content.
        /// </summary>
        public Vector2 scrollOffset { get; set; }

        public override VisualElement contentContainer => m_Content;
    }
}
