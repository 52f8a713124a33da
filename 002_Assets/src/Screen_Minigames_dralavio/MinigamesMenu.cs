/*
 * Minigames menu screen built on UI Toolkit. Init forces landscape, remembering the previous
 * orientation for OnDisable to restore, and defers setup by a frame. Setup finds the device status
 * elements, shows the connection state once, and wires the play button to load the scent-match
 * screen. A click can reach a button's action by two routes, the Button's clicked event and a
 * manual hit test on mouse down in Update; the manualClickHandled flag makes one click run the
 * action only once.
 */
using SELDEREX;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Minigames menu screen controller using UI Toolkit.
/// Attach to the Minigames menu screen's UIDocument GameObject.
/// Handles navigation to each minigame's select screen.
/// </summary>
public class MinigamesMenu : MyScreen
{
    [SerializeField] private UIDocument uiDocument;
    [SerializeField] private VisualTreeAsset uxml;
    [SerializeField] private StyleSheet uss;

    private VisualElement root;
    private VisualElement deviceStatusDot;
    private Label deviceStatusLabel;
    /// <summary>
    /// Button name to action, shared by the clicked handler and the manual hit test.
    /// </summary>
    private readonly Dictionary<string, System.Action> buttonActions = new Dictionary<string, System.Action>();
    private bool uiReady;
    private bool manualClickHandled;
    private ScreenOrientation previousOrientation;

    public override void Init(string specialMess = "")
    {
        previousOrientation = Screen.orientation;
        Screen.orientation = ScreenOrientation.LandscapeLeft;
        // Keeps Update from hit testing until the deferred setup has finished.
        uiReady = false;
        StartCoroutine(SetupUIDeferred());
    }

    public override void Init()
    {
        Init("");
    }

    /// <summary>
    /// The refresh flag is ignored; this runs the same setup as Init().
    /// </summary>
    public override void Init(bool shouldRefresh)
    {
        Init("");
    }

    private IEnumerator SetupUIDeferred()
    {
        // Waits one frame so setup runs after the current frame's enable and start calls.
        yield return null;

        if (uiDocument == null)
        {
            uiDocument = GetComponent<UIDocument>();
        }

        // Let the root grow to fill the panel so the UI is visible even if the UIDocument is not set up in the editor
        if (uiDocument != null && uiDocument.rootVisualElement != null)
        {
            uiDocument.rootVisualElement.style.flexGrow = 1; 
        }

        // Ensure PanelEventHandler exists for event processing
        if (GetComponent<PanelEventHandler>() == null)
        {
            gameObject.AddComponent<PanelEventHandler>();
        }

        SetupUI();
        UpdateDeviceStatus();
        uiReady = true;
    }

    private void SetupUI()
    {
        if (uiDocument == null)
        {
            Debug.LogError("[MinigamesMenu] uiDocument is null!");
            return;
        }

        var docRoot = uiDocument.rootVisualElement;
        if (docRoot == null)
        {
            Debug.LogError("[MinigamesMenu] rootVisualElement is null!");
            return;
        }

        // Uses an element named root when the layout has one, otherwise the document root itself.
        root = docRoot.Q("root") ?? docRoot;

        deviceStatusDot = root.Q("device-status-dot");
        deviceStatusLabel = root.Q<Label>("device-status-label");

        WireButton("btn-play-match", () =>
        {
            if (ScreenManager.instance != null)
            {
                ScreenManager.instance.LoadScreen("Screen_ScentMatch", "");
            }
        });

        Debug.Log("[MinigamesMenu] UI setup complete.");
    }

    private void WireButton(string name, System.Action action)
    {
        var button = root.Q<Button>(name);
        if (button != null)
        {
            button.clicked += () =>
            {
                // If the manual hit test already ran this action for the current press, the flag
                // is consumed here and the event is dropped, so the action does not run twice.
                if (manualClickHandled)
                {
                    manualClickHandled = false;
                    return;
                }
                action();
            };
            // Registered only when the button exists; a second button with the same name replaces
            // the entry.
            buttonActions[name] = action;
        }
        else
        {
            Debug.LogWarning($"[MinigamesMenu] Button '{name}' not found!");
        }
    }

    private bool IsDeviceConnected()
    {
        return ConnectionManager.instance != null && ConnectionManager.instance.isConnected;
    }

    private void UpdateDeviceStatus()
    {
        bool connected = IsDeviceConnected();

        if (deviceStatusDot != null)
        {
            deviceStatusDot.RemoveFromClassList("device-connected");
            deviceStatusDot.RemoveFromClassList("device-disconnected");
            // Both classes are removed first so exactly one state class remains.
            deviceStatusDot.AddToClassList(connected ? "device-connected" : "device-disconnected");
        }

        if (deviceStatusLabel != null)
        {
            deviceStatusLabel.text = connected ? "Device connected" : "No device — games use text hints";
        }
    }

    private void Update()
    {
        if (Input.GetMouseButtonDown(0) && uiReady)
        {
            // Clears a flag left over from an earlier press whose clicked event never came.
            manualClickHandled = false;
            HandleManualClick();
        }
    }

    private void HandleManualClick()
    {
        if (uiDocument == null) return;

        var docRoot = uiDocument.rootVisualElement;
        if (docRoot == null) return;

        var panel = docRoot.panel;
        if (panel == null) return;

        // Input is bottom-left origin; UI Toolkit is top-left origin
        Vector2 screenPos = Input.mousePosition;
        screenPos.y = Screen.height - screenPos.y;

        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, screenPos);
        // Pick returns the topmost element under the point, which may be a child element inside a
        // button.
        VisualElement picked = panel.Pick(panelPos);

        if (picked == null) return;

        // Walk up the visual tree to find a registered button
        VisualElement current = picked;
        while (current != null)
        {
            // The first ancestor that is a named Button with a registered action wins, and the
            // search stops there.
            if (current is Button btn && !string.IsNullOrEmpty(current.name) &&
                buttonActions.TryGetValue(current.name, out System.Action action))
            {
                Debug.Log($"[MinigamesMenu] Manual click -> button '{current.name}'");
                manualClickHandled = true;
                action();
                break;
            }
            current = current.parent;
        }
    }

    private void OnDisable()
    {
        // Skipped when the field still holds its default value, as when Init never ran.
        if (previousOrientation != default(ScreenOrientation))
        {
            Screen.orientation = previousOrientation;
        }
    }
}
