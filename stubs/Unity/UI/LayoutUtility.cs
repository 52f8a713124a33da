// Stand-in for uGUI's LayoutUtility (Unity does not run here): an object's preferred width from its LayoutElement or its text and image estimates.
using TMPro;

namespace UnityEngine.UI
{
    public static class LayoutUtility
    {
        public static float GetPreferredWidth(RectTransform rect)
        {
            if (rect == null)
            {
                return 0f;
            }

            // Unity weighs every ILayoutElement by layoutPriority, layout groups included, and
            // never returns less than minWidth; this stub does not.
            LayoutElement element = rect.GetComponent<LayoutElement>();
            if (element != null && element.enabled && element.preferredWidth >= 0f)
            {
                return element.preferredWidth;
            }

            float width = 0f;
            foreach (Component component in rect.GetComponents<Component>())
            {
                switch (component)
                {
                    case TMP_Text tmp:
                        width = Mathf.Max(width, tmp.preferredWidth);
                        break;
                    case Text text:
                        width = Mathf.Max(width, text.preferredWidth);
                        break;
                    case Image image:
                        width = Mathf.Max(width, image.preferredWidth);
                        break;
                }
            }

            return width;
        }
    }
}
