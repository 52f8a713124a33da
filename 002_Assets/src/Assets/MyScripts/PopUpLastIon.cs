/*
 * Fills the message text with the fixed prefix followed by the last device name read from
 * LocalStorage.
 */
using UnityEngine;
using TMPro;

public class PopUpLastIon : MonoBehaviour
{
    [SerializeField]private string message = "Multiple IONS were found. Auto connecting to last known device: ";
    [SerializeField] private TextMeshProUGUI messageTF;

    public void Init()
    {
        messageTF.text = message + LocalStorage.GetLastIon();
    }
}
