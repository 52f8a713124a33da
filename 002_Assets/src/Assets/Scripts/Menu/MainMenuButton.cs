/*
 * Labels a main-menu button and reports its clicks to MainMenu by the object's name. Start first
 * hides or tints the button when the screen it opens is marked internal, then sets its text.
 * MainMenu can later overwrite that text through UpdateButtonName.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MainMenuButton : MonoBehaviour
{
    [SerializeField] string friendlyName = "";
    [SerializeField] TextMeshProUGUI text;
    private string buttonName;
    [SerializeField] Color internalColor;

    void Start()
    {
        CheckInternalApp();
        InitButtonNames();
    }

    void CheckInternalApp()
    {
        // This button opens no screen, so there is no screen to look up.
        if(gameObject.name == "Privacy_Policy") return;

        MyScreen screen = ScreenManager.instance.GetScreen("Screen_" + gameObject.name).GetComponent<MyScreen>();
        if(screen.internalApp)
        {
            if (DeviceStatus.instance.internalApp)
            {
                GetComponent<Image>().color = internalColor;
            }
            else
            {
                gameObject.SetActive(false);
            }
                
        }
    }

    void InitButtonNames()
    {
        if (friendlyName != "")
        {
            buttonName = friendlyName;
        }
        else
        {
            // With no friendly name, an object named "Device_Status" becomes "DEVICE STATUS": each
            // part is upper-cased and the parts are joined with single spaces.
            string[] str = gameObject.name.Split('_');
            buttonName = "";
            for (int i = 0; i < str.Length; i++)
            {
                buttonName += str[i].ToUpper();
                if (i + 1 < str.Length)
                {
                    buttonName += " ";
                }
            }
        }
        text.text = buttonName;
    }

    public void UpdateButtonName(string str)
    {
        buttonName = str;
        text.text = buttonName;
    }

    public void OnClick()
    {
        MainMenu.instance.OnClick(gameObject.name);

    }
}
