/*
 * Drives a scent preview card: a play button sends one odor at a set intensity through the
 * connection manager singleton, while icons and an overlay show whether a preview may start. Every
 * enabled card joins a shared static set and shares one lock with two parts: a timed cooldown, and
 * a device-ready guard that holds until the device reports not-ready and then ready, or until a
 * timeout. Each frame, the first card to update refreshes that shared state once, and any change
 * in the lock forces a visual refresh on every registered card. Missing references are found by
 * searching child object names. The odor asset can be looked up in a catalog by an override key or
 * by the card's label text.
 */
using SELDEREX;
using SELDEREX.Data;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScentPreviewCardController : MonoBehaviour
{
    /// <summary>
    /// Which of the play and block icons a card shows; Hidden is used both for the card whose
    /// preview holds the lock and for a card that cannot play.
    /// </summary>
    private enum PlaybackIconVisualState
    {
        Ready,
        Blocked,
        Hidden
    }

    [Header("Auto Resolve")]
    [SerializeField] private bool autoResolveOdorAsset = true;
    [SerializeField] private string odorKeyOverride = string.Empty;

    [Header("Playback")]
    [SerializeField, Min(0.1f)] private float previewDurationSeconds = 2f;
    /// <summary>
    /// Passed unchanged to PlayOdor and to the analytics record.
    /// </summary>
    [SerializeField, Range(0f, 255f)] private float intensity = 255f;
    [SerializeField] private bool useDeviceReadyGuard = true;
    /// <summary>
    /// When several enabled cards use the guard, the timeout of whichever is enumerated first in
    /// the shared set is used; see ResolveReadyGuardTimeoutSeconds.
    /// </summary>
    [SerializeField, Min(0.2f)] private float readyGuardTimeoutSeconds = DefaultReadyGuardTimeoutSeconds;

    [Header("Refs")]
    [SerializeField] private Button playScentButton;
    [SerializeField] private GameObject playIconObject;
    [SerializeField] private GameObject blockIconObject;
    [SerializeField] private GameObject cardOverlayObject;
    [SerializeField] private RectTransform rotatingVisual;
    [SerializeField] private OdorAsset odorAsset;
    [SerializeField] private TMP_Text scentNameTmpText;
    [SerializeField] private Text scentNameText;

    private const string DefaultPlayButtonName = "btn - Button Play Scent";
    private const string DefaultScentNameTextName = "Text Body Scent";
    private const float DefaultReadyGuardTimeoutSeconds = 2.5f;
    /// <summary>
    /// Cards between OnEnable and OnDisable or OnDestroy; the static lock logic iterates this set,
    /// and emptying it switches off the device-ready guard.
    /// </summary>
    private static readonly HashSet<ScentPreviewCardController> ActiveInstances = new HashSet<ScentPreviewCardController>();

    /// <summary>
    /// Shared by all cards: while either the cooldown or the device-ready guard is active, no
    /// card's button is interactable.
    /// </summary>
    private static bool isGlobalCooldownActive;
    private static float globalCooldownEndUnscaledTime;
    private static bool isDeviceReadyGuardActive;
    private static bool isReadyGuardArmed;
    /// <summary>
    /// The guard clears only after the device has reported not-ready at least once since arming, so
    /// a ready flag left over from before the play is not taken as completion.
    /// </summary>
    private static bool hasObservedNotReadySinceGuardArmed;
    private static float readyGuardArmedUnscaledTime = -1f;
    private static OdorCatalogDatabase cachedOdorCatalog;
    /// <summary>
    /// Frame of the last shared refresh, so that with several cards the guard and cooldown are
    /// evaluated once per frame instead of once per card.
    /// </summary>
    private static int lastGlobalStateRefreshFrame = -1;
    /// <summary>
    /// The card whose play started the current lock; while the lock lasts it hides its icon and its
    /// overlay.
    /// </summary>
    private static ScentPreviewCardController activePreviewCard;

    private bool isButtonHooked;
    private bool missingButtonWarningLogged;
    private HorizontalLayoutGroup scentNameLayoutGroup;
    /// <summary>
    /// Set on enable, resize, child changes and rewiring; ApplyLayoutIfNeeded reapplies alignment
    /// and icon placement only while this is set.
    /// </summary>
    private bool layoutDirty = true;
    /// <summary>
    /// Together with the lastApplied fields, this caches the last visual inputs so Update can skip
    /// UI writes when nothing changed; clearing it makes the next apply run.
    /// </summary>
    private bool hasAppliedVisualState;
    private bool lastAppliedBlockedState;
    private bool lastAppliedHasConnectionState;
    private bool lastAppliedCanPlayState;
    private bool lastAppliedActivePlaybackState;

    /// <summary>
    /// Clears all static state at subsystem registration, so that when the domain is not reloaded a
    /// new play session does not inherit registered cards or a lock from the previous one.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStaticRuntimeState()
    {
        ActiveInstances.Clear();
        isGlobalCooldownActive = false;
        globalCooldownEndUnscaledTime = 0f;
        isDeviceReadyGuardActive = false;
        isReadyGuardArmed = false;
        hasObservedNotReadySinceGuardArmed = false;
        readyGuardArmedUnscaledTime = -1f;
        cachedOdorCatalog = null;
        lastGlobalStateRefreshFrame = -1;
        activePreviewCard = null;
    }

    private void Awake()
    {
        EnsureRuntimeWiring();
        RefreshGlobalRuntimeStateOncePerFrame();
    }

    private void OnEnable()
    {
        layoutDirty = true;
        EnsureRuntimeWiring();
        RegisterInstance(this);
        RefreshGlobalRuntimeStateOncePerFrame();
        // Forced so that a card enabled during a lock shows the lock at once instead of its
        // serialized state.
        ApplyCurrentGlobalVisualState(force: true);
        ApplyLayoutIfNeeded();
    }

    private void Update()
    {
        RefreshGlobalRuntimeStateOncePerFrame();
        ApplyCurrentGlobalVisualState(force: false);
        ApplyLayoutIfNeeded();
    }

    private void OnRectTransformDimensionsChange()
    {
        layoutDirty = true;
    }

    private void OnTransformChildrenChanged()
    {
        layoutDirty = true;
    }

    private void OnDestroy()
    {
        UnhookButton();
        UnregisterInstance(this);
    }

    private void OnDisable()
    {
        // Unregistering clears activePreviewCard if it points here, and switches the guard off if
        // this was the last card.
        UnhookButton();
        UnregisterInstance(this);
    }

    [ContextMenu("Play Preview")]
    public void PlayPreview()
    {
        HandlePlayPressed();
    }

    public void SetOdorAsset(OdorAsset asset)
    {
        odorAsset = asset;
    }

    /// <summary>
    /// Wiring and the shared refresh come first, so an expired cooldown or released guard is seen
    /// before the block check. The card becomes activePreviewCard only after a successful dispatch
    /// and before the cooldown starts, so the visual push inside StartGlobalCooldown already marks
    /// it.
    /// </summary>
    private void HandlePlayPressed()
    {
        EnsureRuntimeWiring();
        RefreshGlobalRuntimeStateOncePerFrame();

        if (playScentButton == null)
        {
            if (!missingButtonWarningLogged)
            {
                Debug.LogWarning($"[{nameof(ScentPreviewCardController)}] Play button not found under {name}.");
                missingButtonWarningLogged = true;
            }

            return;
        }

        // Also stops calls through PlayPreview, which bypass the button's interactable flag.
        if (isGlobalCooldownActive || isDeviceReadyGuardActive)
        {
            return;
        }

        if (!TryPlayOdor())
        {
            return;
        }

        activePreviewCard = this;
        StartGlobalCooldown(GetDispatchCooldownSeconds());
        ForceDeviceReadyGuardIfEnabled();
    }

    /// <summary>
    /// Example: with previewDurationSeconds 2 and a connected device using the guard, the cooldown
    /// is min(2, 0.2) = 0.2 s and the ready guard then holds the lock. When the device is
    /// disconnected or the guard is off, the full 2 s applies. The result is never below 0.1.
    /// </summary>
    private float GetDispatchCooldownSeconds()
    {
        float fallbackCooldown = Mathf.Max(0.1f, previewDurationSeconds);
        if (!useDeviceReadyGuard)
        {
            return fallbackCooldown;
        }

        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null || !manager.isConnected)
        {
            return fallbackCooldown;
        }

        // Keep a short guard until device sends ready telemetry.
        return Mathf.Min(fallbackCooldown, 0.2f);
    }

    /// <summary>
    /// Uses the same conditions as GetDispatchCooldownSeconds, so the short cooldown always comes
    /// with an armed guard.
    /// </summary>
    private void ForceDeviceReadyGuardIfEnabled()
    {
        if (!useDeviceReadyGuard)
        {
            return;
        }

        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null || !manager.isConnected)
        {
            return;
        }

        ArmReadyGuard();
        SetDeviceReadyGuardActive(true);
    }

    /// <summary>
    /// Returns false when no odor asset resolves, when the connection manager is absent, or when
    /// PlayOdor reports no dispatch. Each outcome is recorded to analytics with a reason string,
    /// and the -1 argument is passed unchanged every time.
    /// </summary>
    private bool TryPlayOdor()
    {
        if (!EnsureOdorAssetResolved())
        {
            string resolvedKey = ResolveOdorLookupKey();
            Debug.LogWarning($"[{nameof(ScentPreviewCardController)}] No {nameof(OdorAsset)} assigned on {name}. odorKey='{resolvedKey}'.");
            QuariraAnalyticsService.RecordScentPreview("home", "unknown", -1, 0f, false, "odor_unavailable");
            return false;
        }

        if (ConnectionManager.instance == null)
        {
            Debug.LogWarning($"[{nameof(ScentPreviewCardController)}] {nameof(ConnectionManager)} not found on {name}.");
            QuariraAnalyticsService.RecordScentPreview("home", odorAsset, -1, 0f, false, "connection_manager_missing");
            return false;
        }

        bool triggered = ConnectionManager.instance.PlayOdor(odorAsset, intensity);
        QuariraAnalyticsService.RecordScentPreview("home", odorAsset, -1, intensity, triggered, triggered ? null : "play_not_dispatched");
        if (!triggered)
        {
            // A failed dispatch on a connected device still arms the guard, locking every card
            // until the device goes not-ready then ready, or the timeout passes. The refresh right
            // after evaluates it against the current ready flag.
            if (useDeviceReadyGuard && ConnectionManager.instance.isConnected)
            {
                ArmReadyGuard();
                SetDeviceReadyGuardActive(true);
            }

            RefreshDeviceReadyGuardState();
            Debug.LogWarning($"[{nameof(ScentPreviewCardController)}] PlayOdor was not dispatched for {name}.");
        }

        return triggered;
    }

    /// <summary>
    /// An assigned asset wins. Otherwise, if auto-resolve is on, the scene catalog (inactive
    /// objects included) is cached statically and queried with the key from ResolveOdorLookupKey. A
    /// resolved asset is stored, so a successful lookup is not repeated, while a failed one is
    /// retried on later calls, visual refreshes included.
    /// </summary>
    private bool EnsureOdorAssetResolved()
    {
        if (odorAsset != null)
        {
            return true;
        }

        if (!autoResolveOdorAsset)
        {
            return false;
        }

        if (cachedOdorCatalog == null)
        {
            // A null result is not cached, so the scene search repeats on each call until a
            // catalog exists.
            cachedOdorCatalog = FindObjectOfType<OdorCatalogDatabase>(true);
        }

        if (cachedOdorCatalog == null)
        {
            return false;
        }

        string odorKey = ResolveOdorLookupKey();
        if (string.IsNullOrWhiteSpace(odorKey))
        {
            return false;
        }

        if (!cachedOdorCatalog.TryGetOdorAsset(odorKey, out OdorAsset resolved) || resolved == null)
        {
            return false;
        }

        odorAsset = resolved;
        return true;
    }

    /// <summary>
    /// Precedence: the trimmed override, then the TMP label text, then the legacy Text label; an
    /// empty result means no key, and EnsureOdorAssetResolved then fails. Example: a blank override
    /// and TMP text "  Rose " give "Rose".
    /// </summary>
    private string ResolveOdorLookupKey()
    {
        if (!string.IsNullOrWhiteSpace(odorKeyOverride))
        {
            return odorKeyOverride.Trim();
        }

        if (scentNameTmpText != null && !string.IsNullOrWhiteSpace(scentNameTmpText.text))
        {
            return scentNameTmpText.text.Trim();
        }

        if (scentNameText != null && !string.IsNullOrWhiteSpace(scentNameText.text))
        {
            return scentNameText.text.Trim();
        }

        return string.Empty;
    }

    private void SetButtonInteractable(bool value)
    {
        if (playScentButton != null)
        {
            playScentButton.interactable = value;
        }
    }

    /// <summary>
    /// A play icon still nested under the block icon is kept active in Blocked so it appears along
    /// with its parent; once EnsurePlayIconDetachedFromBlocker has moved it, this case does not
    /// arise.
    /// </summary>
    private void SetPlaybackIconVisualState(PlaybackIconVisualState state)
    {
        bool playIconOwnedByBlocker = playIconObject != null &&
            blockIconObject != null &&
            playIconObject.transform.IsChildOf(blockIconObject.transform);

        if (playIconObject != null)
        {
            playIconObject.SetActive(state == PlaybackIconVisualState.Ready ||
                (state == PlaybackIconVisualState.Blocked && playIconOwnedByBlocker));
        }

        if (blockIconObject != null)
        {
            blockIconObject.SetActive(state == PlaybackIconVisualState.Blocked);
        }
    }

    private void SetCardOverlayVisible(bool value)
    {
        // SetActive is skipped when the state already matches.
        if (cardOverlayObject != null && cardOverlayObject.activeSelf != value)
        {
            cardOverlayObject.SetActive(value);
        }
    }

    /// <summary>
    /// Fills only null references, each through a chain of exact-name searches with fallbacks, so
    /// references assigned in the inspector are never replaced. The button falls back to the first
    /// Button anywhere below the card, inactive ones included.
    /// </summary>
    private void AutoWireRefs()
    {
        if (playScentButton == null)
        {
            Transform playButtonTransform = FindDeepChild(transform, DefaultPlayButtonName);
            if (playButtonTransform != null)
            {
                playScentButton = playButtonTransform.GetComponent<Button>();
            }

            if (playScentButton == null)
            {
                playScentButton = GetComponentInChildren<Button>(true);
            }
        }

        // The label object is found by a case-insensitive substring of its name, and both TMP and
        // legacy Text components are read from that one object.
        if (scentNameTmpText == null || scentNameText == null)
        {
            Transform nameTransform = FindDeepChildContains(transform, DefaultScentNameTextName);
            if (nameTransform != null)
            {
                if (scentNameTmpText == null)
                {
                    scentNameTmpText = nameTransform.GetComponent<TMP_Text>();
                }

                if (scentNameText == null)
                {
                    scentNameText = nameTransform.GetComponent<Text>();
                }
            }
        }

        // An assigned rotatingVisual doubles as the play icon; conversely, a found icon that is a
        // RectTransform becomes rotatingVisual.
        if (playIconObject == null && rotatingVisual != null)
        {
            playIconObject = rotatingVisual.gameObject;
        }

        // Searches below the button first, then the whole card, trying the same three names in the
        // same order at each level.
        if (playIconObject == null)
        {
            Transform playIconTransform = null;

            if (playScentButton != null)
            {
                playIconTransform = FindDeepChild(playScentButton.transform, "Icon customomara_play_circle");
                if (playIconTransform == null)
                {
                    playIconTransform = FindDeepChild(playScentButton.transform, "play_circle");
                }

                if (playIconTransform == null)
                {
                    playIconTransform = FindDeepChild(playScentButton.transform, "Play");
                }
            }

            if (playIconTransform == null)
            {
                playIconTransform = FindDeepChild(transform, "Icon customomara_play_circle");
            }

            if (playIconTransform == null)
            {
                playIconTransform = FindDeepChild(transform, "play_circle");
            }

            if (playIconTransform == null)
            {
                playIconTransform = FindDeepChild(transform, "Play");
            }

            if (playIconTransform != null)
            {
                playIconObject = playIconTransform.gameObject;
                if (rotatingVisual == null && playIconTransform is RectTransform iconRect)
                {
                    rotatingVisual = iconRect;
                }
            }
        }

        // The overlay's name is the last fallback here and also the overlay's own search name, so
        // one object can end up as both block icon and card overlay.
        if (blockIconObject == null)
        {
            Transform blockTransform = FindDeepChild(transform, "BlockImage");
            if (blockTransform == null)
            {
                blockTransform = FindDeepChild(transform, "Block Image");
            }

            if (blockTransform == null)
            {
                blockTransform = FindDeepChild(transform, "Card Not Triggered Overlay");
            }

            if (blockTransform != null)
            {
                blockIconObject = blockTransform.gameObject;
            }
        }

        if (cardOverlayObject == null)
        {
            Transform overlayTransform = FindDeepChild(transform, "Card Not Triggered Overlay");
            if (overlayTransform != null)
            {
                cardOverlayObject = overlayTransform.gameObject;
            }
        }
    }

    /// <summary>
    /// Runs on Awake, on each OnEnable and on each play press. Clearing hasAppliedVisualState makes
    /// the next ApplyCurrentGlobalVisualState write the UI even when not forced. isButtonHooked
    /// keeps repeated calls from adding HandlePlayPressed to onClick twice.
    /// </summary>
    private void EnsureRuntimeWiring()
    {
        AutoWireRefs();
        EnsurePlayIconDetachedFromBlocker();
        layoutDirty = true;
        hasAppliedVisualState = false;
        ApplyLayoutIfNeeded();
        EnsureOdorAssetResolved();

        if (playScentButton != null && !isButtonHooked)
        {
            playScentButton.onClick.AddListener(HandlePlayPressed);
            isButtonHooked = true;
            missingButtonWarningLogged = false;
        }
    }

    /// <summary>
    /// Sets left, midline alignment on whichever labels exist. It then sets the nearest
    /// HorizontalLayoutGroup above the label (cached per card) to middle-left child alignment, with
    /// force-expand width on and child-control width off. Each property is written only when it
    /// differs.
    /// </summary>
    private void EnsureScentNameLayout()
    {
        if (scentNameTmpText != null)
        {
            if (scentNameTmpText.horizontalAlignment != HorizontalAlignmentOptions.Left)
            {
                scentNameTmpText.horizontalAlignment = HorizontalAlignmentOptions.Left;
            }

            if (scentNameTmpText.alignment != TextAlignmentOptions.MidlineLeft)
            {
                scentNameTmpText.alignment = TextAlignmentOptions.MidlineLeft;
            }
        }

        if (scentNameText != null && scentNameText.alignment != TextAnchor.MiddleLeft)
        {
            scentNameText.alignment = TextAnchor.MiddleLeft;
        }

        Transform labelTransform = scentNameTmpText != null
            ? scentNameTmpText.transform
            : scentNameText != null
                ? scentNameText.transform
                : null;

        if (labelTransform == null)
        {
            return;
        }

        if (scentNameLayoutGroup == null)
        {
            scentNameLayoutGroup = labelTransform.GetComponentInParent<HorizontalLayoutGroup>(true);
        }

        HorizontalLayoutGroup layoutGroup = scentNameLayoutGroup;
        if (layoutGroup == null)
        {
            return;
        }

        if (layoutGroup.childAlignment != TextAnchor.MiddleLeft)
        {
            layoutGroup.childAlignment = TextAnchor.MiddleLeft;
        }

        if (!layoutGroup.childForceExpandWidth)
        {
            layoutGroup.childForceExpandWidth = true;
        }

        if (layoutGroup.childControlWidth)
        {
            layoutGroup.childControlWidth = false;
        }
    }

    /// <summary>
    /// The flag is cleared even when the button is gone, so the next EnsureRuntimeWiring hooks the
    /// button again.
    /// </summary>
    private void UnhookButton()
    {
        if (playScentButton != null && isButtonHooked)
        {
            playScentButton.onClick.RemoveListener(HandlePlayPressed);
        }

        isButtonHooked = false;
    }

    /// <summary>
    /// Needs all three references. When the play icon sits anywhere under the block icon, it is
    /// moved under the button with its local values kept (worldPositionStays false) and drawn last.
    /// </summary>
    private void EnsurePlayIconDetachedFromBlocker()
    {
        if (playIconObject == null || blockIconObject == null || playScentButton == null)
        {
            return;
        }

        Transform iconTransform = playIconObject.transform;
        if (!iconTransform.IsChildOf(blockIconObject.transform))
        {
            return;
        }

        iconTransform.SetParent(playScentButton.transform, false);
        iconTransform.SetAsLastSibling();
    }

    private void EnsureInteractiveVisualLayout()
    {
        if (playScentButton == null)
        {
            return;
        }

        if (!(playScentButton.transform is RectTransform buttonRect))
        {
            return;
        }

        EnsureBlockOverlayCoversButton(buttonRect);
        EnsurePlayIconCentered(buttonRect);
    }

    /// <summary>
    /// The label layout runs before the button layout, and the flag is cleared only after both.
    /// </summary>
    private void ApplyLayoutIfNeeded()
    {
        if (!layoutDirty)
        {
            return;
        }

        EnsureScentNameLayout();
        EnsureInteractiveVisualLayout();
        layoutDirty = false;
    }

    /// <summary>
    /// Makes the block icon the last-drawn child of the button, stretched over its full rect with
    /// zero offsets, unit scale and no rotation. Its Image becomes sliced without aspect
    /// preservation so it covers the button. EnsurePlayIconCentered runs next and draws the play
    /// icon above it.
    /// </summary>
    private void EnsureBlockOverlayCoversButton(RectTransform buttonRect)
    {
        if (buttonRect == null || blockIconObject == null)
        {
            return;
        }

        RectTransform blockRect = blockIconObject.transform as RectTransform;
        if (blockRect == null)
        {
            return;
        }

        if (blockRect.parent != buttonRect)
        {
            blockRect.SetParent(buttonRect, false);
        }

        blockRect.anchorMin = Vector2.zero;
        blockRect.anchorMax = Vector2.one;
        blockRect.pivot = new Vector2(0.5f, 0.5f);
        blockRect.offsetMin = Vector2.zero;
        blockRect.offsetMax = Vector2.zero;
        blockRect.anchoredPosition = Vector2.zero;
        blockRect.localScale = Vector3.one;
        blockRect.localRotation = Quaternion.identity;
        blockRect.SetAsLastSibling();

        if (blockIconObject.TryGetComponent(out Image blockImage))
        {
            blockImage.type = Image.Type.Sliced;
            blockImage.preserveAspect = false;
        }
    }

    /// <summary>
    /// Centers the icon on the button with a center anchor and pivot. Example: a sizeDelta of (40,
    /// 0) becomes (32, 32), while (40, 24) is kept.
    /// </summary>
    private void EnsurePlayIconCentered(RectTransform buttonRect)
    {
        if (buttonRect == null || playIconObject == null)
        {
            return;
        }

        RectTransform iconRect = playIconObject.transform as RectTransform;
        if (iconRect == null)
        {
            return;
        }

        if (iconRect.parent != buttonRect)
        {
            iconRect.SetParent(buttonRect, false);
        }

        iconRect.anchorMin = new Vector2(0.5f, 0.5f);
        iconRect.anchorMax = new Vector2(0.5f, 0.5f);
        iconRect.pivot = new Vector2(0.5f, 0.5f);
        iconRect.anchoredPosition = Vector2.zero;
        iconRect.localScale = Vector3.one;
        iconRect.localRotation = Quaternion.identity;

        Vector2 iconSize = iconRect.sizeDelta;
        if (iconSize.x <= 0f || iconSize.y <= 0f)
        {
            iconSize = new Vector2(32f, 32f);
        }

        iconSize.x = Mathf.Abs(iconSize.x);
        iconSize.y = Mathf.Abs(iconSize.y);
        iconRect.sizeDelta = iconSize;

        iconRect.SetAsLastSibling();
    }

    /// <summary>
    /// Depth-first in child order: each child is compared, then its whole subtree, before the next
    /// sibling, so the first match in that order wins. The root itself is never compared.
    /// </summary>
    private static Transform FindDeepChild(Transform root, string childName)
    {
        if (root == null)
        {
            return null;
        }

        int childCount = root.childCount;
        for (int i = 0; i < childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (child.name == childName)
            {
                return child;
            }

            Transform nested = FindDeepChild(child, childName);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Same traversal as FindDeepChild, but matches a case-insensitive substring of the name; a
    /// blank pattern returns null.
    /// </summary>
    private static Transform FindDeepChildContains(Transform root, string partialName)
    {
        if (root == null || string.IsNullOrWhiteSpace(partialName))
        {
            return null;
        }

        int childCount = root.childCount;
        for (int i = 0; i < childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (child.name.IndexOf(partialName, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return child;
            }

            Transform nested = FindDeepChildContains(child, partialName);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    private static void RegisterInstance(ScentPreviewCardController instance)
    {
        if (instance == null)
        {
            return;
        }

        ActiveInstances.Add(instance);
    }

    /// <summary>
    /// When the last card leaves, the guard is switched off and disarmed so a later card does not
    /// start locked; the cooldown is left to expire at its end time.
    /// </summary>
    private static void UnregisterInstance(ScentPreviewCardController instance)
    {
        if (instance == null)
        {
            return;
        }

        ActiveInstances.Remove(instance);
        if (activePreviewCard == instance)
        {
            activePreviewCard = null;
        }

        if (ActiveInstances.Count == 0)
        {
            SetDeviceReadyGuardActive(false);
            DisarmReadyGuard();
        }
    }

    /// <summary>
    /// Durations under 0.1 s are raised to 0.1. Unscaled time means a timeScale of 0 does not
    /// stretch the lock.
    /// </summary>
    private static void StartGlobalCooldown(float durationSeconds)
    {
        isGlobalCooldownActive = true;
        globalCooldownEndUnscaledTime = Time.unscaledTime + Mathf.Max(0.1f, durationSeconds);
        ApplyGlobalVisualState();
    }

    private static void TryReleaseGlobalCooldownIfExpired()
    {
        if (!isGlobalCooldownActive)
        {
            return;
        }

        if (Time.unscaledTime < globalCooldownEndUnscaledTime)
        {
            return;
        }

        isGlobalCooldownActive = false;
        ApplyGlobalVisualState();
    }

    /// <summary>
    /// Drops activePreviewCard when nothing is blocking, or when that card is disabled or
    /// unregistered, then force-applies visuals on every enabled card.
    /// </summary>
    private static void ApplyGlobalVisualState()
    {
        if (!isGlobalCooldownActive && !isDeviceReadyGuardActive)
        {
            activePreviewCard = null;
        }
        else if (activePreviewCard != null)
        {
            if (!activePreviewCard.isActiveAndEnabled || !ActiveInstances.Contains(activePreviewCard))
            {
                activePreviewCard = null;
            }
        }

        foreach (ScentPreviewCardController instance in ActiveInstances)
        {
            if (instance == null || !instance.isActiveAndEnabled)
            {
                continue;
            }

            instance.ApplyCurrentGlobalVisualState(force: true);
        }
    }

    /// <summary>
    /// canPlay needs no lock, a connected device without a known-missing cartridge, and a
    /// resolvable odor asset. Connection and cartridge state are read on every call, and Update
    /// calls this every frame, so the comparison with the last inputs decides whether the UI is
    /// written.
    /// </summary>
    private void ApplyCurrentGlobalVisualState(bool force = false)
    {
        bool blocked = isGlobalCooldownActive || isDeviceReadyGuardActive;
        bool hasConnection = HasPlayableCartridgeConnection();
        bool canPlay = !blocked && hasConnection && EnsureOdorAssetResolved();
        bool isActivePlaybackCard = blocked && activePreviewCard == this;

        if (!force &&
            hasAppliedVisualState &&
            lastAppliedBlockedState == blocked &&
            lastAppliedHasConnectionState == hasConnection &&
            lastAppliedCanPlayState == canPlay &&
            lastAppliedActivePlaybackState == isActivePlaybackCard)
        {
            return;
        }

        SetButtonInteractable(canPlay);
        SetPlaybackIconVisualState(ResolvePlaybackIconVisualState(blocked, canPlay));
        // Every card shows its overlay except the one whose preview holds the lock.
        SetCardOverlayVisible(!isActivePlaybackCard);

        hasAppliedVisualState = true;
        lastAppliedBlockedState = blocked;
        lastAppliedHasConnectionState = hasConnection;
        lastAppliedCanPlayState = canPlay;
        lastAppliedActivePlaybackState = isActivePlaybackCard;
    }

    /// <summary>
    /// The guard is refreshed before the cooldown, and either may push visuals to all cards.
    /// </summary>
    private static void RefreshGlobalRuntimeStateOncePerFrame()
    {
        int frame = Time.frameCount;
        if (lastGlobalStateRefreshFrame == frame)
        {
            return;
        }

        lastGlobalStateRefreshFrame = frame;
        RefreshDeviceReadyGuardState();
        TryReleaseGlobalCooldownIfExpired();
    }

    private static bool HasLiveConnection()
    {
        ConnectionManager manager = ConnectionManager.instance;
        return manager != null && manager.isConnected;
    }

    private static bool HasPlayableCartridgeConnection()
    {
        return HasLiveConnection() && !HasKnownMissingCartridge();
    }

    /// <summary>
    /// Reports a missing cartridge only when the app manager says presence is known and no
    /// cartridge is inserted; unknown presence counts as playable.
    /// </summary>
    private static bool HasKnownMissingCartridge()
    {
        return QuariraAppManager.Instance != null &&
            QuariraAppManager.Instance.HasKnownCartridgePresence &&
            !QuariraAppManager.Instance.HasCartridgeInserted;
    }

    /// <summary>
    /// Example: during a lock, the pressing card gets Hidden and the other cards get Blocked; with
    /// no lock, a card that cannot play gets Hidden and the rest get Ready.
    /// </summary>
    private PlaybackIconVisualState ResolvePlaybackIconVisualState(bool isBlocked, bool canPlay)
    {
        if (isBlocked && activePreviewCard == this)
        {
            return PlaybackIconVisualState.Hidden;
        }

        if (isBlocked)
        {
            return PlaybackIconVisualState.Blocked;
        }

        if (!canPlay)
        {
            return PlaybackIconVisualState.Hidden;
        }

        return PlaybackIconVisualState.Ready;
    }

    /// <summary>
    /// True if any enabled registered card has the guard option on, so one card's setting affects
    /// the shared lock for all cards.
    /// </summary>
    private static bool ShouldUseDeviceReadyGuard()
    {
        foreach (ScentPreviewCardController instance in ActiveInstances)
        {
            if (instance == null || !instance.isActiveAndEnabled)
            {
                continue;
            }

            if (instance.useDeviceReadyGuard)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// If no card wants the guard, or the connection is lost, the guard is switched off and
    /// disarmed; if it is not armed, it stays off. A timeout releases it with a warning. Otherwise
    /// it holds until the device is seen not ready and then ready. Example: armed at t=10 with a
    /// 2.5 s timeout, a not-ready flag at 10.1 and a ready flag at 10.6 release it at 10.6; if the
    /// flag never drops, release comes at 12.5.
    /// </summary>
    private static void RefreshDeviceReadyGuardState()
    {
        if (!ShouldUseDeviceReadyGuard())
        {
            SetDeviceReadyGuardActive(false);
            DisarmReadyGuard();
            return;
        }

        if (!isReadyGuardArmed)
        {
            SetDeviceReadyGuardActive(false);
            return;
        }

        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null || !manager.isConnected)
        {
            SetDeviceReadyGuardActive(false);
            DisarmReadyGuard();
            return;
        }

        float timeoutSeconds = ResolveReadyGuardTimeoutSeconds();
        if (timeoutSeconds > 0f &&
            readyGuardArmedUnscaledTime >= 0f &&
            (Time.unscaledTime - readyGuardArmedUnscaledTime) >= timeoutSeconds)
        {
            Debug.LogWarning($"[{nameof(ScentPreviewCardController)}] Ready guard timed out after {timeoutSeconds:0.##}s. Releasing blocked state.");
            SetDeviceReadyGuardActive(false);
            DisarmReadyGuard();
            return;
        }

        if (!manager.bIsDeviceReady)
        {
            hasObservedNotReadySinceGuardArmed = true;
            SetDeviceReadyGuardActive(true);
            return;
        }

        if (!hasObservedNotReadySinceGuardArmed)
        {
            SetDeviceReadyGuardActive(true);
            return;
        }

        SetDeviceReadyGuardActive(false);
        DisarmReadyGuard();
    }

    private static void ArmReadyGuard()
    {
        isReadyGuardArmed = true;
        hasObservedNotReadySinceGuardArmed = false;
        readyGuardArmedUnscaledTime = Time.unscaledTime;
    }

    private static void DisarmReadyGuard()
    {
        isReadyGuardArmed = false;
        hasObservedNotReadySinceGuardArmed = false;
        readyGuardArmedUnscaledTime = -1f;
    }

    /// <summary>
    /// Takes the timeout of the first enabled guard-using card in enumeration order, raised to at
    /// least 0.2 s; with no such card, 2.5 s.
    /// </summary>
    private static float ResolveReadyGuardTimeoutSeconds()
    {
        float resolvedTimeout = DefaultReadyGuardTimeoutSeconds;
        foreach (ScentPreviewCardController instance in ActiveInstances)
        {
            if (instance == null || !instance.isActiveAndEnabled)
            {
                continue;
            }

            if (!instance.useDeviceReadyGuard)
            {
                continue;
            }

            resolvedTimeout = Mathf.Max(0.2f, instance.readyGuardTimeoutSeconds);
            return resolvedTimeout;
        }

        return resolvedTimeout;
    }

    /// <summary>
    /// Pushes visuals to every card only on an actual change, so repeated calls during a refresh do
    /// nothing.
    /// </summary>
    private static void SetDeviceReadyGuardActive(bool value)
    {
        if (isDeviceReadyGuardActive == value)
        {
            return;
        }

        isDeviceReadyGuardActive = value;
        ApplyGlobalVisualState();
    }
}
