/*
 * Whenever the object is disabled, clears the name field and sets the dropdown back to its first
 * option, so the inputs start from defaults next time.
 */
using TMPro;
using UnityEngine;

public class SaveSceneDefaultInputs : MonoBehaviour
{
    [SerializeField] private TMP_InputField inputField;
    [SerializeField] private TMP_Dropdown dropdown;

    #region Unity Methods
    
    private void OnDisable() {
        inputField.text = "";
        dropdown.value = 0;
    }

    #endregion
}
