// Stand-in for UnityEngine.UI's LayoutRebuilder (Unity does not run here): no layout pass exists, so rebuilding does nothing.
namespace UnityEngine.UI
{
    public class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }

        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }
    }
}
