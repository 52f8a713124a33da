/*
 * Builds a small UI Toolkit log panel in code one frame after Start, then shows a capped, fading
 * list of rows for scent play, stop and info events, with a connection indicator. Other code
 * reaches it through the static instance and calls the public Log methods. Each of those returns
 * early when the overlay is disabled, and LogPlayOdor and LogStopScent first refresh the status by
 * polling ConnectionManager. AddEntry appends a row to both the entries list and the visual
 * container. Update fades rows out and removes them from both. Calls made before the UI exists are
 * dropped, not queued.
 */
using SELDEREX;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// In-app debug overlay for realtime troubleshooting without logcat.
/// Shows: last command sent, intensity, connection status, channel activity.
/// Visible in VR headset — no ADB needed.
/// </summary>
public class ScentDebugOverlay : MonoBehaviour
{
    /// <summary>
    /// Overwritten by every Awake, so with several instances only the last one awakened is
    /// referenced.
    /// </summary>
    public static ScentDebugOverlay instance;

    /// <summary>
    /// When false, Start builds nothing and every Log method returns at once.
    /// </summary>
    [SerializeField] private bool enableOverlay = true;

    [SerializeField] private UIDocument uiDocument;

    private VisualElement overlayRoot;
    private VisualElement logContainer;
    private Label statusLabel;
    private VisualElement statusDot;
    private ScrollView scrollView;

    /// <summary>
    /// Rows currently shown, oldest first, kept in the same order as the children of logContainer
    /// because both are appended and removed together.
    /// </summary>
    private readonly List<LogEntry> entries = new List<LogEntry>();
    private const int MaxEntries = 20;
    /// <summary>
    /// Seconds a row stays fully opaque before it starts its two-second fade in Update.
    /// </summary>
    private const float FadeTime = 4f;
    private enum EntryType { Play, Stop, Info }

    private struct LogEntry
    {
        public VisualElement element;
        public float timestamp;
    }

    // ---- Init ----

    void Awake() { instance = this; }

    /// <summary>
    /// If no UIDocument is assigned or found on this GameObject, logContainer stays null, so every
    /// later AddEntry does nothing.
    /// </summary>
    void Start()
    {
        if (!enableOverlay) return;
        if (uiDocument == null) uiDocument = GetComponent<UIDocument>();
        if (uiDocument == null) { Debug.LogError("[ScentDebugOverlay] No UIDocument found!"); return; }

        StartCoroutine(BuildUIDeferred());
    }

    /// <summary>
    /// Only shows or hides an overlay that was already built; if enableOverlay was false at Start,
    /// turning it on later shows nothing because no UI exists.
    /// </summary>
    void OnValidate()
    {
        if (overlayRoot != null)
            overlayRoot.style.display = enableOverlay ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // Wait one frame so UIDocument has a valid panel
    System.Collections.IEnumerator BuildUIDeferred()
    {
        // Waits one frame before reading rootVisualElement.
        yield return null;

        var root = uiDocument.rootVisualElement;
        if (root == null) yield break;

        // Ensure document root fills screen and lets touches through
        root.style.flexGrow = 1;
        // Ignore picking here and on every element built below lets pointer events fall through
        // the panel to what lies behind it.
        root.pickingMode = PickingMode.Ignore;

        // ====== Overlay container ======
        var overlay = new VisualElement();
        overlay.name = "debug-overlay";
        overlay.pickingMode = PickingMode.Ignore;
        // Absolute placement pins the panel 8 px from the bottom-right corner, 260 px wide and at
        // most 200 px tall.
        overlay.style.position = Position.Absolute;
        overlay.style.right = 8;
        overlay.style.bottom = 8;
        overlay.style.width = 260;
        overlay.style.maxHeight = 200;
        overlay.style.backgroundColor = new Color(0.07f, 0.07f, 0.12f, 0.88f);
        overlay.style.borderTopLeftRadius = 8;
        overlay.style.borderTopRightRadius = 8;
        overlay.style.borderBottomLeftRadius = 8;
        overlay.style.borderBottomRightRadius = 8;
        overlay.style.paddingTop = 6;
        overlay.style.paddingBottom = 6;
        overlay.style.paddingLeft = 10;
        overlay.style.paddingRight = 10;
        overlay.style.borderTopWidth = 1;
        overlay.style.borderBottomWidth = 1;
        overlay.style.borderLeftWidth = 1;
        overlay.style.borderRightWidth = 1;
        overlay.style.borderTopColor = new Color(0.6f, 0.49f, 1f, 0.5f);
        overlay.style.borderBottomColor = new Color(0.6f, 0.49f, 1f, 0.5f);
        overlay.style.borderLeftColor = new Color(0.6f, 0.49f, 1f, 0.5f);
        overlay.style.borderRightColor = new Color(0.6f, 0.49f, 1f, 0.5f);

        // Status header
        var header = new VisualElement();
        header.pickingMode = PickingMode.Ignore;
        header.style.flexDirection = FlexDirection.Row;
        header.style.alignItems = Align.Center;
        header.style.marginBottom = 4;

        var titleLabel = new Label("SELDEREX BLE Debug");
        titleLabel.pickingMode = PickingMode.Ignore;
        titleLabel.style.color = new Color(0.6f, 0.49f, 1f);
        titleLabel.style.fontSize = 10;
        titleLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        titleLabel.style.flexGrow = 1;
        header.Add(titleLabel);

        // A 6 by 6 square with a corner radius of 3 draws as a circle; its colour is set in
        // UpdateConnectionStatus.
        statusDot = new VisualElement();
        statusDot.pickingMode = PickingMode.Ignore;
        statusDot.style.width = 6;
        statusDot.style.height = 6;
        statusDot.style.borderTopLeftRadius = 3;
        statusDot.style.borderTopRightRadius = 3;
        statusDot.style.borderBottomLeftRadius = 3;
        statusDot.style.borderBottomRightRadius = 3;
        statusDot.style.marginRight = 4;
        header.Add(statusDot);

        statusLabel = new Label("No device");
        statusLabel.pickingMode = PickingMode.Ignore;
        statusLabel.style.color = new Color(0.6f, 0.63f, 0.72f);
        statusLabel.style.fontSize = 9;
        header.Add(statusLabel);

        overlay.Add(header);

        // Scroll area — let touches pass through
        scrollView = new ScrollView(ScrollViewMode.Vertical);
        scrollView.pickingMode = PickingMode.Ignore; // Let touches pass through for passthrough controls
        scrollView.style.flexGrow = 1;
        scrollView.style.maxHeight = 160;
        overlay.Add(scrollView);
        // Rows are added to the content container rather than the ScrollView itself, so they
        // scroll inside it.
        logContainer = scrollView.contentContainer;
        logContainer.pickingMode = PickingMode.Ignore;

        root.Add(overlay);

        // Assigned only after the panel is attached, so OnValidate acts only on a finished
        // overlay.
        overlayRoot = overlay;

        // logContainer is set by now, so this first entry is shown.
        UpdateConnectionStatus();
        AddEntry("Ready", "Overlay initialized", EntryType.Info);
    }

    // ---- Per-frame: fade out old entries ----

    void Update()
    {
        float now = Time.time;
        // Iterates backwards so RemoveAt does not shift entries that have not been checked yet.
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            var age = now - entries[i].timestamp;
            if (age > FadeTime)
            {
                // Opacity drops linearly over two seconds after FadeTime: at age 5 s alpha is 1 -
                // (1 / 2) = 0.5, and at 6 s it is 0, so the row is removed. Because Time.time is
                // scaled game time, rows stop fading while the time scale is zero.
                var alpha = Mathf.Clamp01(1f - ((age - FadeTime) / 2f));
                entries[i].element.style.opacity = alpha;
                if (alpha <= 0f)
                {
                    logContainer.Remove(entries[i].element);
                    entries.RemoveAt(i);
                }
            }
        }
    }

    // ---- Log entries ----

    void AddEntry(string label, string detail, EntryType type)
    {
        // Drops the entry if the UI was never built or has not been built yet.
        if (logContainer == null) return;

        // Remove oldest
        while (entries.Count >= MaxEntries)
        {
            // Evicts from the front until one slot is free, so the count never exceeds MaxEntries.
            // For example, with 20 rows, row 0 goes and the new row makes 20 again.
            logContainer.Remove(entries[0].element);
            entries.RemoveAt(0);
        }

        // Build row
        var row = new VisualElement();
        row.pickingMode = PickingMode.Ignore;
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginBottom = 2;
        row.style.paddingTop = 2;
        row.style.paddingBottom = 2;
        row.style.borderBottomWidth = 1;
        row.style.borderBottomColor = new Color(1f, 1f, 1f, 0.06f);

        Color typeColor;
        string typeText;

        // Any type other than Play or Stop is shown as INFO.
        switch (type)
        {
            case EntryType.Play: typeText = "PLAY"; typeColor = new Color(0.18f, 0.80f, 0.53f); break;
            case EntryType.Stop: typeText = "STOP"; typeColor = new Color(0.9f, 0.45f, 0.45f); break;
            default: typeText = "INFO"; typeColor = new Color(0.6f, 0.49f, 1f); break;
        }

        var typeLabel = new Label(typeText);
        typeLabel.pickingMode = PickingMode.Ignore;
        typeLabel.style.color = typeColor;
        typeLabel.style.fontSize = 8;
        typeLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        typeLabel.style.width = 32;
        typeLabel.style.marginRight = 6;
        row.Add(typeLabel);

        var labelText = new Label(label);
        labelText.pickingMode = PickingMode.Ignore;
        labelText.style.color = Color.white;
        labelText.style.fontSize = 9;
        labelText.style.unityFontStyleAndWeight = FontStyle.Bold;
        labelText.style.flexGrow = 1;
        row.Add(labelText);

        var detailText = new Label(detail);
        detailText.pickingMode = PickingMode.Ignore;
        detailText.style.color = new Color(0.6f, 0.63f, 0.72f);
        detailText.style.fontSize = 8;
        row.Add(detailText);

        logContainer.Add(row);
        // After the row is added, scrolling is scheduled on the ScrollView, not done here, and
        // asks for the largest vertical offset so the view moves to the bottom.
        entries.Add(new LogEntry { element = row, timestamp = Time.time });

        // Scroll to the newest entry
        scrollView.schedule.Execute(() => { scrollView.scrollOffset = new Vector2(0, float.MaxValue); });
    }

    // ---- Connection status ----

    void UpdateConnectionStatus()
    {
        // A missing ConnectionManager counts as disconnected.
        bool connected = ConnectionManager.instance != null && ConnectionManager.instance.isConnected;

        // Null checks are needed because the Log methods can call this before BuildUIDeferred has
        // created the labels.
        if (statusDot != null)
            statusDot.style.backgroundColor = connected
                ? new Color(0.18f, 0.80f, 0.53f)
                : new Color(0.9f, 0.6f, 0.2f);

        if (statusLabel != null)
            statusLabel.text = connected ? "ION2 Connected" : "Demo mode (no device)";
    }

    // ---- Public API — called by PassthroughScentController ----

    public void LogPlayOdor(string scentName, float intensity)
    {
        if (!enableOverlay) return;
        UpdateConnectionStatus();
        // F0 rounds to a whole number, so 127.6 gives "int:128/255"; the value is not clamped, so
        // 300 prints as "int:300/255".
        string detail = $"int:{intensity:F0}/255";
        AddEntry(scentName, detail, EntryType.Play);
        // The console line is written even when no UI was built, as long as the overlay is
        // enabled.
        Debug.Log($"[SELDEREX BLE] PlayOdor(\"{scentName}\", {intensity})");
    }

    public void LogStopScent()
    {
        if (!enableOverlay) return;
        UpdateConnectionStatus();
        AddEntry("All channels", "cleared", EntryType.Stop);
        Debug.Log("[SELDEREX BLE] ClearCommands()");
    }

    /// <summary>
    /// Unlike the other Log methods, this one does not refresh the connection status.
    /// </summary>
    public void LogInfo(string message)
    {
        if (!enableOverlay) return;
        AddEntry("System", message, EntryType.Info);
    }
}
