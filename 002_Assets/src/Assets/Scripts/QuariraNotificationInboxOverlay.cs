/*
 * Show replaces any earlier overlay under the same parent, creates a root that fills the parent,
 * and calls Build. Build lays out the dimmer, the header and the list area, then subscribes
 * Rebuild to the inbox's InboxChanged event and runs it once. Rebuild discards every row and
 * creates them again from GetVisibleItems, using fixed pixel offsets from the top of the list.
 * Closing destroys the object, and OnDestroy removes the subscription. CreateRect, Place,
 * CreateText and CreateButton hold all of the layout rules.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The notification inbox panel that the bell buttons open. Show builds it at
/// runtime under the given parent: a full-screen dimmer (tap to close), a panel
/// with the inbox items listed for that surface, newest first, each with a
/// dismiss button and, where the item links somewhere, a button that opens its
/// route (a device error is handed to the feedback form first). Opening it
/// marks the listed items read, which clears the unread dot. The list follows
/// InboxChanged while the panel is open.
/// </summary>
public class QuariraNotificationInboxOverlay : MonoBehaviour
{
    /// <summary>
    /// Show looks for this name under the parent, which is how a second Show replaces the first
    /// overlay instead of stacking on it.
    /// </summary>
    public const string OverlayObjectName = "Notification Inbox Overlay";
    private const float PanelWidth = 520f;
    /// <summary>
    /// Rows are stacked at 8 + i × (132 + 12), so the third row (i = 2) starts 296 below the list
    /// top.
    /// </summary>
    private const float RowHeight = 132f;
    private const float HeaderHeight = 72f;
    private static readonly Color DimmerColor = new Color(0f, 0f, 0f, 0.55f);
    private static readonly Color PanelColor = new Color(0.98f, 0.98f, 0.99f, 1f);
    private static readonly Color RowColor = new Color(0.93f, 0.94f, 0.96f, 1f);
    private static readonly Color TitleColor = new Color(0.1f, 0.11f, 0.13f, 1f);
    private static readonly Color BodyColor = new Color(0.33f, 0.35f, 0.39f, 1f);
    private static readonly Color AccentColor = new Color(0.18f, 0.42f, 0.95f, 1f);

    /// <summary>
    /// Filters GetVisibleItems and tags the analytics event. A blank value becomes "unknown".
    /// </summary>
    private string surface;
    private RectTransform list;
    private QuariraNotificationInboxService inbox;
    /// <summary>
    /// Set around MarkAllRead, so an InboxChanged raised during that call does not start a nested
    /// rebuild.
    /// </summary>
    private bool markingRead;

    public static QuariraNotificationInboxOverlay Show(string surface, Transform parent)
    {
        if (parent == null)
        {
            Debug.LogWarning("[QuariraNotificationInboxOverlay] No parent to show the notification inbox under.");
            return null;
        }

        Transform stale = parent.Find(OverlayObjectName);
        if (stale != null)
        {
            // Destroy takes effect at the end of the frame, so the old overlay is hidden at once
            // and never shows next to the new one.
            stale.gameObject.SetActive(false);
            Destroy(stale.gameObject);
        }

        RectTransform root = CreateRect(OverlayObjectName, parent);
        // The last sibling draws on top and gets clicks first, above any other UI under the
        // parent.
        root.SetAsLastSibling();
        QuariraNotificationInboxOverlay overlay = root.gameObject.AddComponent<QuariraNotificationInboxOverlay>();
        overlay.surface = string.IsNullOrWhiteSpace(surface) ? "unknown" : surface;
        overlay.Build(root);
        QuariraAnalyticsService.Record("notification_inbox_opened", null, overlay.surface);
        return overlay;
    }

    public void Close()
    {
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (inbox != null)
        {
            // Without this, the inbox would keep calling Rebuild on a destroyed overlay.
            inbox.InboxChanged -= Rebuild;
        }
    }

    private void Build(RectTransform root)
    {
        // The dimmer is a sibling below the panel, so a click on the panel does not bubble up to it.
        RectTransform dimmer = CreateRect("Notification Inbox Dimmer", root);
        dimmer.gameObject.AddComponent<Image>().color = DimmerColor;
        dimmer.gameObject.AddComponent<Button>().onClick.AddListener(Close);

        RectTransform panel = CreateRect("Notification Inbox Panel", root);
        // Vertically the panel spans 10% to 90% of the root's height. Horizontally both anchors
        // sit at the centre, so the 520 width comes entirely from sizeDelta.
        panel.anchorMin = new Vector2(0.5f, 0.1f);
        panel.anchorMax = new Vector2(0.5f, 0.9f);
        panel.sizeDelta = new Vector2(PanelWidth, 0f);
        panel.gameObject.AddComponent<Image>().color = PanelColor;

        TMP_Text title = CreateText("Text Notifications Title", panel, "Notifications", 28f, TitleColor);
        Place(title.rectTransform, 24f, 20f, PanelWidth - 140f, 40f);
        Button close = CreateButton("Button Close Notifications", panel, "Close", AccentColor);
        // Left 408 plus width 88 puts the close button's right edge at 496, 24 in from the panel
        // edge, matching the title's left margin.
        Place((RectTransform)close.transform, PanelWidth - 112f, 20f, 88f, 40f);
        close.onClick.AddListener(Close);

        list = CreateRect("Notification Inbox List", panel);
        // The list fills the panel except the top 72 units, so row offsets start below the header.
        list.offsetMax = new Vector2(0f, -HeaderHeight);

        inbox = QuariraNotificationInboxService.EnsureInstance();
        // The subscription comes before the first Rebuild, so no change between the two calls is
        // missed.
        inbox.InboxChanged += Rebuild;
        Rebuild();
    }

    private void Rebuild()
    {
        if (list == null || markingRead)
        {
            return;
        }

        // Rows are hidden immediately because Destroy is deferred, so the old and new rows never
        // show together.
        for (int i = list.childCount - 1; i >= 0; i--)
        {
            GameObject stale = list.GetChild(i).gameObject;
            stale.SetActive(false);
            Destroy(stale);
        }

        List<QuariraNotificationInboxItem> shown = inbox != null ? inbox.GetVisibleItems(surface) : new List<QuariraNotificationInboxItem>();
        if (shown.Count == 0)
        {
            TMP_Text empty = CreateText("Text Notifications Empty", list, "You're all caught up. New notifications will appear here.", 18f, BodyColor);
            Place(empty.rectTransform, 24f, 8f, PanelWidth - 48f, 60f);
            return;
        }

        for (int i = 0; i < shown.Count; i++)
        {
            AddRow(shown[i], 8f + i * (RowHeight + 12f));
        }

        // Seen now: the rows keep their unread colour while open, the bell's dot clears.
        markingRead = true;
        // Rows are built before this call, so the title colours show each item's read state from
        // before the panel opened.
        inbox.MarkAllRead(shown);
        markingRead = false;
    }

    private void AddRow(QuariraNotificationInboxItem item, float top)
    {
        RectTransform row = CreateRect("Notification " + item.Id, list);
        Place(row, 16f, top, PanelWidth - 32f, RowHeight);
        row.gameObject.AddComponent<Image>().color = RowColor;

        // Unread titles use the accent colour and read ones use the normal title colour.
        TMP_Text title = CreateText("Text Notification Title", row, item.Title, 20f, item.IsRead ? TitleColor : AccentColor);
        Place(title.rectTransform, 16f, 10f, PanelWidth - 64f, 28f);
        TMP_Text body = CreateText("Text Notification Body", row, item.Body, 15f, BodyColor);
        Place(body.rectTransform, 16f, 40f, PanelWidth - 64f, 48f);

        // Copied into a local, so the button lambdas capture this row's id string and not the item
        // object.
        string id = item.Id;
        Button dismiss = CreateButton("Button Dismiss " + id, row, "Dismiss", BodyColor);
        Place((RectTransform)dismiss.transform, PanelWidth - 152f, RowHeight - 40f, 104f, 32f);
        // Dismiss only changes the inbox. The list then updates through InboxChanged and Rebuild.
        dismiss.onClick.AddListener(() => inbox.Dismiss(id));

        int errorCode;
        // A device-error id gets the action button even without a deep link. With no link text, it
        // is labelled "Contact Support".
        bool deviceError = QuariraDeviceErrorCatalog.TryParseNotificationErrorCode(id, out errorCode);
        if (deviceError || !string.IsNullOrWhiteSpace(item.DeepLink))
        {
            string label = string.IsNullOrWhiteSpace(item.LinkText) ? "Contact Support" : item.LinkText;
            Button support = CreateButton((deviceError ? "Button Contact Support " : "Button Open ") + id, row, label, AccentColor);
            Place((RectTransform)support.transform, 16f, RowHeight - 40f, 200f, 32f);
            string route = item.DeepLink;
            support.onClick.AddListener(() =>
            {
                // The item is looked up again at click time and may be missing by then. Close
                // comes before OpenRoute, so the destination opens with the overlay already gone.
                QuariraNotificationFeedbackContext.TryOfferFromNotification(inbox.Find(id));
                Close();
                OpenRoute(route);
            });
        }
    }

    // The item's deep link, opened by the app that shows the inbox (desktop tabs or the mobile flow); a web
    // address (a channel-empty error's cassette shop) opens in the browser.
    private static bool OpenRoute(string route)
    {
        // The "http" prefix also matches "https".
        if (route != null && route.StartsWith("http", System.StringComparison.OrdinalIgnoreCase))
        {
            return QuariraExternalLinks.TryOpenUrl(route);
        }

        // A desktop tabs controller takes priority. The mobile flow is only tried when no desktop
        // controller is found.
        DesktopMainMenuTabsController desktopTabs = FindObjectOfType<DesktopMainMenuTabsController>();
        if (desktopTabs != null)
        {
            return desktopTabs.TryOpenDesktopNotificationRoute(route);
        }

        MainMobileFlowController mobileFlow = FindObjectOfType<MainMobileFlowController>();
        // Returns false when neither controller exists, and nothing opens.
        return mobileFlow != null && mobileFlow.TryOpenMobileNotificationRoute(route);
    }

    private static RectTransform CreateRect(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.layer = LayerMask.NameToLayer("UI");
        RectTransform rect = (RectTransform)go.transform;
        // SetParent with worldPositionStays false keeps the local layout values, so the anchors
        // below apply relative to the parent.
        rect.SetParent(parent, false);
        // New rects stretch to fill their parent with zero offsets until Place or explicit anchors
        // change that.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        return rect;
    }

    private static void Place(RectTransform rect, float left, float top, float width, float height)
    {
        // The anchors and pivot sit at the parent's top-left corner, so anchoredPosition measures
        // from there. y is negated because UI y grows upward; a row at top 152 gets y = -152.
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(left, -top);
    }

    private static TMP_Text CreateText(string name, Transform parent, string text, float size, Color color)
    {
        RectTransform rect = CreateRect(name, parent);
        TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text ?? string.Empty;
        label.fontSize = size;
        label.color = color;
        // Labels ignore raycasts, so clicks on button text reach the button underneath.
        label.raycastTarget = false;
        return label;
    }

    private static Button CreateButton(string name, Transform parent, string text, Color color)
    {
        RectTransform rect = CreateRect(name, parent);
        Image background = rect.gameObject.AddComponent<Image>();
        // The background is the label colour at 12% alpha. targetGraphic then lets the button tint
        // it on hover and press.
        background.color = new Color(color.r, color.g, color.b, 0.12f);
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        TMP_Text label = CreateText("Text", rect, text, 16f, color);
        label.alignment = TextAlignmentOptions.Center;
        return button;
    }
}
