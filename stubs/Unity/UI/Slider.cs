// Stand-in for UnityEngine.UI's Slider (Unity does not run here): value clamped to [minValue, maxValue], rounded when wholeNumbers, onValueChanged on change.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// This stub handles no pointer, drag or keyboard move input, unlike Unity's Slider, so the
    /// value changes only when code sets it.
    /// </summary>
    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField] private RectTransform m_FillRect;
        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] protected float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform fillRect
        {
            get { return m_FillRect; }
            set { m_FillRect = value; UpdateVisuals(); }
        }

        public RectTransform handleRect
        {
            get { return m_HandleRect; }
            set { m_HandleRect = value; UpdateVisuals(); }
        }

        public Direction direction
        {
            get { return m_Direction; }
            set { m_Direction = value; UpdateVisuals(); }
        }

        public float minValue
        {
            get { return m_MinValue; }
            set { m_MinValue = value; Set(m_Value); UpdateVisuals(); }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set { m_MaxValue = value; Set(m_Value); UpdateVisuals(); }
        }

        public bool wholeNumbers
        {
            get { return m_WholeNumbers; }
            set { m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); }
        }

        public virtual float value
        {
            get { return m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; }
            set { Set(value); }
        }

        public float normalizedValue
        {
            get { return Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value); }
            set { this.value = Mathf.Lerp(minValue, maxValue, value); }
        }

        public SliderEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public virtual void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            return m_WholeNumbers ? Mathf.Round(v) : v;
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue)
            {
                return;
            }
            m_Value = newValue;
            UpdateVisuals();
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(newValue);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Set(m_Value, false);
            UpdateVisuals();
        }

        // Moves the fill and handle anchors along the slider's axis, as Unity does (a Filled fill Image gets fillAmount instead).
        private void UpdateVisuals()
        {
            int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float nv = normalizedValue;
            if (m_FillRect != null)
            {
                Image fillImage = m_FillRect.GetComponent<Image>();
                Vector2 anchorMin = Vector2.zero;
                Vector2 anchorMax = Vector2.one;
                if (fillImage != null && fillImage.type == Image.Type.Filled)
                {
                    fillImage.fillAmount = nv;
                }
                else if (reverse)
                {
                    anchorMin[axis] = 1f - nv;
                }
                else
                {
                    anchorMax[axis] = nv;
                }
                m_FillRect.anchorMin = anchorMin;
                m_FillRect.anchorMax = anchorMax;
            }
            if (m_HandleRect != null)
            {
                Vector2 anchorMin = Vector2.zero;
                Vector2 anchorMax = Vector2.one;
                anchorMin[axis] = anchorMax[axis] = reverse ? 1f - nv : nv;
                m_HandleRect.anchorMin = anchorMin;
                m_HandleRect.anchorMax = anchorMax;
            }
        }
    }
}
