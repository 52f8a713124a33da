/*
 * Reports drag activity on this object to the shared state machine. Each drag movement marks it
 * Scrolling, and ending the drag marks it Idle.
 */
using SELDEREX;
using UnityEngine;
using UnityEngine.EventSystems;

public class ScrollableState : MonoBehaviour, IEndDragHandler, IDragHandler
{
    public void OnEndDrag(PointerEventData eventData) {
        AppManager.Instance.appStateMachine.scrollingState = ScrollingState.Idle;
    }

    public void OnDrag(PointerEventData eventData) {
        AppManager.Instance.appStateMachine.scrollingState = ScrollingState.Scrolling;
    }
}
