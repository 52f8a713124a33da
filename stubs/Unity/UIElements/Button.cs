// Stand-in for UnityEngine.UIElements' Button (Unity does not run here): a click on it raises clicked.
using System;

namespace UnityEngine.UIElements
{
    public class Button : TextElement
    {
        public event Action clicked;

        protected override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is ClickEvent)
            {
                clicked?.Invoke();
            }
        }
    }
}
