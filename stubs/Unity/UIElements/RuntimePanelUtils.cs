// Stand-in for UnityEngine.UIElements' RuntimePanelUtils (Unity does not run here): panels are at screen scale.
namespace UnityEngine.UIElements
{
    public static class RuntimePanelUtils
    {
        /// <summary>
        /// The position comes back unchanged; Unity also flips y against the screen height.
        /// </summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }
}
