// Stand-in for UnityEngine.UI's Scrollbar (Unity does not run here): value and size in 0..1, stepped by numberOfSteps.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        /// <summary>
        /// Nothing here moves or sizes handleRect, reads direction, or takes drag and click input.
        /// Unity's Scrollbar updates the handle anchors on every change and handles those events.
        /// </summary>
        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [SerializeField, Range(0f, 1f)] private float m_Value;
        [SerializeField, Range(0f, 1f)] private float m_Size = 0.2f;
        [SerializeField, Range(0, 11)] private int m_NumberOfSteps;
        [SerializeField] private ScrollEvent m_OnValueChanged = new ScrollEvent();

        public RectTransform handleRect
        {
            get { return m_HandleRect; }
            set { m_HandleRect = value; }
        }

        public Direction direction
        {
            get { return m_Direction; }
            set { m_Direction = value; }
        }

        public float value
        {
            get
            {
                float v = m_Value;
                if (m_NumberOfSteps > 1)
                {
                    v = Mathf.Round(v * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1);
                }
                return v;
            }
            set { Set(value); }
        }

        public float size
        {
            get { return m_Size; }
            set { m_Size = Mathf.Clamp01(value); }
        }

        public int numberOfSteps
        {
            get { return m_NumberOfSteps; }
            set { m_NumberOfSteps = value; Set(m_Value); }
        }

        public ScrollEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public virtual void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool sendCallback = true)
        {
            float old = value;
            m_Value = Mathf.Clamp01(input);
            if (old == value)
            {
                return;
            }
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(value);
            }
        }
    }
}
