// Stand-in for TextMeshPro's TMP_Dropdown (Unity does not run here): options and a clamped value with onValueChanged.
// Show() builds a plain "Dropdown List" child with one "Item N: text" Toggle per option, so an option can be clicked.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;
            [SerializeField] private Sprite m_Image;
            [SerializeField] private Color m_Color = Color.white;

            public OptionData()
            {
            }

            public OptionData(string text)
            {
                m_Text = text;
            }

            public OptionData(Sprite image)
            {
                m_Image = image;
            }

            public OptionData(string text, Sprite image)
            {
                m_Text = text;
                m_Image = image;
            }

            public OptionData(string text, Sprite image, Color color)
            {
                m_Text = text;
                m_Image = image;
                m_Color = color;
            }

            public string text { get { return m_Text; } set { m_Text = value; } }
            public Sprite image { get { return m_Image; } set { m_Image = value; } }
            public Color color { get { return m_Color; } set { m_Color = value; } }
        }

        [Serializable]
        public class OptionDataList
        {
            [SerializeField] private List<OptionData> m_Options = new List<OptionData>();

            public List<OptionData> options { get { return m_Options; } set { m_Options = value; } }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField] private RectTransform m_Template;
        [SerializeField] private TMP_Text m_CaptionText;
        [SerializeField] private Image m_CaptionImage;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private TMP_Text m_ItemText;
        [SerializeField] private Image m_ItemImage;
        [SerializeField] private int m_Value;
        [SerializeField] private OptionDataList m_Options = new OptionDataList();
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        private GameObject m_Dropdown;

        public RectTransform template { get { return m_Template; } set { m_Template = value; } }
        public TMP_Text captionText { get { return m_CaptionText; } set { m_CaptionText = value; RefreshShownValue(); } }
        public Image captionImage { get { return m_CaptionImage; } set { m_CaptionImage = value; RefreshShownValue(); } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; RefreshShownValue(); } }
        public TMP_Text itemText { get { return m_ItemText; } set { m_ItemText = value; } }
        public Image itemImage { get { return m_ItemImage; } set { m_ItemImage = value; } }
        /// <summary>
        /// Stored but never read: the list appears and goes at once, where TMP fades it in and out
        /// at this speed.
        /// </summary>
        public float alphaFadeSpeed { get; set; } = 0.15f;
        public bool MultiSelect { get; set; }
        public bool IsExpanded => m_Dropdown != null;

        public List<OptionData> options
        {
            get { return m_Options.options; }
            set { m_Options.options = value; RefreshShownValue(); }
        }

        public DropdownEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public int value
        {
            get { return m_Value; }
            set { SetValue(value); }
        }

        public void SetValueWithoutNotify(int input)
        {
            SetValue(input, false);
        }

        private void SetValue(int input, bool sendCallback = true)
        {
            if (input == m_Value || options.Count == 0)
            {
                return;
            }
            m_Value = Mathf.Clamp(input, m_Placeholder != null ? -1 : 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(m_Value);
            }
        }

        protected override void Start()
        {
            base.Start();
            RefreshShownValue();
        }

        protected override void OnDisable()
        {
            ImmediateDestroyDropdownList();
            base.OnDisable();
        }

        public void RefreshShownValue()
        {
            OptionData data = m_Value >= 0 && m_Value < options.Count ? options[m_Value] : null;
            if (m_CaptionText != null)
            {
                m_CaptionText.text = data?.text ?? string.Empty;
            }
            if (m_CaptionImage != null)
            {
                m_CaptionImage.sprite = data?.image;
                m_CaptionImage.enabled = m_CaptionImage.sprite != null;
            }
            if (m_Placeholder != null)
            {
                m_Placeholder.enabled = options.Count == 0 || m_Value == -1;
            }
        }

        public void AddOptions(List<OptionData> newOptions)
        {
            options.AddRange(newOptions);
            RefreshShownValue();
        }

        public void AddOptions(List<string> newOptions)
        {
            foreach (string s in newOptions)
            {
                options.Add(new OptionData(s));
            }
            RefreshShownValue();
        }

        public void AddOptions(List<Sprite> newOptions)
        {
            foreach (Sprite s in newOptions)
            {
                options.Add(new OptionData(s));
            }
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = m_Placeholder != null ? -1 : 0;
            RefreshShownValue();
        }

        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Dropdown != null)
            {
                return;
            }
            // Unlike TMP, the template, itemText and itemImage are not used, and no blocker is
            // created behind the list, so a click outside it does not close it; each item is a
            // bare Toggle with one label child.
            m_Dropdown = new GameObject("Dropdown List", typeof(RectTransform));
            m_Dropdown.transform.SetParent(transform, false);
            for (int i = 0; i < options.Count; i++)
            {
                var item = new GameObject("Item " + i + ": " + (options[i].text ?? string.Empty), typeof(RectTransform));
                item.transform.SetParent(m_Dropdown.transform, false);
                var label = new GameObject("Item Label", typeof(RectTransform));
                label.transform.SetParent(item.transform, false);
                label.AddComponent<TextMeshProUGUI>().text = options[i].text;
                Toggle toggle = item.AddComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(i == m_Value);
                int index = i;
                toggle.onValueChanged.AddListener(on => OnSelectItem(toggle, index));
            }
        }

        private void OnSelectItem(Toggle toggle, int index)
        {
            if (!toggle.isOn)
            {
                toggle.SetIsOnWithoutNotify(true);
            }
            value = index;
            Hide();
        }

        public void Hide()
        {
            if (m_Dropdown != null)
            {
                // Removed without TMP's fade-out and delayed destroy.
                Destroy(m_Dropdown);
                m_Dropdown = null;
            }
        }

        private void ImmediateDestroyDropdownList()
        {
            if (m_Dropdown != null)
            {
                DestroyImmediate(m_Dropdown);
                m_Dropdown = null;
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            Show();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            Show();
        }

        public virtual void OnCancel(BaseEventData eventData)
        {
            Hide();
        }
    }
}
