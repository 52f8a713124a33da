using UnityEngine;
using UnityEngine.UI;

using UnityEngine.EventSystems;
using TMPro;
using System.Collections.Generic;

/// <summary>
/// Keeps the open list of a TMP_Dropdown scrolled so that the item selected by keyboard or
/// controller stays in view.
/// </summary>
public class DropDownAutoScroller : MonoBehaviour
{
    // Inspector object references
    [Tooltip("Assign to the dropdown that should automatically scroll according to the currently selected item.")]
    public TMP_Dropdown dropdown;

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        // If the dropdown is currently selected in the event system, control the dropdown scrolling
        if (EventSystem.current.currentSelectedGameObject == dropdown.gameObject)
        {
            // If the dropdown is currently selected and the current dropdown item list GameObject cannot be found...
            if (Input.GetButtonUp("Vertical") && dropdown.gameObject.transform.Find("Dropdown List") == null)
            {
                // Simulate a click on the dropdown so then the list will actually show (normally of course the combox would first have to be click on before the items would show)
                // Automatically obtaining focus on the dropdown requires an external mouse-over script
                dropdown.Show();
                // The list does not exist until Show builds it, so this frame ends here and
                // scrolling starts on a later frame once an item is selected.
                return;
            }
        }
        // If the dropdown is not currently selected in the event system...
        else
        {
            // Get what the mouse is currently over
            PointerEventData p = new PointerEventData(EventSystem.current);
            p.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
            List<RaycastResult> results = new List<RaycastResult>();
            // Raycast at the mouse position to find the topmost UI object under the pointer.
            EventSystem.current.RaycastAll(p, results);

            if (results.Count > 0)
            {
                // If the pointer is over the dropdown or its list, the mouse drives scrolling, so
                // the scrollbar is left alone.
                if (results[0].gameObject.transform.IsChildOf(dropdown.gameObject.transform))
                {
                    return;
                }
            }

            // When an item of the dropdown list is selected, move the scrollbar so the selected item is in view
            if (EventSystem.current.currentSelectedGameObject != null &&
                EventSystem.current.currentSelectedGameObject.transform.IsChildOf(dropdown.gameObject.transform) &&
                EventSystem.current.currentSelectedGameObject.name.StartsWith("Item "))
            {
                // Get a reference to the object that is the parent of the dropdown items
                Transform itemParent = EventSystem.current.currentSelectedGameObject.transform.parent;

                // Get a count of all dropdown items which are active
                int activeItems = 0;

                // Get the child count of the item parent object
                int itemParentChildCount = itemParent.childCount;

                // Inactive children are not shown, so they are left out of both the count and the
                // index.
                for (int i = 0; i < itemParentChildCount; i++)
                {
                    if (itemParent.GetChild(i).gameObject.activeInHierarchy)
                    {
                        activeItems++;
                    }
                }

                // Get the currently selected item index
                int currentItemIndex = 0;

                // Iterate through the number of direct child objects of the item parent
                for (int i = 0; i < itemParentChildCount; i++)
                {
                    // If the loop has just found the active dropdown item, stop iterting
                    if (itemParent.GetChild(i).gameObject == EventSystem.current.currentSelectedGameObject)
                    {
                        // The index counts only the active items before the selected one. For
                        // example, if the third active item is selected, the index is 2.
                        break;
                    }

                    // If an item is active, increment the index of the selected item
                    if (itemParent.GetChild(i).gameObject.activeInHierarchy)
                    {
                        currentItemIndex++;
                    }
                }

                // If there are more than one active items, adjust the scrollbar
                if (activeItems > 1)
                {
                    // Find the scrollbar object
                    ScrollRect scrollRect = itemParent.GetComponentInParent<ScrollRect>();
                    GameObject scrollbar = (scrollRect != null && scrollRect.verticalScrollbar != null) ? scrollRect.verticalScrollbar.gameObject : null;

                    // If the scrollbar object was found and it is active, proceed with scrolling
                    if (scrollbar != null && scrollbar.activeInHierarchy)
                    {
                        // Get the Scrollbar component
                        Scrollbar sb = scrollbar.GetComponent<Scrollbar>();

                        // If the scrollbar runs from top to bottom, the value follows the item index
                        if (sb.direction == Scrollbar.Direction.TopToBottom)
                        {
                            // Maps the index to the range 0..1. With 5 active items, index 2 gives
                            // 2/4 = 0.5. The activeItems > 1 check keeps the divisor above zero.
                            sb.value = (float)currentItemIndex / (activeItems - 1);
                        }
                        // Otherwise the value is inverted
                        else
                        {
                            // Any other direction flips the value, so for BottomToTop the first
                            // item maps to 1 (the top) and the last item maps to 0.
                            sb.value = 1 - ((float)currentItemIndex / (activeItems - 1));
                        }

                    }
                }


            }

        }
    }
}
