// Stand-in for UnityEngine.UIElements' IPanel (Unity does not run here): the panel a UIDocument's tree lives in.
namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }

        VisualElement Pick(Vector2 point);
    }

    // There is no layout here, so no element covers any point: Pick finds nothing (the host clicks elements by name).
    internal sealed class RuntimePanel : IPanel
    {
        public RuntimePanel(VisualElement root)
        {
            visualTree = root;
        }

        public VisualElement visualTree { get; }

        public VisualElement Pick(Vector2 point) => null;
    }
}
