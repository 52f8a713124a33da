/*
 * Makes each click of this object's Button flip the active state of the first TextMeshProUGUI
 * found among its children, hiding or showing it.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class FPSDisplayButton : MonoBehaviour
{
    private Button button;
    private TextMeshProUGUI text;
    void Start()
    {
        button = GetComponent<Button>();
        button.onClick.AddListener(toggleDisplay);
        text = GetComponentInChildren<TextMeshProUGUI>();
    }

    private void toggleDisplay()
    {
        text.gameObject.SetActive(!text.gameObject.activeSelf);
    }
}
