/*
 * Decides portrait versus landscape from the attached RectTransform's size, calls
 * ChangeOrientation on several screen components, then swaps the matching backgrounds and smoke
 * objects. It runs once at Start, which also publishes the static instance, and again whenever the
 * rect's dimensions change.
 */
using UnityEngine;

public class Orientation : MonoBehaviour
{
    RectTransform rectTransform;
    public bool isPortrait;

    public static Orientation instance;
    public GameObject deviceScreen;
    public GameObject mainMenuScreen;
    public GameObject mixer;
    [SerializeField] GameObject landscapeBG;
    [SerializeField] GameObject portraitBG;
    [SerializeField] GameObject landscapeSmoke;
    [SerializeField] GameObject portraitSmoke;
    [SerializeField] GameObject adminDebug;
    [SerializeField] GameObject screenIntroBG;

    void Start()
    {
        instance = this;
        rectTransform = GetComponent<RectTransform>();

        SetOrientation();
    }

    void SetOrientation()
    {
        // Dimension-change callbacks can arrive before Start assigns rectTransform, so those early
        // calls do nothing.
        if (rectTransform == null)
        {
            return;
        }

        // Width less than height means portrait; a square rect counts as landscape.
        isPortrait = rectTransform.rect.width < rectTransform.rect.height;

        deviceScreen.GetComponent<MyScreen_Device_Status>().ChangeOrientation();
        mainMenuScreen.GetComponent<MainMenu>().ChangeOrientation();
        mixer.GetComponent<MFGMixer>().ChangeOrientation();
        screenIntroBG.GetComponent<BgOrientation>().ChangeOrientation();
        LoadingLogo.instance.ChangeOrientation();

        landscapeBG.SetActive(!isPortrait);
        portraitBG.SetActive(isPortrait);
        landscapeSmoke.SetActive(!isPortrait);
        portraitSmoke.SetActive(isPortrait);
    }

    private void OnRectTransformDimensionsChange()
    {
        SetOrientation();
    }
}
