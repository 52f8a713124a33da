/*
 * Shows one of three cassette status cards (green, yellow or red) under this object and fills the
 * yellow and red body texts from per-channel fill levels and the cassette's date. Awake finds
 * unassigned card and text references by child name, caches the detail buttons and clamps the
 * thresholds. OnEnable subscribes to device init, incoming response packets and the cartridge swap
 * event, and each of these leads to RefreshStatus. RefreshStatus counts red and yellow channels,
 * writes the copy and passes the result to SetStatus, which toggles the cards and rebuilds layout.
 * On a swap, a coroutine requests fresh cartridge data, and the replies come back through
 * HandleResponse as further refreshes.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using SELDEREX;
using SELDEREX.API;
using UnityEngine;
using UnityEngine.UI;

public class CassetteStatusCardController : MonoBehaviour
{
    /// <summary>
    /// Selects which card is shown. SetStatus takes a nullable value, and null hides all three
    /// cards.
    /// </summary>
    public enum CassetteStatus
    {
        Green,
        Yellow,
        Red
    }

    /// <summary>
    /// Computed by GetCassetteDateStatus. Unknown covers a missing DeviceStatus, a blank date and a
    /// date that fails to parse.
    /// </summary>
    private enum CassetteDateStatus
    {
        Unknown,
        Healthy,
        ExpiresSoon,
        Expired
    }

    /// <summary>
    /// When true, channels whose name is null, empty or whitespace are left out of both the live
    /// and the debug counts. If every channel is left out, the no-data result is used.
    /// </summary>
    [SerializeField] private bool ignoreChannelsWithNoName = true;
    [SerializeField] private bool requestFreshDataOnCartridgeSwap = true;
    /// <summary>
    /// Wait before the second refresh that OnCartridgeSwapDetected schedules. A value of zero or
    /// less skips the wait.
    /// </summary>
    [SerializeField] private float delayedSwapRefreshSeconds = 0.75f;

    [Header("Card Roots")]
    [SerializeField] private GameObject cardStatusYellow;
    [SerializeField] private GameObject cardStatusRed;
    [SerializeField] private GameObject cardStatusGreen;

    [Header("Channel Thresholds (Percent Remaining)")]
    [SerializeField, Range(0, 100)] private int redThresholdPercent = 5;
    [SerializeField, Range(0, 100)] private int yellowThresholdPercent = 20;
    [Header("Behavior")]
    [SerializeField] private bool hideAllUntilData;
    [SerializeField] private bool showUnknownDateLine;

    [Header("Cassette Date")]
    [SerializeField] private int expiresSoonDays = 14;

    [Header("Dynamic Copy")]
    [SerializeField] private TextMeshProUGUI redBodyText;
    [SerializeField] private TextMeshProUGUI yellowBodyText;
    /// <summary>
    /// Written only into the red body text, while the cartridge is known to be missing.
    /// </summary>
    [SerializeField] private string missingCassetteBodyText = "Cassette not detected";

    [Header("Testing")]
    [SerializeField] private bool enableTestOverride;
    [SerializeField] private CassetteStatus testStatus = CassetteStatus.Green;
    /// <summary>
    /// While enabled, the debugChannels entries replace the live channel data in RefreshStatus.
    /// </summary>
    [SerializeField] private bool enableDebugChannelOverride;
    /// <summary>
    /// The length debugChannels is resized to. NormalizeThresholds keeps it at 1 or more.
    /// </summary>
    [SerializeField] private int debugChannelCount = 16;
    [SerializeField] private List<DebugChannelOverride> debugChannels = new List<DebugChannelOverride>();

    [System.Serializable]
    private class DebugChannelOverride
    {
        [Range(0, 100)]
        public int remainingPercent = 100;
        public string scentName = "Debug Scent";
    }

    /// <summary>
    /// Cached in OnEnable and cleared in OnDisable. IsKnownCartridgeMissing falls back to the
    /// singleton when this is null.
    /// </summary>
    private QuariraAppManager appManager;
    /// <summary>
    /// Both coroutine handles are kept so that a new swap can restart the routines and OnDisable
    /// can stop them.
    /// </summary>
    private Coroutine delayedSwapRefreshRoutine;
    private Coroutine swapDataRefreshRoutine;
    private readonly List<Button> cassetteDetailButtons = new List<Button>();
    /// <summary>
    /// The activeSelf value of each detail button at caching time, which
    /// SetCassetteDetailButtonsVisible restores.
    /// </summary>
    private readonly Dictionary<Button, bool> cassetteDetailButtonInitialVisibility = new Dictionary<Button, bool>();
    /// <summary>
    /// These fields hold the previous frame's override state, so Update acts only when something
    /// changes.
    /// </summary>
    private bool lastOverrideActive;
    private CassetteStatus lastTestStatus;
    private bool lastDebugOverrideActive;
    private int lastDebugChannelsHash;

    /// <summary>
    /// Text wiring must follow card wiring because the text search runs under the card roots.
    /// Thresholds are clamped before the debug list is sized, so its count is at least 1.
    /// </summary>
    private void Awake()
    {
        AutoWireCards();
        AutoWireTextTargets();
        CacheCassetteDetailButtons();
        NormalizeThresholds();
        EnsureDebugChannelOverridesSize();
    }

    private void OnEnable()
    {
        // Each subscription here is removed in OnDisable. This keeps enable and disable cycles
        // from adding duplicate handlers.
        DeviceStatus.OnInitComplete += HandleInitComplete;
        MessageQueueManager.OnHandleResponse.AddListener(HandleResponse);
        appManager = FindObjectOfType<QuariraAppManager>();
        if (appManager != null)
        {
            appManager.CartridgeRefreshEvent.AddListener(OnCartridgeSwapDetected);
        }
        StartCoroutine(DeferredRefresh());
        StartCoroutine(DelayedLayoutRebuild());
    }

    private void OnDisable()
    {
        DeviceStatus.OnInitComplete -= HandleInitComplete;
        MessageQueueManager.OnHandleResponse.RemoveListener(HandleResponse);
        if (appManager != null)
        {
            appManager.CartridgeRefreshEvent.RemoveListener(OnCartridgeSwapDetected);
            // Cleared so that the next OnEnable looks up the manager again.
            appManager = null;
        }

        if (delayedSwapRefreshRoutine != null)
        {
            StopCoroutine(delayedSwapRefreshRoutine);
            delayedSwapRefreshRoutine = null;
        }

        if (swapDataRefreshRoutine != null)
        {
            StopCoroutine(swapDataRefreshRoutine);
            swapDataRefreshRoutine = null;
        }
    }

    /// <summary>
    /// The success flag is ignored, so a refresh runs in both cases.
    /// </summary>
    private void HandleInitComplete(bool success)
    {
        RefreshStatus();
    }

    private IEnumerator DeferredRefresh()
    {
        // Allow one layout/pass cycle so channel names can hydrate first.
        yield return null;
        yield return null;
        RefreshStatus();
    }

    /// <summary>
    /// Waits one frame and then for the end of the next frame before rebuilding, so the first
    /// layout pass has already run.
    /// </summary>
    private IEnumerator DelayedLayoutRebuild()
    {
        yield return null;
        yield return new WaitForEndOfFrame();
        ForceLayoutRebuild();
    }

    /// <summary>
    /// Fills only references that are still null. Exact names are tried in order against direct
    /// children only.
    /// </summary>
    private void AutoWireCards()
    {
        if (cardStatusYellow == null)
        {
            cardStatusYellow = FindChildByAnyName(transform, "Card Cassette Action Status Yell", "Card Cassette Action Status Yellow");
        }

        if (cardStatusRed == null)
        {
            cardStatusRed = FindChildByAnyName(transform, "Card Cassette Action Status Red");
        }

        if (cardStatusGreen == null)
        {
            cardStatusGreen = FindChildByAnyName(transform, "Card Cassette Status Green", "Card Cassette Status Green Mobil");
        }

        // Fallback in case the scene uses a slightly different green naming variant.
        if (cardStatusGreen == null)
        {
            // Case-insensitive substring match against direct children. The first child that
            // matches is used.
            cardStatusGreen = FindChildByNameContains(transform, "Card Cassette Status Green");
        }
    }

    /// <summary>
    /// Each card is tried in turn with its colour-specific body name, then the mobile body name,
    /// then the first text whose name is not a status header. Inactive texts are searched as well.
    /// </summary>
    private void AutoWireTextTargets()
    {
        if (cardStatusRed != null && redBodyText == null)
        {
            redBodyText = FindBodyText(cardStatusRed.transform, "Text Body Red");
        }

        if (cardStatusRed != null && redBodyText == null)
        {
            redBodyText = FindBodyText(cardStatusRed.transform, "Text Mobile Body");
        }

        if (cardStatusYellow != null && yellowBodyText == null)
        {
            yellowBodyText = FindBodyText(cardStatusYellow.transform, "Text Body Yellow");
        }

        if (cardStatusYellow != null && yellowBodyText == null)
        {
            yellowBodyText = FindBodyText(cardStatusYellow.transform, "Text Mobile Body");
        }

        // Final fallback: use the first non-header text found under the card.
        if (cardStatusRed != null && redBodyText == null)
        {
            redBodyText = FindFirstNonHeaderText(cardStatusRed.transform);
        }

        if (cardStatusYellow != null && yellowBodyText == null)
        {
            yellowBodyText = FindFirstNonHeaderText(cardStatusYellow.transform);
        }
    }

    /// <summary>
    /// Clamps the yellow threshold to at least the red threshold so the bands cannot invert. For
    /// example, red 30 and yellow 10 becomes yellow 30, and then no channel can be yellow because
    /// 30 or less is already red.
    /// </summary>
    private void NormalizeThresholds()
    {
        redThresholdPercent = Mathf.Clamp(redThresholdPercent, 0, 100);
        yellowThresholdPercent = Mathf.Clamp(yellowThresholdPercent, redThresholdPercent, 100);
        expiresSoonDays = Mathf.Max(0, expiresSoonDays);
        debugChannelCount = Mathf.Max(1, debugChannelCount);
    }

    /// <summary>
    /// Runs in the editor on inspector edits, so the clamped values and the list length show up
    /// right away.
    /// </summary>
    private void OnValidate()
    {
        NormalizeThresholds();
        EnsureDebugChannelOverridesSize();
    }

    /// <summary>
    /// Pads with default entries (100%, "Debug Scent") or trims from the end until the count
    /// matches debugChannelCount.
    /// </summary>
    private void EnsureDebugChannelOverridesSize()
    {
        if (debugChannels == null)
        {
            debugChannels = new List<DebugChannelOverride>();
        }

        while (debugChannels.Count < debugChannelCount)
        {
            debugChannels.Add(new DebugChannelOverride());
        }

        while (debugChannels.Count > debugChannelCount)
        {
            debugChannels.RemoveAt(debugChannels.Count - 1);
        }
    }

    /// <summary>
    /// Combines each entry's percent and name into one number with the 17/31 scheme. Update
    /// compares it between frames to spot inspector edits. Null entries are skipped, and unchecked
    /// lets the arithmetic wrap instead of throwing.
    /// </summary>
    private int ComputeDebugChannelsHash()
    {
        unchecked
        {
            int hash = 17;
            if (debugChannels == null)
            {
                return hash;
            }

            for (int i = 0; i < debugChannels.Count; i++)
            {
                DebugChannelOverride item = debugChannels[i];
                if (item == null)
                {
                    continue;
                }

                hash = (hash * 31) + item.remainingPercent;
                hash = (hash * 31) + (item.scentName != null ? item.scentName.GetHashCode() : 0);
            }

            return hash;
        }
    }

    /// <summary>
    /// The second byte of the packet is read as the message type, and packets shorter than two
    /// bytes are ignored. Any of the listed replies, including those requested by
    /// RequestFreshSwapDataRoutine, triggers a full refresh.
    /// </summary>
    private void HandleResponse(byte[] packet)
    {
        if (packet == null || packet.Length < 2)
        {
            return;
        }

        MessageTypes type = (MessageTypes)packet[1];

        if (type == MessageTypes.TYPE_CHANNEL_NAMES_RP ||
            type == MessageTypes.TYPE_CARTRIDGE_NAME_RP ||
            type == MessageTypes.TYPE_CARTRIDGE_SERIAL_RP ||
            type == MessageTypes.TYPE_FIRST_USE_DATE_RP ||
            type == MessageTypes.TYPE_FILL_DATE_RP ||
            type == MessageTypes.TYPE_BURST_VALUE_RP)
        {
            RefreshStatus();
        }
    }

    /// <summary>
    /// Stops any running request routine and starts a new one only when allowed. It then refreshes
    /// at once with the cached data and restarts the delayed refresh, so a burst of swaps leaves
    /// one of each routine.
    /// </summary>
    private void OnCartridgeSwapDetected()
    {
        if (swapDataRefreshRoutine != null)
        {
            StopCoroutine(swapDataRefreshRoutine);
            swapDataRefreshRoutine = null;
        }

        if (requestFreshDataOnCartridgeSwap
            && DeviceStatus.instance != null
            && !IsKnownCartridgeMissing())
        {
            swapDataRefreshRoutine = StartCoroutine(RequestFreshSwapDataRoutine());
        }

        RefreshStatus();

        if (delayedSwapRefreshRoutine != null)
        {
            StopCoroutine(delayedSwapRefreshRoutine);
        }
        delayedSwapRefreshRoutine = StartCoroutine(RefreshAfterDelay(delayedSwapRefreshSeconds));
    }

    private IEnumerator RefreshAfterDelay(float seconds)
    {
        if (seconds > 0f)
        {
            yield return new WaitForSeconds(seconds);
        }

        RefreshStatus();
        delayedSwapRefreshRoutine = null;
    }

    /// <summary>
    /// Sends requests one at a time, 40 ms apart, and checks CanRequestFreshSwapData before each
    /// one. The order is serial, name, first-use date, fill date, then burst count and name for 16
    /// channels. A full connected run makes 36 waits, about 1.44 s.
    /// </summary>
    private IEnumerator RequestFreshSwapDataRoutine()
    {
        const float wait = 0.04f;

        if (!CanRequestFreshSwapData())
        {
            swapDataRefreshRoutine = null;
            yield break;
        }

        DeviceStatus.instance.GetCartridgeSerial();
        yield return new WaitForSeconds(wait);

        if (!CanRequestFreshSwapData())
        {
            swapDataRefreshRoutine = null;
            yield break;
        }

        DeviceStatus.instance.GetCartridgeName();
        yield return new WaitForSeconds(wait);

        if (!CanRequestFreshSwapData())
        {
            swapDataRefreshRoutine = null;
            yield break;
        }

        DeviceStatus.instance.GetCartridgeFirstUseDate();
        yield return new WaitForSeconds(wait);

        if (!CanRequestFreshSwapData())
        {
            swapDataRefreshRoutine = null;
            yield break;
        }

        DeviceStatus.instance.GetCartridgeFillDate();
        yield return new WaitForSeconds(wait);

        for (int channel = 0; channel < 16; channel++)
        {
            if (!CanRequestFreshSwapData())
            {
                break;
            }

            DeviceStatus.instance.GetBurstCount(channel);
            yield return new WaitForSeconds(wait);

            // Burst counts go through DeviceStatus, while channel names are sent straight through
            // ConnectionManager and only while it reports a connection.
            if (ConnectionManager.instance != null && ConnectionManager.instance.isConnected)
            {
                ConnectionManager.instance.SendData(MessageTypes.TYPE_GET_CHANNEL_NAME, channel);
                yield return new WaitForSeconds(wait);
            }
        }

        swapDataRefreshRoutine = null;
    }

    /// <summary>
    /// Requests are allowed only while connected, after the device's init data has loaded, while no
    /// metadata or onboarding flow is running, and while the cartridge is not known to be missing.
    /// </summary>
    private bool CanRequestFreshSwapData()
    {
        return ConnectionManager.instance != null
            && ConnectionManager.instance.isConnected
            && DeviceStatus.instance != null
            && DeviceStatus.instance.initDataLoaded
            && !QuariraDeviceBootstrapCoordinator.CriticalMetadataInProgress
            && !MainMobileFlowController.SuppressGlobalAppLoadingForMobileOnboarding
            && !DesktopSetupFlowController.SuppressGlobalAppLoadingForDesktopOnboarding
            && !IsKnownCartridgeMissing();
    }

    /// <summary>
    /// Treats 40000 bursts as empty. For example, 32000 gives (1 - 0.8) × 100 = 20%, which is
    /// yellow by default, and 38400 gives 4%, which is red. Negative counts clamp to 100 and counts
    /// above 40000 clamp to 0.
    /// </summary>
    private static int GetRemainingPercent(int burstCount)
    {
        return Mathf.Clamp(Mathf.RoundToInt((1f - (burstCount / 40000f)) * 100f), 0, 100);
    }

    /// <summary>
    /// Prefers the first-use date and falls back to the fill date, parsing with DateTime.TryParse
    /// and the current culture. Expiry is the parsed day plus three months. By default, the 14 days
    /// up to and including expiry day count as ExpiresSoon, and the day after expiry counts as
    /// Expired.
    /// </summary>
    private CassetteDateStatus GetCassetteDateStatus()
    {
        if (DeviceStatus.instance == null)
        {
            return CassetteDateStatus.Unknown;
        }

        string dateToUse = DeviceStatus.instance.cartridgeFirstUseDate;
        if (string.IsNullOrWhiteSpace(dateToUse))
        {
            dateToUse = DeviceStatus.instance.cartridgeFillDate;
        }

        if (string.IsNullOrWhiteSpace(dateToUse))
        {
            return CassetteDateStatus.Unknown;
        }

        if (!System.DateTime.TryParse(dateToUse, out System.DateTime parsedDate))
        {
            return CassetteDateStatus.Unknown;
        }

        System.DateTime expirationDate = parsedDate.Date.AddMonths(3);
        System.DateTime today = System.DateTime.Today;

        if (today > expirationDate)
        {
            return CassetteDateStatus.Expired;
        }

        int daysRemaining = Mathf.Max(0, (expirationDate - today).Days);
        if (daysRemaining <= expiresSoonDays)
        {
            return CassetteDateStatus.ExpiresSoon;
        }

        return CassetteDateStatus.Healthy;
    }

    /// <summary>
    /// Green gives an empty line. The red line reads only redCount, and the yellow line reads only
    /// yellowCount.
    /// </summary>
    private static string BuildChannelPrimaryLine(CassetteStatus state, int yellowCount, int redCount)
    {
        switch (state)
        {
            case CassetteStatus.Yellow:
                return $"Low on {FormatScentCount(yellowCount, "scent", "scents")}";
            case CassetteStatus.Red:
                return $"{FormatScentCount(redCount, "scent empty", "scents empty")}";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Counts below 1 are raised to 1, so 0 prints "1 scent". A count of 3 with the red suffixes
    /// gives "3 scents empty".
    /// </summary>
    private static string FormatScentCount(int count, string singularSuffix, string pluralSuffix)
    {
        int safeCount = Mathf.Max(1, count);
        return safeCount == 1
            ? $"1 {singularSuffix}"
            : $"{safeCount} {pluralSuffix}";
    }

    /// <summary>
    /// Healthy returns an empty line. Unknown prints a line only when showUnknownDateLine is set.
    /// </summary>
    private string BuildDateSecondaryLine(CassetteDateStatus dateStatus)
    {
        switch (dateStatus)
        {
            case CassetteDateStatus.Expired:
                return "Cassette expired";
            case CassetteDateStatus.ExpiresSoon:
                return "Cassette expires soon";
            case CassetteDateStatus.Unknown:
                return showUnknownDateLine ? "Cassette date unavailable" : string.Empty;
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Joins the channel line and the date line with a newline. When either is empty, the other is
    /// returned alone.
    /// </summary>
    private string ComposeStatusCopy(CassetteStatus state, int yellowCount, int redCount, CassetteDateStatus dateStatus)
    {
        string channelPrimary = BuildChannelPrimaryLine(state, yellowCount, redCount);
        string dateSecondary = BuildDateSecondaryLine(dateStatus);

        if (string.IsNullOrEmpty(channelPrimary))
        {
            return dateSecondary;
        }

        if (string.IsNullOrEmpty(dateSecondary))
        {
            return channelPrimary;
        }

        return $"{channelPrimary}\n{dateSecondary}";
    }

    /// <summary>
    /// Writes both texts on every call, whatever card is shown, so a hidden card's copy is already
    /// current when it appears. For example, yellow 0 and red 2 writes "Low on 1 scent" to the
    /// yellow text because of the floor in FormatScentCount, and "2 scents empty" to the red text.
    /// </summary>
    private void ApplyDynamicCopy(int yellowCount, int redCount, CassetteDateStatus dateStatus)
    {
        if (yellowBodyText != null)
        {
            yellowBodyText.text = ComposeStatusCopy(CassetteStatus.Yellow, yellowCount, redCount, dateStatus);
        }

        if (redBodyText != null)
        {
            redBodyText.text = ComposeStatusCopy(CassetteStatus.Red, yellowCount, redCount, dateStatus);
        }
    }

    /// <summary>
    /// The test override is applied when first enabled or when testStatus changes, and turning it
    /// off calls RefreshStatus to restore the real state. The debug override refreshes when
    /// enabled, when its hash changes, and once when it is turned off.
    /// </summary>
    private void Update()
    {
        if (enableTestOverride)
        {
            if (!lastOverrideActive || lastTestStatus != testStatus)
            {
                SetStatus(testStatus);
                lastTestStatus = testStatus;
            }
            lastOverrideActive = true;
        }
        else if (lastOverrideActive)
        {
            lastOverrideActive = false;
            RefreshStatus();
        }

        if (enableDebugChannelOverride)
        {
            int currentHash = ComputeDebugChannelsHash();
            if (!lastDebugOverrideActive || currentHash != lastDebugChannelsHash)
            {
                lastDebugChannelsHash = currentHash;
                RefreshStatus();
            }
            lastDebugOverrideActive = true;
        }
        else
        {
            if (lastDebugOverrideActive)
            {
                lastDebugOverrideActive = false;
                RefreshStatus();
            }
        }
    }

    /// <summary>
    /// Steps run in order: the test override blocks everything, then a known-missing cartridge
    /// forces red, then a missing DeviceStatus gives the no-data result, then debug channels, then
    /// live channels. Any red channel wins over any number of yellow ones.
    /// </summary>
    public void RefreshStatus()
    {
        if (enableTestOverride)
        {
            return;
        }

        if (IsKnownCartridgeMissing())
        {
            // Only the red body text is overwritten here. Every later path calls ApplyDynamicCopy,
            // so once the cartridge is present again the next refresh replaces this message.
            SetCassetteDetailButtonsVisible(false);
            if (redBodyText != null)
            {
                redBodyText.text = missingCassetteBodyText;
            }

            SetStatus(CassetteStatus.Red);
            return;
        }

        // Restores each detail button to its visibility at caching time, not simply to active.
        SetCassetteDetailButtonsVisible(true);

        if (DeviceStatus.instance == null)
        {
            ApplyDynamicCopy(0, 0, CassetteDateStatus.Unknown);
            // The cast gives both branches of the conditional one nullable type.
            SetStatus(hideAllUntilData ? (CassetteStatus?)null : CassetteStatus.Green);
            return;
        }

        if (enableDebugChannelOverride)
        {
            // Resized here as well, in case debugChannelCount changed since the last resize.
            EnsureDebugChannelOverridesSize();
            int yellowChannels = 0;
            int redChannels = 0;
            int validChannels = 0;

            for (int i = 0; i < debugChannels.Count; i++)
            {
                DebugChannelOverride item = debugChannels[i];
                if (item == null)
                {
                    continue;
                }

                bool hasName = !string.IsNullOrWhiteSpace(item.scentName);
                if (ignoreChannelsWithNoName && !hasName)
                {
                    continue;
                }

                validChannels++;
                int remaining = Mathf.Clamp(item.remainingPercent, 0, 100);
                if (remaining <= redThresholdPercent)
                {
                    redChannels++;
                }
                else if (remaining <= yellowThresholdPercent)
                {
                    yellowChannels++;
                }
            }

            if (validChannels <= 0)
            {
                ApplyDynamicCopy(0, 0, GetCassetteDateStatus());
                SetStatus(hideAllUntilData ? (CassetteStatus?)null : CassetteStatus.Green);
                return;
            }

            CassetteStatus debugStatus = CassetteStatus.Green;
            if (redChannels > 0)
            {
                debugStatus = CassetteStatus.Red;
            }
            else if (yellowChannels > 0)
            {
                debugStatus = CassetteStatus.Yellow;
            }

            ApplyDynamicCopy(yellowChannels, redChannels, GetCassetteDateStatus());
            SetStatus(debugStatus);
            return;
        }

        List<TubeData> channels = DeviceStatus.instance.channelData;
        if (channels == null || channels.Count == 0)
        {
            ApplyDynamicCopy(0, 0, GetCassetteDateStatus());
            SetStatus(hideAllUntilData ? (CassetteStatus?)null : CassetteStatus.Green);
            return;
        }

        int yellowChannelsLive = 0;
        int redChannelsLive = 0;
        int validChannelsLive = 0;

        for (int i = 0; i < channels.Count; i++)
        {
            TubeData channel = channels[i];
            bool hasName = !string.IsNullOrWhiteSpace(channel.name);
            if (ignoreChannelsWithNoName && !hasName)
            {
                continue;
            }

            validChannelsLive++;
            // Live channels derive their percent from the burst count, while debug entries supply
            // the percent directly.
            int remaining = GetRemainingPercent(channel.burstCount);
            if (remaining <= redThresholdPercent)
            {
                redChannelsLive++;
            }
            else if (remaining <= yellowThresholdPercent)
            {
                yellowChannelsLive++;
            }
        }

        if (validChannelsLive <= 0)
        {
            ApplyDynamicCopy(0, 0, GetCassetteDateStatus());
            SetStatus(hideAllUntilData ? (CassetteStatus?)null : CassetteStatus.Green);
            return;
        }

        CassetteStatus status;
        if (redChannelsLive > 0)
        {
            status = CassetteStatus.Red;
        }
        else if (yellowChannelsLive > 0)
        {
            status = CassetteStatus.Yellow;
        }
        else
        {
            status = CassetteStatus.Green;
        }

        ApplyDynamicCopy(yellowChannelsLive, redChannelsLive, GetCassetteDateStatus());
        SetStatus(status);
    }

    /// <summary>
    /// A null status compares unequal to every value, so all three cards are hidden. Card
    /// references that are still null are skipped.
    /// </summary>
    private void SetStatus(CassetteStatus? status)
    {
        bool showGreen = status == CassetteStatus.Green;
        bool showYellow = status == CassetteStatus.Yellow;
        bool showRed = status == CassetteStatus.Red;

        if (cardStatusGreen != null)
        {
            cardStatusGreen.SetActive(showGreen);
        }

        if (cardStatusYellow != null)
        {
            cardStatusYellow.SetActive(showYellow);
        }

        if (cardStatusRed != null)
        {
            cardStatusRed.SetActive(showRed);
        }

        if (!status.HasValue)
        {
            if (cardStatusGreen != null) cardStatusGreen.SetActive(false);
            if (cardStatusYellow != null) cardStatusYellow.SetActive(false);
            if (cardStatusRed != null) cardStatusRed.SetActive(false);
        }

        // Layout is rebuilt after every change so that containers resize to the newly shown card.
        ForceLayoutRebuild();
    }

    /// <summary>
    /// Flushes pending canvas updates, then rebuilds this object, its parent, its grandparent and
    /// each card root at once.
    /// </summary>
    private void ForceLayoutRebuild()
    {
        Canvas.ForceUpdateCanvases();
        RebuildIfRect(transform);
        RebuildIfRect(transform.parent);
        if (transform.parent != null)
        {
            RebuildIfRect(transform.parent.parent);
        }

        if (cardStatusGreen != null) RebuildIfRect(cardStatusGreen.transform);
        if (cardStatusYellow != null) RebuildIfRect(cardStatusYellow.transform);
        if (cardStatusRed != null) RebuildIfRect(cardStatusRed.transform);
    }

    /// <summary>
    /// Targets that are not RectTransforms are ignored.
    /// </summary>
    private static void RebuildIfRect(Transform target)
    {
        if (target == null)
        {
            return;
        }

        RectTransform rect = target as RectTransform;
        if (rect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
        }
    }

    /// <summary>
    /// Exact, case-sensitive match over direct children only. The first match is returned.
    /// </summary>
    private static GameObject FindChildByName(Transform root, string childName)
    {
        if (root == null || string.IsNullOrEmpty(childName))
        {
            return null;
        }

        foreach (Transform child in root)
        {
            if (child.name == childName)
            {
                return child.gameObject;
            }
        }

        return null;
    }

    /// <summary>
    /// Names are tried in the given order, so an earlier name wins even when a later name also
    /// matches a child.
    /// </summary>
    private static GameObject FindChildByAnyName(Transform root, params string[] childNames)
    {
        if (root == null || childNames == null || childNames.Length == 0)
        {
            return null;
        }

        for (int i = 0; i < childNames.Length; i++)
        {
            GameObject found = FindChildByName(root, childNames[i]);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    private static GameObject FindChildByNameContains(Transform root, string childNameContains)
    {
        if (root == null || string.IsNullOrEmpty(childNameContains))
        {
            return null;
        }

        foreach (Transform child in root)
        {
            if (child.name.IndexOf(childNameContains, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return child.gameObject;
            }
        }

        return null;
    }

    /// <summary>
    /// GetComponentsInChildren includes the root itself and inactive objects. The first text whose
    /// name contains the given string, ignoring case, is returned.
    /// </summary>
    private static TextMeshProUGUI FindBodyText(Transform root, string bodyNameContains)
    {
        if (root == null)
        {
            return null;
        }

        TextMeshProUGUI[] texts = root.GetComponentsInChildren<TextMeshProUGUI>(true);
        foreach (TextMeshProUGUI text in texts)
        {
            if (text == null || string.IsNullOrWhiteSpace(text.name))
            {
                continue;
            }

            if (text.name.IndexOf(bodyNameContains, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return text;
            }
        }

        return null;
    }

    /// <summary>
    /// Skips texts whose name contains "Text Cassette Status" and returns the first other named
    /// text, in the order GetComponentsInChildren returns them.
    /// </summary>
    private static TextMeshProUGUI FindFirstNonHeaderText(Transform root)
    {
        if (root == null)
        {
            return null;
        }

        TextMeshProUGUI[] texts = root.GetComponentsInChildren<TextMeshProUGUI>(true);
        foreach (TextMeshProUGUI text in texts)
        {
            if (text == null || string.IsNullOrWhiteSpace(text.name))
            {
                continue;
            }

            if (text.name.IndexOf("Text Cassette Status", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                continue;
            }

            return text;
        }

        return null;
    }

    /// <summary>
    /// Finds every button, inactive ones included, by one exact name and records whether each was
    /// active at the time of caching.
    /// </summary>
    private void CacheCassetteDetailButtons()
    {
        cassetteDetailButtons.Clear();
        cassetteDetailButtonInitialVisibility.Clear();

        Button[] allButtons = GetComponentsInChildren<Button>(true);
        foreach (Button button in allButtons)
        {
            if (button == null || button.name != "btn - Button See Cassette Detail")
            {
                continue;
            }

            cassetteDetailButtons.Add(button);
            cassetteDetailButtonInitialVisibility[button] = button.gameObject.activeSelf;
        }
    }

    private void SetCassetteDetailButtonsVisible(bool visible)
    {
        for (int i = 0; i < cassetteDetailButtons.Count; i++)
        {
            Button button = cassetteDetailButtons[i];
            if (button == null)
            {
                continue;
            }

            // Hiding turns every button off. Showing turns a button on only if it was active when
            // cached, and buttons missing from the dictionary stay off.
            bool wasInitiallyVisible = visible && cassetteDetailButtonInitialVisibility.TryGetValue(button, out bool initialVisible) && initialVisible;
            button.gameObject.SetActive(wasInitiallyVisible);
        }
    }

    /// <summary>
    /// True only when the manager reports that cartridge presence is known and that no cartridge is
    /// inserted. Unknown presence counts as not missing.
    /// </summary>
    private bool IsKnownCartridgeMissing()
    {
        QuariraAppManager manager = appManager != null ? appManager : QuariraAppManager.Instance;
        return manager != null && manager.HasKnownCartridgePresence && !manager.HasCartridgeInserted;
    }
}
