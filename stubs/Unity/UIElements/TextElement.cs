// Stand-in for UnityEngine.UIElements' TextElement (Unity does not run here): an element that shows a text.
namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;
    }
}
