/*
 * Forwards scroll-wheel events received on this object to a configured ScrollRect, so scrolling
 * over this element still moves the list.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class ScrollRectWheelRelay : MonoBehaviour, IScrollHandler
{
    [SerializeField] private ScrollRect target;

    public void Configure(ScrollRect scrollRect)
    {
        target = scrollRect;
    }

    public void OnScroll(PointerEventData eventData)
    {
        // Events are dropped when no target is set, the event is null, or the target is inactive
        // or disabled.
        if (target == null || eventData == null || !target.isActiveAndEnabled)
        {
            return;
        }

        target.OnScroll(eventData);
    }
}
