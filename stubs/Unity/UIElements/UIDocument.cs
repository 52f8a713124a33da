// Stand-in for UnityEngine.UIElements' UIDocument (Unity does not run here): on enable it makes a fresh root on its own
// panel and clones its view into it, as Unity does; on disable the tree is dropped.
namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        [SerializeField] private VisualTreeAsset m_VisualTreeAsset;

        public VisualTreeAsset visualTreeAsset
        {
            get => m_VisualTreeAsset;
            set
            {
                m_VisualTreeAsset = value;
                if (isActiveAndEnabled)
                {
                    RecreateTree();
                }
            }
        }

        public VisualElement rootVisualElement { get; private set; }

        private void OnEnable() => RecreateTree();

        private void OnDisable() => rootVisualElement = null;

        private void RecreateTree()
        {
            var root = new VisualElement { name = gameObject.name + "-container" };
            root.m_Panel = new RuntimePanel(root);
            m_VisualTreeAsset?.CloneTree(root);
            rootVisualElement = root;
        }
    }
}
