// Stand-in for UnityEngine.UI's ScrollRect (Unity does not run here): keeps normalized positions (clamped, firing onValueChanged);
// wheel and drag move them by the pointer delta over the part of the content that does not fit the viewport.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport
        }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        /// <summary>
        /// A scrollbar placed in these fields without the property setters is never listened to.
        /// Unity also hooks both scrollbars in OnEnable and unhooks them in OnDisable.
        /// </summary>
        [SerializeField] private Scrollbar m_HorizontalScrollbar;
        [SerializeField] private Scrollbar m_VerticalScrollbar;
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        private Vector2 m_NormalizedPosition = new Vector2(0f, 1f);
        private bool m_Dragging;

        public RectTransform content { get { return m_Content; } set { m_Content = value; } }
        public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; } }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        /// <summary>
        /// Stored only: nothing here reads movementType, elasticity, inertia or decelerationRate,
        /// and velocity moves nothing. Unity applies them each LateUpdate, where it also sets
        /// scrollbar sizes and visibility.
        /// </summary>
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float horizontalScrollbarSpacing { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        public Vector2 velocity { get; set; }

        public Scrollbar horizontalScrollbar
        {
            get { return m_HorizontalScrollbar; }
            set
            {
                if (m_HorizontalScrollbar != null)
                {
                    m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
                }
                m_HorizontalScrollbar = value;
                if (m_HorizontalScrollbar != null)
                {
                    m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
                }
            }
        }

        public Scrollbar verticalScrollbar
        {
            get { return m_VerticalScrollbar; }
            set
            {
                if (m_VerticalScrollbar != null)
                {
                    m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                }
                m_VerticalScrollbar = value;
                if (m_VerticalScrollbar != null)
                {
                    m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
                }
            }
        }

        public ScrollRectEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public Vector2 normalizedPosition
        {
            get { return m_NormalizedPosition; }
            set { SetPosition(value); }
        }

        public float horizontalNormalizedPosition
        {
            get { return m_NormalizedPosition.x; }
            set { SetPosition(new Vector2(value, m_NormalizedPosition.y)); }
        }

        public float verticalNormalizedPosition
        {
            get { return m_NormalizedPosition.y; }
            set { SetPosition(new Vector2(m_NormalizedPosition.x, value)); }
        }

        private void SetHorizontalNormalizedPosition(float value)
        {
            horizontalNormalizedPosition = value;
        }

        private void SetVerticalNormalizedPosition(float value)
        {
            verticalNormalizedPosition = value;
        }

        private void SetPosition(Vector2 position)
        {
            // Both axes are clamped to 0..1 whatever movementType is. Unity lets Elastic and
            // Unrestricted positions pass those bounds.
            Vector2 next = new Vector2(Mathf.Clamp01(position.x), Mathf.Clamp01(position.y));
            if (next == m_NormalizedPosition)
            {
                return;
            }
            m_NormalizedPosition = next;
            if (m_HorizontalScrollbar != null)
            {
                m_HorizontalScrollbar.SetValueWithoutNotify(next.x);
            }
            if (m_VerticalScrollbar != null)
            {
                m_VerticalScrollbar.SetValueWithoutNotify(next.y);
            }
            m_OnValueChanged.Invoke(next);
        }

        public void StopMovement()
        {
            velocity = Vector2.zero;
        }

        // How far the content can travel inside the viewport on each axis (0 where it fits).
        private Vector2 ScrollRange()
        {
            RectTransform view = m_Viewport != null ? m_Viewport : GetComponent<RectTransform>();
            if (m_Content == null || view == null)
            {
                return Vector2.zero;
            }
            Vector2 contentSize = m_Content.rect.size;
            Vector2 viewSize = view.rect.size;
            return new Vector2(Mathf.Max(0f, contentSize.x - viewSize.x), Mathf.Max(0f, contentSize.y - viewSize.y));
        }

        // Moves the content by a delta in pixels (positive y moves the content up).
        private void MoveContent(Vector2 delta)
        {
            // Only the normalized position changes, not the content's anchoredPosition as in
            // Unity. With content 1000 tall in a 600 viewport, range.y is 400, so delta.y 20 takes
            // y from 1 to 0.95.
            Vector2 range = ScrollRange();
            Vector2 next = m_NormalizedPosition;
            if (horizontal && range.x > 0f)
            {
                next.x -= delta.x / range.x;
            }
            if (vertical && range.y > 0f)
            {
                next.y -= delta.y / range.y;
            }
            SetPosition(next);
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive())
            {
                return;
            }
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
                {
                    delta.y = delta.x;
                }
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x))
                {
                    delta.x = delta.y;
                }
                delta.y = 0f;
            }
            MoveContent(delta * scrollSensitivity);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                velocity = Vector2.zero;
            }
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive())
            {
                m_Dragging = true;
            }
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive())
            {
                return;
            }
            // The raw screen-pixel delta is used here. Unity maps the pointer into viewport-local
            // space, measured from where the drag began.
            MoveContent(eventData.delta);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                m_Dragging = false;
            }
        }

        protected override void OnDisable()
        {
            m_Dragging = false;
            velocity = Vector2.zero;
            base.OnDisable();
        }
    }
}
