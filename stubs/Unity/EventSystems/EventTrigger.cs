// Stand-in for UnityEngine.EventSystems.EventTrigger: the scene's per-event callbacks on an object (pointer down, up and click).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerDown = 2,
        PointerUp = 3,
        PointerClick = 4,
    }

    /// <summary>
    /// Entries for PointerEnter or PointerExit never run, because only down, up and click are
    /// handled, unlike Unity's EventTrigger, which handles both.
    /// </summary>
    public class EventTrigger : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        public void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);

        public void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);

        public void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry entry in triggers)
            {
                if (entry.eventID == id)
                {
                    entry.callback.Invoke(eventData);
                }
            }
        }
    }
}
