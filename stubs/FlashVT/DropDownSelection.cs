// Stand-in for FlashVT_DropDown.DropDownSelection, the drop-down the MFG Scents tab picks its scent pack with:
// it shows the chosen option (or the placeholder) in its label; each click picks the next option and raises OnChange.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace FlashVT_DropDown
{
    public class DropDownSelection : MonoBehaviour, IPointerClickHandler
    {
        private List<string> options = new List<string>();
        private int selectedIndex = -1;

        public event Action<string> OnChange;

        public void Init(List<string> options, int selectedIndex)
        {
            this.options = options;
            this.selectedIndex = selectedIndex;
            ShowLabel(options[selectedIndex]);
        }

        public void Init(List<string> options, string placeholder)
        {
            this.options = options;
            selectedIndex = -1;
            ShowLabel(placeholder);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (options.Count == 0)
            {
                return;
            }

            selectedIndex = (selectedIndex + 1) % options.Count;
            ShowLabel(options[selectedIndex]);
            OnChange?.Invoke(options[selectedIndex]);
        }

        private void ShowLabel(string text)
        {
            TMP_Text label = GetComponentInChildren<TMP_Text>();
            if (label != null)
            {
                label.text = text;
            }
        }
    }
}
