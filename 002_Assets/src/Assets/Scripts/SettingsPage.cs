/*
 * Drives a settings screen that shows the device's hardware error status, a developer-mode toggle,
 * a cartridge info popup with per-channel fuel gauges and a best-by date, a scent debug panel, and
 * a device-rename popup built entirely in code. OnEnable rebuilds the status display from
 * AppManager's error bytes each time the page is shown. Cartridge texts are written only in
 * OnHandleResponse, from response packets delivered through MessageQueueManager. A cartridge
 * refresh event only sets a flag, which Update consumes on the next frame to call
 * RefreshCartridgeInfo. The developer-mode flag is saved to PlayerPrefs whenever the page is
 * disabled or destroyed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DG.Tweening;
using SELDEREX;
using SELDEREX.API;
using Shapes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SettingsPage : MonoBehaviour
{
    public Sprite DeviceStatusOkImage;

    public Sprite DeviceStatusErrorImage;

    public Button DeviceStatusPageOpenBtn;

    public Image DeviceStatusImage;

    public TMP_Text DeviceStatusText;

    public GameObject ErrorDisplayPopUp;

    public TMP_Text ErrorList;

    public Button ErrorDisplayPopUpCloseBtn;

    /// <summary>
    /// Starts as the full length of the error array, zero bytes included, and is reset to 0 for the
    /// lone no-cartridge code or an all-zero array; OpenErrorDisplayPopUp opens the list only while
    /// this is above zero.
    /// </summary>
    private int errorCount;

    public GameObject DevModePopUp;

    public TMP_Text DevModeText;

    public GameObject CartridgeInfoPopUp;

    public GameObject FuelGaugeArea;

    public GameObject CartridgeChannelFuelGaugePrefab;

    public Button CartridgeInfoPopUpOpenBtn;

    public Button CartridgeInfoPopUpCloseBtn;

    public TMP_Text CartridgeNameText;

    public TMP_Text CartridgeSKUText;

    public TMP_Text CartridgeFillDateText;

    public TMP_Text CartridgeBestByText;

    [Header("UI Panels")]
    public GameObject ScentDebugPanel;
    
    /// <summary>
    /// Set by the cartridge refresh event and consumed in Update, so any number of events in one
    /// frame produce a single refresh.
    /// </summary>
    private bool _needsUIRefresh = false;

    private bool _hasInitializedCartridgeInfo = false;

    /// <summary>
    /// A non-null _renamePopup means the rename popup is open; this blocks a second build and
    /// enables the Escape shortcut in Update.
    /// </summary>
    private GameObject _renamePopup;
    private TMP_InputField _renameInput;
    private Button _renameSubmitBtn;
    private Button _renameCancelBtn;

    private void OnEnable()
    {
        Singleton<AppManager>.Instance.CartridgeRefreshEvent.AddListener(OnCartridgeSwapDetected);
        DevModeText.text = (Singleton<AppManager>.Instance.isDevModeEnabled ? "Developer Mode: Enabled" : "Developer Mode: Disabled");
        Singleton<AppManager>.Instance.RefreshDevModeGameObjectListStates();
        List<int> list = new List<int>();
        // Loads the descriptions that GetErrorDescription returns below; it is reloaded on every
        // enable.
        ErrorLookup.LoadErrorCSV("IONX - Error Codes - V0.21.0 Error Codes");
        // Only a non-empty array reaches the per-byte checks below; an empty one reports OK and
        // sends an empty code list to analytics.
        if (Singleton<AppManager>.Instance.errorData?.Length == 0)
        {
            DeviceStatusImage.sprite = DeviceStatusOkImage;
            DeviceStatusText.text = "Device Status: OK";
            // Dividing a Color divides all four channels, so this gives (0, 0.5, 0, 0.5): a
            // darker, half-transparent green.
            DeviceStatusText.color = Color.green / 2f;
            DataAnalyticsEvents.ProcessCurrentHWErrors(new int[0], false);
            return;
        }
        DeviceStatusImage.sprite = DeviceStatusErrorImage;
        DeviceStatusText.text = "Device Status: Error";
        DeviceStatusText.color = Color.red / 2f;
        errorCount = Singleton<AppManager>.Instance.errorData.Length;
        ErrorList.text = "";
        byte[] errorData = Singleton<AppManager>.Instance.errorData;
        // Each byte is one code. A lone code 1 means no cartridge and shows the OK sprite with
        // yellow text. Any other nonzero code is listed with its description and collected. A zero
        // triggers a whole-array check. For example, [0,5,0] lists only 5 and keeps errorCount at
        // 3. [1] shows No Cartridge with an empty list. [1,5] lists both codes, because errorCount
        // is 2.
        foreach (byte b in errorData)
        {
            if (errorCount == 1 && b == 1)
            {
                DeviceStatusImage.sprite = DeviceStatusOkImage;
                DeviceStatusText.text = "Device Status: No Cartridge";
                DeviceStatusText.color = Color.yellow / 2f;
                errorCount = 0;
            }
            else if (b != 0)
            {
                string errorDescription = ErrorLookup.GetErrorDescription(b);
                ErrorList.text += $"{b} - {errorDescription}\n";
                list.Add(b);
            }
            else if (Array.TrueForAll(errorData, code => code == 0))
            {
                DeviceStatusImage.sprite = DeviceStatusOkImage;
                DeviceStatusText.text = "Device Status: OK";
                DeviceStatusText.color = Color.green / 2f;
                errorCount = 0;
            }
        }
        // Holds only the nonzero codes that were listed; the lone no-cartridge code is left out.
        DataAnalyticsEvents.ProcessCurrentHWErrors(list, false);
    }

    private void Start()
    {
        // Subscribed in Start and removed only in OnDestroy, so packets are handled while the page
        // is disabled too.
        MessageQueueManager.OnHandleResponse.AddListener(OnHandleResponse);
    }

    /// <summary>
    /// Reads the packet as: byte 1 is the message type, byte 2 a payload length used by the date
    /// messages, and the payload starts at byte 4. Packets need at least four bytes, since num is
    /// the packet length minus four.
    /// </summary>
    private void OnHandleResponse(byte[] packet)
    {
        MessageTypes messageTypes = (MessageTypes)packet[1];
        int num = packet.Length - 4;
        int num2 = packet[2];
        byte[] array = new byte[num];
        Array.Copy(packet, 4, array, 0, num);
        // This ASCII text of everything past byte 4 serves the SKU and name cases; the date cases
        // decode only the length from byte 2.
        string @string = Encoding.ASCII.GetString(array);
        switch (messageTypes)
        {
            case MessageTypes.RESPONSE_PACKSKU:
                CartridgeSKUText.text = "SKU: " + @string;
                break;
            case MessageTypes.RESPONSE_PACKFILLDATE:
            {
                // Decodes byte 2's count of bytes as UTF-8 and trims trailing NUL characters, so
                // zero padding does not show up in the label.
                string text = Encoding.UTF8.GetString(packet, 4, num2).TrimEnd(default(char));
                CartridgeFillDateText.text = "Fill Date: " + text;
                break;
            }
            case MessageTypes.RESPONSE_FIRST_USE_DATE:
            {
                // Gauges are rebuilt each time a first-use date arrives, so fuel levels refresh
                // together with the cartridge info.
                RefreshGauges();
                string text = Encoding.UTF8.GetString(packet, 4, num2).TrimEnd(default(char));
                // An empty date tells DeviceStatus to set the first-use date, and today's date is
                // used locally in the current culture's short format.
                if (text.Length == 0)
                {
                    DeviceStatus.instance.SetCartridgeFirstUseDate();
                    text = DateTime.Today.ToString("d");
                }
                // DateTime.Parse uses the current culture, matching the "d" format written above.
                // Best-by is three months later; AddMonths clamps to month ends, so the last day
                // of a 31-day month maps to the last day of a shorter target month.
                DateTime dateTime = DateTime.Parse(text);
                DateTime dateTime2 = dateTime.AddMonths(3);
                CartridgeBestByText.text = "Best By: " + dateTime2.ToString("d");
                // Only days strictly after best-by count as expired. The past-best-by analytics
                // event fires each time this response arrives while expired.
                if (DateTime.Today > dateTime2)
                {
                    CartridgeBestByText.color = Color.red;
                    DataAnalyticsEvents.RecordCartridgePastBestBy(DeviceStatus.instance.cartridgeSerial, DeviceStatus.instance.scentPackName, dateTime2.ToString("d"));
                }
                else
                {
                    CartridgeBestByText.color = Color.black;
                }
                break;
            }
            case MessageTypes.RESPONSE_PACKNAME:
                CartridgeNameText.text = "Name: " + @string;
                break;
            // Accepted and ignored here, though the payload was already copied and decoded above.
            case MessageTypes.RESPONSE_CHANNELNAMES:
            case MessageTypes.RESPONSE_NOZZLECOUNTS:
            case MessageTypes.RESPONSE_FUELLEVEL:
                break;
        }
    }

    private void Update()
    {
        // The flag is cleared before the refresh, so a swap during it schedules another pass on
        // the next frame.
        if (_needsUIRefresh && enabled)
        {
            _needsUIRefresh = false;
            RefreshCartridgeInfo();
        }
        // Uses the legacy Input manager for Escape, which closes the rename popup as Cancel does.
        if (_renamePopup != null && Input.GetKeyDown(KeyCode.Escape))
        {
            CloseRenamePopup();
        }
    }

    private void OnDisable()
    {
        // Saves developer mode as 1 or 0 each time the page is hidden; OnDestroy repeats this
        // along with unsubscribing.
        PlayerPrefs.SetInt("isDevModeEnabled", Singleton<AppManager>.Instance.isDevModeEnabled ? 1 : 0);
        PlayerPrefs.Save();
    }

    private void OnDestroy()
    {
        MessageQueueManager.OnHandleResponse.RemoveListener(OnHandleResponse);
        PlayerPrefs.SetInt("isDevModeEnabled", Singleton<AppManager>.Instance.isDevModeEnabled ? 1 : 0);
        PlayerPrefs.Save();
    }

    public void CloseErrorDisplayPopUp()
    {
        ErrorDisplayPopUp.SetActive(value: false);
    }

    public void OpenErrorDisplayPopUp()
    {
        // No popup opens while errorCount is 0, for example for the lone no-cartridge code or an
        // all-zero array.
        if (errorCount > 0)
        {
            ErrorDisplayPopUp.SetActive(value: true);
        }
    }

    public void OpenDevModePopUp()
    {
        DevModePopUp.SetActive(value: true);
    }

    public void CloseDevModePopUp()
    {

        // Closing this popup while developer mode is on turns it off, so the popup works as a
        // toggle; EnableDevMode is the only route that turns the mode on.
        if (Singleton<AppManager>.Instance.isDevModeEnabled)
        {
            Singleton<AppManager>.Instance.isDevModeEnabled = false;
            DevModePopUp.SetActive(value: false);
            DevModeText.text = "Developer Mode: Disabled";
            Singleton<AppManager>.Instance.RefreshDevModeGameObjectListStates();
            QuariraAnalyticsService.RecordDeveloperModeToggled(false, "legacy_ces_settings");
        }
        else
        {
            DevModePopUp.SetActive(value: false);
        }
    }

    public void EnableDevMode()
    {
        Singleton<AppManager>.Instance.isDevModeEnabled = true;
        Singleton<AppManager>.Instance.RefreshDevModeGameObjectListStates();
        DevModePopUp.SetActive(value: false);
        DevModeText.text = "Developer Mode: Enabled";
        QuariraAnalyticsService.RecordDeveloperModeToggled(true, "legacy_ces_settings");
    }

    private void OnCartridgeSwapDetected()
    {
        _needsUIRefresh = true;
    }

    private void RefreshCartridgeInfo()
    {
        // Updates slider names, then calls DeviceStatus for the serial, name, fill date and
        // first-use date; the popup texts are not written here.
        Singleton<EditableScentManager>.Instance.SetSliderNames();
        DeviceStatus.instance.GetCartridgeSerial();
        DeviceStatus.instance.GetCartridgeName();
        DeviceStatus.instance.GetCartridgeFillDate();
        DeviceStatus.instance.GetCartridgeFirstUseDate();
    }

    public void RefreshGauges()
    {
        // Destroy takes effect at the end of the frame, so childCount stays fixed while this loop
        // walks forward, and the new gauges exist beside the old ones until then.
        for (int i = 0; i < FuelGaugeArea.transform.childCount; i++)
        {
            UnityEngine.Object.Destroy(FuelGaugeArea.transform.GetChild(i).gameObject);
        }
        foreach (TubeData channelDatum in DeviceStatus.instance.channelData)
        {
            GameObject obj = UnityEngine.Object.Instantiate(CartridgeChannelFuelGaugePrefab, FuelGaugeArea.transform);
            // The fill is the first Image under the gauge's first child; its fillAmount shows the
            // remaining fraction.
            Image componentInChildren = obj.transform.GetChild(0).GetComponentInChildren<Image>();
            componentInChildren.color = channelDatum.color;
            // Each channel is treated as holding 6000 bursts. 1500 bursts gives 0.75, 6000 gives
            // 0, and higher counts go negative.
            float num = 1f - channelDatum.burstCount / 6000f;
            componentInChildren.fillAmount = num;
            obj.GetComponentInChildren<TMP_Text>().text = channelDatum.name;
            
            // fire analytics event on cartridge intensity depletion
            string text = "ChannelDepleted_" + DeviceStatus.instance.cartridgeSerial + "_" + channelDatum.name;
            // Depleted means a fill of at most 0.01, that is 5940 or more bursts. The PlayerPrefs
            // key per serial and channel makes the event fire once, and a refilled channel deletes
            // the key so it can fire again.
            if (num <= 0.01f)
            {
                if (PlayerPrefs.GetInt(text, 0) == 0)
                {
                    DataAnalyticsEvents.RecordCartridgeDepleted(DeviceStatus.instance.cartridgeSerial, DeviceStatus.instance.scentPackName, channelDatum.name);
                    PlayerPrefs.SetInt(text, 1);
                }
            }
            else
            {
                PlayerPrefs.DeleteKey(text);
            }
        }
    }

    public void OpenCartridgeInfoPopUp()
    {
        // Reopening for the same non-empty serial skips the refresh; an empty serial always
        // refreshes.
        if(DeviceStatus.instance.cartridgeSerial != "" && DeviceStatus.instance.cartridgeSerial == _lastCartridgeSerial)
        {
            CartridgeInfoPopUp.SetActive(value: true);
            return;
        }
        RefreshCartridgeInfo();
        _lastCartridgeSerial = DeviceStatus.instance.cartridgeSerial;
        CartridgeInfoPopUp.SetActive(value: true);
    }

    public void CloseCartridgeInfoPopUp()
    {
        CartridgeInfoPopUp.SetActive(value: false);
    }

    public void OpenScentDebugPanel()
    {
        if (ScentDebugPanel == null)
        {
            Debug.LogWarning("[SettingsPage] ScentDebugPanel reference is not set.");
            return;
        }
        ScentDebugPanel.SetActive(true);
        // The search includes inactive children. It only logs and does not initialize the grid
        // itself.
        if (ScentDebugPanel.GetComponentInChildren<ScentChannelGridUI>(true) != null)
        {
            Debug.Log("Grid UI found, initializing.");
            return;
        }
        Debug.LogWarning("[SettingsPage] No ScentChannelGridUI found under ScentDebugPanel.");
    }

    public void CloseScentDebugPanel()
    {
        if (ScentDebugPanel == null)
        {
            return;
        }
        ScentDebugPanel.SetActive(false);
    }

    public void OpenRenameDevicePopup()
    {
        // Only one rename popup exists at a time.
        if (_renamePopup != null) return;

        // Built under this object's transform. Anchors spanning 0 to 1 with zero offsets make it
        // fill its parent as a 60% black overlay.
        _renamePopup = new GameObject("RenameDevicePopup", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        _renamePopup.transform.SetParent(transform, false);

        RectTransform popupRect = _renamePopup.GetComponent<RectTransform>();
        popupRect.anchorMin = Vector2.zero;
        popupRect.anchorMax = Vector2.one;
        popupRect.offsetMin = Vector2.zero;
        popupRect.offsetMax = Vector2.zero;

        Image overlayImage = _renamePopup.GetComponent<Image>();
        overlayImage.color = new Color(0f, 0f, 0f, 0.6f);

        // A click on the dimmed area closes the popup. Clicks on the panel hit the panel's own
        // Image first and do not reach this button.
        Button overlayButton = _renamePopup.AddComponent<Button>();
        overlayButton.targetGraphic = overlayImage;
        overlayButton.onClick.AddListener(CloseRenamePopup);

        GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        panel.transform.SetParent(_renamePopup.transform, false);

        RectTransform panelRect = panel.GetComponent<RectTransform>();
        // The panel is a fixed 800 by 450 box centered on the overlay.
        panelRect.sizeDelta = new Vector2(800f, 450f);
        panelRect.anchorMin = panelRect.anchorMax = panelRect.pivot = new Vector2(0.5f, 0.5f);
        panelRect.anchoredPosition = Vector2.zero;
        panel.GetComponent<Image>().color = Color.white;

        GameObject inputGO = new GameObject("DeviceNameInput", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(TMP_InputField));
        inputGO.transform.SetParent(panel.transform, false);
        RectTransform inputRect = inputGO.GetComponent<RectTransform>();
        // The input field spans 10 to 90% of the panel's width and 60 to 80% of its height.
        inputRect.anchorMin = new Vector2(0.1f, 0.6f);
        inputRect.anchorMax = new Vector2(0.9f, 0.8f);
        inputRect.offsetMin = inputRect.offsetMax = Vector2.zero;

        Image inputImage = inputGO.GetComponent<Image>();
        inputImage.color = new Color(0.95f, 0.95f, 0.95f);

        _renameInput = inputGO.GetComponent<TMP_InputField>();

        GameObject placeholderGO = new GameObject("Placeholder", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        placeholderGO.transform.SetParent(inputGO.transform, false);
        RectTransform placeholderRect = placeholderGO.GetComponent<RectTransform>();
        placeholderRect.anchorMin = Vector2.zero;
        placeholderRect.anchorMax = Vector2.one;
        placeholderRect.offsetMin = placeholderRect.offsetMax = Vector2.zero;

        TextMeshProUGUI placeholderText = placeholderGO.GetComponent<TextMeshProUGUI>();
        placeholderText.text = "Enter new device name";
        placeholderText.fontSize = 20f;
        placeholderText.color = Color.gray;
        placeholderText.alignment = TextAlignmentOptions.Center;

        // The input field draws nothing until its placeholder and textComponent are assigned to
        // these child texts.
        _renameInput.placeholder = placeholderText;

        GameObject textGO = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        textGO.transform.SetParent(inputGO.transform, false);
        RectTransform textRect = textGO.GetComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = textRect.offsetMax = Vector2.zero;

        TextMeshProUGUI textComponent = textGO.GetComponent<TextMeshProUGUI>();
        textComponent.fontSize = 20f;
        textComponent.color = Color.black;
        textComponent.alignment = TextAlignmentOptions.Center;

        _renameInput.textComponent = textComponent;

        GameObject buttonContainer = new GameObject("ButtonContainer", typeof(RectTransform));
        buttonContainer.transform.SetParent(panel.transform, false);
        RectTransform containerRect = buttonContainer.GetComponent<RectTransform>();
        // The buttons share the band from 10 to 45% of the panel's height. Submit takes the left
        // 48% and Cancel the right 48%, leaving a 4% gap.
        containerRect.anchorMin = new Vector2(0.05f, 0.1f);
        containerRect.anchorMax = new Vector2(0.95f, 0.45f);
        containerRect.offsetMin = containerRect.offsetMax = Vector2.zero;

        GameObject submitGO = new GameObject("SubmitButton", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        submitGO.transform.SetParent(buttonContainer.transform, false);
        RectTransform submitRect = submitGO.GetComponent<RectTransform>();
        submitRect.anchorMin = new Vector2(0f, 0f);
        submitRect.anchorMax = new Vector2(0.48f, 1f);
        submitRect.offsetMin = submitRect.offsetMax = Vector2.zero;
        submitGO.GetComponent<Image>().color = new Color(0.2f, 0.6f, 1f);
        _renameSubmitBtn = submitGO.GetComponent<Button>();

        GameObject submitText = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        submitText.transform.SetParent(submitGO.transform, false);
        RectTransform submitTextRect = submitText.GetComponent<RectTransform>();
        submitTextRect.anchorMin = Vector2.zero;
        submitTextRect.anchorMax = Vector2.one;
        submitTextRect.offsetMin = submitTextRect.offsetMax = Vector2.zero;
        TextMeshProUGUI submitTextComp = submitText.GetComponent<TextMeshProUGUI>();
        submitTextComp.text = "Submit";
        submitTextComp.fontSize = 20f;
        submitTextComp.color = Color.white;
        submitTextComp.alignment = TextAlignmentOptions.Center;

        GameObject cancelGO = new GameObject("CancelButton", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        cancelGO.transform.SetParent(buttonContainer.transform, false);
        RectTransform cancelRect = cancelGO.GetComponent<RectTransform>();
        cancelRect.anchorMin = new Vector2(0.52f, 0f);
        cancelRect.anchorMax = new Vector2(1f, 1f);
        cancelRect.offsetMin = cancelRect.offsetMax = Vector2.zero;
        cancelGO.GetComponent<Image>().color = new Color(0.6f, 0.6f, 0.6f);
        _renameCancelBtn = cancelGO.GetComponent<Button>();

        GameObject cancelText = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        cancelText.transform.SetParent(cancelGO.transform, false);
        RectTransform cancelTextRect = cancelText.GetComponent<RectTransform>();
        cancelTextRect.anchorMin = Vector2.zero;
        cancelTextRect.anchorMax = Vector2.one;
        cancelTextRect.offsetMin = cancelTextRect.offsetMax = Vector2.zero;
        TextMeshProUGUI cancelTextComp = cancelText.GetComponent<TextMeshProUGUI>();
        cancelTextComp.text = "Cancel";
        cancelTextComp.fontSize = 20f;
        cancelTextComp.color = Color.white;
        cancelTextComp.alignment = TextAlignmentOptions.Center;

        // The name is trimmed first, so blank or whitespace-only input closes the popup without
        // renaming.
        _renameSubmitBtn.onClick.AddListener(() =>
        {
            string newName = _renameInput.text.Trim();
            if (!string.IsNullOrEmpty(newName))
            {
                DeviceStatus.instance.SetDeviceName(newName);
            }
            CloseRenamePopup();
        });

        _renameCancelBtn.onClick.AddListener(CloseRenamePopup);

        // Focuses the field so the user can type at once.
        _renameInput.ActivateInputField();
    }

    private void CloseRenamePopup()
    {
        if (_renamePopup != null)
        {
            // Destroying the root removes the whole popup hierarchy with its listeners. Nulling
            // the field lets OpenRenameDevicePopup build it again.
            Destroy(_renamePopup);
            _renamePopup = null;
        }
    }

    /// <summary>
    /// The serial of the last cartridge whose info was refreshed on open; it starts empty, so the
    /// first open always refreshes.
    /// </summary>
    private string _lastCartridgeSerial = "";
}
