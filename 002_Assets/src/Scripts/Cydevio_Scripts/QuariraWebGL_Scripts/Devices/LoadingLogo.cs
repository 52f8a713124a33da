using TMPro;
using UnityEngine;

// The loading overlay of the device screens: logo, flashing triangle, scan spinner, firmware circle and the
// texts that tell which device read or step is running. Its parts are shown and hidden one by one.
public class LoadingLogo : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI loadingText;
    [SerializeField] private TextMeshProUGUI extraText;
    [SerializeField] private GameObject background;
    [SerializeField] private GameObject logo;
    [SerializeField] private GameObject tri;
    [SerializeField] private ScanningRotate scanning;
    [SerializeField] private FirmwareLoadingCircle firmwareCircle;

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

    public void UpdateExtraText(string str)
    {
        if (extraText != null)
        {
            extraText.text = str;
        }
    }

    public void ClearExtraText()
    {
        UpdateExtraText("");
    }

    public void ResetText()
    {
        UpdateText("");
        ClearExtraText();
    }

    public void ShowText()
    {
        SetShown(loadingText != null ? loadingText.gameObject : null, true);
    }

    public void ShowLogo()
    {
        SetShown(logo, true);
    }

    public void ShowBG()
    {
        SetShown(background, true);
    }

    public void HideBg()
    {
        SetShown(background, false);
    }

    public void PlayFlashTriWhiteLoop()
    {
        SetShown(tri, true);
    }

    public void TurnOffTri()
    {
        SetShown(tri, false);
    }

    // The overlay goes away: logo, text, triangle and spinner.
    public void KillLoading()
    {
        SetShown(logo, false);
        SetShown(loadingText != null ? loadingText.gameObject : null, false);
        TurnOffTri();
        EndScan();
    }

    public void StartScan()
    {
        if (scanning != null)
        {
            scanning.gameObject.SetActive(true);
            scanning.StartAnim();
        }
    }

    public void EndScan()
    {
        if (scanning != null && scanning.gameObject.activeSelf)
        {
            scanning.StopAnim();
            scanning.gameObject.SetActive(false);
        }
    }

    public void StartFirmwareCircle()
    {
        if (firmwareCircle != null)
        {
            firmwareCircle.gameObject.SetActive(true);
            firmwareCircle.Init();
        }
    }

    public void StopFirmWareCircleHard()
    {
        if (firmwareCircle != null)
        {
            firmwareCircle.Stop();
            firmwareCircle.gameObject.SetActive(false);
        }
    }

    // The overlay is centred and fills the screen in both orientations: nothing to swap.
    public void ChangeOrientation()
    {
    }

    private static void SetShown(GameObject part, bool shown)
    {
        if (part != null)
        {
            part.SetActive(shown);
        }
    }
}
