// Stand-in for UnityEngine.EventSystems' EventSystem (Unity does not run here): selection, the current instance and raycasts.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    [DisallowMultipleComponent]
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_EventSystems = new List<EventSystem>();

        [SerializeField] private GameObject m_FirstSelected;
        [SerializeField] private bool m_sendNavigationEvents = true;
        [SerializeField] private int m_DragThreshold = 10;

        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;

        public static EventSystem current
        {
            get
            {
                s_EventSystems.RemoveAll(e => e == null);
                return s_EventSystems.Count > 0 ? s_EventSystems[0] : null;
            }
            set
            {
                s_EventSystems.Remove(value);
                if (value != null)
                {
                    s_EventSystems.Insert(0, value);
                }
            }
        }

        public bool sendNavigationEvents
        {
            get { return m_sendNavigationEvents; }
            set { m_sendNavigationEvents = value; }
        }

        public int pixelDragThreshold
        {
            get { return m_DragThreshold; }
            set { m_DragThreshold = value; }
        }

        public GameObject firstSelectedGameObject
        {
            get { return m_FirstSelected; }
            set { m_FirstSelected = value; }
        }

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        public bool alreadySelecting => m_SelectionGuard;

        /// <summary>
        /// Always true here, unlike Unity, where it follows whether the application has focus.
        /// </summary>
        public bool isFocused => true;

        protected override void Awake()
        {
            base.Awake();
            Register();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Register();
        }

        protected override void OnDisable()
        {
            s_EventSystems.Remove(this);
            base.OnDisable();
        }

        private void Register()
        {
            s_EventSystems.RemoveAll(e => e == null);
            if (!s_EventSystems.Contains(this))
            {
                s_EventSystems.Add(this);
            }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        // Sends OnDeselect to the old selection and OnSelect to the new one, as Unity does.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected)
                {
                    return;
                }
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        // No pointer sits over the UI in this stand-in unless the host drives one.
        public bool IsPointerOverGameObject()
        {
            return false;
        }

        public bool IsPointerOverGameObject(int pointerId)
        {
            return false;
        }

        // Asks every active raycaster, then orders the hits front to back.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (BaseRaycaster raycaster in BaseRaycaster.All)
            {
                if (raycaster != null && raycaster.IsActive())
                {
                    raycaster.Raycast(eventData, raycastResults);
                }
            }
            // Orders by sortingOrder (higher first), then depth (higher first), then distance
            // (nearer first). Unity's comparer also ranks by raycaster and camera priority and by
            // sorting layer before these.
            raycastResults.Sort((a, b) =>
            {
                int bySortingOrder = b.sortingOrder.CompareTo(a.sortingOrder);
                if (bySortingOrder != 0)
                {
                    return bySortingOrder;
                }
                int byDepth = b.depth.CompareTo(a.depth);
                return byDepth != 0 ? byDepth : a.distance.CompareTo(b.distance);
            });
        }

        public override string ToString()
        {
            return "Selected: " + m_CurrentSelected;
        }
    }
}
