using TMPro;
using UnityEngine;

// The scent creator's scent-name button (opens the scent library in the scene).
public class ScentSelectionButton : MonoBehaviour
{
    [SerializeField] private TMP_Text scentNameText;

    public void SetScentName(string scentName)
    {
        scentNameText.text = scentName;
    }
}
