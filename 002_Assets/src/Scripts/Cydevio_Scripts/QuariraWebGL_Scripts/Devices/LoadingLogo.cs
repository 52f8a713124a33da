using TMPro;
using UnityEngine;

// The loading overlay of the device screens; its text tells which device read is running.
public class LoadingLogo : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI loadingText;

    public static LoadingLogo instance;

    private void Awake()
    {
        instance = this;
    }

    public void UpdateText(string str)
    {
        if (loadingText != null)
        {
            loadingText.text = str;
        }
    }
}
