/*
 * A slide-in side menu driven by string commands. Toggle flips isOpen and uses DOTween to slide
 * the menu's anchored X to 0 or 500 over 0.25 seconds, showing blockButton while the menu is open.
 * DoFunction sends a command to ScreenManager navigation or quits the app, then always calls
 * Toggle. Start publishes this component as the static instance and hides the debug button unless
 * the app is internal.
 */
using DG.Tweening;
using UnityEngine;

public class HamburgerMenu : MonoBehaviour
{
    public static HamburgerMenu instance;
    public bool isOpen;
    public GameObject menu;

    [SerializeField] GameObject buttons;
    [SerializeField] GameObject backButton;
    [SerializeField] GameObject mainMenuButton;
    [SerializeField] GameObject debugButton;
    [SerializeField] GameObject closeButton;
    [SerializeField] GameObject updateButton;
    [SerializeField] GameObject blockButton;

    void Start()
    {
        instance = this;
        Init();
    }

    void Init()
    {
        if (!DeviceStatus.instance.internalApp)
        {
            debugButton.SetActive(false);
        }
    }

    public void DoFunction(string str)
    {
        Debug.Log("DoFunction: " + str);
        if (str == "BACK")
        {
            ScreenManager.instance.Back();
        }
        else if (str == "Main Menu")
        {
            ScreenManager.instance.LoadScreen("Screen_Main_Menu", "");
        }
        else if (str == "CLOSE")
        {
            Application.Quit();
        }
        else if (str == "UPDATE")
        {
            ScreenManager.instance.LoadScreen("Screen_Intro", "");
        }
        // This runs for every string, including unmatched ones, so any command flips the menu
        // state.
        Toggle();
    }

    public void Toggle()
    {
        Debug.Log("Toggle");
        if (!isOpen)
        {
            // Back-button visibility is refreshed only on opening, using the history as it is at
            // that moment.
            CheckBackButton();

            menu.GetComponent<RectTransform>().DOAnchorPosX(0, 0.25f);
            blockButton.SetActive(true);
            isOpen = true;
        }
        else
        {
            menu.GetComponent<RectTransform>().DOAnchorPosX(500, 0.25f);
            blockButton.SetActive(false);
            isOpen = false;
        }
    }

    void CheckBackButton()
    {
        if (backButton == null)
        {
            // If backButton is not assigned, it is found by name under buttons.
            backButton = buttons.transform.Find("BACK").gameObject;
        }

        // Fewer than two history entries means there is no earlier screen to return to.
        if (ScreenManager.instance.screenHistory.Count < 2)
        {
            backButton.SetActive(false);
        }
        else
        {
            backButton.SetActive(true);
        }
    }
}
