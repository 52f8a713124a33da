using TMPro;
using UnityEngine;
using UnityEngine.UI;

// One row of a detected-device list (mobile scanning, pairing and select pages; desktop connect page): the device
// name, an optional connect button, a connecting spinner and a paired check mark. Parts that are not assigned are
// found by name inside the row ("Name", "Connect", "Spinner"/"Loading", "Check").
[DisallowMultipleComponent]
public class MobileDetectedDeviceRowView : MonoBehaviour
{
    [SerializeField] private TMP_Text deviceNameText;
    [SerializeField] private Button connectButton;
    [SerializeField] private GameObject spinner;
    [SerializeField] private GameObject checkIcon;

    private Button selectButton;

    public TMP_Text DeviceNameText => deviceNameText;
    public Button ConnectButton => connectButton;
    public GameObject Spinner => spinner;
    public GameObject CheckIcon => checkIcon;

    public void ResolveBindings()
    {
        if (deviceNameText == null)
        {
            deviceNameText = FindNameText();
        }

        if (connectButton == null)
        {
            connectButton = FindChildButton("connect");
        }

        if (spinner == null)
        {
            spinner = FindChildObject("spinner") ?? FindChildObject("loading");
        }

        if (checkIcon == null)
        {
            checkIcon = FindChildObject("check");
        }
    }

    // The button that acts on the row: its connect button, or the whole row made clickable.
    public Button EnsurePrimaryActionButton()
    {
        ResolveBindings();
        return connectButton != null ? connectButton : EnsureSelectButton();
    }

    // Makes the whole row a button (a transparent raycast target when the row has no image).
    public Button EnsureSelectButton()
    {
        if (selectButton != null)
        {
            return selectButton;
        }

        selectButton = GetComponent<Button>();
        if (selectButton == null)
        {
            selectButton = gameObject.AddComponent<Button>();
        }

        Image background = GetComponent<Image>();
        if (background == null)
        {
            background = gameObject.AddComponent<Image>();
            background.color = Color.clear;
        }
        background.raycastTarget = true;
        selectButton.targetGraphic = background;
        return selectButton;
    }

    public void SetActionInteractable(bool interactable)
    {
        if (connectButton != null)
        {
            connectButton.interactable = interactable;
        }

        if (selectButton != null)
        {
            selectButton.interactable = interactable;
        }
    }

    public void SetConnectingVisual(bool connecting)
    {
        if (spinner != null && spinner.activeSelf != connecting)
        {
            spinner.SetActive(connecting);
        }
    }

    // connecting: spinner; paired: check mark; showAction: the connect button stays visible (rows that cannot be
    // acted on any more, e.g. the ones not chosen while another device connects, hide it).
    public void SetStatusVisual(bool connecting, bool paired, bool showAction)
    {
        SetConnectingVisual(connecting);

        bool showCheck = paired && !connecting;
        if (checkIcon != null && checkIcon.activeSelf != showCheck)
        {
            checkIcon.SetActive(showCheck);
        }

        if (connectButton != null && connectButton.gameObject != gameObject && connectButton.gameObject.activeSelf != showAction)
        {
            connectButton.gameObject.SetActive(showAction);
        }
    }

    private TMP_Text FindNameText()
    {
        TMP_Text[] texts = GetComponentsInChildren<TMP_Text>(true);
        foreach (TMP_Text text in texts)
        {
            if (text.name.ToLowerInvariant().Contains("name"))
            {
                return text;
            }
        }

        foreach (TMP_Text text in texts)
        {
            if (text.GetComponentInParent<Button>() == null)
            {
                return text;
            }
        }

        return texts.Length > 0 ? texts[0] : null;
    }

    private Button FindChildButton(string namePart)
    {
        foreach (Button button in GetComponentsInChildren<Button>(true))
        {
            if (button.gameObject != gameObject && button.name.ToLowerInvariant().Contains(namePart))
            {
                return button;
            }
        }
        return null;
    }

    private GameObject FindChildObject(string namePart)
    {
        foreach (Transform child in GetComponentsInChildren<Transform>(true))
        {
            if (child != transform && child.name.ToLowerInvariant().Contains(namePart))
            {
                return child.gameObject;
            }
        }
        return null;
    }
}
