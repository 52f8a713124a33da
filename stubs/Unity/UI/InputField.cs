// Stand-in for UnityEngine.UI's legacy InputField (Unity does not run here): text with its change, end-edit and submit events.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class EndEditEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected string m_Text = string.Empty;
        private int m_CharacterLimit;
        private int m_CaretPosition;

        public Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; UpdateLabel(); } }
        public ContentType contentType { get; set; } = ContentType.Standard;
        public LineType lineType { get; set; } = LineType.SingleLine;
        public TouchScreenKeyboardType keyboardType { get; set; }
        public bool readOnly { get; set; }
        public bool multiLine => lineType != LineType.SingleLine;
        public char asteriskChar { get; set; } = '*';
        public bool isFocused { get; private set; }
        /// <summary>
        /// Nothing here invokes onSubmit or reads typed keys, so text changes only through text and
        /// SetTextWithoutNotify. Unity's field edits from the keyboard and fires onSubmit when the
        /// submit key ends editing.
        /// </summary>
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public EndEditEvent onEndEdit { get; set; } = new EndEditEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public int characterLimit
        {
            get { return m_CharacterLimit; }
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit)
                {
                    text = m_Text.Substring(0, m_CharacterLimit);
                }
            }
        }

        public int caretPosition
        {
            get { return m_CaretPosition; }
            set { m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        private void SetText(string value, bool sendCallback)
        {
            value ??= string.Empty;
            // Only the character limit is applied. Unity also strips newlines and tabs from a
            // single-line field and drops characters the content type does not allow.
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit)
            {
                value = value.Substring(0, m_CharacterLimit);
            }
            if (m_Text == value)
            {
                return;
            }
            m_Text = value;
            m_CaretPosition = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
            UpdateLabel();
            if (sendCallback)
            {
                onValueChanged.Invoke(m_Text);
            }
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null)
            {
                m_TextComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string(asteriskChar, m_Text.Length) : m_Text;
            }
            if (m_Placeholder != null)
            {
                m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        public void ActivateInputField()
        {
            // Focus and the caret move at once here. Unity's field also needs a text component
            // with a font, and it focuses only on its next update.
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            isFocused = true;
            m_CaretPosition = m_Text.Length;
        }

        public void DeactivateInputField()
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                ActivateInputField();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable() && !isFocused)
            {
                ActivateInputField();
            }
        }
    }
}
