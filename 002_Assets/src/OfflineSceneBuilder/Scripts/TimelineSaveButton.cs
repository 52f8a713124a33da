/*
 * Switches the attached Button between ready and disabled and tints the save label to match; it
 * starts disabled in Awake until a caller passes true to SetSaveReady.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TimelineSaveButton : MonoBehaviour
{
    [SerializeField]
    private TMP_Text saveText;
    [SerializeField]
    private Color readyToSaveColor;
    [SerializeField]
    private Color disabledColor;
    private Button _button;

    void Awake()
    {
        _button = GetComponent<Button>();
        SetSaveReady(false);
    }
    
    public void SetSaveReady(bool condition)
    {
        if (condition)
        {
            _button.interactable = true;
            saveText.color = readyToSaveColor;
        }
        else
        {
            _button.interactable = false;
            saveText.color = disabledColor;
        }
    }
}
