/*
 * Drives the main menu. It swaps between portrait and landscape layouts, routes button clicks by
 * name to screens, and polls the connection every frame. CheckConnection compares
 * ConnectionManager's flag with a cached copy. Only when they differ does it toggle the
 * connection-dependent buttons and relabel both connect buttons. Clicks arrive from MainMenuButton
 * through the static instance set in Start.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SELDEREX;

public class MainMenu : MonoBehaviour
{
    public static MainMenu instance;
    [SerializeField] GameObject portrait, landscape;
    [SerializeField] GameObject ConnectBtn_P, ConnectBtn_L;
    [SerializeField] Button[] connectionActiveButtons;
    /// <summary>
    /// Starts true, so a disconnected state on the first frame counts as a change and disables the
    /// buttons. If the app is already connected, nothing runs until the state changes.
    /// </summary>
    bool isConnected = true;
    void Start()
    {
        instance = this;
    }

    

    void Update()
    {
        CheckConnection();
    }

    public void ChangeOrientation()
    {
        if(Orientation.instance.isPortrait)
        {
            landscape.SetActive(false);
            portrait.SetActive(true);
        }
        else
        {
            landscape.SetActive(true);
            portrait.SetActive(false);
        }
    }

    public void OnClick(string str)
    {
        if(str == "Connect")
        {
            // While connected, the same button disconnects instead of opening the connect screen.
            if (ConnectionManager.instance.isConnected)
            {
                ConnectionManager.instance.Disconnect();
                return;
            }

            ScreenManager.instance.LoadScreen("Screen_" + str);
        }
        else if(str == "Device_Status")
        {
            ScreenManager.instance.LoadScreen("Screen_" + str);
        }
        else if(str == "Privacy_Policy")
        {
            Application.OpenURL("https://docs.vendor.example/software-license/#privacy-policy-ion-admin-app");
        }
        else
        {
            ScreenManager.instance.LoadScreen("Screen_" + str);
        }
    }

    void CheckConnection()
    {
        // Acting only on a change keeps the per-frame poll from rewriting button state and labels
        // on every frame.
        if (ConnectionManager.instance.isConnected != isConnected)
        {
            isConnected = ConnectionManager.instance.isConnected;
            if(isConnected)
            {
                EnableButtons();
                ConnectBtn_L.GetComponent<MainMenuButton>().UpdateButtonName("DISCONNECT");
                ConnectBtn_P.GetComponent<MainMenuButton>().UpdateButtonName("DISCONNECT");
            }
            else
            {
                DisableButtons();
                ConnectBtn_L.GetComponent<MainMenuButton>().UpdateButtonName("CONNECT");
                ConnectBtn_P.GetComponent<MainMenuButton>().UpdateButtonName("CONNECT");
            }
        }
    }

    void EnableButtons()
    {
        foreach (Button button in connectionActiveButtons)
        {
            button.interactable = true;
        }
    }

    void DisableButtons()
    {
        foreach (Button button in connectionActiveButtons)
        {
            button.interactable = false;
        }
    }
}
