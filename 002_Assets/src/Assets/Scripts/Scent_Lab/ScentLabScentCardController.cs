/*
 * Drives one scent card in the Scent Lab UI and, through static state shared by all enabled cards,
 * one global playback lock. A press on a card's play button, or a call to PlayPreview, checks that
 * lock and the card's per-scent enabled flag, then asks ConnectionManager to play the card's
 * OdorAsset. On success it starts a global cooldown and, if some card uses the guard and a device
 * is connected, arms a device-ready guard. The guard holds the lock until the device reports
 * not-ready and then ready again, the device disconnects, or a timeout passes. Each enabled card's
 * Update polls this shared state once per frame, and changes to it rerun a visual pass over every
 * registered card. Enabled flags are cached in memory and persisted to PlayerPrefs, and unassigned
 * child references are found by name.
 */
using System.Collections.Generic;
using TMPro;
using SELDEREX;
using SELDEREX.Data;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Reusable scent card controller for Scent Lab UI.
/// Attach one instance to each scent card prefab and assign scenario data.
/// </summary>
public class ScentLabScentCardController : MonoBehaviour
{
    /// <summary>
    /// Fallback base colour for the play-button gradient when ConfigureCard is given no colour.
    /// </summary>
    private static readonly Color DefaultPlayButtonBaseColor = new Color32(176, 43, 30, 255);
    /// <summary>
    /// Cards that are currently enabled: added in OnEnable and removed in OnDisable or OnDestroy.
    /// The global visual pass and the cooldown and guard lookups iterate this set.
    /// </summary>
    private static readonly HashSet<ScentLabScentCardController> ActiveInstances = new HashSet<ScentLabScentCardController>();
    /// <summary>
    /// True while the post-dispatch cooldown runs. It ends once Time.unscaledTime reaches
    /// globalCooldownEndUnscaledTime, checked in the per-frame refresh.
    /// </summary>
    private static bool isGlobalCooldownActive;
    private static float globalCooldownEndUnscaledTime;
    /// <summary>
    /// True while the device-ready guard is blocking playback. Change it only through
    /// SetDeviceReadyGuardActive so that every change repaints the cards.
    /// </summary>
    private static bool isDeviceReadyGuardActive;
    /// <summary>
    /// Set when a dispatch arms the guard. While it is false, RefreshDeviceReadyGuardState keeps
    /// the guard inactive.
    /// </summary>
    private static bool isReadyGuardArmed;
    /// <summary>
    /// The guard releases only after the device has been seen not-ready at least once since arming,
    /// so a ready flag left over from before the dispatch does not release it at once.
    /// </summary>
    private static bool hasObservedNotReadySinceGuardArmed;
    /// <summary>
    /// Unscaled time when the guard was armed, used for the timeout. It is -1 when disarmed, and
    /// the timeout check skips negative values.
    /// </summary>
    private static float readyGuardArmedUnscaledTime = -1f;
    /// <summary>
    /// Frame number of the last shared refresh. It lets many cards' Update calls share one refresh
    /// per frame.
    /// </summary>
    private static int lastGlobalStateRefreshFrame = -1;
    /// <summary>
    /// Last value seen from HasPlayableCartridgeConnection. A visual pass runs only when this value
    /// changes.
    /// </summary>
    private static bool lastObservedPlayableConnection;
    /// <summary>
    /// In-memory cache of enabled flags keyed by trimmed scent name. The comparer ignores case,
    /// matching the lower-cased PlayerPrefs key, so "Rose" and "rose" share one flag.
    /// </summary>
    private static readonly Dictionary<string, bool> ScentEnabledByKey = new Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The card whose dispatch caused the current block. While blocked, its overlay and icons are
    /// hidden; the visual pass clears it once nothing blocks.
    /// </summary>
    private static ScentLabScentCardController activePreviewCard;
    /// <summary>
    /// Gradient sprites keyed by a hash of the two rounded colours and the angle, so cards with the
    /// same styling share one texture.
    /// </summary>
    private static readonly Dictionary<int, Sprite> PlayButtonGradientSpriteCache = new Dictionary<int, Sprite>();

    [Header("Refs")]
    [SerializeField] private Button playScentButton;
    [SerializeField] private Button scentInfoButton;
    [SerializeField] private GameObject playIconObject;
    [SerializeField] private GameObject blockIconObject;
    [SerializeField] private GameObject cardOverlayObject;
    [SerializeField] private Text scentNameText;
    [SerializeField] private TMP_Text scentNameTmpText;
    [SerializeField] private Image scentPreviewImage;
    [SerializeField] private Image playButtonBackgroundImage;
    /// <summary>
    /// When false, the info button's listener is removed and its GameObject is deactivated by
    /// ApplyInfoButtonMode.
    /// </summary>
    [SerializeField] private bool enableInfoButton = true;

    [Header("Scent Data")]
    [SerializeField] private int channelIndex = -1;
    [SerializeField] private string scentName = string.Empty;
    [SerializeField] private OdorAsset odorAsset;

    [Header("Visual Styling")]
    [SerializeField] private bool applyDynamicPlayButtonGradient = true;
    [SerializeField, Range(0f, 360f)] private float gradientAngle; // 0 = top-to-bottom
    [SerializeField, Range(0f, 1f)] private float gradientTopTint = 0.10f;
    [SerializeField, Range(0f, 1f)] private float gradientBottomTint = 0.40f;

    [Header("Playback")]
    [SerializeField, Min(0.1f)] private float previewDurationSeconds = 2f;
    /// <summary>
    /// Default intensity on the 0 to 255 scale that PlayPreviewWithIntensity also clamps to.
    /// </summary>
    [SerializeField, Range(0f, 255f)] private float intensity = 255f;
    [SerializeField] private bool useDeviceReadyGuard = true;
    /// <summary>
    /// While the device is connected and the guard is in use, the cooldown is shortened to the
    /// smaller of previewDurationSeconds and this value.
    /// </summary>
    [SerializeField, Min(0.1f)] private float readyGuardFallbackSeconds = 0.2f;
    /// <summary>
    /// After this many seconds an armed guard is released even if the device never reports ready
    /// again.
    /// </summary>
    [SerializeField, Min(0.2f)] private float readyGuardTimeoutSeconds = 2.5f;
    private bool isButtonHooked;
    private bool isInfoButtonHooked;
    private bool missingButtonWarningLogged;
    private bool missingInfoModalWarningLogged;
    /// <summary>
    /// Stays false until Start, so ApplyResponsiveInfoIconLayout does nothing during Awake and
    /// early OnEnable calls.
    /// </summary>
    private bool hasCompletedInitialLayout;
    private ScentLabScentInfoModalController scentInfoModal;
    private RectTransform scentInfoIconRect;
    private const string DefaultPlayButtonName = "btn - Button Play Scent";
    private const string DefaultPlayIconName = "Icon customomara_play_circle";
    private const string DefaultBlockIconName = "BlockImage";
    private const string DefaultCardOverlayName = "Card Not Triggered Overlay";
    private const string DefaultScentNameTextName = "Text Body Scent";
    private const string DefaultInfoIconName = "Icon _shape";
    private const string ScentEnabledPreferencePrefix = "quarira_scent_enabled_";
    private const float DefaultReadyGuardFallbackSeconds = 0.2f;
    private const float DefaultReadyGuardTimeoutSeconds = 2.5f;
    private const float DefaultInfoButtonPadding = 8f;
    private const float DefaultInfoButtonMaxSize = 20f;
    /// <summary>
    /// Fraction of the resolved button size taken off each side of the info icon. At a size of 20
    /// the inset is about 1.67.
    /// </summary>
    private const float DefaultInfoIconInsetRatio = 0.0833333358f;
    private const float MinimumInfoIconSize = 12f;
    private const int GradientTextureWidth = 2;
    /// <summary>
    /// A 2 by 64 texture is enough because bilinear filtering stretches it over the button.
    /// </summary>
    private const int GradientTextureHeight = 64;

    /// <summary>
    /// Playback is blocked for all cards while either the cooldown or the device-ready guard is
    /// active.
    /// </summary>
    public static bool IsGlobalPlaybackBlocked => isGlobalCooldownActive || isDeviceReadyGuardActive;
    public string ScentName => scentName;
    public OdorAsset OdorAsset => odorAsset;
    /// <summary>
    /// Returns null when no preview Image is wired.
    /// </summary>
    public Sprite ScentImage => scentPreviewImage != null ? scentPreviewImage.sprite : null;
    public int ChannelIndex => channelIndex;

    /// <summary>
    /// SubsystemRegistration runs at the start of each play session, before scenes load. Static
    /// fields outlive a session when domain reload is skipped, so clearing them here stops an old
    /// session's lock, cache or cards from leaking in.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStaticRuntimeState()
    {
        ActiveInstances.Clear();
        ScentEnabledByKey.Clear();
        PlayButtonGradientSpriteCache.Clear();
        isGlobalCooldownActive = false;
        globalCooldownEndUnscaledTime = 0f;
        isDeviceReadyGuardActive = false;
        isReadyGuardArmed = false;
        hasObservedNotReadySinceGuardArmed = false;
        readyGuardArmedUnscaledTime = -1f;
        lastGlobalStateRefreshFrame = -1;
        lastObservedPlayableConnection = false;
        activePreviewCard = null;
    }

    /// <summary>
    /// Wires references and listeners early so ConfigureCard calls made right after instantiation
    /// find the button. The icon layout step inside returns early until Start has run.
    /// </summary>
    private void Awake()
    {
        EnsureRuntimeWiring();
        ApplyInfoButtonMode();
        ApplyScentNameToUI();
    }

    /// <summary>
    /// Marks the layout as ready and applies the first info-icon layout, when the RectTransforms
    /// have sizes.
    /// </summary>
    private void Start()
    {
        hasCompletedInitialLayout = true;
        ApplyResponsiveInfoIconLayout();
    }

    /// <summary>
    /// Editor-time hook: wires references and, if scentName is blank, adopts the text already on
    /// the label, taking the legacy Text before TMP. It then pushes the name back to both labels.
    /// The layout call returns early outside Play Mode.
    /// </summary>
    private void OnValidate()
    {
        AutoWireRefs();
        if (string.IsNullOrWhiteSpace(scentName))
        {
            if (scentNameText != null && !string.IsNullOrWhiteSpace(scentNameText.text))
            {
                scentName = scentNameText.text;
            }
            else if (scentNameTmpText != null && !string.IsNullOrWhiteSpace(scentNameTmpText.text))
            {
                scentName = scentNameTmpText.text;
            }
        }
        ApplyScentNameToUI();
        ApplyInfoButtonMode();
        ApplyResponsiveInfoIconLayout();
    }

    /// <summary>
    /// Registers the card first, so the shared refresh and later visual passes include it. It then
    /// paints this card from the current global state, since a card enabled mid-cooldown must show
    /// as blocked at once.
    /// </summary>
    private void OnEnable()
    {
        EnsureRuntimeWiring();
        RegisterInstance(this);
        RefreshGlobalRuntimeStateOncePerFrame();
        ApplyCurrentGlobalVisualState();
        ApplyScentNameToUI();
        ApplyInfoButtonMode();
        ApplyResponsiveInfoIconLayout();
    }

    private void Update()
    {
        // Every enabled card calls this, but the frame gate means the shared refresh runs once per
        // frame whatever the number of cards.
        RefreshGlobalRuntimeStateOncePerFrame();
    }

    /// <summary>
    /// Removes the listeners and leaves the shared set. If this was the last card, the device-ready
    /// guard is cleared.
    /// </summary>
    private void OnDisable()
    {
        UnhookButtons();
        UnregisterInstance(this);
    }

    /// <summary>
    /// Same cleanup as OnDisable. After OnDisable it changes nothing, because the hook flags are
    /// already false and the set no longer holds the card.
    /// </summary>
    private void OnDestroy()
    {
        UnhookButtons();
        UnregisterInstance(this);
    }

    /// <summary>
    /// Recomputes the info-icon size whenever the card's rect changes size, for example on a layout
    /// rebuild or screen resize.
    /// </summary>
    private void OnRectTransformDimensionsChange()
    {
        ApplyResponsiveInfoIconLayout();
    }

    [ContextMenu("Play Preview")]
    public void PlayPreview()
    {
        PlayPreviewInternal(null);
    }

    /// <summary>
    /// Returns false when playback is blocked, the scent is disabled, no button or OdorAsset
    /// exists, or the device did not accept the command.
    /// </summary>
    public bool PlayPreviewWithIntensity(float intensityOverride)
    {
        return PlayPreviewInternal(Mathf.Clamp(intensityOverride, 0f, 255f));
    }

    /// <summary>
    /// Sets all card data in one call. A null sprite keeps the current preview image.
    /// EnsureRuntimeWiring runs before the gradient so the play button and its Image are found.
    /// Only this method applies the gradient, using the default red when no colour is given.
    /// </summary>
    public void ConfigureCard(int newChannelIndex, string newScentName, OdorAsset newOdorAsset = null, Sprite newScentImage = null, Color? playButtonBaseColor = null)
    {
        channelIndex = newChannelIndex;
        scentName = newScentName ?? string.Empty;
        odorAsset = newOdorAsset;
        SetScentPreviewSprite(newScentImage);
        ApplyScentNameToUI();
        EnsureRuntimeWiring();
        ApplyPlayButtonGradient(playButtonBaseColor ?? DefaultPlayButtonBaseColor);
        ApplyCurrentGlobalVisualState();
    }

    /// <summary>
    /// Only stores the asset. Interactability is not refreshed until the next visual pass.
    /// </summary>
    public void SetOdorAsset(OdorAsset asset)
    {
        odorAsset = asset;
    }

    /// <summary>
    /// Renaming changes which enabled flag applies, so the card is repainted right away.
    /// </summary>
    public void SetScentName(string name)
    {
        scentName = name ?? string.Empty;
        ApplyScentNameToUI();
        ApplyCurrentGlobalVisualState();
    }

    public void SetScentPreviewSprite(Sprite sprite)
    {
        // A null sprite or missing Image leaves the current preview unchanged.
        if (sprite == null || scentPreviewImage == null)
        {
            return;
        }
        scentPreviewImage.sprite = sprite;
        scentPreviewImage.preserveAspect = true;
    }

    public void SetChannelIndex(int index)
    {
        channelIndex = index;
    }

    /// <summary>
    /// Clears the cooldown and the guard, then repaints every card. It returns early when nothing
    /// is blocking or armed, which skips a needless pass.
    /// </summary>
    public static void ForceUnblockAllCards()
    {
        if (!isGlobalCooldownActive && !isDeviceReadyGuardActive && !isReadyGuardArmed)
        {
            return;
        }
        isGlobalCooldownActive = false;
        SetDeviceReadyGuardActive(false);
        DisarmReadyGuard();
        ApplyGlobalVisualState();
    }

    /// <summary>
    /// Empty or whitespace names are ignored. The flag goes into the cache and PlayerPrefs before
    /// the repaint, so cards sharing this scent name turn blocked or playable in the same pass, and
    /// the change is recorded in analytics.
    /// </summary>
    public static void SetScentEnabled(string scentName, bool enabled)
    {
        string normalizedKey = NormalizeScentKey(scentName);
        if (string.IsNullOrEmpty(normalizedKey))
        {
            return;
        }

        ScentEnabledByKey[normalizedKey] = enabled;
        SaveScentEnabledPreference(normalizedKey, enabled);
        ApplyGlobalVisualState();
        QuariraAnalyticsService.Record("oss_scent_lab_channel_enabled_changed", new Dictionary<string, object>
        {
            { "enabled", enabled },
            { "muted", !enabled },
            { "result", enabled ? "enabled" : "disabled" },
        }, "scent_lab");
    }

    /// <summary>
    /// Names that are unknown, empty or never set count as enabled.
    /// </summary>
    public static bool IsScentEnabled(string scentName)
    {
        return IsScentEnabledForKey(NormalizeScentKey(scentName));
    }

    /// <summary>
    /// Lets external callers that dispatch cartridge commands outside the card
    /// play-button path participate in the same device-ready cooldown/block flow.
    /// </summary>
    public static void NotifyExternalPlaybackDispatched()
    {
        RefreshGlobalRuntimeStateOncePerFrame();
        StartGlobalCooldown(ResolveDispatchCooldownSecondsForExternalCall());
        ForceDeviceReadyGuardIfEnabled();
    }

    /// <summary>
    /// Button listener, added in EnsureRuntimeWiring. It uses the card's configured intensity.
    /// </summary>
    private void HandlePlayPressed()
    {
        PlayPreviewInternal(null);
    }

    /// <summary>
    /// The order of checks matters. Wiring and the shared refresh run first, so a lock that expired
    /// this frame does not block the press. Then come the button check, the global lock, the
    /// enabled flag, and finally the dispatch. Only a dispatched command records this card as the
    /// active preview and starts the cooldown and guard.
    /// </summary>
    private bool PlayPreviewInternal(float? intensityOverride)
    {
        EnsureRuntimeWiring();
        RefreshGlobalRuntimeStateOncePerFrame();

        if (playScentButton == null)
        {
            // Warns once per card until a button is found, so repeated calls do not flood the log.
            if (!missingButtonWarningLogged)
            {
                Debug.LogWarning($"[{nameof(ScentLabScentCardController)}] Play button not found under {name}.");
                missingButtonWarningLogged = true;
            }
            return false;
        }

        if (IsGlobalPlaybackBlocked)
        {
            return false;
        }

        if (!IsScentEnabledForThisCard())
        {
            return false;
        }

        // Example: an override of 300 becomes 255; with no override, the serialized intensity is
        // used as it is.
        float playIntensity = intensityOverride.HasValue ? Mathf.Clamp(intensityOverride.Value, 0f, 255f) : intensity;
        if (!TryPlayOdor(playIntensity))
        {
            return false;
        }

        activePreviewCard = this;
        StartGlobalCooldown(GetDispatchCooldownSeconds());
        ForceDeviceReadyGuardIfEnabled();
        return true;
    }

    /// <summary>
    /// Opens the shared info modal for this card. If wiring has not found the modal yet, a scene
    /// search that includes inactive objects runs.
    /// </summary>
    private void HandleInfoPressed()
    {
        EnsureRuntimeWiring();
        if (scentInfoModal == null)
        {
            // Editor Play Mode can sometimes run card Awake/wiring before the modal root has resolved.
            scentInfoModal = FindObjectOfType<ScentLabScentInfoModalController>(true);
        }

        if (scentInfoModal == null)
        {
            if (!missingInfoModalWarningLogged)
            {
                Debug.LogWarning($"[{nameof(ScentLabScentCardController)}] Could not find {nameof(ScentLabScentInfoModalController)} in scene for {name}.");
                missingInfoModalWarningLogged = true;
            }
            return;
        }

        // Resetting the flag means the warning is logged again if the modal is lost later.
        missingInfoModalWarningLogged = false;
        scentInfoModal.OpenForCard(this);
    }

    /// <summary>
    /// Every path records a preview analytics event, with a reason code when nothing was sent.
    /// </summary>
    private bool TryPlayOdor(float playIntensity)
    {
        if (odorAsset == null)
        {
            Debug.LogWarning($"[{nameof(ScentLabScentCardController)}] No OdorAsset assigned for {name}.");
            QuariraAnalyticsService.RecordScentPreview("scent_lab_card", "unknown", channelIndex, 0f, false, "odor_unavailable");
            return false;
        }

        if (ConnectionManager.instance == null)
        {
            Debug.LogWarning($"[{nameof(ScentLabScentCardController)}] ConnectionManager not found on {name}.");
            QuariraAnalyticsService.RecordScentPreview("scent_lab_card", odorAsset, channelIndex, 0f, false, "connection_manager_missing");
            return false;
        }

        bool dispatched = ConnectionManager.instance.PlayOdor(odorAsset, playIntensity);
        QuariraAnalyticsService.RecordScentPreview(
            "scent_lab_card",
            odorAsset,
            channelIndex,
            playIntensity,
            dispatched,
            dispatched ? null : "play_not_dispatched");
        // A refused dispatch while connected likely means the device is busy. The guard is armed
        // and made active so all cards block until the device cycles through not-ready and then
        // ready, or the timeout passes. The refresh right after can release it only on disconnect
        // or when no card uses the guard.
        if (!dispatched)
        {
            if (useDeviceReadyGuard && ConnectionManager.instance.isConnected)
            {
                ArmReadyGuard();
                SetDeviceReadyGuardActive(true);
            }
            RefreshDeviceReadyGuardState();
            Debug.LogWarning($"[{nameof(ScentLabScentCardController)}] PlayOdor was not dispatched for {name}.");
        }

        return dispatched;
    }

    /// <summary>
    /// Example: preview 2s, guard on, device connected, fallback 0.2s gives min(2, 0.2) = 0.2s.
    /// With the guard off or no connection it gives the full 2s. The shorter value works because
    /// the guard keeps holding the lock past the cooldown until the device reports ready.
    /// </summary>
    private float GetDispatchCooldownSeconds()
    {
        float configured = Mathf.Max(0.1f, previewDurationSeconds);
        if (!useDeviceReadyGuard)
        {
            return configured;
        }

        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null || !manager.isConnected)
        {
            return configured;
        }

        // Use a short fallback so manual clicks do not stay soft-locked if a ready event is lost.
        float fallback = Mathf.Max(0.1f, readyGuardFallbackSeconds);
        return Mathf.Min(configured, fallback);
    }

    private void SetButtonInteractable(bool value)
    {
        if (playScentButton != null)
        {
            playScentButton.interactable = value;
        }
    }

    /// <summary>
    /// Exactly one of the play and block icons is active for Ready or Blocked. For Hidden both are
    /// off.
    /// </summary>
    private void SetPlaybackIconVisualState(PlaybackIconVisualState state)
    {
        if (playIconObject != null)
        {
            playIconObject.SetActive(state == PlaybackIconVisualState.Ready);
        }

        if (blockIconObject != null)
        {
            blockIconObject.SetActive(state == PlaybackIconVisualState.Blocked);
        }
    }

    private void SetCardOverlayVisible(bool value)
    {
        // The activeSelf check avoids calling SetActive when nothing changes.
        if (cardOverlayObject != null && cardOverlayObject.activeSelf != value)
        {
            cardOverlayObject.SetActive(value);
        }
    }

    private void ApplyScentNameToUI()
    {
        // A blank name leaves whatever text the labels already show.
        if (string.IsNullOrWhiteSpace(scentName))
        {
            return;
        }

        if (scentNameText != null)
        {
            scentNameText.text = scentName;
        }

        if (scentNameTmpText != null)
        {
            scentNameTmpText.text = scentName;
        }
    }

    /// <summary>
    /// Does nothing when dynamic gradients are off or no Image can be found on the play button.
    /// </summary>
    private void ApplyPlayButtonGradient(Color baseColor)
    {
        if (!applyDynamicPlayButtonGradient)
        {
            return;
        }

        if (playScentButton == null)
        {
            return;
        }

        if (playButtonBackgroundImage == null)
        {
            playButtonBackgroundImage = playScentButton.GetComponent<Image>();
        }

        if (playButtonBackgroundImage == null)
        {
            return;
        }

        // Keep spread subtle: baseline color stays visible, only slight top/bottom tint spread.
        Color lightColor = Color.Lerp(Color.white, baseColor, Mathf.Clamp01(gradientTopTint));
        Color darkColor = Color.Lerp(Color.white, baseColor, Mathf.Clamp01(gradientBottomTint));

        Sprite gradientSprite = GetOrCreatePlayButtonGradientSprite(lightColor, darkColor, gradientAngle);

        if (gradientSprite != null)
        {
            playButtonBackgroundImage.sprite = gradientSprite;
            playButtonBackgroundImage.type = Image.Type.Simple;
            playButtonBackgroundImage.preserveAspect = false;
        }

        // The Image colour is set to white so the sprite's own colours show untinted. This happens
        // even when no sprite was made.
        playButtonBackgroundImage.color = Color.white;
    }

    /// <summary>
    /// Each colour channel is rounded to 0 to 255, and the angle is wrapped into 0 to 360 and
    /// stored in tenths. Example: 45.04 degrees gives 450 and 405 degrees gives 450 as well, so
    /// both reuse one cached sprite.
    /// </summary>
    private static Sprite GetOrCreatePlayButtonGradientSprite(Color topColor, Color bottomColor, float angleDegrees)
    {
        int top0 = Mathf.RoundToInt(topColor.r * 255f);
        int top1 = Mathf.RoundToInt(topColor.g * 255f);
        int top2 = Mathf.RoundToInt(topColor.b * 255f);
        int top3 = Mathf.RoundToInt(topColor.a * 255f);
        int bottom0 = Mathf.RoundToInt(bottomColor.r * 255f);
        int bottom1 = Mathf.RoundToInt(bottomColor.g * 255f);
        int bottom2 = Mathf.RoundToInt(bottomColor.b * 255f);
        int bottom3 = Mathf.RoundToInt(bottomColor.a * 255f);
        int normalizedAngle = Mathf.RoundToInt(Mathf.Repeat(angleDegrees, 360f) * 10f);

        // unchecked lets the multiply-and-add hash wrap around on overflow instead of throwing.
        unchecked
        {
            int hash = 17;
            hash = (hash * 31) + top0;
            hash = (hash * 31) + top1;
            hash = (hash * 31) + top2;
            hash = (hash * 31) + top3;
            hash = (hash * 31) + bottom0;
            hash = (hash * 31) + bottom1;
            hash = (hash * 31) + bottom2;
            hash = (hash * 31) + bottom3;
            hash = (hash * 31) + normalizedAngle;

            // A cached entry whose sprite was destroyed reads as null, so it is rebuilt and stored
            // again.
            if (PlayButtonGradientSpriteCache.TryGetValue(hash, out Sprite cached) && cached != null)
            {
                return cached;
            }

            Texture2D gradientTexture = BuildGradientTexture(topColor, bottomColor, angleDegrees);
            if (gradientTexture == null)
            {
                return null;
            }

            // FullRect mesh and centre pivot over the whole texture; the 100 pixels-per-unit value
            // has no effect on a UI Image set to Simple.
            Sprite generated = Sprite.Create(
                gradientTexture,
                new Rect(0f, 0f, gradientTexture.width, gradientTexture.height),
                new Vector2(0.5f, 0.5f),
                100f,
                0,
                SpriteMeshType.FullRect);

            if (generated != null)
            {
                generated.name = $"PlayGradient_{hash}";
                PlayButtonGradientSpriteCache[hash] = generated;
            }
            return generated;
        }
    }

    private static Texture2D BuildGradientTexture(Color topColor, Color bottomColor, float angleDegrees)
    {
        // Clamp wrapping stops the edges from blending with the opposite side. HideAndDontSave
        // keeps the runtime texture out of scenes and saved assets.
        Texture2D tex = new Texture2D(GradientTextureWidth, GradientTextureHeight, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "PlayButtonGradientRuntime",
            hideFlags = HideFlags.HideAndDontSave,
        };

        float radians = Mathf.Deg2Rad * angleDegrees;
        // 0 deg = top-to-bottom, positive values rotate clockwise in UV space.
        Vector2 gradientDirection = new Vector2(Mathf.Sin(radians), Mathf.Cos(radians)).normalized;
        if (gradientDirection.sqrMagnitude < 0.0001f)
        {
            gradientDirection = Vector2.up;
        }

        for (int y = 0; y < GradientTextureHeight; y++)
        {
            for (int x = 0; x < GradientTextureWidth; x++)
            {
                float u = x / (float)(GradientTextureWidth - 1);
                float v = y / (float)(GradientTextureHeight - 1);

                Vector2 centered = new Vector2(u - 0.5f, v - 0.5f);
                // t is the pixel's centred UV projected onto the direction and shifted into 0 to
                // 1. Example at 90 degrees: the direction is (1, 0), so t equals u, giving column
                // 0 bottomColor and column 1 topColor.
                float t = Mathf.Clamp01(Vector2.Dot(centered, gradientDirection) + 0.5f);
                Color c = Color.Lerp(bottomColor, topColor, t);
                tex.SetPixel(x, y, c);
            }
        }

        // Uploads the pixels without mipmaps and keeps the texture readable.
        tex.Apply(false, false);
        return tex;
    }

    /// <summary>
    /// Fills only references that are still null, so Inspector assignments win. Each lookup tries
    /// an exact child name first, then alternate or partial names.
    /// </summary>
    private void AutoWireRefs()
    {
        if (playScentButton == null)
        {
            Transform namedButton = FindDeepChild(transform, DefaultPlayButtonName);
            if (namedButton != null)
            {
                playScentButton = namedButton.GetComponent<Button>();
            }

            if (playScentButton == null)
            {
                // Fallback: the first Button anywhere under the card, including inactive children.
                playScentButton = GetComponentInChildren<Button>(true);
            }
        }

        if (playButtonBackgroundImage == null && playScentButton != null)
        {
            playButtonBackgroundImage = playScentButton.GetComponent<Image>();
        }

        if (scentInfoButton == null)
        {
            Transform infoButton = FindDeepChild(transform, "btn - Button Scent Category Info");
            if (infoButton != null)
            {
                scentInfoButton = infoButton.GetComponent<Button>();
            }
        }

        if (scentInfoIconRect == null && scentInfoButton != null)
        {
            Transform infoIcon = FindDeepChild(scentInfoButton.transform, DefaultInfoIconName);
            if (infoIcon != null)
            {
                scentInfoIconRect = infoIcon as RectTransform;
            }
        }

        if (playIconObject == null)
        {
            Transform playIconTransform = FindDeepChild(transform, DefaultPlayIconName);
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
            }
        }

        if (blockIconObject == null)
        {
            Transform blockIconTransform = FindDeepChild(transform, DefaultBlockIconName);
            if (blockIconTransform == null)
            {
                blockIconTransform = FindDeepChild(transform, "Block Image");
            }
            if (blockIconTransform != null)
            {
                blockIconObject = blockIconTransform.gameObject;
            }
        }

        if (cardOverlayObject == null)
        {
            Transform overlayTransform = FindDeepChild(transform, DefaultCardOverlayName);
            if (overlayTransform == null)
            {
                overlayTransform = FindDeepChildContains(transform, "Not Triggered Overlay");
            }
            if (overlayTransform != null)
            {
                cardOverlayObject = overlayTransform.gameObject;
            }
        }

        if (scentNameText == null)
        {
            // The same partial-name search serves both the legacy Text and the TMP label;
            // whichever component that child carries gets assigned.
            Transform nameTransform = FindDeepChildContains(transform, DefaultScentNameTextName);
            if (nameTransform != null)
            {
                scentNameText = nameTransform.GetComponent<Text>();
            }
        }

        if (scentNameTmpText == null)
        {
            Transform nameTransform = FindDeepChildContains(transform, DefaultScentNameTextName);
            if (nameTransform != null)
            {
                scentNameTmpText = nameTransform.GetComponent<TMP_Text>();
            }
        }

        if (scentPreviewImage == null)
        {
            // The preview Image is the first descendant whose name contains "img -", ignoring
            // case.
            Transform heroTransform = FindDeepChildContains(transform, "img -");
            if (heroTransform != null)
            {
                scentPreviewImage = heroTransform.GetComponent<Image>();
            }
        }

    }

    /// <summary>
    /// Safe to call again and again: the hook flags stop duplicate listeners, and clearing the
    /// warning flag lets a later loss of the button warn again.
    /// </summary>
    private void EnsureRuntimeWiring()
    {
        AutoWireRefs();
        ApplyInfoButtonMode();

        if (playScentButton != null && !isButtonHooked)
        {
            playScentButton.onClick.AddListener(HandlePlayPressed);
            isButtonHooked = true;
            missingButtonWarningLogged = false;
        }

        if (scentInfoButton != null && enableInfoButton && !isInfoButtonHooked)
        {
            scentInfoButton.onClick.AddListener(HandleInfoPressed);
            isInfoButtonHooked = true;
        }

        // Points the info button's transition target at its own Graphic, so press feedback shows
        // on the button itself.
        if (scentInfoButton != null && enableInfoButton)
        {
            Graphic clickableGraphic = scentInfoButton.GetComponent<Graphic>();
            if (clickableGraphic != null && scentInfoButton.targetGraphic != clickableGraphic)
            {
                scentInfoButton.targetGraphic = clickableGraphic;
            }
        }

        ApplyResponsiveInfoIconLayout();
    }

    /// <summary>
    /// Disabling removes the listener and hides the info button. Turning it back on needs
    /// EnsureRuntimeWiring to add the listener again.
    /// </summary>
    private void ApplyInfoButtonMode()
    {
        if (scentInfoButton == null)
        {
            return;
        }

        if (!enableInfoButton && isInfoButtonHooked)
        {
            scentInfoButton.onClick.RemoveListener(HandleInfoPressed);
            isInfoButtonHooked = false;
        }

        GameObject infoButtonObject = scentInfoButton.gameObject;
        if (infoButtonObject != null && infoButtonObject.activeSelf != enableInfoButton)
        {
            infoButtonObject.SetActive(enableInfoButton);
        }

        ApplyResponsiveInfoIconLayout();
    }

    /// <summary>
    /// Runs only in Play Mode after Start. Example with a parent height of 40: the button size is
    /// min(20, 40 - 16) = 20, the inset is about 1.67, and the icon is about 16.67 square, placed
    /// about 9.67 in from the right edge. With a height of 30 the size is 14 and the icon is
    /// clamped up to 12. With a height of 16 or less it stops.
    /// </summary>
    private void ApplyResponsiveInfoIconLayout()
    {
        if (!Application.isPlaying || !hasCompletedInitialLayout)
        {
            return;
        }

        if (scentInfoButton == null)
        {
            return;
        }

        RectTransform infoButtonRect = scentInfoButton.transform as RectTransform;
        if (infoButtonRect == null)
        {
            return;
        }

        if (scentInfoIconRect == null)
        {
            Transform infoIcon = FindDeepChild(infoButtonRect, DefaultInfoIconName);
            if (infoIcon != null)
            {
                scentInfoIconRect = infoIcon as RectTransform;
            }
        }

        if (scentInfoIconRect == null)
        {
            return;
        }

        RectTransform parentRect = infoButtonRect.parent as RectTransform;
        if (parentRect == null)
        {
            return;
        }

        float hostHeight = parentRect.rect.height;
        if (hostHeight <= 0f)
        {
            return;
        }

        float resolvedButtonSize = Mathf.Min(DefaultInfoButtonMaxSize, hostHeight - (DefaultInfoButtonPadding * 2f));
        if (resolvedButtonSize <= 0f)
        {
            return;
        }

        float iconInset = resolvedButtonSize * DefaultInfoIconInsetRatio;
        float resolvedIconSize = Mathf.Clamp(resolvedButtonSize - (iconInset * 2f), MinimumInfoIconSize, resolvedButtonSize);

        // Keep the clickable button area at one stable size across scenes.
        infoButtonRect.anchorMin = Vector2.zero;
        infoButtonRect.anchorMax = Vector2.one;
        infoButtonRect.pivot = new Vector2(0.5f, 0.5f);
        infoButtonRect.anchoredPosition = Vector2.zero;
        infoButtonRect.sizeDelta = Vector2.zero;
        infoButtonRect.localScale = Vector3.one;
        infoButtonRect.localRotation = Quaternion.identity;

        // The icon is anchored and pivoted at the middle of the right edge, so the negative x
        // offset moves it inward by the padding plus the inset.
        scentInfoIconRect.anchorMin = new Vector2(1f, 0.5f);
        scentInfoIconRect.anchorMax = new Vector2(1f, 0.5f);
        scentInfoIconRect.pivot = new Vector2(1f, 0.5f);
        scentInfoIconRect.anchoredPosition = new Vector2(-(DefaultInfoButtonPadding + iconInset), 0f);
        scentInfoIconRect.sizeDelta = new Vector2(resolvedIconSize, resolvedIconSize);
        scentInfoIconRect.localScale = Vector3.one;
        scentInfoIconRect.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// The flags are cleared even when a button reference is gone, so the next EnsureRuntimeWiring
    /// adds listeners again.
    /// </summary>
    private void UnhookButtons()
    {
        if (playScentButton != null && isButtonHooked)
        {
            playScentButton.onClick.RemoveListener(HandlePlayPressed);
        }
        if (scentInfoButton != null && isInfoButtonHooked)
        {
            scentInfoButton.onClick.RemoveListener(HandleInfoPressed);
        }
        isButtonHooked = false;
        isInfoButtonHooked = false;
    }

    /// <summary>
    /// Depth-first search in child order that returns the first exact name match. The root itself
    /// is never tested.
    /// </summary>
    private static Transform FindDeepChild(Transform root, string childName)
    {
        if (root == null || string.IsNullOrEmpty(childName))
        {
            return null;
        }

        for (int i = 0; i < root.childCount; i++)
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
    /// Like FindDeepChild, but matches any child whose name contains the text, ignoring case.
    /// </summary>
    private static Transform FindDeepChildContains(Transform root, string partialName)
    {
        if (root == null || string.IsNullOrEmpty(partialName))
        {
            return null;
        }

        for (int i = 0; i < root.childCount; i++)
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

    private static void RegisterInstance(ScentLabScentCardController instance)
    {
        if (instance == null)
        {
            return;
        }

        ActiveInstances.Add(instance);
    }

    /// <summary>
    /// When the last card leaves, the guard is cleared so no stale block waits for the next card.
    /// The cooldown is left to expire on time.
    /// </summary>
    private static void UnregisterInstance(ScentLabScentCardController instance)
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
    /// The duration is floored at 0.1s. Example: a start at unscaled time 10 with 0.2s ends at
    /// 10.2, whatever timeScale is.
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
    /// Repaints every enabled card. A card is blocked by the global lock or its own disabled scent.
    /// It is playable only when not blocked, a connection without a known-missing cartridge exists,
    /// and it has an OdorAsset. Only the active preview card, while blocked and enabled, hides its
    /// overlay, so the card that fired stands out.
    /// </summary>
    private static void ApplyGlobalVisualState()
    {
        bool blocked = IsGlobalPlaybackBlocked;
        // Once nothing blocks, the active preview is forgotten, so the next block starts without a
        // highlighted card.
        if (!blocked)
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

        foreach (ScentLabScentCardController instance in ActiveInstances)
        {
            if (instance == null || !instance.isActiveAndEnabled)
            {
                continue;
            }

            bool scentDisabled = !instance.IsScentEnabledForThisCard();
            bool isBlocked = blocked || scentDisabled;
            bool canPlay = !isBlocked
                && HasPlayableCartridgeConnection()
                && instance.odorAsset != null;
            bool isActivePreview = blocked
                && activePreviewCard == instance
                && instance.IsScentEnabledForThisCard();
            instance.SetButtonInteractable(canPlay);
            instance.SetPlaybackIconVisualState(ResolvePlaybackIconVisualState(instance, isBlocked, canPlay));
            instance.SetCardOverlayVisible(!isActivePreview);
        }
    }

    /// <summary>
    /// Same rules as the global pass, applied to this card alone. Used when one card appears or its
    /// data changes.
    /// </summary>
    private void ApplyCurrentGlobalVisualState()
    {
        bool isBlocked = IsGlobalPlaybackBlocked || !IsScentEnabledForThisCard();
        bool canPlay = !isBlocked
            && HasPlayableCartridgeConnection()
            && odorAsset != null;
        bool isActivePreview = IsGlobalPlaybackBlocked
            && activePreviewCard == this
            && IsScentEnabledForThisCard();
        SetButtonInteractable(canPlay);
        SetPlaybackIconVisualState(ResolvePlaybackIconVisualState(this, isBlocked, canPlay));
        SetCardOverlayVisible(!isActivePreview);
    }

    /// <summary>
    /// With no enabled cards the default fallback of 0.2s is used. Otherwise the shortest preview
    /// duration applies, further shortened by the shortest guard fallback when the guard is in use
    /// and connected. Example: previews of 2s and 3s with fallbacks of 0.2s and 0.5s give min(2,
    /// 0.2) = 0.2s.
    /// </summary>
    private static float ResolveDispatchCooldownSecondsForExternalCall()
    {
        float minimumConfiguredSeconds = float.MaxValue;
        bool foundAnyConfiguredObject = false;
        foreach (ScentLabScentCardController instance in ActiveInstances)
        {
            if (instance == null || !instance.isActiveAndEnabled)
            {
                continue;
            }

            float configured = Mathf.Max(0.1f, instance.previewDurationSeconds);
            if (configured < minimumConfiguredSeconds)
            {
                minimumConfiguredSeconds = configured;
            }

            foundAnyConfiguredObject = true;
        }

        if (!foundAnyConfiguredObject)
        {
            return DefaultReadyGuardFallbackSeconds;
        }

        if (!ShouldUseDeviceReadyGuard())
        {
            return minimumConfiguredSeconds;
        }

        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null || !manager.isConnected)
        {
            return minimumConfiguredSeconds;
        }

        float minimumFallback = float.MaxValue;
        bool foundGuardInstance = false;
        foreach (ScentLabScentCardController instance in ActiveInstances)
        {
            if (instance == null || !instance.isActiveAndEnabled || !instance.useDeviceReadyGuard)
            {
                continue;
            }

            float fallback = Mathf.Max(0.1f, instance.readyGuardFallbackSeconds);
            if (fallback < minimumFallback)
            {
                minimumFallback = fallback;
            }

            foundGuardInstance = true;
        }

        // Kept for safety: when no guard card was found, the default fallback applies.
        if (!foundGuardInstance)
        {
            minimumFallback = DefaultReadyGuardFallbackSeconds;
        }

        return Mathf.Min(minimumConfiguredSeconds, minimumFallback);
    }

    /// <summary>
    /// Order matters: the guard state is updated before the cooldown expiry, and a repaint for
    /// connection changes runs only when the playable state flips. Guard and cooldown changes
    /// repaint through their own setters.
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
        bool playableConnection = HasPlayableCartridgeConnection();
        if (playableConnection != lastObservedPlayableConnection)
        {
            lastObservedPlayableConnection = playableConnection;
            ApplyGlobalVisualState();
        }
    }

    /// <summary>
    /// The guard applies if any enabled card has useDeviceReadyGuard on, even when the card that
    /// dispatched has it off.
    /// </summary>
    private static bool ShouldUseDeviceReadyGuard()
    {
        foreach (ScentLabScentCardController instance in ActiveInstances)
        {
            if (instance != null && instance.isActiveAndEnabled && instance.useDeviceReadyGuard)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Decides whether the guard keeps blocking. It releases and disarms when no card uses the
    /// guard or the device is disconnected. Unarmed means inactive. An armed guard releases on
    /// timeout, stays active while the device is not ready, stays active if not-ready has not been
    /// seen since arming, and releases once ready follows not-ready.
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
        // Example: armed at 10.0 with a 2.5s timeout, so the first refresh at 12.5 or later logs a
        // warning and releases the block.
        if (timeoutSeconds > 0f
            && readyGuardArmedUnscaledTime >= 0f
            && Time.unscaledTime - readyGuardArmedUnscaledTime >= timeoutSeconds)
        {
            Debug.LogWarning($"[{nameof(ScentLabScentCardController)}] Ready guard timed out after {timeoutSeconds:0.##}s. Releasing blocked state.");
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

    /// <summary>
    /// Called after a successful dispatch, so the block starts before the device has had time to
    /// report not-ready.
    /// </summary>
    private static void ForceDeviceReadyGuardIfEnabled()
    {
        if (!ShouldUseDeviceReadyGuard())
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
    /// Repaints all cards only when the value actually changes, since this runs every frame from
    /// the refresh.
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

    /// <summary>
    /// Uses the timeout of the first enabled guard card met while enumerating the set, floored at
    /// 0.2s. With none found it uses 2.5s.
    /// </summary>
    private static float ResolveReadyGuardTimeoutSeconds()
    {
        float timeout = DefaultReadyGuardTimeoutSeconds;
        foreach (ScentLabScentCardController instance in ActiveInstances)
        {
            if (instance == null || !instance.isActiveAndEnabled || !instance.useDeviceReadyGuard)
            {
                continue;
            }

            timeout = Mathf.Max(DefaultReadyGuardFallbackSeconds, instance.readyGuardTimeoutSeconds);
            break;
        }

        return timeout;
    }

    /// <summary>
    /// Arming resets the seen-not-ready flag and stamps the time, so each dispatch gets a full new
    /// timeout window.
    /// </summary>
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

    private bool IsScentEnabledForThisCard()
    {
        return IsScentEnabledForKey(NormalizeScentKey(scentName));
    }

    private static bool HasPlayableCartridgeConnection()
    {
        return HasLiveConnection() && !HasKnownMissingCartridge();
    }

    private static bool HasLiveConnection()
    {
        return ConnectionManager.instance != null && ConnectionManager.instance.isConnected;
    }

    /// <summary>
    /// A cartridge counts as missing only when presence is known and none is inserted. Unknown
    /// presence does not block playback.
    /// </summary>
    private static bool HasKnownMissingCartridge()
    {
        return QuariraAppManager.Instance != null
            && QuariraAppManager.Instance.HasKnownCartridgePresence
            && !QuariraAppManager.Instance.HasCartridgeInserted;
    }

    /// <summary>
    /// Checked in this order: the active preview card during a block shows no icon, a blocked card
    /// shows the block icon, a card that cannot play for other reasons (no connection or asset)
    /// shows no icon, and otherwise the play icon shows.
    /// </summary>
    private static PlaybackIconVisualState ResolvePlaybackIconVisualState(ScentLabScentCardController instance, bool isBlocked, bool canPlay)
    {
        if (IsGlobalPlaybackBlocked && activePreviewCard == instance && instance.IsScentEnabledForThisCard())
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
    /// Empty keys and keys never stored count as enabled. A stored PlayerPrefs value is loaded into
    /// the cache the first time it is read.
    /// </summary>
    private static bool IsScentEnabledForKey(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return true;
        }

        if (ScentEnabledByKey.TryGetValue(key, out bool cachedValue))
        {
            return cachedValue;
        }

        string prefKey = BuildScentEnabledPreferenceKey(key);
        if (PlayerPrefs.HasKey(prefKey))
        {
            bool value = PlayerPrefs.GetInt(prefKey, 1) == 1;
            ScentEnabledByKey[key] = value;
            return value;
        }

        return true;
    }

    /// <summary>
    /// Whitespace-only names become empty, which makes the callers ignore them or treat them as
    /// enabled.
    /// </summary>
    private static string NormalizeScentKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim();
    }

    /// <summary>
    /// PlayerPrefs.Save writes to disk right away, so the flag survives a crash or a forced quit.
    /// </summary>
    private static void SaveScentEnabledPreference(string normalizedKey, bool enabled)
    {
        if (string.IsNullOrEmpty(normalizedKey))
        {
            return;
        }

        PlayerPrefs.SetInt(BuildScentEnabledPreferenceKey(normalizedKey), enabled ? 1 : 0);
        PlayerPrefs.Save();
    }

    private static string BuildScentEnabledPreferenceKey(string normalizedKey)
    {
        // Lower-cased with the invariant culture so the stored key does not depend on the name's
        // casing or the device locale.
        return ScentEnabledPreferencePrefix + normalizedKey.ToLowerInvariant();
    }

    private enum PlaybackIconVisualState
    {
        Ready,
        Blocked,
        Hidden
    }
}
