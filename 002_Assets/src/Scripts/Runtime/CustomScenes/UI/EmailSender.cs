/*
 * Gates a reset of the user's saved data behind a numeric PIN typed into an input field, using a
 * Button component on the same object as the trigger. Enabling hooks up the click handler and
 * clears and focuses the field. Disabling restores the cached header texts, re-enables the
 * controls and unhooks the handler. A click with no scenes and no scents saved shakes the field
 * and shows the no-content notice. A matching PIN loads the saved scenes file, logs it as indented
 * JSON, then clears the saved data and the UI's user content, while any other input shakes the
 * field and shows the wrong-PIN notice.
 */
using DG.Tweening;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELDEREX.OpenVR;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class EmailSender : MonoBehaviour
{
    [SerializeField] private TMPro.TMP_InputField inputField;
    [SerializeField] private TMPro.TMP_Text title;
    [SerializeField] private TMPro.TMP_Text subheader;
    [SerializeField] private GameObject wrongPin;
    [SerializeField] private GameObject noContent;
    private string originalTitle;
    private string originalSubheader;
    private string warningTitle = "Data Send Failure";
    private string warningSubheader = "We couldn't send this data event, please wait and try again.";
    private string sendingTitle = "Sending Data";
    private static readonly int Passcode = 6878;
    private UnityEngine.UI.Button _button;
    private void Awake()
    {
        _button = GetComponent<UnityEngine.UI.Button>();
        // Both header texts are cached in Awake so RestoreDefaults can put back whatever text the
        // inspector assigned.
        originalTitle = title.text;
        originalSubheader = subheader.text;
        
    }
    
    private void OnEnable()
    {
        // This is paired with the removal in OnDisable, so repeated enable cycles never stack
        // duplicate ShareJson calls on one click.
        _button.onClick.AddListener(ShareJson);
        inputField.text = "";
        inputField.Select();
    }

    private void OnDisable()
    {
        RestoreDefaults();
        _button.onClick.RemoveListener(ShareJson);
    }


    [UsedImplicitly]
    public void ShareJson()
    {
        // Only blocks when both collections are empty; if either holds an item, the PIN check
        // runs.
        if(Singleton<SavedDataManager>.Instance.MyScenes.Count==0&&Singleton<SavedDataManager>.Instance.UserScents.Count==0)
        {
            Debug.Log($"User tried resetting application without content to send. Ignoring.");
            // DOTween shakes the field's position for 0.25 seconds with a strength of 10.
            inputField.transform.DOShakePosition(.25f,10);
            noContent.SetActive(true);
            return;
        }
        // The raw text is compared with the integer's decimal string, so surrounding spaces or
        // extra leading zeros fail the match.
        if (inputField.text == Passcode.ToString())
        {
            
            //First get the UsersScenes data before clearing it
            bool success = FileManager.LoadFromFile("UserScenes.dat", out var jsonString);
            var jsonData = JObject.Parse(jsonString);

            // The parsed object is re-serialized with indentation purely for the log line below.
            string jsonFormatted = JsonConvert.SerializeObject(jsonData, Newtonsoft.Json.Formatting.Indented);
            Debug.Log($"sending"+jsonFormatted);
            
            //After obtaining data we can clear it.
            Singleton<SavedDataManager>.Instance.ClearUserData();
            Singleton<UIManager>.Instance.ClearUserContent();
        }
        else
        {
            //Wrong passcode
            inputField.transform.DOShakePosition(.25f,10);
            wrongPin.SetActive(true);
            Debug.Log($"We stopped and we're not clearing anything");
        }
    }

    private void RestoreDefaults()
    {
        title.text = originalTitle;
        subheader.text = originalSubheader;
        _button.interactable = true;
        inputField.gameObject.SetActive(true);
        inputField.interactable = true;
    }

}
