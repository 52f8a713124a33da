/*
 * Implements a vertical drag handle. While dragging, it follows the pointer's height but keeps its
 * x, clamps its anchored y to -150..150, and passes y/150, a value from -1 to 1, to
 * PieMixer.instance.Scale. InitScale is called when a drag begins, and the handle snaps back to
 * anchored (0, 0) when the drag ends.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

public class ScalerHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private Vector3 position;
    private Vector3 origPosition;
    private RectTransform rt;

    void Start()
    {
        rt = GetComponent<RectTransform>();
        origPosition = transform.position;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        position = transform.position;

        PieMixer.instance.InitScale();
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (eventData.dragging)
        {
            Vector3 newPosition = eventData.position;
            newPosition.x = position.x;
            transform.position = newPosition;

            if (rt.anchoredPosition.y <= -150)
            {
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -150);
            }
            else if (rt.anchoredPosition.y >= 150)
            {
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, 150);
            }

            // Example: an anchored y of 75 gives 0.5.
            float percent = (rt.anchoredPosition.y / 150);
            PieMixer.instance.Scale(percent);
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        rt.anchoredPosition = new Vector2(0, 0);
    }
}
