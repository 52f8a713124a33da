/*
 * Draggable handle for one mixer row: it follows the pointer horizontally along a 0 to 400 track
 * and reports its position to the row as a percentage and a fraction.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class MixerHandle : MonoBehaviour,IDragHandler, IBeginDragHandler, IEndDragHandler
{	
    private Vector3 position;
    private RectTransform rt;

    [SerializeField] private MixerRow mixerRow;

    private void Start()
    {
        rt = GetComponent<RectTransform>();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Saved so the drag keeps the handle's starting height.
        position = transform.position;
    }
    
    public void OnDrag(PointerEventData eventData)
    {
        if (eventData.dragging)
        {
            var mousePosition =  (Vector3)eventData.position;
            mousePosition.y = position.y;
            transform.position = mousePosition;
            if (rt.anchoredPosition.x <= 0)
            {
                rt.anchoredPosition = new Vector2(0, rt.anchoredPosition.y);
            }
            else if (rt.anchoredPosition.x >= 400)
            {
                rt.anchoredPosition = new Vector2(400, rt.anchoredPosition.y);
            }
            
            // Clamped x over track length: x = 100 gives 0.25, so the input shows 25.00 and the
            // slice is set to 0.25.
            var percentComplete = rt.anchoredPosition.x / 400;
            mixerRow.UpdateInput(100 * percentComplete);
            mixerRow.UpdateSlice(percentComplete);
        }
    }

    public void UpdatePosition(float percent)
    {
        // Inverse of the drag mapping; 0.5 places the handle at x = 200.
        rt.anchoredPosition = new Vector2(percent * 400, rt.anchoredPosition.y);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
    }
}
