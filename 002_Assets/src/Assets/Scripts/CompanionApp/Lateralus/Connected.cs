/*
 * Exposes the most recently awakened instance statically so other code can set its loading text.
 */
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Connected : MonoBehaviour
{

    	

    [SerializeField] private TextMeshProUGUI loadingText;

    public static Connected instance;

    
    private void Awake()
    {
        instance = this;
    }

    public void UpdateText(string str)
    {
        // Appends "..." to the given status text.
        loadingText.text = str + "...";
    }
}
