// Stand-in for TextMeshPro's TMP_InputField (Unity does not run here): text with content-type validation, characterLimit,
// the label/placeholder update and the change, end-edit, submit and focus events.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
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

        public enum InputType
        {
            Standard,
            AutoCorrect,
            Password
        }

        public enum CharacterValidation
        {
            None,
            Digit,
            Integer,
            Decimal,
            Alphanumeric,
            Name,
            Regex,
            EmailAddress,
            CustomValidator
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class TextSelectionEvent : UnityEvent<string, int, int>
        {
        }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private int m_CharacterLimit;
        private int m_StringPosition;
        private int m_SelectAnchor;

        public TMP_Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; UpdateLabel(); } }
        public RectTransform textViewport { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public InputType inputType { get; set; } = InputType.Standard;
        /// <summary>
        /// Setting this, inputType, keyboardType or lineType leaves contentType as it is, where TMP
        /// switches contentType to Custom.
        /// </summary>
        public CharacterValidation characterValidation { get; set; } = CharacterValidation.None;
        public TouchScreenKeyboardType keyboardType { get; set; } = TouchScreenKeyboardType.Default;
        public LineType lineType { get; set; } = LineType.SingleLine;
        public bool multiLine => lineType != LineType.SingleLine;
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public char asteriskChar { get; set; } = '*';
        public bool onFocusSelectAll { get; set; } = true;
        public bool resetOnDeActivation { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool shouldHideMobileInput { get; set; }
        public bool shouldHideSoftKeyboard { get; set; }
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(0.19607843f, 0.19607843f, 0.19607843f, 1f);
        public Color selectionColor { get; set; } = new Color(0.65882355f, 0.80784315f, 1f, 0.7529412f);
        public bool isFocused { get; private set; }
        public OnValidateInput onValidateInput { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        /// <summary>
        /// Never invoked in this stub, which handles no key input; TMP raises it when Enter ends
        /// the edit.
        /// </summary>
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public TextSelectionEvent onTextSelection { get; set; } = new TextSelectionEvent();
        public TextSelectionEvent onEndTextSelection { get; set; } = new TextSelectionEvent();

        public ContentType contentType
        {
            get { return m_ContentType; }
            set
            {
                m_ContentType = value;
                EnforceContentType();
            }
        }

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

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public int stringPosition
        {
            get { return m_StringPosition; }
            set { m_StringPosition = m_SelectAnchor = Mathf.Clamp(value, 0, m_Text.Length); }
        }

        public int caretPosition
        {
            get { return stringPosition; }
            set { stringPosition = value; }
        }

        public int selectionAnchorPosition
        {
            get { return m_SelectAnchor; }
            set { m_SelectAnchor = Mathf.Clamp(value, 0, m_Text.Length); }
        }

        public int selectionFocusPosition
        {
            get { return m_StringPosition; }
            set { m_StringPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        }

        public int selectionStringAnchorPosition
        {
            get { return selectionAnchorPosition; }
            set { selectionAnchorPosition = value; }
        }

        public int selectionStringFocusPosition
        {
            get { return selectionFocusPosition; }
            set { selectionFocusPosition = value; }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        // As TMP does: characters that the validation refuses are dropped, then the text is cut at characterLimit.
        protected virtual void SetText(string value, bool sendCallback = true)
        {
            if (m_Text == value)
            {
                return;
            }
            value = (value ?? string.Empty).Replace("\0", string.Empty);
            // Only characterValidation is applied; onValidateInput, which TMP calls instead of its
            // own check when it is set, is never invoked here.
            if (characterValidation != CharacterValidation.None)
            {
                var sb = new StringBuilder(value.Length);
                foreach (char c in value)
                {
                    char accepted = Validate(sb.ToString(), sb.Length, c);
                    if (accepted != '\0')
                    {
                        sb.Append(accepted);
                    }
                }
                value = sb.ToString();
            }
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit)
            {
                value = value.Substring(0, m_CharacterLimit);
            }
            if (m_Text == value)
            {
                return;
            }
            m_Text = value;
            m_StringPosition = Mathf.Clamp(m_StringPosition, 0, m_Text.Length);
            m_SelectAnchor = Mathf.Clamp(m_SelectAnchor, 0, m_Text.Length);
            UpdateLabel();
            if (sendCallback)
            {
                onValueChanged.Invoke(m_Text);
            }
        }

        // Returns the character to insert, or '\0' to refuse it.
        protected char Validate(string current, int pos, char ch)
        {
            switch (characterValidation)
            {
                case CharacterValidation.Digit:
                    return ch >= '0' && ch <= '9' ? ch : '\0';
                case CharacterValidation.Integer:
                    if (ch >= '0' && ch <= '9') return ch;
                    return ch == '-' && pos == 0 && !current.Contains('-') ? ch : '\0';
                case CharacterValidation.Decimal:
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && pos == 0 && !current.Contains('-')) return ch;
                    return (ch == '.' || ch == ',') && !current.Contains('.') && !current.Contains(',') ? ch : '\0';
                case CharacterValidation.Alphanumeric:
                    return (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') ? ch : '\0';
                case CharacterValidation.Name:
                    if (char.IsLetter(ch))
                    {
                        bool wordStart = pos == 0 || current[pos - 1] == ' ';
                        return wordStart ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch);
                    }
                    if (ch == '\'' || ch == '-') return pos > 0 && current[pos - 1] != ' ' && current[pos - 1] != ch ? ch : '\0';
                    return ch == ' ' && pos > 0 && current[pos - 1] != ' ' ? ch : '\0';
                case CharacterValidation.EmailAddress:
                    if (char.IsLetterOrDigit(ch)) return ch;
                    if (ch == '@') return current.Contains('@') ? '\0' : ch;
                    if (ch == '.') return pos > 0 && current[pos - 1] != '.' ? ch : '\0';
                    return "!#$%&'*+-/=?^_`{|}~".IndexOf(ch) >= 0 ? ch : '\0';
                // Regex and CustomValidator land here and accept any character, where TMP checks
                // them against its regexValue and inputValidator.
                default:
                    return ch;
            }
        }

        // The settings each content type implies, as TMP sets them.
        private void EnforceContentType()
        {
            switch (m_ContentType)
            {
                case ContentType.Standard:
                    inputType = InputType.Standard; keyboardType = TouchScreenKeyboardType.Default; characterValidation = CharacterValidation.None;
                    break;
                case ContentType.Autocorrected:
                    inputType = InputType.AutoCorrect; keyboardType = TouchScreenKeyboardType.Default; characterValidation = CharacterValidation.None;
                    break;
                case ContentType.IntegerNumber:
                    lineType = LineType.SingleLine; inputType = InputType.Standard; keyboardType = TouchScreenKeyboardType.NumberPad; characterValidation = CharacterValidation.Integer;
                    break;
                case ContentType.DecimalNumber:
                    lineType = LineType.SingleLine; inputType = InputType.Standard; keyboardType = TouchScreenKeyboardType.NumbersAndPunctuation; characterValidation = CharacterValidation.Decimal;
                    break;
                case ContentType.Alphanumeric:
                    lineType = LineType.SingleLine; inputType = InputType.Standard; keyboardType = TouchScreenKeyboardType.ASCIICapable; characterValidation = CharacterValidation.Alphanumeric;
                    break;
                case ContentType.Name:
                    lineType = LineType.SingleLine; inputType = InputType.Standard; keyboardType = TouchScreenKeyboardType.Default; characterValidation = CharacterValidation.Name;
                    break;
                case ContentType.EmailAddress:
                    lineType = LineType.SingleLine; inputType = InputType.Standard; keyboardType = TouchScreenKeyboardType.EmailAddress; characterValidation = CharacterValidation.EmailAddress;
                    break;
                case ContentType.Password:
                    lineType = LineType.SingleLine; inputType = InputType.Password; keyboardType = TouchScreenKeyboardType.Default; characterValidation = CharacterValidation.None;
                    break;
                case ContentType.Pin:
                    lineType = LineType.SingleLine; inputType = InputType.Password; keyboardType = TouchScreenKeyboardType.NumberPad; characterValidation = CharacterValidation.Digit;
                    break;
            }
            UpdateLabel();
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null)
            {
                m_TextComponent.text = inputType == InputType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
            }
            if (m_Placeholder != null)
            {
                m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            EnforceContentType();
        }

        protected override void OnDisable()
        {
            isFocused = false;
            base.OnDisable();
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || isFocused)
            {
                return;
            }
            // Focus is taken at once here; TMP defers activation to its next update and may open
            // the touch keyboard.
            isFocused = true;
            if (onFocusSelectAll)
            {
                m_SelectAnchor = 0;
                m_StringPosition = m_Text.Length;
            }
            else
            {
                m_StringPosition = m_SelectAnchor = m_Text.Length;
            }
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            if (clearSelection)
            {
                m_SelectAnchor = m_StringPosition;
            }
            onEndEdit.Invoke(m_Text);
        }

        public void MoveTextEnd(bool shift)
        {
            m_StringPosition = m_Text.Length;
            if (!shift)
            {
                m_SelectAnchor = m_StringPosition;
            }
        }

        public void MoveTextStart(bool shift)
        {
            m_StringPosition = 0;
            if (!shift)
            {
                m_SelectAnchor = 0;
            }
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(m_Text);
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

        public virtual void OnCancel(BaseEventData eventData)
        {
            DeactivateInputField();
        }
    }
}
